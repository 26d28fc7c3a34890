/*
 * Supplies Android device facts and permission handling behind IDeviceInfo: platform and OS
 * release, package name and version, model, storage sizes from StatFs, and launchers for system
 * settings, the store page and the clipboard. Each Get*Authorization method first calls its Have*
 * check, then asks the system for the permissions and awaits MainActivity.permissionsSignal until
 * the result arrives, then checks again. If access is still refused and the system reports no
 * rationale to show, an alert picked by a string id returns a numeric answer that chooses between
 * giving up and opening this app's settings. Most calls go through Xamarin.Forms.Forms.Context,
 * which the request paths cast to Activity.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Locations;
using Jalnevel.InstallerToolkit;

using Jalnevel.InstallerToolkit.Alerts;


namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Holds no fields, and every method reads system state afresh on each call, so results reflect
    /// settings the user changed in the meantime.
    /// </summary>
    public class DeviceInfo_Android: IDeviceInfo
    {
        public DeviceInfo_Android() {}

        /// <summary>
        /// Reports false on every device; HaveCameraAuthorization consults it before any permission
        /// check.
        /// </summary>
        public bool runningOnSimulatorOrEmulator() {
            return false;
        }
        
        public string runningOS() 
        {
            // Joins the Xamarin.Forms platform name and the Android release string with one space;
            // for example "Android" and "9" give "Android 9".
            return Device.RuntimePlatform + " " + global::Android.OS.Build.VERSION.Release;
        }

	    /// <summary>
	    /// With returnActualName set, returns the installed package name unchanged; otherwise maps
	    /// it to a fixed display name, keeping any variant suffix that follows the expected package
	    /// prefix.
	    /// </summary>
	    public string appName(bool returnActualName=false) 
        {
            var context = global::Xamarin.Forms.Forms.Context;
            // Looks up this app's own PackageInfo by its package name, so actualName equals
            // context.PackageName.
            string actualName = context.PackageManager.GetPackageInfo(context.PackageName, 0).PackageName.ToString();
            if (returnActualName){
                return actualName;
            }

            string mockName = "com.jalnevelenergy.InstallerToolkit";
            // Dots in the pattern are unescaped and match any character.
            // "com.jalnevel.installer_toolkit.beta" gives
            // "com.jalnevelenergy.InstallerToolkit-beta", and a package that does not match gives
            // the bare mock name.
            Match match = Regex.Match(actualName, @"^com.jalnevel.installer_toolkit.(.*)$", RegexOptions.IgnoreCase);
            if (match.Success){
                // Group 1 may be empty: a package that ends right after the prefix and its
                // trailing character yields a name ending in a bare hyphen.
                string suffix = match.Groups[1].Value;
                // The comparison is case-sensitive even though the regex ignores case, so "alpha"
                // becomes "-Alpha" but "ALPHA" is appended as captured, giving "-ALPHA".
                if (suffix.Equals("alpha")){
                   mockName += "-Alpha";
                }
                else {
                    mockName += "-" + suffix;
                }
            }   
            return mockName;
        }
 
        public string model() 
        {
            return  global::Android.OS.Build.Model;
        }

        /// <summary>
        /// Reports VersionName, and outside production also the integer VersionCode in parentheses;
        /// for example "2.3.1" with code 57 gives "2.3.1 (57)", while production shows "2.3.1"
        /// alone.
        /// </summary>
        public string softwareVersion() 
        {
            var context = global::Xamarin.Forms.Forms.Context;
            string version = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            // A second GetPackageInfo call for the same package supplies the build number.
            int build = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;
            string productionName = version.ToString();
            if (!Configuration.Instance.IsProduction()){
                productionName += " ("+build+")";
            }
            return productionName;
        }

        public bool HaveLocationAuthorization() {
            // Any SDK level below M counts as authorized without asking the system. From
            // that level on, only the coarse location grant is checked.
            if ((int)BuildVersionCodes.M > (int)global::Android.OS.Build.VERSION.SdkInt) {
                // Only pre-Marshmallow Androids need and use this permission
                return true;
            }
            else if (Xamarin.Forms.Forms.Context.CheckSelfPermission((global::Android.Manifest.Permission.AccessCoarseLocation)) 
                == (global::Android.Content.PM.Permission.Granted)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether the GPS location provider is switched on in system settings; no
        /// permission is checked here, so this can be true while location permission is refused.
        /// </summary>
        public bool HaveGPSAuthorization() {
            bool gps_enabled = false;
            // Reads LocationService through the application context rather than Forms.Context.
            LocationManager lm = (LocationManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.LocationService);
            if (lm.IsProviderEnabled(LocationManager.GpsProvider)){
                gps_enabled = true;
            }
            return gps_enabled;
        }

        /// <summary>
        /// NewTask is needed because the activity is started from the application context rather
        /// than an Activity; MultipleTask combined with it opens a new task instead of reusing an
        /// existing settings task.
        /// </summary>
        private void openGPSSettings() {
            Intent settingsIntent = new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings);
			settingsIntent.AddFlags(ActivityFlags.NewTask);
			settingsIntent.AddFlags(ActivityFlags.MultipleTask);
			global::Android.App.Application.Context.StartActivity(settingsIntent);
        }

        /// <summary>
        /// Returns true at once if GPS is on. Otherwise it shows the NeedGPSAuthorization alert,
        /// waits for it to close, launches the location settings screen and returns the provider
        /// state read straight after the launch; StartActivity does not wait for the user, so a
        /// change made there shows only on a later call.
        /// </summary>
        public async Task<bool> GetGPSAuthorization(){
            // The TaskCompletionSource is completed before each await, so awaiting it just yields
            // the stored value without suspending.
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            
            if (HaveGPSAuthorization()){
                task.SetResult(true);
                return await task.Task;
            }
            
            if (!HaveGPSAuthorization()) {
                await ToolkitAlerts.DisplayAlertWithIdAsync("NeedGPSAuthorization");
                openGPSSettings();
            }

            task.SetResult(HaveGPSAuthorization());
            return await task.Task;
        }

        // Ask these twice?? Not in Oreo-MR1 - so we need to check system version before doing this explicitly.
        // As of Android O, android gives a blanket location permission too => ACCESS_FINE_LOCATION
        // https://developer.android.com/training/permissions/requesting
        public  async Task<bool> GetLocationAuthorization() {
            // Same flow as GetCameraAuthorization without the scanner choice: returns true if
            // coarse location is granted; otherwise it requests coarse and fine location, awaits
            // the shared signal and rechecks coarse location.
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            
            if (HaveLocationAuthorization()){
                task.SetResult(true);
                return await task.Task;
            }

            String[] permissions = { 
                global::Android.Manifest.Permission.AccessCoarseLocation,
                global::Android.Manifest.Permission.AccessFineLocation,
            };
            var activity = global::Xamarin.Forms.Forms.Context as Activity;
            // Request code 0 is shared by the location, camera and storage requests, and
            // completion is seen only through MainActivity.permissionsSignal; the await below
            // resumes only when MainActivity releases it.
            global::Android.Support.V4.App.ActivityCompat.RequestPermissions(activity, permissions, 0);
            
            // Once the user has answered the popup, we can continue we have to wait for permission
            // answer which is in MainActivity - you would hope they're synchronous but they're not ;-(
            await MainActivity.permissionsSignal.WaitAsync();

            // Have we got permission?  No => Ask user to allow it once or to refuse all time!
            // Refused means both options to try forever...
            if (!HaveLocationAuthorization() && 
                !global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(activity, global::Android.Manifest.Permission.AccessCoarseLocation)) {
                
                // Reached only while still denied and with no rationale to show, which after a
                // refusal means the system will not show its request dialog again, so the user is
                // pointed to app settings instead.
                int answer = 0;
                
                // Answer 0 gives up; 1 opens this app's settings and falls through to the final
                // recheck; any other value is logged and returns false.
                answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedLocationAuthorization");

                if (answer == 0) {
                    return false;
                }
                else if (answer == 1) {
                    if (canShowAppSettings()){
                        showAppSettings();
                    }
                    else {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "CheckLocationAuthorization - can't show settings?!?", answer.ToString());
                        return false;
                    }
                }
                else {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "CheckLocationAuthorization - unexpected answer - ", answer.ToString());
                    return false;
                }
            }
            // After showAppSettings this recheck runs as soon as the settings screen is launched,
            // so a grant the user makes there is seen only on a later call.
            task.SetResult(HaveLocationAuthorization());
            return await task.Task;
        }

        /// <summary>
        /// Checks the CAMERA grant; below Android M, install-time permissions apply and true is
        /// returned without asking.
        /// </summary>
        public bool HaveCameraAuthorization() {

            if (runningOnSimulatorOrEmulator()) {
                // This causes nasty crashes...
                return false;
            }

            if ((int)BuildVersionCodes.M > (int)global::Android.OS.Build.VERSION.SdkInt) {
                // Only pre-Marshmallow Androids need and use this permission
                return true;
            }
            else if (Xamarin.Forms.Forms.Context.CheckSelfPermission((global::Android.Manifest.Permission.Camera)) 
                == (global::Android.Content.PM.Permission.Granted)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the location flow for the CAMERA permission; NoBluetooth only selects which
        /// alert text is shown.
        /// </summary>
        public  async Task<bool> GetCameraAuthorization(bool NoBluetooth=false) {
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            
            if (HaveCameraAuthorization()){
                task.SetResult(true);
                return await task.Task;
            }

            String[] permissions = { global::Android.Manifest.Permission.Camera };
            var activity = global::Xamarin.Forms.Forms.Context as Activity;
            global::Android.Support.V4.App.ActivityCompat.RequestPermissions(activity, permissions, 0);
            
            // Once we have answered the popup, we can continue we have to wait for permission
            // answer which is in MainActivity - you would hope they're synchronous but they're not ;-(
            await MainActivity.permissionsSignal.WaitAsync();

            // Have we got permission?  No => Ask user to allow it once or to refuse all time!
            // Refused means both options to try forever...
            if (!HaveCameraAuthorization() && 
                !global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(activity, global::Android.Manifest.Permission.Camera)) {
                
                // Reached only when camera access is still refused and no rationale remains; the
                // alert's answer index chooses among giving up, opening app settings and switching
                // to the scanner.
                int answer = 0;
                if (NoBluetooth) {
                    // Hactually we don't have bluetooth so we don't need to mention it...
                    answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedCameraAuthorizationNoBluetooth");
                }
                else{
                    answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedCameraAuthorization");
                }

                if (answer == 0) {
                    return false;
                }
                else if (answer == 1) {
                    if (canShowAppSettings()){
                        showAppSettings();
                    }
                    else {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "CheckCameraAuthorization - can't show settings?!?", answer.ToString());
                        return false;
                    }
                }
                else if (answer == 2) {
                    // Use USB scanner from now on!!!
                    Configuration.Instance.SetCurrentScanningInputDevice(Jalnevel.InstallerToolkit.Configuration.ScanningInputDevice.Scanner);
                    // Answer 2 stores Scanner as the current scanning input device in
                    // Configuration before returning false, so the choice persists beyond this
                    // call.
                    return false;
                }                
                else {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "CheckCameraAuthorization - unexpected answer - ", answer.ToString());
                    return false;
                }
            }
            task.SetResult(HaveCameraAuthorization());
            return await task.Task;
        }

        /// <summary>
        /// Access counts as granted only when both read and write external storage are granted; a
        /// single grant returns false.
        /// </summary>
        public bool HaveStorageAuthorization() {

            if ((int)BuildVersionCodes.M > (int)global::Android.OS.Build.VERSION.SdkInt) {
                // Only pre-Marshmallow Androids need and use this permission
                return true;
            }
            else if (Xamarin.Forms.Forms.Context.CheckSelfPermission((global::Android.Manifest.Permission.ReadExternalStorage)) 
                == (global::Android.Content.PM.Permission.Granted) &&
                Xamarin.Forms.Forms.Context.CheckSelfPermission((global::Android.Manifest.Permission.WriteExternalStorage)) 
                == (global::Android.Content.PM.Permission.Granted)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requests read and write together. The alert path is taken only when neither permission
        /// has a rationale to show, so if either still has one the method just returns the recheck.
        /// </summary>
        public  async Task<bool> GetStorageAuthorization() {
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            
            if (HaveStorageAuthorization()){
                task.SetResult(true);
                return await task.Task;
            }

            // Read is included as part of write...
            String[] permissions = { 
                global::Android.Manifest.Permission.ReadExternalStorage,
                global::Android.Manifest.Permission.WriteExternalStorage,
            };
            var activity = global::Xamarin.Forms.Forms.Context as Activity;
            global::Android.Support.V4.App.ActivityCompat.RequestPermissions(activity, permissions, 0);
            
            // Wait for permission to be returned as this is not synchronous
            // as on iOS
            await MainActivity.permissionsSignal.WaitAsync();

            // Have we got permission?  No => Ask user to allow it once or to refuse all time!
            // Refused means both options to try forever...
            if (!HaveStorageAuthorization() && 
                !global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(activity, global::Android.Manifest.Permission.ReadExternalStorage) &&
                !global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(activity, global::Android.Manifest.Permission.WriteExternalStorage)) {
                
                // Storage has two expected answers: 0 gives up and 1 opens app settings; anything
                // else is logged.
                int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedStorageAuthorization");

                if (answer == 0) {
                    return false;
                }
                else if (answer == 1) {
                    if (canShowAppSettings()){
                        showAppSettings();
                    }
                    else {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetStorageAuthorization - can't show settings?!?", answer.ToString());
                        return false;
                    }
                }
                else {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetStorageAuthorization - unexpected answer - ", answer.ToString());
                    return false;
                }
            }
            task.SetResult(HaveStorageAuthorization());
            return await task.Task;
        }

        /// <summary>
        /// Free bytes available to this app on the partition holding the data directory; returns 0
        /// if StatFs throws, which callers cannot tell apart from a full disk.
        /// </summary>
        public long internalStorageFreeBytes() {
            long bytes = 0;
            string path = global::Android.OS.Environment.DataDirectory.Path;
            // Both Java exceptions surfaced through the binding and managed exceptions are caught;
            // either is logged at verbose level and swallowed.
            try {
                bytes = new StatFs(path).AvailableBytes;
            }
            catch (Java.Lang.Exception ex) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " internalStorageFreeBytes failure: " + ex.Message );
            }
            catch (Exception ex) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " internalStorageFreeBytes failure: " + ex.Message );
            }
            return bytes;
        }

        /// <summary>
        /// Same as internalStorageFreeBytes but reports the partition's total size, again 0 on
        /// failure.
        /// </summary>
        public long internalStorageTotalBytes() {
            long bytes = 0;
            string path = global::Android.OS.Environment.DataDirectory.Path;
            try {
                bytes = new StatFs(path).TotalBytes;
            }
            catch (Java.Lang.Exception ex) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " internalStorageTotalBytes failure: " + ex.Message );
            }
            catch (Exception ex) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " internalStorageTotalBytes failure: " + ex.Message );
            }
            return bytes;
        }

        /// <summary>
        /// Hardcoded to false, so both external storage size methods return 0 without querying
        /// StatFs.
        /// </summary>
        public bool externalStorageAvailable() {
            // For now, we're going to opt out of this
            return false;
        }

        /// <summary>
        /// Returns 0 unless externalStorageAvailable is true; a StatFs failure also gives 0.
        /// </summary>
        public long externalStorageFreeBytes() {
            long bytes = 0;
            string path = global::Android.OS.Environment.ExternalStorageDirectory.Path;

            if (externalStorageAvailable()) {
                try {
                    bytes = new StatFs(path).AvailableBytes;
                }
                catch (Java.Lang.Exception ex) {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " externalStorageFreeBytes failure: " + ex.Message );
                }
                catch (Exception ex) {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " externalStorageFreeBytes failure: " + ex.Message );
                }
            }
            return bytes;
        }

        /// <summary>
        /// Mirrors externalStorageFreeBytes for the total size of the external partition.
        /// </summary>
        public long externalStorageTotalBytes() {
            long bytes = 0;
            string path = global::Android.OS.Environment.ExternalStorageDirectory.Path;
            if (externalStorageAvailable()){
                try {
                    bytes = new StatFs(path).TotalBytes;
                }
                catch (Java.Lang.Exception ex) {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " externalStorageTotalBytes failure: " + ex.Message );
                }
                catch (Exception ex) {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " externalStorageTotalBytes failure: " + ex.Message );
                }
            }
            else {
                return 0; // Otherwise there is a popup showing the bytes...
            }
            return bytes;
        }

        /// <summary>
        /// Returns true unconditionally; the permission flows call canShowAppSettings before
        /// opening the app details screen.
        /// </summary>
        public bool canShowWifiSettings() {
            return true;
        }
        
        public bool canShowAppSettings() {
            return true;
        }

        /// <summary>
        /// Opens the system app-details screen for this package, addressed by a package: URI built
        /// from the package name; permissions can be granted or revoked there.
        /// </summary>
        public void showAppSettings() {
			Intent intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings);
    		global::Android.Net.Uri uri = global::Android.Net.Uri.FromParts("package", Xamarin.Forms.Forms.Context.PackageName, null);
    		intent.SetData(uri);
    		Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

        public bool canShowInternalStorageSettings() {
            return true;
        }

        public bool canShowExternalStorageSettings() {
            return true; // N.B. Samsung and Amazon have MEMORY_CARD_SETTINGS...
        }

        /// <summary>
        /// Started from Forms.Context without NewTask, unlike openGPSSettings, so it relies on that
        /// context being an Activity.
        /// </summary>
        public void showSystemWifiSettings() {
            Intent intent = new Intent(global::Android.Provider.Settings.ActionWifiSettings);
            Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

        public void showInternalStorageSettings() {
            Intent intent = new Intent(global::Android.Provider.Settings.ActionInternalStorageSettings);
            Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

        public void showExternalStorageSettings() {
            Intent intent = new Intent(global::Android.Provider.Settings.ActionMemoryCardSettings);
            Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

		/// <summary>
		/// Without an argument the target is this app's package with every ".dev" removed, e.g.
		/// "a.b.dev" becomes "a.b"; a non-null packageName replaces it. Work is posted to the main
		/// thread, so the method returns before the store opens.
		/// </summary>
		public void showAppstorePage(string packageName) {
            var context = global::Xamarin.Forms.Forms.Context;
            string appPackageName = context.PackageName.Replace(".dev", ""); // Let's not kid the suckers...
            if (packageName != null){
                appPackageName = packageName;
            }
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				try { // Open intent for Android store (market)
					// Tries the Play Store app through a market: URI first; if StartActivity
					// throws, for instance when no app handles that scheme, the Play Store web
					// page opens instead, and a failure there is only logged.
					var uri = global::Android.Net.Uri.Parse("market://details?id=" + appPackageName);
					Intent intent = new Intent(Intent.ActionView, uri);
					Xamarin.Forms.Forms.Context.StartActivity(intent);
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Opened market URL");
				} catch {
                    try { // Just open the web browser
                        Xamarin.Forms.Device.OpenUri(new System.Uri("https://play.google.com/store/apps/details?id=" + appPackageName));
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Market URL failed so opened store URL");
                    } catch (Exception ex) {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Failed to access app store - " + ex.ToString());
                    }
				}
			});
		}

        /// <summary>
        /// Replaces the primary clip with plain text labelled "toolkit_text", overwriting whatever
        /// the clipboard held.
        /// </summary>
        public void CopyToClipboard(string text) {
            ClipboardManager clipboardManager = (ClipboardManager)global::Xamarin.Forms.Forms.Context.GetSystemService(global::Android.Content.Context.ClipboardService);
            global::Android.Content.ClipData clipboardData = global::Android.Content.ClipData.NewPlainText("toolkit_text",text);
            clipboardManager.PrimaryClip = clipboardData;
        }


    }
}
