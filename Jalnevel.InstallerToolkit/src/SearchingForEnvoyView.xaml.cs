/*
 * Shows a searching screen with a spinner while the caller runs the Envoy search, plus an optional
 * bar at the bottom for entering an Envoy IP address by hand. The constructor builds the layout
 * and starts a one-shot timer; when it fires and is still allowed, it shows either an AP mode
 * alert or an AP mode help page. OnAppearing and OnDisappearing call the caller's resume and end
 * callbacks, and leaving the page also stops the timer and blocks the AP mode message. An entered
 * address is checked by reading the serial number of the Envoy there, and only a matching serial
 * is passed back through ipAddressEnteredAction. The flags askForIpViewBeingPushed and
 * okToTellUserAboutAPMode are shared by the button handler, the timer callback and the page
 * callbacks.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Threading;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
    public class SearchingForEnvoyView : BaseContentPage 
    {
        public Label searchingLabel;
        public Timer myTimer;
        public string envoySerialNumber;
        /// <summary>
        /// Delay before the AP mode timer fires. It is passed as the due time with a period of 0,
        /// so the callback runs once.
        /// </summary>
        private int TIME_TO_SHOW_AP_MODE_ALERT_IN_MS = 10000; // 10 seconds
        /// <summary>
        /// Set while the IP entry page is being pushed, so a second tap or click cannot push it
        /// again; cleared when that page reports it has appeared.
        /// </summary>
        public bool askForIpViewBeingPushed = false;
        /// <summary>
        /// Gate for the AP mode message; it is cleared when the page is left, when the IP button is
        /// pressed and after the timer fires.
        /// </summary>
        public bool okToTellUserAboutAPMode = true;
        private Action<string> ipAddressEnteredAction;
        private Action searchEndedAction;
        private Action searchResume;
        /// <summary>
        /// True only between OnAppearing and OnDisappearing, so results from ipAddressEntered raise
        /// alerts only while this page is showing.
        /// </summary>
        private bool viewActive;

        public SearchingForEnvoyView ( Action<string> ipAddressEnteredAction, Action searchEndedAction, Action searchResume, bool showConnectViaIPAddress = false, string envoySerialNumber = null ) 
        {
            this.envoySerialNumber = envoySerialNumber;
            this.ipAddressEnteredAction = ipAddressEnteredAction;
            this.searchEndedAction = searchEndedAction;
            this.searchResume = searchResume;

            // The two checks narrow the flag in turn, so the IP bar appears only when the caller
            // asked for it, a serial number is known to compare against, and the app is not
            // connected through AP mode.
            if ( showConnectViaIPAddress )
            {
                showConnectViaIPAddress = ! String.IsNullOrEmpty ( envoySerialNumber );
            }
            if ( showConnectViaIPAddress )
            {
                showConnectViaIPAddress = !Configuration.Instance.IsConnectedViaAPMode ();
            }

            NavigationPage.SetHasNavigationBar ( this, true );
            Title = JalnevelLocalization.GetLocalizedString ( "SearchingEnvoyLabel" );

            BackgroundImage = Configuration.Instance.backgroundimage;

            searchingLabel = new Label ()
            {
                Text = JalnevelLocalization.GetLocalizedString ( "SearchingEnvoyLabel" ),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,  // required to not be "Center" for iOS
            };

            var spinningActivityIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                IsRunning = true,
                Opacity = 1,
                Color = Color.White,
            };

            // This is used to set the Opacity to 1.0 because the Tutorial may have modified it to something lower.
            var absoluteLayout = new AbsoluteLayout { Opacity = 1 };

            // PositionProportional makes X and Y fractions of the layout, so (0.5, 0.2) centres
            // the label horizontally one fifth of the way down; AutoSize keeps its natural size.
            AbsoluteLayout.SetLayoutFlags ( searchingLabel, AbsoluteLayoutFlags.PositionProportional );
            AbsoluteLayout.SetLayoutBounds ( searchingLabel, new Rectangle ( 0.5, 0.2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize ) );

            AbsoluteLayout.SetLayoutFlags ( spinningActivityIndicator, AbsoluteLayoutFlags.PositionProportional );
            AbsoluteLayout.SetLayoutBounds ( spinningActivityIndicator, new Rectangle ( 0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize ) );

            absoluteLayout.Children.Add ( searchingLabel );
            absoluteLayout.Children.Add ( spinningActivityIndicator );

            if ( showConnectViaIPAddress )
            {
                var stackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_CONNECTVIAIPBUTTON),
                    WidthRequest = Configuration.Instance.screenWidth,
                    HeightRequest = 45,
                    Padding = new Thickness( 10, 0, 10, 0 )
                };
                // A tap on the bar and a click on the inner button both call the same handler;
                // askForIpViewBeingPushed stops the pair from pushing two pages.
                stackLayout.GestureRecognizers.Add ( new TapGestureRecognizer () { Command = new Command ( async () => { await ConnectViaIpAddressButtonPressed (); } ) } );

                var framedButton = new Frame
                    {
                        WidthRequest = Configuration.Instance.screenWidth,
                        BackgroundColor = Color.Transparent,
                        Padding = new Thickness( 20, 0, 10, 0 )
                    }
                ;
                var ConnectViaIpAddressButton = new Button () {

                    Text = JalnevelLocalization.GetLocalizedString ( "ConnectViaIPAddress" ),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Font = Font.SystemFontOfSize ( 16 ),
                    StyleId = "ConnectViaIPAddress"
                    };
                ConnectViaIpAddressButton.Clicked += async ( sender, ea ) => { 
                    await ConnectViaIpAddressButtonPressed ();
                };
                framedButton.Content = ConnectViaIpAddressButton;
                stackLayout.Children.Add ( framedButton );

                var arrow = new Image () { HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_CONNECTVIAIPBUTTON) };
                arrow.Source = "arrow_right.png";
                stackLayout.Children.Add ( arrow );

                AbsoluteLayout.SetLayoutFlags ( stackLayout, AbsoluteLayoutFlags.PositionProportional );
                // Proportional (1, 1) anchors the bar at the bottom-right corner, and with a width
                // request equal to the screen width it spans the bottom edge.
                AbsoluteLayout.SetLayoutBounds ( stackLayout, new Rectangle ( 1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize ) );
                absoluteLayout.Children.Add ( stackLayout );
            }

            Content = absoluteLayout;

            // The flags are reset before the timer starts, because the timer is only created while
            // okToTellUserAboutAPMode is true.
            askForIpViewBeingPushed = false;
            okToTellUserAboutAPMode = true;
            startTimingToShowAPModeAlert ();
        }

        protected override void OnAppearing () 
        {
            base.OnAppearing ();
            viewActive = true;
            if ( searchResume != null )
            {
                // Runs on every appearance, including a return from the IP entry page, so the
                // caller can restart the search that OnDisappearing ended.
                searchResume ();
            }
            DependencyService.Get<IDeviceInfo> ().GetLocationAuthorization ();
        }

        protected override void OnDisappearing () 
        {
            DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "SearchingForEnvoyView.OnDisappearing");
            base.OnDisappearing ();
            viewActive = false;
            // Once the page has been left the AP mode message stays blocked; nothing shown here
            // restarts the timer on a later appearance.
            okToTellUserAboutAPMode = false;
            stopTimingToShowAPModeAlert ();

            // Tell the view to stop looking for Envoys.
            if ( searchEndedAction != null )
            {
                searchEndedAction ();
            }
        }


        private async Task<bool> ConnectViaIpAddressButtonPressed ()
        {
            // The pending AP mode timer is cancelled so its message cannot appear over the IP
            // entry page.
            stopTimingToShowAPModeAlert ();
            if ( ! askForIpViewBeingPushed )
            {
                askForIpViewBeingPushed = true;
                okToTellUserAboutAPMode = false;

                // The new page gets ipAddressEntered for the result and askForIpAddressAppeared to
                // clear the push guard.
                await Navigation.PushAsync ( new AskForIpView ( ipAddressEntered, askForIpAddressAppeared, null, this ) );
            }
            return false;           // Since button pressed so returning false means don't propagate to other touch events, like in the background.
        }

        /// <summary>
        /// The argument is ignored. Clearing the guard lets a later press push the page again.
        /// </summary>
        public void askForIpAddressAppeared ( int dummy )
        {
            askForIpViewBeingPushed = false;
        }

        public async void ipAddressEntered ( string envoyIpAddress )
        {
            // See if the serial number of the Envoy at the entered address matches.
            JalnevelEnvoy envoyInfo = new JalnevelEnvoy ( envoyIpAddress );
            await envoyInfo.GetEnvoyInformation ();
            // There are three outcomes. A null serial means no Envoy was read at that address, an
            // equal serial goes back to the caller, and any other serial is a mismatch.
            if ( envoyInfo.Serial_Number == null )
            {
                // Alert that the Envoy IP Address entered could not be used to find an Envoy.
                if ( viewActive )
                {
                    ToolkitAlerts.DisplayAlertWithId ( "EnvoyNotFound" );
                }
            }
            else if ( envoyInfo.Serial_Number.Equals ( envoySerialNumber ) )
            {
                // If ok then pass that back up to our caller and we're done.
                ipAddressEnteredAction ( envoyIpAddress );
            }
            else
            {
                // Alert that the envoy specified has a different serial number so it is not the desired one.
                if ( viewActive )
                {
                    ToolkitAlerts.DisplayAlertWithId ( "EnvoySerialMismatch" );
                }
            }
        }

        public void startTimingToShowAPModeAlert ()
        {
            // Any earlier timer is disposed first, so at most one is pending.
            stopTimingToShowAPModeAlert ();
            if ( ! Configuration.Instance.IsConnectedViaAPMode () && okToTellUserAboutAPMode )
            {
                // The callback runs once, on a thread-pool thread, after
                // TIME_TO_SHOW_AP_MODE_ALERT_IN_MS.
                myTimer = new Timer( ShowAPModeAlertTimeout, null, TIME_TO_SHOW_AP_MODE_ALERT_IN_MS, 0 );
            }
        }

        public void stopTimingToShowAPModeAlert ()
        {
            if ( myTimer != null )
            {
                myTimer.Dispose ();
                myTimer = null;
            }
        }

        public void ShowAPModeAlertTimeout ( object state )
        {
            // This runs off the main thread, so the UI work is posted with
            // BeginInvokeOnMainThread. The message needs a known serial number because the alert
            // text quotes part of it.
            if ( okToTellUserAboutAPMode && !String.IsNullOrEmpty ( envoySerialNumber ) )
            {
                Device.BeginInvokeOnMainThread ( async() =>
                {
                    var apModeHelpVideoLinkRecord = VideoHelpDownload.VideoGetSpecificVideoById ( "envoy_ap_mode" );

                    // The alert is used instead of the help page when the user has already
                    // acknowledged the help or the help video record was not fetched successfully.
                    if ( Configuration.Instance.HasAcknowledgedAPModeHelp () || ! apModeHelpVideoLinkRecord.requestSuccessful )
                    {
                        var replaceDict = new Dictionary<string, string>();
                        // The last six characters of the serial fill the placeholder; for example,
                        // serial "121234567890" gives "567890".
                        replaceDict.Add ( "%{partialSerialNumber}", envoySerialNumber.Substring ( envoySerialNumber.Length - 6 ) );
                        // The alert wording depends on whether the device can open its Wi-Fi
                        // settings. Both versions send the chosen button to HandleShowAPModeAlert.
                        if ( DependencyService.Get<IDeviceInfo> ().canShowWifiSettings () ) 
                        {
                            ToolkitAlerts.DisplayAlertWithId ( "UseSpecificEnvoyAPMode", HandleShowAPModeAlert, replaceDict );
                        }
                        else
                        {
                            ToolkitAlerts.DisplayAlertWithId ( "UseSpecificEnvoyAPModeNoSettings", HandleShowAPModeAlert, replaceDict );
                        }
                    }
                    else
                    {
                        await Navigation.PushAsync ( new ApModeHelpPage () );
                    }
                } );
            }
            // Cleared whether or not a message was shown, so the AP mode message is tried at most
            // once for each time the flag is set.
            okToTellUserAboutAPMode = false;
        }

        public void HandleShowAPModeAlert ( int answer )
        {
            // An answer of 0 does nothing, 1 opens the system Wi-Fi settings, and any other value
            // is only logged.
            switch ( answer )
            {
                case 0:
                    break;
                case 1:
                    DependencyService.Get<IDeviceInfo> ().showSystemWifiSettings ();
                    break;
                default:
                    DebugWrite.WriteLine ( DBG_LEVEL.LOW, "HandleShowAPModeAlert - unexpected answer - ", answer.ToString() );
                    break;
            }
        }

	}
}
