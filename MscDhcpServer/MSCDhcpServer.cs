/*
 * Serve loops on a background thread, receiving each UDP datagram on port 67 and passing it to
 * HandleRequest. HandleRequest checks the BOOTP cookie, walks the options for message type and
 * vendor class, and keeps MR51eMACs and CurrentIpInfo current. Replies are built by SendReply and
 * AddOption from the request's header and the caller-filled Reservations entry, and are broadcast
 * to port 68. Before Start the caller sets the interface address, which is both the bind address
 * and the server identifier in every reply. Both events are raised from HandleRequest, so handlers
 * run on the server thread, not on the thread that called Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MscDhcpServerLib
{
    /// <summary>
    /// A small DHCP server that answers MR51e devices only. Devices that ask are kept in an array
    /// and reported; a device with a reservation is offered and acknowledged exactly that address.
    /// </summary>
    public class MSCDhcpServer
    {
        private const int ServerPort = 67;
        private const int ClientPort = 68;
        /// <summary>
        /// Lease time in seconds, one day; SendReply writes it as option 51 in network byte order.
        /// </summary>
        private const int LeaseSeconds = 86400;
        /// <summary>
        /// Values of DHCP option 53. Any other message type, or a request without option 53,
        /// matches no branch in HandleRequest and is ignored.
        /// </summary>
        private const byte DhcpDiscover = 1;
        private const byte DhcpOffer = 2;
        private const byte DhcpRequest = 3;
        private const byte DhcpAck = 5;
        private const byte DhcpRelease = 7;
        /// <summary>
        /// Compared with option 60 by exact, case-sensitive ordinal equality, so "mr51e" or "MR51e"
        /// followed by more bytes is ignored.
        /// </summary>
        private const string MR51eVendorClass = "MR51e";

        /// <summary>
        /// Raised with only the MAC set, on a first DISCOVER or REQUEST, on RELEASE and after each
        /// ACK. The event does not say which of these happened, so a listener can ask
        /// IsMacAddressInArray.
        /// </summary>
        public event EventHandler<DHCPReportEvents> ReportMR51e;
        /// <summary>
        /// Raised after an ACK is sent, carrying the reserved address, mask and gateway.
        /// </summary>
        public event EventHandler<DHCPReportEvents> confirmReservation;

        public IPAddress Subnet;
        /// <summary>
        /// Looked up by MAC on every DISCOVER and REQUEST, on the server thread. A MAC without an
        /// entry is listed and reported but never answered. PhysicalAddress compares by its bytes,
        /// so a parsed MAC finds its key.
        /// </summary>
        public Dictionary<PhysicalAddress, ReservationItem> Reservations = new Dictionary<PhysicalAddress, ReservationItem>();
        /// <summary>
        /// Set to the reservation on each ACK and cleared on RELEASE or ClearActiveLeases, so it
        /// holds what each device was last acknowledged.
        /// </summary>
        public Dictionary<PhysicalAddress, ReservationItem> CurrentIpInfo = new Dictionary<PhysicalAddress, ReservationItem>();

        /// <summary>
        /// MACs in the order first seen; HandleRequest adds one only when Contains fails, so there
        /// are no duplicates.
        /// </summary>
        private ArrayList MR51eMACs = new ArrayList();
        private NetworkInterface dhcpInterface = null;
        private IPAddress dhcpInterfaceAddress = null;
        private Socket socket = null;

        /// <summary>
        /// Takes the interface named by networkInterface in the config file. An empty or unknown
        /// name leaves the interface unset, so the caller detects one.
        /// </summary>
        public void InitializeConfiguration()
        {
            // Only the interface is chosen here; the address that Start binds is set separately
            // through SetDhcpInterfaceAddress.
            string interfaceName = ConfigurationManager.AppSettings["networkInterface"];
            if (!String.IsNullOrEmpty(interfaceName))
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Names are compared exactly, and the loop does not stop at a match, so if
                    // several interfaces share the name the last one wins.
                    if (ni.Name == interfaceName)
                    {
                        Trace.TraceInformation("Config File Network Interface \"{0}\".", ni.Name);
                        dhcpInterface = ni;
                    }
                }
            }
        }

        public NetworkInterface GetDhcpInterface()
        {
            return dhcpInterface;
        }

        public void SetDhcpInterface(NetworkInterface ni)
        {
            dhcpInterface = ni;
        }

        public IPAddress GetDhcpInterfaceAddress()
        {
            return dhcpInterfaceAddress;
        }

        public void SetDhcpInterfaceAddress(IPAddress address)
        {
            dhcpInterfaceAddress = address;
        }

        public bool IsMacAddressInArray(PhysicalAddress MACAddr)
        {
            return MR51eMACs.Contains(MACAddr);
        }

        /// <summary>
        /// Reservations are kept; only the record of seen devices and acknowledged addresses is
        /// dropped, so a device that asks again is reported as new.
        /// </summary>
        public void ClearActiveLeases()
        {
            MR51eMACs.Clear();
            CurrentIpInfo.Clear();
        }

        public void OnReservationConfirm(PhysicalAddress MACAddr, IPAddress ipAddr, IPAddress subnetMask, IPAddress gateway)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            EventHandler<DHCPReportEvents> handler = confirmReservation;
            if (handler != null)
            {
                handler(this, new DHCPReportEvents(MACAddr, ipAddr, subnetMask, gateway));
            }
        }

        /// <summary>
        /// Binds the server port on the interface address, broadcast on, and serves on a
        /// background thread.
        /// </summary>
        public void Start()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Needed because SendReply sends to the limited broadcast address, which SendTo
            // refuses without it.
            socket.EnableBroadcast = true;
            // The interface address must be set before this, since a null address cannot form the
            // endpoint.
            socket.Bind(new IPEndPoint(dhcpInterfaceAddress, ServerPort));
            Thread serverThread = new Thread(new ThreadStart(Serve));
            // A background thread does not keep the process alive once the foreground threads end.
            serverThread.IsBackground = true;
            serverThread.Start();
            Trace.TraceInformation("Dhcp Server listening on {0}:{1}.", dhcpInterfaceAddress, ServerPort);
        }

        private void Serve()
        {
            // One buffer is reused for every datagram. HandleRequest is given the received length,
            // so bytes left over from a longer earlier datagram are never read as options.
            byte[] request = new byte[1500];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(request, ref remote);
                }
                catch (Exception ex)
                {
                    // The socket is closed: the server stops.
                    Trace.TraceInformation("Dhcp Server stopped: {0}", ex.Message);
                    return;
                }
                // Handled inline, so one datagram is finished, reply and events included, before
                // the next is received.
                HandleRequest(request, length);
            }
        }

        /// <summary>
        /// Only requests carrying vendor class "MR51e" are handled. A MAC joins the array on its
        /// first DISCOVER or REQUEST and leaves it on RELEASE; both are reported, as is every ACK.
        /// </summary>
        private void HandleRequest(byte[] request, int length)
        {
            // BOOTP header, then the magic cookie 99.130.83.99.
            if (length < 240 || request[236] != 99 || request[237] != 130 || request[238] != 83 || request[239] != 99)
            {
                return;
            }

            // Stays 0 when option 53 is absent, which matches no branch below.
            byte messageType = 0;
            string vendorClass = null;
            int index = 240;
            // Stops at the end option, or when the length byte or the value it promises would lie
            // beyond the received bytes, so a truncated option is never read.
            while (index + 1 < length && request[index] != 255 && index + 2 + request[index + 1] <= length)
            {
                if (request[index] == 0)
                {
                    // Pad option 0 has no length byte.
                    index++;
                    continue;
                }
                if (request[index] == 53)
                {
                    // A repeated option overwrites the earlier value, so the last one counts.
                    messageType = request[index + 2];
                }
                else if (request[index] == 60)
                {
                    vendorClass = Encoding.ASCII.GetString(request, index + 2, request[index + 1]);
                }
                index += 2 + request[index + 1];
            }
            if (vendorClass != MR51eVendorClass)
            {
                return;
            }

            byte[] macBytes = new byte[6];
            // chaddr starts at byte 28; only its first six bytes are taken, whatever hlen says.
            Array.Copy(request, 28, macBytes, 0, 6);
            PhysicalAddress MACAddr = new PhysicalAddress(macBytes);

            if (messageType == DhcpRelease)
            {
                Trace.TraceInformation("Release from {0}.", MACAddr);
                // Both removals do nothing when the MAC is absent, so a release from an unknown
                // device still raises ReportMR51e.
                MR51eMACs.Remove(MACAddr);
                CurrentIpInfo.Remove(MACAddr);
                Report(MACAddr);
            }
            else if (messageType == DhcpDiscover || messageType == DhcpRequest)
            {
                if (!IsMacAddressInArray(MACAddr))
                {
                    Trace.TraceInformation("Found MR51e {0}.", MACAddr);
                    MR51eMACs.Add(MACAddr);
                    Report(MACAddr);
                }
                // Without a reservation nothing is sent, so the device keeps asking and stays
                // listed.
                if (Reservations.ContainsKey(MACAddr))
                {
                    ReservationItem reservation = Reservations[MACAddr];
                    if (messageType == DhcpDiscover)
                    {
                        SendReply(request, DhcpOffer, reservation);
                    }
                    else
                    {
                        // Whatever address the REQUEST names, the reply carries the reservation.
                        // The record and both events come after the send, so listeners see them
                        // only once the ACK has gone out.
                        SendReply(request, DhcpAck, reservation);
                        CurrentIpInfo[MACAddr] = reservation;
                        OnReservationConfirm(MACAddr, reservation.staticIp, reservation.subnetMask, reservation.gateway);
                        Report(MACAddr);
                    }
                }
            }
        }

        private void Report(PhysicalAddress MACAddr)
        {
            EventHandler<DHCPReportEvents> handler = ReportMR51e;
            if (handler != null)
            {
                // Addresses are left null; only confirmReservation carries them.
                handler(this, new DHCPReportEvents(MACAddr, null, null, null));
            }
        }

        /// <summary>
        /// Broadcasts an OFFER or ACK that echoes the request's xid, flags and chaddr and carries
        /// the reserved address, mask, gateway, server address and lease time.
        /// </summary>
        private void SendReply(byte[] request, byte messageType, ReservationItem reservation)
        {
            // 300 zeroed bytes: secs, ciaddr, sname and file stay zero, and the options written
            // below end at byte 267.
            byte[] reply = new byte[300];
            // Op 2 marks a BOOTREPLY.
            reply[0] = 2;
            // htype, hlen, hops and xid
            Array.Copy(request, 1, reply, 1, 7);
            // flags
            Array.Copy(request, 10, reply, 10, 2);
            // yiaddr holds the reserved address; siaddr, just after, holds this server's address.
            Array.Copy(reservation.staticIp.GetAddressBytes(), 0, reply, 16, 4);
            Array.Copy(dhcpInterfaceAddress.GetAddressBytes(), 0, reply, 20, 4);
            // giaddr and chaddr
            Array.Copy(request, 24, reply, 24, 20);
            // magic cookie
            Array.Copy(request, 236, reply, 236, 4);

            int index = 240;
            // Each option takes 2 bytes plus its value: 53 ends at 243, 54 at 249, 51 at 255, 1 at
            // 261 and 3 at 267, where the end option goes.
            index = AddOption(reply, index, 53, new byte[] { messageType });
            index = AddOption(reply, index, 54, dhcpInterfaceAddress.GetAddressBytes());
            // HostToNetworkOrder followed by GetBytes yields big-endian bytes: 86400 is
            // 0x00015180, written 00 01 51 80.
            index = AddOption(reply, index, 51, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(LeaseSeconds)));
            index = AddOption(reply, index, 1, reservation.subnetMask.GetAddressBytes());
            index = AddOption(reply, index, 3, reservation.gateway.GetAddressBytes());
            reply[index] = 255;

            Trace.TraceInformation("Sending {0} of {1}.", messageType == DhcpOffer ? "OFFER" : "ACK", reservation.staticIp);
            // Sent to the broadcast address on port 68, since the device has no address yet; the
            // flags copied from the request do not change this.
            socket.SendTo(reply, new IPEndPoint(IPAddress.Broadcast, ClientPort));
        }

        /// <summary>
        /// Writes the code, a one-byte length and the value starting at index, and returns the
        /// index where the next option or the end marker goes. The length must fit in a byte and
        /// the packet must have room; both hold for the 1- and 4-byte values SendReply passes.
        /// </summary>
        private int AddOption(byte[] packet, int index, byte code, byte[] value)
        {
            packet[index] = code;
            packet[index + 1] = (byte)value.Length;
            Array.Copy(value, 0, packet, index + 2, value.Length);
            return index + 2 + value.Length;
        }
    }
}
