/*
 * Tests Client on its own: the buffer-size setter, a failed connect, and rebuilding game messages
 * that a raw TcpListener sends in pieces. The last test acts as the server itself, framing
 * messages with GameServerTests.Frame. The client's receive callback pushes decoded payloads into
 * a BlockingCollection, so assertions wait with a timeout instead of racing the receive thread.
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
    public class ClientTests
    {
        // Properties.Settings.Default.MaxBufferSize defaults to 10000000; the last 30 bytes are the message header.
        [Fact]
        public void BufferSizeKeepsRoomForTheHeader()
        {
            // Assigning the current value is expected to go through before the rejected value is
            // tried.
            Client.BufferSize = Client.BufferSize;
            Assert.Throws<InvalidCastException>(() => Client.BufferSize = 10000000 - 30);
        }

        [Fact]
        public void ConnectWhereNothingListensFails()
        {
            ManualResetEvent ErrorRaised = new ManualResetEvent(false);
            Client TheClient = new Client(ClientModes.ManagerClient, e => { });
            TheClient.OnErrorMessage += e => ErrorRaised.Set();

            Assert.False(TheClient.Connect(56787, Dns.GetHostEntry(Dns.GetHostName()).AddressList.First()));
            // WaitOne(0) does not wait, so the error event must already have fired by the time
            // Connect returned false.
            Assert.True(ErrorRaised.WaitOne(0));
        }

        [Fact]
        public void GameMessagesSplitAcrossReadsArriveWhole()
        {
            BlockingCollection<object> Got = new BlockingCollection<object>();
            TcpListener TheListener = new TcpListener(IPAddress.Any, 56786);
            TheListener.Start();
            try
            {
                Client TheClient = new Client(ClientModes.GameClient, e => Got.Add(GlobalMethods.FromBytes(e.TheBytes)));
                Assert.True(TheClient.Connect(56786, Dns.GetHostEntry(Dns.GetHostName()).AddressList.First()));
                using (Socket TheServer = TheListener.AcceptSocket())
                {
                    byte[] Second = GameServerTests.Frame("second", false);
                    // The first frame and the first 40 bytes of the second go out in one send, and
                    // the pause makes the rest arrive as a separate read. The client has to hold
                    // the partial frame until the rest completes it.
                    TheServer.Send(GameServerTests.Frame("first", false).Concat(Second.Take(40)).ToArray());
                    Thread.Sleep(200);
                    TheServer.Send(Second.Skip(40).ToArray());

                    object Message;
                    Assert.True(Got.TryTake(out Message, 5000));
                    Assert.Equal("first", Message);
                    Assert.True(Got.TryTake(out Message, 5000));
                    Assert.Equal("second", Message);
                }
                TheClient.Disconnect();
            }
            finally
            {
                TheListener.Stop();
            }
        }
    }
}
