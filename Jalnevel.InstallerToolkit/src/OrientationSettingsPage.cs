/*
 * Shows and edits an array's orientation. A label displays the current value, localized through a
 * nested converter. Tapping the layout opens a selection alert, and its answer is written back as
 * "Portrait" or "Landscape". The two constructors differ only in the binding source and in the
 * property they read and write: a view model's ArrayOrientation or an array's Orientation.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public partial class OrientationSettingsPage : BaseContentPage
    {
        /// <summary>
        /// This constructor binds to the view model's ArrayOrientation. The other constructor binds
        /// to a JalnevelArray's Orientation, but otherwise behaves the same.
        /// </summary>
        public OrientationSettingsPage(AddArrayViewModel arrayViewModel)
        {
            InitializeComponent();
            // One-way binding with the view model as the explicit source, so the label follows the
            // property without relying on the page's BindingContext, and ConvertBack is never
            // needed.
            OrientationTypeLabel.SetBinding(Label.TextProperty, new Binding("ArrayOrientation", BindingMode.OneWay, new OrientationValueToLocalizedString(), null, null, arrayViewModel));

            TapGestureRecognizer tapOrientation = new TapGestureRecognizer();
            tapOrientation.Tapped += async (s, e) =>
            {
                int portraitText = 1;
                int landscapeText = 2;
                // The alert returns the id of the chosen button. Only 1 and 2 change the value;
                // any other result, such as a dismissal, leaves the orientation as it was.
                int selectionMade = await ToolkitAlerts.DisplayCustomAlertWithIdAsync("SelectOrientation");

                if (selectionMade == portraitText){
					arrayViewModel.ArrayOrientation = "Portrait";
				}
				else if (selectionMade == landscapeText){
					arrayViewModel.ArrayOrientation = "Landscape";
				}
			};

			SelectLayout.GestureRecognizers.Add(tapOrientation);
        }

		public OrientationSettingsPage(JalnevelArray array)
		{
            InitializeComponent();
			// Same one-way binding as the other constructor, but the source is the array and the
			// path is Orientation.
			OrientationTypeLabel.SetBinding(Label.TextProperty, new Binding("Orientation", BindingMode.OneWay, new OrientationValueToLocalizedString(), null, null, array));

			TapGestureRecognizer tapOrientation = new TapGestureRecognizer();
			tapOrientation.Tapped += async (s, e) =>
			{
				int portraitText = 1;
				int landscapeText = 2;
				int selectionMade = await ToolkitAlerts.DisplayCustomAlertWithIdAsync("SelectOrientation");

                if (selectionMade == portraitText)
                {
                    array.Orientation = "Portrait";
                }
                else if (selectionMade == landscapeText)
                {
                    array.Orientation = "Landscape";
                }
			};

			SelectLayout.GestureRecognizers.Add(tapOrientation);
		}

        public class OrientationValueToLocalizedString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                try{
                    // The stored value is itself the localization key, so "Landscape" is looked up
                    // as "Landscape". A null value throws here and, like any other lookup failure,
                    // yields an empty label.
                    return JalnevelLocalization.GetLocalizedString(value.ToString());
                }catch{
                    return "";
                }
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Never reached through the one-way bindings above, which do not convert back.
                throw new NotImplementedException();
            }
        }
	}
}
