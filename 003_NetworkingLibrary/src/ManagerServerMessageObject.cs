using System;
using System.Linq;

namespace NetworkingLibrary
{
    /// <summary>
    /// This class contains the message that is sent in the TCP byte array received 
    /// </summary>
    [Serializable]
    public class ManagerServerMessageObject
    {
        /// <summary>
        /// Private constructor that builds the Object sent from a TCP Client
        /// </summary>
        /// <param name="ABytes">Message bytes</param>
        /// <param name="AMessageType">The message Type</param>
        /// <param name="ShouldCloseConnection">If the sending client wants the connection disconnected after the message is read</param>
        internal ManagerServerMessageObject(byte[] ABytes, ManagerServerMessageType AMessageType, bool ShouldCloseConnection)
        {
            // The whole object goes through GlobalMethods.ToBytes and FromBytes, so every field
            // must stay serializable.
            TheBytes = ABytes;
            TheMessageType = AMessageType;
            // When true, the server stops the sender's connection after passing the message on to
            // OnMessageReceived.
            CloseConnection = ShouldCloseConnection;
        }

        /// <summary>
        /// Message type (see the class for a list of different message types)
        /// </summary>
        public ManagerServerMessageType TheMessageType;
        /// <summary>
        /// Message Data 
        /// (HAS TO BE INITILAISED WITH THIS METHOD GlobalMethods.FromBytes(e.TheMessageObject.TheBytes))
        /// (CAST DATA BACK TO THE OBJECT USED TO SEND IT)
        /// </summary>
        public byte[] TheBytes;
        /// <summary>
        /// Message needs a close connection property so that the client
        /// or server knows end of conversation
        /// </summary>
        public bool CloseConnection;
    }
}
