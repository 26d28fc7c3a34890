// Stands in for the Android head's DeviceInfo_Android (src/Android/DeviceInfo_Android.cs): the
// app's name and version, the data folder's real free space (env HOST_FREE_BYTES caps it),
// permissions granted, and the phone's settings pages "shown" by printing.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit.Host
{
    public class DeviceInfo : IDeviceInfo
    {
        // The app's version as its package would carry it (versionName, versionCode).
        public const string VersionName = "1.0.0";
        public const int VersionCode = 1;
        const string PackageName = "com.jalnevel.installer_toolkit";

        readonly string dataFolder;
        readonly TextWriter output;

        public DeviceInfo(string dataFolder, TextWriter output)
        {
            this.dataFolder = dataFolder;
            this.output = output;
        }

        public string model() => "Host";

        public string runningOS() => Xamarin.Forms.Device.RuntimePlatform + " host";

        public string softwareVersion()
        {
            // Outside production the build number is appended, as on the phone: "1.0.0 (1)".
            string productionName = VersionName;
            if (!Configuration.Instance.IsProduction())
                productionName += " (" + VersionCode + ")";
            return productionName;
        }

        public string appName(bool returnActualName = false) => returnActualName ? PackageName : "com.jalnevelenergy.InstallerToolkit";

        public bool runningOnSimulatorOrEmulator() => false;

        // Env HOST_FREE_BYTES caps the free space reported, to see the app's too-little-space alerts.
        public long internalStorageFreeBytes()
        {
            long free = new DriveInfo(Path.GetFullPath(dataFolder)).AvailableFreeSpace;
            return long.TryParse(Environment.GetEnvironmentVariable("HOST_FREE_BYTES"), out long cap) ? Math.Min(free, cap) : free;
        }

        public long internalStorageTotalBytes() => new DriveInfo(Path.GetFullPath(dataFolder)).TotalSize;

        public bool externalStorageAvailable() => false;

        public long externalStorageFreeBytes() => 0;

        public long externalStorageTotalBytes() => 0;

        public bool canShowInternalStorageSettings() => true;
        public void showInternalStorageSettings() => Show("internal storage settings");
        public bool canShowExternalStorageSettings() => true;
        public void showExternalStorageSettings() => Show("external storage settings");
        public bool canShowWifiSettings() => true;
        public void showSystemWifiSettings() => Show("Wi-Fi settings");
        public bool canShowAppSettings() => true;
        public void showAppSettings() => Show("app settings");
        public void showAppstorePage(string app = null) => Show("app store page " + (app ?? PackageName));

        public bool HaveCameraAuthorization() => true;
        public Task<bool> GetCameraAuthorization(bool noBluetooh = false) => Task.FromResult(true);
        public bool HaveLocationAuthorization() => true;
        public Task<bool> GetLocationAuthorization() => Task.FromResult(true);
        public bool HaveGPSAuthorization() => true;
        public Task<bool> GetGPSAuthorization() => Task.FromResult(true);
        public bool HaveStorageAuthorization() => true;
        public Task<bool> GetStorageAuthorization() => Task.FromResult(true);

        public void CopyToClipboard(string text) => Show("clipboard: " + text);

        void Show(string what)
        {
            lock (output)
                output.WriteLine("open " + what);
        }
    }
}
