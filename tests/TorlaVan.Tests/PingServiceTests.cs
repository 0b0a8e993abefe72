/*
 * Checks that MeasureLatencyAsync gives a non-negative latency for the loopback address and null
 * for a name under .invalid, which never resolves.
 */
using System.Threading.Tasks;
using TorlaVan.Services;
using Xunit;

namespace TorlaVan.Tests
{
    public class PingServiceTests
    {
        [Fact]
        public async Task LoopbackAnswersWithALatency()
        {
            var latency = await new PingService().MeasureLatencyAsync("127.0.0.1");

            Assert.NotNull(latency);
            Assert.True(latency >= 0);
        }

        [Fact]
        public async Task UnresolvableHostGivesNoLatency()
        {
            Assert.Null(await new PingService().MeasureLatencyAsync("no-such-host.invalid"));
        }
    }
}
