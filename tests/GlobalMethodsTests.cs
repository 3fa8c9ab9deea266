/*
 * Checks GlobalMethods framing and deserialization without sockets, feeding GetAllMessages byte
 * arrays that imitate successive reads.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class GlobalMethodsTests
    {
        static byte[] Frame(string Text)
        {
            return GlobalMethods.FormMessage(GlobalMethods.ToBytes(Text));
        }

        [Fact]
        public void ReadBytesGiveEveryWholeMessageAndKeepThePartOne()
        {
            byte[] Third = Frame("third");
            byte[] Rest;

            // Whole frames come back as payloads in order. The 10 trailing bytes of the third come
            // back in Rest, to be put in front of the next read.
            List<byte[]> Got = GlobalMethods.GetAllMessages(Frame("first").Concat(Frame("second")).Concat(Third.Take(10)).ToArray(), out Rest);
            Assert.Equal(new object[] { "first", "second" }, Got.Select(GlobalMethods.FromBytes));

            //The length header has arrived, the message not yet.
            Assert.Empty(GlobalMethods.GetAllMessages(Rest.Concat(Third.Skip(10).Take(30)).ToArray(), out Rest));

            Got = GlobalMethods.GetAllMessages(Rest.Concat(Third.Skip(40)).ToArray(), out Rest);
            Assert.Equal("third", GlobalMethods.FromBytes(Got.Single()));
            Assert.Empty(Rest);
        }

        [Fact]
        public void FromBytesReadsNoTypeThatIsNotAMessage()
        {
            // The test expects null, not an exception, when the serialized object is a
            // SortedSet<string>.
            Assert.Null(GlobalMethods.FromBytes(GlobalMethods.ToBytes(new SortedSet<string> { "a" })));
        }
    }
}
