/*
 * A page for Enlighten web content that guards against slow loading and lost logins. The
 * constructor can add back, forward and done buttons, stores the system, URL and status text, and
 * starts a one-shot 30-second timer. If that timer fires, a timeout alert is shown on the main
 * thread and Disconnect runs: it stops the timer, sends "stopPage" and pops the modal page. An
 * error page shows one alert at a time and then disconnects. VerifyEnlUsernameAndPassword logs in
 * with the saved credentials and can open a modal login page to retry.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.OAuth;
using Jalnevel.InstallerToolkit.Models;

#pragma warning disable CS0168, CS0649

namespace Jalnevel.InstallerToolkit
{
    public class EnlightenWebView : BaseContentPage
    {

        /// <summary>
        /// Backing field for selectedSystem; the constructor sets it directly, so no change notice
        /// is raised then.
        /// </summary>
        private JalnevelSystem com;
        public JalnevelSystem selectedSystem
        {
            get
            {
                return com;
            }
            set
            {
                if (object.Equals(com, value))
                    return;
                com = value;
                OnPropertyChanged("selectedSystem");
            }
        }
        


        public String enlUrl;
        public String statusMsg;

        public System.Threading.Timer myTimer;
        /// <summary>
        /// 30000 ms, so a timeout alert appears 30 seconds after the page is built unless the timer
        /// is stopped first.
        /// </summary>
        private int ENL_MAX_LOAD_TIME_IN_MS = 30000;
        public System.EventHandler backHandler;
        /// <summary>
        /// Set when the error alert opens and cleared in DisconnectAfterShowingAlert, so repeated
        /// error-page events show one alert.
        /// </summary>
        private bool alreadyShowingErrorAlert;

        public EnlightenWebView(JalnevelSystem system, bool showNavbar, string enlUrl, string statusMsg)
        {
            
            if (showNavbar)
            {
                NavigationPage.SetHasNavigationBar(this, true);

                // The back and forward buttons only send a message from this page; whoever
                // subscribes to "backPage" or "forwardPage" does the navigation.
                ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("<"), null, () => {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Back Button Pressed");
                    Xamarin.Forms.MessagingCenter.Send(this, "backPage");
                }));
                ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString(">"), null, () => {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Fwd Button Pressed");
                    Xamarin.Forms.MessagingCenter.Send(this, "forwardPage");
                }));
                ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("DoneButtonText"), null, async () => {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Button Pressed");
                    await Done();
                }));
            }
            else
            {
                NavigationPage.SetHasNavigationBar(this, false);
            }

            com = system;
            this.enlUrl = enlUrl;
            this.statusMsg = statusMsg;
            this.Title = "";

            // The timer starts at construction, not in OnAppearing, so the 30 seconds include any
            // time before the page is shown.
            startLoadTimeout();
        }



        public async Task<int> Done()
        {
            await Navigation.PopModalAsync();
            return 0;
        }

        

        public void startLoadTimeout()
        {
            // A period of 0 makes the timer fire once after the due time and not repeat.
            myTimer = new System.Threading.Timer(WebviewTimeoutAlert, null, ENL_MAX_LOAD_TIME_IN_MS, 0);
        }
        public void stopLoadTimeout()
        {
            if (myTimer != null)
            {
                myTimer.Dispose();
            }
        }

        public async Task<bool> VerifyEnlUsernameAndPassword()
        {
            OauthResponse res =
                await OAuthRequest.LoginToJalnevel(
                    Configuration.Instance.GetLoginUserName(),
                    Configuration.Instance.GetLoginPassword());
            // The account is read before the status check; it is only used after the status is Ok.
            LoginAccount account = res.account;

            if (res.status != OauthResponsStatus.Ok)
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync("CannotConnectToEnlighten");
                return false;
            }

            if (account == null ||
                string.IsNullOrEmpty(account.OAuthToken) ||
                string.IsNullOrEmpty(account.OAuthSecret))
            {
                int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnlightenLoginFailure");
                if (answer == 1)
                {
                    // The login page gets this completion source, and the method waits on it, so
                    // the result depends on what the login page sets.
                    TaskCompletionSource<Boolean> tcs = new TaskCompletionSource<Boolean>();
                    NavigationPage nav = new NavigationPage(new LoginView(true, tcs));
                    nav.BarBackgroundColor = Xamarin.Forms.Color.Black;
                    nav.BarTextColor = Xamarin.Forms.Color.White;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                            Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(nav);
                    });

                    // The push above is not awaited, so this wait covers both showing the login
                    // page and the user finishing it; only true counts as verified.
                    if (await tcs.Task)
                    {
                        return true;
                    }
                }
                return false;
            }

            return true;
        }



        /// <summary>
        /// Timer callbacks run off the UI thread, so the alert and page pop are sent to the main
        /// thread; the alert is awaited before disconnecting.
        /// </summary>
        public void WebviewTimeoutAlert(object state)
        {
                    Device.BeginInvokeOnMainThread(async () =>
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync("EnlightenWebviewTimeout");
                await Disconnect();
            });            
        }



        /// <summary>
        /// async void so it can be handed to DisplayAlertWithId as a callback; the answer is
        /// ignored, and the flag is cleared before the page closes.
        /// </summary>
        async public void DisconnectAfterShowingAlert(int answer)
        {
            alreadyShowingErrorAlert = false;
            await Disconnect();
        }

        public void HandleErrorPageAppeared()
        {
            if (!alreadyShowingErrorAlert)
            {
                alreadyShowingErrorAlert = true;
                ToolkitAlerts.DisplayAlertWithId("EnlightenConnectionErrorPageAppeared", DisconnectAfterShowingAlert);
            }
        }




        protected override void OnAppearing()
        {
            base.OnAppearing();
        }


        /// <summary>
        /// Stopping the timer here keeps a timeout alert from appearing after the user has left the
        /// page.
        /// </summary>
        protected override void OnDisappearing()
        {
            stopLoadTimeout();
            base.OnDisappearing();
        }



        // This function can be called from several places - so do all the cleanup here.
        public async Task Disconnect(bool removePage = false)
        {
            // With the timer stopped first, a timeout that has not fired yet cannot start another
            // Disconnect after this one pops the page.
            stopLoadTimeout();
            Xamarin.Forms.MessagingCenter.Send(this, "stopPage");
            await Done();
        }

        /// <summary>
        /// Returning true cancels the default back navigation, so the hardware back button does
        /// nothing unless backHandler acts.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (backHandler != null)
            {
                backHandler(this, new EventArgs());
            }
            return true;
        }
    }
}
