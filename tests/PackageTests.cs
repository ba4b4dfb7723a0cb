/*
 * Checks the static helpers without sockets: the six-byte frame header and its round trip, each
 * way unpackageByte rejects a frame, isLocalIPAddress, and the IString cutting helpers.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace DallaZa
{
    public class PackageTests
    {
        [Fact]
        public void FramingRoundTrips()
        {
            // A frame is six header bytes, then the payload; the payload length 7 sits in byte 3.
            Assert.Equal(new byte[] { 0x79, 0x01, 0x00, 0x07, 0x00, 0x00 }.Concat(Encoding.UTF8.GetBytes("iotcast")),
                IOTCastServices.packagesByte(Encoding.UTF8.GetBytes("iotcast")));

            var payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            var pack = IOTCastServices.packagesByte(payload);
            // 300 is 0x012C, stored low byte first in bytes 3 and 4.
            Assert.Equal(new byte[] { 0x2C, 0x01 }, pack[3..5]);
            Assert.Equal(payload, IOTCastServices.unpackageByte(pack));
        }

        [Fact]
        public void UnpackageRejectsBadFrames()
        {
            var pack = IOTCastServices.packagesByte(Encoding.UTF8.GetBytes("ing:arm-1\n"));
            // A null input, a frame too short for the header, one a byte short of its declared
            // length, a changed second byte and a changed first byte each yield null.
            Assert.Null(IOTCastServices.unpackageByte(null));
            Assert.Null(IOTCastServices.unpackageByte(pack[..5]));
            Assert.Null(IOTCastServices.unpackageByte(pack[..^1]));
            pack[1] = 0x02;
            Assert.Null(IOTCastServices.unpackageByte(pack));
            pack[0] = (byte)'x';
            pack[1] = 0x01;
            Assert.Null(IOTCastServices.unpackageByte(pack));
            Assert.Equal(0, IOTCastServices.getLenght(new byte[6]));
        }

        [Fact]
        public void IsLocalIPAddressKnowsTheHostsAddresses()
        {
            Assert.True(IOTCastServices.isLocalIPAddress(Dns.GetHostAddresses(Dns.GetHostName())[0].ToString()));
            Assert.False(IOTCastServices.isLocalIPAddress("203.0.113.1"));
        }

        [Fact]
        public void IStringCuts()
        {
            // Empty pieces between repeated separators are dropped.
            Assert.Equal(new[] { "a", "b" }, IString.Split("::a::::b::", "::"));
            Assert.Equal("b=c", IString.XToEnd("a=b=c", "="));
            Assert.Equal("b", IString.PadEnd("a/b//", "/"));
        }
    }
}
