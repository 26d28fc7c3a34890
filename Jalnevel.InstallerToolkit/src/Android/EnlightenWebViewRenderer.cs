/*
 * Hosts an Android WebView inside a Xamarin.Forms page renderer. It fills in and submits a web
 * login form, then loads the page's enlUrl. OnElementChanged inflates the layout and attaches a
 * WebViewClient subclass. It also clears the cache, history and cookies, then starts a background
 * credential check before loading the login page. The client advances through the pages using the
 * renderer's wantToLogIn and wantToShowMainPage flags, and it calls Done on the Forms page when it
 * sees a logout or login URL or a navigation away from the builder page. Renderer and client share
 * the renderer's fields, and MessagingCenter messages stop the page or move back and forward in
 * its history.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.View;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Jalnevel.InstallerToolkit.Android;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    internal class EnlightenWebViewRenderer : PageRenderer
    {
        /// <summary>
        /// Every callback reads or writes the owning renderer's fields through
        /// enlightenWebViewRenderer, so that property must be set before the client is attached to
        /// the WebView, as OnElementChanged does.
        /// </summary>
        class MyWebViewClient : WebViewClient
        {
            public EnlightenWebView WebPage { get; set; }
            public EnlightenWebViewRenderer enlightenWebViewRenderer { get; set; }

            /// <summary>
            /// Errors are acted on only while pageShowing is true, which OnDetachedFromWindow
            /// clears. A main-frame host lookup failure tells the page and blanks the web view.
            /// </summary>
            public override void OnReceivedError(global::Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnReceivedError " + error.ErrorCode.ToString());
                if (enlightenWebViewRenderer.pageShowing)
                {
                    if (error.ErrorCode == ClientError.HostLookup && request.IsForMainFrame)
                    {
                        enlightenWebViewRenderer.enlightenWebViewPage.HandleErrorPageAppeared();
                        enlightenWebViewRenderer.nativeWebView.LoadUrl("about:blank");
                    }
                    base.OnReceivedError(view, request, error);
                }
            }
            /// <summary>
            /// Both overloads go through one routine so old and new WebView callbacks behave the
            /// same; returning true keeps the WebView from loading the URL itself.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, IWebResourceRequest request)
            {
                return ShouldOverrideUrlLoadingGeneric(request.Url.ToString());
            }
            // There are TWO ShouldOverrideUrlLoading functions in the interface, one deprecated.
            [System.Obsolete("This one is going away")]
            public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, string url)
            {
                return ShouldOverrideUrlLoadingGeneric(url);
            }
            /// <summary>
            /// The checks run in order and the first match wins. Example: a URL with "logout" calls
            /// Done and returns false, so the WebView still loads it. A "tel:" URL opens the
            /// dialer, and a URL with "onw=1" opens the external browser; both return true, so the
            /// WebView does not load them.
            /// </summary>
            bool ShouldOverrideUrlLoadingGeneric(string url)
            {
                string checkPrefix = url;
                // Only the first 100 characters go to the log; a 250-character URL is logged as
                // its first 100.
                if (checkPrefix.Length > 100) checkPrefix = checkPrefix.Substring(0, 100);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Webview client ShouldOverrideUrlLoading called with " + checkPrefix);
                if (url.ToString().StartsWith("tel:"))
                {
                    // ActionDial opens the dialer with the number filled in; it does not place the
                    // call.
                    Forms.Context.StartActivity(new Intent(Intent.ActionDial, global::Android.Net.Uri.Parse(url)));
                    return true;
                }
                if (url.Contains("logout"))
                {
                    enlightenWebViewRenderer.enlightenWebViewPage.Done().IgnoreResult();
                    return false;
                }
                // to open properly on Android (don't know how to turn this file
                // into a Mime type Android is gonna be okay with
                if (url.Contains("onw=1"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Opening URL " + checkPrefix + " in browser");
                    Xamarin.Forms.Device.OpenUri(new Uri(url));
                    return true;
                }
                // The web view only becomes Visible in stopProgressBar, so the hidden login
                // navigation during startup never triggers Done here.
                if (url.Contains("login") && enlightenWebViewRenderer.nativeWebView.Visibility == ViewStates.Visible)
                {
                    enlightenWebViewRenderer.enlightenWebViewPage.Done().IgnoreResult();
                }
                // Show page load progress bar unless enlight page is already done.
                if (enlightenWebViewRenderer.nativeWebView.Visibility == ViewStates.Visible)
                {
                    enlightenWebViewRenderer.pageLoadProgess.Visibility = ViewStates.Visible;
                }
                return false;
            }
            /// <summary>
            /// Tracks the builder page. Example: URLs login, builder, builder/step2, summary. The
            /// first builder URL sets builderIsShowing, builder/step2 changes nothing, and summary
            /// calls Done.
            /// </summary>
            public override void OnPageStarted(global::Android.Webkit.WebView view, string url, global::Android.Graphics.Bitmap bitmap)
            {
                string checkPrefix = url;
                if (checkPrefix.Length > 100) checkPrefix = checkPrefix.Substring(0, 100);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnPageStarted " + checkPrefix);
                base.OnPageStarted(view, url, bitmap);

                // Returning early skips builder tracking and the progress bar for a login URL once
                // the web view is showing.
                if (url.Contains("login") && enlightenWebViewRenderer.nativeWebView.Visibility == ViewStates.Visible)
                {
                    enlightenWebViewRenderer.enlightenWebViewPage.Done().IgnoreResult();
                    return;
                }
                // these conditions give us logic for considering a page done.
                // once we've seen builder, when we see it again we may consider this page done. 
                if (!enlightenWebViewRenderer.builderIsShowing)
                {
                    if (url.Contains("builder"))
                        enlightenWebViewRenderer.builderIsShowing = true;
                }
                else
                {
                    if (!url.Contains("builder"))
                    {
                        enlightenWebViewRenderer.enlightenWebViewPage.Done().IgnoreResult();
                    }
                }
                // Show page load progress bar unless enlight page is already done.
                if (enlightenWebViewRenderer.nativeWebView.Visibility == ViewStates.Visible)
                {
                    enlightenWebViewRenderer.pageLoadProgess.Visibility = ViewStates.Visible;
                }
            }
            /// <summary>
            /// Each finished load stops the page's load timeout and then takes one step. The first
            /// finish submits the login form and the second loads the builder page. Later finishes
            /// hide the status overlay after a one-second delay.
            /// </summary>
            public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
            {
                string checkPrefix = url;
                if (checkPrefix.Length > 100) checkPrefix = checkPrefix.Substring(0, 100);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnPageFinished " + checkPrefix);
                base.OnPageFinished(view, url);

                this.enlightenWebViewRenderer.enlightenWebViewPage.stopLoadTimeout();
                // Make sure logging in happens first.

                if (enlightenWebViewRenderer.wantToLogIn)
                {
                    enlightenWebViewRenderer.wantToLogIn = false;
                    enlightenWebViewRenderer.LoginToEnlighten();
                }
                else if(enlightenWebViewRenderer.wantToShowMainPage)
                {
                    enlightenWebViewRenderer.wantToShowMainPage = false;
                    enlightenWebViewRenderer.loadEnlightenBatteryBuilderPage();
                }
                else
                {
                    // One second of showing the builder page before hiding progress bar
                    // otherwise user wonders if login failed, and the page will continue
                    // to talk to the cloud for a bit longer until presumably things quiesce.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(1000);
                        enlightenWebViewRenderer.stopProgressBar();
                    });
                }
                // You can turn off the web view progress bar if it was on.
                // You can't turn off the status progress bar till we get to page 3.
                enlightenWebViewRenderer.pageLoadProgess.Visibility = ViewStates.Invisible;
            }
        }
        /// <summary>
        /// Registered with the page's JavaScript under the name "JsObject"; the stopPage message
        /// sets ignoreJava.
        /// </summary>
        public class MyJavaScriptInterface : Java.Lang.Object
        {
            public bool ignoreJava;
            public MyJavaScriptInterface(EnlightenWebViewRenderer renderer, global::Android.App.Activity pActivity)
            {
            }
        }
        void loadEnlightenLoginPage()
        {
            // Builds the login URL from the configured base URL plus the device locale and the
            // mobile and toolkit query flags.
            String urlString = Configuration.Instance.GetEnlightenWebUrl() + "/login?locale=" + Configuration.Instance.deviceLocaleCode + "&mobile=1&toolkit=1";
            nativeWebView.LoadUrl(urlString);
        }
        void loadEnlightenBatteryBuilderPage()
        {
            // The target page comes from the Forms element's enlUrl.
            nativeWebView.LoadUrl(enlightenWebViewPage.enlUrl);
        }
        private EnlightenWebViewRenderer.MyWebViewClient webClient;
        private EnlightenWebViewRenderer.MyJavaScriptInterface JSInterface;
        private global::Android.Views.View view;
        public global::Android.Webkit.WebView nativeWebView;
        public global::Android.Widget.ProgressBar pageLoadProgess;
        public global::Android.Widget.TextView webViewStatus;
        public global::Android.Widget.LinearLayout statusLayout;

        private EnlightenWebView enlightenWebViewPage;

        /// <summary>
        /// Set by the stopPage message; LoginToEnlighten checks it and skips injecting credentials.
        /// </summary>
        private bool pageStopped;
        private System.Threading.CancellationTokenSource loggingInTokenSource;

        /// <summary>
        /// Cleared by OnPageFinished once the builder page load has been issued.
        /// </summary>
        public bool wantToShowMainPage;
        /// <summary>
        /// Once set by a builder URL, a later non-builder URL in OnPageStarted calls Done.
        /// </summary>
        public bool builderIsShowing;
        public static System.Net.CookieContainer CookieContainer = new System.Net.CookieContainer();

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }

        /// <summary>
        /// Sets up the native view for the new element. The client is constructed with this
        /// renderer before SetWebViewClient is called, so the callbacks always find their owner.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Page> e)
        {
            base.OnElementChanged(e);
            this.enlightenWebViewPage = e.NewElement as EnlightenWebView;

            var activity = this.Context as global::Android.App.Activity;

            this.JSInterface = new EnlightenWebViewRenderer.MyJavaScriptInterface(this, activity);
            this.webClient = new EnlightenWebViewRenderer.MyWebViewClient
            {
                WebPage = this.enlightenWebViewPage,
                enlightenWebViewRenderer = this
            };
            // Goes back in the WebView history only when there is history; otherwise the back
            // event does nothing here.
            this.enlightenWebViewPage.backHandler += (Sender, backEvent) =>
            {
                if (nativeWebView.CanGoBack())
                {
                    nativeWebView.GoBack();
                }
            };
            // Both flags start true so the first two OnPageFinished calls perform login and then
            // the main page load, in that order.
            wantToLogIn = true;
            wantToShowMainPage = true;
            LayoutInflater layoutInflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
            this.view = layoutInflater.Inflate(Resource.Layout.EnlightenWebView, null, false);
            nativeWebView = view.FindViewById<global::Android.Webkit.WebView>(Resource.Id.EnlightenWebView);
            pageLoadProgess = view.FindViewById<global::Android.Widget.ProgressBar>(Resource.Id.webViewProgressBar);
            webViewStatus = view.FindViewById<TextView>(Resource.Id.status_text);
            statusLayout = view.FindViewById<LinearLayout>(Resource.Id.progress_layout);
            webViewStatus.Text = enlightenWebViewPage.statusMsg;

            this.nativeWebView.Settings.JavaScriptEnabled = true;
            this.nativeWebView.AddJavascriptInterface(this.JSInterface, "JsObject");
            this.nativeWebView.SetWebViewClient(this.webClient);
            // Clearing the cache (including disk files), the history and all cookies means each
            // new element starts without an earlier session.
            this.nativeWebView.ClearCache(true);
            this.nativeWebView.ClearHistory();
            // hiding webview until finished loading.
            nativeWebView.Visibility = ViewStates.Invisible;
            pageLoadProgess.Visibility = ViewStates.Invisible;
            // now we clear session cookies, set list file to be able to accept cookies
            var cookieManager = CookieManager.Instance;
            cookieManager.SetAcceptCookie(true);
            cookieManager.RemoveAllCookie();
            // AdjustResize shrinks the window when the soft keyboard opens, so form fields stay on
            // screen.
            activity.Window.SetSoftInputMode(SoftInput.AdjustResize);
            this.AddView(view);

            // The Task runs the async lambda on the thread pool. It counts as finished at the
            // lambda's first await, so its completion does not mean the check is done. Work that
            // touches views is sent back through BeginInvokeOnMainThread.
            var loadErrorTask = new Task(async () =>
            {
                // The timeout is paused during the credential check. A failed check ends the page;
                // a successful one restarts the timeout before the login page loads.
                this.enlightenWebViewPage.stopLoadTimeout();
                if (await this.enlightenWebViewPage.VerifyEnlUsernameAndPassword() == false)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.enlightenWebViewPage.stopLoadTimeout();
                        this.enlightenWebViewPage.Done().IgnoreResult();
                    });
                }
                else
                {
                    this.enlightenWebViewPage.startLoadTimeout();
                    // Start up main operations in the main thread
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        loadEnlightenLoginPage();
                    });
                }
            });
            loadErrorTask.Start();

            // After stopPage the native WebView is disposed, and a pending LoginToEnlighten
            // returns without injecting anything.
            Xamarin.Forms.MessagingCenter.Subscribe<EnlightenWebView>(this, "stopPage", (sender) =>
            {
                pageStopped = true;
                JSInterface.ignoreJava = true;
                nativeWebView.Dispose();
            });
            Xamarin.Forms.MessagingCenter.Subscribe<EnlightenWebView>(this, "backPage", (sender) =>
            {
                // Back and forward only act once the web view has been made visible by
                // stopProgressBar.
                if (nativeWebView.CanGoBack() && nativeWebView.Visibility == ViewStates.Visible) {
                    nativeWebView.GoBack();
                }
            });
            Xamarin.Forms.MessagingCenter.Subscribe<EnlightenWebView>(this, "forwardPage", (sender) =>
            {
                if (nativeWebView.CanGoForward() && nativeWebView.Visibility == ViewStates.Visible)
                {
                    nativeWebView.GoForward();
                }
            });
        }
        /// <summary>
        /// Starts true and is cleared on detach, which makes OnReceivedError ignore later errors.
        /// </summary>
        private bool pageShowing = true;
        public bool wantToLogIn = true;

        /// <summary>
        /// Detaching removes the stopPage subscription, clears pageShowing and cancels the login
        /// token source if one exists and is not already cancelled.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            MessagingCenter.Unsubscribe<EnlightenWebView>(this, "stopPage");
            pageShowing = false;

            if (loggingInTokenSource != null && !loggingInTokenSource.IsCancellationRequested)
            {
                loggingInTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Fills the form by loading a javascript: URL into the current page. It relies on elements
        /// with ids user_email and user_password and on the first form's submit control.
        /// </summary>
        public void LoginToEnlighten()
        {
            if (pageStopped)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToEnlighten - page stopped not doing");

                if (loggingInTokenSource != null && !loggingInTokenSource.IsCancellationRequested)
                {
                    loggingInTokenSource.Cancel();
                }

                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToEnlighten: " + this.nativeWebView);
            // SerializeObject turns each credential into a quoted, escaped JavaScript string
            // literal, so a password like a"b becomes "a\"b" and does not break the script.
            this.nativeWebView.LoadUrl(@"javascript:( function () {"
               + "document.getElementById('user_email').value = " + JsonConvert.SerializeObject(Configuration.Instance.GetLoginUserName()) + ";"
               + "document.getElementById('user_password').value = " + JsonConvert.SerializeObject(Configuration.Instance.GetLoginPassword()) + ";"
               + "document.forms[0].submit.click(); }) ()");
        }

        /// <summary>
        /// Measures the inflated view at exactly the renderer's size and places it at 0,0 inside
        /// the renderer. Example: l=0, r=1080, t=200, b=1920 gives a 1080 by 1720 layout.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Webview on Layout called");
            base.OnLayout(changed, l, t, r, b);
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);
            this.view.Measure(msw, msh);
            this.view.Layout(0, 0, r - l, b - t);
        }
        /// <summary>
        /// Hides the status overlay and reveals the web view, which turns on the visibility-gated
        /// checks in the client and the back and forward handlers. Any exception from either
        /// assignment is swallowed.
        /// </summary>
        public void stopProgressBar()
        {
            try {
                statusLayout.Visibility = ViewStates.Invisible;
                nativeWebView.Visibility = ViewStates.Visible;
            }
            catch { }
        }
    }
}
