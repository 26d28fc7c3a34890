/*
 * Builds a white list row showing a bold country name bound to CountryName and a blue check mark
 * whose visibility is bound to IsChecked, so the bound item drives both parts. The cell height is
 * fixed at 40, and any error while building is only logged.
 */
using System;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class CountryListviewItem : ViewCell
    {
        StackLayout contentLayout = new StackLayout();

        public CountryListviewItem()
        {
            try
            {
                contentLayout.Orientation = StackOrientation.Horizontal;
                contentLayout.Padding = 10;
                contentLayout.HeightRequest = 5;
                contentLayout.BackgroundColor = Color.White;

                var countryName = new Label
                {
                    TextColor = Color.Black,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                countryName.SetBinding(Label.TextProperty, "CountryName");

                var checkMark = new Image()
                {
                    Source = "checkmarkBlue.png",
                    HeightRequest = 20,
                    WidthRequest = 20,
                    IsVisible = false
                };
                checkMark.SetBinding(Image.IsVisibleProperty, "IsChecked");

                contentLayout.Children.Add(countryName);
                contentLayout.Children.Add(checkMark);

                View = contentLayout;
                Height = 40;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectSavedEnvoyListItem Exception message = " + ex.Message);
            }
        }
    }
}
