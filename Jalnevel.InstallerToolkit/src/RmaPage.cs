/*
 * Three list cells each hold a StackLayout in a public field and show it as their View. RmaCell
 * creates an empty vertical stack and has RmaPage.ProcessAcmRma populate it from an AcmRma and the
 * list type. BadRmaCell uses the layout returned by RmaPage.MakeBadRmaLayout.
 * RmaFailureHeadingCell builds a fixed warning banner itself, with no input.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using RestSharp.Extensions;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class RmaCell : ViewCell
    {
        public StackLayout layout;

        public RmaCell(AcmRma acmRma, RmaList.RmaListType rmaListType)
        {
            layout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
            };

            // The layout is handed over rather than returned, so View shows whatever children
            // ProcessAcmRma adds to it for this RMA and list type.
            RmaPage.ProcessAcmRma(layout, acmRma, rmaListType);
            View = layout;
        }
    }

    public class BadRmaCell : ViewCell
    {
        public StackLayout layout;

        public BadRmaCell(RmaDetails rma)
        {
            layout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
            };

            // The layout returned by MakeBadRmaLayout replaces the stack built above, so the
            // public field and View both refer to that returned layout.
            layout = RmaPage.MakeBadRmaLayout(rma);
            View = layout;
        }
    }

    public class RmaFailureHeadingCell : ViewCell
    {
        public StackLayout layout;

        public RmaFailureHeadingCell()
        {
            layout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 50,
                Padding = new Thickness(0, 5, 0, 5),
            };

            // A 30-wide orange strip holding the warning image at 70% scale sits left of the
            // localized failure text in the 50-high horizontal row.
            var warningStack = new ContentView()
            {
                MinimumWidthRequest = 30,
                WidthRequest = 30,
                BackgroundColor = Color.FromHex(ColorCodes.ALERT_ORANGE),
                Content = new Image()
                {
                    Source = "warning_sign",
                    Scale = 0.7,
                },
            };

            var warningText = new Label()
            {
                Text = JalnevelLocalization.GetLocalizedString("RMAFailureText"),
                TextColor = Color.White,
                FontSize = 13,
            };

            layout.Children.Add(warningStack);
            layout.Children.Add(warningText);

            View = layout;
        }
    }
}
