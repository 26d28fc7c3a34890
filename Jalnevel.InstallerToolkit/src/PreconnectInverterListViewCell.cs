/*
 * Defines the row used for unassigned microinverters. It is a fixed-height text cell that gives a
 * short vibration on tap. It also offers a Delete context action which, after a Yes confirmation,
 * passes the row's bound item to PreconnectScanPage.RemoveUnassignedInverter.
 */
using System;
using Xamarin.Forms;
using Plugin.Vibrate;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class PreconnectInverterListViewCell : TextCell
	{
        public PreconnectInverterListViewCell()
        {
            Height = 47.5;
            AutomationId = "PreconnectInverterListViewCell";
            this.Tapped += async (sender, e) => {
                // A 50 ms pulse as tap feedback; the tap does nothing else.
                CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(50));
            };
            // Add a delete menu item
            var deleteMenuItem = new MenuItem {
                Text = JalnevelLocalization.GetLocalizedString("Delete"),
                IsDestructive = true,
            };
            // The parameter is the row's BindingContext, so the cast below assumes the list holds
            // JalnevelDeviceUnassigned items.
            deleteMenuItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            deleteMenuItem.Clicked += async (sender, e) =>
            {
				if (await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteInverter") == QuestionDisplayResponse.Yes)
				{
					PreconnectScanPage.RemoveUnassignedInverter((JalnevelDeviceUnassigned)((MenuItem)sender).CommandParameter);
				}
            };
            ContextActions.Add(deleteMenuItem);
        }
	}
}
