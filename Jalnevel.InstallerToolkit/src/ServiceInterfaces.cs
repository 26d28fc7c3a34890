/*
 * Declares interfaces for platform services used by shared code: analytics, audio, checkbox
 * rendering, device information and permissions, keyboard, database migration, orientation,
 * scanner, settings, sleep and two refresh hooks. Only signatures are given here, with no
 * behaviour.
 */
using System;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
    public interface IAnalyticsService
    {
        void createTracker();
        void setTracker(Configuration.JalnevelEnvironment server);
        void setSreen(string name);
        /// <summary>
        /// label and value are optional and default to null; value is a nullable long.
        /// </summary>
        void setEvent(string category, string action, string label = null, long? value = null);
        void setSystemId(string systemId);
        void setSystemName(string systemName);
        void setEnvoySN(string envoySN);
        void setArrayId(string arrayId);
        void setArrayName(string arrayName);
        void setCompanyId(string companyId);
        void setUserId(string userId);
        void setVideoName(string videoName);
    };

    public interface IAudioService
    {
        void playSuccessAudio();
        void playFailureAudio();
        void playAutoOffAudio();
    };

    public interface ICheckBoxViewRenderer
    {
        bool isChecked();
        void toggle();
        void setIsChecked(bool isChecked);
        void enableTouch(bool enableTouch);
    };

    public interface IDeviceInfo
    {
        string model();
        string runningOS();
        string softwareVersion();
        /// <summary>
        /// returnActualName is optional and defaults to false.
        /// </summary>
        string appName(bool returnActualName = false);
        bool runningOnSimulatorOrEmulator();

        // Storage
        long internalStorageFreeBytes();
        long internalStorageTotalBytes();
        bool externalStorageAvailable();
        long externalStorageFreeBytes();
        long externalStorageTotalBytes();

        // Settings pages
        bool canShowInternalStorageSettings();
        void showInternalStorageSettings();
        bool canShowExternalStorageSettings();
        void showExternalStorageSettings();
        bool canShowWifiSettings();
        void showSystemWifiSettings();
        bool canShowAppSettings();
        void showAppSettings();
        void showAppstorePage(string app = null);

        // Authorizations
        bool HaveCameraAuthorization();
        /// <summary>
        /// Each Have...Authorization check answers synchronously, while each Get...Authorization
        /// call returns a Task&lt;bool&gt;; only the camera request takes an extra flag, which
        /// defaults to false.
        /// </summary>
        Task<bool> GetCameraAuthorization(bool noBluetooh = false);
        bool HaveLocationAuthorization();
        Task<bool> GetLocationAuthorization();
        bool HaveGPSAuthorization();
        Task<bool> GetGPSAuthorization();
        bool HaveStorageAuthorization();
        Task<bool> GetStorageAuthorization();

        void CopyToClipboard(string text);
    };

    public interface IKeyboardService
    {
        void RegisterForKeyboardActivity(Action p_keyboardWillShowAction);
        void DeregisterForKeyboardActivity();
        void HideSoftKeyboard();
    };

    public interface IMigrateToSqlite3
    {
        bool migrationNeeded();
        bool migrate();
        void finalize();
    };

    public interface IOrientationService
    {
        void allowAllOrientation();
        void allowOnlyPortraintOrientation();
    };

    public interface IScannerRenderer
    {
        void Close();
        void StopScanning();
        /// <summary>
        /// The only asynchronous scanner member; it takes the scanned text together with a good
        /// flag.
        /// </summary>
        Task SetLastScanned(string text, bool good);
        void Resume();
        void clearLastScanned();
    };

    public interface ISettingsService
    {
        /// <summary>
        /// defaultValue is optional and falls back to default(T), for example 0 for int or null for
        /// string.
        /// </summary>
        T GetValueOrDefault<T>(string key, T defaultValue = default(T));
        /// <summary>
        /// Takes the value as object, so any type can be passed, and returns a bool; Save is a
        /// separate call.
        /// </summary>
        bool AddOrUpdateValue(string key, object value);
        void Save();
    };

    public interface ISleepService
    {
        void enableSleep();
        void disableSleep();
    };

    public interface ISystemListUpdate
    {
        void UpdateSystemList();
    };

    public interface IUpdateGridView
    {
        void UpdateGridPage();
    };
}
