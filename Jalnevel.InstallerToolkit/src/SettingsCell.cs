/*
 * Builds a list row for a settings screen: a white text label, a slot that can hold any extra
 * view, and a right-pointing arrow image, laid out side by side. Both public properties pass
 * through to these child views and raise a change notification only when the value really changes.
 */
using System;
using Jalnevel.InstallerToolkit.Alerts;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class SettingsCell : ViewCell
    {
        public StackLayout layout;

        public Label leftLabel;
        ContentView extraInfoContentView;

        public View ExtraInfoView
        {
            get { return extraInfoContentView.Content; }
            set
            {
                // Returning early when the view is unchanged skips needless content replacement
                // and a redundant change notification.
                if (Equals(ExtraInfoView, value))
                    return;
                extraInfoContentView.Content = value;
                OnPropertyChanged("ExtraInfoView");
            }
        }

        public string LeftLabelText
        {
            get { return leftLabel.Text; }
            set
            {
                // Ordinal comparison is case-sensitive, so changing "wifi" to "WiFi" still updates
                // the label and notifies.
                if (String.Equals(LeftLabelText, value, StringComparison.Ordinal))
                    return;
                leftLabel.Text = value;
                OnPropertyChanged("LeftLabelText");
            }
        }

        public SettingsCell()
        {
            leftLabel = new Label()
            {
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Whatever view is later assigned to ExtraInfoView is centered vertically within the
            // row.
            extraInfoContentView = new ContentView()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            var arrowRightImage = new Image()
            {
                Source = ImageSource.FromFile("arrow_right.png"),
                HeightRequest = 18,
                HorizontalOptions = LayoutOptions.End,
            };

            layout = new StackLayout()
            {
                Spacing = 10,
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Horizontal,
            };

            // Adding order fixes left-to-right order; the label's FillAndExpand takes the spare
            // width, pushing the other two to the right.
            layout.Children.Add(leftLabel);
            layout.Children.Add(extraInfoContentView);
            layout.Children.Add(arrowRightImage);

            View = layout;
        }
    }
}
