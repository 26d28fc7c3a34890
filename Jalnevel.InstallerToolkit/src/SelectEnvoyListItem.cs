/*
 * Shows one selectable Envoy as a padded strip on the background color with its serial number in
 * white. The binding path is SerialNumber, not Serial_Number as in the other Envoy cells, so bound
 * items must expose that name. Construction errors are logged and swallowed.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class SelectEnvoyListItem : ViewCell
	{
		public SelectEnvoyListItem (){
			try{
				var serialNumberLayout = new StackLayout { 
					Orientation = StackOrientation.Horizontal, 
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND), 
					Padding = 10
				};

				Label serialNumberLabel = new Label{ 
					TextColor = Color.White, 
					FontSize = 16, 
					HorizontalOptions = LayoutOptions.StartAndExpand
				};

				serialNumberLabel.SetBinding(Label.TextProperty, "SerialNumber");

				serialNumberLayout.Children.Add(serialNumberLabel);

				View = serialNumberLayout;
			}catch(Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyListItem Exception message = " +e.Message);
			}
		}
	}
}
