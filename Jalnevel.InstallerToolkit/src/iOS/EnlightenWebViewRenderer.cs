/*
 * Hosts a WKWebView in a page renderer for an EnlightenWebView page and watches where the web view
 * navigates. ViewDidLoad builds the web view and a spinner. ViewDidAppear hooks the page's back
 * and leaving callbacks and runs a login that was asked for before the view appeared;
 * ViewWillDisappear and Dispose undo the page-side state. The navigation delegate methods read
 * each URL: the inverter summary page ends the logging-in state and starts two API fetches, while
 * a login page or a list page with state details tries to open the battery builder. That step
 * reads and writes shared Global flags, and builderIsShowing allows one builder at a time until
 * OnWeAreBack resets it.
 */
using System;

using CoreGraphics;
using Foundation;
using WebKit;

using UIKit;

using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Plugin.Vibrate;

using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer (typeof (EnlightenWebView), typeof (EnlightenWebViewRenderer))]

namespace Jalnevel.InstallerToolkit.iOS {
    /// <summary>
    /// The renderer is its own WKWebView navigation delegate, so WebKit calls the two Export-ed
    /// methods below through the selectors named in their attributes.
    /// </summary>
    public class EnlightenWebViewRenderer : PageRenderer, IWKNavigationDelegate { 
		public static UILabel pageStatus;

		/// <summary>
		/// Typed as UIView but created as a WKWebView in ViewDidLoad; LoginToEnlighten casts it
		/// back, and that cast gives null before ViewDidLoad has run.
		/// </summary>
		UIView webView;
		UIActivityIndicatorView activityIndicator;
        EnlightenWebView page;

		/// <summary>
		/// Callers set this before the view appears; ViewDidAppear clears it first and then logs
		/// in, so each request starts one login.
		/// </summary>
		public bool wantToLogIn = false;
		public bool wantToShowMainPage = false;

		/// <summary>
		/// Copied from page.Url once in ViewDidLoad, so a later change to the page's Url does not
		/// change the login address.
		/// </summary>
		String loginUrl = "";
        /// <summary>
        /// Every use is null-conditional, so login state can be ended whether or not a token source
        /// exists.
        /// </summary>
        System.Threading.CancellationTokenSource loggingInTokenSource;

        /// <summary>
        /// Blocks showBatteryBuilder from opening a second builder; only OnWeAreBack sets it back
        /// to false.
        /// </summary>
        public bool builderIsShowing = false;

        public override void ViewDidAppear(bool animated) {
            base.ViewDidAppear(animated);
            SetNeedsStatusBarAppearanceUpdate();
            // The page's callbacks are hooked again on each appearance and cleared in Dispose, so
            // the page stops calling into this renderer once it is disposed.
            page.weAreBackAction = OnWeAreBack;
            page.weAreLeavingAction = OnWeAreLeaving;

            Global.iOSHideStatusBar = false;
            if (wantToLogIn) {
                wantToLogIn = false;
                LoginToEnlighten();
            }

        }

        public override void ViewWillAppear(bool animated) {
            base.ViewWillAppear(animated);
            // The navigation bar stays hidden while the web view shows; ViewWillDisappear shows it
            // again.
            NavigationController.SetNavigationBarHidden(true, false);
            Global.iOSShowingWebView = true;
        }

        public override void ViewWillUnload() {
            base.ViewWillUnload();
        }

        public override void ViewWillDisappear(bool animated) {
            base.ViewWillDisappear(animated);
            NavigationController.SetNavigationBarHidden(false, false);
            Global.iOSShowingWebView = false;

            // Leaving the view ends any login in progress, so a login does not carry over to the
            // next appearance.
            page.loggingIn = false;
            loggingInTokenSource?.Cancel();
        }

        public override void ViewDidLoad() {
            base.ViewDidLoad();

            // The page field is set here, so the lifecycle and delegate methods that read page
            // expect ViewDidLoad to have run first.
            page = (EnlightenWebView)Element;
			loginUrl = page.Url;

            var webConfiguration = new WebKit.WKWebViewConfiguration {
                DataDetectorTypes = WKDataDetectorTypes.None
            };

            this.NavigationController.NavigationBar.Hidden = true;

            this.webView = new WKWebView(View.Frame, webConfiguration) {
                NavigationDelegate = this
            };

			// Centres a 64 by 64 frame on the screen; on a 375 by 667 screen, Y = 333.5 - 32 =
			// 301.5 and X = 0 + 187.5 - 32 = 155.5.
			var activityFrame = UIScreen.MainScreen.Bounds;
			activityFrame.Y = activityFrame.Height / 2 - 32;
			activityFrame.X = activityFrame.X + (activityFrame.Width / 2) - 32;
			activityFrame.Size = new CGSize ( 64, 64 );

			activityIndicator = new UIActivityIndicatorView ( activityFrame );
			activityIndicator.Color = UIColor.DarkGray;
			// The 2x scale is applied about the view's centre, so the spinner draws at 128 by 128
			// and stays centred.
			activityIndicator.Transform = CoreGraphics.CGAffineTransform.MakeScale ( 2, 2 );
			View.AddSubview ( activityIndicator );

			// Added after the indicator, so the web view is drawn above it.
			this.View.AddSubview(this.webView);
        }

		public void updateStatus ( String statusText ) {
		}

		/// <summary>
		/// Detaches the page's callbacks and cancels login before base disposal; page is read
		/// without a null check here.
		/// </summary>
		protected override void Dispose(bool disposing) {
            if (this.webView != null)
            {
                this.webView.Dispose();
            }

            page.weAreBackAction = null;
            page.weAreLeavingAction = null;
            page = null;
            pageStatus = null;
            activityIndicator = null;
            webView = null;

            loginUrl = null;
            loggingInTokenSource?.Cancel();
            loggingInTokenSource = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns early when a builder is already showing, Global.iOSAugie is null, the current
        /// toolkit page id is _ToolkitRootMenu or _ScanView, build-battery mode is on, or a
        /// ScanView is on top of the navigation stack; otherwise it opens a new BatteryBuilder.
        /// </summary>
        void showBatteryBuilder() {
            if (builderIsShowing || Global.iOSAugie == null) {
                return;
            }

            // Only the shared reference is dropped; nothing else is done to the loading view.
            if (Global.iOSLoadingView != null) {
                Global.iOSLoadingView = null;
            }

			Console.WriteLine ( "SHOW should be HIDDEN " + Global.iOSInBuildBatteryMode );
			Console.WriteLine ( "SHOW should be HIDDEN2 " + Global.iOSToolkitPage?.Id );
			Console.WriteLine ( "SHOW should be HIDDEN3 " + Global.iOSToolkitPage?.IsVisible );

			if ( Global.iOSToolkitPage?.Id == "_ToolkitRootMenu" ) { 
				return;
			}

			if ( Global.iOSToolkitPage?.Id == "_ScanView" ) { 
				return;
			}

			//If we come here and it is still in batteryMode, don't show it.

			if ( Global.iOSInBuildBatteryMode ) {
				
				return;
			}
			  
            // Null when there is no toolkit page, which the check below allows for.
            var list = Global.iOSToolkitPage?.Navigation.NavigationStack;

            if ( list != null && list.Count > 0 && list[list.Count-1] is ScanView ) {
                return;
            }

			//This is the ONLY time we deinit Augie.
			Global.iOSAugieLoaded = false;
            // Set before navigating, so any later call returns early until OnWeAreBack clears it.
            builderIsShowing = true;
            if (Global.iOSToolkitPage != null) {
                if (Global.iOSToolkitPage is CustomNavigationPage) {
                    // This local page hides the renderer's page field inside this block.
                    CustomNavigationPage page = (CustomNavigationPage)Global.iOSToolkitPage;
                    if (page.CurrentPage != null) {
                        // A tab switch happens only when there is a current page; when CurrentPage
                        // is null nothing is shown, yet builderIsShowing is already true.
                        page.SwitchTabs(new BatteryBuilder(new BatteryBuilderViewModel(), BatteryBuilderPage.buildBatteryPage));
                    }
                } else {
                    // PushAsync is not awaited, so this method returns before the push finishes.
                    Global.iOSToolkitPage.Navigation.PushAsync(new BatteryBuilder(new BatteryBuilderViewModel(), BatteryBuilderPage.buildBatteryPage));
                }
            } else {
                // Fallback when no toolkit page is recorded globally.
                MainViewController.toolkitPage.Navigation.PushAsync(new BatteryBuilder(new BatteryBuilderViewModel(), BatteryBuilderPage.buildBatteryPage));
            }
        }

		/// <summary>
		/// User wants to log in to enlighten
		/// </summary>
		void LoginToEnlighten () {
			// The logging-in flag is set before the load is queued; LoadRequest returns at once,
			// so forgetCredentials runs before the login page has loaded.
			Console.WriteLine ( "we are logging in!" );
            page.loggingIn = true;
            (this.webView as WKWebView)?.LoadRequest ( new NSUrlRequest ( new NSUrl ( loginUrl ) ) );
            page.forgetCredentials();

        }

        /// <summary>
        /// Matches the URL lower-cased, so ".../Inverter_Summary.jsp" counts too; the two fetches
        /// are started without being awaited.
        /// </summary>
        [Export ( "webView:didFinishNavigation:" )]
		public async void DidFinishNavigation ( WKWebView webView, WKNavigation navigation ) {
			Console.WriteLine ( webView.Url );

			String url = webView.Url.ToString();

			if (url.ToLower().Contains("inverter_summary.jsp")) {
	            page.loggingIn = false;
	            loggingInTokenSource?.Cancel();

	            EnlightenAPI.getWeatherFromEnlightenAsync();
				EnlightenAPI.getNmiCodeFromEnlightenAsync();
			}
		}
		
		/// <summary>
		/// Every navigation is allowed; each path calls decisionHandler exactly once, as WebKit
		/// needs before it can go on.
		/// </summary>
		[Export ( "webView:decidePolicyForNavigationAction:decisionHandler:" )]
		public void DecidePolicy ( WKWebView webView, WKNavigationAction navigationAction, Action <WKNavigationActionPolicy> decisionHandler ) {
			var actionPolicy = WKNavigationActionPolicy.Allow;
			
			Console.WriteLine("wasShown = " + page.wasShown);
            // Only when wasShown is exactly 1: it becomes 2 and the navigation is allowed with no
            // other checks, so later navigations go through the checks below.
            if (page.wasShown == 1)
            {
                page.wasShown++;
                decisionHandler ( actionPolicy );
                return;
            }
            // Any navigation past that first pass ends the logging-in state.
            if (page.loggingIn)
            {
                page.loggingIn = false;
                loggingInTokenSource?.Cancel();
            }

			var url = navigationAction.Request.Url.ToString ();

				// && binds tighter than ||, so this is login.jsp, or a battery or inverter list
				// URL that also holds "state" or "MISSING_DETAILS"; e.g.
				// "battery_list.jsp?state=1" matches and a bare "inverter_list.jsp" does not.
				// Unlike DidFinishNavigation, this test is case-sensitive.
				if (url.Contains ( "login.jsp" ) || 
					(url.Contains ( "battery_list.jsp" ) || url.Contains ( "inverter_list.jsp" ) ) && (url.Contains ( "state" ) || url.Contains ( "MISSING_DETAILS" ))) {
					Console.WriteLine ( "wangnt to show mainpage" ); 
					wantToShowMainPage = true;
					showBatteryBuilder();
				}
			
			Console.WriteLine ( "do we have a URL? " + url );

			if ( url != null  && url.Length > 0) {
				Console.WriteLine ( "We are headed for " + url );
			}
			
			decisionHandler ( actionPolicy );
		}
        
        /// <summary>
        /// Lets showBatteryBuilder run again. A toolkit page with id "doneRoot" gets the navigation
        /// bar back; any other keeps it hidden and gets 20 points of top padding.
        /// </summary>
        void OnWeAreBack(EnlightenWebView sender) {
            builderIsShowing = false;

            if (Global.iOSToolkitPage?.Id == "doneRoot") {
                NavigationController.SetNavigationBarHidden(false, false);
            } else {
                NavigationController.SetNavigationBarHidden(true, false);
                if (Global.iOSToolkitPage != null)
                    Global.iOSToolkitPage.Padding = new Thickness(0, 20, 0, 0);
            }
        }
        /// <summary>
        /// Hides the web view without removing or disposing it.
        /// </summary>
        void OnWeAreLeaving(EnlightenWebView sender) {
            webView.Hidden = true;
            Console.WriteLine("The WebView thinks this is about the wrong page");
        }

        /// <summary>
        /// The page's stopLoading flag is set only when the user answers Yes.
        /// </summary>
        async void ShowLoadingActivity () {
			bool showIt = await Global.DisplayAlert("Loading cancelation", "Cancel loading?", "Yes", "No");

            if (showIt)
            {
                page.stopLoading = true;
            }
		}
		
		void HideLoadingActivity () {

		}
    }
}
