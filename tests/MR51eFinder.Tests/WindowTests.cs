using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows.Forms;
using MscDhcpServerLib;
using Xunit;

namespace MR51eAssignAddress.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartServesOnTheConfiguredInterface()
        {
            using (RunningWindow window = new RunningWindow())
            {
                // mscServer is private, so it is read by reflection.
                MSCDhcpServer server = (MSCDhcpServer)RunningWindow.Field(window.Form, "mscServer");
                Assert.Equal("MSC MR51e Address Configuration Tool", window.Call(() => window.Form.Text));
                Assert.NotNull(window.Call(() => window.Form.Icon));
                Assert.Equal("lo", server.GetDhcpInterface().Name);
                Assert.Equal(IPAddress.Loopback, server.GetDhcpInterfaceAddress());
                Assert.Contains(new IPEndPoint(IPAddress.Loopback, 67), IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners());
            }
        }

        [Fact]
        public void AssignedAddressIsDeliveredConfirmedAndReleased()
        {
            using (RunningWindow window = new RunningWindow())
            {
                // This device has no reservation, so it keeps discovering; it must still be
                // running after the other device is served.
                Process other = window.StartDevice("0A0B0C0D0E02");
                Process device = window.SelectDevice("0A0B0C0D0E01");
                MaskedTextBox ipAddress = window.Find<MaskedTextBox>("IPAddressToSet");
                MaskedTextBox mask = window.Find<MaskedTextBox>("subnetMask");
                MaskedTextBox gateway = window.Find<MaskedTextBox>("defGateway");
                DataGridView history = window.Find<DataGridView>("reservationList");
                Assert.True(window.Call(() => ipAddress.Enabled));
                Assert.Equal("0A-0B-0C-0D-0E-01", window.Find<MaskedTextBox>("MACAddressToSet").Text);

                // The texts follow the box's mask, each octet right-aligned in three characters.
                // After Assign the address box is disabled until the device confirms.
                Assert.False(window.Call(() =>
                {
                    ipAddress.Text = " 10.  1.  2.  3";
                    mask.Text = "255.  0.  0.  0";
                    gateway.Text = " 10.  0.  0.  1";
                    window.Find<Button>("assignAddr").PerformClick();
                    return ipAddress.Enabled;
                }));
                // Column 4 of the first history row reads false until the ACK is seen, then true.
                Assert.Equal(false, window.Call(() => history.Rows[0].Cells[4].Value));

                Assert.True(device.WaitForExit(30000));
                Assert.Equal("IP address: 10.1.2.3\nSubnet mask: 255.0.0.0\nDefault gateway: 10.0.0.1\n", device.StandardOutput.ReadToEnd());
                // Confirmation arrives through the server's event, so the test polls until the row
                // and the re-enabled box show it.
                RunningWindow.WaitFor(() => window.Call(() => true.Equals(history.Rows[0].Cells[4].Value) && ipAddress.Enabled));
                Assert.Equal("10.1.2.3", window.Find<TextBox>("textCurIpAddr").Text);
                Assert.Equal("255.0.0.0", window.Find<TextBox>("textCurSubnetMask").Text);
                Assert.Equal("10.0.0.1", window.Find<TextBox>("textCurGateway").Text);
                Assert.False(other.HasExited);

                window.StartDevice("0A0B0C0D0E01 release");
                ListBox list = window.Find<ListBox>("MR51e_MACs");
                RunningWindow.WaitFor(() => window.Call(() => !list.Items.Contains("0A0B0C0D0E01")));
                Assert.True(window.Call(() => list.Items.Contains("0A0B0C0D0E02")));
            }
        }

        /// <summary>
        /// Leaves the box the way the operator does, by moving the focus on, and tells whether the
        /// focus stayed in the box.
        /// </summary>
        private static bool Leave(RunningWindow window, MaskedTextBox box, string text)
        {
            Button assign = window.Find<Button>("assignAddr");
            return window.Call(() =>
            {
                // Moving the focus on to the button is what makes the box check its text; if the
                // box keeps the focus, it stays the active control.
                box.Focus();
                box.Text = text;
                assign.Focus();
                return window.Form.ActiveControl == box;
            });
        }

        [Fact]
        public void AddressEntryCleansTheAddressAndFillsClassDefaults()
        {
            using (RunningWindow window = new RunningWindow())
            {
                window.SelectDevice("0A0B0C0D0E03");
                MaskedTextBox ipAddress = window.Find<MaskedTextBox>("IPAddressToSet");
                MaskedTextBox mask = window.Find<MaskedTextBox>("subnetMask");
                MaskedTextBox gateway = window.Find<MaskedTextBox>("defGateway");
                Func<string> defaults = () => window.Call(() => mask.Text.Replace(" ", "") + " / " + gateway.Text.Replace(" ", ""));

                Assert.False(Leave(window, ipAddress, "010.001.002.003"));
                Assert.Equal(" 10.  1.  2.  3", window.Call(() => ipAddress.Text));
                Assert.Equal("255.0.0.0 / 10.0.0.1", defaults());
                Assert.False(Leave(window, ipAddress, "172.016.005.009"));
                Assert.Equal("255.255.0.0 / 172.16.0.1", defaults());
                // 127 is treated as class A here.
                Assert.False(Leave(window, ipAddress, "127.000.000.005"));
                Assert.Equal("255.0.0.0 / 127.0.0.1", defaults());
                Assert.False(Leave(window, ipAddress, "230.001.001.001"));
                Assert.Equal("0.0.0.0 / 230.1.0.1", defaults());
                Assert.False(Leave(window, ipAddress, "192.168.007.020"));
                Assert.Equal("255.255.255.0 / 192.168.7.1", defaults());

                // An incomplete address keeps the focus and shows a tooltip titled "Invalid
                // Network Address".
                Assert.True(Leave(window, ipAddress, "10"));
                Assert.Equal("Invalid Network Address", window.Call(() => ((ToolTip)RunningWindow.Field(window.Form, "toolTip1")).ToolTipTitle));
                // With the pointer over the device list the box lets the focus go.
                ListBox list = window.Find<ListBox>("MR51e_MACs");
                // OnMouseEnter is protected, so it is invoked by reflection to act as the pointer
                // entering the list.
                window.Call(() => typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty }));
                Assert.False(Leave(window, ipAddress, "10"));
            }
        }

        [Fact]
        public void ClosingIsNotBlockedByAnInvalidAddress()
        {
            using (RunningWindow window = new RunningWindow())
            {
                window.SelectDevice("0A0B0C0D0E04");
                // The box now holds the focus with an invalid address.
                Assert.True(Leave(window, window.Find<MaskedTextBox>("IPAddressToSet"), "10"));
                window.Form.BeginInvoke(new Action(window.Form.Close));
                // Closed waits up to 10 seconds for the UI thread, which ends when Main returns.
                Assert.True(window.Closed());
            }
        }
    }
}
