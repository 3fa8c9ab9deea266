using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NetworkingLibrary
{
    /// <summary>
    /// This is a simple TCP server for thin client use
    /// </summary>
    public class ManagerServer
    {
        /// <summary>
        /// Has the Initialise method been called
        /// </summary>
        private bool Initialised;

        /// <summary>
        /// Getting true will stop all traffic
        /// </summary>
        public bool Terminating
        {
            get { return terminating; }
            // Once true, the setter keeps it true; only Start clears it, by writing the field
            // directly.
            set { terminating = terminating ? true : value; }
        }
        /// <summary>
        /// Once the Terminating flag is set it can not be undone
        /// </summary>
        private bool terminating;

        /// <summary>
        /// Sets and gets the Maximum Connections allowed by this TCP Server.
        /// </summary>
        /// <value>Default is 100, but can be set</value>
		public int MaxConnections 
        {
            get { return maxConnections; }
            set 
            {
                try
                {
                    // Zero is accepted and stops every connected client; a negative value changes
                    // nothing and is reported through OnError instead of thrown.
                    if (value > -1)
                    {
                        maxConnections = value;

                        // The lock covers the whole trim loop. Stop raises OnDisconnected, whose
                        // server handler locks Clients again on this thread and removes the entry,
                        // so the Remove below may find nothing. For example, 5 clients and a new
                        // limit of 3 stops 2 of them.
                        lock (Clients)
                        while (Clients.Count > maxConnections)
                        {
                            Guid LastID = Clients.Last().Key;

                            ManagerServerClient TheServerClient = Clients[LastID];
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
                catch (Exception ex)
                {
                    OnError(new ErrorMessageEventArgs(ex.Message));
                }
            }
        }

        /// <summary>
        /// Maximum number of connections before conneciton limit delegat is called
        /// Default this value is 100
        /// </summary>
        private int maxConnections = 100;

        /// <summary>
        /// Set or Get the BufferSize for recieve on the TCP connections
        /// BufferSize can not be greater then Properties.Settings.Default.MaxBufferSize
        /// This setting is also used as the size for each message send.
        /// Defaults to Properties.Settings.Default.MaxBufferSize - 30 (for Encoded message header size)
        /// </summary>
        public static int BufferSize
        {
            set
            {
                // Static setter with no instance events, so it throws rather than reporting
                // through OnError. With MaxBufferSize at 10000000, any value at or above 10000000
                // minus LengthBytesLength is rejected.
                if (value >= NetworkingLibrary.Properties.Settings.Default.MaxBufferSize - GlobalMethods.LengthBytesLength)
                {
                    throw new InvalidCastException("Value must be less than " + (NetworkingLibrary.Properties.Settings.Default.MaxBufferSize - GlobalMethods.LengthBytesLength).ToString());
                }
                else
                {
                    bufferSize = value;
                }
            }
            get
            {
                return bufferSize;
            }
        }
        /// <summary>
        /// Shared by every server; a change applies to sockets accepted and receive buffers
        /// allocated afterwards.
        /// </summary>
        private static int bufferSize = 100000;

        /// <summary>
        /// Delegate THAT HOLDS ALL CALLBACK INFO FOR ERRORS THAT OCCUR ANYWHERE IN THE PROGRAM
        /// </summary>
        /// <param name="e"></param>
        public event ErrorMessageDelegate OnError;

        /// <summary>
        /// This is executed when a connection is tried but the connection server is already full
        /// </summary>
        public event MaxConnectionsDelegate OnMaxConnections;

        /// <summary>
        /// When a message is received this method is executed
        /// </summary>
        /// <param name="e">ManagerServerMessageReceivedEventArgs</param>
        public delegate void MessageReceivedDelegate(ManagerServerMessageReceivedEventArgs e);
        /// <summary>
        /// This is when a message is received. This is where you will get messages
        /// from a TCP client once they are sent.
        /// </summary>
        public event MessageReceivedDelegate OnMessageReceived;

        /// <summary>
        /// When a client disconnects this method is raised.
        /// </summary>
        /// <param name="e">ManagerServerDisconnectedEventArgs</param>
        public delegate void ClientDisconnectDelegate(ManagerServerDisconnectedEventArgs e);
        /// <summary>
        /// When a client disconnects this is then raised.
        /// </summary>
        public event ClientDisconnectDelegate OnClientDisconnect;

        /// <summary>
        /// This holds all the clients this server knows about indexed by the ID of class ManagerServerClient
        /// </summary>
        private Dictionary<Guid, ManagerServerClient> Clients = new Dictionary<Guid, ManagerServerClient>();
        /// <summary>
        /// Gets the list of all currently connected clients by ID
        /// </summary>
        public Dictionary<Guid, ManagerServerClient> AllClients
        {
            // Returns the live dictionary. Internal code locks on this same object, so a caller
            // enumerating it can lock on it too.
            get { return Clients; }
        }

        /// <summary>
        /// This is the TCPListener object used to listen for traffic on a port
        /// </summary>
        private TcpListener TheListener;
        /// <summary>
        /// Every time a client connects this callback is called (AcceptSocketCallback)
        /// </summary>
        private AsyncCallback AcceptSocketCallback;

        /// <summary>
        /// Calls methods to initialise the server for attempts at making a TCP connection
        /// (Setting OnError, OnMaxConnections and OnMessageReceived are necessary before you can make a valid Server connection
        /// Error Delegate can be used without OnError being set)
        /// </summary>
        /// <param name="OnMaxConnectionsReached">OnMaxConnections</param>
        /// <param name="OnAMessageReceived">OnMessageReceived</param>
        public ManagerServer(MaxConnectionsDelegate OnMaxConnectionsReached, MessageReceivedDelegate OnAMessageReceived)
        {
            //Creating local event handle for static method delegate ErrorMessageDelegate
            OnError += new ErrorMessageDelegate(ManagerServer_OnError);
            // OnError always has the empty handler added above, so OnError(...) is called without
            // a null check. A null OnAMessageReceived leaves OnMessageReceived empty, and raising
            // it then throws inside the receive handler, which reports through OnError.
            OnMaxConnections += OnMaxConnectionsReached;
            OnMessageReceived += OnAMessageReceived;
        }

        /// <summary>
        /// Local/Static event handler that does nothing
        /// </summary>
        private void ManagerServer_OnError(ErrorMessageEventArgs e)
        {
        }

        /// <summary>
        /// Used to initialise underlying classes to perform network traffic
        /// </summary>
        /// <param name="Port">TCP port number to listen on</param>
        /// <returns></returns>
        private bool Initialise(int Port)
        {
            try
            {
                // Listens on every local interface. The listener is only created here and is
                // started in Start; a port out of range throws and ends in the catch below.
                TheListener = new TcpListener(IPAddress.Any, Port);
                AcceptSocketCallback = new AsyncCallback(AcceptSocket);
                return true;
            }
            catch (Exception ex)
            {
                // Returning false keeps Initialised false, so the next Start tries again.
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Start the server listening for traffic on TCP Port and accepting sockets.
        /// </summary>
        /// <param name="Port">TCP port to listen on</param>
        /// <param name="MaximumConnections">Maximum number of connections the server will accept</param>
        /// <returns>If it has started</returns>
        public bool Start(int Port, int MaximumConnections)
        {
            try
            {
                // Written to the field because the Terminating setter cannot clear the flag; this
                // is what allows a restart after Stop.
                terminating = false;
                bool Result = true;

                // Until Stop clears Initialised, a second Start reuses the existing listener and
                // ignores the new Port.
                if (!Initialised)
                {
                    Result = Initialised = Initialise(Port);
                }

                if (Result)
                {
                    // Applied before listening, so clients above a lower limit are stopped first.
                    // A negative value keeps the previous limit and starting continues.
                    MaxConnections = MaximumConnections;

                    // This is the backlog of pending connections, separate from the count checked
                    // in AcceptSocket.
                    TheListener.Start(MaxConnections);
                    // Only one accept is outstanding at a time; AcceptSocket begins the next one.
                    TheListener.BeginAcceptSocket(AcceptSocketCallback, null);
                }

                return Result;
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Stops the server and disconnects all current clients
        /// </summary>
        /// <returns>If it has stopped</returns>
        public bool Stop()
        {
            try
            {
                // Set before stopping the listener, because Stop completes the outstanding accept
                // and AcceptSocket must then return without touching the listener, which is null
                // by then. Calling Stop before Start throws on the null listener and returns
                // false.
                Terminating = true;

                TheListener.Stop();
                TheListener = null;
                Initialised = false;

                int StopFailures = 0;

                List<ManagerServerClient> TheClients;
                // Copied first because each client's Stop raises OnDisconnected, which removes it
                // from Clients during this loop.
                lock (Clients) TheClients = Clients.Values.ToList();
                foreach (ManagerServerClient TheClient in TheClients)
                {
                    // Set before Stop so a pending Read does not begin another receive.
                    TheClient.Terminating = true;
                    if (!TheClient.Stop())
                        StopFailures++;
                }

                // True only when every client stopped; with no clients it is true.
                return StopFailures == 0;
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        /// <summary>
        /// When a connection request has been made this delegate is called
        /// </summary>
        /// <param name="Result"></param>
        private void AcceptSocket(IAsyncResult Result)
        {
            try
            {
                // After Stop this returns without ending the accept or beginning another.
                if (!Terminating)
                {
                    if (Clients.Count < MaxConnections)
                    {
                        // Accepting continues only through the BeginAcceptSocket calls below.
                        // Leaving through any of these null checks begins no new accept.
                        if (Result != null)
                        {
                            if (TheListener != null)
                            {
                                Socket TheSocket = TheListener.EndAcceptSocket(Result);
                                if (TheSocket != null)
                                {
                                    try
                                    {
                                        //Blocking, so that Send writes the whole message.
                                        TheSocket.Blocking = true;
                                        TheSocket.DontFragment = false;
                                        // Close then blocks for up to 5 seconds while unsent data
                                        // is flushed.
                                        TheSocket.LingerState = new LingerOption(true, 5);
                                        // Nagle is off, so small messages go out at once instead
                                        // of being held to combine.
                                        TheSocket.NoDelay = true;
                                        TheSocket.ReceiveBufferSize = BufferSize;
                                        TheSocket.SendBufferSize = BufferSize;

                                        if (TheSocket.Connected)
                                        {
                                            // Each connection gets a new Guid, so several
                                            // connections from one address have different IDs.
                                            ManagerServerClient TheClient = new ManagerServerClient(TheSocket, ((IPEndPoint)TheSocket.RemoteEndPoint).Address, Guid.NewGuid());
                                            TheClient.OnMessageReceived += new MessageReceivedDelegate(TheClient_OnMessageReceived);
                                            TheClient.OnDisconnected += new ManagerServerClient.DisconnectedDelegate(TheClient_OnDisconnected);
                                            // Client errors are passed on to this server's OnError
                                            // subscribers.
                                            TheClient.OnError += new ErrorMessageDelegate(Error => OnError(Error));
                                            // Added before Start, because an immediate disconnect
                                            // in the first receive removes the entry through
                                            // TheClient_OnDisconnected. Adding afterwards could
                                            // leave a stopped client in Clients.
                                            lock (Clients) Clients.Add(TheClient.ID, TheClient);
                                            if (!TheClient.Start())
                                            {
                                                TheSocket.Close();
                                                try
                                                {
                                                    lock (Clients) Clients.Remove(TheClient.ID);
                                                }
                                                catch { }
                                            }
                                            else
                                            {
                                                // Raised only once the first receive has begun.
                                                if (OnConnectionAccepted != null)
                                                    OnConnectionAccepted();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A setup failure closes only this socket. Accepting still
                                        // continues below.
                                        TheSocket.Close();
                                        OnError(new ErrorMessageEventArgs(ex.Message));
                                    }

                                    // Begun after this connection is handled, including when it
                                    // was not connected or failed.
                                    TheListener.BeginAcceptSocket(AcceptSocketCallback, null);
                                }
                            }
                        }
                    }
                    else
                    {
                        //Full: refuse this connection and wait for the next one.
                        TheListener.EndAcceptSocket(Result).Close();
                        // The next accept is begun before OnMaxConnections is raised, so a
                        // throwing handler does not stop accepting.
                        TheListener.BeginAcceptSocket(AcceptSocketCallback, null);

                        if (OnMaxConnections != null)
                            OnMaxConnections();
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
        }

        /// <summary>
        /// On Client Disconnect removes the client and re-raises the event to main program
        /// </summary>
        /// <param name="e">ManagerServerDisconnectedEventArgs</param>
        private void TheClient_OnDisconnected(ManagerServerDisconnectedEventArgs e)
        {
            try
            {
                // Stop can run more than once for one connection. Remove of an absent ID does
                // nothing, so repeated calls are harmless.
                lock (Clients) Clients.Remove(e.TheClient.ID);
                lock (Servers) Servers.Remove(e.TheClient.ID);

                try
                {
                    // With no subscriber, or one that throws, the exception is swallowed, and the
                    // removal above still stands.
                    OnClientDisconnect(e);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// OnMessageReceived function
        /// This is where you will receive your messages
        /// </summary>
        /// <param name="e">ManagerServerMessageReceivedEventArgs</param>
        private void TheClient_OnMessageReceived(ManagerServerMessageReceivedEventArgs e)
        {
            try
            {
                // A message that deserialized to null is dropped and OnMessageReceived is not
                // raised.
                if (e.TheMessageObject != null)
                {
                    // A CloseConnection message skips the server list and stops the client, but is
                    // still passed to OnMessageReceived below.
                    if (!e.TheMessageObject.CloseConnection)
                    {
                        //Other clients' threads change the server list too, so the whole chain below holds it.
                        lock (Servers)
                        //Add another server to the server list
                        if (e.TheMessageObject.TheMessageType == ManagerServerMessageType.AddServer)
                        {
                            // Keyed by connection ID, so one connection registers once. Two
                            // connections from the same address both register.
                            if (!Servers.ContainsKey(e.TheClient.ID))
                            {
                                Servers.Add(e.TheClient.ID, e.TheClient);
                            }
                        }
                        //Remove a server from the server list
                        else if (e.TheMessageObject.TheMessageType == ManagerServerMessageType.RemoveServer)
                        {
                            if (Servers.ContainsKey(e.TheClient.ID))
                            {
                                Servers.Remove(e.TheClient.ID);
                            }
                            else
                            {
                                // The sender's own connection is not registered, so every
                                // registered connection from the same remote address is removed
                                // instead. Addresses are compared as strings.
                                try
                                {
                                    //Remove bad server
                                    List<ManagerServerClient> BadServers = Servers.Values.Where(Sers => Sers.RemoteAddress.ToString() == e.TheClient.RemoteAddress.ToString()).ToList();

                                    if (BadServers != null && BadServers.Count > 0)
                                    {
                                        foreach (ManagerServerClient CurrBad in BadServers)
                                        {
                                            Servers.Remove(CurrBad.ID);
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        //Return a list of all connected servers
                        else if (e.TheMessageObject.TheMessageType == ManagerServerMessageType.GetServers)
                        {
                            // IPAddress compares by value. A later entry with an address already
                            // listed is removed from Servers, not just skipped. For example,
                            // entries with addresses A, B, A give a reply of A, B and leave two
                            // entries in Servers.
                            List<IPAddress> IPL = new List<IPAddress>();
                            for (int i = 0; i < Servers.Count; i++)
                            {
                                ManagerServerClient Server = Servers.ElementAt(i).Value;
                                if (!IPL.Contains(Server.RemoteAddress))
                                {
                                    try
                                    {
                                        IPL.Add(Server.RemoteAddress);
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    Servers.Remove(Server.ID);
                                    //The next server has moved into this place.
                                    i--;
                                }
                            }
                            // The address list is serialized as the payload of a ServersResponse
                            // with CloseConnection false, and sent only to the requester.
                            ManagerServerMessageObject MO = new ManagerServerMessageObject(GlobalMethods.ToBytes(IPL), ManagerServerMessageType.ServersResponse, false);
                            // Sent while Servers is still locked. A failed send returns false here
                            // and is not reported.
                            e.TheClient.Send(GlobalMethods.ToBytes(MO));
                        }
                        //Other here is designed as a catch all
                        else if (e.TheMessageObject.TheMessageType == ManagerServerMessageType.Other)
                        {

                        }
                    }
                    else
                    {
                        // Stop raises OnDisconnected, which removes this client from both Clients
                        // and Servers.
                        e.TheClient.Stop();
                    }

                    // Raised for every non-null message, including those handled above.
                    OnMessageReceived(e);
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
        }

        /// <summary>
        /// This is where you will send messages out
        /// </summary>
        /// <param name="TheBuffer">What you are sending (simply just the encoded bytes of a log that has already been created)</param>
        /// <returns>if they all successfully sent</returns>
        public bool Send(byte[] TheBuffer)
        {
            try
            {
                // Returns false before Start and after Stop. With no clients it returns true.
                if (Initialised && !Terminating)
                {
                    bool Result = true;

                    List<ManagerServerClient> TheClients;
                    lock (Clients) TheClients = Clients.Values.ToList();
                    foreach (ManagerServerClient Client in TheClients)
                    {
                        bool ClientResult = Client.Send(TheBuffer);
                        // Once any client fails, the result stays false, but the remaining clients
                        // still get the message.
                        Result = (!Result ? Result : ClientResult);
                    }

                    return Result;
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        /// <summary>
        /// This is where you will send messages out to a specific client
        /// This can be used to respond back to whoever sent a message
        /// NOTE: ID for the client is in the message received.
        /// </summary>
        /// <param name="TheBuffer">What you are sending (simply just the encoded bytes of a log that has already been created)</param>
        /// <param name="ToID"></param>
        /// <returns>if the message is successfully sent or not</returns>
        public bool SendTo(byte[] TheBuffer, Guid ToID)
        {
            try
            {
                if (Initialised && !Terminating)
                {
                    // Stays false when no client has ToID.
                    bool Result = false;

                    List<ManagerServerClient> TheClients;
                    lock (Clients) TheClients = Clients.Values.ToList();
                    foreach (ManagerServerClient Client in TheClients)
                    {
                        if (Client.ID == ToID)
                        {
                            Result = Client.Send(TheBuffer);
                        }
                    }

                    return Result;
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        /// <summary>
        /// This is where you will send messages out
        /// </summary>
        /// <param name="TheBuffer">What you are sending (simply just the encoded bytes of a log that has already been created)</param>
        /// <param name="ExcludeID">ID of client to NOT send message to</param>
        /// <returns>if they all successfully sent</returns>
        public bool Send(byte[] TheBuffer, Guid ExcludeID)
        {
            try
            {
                if (Initialised && !Terminating)
                {
                    bool Result = true;

                    List<ManagerServerClient> TheClients;
                    lock (Clients) TheClients = Clients.Values.ToList();
                    foreach (ManagerServerClient Client in TheClients)
                    {
                        // Only one ID is skipped. If that is the only client, the result is true.
                        if (Client.ID != ExcludeID)
                        {
                            bool ClientResult = Client.Send(TheBuffer);
                            Result = (!Result ? Result : ClientResult);
                        }
                    }

                    return Result;
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorMessageEventArgs(ex.Message));
            }
            return false;
        }

        #region Server Connections

        /// <summary>
        /// Raised when a connection has been accepted and the client started
        /// </summary>
        public event ConnectedDelegate OnConnectionAccepted;
        /// <summary>
        /// This holds all the servers this server knows about indexed by the ID of class ManagerServerClient
        /// </summary>
        private Dictionary<Guid, ManagerServerClient> Servers = new Dictionary<Guid, ManagerServerClient>();
        /// <summary>
        /// Gets the list of all currently connected servers by ID
        /// </summary>
        public Dictionary<Guid, ManagerServerClient> AllServers
        {
            // Returns the live dictionary. Internal code locks on this same object before changing
            // it.
            get { return Servers; }
        }
        #endregion
    }
}
