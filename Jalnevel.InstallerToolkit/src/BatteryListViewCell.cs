/*
 * Defines the list row for a scanned battery, with a destructive Delete context action. The action
 * asks for confirmation and then removes the battery through BatteriesPage.RemoveBattery.
 */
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
            // "." binds the command parameter to the cell's binding context, which the click
            // handler casts to the battery.
            delete.SetBinding(MenuItem.CommandParameterProperty, ".");
            delete.Clicked += async (sender, e) =>
            {
                var item = (JalnevelAcBattery)((MenuItem)sender).CommandParameter;
                if (await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteBattery") == QuestionDisplayResponse.Yes)
                    BatteriesPage.RemoveBattery(item);
            };

            ContextActions.Add(delete);
        }
    }
}
