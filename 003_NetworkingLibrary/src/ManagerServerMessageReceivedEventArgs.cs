using System;
using System.Linq;

namespace NetworkingLibrary
{
    /// <summary>
    /// This holds the message and the client object that sent it.
    /// </summary>
    public class ManagerServerMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Private constructor used to pass the Object.
        /// This is just the received message
        /// Without Client that sent message. This has limited use
        /// </summary>
        /// <param name="AnMO">ManagerServerMessageObject</param>
        internal ManagerServerMessageReceivedEventArgs(ManagerServerMessageObject AnMO)
        {
            // This form leaves TheClient null. The server handlers read e.TheClient.ID, so
            // received messages use the two-argument form.
            TheMessageObject = AnMO;
        }

        /// <summary>
        /// Private constructor used to pass the Object.
        /// This is the received message
        /// And also a copy of the client receiver that
        /// received the message from a TCP client.
        /// </summary>
        /// <param name="AnMO">ManagerServerMessageObject</param>
        /// <param name="AClient">ManagerServerClient</param>
        internal ManagerServerMessageReceivedEventArgs(ManagerServerMessageObject AnMO, ManagerServerClient AClient)
        {
            TheMessageObject = AnMO;
            // Refers to the live connection, so a handler can reply through TheClient.Send or use
            // TheClient.ID with SendTo.
            TheClient = AClient;
        }

        /// <summary>
        /// Received message object
        /// </summary>
        public ManagerServerMessageObject TheMessageObject;
        /// <summary>
        /// Client that has received the message
        /// </summary>
        public ManagerServerClient TheClient;
    }
}
