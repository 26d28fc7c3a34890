/*
 * Carries out device actions for iOS on behalf of shared code: opening this app's page in the
 * Settings app, opening an App Store page by id, and timed vibration through the Vibrate plugin.
 * vibrate reports true once the plugin call returns and false if it throws.
 */
using System;
using Xamarin.Forms;
using Foundation;
using Plugin.Vibrate.Abstractions;
using Plugin.Vibrate;
using System.Threading.Tasks;
using UIKit;
using CoreFoundation;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class DeviceInfo_iOS: IDeviceInfo
    {
        public DeviceInfo_iOS()
        {
        }

        public void showSystemWifiSettings()
        {
        }

        public void showAppSettings()
        {
        	// OpenSettingsUrlString is the system URL that opens this app's own page in Settings.
        	UIApplication.SharedApplication.OpenUrl(new NSUrl(UIApplication.OpenSettingsUrlString));
        }

        public void showInternalStorageSettings()
        {
        }

        public void showExternalStorageSettings()
        {
        }

        public void showAppstorePage(string appId)
        {
            // appId is inserted as given, with no checks or escaping.
            var storeUrlString = $"https://itunes.apple.com/app/id{appId}";

            // Opening the link runs synchronously on the main queue; when already on the main
            // thread it runs directly.
            Action openStore = () =>
            {
                var storeUrl = new NSUrl(storeUrlString);
                UIApplication.SharedApplication.OpenUrl(storeUrl);
            };
            // Calling DispatchSync on the main queue from the main thread would deadlock, hence
            // the check.
            if (NSThread.IsMain)
                openStore();
            else
                DispatchQueue.MainQueue.DispatchSync(openStore);
        }

        public async Task<bool> vibrate(long duration)
        {
            try
            {
                // duration is taken as milliseconds; for example, 500 vibrates for half a second.
                CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(duration));
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Other error has occurred.
                return await Task.FromResult(false);
            }
        }

        public async Task<bool> triggerNotification(bool noBluetooth)
        {
            string message = "";
            if (noBluetooth)
            {
                message = "Bluetooth Off";
            }
            else
            {
                message = "GPS Off";
            }
            return false;
        }

        public void CopyToClipboard(string text)
        {

        }

    }
}
