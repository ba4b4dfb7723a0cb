// A stand-in for a device on the LAN, not a device itself: it answers each framed "iotcast" ping
// with a framed "ing:<name>\r\n" to the sender, and ignores anything else, until it is stopped.
using System.Net;
using System.Net.Sockets;
using System.Text;
using DallaZa;

var udp = new UdpClient(IOTCastServices.IOT_CAST_PORT);
var reply = IOTCastServices.packagesByte(Encoding.UTF8.GetBytes("ing:" + args[0] + "\r\n"));
while (true)
{
    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
    var msg = IOTCastServices.unpackageByte(udp.Receive(ref sender));
    if (msg != null && Encoding.UTF8.GetString(msg) == "iotcast")
        udp.Send(reply, reply.Length, sender);
}
