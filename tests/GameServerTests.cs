using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class GameServerTests
    {
        const int Port = 56789;
        const int Timeout = 5000;

        static Client Connect(BlockingCollection<object> Received)
        {
            Client TheClient = new Client(ClientModes.GameClient, e => Received.Add(GlobalMethods.FromBytes(e.TheBytes)));
            TheClient.OnDisconnected += () => { };
            Assert.True(TheClient.Connect(Port, Dns.GetHostEntry(Dns.GetHostName()).AddressList.First()));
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
                Connect(new BlockingCollection<object>());
                Assert.True(MaxReached.WaitOne(Timeout));
                Assert.True(Second.Disconnect());
                Assert.True(ClientLeft.WaitOne(Timeout));
                Assert.Single(TheGS.AllClients);
                //The host gets the leaving message too.
                Assert.True(HostGot.TryTake(out Got, Timeout));
                Client Third = Connect(SecondGot);
                Assert.True(Third.GSSend(GlobalMethods.ToBytes("again"), false, false));
                Assert.True(FirstGot.TryTake(out Got, Timeout));
                Assert.Equal("again", Got);
            }
            finally
            {
                TheGS.Stop();
            }
        }
    }
}
