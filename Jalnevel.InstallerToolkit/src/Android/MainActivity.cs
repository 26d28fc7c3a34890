/*
 * Android entry activity that prepares shared state before the cross-platform app starts. OnCreate
 * reads five bundled assets into static strings, measures the screen and settles the device locale
 * and region into the Configuration singleton. It then sets the SQLite provider, an accessibility
 * hook, analytics and location requests, and only after that calls LoadApplication, so App finds
 * everything already filled in. The static activity field and the permissionsSignal semaphore
 * expose this instance and permission results to other code. Back presses are handled here so a
 * lone modal page returns to the home menu entry.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Listing these configuration changes means rotation or keyboard changes reach the activity
    /// without it being recreated, so OnCreate and the asset loading do not run again for them.
    /// </summary>
    [Activity(Label = "Toolkit", MainLauncher = false,
        ScreenOrientation = ScreenOrientation.Portrait, NoHistory = false, 
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.Keyboard)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
        /// <summary>
        /// Each static string holds an entire asset file as raw text, assigned once per OnCreate
        /// and never parsed in this class.
        /// </summary>
        public static String AllAlertsXml;
        public static String CountryDataCsv;
        public static String SupportedCountryDataCsv;
        public static String CountryRegionsDataCsv;
        public static String AuthKeyEncryptedDataCsv;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Analytics and crash reporting start straight after base.OnCreate, ahead of the asset
            // reads and the rest of setup.
            AppCenter.Start("<app-center-secret>",
                                  typeof(Analytics), typeof(Crashes));
            using (var streamReader = new StreamReader(Assets.Open("AllAlerts.xml")))
                                {
                AllAlertsXml = streamReader.ReadToEnd();
            }
            using (var streamReader = new StreamReader(Assets.Open("countries.txt")))
            {
                CountryDataCsv = streamReader.ReadToEnd();
            }
            using (var streamReader = new StreamReader(Assets.Open("supportedCountryData.csv")))
            {
                SupportedCountryDataCsv = streamReader.ReadToEnd();
            }
            using (var streamReader = new StreamReader(Assets.Open("country_regions.csv")))
            {
                CountryRegionsDataCsv = streamReader.ReadToEnd();
            }
            using (var streamReader = new StreamReader(Assets.Open("enph_info.csv")))
            {
                AuthKeyEncryptedDataCsv = streamReader.ReadToEnd();
            }
            Forms.Init(this, bundle);

            
            // Must come before the window lookup below, which goes through MainActivity.activity
            // rather than this.
            activity = this;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnCreate(): start.");

            // Get screen metrics.
            DisplayMetrics dm = Resources.DisplayMetrics;
            Configuration.Instance.density = this.Resources.DisplayMetrics.Density;
                        
            Rect r = new Rect();
            MainActivity.activity.Window.DecorView.GetWindowVisibleDisplayFrame(r);

            // Native sizes are raw pixels of the visible frame; the height also loses the status
            // bar, which getStatusBarHeight returns as 0 when the resource is missing.
            Configuration.Instance.screenWidthNative = r.Width();
            Configuration.Instance.screenHeightNative = r.Height() - this.getStatusBarHeight();
            
            // Converts pixels to density-independent units by dividing by density and truncating,
            // e.g. 1080 px at density 2.625 gives 411.
            Configuration.Instance.screenWidth = (int)(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "calling width :: " + Configuration.Instance.screenWidth);
            Configuration.Instance.screenHeight = (int)(Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "calling height :: " + Configuration.Instance.screenHeight);

            //////////////////////////////////
            // Get region and locale
            //////////////////////////////////
            String locale = BaseContext.Resources.Configuration.Locale.Language;
            String regionCode = String.Empty;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "locale:: " + locale);
            // A tag such as "pt-BR" splits into region "BR" and language "pt"; a dash at index 0
            // is treated as no dash, so the region comes from Locale.Country instead.
            int dashIndex = locale.IndexOf("-");
            if (dashIndex > 0)
            {
                regionCode = locale.Substring(dashIndex + 1, locale.Length - (dashIndex + 1));
                locale = locale.Substring(0, dashIndex);
            }
            else
            {
                regionCode = BaseContext.Resources.Configuration.Locale.Country;
            }

            // Any language other than the six listed falls back to "en", so the "pt-BR" example
            // ends up as region "BR" with locale "en".
            if (locale.Equals("en") == false && locale.Equals("fr") == false 
                && locale.Equals("de") == false && locale.Equals("it") == false 
                && locale.Equals("es") == false && locale.Equals("nl") == false)
            {
                locale = "en";
            }
            Configuration.Instance.deviceRegionCode = regionCode;
            Configuration.Instance.deviceLocaleCode = locale;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "region/locale:: " + Configuration.Instance.deviceRegionCode + "-" + Configuration.Instance.deviceLocaleCode);

            //////////////////////////////////

            //required for SQLite on Android

            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

            // Registered before LoadApplication so that every view the app builds afterwards
            // copies a non-blank StyleId into the native ContentDescription.
            Xamarin.Forms.Forms.ViewInitialized += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.View.StyleId))
                {
                    e.NativeView.ContentDescription = e.View.StyleId;
                }
            };

            //setup debug web view debugging
            if (Configuration.Instance.GetWebviewDebug())
            {
                // This switch applies to every WebView in the process, not to a single view.
                global::Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }

            Configuration.Instance.serialNumberEntryColor = Xamarin.Forms.Color.Black;
            // Only the width differs between tablets and other devices; the height is 40 in both
            // branches.
            if(Xamarin.Forms.Device.Idiom == TargetIdiom.Tablet)
            {
                Configuration.Instance.serialNumberEntryHeight = 40;    //px at CG Scale 2
                Configuration.Instance.serialEntryWidthValue = 200;   //dp
            }
            else
            {
                Configuration.Instance.serialNumberEntryHeight = 40;    //px at CG Scale 2
                Configuration.Instance.serialEntryWidthValue = 160;   //dp
            }
            
            // Each call fetches the service again from DependencyService; the tracker is created,
            // then bound to the current environment with system id "0" and an empty system name.
            Xamarin.Forms.DependencyService.Get<IAnalyticsService>().createTracker();
            Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setTracker(Configuration.Instance.GetCurrentEnvironment());
            Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setSystemId("0");
            Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setSystemName("");

              
            // GPS authorization is requested only on API level 27 and above, while location
            // authorization is requested on every version.
            if ((int)Build.VERSION.SdkInt >= 27)
            {
                Xamarin.Forms.DependencyService.Get<IDeviceInfo>().GetGPSAuthorization();
            }
            Xamarin.Forms.DependencyService.Get<IDeviceInfo>().GetLocationAuthorization();
            LoadApplication(new App());

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnCreate(): end.");
        }

        private int getStatusBarHeight()
        {
            int result = 0;
            // GetIdentifier returns 0 when the dimension is not defined, so the method then
            // reports a height of 0.
            int resourceId = this.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (resourceId > 0)
            {
                result = Resources.GetDimensionPixelSize(resourceId);
            }
            return result;
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutString("WORKAROUND_FOR_BUG_19917_KEY", "WORKAROUND_FOR_BUG_19917_VALUE");
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Same division as the screen size conversion, e.g. 300 px at density 2 gives 150.
        /// </summary>
        private int ConvertPixelsToDp(float pixelValue)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "pixelValue:: " + pixelValue);
            return (int)(pixelValue / Resources.DisplayMetrics.Density);
        }

        /// <summary>
        /// Points to the most recent instance whose OnCreate has run, and stays null until then.
        /// </summary>
        public static MainActivity activity = null;

        protected override void OnResume()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnResume(): start.");
            base.OnResume();
            // Only a scan view recorded in Configuration gets its renderer resumed.
            if (Configuration.Instance.currentScanView != null)
            {
                Configuration.Instance.currentScanView.renderer.Resume();
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnResume(): end.");
        }

        protected override void OnPause()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnPause(): start.");
            base.OnPause();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MainActivity.OnPause(): end.");
        }
        public override void OnBackPressed()
        {
            // Applies when the detail stack holds at most one page, exactly one modal is open, and
            // the root page is not LandingView; the menu then switches to home instead of running
            // the default back behaviour.
            if (Configuration.Instance.masterPage.Detail.Navigation.NavigationStack.Count <= 1 &&
                Configuration.Instance.masterPage.Detail.Navigation.ModalStack.Count == 1 &&
                Configuration.Instance.masterPage.Detail.Navigation.NavigationStack[0].GetType() != typeof(LandingView))
            {
                Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.home);
                
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Starts at zero with a maximum of one, so a Wait blocks until a permission result calls
        /// Release.
        /// </summary>
        public static SemaphoreSlim permissionsSignal = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Every permission result releases the semaphore, whatever the request code and whatever
        /// was granted.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults) =>
            permissionsSignal.Release();
    }
}
