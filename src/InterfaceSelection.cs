/*
 * A modal picker: the caller adds each name with AddNetworkInterfaceEntry, preselects one with
 * SelectDefaultInterface, shows the form and reads SelectedInterface, which is null when nothing
 * is selected.
 */
using System;
using System.Windows.Forms;

namespace MR51eAssignAddress
{
    /// <summary>
    /// Lets the operator pick the network interface the DHCP server serves on when more than one
    /// adapter is up.
    /// </summary>
    public class InterfaceSelection : Form
    {
        private Label label1;
        private ListBox interfaceList;
        private Button okButton;

        public InterfaceSelection()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.interfaceList = new System.Windows.Forms.ListBox();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // 
            //  label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(180, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Network Interface for the DHCP Server:";

            // 
            //  interfaceList
            // 
            this.interfaceList.FormattingEnabled = true;
            this.interfaceList.Location = new System.Drawing.Point(12, 28);
            this.interfaceList.Name = "interfaceList";
            this.interfaceList.Size = new System.Drawing.Size(260, 95);
            this.interfaceList.TabIndex = 1;

            // 
            //  okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(197, 132);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;

            // 
            //  InterfaceSelection
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(284, 167);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.interfaceList);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InterfaceSelection";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select Network Interface";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public void AddNetworkInterfaceEntry(string name)
        {
            interfaceList.Items.Add(name);
        }

        public void SelectDefaultInterface(string name)
        {
            // Selects by equality with an entry already added, so call it after the entries.
            interfaceList.SelectedItem = name;
        }

        public string SelectedInterface()
        {
            return (string)interfaceList.SelectedItem;
        }
    }
}
