using System;
using System.Linq;
using System.Net;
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
            Assert.True(ErrorRaised.WaitOne(0));
        }
    }
}
