using System;
using System.Threading;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class ToolkitHelpPage : BaseContentPage
    {
        /// <summary>
        /// Created in OnAppearing and disposed by Navigated, internetLost and OnDisappearing, so it
        /// must exist before any of those run.
        /// </summary>
        private Timer pageLoadTimer;
        private SlideoutMenuPage callingPage;

        const int WAIT_FOR_PAGE_LOAD_TIME_IN_MS = 30000; // 30 seconds
        const int PERIODIC_INTERNET_CHECK_FREQUENCY_IN_MS = 5000; // 5 seconds

        /// <summary>
        /// One source shared by the connectivity loop, the timeout and the Navigated failure path;
        /// cancelling it from any of them stops the loop.
        /// </summary>
        CancellationTokenSource cancellationToken = new CancellationTokenSource();

        public ToolkitHelpPage(string helpUrl, SlideoutMenuPage theCallingPage)
        {
            InitializeComponent();

            callingPage = theCallingPage;

            // BACK button.
            ToolbarItems.Add(new ToolbarItem("BKW", "content_arrow_left.png", () =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Back Button Pressed");
                if (toolkitHelpWebView?.CanGoBack == true)
                {
                    toolkitHelpWebView.GoBack();
                }
                else
                {
                    callingPage.setPageToHome();
                }
            }));

            // FORWARD button.
            ToolbarItems.Add(new ToolbarItem("FWD", "content_arrow_right.png", () => 
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Forward Button Pressed");
                if (toolkitHelpWebView?.CanGoForward == true)
                {
                    toolkitHelpWebView.GoForward();
                }
            })); 

            // Load URL in the webview.
            toolkitHelpWebView.Source = new UrlWebViewSource { Url = helpUrl };

            // Put the loading indicator visible and help page not visible.
            helpActivityIndicator.IsVisible = true;
            // The page stays hidden until Navigated reports a non-empty URL without failure, so a
            // failed load never shows a blank view.
            toolkitHelpWebView.IsVisible = false;

            // OnNavigated is called when the webview finshes loading the page with current url.
            // If the webview fails to load it will still get this callback with the url being empty.
            toolkitHelpWebView.Navigated += (sender, e) => 
            { 
                // Close timer since webview has responded.
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Navigated invoked");
                pageLoadTimer.Dispose();

                // Dismiss Loading Indicator and display help page if URL is NOT empty
                if ((string.IsNullOrEmpty(e.Url) == false) && (e.Result != WebNavigationResult.Failure))
                {
                    helpActivityIndicator.IsVisible = false;
                    toolkitHelpWebView.IsVisible = true;
                }
                else 
                {
                    // Stops the connectivity loop first so it cannot raise a second alert for the
                    // same failure.
                    cancellationToken.Cancel();
                    // Alert host about not being able to connect to help page and return to home page.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // This will cause the popped page (self) to be re-entered.
                        if (toolkitHelpWebView != null)
                        {
                            await ToolkitAlerts.DisplayAlertWithIdAsync("TroubleConnectingToHelp");
                            callingPage.setPageToHome();
                        }
                    });
                }
            };

            // Start a seperate task that checks for internet connectivity at regular intervals and awakens this Task if any connectivity is lost.
            periodicCheckForInternetConnectivity(cancellationToken, internetLost, PERIODIC_INTERNET_CHECK_FREQUENCY_IN_MS);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This timer will wake up if the webview does not get back to us and inform us of a page load failure.
            // Webview dedicates 20 seconds for DNS response, during which there is not way to cancel. So for now, lets use 30.
            if (helpActivityIndicator.IsVisible)
                pageLoadTimer = new Timer(timeoutWaitingForPageToLoad, null, WAIT_FOR_PAGE_LOAD_TIME_IN_MS, 0);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            pageLoadTimer.Dispose();
            cancellationToken.Cancel();
            // Cleared so the queued Navigated alert, which checks this field for null, is skipped
            // once the page has gone.
            toolkitHelpWebView = null;
        }
        /// <summary>
        /// Timeouts the waiting for page to load.
        /// </summary>
        /// <param name="state">State.</param>
        public void timeoutWaitingForPageToLoad(object state)
        {
            cancellationToken.Cancel();
            // Clearing the view here also makes any later Navigated failure skip its own alert and
            // home navigation.
            toolkitHelpWebView = null;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync("TroubleConnectingToHelp");
                callingPage.setPageToHome();
            });
        }

        public void internetLost(bool connectionLost)
        {
            // Runs on the background check task, so UI work is marshalled to the main thread
            // below.
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "**** Internet connection lost = " + connectionLost.ToString());
            cancellationToken.Cancel();
            pageLoadTimer.Dispose();
            Device.BeginInvokeOnMainThread(async () =>
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync ("TroubleConnectingToHelp");
                callingPage.setPageToHome();
            });
        }

        /// <summary>
        /// Periodics the check for internet connectivity.
        /// </summary>
        /// <param name="internetLostAction">Internet lost action is invoked if we lose inet connectivity.</param>
        /// <param name="checkFrequencyInMs">Check frequency in milliseconds, defaults to 5 seconds</param>
        private void periodicCheckForInternetConnectivity(CancellationTokenSource cancelCheckTokenSource, Action<bool> internetLostAction, int checkFrequencyInMs = 5000)
        {
            Task.Run(async () => {
                do {
                    // Delay comes before the first check, so the first test happens one interval
                    // after start, and a cancel during the delay is seen before any callback.
                    await Task.Delay(checkFrequencyInMs);
                    if (cancelCheckTokenSource.IsCancellationRequested == false)
                    {
                        if (!Configuration.Instance.IsNetworkAvailable() || Configuration.Instance.IsConnectedViaAPMode())
                        {
                            // Stop Checking since we dont have inet connectivity
                            internetLostAction(true);
                            return;
                        }
                    }
                } while (cancelCheckTokenSource.IsCancellationRequested == false);
            });
        }
    }
}
