// Stands in for the Android head's small services (src/Android/AnalyticsService_Android.cs,
// AudioService_Android.cs, SleepService_Android.cs, OrientationService_Android.cs,
// CultureService_Android.cs, the keyboard service, the provisioning status view and the
// legacy-database migration): nothing to play, light or rotate here, so they do nothing;
// provisioning status is printed; no legacy database to migrate.
using System;
using System.Globalization;
using System.IO;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit.Host
{
    public class AnalyticsService : IAnalyticsService
    {
        public void createTracker() { }
        public void setTracker(Configuration.JalnevelEnvironment server) { }
        public void setSreen(string name) { }
        public void setEvent(string category, string action, string label = null, long? value = null) { }
        public void setSystemId(string systemId) { }
        public void setSystemName(string systemName) { }
        public void setEnvoySN(string envoySN) { }
        public void setArrayId(string arrayId) { }
        public void setArrayName(string arrayName) { }
        public void setCompanyId(string companyId) { }
        public void setUserId(string userId) { }
        public void setVideoName(string videoName) { }
    }

    public class AudioService : IAudioService
    {
        public void playSuccessAudio() { }
        public void playFailureAudio() { }
        public void playAutoOffAudio() { }
    }

    public class KeyboardService : IKeyboardService
    {
        public void RegisterForKeyboardActivity(Action p_keyboardWillShowAction) { }
        public void DeregisterForKeyboardActivity() { }
        public void HideSoftKeyboard() { }
    }

    public class SleepService : ISleepService
    {
        public void enableSleep() { }
        public void disableSleep() { }
    }

    public class OrientationService : IOrientationService
    {
        public void allowAllOrientation() { }
        public void allowOnlyPortraintOrientation() { }
    }

    public class CultureService : ICultureService
    {
        public string GetCurrentCulture() => CultureInfo.CurrentCulture.Name;
    }

    public class ProvStatus : ChangeProvStatus
    {
        readonly TextWriter output;
        public ProvStatus(TextWriter output) { this.output = output; }

        public void updateStatus(string statusText)
        {
            lock (output)
                output.WriteLine("status: " + statusText);
        }
    }

    public class MigrateToSqlite3 : IMigrateToSqlite3
    {
        public bool migrationNeeded() => false;
        public bool migrate() => true;
        public void finalize() { }
    }
}
