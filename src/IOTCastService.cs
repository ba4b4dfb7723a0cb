/*
 * Finds devices on the local network over UDP broadcast. The constructor binds a socket to port
 * 2689 with broadcast enabled, starts a foreground thread running startListening, and then
 * broadcasts one framed "iotcast" ping, ignoring any send failure. Each received datagram is
 * unframed with unpackageByte, and payloads starting with "ing:" raise DeviceFound with the
 * sender's address and the device name. A frame is a 6-byte header followed by the payload: 'y',
 * the protocol version low and high byte, the payload length low and high byte, and one byte left
 * zero. unBind disposes the socket, which ends the listen loop.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

namespace DallaZa
{
    public delegate void onDeviceFound(string ip, string name);

    public class IOTCastServices
    {
        public event onDeviceFound DeviceFound;

        private UdpClient _udpSocket;
        public static int IOT_CAST_PORT = 2689;
        public static IPAddress IOT_CAST_ADDRESS = IPAddress.Broadcast;

        public static int PROTOCOL_VERSION = 0x0001;

        public IOTCastServices()
        {
            // This runs outside the try below, so a failure to bind the port makes the constructor
            // throw.
            _udpSocket = new UdpClient(IOT_CAST_PORT);
            _udpSocket.EnableBroadcast = true;

            new Thread(() =>
            {
                startListening();
            })
            {
                IsBackground = false
            }.Start();

            // Send errors are swallowed so construction still succeeds without a usable network,
            // and the listener keeps running.
            try
            {
                sendPingPackages();
            }
            catch { }
        }

        public void unBind()
        {
            _udpSocket.Dispose();
        }

        public void sendPingPackages()
        {
            // The ping goes to the limited broadcast address on the same port the socket is bound
            // to.
            IPEndPoint endpoint = new IPEndPoint(IOT_CAST_ADDRESS, IOT_CAST_PORT);

            var pack = packagesByte(Encoding.UTF8.GetBytes("iotcast"));

            _udpSocket.Send(pack, pack.Length, endpoint);
        }

        public void startListening()
        {
            // Blocks on Receive on a foreground thread, which keeps the process alive while the
            // socket is open; once unBind() has closed it, the loop ends.
            while (true)
            {
                // This is recreated each pass, and Receive fills it with the sender, whose address
                // is reported with the device.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] rcv;
                try
                {
                    rcv = _udpSocket.Receive(ref endpoint);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.Interrupted)
                {
                    return;
                }

                // Datagrams with a wrong header or a length longer than their data come back null
                // and are skipped.
                var getMsg = unpackageByte(rcv);
                if (getMsg == null)
                    continue;

                //此处代收到消息，消息应该是 ing:XXXXXXX，表示一个iotcast设备
                string msg = Encoding.UTF8.GetString(getMsg, 0, getMsg.Length);
                if (msg.StartsWith("ing:"))
                {
                    // For example, "ing:Lamp\r\n" gives "Lamp" once the trailing CR and LF are
                    // trimmed.
                    string deviceName = msg.Substring(4);

                    //客户端返回的设备名会自带一个回车换行，需要去掉
                    if (DeviceFound != null)
                        DeviceFound.Invoke(endpoint.Address.ToString(), deviceName.TrimEnd('\r', '\n'));
                }
            }
        }

        public static bool isLocalIPAddress(string ip)
        {
            // True only when a network is available and ip exactly matches the text of an address
            // resolved for this host's name.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (IPAddress hostIP in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (hostIP.ToString() == ip)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool detectProtocol(byte[] packges)
        {
            if (packges == null || packges.Length < 3)
            {
                return false;
            }
            byte[] protocol = new byte[3];
            protocol[0] = 0x79;// 用y作为数据包起始位
            protocol[1] = (byte)(PROTOCOL_VERSION);
            protocol[2] = (byte)(PROTOCOL_VERSION >> 8);
            // The version is stored little-endian, so version 1 must appear as 79 01 00.
            if (packges[0] == protocol[0] && packges[1] == protocol[1] && packges[2] == protocol[2])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 去除的长度不包含协议长度
        /// </summary>
        public static int getLenght(byte[] packages)
        {
            if (packages == null || packages.Length < 5)
            {
                return 0;
            }
            if (packages[0] == 0 && packages[1] == 0 && packages[2] == 0 && packages[3] == 0 && packages[4] == 0)
            {
                return 0;
            }
            if (detectProtocol(packages))
            {
                // Bytes 3 and 4 hold a little-endian length, so 07 00 gives 7.
                var h = packages[4] << 8;//高八位
                var l = packages[3] & 0xff;//低八位

                return h + l;
            }
            return 0;
        }

        public static byte[] unpackageByte(byte[] packages)
        {
            if (packages != null && packages.Length >= 6 && detectProtocol(packages))
            {
                int len = getLenght(packages);
                // The payload must fit after the 6-byte header: a 13-byte frame allows up to 7,
                // and any bytes past len are ignored.
                if (len > packages.Length - 6)
                {
                    return null;
                }
                byte[] newPack = new byte[len];
                Array.Copy(packages, 6, newPack, 0, len);
                return newPack;
            }
            return null;
        }

        public static byte[] packagesByte(byte[] packages)
        {
            // Only the low 16 bits of the length are stored. For example, "iotcast" (7 bytes)
            // becomes 13 bytes: 79 01 00 07 00 00 plus the text.
            var lenght = packages.Length;//增加了协议内容
            byte[] buffer = new byte[lenght + 6];
            buffer[0] = (byte)'y';
            buffer[1] = (byte)PROTOCOL_VERSION;
            buffer[2] = (byte)(PROTOCOL_VERSION >> 8);
            buffer[3] = (byte)(lenght);
            buffer[4] = (byte)(lenght >> 8);
            packages.CopyTo(buffer, 6);
            return buffer;
        }
    }
}
