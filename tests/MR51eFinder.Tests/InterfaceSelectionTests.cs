/*
 * Checks that the preselected entry is read back before the dialog is shown, then that the
 * operator's pick wins. The Shown handler runs once the modal dialog is up, selects the second
 * entry and clicks OK, whose DialogResult ends ShowDialog.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace MR51eAssignAddress.Tests
{
    public class InterfaceSelectionTests
    {
        [Fact]
        public void DialogReturnsTheDefaultOrTheOperatorsChoice()
        {
            InterfaceSelection dialog = new InterfaceSelection();
            dialog.AddNetworkInterfaceEntry("veth0");
            dialog.AddNetworkInterfaceEntry("veth1");
            dialog.SelectDefaultInterface("veth0");
            Assert.Equal("veth0", dialog.SelectedInterface());

            dialog.Shown += (sender, e) =>
            {
                ((ListBox)dialog.Controls["interfaceList"]).SelectedIndex = 1;
                ((Button)dialog.Controls["okButton"]).PerformClick();
            };
            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            Assert.Equal("veth1", dialog.SelectedInterface());
        }
    }
}
