using System;

using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class BatteryListViewCell : TextCell
    {
        public BatteryListViewCell()
        {
            Height = 47.5;
            AutomationId = "BatteryListViewCell";
            var delete = new MenuItem { Text = JalnevelLocalization.GetLocalizedString("Delete"), IsDestructive = true };
            // Binds the menu item's parameter to the cell's battery so the handler knows which row
            // to remove.
            delete.SetBinding(MenuItem.CommandParameterProperty, ".");
            delete.Clicked += async (sender, e) =>
            {
                var item = (JalnevelAcBattery)((MenuItem)sender).CommandParameter;
                // Removes only when the alert's result is 0; any other choice leaves the battery
                // unchanged.
                if (await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteBattery") == 0)
                    BatteriesPage.RemoveBattery(item);
            };

            ContextActions.Add(delete);
        }
    }
}
