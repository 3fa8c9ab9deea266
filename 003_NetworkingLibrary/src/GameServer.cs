/*
 * Runs a TCP server that accepts clients, reads their data, and relays game messages between them.
 * Start creates a TcpListener and begins an accept loop in AcceptSocket, which wraps each socket
 * in a GameServerClient keyed by a new Guid in the Clients dictionary. Each GameServerClient runs
 * its own receive loop and raises its OnMessageReceived. GameServer joins those bytes with that
 * client's Pending bytes, splits out whole messages, and either raises its own OnMessageReceived,
 * forwards the framed message to the other clients, or both, depending on ServerOnly and
 * MessageHiding. Clients is shared across these callbacks and guarded by lock(Clients); Stop ends
 * the listener and closes every client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Net.Sockets;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace NetworkingLibrary
{
    public class GameServer
    {
        /// <summary>
        /// Set by Start through Initialise and cleared by Stop. Until it is true, both Send methods
        /// return false, and Start's Port argument is used only when it is false.
        /// </summary>
        bool Initialised = false;
        /// <summary>
        /// Static and shared by all servers. It sizes each client's receive buffer and each
        /// accepted socket's send and receive buffers, within the same limit as Client.BufferSize.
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
        public bool Terminating
        {
            get { return terminating; }
            // Latches once true: after Terminating = true, a later Terminating = false leaves it
            // true. Only Start clears it, by writing the field directly.
            set { terminating = terminating ? true : value; }
        }
        bool terminating = false;
        public int MaxConnections
        {
            get { return maxConnections; }
            set 
            {
                try
                {
                    // Negative values are reported through OnError and ignored. Lowering the limit
                    // stops clients until the count fits. Example: with 5 clients, setting 3 stops
                    // the 2 that dictionary enumeration gives last. Each Stop raises
                    // OnDisconnected, whose handler removes the entry on this same thread (the
                    // lock is re-entrant), so the Remove below finds nothing left to remove.
                    if (value > -1)
                    {
                        maxConnections = value;
                        lock (Clients)
                        while (Clients.Count > maxConnections)
                        {
                            Guid LastID = Clients.Last().Key;
                            GameServerClient TheServerClient = Clients[LastID];
                            if (TheServerClient != null)
                            {
                                TheServerClient.Stop();
                                Clients.Remove(LastID);
                            }
                        }
                    }
                    else
                    {
                        OnError(new ErrorMessageEventArgs("Value must be greater than or equal to 0"));
                    }
                }
                catch (Exception x)
                {
                    OnError(new ErrorMessageEventArgs(x.Message));
                }
            }
        }
        int maxConnections = 20;
        /// <summary>
        /// Written by the accept callback and the disconnect handler, and read by Send and Stop on
        /// other threads; each of these takes lock(Clients).
        /// </summary>
        Dictionary<Guid, GameServerClient> Clients = new Dictionary<Guid, GameServerClient>();
        /// <summary>
        /// When true, messages not marked ServerOnly are only relayed to the other clients and
        /// never raised locally.
        /// </summary>
        public bool MessageHiding = true;
        public GameServer(MaxConnectionsDelegate OnMaxConnectionsReached, MessageReceivedDelegate OnAMessageReceived)
        {
            // Subscribing GameServer_OnError keeps OnError non-null, so the many OnError(...)
            // calls need no null check.
            OnError += new ErrorMessageDelegate(GameServer_OnError);
            OnMaxConnections += OnMaxConnectionsReached;
            OnMessageReceived += OnAMessageReceived;
        }

        void GameServer_OnError(ErrorMessageEventArgs e)
        {
            
        }

        TcpListener TheListener;
        AsyncCallback AcceptSocketCallback;
        bool Initialise(int Port)
        {
            try
            {
                // Listens on every local IPv4 interface.
                TheListener = new TcpListener(IPAddress.Any,Port);
                AcceptSocketCallback = new AsyncCallback(AcceptSocket);
                return true;
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }
        public bool Start(int Port, int MaximumConnections)
        {
            try
            {
                terminating = false;
                bool Success = true;
                if (!Initialised)
                {
                    Success = Initialised = Initialise(Port);
                }
                if (Success)
                {
                    MaxConnections = MaximumConnections;
                    // The accept backlog is set to the connection limit.
                    TheListener.Start(MaxConnections);
                    // Starts the accept loop; each AcceptSocket call posts the next accept itself.
                    TheListener.BeginAcceptSocket(AcceptSocketCallback, null);
                }
                return Success;
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }
        public bool Stop()
        {
            try
            {
                // Set before the listener stops, so the pending accept callback that completes on
                // Stop sees it and returns without posting another accept.
                Terminating = true;
                TheListener.Stop();
                TheListener = null;
                Initialised = false;
                int errs = 0;
                GameServerClient[] TheClients;
                // The clients are copied under the lock and stopped outside it, because each Stop
                // raises OnDisconnected, which takes the lock and removes that client. The result
                // is true only if every client stopped cleanly.
                lock (Clients) TheClients = Clients.Values.ToArray();
                for (int i = 0; i < TheClients.Length; i++)
                {
                    GameServerClient TheClient = TheClients[i];
                    TheClient.Terminating = true;
                    if (!TheClient.Stop())
                    {
                        errs++;
                    }
                }
                return errs == 0;
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }
        private void AcceptSocket(IAsyncResult Result)
        {
            try
            {
                if (!Terminating)
                {
                    // Three cases: room left, so the socket is wrapped and started; full, so it is
                    // accepted and closed at once; or terminating, so nothing happens and the loop
                    // ends.
                    if (Clients.Count < MaxConnections)
                    {
                        if (Result != null && TheListener != null)
                        {
                            Socket ASocket = TheListener.EndAcceptSocket(Result);
                            if (ASocket != null)
                            {
                                try
                                {
                                    //Blocking, so that Send writes the whole message.
                                    ASocket.Blocking = true;
                                    ASocket.DontFragment = false;
                                    // With linger on, Close waits up to 5 seconds to send any
                                    // unsent data.
                                    ASocket.LingerState = new LingerOption(true, 5);
                                    ASocket.NoDelay = true;
                                    ASocket.ReceiveBufferSize = BufferSize;
                                    ASocket.SendBufferSize = BufferSize;
                                    if (ASocket.Connected)
                                    {
                                        GameServerClient TheClient = new GameServerClient(ASocket,((IPEndPoint)ASocket.RemoteEndPoint).Address,Guid.NewGuid());
                                        TheClient.OnMessageReceived += new MessageReceivedDelegate(TheClient_OnMessageReceived);
                                        TheClient.OnDisconnected += new GameServerClient.DisconnectedDelegate(TheClient_OnDisconnected);
                                        // Added before Start, so a disconnect raised by the very
                                        // first read finds an entry to remove.
                                        lock (Clients) Clients.Add(TheClient.ID, TheClient);
                                        // If the first receive cannot be posted, the socket is
                                        // closed and the entry is taken back out.
                                        if (!TheClient.Start())
                                        {
                                            ASocket.Close();
                                            try
                                            {
                                                lock (Clients) Clients.Remove(TheClient.ID);
                                            }
                                            catch { }
                                        }
                                        if (OnConnectionAccepted != null)
                                        {
                                            OnConnectionAccepted();
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    ASocket.Close();
                                    OnError(new ErrorMessageEventArgs(e.Message));
                                }
                                // The next accept is posted even after a failed setup, so one bad
                                // connection does not stop the server from listening.
                                TheListener.BeginAcceptSocket(AcceptSocketCallback, null);
                            }
                        }
                    }
                    else
                    {
                        //Full: refuse this connection and wait for the next one.
                        TheListener.EndAcceptSocket(Result).Close();
                        // Refused connections are accepted and closed rather than left waiting in
                        // the backlog.
                        TheListener.BeginAcceptSocket(AcceptSocketCallback, null);
                    }
                    // Checked after every accept, so OnMaxConnections fires again for each refused
                    // connection while the server is full.
                    if (Clients.Count >= MaxConnections)
                    {
                        if (OnMaxConnections != null)
                        {
                            OnMaxConnections();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
        }

        /// <summary>
        /// Runs when a GameServerClient stops. If OnClientDisconnect has no subscriber, raising it
        /// throws, and the inner catch swallows that so the removal still stands.
        /// </summary>
        void TheClient_OnDisconnected(GameServerDisconnectedEventArgs e)
        {
            try
            {
                lock (Clients) Clients.Remove(e.TheClient.ID);
                try
                {
                    OnClientDisconnect(e);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the client's receive thread before its next receive is posted, so Pending is
        /// updated in arrival order. Routing: CloseConnection set stops the client and raises the
        /// payload; ServerOnly set raises it only; ServerOnly clear with MessageHiding off forwards
        /// it and raises it; ServerOnly clear with MessageHiding on only forwards it.
        /// </summary>
        void TheClient_OnMessageReceived(GameServerMessageReceivedEventArgs e)
        {
            try
            {
                List<Byte[]> MessageList = GlobalMethods.GetAllMessages(e.TheClient.Pending.Concat(e.TheBytes).ToArray(), out e.TheClient.Pending);
                for (int h = 0; h < MessageList.Count; h++)
                {
                    GameServerMessageObject TheMessage = (GameServerMessageObject)GlobalMethods.FromBytes(MessageList[h]);
                    if (TheMessage != null)
                    {
                        //If the client is not disconnecting, handle the local callback.
                        if (!TheMessage.CloseConnection)
                        {
                            //If the message is a message to the server.
                            if (TheMessage.ServerOnly || !MessageHiding)
                            {
                                //Make sure the message does not get sent back to the client.
                                if (!TheMessage.ServerOnly)
                                {
                                    // MessageList items have had their length header removed, so
                                    // FormMessage adds a new one. The sender is excluded.
                                    Send(GlobalMethods.FormMessage(MessageList[h]), e.TheClient.ID);
                                }
                                //The message should only be visible to the server. Call back to the local server.
                                OnMessageReceived(new GameServerMessageReceivedEventArgs(TheMessage.TheBytes, e.TheClient));
                            }
                            else
                            {
                                //If the intended destination is other Networking clients and
                                //message hiding is enabled, send it back out to all the clients,
                                //excluding the original client.
                                Send(GlobalMethods.FormMessage(MessageList[h]), e.TheClient.ID);
                            }
                        }
                        else
                        {
                            //The client asked to close the connection.
                            e.TheClient.Stop();

                            //Call back with the last message sent.
                            OnMessageReceived(new GameServerMessageReceivedEventArgs(TheMessage.TheBytes, e.TheClient));
                        }
                    }
                }
            }
            catch (Exception x)
            {
                OnError(new ErrorMessageEventArgs(x.Message));
            }
        }
        /// <summary>
        /// The buffer goes out unchanged, so a game-mode Client can decode it only if it is already
        /// a FormMessage frame of a serialized GameServerMessageObject. Returns true with no
        /// clients, and false if any client's send failed.
        /// </summary>
        public bool Send(byte[] TheBuffer)
        {
            try
            {
                if (Initialised)
                {
                    if (!Terminating)
                    {
                        //Assume True for output type.
                        bool Result = true;
                        GameServerClient[] TheClients;
                        lock (Clients) TheClients = Clients.Values.ToArray();
                        foreach (GameServerClient TheClient in TheClients)
                        {
                            //Send the buffer to the client.
                            bool ClientResult = TheClient.Send(TheBuffer);
                            //Set the success flag of the output to false if the bSuccess flag is false.
                            Result = !Result ? Result : ClientResult;
                        }
                        //Return the output.
                        return Result;
                    }
                }
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }
        /// <summary>
        /// Same as Send, but skips ExcludeID. With only the sender connected, nothing is sent and
        /// the result is true.
        /// </summary>
        public bool Send(byte[] TheBuffer, Guid ExcludeID)
        {
            try
            {
                if (Initialised)
                {
                    if (!Terminating)
                    {
                        //Assume True for output type.
                        bool Result = true;
                        GameServerClient[] TheClients;
                        lock (Clients) TheClients = Clients.Values.ToArray();
                        foreach (GameServerClient TheClient in TheClients)
                        {
                            //If the ID is not the one to exclude.
                            if (TheClient.ID != ExcludeID)
                            {
                                //Send the buffer to the client.
                                bool ClientResult = TheClient.Send(TheBuffer);
                                //Set the success flag of the output to false if the bSuccess flag is false.
                                Result = !Result ? Result : ClientResult;
                            }
                        }
                        //Return the output.
                        return Result;
                    }
                }
            }
            catch (Exception e)
            {
                OnError(new ErrorMessageEventArgs(e.Message));
            }
            return false;
        }

        #region " Callbacks "
        //Callbacks
        //All connected clients
        public Dictionary<Guid, GameServerClient> AllClients
        {
            get
            {
                // Returns the live dictionary, not a copy. The server's own reads and writes lock
                // on this same object.
                return Clients;
            }
        }

        //////
        /// Error Message Callback
        //////
        public event ErrorMessageDelegate OnError;

        //////
        /// Maximum Number of client(s) callback
        //////
        public event MaxConnectionsDelegate OnMaxConnections;

        //////
        /// Client Received Message Callback
        //////
        static int bufferSize = 100000;
        public delegate void MessageReceivedDelegate(GameServerMessageReceivedEventArgs e);
        public event MessageReceivedDelegate OnMessageReceived;

        //////
        /// Client Disconnected Callback
        //////
        public delegate void ClientDisconnectDelegate(GameServerDisconnectedEventArgs e);
        public event ClientDisconnectDelegate OnClientDisconnect;

        //////
        /// Client Connected Callback
        //////
        public event ConnectedDelegate OnConnectionAccepted;

        #endregion
    }



    /// <summary>
    /// TheClient stays null when the one-argument constructor is used.
    /// </summary>
    public class GameServerMessageReceivedEventArgs : EventArgs
    {
        public byte[] TheBytes;
        public GameServerClient TheClient;

        internal GameServerMessageReceivedEventArgs(byte[] ABytes)
        {
            TheBytes = ABytes;
        }

        internal GameServerMessageReceivedEventArgs(byte[] ABytes, GameServerClient AClient)
        {
            TheBytes = ABytes;
            TheClient = AClient;
        }
    }
    /// <summary>
    /// One accepted connection. Start posts the first receive, Read keeps the loop going until
    /// Terminating is set, and Stop closes the socket and tells the owning GameServer through
    /// OnDisconnected.
    /// </summary>
    public class GameServerClient
    {
        Socket TheSocket;
        IPAddress remoteAddress;
        public IPAddress RemoteAddress
        {
            get
            {
                return remoteAddress;
            }
        }
        public Guid ID;
        /// <summary>
        /// Set by Stop and by GameServer.Stop; Read checks it before posting another receive.
        /// </summary>
        internal bool Terminating = false;
        //Bytes of a message that has not fully arrived yet.
        internal byte[] Pending = new byte[0];
        AsyncCallback ReceiveCallback;

        #region " Callbacks "

        internal event GameServer.MessageReceivedDelegate OnMessageReceived;
        internal delegate void DisconnectedDelegate(GameServerDisconnectedEventArgs e);
        internal event DisconnectedDelegate OnDisconnected;

        #endregion

        System.Threading.ManualResetEvent TerminateWait = new System.Threading.ManualResetEvent(false);
        
        internal GameServerClient(Socket ASocket,IPAddress ARemoteAddress,Guid AnID)
        {
            TheSocket = ASocket;
            remoteAddress = ARemoteAddress;
            ID = AnID;
        }

        /// <summary>
        /// Returns false if the first BeginReceive throws, for example on a socket that is already
        /// closed.
        /// </summary>
        internal bool Start()
        {

            try
            {
                ReceiveCallback = new AsyncCallback(Read);

                byte[] Buffer = new byte[GameServer.BufferSize];
                TheSocket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, ReceiveCallback, Buffer);
                return true;
            }
            catch { }
            return false;
        }

        private void Read(IAsyncResult Result)
        {
            try
            {
                int BytesRead = TheSocket.EndReceive(Result);
                if (BytesRead > 0)
                {
                    // Only the BytesRead bytes are copied out of the buffer. The event runs
                    // synchronously, so the server has handled these bytes before the next receive
                    // is posted.
                    OnMessageReceived(new GameServerMessageReceivedEventArgs(((byte[])Result.AsyncState).Take(BytesRead).ToArray(),this));
                }
                else
                {
                    // Zero bytes means the peer closed. Stop sets Terminating, so no receive is
                    // posted below.
                    Stop();
                }
                //Receive the next bytes only now, so that they are handled after these.
                if (!Terminating)
                {
                    if (TheSocket.Connected)
                    {
                        byte[] Buffer = new byte[GameServer.BufferSize];
                        TheSocket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, ReceiveCallback, Buffer);
                    }
                    else
                    {
                        Stop();
                    }
                }
            }
            catch
            {
                //The connection failed, for example it was reset.
                if (!Terminating)
                {
                    // Closing the socket in Stop makes the pending EndReceive throw; since
                    // Terminating is already set, Stop is not called a second time.
                    Stop();
                }
            }
        }

        /// <summary>
        /// Blocking send of the buffer as given; any exception becomes false.
        /// </summary>
        public bool Send(byte[] TheBuffer)
        {
            try
            {
                TheSocket.Send(TheBuffer);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Terminating is set before Close, so the Read callback that the close completes does not
        /// post a receive or call Stop again. Each call raises OnDisconnected.
        /// </summary>
        internal bool Stop()
        {
            try
            {
                Terminating = true;
                TheSocket.Close();
                OnDisconnected(new GameServerDisconnectedEventArgs(this));
                return !TheSocket.Connected;
            }
            catch { }
            return false;
        }
    }
    /// <summary>
    /// Serialized with BinaryFormatter, hence [Serializable]. Client.GSSend builds it, and both
    /// sides decode it through FromBytes, whose binder allows this type.
    /// </summary>
    [Serializable()]
    internal class GameServerMessageObject
    {
        public bool ServerOnly;
        public byte[] TheBytes;
        public bool CloseConnection;
        internal GameServerMessageObject(byte[] ABytes,bool IsServerOnly,bool ShouldCloseConnection)
        {
            TheBytes = ABytes;
            ServerOnly = IsServerOnly;
            CloseConnection = ShouldCloseConnection;
        }
    }
    public class GameServerDisconnectedEventArgs : EventArgs
    {
        public GameServerClient TheClient;

        internal GameServerDisconnectedEventArgs(GameServerClient AClient)
        {
            TheClient = AClient;
        }
    }
}
