/*
 * Lists saved Envoys for selection: each row shows the Serial_Number text and a checkmark whose
 * visibility follows the item's IsChecked. Construction errors are logged at verbose level and
 * swallowed.
 */
using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit{

	public class SelectSavedEnvoyListItem: ViewCell
	{

		public SelectSavedEnvoyListItem() 
		{
			try{
				var serialNumberLayout = new StackLayout { 
					Orientation = StackOrientation.Horizontal, 
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND), 
					Padding = 10
				};
				Label serialNumberLabel = new Label
				{ 
					TextColor = Color.White, 
					FontSize = 16, 
					HorizontalOptions = LayoutOptions.StartAndExpand
				};

				// Starts hidden, so rows whose item has no true IsChecked value show no checkmark.
				Image checkmarkImage = new Image
				{
					Source = "checkmark.png",
					HeightRequest = 20,
					WidthRequest = 10,
					IsVisible = false
				};
				serialNumberLabel.SetBinding(Label.TextProperty, "Serial_Number");
				// Binding visibility to IsChecked lets the checkmark toggle as the item's value
				// changes.
				checkmarkImage.SetBinding(Image.IsVisibleProperty, "IsChecked");
				serialNumberLayout.Children.Add(serialNumberLabel);
				serialNumberLayout.Children.Add(checkmarkImage);
				View = serialNumberLayout;

			}catch(Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectSavedEnvoyListItem Exception message = " +e.Message);
			}
		}

	}
}
