/*
 * Shows a device's local web UI inside an Android WebView for an EnvoyWebView page, and keeps a
 * loading status panel up until the page's JavaScript says it is ready. Attaching the view starts
 * a one-shot timer that loads the page's backboneUrl. The WebViewClient's OnPageFinished starts a
 * ready poll, which is run by injecting javascript: URLs. The page answers through the JsObject
 * bridge (MyJavaScriptInterface), which either schedules another poll or ends the wait. Ending the
 * wait reveals the WebView and starts a second poll that decides whether a report can be
 * generated. MessagingCenter messages from the page drive stopping, reloading, report fetching and
 * profile preview.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Android;
using System.ComponentModel;

using Android.OS;
using Android.Util;
using Microsoft.AppCenter.Crashes;
using Android.Widget;
using Android.Views;
using Android.Graphics.Drawables;
using static Android.Provider.Settings;
using Android.Graphics;
using System.Threading;
using Android.Webkit;
using Android.Net.Http;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Java.Interop;

using Jalnevel.InstallerToolkit.Localization;

using WebView = Android.Webkit.WebView;
using View = Android.Views.View;
using ProgressBar = Android.Widget.ProgressBar;

namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Xamarin.Forms page renderer that replaces the page's content with an inflated native layout.
    /// The layout holds the WebView and a status panel. The renderer owns the WebViewClient and the
    /// JavaScript bridge, and both call back into its fields and methods. Most calls into the web
    /// page are one-way "javascript:" loads. Their results come back later, on the bridge, as calls
    /// to MyJavaScriptInterface methods.
    /// </summary>
    class EnvoyWebViewRenderer : PageRenderer
    {
        /// <summary>
        /// Refreshed from the device configuration on every load and reload; nothing else here
        /// reads it.
        /// </summary>
        string locale = String.Empty;
        /// <summary>
        /// URL that reloadBackbone returns to. It starts as backboneUrl and is then overwritten
        /// with the last page the WebView finished or was allowed to navigate to, so a reload
        /// returns the user to where they were.
        /// </summary>
        string backboneReloadUrl = String.Empty;

        public WebView nativeWebView;
        public ProgressBar progressBar;
        public TextView webViewStatus;
        public LinearLayout statusLayout;
        EnvoyWebView envoyWebViewPage;

        bool pageStopped;
        /// <summary>
        /// False after the view is detached, which makes OnReceivedError ignore late load errors.
        /// </summary>
        bool pageShowing = true;
        MyWebViewClient webClient;
        MyJavaScriptInterface JSInterface;
        View view;

        /// <summary>
        /// True while a profile preview is wanted. PreviewEnvoyProfile keeps re-polling only while
        /// this stays set.
        /// </summary>
        public bool wantProfileInfo = false;

        /// <summary>
        /// Cancels the UI-ready poll chain. It is recreated for each load by
        /// startExtraWaitForEnvoyUIReady and cancelled by endExtraWaitForEnvoyUIReady, reload,
        /// detach or stop.
        /// </summary>
        CancellationTokenSource waitForEnvoyUILoadTokenSource;
        /// <summary>
        /// Cancels the report-generable poll chain that endExtraWaitForEnvoyUIReady starts.
        /// </summary>
        CancellationTokenSource waitForEnvoyReportGenerableTokenSource;
        /// <summary>
        /// Grows by ExtraWaitPollTimeInMs for each not-ready reply, and is reset to 0 when a new
        /// wait starts.
        /// </summary>
        int totalExtraWaitTime = 0;                 //Tracking amount of time we've waited
        int totalPollingReportGenerableWaitTime = 0;
        /// <summary>
        /// Guards startExtraWaitForEnvoyUIReady so that only one ready-poll chain runs per page
        /// load. OnPageFinished fires for every navigation, so without the guard each navigation
        /// would start another chain.
        /// </summary>
        bool waitingExtraTime = false;             //Tracking if we're currently in process of waiting
        const int ExtraWaitPollTimeInMs = 5000;     //Amount of time to wait between polling Javascript interface
        /// <summary>
        /// With 5000 ms per poll, the UI-ready wait gives up on the 12th consecutive not-ready
        /// reply (12 × 5000 = 60000) and shows the UI anyway.
        /// </summary>
        const int ExtraWaitTotalTimeInMs = 60000;   //Amount of time to wait in all for interface to show ready
        /// <summary>
        /// The report-generable wait follows the same arithmetic: after 12 not-ready replies,
        /// reportCanBeGenerated is forced to true.
        /// </summary>
        const int ExtraReportGenerableWaitTotalTimeInMs = 60000; //Amount of time to wait in all for Envoy UI to indicate ready to generate

        /// <summary>
        /// Defers the first load by one second through a Forms timer. Because loadURL returns
        /// false, the timer fires only once.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            Device.StartTimer(new TimeSpan(0, 0, 1), loadURL);
        }

        /// <summary>
        /// Records the starting URL as the reload target and starts loading it. The return value
        /// false tells Device.StartTimer not to repeat.
        /// </summary>
        private bool loadURL()
        {
            locale = Context.Resources.Configuration.Locale.Language;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, $"Webview start loading, locale {locale}, url: {envoyWebViewPage.backboneUrl}");
            backboneReloadUrl = envoyWebViewPage.backboneUrl;
            nativeWebView.LoadUrl(envoyWebViewPage.backboneUrl);
            return false;
        }

        protected override void OnElementPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }

        /// <summary>
        /// Builds the native view and wires the page, WebView client and JS bridge together each
        /// time the renderer gets a page. It also resets the wait flags and keeps the screen awake
        /// while loading; sleep is allowed again when the UI is shown or the view detaches.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            wantProfileInfo = false;
            waitingExtraTime = false;
            pageShowing = true;

            DependencyService.Get<ISleepService>().disableSleep();

            // The cast yields null for any page that is not an EnvoyWebView. Everything below
            // dereferences envoyWebViewPage.
            envoyWebViewPage = e.NewElement as EnvoyWebView;
            var activity = Context as global::Android.App.Activity;

            JSInterface = new MyJavaScriptInterface(this, activity);
            webClient = new MyWebViewClient();
            webClient.WebPage = envoyWebViewPage;
            webClient.envoyWebViewRenderer = this;
            // Hardware back first walks the WebView's own history. Only when there is no history
            // left does it finish the page, and only if reportCanBeGenerated is set; otherwise the
            // press does nothing.
            envoyWebViewPage.backHandler += delegate (object Sender, EventArgs backEvent)
            {
                if (nativeWebView.CanGoBack())
                {
                    nativeWebView.GoBack();
                    return;
                }

                if (envoyWebViewPage.reportCanBeGenerated)
                {
                    envoyWebViewPage.Done();
                }
            };

            var inflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
            view = inflater.Inflate(Resource.Layout.webview_envoy, null, false);

            nativeWebView = view.FindViewById<WebView>(Resource.Id.envoy_web_view);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar1);
            webViewStatus = view.FindViewById<TextView>(Resource.Id.webViewStatus);
            statusLayout = view.FindViewById<LinearLayout>(Resource.Id.StatusLayout);

            // The status panel stays visible with this text until stopProgressBar swaps it for the
            // WebView.
            webViewStatus.Text = JalnevelLocalization.GetLocalizedString("LoadingEnvoyInfo");

            nativeWebView.Settings.JavaScriptEnabled = true;
            // "JsObject" is the global name that every injected script calls. It must match the
            // strings in the Get* methods and the Export names on MyJavaScriptInterface.
            nativeWebView.AddJavascriptInterface(JSInterface, "JsObject");
            nativeWebView.SetWebViewClient(webClient);
            // Clears the cache so the device pages are fetched fresh rather than served from an
            // earlier session.
            nativeWebView.ClearCache(true);
            // Kept hidden until the page reports it is ready, so a half-initialised UI is never
            // shown.
            nativeWebView.Visibility = ViewStates.Invisible;

            //This is to ensure keyboard shows correctly (with field visible when opened)
            activity.Window.SetSoftInputMode(SoftInput.AdjustResize);
            AddView(view);

            MessagingCenter.Subscribe<EnvoyWebView>(this, "stopPage", (sender) =>
            {
                pageStopped = true;
                JSInterface.ignoreJava = true;
                nativeWebView.Dispose();
            });

            MessagingCenter.Subscribe<EnvoyWebView>(this, "reloadPage", (sender) =>
            {
                reloadBackbone();
            });

            MessagingCenter.Subscribe<EnvoyWebView>(this, "getReport", (sender) =>
            {
                GetReportViewContent();
            });

            MessagingCenter.Subscribe<EnvoyWebView>(this, "previewProfile", (sender) =>
            {
                GetPreviewProfileContent();
            });
        }

        /// <summary>
        /// Undoes what OnElementChanged set up: it drops the message subscriptions, lets the device
        /// sleep and cancels both poll chains. Any poll still delayed on a task then stops at its
        /// cancellation check instead of touching the WebView again.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            MessagingCenter.Unsubscribe<EnvoyWebView>(this, "stopPage");
            MessagingCenter.Unsubscribe<EnvoyWebView>(this, "reloadPage");
            MessagingCenter.Unsubscribe<EnvoyWebView>(this, "getReport");
            MessagingCenter.Unsubscribe<EnvoyWebView>(this, "previewProfile");
            wantProfileInfo = false;
            waitingExtraTime = false;
            pageShowing = false;
            DependencyService.Get<ISleepService>().enableSleep();

            if (waitForEnvoyUILoadTokenSource != null && !waitForEnvoyUILoadTokenSource.IsCancellationRequested)
            {
                waitForEnvoyUILoadTokenSource.Cancel();
            }

            if (waitForEnvoyReportGenerableTokenSource != null && !waitForEnvoyReportGenerableTokenSource.IsCancellationRequested)
            {
                waitForEnvoyReportGenerableTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Puts the view back into its loading state and reloads the last recorded URL. Clearing
        /// pageFinishedLoading and waitingExtraTime lets the next OnPageFinished start a fresh
        /// ready wait. Cancelling both tokens first stops the old poll chains from ending the new
        /// wait early.
        /// </summary>
        public void reloadBackbone()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "webview start reloading...");
            nativeWebView.ClearCache(true);
            nativeWebView.Visibility = ViewStates.Invisible;
            statusLayout.Visibility = ViewStates.Visible;
            locale = Context.Resources.Configuration.Locale.Language;
            envoyWebViewPage.pageFinishedLoading = false;
            waitingExtraTime = false;
            DependencyService.Get<ISleepService>().disableSleep();
            envoyWebViewPage.reportCanBeGenerated = false;

            if (waitForEnvoyUILoadTokenSource != null && !waitForEnvoyUILoadTokenSource.IsCancellationRequested)
            {
                waitForEnvoyUILoadTokenSource.Cancel();
            }
            if (waitForEnvoyReportGenerableTokenSource != null && !waitForEnvoyReportGenerableTokenSource.IsCancellationRequested)
            {
                waitForEnvoyReportGenerableTokenSource.Cancel();
            }

            nativeWebView.LoadUrl(backboneReloadUrl);
        }

        /// <summary>
        /// Injected script that asks the page for its AJAX error info and hands the result back to
        /// JsObject.GetAjaxErrors.
        /// </summary>
        public void GetAjaxErrors()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAjaxErrors - page stopped not doing");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAjaxErrors::: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl("javascript:( function () { var resultSrc = EnvoyBackboneApp.getAjaxErrors(); " +
                "JsObject.GetAjaxErrors(resultSrc); } ) ()");
        }

        public void GetAjaxTimeouts()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAjaxTimeouts - page stopped not doing");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAjaxTimeouts::: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl("javascript:( function () { var resultSrc = EnvoyBackboneApp.getAjaxTimeouts(); " +
                "JsObject.GetAjaxTimeouts(resultSrc); } ) ()");
        }

        /// <summary>
        /// Fetches the generated report asynchronously; the result arrives in
        /// MyJavaScriptInterface.GetEnvoyReport. If report generation throws in the page, an empty
        /// string is delivered instead. If the page is stopped, "{}" is routed through the bridge
        /// directly.
        /// </summary>
        public void GetReportViewContent()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetReportViewContent - page stopped not doing");
                JSInterface.GetEnvoyReport("{}");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ReportViewContent::: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl(
                "javascript:( function () {try { var resultSrc = EnvoyBackboneApp.report.generateReport(); JsObject.GetEnvoyReport(resultSrc); } catch (e) { JsObject.GetEnvoyReport(''); } } ) ()");
        }

        /// <summary>
        /// Reads the sessionId cookie from document.cookie and returns it through
        /// JsObject.GetSessionIdCookie. mySessionId is cleared first so a stale ID is not kept if
        /// the reply never comes. The script prefixes "; " so the first cookie also matches the
        /// pattern. For "a=1; sessionId=XYZ" the text becomes "; a=1; sessionId=XYZ" and the
        /// capture is "XYZ". When there is no match or an exception, an empty string is sent.
        /// </summary>
        public void GetSessionIdCookieContent()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetSessionIdCookieContent - page stopped not doing");
                return;
            }

            envoyWebViewPage.mySessionId = null;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetSessionIdCookieContent::: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl(
                "javascript:( function () {try { let a = `; ${document.cookie}`.match(`;\\\\s*${'sessionId'}=([^;]+)`);a ? JsObject.GetSessionIdCookie(a[1]) : JsObject.GetSessionIdCookie(''); }catch (e) { JsObject.GetSessionIdCookie(''); }} ) ()");
        }

        /// <summary>
        /// One poll of the page's ready state. When the page has no envoyUIReady function, the
        /// script's catch sends ready with interfaceNotAvailable, so the wait ends at once instead
        /// of running for the full 60 seconds. When the page is stopped, the poll chain is
        /// cancelled instead.
        /// </summary>
        public void GetEnvoyUIReady()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyUIReady - page stopped not doing");
                if (waitForEnvoyUILoadTokenSource != null && !waitForEnvoyUILoadTokenSource.IsCancellationRequested)
                {
                    waitForEnvoyUILoadTokenSource.Cancel();
                }
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyUIReady: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl(
                "javascript:( function () {try { var resultSrc = EnvoyBackboneApp.envoyUIReady(); JsObject.ProcessEnvoyUIReadyResponse(resultSrc); } catch (e) { JsObject.ProcessEnvoyUIReadyResponse('{ \"ready\":true, \"interfaceNotAvailable\":true }'); } } ) ()");
        }

        /// <summary>
        /// One poll of whether the page has all the responses it needs for a report. It follows the
        /// same catch-to-ready pattern as GetEnvoyUIReady. Replies go to
        /// ProcessEnvoyUIGotAllResponses.
        /// </summary>
        public void GetEnvoyUIGotAllResponses()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyUIGotAllResponses - page stopped not doing");
                if (waitForEnvoyReportGenerableTokenSource != null && !waitForEnvoyReportGenerableTokenSource.IsCancellationRequested)
                {
                    waitForEnvoyReportGenerableTokenSource.Cancel();
                }
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyUIGotAllResponses: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl(
                "javascript:( function () {try { var resultSrc = EnvoyBackboneApp.report.gotAllResponses(); JsObject.ProcessEnvoyUIGotAllResponses(resultSrc); } catch (e) { JsObject.ProcessEnvoyUIGotAllResponses('{ \"ready\":true, \"interfaceNotAvailable\":true }'); } } ) ()");
        }

        /// <summary>
        /// Sets wantProfileInfo before asking for a preview, so that a "LOADING" reply in
        /// PreviewEnvoyProfile keeps re-requesting until real content arrives or the flag is
        /// cleared.
        /// </summary>
        public void GetPreviewProfileContent()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfileViewContent - page stopped not doing");
                return;
            }

            wantProfileInfo = true;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfileViewContent::: " + nativeWebView?.ToString());
            nativeWebView.LoadUrl(
                "javascript:( function () { var resultSrc = EnvoyBackboneApp.report.previewReport(); JsObject.PreviewEnvoyReport(resultSrc); } ) ()");
        }

        /// <summary>
        /// Reads the page's target_microinverter_count value and passes it to
        /// JsObject.CheckInverterCountSet. It does nothing when the WebView reference is null.
        /// </summary>
        public void CheckInverterCountSet()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetInvertersCountGetInvertersCount - page stopped not doing");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                "GetInvertersCountGetInvertersCount::is null: " + nativeWebView?.ToString());
            if (nativeWebView != null)
            {
                nativeWebView.LoadUrl(
                    "javascript:( function () { var resultSrc = EnvoyBackboneApp.target_microinverter_count; JsObject.CheckInverterCountSet(resultSrc); } ) ()");
            }
        }

        /// <summary>
        /// Asks the page for its error counts; the reply is handled on the UI thread by
        /// MyJavaScriptInterface.GetErrorCounts.
        /// </summary>
        public void RequestBackboneErrorCounts()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RequestBackboneErrorCounts - page stopped not doing");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RequestBackboneErrorCounts:: " + nativeWebView?.ToString());
            if (nativeWebView != null)
            {
                nativeWebView.LoadUrl(
                    "javascript:( function () { var resultSrc = EnvoyBackboneApp.getErrorCounts(); JsObject.GetErrorCounts(resultSrc); } ) ()");
            }
        }

        /// <summary>
        /// The inflated view is added directly rather than as a Forms child, so it is measured and
        /// laid out here to fill the renderer exactly. For bounds l=0, t=0, r=1080, b=1920, the
        /// view is measured exactly 1080×1920 and placed at (0,0) relative to the renderer.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Webview on Layout called");
            base.OnLayout(changed, l, t, r, b);

            var msw = View.MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = View.MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// Swaps the status panel for the WebView. Any exception from either view is swallowed, so
        /// this call never throws.
        /// </summary>
        public void stopProgressBar()
        {
            try
            {
                statusLayout.Visibility = ViewStates.Invisible;
                nativeWebView.Visibility = ViewStates.Visible;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Starts the per-load ready wait. It runs once per load: later OnPageFinished calls return
        /// early while waitingExtraTime is set or the page is already marked finished. It also
        /// requests the session cookie, stops the page's load timeout, creates a fresh token and
        /// zeroes the counter before the first poll.
        /// </summary>
        private void startExtraWaitForEnvoyUIReady()
        {
            if ((waitingExtraTime) || (envoyWebViewPage.pageFinishedLoading))
            {
                //This code has been called already or we're done - don't do it more than once
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "startExtraWaitForEnvoyUIReady: Already running or done.");
                return;
            }

            GetSessionIdCookieContent();
            waitingExtraTime = true;
            envoyWebViewPage.stopLoadTimeout();

            //Initialize the cancel token and wait amount
            waitForEnvoyUILoadTokenSource = new CancellationTokenSource();
            totalExtraWaitTime = 0;

            //Wait for the Envoy UI to say it's ready
            GetEnvoyUIReady();
        }

        /// <summary>
        /// Ends the ready wait and starts the report-generable poll. It can be called from a
        /// background task or the JS bridge thread, so UI changes are posted to the main thread.
        /// The cancellation check makes a second call, or a call after reload or detach cancelled
        /// the token, a no-op. It expects startExtraWaitForEnvoyUIReady to have created the token.
        /// </summary>
        public void endExtraWaitForEnvoyUIReady()
        {
            if (!waitForEnvoyUILoadTokenSource.IsCancellationRequested)
            {
                //Cancel these waits
                waitForEnvoyUILoadTokenSource.Cancel();
                waitingExtraTime = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    stopProgressBar();
                    envoyWebViewPage.pageFinishedLoading = true;
                    DependencyService.Get<ISleepService>().enableSleep();
                });

                //Start Envoy report generable polling
                waitForEnvoyReportGenerableTokenSource = new CancellationTokenSource();
                totalPollingReportGenerableWaitTime = 0;
                Device.BeginInvokeOnMainThread(() =>
                {
                    GetEnvoyUIGotAllResponses();
                });
            }
        }

        /// <summary>
        /// Routes WebView navigation events back into the renderer and page: it handles load
        /// errors, records reload URLs, answers HTTP auth and intercepts special URLs.
        /// </summary>
        class MyWebViewClient : WebViewClient
        {
            public EnvoyWebView WebPage { get; set; }
            public EnvoyWebViewRenderer envoyWebViewRenderer { get; set; }
            /// <summary>
            /// Only main-frame host-lookup failures switch to the error page and blank the WebView;
            /// other errors are only logged. Nothing is done once the view has detached.
            /// </summary>
            public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnReceivedError " + error.ErrorCode.ToString());
                if (envoyWebViewRenderer.pageShowing)
                {
                    // Only main-frame host lookup failures switch to the error page and blank the
                    // web view; other errors are only logged.
                    if (error.ErrorCode == ClientError.HostLookup && request.IsForMainFrame)
                    {
                        envoyWebViewRenderer.envoyWebViewPage.HandleErrorPageAppeared();
                        envoyWebViewRenderer.nativeWebView.LoadUrl("about:blank");
                    }
                    base.OnReceivedError(view, request, error);
                }
            }

            public override void OnPageStarted(WebView view, string url, global::Android.Graphics.Bitmap bitmap)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnPageStarted " + url);
            }

            /// <summary>
            /// Every finished load calls startExtraWaitForEnvoyUIReady, but only the first one per
            /// load starts a wait. An "#appalert" URL triggers error-count and AJAX-info requests
            /// instead of being recorded as the reload target, so a reload returns to the page
            /// underneath the alert.
            /// </summary>
            public override void OnPageFinished(WebView view, string url)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnPageFinished " + url);

                if (url.Contains("#appalert"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "#appalert happened");
                    envoyWebViewRenderer.RequestBackboneErrorCounts();

                    if (WebPage.SelectedEnvoy.BackboneSupportsAjaxInfo())
                    {
                        envoyWebViewRenderer.GetAjaxErrors();
                        envoyWebViewRenderer.GetAjaxTimeouts();
                    }
                }
                else
                {
                    envoyWebViewRenderer.backboneReloadUrl = url;
                }
                envoyWebViewRenderer.startExtraWaitForEnvoyUIReady();
            }

            /// <summary>
            /// Answers HTTP auth only for the host in backboneUrl, using the fixed user "installer"
            /// and the selected device's password. Other hosts fall back to the WebViewClient's
            /// default handling, so credentials are not sent to them.
            /// </summary>
            public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Starting Auth");
                if (!IsEnvoyHost(host))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Auth requested by host other than the Envoy, not answering: " + host);
                    base.OnReceivedHttpAuthRequest(view, handler, host, realm);
                    return;
                }
                String password = WebPage.SelectedEnvoy.GetPasswordForEnvoy();
                handler.Proceed("installer", password);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Auth Completed");
            }

            private bool IsEnvoyHost(string host)
            {
                Uri envoyUri;
                if (String.IsNullOrEmpty(host) || !Uri.TryCreate(WebPage?.backboneUrl, UriKind.Absolute, out envoyUri))
                {
                    return false;
                }
                return String.Equals(envoyUri.Host, host, StringComparison.OrdinalIgnoreCase)
                    || String.Equals(envoyUri.DnsSafeHost, host.Trim('[', ']'), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Both overloads funnel into one handler. Returning true means the WebView does not
            /// load the URL itself.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                return ShouldOverrideUrlLoadingGeneric(request.Url.ToString());
            }

            [Obsolete("This one is going away")]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                return ShouldOverrideUrlLoadingGeneric(url);
            }

            /// <summary>
            /// Checks special URLs in order, and the first match wins. For example, a URL
            /// containing both "onw=1" and "/help/" opens in the external browser. Only URLs that
            /// reach the end are recorded as the reload target and loaded normally.
            /// </summary>
            private bool ShouldOverrideUrlLoadingGeneric(string url)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Webview client ShouldOverrideUrlLoading called with " + url);

                if (url.Contains("onw=1"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Opening URL " + url?.ToString() + " in browser");
                    Device.OpenUri(new Uri(url));
                    return true;
                }

                if (url.Contains("/error"))
                {
                    Regex urlRegEx = new Regex(@".*\/error$");
                    var match = urlRegEx.Match(url);
                    if (match.Success)
                    {
                        //This is actually the Envoy's real EMU error page
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy EMU page - nope!");
                        envoyWebViewRenderer.envoyWebViewPage.HandleErrorPageAppeared();
                        return true;
                    }
                }

                if (url.Contains("err_toomanysess"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Too many sessions - all kinds of nope!");
                    envoyWebViewRenderer.envoyWebViewPage.HandleTooManySessionsError();
                    return true;
                }

                //Special short circuit for anything containing this string
                if (url.Contains("toolkitarrayview/show"))
                {
                    envoyWebViewRenderer.envoyWebViewPage.ProcessViewInverterInArrayUrl(url?.ToString());
                    return true;
                }

                if (url.Contains("/help/"))
                {
                    envoyWebViewRenderer.envoyWebViewPage.ProcessHelpRequestUrl(url?.ToString());
                    return true;
                }

                if (url.Contains("showprofile"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Got showprofile");
                    envoyWebViewRenderer.envoyWebViewPage.ProcessPreviewProfileUrl(url?.ToString());
                    return true;
                }
                envoyWebViewRenderer.backboneReloadUrl = url;
                return false; // then it is not handled by default action
            }
        }

        /// <summary>
        /// The object exposed to page JavaScript as "JsObject". Android calls its
        /// [JavascriptInterface] methods on a thread other than the UI thread, which is why WebView
        /// and UI work is posted back to the main thread. The Export names, not the C# method
        /// names, are what the injected scripts call.
        /// </summary>
        public class MyJavaScriptInterface : Java.Lang.Object
        {
            EnvoyWebViewRenderer envoyWebViewRenderer;
            global::Android.App.Activity envoyWebViewActivity;
            /// <summary>
            /// Set by "stopPage". Every callback then returns early, except GetEnvoyReport, which
            /// still hands the page an empty "{}" report.
            /// </summary>
            public bool ignoreJava = false;

            public MyJavaScriptInterface(EnvoyWebViewRenderer renderer, global::Android.App.Activity pActivity)
            {
                envoyWebViewRenderer = renderer;
                envoyWebViewActivity = pActivity;
            }

            // Export this method so it can be called from JavaScript
            [Export("GetAjaxErrors")]
            [JavascriptInterface]
            public void GetAjaxErrors(string ajaxErrors)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetAjaxErrors - ignore java!");
                    return;
                }

                // Both AJAX errors and AJAX timeouts are passed to the same page method,
                // processAjaxTimeoutInfo.
                envoyWebViewRenderer.envoyWebViewPage.processAjaxTimeoutInfo(ajaxErrors);
            }

            // Export this method so it can be called from JavaScript
            [Export("GetAjaxTimeouts")]
            [JavascriptInterface]
            public void GetAjaxTimeouts(string ajaxTimeouts)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetAjaxTimeouts - ignore java!");
                    return;
                }

                envoyWebViewRenderer.envoyWebViewPage.processAjaxTimeoutInfo(ajaxTimeouts);
            }

            // Export this method so it can be called from JavaScript
            [Export("GetEnvoyReport")]
            [JavascriptInterface]
            public void GetEnvoyReport(string content)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetEnvoyReport - ignore java!");
                    envoyWebViewRenderer.envoyWebViewPage.setEnvoyReport("{}");
                    return;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetEnvoyReport");

                envoyWebViewRenderer.envoyWebViewPage.setEnvoyReport(content);
            }

            // Export this method so it can be called from JavaScript
            [Export("GetSessionIdCookie")]
            [JavascriptInterface]
            public void GetSessionIdCookie(string content)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetSessionIdCookie - ignore java!");
                    return;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetSessionIdCookie received");
                envoyWebViewRenderer.envoyWebViewPage.mySessionId = content;
            }

            [Export("ProcessEnvoyUIReadyResponse")]
            [JavascriptInterface]
            public void ProcessEnvoyUIReadyResponse(string content)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIReadyResponse - ignore java!");
                    return;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIReadyResponse running");
                bool readyResult = false;
                if (content != null)
                {
                    try
                    {
                        String job = content?.ToString();
                        if (!String.IsNullOrEmpty(job))
                        {
                            EnvoyWebJavaInterface.EnvoyUIReadyReply jsonResponse =
                                JsonConvert.DeserializeObject<EnvoyWebJavaInterface.EnvoyUIReadyReply>(job);
                            readyResult = jsonResponse.ready;
                            if (jsonResponse.interfaceNotAvailable)
                            {
                                //If the interface isn't available, we can just show the UI immediately
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIReadyResponse: Interface not available, show immediately.");
                            }
                        }
                    }
                    catch
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIReadyResponse: Went to catch code! Show immediately.");
                        readyResult = true;
                    }
                }

                if (!readyResult)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIReadyResponse: Waiting for Envoy UI to be ready....");
                    // Each not-ready reply schedules one more poll after 5000 ms. The time limit
                    // is checked before cancellation, so the 12th not-ready reply ends the wait
                    // even if a reload has cancelled the token. In that case
                    // endExtraWaitForEnvoyUIReady sees the cancelled token and does nothing.
                    Task task = new Task(async () =>
                    {
                        //Wait some number of ms...
                        await Task.Delay(ExtraWaitPollTimeInMs);

                        //Adjust the total time
                        envoyWebViewRenderer.totalExtraWaitTime += ExtraWaitPollTimeInMs;

                        //Now see if we've waited too long, in which case just continue anyway
                        if (envoyWebViewRenderer.totalExtraWaitTime >= ExtraWaitTotalTimeInMs)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ProcessEnvoyUIReadyResponse: Giving up waiting. Showing UI anyway!");
                            envoyWebViewRenderer.endExtraWaitForEnvoyUIReady();
                            return;
                        }

                        //Otherwise, schedule the next query against the Envoy UI so long as we weren't canceled
                        if (!envoyWebViewRenderer.waitForEnvoyUILoadTokenSource.IsCancellationRequested)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                envoyWebViewRenderer.GetEnvoyUIReady();
                            });
                        }
                    });
                    task.Start();

                } else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ProcessEnvoyUIReadyResponse: Ready!");
                    envoyWebViewRenderer.endExtraWaitForEnvoyUIReady();
                }
            }

            [Export("ProcessEnvoyUIGotAllResponses")]
            [JavascriptInterface]
            public void ProcessEnvoyUIGotAllResponses(string content)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIGotAllResponses - ignore java!");
                    return;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIGotAllResponses running");
                bool gotAllResponsesResult = false;
                if (content != null)
                {
                    try
                    {
                        String job = content?.ToString();
                        if (!String.IsNullOrEmpty(job))
                        {
                            EnvoyWebJavaInterface.EnvoyUIGotAllResponsesReply jsonResponse =
                                JsonConvert.DeserializeObject<EnvoyWebJavaInterface.EnvoyUIGotAllResponsesReply>(job);
                            gotAllResponsesResult = jsonResponse.ready;
                            if (jsonResponse.interfaceNotAvailable)
                            {
                                //If the interface isn't available, we can just say ready
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIGotAllResponses: Interface not available, show immediately.");
                                gotAllResponsesResult = true;
                            }
                        }
                    }
                    catch
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIGotAllResponses: Went to catch code! Just say ready.");
                        gotAllResponsesResult = true;
                    }
                }

                if (!gotAllResponsesResult)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessEnvoyUIGotAllResponses: Waiting for Envoy UI report to be generable....");
                    Task task = new Task(async () =>
                    {
                        //Wait some number of ms...
                        await Task.Delay(ExtraWaitPollTimeInMs);

                        //Adjust the total time
                        envoyWebViewRenderer.totalPollingReportGenerableWaitTime += ExtraWaitPollTimeInMs;

                        //Now see if we've waited too long, in which case just continue anyway
                        if (envoyWebViewRenderer.totalPollingReportGenerableWaitTime >= ExtraReportGenerableWaitTotalTimeInMs)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ProcessEnvoyUIGotAllResponses: Giving up waiting. Assuming report generable!");
                            envoyWebViewRenderer.envoyWebViewPage.reportCanBeGenerated = true;
                            return;
                        }

                        //Otherwise, schedule the next query against the Envoy UI so long as we weren't canceled
                        if (!envoyWebViewRenderer.waitForEnvoyReportGenerableTokenSource.IsCancellationRequested)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                envoyWebViewRenderer.GetEnvoyUIGotAllResponses();
                            });
                        }
                    });
                    task.Start();

                } else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ProcessEnvoyUIGotAllResponses: Ready!");
                    envoyWebViewRenderer.envoyWebViewPage.reportCanBeGenerated = true;
                }
            }

            [Export("PreviewEnvoyReport")]
            [JavascriptInterface]
            public void PreviewEnvoyProfile(string content)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript PreviewEnvoyProfile - ignore java!");
                    return;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript PreviewEnvoyProfile");
                String job = content.ToString().ToUpper();
                if ((!String.IsNullOrEmpty(job)) && job.Equals("LOADING"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "In progress of getting profile data");
                    Task task = new Task(async () =>
                    {
                        //Wait some number of ms...
                        await Task.Delay(1000);
                        if (envoyWebViewRenderer.wantProfileInfo)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                //Ask for content again
                                envoyWebViewRenderer.GetPreviewProfileContent();
                            });
                        }
                    });
                    task.Start();
                }
                else
                {
                    envoyWebViewRenderer.wantProfileInfo = false;
                    envoyWebViewRenderer.envoyWebViewPage.previewEnvoyProfile(content);
                }
            }

            [JavascriptInterface]
            [Export("GetErrorCounts")]
            public void GetErrorCounts(string errorCountsJson)
            {
                if (ignoreJava)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetErrorCounts - ignore java!");
                    return;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Javascript GetErrorCounts");
                // Posts to the activity's UI thread, because the page's error-count handling runs
                // on the bridge thread otherwise.
                envoyWebViewActivity.RunOnUiThread(() =>
                {
                    envoyWebViewRenderer.envoyWebViewPage.CheckBackboneErrorCounts(errorCountsJson);
                });
            }
        }
    }
}
