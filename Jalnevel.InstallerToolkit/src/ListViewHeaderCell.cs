/*
 * Draws a section header row for a grouped list: a bold, small, black label bound to the group's
 * FirstLetter, placed on the list-header color and indented 15 from the left.
 */
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class ListViewHeaderCell : ViewCell
	{
		public ListViewHeaderCell()
		{
			//General features of the layout
			Label contentLabel = new Label
			{ 
				FontAttributes = FontAttributes.Bold, 
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				TextColor = Color.Black,
				VerticalOptions = LayoutOptions.Center, 
				HorizontalOptions = LayoutOptions.StartAndExpand,
				HeightRequest = 15
			};
			contentLabel.SetBinding(Label.TextProperty, "FirstLetter");

			// Fixed row height of 30; ListView applies Cell.Height only when its rows are uneven.
			Height = 30;

			//Design of the big header cell
			StackLayout contentLayout = new StackLayout
			{ 
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HeightRequest = 10,
				BackgroundColor = Color.FromHex(ColorCodes.LISTVIEW_HEADERS),
				Padding = new Thickness(15, 0, 0, 0),
				Orientation = StackOrientation.Horizontal,
				Children = { contentLabel }
			};

			// The whole cell is the single horizontal strip holding the label.
			this.View = contentLayout;
		}
	}
}
