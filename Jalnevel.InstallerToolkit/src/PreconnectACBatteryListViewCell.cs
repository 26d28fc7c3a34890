/*
 * Defines the row used for unassigned AC batteries. Its only behavior is a destructive Delete
 * context action: after a Yes confirmation, it hands the row's item to PreconnectScanPage, which
 * clears the device's flag in the database and drops it from the on-screen list.
 */
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class PreconnectACBatteryListViewCell : TextCell
	{
        public PreconnectACBatteryListViewCell()
        {
            // Add a delete menu item
            var deleteMenuItem = new MenuItem {
                Text = JalnevelLocalization.GetLocalizedString("Delete"),
                IsDestructive = true,
            };
            // Binding "." makes the parameter the cell's own BindingContext, which is the list
            // item that the handler casts back.
            deleteMenuItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            deleteMenuItem.Clicked += async (sender, e) => 
            {
				if (await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteBattery") == QuestionDisplayResponse.Yes)
				{
                	PreconnectScanPage.RemoveUnassignedACBattery((JalnevelDeviceUnassigned)((MenuItem)sender).CommandParameter);
				}
            };
            ContextActions.Add(deleteMenuItem);
        }
	}
}
