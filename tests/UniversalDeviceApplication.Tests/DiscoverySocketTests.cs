/*
 * Checks that after UpdateLocalIPAddress moves the discovery socket to a new local address, a
 * datagram sent straight to that address on port 64010 raises UdpMessageReceived within two
 * seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    /// <summary>
    /// The discovery socket that NetworkComm listens on for device replies.
    /// </summary>
    public class DiscoverySocketTests
    {
        [Fact]
        public async Task RepliesReachTheUpdatedLocalAddress()
        {
            MulticastUdpClient discovery = new MulticastUdpClient(IPAddress.Parse("239.255.42.1"), 64010, IPAddress.Parse(StandInSession.NextLocalAddress()));
            TaskCompletionSource<byte[]> received = new TaskCompletionSource<byte[]>();
            // TrySetResult lets later datagrams be ignored, where SetResult would throw on the
            // already completed source.
            discovery.UdpMessageReceived += (sender, e) => received.TrySetResult(e.Buffer);
            IPAddress updated = IPAddress.Parse(StandInSession.NextLocalAddress());

            discovery.UpdateLocalIPAddress(updated);
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The sender is bound to loopback port 0, so the system picks a free port.
                await device.SendAsync(new byte[] { 2, 0 }, 2, new IPEndPoint(updated, 64010));
            }

            // WhenAny returns whichever task ends first. If the two-second delay wins, no reply
            // arrived and Assert.Same fails.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(2000)));
            discovery.EndMulticastUdpClient();
        }
    }
}
