/*
 * Runs DeviceManager through TcpDeviceClient against a loopback FakeDevice, with a 100 ms
 * reconnect interval. The tests check that a refusal byte 0x15 comes back while no device listens
 * or an exchange fails, that the link then reconnects, and that a late request leaves another
 * exchange in flight alone.
 */
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ECRService.Tests
{
    public class DeviceManagerTests
    {
        private static readonly byte[] Payload = { 0x31, 0x41, 0x42 };
        private static readonly byte[] Nak = { 0x15 };

        private static Task<byte[]> Send(DeviceManager manager, int timeoutMs = 2000) =>
            manager.SendRequestAsync(FakeDevice.Frame(Payload), timeoutMs, CancellationToken.None);

        [Fact]
        public async Task DeviceThatIsDownIsAnsweredNakUntilItComesUp()
        {
            // Nothing listens on this port yet, so the first connect attempts fail.
            var port = FakeDevice.FreePort();
            using (var manager = new DeviceManager(new TcpDeviceClient("127.0.0.1", port), null, 100))
            {
                manager.Start();
                // The 300 ms deadline runs out while the request waits for the connection.
                Assert.Equal(Nak, await Send(manager, 300));
                // The connect loop retries every 100 ms, so it reaches the device within the 2000
                // ms default deadline.
                using (new FakeDevice(port))
                    Assert.Equal(FakeDevice.Answer(Payload), await Send(manager));
                manager.Stop();
            }
        }

        [Theory]
        [InlineData("other command byte")]
        [InlineData("no reply")]
        [InlineData("dropped link")]
        public async Task FailedExchangeIsAnsweredNakAndTheLinkReconnects(string fault)
        {
            using (var device = new FakeDevice())
            using (var manager = new DeviceManager(new TcpDeviceClient("127.0.0.1", device.Port), null, 100))
            {
                // In the mismatch case the request carries command 0x31 at index 3, but the reply
                // has 0x32 after its 0x06 at index 4. An empty reply writes nothing, and null
                // closes the link.
                device.Reply = payload =>
                    fault == "other command byte" ? FakeDevice.Answer(new byte[] { 0x32, 0x41, 0x42 })
                    : fault == "no reply" ? new byte[0]
                    : null;
                manager.Start();
                Assert.Equal(Nak, await Send(manager, 500));

                // After the failure, DeviceManager has closed and reopened the link, so the
                // default answer comes through.
                device.Reply = FakeDevice.Answer;
                Assert.Equal(FakeDevice.Answer(Payload), await Send(manager));
                manager.Stop();
            }
        }

        [Fact]
        public async Task RequestThatCannotGetTheLinkInTimeLeavesTheExchangeInFlightAlone()
        {
            using (var device = new FakeDevice())
            using (var manager = new DeviceManager(new TcpDeviceClient("127.0.0.1", device.Port), null, 100))
            {
                var onTheLink = new TaskCompletionSource<bool>();
                // Holds the device for 500 ms after the request arrives.
                device.Reply = payload => { onTheLink.TrySetResult(true); Thread.Sleep(500); return FakeDevice.Answer(payload); };
                manager.Start();
                var inFlight = Send(manager);
                await onTheLink.Task;
                // The in-flight request holds the send lock, so this 100 ms request times out
                // waiting for it.
                Assert.Equal(Nak, await Send(manager, 100));
                // The first exchange still completes, so the refused request did not close the
                // link.
                Assert.Equal(FakeDevice.Answer(Payload), await inFlight);
                manager.Stop();
            }
        }
    }
}
