/*
 * Builds a list row for picking an Envoy: a padded horizontal strip on the background color holds
 * the bound item's Serial_Number text, expanded to fill the left side, and a right-arrow image at
 * the end. If anything throws while the row is built, the exception message is logged at verbose
 * level and swallowed, and the cell may be left without a View.
 */
using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit{

	public class ConnectToEnvoyListViewItem: ViewCell
	{

		public ConnectToEnvoyListViewItem() 
		{
			try{
				StackLayout serialNumberLayout = new StackLayout { 
					Orientation = StackOrientation.Horizontal, 
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND), 
					Padding = new Thickness(10, 10, 10, 10)
				};
				Label serialNumberLabel = new Label
				{ 
					TextColor = Color.White, 
					FontSize = 15, 
					HorizontalOptions = LayoutOptions.StartAndExpand
				};
				serialNumberLabel.SetBinding(Label.TextProperty, "Serial_Number");
				Image rightArrowImage = new Image { 
					Source = "arrow_right.png", 
					HeightRequest = 20, 
					WidthRequest = 10
				};
				serialNumberLayout.Children.Add(serialNumberLabel);
				serialNumberLayout.Children.Add(rightArrowImage);
				View = serialNumberLayout;

			}catch(Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ConnectToEnvoyListViewItem Exception message = " +e.Message);
			}
		}

	}
}
