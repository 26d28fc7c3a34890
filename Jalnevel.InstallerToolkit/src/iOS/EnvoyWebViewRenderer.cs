/*
 * Shows the EnvoyWebView page in a WKWebView on iOS, with this renderer acting as the web view's
 * navigation delegate. ViewDidLoad builds the web view with a "trigger_on_ready" script message
 * handler and starts loading the page URL. Each finished navigation (DidFinishNavigation) runs a
 * chain of JavaScript evaluations, writes the results into static EnvoyWebView state, injects a
 * window.prompt override and starts background polls that move EnvoyWebView's load state between
 * BbIsLoading and BbLoaded. DecidePolicy allows or cancels each navigation and, depending on the
 * URL, starts one-off reads of ajax info, error counts or the session id for analytics, gated by
 * the shared want flags. Every script call follows one pattern: schedule EvaluateJavaScript on the
 * main thread, complete a TaskCompletionSource in its callback, then await that source.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CoreGraphics;
using Foundation;
using WebKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using UIKit;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: ExportRenderer(typeof(EnvoyWebView), typeof(Jalnevel.InstallerToolkit.iOS.EnvoyWebViewRenderer))]

[assembly: Xamarin.Forms.Dependency(typeof(Jalnevel.InstallerToolkit.iOS.EnvoyWebViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public partial class EnvoyWebViewRenderer : PageRenderer, IWKNavigationDelegate
    {
        /// <summary>
        /// Static, so it is shared by every renderer instance; updateStatus writes its text and
        /// needs it to be non-null.
        /// </summary>
        public static UILabel envoyStatus;
        /// <summary>
        /// The WKWebView created in ViewDidLoad; after SetNativeControl, the other methods reach it
        /// through NativeView cast to WKWebView.
        /// </summary>
        UIView webView;
        /// <summary>
        /// Spinner created in ViewDidLoad; ViewWillUnload and Dispose stop it and remove it while
        /// it is still in a view.
        /// </summary>
        UIActivityIndicatorView activityIndicator;
        /// <summary>
        /// Element cast once in ViewDidLoad; its Url is the first page loaded.
        /// </summary>
        EnvoyWebView page;
        public static bool IsAuthenticated = false;

        /// <summary>
        /// Gates for DecidePolicy's URL-triggered reads. For report, profile, ajax and error
        /// counts, a false flag allows one read and the matching URL sets it to true. wantSessionId
        /// works the other way: true allows one session-id read, after which it is cleared.
        /// DidFinishNavigation sets all five to true when it gathers info, and OnTriggerOnReady
        /// sets all five to false.
        /// </summary>
        bool wantReportInfo = false;
        bool wantProfileInfo = false;
        bool wantAjaxInfo = false;
        bool wantErrorCounts = false;
        bool wantSessionId = false;

        /// <summary>
        /// Set by ExtraWaitForBackboneReady; cancelling it (endExtraWaitForEnvoyUIReady or Dispose)
        /// also runs the registered callback that sets BbLoaded.
        /// </summary>
        private CancellationTokenSource waitForEnvoyUILoadTokenSource;
        /// <summary>
        /// Set by PollForReportGenerable, which cancels it itself once reporting data is ready;
        /// Dispose cancels it too.
        /// </summary>
        private CancellationTokenSource waitForEnvoyReportGenerableTokenSource;
        /// <summary>
        /// Both polls wait 5000 ms per round. The backbone wait limit is 60000 + 2000 = 62000 ms,
        /// which allows 13 rounds (total 65000). The report wait stops at 60000 ms, which allows 12
        /// rounds.
        /// </summary>
        private const int ExtraWaitPollTimeInMs = 5000;
        private const int ExtraWaitTotalTimeInMs = 60000;
        private const int ExtraReportGenerableWaitTotalTimeInMs = 60000;

        /// <summary>
        /// reloadBackbone loads this URL only when it is non-empty and then clears it, so each
        /// value is loaded once.
        /// </summary>
        string backboneReloadUrl;

        /// <summary>
        /// Returns as soon as RetrieveAjaxInfo reaches its first await; the async void call is not
        /// awaited, so DecidePolicy never waits for the analytics call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetAjaxInfo()
        {
            RetrieveAjaxInfo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetErrorCounts()
        {
            RetrieveErrorCounts();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetSessionIdCookie()
        {
            RetrieveSessionId();
        }

        /// <summary>
        /// Reads the page's _ajax_info array as one newline-joined string and passes it to
        /// analytics.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        async private void RetrieveAjaxInfo()
        {
            // Needs ViewDidLoad to have set the native control; otherwise there is no web view to
            // evaluate against.
            var wkWebView = (WKWebView)NativeView;

            string ajaxCode = "_ajax_info.join('\\n')";

            // The source holds a Task<NSObject> wrapping the callback result, so two awaits
            // follow: one for the callback and one for the already completed inner task. The err
            // argument is not read; only a non-null result gets tracked.
            var taskCompletion = new TaskCompletionSource<Task<NSObject>>();
            // Awaiting InvokeOnMainThreadAsync only waits until EvaluateJavaScript has been called
            // on the main thread; the result arrives later through the callback.
            await InvokeOnMainThreadAsync(() =>
            {
                wkWebView.EvaluateJavaScript(ajaxCode, (results, err) =>
                {
                    taskCompletion.SetResult(Task.FromResult(results));
                }
                );
            });

            var t = await taskCompletion.Task;
            var t2 = await t;
            if (t2 != null)
            {
                // Analytics uploads happen only while SuppressUploadsAndCrashes is false; the
                // script still runs either way.
                if (!EnvoyWebView.SuppressUploadsAndCrashes)
                {
                    AnalyticsHelper.TrackAjaxInfo(t2.ToString());
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        async private void RetrieveErrorCounts()
        {
            var wkWebView = (WKWebView)NativeView;

            // jQuery's html() returns the inner HTML of the first element with the eErrorCount
            // class; with no such element the value is undefined, which comes back as null.
            string errorCodes = "$('.eErrorCount').html()";

            // Both evaluations are started before either result is awaited.
            var taskCompletion1 = new TaskCompletionSource<Task<NSObject>>();
            await InvokeOnMainThreadAsync(() =>
            {
                wkWebView.EvaluateJavaScript(errorCodes, (results, err) =>
                {
                    taskCompletion1.SetResult(Task.FromResult(results));
                }
                    );
            });

            string warningCodes = "$('.eWarningCount').html()";

            var taskCompletion2 = new TaskCompletionSource<Task<NSObject>>();
            await InvokeOnMainThreadAsync(() =>
            {
                wkWebView.EvaluateJavaScript(warningCodes, (results, err) =>
                {
                    taskCompletion2.SetResult(Task.FromResult(results));
                }
                    );
            });

            var t = await taskCompletion1.Task;
            var t2 = await t;

            var t3 = await taskCompletion2.Task;
            var t4 = await t3;

            // Only the error count is checked for null; a null warning count is passed as an
            // empty string.
            if (t2 != null)
            {
                if (!EnvoyWebView.SuppressUploadsAndCrashes)
                {
                    AnalyticsHelper.TrackErrorCounts(t2.ToString(), t4?.ToString() ?? string.Empty);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        async private void RetrieveSessionId()
        {
            var wkWebView = (WKWebView)NativeView;

            // Calls the page's own _getSessionId function; its return value is sent to analytics
            // as text.
            string javaCode = "_getSessionId()";

            var taskCompletion = new TaskCompletionSource<Task<NSObject>>();
            await InvokeOnMainThreadAsync(() =>
            {
                wkWebView.EvaluateJavaScript(javaCode, (results, err) =>
                {
                    taskCompletion.SetResult(Task.FromResult(results));
                }
                );
            });

            var t = await taskCompletion.Task;
            var t2 = await t;
            if (t2 != null)
            {
                if (!EnvoyWebView.SuppressUploadsAndCrashes)
                {
                    AnalyticsHelper.TrackSessionId(t2.ToString());
                }
            }
        }

        /// <summary>
        /// Public entry point that loads the pending backboneReloadUrl once, if one is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async void reloadBackbone()
        {
            var wkWebView = (WKWebView)NativeView;

            if (!string.IsNullOrEmpty(backboneReloadUrl))
            {
                // The status-bar activity indicator is shown only while the load is being
                // scheduled. LoadRequest returns before the page finishes, and DidFinishNavigation
                // also turns the indicator off.
                UIApplication.SharedApplication.NetworkActivityIndicatorVisible = true;
                NSUrl url = new NSUrl(backboneReloadUrl);
                NSUrlRequest request = new NSUrlRequest(url);
                await InvokeOnMainThreadAsync(() =>
                {
                    wkWebView.LoadRequest(request);
                });
                UIApplication.SharedApplication.NetworkActivityIndicatorVisible = false;
                backboneReloadUrl = "";
            }
        }

        /// <summary>
        /// Loads the element's Url every time the view appears, which adds to the request
        /// ViewDidLoad already made. Each completed load runs DidFinishNavigation's full sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override async void ViewDidAppear(bool animated)
        {
            base.ViewDidAppear(animated);
            EnvoyWebView e = (EnvoyWebView)this.Element;

            NSUrlRequest nsUrlRequest = new NSUrlRequest(new NSUrl(e.Url));
            await InvokeOnMainThreadAsync(() =>
            {
                ((WKWebView)NativeView).LoadRequest(nsUrlRequest);
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ViewWillAppear(bool animated)
        {
            base.ViewWillAppear(animated);
        }

        /// <summary>
        /// activityIndicator may still be null if ViewDidLoad failed before creating it; the
        /// resulting exception goes to ExceptionHelper instead of escaping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ViewWillUnload()
        {
            try
            {
                if (activityIndicator.Superview != null && NativeView != null)
                {
                    activityIndicator.StopAnimating();
                    activityIndicator.RemoveFromSuperview();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ViewWillDisappear(bool animated)
        {
        }

        /// <summary>
        /// Creates the web view with its script message handler, starts the first load and adds the
        /// spinner. All of this is inside one try, so a failure partway leaves the later steps
        /// undone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            try
            {
                page = (EnvoyWebView)Element;
                // Marks the backbone as loading before the request starts; the background polls
                // started after navigation later set BbLoaded.
                EnvoyWebView.setEnvoyUILoadState(EnvoyWebView.EnvoyUILoadState.BbIsLoading);
                // Static counter, so it counts loads across all renderer instances, one per
                // ViewDidLoad.
                EnvoyWebView.HitEnvoyAttempts++;

                // To enable javascript evaluation
                var wkUController = new WKUserContentController();
                // The prompt override injected by DidFinishNavigation posts to "trigger_on_ready";
                // the handler ignores the message body and just calls OnTriggerOnReady.
                wkUController.AddScriptMessageHandler(new script(sender =>
                {
                    OnTriggerOnReady();
                }), "trigger_on_ready");
                // The content controller has to be in the configuration passed to the WKWebView
                // constructor for the handler to be active in the page.
                var wkWebViewConfiguration = new WKWebViewConfiguration { UserContentController = wkUController };

                // Assigning this renderer as NavigationDelegate routes the Export-attributed
                // methods below (authentication, finish and policy) to it.
                webView = new WKWebView(UIScreen.MainScreen.Bounds, wkWebViewConfiguration)
                {
                    NavigationDelegate = this
                };
                // From here on NativeView is this web view; every method that casts NativeView to
                // WKWebView depends on this call.
                SetNativeControl(webView);

                // On iOS 13, if no user input is needed, intialize the request is better than
                // before LoadRequest https://developer.apple.com/forums/thread/119689
                ((WKWebView)NativeView).LoadRequest(new NSUrlRequest(new NSUrl(page.Url)));

                // Places a 20x20 spinner centred horizontally, 80 points above the vertical
                // centre. For example, on a 375x812 screen: left = 187.5 - 10 = 177.5 and top =
                // 406 - 80 = 326.
                nfloat indicatorLeft = UIScreen.MainScreen.Bounds.Width / 2 - 10;
                nfloat indicatorTop = UIScreen.MainScreen.Bounds.Height / 2 - 80;
                nfloat indicatorWidth = 20;
                nfloat indicatorHeight = 20;

                activityIndicator = new UIActivityIndicatorView(UIActivityIndicatorViewStyle.WhiteLarge);
                activityIndicator.Frame = new CGRect(indicatorLeft, indicatorTop, indicatorWidth, indicatorHeight);
                activityIndicator.BackgroundColor = UIColor.Black;
                activityIndicator.Color = UIColor.White;
                View.AddSubview(activityIndicator);
                // The spinner is always added to the view, but it only animates when
                // EnvoyWebView.NotificationVisible is true at load time.
                if (EnvoyWebView.NotificationVisible)
                    activityIndicator.StartAnimating();
                SetNeedsStatusBarAppearanceUpdate();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerOnReady()
        {
            wantReportInfo = wantProfileInfo = wantAjaxInfo = wantErrorCounts = wantSessionId = false;
            var wkWebView = (WKWebView)NativeView;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateStatus(string statusText)
        {
            envoyStatus.Text = statusText;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Same spinner cleanup as ViewWillUnload, in case that callback did not run first.
                if (activityIndicator.Superview != null && NativeView != null)
                {
                    activityIndicator.StopAnimating();
                    activityIndicator.RemoveFromSuperview();
                }
                // Each token source is cancelled before it is disposed so its polling loop stops
                // at its next check. Cancelling the UI-load source also fires its callback, which
                // sets BbLoaded.
                if (waitForEnvoyReportGenerableTokenSource != null)
                {
                    waitForEnvoyReportGenerableTokenSource.Cancel();
                    waitForEnvoyReportGenerableTokenSource.Dispose();
                }
                if (waitForEnvoyUILoadTokenSource != null)
                {
                    waitForEnvoyUILoadTokenSource.Cancel();
                    waitForEnvoyUILoadTokenSource.Dispose();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
            // Runs even when cleanup throws, because the catch hands the exception to
            // ExceptionHelper and falls through.
            base.Dispose(disposing);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void startExtraWaitForBackboneReady()
        {
            // StartNew runs the async void method on the thread pool; the returned task completes
            // at the method's first await, not when the wait ends.
            Task.Factory.StartNew(() => this.ExtraWaitForBackboneReady());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void endExtraWaitForEnvoyUIReady()
        {
            // Needs ExtraWaitForBackboneReady to have created the source. Cancelling it sets
            // BbLoaded through the registered callback and stops the loop at its next check.
            waitForEnvoyUILoadTokenSource.Cancel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        async private void ExtraWaitForBackboneReady()
        {
            try
            {
                int pollTime = ExtraWaitPollTimeInMs;
                int totalExtraWaitTime = 0;
                // To avoid ViewController being unloaded for the s5.8 app
                int extraToAvoidViewControllerBeingUnloaded = 2000;
                Action updateBackboneLoadState = () => EnvoyWebView.setEnvoyUILoadState(
                    EnvoyWebView.EnvoyUILoadState.BbLoaded);

                // Each call stores a new source in the field, so Dispose and
                // endExtraWaitForEnvoyUIReady reach only the latest one.
                waitForEnvoyUILoadTokenSource = new CancellationTokenSource();
                var cancelToken = waitForEnvoyUILoadTokenSource.Token;
                // Registering the callback means a cancellation alone is enough to mark the
                // backbone as loaded.
                cancelToken.Register(updateBackboneLoadState);
                var wkWebView = (WKWebView)NativeView;

                while (!cancelToken.IsCancellationRequested
                       && totalExtraWaitTime < (ExtraWaitTotalTimeInMs + extraToAvoidViewControllerBeingUnloaded))
                {
                    // Only the delays are counted, not the time spent evaluating, so the real wait
                    // is somewhat longer than the total.
                    totalExtraWaitTime += pollTime;
                    await Task.Delay(pollTime);

                    var taskCompletion = new TaskCompletionSource<Task<NSObject>>();
                    await InvokeOnMainThreadAsync(() =>
                    {
                        wkWebView.EvaluateJavaScript("_backboneReady", (results, err) =>
                        {
                            taskCompletion.SetResult(Task.FromResult(results));
                        }
                        );
                    });

                    var t = await taskCompletion.Task;
                    var t2 = await t;

                    // Only null is tested, so any defined value, even false, counts as ready and
                    // sets BbLoaded.
                    if (t2 != null)
                    {
                        updateBackboneLoadState();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// 5.8.16 added _is_reporting_data_ready to indicate the previously existing data which could be used for
        /// generating reports without waiting for new data collection to complete
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        async private void PollForReportGenerable()
        {
            // Waits 1 s, then polls _is_reporting_data_ready and _is_data_loading, with a 5000 ms
            // delay after each round, for up to 12 rounds.
            try
            {
                int totalPollTime = 0;
                int pollTime = ExtraWaitPollTimeInMs;
                const int repeatConfirmPassCount = 2, initialDelayInSec = 1;
                // By these names, hideExtraWaitDialog sets BbIsLoading and showExtraWaitDialog
                // sets BbLoaded.
                Action showExtraWaitDialog = () => EnvoyWebView.setEnvoyUILoadState(EnvoyWebView.EnvoyUILoadState.BbLoaded);
                Action hideExtraWaitDialog = () => EnvoyWebView.setEnvoyUILoadState(EnvoyWebView.EnvoyUILoadState.BbIsLoading);

                // Stored in the field so Dispose can cancel the loop; the loop also cancels it
                // itself when it finishes early.
                waitForEnvoyReportGenerableTokenSource = new CancellationTokenSource();
                var cancelToken = waitForEnvoyReportGenerableTokenSource.Token;

                var wkWebView = (WKWebView)NativeView;

                await Task.Delay(initialDelayInSec * 1000);
                while (!cancelToken.IsCancellationRequested
                       && totalPollTime < ExtraReportGenerableWaitTotalTimeInMs)
                {
                    // The count rises before the check, so the twelfth round brings it to 60000
                    // and the loop ends without a thirteenth.
                    totalPollTime += pollTime;

                    var taskCompletion1 = new TaskCompletionSource<Task<NSObject>>();
                    await InvokeOnMainThreadAsync(() =>
                    {
                        wkWebView.EvaluateJavaScript("_is_reporting_data_ready", (results, err) =>
                        {
                            taskCompletion1.SetResult(Task.FromResult(results));
                        }
                        );
                    });

                    var t = await taskCompletion1.Task;
                    var t2 = await t;

                    var taskCompletion2 = new TaskCompletionSource<Task<NSObject>>();
                    await InvokeOnMainThreadAsync(() =>
                    {
                        wkWebView.EvaluateJavaScript("_is_data_loading", (results, err) =>
                        {
                            taskCompletion2.SetResult(Task.FromResult(results));
                        }
                        );
                    });

                    var t3 = await taskCompletion2.Task;
                    var t4 = await t3;

                    // t2 is null when using pre-v5.8.16 app
                    // hide extra wait dialog when there are data and no data loading
                    if ((t2 == null && EnvoyWebView.EnvoyAppNotReadyToGenerateReport)
                        || ((t2 as NSNumber).Int32Value > 0 && (t4 as NSNumber).Int32Value == 0))
                    {
                        // The state is set to BbIsLoading here, but after the break the call below
                        // the loop still runs, so the state ends as BbLoaded both when data is
                        // ready and on timeout.
                        hideExtraWaitDialog();
                        waitForEnvoyReportGenerableTokenSource.Cancel();
                        break;
                    }

                    await Task.Delay(pollTime);
                }
                // Reached on a break or on timeout; an exception inside the loop skips it.
                showExtraWaitDialog();
            }
            catch (Exception e)
            {
                // Do nothing
            }
        }

        [Export("webView:didReceiveAuthenticationChallenge:completionHandler:")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DidReceiveAuthenticationChallenge(WKWebView webview,
                                                      NSUrlAuthenticationChallenge challenge,
                                                      Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
        {
            var protectionSpace = challenge.ProtectionSpace;
            string authMethod = protectionSpace?.AuthenticationMethod;
            // When ProtectionSpace is null, authMethod is null and every comparison is false. The
            // short-circuit below then returns before protectionSpace.Host is read.
            bool isHttpAuth = authMethod == NSUrlProtectionSpace.AuthenticationMethodHTTPBasic.ToString()
                              || authMethod == NSUrlProtectionSpace.AuthenticationMethodHTTPDigest.ToString()
                              || authMethod == NSUrlProtectionSpace.AuthenticationMethodDefault.ToString();

            if (!isHttpAuth || !IsGatewayHost(protectionSpace.Host))
            {
                completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);
                return;
            }

            // ForSession keeps the credential only for the current app session, not across
            // launches.
            var nsUrlCredential = new NSUrlCredential(EnvoyWebView.DEFAULT_NAME, EnvoyWebView.DEFAULT_PASSWORD, NSUrlCredentialPersistence.ForSession);
            completionHandler(NSUrlSessionAuthChallengeDisposition.UseCredential, nsUrlCredential);
        }

        /// <summary>
        /// Returns true when the host matches, ignoring case, the host of either the page's Url or
        /// DefaultBaseUrlStr. Null, empty or non-absolute entries are skipped, and a null or empty
        /// host always gives false.
        /// </summary>
        private bool IsGatewayHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            foreach (var baseUrl in new[] { (Element as EnvoyWebView)?.Url, EnvoyModel.EnvoyExternalInfo.DefaultBaseUrlStr })
            {
                Uri uri;
                if (Uri.TryCreate(baseUrl, UriKind.Absolute, out uri)
                    && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        [Export("webView:didFinishNavigation:")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            // These are set on every finished navigation, before any script runs.
            EnvoyWebView.setEnvoyUILoadState(EnvoyWebView.EnvoyUILoadState.EnvoyLoaded);
            UIApplication.SharedApplication.NetworkActivityIndicatorVisible = false;

            EnvoyWebView.CancelTimeout = true;

            // Lowercased so that "/Admin" also matches the check below.
            string url = webView.Url.AbsoluteString.ToLowerInvariant();

            if (url.Contains("/admin"))
            {
                // Admin pages start the backbone wait without awaiting it and clear
                // SystemDevicesCountModelRetrieved.
                startExtraWaitForBackboneReady();
                EnvoyWebView.SystemDevicesCountModelRetrieved = false;

                try
                {
                    // With no deviceBar element the expression fails, the result is null and
                    // DeviceBarImage keeps its previous value.
                    string imageCodeForDeviceBar = "document.getElementsByClassName('deviceBar')[0].innerHTML";

                    var taskCompletion = new TaskCompletionSource<Task<NSObject>>();
                    await InvokeOnMainThreadAsync(() =>
                    {
                        webView.EvaluateJavaScript(imageCodeForDeviceBar, (results, err) =>
                        {
                            taskCompletion.SetResult(Task.FromResult(results));
                        }
                        );
                    });

                    var t = await taskCompletion.Task;
                    var t2 = await t;
                    if (t2 != null)
                    {
                        EnvoyWebView.DeviceBarImage = t2.ToString();
                    }
                }
                catch (Exception e)
                {
                }
            }

            // Get envoy info (when "RefreshEnvoyInfo" is set or this is the 1st time getting the info per session 
            // because it is possible that ViewController could be changed so the page (EnvoyWebView) might be recreated
            string extraCodeForRenderer = "_extra_code_for_renderer()";

            // Only the string "1" from _extra_code_for_renderer enables the info pass below.
            var taskCompletion2 = new TaskCompletionSource<Task<NSObject>>();
            await InvokeOnMainThreadAsync(() =>
            {
                webView.EvaluateJavaScript(extraCodeForRenderer, (results, err) =>
                {
                    taskCompletion2.SetResult(Task.FromResult(results));
                }
                );
            });

            var t3 = await taskCompletion2.Task;
            var t4 = await t3;

            // The pass runs when a refresh is requested or either retrieved flag is false.
            // Otherwise IsEnvoyInfoRetrieved is cleared here, so the following navigation meets
            // this condition again.
            if (EnvoyWebView.RefreshEnvoyInfo || !EnvoyWebView.IsEnvoyInfoRetrieved || !EnvoyWebView.IsEnvoyHostInfoRetrieved)
            {
                if (t4 != null && ((NSString)t4).ToString() == "1")
                {
                    // Setting all flags to true blocks DecidePolicy's report, profile, ajax and
                    // error-count reads and allows one session-id read, until OnTriggerOnReady
                    // clears them.
                    wantReportInfo = wantProfileInfo = wantAjaxInfo = wantErrorCounts = wantSessionId = true;
                    // The order of these 14 expressions fixes the field positions in the joined
                    // result; only field 0, the modal_report count, is read here.
                    string javaCode1 = "$('#modal_report').length.toString()";
                    string javaCode2 = "$('#id_email').val()";
                    string javaCode3 = "$('#id_first_name').val()";
                    string javaCode4 = "$('#id_last_name').val()";
                    string javaCode5 = "_oem_name";
                    string javaCode6 = "_device_num";
                    string javaCode7 = "_software_version";
                    string javaCode8 = "_device_ip";
                    string javaCode9 = "_device_line4";
                    string javaCode10 = "_getFirmwareVersionForCtcMeter()";
                    string javaCode11 = "_getAdbDeviceIDs()";
                    string javaCode12 = "_getAdbDevicenames()";

                    string javaCode13 = "$('.modal').length.toString()";
                    string javaCode14 = "typeof $ != 'undefined' ? '1' : '0'";

                    // Builds one JavaScript array of all 14 values and joins it with commas, so
                    // the whole set comes back as a single string. Array.join turns undefined or
                    // null entries into empty fields.
                    string javaCode = "[" + javaCode1 + "," + javaCode2 + "," + javaCode3 + "," + javaCode4
                                          + "," + javaCode5 + "," + javaCode6 + "," + javaCode7 + "," + javaCode8 + "," + javaCode9 + "," + javaCode10
                                          + "," + javaCode11 + "," + javaCode12
                                          + "," + javaCode13 + "," + javaCode14 + "].join(',')";

                    var taskCompletion = new TaskCompletionSource<Task<NSObject>>();
                    await InvokeOnMainThreadAsync(() =>
                    {
                        webView.EvaluateJavaScript(javaCode, (results, err) =>
                        {
                            taskCompletion.SetResult(Task.FromResult(results));
                        }
                        );
                    });

                    var t = await taskCompletion.Task;
                    var t2 = await t;

                    if (t2 != null)
                    {
                        // Requires exactly 14 fields. A value that contains a comma, such as a
                        // name with one, adds a field, so the count fails and IsEnvoyInfoRetrieved
                        // is set to false.
                        if (t2.ToString().Split(',').Length == 14)
                        {
                            EnvoyWebView.IsEnvoyInfoRetrieved = true;
                            string envoyHost = NSUrlComponents.FromUrl(webView.Url, false).Host;
                            EnvoyWebView.EnvoyHost = envoyHost;
                            // A host starting with "192.168." leaves IsEnvoyHostInfoRetrieved
                            // false, which makes the info pass run again on later navigations.
                            EnvoyWebView.IsEnvoyHostInfoRetrieved = (envoyHost != null) && !envoyHost.StartsWith("192.168.");

                            if (!EnvoyWebView.EnableGetProfileInfo || !EnvoyWebView.IsEnvoyHostInfoRetrieved)
                            {
                                var strs = t2.ToString().Split(',');

                                // Only an exact "1" counts; a count of 2 modal_report elements
                                // gives "2" and sets IsReportModal to false.
                                EnvoyWebView.IsReportModal = strs[0] == "1";
                            }
                        }
                        else
                        {
                            EnvoyWebView.IsEnvoyInfoRetrieved = false;
                        }
                    }
                }
            }
            else
            {
                EnvoyWebView.IsEnvoyInfoRetrieved = false;
            }

            // Defaults to "{}" and is replaced with the stringified setSiteId result only when
            // LocalSiteId is set and the script returns a value.
            string json = "{}";
            if (EnvoyWebView.LocalSiteId != null)
            {
                // LocalSiteId is written straight into the script text, so its string form must be
                // valid JavaScript as an argument.
                string javaCode15 = "JSON.stringify(eui && eui.setSiteId(" + EnvoyWebView.LocalSiteId + "))";

                var taskCompletion15 = new TaskCompletionSource<Task<NSObject>>();
                await InvokeOnMainThreadAsync(() =>
                {
                    webView.EvaluateJavaScript(javaCode15, (results, err) =>
                    {
                        taskCompletion15.SetResult(Task.FromResult(results));
                    }
                    );
                });

                var t15 = await taskCompletion15.Task;
                var t15x = await t15;
                if (t15x != null)
                {
                    json = t15x.ToString();
                }
            }

            // Inject javascript code to override window.prompt
            string javaCode16 = "window._originalPrompt = window._originalPrompt || window.prompt; "
                                              + "window.prompt = function() "
                                              + "{ var ret = window._originalPrompt.apply(this, arguments); "
                                              + " var jsonObj = JSON.parse(ret); "
                                              + " if( jsonObj && jsonObj.site_id && jsonObj.serial_number ) { "
                                              + "  window.webkit.messageHandlers.trigger_on_ready.postMessage(ret); } "
                                              + "  return ret; " + "}";
            string promptOverrideCode = javaCode16;

            var taskCompletion16 = new TaskCompletionSource<Task<NSObject>>();
            await InvokeOnMainThreadAsync(() =>
            {
                webView.EvaluateJavaScript(promptOverrideCode, (results, err) =>
                {
                    taskCompletion16.SetResult(Task.FromResult(results));
                }
                );
            });

            // The result is awaited only so the steps below run after the override is in place.
            var t16 = await taskCompletion16.Task;
            var t16x = await t16;
            // The rest runs only while this renderer still has an EnvoyWebView element.
            if (Element as EnvoyWebView != null)
            {
                // Started without awaiting; the poll sets the load state in the background.
                PollForReportGenerable();
                // Records "ACTION_USER_CHANGED_ENVOY" when a refresh was requested; otherwise it
                // is cleared to null.
                AccessControl._currentEnvoyController = EnvoyWebView.RefreshEnvoyInfo ? "ACTION_USER_CHANGED_ENVOY" : null;

                EnvoyWebView.envoyWebView.Completed();
            }
        }

        [Export("webView:decidePolicyForNavigationAction:decisionHandler:")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            string UrlStr = navigationAction.Request.Url.ToString();
            // Contains is used, so a login-script URL with a query string or fragment is still
            // cancelled.
            bool IsCloseAuthView = UrlStr.Contains(EnvoyModel.EnvoyExternalInfo.DefaultBaseUrlStr + "/" + EnvoyWebView.ENVOY_LOGIN_SCRIPT_NAME);
            if (IsCloseAuthView)
            {
                if (EnvoyWebView._debugAuthWebViewRelatedEvents)
                {
                    System.Diagnostics.Debug.WriteLine("DecidePolicy Cancel: " + UrlStr);
                }
                // The return keeps the allow path below from running, since that would call the
                // handler a second time.
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            else
            {
                // Used only for the debug output below; it does not affect the decision.
                bool DoesUrlHasCredential = UrlStr.Contains(AccessControl.GetCredential());
                if (EnvoyWebView._debugAuthWebViewRelatedEvents)
                {
                    System.Diagnostics.Debug.WriteLine("DoesUrlHasCredential: " + DoesUrlHasCredential);
                    System.Diagnostics.Debug.WriteLine("HttpManualMethod: " + navigationAction.Request.HttpMethod);
                    if (navigationAction.Request.Headers != null)
                    {
                        if (navigationAction.Request.Headers.ValueForKey((NSString)"Authorization") != null)
                        {
                            System.Diagnostics.Debug.WriteLine("Authorization header present");
                        }
                    }
                    System.Diagnostics.Debug.WriteLine("DecidePolicy Allow: " + UrlStr);
                }

                // Allowed before any read starts, so the analytics reads below never delay
                // navigation.
                decisionHandler(WKNavigationActionPolicy.Allow);

                string str;
                // The assignment inside the condition sets the flag to whether the URL matches.
                // For example, with wantReportInfo false, a "/report/" URL sets it true and reads
                // once, and later "/report/" URLs skip this branch. Only the first matching branch
                // runs for a URL.
                if (!wantReportInfo && (wantReportInfo = UrlStr.Contains("/report/")))
                {
                    GetAjaxInfo();
                }
                else if (!wantProfileInfo && (wantProfileInfo = UrlStr.Contains("/profile/")))
                {
                    GetAjaxInfo();
                }
                else if (!wantAjaxInfo && (wantAjaxInfo = UrlStr.Contains("/start_report_collection/")))
                {
                    // A report-collection URL also records a download event before the ajax read,
                    // subject to the same suppression flag.
                    if (!EnvoyWebView.SuppressUploadsAndCrashes)
                    {
                        AnalyticsHelper.TrackReportDownloadEvent(null);
                    }
                    GetAjaxInfo();
                }
                else if (!wantErrorCounts && (wantErrorCounts = UrlStr.StartsWith(EnvoyModel.EnvoyExternalInfo.DefaultBaseUrlStr + "/admin")))
                {
                    GetErrorCounts();
                }
                else if (wantSessionId && (str = navigationAction.Request.Headers.ObjectForKey((NSString)"Cookie") as NSString) != null)
                {
                    // Cleared before the read so that one setting by DidFinishNavigation yields
                    // one session-id read.
                    wantSessionId = false;
                    GetSessionIdCookie();
                }
            }
        }
    }
}
