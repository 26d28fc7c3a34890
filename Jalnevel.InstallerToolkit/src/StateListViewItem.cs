/*
 * Shows one StateName in bold black on white with a blue checkmark at the right whose visibility
 * follows IsChecked. Construction errors are logged and swallowed.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class StateListViewItem : ViewCell
	{
		/// <summary>
		/// Created at field initialization, before the constructor body runs, so the constructor
		/// only configures and fills it.
		/// </summary>
		StackLayout contentLayout = new StackLayout();

		public StateListViewItem (){
			try{
				contentLayout.Orientation = StackOrientation.Horizontal;
				contentLayout.Padding = 10;
				contentLayout.HeightRequest = 5;
				contentLayout.BackgroundColor = Color.White;
				Label serialNumberLabel	= new Label
				{ 
					TextColor = Color.Black, 
					FontSize = 16, 
					FontAttributes=FontAttributes.Bold,
					HorizontalOptions = LayoutOptions.StartAndExpand
				};

				// Hidden by default; the IsChecked binding below decides when it shows.
				Image checkmarkImage = new Image
				{
					Source = "checkmarkBlue.png",
					HeightRequest = 20,
					WidthRequest = 20,
					IsVisible = false
				};

				serialNumberLabel.SetBinding(Label.TextProperty, "StateName");
				checkmarkImage.SetBinding(Image.IsVisibleProperty, "IsChecked");

				contentLayout.Children.Add (serialNumberLabel);
				contentLayout.Children.Add(checkmarkImage);
				View = contentLayout;
				// Fixed row height of 40, set once the View is in place.
				Height = 40;

			}catch(System.Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectSavedEnvoyListItem Exception message = " +e.Message);
			}
		}
	}
}
