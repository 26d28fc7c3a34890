/*
 * Fetches a version manifest (AppVersionInfo) through EnlightenAPI, or in unit-testing mode from a
 * JSON string, keeps it in memory and as an XML file in a version folder under Library next to the
 * documents folder, and answers feature and compatibility questions from it. Most queries first
 * find the app-specific controls named Installer.Toolkit and, inside them, the appVersions entry
 * whose three-part appVersion equals this app's own version, so every answer depends on both the
 * loaded manifest and getDeviceVersion. UpdateAppInfoFromEnlighten is the refresh path: it
 * throttles itself, adopts the new manifest, saves it, writes store, warning and disable versions
 * into Configuration, and then shows alerts driven by those stored settings. Query methods use an
 * out dataValid flag to say whether the answer came from manifest data or is only a fallback
 * default. The validate methods collect manifest problems into a readable report and catch their
 * own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using System.Xml.Serialization;
using System.Reflection;
using System.Timers;
using Jalnevel.InstallerToolkit.Alerts;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// One shared instance is exposed through Instance; the public constructor with unitTesting
	/// true skips the device lookup and all file access, so tests can build separate instances that
	/// only see data passed to UpdateAppInfoFromEnlighten.
	/// </summary>
	public class AppVersionChecker
	{
		// Singleton stuff
		private static readonly AppVersionChecker instance = new AppVersionChecker();
		/// <summary>
		/// Returns the instance built during type initialisation with unitTesting false, so the
		/// first access already creates the version folder and loads any saved manifest from disk.
		/// </summary>
		public static AppVersionChecker Instance
		{
			get
			{
				return instance;
			}
		}

		// Variables
		// Constants
		public const string SERVER_VERSION_FILENAME = "app_versions.json";
		/// <summary>
		/// The cached copy is written and read with XmlSerializer, while the server payload is
		/// JSON; both map onto the same AppVersionInfo type.
		/// </summary>
		private const string STORED_VERSION_FILENAME = "versions.xml";
		private const string LIBRARY_DIRNAME = "Library";
		/// <summary>
		/// Key passed to Crypto.Decrypt for each entry of the beta, ACB and RMA access lists; user
		/// names are compared only after that decryption.
		/// </summary>
		private const string ACCESS_LIST_KEY = "YOUR_ACCESS_LIST_KEY";

        // Internal variables
        private DateTime lastCheck;
		/// <summary>
		/// Set when the blocking UpdateRequired alert loop starts; later calls to
		/// showVersionAlertsIfNecessary then return false without opening a second loop.
		/// </summary>
		private bool deathSpiral;
		/// <summary>
		/// Set to true when the UpdateRequired alert returns 1, which is the only way out of the
		/// alert loop.
		/// </summary>
		private bool debugAvoidDisable;
		/// <summary>
		/// Throttle for unforced refreshes: with 600, an unforced call made less than ten minutes
		/// after the last successful check returns 0 without contacting the server.
		/// </summary>
		private int maximumFrequencyInSeconds = 600;
		private string versionFileDirPath = "";
		private IDeviceInfo deviceInfo;
		/// <summary>
		/// The manifest every query reads; null until loaded from disk or adopted from the server,
		/// and DeleteAllVersionInfo sets it back to null, after which queries return their defaults
		/// with dataValid false.
		/// </summary>
		AppVersionInfo currentAppVersionInfo;

		// UI unit testing variables
		bool unitTesting;
		/// <summary>
		/// Three-part version text supplied to UpdateAppInfoFromEnlighten in test mode;
		/// getDeviceVersion appends ".0" to it in place of the platform version.
		/// </summary>
		string unitTestingDeviceVersion;

		// Constructor
		public AppVersionChecker(bool unitTesting = false)
		{
			// Backdating by one day guarantees the first unforced refresh is older than the
			// 600-second throttle and goes ahead.
			this.lastCheck = DateTime.Now.AddDays(-1);
			this.deathSpiral = false;
			this.debugAvoidDisable = false;
			this.currentAppVersionInfo = null;
			this.unitTesting = unitTesting;
			this.unitTestingDeviceVersion = null;
			
			string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			// Climbs from the documents folder to its parent and into Library, so the manifest
			// lives outside the documents folder itself.
			string groupPath = Path.Combine(documentsPath, "..", LIBRARY_DIRNAME);
			versionFileDirPath = Path.Combine(groupPath, "version");
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AppVersionChecker - versionFileDirPath: " + versionFileDirPath);

			// The platform IDeviceInfo supplies the app version string and opens the store page;
			// test instances never obtain one, so getDeviceVersion and the alert code must not
			// touch it while unitTesting is set.
			if (this.deviceInfo == null && !unitTesting )
			{
				this.deviceInfo = Xamarin.Forms.DependencyService.Get<IDeviceInfo>();
			}

			if (!unitTesting)
			{
				// Check if the version directory is present, create if not
				this.CreateVersionDirectoryIfNotPresent();
				// Loading the saved manifest at construction lets every query answer offline,
				// before the first server refresh succeeds.
				this.ReadInVersionFileFromDevice();
			}
		}

		/// <summary>
		/// Lets the next unforced UpdateAppInfoFromEnlighten call pass the time throttle, with the
		/// same one-day backdating the constructor uses.
		/// </summary>
		public void ResetVersionLastCheckTime()
		{
			this.lastCheck = DateTime.Now.AddDays(-1);
		}


		private void CreateVersionDirectoryIfNotPresent()
		{
			if (Directory.Exists(versionFileDirPath))
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,  "CreateVersionDirectoryIfNotPresent: version files directory already exists.");
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CreateVersionDirectoryIfNotPresent: version files directory does not exist. Creating it.");
				// Creation goes through the platform IFileService implementation obtained from
				// DependencyService rather than Directory.CreateDirectory.
				DependencyService.Get<Jalnevel.InstallerToolkit.Alerts.IFileService>().DirectoryCreateAndSkipBackup(versionFileDirPath);
			}
		}

		/// <summary>
		/// Recursively removes the saved XML with its folder and drops the in-memory manifest;
		/// lastCheck is left alone, so an unforced refresh can still be throttled afterwards, and
		/// CreateVersionDirectoryIfNotPresent recreates the folder on the next save.
		/// </summary>
		public void DeleteAllVersionInfo()
		{
			if (Directory.Exists(versionFileDirPath))
			{
                Directory.Delete(versionFileDirPath, true);
			}
			currentAppVersionInfo = null;
		}

        /// <summary>
        /// Splits a release pattern of two or three dot-separated parts, each digits or X in either
        /// case, into upper-cased strings; a missing third part becomes X, and on any failure all
        /// three outputs are null and the result is false.
        /// </summary>
        private static bool ReleaseStringToMajorMinorPoint(string release, out string major, out string minor, out string point)
        {
            major = null;
            minor = null;
            point = null;

            Regex releaseRegex = new Regex(@"^(\d+|[xX])\.(\d+|[xX])(?:|\.(\d+|[xX]))$");

            Match releaseMatch = releaseRegex.Match(release);
            if (releaseMatch.Success)
            {
                major = releaseMatch.Groups[1].Value.ToUpper();
                minor = releaseMatch.Groups[2].Value.ToUpper();
                point = releaseMatch.Groups[3].Value;
                if (string.IsNullOrEmpty(point)) point = "X";
                else point = point.ToUpper();

                bool isValid = true;

                // Wildcards may only run to the end: once a part is X, every later part must also
                // be X. "X.X", "4.X" and "4.2.X" pass, while "X.2" and "4.X.1" are rejected.
                if (major.Equals("X"))
                {
                    if ((!minor.Equals("X")) || (!point.Equals("X"))) isValid = false;
                }
                else if ((minor.Equals("X")) && !point.Equals("X")) isValid = false;

                if (!isValid)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AppVersionChecker.ReleaseStringToMajorMinorPoint invalid release " + release);
                    major = null;
                    minor = null;
                    point = null;
                }
                return isValid;
            }
            else return false;

        }

        /// <summary>
        /// Compares Major, then Minor, then Build against the pattern and stops at the first X.
        /// Version 5.0.62 matches "5.0", "5.X" and "5.0.62" but not "5.1.X"; dataValid is false
        /// only when the pattern itself cannot be parsed.
        /// </summary>
        private static bool VersionMatchesReleaseString(Version version, string release, out bool dataValid)
        {
            dataValid = true;
            string major, minor, point;
            if (ReleaseStringToMajorMinorPoint(release, out major, out minor, out point))
            {
                // int.Parse throws OverflowException for a digit run beyond the int range; this
                // method does not catch it.
                if (major.Equals("X")) return true;
                else if (int.Parse(major) == version.Major)
                {
                    if (minor.Equals("X")) return true;
                    if (int.Parse(minor) == version.Minor)
                    {
                        if (point.Equals("X")) return true;
                        // The third pattern part is compared with Version.Build, the third
                        // component of the version.
                        if (int.Parse(point) == version.Build) return true;
                        return false;
                    }
                }
                else return false;
            }
            else
            {
                dataValid = false;
                return false;
            }
            // Reached when the major part matches but the minor part does not.
            return false;
        }


        /// <summary>
        /// Reads in the local version file
        /// </summary>
        public void ReadInVersionFileFromDevice()
        {
            // A missing file leaves currentAppVersionInfo unchanged, and any read or
            // deserialisation error is only logged, so a corrupt cache also leaves the previous
            // in-memory manifest in place.
            try
            {
                string fileName = Path.Combine(this.versionFileDirPath, STORED_VERSION_FILENAME);
                if (File.Exists(fileName))
                {
                    using (StreamReader fileReader = new StreamReader(fileName))
                    {
                        var serializer = new XmlSerializer(typeof(AppVersionInfo));
                        this.currentAppVersionInfo = (AppVersionInfo)serializer.Deserialize(fileReader);
                    }
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AppVersionChecker.ReadInVersionFileFromDevice done trying to read");
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AppVersionChecker.ReadInVersionFileFromDevice error reading " + ex.ToString());
            }
        }

        /// <summary>
        /// Connects to the cloud server and retrieves file containing version information
        /// </summary>
        /// <param name="unitTestingDeviceVersion">Unit testing device version.</param>
        /// <param name="unitTestingJson">Unit testing json.</param>
        public async Task<int> UpdateAppInfoFromEnlighten(bool forced, string unitTestingDeviceVersion = null, string unitTestingJson = null)
		{
            // Computed before any early return; forced, showing server controls, and test mode
            // each bypass the throttle.
            TimeSpan elapsedTimeFromLastCheck = DateTime.Now - this.lastCheck;
			this.unitTestingDeviceVersion = unitTestingDeviceVersion;
            // Captured before the manifest can change, so it can be compared afterwards to decide
            // whether the slideout menu needs rebuilding.
            string toolkitHelpUrlBeforeChanges = ToolkitHelpUrlForRegionLocale();

			// Example: not forced, last check 300 seconds ago, server control hidden, not testing,
			// so the call returns 0 with no network traffic and no alerts.
			if ((!forced) && (elapsedTimeFromLastCheck.TotalSeconds < this.maximumFrequencyInSeconds) && (!Configuration.Instance.GetShowServerControl()) && !unitTesting)
			{
				return 0;
			}

			if (!unitTesting)
			{
				// Without a network, or while connected in access-point mode, the refresh is
				// skipped and lastCheck stays as it was, so the next call tries again.
				if ((!Configuration.Instance.IsNetworkAvailable()) || (Configuration.Instance.IsConnectedViaAPMode()))
				{
					return 0;
				}
			}

            AppVersionInfo newAppVersionInfo = null;

			if (!unitTesting)
			{
                newAppVersionInfo = await EnlightenAPI.GetAppVersionInfo();
			}
			else
			{
				// A null or empty test JSON leaves newAppVersionInfo null, so nothing below runs
				// except the final return.
				if ((unitTestingJson != null ) && (unitTestingJson.Length > 0))
				{
					var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
                    // With NullValueHandling.Ignore, explicit JSON nulls are skipped instead of
                    // being assigned to AppVersionInfo members.
                    serializerSettings.NullValueHandling = NullValueHandling.Ignore;
                    newAppVersionInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<AppVersionInfo>(unitTestingJson, serializerSettings);
				}
			}

			// A manifest with no mobileApps entries is discarded whole: the cached manifest is
			// kept and lastCheck is not updated.
			if ((newAppVersionInfo != null) && (newAppVersionInfo.mobileApps != null) && (newAppVersionInfo.mobileApps.Count > 0))
			{
				string searchName = "Installer.Toolkit";
				// Yields "Installer.Toolkit.iOS" on iOS and "Installer.Toolkit.Android" on every
				// other platform.
				string searchNamePlat = searchName + (Device.RuntimePlatform == Device.iOS ? ".iOS" : ".Android");
				AppVersionDetails myAppVersionDetails = null;
				AppVersionDetails myAppVersionDetailsAlt = null;

				foreach (AppVersionDetails appVersion in newAppVersionInfo.mobileApps)
				{
					// The generic entry is only remembered while scanning continues; a
					// platform-specific entry wins and ends the loop at once.
					if (appVersion.name.Equals(searchName))
					{
						 //prod version - keep looking for a specialized one
						myAppVersionDetailsAlt = appVersion;
					}
					else if (appVersion.name.Equals(searchNamePlat))
					{
						myAppVersionDetails = appVersion;
						break;
					}
				}

				// Falls back to the generic entry when no platform entry exists; both may be null
				// if the manifest lists neither name.
				if (myAppVersionDetails == null) myAppVersionDetails = myAppVersionDetailsAlt;
				else DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Did not find version info for this application.");

				// Updated once a manifest with mobileApps has arrived, even when it has no entry
				// for this app.
				this.lastCheck = DateTime.Now;

                // Both flags are read before the manifest and ACB setting change, so the
                // after-values below can reveal what this refresh altered.
                bool betaWasAllowedBefore = Configuration.Instance.GetBetaAllowed();
                bool replaceEnvoyWasShownBefore = Configuration.Instance.GetShowReplaceEnvoy();

                // The new manifest is adopted and saved only when it has an entry for this app;
                // otherwise the previous manifest stays in use.
                if (myAppVersionDetails != null)
                {
                    this.currentAppVersionInfo = newAppVersionInfo;
                    if (!unitTesting)
                    {
                        if (currentAppVersionInfo != null )
                        {
                            this.CreateVersionDirectoryIfNotPresent();
                            // Try to save the current version
                            string fileName = Path.Combine(this.versionFileDirPath, STORED_VERSION_FILENAME);
                            if (File.Exists(fileName))
                            {
                                // The old file is removed first and the writer opens with append
                                // false, so the XML on disk holds only the new manifest.
                                File.Delete(fileName);
                            }
                            // A failed save is only logged; the new manifest is already in memory,
                            // and the old file may already be gone.
                            try
                            {
                                using (StreamWriter file = new StreamWriter(fileName, false))
                                {
                                    var serializer = new XmlSerializer(typeof(AppVersionInfo));
                                    serializer.Serialize(file, this.currentAppVersionInfo);
                                }
                            }
                            catch
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Couldn't save current manifest info to file!");
                            }
                        }
                    }
                }

                if (!unitTesting)
                {
                    // The local ACB setting is recomputed from the manifest just adopted, and
                    // written only when it differs, but not while server controls are showing.
                    if (!Configuration.Instance.GetShowServerControl())
                    {
                        // Check if user is in the list of users who can use ACB functionality, and update setting if needed
                        bool wouldLikeAcbLocally = userIsInAcbAccessList();
                        if (wouldLikeAcbLocally != Configuration.Instance.GetAcbLocallySupported())
                        {
                            Configuration.Instance.SetAcbLocallySupported(wouldLikeAcbLocally);
                        }
                    }
                }

                bool betaIsAllowedNow = Configuration.Instance.GetBetaAllowed();
                // Read after the updates, so it holds the value as it is now.
                bool replaceEnvoyIsShownNow = Configuration.Instance.GetShowReplaceEnvoy();

                // Beta reactions run only when the allowed state actually changed during this
                // refresh, and never in test mode.
                if (!unitTesting && (betaWasAllowedBefore != betaIsAllowedNow))
                {
                    EnvoySoftwareUpdate.Instance.ReactToBetaSettingsChange();
                    Configuration.Instance.RaiseBetaAllowedPropertyChanged();
                }

                // The help-URL comparison is skipped in test mode, but a change in the
                // replace-envoy setting refreshes the menu in every mode.
                if (((!unitTesting ) && (toolkitHelpUrlBeforeChanges != ToolkitHelpUrlForRegionLocale())) || (replaceEnvoyWasShownBefore != replaceEnvoyIsShownNow))
                {
                    SlideoutMenuPage.RefreshSlideoutMenu();
                }

                // Receives null when this app had no entry, in which case the stored store,
                // warning and disable versions are left untouched.
                updateVersionInformation(myAppVersionDetails);

            }
            if (!unitTesting)
            {
                // Alerts run after every refresh that got past the throttle and network checks,
                // even when the manifest turned out to be unusable, because they read settings
                // already stored in Configuration.
                await this.showVersionAlertsIfNecessary();
            }

			// The result is always 0; callers learn nothing about success from it.
			return 0;
		}

		// Returns app-specific control and version info from the app versions data
		public AppSpecificControls getMyAppSpecificControls()
		{
			// Names are compared after upper-casing both, so "installer.toolkit" matches; the
			// first matching entry wins and null comes back when there is no manifest, no controls
			// or no match.
			string myApp = "Installer.Toolkit";
			if (this.currentAppVersionInfo != null)
			{
				if (this.currentAppVersionInfo.appSpecificControls != null)
				{
                    foreach (AppSpecificControls appControlInfo in this.currentAppVersionInfo.appSpecificControls)
					{
						if (appControlInfo.name.ToUpper().Equals(myApp.ToUpper()))
						{
							return appControlInfo;
						}
					}
				}
			}
			return null;
		}

		private AppVersionSpecificInfo getMyVersionSpecificInfo()
		{
			Version deviceVersion = this.getDeviceVersion();
			if (deviceVersion == null)
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING,  "getMyReleaseSpecificInfo: Unexpected unusable Toolkit version");
				return null;
			}

            AppSpecificControls appControlInfo = this.getMyAppSpecificControls();
            if (appControlInfo != null)
            {
                if (appControlInfo.appVersions != null)
                {
                    foreach (AppVersionSpecificInfo releaseInfo in appControlInfo.appVersions)
                    {
                        // The anchored pattern requires exactly three numeric parts, so entries
                        // never use wildcards here.
                        Match verCheck = Regex.Match(releaseInfo.appVersion, @"^\d+\.\d+\.\d+$");
                        if (verCheck.Success)
                        {
                            if (deviceVersion != new Version(verCheck.Value + ".0"))
                            {
                                continue;
                            }
                            return releaseInfo;
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "getMyReleaseSpecificInfo: Bad appVersion in version file: " + releaseInfo.appVersion);
                        }
                    }
                }
            }
            return null;
		}


		// Returns true if there is a SPECIFIED encrypted entry that matches the current user
		public bool userIsInAcmRmaSupportList()
		{
			// Both the login name and each decrypted entry are upper-cased, so matching ignores
			// case; empty entries and entries that fail to decrypt are skipped, and no login name,
			// no data or any other exception yields false.
			bool dataValid = false;
			var inUserName = Configuration.Instance.GetLoginUserName();
			if (string.IsNullOrEmpty(inUserName)) return false;
			try
			{
				inUserName = inUserName.ToUpper();
				var acmRmaUsers = acmRmaSupportList(out dataValid);
				// dataValid is true whenever this app version has an entry, even when its list is
				// missing and an empty list comes back.
				if (dataValid && acmRmaUsers.Count > 0)
				{
					foreach (var user in acmRmaUsers)
					{
						if (string.IsNullOrEmpty(user)) continue;
						try
						{
							var compareUser = Crypto.Decrypt(user, ACCESS_LIST_KEY).ToUpper();
							if (compareUser.Equals(inUserName))
							{
								return true;
							}
						}
						catch {}
					}
				}
			}
			catch {}
			return false;
		}

		// Returns true if there is a SPECIFIED encrypted entry that matches the current user
		public bool userIsInAcbAccessList()
		{
			// Same matching as the RMA check but against acBatteryAccessList;
			// UpdateAppInfoFromEnlighten calls it on each refresh to keep the local ACB setting in
			// step.
			bool dataValid = false;
			var inUserName = Configuration.Instance.GetLoginUserName();
			if (string.IsNullOrEmpty(inUserName)) return false;
			try
			{
				inUserName = inUserName.ToUpper();
				var acbAccessUsers = acbAccessList(out dataValid);
				if (dataValid && acbAccessUsers.Count > 0)
				{
					foreach (var user in acbAccessUsers)
					{
						if (string.IsNullOrEmpty(user)) continue;
						try
						{
							var compareUser = Crypto.Decrypt(user, ACCESS_LIST_KEY).ToUpper();
							if (compareUser.Equals(inUserName))
							{
								return true;
							}
						}
						catch {}
					}
				}
			}
			catch {}
			return false;
		}


		/// <summary>
		/// dataValid true means an entry for this app version was found; the returned list is the
		/// manifest's own list object, so changing it changes the cached manifest.
		/// </summary>
		public List<string> acmRmaSupportList(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return new List<string>();
			dataValid = true;
			if (myVersionSpecificInfo.acmRmaSupportList != null) return myVersionSpecificInfo.acmRmaSupportList;
			return new List<string>();
		}

		/// <summary>
		/// Same contract as acmRmaSupportList, reading acBatteryAccessList from the entry for this
		/// app version.
		/// </summary>
		public List<string> acbAccessList(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return new List<string>();
			dataValid = true;
			if (myVersionSpecificInfo.acBatteryAccessList != null) return myVersionSpecificInfo.acBatteryAccessList;
			return new List<string>();
		}

		// Returns true if there is a SPECIFIED encrypted entry that matches the current user
		public bool userIsInBetaAccessList(out bool dataValid)
		{
			// Unlike the other two checks, this one has no outer catch and reports decryption
			// trouble through dataValid.
			dataValid = false;
			var inUserName = Configuration.Instance.GetLoginUserName();
			if (string.IsNullOrEmpty(inUserName)) return false;
			inUserName = inUserName.ToUpper();
			var betaAccessUsers = this.betaAccessList(out dataValid);
			if (dataValid && betaAccessUsers.Count > 0)
			{
				foreach (var user in betaAccessUsers)
				{
					if (string.IsNullOrEmpty(user)) continue;
					try
					{
						var compareUser = Crypto.Decrypt(user, ACCESS_LIST_KEY).ToUpper();
						if (compareUser.Equals(inUserName))
						{
							return true;
						}
					}
					catch
					{
						// The loop keeps going after a failed entry, so a later entry can still
						// match and return true while dataValid is already false.
						dataValid = false;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same contract as acmRmaSupportList, reading betaAccessList from the entry for this app
		/// version.
		/// </summary>
		public List<string> betaAccessList(out bool dataValid)
		{
			dataValid = false;
			AppVersionSpecificInfo myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return new List<string>();
			dataValid = true;
			if (myVersionSpecificInfo.betaAccessList != null) return myVersionSpecificInfo.betaAccessList;
			return new List<string>();
		}

		/// <summary>
		/// Each flag getter below follows one pattern: with no entry for this app version it
		/// returns its default with dataValid false, otherwise the entry's value with dataValid
		/// true.
		/// </summary>
		public bool acbSupportEnabled(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.acBatterySupport;
		}

		public bool RequestReplacementEnabled(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.requestReplacementSupport;
		}

		public bool InstallReplacementEnabled(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.installReplacementSupport;
		}

		public bool acmRmaSupportEnabled(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.acmRmaSupport;
		}

        public bool showBatteryBuilderAfterSyncEnabled(out bool dataValid)
        {
            dataValid = false;
            var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
            if (myVersionSpecificInfo == null) return false;
            dataValid = true;
            return myVersionSpecificInfo.showBatteryBuilderAfterSync;
        }

        public bool showReplaceEnvoy(out bool dataValid)
        {
            dataValid = false;
            var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
            if (myVersionSpecificInfo == null) return false;
            dataValid = true;
            return myVersionSpecificInfo.replaceEnvoy;
        }

        /// <summary>
        /// Falls back to 0 when no entry exists; callers should check dataValid before treating 0
        /// as a real limit.
        /// </summary>
        public int scanMaxLength(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return 0;
			dataValid = true;
			return myVersionSpecificInfo.scanMaxLength;
		}

		public bool prescanSupported(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.prescan;
		}

		public bool useAltHttp(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.altHttp;
		}

		public bool newDownloadSupported(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.newDlA;
		}

		/// <summary>
		/// Unlike the other flag getters, the fallback here is true, still reported with dataValid
		/// false.
		/// </summary>
		public bool fastDataEnabled(out bool dataValid)
        {
            dataValid = false;
            var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
            if (myVersionSpecificInfo == null) return true;  // default if cant determine is now to be true!
            dataValid = true;
            return myVersionSpecificInfo.fastDataEnabled;
        }

		public bool allEncryptedUpdatesAllowed(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.enUpdatesAllowed;
		}

		public bool allEncryptedUpdatesRequired(out bool dataValid)
		{
			dataValid = false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			dataValid = true;
			return myVersionSpecificInfo.enUpdatesRequired;
		}

		/// <summary>
		/// Returns the built-in default both when no entry exists for this version and when the
		/// entry leaves upgradeForceOption null, so callers cannot tell those cases apart.
		/// </summary>
		public string getEnvoyUpgradeForceOption()
		{
			const string defaultForceOption = "devimg%2cpcu_nextday";
			var  myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return defaultForceOption;
			if (myVersionSpecificInfo.upgradeForceOption == null) return defaultForceOption;
			return myVersionSpecificInfo.upgradeForceOption;
		}

		/// <summary>
		/// Picks a help URL whose lang matches the locale. An entry that also names a region must
		/// match it and ends the search, while a region-less entry is kept as a fallback that later
		/// matches overwrite. For locale EN and region EU, entries (EN, none, a) then (EN, EU, b)
		/// give b; only (EN, NA, c) gives an empty string.
		/// </summary>
		public string ToolkitHelpUrlForRegionLocale(string myRegion = null, string myLocale = null)
		{
			var myUrl = string.Empty;
			if (this.currentAppVersionInfo != null)
			{
				if (this.currentAppVersionInfo.toolkitHelpUrls != null)
				{
					// Missing arguments come from the device codes in Configuration; both sides
					// are upper-cased so matching ignores case.
					if (myRegion == null) myRegion = Configuration.Instance.deviceRegionCode;
					myRegion = myRegion.ToUpper();

					if (myLocale == null) myLocale = Configuration.Instance.deviceLocaleCode;
					myLocale = myLocale.ToUpper();

					foreach (var ToolkitHelpUrl in this.currentAppVersionInfo.toolkitHelpUrls)
					{
						if (ToolkitHelpUrl.lang != null)
						{
							if (ToolkitHelpUrl.lang.ToUpper().Equals(myLocale))
							{
								if (ToolkitHelpUrl.region != null)
								{
									if (!ToolkitHelpUrl.region.ToUpper().Equals(myRegion)) continue;
									myUrl = ToolkitHelpUrl.url;
									break;
								}
								else
								{
									myUrl = ToolkitHelpUrl.url;
								}
							}
						}
					}
				}
			}
			return myUrl;
		}

		/// <summary>
		/// Matches when the region equals myRegion ignoring case, currentEnvoy lies between start
		/// and end inclusive, and availableRelease is at least the minimum, as judged by
		/// VersionWithWild.compareWithVersion. With start 5.0.1, end 5.0.9 and minimum 6.0.2,
		/// current 5.0.4 with available 6.0.3 matches, while available 6.0.1 does not.
		/// </summary>
		public bool thisForcedUpdateMatches(EnvoyForcedUpdate forcedUpdate, VersionWithWild currentEnvoy, VersionWithWild availableRelease, string myRegion)
		{
			var start = new VersionWithWild(forcedUpdate.startingRelease);
			var end = new VersionWithWild(forcedUpdate.endingRelease);
			var limit = new VersionWithWild(forcedUpdate.minimumUpdateRelease);
			// An entry without a region never matches.
			if (forcedUpdate.region == null) return false;
			if (!forcedUpdate.region.ToUpper().Equals(myRegion.ToUpper())) return false;
			if ((currentEnvoy.compareWithVersion(start) >= 0) &&
				(currentEnvoy.compareWithVersion(end) <= 0) &&
				(availableRelease.compareWithVersion(limit) >= 0)) return true;
			return false;
		}

		/// <summary>
		/// True when any entry from envoyForcedUpdates matches; missing app controls, a null list,
		/// or a null current or available version give false.
		/// </summary>
		public bool envoyUpdateShouldBeForced(Version currentEnvoyRelease, Version availableEnvoyRelease, string region)
		{
			bool dataValid;

			var updateList = this.envoyForcedUpdateList(out dataValid);
			if ((!dataValid) || (updateList == null) || (currentEnvoyRelease == null) || (availableEnvoyRelease == null)) return false;

			VersionWithWild compEnvoy = new VersionWithWild(currentEnvoyRelease);
			VersionWithWild availEnvoy = new VersionWithWild(availableEnvoyRelease);

			foreach (var forcedUpdateInfo in updateList)
			{
				if (this.thisForcedUpdateMatches(forcedUpdateInfo, compEnvoy, availEnvoy, region))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads app-level controls, not the entry for this app version, so forced updates apply to
		/// every Toolkit release in the manifest.
		/// </summary>
		public List<EnvoyForcedUpdate> envoyForcedUpdateList(out bool dataValid)
		{
			dataValid = false;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo == null) return new List<EnvoyForcedUpdate>();
			dataValid = true;
			if (myAppSpecificInfo.envoyForcedUpdates != null) return myAppSpecificInfo.envoyForcedUpdates;
			return new List<EnvoyForcedUpdate>();
		}

		/// <summary>
		/// Returns a new list copied from the manifest, so callers may change it; when the manifest
		/// gives no patterns, the single default pattern accepts exactly twelve digits.
		/// </summary>
		public List<string> getPcuScanList()
		{
			List<string> scanList = null;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo != null)
			{
                if ((myAppSpecificInfo.pcuScans != null) && (myAppSpecificInfo.pcuScans.Count > 0))
				{
					scanList = new List<string>();
                    foreach (string scanType in myAppSpecificInfo.pcuScans)
					{
						scanList.Add(scanType);
					}
				}
			}
			if ((scanList == null) || (scanList.Count == 0))
			{
				scanList = new List<string>();
				scanList.Add(@"^(\d{12})$");
			}

			return scanList;
		}

		/// <summary>
		/// Same copy-or-default behaviour as getPcuScanList, reading nsrScans.
		/// </summary>
		public List<string> getNsrScanList()
		{
			List<string> scanList = null;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo != null)
			{
				if ((myAppSpecificInfo.nsrScans != null) && (myAppSpecificInfo.nsrScans.Count > 0))
				{
					scanList = new List<string>();
					foreach (var scanType in myAppSpecificInfo.nsrScans)
					{
						scanList.Add(scanType);
					}
				}
			}
			if ((scanList == null) || (scanList.Count == 0))
			{
				scanList = new List<string>();
				scanList.Add(@"^(\d{12})$");
			}

			return scanList;

		}
		/// <summary>
		/// Same copy-or-default behaviour as getPcuScanList, reading acbScans.
		/// </summary>
		public List<string> getAcbScanList()
		{
			List<string> scanList = null;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo != null)
			{
				if ((myAppSpecificInfo.acbScans != null) && (myAppSpecificInfo.acbScans.Count > 0))
				{
					scanList = new List<string>();
					foreach (var scanType in myAppSpecificInfo.acbScans)
					{
						scanList.Add(scanType);
					}
				}
			}
			if ((scanList == null) || (scanList.Count == 0))
			{
				scanList = new List<string>();
				scanList.Add(@"^(\d{12})$");
			}

			return scanList;
		}

		/// <summary>
		/// Same copy-or-default behaviour as getPcuScanList, reading envoyScans.
		/// </summary>
		public List<string> getEnvoyScanList()
		{
			List<string> scanList = null;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo != null)
			{
                if ((myAppSpecificInfo.envoyScans != null) && (myAppSpecificInfo.envoyScans.Count > 0))
				{
					scanList = new List<string>();
                    foreach (var scanType in myAppSpecificInfo.envoyScans)
					{
						scanList.Add(scanType);
					}
				}
			}
			if ((scanList == null) || (scanList.Count == 0))
			{
				scanList = new List<string>();
				scanList.Add(@"^(\d{12})$");
			}

			return scanList;
		}

		/// <summary>
		/// Same copying as getPcuScanList, but with no fallback pattern: missing acmScans give an
		/// empty list.
		/// </summary>
		public List<string> getAcmScanList()
		{
			List<string> scanList = null;
			var myAppSpecificInfo = this.getMyAppSpecificControls();
			if (myAppSpecificInfo != null)
			{
				if ((myAppSpecificInfo.acmScans != null) && (myAppSpecificInfo.acmScans.Count > 0))
				{
					scanList = new List<string>();
					foreach (var scanType in myAppSpecificInfo.acmScans)
					{
						scanList.Add(scanType);
					}
				}
			}
			if ((scanList == null) || (scanList.Count == 0))
			{
				scanList = new List<string>();
				// If it's not found, no default
			}

			return scanList;
		}

        /// <summary>
        /// Same as getAcmScanList for pvScans: missing patterns give an empty list.
        /// </summary>
        public List<string> getPvScanList()
        {
            List<string> scanList = null;
            var myAppSpecificInfo = this.getMyAppSpecificControls();
            if (myAppSpecificInfo != null)
            {
                if ((myAppSpecificInfo.pvScans != null) && (myAppSpecificInfo.pvScans.Count > 0))
                {
                    scanList = new List<string>();
                    foreach (var scanType in myAppSpecificInfo.pvScans)
                    {
                        scanList.Add(scanType);
                    }
                }
            }
            if ((scanList == null) || (scanList.Count == 0))
            {
                scanList = new List<string>();
                // If it's not found, no default
            }

            return scanList;
        }

		public bool shouldWarnThatEnvoyVersionIsKindaNew(Version envoyVersion, out bool dataValid)
		{
			dataValid = false;
			if (envoyVersion == null) return false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			// A missing entry or an empty threshold returns false with dataValid false, so callers
			// cannot tell "no warning" from "no data" without the flag.
			if ((myVersionSpecificInfo == null) || (string.IsNullOrEmpty(myVersionSpecificInfo.warnIfEnvoyReleaseNewerThan))) return false;
			Match verCheck = Regex.Match(myVersionSpecificInfo.warnIfEnvoyReleaseNewerThan, @"^\d+\.\d+\.\d+$");
			if (verCheck.Success)
			{
				dataValid = true;
				Version testVer = new Version(verCheck.Value);
				return (envoyVersion > testVer);
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "shouldWarnOnConnection: Bad warnIfEnvoyVersionNewerThan in version file: " + myVersionSpecificInfo.warnIfEnvoyReleaseNewerThan);
			}
			return false;
		}

		/// <summary>
		/// Same parsing and dataValid rules as the newer-than check; true only when envoyVersion is
		/// strictly below oldestSupportedEnvoyRelease.
		/// </summary>
		public bool envoySoftwareIsTooOldToConnectTo(Version envoyVersion, out bool dataValid)
		{
			dataValid = false;
			if (envoyVersion == null) return false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if ((myVersionSpecificInfo == null) || (string.IsNullOrEmpty(myVersionSpecificInfo.oldestSupportedEnvoyRelease))) return false;
			Match verCheck = Regex.Match(myVersionSpecificInfo.oldestSupportedEnvoyRelease, @"^\d+\.\d+\.\d+$");
			if (verCheck.Success)
			{
				dataValid = true;
				Version testVer = new Version(verCheck.Value);
				return (envoyVersion < testVer);
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "envoySoftwareIsTooOldToConnectTo: Bad oldestSupportedEnvoyVersion in version file: " +
									 myVersionSpecificInfo.oldestSupportedEnvoyRelease);
			}
			return false;
		}

		/// <summary>
		/// Same parsing and dataValid rules; true only when envoyVersion is strictly above
		/// newestSupportedEnvoyRelease.
		/// </summary>
		public bool envoySoftwareIsTooNewToConnectTo(Version envoyVersion, out bool dataValid)
		{
			dataValid = false;
			if (envoyVersion == null) return false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if ((myVersionSpecificInfo == null) || (string.IsNullOrEmpty(myVersionSpecificInfo.newestSupportedEnvoyRelease))) return false;
			Match verCheck = Regex.Match(myVersionSpecificInfo.newestSupportedEnvoyRelease, @"^\d+\.\d+\.\d+$");
			if (verCheck.Success)
			{
				dataValid = true;
				Version testVer = new Version(verCheck.Value);
				return (envoyVersion > testVer);
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "envoySoftwareIsTooNewToConnectTo: Bad newestSupportedEnvoyRelease in version file: " +
									 myVersionSpecificInfo.newestSupportedEnvoyRelease);
			}
			return false;
		}

		/// <summary>
		/// A null disabledEnvoyReleases list counts as valid data with nothing disabled. Patterns
		/// are tried in order; the first match returns true, and the first unparsable pattern
		/// returns false with dataValid false. For ["5.X", "7.0.88"], envoy 7.0.88 fails the first
		/// and matches the second.
		/// </summary>
		public bool toolkitIsPreventedFromConnectingToEnvoy(Version envoyVersion, out bool dataValid)
		{
			dataValid = false;
			if (envoyVersion == null) return false;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if (myVersionSpecificInfo == null) return false;
			if (myVersionSpecificInfo.disabledEnvoyReleases == null)
			{
				dataValid = true;
				return false;
			}
			foreach (var releaseString in myVersionSpecificInfo.disabledEnvoyReleases)
			{
				if (VersionMatchesReleaseString(envoyVersion, releaseString, out dataValid)) return true;
				if (!dataValid) return false;
			}

			dataValid = true;
			return false;
		}

		/// <summary>
		/// Each supportedEnvoys id is looked up in envoyDefinitions, and the first definition whose
		/// part number is a substring of envoyPartNumber wins, so "800-12345" matches a scanned
		/// "800-12345-r03". dataValid turns true as soon as any supported id has a definition, even
		/// when none match.
		/// </summary>
		private EnvoyDefinition envoyDefinitionForEnvoyPartNumber(string envoyPartNumber, out bool dataValid)
		{
			dataValid = false;
			if (string.IsNullOrEmpty(envoyPartNumber)) return null;
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			// currentAppVersionInfo is non-null here, because getMyVersionSpecificInfo found an
			// entry inside it.
			if ((myVersionSpecificInfo == null) || (myVersionSpecificInfo.supportedEnvoys == null) || (currentAppVersionInfo.envoyDefinitions == null)) return null;
			foreach (var supportedEnvoyId in myVersionSpecificInfo.supportedEnvoys)
			{
				if (currentAppVersionInfo.envoyDefinitions.ContainsKey(supportedEnvoyId))
				{
					dataValid = true;
					if (envoyPartNumber.Contains(currentAppVersionInfo.envoyDefinitions[supportedEnvoyId].envoyPartNumber))
					{
						return currentAppVersionInfo.envoyDefinitions[supportedEnvoyId];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Supported means some supported definition's part number is contained in envoyPartNumber.
		/// </summary>
		public bool toolkitSupportsConnectionToEnvoy(string envoyPartNumber, out bool dataValid)
		{
			return (this.envoyDefinitionForEnvoyPartNumber(envoyPartNumber, out dataValid) != null);
		}

		/// <summary>
		/// The family comparison is case-insensitive; an unknown part number gives false, with
		/// dataValid saying whether definitions existed.
		/// </summary>
		public bool envoyIsAnEnvoyS(string envoyPartNumber, out bool dataValid)
		{
			var envoyDefinition = this.envoyDefinitionForEnvoyPartNumber(envoyPartNumber, out dataValid);
			return (envoyDefinition != null) && (envoyDefinition.envoyFamily.ToUpper().Equals("ENVOY-S"));
		}

		public bool envoyIsAnEnvoyIQ(string envoyPartNumber, out bool dataValid)
		{
			var envoyDefinition = this.envoyDefinitionForEnvoyPartNumber(envoyPartNumber, out dataValid);
			return (envoyDefinition != null) && (envoyDefinition.envoyFamily.ToUpper().Equals("ENVOY-IQ"));
		}

		/// <summary>
		/// Maps the definition's region, NA, EU or NACOM in any case, to the matching Configuration
		/// env type as a string; any other region is logged and returns null with dataValid false.
		/// </summary>
		public string getEnvoyRegion(string envoyPartNumber, out bool dataValid)
		{
			var envoyDefinition = this.envoyDefinitionForEnvoyPartNumber(envoyPartNumber, out dataValid);
			if (envoyDefinition == null) return null;
			var envoyRegion = envoyDefinition.envoyRegion.ToUpper();
			if (envoyRegion.Equals("NA")) return Configuration.Instance.envTypeNA.ToString();
			if (envoyRegion.Equals("EU")) return Configuration.Instance.envTypeEU.ToString();
			if (envoyRegion.Equals("NACOM")) return Configuration.Instance.envTypeNACOM.ToString();
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "getEnvoyRegion: Unknown region found in manifest: {0}-{1}", envoyPartNumber, envoyRegion);
			dataValid = false;
			return null;
		}

		/// <summary>
		/// Despite the name, definitions of both the ENVOY-S and ENVOY-IQ families are included;
		/// supported ids with no definition are logged and skipped.
		/// </summary>
		public List<string> supportedEnvoySPartNumbers(out bool dataValid)
		{
			// Return String type number in "800-xxxxx-XXX" format
			dataValid = false;
			List<string> partNumbersList = new List<string>();
			var myVersionSpecificInfo = this.getMyVersionSpecificInfo();
			if ((myVersionSpecificInfo == null) || (myVersionSpecificInfo.supportedEnvoys == null) || (currentAppVersionInfo.envoyDefinitions == null)) return partNumbersList;
			foreach (var supportedEnvoyId in myVersionSpecificInfo.supportedEnvoys)
			{
				if (currentAppVersionInfo.envoyDefinitions.ContainsKey(supportedEnvoyId))
				{
					dataValid = true;
					var envoyDef = this.currentAppVersionInfo.envoyDefinitions[supportedEnvoyId];
					if ((envoyDef.envoyFamily.ToUpper().Equals("ENVOY-S")) || (envoyDef.envoyFamily.ToUpper().Equals("ENVOY-IQ")))
					{
						partNumbersList.Add(this.currentAppVersionInfo.envoyDefinitions[supportedEnvoyId].envoyPartNumber);
					}
				}
				else
				{
					DebugWrite.WriteLine(DBG_LEVEL.HIGH, "supportedEnvoySPartNumbers: Missing envoy definition for ID? ({0})", supportedEnvoyId);
				}
			}
			return partNumbersList;
		}

		public string validateAppSpecificControls()
		{
			// Read outside the try, so a failure to build the device version is not turned into a
			// report line.
			Version deviceVersion = this.getDeviceVersion();

			string myApp = "Installer.Toolkit";
			string result = string.Empty;
			try
			{
				if (this.currentAppVersionInfo != null)
				{
					if (this.currentAppVersionInfo.appSpecificControls != null)
					{
						bool foundApp = false;
						bool foundRelease = false;
                        // Every app-controls entry with the Toolkit name is checked, not just the
                        // first, unless one has null appVersions, which ends the scan.
                        foreach (AppSpecificControls appControlInfo in this.currentAppVersionInfo.appSpecificControls)
                        {
                            if (appControlInfo.name.ToUpper().Equals(myApp.ToUpper()))
                            {
                                foundApp = true;

                                if (appControlInfo.appVersions != null)
								{
                                    foreach (AppVersionSpecificInfo releaseInfo in appControlInfo.appVersions)
									{
										Match verCheck = Regex.Match(releaseInfo.appVersion, @"^\d+\.\d+\.\d+$");
										if (verCheck.Success)
										{
											// Only marks that the running release has an entry;
											// the checks below run for every well-formed entry
											// regardless.
											if (deviceVersion == new Version(verCheck.Value + ".0"))
											{
												foundRelease = true;
											}
											if (string.IsNullOrEmpty(releaseInfo.oldestSupportedEnvoyRelease))
											{
												result += string.Format("validateAppSpecificControls({0}): oldestSupportedEnvoyRelease missing?\n", releaseInfo.appVersion);
											}
											else
											{
												verCheck = Regex.Match(releaseInfo.oldestSupportedEnvoyRelease, @"^\d+\.\d+\.\d+$");
												if (!verCheck.Success)
												{
													result += string.Format("validateAppSpecificControls({0}): oldestSupportedEnvoyRelease invalid ({1}).\n",
																			releaseInfo.appVersion, releaseInfo.oldestSupportedEnvoyRelease);
												}
											}
											if (string.IsNullOrEmpty(releaseInfo.newestSupportedEnvoyRelease))
											{
												result += string.Format("validateAppSpecificControls({0}): newestSupportedEnvoyRelease missing (ok if that's what you intended).\n", releaseInfo.appVersion);
											}
											else
											{
												verCheck = Regex.Match(releaseInfo.newestSupportedEnvoyRelease, @"^\d+\.\d+\.\d+$");
												if (!verCheck.Success)
												{
													result += string.Format("validateAppSpecificControls({0}): newestSupportedEnvoyRelease invalid ({1}).\n",
																			releaseInfo.appVersion, releaseInfo.newestSupportedEnvoyRelease);
												}
											}
											if (string.IsNullOrEmpty(releaseInfo.warnIfEnvoyReleaseNewerThan))
											{
												result += string.Format("validateAppSpecificControls({0}): warnIfEnvoyReleaseNewerThan missing (ok if that's what you intended).\n", releaseInfo.appVersion);
											}
											else
											{
												verCheck = Regex.Match(releaseInfo.warnIfEnvoyReleaseNewerThan, @"^\d+\.\d+\.\d+$");
												if (!verCheck.Success)
												{
													result += string.Format("validateAppSpecificControls({0}): warnIfEnvoyReleaseNewerThan invalid ({1}).\n",
																			releaseInfo.appVersion, releaseInfo.warnIfEnvoyReleaseNewerThan);
												}
											}
											if ((releaseInfo.disabledEnvoyReleases == null) || (releaseInfo.disabledEnvoyReleases.Count == 0))
											{
												result += string.Format("validateAppSpecificControls({0}): disabledEnvoyReleases missing or empty (ok if that's what you intended).\n", releaseInfo.appVersion);
											}
											else
											{
												foreach (var releaseString in releaseInfo.disabledEnvoyReleases)
												{
													string major, minor, point;
													if (!ReleaseStringToMajorMinorPoint(releaseString, out major, out minor, out point))
													{
														result += string.Format("validateAppSpecificControls({0}): invalid release in disabledEnvoyReleases ({1})\n", releaseInfo.appVersion, releaseString);
													}
												}
											}

											if (releaseInfo.supportedEnvoys == null)
											{
												result += string.Format("validateAppSpecificControls({0}): supportedEnvoys missing or null!!\n", releaseInfo.appVersion);
											}
											else
											{
												foreach (var supportedEnvoy in releaseInfo.supportedEnvoys)
												{
													// If envoyDefinitions is null, ContainsKey throws
													// and the outer catch appends the generic exception
													// line, ending the whole validation.
													if (!this.currentAppVersionInfo.envoyDefinitions.ContainsKey(supportedEnvoy))
													{
														result += string.Format("validateAppSpecificControls({0}): supportedEnvoy ({1}) not found in envoyDefinitions!!\n", releaseInfo.appVersion, supportedEnvoy);
													}
												}
											}
										}
										else
										{
											result += string.Format("validateAppSpecificControls({0}): found bad release number if appVersions\n", releaseInfo.appVersion);
										}
									}

									// now EnvoyForced release info

                                    if (appControlInfo.envoyForcedUpdates != null)
									{
										bool errorFound = false;
										// One-based numbering so the report refers to forced
										// updates as 1, 2, 3 and so on.
										int count = 1;
                                        foreach (var controlInfo in appControlInfo.envoyForcedUpdates)
										{
											result += string.Format("\nenvoyForcedUpdate: Found forced Update {0}({1}): {2}->{3} upgrade to {4}.\n",
				                                                    count.ToString(), controlInfo.region, controlInfo.startingRelease, controlInfo.endingRelease,
				                                                    controlInfo.minimumUpdateRelease);
											var start = new VersionWithWild(controlInfo.startingRelease);
											var end = new VersionWithWild(controlInfo.endingRelease);
											var limit = new VersionWithWild(controlInfo.minimumUpdateRelease);
											result += string.Format("ie: ({0}):{1}->{2} => {3}.\n",
				                                                    controlInfo.region, start.ToString(), end.ToString(), limit.ToString());
											// Flags any region other than ALL, in any case, as the
											// only value this validator accepts.
											if ((string.IsNullOrEmpty(controlInfo.region)) || (!controlInfo.region.ToUpper().Equals("ALL")))
											{
												result += string.Format("Region is not set to \"all\", which is the only region supported by this version of Toolkit.\n");
											}
											if ((string.IsNullOrEmpty(controlInfo.startingRelease)) ||
												(string.IsNullOrEmpty(controlInfo.endingRelease)) ||
												(string.IsNullOrEmpty(controlInfo.minimumUpdateRelease)))
											{
												result += string.Format("One or more items above are null or empty. Be more specific.\n");
											}

											// Only these ordering checks and the major-wildcard
											// check set errorFound; the empty-value and
											// wildcard-style checks add text but leave it false.
											if (start.compareWithVersion(end) > 0) 
												{
													result += string.Format("Starting release above is greater then ending release. FIX!\n");
													errorFound = true;
												}
												if (start.compareWithVersion(limit) > 0)
												{
													result += string.Format("Starting release above is greater then update release. FIX!\n");
													errorFound = true;
												}
												if (end.compareWithVersion(limit) > 0) 
												{
													result += string.Format(
														"Ending release above is greater then update release. It could possibly still work if the start is ok but is weird and should be fixed.\n");
													errorFound = true;
												}
												if (start.major.Equals("*") || end.major.Equals("*") || limit.major.Equals("*"))
												{
													result += string.Format(
														"At least one release above has a wildcard for Major. That is probably overly broad and should be made more specific.\n");
													errorFound = true;
												}

												if (!start.followsAdvisedWildness())
												{
													result += string.Format("startingRelease has weird wildcard usage. FIX.\n", start.ToString());
												}
												if (!end.followsAdvisedWildness())
												{
													result += string.Format("endingRelease has weird wildcard usage. FIX.\n", end.ToString());
												}
												if (!limit.followsAdvisedWildness())
												{
													result += string.Format("minimumRelease has weird wildcard usage. FIX.\n", limit.ToString());
												}
												count++;                                      
											} 
										// Judges the whole forced-update section at once: one
										// flagged entry suppresses this success line for all
										// entries.
										if (!errorFound)
										{
											result += "\nenvoyForcedUpdates: No problems found in this section.\n";
										}
									}
									else
									{
										result += "\nvalidateAppSpecificControls: No Envoy forced updates found. Ok if that's what you wanted.\n";
									}
								}
								else
								{
									result += "validateAppSpecificControls: appVersions for Toolkit was empty or could not be parsed!\n";
									// Stops scanning the remaining app-controls entries.
									break;
								}
                            }
                        }

						// foundRelease is reported only when the app was found, since without it
						// no release could have been searched.
						if (!foundApp)
						{
							result += "validateAppSpecificControls: Could not find app-specific controls for the Toolkit!\n";
						}
						else if (!foundRelease)
						{
							result += string.Format("validateAppSpecificControls: Did not find entry for this release of the Toolkit ({0}).\n", deviceVersion.ToString());
						}
					}
					else
					{
						result += "validateAppSpecificControls: appSpecificControls missing or can't be parsed.\n";
					}
				}
				else
				{
					result += "validateAppSpecificControls: The app versions information is NULL. Either the file is not downloaded yet or is invalid (maybe not public?)\n";
				}
			}
			catch
			{
				result += "validateAppSpecificControls: There was an uncaught exception while attempting to validate the envoyDefinitions\n";
			}

			// Because the checks also report optional fields that are missing, the success line
			// appears only when nothing at all was written.
			if (string.IsNullOrEmpty(result))
			{
				result += "validateAppSpecificControls: No problems found in appVersionDetails section.\n";
			}

			return result;
		}

		/// <summary>
		/// Checks each definition's family, region and part number; problems are appended, and one
		/// line from the inner catch ends the scan if a definition has a missing field.
		/// </summary>
		public string validateEnvoyDefinitions()
		{
			string result = string.Empty;
			List<string> envoyDefinitionIds = new List<string>();

			try
			{
				if (this.currentAppVersionInfo != null)
				{
					if (this.currentAppVersionInfo.envoyDefinitions != null)
					{
						try
						{
 							foreach (var envoyDefinition in this.currentAppVersionInfo.envoyDefinitions)
							{
								if (envoyDefinitionIds.Contains(envoyDefinition.Key))
								{
									result += string.Format("validateEnvoyDefinitions: envoyDefinitions has duplicate entry ({0})\n", envoyDefinition.Key);
									continue;
								}

								// Accepts ENVOY-IQ, ENVOY-S and ENVOY-R in any case; a null family
								// throws and reaches the inner catch.
								var family = envoyDefinition.Value.envoyFamily.ToUpper();
								if (!((family == "ENVOY-IQ") || (family == "ENVOY-S") || (family == "ENVOY-R")))
								{
									result += string.Format("validateEnvoyDefinitions: Unexpected envoy family type ({0})\n", envoyDefinition.Value.envoyFamily);
								}

								var region = envoyDefinition.Value.envoyRegion.ToUpper();
								if (!((region == "NA") || (region == "EU") || (region == "NACOM")))
								{
									result += string.Format("validateEnvoyDefinitions: Unexpected envoy region type ({0})\n", envoyDefinition.Value.envoyRegion);
								}

								// The pattern is not anchored and allows zero digits, so any part
								// number containing "800-" anywhere passes.
								Regex checkId = new Regex(@"800-[0-9]*");
								var match = checkId.Match(envoyDefinition.Value.envoyPartNumber);
								if (!match.Success)
								{
									result += string.Format("validateEnvoyDefinitions: Unexpected envoy part number ({0})\n", envoyDefinition.Value.envoyPartNumber);
								}
							}
						}
						catch
						{
							result += "validateEnvoyDefinitions: Exception trying to look through envoyDefinitions.\n";
						}

					}
					else
					{
						result += "validateEnvoyDefinitions: The envoyDefinitions section is missing or can't be parsed.\n";
					}
				}
				else
				{
					result += "validateEnvoyDefinitions: The app versions information is NULL. Either the file is not downloaded yet or is invalid (maybe not public?)\n";
				}
			}
			catch
			{
				result += "validateEnvoyDefinitions: There was an uncaught exception while attempting to validate the envoyDefinitions\n";
			}

			if (string.IsNullOrEmpty(result))
			{
				result += "validateEnvoyDefinitions: No problems found in envoyDefinitions section.\n";
			}

			return result;
		}

		/// <summary>
		/// Only checks that a manifest is loaded; foundProblems is true exactly when
		/// currentAppVersionInfo is null.
		/// </summary>
		public string validateGeneral(out bool foundProblems)
		{
			foundProblems = false;
			string result = string.Empty;
			if (this.currentAppVersionInfo == null)
			{
				foundProblems = true;
				result += "The version manifest info is NULL. Either the file is not downloaded yet or is invalid (maybe not public?)\n";
			}
			return result;
		}

		/// <summary>
		/// At most one alert per call, in priority order: disabled, then a new store version, then
		/// the too-old warning. All three decisions read settings already stored in Configuration,
		/// not the manifest directly.
		/// </summary>
		public async Task<bool> showVersionAlertsIfNecessary()
		{
			bool allowedToContinue = true;
			Version deviceVersion = this.getDeviceVersion();

			bool newAppstoreAvailable = this.isThereNewAppStoreVersion(deviceVersion);
			bool currentlyDisabled = this.isCurrentlyDisabled(deviceVersion);
			bool userShouldBeWarnedAppIsTooOld = this.IsTooOldShouldWarn(deviceVersion);

			if (currentlyDisabled)
			{
				allowedToContinue = false;
				if (!this.deathSpiral)
				{
					this.deathSpiral = true;

					// Blocks the app: each answer other than 1 opens the store page and shows the
					// alert again, and only an answer of 1 leaves, returning true.
					while (true)
					{
						if (await ToolkitAlerts.DisplayAlertWithIdAsync("UpdateRequired") == 1)
						{
							this.debugAvoidDisable = true;
							return true;
						}
						this.deviceInfo.showAppstorePage(null);
					}
				}
			}
			else if (newAppstoreAvailable)
			{
				// The store version is recorded as told before the alert is shown, so the same
				// version is not offered again on the next refresh, whatever the user picks.
				Configuration.Instance.SetAppstoreVersionUserToldAbout(Configuration.Instance.GetCurrentAppstoreVersion());
				string alert = "UpdateAvailableMsgIOS";
				if (Device.RuntimePlatform == Device.Android)
				{
					alert = "UpdateAvailableMsgAndroid";
				}
				// Button 0 opens the store page; any other answer just dismisses the alert.
				if (await ToolkitAlerts.DisplayAlertWithIdAsync(alert) == 0)
				{
					this.deviceInfo.showAppstorePage(null);
				}
			}
			else if (userShouldBeWarnedAppIsTooOld)
			{
				if (await ToolkitAlerts.DisplayAlertWithIdAsync("UpdateSoon") == 0)
				{
					this.deviceInfo.showAppstorePage(null);
				}
			}

			return allowedToContinue;
		}

		public bool isThereNewAppStoreVersion(Version deviceVersion)
		{
			bool doIt = false;
			var lastVersionUserWasToldAbout = Configuration.Instance.GetAppstoreVersionUserToldAbout();
			var currentAppstoreVersion = Configuration.Instance.GetCurrentAppstoreVersion();
			if (currentAppstoreVersion == null)
			{
				// error retrieving or not connected.
				return doIt;
			}

			// Version's == compares values, so an upgraded app equal to the store version ends the
			// check and brings the told-about record up to date.
			if (currentAppstoreVersion == deviceVersion)
			{
				// user has upgraded to version in appstore
				if (lastVersionUserWasToldAbout != currentAppstoreVersion)
				{
					Configuration.Instance.SetAppstoreVersionUserToldAbout(currentAppstoreVersion);
				}
				return doIt;
			}

			// app is not up to date - should tell about available version (generally once, but upgrade status may have persisted and we may need to tell again)
			if (lastVersionUserWasToldAbout == null)
			{
				// never called about any appstore version - only annoy if there's a real version higher than the current device version
				if (deviceVersion < currentAppstoreVersion) doIt = true;
			}
			else
			{
				// told user there was an update available, at least once
				if (lastVersionUserWasToldAbout != currentAppstoreVersion)
				{
					// there's a newer version in the store than what user was last told was available
					if (lastVersionUserWasToldAbout < currentAppstoreVersion)
					{
						// A store version newer than the one last announced is announced again
						// even if the user ignored the earlier one.
						doIt = true;
					}
					else
					{
						// user was told about a future version that was not yet released...
						Configuration.Instance.SetAppstoreVersionUserToldAbout(currentAppstoreVersion);
					}
				}
			}
			return doIt;
		}

		/// <summary>
		/// Disabled only when the stored disabled version equals this exact app version, so
		/// installing any other version lifts the block without a server refresh.
		/// </summary>
		public bool isCurrentlyDisabled(Version deviceVersion)
		{
			bool doIt = false;
			var curDisabledVersion = Configuration.Instance.GetToolkitDisabledVersion();
			if ((curDisabledVersion != null) && (curDisabledVersion == deviceVersion))
			{
				doIt = true;
				}
			return doIt;
		}

		public bool IsTooOldShouldWarn(Version deviceVersion)
		{
			bool doIt = false;
			var warnIfLessThan = Configuration.Instance.GetWarnIfOlderThanVersion();
			if ((warnIfLessThan != null) && (warnIfLessThan > deviceVersion))
			{
				doIt = true;
			}
			return doIt;
		}

		public Version getDeviceVersion()
		{
			Version deviceVersion = null;
			if (!unitTesting)
			{
				// what version is this app?
                deviceVersion = new Version(new Regex(@"(\d+.\d+.\d+)").Match(this.deviceInfo.softwareVersion()).Value + ".0");
			}
			else
			{
				// for unit testing this can be VERY LOW or VERY HIGH.
				deviceVersion = new Version(this.unitTestingDeviceVersion + ".0");
			}
			return deviceVersion;
		}

		/// <summary>
		/// Order matters only in that all three updates use the same device version; each writes
		/// its own Configuration setting, which showVersionAlertsIfNecessary reads afterwards.
		/// </summary>
		public void updateVersionInformation(AppVersionDetails myAppVersionDetails)
		{
			if (myAppVersionDetails == null) return;

			Version deviceVersion = this.getDeviceVersion();

			// if we have an app store we should/shouldn't tell user about this version if they haven't been told
			if (myAppVersionDetails != null)
			{
				updateCurrentAppstoreVersion(myAppVersionDetails);
				updateWarnIfOlderThanVersion(myAppVersionDetails, deviceVersion);
				updateDisabledVersion(myAppVersionDetails, deviceVersion);
			}
		}

		public void updateCurrentAppstoreVersion(AppVersionDetails appDetails)
		{
			if ((appDetails != null) && (appDetails.latestVersion != null))
			{
				Version latestAppstoreVersion = new Version(appDetails.latestVersion + ".0");
				var curAppstoreVersion = Configuration.Instance.GetCurrentAppstoreVersion();
				if ((curAppstoreVersion == null) || (curAppstoreVersion != latestAppstoreVersion))
				{
					Configuration.Instance.SetCurrentAppstoreVersion(latestAppstoreVersion);
				}
			}
		}

		public void updateWarnIfOlderThanVersion(AppVersionDetails appDetails, Version deviceVersion)
		{ 
			if (appDetails != null)
			{
				// A missing threshold clears the stored warning, so removing it from the manifest
				// silences the too-old alert.
				if (appDetails.warnIfOlderThanVersion == null)
				{
					Configuration.Instance.ClearWarnIfOlderThanVersion();
				}
				else
				{
					var warnThreshold = new Version(appDetails.warnIfOlderThanVersion + ".0");
					var isTooOldThreshold = Configuration.Instance.GetWarnIfOlderThanVersion();
					if ((isTooOldThreshold == null) || (isTooOldThreshold != warnThreshold))
					{
						Configuration.Instance.SetWarnIfOlderThanVersion(warnThreshold);
					}
				}
			}
		}

		/// <summary>
		/// An exact match in disabledVersions disables this version. Otherwise
		/// oldestSupportedVersion decides: with oldest 3.0.0, app 2.9.5 is stored as disabled, and
		/// after upgrading to 3.0.1 the setting is cleared. A null oldest clears it as well.
		/// </summary>
		public void updateDisabledVersion(AppVersionDetails appDetails, Version deviceVersion)
		{
			if (appDetails != null)
			{
				bool foundDisabledVersion = false;
				if ((appDetails.disabledVersions != null) && (appDetails.disabledVersions.Count > 0))
				{
					foreach (var disabledVersion in appDetails.disabledVersions)
					{
						if (new Version(disabledVersion + ".0") == deviceVersion)
						{      
							Configuration.Instance.SetToolkitDisabledVersion(deviceVersion);
							foundDisabledVersion = true;
							break;
						}
					}
				}

				if (!foundDisabledVersion)
				{
					if (appDetails.oldestSupportedVersion == null)
					{
						Configuration.Instance.ClearToolkitDisabledVersion();
					}
					else
					{
						var deviceOldest = new Version(appDetails.oldestSupportedVersion + ".0");
						var curDisabledVersion = Configuration.Instance.GetToolkitDisabledVersion();
						// The second condition only avoids rewriting a disabled version that is
						// already stored; the app stays disabled either way.
						if ((deviceOldest > deviceVersion) && (curDisabledVersion != deviceVersion))
						{
							Configuration.Instance.SetToolkitDisabledVersion(deviceVersion);
						}
						else if (deviceOldest <= deviceVersion)
						{
							Configuration.Instance.ClearToolkitDisabledVersion();
						}
					}
				}
			}
		}

	}
}
