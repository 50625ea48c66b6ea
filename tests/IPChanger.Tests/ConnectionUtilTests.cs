/*
 * Checks that validateIP accepts two well-formed addresses and rejects empty input, too few or too
 * many parts, and parts that are out of range, signed, non-numeric, empty or padded with a space.
 */
using IPChanger.Connectors;
using Xunit;

namespace IPChanger.Tests
{
    public class ConnectionUtilTests
    {
        [Fact]
        public void ValidateIPTakesOnlyFourNumbersOf0To255()
        {
            Assert.True(ConnectionUtil.validateIP("127.0.0.2"));
            Assert.True(ConnectionUtil.validateIP("255.255.255.0"));

            foreach (string ip in new[] { "", "127.0.0", "127.0.0.256", "127.0.0.x", "127.0.0.1.5", "127..0.1", "127.0.0.-1", " 127.0.0.1" })
                Assert.False(ConnectionUtil.validateIP(ip), ip);
        }
    }
}
