/*
 * Shows an Envoy report as HTML in a web view under a custom navigation bar with Email and Done
 * buttons. ViewDidLoad builds the web view, the bar with two placeholder buttons and a hidden
 * title label; ViewWillAppear installs the localized buttons, generates the full HTML and the body
 * from the page model and loads the body; ViewDidAppear shows the label and buttons and copies the
 * full HTML to the clipboard. Done slides the web view off to the right and sends a back press
 * through the home page. Email shows a short notice, opens the mail composer with the body as
 * HTML, and then runs Done.
 */
using System;
using System.Threading.Tasks;
using CoreGraphics;
using UIKit;
using MessageUI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ReportBuilders;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.Localization;

using Foundation;
using WebKit;
using Microsoft.AppCenter.Analytics;
using ObjCRuntime;

[assembly: ExportRenderer(typeof(EnvoyReportViewPage), typeof(EnvoyReportViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class EnvoyReportViewRenderer : PageRenderer
	{
		/// <summary>
		/// The full report HTML, used for the clipboard; htmlBody is what the web view and the mail
		/// body get.
		/// </summary>
		public string html;
		public string htmlBody; 
		EnvoyReportView page;

        UIWebView webView;
        UILabel label = null;

        UINavigationBar homeNavBar;
        /// <summary>
        /// Taken from the navigation controller's bar in ViewDidLoad; it sets the web view's top
        /// edge and the custom bar's height.
        /// </summary>
        private float navBarHeight;

        public override void ViewDidAppear(bool animated)
        {
			// Called when the view is shown again in the split view.
            base.ViewDidAppear(animated);

            // Hide the back button. We removed it in ViewDidLoad, but it still shows up for some reason...
            NavigationController.InteractivePopGestureRecognizer.Enabled = false;

			// The label is created hidden in ViewDidLoad and is shown here together with both
			// buttons.
			label.Hidden = false;
			((UIButton)homeNavBar.Items[0].RightBarButtonItems[0].CustomView).Hidden = false;
			((UIButton)homeNavBar.Items[0].RightBarButtonItems[1].CustomView).Hidden = false;

			Util.copyToClipboard(this.html);
		}

        public override void ViewWillAppear(bool animated)
        {
            base.ViewWillAppear(animated);

            // Set the text for the email and done buttons (localization)
			// Set button color.
            this.homeNavBar.Items[0].RightBarButtonItems[1].CustomView = new UIButton(new CGRect(0, 0, 80, 40));
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[1].CustomView).SetTitle(Resx.homePage.String("buttonDone"), UIControlState.Normal);
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[1].CustomView).TouchUpInside += (object sender, EventArgs e) => { 
				this.DoneButtonClicked(this.webView);
			};
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[1].CustomView).SetTitleColor(ColorPalette.EnlightenOrange, UIControlState.Normal);
   
			this.homeNavBar.Items[0].RightBarButtonItems[0].CustomView = new UIButton(new CGRect(0, 0, 90, 40));
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[0].CustomView).SetTitle(Resx.homePage.String("buttonEmail"), UIControlState.Normal);
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[0].CustomView).TouchUpInside += async (object sender, EventArgs e) => {
				this.EmailButtonClicked(this.webView);
			};
			((UIButton)this.homeNavBar.Items[0].RightBarButtonItems[0].CustomView).SetTitleColor(ColorPalette.EnlightenOrange, UIControlState.Normal);

            // We need to set the content of the webView when the view will appear.
			this.page = (EnvoyReportView)this.Element;
			// Both strings are regenerated on every appearance, so the clipboard and the web view
			// follow the current model.
			this.html = page.Model.generateHTML();
			this.htmlBody = page.Model.generateHTMLBody();

            // Load the htmlBody in the webView
            webView.LoadHtmlString(this.htmlBody, new NSUrl(""));
        }

        /// <summary>
        /// Animates for 0.3 seconds to a frame starting at the screen's right edge; on a 375 × 667
        /// screen that is (375, navBarHeight, 375, 603). The completion runs on the main thread and
        /// needs the page's parent to be a HomePage, or the casts throw.
        /// </summary>
        public void DoneButtonClicked(UIWebView web)
        {
			Analytics.TrackEvent("Envoy Report Hit Done");
		
            // Slide the webView off the screen to the right.
            CGRect bounds = UIScreen.MainScreen.Bounds;
            UIView.Animate(0.3, delegate
            {
                web.Frame = new CGRect(
                bounds.Right,
                this.navBarHeight,
                bounds.Width,
                bounds.Height - 64
            );
            }, delegate
            {
				// This should take us back to the home screen.
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					((HomePage)this.page.Parent).Children[0].ForceLayout();
					((HomePage)this.page.Parent).MainPage.SendBackButtonPressed();
                });

            });
		}

        /// <summary>
        /// Shows a spinner centered in the web view with ZPosition 1 so it sits above the content,
        /// and copies the full HTML to the clipboard. When mail can't be sent, those two steps are
        /// all that happens.
        /// </summary>
        public async void EmailButtonClicked(UIWebView web)
        {
			System.Diagnostics.Debug.WriteLine("\n********************SendEmail*********************\n");

            //Activity indicator.
            UIActivityIndicatorView activityIndicatorView = new UIActivityIndicatorView();
			CGRect bounds = web.Bounds;
			activityIndicatorView.Center = new CGPoint(
				bounds.Left + bounds.Width / 2,
				bounds.Top + bounds.Height / 2
			);
			activityIndicatorView.Layer.ZPosition = 1;
			web.Add(activityIndicatorView);
			activityIndicatorView.StartAnimating();

            // Add the html to the clipboard.
            Util.copyToClipboard(this.html);

			MFMailComposeViewController mailController;

			if (MFMailComposeViewController.CanSendMail)
			{
				UIAlertView s = new UIAlertView(
					Resx.homePage.String("sharingEmailTitle"),
					Resx.homePage.String("sharingEmail"),
					null)
				{
					BackgroundColor = UIColor.White,
				};

				s.Show();

				// Allow the alert to display for a little bit before hiding it.
				await Task.Delay(2000);
				// Closes the notice after the two-second delay so it doesn't cover the composer.
				s.DismissWithClickedButtonIndex(0, true);

                mailController = new MFMailComposeViewController();
				// The subject is the localized app name, a space and the localized report title,
				// the same text as the title label.
				mailController.SetSubject(Resx.homePage.String("appName") + " " + Resx.homePage.String("envoyReport"));
				mailController.SetMessageBody(this.htmlBody, true);

				nfloat width = UIScreen.MainScreen.Bounds.Width;

				mailController.ModalPresentationStyle = UIModalPresentationStyle.FormSheet;
				mailController.Finished += (object s1, MFComposeResultEventArgs args) =>
				{
					System.Diagnostics.Debug.WriteLine("Result: " + args.Result.ToString());

					// The key window's last subview is taken as the mail sheet overlay. The
					// composer to dismiss is the one that raised this event.
					UIView modalOverlay = UIApplication.SharedApplication.KeyWindow.Subviews[UIApplication.SharedApplication.KeyWindow.Subviews.Length - 1] as UIView;
					// Uses the composer that raised the event, falling back to the one captured
					// here.
					var controller = s1 as MFMailComposeViewController ?? mailController;
                    // A composer already being dismissed is left alone and the spinner only stops;
                    // otherwise the spinner is disposed once the dismissal finishes.
                    if (controller != null && !controller.IsBeingDismissed)
					{
                        System.Diagnostics.Debug.WriteLine("Email not sent. Dismissing");
						controller.DismissViewController(true, () =>
						{
							activityIndicatorView.Dispose();
						});
					}
					else {
						activityIndicatorView.StopAnimating();
					}


                    if (args.Result == MFMailComposeResult.Sent) Console.WriteLine("Email sent.");
					if (args.Error != null) Console.WriteLine(args.Error);
				};

				UIWindow window = UIApplication.SharedApplication.KeyWindow;
				UIViewController vc = window.RootViewController;

				// Finds the top-most presented controller, as the alert service does, because the
				// composer must be presented from a controller that is not already presenting.
				while (vc.PresentedViewController != null)
				{
					vc = vc.PresentedViewController;
				}

				// A local function can be called before its declaration, and mailController is
				// definitely assigned here because the call sits inside the CanSendMail branch.
				final(vc);
			}

            // Any exception from presenting is caught and written to debug output. Done runs only
            // after the composer is on screen, so the report slides away behind it.
            async void final(UIViewController vc) {

                try
                {
					await vc.PresentViewControllerAsync(mailController, true);

					mailController.ModalInPopover = false;
					this.DoneButtonClicked(web);

				}
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
            }
        }

        public override void ViewDidLoad()
        {
			base.ViewDidLoad();

			// Hide back button for now
			NavigationController.InteractivePopGestureRecognizer.Enabled = false;

            // Set height of navBar
			this.navBarHeight = this.NavigationController.NavigationBar.Frame.Height;

			// Set background color of nav bar
			this.NavigationController.NavigationBar.BarTintColor = ColorPalette.DarkGray;

			UIView view = new UIView(UIScreen.MainScreen.Bounds);
            // Replaces the page's view with a new full-screen view, so everything added below goes
            // onto it.
            this.View = view;

			// The frame is whole numbers for width and height, sized from the new view and sitting
			// below the bar: a 667-point view with a 44-point bar gives a height of 623.
			this.webView = new UIWebView(new CGRect(
                0, this.navBarHeight, Convert.ToUInt16(view.Bounds.Width),
                Convert.ToUInt16(view.Bounds.Height - this.navBarHeight))
            );

            view.Add(webView);

            // Create the navBar
            homeNavBar = new UINavigationBar(new CGRect(
                0, 20, 
                base.View.Frame.Width, this.navBarHeight
            ));

			// The bar is placed 20 points down, with the same height as the navigation
			// controller's bar.
			homeNavBar.BarTintColor = ColorPalette.DarkGray;
			// Each channel divided by 255 gives UIColor's 0–1 range; for example 158 / 255 ≈ 0.62.
			homeNavBar.TintColor = new UIColor(red: 255 / 255.0f, green: 158 / 255.0f, blue: 27 / 255.0f, alpha: 1.0f);

			var navItem = new UINavigationItem();
			// Two placeholder items so ViewWillAppear and ViewDidAppear can index [0] and [1];
			// those calls fail if there are fewer.
			navItem.RightBarButtonItems = new UIBarButtonItem[] {
				new UIBarButtonItem {
					CustomView = new UIButton(new CGRect(0,0,80,40)),
				},
				new UIBarButtonItem {
					CustomView = new UIButton(new CGRect(0,0,90,40)),
				},
			};
            
			homeNavBar.Items = new UINavigationItem[] { navItem };

			// Create the text for the title
			label = new UILabel(new CGRect(0,0, this.homeNavBar.Frame.Width - 80 * 2 - 6, this.navBarHeight));
            
			// The label's width leaves room for two 80-point buttons and 6 more points: a
			// 375-point bar gives 375 − 160 − 6 = 209.
			label.Text = Resx.homePage.String("appName") + " " + Resx.homePage.String("envoyReport");
            label.TextColor = ColorPalette.OrangeButton;
			label.TextAlignment = UITextAlignment.Center;
			label.Hidden = true;

            this.View.Add(label);
            this.View.Add(this.homeNavBar);

            // Order of adding the subviews matters. The homeNavBar needs to come on top of the webView, so call this.View.Add(this.homeNavBar) last
		}


    }
}
