using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;
using System.Threading;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
	public partial class App : Application
	{
        #region Private properties
        /// <summary>
        /// Filled in OnStart; OnResume uses it without a null check and so relies on OnStart having
        /// run first.
        /// </summary>
        INetworkServices networkServices = null;
        #endregion

        #region Properties
        static string _appName;
        public static string AppName {
			get {
				// The name is fetched lazily once; an empty result is not cached and is fetched
				// again on the next access.
				if (String.IsNullOrEmpty(_appName))
				{
					// This appName value is cached.
					_appName = DependencyService.Get<IDeviceInfo>().appName();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "**** AppName = " + _appName);
				}
				return _appName;
			}
		}
		#endregion

		#region Constructor
		public App()
		{
			InitializeComponent();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.Constructor() start.");
            bool forceDatabaseReCreationForTestingPurposes = false; // Set true to discard existing DB on app start
            // The database must be initialised before the master page is built, since pages may
            // read configuration data.
            Configuration.Instance.InitializeDatabase(forceDatabaseReCreationForTestingPurposes);

            Configuration.Instance.masterPage = new SystemListMasterPage();

            MainPage = Configuration.Instance.masterPage; // Change the content of this to change the screen in MainPage
            // The Rebex licence key is set before any zip work can run.
            Rebex.Licensing.Key = "REBEX_LICENSE_KEY_PLACEHOLDER";
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.Constructor() end.");
        }
        #endregion

        #region Override methods

        /// <summary>
        /// Lifecycle routine called after app initialisation after every app start.
        /// </summary>
        /// <remarks>
        /// Important: The app can get killed for any number of reasons; some can be mitigated
        /// with saving/restoring points on resume/sleep. One situation is a sudden
        /// restart of the app at the installer's request or when the phone reboots -
        /// in these cases, OnStart will be called (resulting in a restore of state). 
        /// </remarks>
        protected override void OnStart()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.OnStart() start.");

            // Cleared at start because OnSleep sets it and a cold start may follow a sleep.
            Configuration.Instance.asleep = false;

            // To delegate the work of detecting network connectivity and
            // informing the UI, we'll use the dependency service (this way
            // we're able to 'inject' a version of the class that is
            // platform specfic and run it (see platform subdirectories)
            if (networkServices == null)
            {
                networkServices = DependencyService.Get<INetworkServices>();
            }

            // Auth data is loaded before the credential check and setCompanyId, which both depend
            // on login state.
            Configuration.Instance.PopulateAuthDataIfNecessary();
            
            // (Verify) Check whether auth data not populated
            if (!Configuration.Instance.DoLoginCredentialsExist())
            {
                // Ensure we clear any flags if no creds exist (shouldn't ever
                // happen, but only in the case of development).
                Configuration.Instance.Logout();
            }

            // Runs on its own background task, so the company ID may not be set yet when later
            // start-up code runs.
            setCompanyId();

            // Don't leave over any downloads from a previous session
            DependencyService.Get<FileDownload>().ClearAllToolkitDownloads();

            // Implementation note: we don't want to hang the app whilst talking
            // to enlighten (particularly if no Internet connectivity and we're on
            // a long timeout) so we spin up a detached Thread for this part.
            Task detachedTask = new Task(async () =>
            {
                // In addition, allow the tasks below that access Enlighten
                // to be non-contending

                // Make sure we get latest list of versions, and types (lite/full) from Enlighten
                // Note: Download helper doesn't create new objects, just uses static objects beyond this scope
                await AppVersionChecker.Instance.UpdateAppInfoFromEnlighten(true);

                // Check for any pending video downloads
                await VideoHelpDownload.Instance.CheckServerForVideoHelpDownloadAsync();

                // Check for any pending software downloads (Ignore not yet logged in).
                if ((EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) &&
                    Configuration.Instance.isLoggedIn())
                {
                    // By forcing the attempt even if not connected on Wi-Fi; goes on to use mobile data
                    await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
                }

                // Check for any envoy help download starts (Not required logged in)
                if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle)
                {
                    // By forcing the attempt even if not connected on Wi-Fi; goes on to use mobile data
                    await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
                }

                // Only start an envoy profile download if one isn't already in progress.
                // Note: always set profile downloads to have priority. So when doing profile downloads, we'll always
                // use cellular data; databases are ~100kb anyway (and we've a low cap on them now anyway), so start
                // things off with a profile download first.
                if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
                {
                    // False keeps an existing local profile copy rather than overwriting it on
                    // start.
                    bool forceWriteEvenOnStartup = false; // Do not overwrite the local
                    // copy if restarting app and local copy exists as per Enlighten
                    bool useCellularData = true;
                    await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(forceWriteEvenOnStartup, useCellularData);
                }
            });
            // A task built with an async lambda completes at its first await, so nothing can
            // observe when the downloads finish; exceptions in them are not observed either.
            detachedTask.Start();

            // Update our device sleep settings
            Configuration.Instance.UpdateDeviceSleepSetting();

            if (DependencyService.Get<IDeviceInfo>().runningOnSimulatorOrEmulator())
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Running on Simulator/Emulator");
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Running on real hardware");
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.OnStart() end.");
		}

		protected override void OnSleep()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.OnSleep() called.");

            // Other code can read this flag to tell whether the app is backgrounded.
            Configuration.Instance.asleep = true;

			// We don't need to save state here, because our Persistent model classes write
			// to our database as we go along and should be up to date.
		}

		protected override void OnResume()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.OnResume() start.");

            // Cleared before anything else so background work sees the app as awake.
            Configuration.Instance.asleep = false;

            // Initiate an event to allow any UI change - for now we do this solely from
            // here as to avoid needing to change the UI every time we stop;start any
            // activities.
            networkServices.AppStartedOrResumed();

			// Allow a check for a possibly newer version immediately after return from sleep.
			AppVersionChecker.Instance.ResetVersionLastCheckTime();

            // Retried on each resume, since the ID stays "unknown" if a previous lookup failed or
            // the user has since logged in.
            setCompanyId();

            // Implementation note: we don't want to hang the app whilst talking
            // to enlighten (particularly if no Internet connectivity and we're on
            // a long timeout) so we spin up a detached Thread for this part.
            // This is not 'synchronisation done right' but as it's during the app
            // resume it should not contend to the extent of causing a hang.
            Task detachedTask = new Task(async () =>
            {
                // Don't have this lengthy callback on the same thread as the app resume
                // user's experience.
                await AppVersionChecker.Instance.UpdateAppInfoFromEnlighten(false);

                // The delays space the server checks apart so they do not all hit the network at
                // once after resume; the whole sequence takes at least 25 seconds.
                await Task.Delay(10000); // 10 seconds

                await VideoHelpDownload.Instance.CheckServerForVideoHelpDownloadAsync();

                await Task.Delay(5000); // 5 seconds

                if ((EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) &&
                    Configuration.Instance.isLoggedIn())
                {
                    // By forcing the attempt even if not connected on Wi-Fi; goes on to use mobile data
                    await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
                }

                await Task.Delay(5000); // 5 seconds

                if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle)
                {
                    // By forcing the attempt even if not connected on Wi-Fi; goes on to use mobile data
                    await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
                }

                await Task.Delay(5000); // 5 seconds

                if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
                {
                    bool forceWriteEvenOnStartup = false; // Do not overwrite the local
                    // copy if restarting app and local copy exists as per Enlighten
                    bool useCellularData = true;
                    await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(forceWriteEvenOnStartup, useCellularData);
                }
            });
            detachedTask.Start();
            
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App.OnResume() end.");
        }

        // Saving Company Id:
        private void setCompanyId()
        {
            // The lookup runs off the calling thread; the analytics ID is set after it, whether or
            // not the lookup succeeded.
            Task detachedTask = new Task(async () =>
            {
                string cid = Configuration.Instance.getCompanyId();
                // The lookup happens only once per stored value; after a real ID is saved it is no
                // longer "unknown" and no call is made.
                if (Configuration.Instance.isLoggedIn() && cid == "unknown")
                {
                    try
                    {
                        var enlightenUserInfo = await EnlightenAPI.GetSelfUserInfo();
                        if (!String.IsNullOrEmpty(enlightenUserInfo))
                        {
                            EnlightenUserInfo userInfo = JsonConvert.DeserializeObject<EnlightenUserInfo>(enlightenUserInfo);
                            if (userInfo.company != null)
                            {
                                // Self-installer accounts store the fixed ID "self_installer" and
                                // an empty country, whatever company data is returned.
                                if (userInfo.user_roles != null && userInfo.user_roles.Contains("self_installer"))
                                {
                                    // User roles:
                                    //    company_admin
                                    //    service_technician
                                    //    preflight
                                    //    self_installer  <-- self installer always has this user role
                                    Configuration.Instance.SetCompanyId("self_installer");
                                    Configuration.Instance.SetCompanyCountry("");
                                }
                                else
                                {
                                    // non self-installer - use company_id
                                    if (userInfo.company.company_id != null)
                                    {
                                        // company_id is an int in EnlightenCompany, so this null
                                        // check is always true and the int is passed straight to
                                        // SetCompanyId.
                                        Configuration.Instance.SetCompanyId(userInfo.company.company_id);
                                    }

                                    // Get company country using "location" property
                                    // Location is formatted like this with an en dash: 
                                    //    "<street> – <city> <postcode> – <country code>"
                                    string comapanyCountry = "";
                                    if (!string.IsNullOrEmpty(userInfo.company.location))
                                    {
                                        // Takes the last two characters after the final en dash
                                        // separator. Example: "1 Main St – Sydney 2000 – au" gives
                                        // "AU". A plain hyphen does not match and leaves the
                                        // country empty.
                                        var match = System.Text.RegularExpressions.Regex.Match(userInfo.company.location, @".* – (.{2})$");
                                        if (match.Success)
                                        {
                                            comapanyCountry = match.Groups[1].Value.ToUpper();
                                        }
                                    }
                                    // Always written, even as an empty string when the location is
                                    // missing or unmatched.
                                    Configuration.Instance.SetCompanyCountry(comapanyCountry);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // do nothing
                    }
                }

                // Company will be set before analytics call
                DependencyService.Get<IAnalyticsService>().setCompanyId(Configuration.Instance.getCompanyId());
            });
            detachedTask.Start();
        }

        #endregion
    }
}
