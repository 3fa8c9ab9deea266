using System;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class BufferSizeTests
    {
        // Properties.Settings.Default.MaxBufferSize defaults to 10000000; the last 30 bytes are the message header.
        [Fact]
        public void BufferSizeKeepsRoomForTheHeader()
        {
            Client.BufferSize = Client.BufferSize;
            Assert.Throws<InvalidCastException>(() => Client.BufferSize = 10000000 - 30);
        }
    }
}
