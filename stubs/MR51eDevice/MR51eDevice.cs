// Stand-in for an MR51e device in programming mode (a device is not rebuilt here). It asks the
// tool's DHCP server for an address with vendor class "MR51e" and prints the address, mask and
// gateway it is acknowledged. It only ever sends to the server address given on its command line.
//
//   MR51eDevice <server address> <MAC>           DISCOVER every 2 s (at most 60 times) until
//                                                offered, then REQUEST; exits 0 on the ACK.
//   MR51eDevice <server address> <MAC> release   sends one RELEASE and exits.
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MR51eDevice
{
    public class MR51eDevice
    {
        private const byte DhcpDiscover = 1;
        private const byte DhcpOffer = 2;
        private const byte DhcpRequest = 3;
        private const byte DhcpAck = 5;
        private const byte DhcpRelease = 7;

        public static int Main(string[] args)
        {
            IPEndPoint server = new IPEndPoint(IPAddress.Parse(args[0]), 67);
            byte[] macBytes = PhysicalAddress.Parse(args[1]).GetAddressBytes();
            byte[] xid = BitConverter.GetBytes(new Random().Next());

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, 68));
            socket.ReceiveTimeout = 2000;

            if (args.Length > 2 && args[2] == "release")
            {
                socket.SendTo(BuildMessage(DhcpRelease, macBytes, xid, null), server);
                return 0;
            }

            for (int attempt = 0; attempt < 60; attempt++)
            {
                socket.SendTo(BuildMessage(DhcpDiscover, macBytes, xid, null), server);
                byte[] offer = ReceiveReply(socket, DhcpOffer, macBytes, xid);
                if (offer != null)
                {
                    byte[] offered = new byte[4];
                    Array.Copy(offer, 16, offered, 0, 4);
                    socket.SendTo(BuildMessage(DhcpRequest, macBytes, xid, offered), server);
                    byte[] ack = ReceiveReply(socket, DhcpAck, macBytes, xid);
                    if (ack != null)
                    {
                        byte[] yiaddr = new byte[4];
                        Array.Copy(ack, 16, yiaddr, 0, 4);
                        Console.WriteLine("IP address: {0}", new IPAddress(yiaddr));
                        Console.WriteLine("Subnet mask: {0}", new IPAddress(GetOption(ack, 1)));
                        Console.WriteLine("Default gateway: {0}", new IPAddress(GetOption(ack, 3)));
                        return 0;
                    }
                }
            }
            Console.WriteLine("No address was acknowledged.");
            return 1;
        }

        /// <summary>
        /// A BOOTREQUEST with the MAC as chaddr, the DHCP message type, vendor class "MR51e" and,
        /// for a REQUEST, the requested address.
        /// </summary>
        private static byte[] BuildMessage(byte messageType, byte[] macBytes, byte[] xid, byte[] requested)
        {
            byte[] message = new byte[300];
            message[0] = 1;
            message[1] = 1;
            message[2] = 6;
            Array.Copy(xid, 0, message, 4, 4);
            Array.Copy(macBytes, 0, message, 28, 6);
            Array.Copy(new byte[] { 99, 130, 83, 99, 53, 1, messageType, 60, 5 }, 0, message, 236, 9);
            Encoding.ASCII.GetBytes("MR51e", 0, 5, message, 245);
            int index = 250;
            if (requested != null)
            {
                message[index] = 50;
                message[index + 1] = 4;
                Array.Copy(requested, 0, message, index + 2, 4);
                index += 6;
            }
            message[index] = 255;
            return message;
        }

        /// <summary>
        /// Waits up to 2 seconds for a reply of the given type to this MAC and xid; others are
        /// passed over.
        /// </summary>
        private static byte[] ReceiveReply(Socket socket, byte messageType, byte[] macBytes, byte[] xid)
        {
            DateTime deadline = DateTime.Now.AddSeconds(2);
            byte[] reply = new byte[1500];
            while (DateTime.Now < deadline)
            {
                int length;
                try
                {
                    length = socket.Receive(reply);
                }
                catch (SocketException)
                {
                    break;
                }
                if (length >= 240 && reply[0] == 2 && SameBytes(reply, 4, xid) && SameBytes(reply, 28, macBytes) &&
                    GetOption(reply, 53) != null && GetOption(reply, 53)[0] == messageType)
                {
                    return reply;
                }
            }
            return null;
        }

        private static bool SameBytes(byte[] packet, int offset, byte[] expected)
        {
            for (int i = 0; i < expected.Length; i++)
            {
                if (packet[offset + i] != expected[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static byte[] GetOption(byte[] packet, byte code)
        {
            int index = 240;
            while (index + 1 < packet.Length && packet[index] != 255)
            {
                if (packet[index] == 0)
                {
                    index++;
                    continue;
                }
                if (packet[index] == code)
                {
                    byte[] value = new byte[packet[index + 1]];
                    Array.Copy(packet, index + 2, value, 0, value.Length);
                    return value;
                }
                index += 2 + packet[index + 1];
            }
            return null;
        }
    }
}
