using System;
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.DataAccess;
using Jalnevel.InstallerToolkit.Services;
using Jalnevel.InstallerToolkit.Views;
using Foundation;
using Microsoft.AppCenter.Analytics;

using UIKit;
using Xamarin;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;

namespace Jalnevel.InstallerToolkit.iOS
{
    // The UIApplicationDelegate for the application. This class is responsible for launching the
    // User Interface of the application, as well as listening (and optionally responding) to
    // application events from iOS.
    [Register("AppDelegate")]
    public class AppDelegate : FormsApplicationDelegate
    {
        /// <summary>
        /// Holds the completion handler iOS passes for a background URL session, which must be
        /// called once that session's events are handled.
        /// </summary>
        private Action backgroundSessionCompletionHandler;
        public Action BackgroundSessionCompletionHandler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                backgroundSessionCompletionHandler = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnActivated(UIApplication application)
        {
            // This runs on every activation and adds a new handler each time, so the StyleId copy
            // happens once per activation.
            Forms.ViewInitialized += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.View.StyleId))
                {
                    // Exposes the Forms StyleId as the native accessibility identifier so UI tests
                    // can locate the view.
                    e.NativeView.AccessibilityIdentifier = e.View.StyleId;
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnResignActivation(UIApplication application)
        {
            // Invoked when the application is about to move from active to inactive state.
            // This can occur for certain types of temporary interruptions (such as an incoming phone call or SMS message)
            // or when the user quits the application and it begins the transition to the background state.
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DidEnterBackground(UIApplication application)
        {
            // Use this method to release shared resources, save user data, invalidate timers and store the application state.
            // If your application supports background exection this method is called instead of WillTerminate when the user quits.
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WillEnterForeground(UIApplication application)
        {
            // Called as part of the transition from background to active state.
            // Here you can undo many of the changes made on entering the background.
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WillTerminate(UIApplication application)
        {
            // Called when the application is about to terminate. Save data, if needed. See also DidEnterBackground.
        }

        /// <summary>
        /// The order matters: HandleUpdateChoice casts the chosen button index, so 0 is OK and 1 is
        /// Update.
        /// </summary>
        enum UpdateAnswer
        {
            OK,
            Update
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleUpdateChoice(int answer)
        {
            // An index outside 0 or 1 matches no case and does nothing.
            switch ((UpdateAnswer)answer)
            {
                case UpdateAnswer.OK: break;
                case UpdateAnswer.Update:
                    {
                        var url = new NSUrl("itms-apps://itunes.apple.com/app/idYOUR_APP_STORE_ID");
                        UIApplication.SharedApplication.OpenUrl(url);
                        break;
                    }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void HandleEventsForBackgroundUrl(UIApplication application, string sessionIdentifier, Action completionHandler)
        {
            LogService.Log("HandleEventsForBackgroundUrl: " + sessionIdentifier);
            // Only the most recent handler is kept; a second session arriving first replaces the
            // earlier one.
            backgroundSessionCompletionHandler = completionHandler;
        }
    }
}
