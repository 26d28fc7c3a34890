/*
 * Keeps a downloaded set of device firmware files on this phone and pushes it to a device during
 * an upgrade. A check gets an upgrade-server base URL from the cloud API and saves
 * pkg_versions.xml and upgrade_files.xml into the partial directory. It then compares build times
 * with the full bundle and works out which package files are still missing. A download passes
 * those packages, their checksums and the script files to the platform FileDownload service, whose
 * per-file callbacks move finished files from the staging directory into the partial directory.
 * When every file has settled, the callbacks build a new bundle that replaces the full directory
 * by renaming. The single shared instance holds the directory paths set by setupDirectories, the
 * tracking list the callbacks read, and SoftwareDownloadState, whose return to Idle also runs any
 * deferred beta-setting reaction.
 */
namespace Jalnevel.InstallerToolkit
{
    using Jalnevel.InstallerToolkit.Alerts;
    using Jalnevel.InstallerToolkit.Localization;
    using Jalnevel.InstallerToolkit.Models;
    using Jalnevel.InstallerToolkit.OAuth;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    /// <summary>
    /// This singleton class is responsible for:
    /// - Checking for Envoy Software updates from the Jalnevel upgrade server.
    /// - Downloading Envoy Software updates from the Jalnevel upgrade server to this mobile device.
    /// - Telling other classes/pages whether an Envoy Software update is available.
    /// - Determining if an Envoy Software update is present on this mobile device.
    /// - Uploading the Envoy Software update to an Envoy.
    /// - Managing any Envoy Software update errors.
    /// </summary>
    public sealed class EnvoySoftwareUpdate : INotifyPropertyChanged
    {
        /// <summary>
        /// The static readonly initializer runs the private constructor once, the first time the
        /// type is used, so that first access already reads Configuration and creates or empties
        /// directories on disk.
        /// </summary>
        private static readonly EnvoySoftwareUpdate instance = new EnvoySoftwareUpdate();

        /// <summary>
        /// Idle is the only state in which ReactToBetaSettingsChange acts at once; in either busy
        /// state it records a deferred reaction that the SoftwareDownloadState setter runs on the
        /// next return to Idle.
        /// </summary>
        public enum EnvoySoftwareUpdateState
        {
            Idle,
            CheckingForUpdates,
            DownloadingUpdates
        };

        /// <summary>
        /// FileMissingFromUpgradeServerError is chosen only when an XML download exception message
        /// contains "404 (Not Found)"; every other failure of a check or download is reported as
        /// ConnectionError or DownloadError.
        /// </summary>
        public enum EnvoySoftwareUpdateError
        {
            NoError,
            ConnectionError,
            DownloadError,
            FileMissingFromUpgradeServerError
        }

        /// <summary>
        /// Counts real state transitions, so an observer can see that something happened even when
        /// the state returns to the value it had before. The field is public, and writing it
        /// directly skips the change notification that the property raises.
        /// </summary>
        public int softwareDownloadStateUpdated = 0;
        public int SoftwareDownloadStateUpdated {
            get
            {
                return softwareDownloadStateUpdated;
            }
            set
            {
                // The equality guard means assigning the current value raises no PropertyChanged
                // event, so observers only hear about real changes.
                if (softwareDownloadStateUpdated == value)
                {
                    return;
                }
                softwareDownloadStateUpdated = value;
                OnPropertyChanged("SoftwareDownloadStateUpdated");
            }
        }

        /// <summary>
        /// Backing value for DownloadPercentProgress. It holds a fraction from 0 to 1, not a
        /// percentage; FileDownloadFinishedAction multiplies it by 100 only when it writes the log.
        /// </summary>
        private float percentProgress;
        public float DownloadPercentProgress {
            get
            {
                return percentProgress;
            }
            set
            {
                // Exact float comparison: any tiny difference counts as a change.
                // FileDownloadProgressAction throttles its own writes, so most reports never reach
                // this setter.
                if (percentProgress == value)
                {
                    return;
                }
                percentProgress = value;
                OnPropertyChanged("DownloadPercentProgress");
            }
        }

        private EnvoySoftwareUpdateState softwareUpdateState = EnvoySoftwareUpdateState.Idle;
        /// <summary>
        /// The setter is private, so only the check, download and callback methods in this class
        /// move the state. Observers outside the class can only read it and subscribe to its
        /// changes.
        /// </summary>
        public EnvoySoftwareUpdateState SoftwareDownloadState
        {
            get
            {
                return softwareUpdateState;
            }
            private set
            {
                // Returning early on an equal value also skips the counter bump, the icon refresh
                // and the deferred beta reaction below, which matters in the constructor where the
                // field already starts at Idle.
                if (softwareUpdateState == value)
                {
                    return;
                }
                softwareUpdateState = value;
                // Order of side effects: notify observers of the state, bump the transition
                // counter (which raises its own notification), refresh the download icon, and only
                // then run any pending beta reaction.
                OnPropertyChanged("SoftwareDownloadState");
                SoftwareDownloadStateUpdated++;
                // Every real state change refreshes the download icon on the shared EnvoyDownload
                // instance, so the icon follows the checking, downloading and idle phases.
                EnvoyDownload.Instance.UpdateDownloadIconName();
                // A beta switch made while busy is applied here on the next return to Idle.
                // ReactToBetaSettingsChange starts a new check and then clears the flag, so the
                // reaction runs once.
                if (value == EnvoySoftwareUpdateState.Idle && lateReactToBetaSettingsChange)
                {
                    ReactToBetaSettingsChange();
                }
            }
        }

        private EnvoySoftwareUpdateError error = EnvoySoftwareUpdateError.NoError;
        /// <summary>
        /// The setter is private; each check, URL request, XML download and package download starts
        /// by resetting it to NoError, so it describes the most recent operation only.
        /// </summary>
        public EnvoySoftwareUpdateError Error
        {
            get
            {
                return error;
            }
            // Inner steps may set their own values before an outer step overwrites them; for
            // example, an XML 404 is briefly FileMissingFromUpgradeServerError before the caller
            // replaces it with ConnectionError.
            private set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged("Error");
            }
        }

        private bool updateAvailableFromUpgradeServer = false;
        /// <summary>
        /// True when the server lists package files that are neither in the full bundle with
        /// matching info nor intact in the partial directory. It is cleared at the start of each
        /// check and after a successful bundle build.
        /// </summary>
        public bool EnvoySoftwareUpdateAvailableFromUpgradeServer
        {
            get
            {
                return updateAvailableFromUpgradeServer;
            }
            private set
            {
                // The guard keeps redundant assignments, made at the start of every check, from
                // sending extra change events to bound pages.
                if (updateAvailableFromUpgradeServer == value)
                {
                    return;
                }
                updateAvailableFromUpgradeServer = value;
                OnPropertyChanged("EnvoySoftwareUpdateAvailableFromUpgradeServer");
            }
        }

        private double updateAvailableFromUpgradeServerTotalSize = 0;
        /// <summary>
        /// Size in megabytes of the packages still to download, rounded as in
        /// GetEnvoyPackageFilesToBeDownloadedTotalSize. AllowedToDownloadWithAlerts inserts it into
        /// the cellular-download prompt.
        /// </summary>
        public double EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize
        {
            get
            {
                return updateAvailableFromUpgradeServerTotalSize;
            }
            private set
            {
                if (updateAvailableFromUpgradeServerTotalSize == value)
                {
                    return;
                }
                updateAvailableFromUpgradeServerTotalSize = value;
                OnPropertyChanged("EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize");
            }
        }

        private DownloadProgress downloadProgress = new DownloadProgress();
        /// <summary>
        /// Counters inside this object, such as FilesDownloadedSoFar, are changed in place by the
        /// download code; that does not run this setter, so only replacing the whole object raises
        /// this property's event.
        /// </summary>
        public DownloadProgress DownloadProgress
        {
            get
            {
                return downloadProgress;
            }
            set
            {
                // Object.Equals is used, so assigning an equal object, or the same instance,
                // raises nothing.
                if (Object.Equals(downloadProgress, value))
                {
                    return;
                }
                downloadProgress = value;
                OnPropertyChanged("DownloadProgress");
            }
        }

        // Class variable for singleton pattern
        public static EnvoySoftwareUpdate Instance
        {
            get
            {
                // Instance is the only way to reach the class, because the constructor is private.
                return instance;
            }
        }

        /// <summary>
        /// One entry per file request in the current download set, or null when no set is active.
        /// Callbacks copy the reference to a local before reading it, because
        /// CancelDownloadRequestsInProgress can set it to null from another thread.
        /// </summary>
        public List<FileDownloadTracking> envoySwDownloadTracking;
        /// <summary>
        /// Budget for automatic re-checks after a size mismatch. User-started checks reset it to 2,
        /// and each automatic retry uses one.
        /// </summary>
        private int retriesRemaining = 2;

        public const int DOWNLOAD_BUFFER_SPACE_BYTES = 52428800;

        /// <summary>
        /// Running estimate of total bytes in the download set. It starts as the sum of package
        /// sizes from the XML and is corrected as each file finishes and reports its real size.
        /// </summary>
        private long expectedTotalDownloadSize = 0;
        /// <summary>
        /// Bytes counted so far across all files. It is raised only by the forward-only deltas in
        /// the progress and finish callbacks, so duplicate or backward reports add nothing.
        /// </summary>
        private long currentTotalDownloadSize = 0;

        /// <summary>
        /// Created new by each UpgradeEnvoy call to watch the phone's Wi-Fi network while the
        /// device upgrades; showAlert reads its originalSsid.
        /// </summary>
        private SsidCheck ssidChecker;
        /// <summary>
        /// Replaced by each UpgradeEnvoy call and cancelled when that call ends or when
        /// stopWaitingForUpgrade runs; showAlert does nothing once it is cancelled.
        /// </summary>
        private CancellationTokenSource cancelSsidCheck = new CancellationTokenSource();
        /// <summary>
        /// Passed to the SSID checker unchanged. UpgradeEnvoy sets it to true before it starts
        /// monitoring.
        /// </summary>
        private bool ignoreNetworkOutage = true;

        /// <summary>
        /// Set when a beta-setting change arrives while a check or download is busy; the
        /// SoftwareDownloadState setter reads it when the state returns to Idle.
        /// </summary>
        private bool lateReactToBetaSettingsChange = false;

        private EnvoySoftwareUpdate()
        {
            // The constructor runs once, from the static field initializer.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor() called.");

            // On a fresh instance the tracking list is still null, so this call finds nothing to
            // cancel.
            CancelDownloadRequestsInProgress();

            SoftwareDownloadStateUpdated = 0;
            // The field already starts at Idle, so this assignment returns early: no icon refresh
            // and no deferred beta reaction run during construction.
            SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
            Error = EnvoySoftwareUpdateError.NoError;
            DownloadProgress = new DownloadProgress();
            EnvoySoftwareUpdateAvailableFromUpgradeServer = false;
            EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = 0;
            // The message object must exist before any download finishes, because the download and
            // callback paths call sendDownloadFinished on it without a null check.
            envoySoftwareUpdateMessage = new EnvoySoftwareUpdateMessage();
            // Paths are filled in last, after the state is reset; until this runs every directory
            // path is an empty string.
            setupDirectories();
        }

        /// <summary>
        /// Picks the beta or the general set of directory names and makes sure the directories
        /// exist. It runs from the constructor, on a beta switch and from ClearBundleFull, so all
        /// file operations follow the current beta choice.
        /// </summary>
        public void setupDirectories()
        {
            // The Library directory is a sibling of the Personal folder (Personal/../Library), and
            // every bundle directory is created inside it.
            var libraryDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                                          "..", LIBRARY_DIRNAME);

            // Beta paths are used only when the user chose beta and beta is also allowed; if
            // either is false the general directories are used, even if the beta directories still
            // hold files.
            if (Configuration.Instance.GetUseBeta() && Configuration.Instance.GetBetaAllowed())
            {
                currentPartialDir = BETA_BUNDLE_PARTIAL_DIRNAME;
                BundleFullDirPath = Path.Combine(libraryDir, BETA_BUNDLE_FULL_DIRNAME);
                BundlePartialDirPath = Path.Combine(libraryDir, BETA_BUNDLE_PARTIAL_DIRNAME);
                BundleTempDirPath = Path.Combine(libraryDir, BETA_BUNDLE_TEMP_DIRNAME);
                BtsTempDirPath = Path.Combine(libraryDir, BETA_BTS_TEMP_DIRNAME);
            }
            else
            {
                currentPartialDir = GA_BUNDLE_PARTIAL_DIRNAME;
                BundleFullDirPath = Path.Combine(libraryDir, GA_BUNDLE_FULL_DIRNAME);
                BundlePartialDirPath = Path.Combine(libraryDir, GA_BUNDLE_PARTIAL_DIRNAME);
                BundleTempDirPath = Path.Combine(libraryDir, GA_BUNDLE_TEMP_DIRNAME);
                BtsTempDirPath = Path.Combine(libraryDir, GA_BTS_TEMP_DIRNAME);
            }
            // The scratch directory has one name for both beta and general builds, because it only
            // holds copies made during an upload and is rebuilt before each use.
            ScratchDuringUpgradeDir = Path.Combine(libraryDir, SCRATCH_DURING_UPGRADE_DIRNAME);

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundleFulDirPath:     " + BundleFullDirPath);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundlePartialDirPath: " + BundlePartialDirPath);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundleTempDirPath:    " + BundleTempDirPath);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BtsTempDirPath:       " + BtsTempDirPath);

            //---------------------------------------------------------------------------------------------------//
            // Create the following directories if they doesn't already exist.
            // For general availability:
            //     BundleFull:     Software currently on this mobile device - provides full set of Envoy SW.
            //     BundlePartial:  Download of new Envoy SW may be incomplete, so put the new download here until it is successful.
            // For beta:
            //     BetaBundleFull:     Software currently on this mobile device - provides full set of Envoy SW.
            //     BetaBundlePartial:  Download of new Envoy SW may be incomplete, so put the new download here until it is successful.
            //
            if (Directory.Exists(BundleFullDirPath))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundleFull Dir already exists.");
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundleFull Dir does not exist. Creating it.");
                // Directories are created through the platform IFileService so they can be kept
                // out of device backups; the partial directory below is created the same way.
                DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(BundleFullDirPath);
            }

            if (Directory.Exists(BundlePartialDirPath))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundlePartial Dir already exists.");
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BundlePartial Dir does not exist. Creating it.");
                DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(BundlePartialDirPath);
            }

            //---------------------------------------------------------------------------------------------------//
            // Create the following directories if they doesn't already exist.
            //     BtsTemp:        Staging area for new Envoy SW - files are placed here prior to moving to BundlePartial.
            //
            if (Directory.Exists(BtsTempDirPath))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BtsTemp Dir already exists.");

                // Delete anything that might already be in this directory.
                foreach (string path in Directory.GetFiles(BtsTempDirPath))
                {
                    File.Delete(path);
                }
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): BtsTemp Dir does not exist. Creating it.");
                // A missing staging directory is created empty, so there is nothing to delete in
                // this branch.
                DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(BtsTempDirPath);
            }
            // Logs the persisted update flag left from the last check, which can be out of date
            // until a new check finishes.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.constructor(): EnvoySoftwareUpdateAvailableLastTimeWeTalkedToUpgradeServer: " + Configuration.Instance.getEnvoyUpdateInEnlighten().ToString());
        }

        /// <summary>
        /// Runs in three steps: get the upgrade-server URL, download the two XML descriptions into
        /// the partial directory, then compare them with the full bundle. User-started checks show
        /// alerts on failure and reset the retry budget; background checks fail quietly. It may
        /// start an auto-download and may call itself again after a size mismatch.
        /// </summary>
        public async Task CheckUpgradeServerForEnvoySoftwareUpdateAsync(bool userInitiated)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync() called.");

            if (userInitiated)
            {
                // Only a user-started check restores the full budget, so automatic re-checks
                // started by this method or by the download callbacks cannot keep renewing it.
                retriesRemaining = 2;
            }
            //---------------------------------------------------------------------------------------------------//
            // Look to see whether a new Envoy Software update is available from the upgrade server.
            //
            Error = EnvoySoftwareUpdateError.NoError;
            // The state is set before the first await, so it changes at once on the calling thread
            // and observers see the check start before any network call.
            SoftwareDownloadState = EnvoySoftwareUpdateState.CheckingForUpdates;
            // Cleared first so that a failed check does not leave an earlier positive result or
            // size showing.
            EnvoySoftwareUpdateAvailableFromUpgradeServer = false;
            EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = 0;

            // Set only when the bundle looked current but its file sizes did not match the server;
            // the re-check happens after the state returns to Idle.
            bool tryAgain = false;

            try
            {
                // First step is to download upgrade_url from Enlighten. upgrade_url IS the url for the upgrade server.
                if (await DownloadUpgradeServerUrlFromEnlightenAsync())
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): Successfully downloaded upgrade server url from Enlighten.");

                    // Second step is to download the two xml files from the upgrade server.
                    // These two files contain the description of the latest Envoy Software update.
                    if (await DownloadXmlFilesFromUpgradeServerAsync())
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): Successfully downloaded xml files from Upgrade Server.");

                        // Also returns true when the partial pkg_versions.xml is missing or the
                        // comparison throws, so a bad description is treated as "nothing to
                        // download" rather than an error.
                        if (IsDeviceUpToDateWithUpgradeServer())
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): \n\n********** DEVICE IS UP TO DATE WITH THE UPGRADE SERVER **********\n\n");

                            // Even with matching build times, every package in the full bundle is
                            // checked by size with HEAD requests, so a truncated file in the full
                            // bundle is still caught.
                            if (await CheckForValidFileSizes())
                            {
                                // Saves a "no update" result so later launches and the
                                // auto-download condition below see it.
                                Configuration.Instance.SetEnvoyUpdateInEnlighten(false);
                            }
                            else
                            {
                                // If files don't match, start over with device with a new BundleFull
                                ClearBundleFull();
                                tryAgain = true;
                            }
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): \n\n********** DEVICE IS _NOT_ UP TO DATE WITH THE UPGRADE SERVER ***********\n\n");

                            // The available flag, the size in megabytes and the persisted flag are
                            // set together so the UI, the cellular prompt and auto-download agree.
                            EnvoySoftwareUpdateAvailableFromUpgradeServer = true;
                            // Reads the list that IsDeviceUpToDateWithUpgradeServer has just
                            // rebuilt, so the figure matches the log below.
                            EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = GetEnvoyPackageFilesToBeDownloadedTotalSize();
                            Configuration.Instance.SetEnvoyUpdateInEnlighten(true);

                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                                "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync():\n\n" +
                                "The upgrade server contains Envoy package files that have not yet been downloaded to this mobile device.\n" +
                                "The following Envoy package files need to be downloaded (" +
                                envoyPackageFilesToBeDownloaded.Count.ToString() + " files, " +
                                EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize.ToString() + " MB):\n");
                            foreach (EnvoyPackageInfo pkg in envoyPackageFilesToBeDownloaded)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, pkg.Filename + " (" + pkg.Size.ToString() + ")");
                            }
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): ERROR - Failed to download xml files from upgrade server. ");
                        // Any failure from the XML step is reported here as ConnectionError, which
                        // replaces the FileMissingFromUpgradeServerError the XML method may have
                        // set.
                        Error = EnvoySoftwareUpdateError.ConnectionError;
                        if (userInitiated)
                        {
                            // The alert only appears for user-started checks; background checks
                            // record the error and stay silent.
                            await ToolkitAlerts.DisplayAlertWithIdAsync("ProblemGettingDataFromEnlighten");
                        }
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): ERROR - Failed to download upgrade server url from Enlighten. ");
                    // The URL step failed (not logged in, no network, cloud API unreachable, or no
                    // URL in the reply); it is handled the same way as an XML failure.
                    Error = EnvoySoftwareUpdateError.ConnectionError;
                    if (userInitiated)
                    {
                        await ToolkitAlerts.DisplayAlertWithIdAsync("ProblemGettingDataFromEnlighten");
                    }
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(): EXCEPTION: " + e.Message);
                // An unexpected exception anywhere in the steps clears the result, in case the
                // available flag was set before the throw.
                EnvoySoftwareUpdateAvailableFromUpgradeServer = false;
                EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = 0;
                Error = EnvoySoftwareUpdateError.ConnectionError;
                if (userInitiated)
                {
                    await ToolkitAlerts.DisplayAlertWithIdAsync("ProblemGettingDataFromEnlighten");
                }
            }

            // Any tracked download set is cancelled and the tracking list set to null when a check
            // ends; callbacks that arrive later find no list and return.
            CancelDownloadRequestsInProgress();

            // Returning to Idle here also runs a deferred beta reaction if one is pending, before
            // the auto-download and retry steps below.
            SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
            //---------------------------------------------------------------------------------------------------//
            /* Start the Envoy software auto-downloader if setting allows - after xml files downloaded */
            if (Configuration.Instance.getEnvoyUpdateInEnlighten() && Configuration.Instance.GetAutoDownloadEnvoySw())
            {
                bool isAutoDownload = true;
                // The check without alerts is used because this path can run with no page able to
                // show a dialog; passing true also requires Wi-Fi.
                if (AllowedToDownload(isAutoDownload))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Attempt to start software auto-download.");
                    await EnvoyDownloadPage.DownloadSoftwareIfPossible(isAutoDownload);
                }
            }

            if (tryAgain)
            {
                // The counter drops before the recursive check, and the re-check is automatic, so
                // nested retries see the reduced count and a chain of failures stops at zero.
                if (retriesRemaining > 0)
                {
                    retriesRemaining--;
                    await CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
                }
                else
                {
                    // Old bundle is going what if tryAgain fails?  Lets keep showing that there is an update
                    // so that the user can try again.
                    EnvoySoftwareUpdateAvailableFromUpgradeServer = true;
                    // The list comes from the last comparison, which after ClearBundleFull may
                    // list every server package, so the size shown is what a fresh download would
                    // cost.
                    EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = GetEnvoyPackageFilesToBeDownloadedTotalSize();
                    // Persisting true means the next launch or check still offers the download
                    // after the retries run out.
                    Configuration.Instance.SetEnvoyUpdateInEnlighten(true);
                }
            }
            //---------------------------------------------------------------------------------------------------//

        }

        /*
         * Test whether auto or manual download of Envoy software is allowed.
         * This function just tests exerything that does not need Alerts.  This
         * function can be called before a valid Activity has been attached to
         * the application.
         */
        public bool AllowedToDownload(bool isAutoDownload)
        {
            // Truth table: auto requested with the auto setting off gives false; connected to the
            // device's own access point gives false; no network gives false; Wi-Fi gives true;
            // cellular only gives true for manual and false for auto.
            if (isAutoDownload && !Configuration.Instance.GetAutoDownloadEnvoySw())
            {
                return false;
            }
            bool allowedToDownload = false;
            // Access-point mode means the phone's network is the device itself, so there is no
            // internet path even when a network reports as available.
            if (!Configuration.Instance.IsConnectedViaAPMode() && Configuration.Instance.IsNetworkAvailable())
            {
                if (Configuration.Instance.IsWifiNetworkAvailable())
                {
                    allowedToDownload = true;
                }
                else if (!isAutoDownload)
                {
                    allowedToDownload = true;
                }
            }
            return allowedToDownload;
        }

        /*
         * Test whether isAutoDownload is true and auto download of Envoy software can begin.
         * This function just tests exerything that does not need Alerts.
         */
        public bool EnvoySoftwareCouldAutoDownload()
        {
            // Gives the same result as AllowedToDownload(true): the auto setting must be on, the
            // phone must not be in access-point mode, and both a network and Wi-Fi must be
            // available.
            if (!Configuration.Instance.GetAutoDownloadEnvoySw())
            {
                return false;
            }
            bool couldAutoDownload = false;

            // Part of test in 1st condition will end auto download if use is connected via Wi-Fi to device and
            // lose internet access.
            if (!Configuration.Instance.IsConnectedViaAPMode() && Configuration.Instance.IsNetworkAvailable() && Configuration.Instance.IsWifiNetworkAvailable())
            {
                couldAutoDownload = true;
            }
            return couldAutoDownload;
        }

        /// <summary>
        /// The interactive version of AllowedToDownload. Manual requests in access-point mode or
        /// with no network show an alert that can open the Wi-Fi settings, and cellular-only manual
        /// requests ask for confirmation with the update size. Auto requests never show an alert
        /// and return false wherever a prompt would be needed.
        /// </summary>
        public async Task<bool> AllowedToDownloadWithAlerts(bool isAutoDownload) 
        {
            if (isAutoDownload && !Configuration.Instance.GetAutoDownloadEnvoySw())
            {
                return false;
            }
            bool allowedToDownload = false;
            // Access-point mode never allows a download, even when the user opens the settings
            // from the alert; the user has to request the download again after switching networks.
            if (Configuration.Instance.IsConnectedViaAPMode())
            {
                if (isAutoDownload)
                {
                    return false;
                }
                int resultIndex;
                // The two alert ids differ only in whether a settings button can be offered; in
                // both, index 0 means dismiss and 1 means open the settings.
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    resultIndex = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButConnectedViaAPMode");
                }
                else
                {
                    resultIndex = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButConnectedViaAPModeNoSettings");
                }
                // Index 1 opens the system Wi-Fi settings; any other non-zero index is only
                // logged.
                if (resultIndex != 0)
                {
                    if (resultIndex == 1)
                    {
                        DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "AllowedToDownloadWithAlerts - unexpected answer - ", resultIndex.ToString());
                    }
                }
            }
            else if (Configuration.Instance.IsNetworkAvailable())
            {
                // With Wi-Fi both auto and manual downloads are allowed, and no prompt is shown.
                if (Configuration.Instance.IsWifiNetworkAvailable())
                {
                    allowedToDownload = true;
                }
                else if (isAutoDownload)
                {
                    // Auto-downloads never use cellular data here; only a manual request can reach
                    // the cellular prompt below.
                    allowedToDownload = false;
                }
                else
                {
                    Dictionary<string, string> models = new Dictionary<string, string>();
                    // Builds the value for the %{updateSize} placeholder from the megabyte total
                    // and a localized unit label; with a 250 MB total the placeholder becomes
                    // "250" followed by a space and the localized unit.
                    string sizeInMBs = string.Format("{0} {1}", Instance.EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize,
                        JalnevelLocalization.GetLocalizedString("Megabytes"));
                    models.Add("%{updateSize}", sizeInMBs);

                    // Button index 0 declines the cellular download; any other index accepts it.
                    if (await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoySwDownloadOverCellular", models) == 0)
                    {
                        allowedToDownload = false;
                    }
                    else
                    {
                        allowedToDownload = true;
                    }
                }
            }
            else // network is not available
            {
                // With no network an auto request fails quietly; a manual request goes on to the
                // alert below but still returns false whatever the user chooses.
                if (isAutoDownload)
                {
                    return false;
                }
                allowedToDownload = false;
                int resultIndex;
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    resultIndex = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButNotConnected");
                }
                else
                {
                    resultIndex = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButNotConnectedNoSettings");
                }
                if (resultIndex != 0)
                {
                    if (resultIndex == 1)
                    {
                        DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "AllowedToDownloadWithAlerts - unexpected answer - ", resultIndex.ToString());
                    }
                }
            }
            return allowedToDownload;
        }

        /// <summary>
        /// Applies a beta on/off switch by rebuilding the directory paths and starting a fresh
        /// check. When the class is busy it only sets a flag, and the SoftwareDownloadState setter
        /// replays the call on the next return to Idle.
        /// </summary>
        public void ReactToBetaSettingsChange()
        {
            // reSetup the update classes in case the user has just switched beta on or off; this will
            // cause new directories to be made for beta and GA
            if (Instance.SoftwareDownloadState == EnvoySoftwareUpdateState.Idle)
            {
                // Paths must be switched before the check starts, because the check writes the XML
                // files into whichever partial directory is current.
                Instance.setupDirectories();
                // The check is started without waiting for it. It runs on this thread until its
                // first await, and by then it has already moved the state to CheckingForUpdates.
                Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false).IgnoreResult();
                // The flag is cleared after the check starts, so the Idle transition that check
                // makes when it finishes does not run this reaction again.
                lateReactToBetaSettingsChange = false;
            }
            else
            {
                // Applying the switch now would change directory paths under a running check or
                // download, so it waits for the setter to call back on Idle.
                lateReactToBetaSettingsChange = true;
            }
        }

        double BackgroundTimeRemaining()
        {
            return double.MaxValue;
        }

        /// <summary>
        /// Starts a download of everything the last check marked missing, and returns at once. The
        /// work runs on a thread-pool task, so the state setters here raise PropertyChanged off the
        /// UI thread. Completion is reported through FileDownloadFinishedAction, not through this
        /// method.
        /// </summary>
        public void DownloadPackageFilesFromUpgradeServer(bool isAutoDownload)
        {
            Task tsk = new Task(() =>
            {
                // Byte totals restart for each download set; progress callbacks from this set then
                // accumulate into them.
                expectedTotalDownloadSize = 0;
                currentTotalDownloadSize = 0;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadPackageFilesFromUpgradeServer start.");

                Error = EnvoySoftwareUpdateError.NoError;
                // Set before any file work, so the UI shows downloading while requests are being
                // built.
                SoftwareDownloadState = EnvoySoftwareUpdateState.DownloadingUpdates;

                // Staging is emptied so that each file in it at completion time comes from this
                // download set.
                foreach (string path in Directory.GetFiles(BtsTempDirPath))
                {
                    File.Delete(path);
                }

                //  do we have permission to download over cellular?
                bool downloadViaCellularOk = Configuration.Instance.GetAutoDownloadCellular();

                // Start time in milliseconds, subtracted from the end time when the last file
                // settles to log elapsed seconds.
                downloadStartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                try
                {
                    if (Configuration.Instance.isLoggedIn())
                    {
                        if (Configuration.Instance.IsNetworkAvailable() && !Configuration.Instance.IsConnectedViaAPMode())
                        {
                            // Relies on envoyPackageFilesToBeDownloaded from the last check; if
                            // that list is empty this records DownloadError, which the check after
                            // the try block handles.
                            DetermineAllFilesToBeDownloaded();
                            // A new tracking list replaces any old one before the requests are
                            // handed over, so the callbacks match files against this set only.
                            envoySwDownloadTracking = new List<FileDownloadTracking>();
                            List<DownloadRequest> upgradeFilesRequests = new List<DownloadRequest>();
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                            foreach (FileToDownload fileToDownload in allFilesToBeDownloaded)
                            {
                                string sourcePath = "";
                                // Encrypted package files (names containing .eepkg) come from the
                                // packages/ subdirectory of the server URL; scripts, manifests and
                                // .eec files come from the server root.
                                if (fileToDownload.filename.Contains(ENCRYPTED_PACKAGE_EXTENSION))
                                {
                                    sourcePath = upgradeServerUrl + UPGRADE_SERVER_PACKAGES_SUBDIRECTORY;
                                }
                                else
                                {
                                    sourcePath = upgradeServerUrl;
                                }
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Creating download request for file: {0} ({1})", fileToDownload.filename, fileToDownload.expectedFileSize);
                                DownloadRequest upgradeFileRequest = new DownloadRequest();
                                upgradeFileRequest.subsystemId = SubsystemId.EnvoySoftware;
                                upgradeFileRequest.sourcePath = sourcePath;
                                upgradeFileRequest.destinationPath = BtsTempDirPath;
                                upgradeFileRequest.filename = fileToDownload.filename;
                                // Manual downloads may always use cellular; auto-downloads follow
                                // the user's cellular setting.
                                upgradeFileRequest.cellularOk = isAutoDownload ? downloadViaCellularOk : true;
                                // Both callbacks are passed for every request; they find their
                                // tracking entry by source path plus file name.
                                upgradeFileRequest.downloadCompleteAction = FileDownloadFinishedAction;
                                upgradeFileRequest.downloadProgressAction = FileDownloadProgressAction;
                                upgradeFilesRequests.Add(upgradeFileRequest);

                                FileDownloadTracking downloadTracking = new FileDownloadTracking();
                                downloadTracking.request = upgradeFileRequest;
                                // Optional files (okIfNotPresent) can fail or be absent without
                                // failing the set; required ones cannot.
                                downloadTracking.okIfFileNotPresent = fileToDownload.okIfNotPresent;
                                downloadTracking.expectedFileSize = fileToDownload.expectedFileSize;
                                // Only package files add to the estimate, since checksum and
                                // script entries carry an expected size of 0. Their real sizes are
                                // added when each of them finishes.
                                expectedTotalDownloadSize += fileToDownload.expectedFileSize;
                                envoySwDownloadTracking.Add(downloadTracking);
                            }
                            //---------------------------------------------------------------------------------------------------//
                            // Hand the requests to the platform file downloader
                            //
                            if (!DependencyService.Get<FileDownload>().DownloadFiles(upgradeFilesRequests))
                            {
                                Error = EnvoySoftwareUpdateError.DownloadError;
                                CancelDownloadRequestsInProgress();
                                SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
                                envoySoftwareUpdateMessage.sendDownloadFinished();
                            }
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Total size of packages = " + expectedTotalDownloadSize.ToString());
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadPackageFilesFromUpgradeServer: ERROR - Not connected to internet.");
                            Error = EnvoySoftwareUpdateError.ConnectionError;
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadPackageFilesFromUpgradeServer: ERROR - Not logged in.");
                        Error = EnvoySoftwareUpdateError.ConnectionError;
                    }
                }
                catch (Exception e)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadPackageFilesFromUpgradeServer: EXCEPTION: " + e.Message);
                    Error = EnvoySoftwareUpdateError.ConnectionError;
                }

                // Covers every failure path in this task: not logged in, no network, no files to
                // list, or an exception. Each one cancels the requests, returns to Idle and
                // reports the download as finished.
                if (Error != EnvoySoftwareUpdateError.NoError)
                {
                    CancelDownloadRequestsInProgress();
                    SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
                    envoySoftwareUpdateMessage.sendDownloadFinished();
                }
            });
            tsk.Start();
        }

        /// <summary>
        /// Cancels every tracked request through the platform downloader and then sets the list to
        /// null. Callbacks that arrive after this find no list and return, which is how a cancelled
        /// set stops updating progress.
        /// </summary>
        public void CancelDownloadRequestsInProgress()
        {
            if (envoySwDownloadTracking != null)
            {
                foreach (FileDownloadTracking tracker in envoySwDownloadTracking)
                {
                    if (tracker.request != null)
                    {
                        DependencyService.Get<FileDownload>().CancelDownload(tracker.request);
                    }
                }

                envoySwDownloadTracking = null;
            }
        }

        /// <summary>
        /// Called by the platform downloader as a file makes progress. It finds this file's
        /// tracking entry by source path plus file name and counts only bytes beyond what that
        /// entry already recorded. DownloadPercentProgress moves only upward, and only in steps
        /// larger than 0.01.
        /// </summary>
        public void FileDownloadProgressAction(DownloadStatus dnldStatus)
        {
            FileDownloadTracking thisFileTracking = null;
            // The key is built with Path.Combine, the same way as on the tracked requests at the
            // lookup below, so the two strings match exactly.
            string reqUrl = Path.Combine(dnldStatus.dnldRequest.sourcePath, dnldStatus.dnldRequest.filename);
            // Tracking may already be cleared when a progress report arrives after a cancel; the
            // report is then ignored.
            List<FileDownloadTracking> tracking = envoySwDownloadTracking;
            // A report from a set that was cancelled or already finished is ignored.
            if (tracking == null)
            {
                return;
            }
            foreach (FileDownloadTracking tracker in tracking)
            {
                String srcUrl = Path.Combine(tracker.request.sourcePath, tracker.request.filename);
                if (reqUrl.Equals(srcUrl))
                {
                    thisFileTracking = tracker;
                    break;
                }
            }
            if (thisFileTracking == null)
            {
                return;
            }

            // Duplicate or backward reports leave the counts unchanged, so
            // currentTotalDownloadSize never counts a byte twice.
            if (dnldStatus.bytesSoFar > thisFileTracking.bytesSoFar)
            {
                // Some updates don't begin at 0 in Update_Started, some progress is duplicated
                // Has to figure how much to update the count by
                long change = dnldStatus.bytesSoFar - thisFileTracking.bytesSoFar;
                thisFileTracking.bytesSoFar = dnldStatus.bytesSoFar;
                currentTotalDownloadSize += change;

                // Prevent the [0,1] percent progress bar value from receding
                float newPercentProgress = (float)currentTotalDownloadSize / expectedTotalDownloadSize;
                if (newPercentProgress > Instance.DownloadPercentProgress && newPercentProgress - Instance.DownloadPercentProgress > 0.01f)
                {
                    Instance.DownloadPercentProgress = newPercentProgress;
                }
            }
        }

        /// <summary>
        /// Called once per file when it reaches a final state. It records the new state, then scans
        /// the whole set to see whether any file is still pending and whether any required file
        /// failed or any file was cancelled. The file is moved into the partial directory, and once
        /// nothing is pending the bundle is built and a fresh check runs on the UI thread.
        /// </summary>
        public void FileDownloadFinishedAction(DownloadStatus dnldStatus)
        {
            DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "FileDownloadFinishedAction: " + dnldStatus.dnldRequest.filename + " status = " + dnldStatus.dnldState.ToString() + " (" + dnldStatus.totalBytes + ")");
            FileDownloadTracking thisFileTracking = null;

            bool allDone = true;
            bool noErrorsFound = true;
            bool wasCanceled = false;
            String reqUrl = Path.Combine(dnldStatus.dnldRequest.sourcePath, dnldStatus.dnldRequest.filename);
            // A local copy is taken because CancelDownloadRequestsInProgress can set the field to
            // null from another thread during the scan.
            List<FileDownloadTracking> tracking = envoySwDownloadTracking;
            if (tracking == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: No download set is being tracked");
                return;
            }
            // One pass both records this file's new state and classifies every entry, so the
            // matched entry is classified with its updated state.
            foreach (FileDownloadTracking tracker in tracking)
            {
                String srcUrl = Path.Combine(tracker.request.sourcePath, tracker.request.filename);
                if (reqUrl.Equals(srcUrl))
                {
                    thisFileTracking = tracker;
                    tracker.dnldState = dnldStatus.dnldState;
                }
                switch (tracker.dnldState)
                {
                    case DownloadState.Pending:
                    case DownloadState.Paused:
                    case DownloadState.Running:
                        allDone = false;
                        break;

                    // Cancellation counts as an error even for optional files, but it is kept
                    // apart so that a cancel is not reported as a connection failure.
                    case DownloadState.Canceled:
                        noErrorsFound = false;
                        wasCanceled = true;
                        break;

                    case DownloadState.Failed:
                    case DownloadState.NotFound:
                    case DownloadState.Timeout:
                        // Failed, missing or timed-out optional files do not spoil the set;
                        // required ones do.
                        if (!tracker.okIfFileNotPresent)
                        {
                            noErrorsFound = false;                      
                        }
                        break;
                    case DownloadState.Successful:
                        break;
                }
            }

            // A file that does not belong to this set is ignored entirely, with no move and no
            // progress change.
            if (thisFileTracking == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: Failed to find this file as one we want");
                return;
            }

            try
            {
                bool okToMove = true;
                // Success is judged by the downloader's state and also by the file actually being
                // in the staging directory; a success with no file still fails a required entry.
                if (thisFileTracking.dnldState == DownloadState.Successful)
                {
                    string downloadedFilePath = Path.Combine(BtsTempDirPath, thisFileTracking.request.filename);
                    if (File.Exists(downloadedFilePath))
                    {
                        //---------------------------------------------------------------------------------------------------//
                        // This file has successfully downloaded to the BTS temp dir.  Move it to BundlePartial dir.
                        //
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: File successfully downloaded. Moving file to BundlePartial dir: " + thisFileTracking.request.filename);

                        string dstFile = Path.Combine(BundlePartialDirPath, thisFileTracking.request.filename);
                        // File.Move throws when the destination exists, so an older copy in the
                        // partial directory is deleted first.
                        if (File.Exists(dstFile))
                        {
                            File.Delete(dstFile);
                        }
                        File.Move(downloadedFilePath, dstFile);
                    }
                    else
                    {
                        //---------------------------------------------------------------------------------------------------//
                        // The downloader didn't fail, but the file wasn't actually downloaded.
                        //
                        if (thisFileTracking.okIfFileNotPresent)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: File NOT downloaded but OK if not present: " + thisFileTracking.request.filename);
                        }
                        else
                        {
                            okToMove = false;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: *** WARNING *** : File not found in BtsTemp dir : " + thisFileTracking.request.filename);
                        }
                    }
                }
                else
                {
                    // Non-success on an optional file is only logged. On a required file the
                    // partial staging copy is deleted so it can never be moved or counted.
                    if (thisFileTracking.okIfFileNotPresent)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: File NOT downloaded but OK if not present: " + thisFileTracking.request.filename);
                    }
                    else
                    {
                        //---------------------------------------------------------------------------------------------------//
                        // This file did not download successfully.  Delete it from the BTS temp dir.
                        //
                        okToMove = false;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: File NOT successfully downloaded. Deleting file from BtsTemp dir: " + thisFileTracking.request.filename);
                        File.Delete(Path.Combine(BtsTempDirPath, thisFileTracking.request.filename));
                    }
                }

                // Progress is updated only for files that reached the partial directory or are
                // optional, so a failed required file does not move the bar.
                if (okToMove)
                {
                    // The expected total is corrected by the difference between the XML size and
                    // the size the downloader reports. Example: listed as 100,000,000 bytes but
                    // reported as 104,857,600 adds 4,857,600; a checksum entry listed as 0 adds
                    // its full size.
                    if (thisFileTracking.expectedFileSize < dnldStatus.totalBytes)
                    {
                        // Old updates in downloader don't have size in the XML Packages - we'll estimate the current size based on what the downloader reports
                        // New updates in XML will have more accurate sizes and downloader will catch back up
                        long delta = dnldStatus.totalBytes - thisFileTracking.expectedFileSize;
                        expectedTotalDownloadSize += delta;
                    }
                    else if (thisFileTracking.expectedFileSize > dnldStatus.totalBytes)
                    {
                        long delta = thisFileTracking.expectedFileSize - dnldStatus.totalBytes;
                        expectedTotalDownloadSize -= delta;
                    }

                    // Any bytes the last progress report did not cover for this file are added
                    // here, so the total still grows when the final report arrives only through
                    // this callback.
                    if (dnldStatus.totalBytes > thisFileTracking.bytesSoFar)
                    {
                        // Some updates don't begin at 0 in Update_Started, some progress is duplicated
                        // Has to figure how much to update the count by
                        long change = dnldStatus.bytesSoFar - thisFileTracking.bytesSoFar;
                        thisFileTracking.bytesSoFar = dnldStatus.bytesSoFar;
                        currentTotalDownloadSize += change;
                    }

                    // Unlike the progress callback this write is not throttled, so the bar lands
                    // on the corrected ratio after each file.
                    Instance.DownloadPercentProgress =
                        (float)currentTotalDownloadSize / expectedTotalDownloadSize;

                    // Format the value to 2 decimal places
                    float percentVal = Instance.DownloadPercentProgress * 100;
                    string percentValFormatted = String.Format("{0:0.00}", percentVal);

                    // The file counter stops at the total; extra completions only produce the
                    // "exceeding" log line.
                    if (Instance.DownloadProgress.FilesDownloadedSoFar < Instance.DownloadProgress.TotalFilesInSetBeingDownloaded)
                    {
                        Instance.DownloadProgress.FilesDownloadedSoFar++;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                            "FileDownloadFinishedAction: {0} of {1} so far! {2}/{3} - {4}%",
                            Instance.DownloadProgress.FilesDownloadedSoFar,
                            Instance.DownloadProgress.TotalFilesInSetBeingDownloaded,
                            currentTotalDownloadSize, expectedTotalDownloadSize, percentValFormatted);
                    }
                    // else: Exceeding the totals?
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                            "FileDownloadFinishedAction: Exceeding totals? {0} of {1}! {2}/{3} - {4}%",
                            Instance.DownloadProgress.FilesDownloadedSoFar,
                            Instance.DownloadProgress.TotalFilesInSetBeingDownloaded,
                            currentTotalDownloadSize, expectedTotalDownloadSize, percentValFormatted);
                    }
                }

                // Only the callback that finds no pending, paused or running entry goes on;
                // earlier callbacks only log that they are waiting.
                if (allDone)
                {
                    //---------------------------------------------------------------------------------------------------//
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: \n\n********** All Envoy SW download tasks are complete - process files **********\n\n");

                    long endTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "FileDownloadFinishedAction: Download package files elapsed time: " + ((endTime - downloadStartTime) / 1000).ToString() + "s");

                    //---------------------------------------------------------------------------------------------------//
                    if (noErrorsFound)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: ALL FILES WERE DOWNLOADED SUCCESSFULLY.");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: BUILDING THE ENVOY BUNDLE NOW.");

                        // The bundle is built on the downloader's callback thread, before the
                        // UI-thread cleanup below runs.
                        BuildNewEnvoySoftwareBundle();
                    }
                    //---------------------------------------------------------------------------------------------------//
                    else
                    {
                        // A cancelled set leaves Error at NoError, so a user cancel is not shown
                        // as a connection problem.
                        if (!wasCanceled)
                        {
                            Error = EnvoySoftwareUpdateError.ConnectionError;
                        }

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: *** ERROR *** : Some files were not downloaded successfully.");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: The following files did not download successfully:");
                        foreach (FileDownloadTracking tracker in envoySwDownloadTracking)
                        {
                            switch (tracker.dnldState)
                            {
                                case DownloadState.Failed:
                                case DownloadState.NotFound:
                                case DownloadState.Timeout:
                                case DownloadState.Canceled:
                                    if (!tracker.okIfFileNotPresent)
                                    {
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                                        "{0} - {1}", tracker.request.filename, tracker.dnldState.ToString());
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    //---------------------------------------------------------------------------------------------------//
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        CancelDownloadRequestsInProgress();
                        SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
                        envoySoftwareUpdateMessage.sendDownloadFinished();
                        await CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
                    });
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: Waiting for the downloads to complete:");
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "");
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FileDownloadFinishedAction: EXCEPTION: " + e.Message);
                // After an exception only the tracking list and state are reset; no finished
                // message is sent and no re-check runs.
                Device.BeginInvokeOnMainThread(() =>
                {
                    CancelDownloadRequestsInProgress();
                    SoftwareDownloadState = EnvoySoftwareUpdateState.Idle;
                });
            }
        }

        /// <summary>
        /// Internal storage needed for a download: server package bytes minus the intact bytes
        /// already in the partial directory, plus 1 MiB of headroom. Example: 300 MiB listed and
        /// 120 MiB intact gives 181 MiB. It relies on both values from the last check that compared
        /// differing build times.
        /// </summary>
        public long DetermineStorageSpaceNeededToDownloadEnvoySoftware()
        {
            long temporaryStorageNeeded = 
                envoyPackageFilesOnUpgradeServer.GetTotalSizeInBytes() -
                intactEnvoyPackageFilesInBundlePartialDirTotalSizeBytes +
                1024 * 1024;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineStorageSpaceNeededToDownloadEnvoySoftware(): Internal storage needed: " +
                (temporaryStorageNeeded / (1024 * 1024)).ToString() + " MB");

            return temporaryStorageNeeded;
        }

        /// <summary>
        /// Reads the full bundle's pkg_versions.xml and returns its build time as stored and as
        /// formatted text. When the file is missing, or reading it throws, it returns false and
        /// fills both outputs with placeholder text. It also replaces packageVersionsCurrent.
        /// </summary>
        public bool GetEnvoyBundleFullBuildTime(out string buildTimeAsSeconds, out string buildTimeAsDate)
        {
            bool haveTime = false;
            try
            {
                string bundleFullPackageVersionsLocalPath = Path.Combine(BundleFullDirPath, PACKAGE_VERSIONS_FILENAME);
                if (File.Exists(bundleFullPackageVersionsLocalPath))
                {
                    packageVersionsCurrent = new EnvoyPackageVersions(bundleFullPackageVersionsLocalPath);
                    buildTimeAsSeconds = packageVersionsCurrent.build_time_gmt;
                    buildTimeAsDate = packageVersionsCurrent.build_time_gmt_formatted;
                    haveTime = true;
                }
                else
                {
                    buildTimeAsSeconds = "Envoy bundle not present.";
                    buildTimeAsDate = "Envoy bundle not present.";
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.GetEnvoyBundleFullBuildTime(): EXCEPTION: " + e.Message);
                buildTimeAsSeconds = "exception";
                buildTimeAsDate = "exception";
            }
            return haveTime;
        }

        //*********************************************** PRIVATE FUNCTIONS *********************************************//

        // This is the base url to the upgrade server.
        private string upgradeServerUrl = "";

        // Envoy packages filenames will be added to these directory paths when determining which package files
        // to move from one directory to another.
        private string BundleFullDirPath = "";
        /// <summary>
        /// The path fields stay empty strings until setupDirectories runs, and that method
        /// reassigns all of them on every beta switch.
        /// </summary>
        private string BundlePartialDirPath = "";
        private string BundleTempDirPath = "";
        private string BtsTempDirPath = "";
        /// <summary>
        /// Scratch directory for renamed script copies; the upload methods delete and recreate it
        /// before each use.
        /// </summary>
        private string ScratchDuringUpgradeDir = "";

        /// <summary>
        /// Appended to the configured cloud API base URL; a beta check adds the query
        /// ?version=beta.
        /// </summary>
        private const string ENLIGHTEN_ENVOY_UPGRADE_LOCATION_API = "/api/v2/envoy_upgrades";
        private const string JSON_UPGRADE_URL_KEY = "upgrade_url";

        private const string GA_BUNDLE_FULL_DIRNAME = "BundleFull";
        private const string GA_BUNDLE_PARTIAL_DIRNAME = "BundlePartial";
        private const string GA_BUNDLE_TEMP_DIRNAME = "BundleTemp";
        private const string GA_BTS_TEMP_DIRNAME = "BtsTemp";

        private const string BETA_BUNDLE_FULL_DIRNAME = "BetaBundleFull";
        private const string BETA_BUNDLE_PARTIAL_DIRNAME = "BetaBundlePartial";
        private const string BETA_BUNDLE_TEMP_DIRNAME = "BetaBundleTemp";
        private const string BETA_BTS_TEMP_DIRNAME = "BetaBtsTemp";

        private const string SCRATCH_DURING_UPGRADE_DIRNAME = "UpgradeScratch";
        
        /// <summary>
        /// Joined to upgradeServerUrl by plain concatenation, so the URL returned by the cloud API
        /// must already end with a slash for package paths to form.
        /// </summary>
        private const string UPGRADE_SERVER_PACKAGES_SUBDIRECTORY = "packages/";
        private const string LIBRARY_DIRNAME = "Library";
        private const string COMPRESSED_EXTENSION = ".tgz";
        /// <summary>
        /// Checksum names come from replacing .tgz with .sum, e.g. a.tgz.eepkg becomes a.sum.eepkg;
        /// each package image has one such companion.
        /// </summary>
        private const string CHECKSUM_EXTENSION = ".sum";
        /// <summary>
        /// Encrypted packages carry .eepkg; encrypted scripts and manifests carry .eec added to the
        /// plain file name.
        /// </summary>
        public const string ENCRYPTED_PACKAGE_EXTENSION = ".eepkg";
        public const string ENCRYPTED_MISC_EXTENSION = ".eec";

        // List of all the Envoy part numbers the app supports - NA/EU/Prototype/Device
        private List<string> Envoy_Part_Numbers_Supported = new List<string>();


        private const string PACKAGE_VERSIONS_FILENAME = "pkg_versions.xml";
        private const string PACKAGE_VERSIONS_SUM_FILENAME = "pkg_versions.sum";
        private const string UPGRADE_FILES_FILENAME = "upgrade_files.xml";
        private const string UPGRADE_SCRIPT_FILENAME = "emu_upgrade.rb";
        /// <summary>
        /// Each script has two checksum companions: CS1 appends .sum to the full script name, CS2
        /// replaces the script extension with .sum.
        /// </summary>
        private const string UPGRADE_SCRIPT_CS1_FILENAME = "emu_upgrade.rb.sum";
        private const string UPGRADE_SCRIPT_CS2_FILENAME = "emu_upgrade.sum";
        private const string UPGRADE_FILES_CS_FILENAME = "upgrade_files.sum";
        private const string UPGRADE_START_SCRIPT_FILENAME = "mobile_pre.rb";
        private const string UPGRADE_START_SCRIPT_CS1_FILENAME = "mobile_pre.rb.sum";
        private const string UPGRADE_START_SCRIPT_CS2_FILENAME = "mobile_pre.sum";
        private const string UPGRADE_SECURITY_SCRIPT_FILENAME = "sec_cert_upg.rb";
        private const string UPGRADE_SECURITY_SCRIPT_CS1_FILENAME = "sec_cert_upg.rb.sum";
        private const string UPGRADE_SECURITY_CERT_FILENAME = "ca.crt";
        private const string UPGRADE_SECURITY_CERT_CS1_FILENAME = "ca.crt.sum";

        private const int HTTP_TIMEOUT_FOR_PACKAGE_FILES_MINUTES = 15;
        /// <summary>
        /// Also used as the timeout for the HEAD size checks, so each HEAD request is limited to 30
        /// seconds.
        /// </summary>
        private const int HTTP_TIMEOUT_FOR_XML_FILES_SECONDS = 30;

        /// <summary>
        /// Holds only the partial directory's name, for log messages.
        /// </summary>
        private string currentPartialDir = "";

        /// <summary>
        /// Built from the full bundle's pkg_versions.xml (what the phone already has);
        /// packageVersionsNew below comes from the partial copy just downloaded.
        /// </summary>
        private EnvoyPackageVersions packageVersionsCurrent;
        private EnvoyPackageVersions packageVersionsNew;

        /// <summary>
        /// Parsed upgrade_files.xml for the server set (from the partial directory) and for the
        /// current set (from the full directory).
        /// </summary>
        private EnvoyUpgradeFiles upgradeFilesNew;
        private EnvoyUpgradeFiles upgradeFilesCurrent;

        /// <summary>
        /// Pairs of a full part number and a package type, built by matching each supported short
        /// part number against the platform part numbers in the new pkg_versions.xml.
        /// </summary>
        private List<EnvoyFullPnAndType> allSupportedFullPnAndType;
        /// <summary>
        /// Package files the server offers for the supported pairs; the download list, the storage
        /// estimate, the size check and the bundle build all read it.
        /// </summary>
        private EnvoyPackageFilesInPackage envoyPackageFilesOnUpgradeServer;
        private EnvoyPackageFilesInPackage envoyPackageFilesInBundleFull;

        private List<string> envoyPackageFileNamesInBundleFullDir;
        private List<string> envoyPackageFileNamesAlreadyPresentOnDevice;
        /// <summary>
        /// Names of package images in the partial directory that are trusted as complete:
        /// everything except the two most recently created.
        /// </summary>
        private List<string> intactEnvoyPackageFilesInBundlePartialDir;
        private long intactEnvoyPackageFilesInBundlePartialDirTotalSizeBytes;
        /// <summary>
        /// What the last comparison found missing; it drives both the size shown to the user and
        /// the request list built by DetermineAllFilesToBeDownloaded.
        /// </summary>
        private List<EnvoyPackageInfo> envoyPackageFilesToBeDownloaded;
        private List<FileToDownload> allFilesToBeDownloaded;

        /// <summary>
        /// Created in the constructor; sendDownloadFinished is called on it whenever a download set
        /// ends through a failure path or the normal finish.
        /// </summary>
        private EnvoySoftwareUpdateMessage envoySoftwareUpdateMessage;

        private long downloadStartTime;

        /// <summary>
        /// Returns true when upgradeServerUrl has been set. A configured alternate path is used as
        /// is, before the login and network checks; otherwise it sends an OAuth-signed GET to the
        /// cloud API and reads the upgrade_url key from a flat JSON object.
        /// </summary>
        private async Task<bool> DownloadUpgradeServerUrlFromEnlightenAsync()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync() called.");

            Error = EnvoySoftwareUpdateError.NoError;
            bool gotUpgradeServerUrl = false;

            // The alternate path is returned without any connectivity or format check, and without
            // the timing log at the end.
            if (Configuration.Instance.GetUseAltEnvoySoftwarePath())
            {
                upgradeServerUrl = Configuration.Instance.GetAltEnvoySoftwarePath();
                return true;
            }

            long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            try
            {
                if (Configuration.Instance.isLoggedIn())
                {
                    if (Configuration.Instance.IsNetworkAvailable() && !Configuration.Instance.IsConnectedViaAPMode())
                    {
                        // Reachability of the cloud API is tested first, so an unreachable service
                        // gives ConnectionError without building the OAuth request.
                        if (await EnlightenAPI.EnlightenIsAvailable())
                        {
                            string method = "GET";
                            string parameters = "";
                            string queryString = "";
                            // Uses the same beta test as setupDirectories, so beta directories and
                            // beta server descriptions always go together.
                            if (Configuration.Instance.GetUseBeta() && Configuration.Instance.GetBetaAllowed())
                            {
                                parameters = "version=beta";
                                queryString = "?" + parameters;
                            }
                            string requestUrl = Configuration.Instance.GetEnlightenAPIUrl() + ENLIGHTEN_ENVOY_UPGRADE_LOCATION_API + queryString;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): enlightenEnvoyUpgradeLocationRequestUrl: " + requestUrl);
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): Now asking Enlighten for upgrade server url ...");

                            // The same parameter string goes into the OAuth signature and the
                            // query string, so both must change together.
                            System.Net.WebRequest request = OAuthRequest.GetOAuthRequest(method, requestUrl, parameters, true);
                            System.Net.WebResponse response = await request.GetResponseAsync();
                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                            {
                                // The body must be a flat JSON object of strings; a missing
                                // upgrade_url key throws KeyNotFoundException, which the catch
                                // below turns into ConnectionError.
                                Dictionary<string, string> json = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                                upgradeServerUrl = json[JSON_UPGRADE_URL_KEY];
                                // An empty or null URL counts as failure even when the request
                                // succeeded.
                                gotUpgradeServerUrl = !string.IsNullOrEmpty(upgradeServerUrl);
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): Enlighten provided the following UpgradeServerUrl: " + upgradeServerUrl);
                            }
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): ERROR - Cannot connect to Enlighten");
                            Error = EnvoySoftwareUpdateError.ConnectionError;
                            gotUpgradeServerUrl = false;
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): ERROR - Not connected to internet.");
                        Error = EnvoySoftwareUpdateError.ConnectionError;
                        gotUpgradeServerUrl = false;
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): ERROR - Not logged in.");
                    Error = EnvoySoftwareUpdateError.ConnectionError;
                    gotUpgradeServerUrl = false;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): EXCEPTION: " + e.Message);
                Error = EnvoySoftwareUpdateError.ConnectionError;
                gotUpgradeServerUrl = false;
            }

            long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadUpgradeServerUrlFromEnlightenAsync(): Download upgrade server URL elapsed time: " + (endTime - startTime).ToString() + "ms");
            return gotUpgradeServerUrl;
        }

        /// <summary>
        /// Downloads pkg_versions.xml and then upgrade_files.xml from the server root into the
        /// partial directory, overwriting any earlier copies. IsDeviceUpToDateWithUpgradeServer and
        /// the helpers it calls read these copies. If the second file fails, the first is already
        /// replaced.
        /// </summary>
        private async Task<bool> DownloadXmlFilesFromUpgradeServerAsync()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync() called.");

            Error = EnvoySoftwareUpdateError.NoError;
            bool downloaded = false;
            long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            try
            {
                if (Configuration.Instance.isLoggedIn())
                {
                    if (Configuration.Instance.IsNetworkAvailable() && !Configuration.Instance.IsConnectedViaAPMode())
                    {
                        string packageVersionsUrl = upgradeServerUrl + PACKAGE_VERSIONS_FILENAME;
                        string packageVersionsLocalPath = Path.Combine(BundlePartialDirPath, PACKAGE_VERSIONS_FILENAME);
                        string upgradeFilesUrl = upgradeServerUrl + UPGRADE_FILES_FILENAME;
                        string upgradeFilesLocalPath = Path.Combine(BundlePartialDirPath, UPGRADE_FILES_FILENAME);

                        HttpClient httpClient = new HttpClient();
                        // A 30-second limit for each of the two small XML requests.
                        httpClient.Timeout = new TimeSpan(0, 0, HTTP_TIMEOUT_FOR_XML_FILES_SECONDS);

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): Downloading file pkg_versions.xml...");
                        HttpResponseMessage packageVersionsResponse = await httpClient.GetAsync(packageVersionsUrl);
                        // A non-success status throws HttpRequestException; for a 404 its message
                        // contains "404 (Not Found)", which the catch below checks.
                        packageVersionsResponse.EnsureSuccessStatusCode();
                        // FileMode.Create truncates any earlier copy, so a failed copy leaves a
                        // partial file that the next check overwrites.
                        using (FileStream fileStream = new FileStream(packageVersionsLocalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        {
                            await packageVersionsResponse.Content.CopyToAsync(fileStream);
                        }
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): Downloaded file pkg_versions.xml to directory " + currentPartialDir);

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): Downloading file upgrade_files.xml...");
                        HttpResponseMessage upgradeFilesResponse = await httpClient.GetAsync(upgradeFilesUrl);
                        upgradeFilesResponse.EnsureSuccessStatusCode();
                        using (FileStream fileStream = new FileStream(upgradeFilesLocalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        {
                            await upgradeFilesResponse.Content.CopyToAsync(fileStream);
                        }
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): Downloaded file upgrade_files.xml to directory " + currentPartialDir);

                        httpClient.Dispose();
                        downloaded = true;
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): ERROR - Not connected to internet.");
                        Error = EnvoySoftwareUpdateError.ConnectionError;
                        downloaded = false;
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): ERROR - Not logged in.");
                    Error = EnvoySoftwareUpdateError.ConnectionError;
                    downloaded = false;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): EXCEPTION: " + e.Message);
                // The 404 test reads the exception message text, so only the wording from
                // EnsureSuccessStatusCode is recognised; timeouts and other statuses become
                // ConnectionError.
                if (e.Message.Contains("404 (Not Found)"))
                {
                    Error = EnvoySoftwareUpdateError.FileMissingFromUpgradeServerError;
                }
                else
                {
                    Error = EnvoySoftwareUpdateError.ConnectionError;
                }
                downloaded = false;
            }

            long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DownloadXmlFilesFromUpgradeServerAsync(): Download XML files elapsed time: " + (endTime - startTime).ToString() + "ms");
            return downloaded;
        }

        /// <summary>
        /// Refreshes the supported short part numbers from AppVersionChecker, removing duplicates.
        /// If that source reports nothing valid, the fixed list below is used instead.
        /// </summary>
        private void updateEnvoyPartNumbersSupported()
        {
            bool gotValid;
            List<string> validPartNumbers = AppVersionChecker.Instance.supportedEnvoySPartNumbers(out gotValid);

            if (gotValid)
            {
                // The list is cleared before refilling, so removals from the checker's list take
                // effect.
                Envoy_Part_Numbers_Supported.Clear();
                foreach (string trialValue in validPartNumbers)
                {
                    if (!Envoy_Part_Numbers_Supported.Contains(trialValue))
                    {
                        Envoy_Part_Numbers_Supported.Add(trialValue);
                    }
                }
            }
            else
            {
                setupDefaultEnvoyPartNumbers();
            }
        }

        /// <summary>
        /// Fallback list of fourteen part-number constants from Configuration; the list is cleared
        /// first so repeated calls do not add duplicates.
        /// </summary>
        private void setupDefaultEnvoyPartNumbers()
        {
            Envoy_Part_Numbers_Supported.Clear();
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_C250_M);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_C250);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_EU_proto);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_EU_M_proto);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_EU);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_EU_M);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_EU_3P);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_proto);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_M_proto);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_M);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_3P);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_IQ);
            Envoy_Part_Numbers_Supported.Add(Configuration.Instance.ENVOY_S_NA_IQ_M);
        }

        /// <summary>
        /// Decides whether anything must be downloaded. Equal build times in the two
        /// pkg_versions.xml files mean up to date. Otherwise it rebuilds the supported pairs, the
        /// server file set, the full and partial listings and the missing list, and reports out of
        /// date only when that list is not empty. A missing partial file or an exception also gives
        /// true.
        /// </summary>
        private bool IsDeviceUpToDateWithUpgradeServer()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer() called.");
            bool deviceIsUpToDate = true;
            bool bothPkgVersionsFilesFound = true;

            // The part numbers are refreshed first, because the pairing step below reads them.
            updateEnvoyPartNumbersSupported();

            try
            {
                //---------------------------------------------------------------------------------------------------//
                // Compare the following two package version files:
                //   bundleFullPackageVersionsLocalPath    : Envoy software that is currently on this mobile device.
                //   bundlePartialPackageVersionsLocalPath : Envoy software that is on the upgrade server.
                //
                string bundleFullPackageVersionsLocalPath = Path.Combine(BundleFullDirPath, PACKAGE_VERSIONS_FILENAME);
                // A missing full file is only logged; it is still passed to EnvoyPackageVersions
                // below, and any exception that causes is caught here.
                if (File.Exists(bundleFullPackageVersionsLocalPath))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): bundleFullPackageVersionsLocalPath exists.");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): bundleFullPackageVersionsLocalPath does not exist. Device has never downloaded Envoy software.");
                }

                string bundlePartialPackageVersionsLocalPath = Path.Combine(BundlePartialDirPath, PACKAGE_VERSIONS_FILENAME);
                if (File.Exists(bundlePartialPackageVersionsLocalPath))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): bundlePartialPackageVersionsLocalPath exists.");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): ERROR - File does not exist: " + bundlePartialPackageVersionsLocalPath);
                    bothPkgVersionsFilesFound = false;
                }

                if (bothPkgVersionsFilesFound)
                {
                    packageVersionsCurrent = new EnvoyPackageVersions(bundleFullPackageVersionsLocalPath);
                    packageVersionsNew = new EnvoyPackageVersions(bundlePartialPackageVersionsLocalPath);

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): Current pkg_versions.xml build time: " + packageVersionsCurrent.build_time_gmt_formatted);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): New pkg_versions.xml build time:     " + packageVersionsNew.build_time_gmt_formatted);

                    // If the build time of the two files is the same, they are identical. Device has latest Envoy software.
                    if (packageVersionsCurrent.build_time_gmt == packageVersionsNew.build_time_gmt)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): Current and new pkg_versions.xml files are identical. Device is up-to-date.");
                    }
                    else
                    {
                        // Order matters: the pairs feed the server set, and the last step diffs
                        // the server set against the full and partial listings built in between.
                        DetermineAllSupportedFullPartNumbersAndTypes(Envoy_Part_Numbers_Supported, packageVersionsNew);
                        DetermineEnvoyPackageFilesOnUpgradeServer();
                        DetermineEnvoyPackageFilesInBundleFullDir();
                        DetermineIntactEnvoyPackageFilesInBundlePartialDir();
                        DetermineEnvoyPackageFilesToBeDownloaded();

                        // Differing build times with nothing missing still count as up to date,
                        // e.g. when every listed package is already present.
                        if (envoyPackageFilesToBeDownloaded.Count > 0)
                        {
                            deviceIsUpToDate = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.IsDeviceUpToDateWithUpgradeServer(): EXCEPTION: " + e.Message);
                deviceIsUpToDate = true;
            }
            return deviceIsUpToDate;
        }

        /// <summary>
        /// Checks that each package the server lists has the same byte size locally in the full
        /// bundle. All HEAD requests are started first and then awaited one by one, so they run at
        /// the same time. Any false result, including any request that threw, makes the method
        /// return false.
        /// </summary>
        public async Task<bool> CheckForValidFileSizes()
        {
            bool isValid = true;

            // Reuses packageVersionsNew from the comparison that just ran, and rebuilds the server
            // set from the partial upgrade_files.xml.
            DetermineAllSupportedFullPartNumbersAndTypes(Envoy_Part_Numbers_Supported, packageVersionsNew);
            DetermineEnvoyPackageFilesOnUpgradeServer();

            List<Task<bool>> fileSizeChecks = new List<Task<bool>>();

            // Check server file sizees against local files to see if we got the full upgrade
            foreach (EnvoyPackageInfo package in envoyPackageFilesOnUpgradeServer.EnvoyPackageInfoSet)
            {
                // The task is started here without awaiting, so every file's HEAD request is sent
                // before the first result is read.
                Task<bool> checkPackageFilesOnServer = CheckForValidFileSizeOnIndividualFile(package);
                fileSizeChecks.Add(checkPackageFilesOnServer);
            }

            // Check if any individual file doesn't match or threw an exception
            foreach (Task<bool> checkPackageFilesOnServer in fileSizeChecks)
            {
                bool matched = await checkPackageFilesOnServer;
                if (!matched) {
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Returns true only when the server's Content-Length equals the local file length. A
        /// missing header, a missing local file, a bad URL or a timeout all throw and give false,
        /// so the bundle is treated as invalid.
        /// </summary>
        private async Task<bool> CheckForValidFileSizeOnIndividualFile(EnvoyPackageInfo package)
        {
            // Per file - return true if size of local file matches server size.  If exception occurs return false
            try
            {

                string fileToCheckOnServer = upgradeServerUrl + UPGRADE_SERVER_PACKAGES_SUBDIRECTORY + package.Filename;
                // Uses a forward slash rather than Path.Combine, which gives the same path on the
                // phone platforms this runs on.
                string localFilePath = BundleFullDirPath + "/" + package.Filename;

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "File to check on Server: " + fileToCheckOnServer);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "File to check on Locally: " + localFilePath);

                //---------------------------------------------------------------------------------------------------//
                // Use an http client object to ask the server for the file size.
                //
                HttpClient httpClient = new HttpClient();
                httpClient.Timeout = new TimeSpan(0, 0, HTTP_TIMEOUT_FOR_XML_FILES_SECONDS);

                var request = new HttpRequestMessage();
                // HEAD asks only for headers, so the size is known without downloading the
                // package.
                request.Method = HttpMethod.Head;
                request.RequestUri = new Uri(fileToCheckOnServer);

                var response = await httpClient.SendAsync(request);
                // Content-Length is looked up in the content headers; First throws when it is
                // missing, and the catch turns that into false.
                KeyValuePair<string, IEnumerable<string>> serverFileSize = response.Content.Headers.First(h => h.Key.Equals("Content-Length"));
                
                Int64 serverFileSizeInt = Int64.Parse(serverFileSize.Value.First());
                Int64 localFileSizeInt = new System.IO.FileInfo(localFilePath).Length;

                if (serverFileSizeInt == localFileSizeInt)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "File: " + package.Filename + " matches file size on server");
                    return true;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "File: " + package.Filename + " does NOT match file size on server");
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds every pair of full part number and package type that the app supports, by
        /// checking whether each platform part number contains a supported short number as a
        /// substring. Example: short "800-00100" matches full "800-00100-r02". A full number that
        /// contains two short numbers is added twice.
        /// </summary>
        private void DetermineAllSupportedFullPartNumbersAndTypes(List<string> envoyPartNumbersSupported, EnvoyPackageVersions envoyPackageVersions)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineAllSupportedFullPartNumbersAndTypes() called.");

            // A new list each call; after an exception it is emptied, so the server set built from
            // it is empty too.
            allSupportedFullPnAndType = new List<EnvoyFullPnAndType>();
            try
            {
                // Determine all combinations of part numbers and project types currently supported by app.
                foreach (string shortPartNumber in envoyPartNumbersSupported)
                {
                    foreach (EnvoyPackageVersion pkgVer in envoyPackageVersions.EnvoyPackageVersionList)
                    {
                        foreach (string fullPartNumber in pkgVer.PlatformPns)
                        {
                            if (fullPartNumber.Contains(shortPartNumber))
                            {
                                EnvoyFullPnAndType fullPnAndType = new EnvoyFullPnAndType(fullPartNumber, pkgVer.Type);
                                allSupportedFullPnAndType.Add(fullPnAndType);
                            }
                        }
                    }
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "  envoyFullPnAndTypeList.Count: " + allSupportedFullPnAndType.Count.ToString());
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.DetermineAllSupportedFullPartNumbersAndTypes(): EXCEPTION: " + e.Message);
                allSupportedFullPnAndType.Clear();
            }
        }

        /// <summary>
        /// Builds the server set from the partial upgrade_files.xml, filtered by the supported
        /// pairs. A missing file is only logged, and any exception from parsing it is caught and
        /// the set emptied.
        /// </summary>
        private void DetermineEnvoyPackageFilesOnUpgradeServer()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesOnUpgradeServer() called.");

            try
            {
                // Determine all the Envoy package files on the upgrade server.
                string bundlePartialUpgradeFilesLocalPath = Path.Combine(BundlePartialDirPath, UPGRADE_FILES_FILENAME);
                if (File.Exists(bundlePartialUpgradeFilesLocalPath))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesOnUpgradeServer(): bundlePartialUpgradeFilesLocalPath exists.");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesOnUpgradeServer(): ERROR - File does not exist: " + bundlePartialUpgradeFilesLocalPath);
                }

                // The parsed object is also kept in upgradeFilesNew, so later readers see the same
                // parse.
                upgradeFilesNew = new EnvoyUpgradeFiles(bundlePartialUpgradeFilesLocalPath);
                envoyPackageFilesOnUpgradeServer = new EnvoyPackageFilesInPackage(allSupportedFullPnAndType, upgradeFilesNew);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesOnUpgradeServer(): " +
                                                             "The set of Envoy package files available on the upgrade server: \n\n" +
                                                             envoyPackageFilesOnUpgradeServer.ToString());
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesOnUpgradeServer(): EXCEPTION: " + e.Message);
                envoyPackageFilesOnUpgradeServer.Clear();
            }
        }

        /// <summary>
        /// Lists package images in the partial directory, oldest first by creation time, and drops
        /// the two newest, since an interrupted download may have left them truncated. Example:
        /// five images yield the three oldest and their summed sizes. Checksum files are not
        /// counted.
        /// </summary>
        private void DetermineIntactEnvoyPackageFilesInBundlePartialDir()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineIntactEnvoyPackageFilesInBundlePartialDir() called.");

            intactEnvoyPackageFilesInBundlePartialDir = new List<string>();
            intactEnvoyPackageFilesInBundlePartialDirTotalSizeBytes = 0;

            // Sizes are kept in a list parallel to the names, so removing the last name and the
            // last size drops the same file.
            List<long> sizes = new List<long>();

            try
            {
                // Determine all the Envoy package files in the BundlePartial directory.
                // Note that the two most recent files will be eliminated later as they could potentially
                // be incomplete as the download was interrupted.
                var directory = new DirectoryInfo(BundlePartialDirPath);

                // Ascending order by creation time puts the newest files at the end, which is
                // where the two RemoveAt calls below cut.
                var myFile = (from f in directory.GetFiles()
                                let name = f.Name
                                let time = f.CreationTime
                                orderby time
                                    select f).ToList();

                foreach (var file in myFile)
                {
                    // The match is a substring test, so only package images count and .sum.eepkg
                    // checksum files do not.
                    if (file.Name.Contains(".tgz.eepkg"))
                    {
                        intactEnvoyPackageFilesInBundlePartialDir.Add(file.Name);
                        sizes.Add(file.Length);
                    }
                }

                if (intactEnvoyPackageFilesInBundlePartialDir.Count > 0)
                {
                    // Each removal is guarded, so one file leaves nothing and an empty directory
                    // stays empty.
                    intactEnvoyPackageFilesInBundlePartialDir.RemoveAt(intactEnvoyPackageFilesInBundlePartialDir.Count - 1);
                    sizes.RemoveAt(sizes.Count - 1);
                }
                if (intactEnvoyPackageFilesInBundlePartialDir.Count > 0)
                {
                    intactEnvoyPackageFilesInBundlePartialDir.RemoveAt(intactEnvoyPackageFilesInBundlePartialDir.Count - 1);
                    sizes.RemoveAt(sizes.Count - 1);
                }

                foreach (long fileSize in sizes)
                {
                    intactEnvoyPackageFilesInBundlePartialDirTotalSizeBytes += fileSize;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                    "EnvoySoftwareUpdate.Instance.DetermineIntactEnvoyPackageFilesInBundlePartialDir(): " +
                    "Intact Envoy package files in BundlePartial dir (" +
                    intactEnvoyPackageFilesInBundlePartialDir.Count.ToString() + " files, " +
                    (intactEnvoyPackageFilesInBundlePartialDirTotalSizeBytes / (1024 * 1024)).ToString() +
                    " MB): \n\n");
                foreach(string test in intactEnvoyPackageFilesInBundlePartialDir)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "  " + test);
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "\n");
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineIntactEnvoyPackageFilesInBundlePartialDir(): EXCEPTION: " + e.Message);
                intactEnvoyPackageFilesInBundlePartialDir.Clear();
            }
        }
        /// <summary>
        /// Parses the full bundle's upgrade_files.xml into a package set filtered by the supported
        /// pairs, and lists the package image names actually present in the full directory. The
        /// diff needs both: a package must be on disk and match the description.
        /// </summary>
        private void DetermineEnvoyPackageFilesInBundleFullDir()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesInBundleFullDir() called.");

            envoyPackageFileNamesInBundleFullDir = new List<string>();
            try
            {
                // Determine all the Envoy package files in the BundleFull directory.
                string bundleFullUpgradeFilesLocalPath = Path.Combine(BundleFullDirPath, UPGRADE_FILES_FILENAME);
                upgradeFilesCurrent = new EnvoyUpgradeFiles(bundleFullUpgradeFilesLocalPath);
                envoyPackageFilesInBundleFull = new EnvoyPackageFilesInPackage(allSupportedFullPnAndType, upgradeFilesCurrent);

                // A missing full directory gives an empty list from GetAllFilesInDir, so nothing
                // counts as already present there.
                foreach (string fileName in GetAllFilesInDir(BundleFullDirPath))
                {
                    if (fileName.Contains(".tgz.eepkg"))
                    {
                        envoyPackageFileNamesInBundleFullDir.Add(fileName);
                    }
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, 
                    "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesInBundleFullDir(): " +
                    "Envoy package files in BundleFull dir (" +
                    envoyPackageFileNamesInBundleFullDir.Count.ToString() + " files): \n\n");
                foreach (string test in envoyPackageFileNamesInBundleFullDir)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "  " + test);
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "\n");
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesInBundleFullDir(): EXCEPTION: " + e.Message);
                envoyPackageFileNamesInBundleFullDir.Clear();
            }
        }

        /// <summary>
        /// Returns bare file names, not full paths. A missing directory or an exception gives an
        /// empty list instead of throwing.
        /// </summary>
        private List<string> GetAllFilesInDir(string dirPath)
        {
            List<string> filesFound = new List<string>(); ;
            try
            {
                if (Directory.Exists(dirPath))
                {
                    // Get all the files currently in the directory.
                    string[] filePaths = Directory.GetFiles(dirPath);

                    // Add all the file names to a List.
                    foreach (string filePath in filePaths)
                    {
                        string fileName = System.IO.Path.GetFileName(filePath);
                        filesFound.Add(fileName);
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.GetFilesInDirectory(): Directory path not valid: " + dirPath);
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.GetFilesInDirectory(): EXCEPTION: " + e.Message);
                filesFound.Clear();
            }

            return filesFound;
        }
        /// <summary>
        /// Splits the server set into files already on the phone and files to download. A package
        /// counts as present when it is intact in the partial directory, or when it is in the full
        /// directory and also in the full bundle's parsed set. Everything else is to be downloaded.
        /// </summary>
        private void DetermineEnvoyPackageFilesToBeDownloaded()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesToBeDownloaded() called.");

            envoyPackageFilesToBeDownloaded = new List<EnvoyPackageInfo>();
            envoyPackageFileNamesAlreadyPresentOnDevice = new List<string>();
            try
            {
                foreach (EnvoyPackageInfo envoyPackageInfo in envoyPackageFilesOnUpgradeServer.EnvoyPackageInfoSet)
                {
                    // If the package file is already in BundlePartial or if the same package file AND the file size 
                    // are the same in the BundleFull, don't bother to download it again.
                    if ((envoyPackageFileNamesInBundleFullDir.Contains(envoyPackageInfo.Filename) &&
                         envoyPackageFilesInBundleFull.EnvoyPackageInfoSet.Contains(envoyPackageInfo)) ||
                         intactEnvoyPackageFilesInBundlePartialDir.Contains(envoyPackageInfo.Filename))
                    {
                        // Present names are kept so DetermineAllFilesToBeDownloaded can count them
                        // in the progress totals.
                        envoyPackageFileNamesAlreadyPresentOnDevice.Add(envoyPackageInfo.Filename);
                    }
                    // Otherwise, the file will need to be downloaded from upgrade server to device.
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesToBeDownloaded(): Package file needs to be downloaded: " + envoyPackageInfo.Filename);
                        envoyPackageFilesToBeDownloaded.Add(envoyPackageInfo);
                    }
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineEnvoyPackageFilesToBeDownloaded(): EXCEPTION: " + e.Message);
                envoyPackageFilesToBeDownloaded.Clear();
            }
        }

        /// <summary>
        /// Converts the missing package bytes to megabytes for display. Totals of 10 MB or more are
        /// rounded to whole numbers (Math.Round rounds halves to even, so 10.5 gives 10). Smaller
        /// totals keep one decimal and never go below 0.1, so an empty list still shows 0.1.
        /// </summary>
        private double GetEnvoyPackageFilesToBeDownloadedTotalSize()
        {
            double totalSizeBytes = 0;
            double totalSizeMb = 0;
            try
            {
                foreach (EnvoyPackageInfo envoyPackageInfo in envoyPackageFilesToBeDownloaded)
                {
                    totalSizeBytes += envoyPackageInfo.Size;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.GetEnvoyPackageFilesToBeDownloadedTotalSize(): EXCEPTION: " + e.Message);
                totalSizeMb = 0;
            }

            // Convert bytes to megabytes (like from Mac OS) so its easier for Installers to make sense of
            totalSizeMb = totalSizeBytes / (1024.0 * 1024.0);
            if (totalSizeMb >= 10.0)
            {
                // Anything bigger than 10, just round to whole number - not the right thing to do for small decimals but this should be > 250MB most of time
                totalSizeMb = Math.Round(totalSizeMb);
            } 
            else
            {
                // Truncate to 1 decimal place since this may be a smaller number (e.g. 100KB time Xmodem fallback)
                totalSizeMb = Math.Round(totalSizeMb, 1);
                // Example: 20,000 bytes is about 0.019, which rounds to 0.0 and is then shown as
                // 0.1.
                if (totalSizeMb < 0.1)
                {
                    // Anything too small display as 0.1M
                    totalSizeMb = 0.1;
                }
            }
            return totalSizeMb;
        }

        /// <summary>
        /// Builds the request list: each missing package image with its checksum, then the required
        /// and optional script and manifest files. It also sets the file counters. Example with 7
        /// packages present, 3 missing and the encrypted-required list: 3 × 2 + 8 + 9 = 23
        /// requests, 14 already counted, 37 files in total.
        /// </summary>
        private void DetermineAllFilesToBeDownloaded()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineAllFilesToBeDownloaded() called.");

            allFilesToBeDownloaded = new List<FileToDownload>();
            try
            {
                // An empty missing list records DownloadError, which makes the caller cancel and
                // go Idle instead of sending an empty request set.
                if (envoyPackageFilesToBeDownloaded.Count > 0)
                {
                    // Create a List of all files to be downloaded.
                    // Include compressed images and checksum files for all packages to be downloaded.
                    FileToDownload fileToDownload;
                    foreach (EnvoyPackageInfo envoyPackageInfo in envoyPackageFilesToBeDownloaded)
                    {
                        fileToDownload = new FileToDownload();
                        fileToDownload.filename = envoyPackageInfo.Filename;
                        fileToDownload.okIfNotPresent = false;
                        // The size from the XML becomes the expected size, which the finish
                        // callback later corrects to the real one.
                        fileToDownload.expectedFileSize = envoyPackageInfo.Size;
                        allFilesToBeDownloaded.Add(fileToDownload);

                        fileToDownload = new FileToDownload();
                        fileToDownload.filename = envoyPackageInfo.Filename.Replace(COMPRESSED_EXTENSION, CHECKSUM_EXTENSION);
                        fileToDownload.okIfNotPresent = false;
                        fileToDownload.expectedFileSize = 0; // Don't know before download, not part of count
                        allFilesToBeDownloaded.Add(fileToDownload);
                    }

                    // Include the non-package files from the upgrade server.
                    List<string> requiredFilenames;
                    List<string> optionalFilenames;
                    // Which script files are required depends on whether AppVersionChecker says
                    // encrypted updates are mandatory; see
                    // determineNonPackageUpgradeFilesToDownload.
                    determineNonPackageUpgradeFilesToDownload(out requiredFilenames, out optionalFilenames);
                    foreach (string filename in requiredFilenames)
                    {
                        fileToDownload = new FileToDownload();
                        fileToDownload.filename = filename;
                        fileToDownload.okIfNotPresent = false; // This is a required file, we have to get if if the app can do a new upgrade method
                        fileToDownload.expectedFileSize = 0; // Don't know before download, not part of count
                        allFilesToBeDownloaded.Add(fileToDownload);
                    }
                    foreach (string filename in optionalFilenames)
                    {
                        fileToDownload = new FileToDownload();
                        fileToDownload.filename = filename;
                        fileToDownload.okIfNotPresent = true; // We'll look for these, but they aren't required
                        fileToDownload.expectedFileSize = 0; // Don't know before download, not part of count
                        allFilesToBeDownloaded.Add(fileToDownload);
                    }

                    // Add the total numbers of files that have already been downloaded.
                    // Each package file has to checksums.
                    Instance.DownloadProgress.FilesDownloadedSoFar = (envoyPackageFileNamesAlreadyPresentOnDevice.Count * 2);
                    // The total adds the already-present count, so the counter starts part-way
                    // when some packages were kept from an earlier run.
                    Instance.DownloadProgress.TotalFilesInSetBeingDownloaded = (allFilesToBeDownloaded.Count + Instance.DownloadProgress.FilesDownloadedSoFar);
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineAllFilesToBeDownloaded(): ERROR - Should not have called this routine. envoyPackageFilesToBeDownloaded is empty.");
                    Error = EnvoySoftwareUpdateError.DownloadError;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineAllFilesToBeDownloaded(): EXCEPTION: " + e.Message);
                allFilesToBeDownloaded.Clear();
                Error = EnvoySoftwareUpdateError.DownloadError;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.DetermineAllFilesToBeDownloaded(): All files to be downloaded ( " + allFilesToBeDownloaded.Count.ToString() + " files):\n\n");
            foreach (FileToDownload file in allFilesToBeDownloaded)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, file.filename + "(" + file.okIfNotPresent.ToString() + ") " + file.expectedFileSize.ToString());
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "\n\n");
        }

        /// <summary>
        /// Moves one file between directories only if it exists; File.Move would throw if the
        /// destination existed, which does not happen here because the target is a freshly created
        /// temp directory.
        /// </summary>
        private bool moveFileIfExists(string fromPath, string toPath, string fileName)
        {
            if (File.Exists(Path.Combine(fromPath, fileName)))
            {
                File.Move(Path.Combine(fromPath, fileName), Path.Combine(toPath, fileName));
                return true;
            }
            return false;

        }

        /// <summary>
        /// Builds a complete bundle in the temp directory, taking each server package from the
        /// partial directory or copying it from the full one, then adds the XML and script files
        /// and swaps the temp directory in as the new full bundle. Any failure before the swap
        /// leaves the full bundle as it was, deletes the temp directory, empties the partial
        /// directory and records DownloadError.
        /// </summary>
        private void BuildNewEnvoySoftwareBundle()
        {
            bool buildOk = true;

            // List of all package files we expect to be on the device after a successful download process complete
            List<string> packageFiles = new List<string>();

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle() called.");

            try
            {
                //---------------------------------------------------------------------------------------------------//
                // Delete the BundleTemp directory if it already exists.
                //
                if (Directory.Exists(BundleTempDirPath))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): BundleTemp dir already exists. Deleting it.");
                    // A temp directory left by an earlier failed build is deleted with its
                    // contents so that build does not mix with this one.
                    Directory.Delete(BundleTempDirPath, true);
                }

                //---------------------------------------------------------------------------------------------------//
                // Build a new directory called BundleTemp.
                // For each package:
                //     - If file is in BundlePartial, move it from BundlePartial to BundleTemp.
                //     - If file not in BundlePartial but is in BundleFull, copy it from BundleFull to BundleTemp.
                //
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle():  Creating BundleTemp.");
                DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(BundleTempDirPath);

                foreach (EnvoyPackageInfo envoyPackageInfo in envoyPackageFilesOnUpgradeServer.EnvoyPackageInfoSet)
                {
                    packageFiles.Add(envoyPackageInfo.Filename);
                }
                foreach (string packageImage in packageFiles)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): Envoy package filename on upgrade server: " + packageImage);

                    // If the file is in BundlePartial, move it to BundleTemp.
                    if (File.Exists(Path.Combine(BundlePartialDirPath, packageImage)))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): Found existing file in BundlePartial dir. Moving the file to BundleTemp dir.\n\n");

                        File.Move(Path.Combine(BundlePartialDirPath, packageImage), Path.Combine(BundleTempDirPath, packageImage));

                        string packageChecksum = packageImage.Replace(COMPRESSED_EXTENSION, CHECKSUM_EXTENSION);
                        File.Move(Path.Combine(BundlePartialDirPath, packageChecksum), Path.Combine(BundleTempDirPath, packageChecksum));
                    }
                    // Otherwise, if the file is in BundleFull, copy it to BundleTemp.
                    else if (File.Exists(Path.Combine(BundleFullDirPath, packageImage)))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): Found existing file in BundleFull dir. Copying the file to BundleTemp dir.\n\n");

                        File.Copy(Path.Combine(BundleFullDirPath, packageImage), Path.Combine(BundleTempDirPath, packageImage));

                        string packageChecksum = packageImage.Replace(COMPRESSED_EXTENSION, CHECKSUM_EXTENSION);
                        File.Copy(Path.Combine(BundleFullDirPath, packageChecksum), Path.Combine(BundleTempDirPath, packageChecksum));

                        // Make sure both files are identical BEFORE replacing the original by doing a checksum using the MD5 algorithm.
                        buildOk = FilesAreIdentical(Path.Combine(BundleFullDirPath, packageImage), Path.Combine(BundleTempDirPath, packageImage))
                            && FilesAreIdentical(Path.Combine(BundleFullDirPath, packageChecksum), Path.Combine(BundleTempDirPath, packageChecksum));
                    }
                    // Otherwise, file has not been downloaded. Something went wrong. Abandon build.
                    else
                    {
                        // A server package found in neither directory means the download did not
                        // deliver it, so nothing is swapped.
                        buildOk = false;
                    }

                    // Exit the for loop if the build failed.
                    if (!buildOk)
                    {
                        break;
                    }
                }

                // Script sufficiency is checked in the partial directory, because the scripts are
                // still there until the moves below.
                buildOk = buildOk && areNonPackageUpgradeFilesSufficient(BundlePartialDirPath);

                if (buildOk)
                {
                    //---------------------------------------------------------------------------------------------------//
                    // The new bundle was built successfully. 
                    // Move the xml files and upgrade scripts from BundlePartial to BundleTemp.
                    //
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): Moving xml and rb file to BundleTemp dir.");

                    // The two XML files are required: File.Move throws if either is missing, and
                    // the catch turns that into a failed build. The remaining script files are
                    // optional moves.
                    File.Move(Path.Combine(BundlePartialDirPath, PACKAGE_VERSIONS_FILENAME), Path.Combine(BundleTempDirPath, PACKAGE_VERSIONS_FILENAME));
                    File.Move(Path.Combine(BundlePartialDirPath, UPGRADE_FILES_FILENAME), Path.Combine(BundleTempDirPath, UPGRADE_FILES_FILENAME));
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_FILES_CS_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_CS1_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_CS2_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, PACKAGE_VERSIONS_SUM_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_SCRIPT_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_SCRIPT_CS1_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_CERT_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_CERT_CS1_FILENAME);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_FILES_CS_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_START_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, PACKAGE_VERSIONS_SUM_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_CERT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_SECURITY_CERT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                    moveFileIfExists(BundlePartialDirPath, BundleTempDirPath, UPGRADE_FILES_FILENAME + ENCRYPTED_MISC_EXTENSION);

                    //---------------------------------------------------------------------------------------------------//
                    // Overwrite the BundleFull dir with the Temp dir:
                    //     - Rename the BundleFull dir to BundleFullOld.
                    //     - Rename the Temp dir to BundleFull.
                    //     - Delete the BundleFullOld dir.
                    //
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): Overwrite BundleFull dir with BundleTemp dir.");
                    // The swap is three directory moves: full to a fixed BundleFullOld path (the
                    // same for beta and general builds), temp to full, then delete the old
                    // directory. A leftover BundleFullOld makes Directory.Move throw and the build
                    // fail.
                    var libraryDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                                                  "..", LIBRARY_DIRNAME);
                    string bundleFullOldDirPath = Path.Combine(libraryDir, "BundleFullOld");
                    Directory.Move(BundleFullDirPath, bundleFullOldDirPath);
                    Directory.Move(BundleTempDirPath, BundleFullDirPath);
                    Directory.Delete(bundleFullOldDirPath, true /*recursive*/);

                    //---------------------------------------------------------------------------------------------------//
                    // Delete all the files remaining in the BundlePartial dir.
                    //
                    string[] bundlePartialFiles = Directory.GetFiles(BundlePartialDirPath)
                                    .Select(path => Path.GetFileName(path))
                                    .ToList().ToArray();  // Need ToArray() to make sure memory is copied
                    foreach (string filename in bundlePartialFiles)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "BuildNewEnvoySoftwareBundle(): Deleting file found in BundlePartial dir: " + filename);
                        File.Delete(Path.Combine(BundlePartialDirPath, filename));
                    }


                    // Success clears the available flag and size, persists "no update", and clears
                    // the stored last-download warning.
                    EnvoySoftwareUpdateAvailableFromUpgradeServer = false;
                    EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = 0;
                    Configuration.Instance.SetEnvoyUpdateInEnlighten(false);
                    Configuration.Instance.ClearLastEnvoyDownloadWarning();

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): \n\n********** NEW ENVOY SOFTWARE BUNDLE SUCCESSFULLY BUILT **********\n\n");
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): EXCEPTION: " + e.Message);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, e.StackTrace);
                buildOk = false;
            }

            //---------------------------------------------------------------------------------------------------//
            // Cleanup if the build was not successful.
            //
            if (!buildOk)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "BuildNewEnvoySoftwareBundle(): ERROR - Could not build new software bundle. Leaving existing bundle alone. Cleaning up.");
                // A failed build throws away every partial download, including intact ones, so the
                // next download starts from nothing.
                Error = EnvoySoftwareUpdateError.DownloadError;
                if (Directory.Exists(BundleTempDirPath))
                {
                    Directory.Delete(BundleTempDirPath, true /*recursive*/);
                }
                ClearBundlePartial();
                EnvoySoftwareUpdateAvailableFromUpgradeServer = false;
                EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize = 0;
            }
        }

        /// <summary>
        /// Compares two files by MD5 hex digest and logs both paths at critical level when they
        /// differ. It is used only to confirm copies made into the temp bundle.
        /// </summary>
        private bool FilesAreIdentical(string sourceFilePath, string destinationFilePath)
        {
            bool filesAreIdentical = true;

            string checksumSrc = GetMD5HashFromFile(sourceFilePath);
            string checksumDst = GetMD5HashFromFile(destinationFilePath);
            if (checksumSrc != checksumDst)
            {
                filesAreIdentical = false;
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "EnvoySoftwareUpdate.Instance.FilesAreIdentical(): ERROR - File hashes do not match:");
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "EnvoySoftwareUpdate.Instance.FilesAreIdentical(): sourceFilePath:      " + sourceFilePath);
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "EnvoySoftwareUpdate.Instance.FilesAreIdentical(): destinationFilePath: " + destinationFilePath);
            }
            return filesAreIdentical;
        }
        private string GetMD5HashFromFile(string filepath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filepath))
                {
                    // BitConverter produces dashed upper-case hex such as "AB-01"; removing dashes
                    // and lower-casing gives "ab01", so both digests have the same format before
                    // comparison.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
                }
            }
        }

        private void TestCodeToCreateFakeFilesInBundleFullDir()
        {
            // Test code to create fake files in the BundleFull dir for testing
            String testFileName;

            //Delete
            testFileName = Path.Combine(BundleFullDirPath, "agf-4d3ca9-am33-p500-00012-r01-v00.00.01.tgz.eepkg");
            using (File.Create(testFileName)) { }
            File.Delete(testFileName);
            testFileName = Path.Combine(BundleFullDirPath, "agf-4d3ca9-am33-p500-00012-r01-v00.00.01.sum.eepkg");
            using (File.Create(testFileName)) { }
            File.Delete(testFileName);

            //Rename in agf for testing
            testFileName = Path.Combine(BundleFullDirPath, "agf-4d3ca9-am33-p500-00012-r01-v00.00.01.tgz.eepkg.OLD_FILE_HERE");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "agf-4d3ca9-am33-p500-00012-r01-v00.00.01.sum.eepkg.OLD_FILE_HERE");
            using (File.Create(testFileName)) { }


            // Replace with the same version
            testFileName = Path.Combine(BundleFullDirPath, "emu-D4.0.46@4d3ca9-am33-h1-p500-00002-r01-v04.00.46.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "emu-D4.0.46@4d3ca9-am33-h1-p500-00002-r01-v04.00.46.sum.eepkg");
            using (File.Create(testFileName)) { }

            //Delete 1
            testFileName = Path.Combine(BundleFullDirPath, "backbone-299508-all-p500-00010-r01-v03.00.136.tgz.eepkg");
            using (File.Create(testFileName)) { }
            File.Delete(testFileName);
            testFileName = Path.Combine(BundleFullDirPath, "backbone-299508-all-p500-00010-r01-v03.00.136.sum.eepkg");
            using (File.Create(testFileName)) { }
            File.Delete(testFileName);

            //Rename old 1
            testFileName = Path.Combine(BundleFullDirPath, "backbone-299508-all-p500-00010-r01-v03.00.136.tgz.eepkg.OLD_FILE_HERE");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "backbone-299508-all-p500-00010-r01-v03.00.136.sum.eepkg.OLD_FILE_HERE");
            using (File.Create(testFileName)) { }


            // Replace with same
            testFileName = Path.Combine(BundleFullDirPath, "uboot-551568-envoyh-p590-00018-r01-v02.00.01.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "uboot-551568-envoyh-p590-00018-r01-v02.00.01.sum.eepkg");
            using (File.Create(testFileName)) { }


            // Replace with new version
            testFileName = Path.Combine(BundleFullDirPath, "devimg_pkg-83c313-eu-p500-00005-r01-v01.01.27.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "devimg_pkg-83c313-eu-p500-00005-r01-v01.01.27.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "geo-3f3664-all-p500-00008-r01-v01.00.28.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "geo-3f3664-all-p500-00008-r01-v01.00.28.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "kernel-ee87accc-envoyh-p500-00011-r01-v04.00.00.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "kernel-ee87accc-envoyh-p500-00011-r01-v04.00.00.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_single-p500-00013-r01-v01.00.01.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_single-p500-00013-r01-v01.00.01.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "patch-rootfs-800-877-am33-p500-00001-r01-v02.00.00.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "patch-rootfs-800-877-am33-p500-00001-r01-v02.00.00.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "emu-rlsroot-877-am33-p500-00001-r01-v02.00.00.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "emu-rlsroot-877-am33-p500-00001-r01-v02.00.00.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "devimg_pkg-83c313-na-p500-00004-r01-v01.01.27.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "devimg_pkg-83c313-na-p500-00004-r01-v01.01.27.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_three-p500-00013-r01-v01.00.01.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_three-p500-00013-r01-v01.00.01.sum.eepkg");
            using (File.Create(testFileName)) { }

            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_split-p500-00013-r01-v01.00.01.tgz.eepkg");
            using (File.Create(testFileName)) { }
            testFileName = Path.Combine(BundleFullDirPath, "meter-30069e-envoyh_split-p500-00013-r01-v01.00.01.sum.eepkg");
            using (File.Create(testFileName)) { }
        }

        /// <summary>
        /// Builds a listing of the partial, full, temp and staging directories, logs it, and
        /// returns it for display.
        /// </summary>
        public string PrintBundleDirectories()
        {
            String output = "";
            output += "\nEnvoy Software Update Bundle Directories:\n\n";
            output += Utility.GetFileInfoInDirectory(BundlePartialDirPath);
            output += Utility.GetFileInfoInDirectory(BundleFullDirPath);
            output += Utility.GetFileInfoInDirectory(BundleTempDirPath);
            output += Utility.GetFileInfoInDirectory(BtsTempDirPath);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, output);
            return output;
        }

        /// <summary>
        /// True when the partial directory holds anything besides the two XML files; every check
        /// rewrites those two, so they alone do not mean a download has started.
        /// </summary>
        public bool BundlePartialContainsSomething()
        {
            if (Directory.Exists(BundlePartialDirPath))
            {
                foreach (String file in Directory.GetFiles(BundlePartialDirPath))
                {
                    String filename = Path.GetFileName(file);
                    if (!filename.Equals(PACKAGE_VERSIONS_FILENAME) && !filename.Equals(UPGRADE_FILES_FILENAME))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes only files; subdirectories and the directory itself stay.
        /// BuildNewEnvoySoftwareBundle calls it after a failed build.
        /// </summary>
        public void ClearBundlePartial()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "\nEnvoySoftwareUpdate.Instance.ClearBundlePartial(): Deleting all files in BundlePartial dir.\n");
            foreach (string file in Directory.GetFiles(BundlePartialDirPath))
            {
                File.Delete(file);
            }
        }
        /// <summary>
        /// setupDirectories runs first, so the paths follow the current beta setting, the
        /// directories exist, and staging is emptied before the full bundle's files are deleted.
        /// </summary>
        public void ClearBundleFull()
        {
            setupDirectories();

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoySoftwareUpdate.Instance.ClearBundleFull(): Deleting all files in BundleFull dir.");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");

            foreach (string file in Directory.GetFiles(BundleFullDirPath))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Check whether the given Envoy is in the "Out of Date" condition and
        /// an upgrade should be performed.  The reason for this method is to have
        /// a single method that returns the same value for whether the Envoy is
        /// upgradeable.  In the past each view compared package versions via the
        /// attempted upgrade method.  Historically, the attempted upgrade method
        /// returned different answers depending on whether the attempt was
        /// unencrypted or encrypted, so there wouldn't have been a single answer.
        /// This function asks whether the version of an envoy should prompt for
        /// an upgrade.  The alternative to this method is to either have it return
        /// two answers or create a single routine attempting to perform an upgrade
        /// by either method.  Both options seem more complicated than having this
        /// single routine just tell us what we want to know - is an upgrade desired.
        /// </summary>
        /// <param name="envoy">the envoy to be upgraded</param>
        /// <returns></returns>
        public bool IsEnvoyOutOfDateCurrent(JalnevelEnvoy envoy)
        {
            // pkg_versions.xml from the full bundle is parsed again on every call, so the answer
            // follows the latest swap.
            String currentBundleFull = Path.Combine(BundleFullDirPath, PACKAGE_VERSIONS_FILENAME);
            return IsEnvoyOutOfDate(envoy, new EnvoyPackageVersions(currentBundleFull));
        }

        /// <summary>
        /// Compares against the partial pkg_versions.xml that the last check downloaded, which can
        /// be newer than the full bundle.
        /// </summary>
        public bool IsEnvoyOutOfDateNew(JalnevelEnvoy envoy)
        {
            String newPartialBundle = Path.Combine(BundlePartialDirPath, PACKAGE_VERSIONS_FILENAME);
            return IsEnvoyOutOfDate(envoy, new EnvoyPackageVersions(newPartialBundle));
        }

        /// <summary>
        /// Returns the highest app version over all supported part numbers in the full bundle, or
        /// an empty string when no app package matches.
        /// </summary>
        public string MaxEnvoyAppSoftwareVersionInCurrent()
        {
            String currentBundleFull = Path.Combine(BundleFullDirPath, PACKAGE_VERSIONS_FILENAME);
            return MaxSupportedAppSoftwareVersionInPackage(new EnvoyPackageVersions(currentBundleFull));
        }

        /// <summary>
        /// Returns the first app version whose platform part numbers contain the given part number,
        /// or null when there is none.
        /// </summary>
        public Version EnvoyAppSoftwareVersionInCurrent(string envoyPartNumber)
        {
            String currentBundleFull = Path.Combine(BundleFullDirPath, PACKAGE_VERSIONS_FILENAME);
            return EnvoyAppSoftwareVersionInPackage(new EnvoyPackageVersions(currentBundleFull), envoyPartNumber);
        }

        public Version EnvoyAppSoftwareVersionInNew(string envoyPartNumber)
        {
            String newPartialBundle = Path.Combine(BundlePartialDirPath, PACKAGE_VERSIONS_FILENAME);
            return EnvoyAppSoftwareVersionInPackage(new EnvoyPackageVersions(newPartialBundle), envoyPartNumber);
        }
        /// <summary>
        /// Decides whether a device needs the security upgrade. It answers false when the full
        /// bundle has no plain security script, the device is fake, or the device reported no
        /// package info. For supported part numbers, a missing security package or a version at or
        /// below 1.0.0 is out of date; otherwise the forced-upgrade setting decides. Unsupported
        /// part numbers always give false.
        /// </summary>
        public bool IsEnvoySecurityPackageOutOfDate(JalnevelEnvoy envoy)
        {
            if (!File.Exists(Path.Combine(BundleFullDirPath, UPGRADE_SECURITY_SCRIPT_FILENAME)))
            {
                return false;
            }
            if (envoy.isFakeEnvoy)
            {
                return false;
            }

            if (envoy.bundleInfo == null || envoy.bundleInfo.packages == null)
            {
                return false;
            }

            updateEnvoyPartNumbersSupported();

            bool outOfDate = Configuration.Instance.getForceEnvoyUpgrade();

            // Takes "800-" and the digits after it from the device part number, e.g.
            // "800-00100-r02" gives "800-00100"; with no match "None" is used, which is not in the
            // supported list.
            Match n = (new Regex("800-[0-9]*")).Match(envoy.Part_Number);
            String envoyPartNumber = "None";
            if (n.Success)
            {
                envoyPartNumber = n.Value;
            }

            if (Instance.Envoy_Part_Numbers_Supported.Contains(envoyPartNumber))
            {
                if (!envoy.bundleInfo.packages.ContainsKey("security"))
                {
                    outOfDate = true;
                }
                else if (envoy.bundleInfo.packages["security"].Version <= new Version(1, 0, 0))
                {
                    outOfDate = true;
                }
            }
            else
            {
                outOfDate = false;
            }

            return outOfDate;
        }

        //  the collection must not be empty
        private bool IsEnvoyOutOfDate(JalnevelEnvoy envoy, EnvoyPackageVersions collection)
        {
            if (envoy.isFakeEnvoy)
            {
                return false;
            }

            if (envoy.bundleInfo == null || envoy.bundleInfo.packages == null)
            {
                return false;
            }

            if (collection == null || collection.EnvoyPackageVersionList.Count == 0)
            {
                return false;
            }

            updateEnvoyPartNumbersSupported();

            bool outOfDate = Configuration.Instance.getForceEnvoyUpgrade();
            // Starts from the forced-upgrade setting; without it the result can only be true if an
            // app package sets this below.
            bool onApp = Configuration.Instance.getForceEnvoyUpgrade();

            Match n = (new Regex("800-[0-9]*")).Match(envoy.Part_Number);
            String envoyPartNumber = "None";
            if (n.Success)
            {
                envoyPartNumber = n.Value;
            }

            if (Instance.Envoy_Part_Numbers_Supported.Contains(envoyPartNumber))
            {
                foreach (EnvoyPackageVersion version in collection.EnvoyPackageVersionList)
                {
                    // The platform list must contain the device's full part number exactly, unlike
                    // the substring match used when pairing part numbers.
                    if (!version.PlatformPns.Contains(envoy.Part_Number))
                    {
                        continue; //Skip
                    }

                    // Packages whose type contains "full" are skipped and never affect the result.
                    if (version.Type.Contains("full"))
                    {
                        continue;
                    }

                    if (envoy.bundleInfo.packages.ContainsKey(version.Type))
                    {
                        EnvoyPackageVersion package = envoy.bundleInfo.packages[version.Type];

                        if (version.Type.Contains("app"))
                        {
                            // Equal app versions also set onApp, so a device on the current app
                            // version can still be flagged for other package changes.
                            if (version.Version >= package.Version)
                            {
                                onApp = true;
                            }
                        }

                        if (version.Version > package.Version)
                        {
                            outOfDate = true;
                        }
                        else if (version.Version == package.Version)
                        {
                            // On equal versions, rootfs packages compare their Trans values as
                            // integers and count only a larger value; non-numeric text throws and
                            // reaches the caller. Other types count any difference in Trans text.
                            if (version.Type.Contains("rootfs"))
                            {
                                if (Int32.Parse(version.Trans) > Int32.Parse(package.Trans))
                                {
                                    outOfDate = true;
                                }
                            }
                            else
                            {
                                if (version.Trans != package.Trans)
                                {
                                    outOfDate = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Enovy does not contain {0}", version.Type);
                        // A package type the device does not report at all marks it out of date.
                        outOfDate = true;
                    }
                }
            }
            else
            {
                outOfDate = false;
            }
            return onApp && outOfDate;
        }

        /// <summary>
        /// Scans app-type packages whose platform part numbers contain any supported short part
        /// number and keeps the highest Version found.
        /// </summary>
        private string MaxSupportedAppSoftwareVersionInPackage(EnvoyPackageVersions collection)
        {
            Version appVersion = null;

            updateEnvoyPartNumbersSupported();

            foreach (string trialValue in Instance.Envoy_Part_Numbers_Supported)
            {
                foreach (EnvoyPackageVersion pkgVer in collection.EnvoyPackageVersionList)
                {
                    if (pkgVer.Type.Contains("app"))
                    {
                        foreach (string fullPartNumber in pkgVer.PlatformPns)
                        {
                            if (fullPartNumber.Contains(trialValue))
                            {
                                if (appVersion == null)
                                {
                                    appVersion = pkgVer.Version;
                                }
                                else if (appVersion < pkgVer.Version)
                                {
                                    appVersion = pkgVer.Version;
                                }
                            }
                        }
                    }
                }
            }
            if (appVersion == null)
            {
                return String.Empty;
            }
            return appVersion.ToString();
        }

        /// <summary>
        /// Collection order decides which entry wins when several app packages match the part
        /// number.
        /// </summary>
        private Version EnvoyAppSoftwareVersionInPackage(EnvoyPackageVersions collection, string envoyPartNumber)
        {
            foreach (EnvoyPackageVersion pkgVer in collection.EnvoyPackageVersionList)
            {
                if (pkgVer.Type.Contains("app"))
                {
                    foreach (string fullPartNumber in pkgVer.PlatformPns)
                    {
                        if (fullPartNumber.Contains(envoyPartNumber))
                        {
                            return pkgVer.Version;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uploads one file through the device's encrypted upload call. A non-OK status gives
        /// Failed, but only when the token was not cancelled; after a cancel it reports Success,
        /// and callers check the token themselves.
        /// </summary>
        private async Task<UploadState> UploadEncryptedSingleFileToEnvoy(JalnevelEnvoy envoy, String localPathFilename, CancellationToken cancelUploadToken)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("Uploading Encrypted File: {0}", localPathFilename));

            IRestResponse response =
               await envoy.UploadEncryptedEnvoyUpgradeFile(localPathFilename, cancelUploadToken);

            if (cancelUploadToken.IsCancellationRequested == false)
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    response = null;
                    return UploadState.Failed;
                }
            }
            response = null;
            return UploadState.Success;
        }
        /// <summary>
        /// Same as the encrypted version but through the plain upload call; the cancel rule is the
        /// same.
        /// </summary>
        private async Task<UploadState> UploadSingleFileToEnvoy(JalnevelEnvoy envoy, String localPathFilename, CancellationToken cancelUploadToken)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("Uploading File: {0}", localPathFilename));

            IRestResponse response =
               await envoy.UploadEnvoyUpgradeFile(localPathFilename, cancelUploadToken);

            if (cancelUploadToken.IsCancellationRequested == false)
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    response = null;
                    return UploadState.Failed;
                }
            }
            response = null;
            return UploadState.Success;
        }
        /// <summary>
        /// Asks the device for its API version. Any non-OK status or unparseable body gives an
        /// empty string, which the log reports as not present.
        /// </summary>
        public async Task<string> XapiGetApiVersion(JalnevelEnvoy envoy)
        {
            string xapiApiVersion = string.Empty;

            EnvoySendResult result = await envoy.xapiGet("api_version");
            if (result.statusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    XapiApiSupportResponse support = JsonConvert.DeserializeObject<XapiApiSupportResponse>(result.content);
                    xapiApiVersion = support.api_version;
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(xapiApiVersion))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "XapiApiVersion: " + xapiApiVersion);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "XapiApiVersion: not present");
            }

            return xapiApiVersion;
        }

        /// <summary>
        /// True only for an HTTP OK reply to the upgrade_init query.
        /// </summary>
        public async Task<bool> XapiInit(JalnevelEnvoy envoy)
        {
            EnvoySendResult result = await envoy.xapiGet("upgrade_init");
            return result.statusCode == System.Net.HttpStatusCode.OK;
        }

        public async Task<bool> XapiUpgradeStart(JalnevelEnvoy envoy)
        {
            EnvoySendResult result = await envoy.xapiGet("upgrade_start");
            return result.statusCode == System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// Returns the status_code from the upgrade_status reply, or 0 when the reply is not OK or
        /// cannot be parsed.
        /// </summary>
        public async Task<int> XapiGetUpgradeStatus(JalnevelEnvoy envoy)
        {
            Int32 statusCode = 0;

            EnvoySendResult result = await envoy.xapiGet("upgrade_status");
            if (result.statusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    OldUpdateApiResponse update = JsonConvert.DeserializeObject<OldUpdateApiResponse>(result.content);
                    statusCode = update.status_code;
                }
                catch
                {
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Sends the pre-upgrade script and its two checksum files to a device, in plain or
        /// encrypted form. Each file is copied into a fresh scratch directory under the upgrade
        /// script's name and uploaded one at a time. Nothing is sent while the device reports an
        /// upgrade in progress, and that case returns Success.
        /// </summary>
        public async Task<UploadState> UploadUpgradeStartScriptToEnvoy(JalnevelEnvoy envoy, Boolean useEncryptedScript, CancellationTokenSource cancelUploadTokenSource)
        {
            var pathFiles = new List<String>();
            UploadState status = UploadState.Success;

            if (envoy.IsUpgradeInProgress() == false)
            {
                try
                {
                    if (Directory.Exists(Instance.ScratchDuringUpgradeDir))
                    {
                        Directory.Delete(Instance.ScratchDuringUpgradeDir, true /*recursive*/);
                    }
                    // If the scratch directory cannot be created, the shared token source is
                    // cancelled, so other steps using it stop too.
                    bool dirSuccess = DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(Instance.ScratchDuringUpgradeDir);
                    if (!dirSuccess)
                    {
                        status = UploadState.Canceled;
                        cancelUploadTokenSource.Cancel();
                        return status;
                    }

                    var unecryptedStartScript = UPGRADE_START_SCRIPT_FILENAME;
                    var unecryptedCs1Script = UPGRADE_START_SCRIPT_CS1_FILENAME;
                    var unecryptedCs2Script = UPGRADE_START_SCRIPT_CS2_FILENAME;
                    var unencryptedEmuScript = UPGRADE_SCRIPT_FILENAME;
                    var unencryptedEmuCs1Script = UPGRADE_SCRIPT_CS1_FILENAME;
                    var unencryptedEmuCs2Script = UPGRADE_SCRIPT_CS2_FILENAME;
                    if (useEncryptedScript)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Encrypted pre-script will be used");
                        unecryptedStartScript = unecryptedStartScript + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unecryptedCs1Script = unecryptedCs1Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unecryptedCs2Script = unecryptedCs2Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unencryptedEmuScript = unencryptedEmuScript + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unencryptedEmuCs1Script = unencryptedEmuCs1Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unencryptedEmuCs2Script = unencryptedEmuCs2Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Unencrypted pre-script will be used");
                    }

                    var unecryptedEmuScriptPath = Path.Combine(ScratchDuringUpgradeDir, unencryptedEmuScript);
                    var unecryptedEmuCs1ScriptPath = Path.Combine(ScratchDuringUpgradeDir, unencryptedEmuCs1Script);
                    var unecryptedEmuCs2ScriptPath = Path.Combine(ScratchDuringUpgradeDir, unencryptedEmuCs2Script);

                    // The start script is copied under the upgrade script's file names, so the
                    // device receives the pre-upgrade script as its upgrade script; a missing
                    // source file throws and the catch reports Failed.
                    File.Copy(Path.Combine(BundleFullDirPath, unecryptedStartScript), unecryptedEmuScriptPath);
                    File.Copy(Path.Combine(BundleFullDirPath, unecryptedCs1Script), unecryptedEmuCs1ScriptPath);
                    File.Copy(Path.Combine(BundleFullDirPath, unecryptedCs2Script), unecryptedEmuCs2ScriptPath);

                    pathFiles.Add(unecryptedEmuScriptPath);
                    pathFiles.Add(unecryptedEmuCs1ScriptPath);
                    pathFiles.Add(unecryptedEmuCs2ScriptPath);

                    // don't block the main thread
                    await Task.Run(async () =>
                    {
                        foreach (String pathFile in pathFiles)
                        {
                            if (cancelUploadTokenSource.IsCancellationRequested)
                            {
                                status = UploadState.Canceled;
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UploadUpgradeStartScriptToEnvoy - cancellation requested");
                                return;
                            }

                            UploadState stat;
                            if (useEncryptedScript)
                            {
                                stat = await UploadEncryptedSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            else
                            {
                                stat = await UploadSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            // The first failure cancels the shared token source and stops the
                            // loop, so later files are not sent.
                            if (stat == UploadState.Failed)
                            {
                                status = UploadState.Failed;
                                cancelUploadTokenSource.Cancel();
                                return;
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    status = UploadState.Failed;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UploadUpgradeStartScriptToEnvoy: Exception Uploading Files: {0}", e);
                }
            }
            return status;
        }
        /// <summary>
        /// Sends the security script and its checksum, renamed to the upgrade script names, plus
        /// the CA certificate and its checksum taken straight from the full bundle. The certificate
        /// files use their plain names even for an encrypted upload.
        /// </summary>
        public async Task<UploadState> UploadSecurityFilesToEnvoy(JalnevelEnvoy envoy, bool useEncryptedScript, CancellationTokenSource cancelUploadTokenSource)
        {
            var pathFiles = new List<String>();
            UploadState status = UploadState.Success;

            if (envoy.IsUpgradeInProgress() == false)
            {
                try
                {
                    if (Directory.Exists(Instance.ScratchDuringUpgradeDir))
                    {
                        Directory.Delete(Instance.ScratchDuringUpgradeDir, true /*recursive*/);
                    }
                    // As in the start-script upload, a directory failure returns Canceled and
                    // cancels the shared token source.
                    bool dirSuccess = DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(Instance.ScratchDuringUpgradeDir);
                    if (!dirSuccess)
                    {
                        status = UploadState.Canceled;
                        cancelUploadTokenSource.Cancel();
                        return status;
                    }

                    var unecryptedSecurityScript = UPGRADE_SECURITY_SCRIPT_FILENAME;
                    var unecryptedSecurityCs1Script = UPGRADE_SECURITY_SCRIPT_CS1_FILENAME;
                    var unencryptedEmuScript = UPGRADE_SCRIPT_FILENAME;
                    var unencryptedEmuCs1Script = UPGRADE_SCRIPT_CS1_FILENAME;
                    if (useEncryptedScript)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Encrypted pre-script will be used");
                        unecryptedSecurityScript = unecryptedSecurityScript + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unecryptedSecurityCs1Script = unecryptedSecurityCs1Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unencryptedEmuScript = unencryptedEmuScript + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                        unencryptedEmuCs1Script = unencryptedEmuCs1Script + EnvoySoftwareUpdate.ENCRYPTED_MISC_EXTENSION;
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Unencrypted pre-script will be used");
                    }

                    var unecryptedEmuScriptPath = Path.Combine(ScratchDuringUpgradeDir, unencryptedEmuScript);
                    var unecryptedEmuCs1ScriptPath = Path.Combine(ScratchDuringUpgradeDir, unencryptedEmuCs1Script);

                    File.Copy(Path.Combine(BundleFullDirPath, unecryptedSecurityScript), unecryptedEmuScriptPath);
                    File.Copy(Path.Combine(BundleFullDirPath, unecryptedSecurityCs1Script), unecryptedEmuCs1ScriptPath);

                    pathFiles.Add(unecryptedEmuScriptPath);
                    pathFiles.Add(unecryptedEmuCs1ScriptPath);

                    // The certificate files are read from the full bundle in place, without a copy
                    // in the scratch directory.
                    pathFiles.Add(Path.Combine(BundleFullDirPath, UPGRADE_SECURITY_CERT_FILENAME));
                    pathFiles.Add(Path.Combine(BundleFullDirPath, UPGRADE_SECURITY_CERT_CS1_FILENAME));

                    // don't block the main thread
                    await Task.Run(async () =>
                    {
                        foreach (String pathFile in pathFiles)
                        {
                            if (cancelUploadTokenSource.IsCancellationRequested)
                            {
                                status = UploadState.Canceled;
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UploadUpgradeStartScriptToEnvoy - cancellation requested");
                                return;
                            }

                            UploadState stat;
                            if (useEncryptedScript)
                            {
                                stat = await UploadEncryptedSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            else
                            {
                                stat = await UploadSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            if (stat == UploadState.Failed)
                            {
                                status = UploadState.Failed;
                                cancelUploadTokenSource.Cancel();
                                return;
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    status = UploadState.Failed;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UploadUpgradeStartScriptToEnvoy: Exception Uploading Files: {0}", e);
                }
            }
            return status;
        }
        /// <summary>
        /// Sends the full upgrade set to a device: the image and checksum for each upgrade_files
        /// entry whose full part number equals the device's, then pkg_versions.xml, then the
        /// encrypted or plain manifest and upgrade scripts. It reports "file n of total" to the
        /// page, stops on cancel or the first failure, and resets the page's counter at the end.
        /// </summary>
        public async Task<UploadState> UploadFilesToEnvoy(JalnevelEnvoy envoy, bool doEncryptedUpdate, EnvoyUpdateView envoyUpdatePage, CancellationTokenSource cancelUploadTokenSource)
        {
            var files = new List<Dictionary<string, string>>();
            UploadState status = UploadState.Success;

            if (envoy.IsUpgradeInProgress() == false)
            {
                TimeSpan startTime = DateTime.Now.TimeOfDay;
                try
                {
                    var bundleFullUpgradeFilesLocalPath = Path.Combine(BundleFullDirPath, UPGRADE_FILES_FILENAME);

                    // don't block the main thread
                    await Task.Run(async () =>
                    {
                        var upgradeFilesEnvoy = new EnvoyUpgradeFiles(bundleFullUpgradeFilesLocalPath);
                        if (upgradeFilesEnvoy != null)
                        {
                            foreach (var item in upgradeFilesEnvoy.EnvoyUpgradeFileDict)
                            {
                                // Only entries for this exact full part number are sent; other
                                // hardware variants in the bundle are skipped.
                                if (item.Key.FullPartNumber == envoy.Part_Number)
                                {
                                    string unencryptedFilename = item.Value.ImgName + ENCRYPTED_PACKAGE_EXTENSION;
                                    // The checksum name comes from the image name, so each image
                                    // is followed by its checksum in upload order.
                                    string unencryptedChecksum = unencryptedFilename.Replace(COMPRESSED_EXTENSION, CHECKSUM_EXTENSION);
                                    files.Add(
                                    new Dictionary<string, string>
                                    {
                                        { "fileName", unencryptedFilename },
                                        { "type", item.Value.ImgType }
                                    });
                                    files.Add(
                                    new Dictionary<string, string>
                                    {
                                        { "fileName", unencryptedChecksum },
                                        { "type", item.Value.ImgType + "SUM"}
                                    });
                                }
                            }
                        }
                        // pkg_versions.xml is always sent with its plain name, for both encrypted
                        // and plain updates.
                        files.Add(
                        new Dictionary<string, string>
                        {
                            { "fileName", PACKAGE_VERSIONS_FILENAME},
                            { "type", "pkg_file" }
                        });
                        if (doEncryptedUpdate)
                        {
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_FILES_FILENAME + ENCRYPTED_MISC_EXTENSION},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_FILES_CS_FILENAME + ENCRYPTED_MISC_EXTENSION},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION},
                                { "type", "pkg_file" }
                            });
                            // The pkg_versions checksum is optional and added only when it exists
                            // in the full bundle; the other names are added without an existence
                            // check.
                            if (File.Exists(Path.Combine(BundleFullDirPath,PACKAGE_VERSIONS_SUM_FILENAME + ENCRYPTED_MISC_EXTENSION)))
                            {
                                files.Add(
                                new Dictionary<string, string>
                                {
                                    { "fileName", PACKAGE_VERSIONS_SUM_FILENAME + ENCRYPTED_MISC_EXTENSION},
                                    { "type", "pkg_file" }
                                });
                            }
                        }
                        else
                        {
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_FILES_FILENAME},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_FILES_CS_FILENAME},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_SCRIPT_FILENAME},
                                { "type", "pkg_file" }
                            });
                            files.Add(
                            new Dictionary<string, string>
                            {
                                { "fileName", UPGRADE_SCRIPT_CS1_FILENAME},
                                { "type", "pkg_file" }
                            });
                            if (File.Exists(Path.Combine(BundleFullDirPath,PACKAGE_VERSIONS_SUM_FILENAME )))
                            {
                                files.Add(
                                new Dictionary<string, string>
                                {
                                    { "fileName", PACKAGE_VERSIONS_SUM_FILENAME },
                                    { "type", "pkg_file" }
                                });
                            }
                        }
                        // Numbering starts at 1 so the page can show "1 of N" before the first
                        // upload finishes.
                        var fileBeingUploaded = 1;
                        foreach (var item in files)
                        {
                            var pathFile = Path.Combine(Instance.BundleFullDirPath, item["fileName"]);
                            envoyUpdatePage.updateTransferStatus(fileBeingUploaded++, files.Count);

                            UploadState stat;
                            if (doEncryptedUpdate)
                            {
                                stat = await UploadEncryptedSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            else
                            {
                                stat = await UploadSingleFileToEnvoy(envoy, pathFile, cancelUploadTokenSource.Token);
                            }
                            // Cancellation is checked after each upload returns, so a file in
                            // flight when the cancel came is still counted as sent.
                            if (cancelUploadTokenSource.IsCancellationRequested)
                            {
                                status = UploadState.Canceled;
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UploadFilesToEnvoy - cancellation requested");
                                break;
                            }
                            else if (stat == UploadState.Failed)
                            {
                                status = UploadState.Failed;
                                cancelUploadTokenSource.Cancel();
                                break;
                            }
                        }
                        // Calling with 0 and 0 resets the page's transfer display when the loop
                        // ends for any reason.
                        envoyUpdatePage.updateTransferStatus(0, 0);
                    });
                }
                catch (Exception e)
                {
                    status = UploadState.Failed;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception Uploading Files: {0}", e);
                    envoyUpdatePage.updateTransferStatus(0, 0);
                }
                TimeSpan endTime = DateTime.Now.TimeOfDay;
                endTime = endTime.Subtract(startTime);
                // Logged as minutes and seconds; e.g. 125 seconds prints 2 minutes, 5 seconds.
                int seconds = (int) endTime.TotalSeconds;
                int minutes = seconds / 60;
                int secondsOnly = seconds % 60;
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "***** File Upload duration = " + minutes.ToString() + " minutes, " + secondsOnly.ToString() + " seconds");
            }
            return status;
        }
        /// <summary>
        /// Callback for the SSID checker when the phone's connection to the device changes during
        /// an upgrade. It runs on the UI thread and does nothing once monitoring is cancelled. With
        /// no original SSID it shows the disconnect alert; otherwise it shows a changed-network
        /// alert, naming the current network if the phone is on one.
        /// </summary>
        public void showAlert(JalnevelEnvoy envoy)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!cancelSsidCheck.IsCancellationRequested)
                {
                    string ssid = DependencyService.Get<INetworkServices>().getCurrentSsid();

                    var substitutions = new Dictionary<string, string>();
                    substitutions.Add("%{ssid}", ssidChecker.originalSsid);
                    String alertId = "EnvoyUpgradeSsidChanged";
                    if (!string.IsNullOrEmpty(ssid))
                    {
                        alertId = "EnvoyUpgradeSsidChangedButConnectedOther";
                        substitutions.Add("%{currentSsid}", ssid);
                    }
                    // An empty original SSID overrides both other choices, so the disconnect alert
                    // is shown even when a current network is known.
                    if (string.IsNullOrEmpty(ssidChecker.originalSsid))
                    {
                        alertId = "EnvoyUpgradeEnvoyDisconnect";
                    }
                    await ToolkitAlerts.DisplayAlertWithIdAsync(alertId, substitutions);

                    //---------------------------------------------------------------------------------------------------//
                    // Continue polling for connection to the Envoy.
                    //
                    if (!string.IsNullOrEmpty(ssidChecker.originalSsid))
                    {
                        // Polling restarts only after the alert is dismissed and only when the
                        // original network is known.
                        ssidChecker.periodicallyCheckEnvoyConnectivityForUpgrade(ignoreNetworkOutage, envoy, cancelSsidCheck, showAlert);
                    }
                }
            });
        }

        /// <summary>
        /// Starts or resumes a device upgrade and waits for it. If the device already reports an
        /// upgrade in progress, only its status is queried; otherwise the upgrade is started,
        /// marked in progress and saved to the database. Status is then polled every 10 seconds
        /// until status_code 200, 500 or 25 minutes. SSID monitoring runs the whole time and is
        /// cancelled on exit.
        /// </summary>
        public async Task<UpgradeState> UpgradeEnvoy(JalnevelEnvoy envoy, bool doEncryptedUpdate)
        {
            UpgradeState upgradeState = UpgradeState.In_Progress;
            string upgradeResult = "";

            cancelSsidCheck = new CancellationTokenSource();
            ssidChecker = new SsidCheck();
            ignoreNetworkOutage = true;
            ssidChecker.periodicallyCheckEnvoyConnectivityForUpgrade(ignoreNetworkOutage, envoy, cancelSsidCheck, showAlert);

            TimeSpan startTime = DateTime.Now.TimeOfDay;
            try
            {
                // Shared with the script-invoking methods; stopWaitingForUpgrade sets it to false
                // to end whichever loop is running.
                waitForUpgrade = true;
                if (envoy.IsUpgradeInProgress())
                {
                    if (doEncryptedUpdate)
                    {
                        upgradeResult = await envoy.xapiUpgradeStatus(); // We are already upgrading
                    }
                    else
                    {
                        upgradeResult = await envoy.upgradeStatus(); // We are already upgrading
                    }
                }
                else
                {
                    if (doEncryptedUpdate)
                    {
                        upgradeResult = await envoy.xapiStartUpgrade();
                    }
                    else
                    {
                        upgradeResult = await envoy.startUpgrade();
                    }
                    // The in-progress mark is saved before any result is known, so a later call
                    // takes the status-only path instead of starting again.
                    envoy.SetUpgradeInProgress(true);
                    Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoy);
                    // A "FAILED" start records no response, but the loop still polls; a later
                    // status 200 or 500 replaces this result.
                    if (upgradeResult == "FAILED")
                    {
                        upgradeState = UpgradeState.Failed_With_No_Response;
                    }
                }

                int waitMinutes = 25;
                TimeSpan currentTime = startTime;
                // The deadline is a time of day, 25 minutes after the start.
                TimeSpan endTime = currentTime + new TimeSpan(0, waitMinutes, 0);
                while (waitForUpgrade)
                {
                    int status;
                    if (upgradeResult == "FAILED")
                    {
                        status = 0;
                    }
                    else
                    {
                        try
                        {
                            JObject sonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(upgradeResult);
                            // A missing status_code reads as 0, which keeps polling until the
                            // deadline.
                            status = sonObject.Value<int?>("status_code") ?? default(int);
                        }
                        catch
                        {
                            status = 0;
                        }
                    }
                    if (status == 200)
                    {
                        upgradeState = UpgradeState.Success;
                        break;
                    }
                    else if (status == 500)
                    {
                        upgradeState = UpgradeState.Failed_With_Response;
                        break;
                    }
                    else if (currentTime > endTime)
                    {
                        upgradeState = UpgradeState.Failed_With_No_Response;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** Timed out waiting for Envoy upgrade!");
                        break;
                    }

                    // Try again in 10 seconds
                    await Task.Delay(new TimeSpan(0, 0, 10));
                    if (doEncryptedUpdate)
                    {
                        upgradeResult = await envoy.xapiUpgradeStatus();
                    }
                    else
                    {
                        upgradeResult = await envoy.upgradeStatus();
                    }
                    currentTime = DateTime.Now.TimeOfDay;
                }

                // The in-progress mark is cleared only for a final result; a wait stopped by
                // stopWaitingForUpgrade leaves it set, so the next call resumes with a status
                // query.
                if (upgradeState != UpgradeState.In_Progress)
                {
                    envoy.SetUpgradeInProgress(false);
                    Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoy);
                }
            }
            catch (Exception e)
            {
                // An exception gives no-response, and the in-progress mark stays as it was.
                upgradeState = UpgradeState.Failed_With_No_Response;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Error Attempting to Upgrade Envoy with Exception: " + e.Message);
            }

            TimeSpan endTime2 = DateTime.Now.TimeOfDay;
            endTime2 = endTime2.Subtract(startTime);
            int seconds = (int)endTime2.TotalSeconds;
            int minutes = seconds / 60;
            int secondsOnly = seconds % 60;
            DebugWrite.WriteLine(DBG_LEVEL.LOW, "***** Upgrade duration = " + minutes.ToString() + " minutes, " + secondsOnly.ToString() + " seconds");

            // SSID monitoring stops on every exit path, including after an exception.
            cancelSsidCheck.Cancel();

            return upgradeState;
        }
        /// <summary>
        /// Lists the script and manifest files to request besides packages. When AppVersionChecker
        /// says encrypted updates are mandatory, eight encrypted files are required and nine
        /// security files optional. Otherwise nothing is required and twenty-two plain and
        /// encrypted files are requested as optional.
        /// </summary>
        private void determineNonPackageUpgradeFilesToDownload(out List<String> requiredFilenames, out List<String> optionalFilenames)
        {
            requiredFilenames = new List<string>();
            optionalFilenames = new List<string>();

            bool requireNewUpgradeMethod;
            if (AppVersionChecker.Instance.allEncryptedUpdatesRequired(out requireNewUpgradeMethod))
            {
                requiredFilenames.Add(UPGRADE_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_FILES_CS_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_FILES_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_START_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_START_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                requiredFilenames.Add(UPGRADE_START_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);

                optionalFilenames.Add(PACKAGE_VERSIONS_SUM_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);

                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_CS1_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_CS1_FILENAME);
            }
            else
            {
                optionalFilenames.Add(UPGRADE_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_FILES_CS_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_FILES_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION);

                optionalFilenames.Add(PACKAGE_VERSIONS_SUM_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_FILENAME + ENCRYPTED_MISC_EXTENSION);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION);

                optionalFilenames.Add(UPGRADE_FILES_CS_FILENAME);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_FILENAME);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_CS1_FILENAME);
                optionalFilenames.Add(UPGRADE_START_SCRIPT_CS2_FILENAME);

                optionalFilenames.Add(PACKAGE_VERSIONS_SUM_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_SCRIPT_CS1_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_FILENAME);
                optionalFilenames.Add(UPGRADE_SECURITY_CERT_CS1_FILENAME);
            }
        }

        /// <summary>
        /// Decides whether the full bundle can upgrade a device, and how. When encrypted updates
        /// are mandatory, both the encrypted upgrade files and the encrypted pre-script must be
        /// present. Otherwise the encrypted set is preferred, using the encrypted pre-script when
        /// allowed and the plain one if it exists. The outputs tell the caller which pre-scripts
        /// may be used and whether only the encrypted path is allowed.
        /// </summary>
        public bool determineTypeOfUpdate(
            out bool mustDoFullyEncryptedUpdate,
            out bool encryptedUpdateOk,
            out bool encryptedPreupdateScriptUseOk,
            out bool unencryptedPreupdateScriptUseOk)
        {
            bool doUpdate = false;
            mustDoFullyEncryptedUpdate = false;
            // encryptedUpdateOk is set to true here and no branch below changes it.
            encryptedUpdateOk = true;
            encryptedPreupdateScriptUseOk = false;
            unencryptedPreupdateScriptUseOk = false;

            bool doNewMethod;
            if (AppVersionChecker.Instance.allEncryptedUpdatesRequired(out doNewMethod))
            {
                //-------------------------------------------------------------------------------//
                // The app must do the fully encrypted update; it needs the encrypted upgrade files
                // and the encrypted pre-upgrade script.
                mustDoFullyEncryptedUpdate = true;
                if (haveEncryptedUpgrade(BundleFullDirPath))
                {
                    encryptedPreupdateScriptUseOk = true;
                    unencryptedPreupdateScriptUseOk = false;
                    if (haveEncryptedPreupgradeScript(BundleFullDirPath))
                    {
                        doUpdate = true;
                    }
                    else
                    {
                        doUpdate = false;
                    }
                }
                else
                {
                    doUpdate = false;
                }
            }
            else
            {
                if (haveEncryptedUpgrade(BundleFullDirPath))
                {
                    //-------------------------------------------------------------------------------//
                    // Check to see whether the app can fully do the new encrypted upload method.
                    // In the case of the new method, we may have to use an already downloaded unencrypted script to bring in the new encrypted scripts
                    if (AppVersionChecker.Instance.allEncryptedUpdatesAllowed(out doNewMethod) && haveEncryptedPreupgradeScript(BundleFullDirPath))
                    {
                        // A fully encrypted update is required only when the plain pre-script is
                        // missing; with both available the caller may choose either.
                        mustDoFullyEncryptedUpdate = !haveUnencryptedPreupgradeScript(BundleFullDirPath);
                        encryptedPreupdateScriptUseOk = true;
                        unencryptedPreupdateScriptUseOk = haveUnencryptedPreupgradeScript(BundleFullDirPath);
                        doUpdate = true;
                    }
                    else if (haveUnencryptedPreupgradeScript(BundleFullDirPath))
                    {
                        unencryptedPreupdateScriptUseOk = true;
                        doUpdate = true;
                    }
                }
                // The plain-upgrade fallback only runs when neither encrypted route was chosen
                // above.
                if (!doUpdate && haveUnencryptedUpgrade(BundleFullDirPath))
                {
                    doUpdate = true;
                    if (haveUnencryptedPreupgradeScript(BundleFullDirPath))
                    {
                        unencryptedPreupdateScriptUseOk = true;
                    }
                }
            }

            return doUpdate;
        }

        /// <summary>
        /// Checks the directory named by the caller for at least one usable set of script and
        /// manifest files. When encryption is mandatory it needs the encrypted upgrade files and
        /// encrypted pre-script. Otherwise an encrypted set with a plain pre-script qualifies, or
        /// with an encrypted pre-script if encrypted updates are allowed.
        /// </summary>
        private bool areNonPackageUpgradeFilesSufficient(string dirPath)
        {
            // Returns true if there is at least one set of upgrade files that can be sent to the device for later upgrade.
            // Returns false if not
            bool doNewMethod;
            if (AppVersionChecker.Instance.allEncryptedUpdatesRequired(out doNewMethod))
            {
                // If the app has to use the new encrypted method, determine whether the app has
                // the encrypted upgrade files and the encrypted upgrade script
                return haveEncryptedUpgrade(dirPath) && haveEncryptedPreupgradeScript(dirPath);
            }
            else
            {
                // Determine whether the full nor partial bundle contains a complete set of the
                // non-package upgrade files
                if (haveUnencryptedUpgrade(dirPath))
                {
                    return true;
                }
                else if (haveEncryptedUpgrade(dirPath))
                {
                    if (haveUnencryptedPreupgradeScript(dirPath))
                    {
                        return true;
                    }
                    else if (haveEncryptedPreupgradeScript(dirPath) && AppVersionChecker.Instance.allEncryptedUpdatesAllowed(out doNewMethod))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        public bool haveUnencryptedUpgrade(String dirPath = null)
        {
            // The unencrypted upgrade method is no longer used.
            return false;
        }

        /// <summary>
        /// True when all five encrypted files (upgrade_files, its checksum, and the upgrade script
        /// with both checksums) exist; with no directory given it checks the full bundle.
        /// </summary>
        public bool haveEncryptedUpgrade(String dirPath = null)
        {
            // Determine if the other files we need are available for an encrypted upgrade
            if (dirPath == null)
            {
                dirPath = BundleFullDirPath;
            }
            if (File.Exists(Path.Combine(dirPath, UPGRADE_FILES_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_FILES_CS_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the plain pre-script and both of its checksums exist; with no directory given
        /// it checks the full bundle.
        /// </summary>
        public bool haveUnencryptedPreupgradeScript(String dirPath = null)
        {
            if (dirPath == null)
            {
                dirPath = BundleFullDirPath;
            }
            return File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_FILENAME)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_CS1_FILENAME)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_CS2_FILENAME));
        }

        /// <summary>
        /// Same as the plain check, but with .eec added to each of the three file names.
        /// </summary>
        public bool haveEncryptedPreupgradeScript(String dirPath = null)
        {
            if (dirPath == null)
            {
                dirPath = BundleFullDirPath;
            }
            return File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_CS1_FILENAME + ENCRYPTED_MISC_EXTENSION)) &&
                File.Exists(Path.Combine(dirPath, UPGRADE_START_SCRIPT_CS2_FILENAME + ENCRYPTED_MISC_EXTENSION));
        }

        /// <summary>
        /// Starts the uploaded security script through the encrypted start call, then polls the
        /// plain status call every 10 seconds for about two minutes. Returns true only on
        /// status_code 200. A device already upgrading, a "FAILED" start, a 500, the deadline or an
        /// exception all give false.
        /// </summary>
        public async Task<bool> InvokeSecurityUpgradeScript(JalnevelEnvoy envoy)
        {
            string upgradeResult = "";

            waitForUpgrade = true;
            try
            {
                if (envoy.IsUpgradeInProgress()) // We are already upgrading
                {
                    return false;
                }

                upgradeResult = await envoy.xapiStartUpgrade();

                // A failed start returns at once, unlike UpgradeEnvoy, which keeps polling after a
                // failed start.
                if (upgradeResult == "FAILED")
                {
                    return false;
                }

                int waitMinutes = 2;
                TimeSpan startTime = DateTime.Now.TimeOfDay;
                // endTime is fixed here, and startTime is overwritten with the current time after
                // each poll, so comparing them enforces the two-minute deadline.
                TimeSpan endTime = startTime + new TimeSpan(0, waitMinutes, 0);
                while (waitForUpgrade)
                {
                    int status;
                    if (upgradeResult == "FAILED")
                    {
                        status = 0;
                    }
                    else
                    {
                        try
                        {
                            JObject sonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(upgradeResult);
                            status = sonObject.Value<int?>("status_code") ?? default(int);
                        }
                        catch
                        {
                            status = 0;
                        }
                    }
                    if (status == 200)
                    {
                        return true;
                    }
                    else if (status == 500)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** InvokePreupgradeScript failed with 500!");
                        return false;
                    }
                    else if (startTime > endTime)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** InvokePreupgradeScript failed with timeout!");
                        return false;
                    }

                    // Try again in 10 seconds
                    await Task.Delay(new TimeSpan(0, 0, 10));
                    upgradeResult = await envoy.upgradeStatus();
                    startTime = DateTime.Now.TimeOfDay;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "InvokePreupgradeScript failed with Exception: " + e.Message);
            }

            return false;
        }
        /// <summary>
        /// Same flow as InvokeSecurityUpgradeScript, but the pre-upgrade script is started through
        /// the plain start call; status is polled the same way with the same two-minute deadline.
        /// </summary>
        public async Task<bool> InvokePreupgradeScript(JalnevelEnvoy envoy)
        {
            string upgradeResult = "";

            waitForUpgrade = true;
            try
            {
                if (envoy.IsUpgradeInProgress()) // We are already upgrading
                {
                    return false;
                }
                upgradeResult = await envoy.startUpgrade();
                if (upgradeResult == "FAILED")
                {
                    return false;
                }
                int waitMinutes = 2;
                TimeSpan startTime = DateTime.Now.TimeOfDay;
                TimeSpan endTime = startTime + new TimeSpan(0, waitMinutes, 0);
                while (waitForUpgrade)
                {
                    int status;
                    if (upgradeResult == "FAILED")
                    {
                        status = 0;
                    }
                    else
                    {
                        try
                        {
                            JObject sonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(upgradeResult);
                            status = sonObject.Value<int?>("status_code") ?? default(int);
                        }
                        catch
                        {
                            status = 0;
                        }
                    }
                    if (status == 200)
                    {
                        return true;
                    }
                    else if (status == 500)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** InvokePreupgradeScript failed with 500!");
                        return false;
                    }
                    else if (startTime > endTime)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** InvokePreupgradeScript failed with timeout!");
                        return false;
                    }

                    // Try again in 10 seconds
                    await Task.Delay(new TimeSpan(0, 0, 10));
                    // Each status query waits 10 seconds first, so the two-minute window allows
                    // roughly a dozen polls.
                    upgradeResult = await envoy.upgradeStatus();
                    startTime = DateTime.Now.TimeOfDay;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "InvokePreupgradeScript failed with Exception: " + e.Message);
            }

            return false;
        }
        /// <summary>
        /// Ends any upgrade or script wait loop at its next check of the flag and cancels SSID
        /// monitoring; a loop already inside Task.Delay stops only after that delay and its next
        /// status query.
        /// </summary>
        public void stopWaitingForUpgrade()
        {
            waitForUpgrade = false;
            cancelSsidCheck.Cancel();
        }
        /// <summary>
        /// Set to true by each of the three wait loops when it starts, so a stop request applies
        /// only to the wait running at that moment.
        /// </summary>
        bool waitForUpgrade = true;

        //*********************************************** Observer support *********************************************//
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first so an unsubscribe between the null check and the
        /// call cannot cause a null call. Handlers run on the caller's thread, which for downloads
        /// is a background thread.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        //*********************************************** Observer support *********************************************//
    }
}
