/*
 * Backs a debug settings page. Its string properties read and write test overrides kept on
 * Configuration.Instance, and its commands switch the server environment, recolor three
 * environment selectors so only the chosen one is highlighted, and close the page. Several setters
 * push the new value, or a default for empty input, into the configuration and then read it back
 * through SetProperty, so the bound value shows what the configuration kept. The static database
 * section runs on its own thread. CheckDatabase snapshots every system, envoy, array, node and
 * inverter id, then walks the records from several directions, folding every check into one
 * boolean and logging each broken link. A static flag stops a second run from starting while one
 * is active, and a millisecond budget can cut the later passes short.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// View model for DebugView. Instance members handle page state. The static members under
    /// Database Tests can be called without a page and share only the checkDatabaseIsRunning flag.
    /// </summary>
    public class DebugViewModel : Jalnevel.InstallerToolkit.ViewModels.BaseViewModel
    {
        /// <summary>
        /// Page that opened this model, kept so ExecuteDoneCommand can pop it from the modal stack.
        /// </summary>
        private DebugView view;
        /// <summary>
        /// Created on first read of SetEnvironmentCommand and reused after that.
        /// </summary>
        Command setEnvironmentCommand;
        public const string SetEnvironmentCommandPropertyName = "SetEnvironmentCommand";
        public const string CETimeoutPropertyName = "CETimeout";
        public const string FakeEnvoyIpPropertyName = "FakeEnvoyIp";
        public const string FakeEnvoyPortPropertyName = "FakeEnvoyPort";
        public const string FakeEnvoyQueryParmsPropertyName = "FakeEnvoyQueryParms";
        public const string EncryptThisPropertyName = "EncryptThisString";
        public const string DecryptThisPropertyName = "DecryptThisString";
        public const string EnvoyHelpTestVersionPropertyName = "EnvoyHelpTestVersion";
        public const string EnvoyServerManifestFilenamePropertyName = "EnvoyServerManifestFilename";
        public const string VersionServerManifestFilenamePropertyName = "VersionServerManifestFilename";
        public const string VideoTestIdPropertyName = "VideoTestId";
        public const string VideoAwsSubdirPropertyName = "VideoAwsSubdirName";
        /// <summary>
        /// Backing fields for the configuration-backed properties. Their getters overwrite them
        /// from the configuration on every read, so they hold the last value read, and the setters
        /// compare new input against that value.
        /// </summary>
        string ceTimeout = String.Empty;

        string fakeEnvoyIp = String.Empty;
        string fakeEnvoyPort = String.Empty;
        string fakeEnvoyQueryParms = String.Empty;
        string encryptThisString = String.Empty;
        string decryptThisString = String.Empty;
        string envoyHelpTestVersion = string.Empty;
        string envoyServerManifestFilename = string.Empty;
        string versionServerManifestFilename = string.Empty;
        string videoTestId = string.Empty;
        string videoAwsSubdirName = string.Empty;
        Command doneCommand;
        public const string DoneCommandPropertyName = "DoneCommand";
        /// <summary>
        /// Public and static, so every instance and every caller of CheckDatabase shares it. It is
        /// true from the moment a check is accepted until its worker thread has finished the
        /// checks.
        /// </summary>
        public static bool checkDatabaseIsRunning = false;

        public const string ProductionBGColorPropertyName = "ProductionBGColor";
        /// <summary>
        /// Initial colors put Production, QA2 and Bogus all in the unselected style: BACKGROUND
        /// fill with white text. Nothing is highlighted until SetEnvironmentUI or
        /// ExecuteSetEnvironmentCommand runs.
        /// </summary>
        Color productionBGColor = Color.FromHex(ColorCodes.BACKGROUND);

        public const string ProductionTextColorPropertyName = "ProductionTextColor";
        Color productionTextColor = Color.White;

        public const string QA2BGColorPropertyName = "QA2BGColor";
        Color qa2BGColor = Color.White;

        public const string QA2TextColorPropertyName = "QA2TextColor";
        Color qa2TextColor = Color.FromHex(ColorCodes.BACKGROUND);

        public const string BogusBGColorPropertyName = "BogusBGColor";
        Color bogusBGColor = Color.FromHex(ColorCodes.BACKGROUND);

        public const string BogusTextColorPropertyName = "BogusTextColor";
        Color bogusTextColor = Color.White;

        /// <summary>
        /// Create your ViewModel
        /// </summary>
        /// <param name="view"></param>
        public DebugViewModel(DebugView view)
        {
            try
            {
                // Clears the shared flag that ExecuteDoneCommand sets. Without this reset, a page
                // opened after an earlier one was closed could never close itself through
                // DoneCommand.
                Configuration.Instance.settingsDoneCommand = false;
                this.view = view;

                // Marks the model busy at construction. Nothing in this class clears it again.
                IsBusy = true;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DebugViewModel Exception message = " + ex.Message);
            }

        }

        #region Commands

        public Command SetEnvironmentCommand
        {
            get
            {
                // The key comes from the command parameter. ExecuteSetEnvironmentCommand matches
                // it against the exact strings "QA2" and "Bogus".
                return setEnvironmentCommand ??
                    (setEnvironmentCommand =
                        new Command<string>((key) => ExecuteSetEnvironmentCommand(key)));
            }
        }

        /// <summary>
        /// Executes the operation to set environment.
        /// </summary>
        /// <param name="key">The key - Production, QA2 or Bogus</param>
        public void ExecuteSetEnvironmentCommand(string key)
        {
            try
            {
                // Any key other than "QA2" or "Bogus", including null or an empty string, falls to
                // the default branch and selects Production.
                Configuration.JalnevelEnvironment desiredEnvironment = Configuration.JalnevelEnvironment.Production;

                // The highlight is recolored on every call, even when the environment is already
                // the requested one. The configuration is changed only by the block below.
                switch (key)
                {
                    case "QA2":
                        desiredEnvironment = Configuration.JalnevelEnvironment.QA;
                        ExecuteQA2BGColorCommand();
                        break;
                    case "Bogus":
                        desiredEnvironment = Configuration.JalnevelEnvironment.Bogus;
                        ExecuteBogusBGColorCommand();
                        break;
                    default:
                        desiredEnvironment = Configuration.JalnevelEnvironment.Production;
                        ExecuteProductionBGColorCommand();
                        break;
                }

                // Only a real change of environment resets state. Tapping the current environment
                // again refreshes the colors and does nothing else.
                if (Configuration.Instance.GetCurrentEnvironment() != desiredEnvironment)
                {
                    // Stores the new environment before the background refresh starts, so the
                    // refresh runs against the newly chosen environment.
                    Configuration.Instance.SetCurrentEnvironment(desiredEnvironment);

                    // The app-info refresh is started on a task that nobody waits for, so this
                    // method returns, and any logout below happens, while the refresh may still be
                    // running.
                    new System.Threading.Tasks.Task(async () =>
                    {
                        await AppVersionChecker.Instance.UpdateAppInfoFromEnlighten(true, null, null);
                    }).Start();
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Current Environment" + desiredEnvironment.ToString());
                    // Compares the enum name as text. Switching to Production or QA logs out a
                    // signed-in user. Switching to Bogus keeps the session.
                    if (!desiredEnvironment.ToString().Equals("Bogus"))
                    {
                        if (Configuration.Instance.isLoggedIn() == true)
                        {
                            Configuration.Instance.Logout();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteSetEnvironmentCommand Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Recolors only, without touching the configuration. It matches "QA", unlike "QA2" in
        /// ExecuteSetEnvironmentCommand. Any other key, including null, highlights Production.
        /// </summary>
        public void SetEnvironmentUI(string key)
        {
            switch (key)
            {
                case "QA":
                    ExecuteQA2BGColorCommand();
                    break;
                case "Bogus":
                    ExecuteBogusBGColorCommand();
                    break;
                default:
                    ExecuteProductionBGColorCommand();
                    break;
            }
        }

        public string CETimeout
        {
            get
            {
                // The getter always reloads from the configuration. A value bound earlier cannot
                // stay stale after some other code changes the timeout.
                ceTimeout = Configuration.Instance.threeMonthsInSeconds.ToString();
                return ceTimeout;
            }

            set
            {
                // Ordinal comparison against the value read last. Re-entering the same text skips
                // parsing and notification.
                if (string.Equals(ceTimeout, value, StringComparison.Ordinal))
                    return;

                try
                {
                    // Convert.ToInt32 turns null into 0. Text that is not a number, or is out of
                    // Int32 range, throws. The empty catch swallows that and leaves the stored
                    // timeout unchanged.
                    Int32 intValue = Convert.ToInt32(value);
                    Configuration.Instance.threeMonthsInSeconds = intValue;
                }
                catch
                {
                }

                // Publishes the configuration's value rather than the typed text. Entering "abc"
                // while the timeout is 7776000 therefore shows 7776000 again.
                SetProperty(ref ceTimeout, Configuration.Instance.threeMonthsInSeconds.ToString(), CETimeoutPropertyName);
            }
        }

        public string FakeEnvoyIp
        {
            get
            {
                // Reloaded from the configuration on each read, like CETimeout.
                fakeEnvoyIp = Configuration.Instance.FakeEnvoyIP();
                return fakeEnvoyIp;
            }

            set
            {
                if (string.Equals(fakeEnvoyIp, value, StringComparison.Ordinal))
                    return;

                try
                {
                    // Empty or null input restores the built-in host instead of storing an empty
                    // address.
                    if (String.IsNullOrEmpty(value))
                        value = "fake-gateway.example";
                    Configuration.Instance.SetFakeEnvoyIP(value);
                }
                catch
                {
                }

                // As with CETimeout, the stored value is read back, so a value that SetFakeEnvoyIP
                // rejected with an exception does not appear in the field.
                SetProperty(ref fakeEnvoyIp, Configuration.Instance.FakeEnvoyIP(), FakeEnvoyIpPropertyName);
            }
        }

        public string FakeEnvoyPort
        {
            get
            {
                fakeEnvoyPort = Configuration.Instance.FakeEnvoyPort();
                return fakeEnvoyPort;
            }

            set
            {
                if (string.Equals(fakeEnvoyPort, value, StringComparison.Ordinal))
                    return;

                try
                {
                    // Empty or null input resets the port to 3007. The port is kept as text and
                    // nothing here checks that it is numeric.
                    if (String.IsNullOrEmpty(value))
                        value = "3007";
                    Configuration.Instance.SetFakeEnvoyPort(value);
                }
                catch
                {
                }

                SetProperty(ref fakeEnvoyPort, Configuration.Instance.FakeEnvoyPort(), FakeEnvoyPortPropertyName);
            }
        }

        public string FakeEnvoyQueryParms
        {
            get
            {
                fakeEnvoyQueryParms = Configuration.Instance.FakeEnvoyQueryParms();
                return fakeEnvoyQueryParms;
            }

            set
            {
                if (string.Equals(fakeEnvoyQueryParms, value, StringComparison.Ordinal))
                    return;

                try
                {
                    // Empty or null input restores this default query string. Any other text is
                    // stored exactly as typed.
                    if (String.IsNullOrEmpty(value))
                        value = "toolkit=1&profiles=1&inverter_count=6&acb_count=1&polling_frequency=60&locale=en&country=US&region=CA&max_timeouts=12&max_errors=12";
                    Configuration.Instance.SetFakeEnvoyQueryParms(value);
                }
                catch
                {
                }

                // Reads the query string back from the configuration, so the field shows the
                // stored text.
                SetProperty(ref fakeEnvoyQueryParms, Configuration.Instance.FakeEnvoyQueryParms(), FakeEnvoyQueryParmsPropertyName);
            }
        }

        /// <summary>
        /// Unlike the fake-gateway properties, this value lives only in this view model and is not
        /// stored in the configuration.
        /// </summary>
        public string EncryptThisString
        {
            get
            {
                return encryptThisString;
            }

            set
            {
                if (string.Equals(encryptThisString, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref encryptThisString, value, EncryptThisPropertyName);
            }
        }

        /// <summary>
        /// Held only in this view model, like EncryptThisString.
        /// </summary>
        public string DecryptThisString
        {
            get
            {
                return decryptThisString;
            }

            set
            {
                if (string.Equals(decryptThisString, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref decryptThisString, value, DecryptThisPropertyName);
            }
        }

        /// <summary>
        /// Held only in this view model. Nothing in this class reads it or passes it to the
        /// configuration.
        /// </summary>
        public string EnvoyHelpTestVersion
        {
            get
            {
                return envoyHelpTestVersion;
            }

            set
            {
                if (string.Equals(envoyHelpTestVersion, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref envoyHelpTestVersion, value, EnvoyHelpTestVersionPropertyName);
            }
        }

        public string EnvoyServerManifestFilename
        {
            get
            {
                // Reloads the manifest name from the configuration on every read.
                envoyServerManifestFilename = Configuration.Instance.EnvoyHelpManifestFilename();
                return envoyServerManifestFilename;
            }

            set
            {
                if (string.Equals(envoyServerManifestFilename, value, StringComparison.Ordinal))
                    return;

                string filename = value;
                // An empty or null entry becomes "envoyhelpmanifest.xml" before it is stored.
                // There is no try block, so an exception from the configuration setter reaches the
                // caller.
                if (string.IsNullOrEmpty(value))
                    filename = "envoyhelpmanifest.xml";

                Configuration.Instance.SetEnvoyManifestFilenameForTesting(filename);
                // Publishes the name handed to the configuration, not a value read back from it.
                SetProperty(ref envoyServerManifestFilename, filename, EnvoyServerManifestFilenamePropertyName);
            }
        }

        public string VersionServerManifestFilename
        {
            get
            {
                // Reloads the version manifest name from the configuration on every read.
                versionServerManifestFilename = Configuration.Instance.VersionManifestFilename();
                return versionServerManifestFilename;
            }

            set
            {
                if (string.Equals(versionServerManifestFilename, value, StringComparison.Ordinal))
                    return;

                string filename = value;
                // An empty or null entry falls back to "app_versions.json".
                if (string.IsNullOrEmpty(value))
                    filename = "app_versions.json";

                // Resets version state only when the effective name differs from the stored one.
                // Clearing the entry while the default is already in use changes nothing.
                if (!Configuration.Instance.VersionManifestFilename().Equals(filename))
                {
                    // Stores the new name, then clears the saved warn-if-older version, the
                    // app-store version the user was told about, and all cached version info. None
                    // of that state, gathered under the old manifest, carries over to the new one.
                    Configuration.Instance.SetVersionManifestFilenameForTesting(filename);
                    Configuration.Instance.ClearWarnIfOlderThanVersion();
                    Configuration.Instance.ClearAppstoreVersionUserToldAbout();
                    AppVersionChecker.Instance.DeleteAllVersionInfo();
                }
                SetProperty(ref versionServerManifestFilename, filename, VersionServerManifestFilenamePropertyName);
            }
        }

        /// <summary>
        /// Held only in this view model. The value is never sent to the configuration.
        /// </summary>
        public string VideoTestId
        {
            get
            {
                return videoTestId;
            }

            set
            {
                if (string.Equals(videoTestId, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref videoTestId, value, VideoTestIdPropertyName);
            }
        }

        public string VideoAwsSubdirName
        {
            get
            {
                // Reloads the subdirectory name from the configuration on every read.
                videoAwsSubdirName = Configuration.Instance.VideoAwsSubdirName();
                return videoAwsSubdirName;
            }

            set
            {
                if (string.Equals(videoAwsSubdirName, value, StringComparison.Ordinal))
                    return;

                string subdirName = value;
                // No default applies here. An empty or null entry is passed to the configuration
                // exactly as given.
                Configuration.Instance.SetVideoAwsSubdirNameForTesting(subdirName);
                SetProperty(ref videoAwsSubdirName, subdirName, VideoAwsSubdirPropertyName);
            }
        }


        public Command DoneCommand
        {
            get
            {
                // Created once on first read and reused for every later binding.
                return doneCommand ??
                    (doneCommand =
                        new Command(ExecuteDoneCommand));
            }
        }

        protected void ExecuteDoneCommand()
        {
            try
            {
                // The shared flag lets the page be popped only once, so a second tap on Done
                // before the pop finishes cannot remove another modal page. The constructor clears
                // the flag for the next page.
                if (!Configuration.Instance.settingsDoneCommand)
                {
                    Configuration.Instance.settingsDoneCommand = true;
                    // The pop is started and not awaited. The flag is already set when this line
                    // runs.
                    view.Navigation.PopModalAsync();
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteLogoutCommand Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Each color property follows the same pattern: an equal value returns early, and any
        /// other value goes to SetProperty with its name constant.
        /// </summary>
        public Color ProductionBGColor
        {
            get
            {
                return productionBGColor;
            }
            set
            {
                if (productionBGColor.Equals(value))
                    return;

                SetProperty(ref productionBGColor, value, ProductionBGColorPropertyName);
            }
        }

        public Color ProductionTextColor
        {
            get
            {
                return productionTextColor;
            }
            set
            {
                if (productionTextColor.Equals(value))
                    return;

                SetProperty(ref productionTextColor, value, ProductionTextColorPropertyName);
            }
        }

        /// <summary>
        /// Highlights Production by giving it a white background with BACKGROUND-colored text, and
        /// puts QA2 and Bogus in the inverse, unselected style. Each setter skips values that are
        /// already current.
        /// </summary>
        private void ExecuteProductionBGColorCommand()
        {
            QA2BGColor = Color.FromHex(ColorCodes.BACKGROUND);
            QA2TextColor = Color.White;
            ProductionBGColor = Color.White;
            ProductionTextColor = Color.FromHex(ColorCodes.BACKGROUND);
            BogusBGColor = Color.FromHex(ColorCodes.BACKGROUND);
            BogusTextColor = Color.White;
        }

        public Color QA2BGColor
        {
            get
            {
                return qa2BGColor;
            }
            set
            {
                if (qa2BGColor.Equals(value))
                    return;

                SetProperty(ref qa2BGColor, value, QA2BGColorPropertyName);
            }
        }

        public Color QA2TextColor
        {
            get
            {
                return qa2TextColor;
            }
            set
            {
                if (qa2TextColor.Equals(value))
                    return;

                SetProperty(ref qa2TextColor, value, QA2TextColorPropertyName);
            }
        }

        /// <summary>
        /// Same scheme as the Production case, with QA2 as the only highlighted selector.
        /// </summary>
        private void ExecuteQA2BGColorCommand()
        {
            ProductionBGColor = Color.FromHex(ColorCodes.BACKGROUND);
            ProductionTextColor = Color.White;
            QA2BGColor = Color.White;
            QA2TextColor = Color.FromHex(ColorCodes.BACKGROUND);
            BogusBGColor = Color.FromHex(ColorCodes.BACKGROUND);
            BogusTextColor = Color.White;
        }

        public Color BogusBGColor
        {
            get
            {
                return bogusBGColor;
            }
            set
            {
                if (bogusBGColor.Equals(value))
                    return;

                SetProperty(ref bogusBGColor, value, BogusBGColorPropertyName);
            }
        }

        public Color BogusTextColor
        {
            get
            {
                return bogusTextColor;
            }
            set
            {
                if (bogusTextColor.Equals(value))
                    return;

                SetProperty(ref bogusTextColor, value, BogusTextColorPropertyName);
            }
        }

        /// <summary>
        /// Same scheme again, with Bogus as the only highlighted selector.
        /// </summary>
        private void ExecuteBogusBGColorCommand()
        {
            ProductionBGColor = Color.FromHex(ColorCodes.BACKGROUND);
            ProductionTextColor = Color.White;
            QA2BGColor = Color.FromHex(ColorCodes.BACKGROUND);
            QA2TextColor = Color.White;
            BogusBGColor = Color.White;
            BogusTextColor = Color.FromHex(ColorCodes.BACKGROUND);
        }

        #endregion

        #region Database Tests

        /// <summary>
        /// fullTest adds the envoy, array, node and inverter passes after the system pass.
        /// maxCheckTime is a budget in milliseconds, and 0 means 5000. exceptionOnError and
        /// showSuccess govern what happens after the checks. The method returns at once; the work
        /// runs on a new thread.
        /// </summary>
        public static void CheckDatabase(bool fullTest, long maxCheckTime, bool exceptionOnError, bool showSuccess)
        {
            // A request made while another check is running is logged and dropped, not queued.
            if (checkDatabaseIsRunning)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CheckDatabase::: Database check already in progress.");
                return;
            }

            // Set on the calling thread before the worker starts, so a second call made right
            // after this one is already refused.
            checkDatabaseIsRunning = true;

            new System.Threading.Thread(new System.Threading.ThreadStart(delegate ()
            {

            bool success = true;
                // Wall-clock milliseconds. DateTime ticks are 100 ns, so dividing by 10000 gives
                // whole milliseconds for all the elapsed-time comparisons below.
                long startTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);       // TicksPerMillisecond  = 10000
            long endTime = 0;

            // Only exactly 0 is replaced. A negative budget is already exceeded after the first
            // system, so checkSystems returns after one system and every later pass is skipped.
            if (maxCheckTime == 0)
                maxCheckTime = 5000;                                    // Make sure you always set a maxCheck time!

            if (fullTest)
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CheckDatabase::: Start full test...");
            else
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CheckDatabase::: Start system-only test...");

            try
            {
                    // Id snapshots taken once before any check. Every later membership test
                    // compares against these lists, not against fresh queries.
                    List<int> systemIds = checkGetAllSystemIds();
                    List<int> envoyIds = checkGetAllEnvoyIds();
                    List<int> arrayIds = checkGetAllArrayIds();
                    List<int> nodeIds = checkGetAllNodeIds();
                    List<int> inverterIds = checkGetAllInverterIds();

                    // The check runs first, so it always executes. The combined result is false
                    // once any pass has failed.
                    success &= checkSystems(startTime, maxCheckTime, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && success;
                    endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

                    // Each later pass starts only while time remains. For example, with a 5000 ms
                    // budget and a system pass that took 5200 ms, none of the remaining passes
                    // run.
                    if (fullTest && ((endTime - startTime) < maxCheckTime))
                {
                        success &= checkGateways(systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && success;
                    endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

                    if ((endTime - startTime) < maxCheckTime)
                    {
                            success &= checkArrays(systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && success;
                            endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

                            if ((endTime - startTime) < maxCheckTime)
                            {
                                success &= checkNodes(systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && success;
                                endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

                                if ((endTime - startTime) < maxCheckTime)
                                {
                                    success &= checkInverters(systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && success;
                                }
                            }
                        }
                    }
                }
            catch (Exception)
            {
                // Any exception thrown during the checks counts as a failed check. The finish
                // steps below still run.
                success = false;
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Exception while checking database!");
                    }

                    // Cleared before the alerts are posted, so a new check may start while a
                    // result alert is still on screen.
                    checkDatabaseIsRunning = false;

                    endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CheckDatabase::: Finished, took " + (endTime - startTime).ToString() + " milliseconds.");

                    // Alerts are posted to the main thread because this code runs on the worker
                    // thread.
                    if (!success)
                    {
                        Device.BeginInvokeOnMainThread(() => Xamarin.Forms.DependencyService.Get<IAlertService>().
                        Displayalert("Debug_Alert_Problem", "Debug Alert", "Problem found in database! Check log.", null, null, null, "OK", null));

                        if (exceptionOnError)
                        {
                            Exception ex = new Exception("Database corruption detected");
                        }
                    }

                    // Strictly greater than the budget. A run that ends exactly at maxCheckTime is
                    // not reported as timed out.
                    if ((endTime - startTime) > maxCheckTime)
                        DebugWrite.WriteLine(DBG_LEVEL.HIGH, "CheckDatabase::: Timed out while checking database!");

                    // The OK alert appears only when the caller asked for it and every check that
                    // ran passed. A timed-out run can still report OK.
                    if (success && showSuccess)
                    {
                        Device.BeginInvokeOnMainThread(() => Xamarin.Forms.DependencyService.Get<IAlertService>().
                                                Displayalert("Debug_Alert_OK", "Debug Alert", "Database OK.", null, null, null, "OK", null));
                    }

                })).Start();
        }

        /// <summary>
        /// Always returns false. Callers write "returnValue &amp;= setCheckFailed()" so the running
        /// result becomes false while the check goes on to the next condition.
        /// </summary>
        static bool setCheckFailed()
        {
            return false;
        }

        /// <summary>
        /// Walks every envoy from the database and checks each one against the system it points to.
        /// Envoys with SystemId 0 are skipped. This list uses GetAllEnvoys(true), while the id
        /// snapshot uses GetAllEnvoys(false).
        /// </summary>
        static bool checkGateways(List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            // Check all envoy entries
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelEnvoy envoy in Configuration.Instance.JalnevelDatabase.GetAllEnvoys(true))
            {
                Jalnevel.InstallerToolkit.Models.JalnevelSystem currentSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(envoy.SystemId);

                // A nonzero system id that finds no system record counts as a dangling link: the
                // check fails and the envoy's own checks are skipped.
                if (envoy.SystemId != 0 && currentSystem == null)
                {
                    returnValue &= setCheckFailed();
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "checkGateways: ((envoy.SystemId != 0 && currentSystem == null) " + envoy.SystemId.ToString());
                }
                else if (envoy.SystemId != 0)
                {
                    // Runs the same per-envoy checks that checkSystem uses, so an envoy reached
                    // from both sides is checked, and may be logged, twice.
                    returnValue &= checkEnvoyForSystem(envoy, currentSystem, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Walks every array and checks it against its system. An array whose SystemId is 0 and
        /// finds no system is skipped. If a system is found for it, it is still checked.
        /// </summary>
        static bool checkArrays(List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
                {
            bool returnValue = true;

            // Check all array entries
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelArray array in Configuration.Instance.JalnevelDatabase.GetAllArrays())
            {
                Jalnevel.InstallerToolkit.Models.JalnevelSystem currentSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(array.SystemId);

                if (array.SystemId != 0 && currentSystem == null)
                {
                    returnValue &= setCheckFailed();
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "checkArrays: ((array.SystemId != 0) && (currentSystem == null)) " + array.SystemId.ToString());
                }
                else if (currentSystem != null)
                {
                    // Runs the array's checks, which include its nodes and their inverters.
                    returnValue &= CheckArrayForEnvoy(array, currentSystem, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Walks every node and checks it against the array it points to.
        /// </summary>
        static bool checkNodes(List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            // Check all node entries
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelNode node in Configuration.Instance.JalnevelDatabase.GetAllNodes())
                {
                Jalnevel.InstallerToolkit.Models.JalnevelArray currentArray = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(node.ArrayId);

                // An array returned with ArrayId 0 is treated as not found. The node fails and its
                // own checks are skipped.
                if (currentArray.ArrayId == 0)
                {
                    returnValue &= setCheckFailed();
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckNodes: (currentArray.ArrayId == 0) " + node.ArrayId.ToString());
                }
                else
                {
                    returnValue &= CheckNodeForArray(node, currentArray, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Walks every inverter and checks its envoy and node links directly, without going through
        /// systems or arrays.
        /// </summary>
        static bool checkInverters(List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            // Check all inverter entries
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter in Configuration.Instance.JalnevelDatabase.GetAllInverters())
            {
                Jalnevel.InstallerToolkit.Models.JalnevelEnvoy currentEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(inverter.EnvoyId);
                // An envoy returned with EnvoyId 0 is treated as absent, and null is passed on in
                // its place.
                if (currentEnvoy.EnvoyId == 0)
                    currentEnvoy = null;

                Jalnevel.InstallerToolkit.Models.JalnevelNode currentNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(inverter.NodeId);

                // Both checks run for every inverter, so one inverter can log an envoy failure and
                // a node failure.
                returnValue &= CheckInverterForEnvoy(inverter, currentEnvoy, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                returnValue &= CheckInverterForNode(inverter, currentNode, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Builds the system id snapshot that CheckDatabase takes before the checks start. The
        /// other id builders below work the same way. Duplicate ids are kept, since only membership
        /// is tested.
        /// </summary>
        static List<int> checkGetAllSystemIds()
        {
            List<int> systemIds = new List<int>();
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelSystem system in Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb())
            {
                systemIds.Add(system.SystemId);
            }

            return systemIds;
        }

        static List<int> checkGetAllArrayIds()
        {
            List<int> arrayIds = new List<int>();
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelArray array in Configuration.Instance.JalnevelDatabase.GetAllArrays())
            {
                arrayIds.Add(array.ArrayId);
            }

            return arrayIds;
        }

        static List<int> checkGetAllEnvoyIds()
        {
            List<int> envoyIds = new List<int>();
            // The envoy snapshot uses GetAllEnvoys(false), while checkGateways walks
            // GetAllEnvoys(true).
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelEnvoy envoy in Configuration.Instance.JalnevelDatabase.GetAllEnvoys(false))
            {
                envoyIds.Add(envoy.EnvoyId);
            }

            return envoyIds;
        }

        static List<int> checkGetAllNodeIds()
        {
            List<int> nodeIds = new List<int>();
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelNode node in Configuration.Instance.JalnevelDatabase.GetAllNodes())
            {
                nodeIds.Add(node.NodeId);
            }

            return nodeIds;
        }

        static List<int> checkGetAllInverterIds()
        {
            List<int> inverterIds = new List<int>();
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter in Configuration.Instance.JalnevelDatabase.GetAllInverters())
            {
                inverterIds.Add(inverter.InverterId);
            }

            return inverterIds;
        }

        /// <summary>
        /// First pass. It checks each system together with its envoys and arrays and applies the
        /// shared time budget after every system.
        /// </summary>
        static bool checkSystems(long startTime, long maxCheckTime, 
                            List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            List<Jalnevel.InstallerToolkit.Models.JalnevelSystem> systems = Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb();
            // An empty database counts as a pass. Only a log line is written.
            if (systems.Count == 0)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "No systems found to check");
                return returnValue;
            }

            // Loop throug all systems and ensure their IDs are correct bith in their own records as well as their Envoys and Arrays
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelSystem system in systems)
            {
                returnValue &= checkSystem(system, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                long endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

                // At or past the budget, it stops after the current system and returns what it has
                // found so far. CheckDatabase then skips the later passes because its own test
                // uses "<".
                if ((endTime - startTime) >= maxCheckTime)
                    return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Checks both the envoys and the arrays listed under this system. Arrays that also belong
        /// to one of these envoys are checked again through checkEnvoyForSystem.
        /// </summary>
        static bool checkSystem(Jalnevel.InstallerToolkit.Models.JalnevelSystem system,
                    List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            List<Jalnevel.InstallerToolkit.Models.JalnevelEnvoy> envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(system.SystemId);
            List<Jalnevel.InstallerToolkit.Models.JalnevelArray> arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(system.SystemId);

            foreach (Jalnevel.InstallerToolkit.Models.JalnevelEnvoy envoy in envoys)
            {
                returnValue &= checkEnvoyForSystem(envoy, system, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            foreach (Jalnevel.InstallerToolkit.Models.JalnevelArray array in arrays)
            {
                returnValue &= CheckArrayForEnvoy(array, system, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Verifies that the envoy points back to this system and that the system id is in the
        /// snapshot. It then checks the envoy's arrays against the same system, and the envoy's
        /// inverters against this envoy and their own nodes.
        /// </summary>
        static bool checkEnvoyForSystem(Jalnevel.InstallerToolkit.Models.JalnevelEnvoy envoy, Jalnevel.InstallerToolkit.Models.JalnevelSystem system,
                   List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
                {
            bool returnValue = true;

            // Both conditions are tested independently, so one envoy can log two failures here.
            if (envoy.SystemId != system.SystemId)
            {
                        returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "checkEnvoyForSystem: (envoy.SystemId != system.SystemId): " + envoy.SystemId.ToString() + " " + system.SystemId.ToString());
            }

            if (!systemIds.Contains(envoy.SystemId))
            {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "checkEnvoyForSystem: (!systemIds.Contains(envoy.SystemId)): " + envoy.SystemId.ToString());
            }

            // Loop through all arrays registered for our envoy
            List<Jalnevel.InstallerToolkit.Models.JalnevelArray> arrays = Configuration.Instance.JalnevelDatabase.GetArraysByEnvoyId(envoy.EnvoyId);

            // Arrays found by envoy id are checked against this envoy's system. An array of this
            // envoy that names another system fails.
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelArray array in arrays)
            {
                returnValue &= CheckArrayForEnvoy(array, system, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            // Each inverter listed for the envoy is checked against the envoy and against the node
            // its NodeId resolves to. A missing node fails in CheckInverterForNode.
            List<Jalnevel.InstallerToolkit.Models.JalnevelInverter> inverters = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbForEnvoyId(envoy.EnvoyId);
            foreach (Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter in inverters)
            {
                Jalnevel.InstallerToolkit.Models.JalnevelNode currentNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(inverter.NodeId);
                returnValue &= CheckInverterForEnvoy(inverter, envoy, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                returnValue &= CheckInverterForNode(inverter, currentNode, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Checks the array against the given system and the id snapshots, then goes down to every
        /// node on the array.
        /// </summary>
        static bool CheckArrayForEnvoy(Jalnevel.InstallerToolkit.Models.JalnevelArray array, Jalnevel.InstallerToolkit.Models.JalnevelSystem system,
                    List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            if (array.SystemId != system.SystemId)
                {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckArrayForEnvoy: (array.SystemId != system.SystemId): " + array.SystemId.ToString() + "/" + system.SystemId.ToString());
                    }

            if (!systemIds.Contains(array.SystemId))
                {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckArrayForEnvoy: (!systemIds.Contains(array.SystemId)): " + array.SystemId.ToString());
            }

            // EnvoyId 0 is accepted, so an array need not be tied to an envoy. Any other envoy id
            // must be in the envoy snapshot.
            if (array.EnvoyId != 0 && !envoyIds.Contains(array.EnvoyId))
            {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckArrayForEnvoy: (!envoyIds.Contains(array.EnvoyId)): " + array.EnvoyId.ToString());
            }

            // Loop through all nodes registered for our array
            List<Jalnevel.InstallerToolkit.Models.JalnevelNode> nodes = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(array.ArrayId);

            foreach (Jalnevel.InstallerToolkit.Models.JalnevelNode node in nodes)
                {
                returnValue &= CheckNodeForArray(node, array, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            return returnValue;
            }

        /// <summary>
        /// Checks that the node points back to this array and that the array id is in the snapshot,
        /// then checks any inverter on the node.
        /// </summary>
        static bool CheckNodeForArray(Jalnevel.InstallerToolkit.Models.JalnevelNode node, Jalnevel.InstallerToolkit.Models.JalnevelArray array,
                        List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
            {
                    bool returnValue = true;

            if (node.ArrayId != array.ArrayId)
                    {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckNodeForArray: (node.ArrayId != array.ArrayId): " + node.ArrayId.ToString() + "/" + array.ArrayId.ToString());
            }

            if (!arrayIds.Contains(node.ArrayId))
            {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckNodeForArray: (!arrayIds.Contains(node.ArrayId)): " + node.ArrayId.ToString());
            }

            // A node without an inverter passes this part and ends its checks here.
            Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(node.NodeId);
            if (inverter != null)
            {
                // The envoy comes from the array, not the inverter. An inverter whose EnvoyId
                // differs from its array's envoy therefore fails CheckInverterForEnvoy.
                Jalnevel.InstallerToolkit.Models.JalnevelEnvoy currentEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(array.EnvoyId);
                returnValue &= CheckInverterForEnvoy(inverter, currentEnvoy, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
                returnValue &= CheckInverterForNode(inverter, node, systemIds, envoyIds, arrayIds, nodeIds, inverterIds) && returnValue;
            }

            return returnValue;
        }              

        /// <summary>
        /// Compares the inverter's envoy link with the given envoy and with the envoy id snapshot.
        /// </summary>
        static bool CheckInverterForEnvoy(Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter, Jalnevel.InstallerToolkit.Models.JalnevelEnvoy envoy,
                        List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;
             
            // EnvoyId 0 means no envoy, and the inverter passes without any comparison.
            if (inverter.EnvoyId != 0)
            {
                if (inverter.EnvoyId != envoy.EnvoyId)
                {
                    returnValue &= setCheckFailed();
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInverterForEnvoy: (inverter.EnvoyId != envoy.EnvoyId) " + inverter.EnvoyId.ToString() + "/" + envoy.EnvoyId.ToString());
                }

                if (!envoyIds.Contains(inverter.EnvoyId))
                {
                    returnValue &= setCheckFailed();
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInverterForEnvoy: (!envoyIds.Contains(inverter.EnvoyId)): " + inverter.EnvoyId.ToString());
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Validates the inverter's node link. The branches form an else-if chain, so at most one
        /// failure is logged per call. A null node fails at once.
        /// </summary>
        static bool CheckInverterForNode(Jalnevel.InstallerToolkit.Models.JalnevelInverter inverter, Jalnevel.InstallerToolkit.Models.JalnevelNode node,
                        List<int> systemIds, List<int> envoyIds, List<int> arrayIds, List<int> nodeIds, List<int> inverterIds)
        {
            bool returnValue = true;

            if (node == null)
            {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInverterForNode: (node == null)");
            }
            else if (inverter.NodeId != node.NodeId)
            {
                returnValue &= setCheckFailed();
                // Both the id mismatch and the snapshot test need a non-null node. The snapshot
                // test runs only when the ids already match.
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInverterForNode: (inverter.NodeId != node.NodeId): " + inverter.NodeId.ToString() + "/" + node.NodeId.ToString());
            }
            else if (!nodeIds.Contains(inverter.NodeId))
            {
                returnValue &= setCheckFailed();
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInverterForNode: (!nodeIds.Contains(inverter.NodeId)): " + inverter.NodeId.ToString());
            }

            return returnValue;
        }
        #endregion
    }
}
