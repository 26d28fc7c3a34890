/*
 * Lists unassigned inverters by serial number, cutting long serials at the tail. If the
 * delete-unassigned-inverter feature is on when a cell is built, that cell gets a destructive
 * Delete context action. The action removes the item from the list's collection and then deletes
 * its database record by DeviceId. Construction errors are logged at verbose level and swallowed.
 */
using System;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class UnassignedInverterViewCell : ExtendedViewCell
	{
		public UnassignedInverterViewCell()
		{
			try{
				StackLayout contentLayout = new StackLayout
				{ 
					Orientation = StackOrientation.Horizontal, 
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND), 
					Padding = new Thickness(10, 10, 10, 10)
				};

				Label serialNumberLabel = new Label
				{ 
					TextColor = Color.White, 
					FontSize = 15, 
					HorizontalOptions = LayoutOptions.StartAndExpand,
					VerticalOptions = LayoutOptions.Center,
					LineBreakMode = LineBreakMode.TailTruncation
				};
				serialNumberLabel.SetBinding(Label.TextProperty, "Serial_Number");
				contentLayout.Children.Add(serialNumberLabel);
				this.View = contentLayout;

				// The feature flag is read once per cell creation, so changing it later does not
				// add or remove the action on existing cells.
				if (Configuration.Instance.getDeleteUnassignedInverterFeature())
				{
					MenuItem deleteInverterAction = new MenuItem { Text = "Delete", IsDestructive = true };
					// Binding "." makes CommandParameter the whole bound item, which the handler
					// casts back.
					deleteInverterAction.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));

					deleteInverterAction.Clicked += (sender, e) =>
					{
						// "." binding gives the whole bound item, cast back to
						// JalnevelDeviceUnassigned.
						JalnevelDeviceUnassigned obj = (JalnevelDeviceUnassigned)((MenuItem)sender).CommandParameter;
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Clicked 'Delete' for SN: " + obj.Serial_Number);

						(((ListView)Parent).ItemsSource as System.Collections.ObjectModel.ObservableCollection<JalnevelDeviceUnassigned>).Remove(obj);
						// Runs after the row has already been removed from the list, so a failure
						// here leaves the record in the database while it is gone from the screen.
						Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(obj.DeviceId);

					};
					ContextActions.Add(deleteInverterAction);
				}
			}catch(Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UnassignedInverterViewCell Exception message = " +e.Message);
			}
		}
	}
}
