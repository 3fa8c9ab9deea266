using System.Collections.Generic;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class GlobalMethodsTests
    {
        [Fact]
        public void FromBytesReadsNoTypeThatIsNotAMessage()
        {
            Assert.Null(GlobalMethods.FromBytes(GlobalMethods.ToBytes(new SortedSet<string> { "a" })));
        }
    }
}
