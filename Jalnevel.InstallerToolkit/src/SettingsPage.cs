/*
 * Wires the XAML-declared settings cells and buttons to navigation, alerts and bindings on
 * Configuration.Instance. Most navigation handlers share the static preventDoubleTap flag: the
 * first tap sets it and pushes a page, and later taps are ignored until OnAppearing clears it on
 * return. Most user-email bindings use UserEmail only as a change trigger, because their
 * converters read isLoggedIn() instead of the bound value. OnAppearing binds the download cell's
 * icon and runs the server checks in sequence, and OnDisappearing removes that icon binding.
 */
using System;
using System.Globalization;
using Jalnevel.InstallerToolkit.Alerts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class SettingsPage : BaseContentPage
    {
        /// <summary>
        /// Static, so it is shared by every SettingsPage instance, and it is cleared only in
        /// OnAppearing.
        /// </summary>
        static bool preventDoubleTap = false;

        public SettingsPage()
        {
            // Must run first, because it creates BarcodeCell, AboutCell, LoginButton and the other
            // named elements used below.
            InitializeComponent();

            // This label has to be in place before the binding below, which attaches to
            // ExtraInfoView and not to a separate variable.
            BarcodeCell.ExtraInfoView = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex(ColorCodes.SETTINGS_TERTIARY_TEXT),
            };

            BarcodeCell.Tapped += async (sender, e) =>
            {
                if (preventDoubleTap)
                {
                    return;
                }

                preventDoubleTap = true;
                await Navigation.PushAsync(new ScannerSettingsPage());
            };

            // OneWay: the label follows Configuration.Instance's ScanningInput through the
            // converter and never writes back.
            BarcodeCell.ExtraInfoView.SetBinding(Label.TextProperty,
                new Binding("ScanningInput", BindingMode.OneWay, converter: new ScanningInputDeviceToShortString(), source: Configuration.Instance));

            new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex(ColorCodes.SETTINGS_TERTIARY_TEXT),
            }.SetBinding(Label.TextProperty,
                new Binding("EnlighenConnection", BindingMode.OneWay, converter: new BoolToString(), source: Configuration.Instance));

            AboutCell.Tapped += async (sender, e) =>
            {
                if (preventDoubleTap)
                {
                    return;
                }

                preventDoubleTap = true;
                await Navigation.PushAsync(new AboutPage());
            };

            SupportCell.Tapped += async (sender, e) =>
            {
                if (preventDoubleTap)
                {
                    return;
                }

                preventDoubleTap = true;
                await Navigation.PushAsync(new SupportPage());
            };

            // Both bindings watch UserEmail, but each label's text is decided by the login state
            // the converters read.
            LoginTitlelabel.SetBinding(Label.TextProperty, new Binding("UserEmail", converter: new UserEmailToLoginText(), source: Configuration.Instance));
            UserLabel.SetBinding(Label.TextProperty, new Binding("UserEmail", converter: new UserEmailToText(), source: Configuration.Instance));

            LogoutButton.Clicked += async (sender, e) =>
            {
                // Logout runs only when the alert identified by "LogOut?" returns 0; any other
                // result leaves the login state unchanged.
                if (await ToolkitAlerts.DisplayAlertWithIdAsync("LogOut?") == 0)
                {
                    Configuration.Instance.Logout();
                }
            };

            // This button and LoginButton take opposite results of isLoggedIn(), so after each
            // UserEmail change one of the two is shown.
            LogoutButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("UserEmail", converter: new UserEmailToShowLogOut(), source: Configuration.Instance));

            LoginButton.Clicked += async (sender, e) =>
            {
                if (preventDoubleTap)
                {
                    return;
                }

                preventDoubleTap = true;

                // Wrapping LoginView in a NavigationPage gives the modal its own navigation bar,
                // coloured black with white text below.
                var loginView = new NavigationPage(new LoginView(false, null));
                loginView.BarBackgroundColor = Color.Black;
                loginView.BarTextColor = Color.White;
                await Navigation.PushModalAsync(loginView);
                // Runs after PushModalAsync completes, switching the slideout menu to its home
                // page behind the modal.
                Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.home); 
            };

            LoginButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("UserEmail", converter: new UserEmailToShowLogIn(), source: Configuration.Instance));

            // The Image starts with no Source. OnAppearing binds it and OnDisappearing unbinds it.
            EnvoyDownloadCell.ExtraInfoView = new Image()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            EnvoyDownloadCell.Tapped += async (sender, e) =>
            {
                // The login check comes before the guard, so a logged-out tap shows the alert
                // every time without setting the flag.
                if (Configuration.Instance.isLoggedIn())
                {
                    if (preventDoubleTap)
                    {
                        return;
                    }

                    preventDoubleTap = true;
                    await Navigation.PushAsync(new EnvoyDownloadPage(false));
                }
                else
                {
                    ToolkitAlerts.DisplayAlertWithId("LoggedOutEnvoyDownload");
                }
            };
        }

        public class BoolToString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Casts straight to bool, so the bound value must be a non-null bool.
                if ((bool)value)
                    return Localization.JalnevelLocalization.GetLocalizedString("SwitchOn");
                else
                    return Localization.JalnevelLocalization.GetLocalizedString("SwitchOff");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class UserEmailToShowLogOut : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The bound email is ignored; visibility comes only from isLoggedIn().
                return Configuration.Instance.isLoggedIn();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class UserEmailToLoginText : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Configuration.Instance.isLoggedIn() ? Localization.JalnevelLocalization.GetLocalizedString("LoggedInAs") :
                    Localization.JalnevelLocalization.GetLocalizedString("LoggedOutText");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class UserEmailToText : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The bound email passes through only while logged in; otherwise UserLabel gets an
                // empty string.
                if (Configuration.Instance.isLoggedIn())
                    return value;
                else
                    return string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class UserEmailToShowLogIn : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return !Configuration.Instance.isLoggedIn();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Clearing the flag here lets taps work again once a pushed page is popped and this
            // page reappears.
            preventDoubleTap = false;
            // Added again on each appearance because OnDisappearing removes it, so the icon
            // follows EnvoyDownload only while the page is shown.
            EnvoyDownloadCell.ExtraInfoView.SetBinding(Image.SourceProperty, new Binding("DownloadIconImageName", source: EnvoyDownload.Instance));
            // The software check needs the update state to be Idle, no update already known to be
            // available, and a logged-in user.
            if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle && !EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer && Configuration.Instance.isLoggedIn())
            {
                await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
            }
            // The help check uses the same Idle and not-yet-available gate, but it does not
            // require login.
            if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle && !EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer)
            {
                await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
            }
            // The checks are awaited one after another, so each starts only when the previous one
            // finishes. The flag reset and binding above happen before the first await.
            if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
            {
                bool createDownloadItemIfNeeded = false;
                bool isOpenRequest = true;
                // The named locals tell the call not to create a download item and to treat this
                // as an open request.
                await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(createDownloadItemIfNeeded, isOpenRequest);
            }
        }

        protected override void OnDisappearing()
        {
            // Dropping the binding here pairs with the SetBinding in OnAppearing, so appearances
            // never stack bindings on the image.
            EnvoyDownloadCell.ExtraInfoView.RemoveBinding(Image.SourceProperty);
            base.OnDisappearing();
        }
    }
}
