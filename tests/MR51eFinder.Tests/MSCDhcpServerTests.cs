/*
 * Drives the server directly over loopback UDP with hand-built DISCOVERs, checking which clients
 * it lists and reports and that it stays silent without a reservation.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using MscDhcpServerLib;
using Xunit;

namespace MR51eAssignAddress.Tests
{
    public class MSCDhcpServerTests
    {
        /// <summary>
        /// Lays out a BOOTREQUEST: chaddr at 28, the cookie at 236, option 53 with value 1
        /// (DISCOVER), option 60 holding vendorClass, then the end marker; for "MR51e" that marker
        /// lands at 250.
        /// </summary>
        private static byte[] Discover(string mac, string vendorClass)
        {
            byte[] message = new byte[300];
            message[0] = 1;
            message[1] = 1;
            message[2] = 6;
            Array.Copy(PhysicalAddress.Parse(mac).GetAddressBytes(), 0, message, 28, 6);
            Array.Copy(new byte[] { 99, 130, 83, 99, 53, 1, 1, 60, (byte)vendorClass.Length }, 0, message, 236, 9);
            Encoding.ASCII.GetBytes(vendorClass, 0, vendorClass.Length, message, 245);
            message[245 + vendorClass.Length] = 255;
            return message;
        }

        [Fact]
        public void OnlyMR51eClientsAreListedReportedOnceAndNotOfferedWithoutReservation()
        {
            MSCDhcpServer server = new MSCDhcpServer();
            int reports = 0;
            server.ReportMR51e += (sender, e) => reports++;
            server.SetDhcpInterfaceAddress(IPAddress.Loopback);
            server.Start();
            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Port 68 is where the server's replies go, so any reply would arrive here;
                // ReuseAddress lets the socket share the port.
                client.Bind(new IPEndPoint(IPAddress.Any, 68));
                client.ReceiveTimeout = 2000;
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 67);
                client.SendTo(Discover("0A0B0C0D0E05", "PXEClient"), serverEndPoint);
                client.SendTo(Discover("0A0B0C0D0E06", "MR51e"), serverEndPoint);
                // A repeated DISCOVER from the same MAC must not be reported again.
                client.SendTo(Discover("0A0B0C0D0E06", "MR51e"), serverEndPoint);

                // Nothing is offered before the receive times out.
                Assert.Throws<SocketException>(() => client.Receive(new byte[1500]));
                Assert.False(server.IsMacAddressInArray(PhysicalAddress.Parse("0A0B0C0D0E05")));
                Assert.True(server.IsMacAddressInArray(PhysicalAddress.Parse("0A0B0C0D0E06")));
                // The two-second receive timeout gives the server thread time to handle all three
                // datagrams before these checks.
                Assert.Equal(1, reports);
            }
            // Closes the server's socket so the port is free for the next test.
            RunningWindow.StopServer(server);
        }
    }
}
