/*
 * A Windows Forms window that drives an MSCDhcpServer. It lists devices the server reports, lets
 * the user give a selected device a static IP address, subnet mask and gateway, and records each
 * reservation in a history grid. Server events reach ReportMR51e and confirmReservation handlers,
 * which move the work onto the UI thread before touching FoundMR51es, the list box or the grid. On
 * load the form picks a network interface when none is configured, binds an IPv4 address of it to
 * the server and starts the server. While an assignment is pending, physAddressInProgress holds
 * the target MAC and the inputs stay disabled until that device reports again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using MscDhcpServerLib;

namespace MR51eAssignAddress
{
    public class MR51eFinder : Form
    {
        /// <summary>
        /// IsFormClosing compares each stack frame's method name with this text; a match makes the
        /// Validating handlers accept any input so the form can close.
        /// </summary>
        private const string WMCLOSE = "WmClose";
        // Windows Message to close a form
        private MSCDhcpServer mscServer = null;

        /// <summary>
        /// Holds MAC strings made by PhysicalAddress.ToString(), kept in step with FoundMR51es; the
        /// selection handler parses the selected string back with PhysicalAddress.Parse.
        /// </summary>
        private ListBox MR51e_MACs;
        private MaskedTextBox IPAddressToSet;
        private MaskedTextBox MACAddressToSet;

        private Label label1;
        private Label label2;
        private Label label3;
        private Button assignAddr;
        private ToolTip toolTip1;
        private System.ComponentModel.IContainer components;
        private MaskedTextBox subnetMask;
        private Label label4;
        private MaskedTextBox defGateway;
        private Label label5;
        private DataGridView reservationList;
        /// <summary>
        /// AddressAssignment entries, one per listed MAC; UpdateMACAddress adds and removes them
        /// together with the list box strings.
        /// </summary>
        private ArrayList FoundMR51es;
        private DataGridViewTextBoxColumn MACAddress;
        private DataGridViewTextBoxColumn IPStatic;
        private DataGridViewTextBoxColumn Subnet;
        private DataGridViewTextBoxColumn DefaultGateway;
        private DataGridViewCheckBoxColumn Status;
        private Label label6;
        /// <summary>
        /// Undashed text of the selected list item, written into the first history column;
        /// confirmReservation later matches rows against it.
        /// </summary>
        private string MACAddressText = null;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox textCurGateway;
        private TextBox textCurSubnetMask;
        private TextBox textCurIpAddr;
        private Label label7;
        private Label label8;
        private Label label9;
        /// <summary>
        /// MAC of the device whose assignment is pending; when UpdateMACAddress sees a report for
        /// it, the controls that assignAddr_Click disabled are enabled again.
        /// </summary>
        private PhysicalAddress physAddressInProgress;

        /// <summary>
        /// Class of the last valid static address; IPAddressToSet_Validating rewrites the mask and
        /// gateway fields only when a new address falls in a different class, so user edits survive
        /// within one class.
        /// </summary>
        public IpAddressClass currentAddrClass;

          /// <summary>
          /// Builds the controls and the server only when the DLL file exists beside the
          /// executable; otherwise it calls Close without running InitializeComponent, so mscServer
          /// and the controls stay null.
          /// </summary>
          public MR51eFinder()
        {
            byte[] initBytes = {0, 0, 0, 0, 0, 0};

            if (MscDhcpServerExist())
            {
                InitializeComponent();
                // Runs after InitializeComponent so the controls that the server's event handlers
                // write to already exist.
                InitMscDhcpServer();
                physAddressInProgress = new PhysicalAddress(initBytes);
                currentAddrClass = IpAddressClass.AddrClassNone;
            }
            else
            {
                this.Close();
            }
        }

        // Set up the DHCP Server
        private void InitMscDhcpServer()
        {
            // create a MscDhcpServer instance
            mscServer = new MSCDhcpServer();
            // Created before the handlers are registered, since UpdateMACAddress reads and changes
            // this list on every report.
            FoundMR51es = new ArrayList();

            // Register for report event.
            mscServer.ReportMR51e += new EventHandler<MscDhcpServerLib.DHCPReportEvents>(mscServer_ReportMR51e);
            mscServer.confirmReservation += new EventHandler<MscDhcpServerLib.DHCPReportEvents>(mscServer_ReportConfirm);
            mscServer.InitializeConfiguration();
        }

        private bool MscDhcpServerExist()
        {
            bool found = false;
            // Only Application.StartupPath is searched, and the check is just for the file's
            // existence.
            string path = Application.StartupPath + @"\MscDhcpServer.dll";

            if (File.Exists(path))
            {
                found = true;
            }
            else
            {
                MessageBox.Show("Cannot Find " + path);
            }

            return found;
        }

        /// <summary>
        /// Releases the components container, which owns toolTip1, before the base form's disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out and wires the controls. The "###.###.###.###" masks give each octet three digit
        /// slots, so the text keeps spaces in unused slots; this is why other methods strip spaces
        /// and pad octets with PadLeft(3). The address inputs and assignAddr start disabled until a
        /// device is selected, and MACAddressToSet is read-only and filled from the list.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MR51eFinder));
            this.MR51e_MACs = new System.Windows.Forms.ListBox();
            this.IPAddressToSet = new System.Windows.Forms.MaskedTextBox();
            this.MACAddressToSet = new System.Windows.Forms.MaskedTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.assignAddr = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.reservationList = new DataGridView();

            MACAddress = new DataGridViewTextBoxColumn();
            IPStatic = new DataGridViewTextBoxColumn();
            Subnet = new DataGridViewTextBoxColumn();
            DefaultGateway = new DataGridViewTextBoxColumn();
            Status = new DataGridViewCheckBoxColumn();

            this.subnetMask = new System.Windows.Forms.MaskedTextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.defGateway = new System.Windows.Forms.MaskedTextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textCurGateway = new System.Windows.Forms.TextBox();
            this.textCurSubnetMask = new System.Windows.Forms.TextBox();
            this.textCurIpAddr = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.reservationList)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();

            // 
            //  MR51e_MACs
            // 
            this.MR51e_MACs.FormattingEnabled = true;
            this.MR51e_MACs.Location = new System.Drawing.Point(12, 28);
            this.MR51e_MACs.MultiColumn = true;
            this.MR51e_MACs.Name = "MR51e_MACs";
            this.MR51e_MACs.Size = new System.Drawing.Size(559, 95);
            this.MR51e_MACs.TabIndex = 1;
            this.toolTip1.SetToolTip(MR51e_MACs, "Devices on network in programming mode");
            this.MR51e_MACs.SelectedIndexChanged += new System.EventHandler(this.MR51e_MACs_SelectedIndexChanged);
            this.MR51e_MACs.MouseEnter += new EventHandler(MR51e_MACs_MouseEnter);
            this.MR51e_MACs.MouseLeave += new EventHandler(MR51e_MACs_MouseLeave);

            // 
            //  IPAddressToSet
            // 
            this.IPAddressToSet.Enabled = false;
            this.IPAddressToSet.Location = new System.Drawing.Point(21, 164);
            this.IPAddressToSet.Mask = "###.###.###.###";
            this.IPAddressToSet.Name = "IPAddressToSet";
            this.IPAddressToSet.Size = new System.Drawing.Size(102, 20);
            this.IPAddressToSet.TabIndex = 4;
            this.IPAddressToSet.KeyDown += new KeyEventHandler(IPAddressToSet_KeyDown);
            this.IPAddressToSet.Validating += new System.ComponentModel.CancelEventHandler(this.IPAddressToSet_Validating);

            // 
            //  MACAddressToSet
            // 
            this.MACAddressToSet.Enabled = false;
            this.MACAddressToSet.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MACAddressToSet.InsertKeyMode = System.Windows.Forms.InsertKeyMode.Insert;
            this.MACAddressToSet.Location = new System.Drawing.Point(121, 19);
            this.MACAddressToSet.Mask = "AA-AA-AA-AA-AA-AA";
            this.MACAddressToSet.Name = "MACAddressToSet";
            this.MACAddressToSet.ReadOnly = true;
            this.MACAddressToSet.Size = new System.Drawing.Size(142, 22);
            this.MACAddressToSet.TabIndex = 1;
            this.MACAddressToSet.Validating += new System.ComponentModel.CancelEventHandler(this.MACAddressToSet_Validating);

            // 
            //  label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(154, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Devices in Programming Mode:";

            // 
            //  label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(32, 19);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "MAC Address :";

            // 
            //  label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(21, 142);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Static IP Address :";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            //  assignAddr
            // 
            this.assignAddr.Enabled = false;
            this.assignAddr.Location = new System.Drawing.Point(384, 142);
            this.assignAddr.Name = "assignAddr";
            this.assignAddr.Size = new System.Drawing.Size(125, 41);
            this.assignAddr.TabIndex = 9;
            this.assignAddr.Text = "Assign Static Address";
            this.assignAddr.UseVisualStyleBackColor = true;
            this.assignAddr.Click += new System.EventHandler(this.assignAddr_Click);

            // 
            //  reservationList
            // 
            this.reservationList.AllowUserToDeleteRows = false;
            this.reservationList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.reservationList.Columns.AddRange(new DataGridViewColumn[] {
                this.MACAddress,
                this.IPStatic,
                this.Subnet,
                this.DefaultGateway,
                this.Status});
            this.reservationList.Location = new System.Drawing.Point(12, 367);
            this.reservationList.Name = "reservationList";
            this.reservationList.ReadOnly = true;
            this.reservationList.RowTemplate.Height = 24;
            this.reservationList.Size = new System.Drawing.Size(559, 168);
            this.reservationList.TabIndex = 4;
            this.toolTip1.SetToolTip(this.reservationList, "Wait for the confirmation of the assignment before unplugging the MR51e.");

            // 
            //  MACAddress
            // 
            dataGridViewCellStyle1.Format = "AA-AA-AA-AA-AA-AA";
            dataGridViewCellStyle1.NullValue = null;
            this.MACAddress.DefaultCellStyle = dataGridViewCellStyle1;
            this.MACAddress.HeaderText = "MAC Address";
            this.MACAddress.Name = "MACAddress";
            this.MACAddress.ReadOnly = true;
            this.MACAddress.SortMode = DataGridViewColumnSortMode.NotSortable;

            // 
            //  IPStatic
            // 
            this.IPStatic.HeaderText = "Static IP";
            this.IPStatic.Name = "IPStatic";
            this.IPStatic.ReadOnly = true;

            // 
            //  Subnet
            // 
            this.Subnet.HeaderText = "Subnet Mask";
            this.Subnet.Name = "Subnet";
            this.Subnet.ReadOnly = true;

            // 
            //  DefaultGateway
            // 
            this.DefaultGateway.HeaderText = "Default Gateway";
            this.DefaultGateway.Name = "DefaultGateway";
            this.DefaultGateway.ReadOnly = true;

            // 
            //  Status
            // 
            this.Status.FalseValue = "false";
            this.Status.HeaderText = "Address Assigned";
            this.Status.Name = "Status";
            this.Status.ReadOnly = true;
            this.Status.TrueValue = "true";

            // 
            //  subnetMask
            // 
            this.subnetMask.Enabled = false;
            this.subnetMask.Location = new System.Drawing.Point(141, 164);
            this.subnetMask.Mask = "###.###.###.###";
            this.subnetMask.Name = "subnetMask";
            this.subnetMask.Size = new System.Drawing.Size(95, 20);
            this.subnetMask.TabIndex = 6;
            this.subnetMask.Validating += new System.ComponentModel.CancelEventHandler(this.subnetMask_Validating);

            // 
            //  label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(137, 142);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(76, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Subnet Mask :";

            // 
            //  defGateway
            // 
            this.defGateway.Enabled = false;
            this.defGateway.Location = new System.Drawing.Point(250, 164);
            this.defGateway.Mask = "###.###.###.###";
            this.defGateway.Name = "defGateway";
            this.defGateway.Size = new System.Drawing.Size(97, 20);
            this.defGateway.TabIndex = 8;
            this.defGateway.Validating += new System.ComponentModel.CancelEventHandler(this.defGateway_Validating);

            // 
            //  label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(247, 142);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(92, 13);
            this.label5.TabIndex = 7;
            this.label5.Text = "Default Gateway :";

            // 
            //  label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(9, 350);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(153, 13);
            this.label6.TabIndex = 3;
            this.label6.Text = "IP Address Assignment History:";

            // 
            //  groupBox1
            // 
            this.groupBox1.Controls.Add(this.groupBox2);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.IPAddressToSet);
            this.groupBox1.Controls.Add(this.MACAddressToSet);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.defGateway);
            this.groupBox1.Controls.Add(this.assignAddr);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.subnetMask);
            this.groupBox1.Location = new System.Drawing.Point(11, 137);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(560, 205);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Selected Device";

            // 
            //  groupBox2
            // 
            this.groupBox2.Controls.Add(this.textCurGateway);
            this.groupBox2.Controls.Add(this.textCurSubnetMask);
            this.groupBox2.Controls.Add(this.textCurIpAddr);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.label8);
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Location = new System.Drawing.Point(5, 47);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(355, 77);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Current IP Configuration";

            // 
            //  textCurGateway
            // 
            this.textCurGateway.Location = new System.Drawing.Point(244, 42);
            this.textCurGateway.Name = "textCurGateway";
            this.textCurGateway.ReadOnly = true;
            this.textCurGateway.Size = new System.Drawing.Size(98, 20);
            this.textCurGateway.TabIndex = 5;

            // 
            //  textCurSubnetMask
            // 
            this.textCurSubnetMask.Location = new System.Drawing.Point(135, 42);
            this.textCurSubnetMask.Name = "textCurSubnetMask";
            this.textCurSubnetMask.ReadOnly = true;
            this.textCurSubnetMask.Size = new System.Drawing.Size(96, 20);
            this.textCurSubnetMask.TabIndex = 3;

            // 
            //  textCurIpAddr
            // 
            this.textCurIpAddr.Location = new System.Drawing.Point(18, 42);
            this.textCurIpAddr.Name = "textCurIpAddr";
            this.textCurIpAddr.ReadOnly = true;
            this.textCurIpAddr.Size = new System.Drawing.Size(100, 20);
            this.textCurIpAddr.TabIndex = 1;

            // 
            //  label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(242, 24);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(92, 13);
            this.label7.TabIndex = 4;
            this.label7.Text = "Default Gateway :";

            // 
            //  label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(16, 24);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(94, 13);
            this.label8.TabIndex = 0;
            this.label8.Text = "Static IP Address :";
            this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            //  label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(132, 24);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(76, 13);
            this.label9.TabIndex = 2;
            this.label9.Text = "Subnet Mask :";

            // 
            //  MR51eFinder
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(592, 553);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.reservationList);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.MR51e_MACs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "MR51eFinder";
            this.Text = "MSC MR51e Address Configuration Tool";
            this.FormClosing += new FormClosingEventHandler(this.Form1_Closing);
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.reservationList)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(String[] args)
        {
            Trace.TraceInformation("Application starting up...");

            // An exception that escapes Application.Run is caught and dropped, so the finishing
            // trace line still runs.
            try
            {
                Application.Run(new MR51eFinder());
            }
            catch (Exception)
            {
            }

            Trace.TraceInformation("Application finishing...");

        }

        private delegate void SetTextCallback(string text);
        private delegate void addAddrAssignment(AddressAssignment addrAssign);
        /// <summary>
        /// addMACAddress and confirmAssignment are the signatures Invoke calls back through from
        /// UpdateMACAddress and confirmReservation.
        /// </summary>
        private delegate void addMACAddress(AddressAssignment addrAssign);
        private delegate void confirmAssignment(DHCPReportEvents addrAssign);

        /// <summary>
        /// Unwraps the AddressAssignment packed for Invoke and re-enters UpdateMACAddress on the UI
        /// thread, where InvokeRequired is false.
        /// </summary>
        private void UpdateMACAddress_Invoked(AddressAssignment address)
        {
            UpdateMACAddress(address.MACAddress);
        }

        /// <summary>
        /// Re-enters confirmReservation on the UI thread with the copied event data.
        /// </summary>
        private void confirmReservation_Invoked(DHCPReportEvents reservation)
        {
            confirmReservation(reservation);
        }

        /// <summary>
        /// Brings the device list in line with the server for one MAC: if the server no longer
        /// holds it, its entry leaves FoundMR51es and the list box; if it does and it is not
        /// listed, it is added to both; if already listed, the selection panel is refreshed.
        /// ObjectDisposedException is caught because the form can be torn down between the
        /// IsDisposed check and Invoke.
        /// </summary>
        private void UpdateMACAddress(PhysicalAddress MACAddr)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (this.InvokeRequired)
                    {
                        addMACAddress m = new addMACAddress(UpdateMACAddress_Invoked);
                        // Invoke blocks the server's thread until the UI thread finishes, and the
                        // MAC travels wrapped in a new AddressAssignment because the delegate
                        // takes that type.
                        this.Invoke(m, new object[] { new AddressAssignment(MACAddr) });
                    }
                    else
                    {
                        // The server's array decides whether this report means the device appeared
                        // or went away.
                        if (!mscServer.IsMacAddressInArray(MACAddr))
                        {
                            for (int i = 0; i < FoundMR51es.Count; ++i)
                            {
                                AddressAssignment temp = (AddressAssignment)FoundMR51es[i];
                                if (temp.MACAddress.Equals(MACAddr))
                                {
                                    // The loop breaks right after Remove, so the shifted indices
                                    // are never read; only the first match goes.
                                    FoundMR51es.Remove(temp);
                                    break;
                                }
                            }
                            // Removal by string relies on the list holding exactly
                            // MACAddr.ToString(), the same text the Add branch uses.
                            MR51e_MACs.Items.Remove(MACAddr.ToString());
                        }
                        else
                        {
                            // match ends equal to Count when nothing matches; with two entries and
                            // no match, match is 2 and the device is added.
                            int match;
                            for (match = 0; match < FoundMR51es.Count; ++match)
                            {
                                AddressAssignment temp = (AddressAssignment)FoundMR51es[match];
                                if (temp.MACAddress.Equals(MACAddr))
                                {
                                    break;
                                }
                            }

                            if (match >= FoundMR51es.Count)
                            {
                                FoundMR51es.Add(new AddressAssignment(MACAddr));
                                MR51e_MACs.Items.Add(MACAddr.ToString());
                            }
                            else
                            {
                                // Already listed: the selection handler runs with null arguments,
                                // which it ignores, to reload the current configuration boxes.
                                this.MR51e_MACs_SelectedIndexChanged(null, null);
                            }
                        }
                        // Runs on every path, including removal, so any report from the pending
                        // device ends the wait and re-enables the inputs.
                        if (physAddressInProgress.Equals(MACAddr))
                        {
                            MR51e_MACs.Enabled = true;
                            assignAddr.Enabled = true;
                            IPAddressToSet.Enabled = true;
                            subnetMask.Enabled = true;
                            defGateway.Enabled = true;
                            this.MR51e_MACs_SelectedIndexChanged(null, null);
                            // When the server holds current settings for this MAC, they are passed
                            // to OnReservationConfirm.
                            if (mscServer.CurrentIpInfo.ContainsKey(MACAddr) == true)
                            {
                                mscServer.OnReservationConfirm(MACAddr, mscServer.CurrentIpInfo[MACAddr].staticIp,
                            mscServer.CurrentIpInfo[MACAddr].subnetMask, mscServer.CurrentIpInfo[MACAddr].gateway);
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException e){}
        }

        /// <summary>
        /// Ticks the Address Assigned box of every history row whose first cell's formatted text
        /// equals reservation.MACAddress.ToString(); several rows for one MAC are all ticked. The
        /// comparison is case-sensitive String.Compare.
        /// </summary>
        private void confirmReservation(DHCPReportEvents reservation)
        {
            try
            {
                if (!IsDisposed)
                {
                    if (this.InvokeRequired)
                    {
                        confirmAssignment m = new confirmAssignment(confirmReservation_Invoked);
                        // A new DHCPReportEvents with the same four values is what Invoke hands to
                        // the UI thread.
                        this.Invoke(m, new object[] { new DHCPReportEvents(reservation.MACAddress, reservation.IPAddress, reservation.subnetMask, reservation.defGateway) });
                    }
                    else
                    {
                        DataGridViewRowCollection rows = reservationList.Rows;

                        foreach (DataGridViewRow row in rows)
                        {    try{
                                // A failure on one row is traced and the loop goes on to the next.
                                if (String.Compare(row.Cells[0].FormattedValue.ToString(), reservation.MACAddress.ToString()) == 0)
                                {                                
                                    row.Cells[4].Value = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceInformation(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException e){}
        }

        /// <summary>
        /// Raised on the server's thread; UpdateMACAddress does its own marshaling.
        /// </summary>
        private void mscServer_ReportMR51e(object sender, DHCPReportEvents e)
        {
            UpdateMACAddress(e.MACAddress);
        }

        /// <summary>
        /// Forwards to confirmReservation, which marshals to the UI thread itself.
        /// </summary>
        private void mscServer_ReportConfirm(object sender, DHCPReportEvents e)
        {
            confirmReservation(e);
        }

        /// <summary>
        /// Clears leases, chooses an interface if the server has none, sets its IPv4 address and
        /// only then starts the server; Start is never reached without an address.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Trace.TraceInformation("Dhcp Server Starting...");
            mscServer.ClearActiveLeases();

            if (mscServer.GetDhcpInterface() == null)
            { //try automatic detection
                int upWithAddr = 0;
                bool ifTypeChosen = false;
                InterfaceSelection ifSelect = new InterfaceSelection();
                Trace.TraceInformation("Enumerating Network Interfaces.");
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback becomes the interface only while no up Ethernet or wireless
                    // interface has been chosen; once one is, ifTypeChosen stops loopback from
                    // replacing it.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        Trace.TraceInformation("Found Loopback Network Interface \"{0}\".", ni.Name);
                        if (!ifTypeChosen)
                        {
                            mscServer.SetDhcpInterface(ni);
                        }
                    }
                    else
                    {
                        // Only up Ethernet, GigabitEthernet and Wireless80211 interfaces are
                        // offered; the first becomes the default and upWithAddr counts them
                        // without looking at their addresses.
                        if ((ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                             ni.OperationalStatus == OperationalStatus.Up)
                        {
                            Trace.TraceInformation("Found Network Interface \"{0}\".", ni.Name);
                            ifSelect.AddNetworkInterfaceEntry(ni.Name);
                            if (!ifTypeChosen)
                            {
                                Trace.TraceInformation("Setting Default Network Interface \"{0}\".", ni.Name);
                                mscServer.SetDhcpInterface(ni);
                                ifTypeChosen = true;
                            }
                            upWithAddr++;
                        }
                    }
                }
                // present a UI to select the interface to use
                if (upWithAddr > 1)
                {
                    // With two or more candidates the dialog opens with the default preselected;
                    // with one, it is used without asking.
                    ifSelect.SelectDefaultInterface(mscServer.GetDhcpInterface().Name);
                    ifSelect.ShowDialog();
                    string interfaceName = ifSelect.SelectedInterface();
                    // The interface changes only when the chosen name differs; it is found again
                    // by name, and if no name matches the default stays.
                    if (interfaceName != mscServer.GetDhcpInterface().Name)
                    {
                        //change NIC to use
                        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            if (ni.Name == interfaceName)
                            {
                                Trace.TraceInformation("Setting Network Interface \"{0}\".", ni.Name);
                                mscServer.SetDhcpInterface(ni);
                                break;
                            }
                        }
                    }
                }
                //still don't have a good interface, so report that loopback is used
                if (mscServer.GetDhcpInterface().NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    Trace.TraceInformation("Active Ethernet Network Interface Not Found. Using Loopback.");
                }
            }

            // SetDhcpInterfaceAddress is called once for each IPv4 unicast address of the chosen
            // interface, in enumeration order.
            foreach (UnicastIPAddressInformation uip in mscServer.GetDhcpInterface().GetIPProperties().UnicastAddresses)
            {
                if (uip.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    mscServer.SetDhcpInterfaceAddress(uip.Address);
                    Trace.TraceInformation("My IP address:{0}", uip.Address);
                }
            }
            // With no IPv4 address set, loading stops with an exception and the server is not
            // started.
            if (mscServer.GetDhcpInterfaceAddress() == null)
            {
                Trace.TraceError("Unabled to Set Dhcp Interface Address. Check the networkInterface property of your config file.");
                throw new InvalidOperationException("Unabled to Set Dhcp Interface Address.");
            }

            mscServer.Start();
        }

        /// <summary>
        /// Also called directly with null arguments to refresh. With a selection, current settings
        /// come from CurrentIpInfo when present; otherwise both current and input fields are
        /// cleared. Inputs already typed are kept when settings exist. No selection clears
        /// everything and disables the inputs.
        /// </summary>
        private void MR51e_MACs_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MR51e_MACs.SelectedIndex >= 0)
            {
                PhysicalAddress currMac = PhysicalAddress.Parse(MR51e_MACs.SelectedItem.ToString());

                // The mask inserts literals, so Text reads back dashed, such as
                // "00-1A-2B-3C-4D-5E", a form PhysicalAddress.Parse also accepts; MACAddressText
                // keeps the undashed list text.
                MACAddressToSet.Text = MR51e_MACs.SelectedItem.ToString();
                MACAddressText = MR51e_MACs.SelectedItem.ToString();
                if (currMac != null && mscServer.CurrentIpInfo.ContainsKey(currMac) == true)
                {
                    textCurIpAddr.Text = mscServer.CurrentIpInfo[currMac].staticIp.ToString();
                    textCurSubnetMask.Text = mscServer.CurrentIpInfo[currMac].subnetMask.ToString();
                    textCurGateway.Text = mscServer.CurrentIpInfo[currMac].gateway.ToString();
                }
                else
                {
                    textCurIpAddr.Clear();
                    textCurSubnetMask.Clear();
                    textCurGateway.Clear();
                    IPAddressToSet.Clear();
                    subnetMask.Clear();
                    defGateway.Clear();
                }
                assignAddr.Enabled = true;
                IPAddressToSet.Enabled = true;
                subnetMask.Enabled = true;
                defGateway.Enabled = true;
            }
            else
            {
                textCurIpAddr.Clear();
                textCurSubnetMask.Clear();
                textCurGateway.Clear();
                IPAddressToSet.Clear();
                subnetMask.Clear();
                defGateway.Clear();
                assignAddr.Enabled = false;
                IPAddressToSet.Enabled = false;
                subnetMask.Enabled = false;
                defGateway.Enabled = false;
            }
        }

        private void assignAddr_Click(object sender, System.EventArgs e)
        {
            if (ValidMACAddress(MACAddressToSet.Text) && ValidIPAddress(subnetMask.Text) &&
                ValidIPAddress(IPAddressToSet.Text) && ValidIPAddress(defGateway.Text))
            {
                string tempSubnet = subnetMask.Text.Replace(",", ".");
                // mscServer.Subnet is set before the duplicate check, so it changes even when no
                // reservation is added.
                mscServer.Subnet = IPAddress.Parse(tempSubnet.Replace(" ", ""));
                // One reservation per MAC: for a MAC already reserved the click ends here, with no
                // row added and the inputs left enabled.
                if(!mscServer.Reservations.ContainsKey(PhysicalAddress.Parse(MACAddressToSet.Text)))
                {
                    string tempIpaddr = IPAddressToSet.Text.Replace(",", ".");
                    string tempGateway = defGateway.Text.Replace(",", ".");
                    mscServer.Reservations.Add(PhysicalAddress.Parse(MACAddressToSet.Text),
                    new ReservationItem(IPAddress.Parse(tempIpaddr.Replace(" ", "")),
                    IPAddress.Parse(tempSubnet.Replace(" ", "")), 
                    IPAddress.Parse(tempGateway.Replace(" ", ""))));
                    Trace.TraceInformation("Adding Reservation for:{0},{1},subnet:{2}, gateway:{3}", MACAddressToSet.Text, IPAddressToSet.Text,
                    subnetMask.Text, defGateway.Text);
                    DataGridViewRowCollection rows = reservationList.Rows;
                    try
                    {
                        // Each row starts unconfirmed; confirmReservation ticks it later.
                        int rowIndex = rows.Add();
                        rows[rowIndex].Cells[0].Value = MACAddressText;
                        rows[rowIndex].Cells[1].Value = IPAddressToSet.Text;
                        rows[rowIndex].Cells[2].Value = subnetMask.Text;
                        rows[rowIndex].Cells[3].Value = defGateway.Text;
                        rows[rowIndex].Cells[4].Value = false;
                        // From here until this MAC reports again, the device list and inputs stay
                        // disabled.
                        physAddressInProgress = PhysicalAddress.Parse(MACAddressToSet.Text);

                        MR51e_MACs.Enabled = false;
                        assignAddr.Enabled = false;
                        IPAddressToSet.Enabled = false;
                        subnetMask.Enabled = false;
                        defGateway.Enabled = false;
                    }

                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Classifies an address by its first octet. Up to 127 is A, below 192 is B, below 224 is
        /// C, and anything else is AddrClassNone. So 127 counts as A and 230 counts as none.
        /// </summary>
        private IpAddressClass IpAddrBytesToClassType(byte[] AddressBytes)
        {
            IpAddressClass retVal = IpAddressClass.AddrClassNone;
            if (AddressBytes[0] < 128)
            {
                retVal = IpAddressClass.AddrClassA;
            }
            else if (AddressBytes[0] < 192)
            {
                retVal = IpAddressClass.AddrClassB;
            }
            else if (AddressBytes[0] < 224)
            {
                retVal = IpAddressClass.AddrClassC;
            }
            return retVal;
        }

        private void IPAddressToSet_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string currIpAddr = IPAddressToSet.Text;

            CleanupIPAddress(ref currIpAddr);
            IPAddressToSet.Text = currIpAddr;

            if (IsFormClosing())
            {
                e.Cancel = false;
            }
            else
            {
                if (!ValidIPAddress(IPAddressToSet.Text))
                {
                    e.Cancel = true;
                    // With Cancel set focus stays here, and selecting the whole text lets the user
                    // retype it.
                    IPAddressToSet.Select(0, IPAddressToSet.Text.Length);
                }
                else
                {
                    e.Cancel = false;
                    string tempIpAddr = IPAddressToSet.Text.Replace(",", ".");
                    IPAddress ipaddr = IPAddress.Parse(tempIpAddr.Replace(" ", ""));

                    byte[] ipAddrBytes = ipaddr.GetAddressBytes();

                    IpAddressClass newAddrClass = IpAddrBytesToClassType(ipAddrBytes);
                    if (newAddrClass != currentAddrClass)
                    {
                        if (newAddrClass == IpAddressClass.AddrClassA)
                        {
                            subnetMask.Text = "255.  0.  0.  0";
                            defGateway.Text = string.Format("{0, 3}.  0.  0.  1",
                                ipAddrBytes[0]);
                        }
                        else if (newAddrClass == IpAddressClass.AddrClassB)
                        {
                            subnetMask.Text = "255.255.  0.  0";
                            defGateway.Text = string.Format("{0, 3}.{1, 3}.  0.  1",
                                ipAddrBytes[0], ipAddrBytes[1]);
                        }
                        else if (newAddrClass == IpAddressClass.AddrClassC)
                        {
                            subnetMask.Text = "255.255.255.  0";
                            defGateway.Text = string.Format("{0, 3}.{1, 3}.{2, 3}.  1",
                                ipAddrBytes[0], ipAddrBytes[1], ipAddrBytes[2]);
                        }
                        else
                        {
                            subnetMask.Text = "  0.  0.  0.  0";
                            defGateway.Text = string.Format("{0, 3}.{1, 3}.  0.  1",
                                ipAddrBytes[0], ipAddrBytes[1]);
                        }
                    }

                    // Recorded on every valid address, so the next change is measured against this
                    // one.
                    currentAddrClass = newAddrClass;
                }
            }
        }

        /// <summary>
        /// Splits on '.', trims each part, strips leading zeros and right-aligns to three
        /// characters: "010" becomes " 10", "001" becomes "  1", "000" becomes "  0". It expects at
        /// most four parts; fewer leave blank octets of three spaces.
        /// </summary>
        private void CleanupIPAddress(ref string ipAddr)
        {
            int index = 0;
            string[] tempIpAddr = ipAddr.Split(new char[] { '.' });
            string[] cleanIpAddr = new string[4] { "", "", "", "" };

            foreach (string element in tempIpAddr)
            {
                cleanIpAddr[index] = element;
                cleanIpAddr[index] = cleanIpAddr[index].Trim();

                if ((cleanIpAddr[index].Length == 3) && (cleanIpAddr[index].StartsWith("00")))
                {
                    cleanIpAddr[index] = cleanIpAddr[index].Remove(0, 2);
                }
                else if (((cleanIpAddr[index].Length == 2) || (cleanIpAddr[index].Length == 3))
                    && (cleanIpAddr[index].StartsWith("0")))
                {
                    cleanIpAddr[index] = cleanIpAddr[index].Remove(0, 1);
                }

                cleanIpAddr[index] = cleanIpAddr[index].PadLeft(3);

                index++;
            }

            ipAddr = cleanIpAddr[0] + "." + cleanIpAddr[1] + "." +
                        cleanIpAddr[2] + "." + cleanIpAddr[3];
        }

        /// <summary>
        /// Applies the same comma and space normalization as assignAddr_Click; any parse exception
        /// returns false and shows the message under IPAddressToSet for five seconds, whichever
        /// field is checked.
        /// </summary>
        private bool ValidIPAddress(string ipAddr)
        {

            try
            {
                ipAddr = ipAddr.Replace(",", ".");
                IPAddress.Parse(ipAddr.Replace(" ", ""));
            }
            catch (ArgumentNullException e)
            {
                toolTip1.ToolTipTitle = "Invalid Network Address";
                toolTip1.Show(e.Message, IPAddressToSet, 0, 40, 5000);
                return false;
            }
            catch (FormatException e)
            {
                toolTip1.ToolTipTitle = "Invalid Network Address";
                toolTip1.Show(e.Message, IPAddressToSet, 0, 40, 5000);
                return false;
            }
            catch (Exception e)
            {
                toolTip1.ToolTipTitle = "Invalid Network Address";
                toolTip1.Show(e.Message, IPAddressToSet, 0, 40, 5000);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any key pressed in the field hides the error tooltip.
        /// </summary>
        private void IPAddressToSet_KeyDown(object sender, KeyEventArgs e)
        {
            toolTip1.Hide(IPAddressToSet);
        }

        /// <summary>
        /// The box is read-only and filled from the list, so this mostly rejects an empty or
        /// partial MAC.
        /// </summary>
        private void MACAddressToSet_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!IsFormClosing() && !ValidMACAddress(MACAddressToSet.Text))
            {
                e.Cancel = true;
                MACAddressToSet.Select(0, MACAddressToSet.Text.Length);
            }
            else
            {
                e.Cancel = false;
            }
        }

        /// <summary>
        /// PhysicalAddress.Parse decides validity; the tooltip appears above the MAC box.
        /// </summary>
        private bool ValidMACAddress(string MACAddr)
        {
            try
            {
                PhysicalAddress.Parse(MACAddr);
            }
            catch (ArgumentNullException e)
            {
                toolTip1.ToolTipTitle = "Invalid MAC Address";
                toolTip1.Show(e.Message, MACAddressToSet, 0, -20, 5000);
                return false;
            }
            catch (FormatException e)
            {
                toolTip1.ToolTipTitle = "Invalid MAC Address";
                toolTip1.Show(e.Message, MACAddressToSet, 0, -20, 5000);
                return false;
            }
            catch (Exception e)
            {
                toolTip1.ToolTipTitle = "Invalid MAC Address";
                toolTip1.Show(e.Message, MACAddressToSet, 0, -20, 5000);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same normalize-then-validate steps as the IP field, without filling in defaults.
        /// </summary>
        private void subnetMask_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string subnetMaskText = subnetMask.Text;
            CleanupIPAddress(ref subnetMaskText);
            subnetMask.Text = subnetMaskText;

            if (IsFormClosing())
            {
                e.Cancel = false;
            }
            else
            {
                if (!ValidIPAddress(subnetMask.Text))
                {
                    e.Cancel = true;
                    subnetMask.Select(0, subnetMask.Text.Length);
                }
                else
                {
                    e.Cancel = false;
                }
            }
        }

        /// <summary>
        /// Same steps as the subnet mask field.
        /// </summary>
        private void defGateway_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string gatewayText = defGateway.Text;
            CleanupIPAddress(ref gatewayText);
            defGateway.Text = gatewayText;

            if (IsFormClosing())
            {
                e.Cancel = false;
            }
            else
            {
                if (!ValidIPAddress(defGateway.Text))
                {
                    e.Cancel = true;
                    defGateway.Select(0, defGateway.Text.Length);
                }
                else
                {
                    e.Cancel = false;
                }
            }
        }
        /// <summary>
        /// Turns off validation on the three address fields so their handlers cannot hold focus
        /// while the form closes; the MAC field relies on IsFormClosing instead.
        /// </summary>
        private void Form1_Closing(object sender, FormClosingEventArgs e)
        {
            IPAddressToSet.CausesValidation = false;
            subnetMask.CausesValidation = false;
            defGateway.CausesValidation = false;

        }

        /// <summary>
        /// Builds a stack trace on each call and returns true when any frame's method name equals
        /// WMCLOSE.
        /// </summary>
        public bool IsFormClosing()
        {
            StackTrace stackT = new StackTrace();
            StackFrame[] stackFrames = stackT.GetFrames();

            foreach (StackFrame stackFrame in stackFrames)
            {
                if (stackFrame.GetMethod().Name == MR51eFinder.WMCLOSE)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// While the pointer is over the device list, a half-typed address does not block picking
        /// another device.
        /// </summary>
        private void MR51e_MACs_MouseEnter(object sender, EventArgs e)
        {
            IPAddressToSet.CausesValidation = false;
            subnetMask.CausesValidation = false;
            defGateway.CausesValidation = false;
        }

        /// <summary>
        /// Validation of the three address fields is restored once the pointer leaves the list.
        /// </summary>
        private void MR51e_MACs_MouseLeave(object sender, EventArgs e)
        {
            IPAddressToSet.CausesValidation = true;
            subnetMask.CausesValidation = true;
            defGateway.CausesValidation = true;
        }
    }

}
