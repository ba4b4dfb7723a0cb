/*
 * Tests IOTCastServices on the real UDP port: loopback discovery where only well-framed "ing:"
 * replies raise DeviceFound, port release by unBind, and construction when pinging an IPv6
 * address.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DallaZa
{
    // Binds IOT_CAST_PORT: the tests of this class run one at a time.
    public class IOTCastServicesTests
    {
        static byte[] Frame(string payload) => IOTCastServices.packagesByte(Encoding.UTF8.GetBytes(payload));

        [Fact]
        public void DiscoveryReportsEachAnsweringDevice()
        {
            IOTCastServices.IOT_CAST_ADDRESS = IPAddress.Loopback;
            var services = new IOTCastServices();
            var found = new List<string>();
            services.DeviceFound += (ip, name) => { lock (found) found.Add(ip + " " + name); };
            try
            {
                services.sendPingPackages();
                // Four replies are sent: a bad first byte and a "pong:" payload must be ignored,
                // leaving only the two "ing:" names.
                var wrongStart = Frame("ing:bad\n");
                wrongStart[0] = (byte)'x';
                using var device = new UdpClient("127.0.0.1", IOTCastServices.IOT_CAST_PORT);
                foreach (var pack in new[] { wrongStart, Frame("pong:bad\n"), Frame("ing:arm-1\n"), Frame("ing:arm-2\n") })
                    device.Send(pack, pack.Length);

                // Polls up to 100 × 50 ms, about five seconds, and stops early once both devices
                // are reported.
                for (int i = 0; i < 100 && found.Count < 2; i++)
                    Thread.Sleep(50);
                // The handler adds under this lock, so the final read takes it too.
                lock (found) Assert.Equal(new[] { "127.0.0.1 arm-1", "127.0.0.1 arm-2" }, found);
            }
            finally
            {
                services.unBind();
            }
        }

        [Fact]
        public void UnBindReleasesThePort()
        {
            IOTCastServices.IOT_CAST_ADDRESS = IPAddress.Loopback;
            new IOTCastServices().unBind();
            // Binding the port again would throw if unBind had left the socket open.
            new UdpClient(IOTCastServices.IOT_CAST_PORT).Dispose();
        }

        [Fact]
        public void FailedPingStillConstructs()
        {
            IOTCastServices.IOT_CAST_ADDRESS = IPAddress.IPv6Loopback;
            new IOTCastServices().unBind();
        }
    }
}
