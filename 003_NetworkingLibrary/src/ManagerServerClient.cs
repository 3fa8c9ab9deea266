using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace NetworkingLibrary
{
    /// <summary>
    /// This is the client receiver, this will hold the socket and read it
    /// and raise events for everyone in the system.
    /// </summary>
    public class ManagerServerClient
    {
        /// <summary>
        /// Connected socket from the TCP Listener for Server class
        /// </summary>
        private Socket TheSocket;
        /// <summary>
        /// When client disconnects raises ClientDisconnectDelegate
        /// </summary>
        internal delegate void DisconnectedDelegate(ManagerServerDisconnectedEventArgs e);
        /// <summary>
        /// Used to flag when saying Begin Receiving
        /// </summary>
        private AsyncCallback ReceiveCallback;
        /// <summary>
        /// On Receive Message Delegate
        /// </summary>
        internal event ManagerServer.MessageReceivedDelegate OnMessageReceived;
        /// <summary>
        /// On Client Disconnected Delegate
        /// </summary>
        internal event DisconnectedDelegate OnDisconnected;
        /// <summary>
        /// On Error Delegate, for a message that could not be handled
        /// </summary>
        internal event ErrorMessageDelegate OnError;

        /// <summary>
        /// IP of client connecting socket
        /// </summary>
        private IPAddress remoteAddress;
        /// <summary>
        /// Read only remote address object
        /// </summary>
        public IPAddress RemoteAddress
        {
            get { return remoteAddress; }
        }
        /// <summary>
        /// ID of this connection (Unique GUID allocated by server)
        /// If you manage your clients in your applications (AddServer,RemoveServer,GetServers in ManagerServer)
        /// you will need this.
        /// </summary>
        public Guid ID;
        private ManualResetEvent TerminateWait = new ManualResetEvent(false);
        /// <summary>
        /// Flagging System To See If Connection Has Been Terminated
        /// </summary>
        internal bool Terminating;
        /// <summary>
        /// Bytes of a message that has not fully arrived yet
        /// </summary>
        private byte[] Pending = new byte[0];

        /// <summary>
        /// Private Constructor
        /// </summary>
        /// <param name="ASocket">Connected socket</param>
        /// <param name="ARemoteAddress">IP address of connecting device</param>
        /// <param name="AnID">Identity Object</param>
        internal ManagerServerClient(Socket ASocket, IPAddress ARemoteAddress, Guid AnID)
        {
            TheSocket = ASocket;
            remoteAddress = ARemoteAddress;
            ID = AnID;
        }

        /// <summary>
        /// Starts the ClientServer running and listening for traffic
        /// </summary>
        /// <returns>If start is successful</returns>
        internal bool Start()
        {
            try
            {
                // Created once and reused for every receive begun in Read.
                ReceiveCallback = new AsyncCallback(Read);
                // The buffer is also passed as AsyncState so Read can take the bytes that arrived
                // in it.
                byte[] Buffer = new byte[ManagerServer.BufferSize];
                TheSocket.BeginReceive(
                        Buffer, // read buffer
                        0, // offset
                        Buffer.Length, // byte count
                        SocketFlags.None, // socket flags
                        ReceiveCallback, // callback method
                        Buffer
                    );
                // True means a receive was begun, not that any data arrived.
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// This will decode the message in its raw form and start the receiving again
        /// </summary>
        /// <param name="Result"></param>
        private void Read(IAsyncResult Result)
        {
            try
            {
                // Zero bytes means the remote side closed the connection.
                int iByteCount = TheSocket.EndReceive(Result);

                if (iByteCount > 0)
                {
                    // Leftover bytes from the last read come first. For example, 3 pending bytes
                    // and a read of 10 hand 13 bytes on, and what is not a complete message comes
                    // back in Pending.
                    List<byte[]> allMessages = GlobalMethods.GetAllMessages(Pending.Concat(((byte[])Result.AsyncState).Take(iByteCount)).ToArray(), out Pending);

                    for (int whichMessage = 0; whichMessage < allMessages.Count; whichMessage++)
                    {
                        try
                        {
                            // A message that fails to deserialize or cast, or whose handler
                            // throws, is reported, and the remaining messages are still delivered.
                            OnMessageReceived(new ManagerServerMessageReceivedEventArgs((ManagerServerMessageObject)GlobalMethods.FromBytes(allMessages[whichMessage]), this));
                        }
                        catch (Exception ex)
                        {
                            OnError(new ErrorMessageEventArgs(ex.Message));
                        }
                    }
                }
                else
                {
                    // Stop sets Terminating, so no further receive is begun below.
                    Stop();
                }

                //Receive the next bytes only now, so that they are handled after these.
                if (!Terminating)
                {
                    if (TheSocket.Connected)
                    {
                        byte[] Buffer = new byte[ManagerServer.BufferSize];
                        TheSocket.BeginReceive(
                            Buffer, // read buffer
                            0, // offset
                            Buffer.Length, // byte count
                            SocketFlags.None, // socket flags
                            ReceiveCallback, // callback method
                            Buffer
                            );
                    }
                    else
                    {
                        Stop();
                    }
                }
            }
            catch
            {
                // After Close, EndReceive throws and the socket is no longer connected, so Stop
                // can run again here. An error while still connected ends reading without stopping
                // the client.
                if (!TheSocket.Connected)
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Sends messages to this clients remote address
        /// </summary>
        /// <param name="TheBuffer">Full message byte array</param>
        /// <returns>If the message was sent</returns>
        public bool Send(byte[] TheBuffer)
        {
            try
            {
                // Not connected counts as a disconnect: the client is stopped and false is
                // returned.
                if (TheSocket.Connected)
                {
                    TheSocket.Send(TheBuffer);
                    return true;
                }
                else
                {
                    Stop();
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Stops the client running, disposes and closes the sockets
        /// </summary>
        /// <returns>If the client is stopped</returns>
        internal bool Stop()
        {
            try
            {
                // Set before Close so the receive that Close completes does not begin another.
                Terminating = true;
                TheSocket.Close();
                // Raised on every call, so one connection can be reported disconnected more than
                // once.
                OnDisconnected(new ManagerServerDisconnectedEventArgs(this));
                // After Close, Connected is false, so this is true whenever Close and the event
                // handlers did not throw.
                return !TheSocket.Connected;
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Sent in the disconnect delegate
    /// The client that disconnected
    /// </summary>
    public class ManagerServerDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Private Constructor for the event args to be created
        /// </summary>
        /// <param name="AClient"></param>
        internal ManagerServerDisconnectedEventArgs(ManagerServerClient AClient)
        {
            TheClient = AClient;
        }
        /// <summary>
        /// Client that has disconnected
        /// </summary>
        public ManagerServerClient TheClient;
    }
}
