/*
 * Checks a server for a newer grid-profile package and can download it into a "profiles"
 * directory, naming the file after the response's ETag and Last-Modified ticks. The constructor
 * builds and creates that directory and recovers the cached ETag and Last-Modified by parsing a
 * stored file name. CheckOrDownloadEnvoyProfiles is the entry point. It checks connectivity, moves
 * the state to CheckingForUpdates, lets GetProfilesPackage request either the package or the check
 * endpoint, then sets the availability flag, size and error, and returns to Idle. Each state
 * change makes EnvoyDownload recompute its combined icon. RemoveAllProfileInfo wipes the directory
 * and the cached values, then posts a finished message.
 */
using System;
using System.IO.Compression;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.OAuth;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The envoy profile download controller, to be notified that the profile has been updated without
    /// presenting native message boxes; but using MessagingCenter messages to notify the view
    /// when an attempt to get a profile has finished (either via request, or due to it being stored).
    /// </summary>
    public sealed class EnvoyProfileDownload : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// EnvoyDownload shows its alert icon for DownloadingUpdates, and for Idle when a package
        /// is available.
        /// </summary>
        public enum EnvoyProfileDownloadState
        {
            Idle,
            CheckingForUpdates,
            DownloadingUpdates,
        }

        public static EnvoyProfileDownload Instance
        {
            get { return instance; }
        }

        private EnvoyProfileDownloadState profileDownloadState;
        /// <summary>
        /// Only a real change notifies and asks EnvoyDownload to refresh its icon, so setting the
        /// same state twice costs nothing.
        /// </summary>
        public EnvoyProfileDownloadState ProfileDownloadState
        {
            get
            {
                return profileDownloadState;
            }

            set
            {
                if (profileDownloadState == value)
                {
                    return;
                }

                profileDownloadState = value;
                OnPropertyChanged("ProfileDownloadState");
                EnvoyDownload.Instance.UpdateDownloadIconName();
            }
        }

        public enum EnvoyProfileDownloadError
        {
            NoError,
            ConnectionError,
            DownloadError,
            FileMissingFromServerError,
        }

        private EnvoyProfileDownloadError error;
        /// <summary>
        /// Reset to NoError at the start of each check that passes the connectivity test.
        /// ConnectionError covers missing network, AP mode and failed requests; DownloadError
        /// covers a NoContent reply.
        /// </summary>
        public EnvoyProfileDownloadError Error
        {
            get
            {
                return error;
            }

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

        private bool downloadAvailableFromUpgradeServer;
        /// <summary>
        /// Cleared after every request and set again only when the server reports a different ETag
        /// with a positive length that was not stored in the same call.
        /// </summary>
        public bool EnvoyProfileDownloadAvailableFromUpgradeServer
        {
            get
            {
                return downloadAvailableFromUpgradeServer;
            }

            private set
            {
                if (downloadAvailableFromUpgradeServer == value)
                {
                    return;
                }

                downloadAvailableFromUpgradeServer = value;
                OnPropertyChanged("EnvoyProfileDownloadAvailableFromUpgradeServer");
            }
        }

        private double downloadAvailableTotalSize;
        /// <summary>
        /// Size in bytes taken from the response's length header, or 0 when nothing is available.
        /// </summary>
        public double EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize
        {
            get
            {
                return downloadAvailableTotalSize;
            }

            set
            {
                if (downloadAvailableTotalSize == value)
                {
                    return;
                }

                downloadAvailableTotalSize = value;
                OnPropertyChanged("EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize");
            }
        }

        private string profileFilesDirPath = "";        // where to store profile files.

        /// <summary>
        /// Describe the stored package. They are parsed from its file name at startup, replaced
        /// only after a complete write, and cleared by RemoveAllProfileInfo. currentLastModified is
        /// passed with each request, and both values rebuild the stored file name.
        /// </summary>
        private string currentEtag;
        private DateTimeOffset? currentLastModified;
        #endregion

        #region Singleton

        /// <summary>
        /// Static initializers run in textual order, so this constructor runs before any later
        /// static field would be initialized.
        /// </summary>
        private static readonly EnvoyProfileDownload instance = new EnvoyProfileDownload();

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvoyProfileDownload"/> class.
        /// </summary>
        private EnvoyProfileDownload()
        {
            // The path must be assigned before CreateProfileDirectoryIfNotPresent and
            // GetStoredProfileEtagAndLastModified, because both read profileFilesDirPath.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload.constructor() called.");

            envoyProfileDownloadMessage = new EnvoyProfileDownloadMessage();

            // Idle is already the enum's default, so the setter returns early here and neither
            // notifies nor touches EnvoyDownload.
            ProfileDownloadState = EnvoyProfileDownloadState.Idle;

            error = EnvoyProfileDownloadError.NoError;

            downloadAvailableFromUpgradeServer = false;

            // Profile directory lives in the Library folder next to the personal folder.
            string profileDownloadDir = "";

            // Path.Combine does not resolve "..", so the stored path stays in the form
            // <Personal>/../Library, and "profiles" is appended below.
            string androidLibraryDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                "..", LIBRARY_DIRNAME);
            profileDownloadDir = androidLibraryDir;

            profileFilesDirPath = Path.Combine(profileDownloadDir, "profiles");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload - profileFilesDirPath:     " + profileFilesDirPath);

            CreateProfileDirectoryIfNotPresent();

            // Restores the cache from disk so a restart does not treat the stored package as new.
            GetStoredProfileEtagAndLastModified(out currentEtag, out currentLastModified);
        }
        #endregion

        /// <summary>
        /// Rebuilds the file name from the cached ETag and Last-Modified. It returns null when
        /// either is missing or the file no longer exists, for example after a write that failed
        /// partway.
        /// </summary>
        public string GetCurrentProfileFilepath()
        {
            var filename = Instance.ProfileFilenameFromEtagAndLastModified(currentEtag, currentLastModified);
            string profilePath = null;
            if (!string.IsNullOrEmpty(filename))
            {
                profilePath = Path.Combine(profileFilesDirPath, filename);
                if (!File.Exists(profilePath))
                {
                    profilePath = null;
                }
            }
            return profilePath;
        }

        /// <summary>
        /// Runs at construction and before every check, since RemoveAllProfileInfo deletes the
        /// whole directory. Creation goes through the platform's IFileService so the folder can be
        /// kept out of backups.
        /// </summary>
        private void CreateProfileDirectoryIfNotPresent()
        {
            if (Directory.Exists(profileFilesDirPath))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CreateProfileDirectoryIfNotPresent: profile files directory already exists.");
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CreateProfileDirectoryIfNotPresent: profile files directory does not exist. Creating it.");
                IFileService file = DependencyService.Get<IFileService>();
                file.DirectoryCreateAndSkipBackup(profileFilesDirPath);
            }
        }

        /// <summary>
        /// Automatic runs need the auto-download setting. Then AP mode or no network gives false,
        /// Wi-Fi gives true, and cellular gives true only if cellular auto-download is on or the
        /// request is manual. Example: a manual request with no Wi-Fi and the cellular setting off
        /// returns true; the same case as an automatic run returns false.
        /// </summary>
        private bool AllowedToDownload(bool isAutoDownload)
        {
            // setting to not auto download overrides manual too
            if (isAutoDownload && !Configuration.Instance.GetAutoDownloadEnvoyProfiles())
            {
                return false;
            }

            // can't be connected via AP - can't be non connected at all
            bool ret = false;
            if (!Configuration.Instance.IsConnectedViaAPMode())
            {
                if (Configuration.Instance.IsNetworkAvailable())
                {
                    if (Configuration.Instance.IsWifiNetworkAvailable())
                    {
                        ret = true;
                    }
                    else if (Configuration.Instance.GetAutoDownloadCellular())
                    {
                        ret = true;
                    }
                    else if (!isAutoDownload)
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gives the same answer as AllowedToDownload(true), so callers can tell in advance whether
        /// an automatic run would store a package.
        /// </summary>
        public bool EnvoyProfileCouldAutoDownload()
        {
            // setting to not auto download overrides manual too
            if (!Configuration.Instance.GetAutoDownloadEnvoyProfiles())
            {
                return false;
            }

            // can't be connected via AP - can't be non connected at all
            bool ret = false;
            if (!Configuration.Instance.IsConnectedViaAPMode())
            {
                if (Configuration.Instance.IsNetworkAvailable())
                {
                    if (Configuration.Instance.IsWifiNetworkAvailable() ||
                        Configuration.Instance.GetAutoDownloadCellular())
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        #region Profile Download
        /// <summary>
        /// downloadNow forces storing a new package whatever the settings say. isAutoDownload
        /// silences the alerts for empty or failed replies and applies the stricter automatic
        /// rules.
        /// </summary>
        public async Task CheckOrDownloadEnvoyProfiles(bool downloadNow, bool isAutoDownload)
        {
            CreateProfileDirectoryIfNotPresent();

            // No point in trying to update profiles when you're not connected.
            if (Configuration.Instance.IsNetworkAvailable() == false ||
                Configuration.Instance.IsConnectedViaAPMode() == true)
            {
                // Returns before any request. The state is set to Idle in case a caller had
                // changed it.
                Error = EnvoyProfileDownloadError.ConnectionError;
                ProfileDownloadState = EnvoyProfileDownloadState.Idle;
                return;
            }

            Error = EnvoyProfileDownloadError.NoError;
            ProfileDownloadState = EnvoyProfileDownloadState.CheckingForUpdates;

            // check if we need to store the profile, according to download now parameter or selector / mobile networks rules
            bool storeIfNew = downloadNow || AllowedToDownload(isAutoDownload);

            // async request the packet from the server (either the package GET or the check GET)
            GetProfileResult getResult = await GetProfilesPackage(currentLastModified, storeIfNew);

            // Cleared before the result is read, so a failed request never leaves an earlier
            // "available" flag in place.
            EnvoyProfileDownloadAvailableFromUpgradeServer = false;
            EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize = 0;

            // Handle request responses
            if (getResult.success)
            {
                // success implies the reply carried an ETag, so getResult.etag is not null here. A
                // package stored during this call already set currentEtag to the same value, so it
                // fails this test and is not reported as available.
                if (currentEtag == null || !getResult.etag.Equals(currentEtag))
                {
                    // just for instant requests - if it's too big and failed to store it immediately - notify
                    if (getResult.fileTooBig && downloadNow)
                    {
                        if (DependencyService.Get<IDeviceInfo>().canShowInternalStorageSettings())
                        {
                            int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadProfiles");
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Got answer = " + answer.ToString());
                            // Answer 0 does nothing, 1 opens the storage settings, and any other
                            // value is only logged.
                            if (answer != 0)
                            {
                                if (answer == 1)
                                {
                                    // go to free storage settings screen to remove old files
                                    DependencyService.Get<IDeviceInfo>().showInternalStorageSettings();
                                }
                                else
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "SettingsView.DownloadIfPossible - unexpected answer - ", answer.ToString());
                                }
                            }
                        }
                        else
                        {
                            await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadProfilesNoSettings");
                        }
                    }

                    // we can show memory simbol for new file available
                    if (getResult.contentLength > 0)
                    {
                        EnvoyProfileDownloadAvailableFromUpgradeServer = true;
                        EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize = getResult.contentLength;
                    }
                }
            }
            else if (getResult.status == System.Net.HttpStatusCode.NoContent)
            {
                // if no profiles available and manual request - alert
                if (!isAutoDownload)
                {
                    // The alert is started without awaiting it, so the state still returns to Idle
                    // straight away.
                    ToolkitAlerts.DisplayAlertWithIdAsync("NoProfilesAvailable").IgnoreResult();
                }
                Error = EnvoyProfileDownloadError.DownloadError;
            }
            else
            {
                // Covers exceptions, which GetProfilesPackage maps to ServiceUnavailable, and
                // replies missing the required headers.
                Error = EnvoyProfileDownloadError.ConnectionError;
                if (!isAutoDownload)
                {
                    ToolkitAlerts.DisplayAlertWithIdAsync("ErrorDuringProfileDownload").IgnoreResult();
                }
            }

            // Every path past the connectivity check ends here, so the state never stays at
            // CheckingForUpdates.
            ProfileDownloadState = EnvoyProfileDownloadState.Idle;
        }

        /// <summary>
        /// Quotes are removed from the ETag and the UTC ticks are appended. Example: ETag
        /// "\"ab12\"" with ticks 6370 gives "profile_etag_ab12_lm_6370". It returns null if either
        /// part is missing, and callers then skip storing or locating the file.
        /// </summary>
        private string ProfileFilenameFromEtagAndLastModified(string etag, DateTimeOffset? lastModified)
        {
            long lm = 0;
            if (lastModified.HasValue)
            {
                lm = lastModified.Value.UtcTicks;
            }
            else
            {
                return null;
            }
            if (string.IsNullOrEmpty(etag))
            {
                return null;
            }
            return "profile_etag_" + etag.Replace("\"", "") + "_lm_" + lm.ToString();
        }

        /// <summary>
        /// success means a reply arrived with both an ETag and a Last-Modified header. wasStored
        /// and fileTooBig tell the caller what happened to the content.
        /// </summary>
        public class GetProfileResult
        {
            public bool success;
            public System.Net.HttpStatusCode status;
            public string etag;
            public DateTimeOffset? lastModified;
            public bool wasStored;
            public bool fileTooBig;
            public long contentLength;
        }

        /// <summary>
        /// Starts from a failed result so that any early exit reports failure. A reply only counts
        /// as a success if it carries both an ETag and a Last-Modified header. Content is written
        /// only when storing was requested, the Last-Modified differs from the cached one, the
        /// length is positive and it fits in free storage. Any exception is caught and reported as
        /// ServiceUnavailable.
        /// </summary>
        private async Task<GetProfileResult> GetProfilesPackage(DateTimeOffset? lastModified, bool storeImmediatelyIfNew)
        {
            // make sure we fail by default
            GetProfileResult getResult = new GetProfileResult();
            getResult.success = false;
            getResult.status = System.Net.HttpStatusCode.InternalServerError;
            getResult.contentLength = 0;
            getResult.wasStored = false;
            getResult.fileTooBig = false;
            getResult.lastModified = null;
            getResult.etag = null;
            try
            {
                HttpMethod method = HttpMethod.Get;
                string body = "";
                // The package endpoint returns the content to store; the check endpoint is used
                // when nothing may be stored.
                string absolutePath = Configuration.Instance.GetEnlightenAPIUrl() + PROFILES_GET_SUFFIX;
                if (storeImmediatelyIfNew == false)
                {
                    absolutePath = Configuration.Instance.GetEnlightenAPIUrl() + PROFILES_CHECK_SUFFIX;
                }
                if (!string.IsNullOrEmpty(body))
                {
                    absolutePath = absolutePath + "?" + body;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetProfilesPackage({0}) - url={1}", method.ToString(), absolutePath);

                HttpResponseMessage response = await OAuthRequest.HttpClientOauthRequest(method, absolutePath, body, true, lastModified);

                // Set early and cleared below if a required header is missing.
                getResult.success = true;
                getResult.status = response.StatusCode;

                if (response.Headers.ETag != null)
                {
                    // ToString keeps the surrounding quotes, which is the form currentEtag holds
                    // after being rebuilt from a file name.
                    getResult.etag = response.Headers.ETag.ToString();
                }
                else
                {
                    getResult.success = false;
                }

                if (response.Content.Headers.LastModified.HasValue)
                {
                    getResult.lastModified = response.Content.Headers.LastModified;
                }
                else
                {
                    getResult.success = false;
                }

                // Get the content length from the custom x- header if it's there.
                // Necessary because Envoys and mobile devices have 32 bit signed int limit.
                IEnumerable<string> _values;
                if (response.Headers.TryGetValues("X-Expected-Entity-Length", out _values))
                {
                    long size;
                    // Only the first header value is read. If parsing fails the length stays 0,
                    // and Content-Length is not consulted because of the else-if.
                    if (Int64.TryParse(_values.ToList<string>()[0], out size))
                    {
                        getResult.contentLength = size;
                    }
                }
                else if (response.Content.Headers.ContentLength.HasValue)
                {
                    getResult.contentLength = response.Content.Headers.ContentLength.Value;
                }

                // store if we were requested to and the package is new
                bool toStore = false;
                // Newness here is judged by Last-Modified, while the caller judges it by ETag.
                if ((lastModified == null || !lastModified.Equals(getResult.lastModified)) &&
                    storeImmediatelyIfNew &&
                    getResult.contentLength > 0)
                {
                    // check here for free storage in bytes
                    long internalStorageFreeBytes = DependencyService.Get<IDeviceInfo>().internalStorageFreeBytes();
                    // The comparison is strict, so a package exactly as large as the free space
                    // counts as too big.
                    if (getResult.contentLength < internalStorageFreeBytes)
                    {
                        toStore = true;
                    }
                    else
                    {
                        getResult.fileTooBig = true;
                    }
                }

                // store or not?
                if (toStore)
                {
                    // get storage filename first
                    var profileFilename = ProfileFilenameFromEtagAndLastModified(getResult.etag, getResult.lastModified);
                    if (!string.IsNullOrEmpty(profileFilename))
                    {
                        var profilePath = Path.Combine(profileFilesDirPath, profileFilename);

                        // Old files are deleted before writing. If the write then fails, the
                        // partial file is removed too and the cached ETag points to a file that no
                        // longer exists, so GetCurrentProfileFilepath returns null.
                        DeleteAllStoredProfiles();

                        // we're ok with free space; store it after deleting the stored packages.
                        try
                        {
                            using (FileStream fileStream = new FileStream(profilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                            {
                                await response.Content.CopyToAsync(fileStream);
                            }
                        }
                        catch
                        {
                            if (File.Exists(profilePath))
                            {
                                File.Delete(profilePath);
                            }
                            // The rethrow reaches the outer catch, which marks the result as
                            // ServiceUnavailable.
                            throw;
                        }

                        // store last downloaded update date and etag
                        currentEtag = getResult.etag;
                        currentLastModified = getResult.lastModified;
                        getResult.wasStored = true;

                        Configuration.Instance.ClearLastProfileDownloadWarning();
                    }
                    else
                    {
                        // Without a file name the content cannot be stored, so the request is
                        // reported as failed.
                        getResult.success = false;
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetProfilesPackage - Couldn't generate profile filename from results!");
                    }
                }

                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetProfilesPackage - response=({0}), lastModified=({1})", getResult.status.ToString(), getResult.lastModified.ToString());
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "GetProfilesPackage Exception message = " + ex.Message);

                // Any failure, from the network or from disk, is reported under this one status.
                getResult.status = System.Net.HttpStatusCode.ServiceUnavailable;
                getResult.success = false;
            }

            return getResult;
        }

        // extract stored profile page's etag - if any - from the current profile file name
        private void GetStoredProfileEtagAndLastModified(out string eTag, out DateTimeOffset? lastModified)
        {
            eTag = null;
            lastModified = null;
            var profileDirectoryFiles = new List<string>();
            try
            {
                profileDirectoryFiles = GetAllFilesInDir(profileFilesDirPath);
                if (profileDirectoryFiles.Count > 0)
                {
                    Match m = Regex.Match(profileDirectoryFiles[0], "^profile_etag_(.*)_lm_(.*)$");
                    if (m.Success)
                    {
                        eTag = "\"" + m.Groups[1].Value + "\"";

                        long lastModifiedTicks = 0;
                        // If the ticks do not parse, the ETag is kept but lastModified stays null,
                        // so GetCurrentProfileFilepath returns null.
                        if (Int64.TryParse(m.Groups[2].Value, out lastModifiedTicks))
                        {
                            lastModified = new DateTimeOffset(lastModifiedTicks, TimeSpan.Zero);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing.
            }
        }

        // simple helper to get directory path contents.
        private List<string> GetAllFilesInDir(string dirPath)
        {
            // Returns bare file names, not paths. A missing directory or any exception gives an
            // empty list.
            var theContents = new List<string>();
            try
            {
                if (Directory.Exists(dirPath))
                {
                    var files = Directory.GetFiles(dirPath);
                    if (files != null && files.Count() > 0)
                    {
                        foreach (var filePath in files)
                        {
                            string file = Path.GetFileName(filePath);
                            theContents.Add(file);
                        }
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload.GetFilesInDirectory(): Directory path not valid: " + dirPath);
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload.GetFilesInDirectory(): EXCEPTION: " + ex.Message);
                theContents.Clear();
            }

            return theContents;
        }

        // remove all current/old stored profile.
        private void DeleteAllStoredProfiles()
        {
            // Deletes every file in the directory, whatever its name, and leaves subdirectories
            // alone. An exception stops the loop, and files not yet reached remain.
            List<string> dirContents = new List<string>();
            try
            {
                dirContents = GetAllFilesInDir(profileFilesDirPath);

                foreach (string file in dirContents)
                {
                    string profilePath = Path.Combine(profileFilesDirPath, file);
                    if (File.Exists(profilePath))
                    {
                        File.Delete(profilePath);
                    }
                }
            }
            catch (Exception)
            {
                // do nothing.
            }
        }

        /// <summary>
        /// Directory.Delete is not caught here, so its exceptions reach the caller before any of
        /// the state below is reset. The directory is created again at the next check.
        /// </summary>
        public void RemoveAllProfileInfo()
        {
            if (Directory.Exists(profileFilesDirPath))
            {
                Directory.Delete(profileFilesDirPath, true);
            }

            EnvoyProfileDownloadAvailableFromUpgradeServer = false;
            EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize = 0;

            ProfileDownloadState = EnvoyProfileDownloadState.Idle;

            // Sent after the flags and state are reset, so a listener refreshing on this message
            // reads the cleared values.
            envoyProfileDownloadMessage.sendDownloadFinished();

            currentEtag = null;
            currentLastModified = null;
        }

        /// <summary>
        /// Files come first, then subdirectories marked with " (dir)", for example
        /// "profile_etag_x_lm_5" followed by "tmp (dir)". Each half fails on its own without
        /// affecting the other.
        /// </summary>
        public List<string> GetAllProfileDirectoryContents()
        {
            var contents = new List<string>();

            // first get all the files.
            try
            {
                contents = GetAllFilesInDir(profileFilesDirPath);
            }
            catch (Exception)
            {
                // do nothing
            }

            // also get all the directories.
            var files = new List<string>();
            try
            {
                files = Directory.EnumerateDirectories(profileFilesDirPath).ToList<string>();

                foreach (string dirPath in files)
                {
                    DirectoryInfo di = new DirectoryInfo(dirPath);
                    contents.Add(di.Name + " (dir)");
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            return contents;
        }
        #endregion

        #region GET web API calls (profile)
        /// <summary>
        /// Has no initializer, so the value the constructor assigns while creating instance is not
        /// overwritten afterwards.
        /// </summary>
        private static EnvoyProfileDownloadMessage envoyProfileDownloadMessage;

        private const string PROFILE_ROOT_FILENAME = "profile";
        private const string LIBRARY_DIRNAME = "Library";

        /// <summary>
        /// Appended to GetEnlightenAPIUrl(); GET_SUFFIX returns the package content, CHECK_SUFFIX
        /// is used for check-only requests.
        /// </summary>
        private const string PROFILES_GET_SUFFIX = "/api/v2/grid_profiles/package";
        private const string PROFILES_CHECK_SUFFIX = "/api/v2/grid_profiles/check";

        public enum EnvoyProfileGetRequestStatus
        {
            Success = 0,
            UnknownHaveNotContactedServer = 1
        }
        #endregion


        #region INotifyPropertyChanged Implementation
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same pattern as EnvoyDownload: public, and it does nothing when no handler is attached.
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
