/*
 * Connects to a server over TCP, wraps outgoing data in a serialized message object behind a
 * length header, and raises events for received data, errors and disconnection. Connect opens the
 * socket and posts an asynchronous receive. Each Receive call handles one chunk and only then
 * posts the next, so chunks are handled one at a time and in order. In game-client mode, chunks
 * are joined with the Pending leftover and split into whole messages by
 * GlobalMethods.GetAllMessages; in manager-client mode, the whole receive buffer is passed on. The
 * Terminating flag, set by Disconnect and cleared by Connect, stops sending and ends the receive
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NetworkingLibrary
{
    public class Client
    {
        /// <summary>
        /// Static, so one value is shared by every Client. The setter throws unless the value is
        /// below the configured MaxBufferSize less LengthBytesLength, the length of the header that
        /// FormMessage puts before each message.
        /// </summary>
        public static int BufferSize
        {
            set
            {
                if (value >= Properties.Settings.Default.MaxBufferSize - GlobalMethods.LengthBytesLength)
                {

                    throw new InvalidCastException("Value must be less than " + (Properties.Settings.Default.MaxBufferSize - GlobalMethods.LengthBytesLength));
                }
                bufferSize = value;
            }
            get
            {
                return bufferSize;
            }
        }
        /// <summary>
        /// While true, GSSend and MSSend return false without sending, and Receive does nothing, so
        /// no further receive is posted.
        /// </summary>
        bool Terminating = false;
        /// <summary>
        /// Null until the first Connect; each Connect closes the old socket and creates a new one.
        /// </summary>
        Socket TheSocket = null;
        //Bytes of a game message that has not fully arrived yet.
        Byte[] Pending;
        /// <summary>
        /// Chooses which of GSSend and MSSend sends anything, and how Receive decodes incoming
        /// bytes.
        /// </summary>
        ClientModes TheClientMode;
        #region " Callbacks "
        //////
        /// Error Message Callback
        //////
        public event ErrorMessageDelegate OnErrorMessage;

        //////
        /// Disconnected Callback
        //////
        public delegate void DisconnectDelegate();
        public event DisconnectDelegate OnDisconnected;

        //////
        /// Message Received Callback
        //////
        static int bufferSize = 100000;
        public delegate void MessageReceivedDelegate(ClientMessageReceivedArgs e);
        public event MessageReceivedDelegate OnMessageReceived;

        //////
        /// Connection Accepted Callback
        //////
        public event ConnectedDelegate OnConnectionAccepted;

        #endregion
        public bool Connected
        {
            get
            {
                return TheSocket != null && TheSocket.Connected;
            }
        }
        //////
        /// Constructor for the client.  Determines what default message sending behavior should be enumerated to.
        //////
        AsyncCallback ReceiveCallback;
        /// <summary>
        /// The callback is created once and reused by every BeginReceive. Subscribing
        /// Client_OnErrorMessage means OnErrorMessage always has a handler, so the catch blocks can
        /// raise it without a null check.
        /// </summary>
        public Client(ClientModes AClientMode, MessageReceivedDelegate OnAMessageReceived)
        {
            TheClientMode = AClientMode;
            ReceiveCallback = new AsyncCallback(Receive);
            OnErrorMessage += new ErrorMessageDelegate(Client_OnErrorMessage);
            OnMessageReceived += OnAMessageReceived;
        }

        /// <summary>
        /// Turns an error that has left the socket disconnected into an OnDisconnected event;
        /// errors on a socket that is still connected raise nothing more.
        /// </summary>
        void Client_OnErrorMessage(ErrorMessageEventArgs e)
        {
            if (!TheSocket.Connected && OnDisconnected != null)
            {
                OnDisconnected();
            }
        }

        //////
        /// Allows users of the library to request a connection manually over a valid port to an IP Address.
        //////
        public bool Connect(int Port, IPAddress TheAddress)
        {
            try
            {
                //Close the socket of an earlier connection first.
                if (TheSocket != null)
                    TheSocket.Close();
                // Both are reset so a client that was disconnected can connect again, and bytes
                // left from the old stream are not joined to the new one.
                Terminating = false;
                Pending = new Byte[0];
                // IPv4 TCP only; Connect throws for other address families, which the catch
                // reports.
                TheSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                TheSocket.Connect(TheAddress, Port);
                // Raised after the connection is made but before the first receive is posted.
                if (OnConnectionAccepted != null)
                    OnConnectionAccepted();
                //Blocking, so that Send writes the whole message.
                TheSocket.Blocking = true;
                // Turns off Nagle's algorithm so small messages go out at once.
                TheSocket.NoDelay = true;
                byte[] Buffer = new byte[BufferSize];
                // The buffer is also passed as the state object, so Receive reads the received
                // bytes back from Result.AsyncState.
                TheSocket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, ReceiveCallback, Buffer);
                return TheSocket.Connected;
            }
            catch (Exception e)
            {
                // The half-made socket is closed before the error is raised, so the error handler
                // sees it disconnected and raises OnDisconnected.
                if (TheSocket != null)
                    TheSocket.Close();
                OnErrorMessage(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }

        //////
        /// Allows a user to close a connection manually.
        //////
        public bool Disconnect()
        {
            try
            {
                if (TheSocket != null && TheSocket.Connected)
                {
                    // A one-byte message with the close flag set is sent first, because once
                    // Terminating is set both send methods return false. For a game client,
                    // GameServer sees CloseConnection and stops this client on its side.
                    switch (TheClientMode)
                    {
                        case ClientModes.GameClient:
                            GSSend(new byte[1], true, true);
                            break;
                        case ClientModes.ManagerClient:
                            MSSend(new byte[1], ManagerServerMessageType.Other, true);
                            break;
                    }
                    Terminating = true;
                    System.Threading.Thread.Sleep(100);
                    // Close(5) lets the socket spend up to 5 seconds sending queued data before it
                    // closes.
                    TheSocket.Close(5);
                    if (OnDisconnected != null)
                        OnDisconnected();
                    return !TheSocket.Connected;
                }
                else
                {
                    // With no live connection, the client is still marked terminating and
                    // OnDisconnected is still raised, and the call reports success.
                    Terminating = true;
                    System.Threading.Thread.Sleep(100);
                    if (OnDisconnected != null)
                        OnDisconnected();
                    return true;
                }
            }
            catch (Exception e)
            {
                OnErrorMessage(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }

        //////
        /// Send handler, optimized to send to the game server.
        //////
        public bool GSSend(byte[] TheBytes,bool ServerOnly,bool Disconnect)
        {
            try
            {
                // Results: false if the socket is missing or disconnected, false while
                // terminating, otherwise true. In manager-client mode, it returns true without
                // sending anything, because the switch has no case for that mode.
                if (!Terminating)
                {
                    if (TheSocket != null && TheSocket.Connected)
                    {
                        switch (TheClientMode)
                        {
                            case ClientModes.GameClient:
                                GameServerMessageObject TheObject = new GameServerMessageObject(TheBytes, ServerOnly, Disconnect);
                                // The object is serialized by ToBytes and framed by FormMessage.
                                // Because the socket is blocking, Send returns only after all the
                                // bytes are written.
                                TheSocket.Send(GlobalMethods.FormMessage(GlobalMethods.ToBytes(TheObject)));
                                break;
                        }

                    }
                    else { return false; }
                }
                return !Terminating;
            }
            catch (Exception e)
            {
                OnErrorMessage(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }

        //////
        /// Send handler, optimized to send to the manager server.
        //////
        public bool MSSend(byte[] TheBytes,ManagerServerMessageType TheMessageType, bool Disconnect)
        {
            try
            {
                if (!Terminating)
                {
                    if (TheSocket != null && TheSocket.Connected)
                    {
                        // Mirror of GSSend: only manager-client mode sends. A game client gets
                        // true with nothing sent.
                        switch (TheClientMode)
                        {
                            case ClientModes.ManagerClient:
                                ManagerServerMessageObject TheObject = new ManagerServerMessageObject(TheBytes,TheMessageType, Disconnect);
                                TheSocket.Send(GlobalMethods.FormMessage(GlobalMethods.ToBytes(TheObject)));
                                break;
                        }

                    }
                    else { return false; }
                }
                return !Terminating;
            }
            catch (Exception e)
            {
                OnErrorMessage(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }

        private void Receive(IAsyncResult Result)
        {
            try
            {
                if (!Terminating)
                {
                    // Throws if the socket was closed; the outer catch reports it and no receive
                    // is posted again, which ends the loop.
                    int BytesRead = TheSocket.EndReceive(Result);
                    if (BytesRead > 0)
                    {
                        try
                        {
                            switch (TheClientMode)
                            {
                                case ClientModes.GameClient:
                                    // Example: Pending holds the first 10 bytes of a message and
                                    // 500 bytes arrive. The 510 joined bytes are split into whole
                                    // messages, and any unfinished tail is stored back into
                                    // Pending for the next chunk.
                                    List<Byte[]> MessageList = GlobalMethods.GetAllMessages(Pending.Concat(((byte[])Result.AsyncState).Take(BytesRead)).ToArray(), out Pending);
                                    for (int h = 0; h < MessageList.Count; h++)
                                    {
                                        // FromBytes returns null for bytes it cannot deserialize,
                                        // so such messages are skipped.
                                        GameServerMessageObject TheMessage = (GameServerMessageObject)GlobalMethods.FromBytes(MessageList[h]);
                                        if (TheMessage != null)
                                        {
                                            OnMessageReceived(new ClientMessageReceivedArgs(TheMessage.TheBytes, this));
                                        }
                                    }
                                    break;
                                case ClientModes.ManagerClient:
                                    // Manager mode does no framing here and hands on the whole
                                    // buffer of BufferSize bytes.
                                    OnMessageReceived(new ClientMessageReceivedArgs((byte[])Result.AsyncState, this));
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // This inner catch lets the next receive still be posted after a
                            // message fails to decode.
                            OnErrorMessage(new ErrorMessageEventArgs(e.Message));
                        }
                        //Receive the next bytes only now, so that they are handled after these.
                        byte[] Buffer = new byte[BufferSize];
                        TheSocket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, ReceiveCallback, Buffer);
                    }
                    else
                    {
                        // Zero bytes read means the remote side closed the connection.
                        Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                OnErrorMessage(new ErrorMessageEventArgs(e.Message));
            }
        }
    }

    /// <summary>
    /// Carries the payload and the Client it arrived on, so one handler can serve several clients
    /// and reply on the right one.
    /// </summary>
    public class ClientMessageReceivedArgs : EventArgs
    {
        public byte[] TheBytes;
        public Client TheClient;

        internal ClientMessageReceivedArgs(byte[] ABytes, Client AClient)
        {
            TheBytes = ABytes;
            TheClient = AClient;
        }
    }
}
