/*
 * Shows a row with the bound item's Label text in white and a delete icon in a 25×25 box pushed to
 * the right edge. The icon carries StyleId "deleteSymbol", and this class attaches no gesture to
 * it.
 */
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class SystemArrayViewCell : ViewCell
	{
		/// <summary>
		/// Static, so the image file is loaded into one ImageSource shared by every cell of this
		/// type.
		/// </summary>
		public static ImageSource deleteSymbolSource = ImageSource.FromFile("delete_item.png");

		public SystemArrayViewCell()
		{
			Image deleteSymbol = new Image() { Source = deleteSymbolSource, StyleId="deleteSymbol" };

			// EndAndExpand pushes the icon box to the right edge, after the label.
			ContentView contentView = new ContentView()
			{
				Content = deleteSymbol,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 25,
				WidthRequest = 25
			};

			StackLayout contentLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = 10,
				HorizontalOptions = LayoutOptions.Fill
			};

			Label serialNumberLabel = new Label
			{
				TextColor = Color.White,
				FontSize = 15,
				VerticalTextAlignment = TextAlignment.Center
			};

			serialNumberLabel.SetBinding(Label.TextProperty, "Label");
			contentLayout.Children.Add(serialNumberLabel);
			contentLayout.Children.Add(contentView);

			View = contentLayout;
		}
	}
}
