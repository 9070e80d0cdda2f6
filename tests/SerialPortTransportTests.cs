/*
 * Checks that a failed open reports the transport's own port path, even after a second transport
 * with another path was created.
 */
using System;
using Xunit;

namespace ZenleMex.Tests
{
    public class SerialPortTransportTests
    {
        [Fact]
        public void EachTransportOpensItsOwnPort()
        {
            var first = new SerialPortTransport("/dev/zenlemex-first");
            // Never opened, so its path appearing in the error would show shared state.
            var second = new SerialPortTransport("/dev/zenlemex-second");

            Exception e = Assert.ThrowsAny<Exception>(() => first.Open());
            Assert.Contains("/dev/zenlemex-first", e.Message);
        }
    }
}
