/*
 * Keeps on-device help content in step with a server manifest and answers which local help page
 * fits a given Envoy release and the device locale. CheckServerForEnvoyHelpDownloadAsync fetches
 * the manifest XML and hands it to ProcessManifestFile, which parses it into currentHelpManifest
 * and saves it as currentManifest.xml. DetermineWhatFilesToDownloadAndDelete then compares the
 * manifest's zip names for the device locale with the extracted directories under Library/help,
 * fills helpSetsToBeDownloaded and removes stale directories. DownloadHelpSetsFromServer submits
 * one request per pending set, and HelpFileDownloadFinishedAction extracts each finished zip and
 * returns the object to Idle once every tracked request is final. The singleton's fields hold the
 * shared state, so DownloadHelpSetsFromServer needs a prior check (or a restored manifest plus
 * DetermineWhatFilesToDownloadAndDelete) to have filled helpSetsToBeDownloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Jalnevel.InstallerToolkit.Alerts;
using Rebex.IO.Compression;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Each property setter below returns early when the value is unchanged, so PropertyChanged is
    /// raised only on real changes, on whatever thread made the change.
    /// </summary>
    public sealed class EnvoyHelpDownload : INotifyPropertyChanged
    {
        #region Singleton and class

        /// <summary>
        /// Built once during type initialization, so the constructor's disk work (creating the help
        /// directory and reading the saved manifest) runs the first time any static member is
        /// touched.
        /// </summary>
        private static readonly EnvoyHelpDownload instance = new EnvoyHelpDownload();

        public static EnvoyHelpDownload Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Set by the manifest request and by the download setup and completion paths; NoError is
        /// restored at the start of each check and each download.
        /// </summary>
        public enum EnvoyHelpDownloadError
        {
            NoError,
            ConnectionError,
            DownloadError,
            FileMissingFromServerError
        }

        /// <summary>
        /// Idle is the first member and so the default; DownloadingUpdates lasts from
        /// DownloadHelpSetsFromServer until the completion callback or a setup error puts the
        /// object back to Idle.
        /// </summary>
        public enum EnvoyHelpDownloadState
        {
            Idle,
            CheckingForUpdates,
            DownloadingUpdates
        }

        /// <summary>
        /// Result of GetHelpForEnvoyRelease; any release string that fails to parse, and any
        /// exception during the lookup, is reported as HelpDoesNotExistForThisEnvoyRelease.
        /// </summary>
        public enum EnvoyHelpGetRequestStatus
        {
            Success,
            UnknownHaveNotContactedServer,
            HelpExistsButIsNotDownloaded,
            HelpDoesNotExistForThisEnvoyRelease,
            HelpDoesNotExistForYourLanguage
        }

        private EnvoyHelpDownloadState helpDownloadState;

        public EnvoyHelpDownloadState HelpDownloadState
        {
            get => helpDownloadState;
            set
            {
                // In the constructor the field already holds Idle (the enum default), so setting
                // Idle there returns here and EnvoyDownload.Instance is not touched during
                // construction.
                if (helpDownloadState == value) return;
                helpDownloadState = value;
                OnPropertyChanged("HelpDownloadState");
                // Every real state change also asks EnvoyDownload to refresh its icon name, so
                // that singleton is touched from here on every transition.
                EnvoyDownload.Instance.UpdateDownloadIconName();
            }
        }

        private EnvoyHelpDownloadError error;

        public EnvoyHelpDownloadError Error
        {
            get => error;
            private set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged("Error");
            }
        }

        private bool downloadAvailable;

        public bool EnvoyHelpDownloadAvailableFromUpgradeServer
        {
            get => downloadAvailable;
            private set
            {
                if (downloadAvailable == value) return;
                downloadAvailable = value;
                OnPropertyChanged("EnvoyHelpDownloadAvailableFromUpgradeServer");
            }
        }

        /// <summary>
        /// Holds a byte count taken from StorageNeededForDownload (a long) and stored as a double;
        /// 0 whenever nothing is pending.
        /// </summary>
        private double downloadAvailableTotalSize;

        public double EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize
        {
            get => downloadAvailableTotalSize;
            set
            {
                if (downloadAvailableTotalSize == value) return;
                downloadAvailableTotalSize = value;
                OnPropertyChanged("EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize");
            }
        }

        #endregion //Singleton and class

        /// <summary>
        /// Null until a manifest has been parsed and again after DeleteAllHelpFiles;
        /// GetHelpForEnvoyRelease reads null as "server never contacted". ProcessManifestFile
        /// always leaves it non-null, even when parsing fails part way.
        /// </summary>
        public EnvoyHelpManifest currentHelpManifest;

        public const string SERVER_MANIFEST_FILENAME = "envoyhelpmanifest.xml";
        /// <summary>
        /// Local copy of the last manifest, kept inside the help directory next to the extracted
        /// help folders.
        /// </summary>
        private const string CURRENT_MANIFEST_FILENAME = "currentManifest.xml";
        private const string LIBRARY_DIRNAME = "Library";


        /// <summary>
        /// Set once in the constructor to Library/help beside the app's Personal folder; every
        /// download, extraction and lookup path is built from it.
        /// </summary>
        private string helpFilesDirPath = "";
        /// <summary>
        /// Shared between the extraction code and HandleZipProblemDetected: it is cleared just
        /// before each Extract and set by the archive's ProblemDetected event or by an exception.
        /// </summary>
        private bool zipExtractProblemDetected = false;

        /// <summary>
        /// One entry per submitted request for the current run; null whenever no run is being
        /// tracked, which HelpFileDownloadFinishedAction uses to ignore late callbacks.
        /// </summary>
        public List<FileDownloadTracking> helpDownloadTracking;
        /// <summary>
        /// Locale sets for the device locale whose directory is not on the device; null when
        /// nothing is pending, and entries are removed one by one as their downloads finish.
        /// </summary>
        private List<EnvoyHelpLocaleSet> helpSetsToBeDownloaded;
        private static EnvoyHelpDownloadMessage envoyHelpDownloadMessage;
        
        /// <summary>
        /// Private, so the static instance is the only object; it starts Idle with no error,
        /// resolves the help path, ensures the directory exists and restores the saved manifest.
        /// </summary>
        private EnvoyHelpDownload()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.constructor() called.");

            // Tracking is still null here, so this only guarantees the field starts cleared.
            CancelDownloadRequestsInProgress();
            HelpDownloadState = EnvoyHelpDownloadState.Idle;

            Error = EnvoyHelpDownloadError.NoError;
            EnvoyHelpDownloadAvailableFromUpgradeServer = false;
            EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = 0;

            envoyHelpDownloadMessage = new EnvoyHelpDownloadMessage();

            // Goes one level up from the Personal folder; for example ".../Documents" becomes
            // ".../Documents/../Library/help" after the next two lines.
            string appPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..");
            string libraryPath = System.IO.Path.Combine(appPath, LIBRARY_DIRNAME);
            helpFilesDirPath = System.IO.Path.Combine(libraryPath, "help");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload - helpFilesDirPath:     " + helpFilesDirPath);

            // Must precede ReadInCurrentManifestFromDevice, because the saved manifest lives
            // inside this directory.
            CreateHelpDirectoryIfNotPresent();
            ReadInCurrentManifestFromDevice(); // populates currentHelpManifest
        }

        /// <summary>
        /// Parses "major.minor" with an optional third part that is ignored, each part being digits
        /// or X; "2.1.5" gives major "2", minor "1", "X.X" gives "X","X", and "2" or "" give null.
        /// </summary>
        private static EnvoyHelpRelease ReleaseStringToHelpRelease(string release)
        {
            EnvoyHelpRelease returnVal = null;

            // Callers upper-case the input first, so a lower-case "x" in a release string also
            // counts as the wildcard.
            Match m = Regex.Match(release, @"^(\d+|X).(\d+|X)(.(\d+|X)|)$");
            if (m.Success)
            {
                returnVal = new EnvoyHelpRelease();
                returnVal.major = m.Groups[1].Value;
                returnVal.minor = m.Groups[2].Value;
            }

            return returnVal;
        }

        /// <summary>
        /// Static, reading the singleton's manifest; on Success pathToHelp is the extracted
        /// directory, defaultHelpUrl a file URL to its start page, and contextualHelp the locale's
        /// id/url list. Used by GetEnvoyHelpForContextualId.
        /// </summary>
        public static EnvoyHelpGetRequestStatus GetHelpForEnvoyRelease(string envoyRelease, out string pathToHelp, out string defaultHelpUrl, 
            out List<EnvoyContextualHelp> contextualHelp)
        {
            pathToHelp = null;
            defaultHelpUrl = null;
            // Starts as an empty list so callers can enumerate it whatever status comes back.
            contextualHelp = new List<EnvoyContextualHelp>();

            try
            {
                // A null envoyRelease throws here; the catch below turns that into
                // HelpDoesNotExistForThisEnvoyRelease.
                EnvoyHelpRelease requestedHelpRelease = ReleaseStringToHelpRelease(envoyRelease.ToUpper());
                if (requestedHelpRelease == null)
                {
                    return EnvoyHelpGetRequestStatus.HelpDoesNotExistForThisEnvoyRelease;
                }

                // Checked after parsing the release, so an unparsable release reports
                // HelpDoesNotExistForThisEnvoyRelease even before any manifest exists.
                if (Instance.currentHelpManifest == null)
                {
                    // This means we have not contacted the server
                    return EnvoyHelpGetRequestStatus.UnknownHaveNotContactedServer;
                }

                if (Instance.currentHelpManifest.helpSets == null)
                {
                    return EnvoyHelpGetRequestStatus.HelpDoesNotExistForThisEnvoyRelease;
                }

                List<EnvoyHelpLocaleSet> localeSetsForEnvoyRelease = null;
                List<EnvoyHelpLocaleSet> bestMatchLocaleSetsForEnvoyRelease = null;
                // An exact major and minor match ends only the inner loop, so a later help set
                // with an exact match replaces an earlier one; the wildcard match likewise keeps
                // the last set that qualifies. For a request of "3.2", "3.2.7" is exact while
                // "3.X", "X.2" and "X.X" are wildcard matches.
                foreach (EnvoyHelpSet h in Instance.currentHelpManifest.helpSets)
                {
                    if (h.envoyReleases != null)
                    {
                        foreach (string envoyReleaseString in h.envoyReleases)
                        {
                            // A manifest release that does not parse yields null here, and the
                            // comparison below throws; the whole lookup then ends in the catch
                            // with HelpDoesNotExistForThisEnvoyRelease.
                            EnvoyHelpRelease availableHelpRelease = ReleaseStringToHelpRelease(envoyReleaseString.ToUpper());
                            // Only major and minor are compared; a third part on either side plays
                            // no part.
                            if (requestedHelpRelease.major.Equals(availableHelpRelease.major) && requestedHelpRelease.minor.Equals(availableHelpRelease.minor))
                            {
                                // Match occurred. Get all the locales for this!
                                localeSetsForEnvoyRelease = h.localeSets;
                                break;
                            }
                            else if (requestedHelpRelease.major.Equals(availableHelpRelease.major) || availableHelpRelease.major.Equals("X"))
                            {
                                // Major version matches or developer set it to X - meaning all permutations
                                if (requestedHelpRelease.minor.Equals(availableHelpRelease.minor) || availableHelpRelease.minor.Equals("X"))
                                {
                                    // End of major version matches or developer set it to X - meaning all permutations
                                    // We know it's a match from a general release perspective. Get all the locales for this! Probably will not be called.
                                    bestMatchLocaleSetsForEnvoyRelease = h.localeSets;
                                }                                
                            }
                        }
                    }
                }

                // An exact release match wins over any wildcard match.
                if ((localeSetsForEnvoyRelease == null) && (bestMatchLocaleSetsForEnvoyRelease != null))
                {
                    // There was no specific match but a best locale match was found
                    localeSetsForEnvoyRelease = bestMatchLocaleSetsForEnvoyRelease;
                }

                // With no matching help set the method falls through to the final return.
                if (localeSetsForEnvoyRelease != null)
                {
                    foreach (EnvoyHelpLocaleSet localeSet in localeSetsForEnvoyRelease)
                    {
                        // Exact, case-sensitive comparison with the configured device locale; the
                        // first locale set that matches decides the result.
                        if (localeSet.locale.Equals(Configuration.Instance.deviceLocaleCode))
                        {
                            // We have found the locale we want
                            string[] pieces = localeSet.filename.Split('.');
                            // The directory name is the manifest filename up to its first dot,
                            // e.g. "help_en.zip" gives "help_en", the same rule the extraction
                            // code uses.
                            string dirName = System.IO.Path.Combine(Instance.helpFilesDirPath, pieces[0]);

                            // The presence of the directory alone counts as downloaded; its
                            // contents are not inspected.
                            if (Directory.Exists(dirName))
                            {
                                // Help exists and is downloaded!
                                pathToHelp = dirName;
                                defaultHelpUrl = System.IO.Path.Combine("file:///" + pathToHelp, localeSet.defaultUrl);
                                // Callers receive the manifest's own list object.
                                contextualHelp = localeSet.contextualHelp;
                                return EnvoyHelpGetRequestStatus.Success;
                            }
                            else
                            {
                                // Help exists for this env release/locale but is not downloaded    
                                return EnvoyHelpGetRequestStatus.HelpExistsButIsNotDownloaded;
                            }
                        }
                    }

                    // No locales exist for this env release
                    return EnvoyHelpGetRequestStatus.HelpDoesNotExistForYourLanguage;
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed so the lookup never throws to the UI.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.GetHelpForEnvoyRelease(): exception: " + ex.Message);
            }

            return EnvoyHelpGetRequestStatus.HelpDoesNotExistForThisEnvoyRelease;
        }

        /// <summary>
        /// Returns true only when the release lookup succeeds and an entry's id equals helpId
        /// ignoring case; pathToHelp and defaultHelpUrl stay filled even when the id is not found,
        /// so callers can fall back to the start page.
        /// </summary>
        public bool GetEnvoyHelpForContextualId(string helpId, string envoyRelease, out string pathToHelp, out string defaultHelpUrl, out string contextualHelpUrl)
        {
            pathToHelp = null;
            defaultHelpUrl = null;
            contextualHelpUrl = null;

            // A null or empty id ends the call before any lookup, leaving all three outputs null.
            if (string.IsNullOrEmpty(helpId))
            {
                return false;
            }

            List<EnvoyContextualHelp> contextualHelp;
            // Any status other than Success leaves contextualHelpUrl null and returns false.
            if (GetHelpForEnvoyRelease(envoyRelease, out pathToHelp, out defaultHelpUrl, out contextualHelp) == EnvoyHelpGetRequestStatus.Success)
            {
                // Help exists for this release. Next step - does contextual help exist for this page?
                helpId = helpId.ToUpper();
                foreach (EnvoyContextualHelp cHelp in contextualHelp)
                {
                    // Both sides are upper-cased, so "Wifi_Setup" matches an entry with id
                    // "WIFI_SETUP"; the first match wins, and ids reaching here are non-empty
                    // because the parser drops empty ones.
                    if (cHelp.id.ToUpper().Equals(helpId))
                    {
                        // help is available
                        contextualHelpUrl = System.IO.Path.Combine("file:///" + pathToHelp, cHelp.url);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyHelpForContextualId: url=" + contextualHelpUrl);
                        return true;
                    }
                }
            }

            return false;
        }

        // ********** Create the help directory if it does not exist **********
        private void CreateHelpDirectoryIfNotPresent()
        {
            // Also called at the start of each server check, since DeleteAllHelpFiles may have
            // removed the directory after construction.
            if (Directory.Exists(helpFilesDirPath))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.constructor(): help files directory already exists.");
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.constructor(): help files directory does not exist. Creating it.");
                // Created through the platform IFileService from the dependency service rather
                // than with Directory.CreateDirectory.
                Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(helpFilesDirPath);
            }
        }

        /// <summary>
        /// Resets error and availability, fetches and applies the manifest, returns to Idle, then
        /// may start an automatic download; userInitiated only controls whether a failure alert is
        /// shown.
        /// </summary>
        public async Task CheckServerForEnvoyHelpDownloadAsync(bool userInitiated)
        {
            CreateHelpDirectoryIfNotPresent();

            Error = EnvoyHelpDownloadError.NoError;
            HelpDownloadState = EnvoyHelpDownloadState.CheckingForUpdates;
            EnvoyHelpDownloadAvailableFromUpgradeServer = false;
            // Availability is cleared before the request, so a failed request leaves it false even
            // if an earlier check had found downloads.
            EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = 0;

            string manifestStr = await DownloadManifestFromUpgradeServerAsync();
            // A null or empty manifest counts as failure and leaves currentHelpManifest and
            // helpSetsToBeDownloaded as they were.
            if (!string.IsNullOrEmpty(manifestStr))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.CheckServerForEnvoyHelpDownloadAsync() success");
                // Order matters: DetermineWhatFilesToDownloadAndDelete reads the
                // currentHelpManifest that ProcessManifestFile has just replaced.
                ProcessManifestFile(manifestStr);
                DetermineWhatFilesToDownloadAndDelete();
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.CheckServerForEnvoyHelpDownloadAsync() FAILURE");
                // Automatic checks fail silently; only a user-started check shows the alert.
                if (userInitiated)
                {
                    await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("ProblemGettingDataFromEnlighten");
                }
            }

            // Any requests still tracked are cancelled and tracking is cleared before going Idle.
            CancelDownloadRequestsInProgress();
            HelpDownloadState = EnvoyHelpDownloadState.Idle;

            // Attempt auto-download if set in configuration
            if (EnvoyHelpDownloadAvailableFromUpgradeServer && Configuration.Instance.GetAutoDownloadEnvoyHelp())
            {
                bool isAutoDownload = true;
                // Passing true makes AllowedToDownload recheck the auto-download setting and
                // refuse cellular unless auto-download over cellular is allowed.
                if (AllowedToDownload(isAutoDownload))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Attempt to start help auto-download.");
                    // The actual start of the download is handed to EnvoyDownloadPage.
                    await EnvoyDownloadPage.DownloadHelpIfPossible(isAutoDownload);
                }
            }
        }

        // ******************************
        // ********** MANIFEST FILE HANDLING
        // ******************************

        public void ReadInCurrentManifestFromDevice()
        {
            try
            {
                string currentManifestFilepath = Path.Combine(helpFilesDirPath, CURRENT_MANIFEST_FILENAME);
                // No saved file leaves currentHelpManifest null, so lookups report
                // UnknownHaveNotContactedServer.
                if (File.Exists(currentManifestFilepath))
                {
                    // Restores the manifest text saved by ProcessManifestFile and parses it as a
                    // download is, so help lookups work offline before the server is contacted.
                    // If the file is missing or can't be read, currentHelpManifest keeps its previous value.
                    ProcessManifestFile(File.ReadAllText(currentManifestFilepath));
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.ReadInCurrentManifestFromDevice done trying to read");
                }
            }
            catch (Exception ex)
            {
                // Read or parse errors are only logged.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.ReadInCurrentManifestFromDevice error reading " + ex.ToString());
            }
        }

        /// <summary>
        /// Replaces currentHelpManifest with a fresh empty manifest before parsing, so a parse
        /// failure leaves an empty or partly filled manifest rather than the previous one. After a
        /// full parse the text is written to currentManifest.xml, even when it was just read from
        /// that file.
        /// </summary>
        public void ProcessManifestFile(string manifestStr)
        {
            currentHelpManifest = new EnvoyHelpManifest();
            currentHelpManifest.xmlFileContents = manifestStr;
            currentHelpManifest.helpSets = new List<EnvoyHelpSet>();

            try
            {
                // Get Envoy Help Sets
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external resources such as DTDs referenced by the manifest are
                // not fetched.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(currentHelpManifest.xmlFileContents);

                // Expects helpSet elements directly under an envoyHelpInfo root; any other layout
                // yields no help sets and the method still reaches the save step.
                XmlNodeList xHelpSetList = xDoc.SelectNodes("/envoyHelpInfo/helpSet");
                if (xHelpSetList != null)
                {
                    foreach (XmlNode xHelpSet in xHelpSetList)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "---Found set---");
                        EnvoyHelpSet newEnvoyHelpSet = new EnvoyHelpSet();
                        newEnvoyHelpSet.envoyReleases = new List<string>();
                        newEnvoyHelpSet.localeSets = new List<EnvoyHelpLocaleSet>();

                        // The envoyReleases element is required: if it is missing SelectSingleNode
                        // returns null, the call throws and parsing of the whole manifest stops,
                        // skipping the save.
                        foreach (XmlElement valueNode in xHelpSet.SelectSingleNode(".//envoyReleases").SelectNodes(".//value"))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Release = " + valueNode.InnerText);
                            newEnvoyHelpSet.envoyReleases.Add(valueNode.InnerText);
                        }

                        // The ".//" form finds language elements at any depth inside the help set.
                        foreach (XmlNode languageNode in xHelpSet.SelectNodes(".//language"))
                        {
                            EnvoyHelpLocaleSet newEnvoyLocaleSet = new EnvoyHelpLocaleSet();
                            // The locale attribute, filename, version and both size elements are
                            // required; a missing one throws and ends the whole parse, not just
                            // this language.
                            newEnvoyLocaleSet.locale = languageNode.Attributes.GetNamedItem("locale").InnerText;
                            // The descendant search finds filename and version at any depth, for
                            // example inside a bundleFile wrapper.
                            newEnvoyLocaleSet.filename = languageNode.SelectSingleNode(".//filename").InnerText;
                            newEnvoyLocaleSet.version = languageNode.SelectSingleNode(".//version").InnerText;
                            // defaultUrl is optional: when absent SelectSingleNode returns null,
                            // reading InnerText throws, and "Default.htm" is used.
                            try
                            {
                                newEnvoyLocaleSet.defaultUrl = languageNode.SelectSingleNode(".//defaultUrl").InnerText;
                            }
                            catch
                            {
                                newEnvoyLocaleSet.defaultUrl = "Default.htm";
                            }
                            string zipSizeInBytesString = languageNode.SelectSingleNode(".//zipSizeInBytes").InnerText;
                            string contentSizeInBytesString = languageNode.SelectSingleNode(".//contentSizeInBytes").InnerText;


                            long zipSizeInBytesLong;
                            long contentSizeInBytesLong;
                            // Both sizes must parse as long or the language is skipped with a log
                            // line while the rest of the set is kept; "1048576" parses,
                            // "1,048,576" does not.
                            if (long.TryParse(zipSizeInBytesString, out zipSizeInBytesLong)
                                && long.TryParse(contentSizeInBytesString, out contentSizeInBytesLong))
                            {
                                newEnvoyLocaleSet.zipSizeInBytes = zipSizeInBytesLong;
                                newEnvoyLocaleSet.contentSizeInBytes = contentSizeInBytesLong;

                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Locale = " + newEnvoyLocaleSet.locale);
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "filename = " + newEnvoyLocaleSet.filename);
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "version = " + newEnvoyLocaleSet.version);
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "defaultUrl = " + newEnvoyLocaleSet.defaultUrl);
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "zipSizeInBytes = " + newEnvoyLocaleSet.zipSizeInBytes.ToString());
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "contentSizeInBytes = " + newEnvoyLocaleSet.contentSizeInBytes.ToString());

                                // Look for contextual help
                                newEnvoyLocaleSet.contextualHelp = new List<EnvoyContextualHelp>();
                                // Each contextual entry has its own try, so one without an id
                                // attribute or url element is dropped silently without affecting
                                // the others.
                                foreach (XmlNode xContextualHelp in languageNode.SelectNodes(".//contextualHelp"))
                                {
                                    try
                                    {
                                        EnvoyContextualHelp newEnvoyContextualHelp = new EnvoyContextualHelp();
                                        newEnvoyContextualHelp.id = xContextualHelp.Attributes.GetNamedItem("id").InnerText;
                                        newEnvoyContextualHelp.url = xContextualHelp.SelectSingleNode(".//url").InnerText;

                                        // Entries with an empty id, an empty url or a url
                                        // containing a space are logged and left out.
                                        if (!string.IsNullOrEmpty(newEnvoyContextualHelp.id) && !string.IsNullOrEmpty(newEnvoyContextualHelp.url) &&
                                            !newEnvoyContextualHelp.url.Contains(" ")) // Invalid URL when using space!
                                        {
                                            newEnvoyLocaleSet.contextualHelp.Add(newEnvoyContextualHelp);
                                        }
                                        else
                                        {
                                            DebugWrite.WriteLine(DBG_LEVEL.HIGH, @"Can't use bad contextual help ID={0}, URL={1}"
                                                , newEnvoyContextualHelp.id, newEnvoyContextualHelp.url);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // done looking for contextual help

                                newEnvoyHelpSet.localeSets.Add(newEnvoyLocaleSet);
                            }
                            else
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Could not sizes to int = " + zipSizeInBytesString + "/" + contentSizeInBytesString);
                            }
                        }
                        // A help set is kept even if all of its languages were skipped, leaving it
                        // with no locale sets.
                        currentHelpManifest.helpSets.Add(newEnvoyHelpSet);
                    }

                    // Save the manifest (no need to dl anew)
                    if (currentHelpManifest != null)
                    {
                        // Save the current manifest file
                        string currentManifestFilepath = Path.Combine(helpFilesDirPath, CURRENT_MANIFEST_FILENAME);
                        // The old copy is deleted first; the writer below then creates the file
                        // with the new text.
                        if (File.Exists(currentManifestFilepath))
                        {
                            File.Delete(currentManifestFilepath);
                        }

                        // The manifest text is written as downloaded so the next launch can read it
                        // without the network.
                        using (StreamWriter writer = new StreamWriter(currentManifestFilepath, append: false))
                        {
                            writer.Write(currentHelpManifest.xmlFileContents);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Reaching here means the parse or save stopped early: help sets parsed so far
                // stay in currentHelpManifest and the saved file is not updated.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessManifestFile Exception:: " + ex.Message);
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessManifestFile done");
        }

        /// <summary>
        /// Deletes every file in the top level of the help directory whose name contains ".zip"
        /// anywhere, which clears archives left by interrupted downloads before the download list
        /// is rebuilt.
        /// </summary>
        public void RemoveZippedHelpFiles()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RemoveZippedHelpFiles start");

            // GetAllFilesInDir returns bare file names and an empty list on error, so the path is
            // rebuilt before deleting.
            List<string> helpDirFiles = GetAllFilesInDir(helpFilesDirPath);

            if (helpDirFiles != null)
            {
                foreach (string filename in helpDirFiles)
                {
                    if (filename.Contains(".zip"))
                    {
                        // Remove .zip files
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RemoveZippedHelpFiles - removing " + filename);
                        File.Delete(System.IO.Path.Combine(helpFilesDirPath, filename));
                    }
                }
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RemoveZippedHelpFiles done");
        }

        /// <summary>
        /// Builds the pending list from the manifest's locale sets for the device locale minus
        /// those already extracted, sets the availability properties, and deletes extracted
        /// directories that match no pending name.
        /// </summary>
        public void DetermineWhatFilesToDownloadAndDelete()
        {
            // Runs even when there is no manifest, so stray zip files are always removed.
            RemoveZippedHelpFiles();
 
            if (currentHelpManifest == null)
            {
                return;
            }

            // Set once any local directory matches a manifest entry; together with a non-empty
            // pending list it gates the deletion step at the end.
            bool dirDeleted = false;

            // Create a managed list of help sets to download
            List<EnvoyHelpLocaleSet> serverHelpLocaleSets = new List<EnvoyHelpLocaleSet>();

            // Fill in the help sets to be potentially downloaded from the help manifest
            // We only want those for the current device's language
            if (currentHelpManifest.helpSets != null)
            {
                foreach (EnvoyHelpSet helpSet in currentHelpManifest.helpSets)
                {
                    if (helpSet.localeSets != null)
                    {
                        foreach (EnvoyHelpLocaleSet localeHelpSet in helpSet.localeSets)
                        {
                            // Exact, case-sensitive locale comparison; sets for other locales are
                            // neither downloaded nor protected from deletion.
                            if (localeHelpSet.locale.Equals(Configuration.Instance.deviceLocaleCode))
                            {
                                serverHelpLocaleSets.Add(localeHelpSet);
                            }
                        }
                    }
                }
            }

            // Only subdirectories are considered, so currentManifest.xml in the same folder is
            // never deleted here.
            List<string> localHelpDirList = Directory.EnumerateDirectories(helpFilesDirPath).ToList();
            // A separate copy lets matched directories be removed from the delete list while the
            // original list is being enumerated.
            List<string> localHelpDirListToDelete = localHelpDirList.ToList(); // Make a copy
            foreach (string dirPath in localHelpDirList)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                // Local directory "help_en" is matched against manifest filename "help_en.zip";
                // only names are compared, not version or sizes.
                string zippedDirName = dirInfo.Name + ".zip";
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Help file directory found = " + dirInfo.Name);

                // Match against the server manifest - these are all files that should exist - download will be handled later
                if (serverHelpLocaleSets != null)
                {
                    bool dirFoundInManifest = false;
                    foreach (EnvoyHelpLocaleSet localeHelpSet in serverHelpLocaleSets)
                    {
                        if (localeHelpSet.filename.Equals(zippedDirName))
                        {
                            // Removing from the list being enumerated is allowed only because the
                            // loop breaks immediately afterwards; with duplicate filenames in the
                            // manifest only one copy is removed per directory.
                            serverHelpLocaleSets.Remove(localeHelpSet);
                            dirFoundInManifest = true;
                            dirDeleted = true;
                            break;
                        }
                    }

                    if (dirFoundInManifest)
                    {
                        // So we know this directory is needed and will not be deleted
                        localHelpDirListToDelete.Remove(dirPath);
                    }
                }
            }

            // Now set global vars needed for future operations
            if (serverHelpLocaleSets.Count > 0)
            {
                // There are actually files that need to be dl'd. Save this list for later.
                helpSetsToBeDownloaded = new List<EnvoyHelpLocaleSet>();
                // Copied into a new list, since HelpFileDownloadFinishedAction later removes
                // entries from helpSetsToBeDownloaded.
                foreach (EnvoyHelpLocaleSet helpLocaleSet in serverHelpLocaleSets)
                {
                    helpSetsToBeDownloaded.Add(helpLocaleSet);
                }
                // End list setting

                EnvoyHelpDownloadAvailableFromUpgradeServer = true;
                // Only zip sizes are summed, e.g. two pending sets of 40,000,000 and 25,000,000
                // bytes give 65,000,000.
                EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = StorageNeededForDownload();
            }
            else
            {
                // Nothing to fetch; availability is not changed here and stays false from the
                // reset at the start of the check.
                helpSetsToBeDownloaded = null;
            }

            // Now eliminate the old files that exist on device but do not appear in server manifest
            if ((serverHelpLocaleSets.Count > 0) || dirDeleted)
            {
                // Deletion needs pending downloads or at least one matched directory: with two
                // local directories and no manifest entry for this locale neither condition holds
                // and both are kept.
                if (localHelpDirListToDelete != null)
                {
                    foreach (string filePathToDelete in localHelpDirListToDelete)
                    {
                        // Recursive delete of a whole extracted help directory that the manifest
                        // no longer lists for this locale.
                        Directory.Delete(filePathToDelete, recursive: true);
                    }
                }
            }
        }

        /// <summary>
        /// An auto request needs the auto-download setting on. Then AP-mode connections and no
        /// network always refuse; Wi-Fi allows both kinds; without Wi-Fi, auto needs the cellular
        /// setting, while a manual request is allowed anyway.
        /// </summary>
        public bool AllowedToDownload(bool isAutoDownload)
        {
            // Return results in format: bool ReadyToDownload
            if (isAutoDownload && !Configuration.Instance.GetAutoDownloadEnvoyHelp())
            {
                return false;
            }

            bool ReadyToDownload = false;
            if (!Configuration.Instance.IsConnectedViaAPMode() &&
                Configuration.Instance.IsNetworkAvailable())
            {
                if (Configuration.Instance.IsWifiNetworkAvailable())
                {
                    //OK for auto-download or manual. No question needed.
                    ReadyToDownload = true;
                }
                else if (Configuration.Instance.GetAutoDownloadCellular())
                {
                    ReadyToDownload = true;
                }
                else
                {
                    if (!isAutoDownload)
                    {
                        ReadyToDownload = true;
                    }
                }
            }

            return ReadyToDownload;
        }

        /// <summary>
        /// Extracts every zip found in the help directory into a directory named before the file's
        /// first dot, replacing any existing one, and deletes each zip whether or not extraction
        /// worked; a detected problem is only logged here.
        /// </summary>
        private void ProcessDownloadedZipFiles()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessDownloadedZipFiles start");

            List<string> helpDirFiles = GetAllFilesInDir(helpFilesDirPath);

            if (helpDirFiles != null)
            {
                foreach (string filename in helpDirFiles)
                {
                    if (filename.Contains(".zip"))
                    {
                        string zippedFilePath = System.IO.Path.Combine(helpFilesDirPath, filename);

                        // Extract the Envoy help and delete the .zip
                        string[] pieces = filename.Split('.');
                        string destinationPath = System.IO.Path.Combine(helpFilesDirPath, pieces[0]);

                        // An older extracted copy is removed first so files dropped from the new
                        // archive do not linger.
                        if (Directory.Exists(destinationPath))
                        {
                            Directory.Delete(destinationPath, true);
                        }
                        Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(destinationPath);

                        try
                        {
                            ZipArchive archive = new ZipArchive(zippedFilePath, ArchiveOpenMode.Open);
                            // The handler sets zipExtractProblemDetected when the library reports
                            // a problem during Extract.
                            archive.ProblemDetected += HandleZipProblemDetected;
                            // Cleared after subscribing and before Extract, so the flag reflects
                            // only this archive.
                            zipExtractProblemDetected = false;

                            ArchiveOperationResult result = archive.Extract("*", destinationPath);
                            archive.Close();

                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessDownloadedZipFiles(): extract result = " + result.FilesAffected.ToString() + ", " + result.FilesCompressedLength.ToString() + ", " + result.FilesUncompressedLength.ToString());
                        }
                        catch (Exception ex)
                        {
                            zipExtractProblemDetected = true;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessDownloadedZipFiles(): Zip extract exception: " + ex.Message);
                        }

                        if (zipExtractProblemDetected)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessDownloadedZipFiles(): zip extract problem was detected.");
                        }

                        // The archive is removed in every case, including after a failed
                        // extraction.
                        File.Delete(zippedFilePath);
                    }
                }
            }
        }

        // ******************************
        // ********** HELP DOWNLOAD SET FUNCTIONS  **********
        // ******************************

        public void DownloadHelpSetsFromServer(bool isAutoDownload)
        {
            // Sets state to DownloadingUpdates and starts a new tracking list, then submits one
            // request per pending locale set in a single call; on a setup error it returns to Idle
            // at once, otherwise completion is left to HelpFileDownloadFinishedAction.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadHelpSetsFromServerUsingBts() start.");
            Error = EnvoyHelpDownloadError.NoError;
            HelpDownloadState = EnvoyHelpDownloadState.DownloadingUpdates;
            helpDownloadTracking = new List<FileDownloadTracking>();

            try
            {
                // Same connectivity rule as the manifest request: a network must be available and
                // the device must not be connected in AP mode.
                if (Configuration.Instance.IsNetworkAvailable() && !Configuration.Instance.IsConnectedViaAPMode())
                {
                    // ********************************
                    // SET-UP DOWNLOAD REQUEST TRACKING
                    // ********************************
                    string filename = "";
                    string urlSourcePath = "";
                    List<DownloadRequest> mainDownloadRequestList = new List<DownloadRequest>();
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                    // If helpSetsToBeDownloaded is null this throws, and the catch below reports
                    // ConnectionError.
                    foreach (EnvoyHelpLocaleSet localeSetToDownload in helpSetsToBeDownloaded)
                    {
                        filename = localeSetToDownload.filename;
                        // Every request uses the manifest URL as its source path and differs only
                        // by filename; the callback identifies a file by source path plus
                        // filename.
                        urlSourcePath = Configuration.Instance.GetEnvoyHelpManifestUrl();
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Creating download request for file: {0}/{1})", urlSourcePath, filename);

                        // Create download request and add to the request list
                        DownloadRequest downloadRequest = new DownloadRequest();
                        downloadRequest.subsystemId = SubsystemId.HelpFiles;
                        downloadRequest.sourcePath = urlSourcePath;
                        downloadRequest.destinationPath = helpFilesDirPath;
                        downloadRequest.filename = filename;
                        // Manual downloads may always use cellular; automatic ones follow the
                        // auto-download-over-cellular setting.
                        downloadRequest.cellularOk = isAutoDownload ? Configuration.Instance.GetAutoDownloadCellular() : true;
                        downloadRequest.downloadCompleteAction = HelpFileDownloadFinishedAction;
                        downloadRequest.downloadProgressAction = null;
                        mainDownloadRequestList.Add(downloadRequest);

                        // Add file to tracking list
                        FileDownloadTracking fileDownloadInfo = new FileDownloadTracking();
                        fileDownloadInfo.request = downloadRequest;
                        // With okIfFileNotPresent false, any failed, missing or timed-out file
                        // counts against overall success.
                        fileDownloadInfo.okIfFileNotPresent = false;
                        fileDownloadInfo.expectedFileSize = 0;
                        helpDownloadTracking.Add(fileDownloadInfo);
                    }
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                    // ***********************************
                    //  all download requests are submitted at once
                    // ***********************************
                    if (!Xamarin.Forms.DependencyService.Get<FileDownload>().DownloadFiles(mainDownloadRequestList))
                    {
                        // A refused submission leaves the tracked requests in place; the error
                        // block below cancels them.
                        Error = EnvoyHelpDownloadError.DownloadError;
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadHelpSetsFromServerUsingBts(): ERROR - Not connected to internet.");
                    Error = EnvoyHelpDownloadError.ConnectionError;
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadHelpSetsFromServerUsingBts(): EXCEPTION: " + ex.Message);
                Error = EnvoyHelpDownloadError.ConnectionError;
            }

            // Only setup errors end the run here; on success the state stays DownloadingUpdates
            // until the callback sees every file final.
            if (Error != EnvoyHelpDownloadError.NoError)
            {
                // Problem occurred in the request setup
                CancelDownloadRequestsInProgress();
                HelpDownloadState = EnvoyHelpDownloadState.Idle;

                // Tell page that download finished
                envoyHelpDownloadMessage.sendDownloadFinished();
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadHelpSetsFromServerUsingBts() end.");
        }

        public void CancelDownloadRequestsInProgress()
        {
            // Each tracked request is cancelled through the FileDownload service before tracking
            // is dropped.
            if (helpDownloadTracking != null)
            {
                foreach (FileDownloadTracking fTracking in helpDownloadTracking)
                {
                    if (fTracking.request != null)
                    {
                        Xamarin.Forms.DependencyService.Get<FileDownload>().CancelDownload(fTracking.request);
                    }
                }
            }
            // Clearing tracking makes HelpFileDownloadFinishedAction ignore any callbacks still to
            // come for this run.
            helpDownloadTracking = null;
        }

        /// <summary>
        /// Called for each finished request. Records the new state, recomputes the overall flags
        /// across all tracked files, extracts the zip on success, and once every file is final
        /// updates availability and returns to Idle on the main thread.
        /// </summary>
        private void HelpFileDownloadFinishedAction(DownloadStatus dnldStatus)
        {
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "HelpFileDownloadFinishedAction: " + dnldStatus.dnldRequest.filename + " status = " + dnldStatus.dnldState.ToString() + " (" + dnldStatus.totalBytes.ToString() + ")");

            FileDownloadTracking fileTrackingForDownload = null;
            bool allFilesReachedFinalState = true;
            bool allFilesDownloadedSuccessfully = true;
            bool allFilesDownloadedSuccessfullyOrOk = true;
            bool requestCanceled = false;
            // Identity key for matching a callback to its tracked request; since all requests
            // share one source path, the filename is what tells them apart.
            string dnldPathAndFilename = System.IO.Path.Combine(dnldStatus.dnldRequest.sourcePath, dnldStatus.dnldRequest.filename);

            // Tracking is cleared by a cancel or a finished run, and whoever cleared it has already
            // set the state back to Idle, so a late callback is ignored.
            if (helpDownloadTracking == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: No download is being tracked");
                return;
            }
            foreach (FileDownloadTracking trackFile in helpDownloadTracking)
            {
                string listPathAndFilename = System.IO.Path.Combine(trackFile.request.sourcePath, trackFile.request.filename);

                if (dnldPathAndFilename.Equals(listPathAndFilename))
                {
                    fileTrackingForDownload = trackFile;
                    trackFile.dnldState = dnldStatus.dnldState;
                }

                // Successful is not listed, so it counts as final and successful; only Pending,
                // Paused and Running keep the run open.
                switch (trackFile.dnldState)
                {
                    case DownloadState.Pending:
                    case DownloadState.Paused:
                    case DownloadState.Running:
                        allFilesReachedFinalState = false;
                        break;

                    // A cancel marks the run unsuccessful, but it is remembered separately so no
                    // error is reported for it.
                    case DownloadState.Canceled:
                        allFilesDownloadedSuccessfully = false;
                        allFilesDownloadedSuccessfullyOrOk = false;
                        requestCanceled = true;
                        break;

                    case DownloadState.Failed:
                    case DownloadState.NotFound:
                    case DownloadState.Timeout:
                        if (!trackFile.okIfFileNotPresent)
                        {
                            allFilesDownloadedSuccessfully = false;
                            allFilesDownloadedSuccessfullyOrOk = false;
                        }
                        break;
                }
            }

            // Checked after the loop, so the flags may already reflect other files even when this
            // callback is not for a tracked request.
            if (fileTrackingForDownload == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: Failed to find this file as one we want");
                return;
            }

            try
            {

                // ***** If the file we just finished downloading was successful then extract it onto device
                if (fileTrackingForDownload.dnldState == DownloadState.Successful)
                {
                    // The zip was downloaded into the help directory, since each request's
                    // destination is helpFilesDirPath.
                    string zippedFilePath = System.IO.Path.Combine(helpFilesDirPath, dnldStatus.dnldRequest.filename);

                    // Extract the Envoy help and delete the .zip
                    string[] pieces = dnldStatus.dnldRequest.filename.Split('.');
                    // Same naming rule as the lookup: "help_en.zip" extracts into "help_en".
                    string destinationPath = System.IO.Path.Combine(helpFilesDirPath, pieces[0]);

                    if (Directory.Exists(destinationPath))
                    {
                        Directory.Delete(destinationPath, true);
                    }
                    // The destination is recreated through the platform IFileService before
                    // extraction.
                    Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(destinationPath);

                    try
                    {
                        ZipArchive archive = new ZipArchive(zippedFilePath, ArchiveOpenMode.Open);
                        archive.ProblemDetected += HandleZipProblemDetected;
                        // Cleared after subscribing and just before Extract so only problems from
                        // this archive count.
                        zipExtractProblemDetected = false;

                        ArchiveOperationResult result = archive.Extract("*", destinationPath);
                        archive.Close();
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: extract result = " + result.FilesAffected.ToString() + ", " + result.FilesCompressedLength.ToString() + ", " + result.FilesUncompressedLength.ToString());
                    }
                    catch (Exception ex)
                    {
                        zipExtractProblemDetected = true;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: Zip extract exception: " + ex.Message);
                    }

                    if (zipExtractProblemDetected)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: zip extract problem was detected.");
                        // A bad extraction removes the directory, so GetHelpForEnvoyRelease
                        // reports HelpExistsButIsNotDownloaded instead of Success for it.
                        Directory.Delete(destinationPath, true);
                    }

                    // The zip is removed whether or not extraction worked.
                    File.Delete(zippedFilePath);
                }
                else if (fileTrackingForDownload.okIfFileNotPresent)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: File NOT downloaded but OK if not present: " + fileTrackingForDownload.request.filename);
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: File NOT successfully downloaded. Deleting file from BtsTemp dir: " + fileTrackingForDownload.request.filename);
                    // Removes any partial zip left in the help directory for a file that did not
                    // download.
                    File.Delete(System.IO.Path.Combine(helpFilesDirPath, fileTrackingForDownload.request.filename));
                }

                // Go through list of helpSetsToBeDownloaded and remove file we just downloaded
                foreach (EnvoyHelpLocaleSet lHelp in helpSetsToBeDownloaded)
                {
                    // The entry is removed whatever the download's outcome, so with two pending
                    // sets where one fails, the list is empty when the run ends and availability
                    // becomes false until the next check.
                    if (fileTrackingForDownload.request.filename.Equals(lHelp.filename))
                    {
                        helpSetsToBeDownloaded.Remove(lHelp);
                        break;
                    }
                }

                // Only the callback that finds no Pending, Paused or Running file finishes the
                // run.
                if (allFilesReachedFinalState)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("HelpFileDownloadFinishedAction: \n\n********** All Help File download tasks are complete - process files **********\n\n"));

                    if (allFilesDownloadedSuccessfully)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: All help files downloaded successfully.");
                    }
                    else
                    {
                        // Failures other than cancellation become ConnectionError; a cancelled run
                        // ends without an error.
                        if (!requestCanceled)
                        {
                            Error = EnvoyHelpDownloadError.ConnectionError;
                        }

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: *** ERROR *** : Some files were not downloaded successfully.");
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: The following files did not download successfully:");
                        // Logs each failed file not marked okIfFileNotPresent.
                        foreach (FileDownloadTracking trackFile in helpDownloadTracking)
                        {
                            switch (trackFile.dnldState)
                            {
                                case DownloadState.Failed:
                                case DownloadState.NotFound:
                                case DownloadState.Canceled:
                                case DownloadState.Timeout:
                                    if (!trackFile.okIfFileNotPresent)
                                    {
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "{0} - {1}", trackFile.request.filename, trackFile.dnldState.ToString());
                                    }
                                    break;
                            }
                        }
                    }

                    // All done. Send message to page that download just finished.
                    // Call on main thread 
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Property changes, tracking cleanup and the finished message go through
                        // the main thread, because this callback can arrive on another thread.
                        EnvoyHelpDownloadAvailableFromUpgradeServer = (helpSetsToBeDownloaded.Count > 0);
                        if (!EnvoyHelpDownloadAvailableFromUpgradeServer)
                        {
                            EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = 0;
                        }
                        else
                        {
                            // Recomputed from whatever is still pending, in zip bytes.
                            EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = StorageNeededForDownload();
                        }

                        CancelDownloadRequestsInProgress();
                        HelpDownloadState = EnvoyHelpDownloadState.Idle;
                        // Tells the listening page that the run has ended.
                        envoyHelpDownloadMessage.sendDownloadFinished();
                    });
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: Waiting for the downloads to complete:");
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "");
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HelpFileDownloadFinishedAction: EXCEPTION: " + ex.Message);
                // After an exception the object goes back to Idle on the main thread, without the
                // finished message that the normal path sends.
                Device.BeginInvokeOnMainThread(() =>
                {
                    CancelDownloadRequestsInProgress();
                    HelpDownloadState = EnvoyHelpDownloadState.Idle;
                });
            }
        }

        /// <summary>
        /// Only sets the flag; the extraction code decides afterwards what to do with the result.
        /// </summary>
        private void HandleZipProblemDetected(object sender, ZipProblemDetectedEventArgs e)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.HandleZipProblemDetected");
            zipExtractProblemDetected = true;
        }

        // ******************************
        // ********** END HELP DOWNLOAD SET FUNCTIONS  **********
        // ******************************


        public long StorageNeededToProcess()
        {
            // Adds zip and extracted sizes for each pending set, since a zip and its extracted
            // contents coexist until the zip is deleted; for example 40,000,000 plus 100,000,000
            // bytes gives 140,000,000. Returns 0 when nothing is pending.
            long totalSpaceNeededToProcess = 0;
            if (helpSetsToBeDownloaded != null)
            {
                foreach (EnvoyHelpLocaleSet e in helpSetsToBeDownloaded)
                {
                    totalSpaceNeededToProcess += ((e.zipSizeInBytes) + (e.contentSizeInBytes));
                }
            }
            return totalSpaceNeededToProcess;
        }

        /// <summary>
        /// Zip bytes only, which is the figure shown as the download size.
        /// </summary>
        public long StorageNeededForDownload()
        {
            long totalSpaceNeededToProcess = 0;
            if (helpSetsToBeDownloaded != null)
            {
                foreach (EnvoyHelpLocaleSet e in helpSetsToBeDownloaded)
                {
                    totalSpaceNeededToProcess += e.zipSizeInBytes;
                }
            }
            return totalSpaceNeededToProcess;
        }

        /// <summary>
        /// Returns the manifest text, or null on any failure with Error set to say why; the elapsed
        /// time is logged either way.
        /// </summary>
        private async Task<string> DownloadManifestFromUpgradeServerAsync()
        {
            Error = EnvoyHelpDownloadError.NoError;
            string manifestStr = null;

            // DateTime ticks are converted to milliseconds with Constants.FACTOR_100NS_TO_MS, only
            // to log the request duration.
            long startTime = DateTime.Now.Ticks / Constants.FACTOR_100NS_TO_MS;
            try
            {
                if (Configuration.Instance.IsNetworkAvailable() && !Configuration.Instance.IsConnectedViaAPMode())
                {
                    // The request itself goes through EnlightenAPI; a false success flag is
                    // reported as a ConnectionError.
                    SendResult result = await EnlightenAPI.GetEnvoyHelpManifest();

                    if (result.success)
                    {
                        manifestStr = result.content;
                    }
                    else
                    {
                        Error = EnvoyHelpDownloadError.ConnectionError;
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadManifestFromUpgradeServerAsync(): ERROR - Not connected to internet.");
                    Error = EnvoyHelpDownloadError.ConnectionError;
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadManifestFromUpgradeServerAsync(): EXCEPTION: " + ex.Message);
                // A not-found response is recognized only by the "404 (Not Found)" text in the
                // exception message; every other exception is a ConnectionError.
                if (ex.Message.Contains("404 (Not Found)"))
                {
                    Error = EnvoyHelpDownloadError.FileMissingFromServerError;
                }
                else
                {
                    Error = EnvoyHelpDownloadError.ConnectionError;
                }
            }

            long finishTime = DateTime.Now.Ticks / Constants.FACTOR_100NS_TO_MS;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.DownloadManifestFromUpgradeServerAsync(): Download XML files elapsed time: " + (finishTime - startTime).ToString() + "ms");

            return manifestStr;
        }

        /// <summary>
        /// Returns bare names of files directly inside dirPath, never null: a missing directory or
        /// any error gives an empty list.
        /// </summary>
        private List<string> GetAllFilesInDir(string dirPath)
        {
            List<string> returnFiles = new List<string>();

            try
            {
                if (!Directory.Exists(dirPath))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.GetFilesInDirectory(): Directory path not valid: " + dirPath);
                }
                else
                {
                    // Subdirectories are not included; Directory.GetFiles lists top-level files
                    // only.
                    string[] allFiles = Directory.GetFiles(dirPath);
                    if ((allFiles != null) && (System.Linq.Enumerable.Count(allFiles) > 0))
                    {
                        foreach (string fileNamePath in allFiles)
                        {
                            string filename = Path.GetFileName(fileNamePath);
                            returnFiles.Add(filename);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload.GetFilesInDirectory(): EXCEPTION: " + ex.Message);
                // On an exception part way through, names already collected are discarded.
                returnFiles.Clear();
            }

            return returnFiles;
        }

        /// <summary>
        /// Removes the entire help directory, including currentManifest.xml, and resets the
        /// manifest so lookups report UnknownHaveNotContactedServer until the next check recreates
        /// the directory.
        /// </summary>
        public void DeleteAllHelpFiles()
        {
            if (Directory.Exists(helpFilesDirPath))
            {
                Directory.Delete(helpFilesDirPath, true);
            }
            EnvoyHelpDownloadAvailableFromUpgradeServer = false;
            EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize = 0;

            // Any tracked downloads are cancelled so their callbacks are ignored.
            CancelDownloadRequestsInProgress();
            HelpDownloadState = EnvoyHelpDownloadState.Idle;

            // Tell page that help delete finished
            envoyHelpDownloadMessage.sendDownloadFinished();

            // Cleared last, after listeners have been told deletion finished.
            currentHelpManifest = null;
        }

        /// <summary>
        /// Lists top-level file names followed by subdirectory names tagged " (dir)", e.g.
        /// "currentManifest.xml" then "help_en (dir)"; a missing directory gives an empty list.
        /// </summary>
        public List<string> GetAllHelpDirectoryContents()
        {
            List<string> dirContents = new List<string>();

            try
            {
                dirContents = GetAllFilesInDir(helpFilesDirPath);
            }
            catch
            {

            }

            try
            {
                // Directory enumeration errors, such as a missing help directory, are swallowed so
                // the files found so far are still returned.
                List<string> allFolders = Directory.EnumerateDirectories(helpFilesDirPath).ToList();
                foreach (string f in allFolders)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(f);
                    dirContents.Add(dirInfo.Name + " (dir)");
                }
            }
            catch
            {

            }

            return dirContents;
        }


        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so other code can raise a change notification; with no subscribers nothing
        /// happens.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
