/*
 * Drives a ManagerServer's registry of game servers with Client instances in manager mode and, at
 * the end, a raw socket. The server's callback queues each incoming message type and the client's
 * callback queues raw response bytes, so Expect and GetServers check them in order with a timeout.
 * The one test steps through adding, listing, removing, dropping on disconnect, the connection
 * limit and a split request. Each step relies on the state the step before it left.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class ManagerServerTests
    {
        const int Port = 56788;
        const int Timeout = 5000;
        static readonly IPAddress HostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First();

        /// <summary>
        /// xUnit creates a new instance for each test, so these queues start empty for every test.
        /// </summary>
        BlockingCollection<ManagerServerMessageType> ServerGot = new BlockingCollection<ManagerServerMessageType>();
        BlockingCollection<byte[]> ClientGot = new BlockingCollection<byte[]>();

        void Expect(ManagerServerMessageType TheType)
        {
            ManagerServerMessageType Got;
            Assert.True(ServerGot.TryTake(out Got, Timeout));
            Assert.Equal(TheType, Got);
        }

        /// <summary>
        /// Sends a GetServers request with no payload and decodes the reply: a ServersResponse
        /// whose own bytes deserialize to the list of registered addresses.
        /// </summary>
        List<IPAddress> GetServers(Client TheClient)
        {
            byte[] Bytes;
            Assert.True(TheClient.MSSend(null, ManagerServerMessageType.GetServers, false));
            Assert.True(ClientGot.TryTake(out Bytes, Timeout));
            ManagerServerMessageObject Response = (ManagerServerMessageObject)GlobalMethods.FromBytes(Bytes);
            Assert.Equal(ManagerServerMessageType.ServersResponse, Response.TheMessageType);
            return (List<IPAddress>)GlobalMethods.FromBytes(Response.TheBytes);
        }

        Client Connect()
        {
            Client TheClient = new Client(ClientModes.ManagerClient, e => ClientGot.Add(e.TheBytes));
            TheClient.OnDisconnected += () => { };
            Assert.True(TheClient.Connect(Port, HostAddress));
            return TheClient;
        }

        [Fact]
        public void ManagerServerKeepsTheListOfGameServers()
        {
            ManualResetEvent MaxReached = new ManualResetEvent(false);
            ManagerServer TheMS = new ManagerServer(() => MaxReached.Set(), e => ServerGot.Add(e.TheMessageObject.TheMessageType));
            Assert.True(TheMS.Start(Port, 100));
            try
            {
                Client GameHost = Connect();
                Assert.True(GameHost.MSSend(null, ManagerServerMessageType.AddServer, false));
                Expect(ManagerServerMessageType.AddServer);
                Assert.Single(TheMS.AllServers);

                // AddServer carried no payload, yet the list holds HostAddress, so the server
                // records the address it sees for the connection.
                Assert.Equal(new List<IPAddress> { HostAddress }, GetServers(GameHost));
                // The response was taken first, but ServerGot is a separate queue, so the
                // server-side event is still there to check in either order.
                Expect(ManagerServerMessageType.GetServers);

                Assert.True(GameHost.MSSend(null, ManagerServerMessageType.RemoveServer, false));
                Expect(ManagerServerMessageType.RemoveServer);
                Assert.Empty(TheMS.AllServers);

                Assert.True(GameHost.MSSend(null, ManagerServerMessageType.AddServer, false));
                Expect(ManagerServerMessageType.AddServer);
                Assert.True(GameHost.Disconnect());
                // Dropping a registered host is reported with the Other type and removes both its
                // connection and its listing.
                Expect(ManagerServerMessageType.Other);
                Assert.Empty(TheMS.AllClients);
                Assert.Empty(TheMS.AllServers);

                Client Player = Connect();
                Assert.Empty(GetServers(Player));
                Expect(ManagerServerMessageType.GetServers);

                // The limit is lowered while the server runs, and with Player connected one more
                // connection reaches it.
                TheMS.MaxConnections = 1;
                Connect();
                Assert.True(MaxReached.WaitOne(Timeout));

                //Once a place is free the server accepts again, and a message split across two writes arrives whole.
                Assert.True(Player.Disconnect());
                Expect(ManagerServerMessageType.Other);
                using (Socket TheSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    TheSocket.Connect(HostAddress, Port);
                    byte[] Request = GlobalMethods.FormMessage(GlobalMethods.ToBytes(new ManagerServerMessageObject(null, ManagerServerMessageType.GetServers, false)));
                    // The request goes out in two writes 200 ms apart, so the server has to join
                    // both reads before it reports GetServers.
                    TheSocket.Send(Request.Take(40).ToArray());
                    Thread.Sleep(200);
                    TheSocket.Send(Request.Skip(40).ToArray());
                    Expect(ManagerServerMessageType.GetServers);
                }
            }
            finally
            {
                TheMS.Stop();
            }
        }
    }
}
