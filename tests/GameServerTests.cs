/*
 * Runs a GameServer limited to two players against Client instances and a raw socket, checking how
 * it relays framed messages. Messages go to the other players, or only to the host's callback when
 * the server-only flag is set. Each callback pushes decoded payloads into its own
 * BlockingCollection, and ManualResetEvents signal a full server and a departing player, so every
 * step waits with a timeout. Later steps depend on which players the earlier steps left connected.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class GameServerTests
    {
        /// <summary>
        /// Each test class uses its own port, so classes that xUnit runs in parallel do not
        /// collide.
        /// </summary>
        const int Port = 56789;
        const int Timeout = 5000;
        static readonly IPAddress HostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First();

        /// <summary>
        /// Builds the exact bytes a player sends: the text wrapped in a GameServerMessageObject,
        /// serialized, then framed by FormMessage. ClientTests reuses it to play the server side.
        /// </summary>
        internal static byte[] Frame(string Text, bool ServerOnly)
        {
            return GlobalMethods.FormMessage(GlobalMethods.ToBytes(new GameServerMessageObject(GlobalMethods.ToBytes(Text), ServerOnly, false)));
        }

        static Client Connect(BlockingCollection<object> Received)
        {
            Client TheClient = new Client(ClientModes.GameClient, e => Received.Add(GlobalMethods.FromBytes(e.TheBytes)));
            TheClient.OnDisconnected += () => { };
            Assert.True(TheClient.Connect(Port, HostAddress));
            return TheClient;
        }

        [Fact]
        public void GameServerRelaysMessagesBetweenPlayers()
        {
            ManualResetEvent MaxReached = new ManualResetEvent(false);
            ManualResetEvent ClientLeft = new ManualResetEvent(false);
            BlockingCollection<object> HostGot = new BlockingCollection<object>();
            BlockingCollection<object> FirstGot = new BlockingCollection<object>();
            BlockingCollection<object> SecondGot = new BlockingCollection<object>();
            GameServer TheGS = new GameServer(() => MaxReached.Set(), e => HostGot.Add(GlobalMethods.FromBytes(e.TheBytes)));
            TheGS.OnClientDisconnect += e => ClientLeft.Set();
            Assert.True(TheGS.Start(Port, 2));
            try
            {
                Client First = Connect(FirstGot);
                Client Second = Connect(SecondGot);
                Assert.True(MaxReached.WaitOne(Timeout));

                object Got;
                Assert.True(First.GSSend(GlobalMethods.ToBytes("to players"), false, false));
                Assert.True(SecondGot.TryTake(out Got, Timeout));
                Assert.Equal("to players", Got);

                // With the second flag true the message reaches only the host's callback, matching
                // ServerOnly in Frame.
                Assert.True(First.GSSend(GlobalMethods.ToBytes("to host"), true, false));
                Assert.True(HostGot.TryTake(out Got, Timeout));
                Assert.Equal("to host", Got);

                Assert.True(Second.GSSend(GlobalMethods.ToBytes("back"), false, false));
                Assert.True(FirstGot.TryTake(out Got, Timeout));
                Assert.Equal("back", Got);
                Assert.Empty(SecondGot);
                Assert.Empty(HostGot);

                //A player that comes while the server is full is turned away, and the server goes on accepting.
                MaxReached.Reset();
                // This third connection goes over the limit of two. The TCP connect itself
                // succeeds, so the full-server callback firing again is the only sign of it.
                Connect(new BlockingCollection<object>());
                Assert.True(MaxReached.WaitOne(Timeout));
                Assert.True(Second.Disconnect());
                Assert.True(ClientLeft.WaitOne(Timeout));
                Assert.Single(TheGS.AllClients);
                //The host gets the leaving message too.
                Assert.True(HostGot.TryTake(out Got, Timeout));

                //Several messages in one write, the last one split across two writes.
                ClientLeft.Reset();
                using (Socket Player = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    Player.Connect(HostAddress, Port);
                    byte[] Last = Frame("last", false);
                    // Second has left, so there is room for this raw socket. Its first read
                    // carries two whole frames and 40 bytes of a third.
                    Player.Send(Frame("to players", false).Concat(Frame("to host", true)).Concat(Last.Take(40)).ToArray());
                    Thread.Sleep(200);
                    Player.Send(Last.Skip(40).ToArray());
                    Assert.True(FirstGot.TryTake(out Got, Timeout));
                    Assert.Equal("to players", Got);
                    Assert.True(FirstGot.TryTake(out Got, Timeout));
                    Assert.Equal("last", Got);
                    Assert.True(HostGot.TryTake(out Got, Timeout));
                    Assert.Equal("to host", Got);
                    // Nothing beyond the two player messages reached First, so the server-only
                    // frame was not relayed to players.
                    Assert.Empty(FirstGot);

                    //A reset connection frees its place.
                    Player.LingerState = new LingerOption(true, 0);
                }
                // Disposing with zero linger sends a reset rather than a normal close, and the
                // server is still expected to drop the player, leaving only First.
                Assert.True(ClientLeft.WaitOne(Timeout));
                Assert.Single(TheGS.AllClients);

                //A stopped server starts again.
                Assert.True(TheGS.Stop());
                // Start runs again on the same port right after Stop, so Stop has to have released
                // the listening socket.
                Assert.True(TheGS.Start(Port, 2));
                Connect(FirstGot);
            }
            finally
            {
                TheGS.Stop();
            }
        }
    }
}
