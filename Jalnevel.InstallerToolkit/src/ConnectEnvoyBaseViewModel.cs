/*
 * Finds one chosen Envoy on the local network, connects to it, optionally brings its software up
 * to date, and then opens the page that fits it. FindEnvoyIP checks the fake-envoy, Wi-Fi and
 * AP-mode conditions, pushes a searching page and tries the stored IP. Platform discovery and IP
 * addresses typed by hand both feed PopulateEnvoys, which uses a static lock so that only the
 * first match by serial number goes on to ConnectToEnvoy. ConnectToEnvoy refreshes the envoy,
 * reconciles it with the local database and runs the CE checks, then queues
 * CompleteConnectionToEnvoy on the main thread for security and firmware updates and the final
 * page choice. The shared searching flag gates many of these steps, and stopDisplaySearching pops
 * pages and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using Newtonsoft.Json;
using RestSharp;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Abstract base: subclasses supply the two answer handlers that the CE alerts call back into,
    /// and ConnectToEnvoyViewModel instances are singled out to refuse CE envoys.
    /// </summary>
    public abstract class ConnectEnvoyBaseViewModel : BaseViewModel
    {
        public INavigation navigation;
        /// <summary>
        /// Replaced in ConnectToEnvoy by the database record with the same serial when one exists,
        /// so later steps work on that record and its ids.
        /// </summary>
        public JalnevelEnvoy selectedEnvoy;
        public SystemOverview systemOverview;

		// Returned info from the Envoy ... is all the required data available?
		public Boolean getSuccessful = false;
		/// <summary>
		/// Set true only in CompleteConnectionToEnvoy's CE branch, when every verified inverter on
		/// the envoy is also known on the device.
		/// </summary>
		public Boolean performProv = false;

		/// <summary>
		/// These five lists are rebuilt on each ExaminingReceivedData call. They split inverters by
		/// where they appear (device, envoy or both) and by whether the envoy's Admin_State equals
		/// STATUS_PROVISIONED.
		/// </summary>
		public List<JalnevelInverter> onlyOnDevice = new List<JalnevelInverter>();
		public List<JalnevelInverter> onlyOnEnvoyAndVerified = new List<JalnevelInverter>();
		public List<JalnevelInverter> onlyOnEnvoyAndUnverified = new List<JalnevelInverter>();
		public List<JalnevelInverter> onBothAndVerified = new List<JalnevelInverter>();
		public List<JalnevelInverter> onBothAndUnverified = new List<JalnevelInverter>();
		/// <summary>
		/// Device set is the inverters stored locally for this envoy id; envoy set is built from
		/// the type "1" entries of the envoy's provisioning report, or both come from test
		/// arguments.
		/// </summary>
		public HashSet<JalnevelInverter> AllInvertersOnDevice = new HashSet<JalnevelInverter>();
		public HashSet<JalnevelInverter> AllInvertersOnEnvoy = new HashSet<JalnevelInverter>();
		/// <summary>
		/// Filled from ArrayScannedInverters during ConnectToEnvoy; a value of zero stops a CE
		/// connection with the CENoScannedMicroinverters alert.
		/// </summary>
		int inverterCount = 0;


		// This is set TRUE when we aren't connected to an envoy and we want the system to establish one. Otherwise when we click comm-mod tile, no connection is established and
		// we just use the data already loaded on the phone to determine what we want to see.
		public bool startNewSite = true;

		/// <summary>
		/// Checked and set under _locker in PopulateEnvoys so that only one discovery result starts
		/// a connection; FindEnvoyIP resets it before each new search.
		/// </summary>
		private bool envoyFound = false;
        /// <summary>
        /// True while a search or connection flow is active. Many steps only run while it is set,
        /// and stopDisplaySearching clears it after popping pages.
        /// </summary>
        public bool searching = false;
        /// <summary>
        /// Created by startDisplaySearching. PopulateEnvoys, ConnectToEnvoy and
        /// CompleteConnectionToEnvoy use it to stop the AP-mode alert timer and change its label,
        /// and later steps remove it from the navigation stack.
        /// </summary>
        SearchingForEnvoyView searchPage;

	    /// <summary>
	    /// Pushed only when an on-device update starts. stopDisplaySearching and the final page
	    /// routing remove it from the stack before or instead of the search page.
	    /// </summary>
	    EnvoyUpdateView envoyUpdatePage;

        /// <summary>
        /// Static, so every instance of every subclass shares this one lock around the envoyFound
        /// check-and-set.
        /// </summary>
        public static object _locker = new Object();

        /// <summary>
        /// Only stores the navigation and the envoy; no search or network work starts until
        /// FindEnvoyIP or ConnectToEnvoy is called.
        /// </summary>
        public ConnectEnvoyBaseViewModel(INavigation navigation, JalnevelEnvoy selectedEnvoy)
        {
            this.navigation = navigation;
            this.selectedEnvoy = selectedEnvoy;

            if (selectedEnvoy != null)
            {
                string serial = selectedEnvoy.Serial_Number;
            }

        }

        /// <summary>
        /// Callback given to the searching page for an IP typed by hand. It is async void, so the
        /// page cannot await it and its exceptions do not reach the page.
        /// </summary>
        public async void ipAddressEntered(string envoyIPAddress)
	    {
		    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ConnectEnvoyBaseViewModel.ipAddressEntered " + envoyIPAddress);
		    // The typed address is stored on the selected envoy before probing, so it stays there
		    // even when the serial at that address does not match.
		    selectedEnvoy.IP_Address = envoyIPAddress;

		    // A separate envoy object probes the address, so a mismatched reply leaves
		    // selectedEnvoy's other fields untouched; only an exact serial match that arrives
		    // before any other match is passed on.
		    JalnevelEnvoy envoyInfo = new JalnevelEnvoy(selectedEnvoy.IP_Address);

		    await envoyInfo.GetEnvoyInformation();
		    if (envoyInfo.Serial_Number != null
		        && envoyInfo.Serial_Number.Equals(selectedEnvoy.Serial_Number)
		        && !envoyFound)
		    {
			    PopulateEnvoys(envoyInfo);
		    }
		}

        /// <summary>
        /// Resume callback for the searching page; StartEnvoyDiscovery is reached only through here
        /// in this class. The flag is set before the await so a second resume during discovery does
        /// nothing.
        /// </summary>
        public async void searchResume()
		{

			if (!searching)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Resuming Search!");
				searching = true;
				await StartEnvoyDiscovery();
			}
		}
		/// <summary>
		/// Stop callback for the searching page. It halts discovery only when a search is marked
		/// active, so a repeated call has no effect.
		/// </summary>
		public void searchEnded()
		{
		    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ConnectEnvoyBaseViewModel.searchEnded");
		    if (searching)
            {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Hiding Search!");
                searching = false;
				StopEnvoyDiscovery();
            }
        }

        /// <summary>
        /// Pushes the searching page but does not start discovery itself. With resumeSearching
        /// false the page gets no end or resume callbacks, so it cannot stop or restart discovery
        /// through this view model.
        /// </summary>
        public async Task startDisplaySearching(bool resumeSearching = true)
	    {
		    if (!searching)
		    {
			    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Displayinging Search!");
			    string serial = null;
			    if ( selectedEnvoy != null )
			    {
				    serial = selectedEnvoy.Serial_Number;
			    }

			    if (resumeSearching)
			    {
				    searchPage = new SearchingForEnvoyView(ipAddressEntered, searchEnded, searchResume, true, serial);
			    }
			    else
			    {
					searchPage = new SearchingForEnvoyView(ipAddressEntered, null, null, true, serial);
                }
			    
			    await navigation.PushAsync(searchPage);
			    // Set only after the push completes, which is why FindEnvoyIP clears the flag
			    // beforehand so this method does not skip the push.
			    searching = true;
            }

		}

        /// <summary>
        /// Undoes startDisplaySearching. A second call does nothing because searching is already
        /// false.
        /// </summary>
        public async Task stopDisplaySearching()
        {
            if (searching)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Stopping Search!");

                // If an update page was pushed, its navigation bar is restored and it is popped
                // first; the next PopAsync then removes one more page.
                if (navigation.NavigationStack.Contains(envoyUpdatePage))
                {
                    NavigationPage.SetHasNavigationBar(envoyUpdatePage, true);
                    await navigation.PopAsync();
                }

                await navigation.PopAsync();
                searching = false;
                StopEnvoyDiscovery();
            }
        }

        /// <summary>
        /// Wraps CompleteConnectionToEnvoy as a parameterless async void so it can be passed as an
        /// Action to Device.BeginInvokeOnMainThread.
        /// </summary>
        private async void ame()
        {
            await CompleteConnectionToEnvoy();
        }

        /// <summary>
        /// Answer handler for the no-Wi-Fi alerts. The Cancel button index opens the system Wi-Fi
        /// settings, OK just closes the alert, and any other index is only logged.
        /// </summary>
        public void HandleNoNetworkNotice(int answer)
	    {
		    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Got answer = " + answer.ToString());

		    switch (answer)
		    {
				case (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK:
					break;

			    case (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_CANCEL:
				    DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
				    break;

			    default:
				    DebugWrite.WriteLine(DBG_LEVEL.LOW, "HandleNoNetworkNotice - unexpected answer - ", answer.ToString());
				    break;
			}
		}

		/// <summary>
		/// Entry point for a new search: it checks the fake-envoy, no-Wi-Fi and wrong-AP conditions
		/// in that order, and each can end the method before the searching page is pushed.
		/// </summary>
		public async Task FindEnvoyIP()
		{
			if (Configuration.Instance.UseFakeEnvoy() && !Configuration.Instance.IsConnectedViaAPMode())
			{
				Dictionary<string, string> args = new Dictionary<string, string>();
				string fakeEnvoyInfo = Configuration.Instance.FakeEnvoyIP() + ":" + Configuration.Instance.FakeEnvoyPort();
				args.Add("%{fakeEnvoyInfo}", fakeEnvoyInfo);

				// OK abandons the search, the third button connects straight to the fake envoy
				// with no searching page, and any other answer falls through to the normal checks
				// below.
				int ans = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyConnectBackboneServerInstead", args);
				if (ans == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					return;
				}
				else if (ans == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK_THIRD_BUTTON)
				{
					selectedEnvoy.IP_Address = Configuration.Instance.FakeEnvoyIP();
					selectedEnvoy.isFakeEnvoy = true;
					selectedEnvoy.Comm_Envoy = false;

					// Marked as searching even though no page was pushed, so the steps in
					// ConnectToEnvoy that run only while searching still run for the fake envoy.
					searching = true;
					// Passes false because the fake-envoy choice was already made here and must
					// not be offered a second time.
					await ConnectToEnvoy(false);
					return;
				}
			}

			if (!Configuration.Instance.IsWifiNetworkAvailable())
			{
				// The help video lookup decides the route: the help page is shown only to users
				// who have not acknowledged AP-mode help and only when the video request
				// succeeded; otherwise an alert is shown.
				VideoRequestInfo apModeVideo = VideoHelpDownload.VideoGetSpecificVideoById("envoy_ap_mode", false, false, false);

				if (Configuration.Instance.HasAcknowledgedAPModeHelp() || !apModeVideo.requestSuccessful)
				{
					Dictionary<string, string> args = new Dictionary<string, string>();
					// The alert shows the last six characters of the serial, so serial
					// "123456789012" gives "789012". This assumes the serial has at least six
					// characters.
					args.Add("%{partialSerialNumber}", selectedEnvoy.Serial_Number.Substring(selectedEnvoy.Serial_Number.Length - 6));

					// The alert variant depends on whether the device can open Wi-Fi settings;
					// both variants route their answer to HandleNoNetworkNotice.
					if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
					{
						ToolkitAlerts.DisplayAlertWithId("WifiRequiredUseSpecificEnvoyAPMode", HandleNoNetworkNotice, args);
					}
					else
					{
						ToolkitAlerts.DisplayAlertWithId("WifiRequiredUseSpecificEnvoyAPModeNoSettings", HandleNoNetworkNotice, args);
					}
				}

				else
				{
					// Closes the master menu so the help page is pushed over the detail page
					// rather than behind an open menu.
					Configuration.Instance.masterPage.IsPresented = false;
					await navigation.PushAsync(new ApModeHelpPage());
				}
				

				return;
			}

			// Connected by AP mode to some other envoy means the selected one cannot be reached,
			// so the user is told and no search starts.
			if (Configuration.Instance.IsConnectedViaAPMode() && !Configuration.Instance.IsConnectedViaAPModeToThisEnvoy(selectedEnvoy.Serial_Number))
			{
				ToolkitAlerts.DisplayAlertWithId("DifferentEnvoy");
				return;
			}

			// Reset so the previous search's match does not block this one, and so
			// startDisplaySearching does not skip pushing the page.
			envoyFound = false;
			searching = false;

			await startDisplaySearching ();

			// Quick try: a stored IP is probed right away with the same serial check as
			// ipAddressEntered, alongside any discovery that the page starts.
			if (!string.IsNullOrWhiteSpace(selectedEnvoy.IP_Address))
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "** Quicktry ip = " + selectedEnvoy.IP_Address);

				JalnevelEnvoy envoyInfo = new JalnevelEnvoy(selectedEnvoy.IP_Address);

				await envoyInfo.GetEnvoyInformation();
				if (envoyInfo.Serial_Number != null 
					&& envoyInfo.Serial_Number.Equals (selectedEnvoy.Serial_Number)
					&& !envoyFound)
				{
					PopulateEnvoys(envoyInfo);
				}
			}
		}


        /// <summary>
        /// Hands PopulateEnvoys to the platform discovery service as its result callback. Any
        /// exception when starting discovery ends the search through SearchEndedAndEnvoyNotFound.
        /// </summary>
        private async Task StartEnvoyDiscovery()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StartEnvoyDiscovery invoked");

            try
            {
                DependencyService.Get<INetworkServices>().DiscoverEnvoys(PopulateEnvoys);
			}
            catch (WebException e)
            {
                // WebException and other exceptions end the same way; the general case also logs
                // the stack trace.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StartEnvoyDiscovery WebException:: " + e.Message);
                await SearchEndedAndEnvoyNotFound();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StartEnvoyDiscovery Exception:: " + e.Message);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StartEnvoyDiscovery Exception Trace:: " + e.StackTrace);
                await SearchEndedAndEnvoyNotFound();
            }
            
        }

        /// <summary>
        /// Exceptions are caught and logged so this can be called from every exit path, including
        /// when discovery was never started.
        /// </summary>
        public void StopEnvoyDiscovery()
        {
            try
            {
				DependencyService.Get<INetworkServices>().StopEnvoysDiscovery();
			} catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StopEnvoyDiscovery Exception message = " + e.Message);
            }
            
        }

        /// <summary>
        /// Receives envoys from discovery, the quick-try probe and typed IPs, possibly more than
        /// once and from different callers. It is async void, so callers cannot await the
        /// connection it starts.
        /// </summary>
        private async void PopulateEnvoys(JalnevelEnvoy envoy)
        {
             bool timeToConnectToThisEnvoy = false;

			// The check-and-set of envoyFound happens inside the lock so only the first matching
			// envoy proceeds. The awaited connection work sits outside it because C# does not
			// allow await inside a lock statement.
			lock (_locker)
			{
                if (envoyFound)
                {
                    return;
                }
                
                // String == compares the text of the serials; non-matching envoys leave envoyFound
                // false and the search continues.
                if (envoy.Serial_Number == selectedEnvoy.Serial_Number)
				{
					envoyFound = true;
                    timeToConnectToThisEnvoy = true;
                    // Dereferenced without a null check, so this assumes startDisplaySearching has
                    // already created the page.
                    searchPage.stopTimingToShowAPModeAlert();
				}
			}

            if (timeToConnectToThisEnvoy)
            {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Found IT!");
				// Only the IP of the found envoy is taken; selectedEnvoy keeps its own other data
				// until ConnectToEnvoy refreshes it.
				selectedEnvoy.IP_Address = envoy.IP_Address;
				StopEnvoyDiscovery();
                await ConnectToEnvoy(true);
            }

		}

		/// <summary>
		/// Shows the not-found alert and closes the page only while a search is marked active, so a
		/// late failure after the user left the page stays silent.
		/// </summary>
		public async Task SearchEndedAndEnvoyNotFound()
	    {
		    if (searching)
			{
			    ToolkitAlerts.DisplayAlertWithId("EnvoyNotFound");
			    await stopDisplaySearching();
		    }
		}



	    /// <summary>
	    /// Used when the update is only available for download. Every path where the user agrees
	    /// sets cancelAction as well, so the connection stops after the instructions are shown.
	    /// Trace: forced with OK shows instructions and cancels; forced with another answer
	    /// cancels; not forced with OK shows instructions and cancels; not forced with another
	    /// answer lets the connection continue.
	    /// </summary>
	    private async Task<UserActions> askUserIfHeWantsToDownloadUpdateNow(bool forcedUpdate)
		{
			UserActions actionsBasedOnUpdate = new UserActions();

			bool showUserDownloadInstructions = false;

			if (!forcedUpdate)
			{
				// If our update isn't forced, then see if we're connected with cellular and how much of a
				// presence that cellular connection has on the system. We do this because the app may
				// be performing functions that rely on adequate compatibility between itself and the
				// envoy.
				if (selectedEnvoy.AskUserIfEnvoyUsesCellularForForcedUpgrade())
				{
					// Cellular check: OK turns a normal update into a forced one; any other answer
					// keeps it non-forced.
					int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateCellularCheck");
					if (answer == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
					{
						forcedUpdate = true;
					}
					else
					{
						forcedUpdate = false;
					}

				}
			}

			// Now we have confirmed that we're doing a download choice.
			if (forcedUpdate)
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateDownloadRequired");
				if (answer == (int) TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					showUserDownloadInstructions = true;
					actionsBasedOnUpdate.cancelAction = true;
				}
				else
				{
					actionsBasedOnUpdate.cancelAction = true;
				}
			}

			else
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateDownloadAvailable");
				if (answer == (int) TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					showUserDownloadInstructions = true;
					actionsBasedOnUpdate.cancelAction = true;
				}
			}


			// Instructions are shown only after a positive answer, so a declined forced update
			// cancels without them.
			if (showUserDownloadInstructions)
			{
				// If we're in some state where we're showing them instructions of how to download (note the word *some* above for usage of CELLULAR)
				// then show them the instructions on downloading.
				await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateDownloadInstructions");
			}

			// cancelAction is the only flag set here; updateEnvoy stays false.
			return actionsBasedOnUpdate;
		}

		/// <summary>
		/// Used when the update can be pushed to the envoy now. Forced: OK sets updateEnvoy, any
		/// other answer sets cancelAction. Not forced: OK sets updateEnvoy, any other answer leaves
		/// both flags false, so the connection continues without updating.
		/// </summary>
		private async Task<UserActions> askUserIfHeWantsToUpdateNow(bool forcedUpdate)
		{

			UserActions actionsBasedOnUpdate = new UserActions();

			if (!forcedUpdate)
			{
				// If our update isn't forced, then see if we're connected with cellular and how much of a
				// presence that cellular connection has on the system. We do this because the app may
				// be performing functions that rely on adequate compatibility between itself and the
				// envoy.
				if (selectedEnvoy.AskUserIfEnvoyUsesCellularForForcedUpgrade())
				{
					// Same cellular question as the download variant: OK makes the update forced.
					int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateCellularCheck");
					if (answer == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
					{
						forcedUpdate = true;
					}
					else
					{
						forcedUpdate = false;
					}

				}
			}

			// Now we have confirmed that we're doing a normal update choice.
			if (forcedUpdate)
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateRequired");
				if (answer == (int) TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					actionsBasedOnUpdate.updateEnvoy = true;
				}
				else
				{
					actionsBasedOnUpdate.cancelAction = true;
				}
			}
			else
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateAvailable");
				if (answer == (int) TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					actionsBasedOnUpdate.updateEnvoy = true;
				}
			}

			return actionsBasedOnUpdate;
		}


		/// <summary>
		/// Returns true when the connection should stop. Cellular users who answer OK are told the
		/// update is still downloading and are stopped without the second question; everyone else
		/// sees EnvoyUpdateDownloading, where any answer other than OK stops the connection.
		/// </summary>
		private async Task<bool> askUserIfHeWantsToConnectDuringDownload()
	    {
			bool userCancelled = false;

			// At this point either the update download is in progress or we now have it downloaded (we're only called for those cases)
			// If the user is connected with cellular, they won't likely want us to try to connect and CHECK the condition of the envoy.
			// Instead they'll want to let it update with WiFi.
			if (selectedEnvoy.AskUserIfEnvoyUsesCellularForForcedUpgrade())
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateCellularCheck");
				if (answer == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateRequiredButDownloading");
					userCancelled = true;
				}
			}

			if (!userCancelled)
			{
				int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateDownloading");
				if (answer != (int) TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
				{
					userCancelled = true;
				}
			}

			return userCancelled;
		}

		/// <summary>
		/// Both flags start false. updateEnvoy starts the on-device update; cancelAction stops the
		/// connection; both false means the connection continues with no update.
		/// </summary>
		private class UserActions
		{
			public bool updateEnvoy;
			public bool cancelAction;

			public UserActions ()
			{
				updateEnvoy = false;
				cancelAction = false;
			}
		}

        // allowedToAskAboutFakekEnvoy - when set, the user may be offered the fake envoy instead of the real one.
		public async Task ConnectToEnvoy(bool allowedToAskAboutFakekEnvoy, bool fromEnvoyMobileConnectView = false, Page pageToRemoveOnConnect = null)
		{
            // 1 - they click a system summary tile, we come to this spot first, we start
            // master page search OR
            // 2 - master page is already searching, we skip the first begin invocation, standard connection flow with already living
            // search page running.
            if (fromEnvoyMobileConnectView)
            {
                // begin the search based route
                await startDisplaySearching(false);
            }

            // PopulateEnvoys passes true, so a discovered envoy can still be swapped for the fake
            // one; FindEnvoyIP's fake path passes false because the choice was already made there.
            if (allowedToAskAboutFakekEnvoy)
            {
	            // Cleared first so a fake choice from an earlier connection does not carry over;
	            // only the third button below sets it again.
	            selectedEnvoy.isFakeEnvoy = false;

	            if (Configuration.Instance.UseFakeEnvoy() && !Configuration.Instance.IsConnectedViaAPMode())
	            {
		            Dictionary<string, string> args = new Dictionary<string, string>();
		            string fakeEnvoyInfo = Configuration.Instance.FakeEnvoyIP() + ":" + Configuration.Instance.FakeEnvoyPort();
		            args.Add("%{fakeEnvoyInfo}", fakeEnvoyInfo);

		            // OK closes the search and abandons the connection, the third button retargets
		            // the fake envoy's IP, and any other answer continues with the real envoy.
		            int ans = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyConnectBackboneServerInstead", args);
		            if (ans == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
		            {
			            await stopDisplaySearching();
			            return;
		            }
		            else if (ans == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK_THIRD_BUTTON)
		            {
			            selectedEnvoy.IP_Address = Configuration.Instance.FakeEnvoyIP();
			            selectedEnvoy.isFakeEnvoy = true;
			            selectedEnvoy.Comm_Envoy = false;

						searching = true;
		            }

	            }
            }

            // A non-OK response ends the flow. The alert is shown only while searching, but the
            // page is closed either way.
            EnvoyResponse response = await selectedEnvoy.GetEnvoyInformation(true);
			if (response != EnvoyResponse.OK)
			{
				if (searching)
				{
					await Utility.DisplayEnvoyResponseAlert(response);
				}
				await stopDisplaySearching();
				return;
			}

			// Now look up whether this envoy is already registered in the local db.
			JalnevelEnvoy registeredEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(selectedEnvoy.Serial_Number);

			// An EnvoyId other than UNDEFINED means the serial is already stored. The newly found
			// IP and fake flag are copied onto the stored record, it is refreshed, and it replaces
			// selectedEnvoy, so later steps use the stored ids.
			if (registeredEnvoy.EnvoyId != (int)DB_INDEX.UNDEFINED)
			{
				registeredEnvoy.IP_Address = selectedEnvoy.IP_Address;
				if (selectedEnvoy.isFakeEnvoy) {
					registeredEnvoy.isFakeEnvoy = true;
				}

				await registeredEnvoy.GetEnvoyInformation();
				selectedEnvoy = registeredEnvoy;
				// AddOrUpdateEnvoyInDb returns the envoy's id, which is written back so an envoy
				// stored for the first time also gets a real id.
				selectedEnvoy.EnvoyId = Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(selectedEnvoy);
			}
			else
			{
				// we don't know this envoy yet, so we update the DB to indicate exactly what we know.
				selectedEnvoy.EnvoyId = Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(selectedEnvoy);
			}

            // Shut down the prompting that we're searching for the app ...
            if (searchPage != null) {
                // Stops the timer that would otherwise show the AP-mode help alert while
                // connection work continues.
                searchPage.stopTimingToShowAPModeAlert();
            }

            // Confirm this Envoy is acceptable for operation by this app. Some site's envoys can't talk to our backbone,
            // in this case, we reject that envoy and halt.
            if (selectedEnvoy.canConnectToBackbone() == false)
            {
                // An envoy that cannot reach the backbone ends the flow here, before discovery is
                // stopped or the record saved again.
                await stopDisplaySearching ();
                return;
            }

            // Discovery is stopped and the record saved again after selectedEnvoy may have been
            // replaced by the stored record above.
            StopEnvoyDiscovery();
            Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(selectedEnvoy);

            // update inverter count.
            inverterCount = selectedEnvoy.ArrayScannedInverters();

            if (searching)
            {
                // ConnectToEnvoyViewModel instances refuse CE envoys: the page is closed and a
                // CECannotConnect alert names the serial.
                if (selectedEnvoy.Comm_Envoy == true && this is ConnectToEnvoyViewModel)
                {
                    await stopDisplaySearching();
                    var data = new Dictionary<string, string>();
                    data.Add("%{serialNumber}", selectedEnvoy.Serial_Number);
                    ToolkitAlerts.DisplayAlertWithId("CECannotConnect", data);

                    return;
                }

                // Start page - add a Comm Evoy that's 'filled in' in some way.
                if (selectedEnvoy.Comm_Envoy == true)
                {
                    // populate a System Overview from the local data we've accumulated ...
                    Configuration.Instance.currentListViewContext.systemOverviewModel.UpdateSytemDetails();
                    // After the refresh, any non-CE envoy in the current system's list makes the
                    // system incompatible with a CE, and the connection stops with an alert whose
                    // answer goes to the subclass handler.
                    List<JalnevelEnvoy> tNormalEnvoyList = Configuration.Instance.currentListViewContext.systemOverviewModel.EnvoyList;

                    bool containsBaseEnvoy = false;
                    foreach (JalnevelEnvoy thisEnvoy in tNormalEnvoyList)
                    {
                        if (thisEnvoy.Comm_Envoy == false)
                        {
                            containsBaseEnvoy = true;
                            break;
                        }
                    }

                    // do not allow this ....
                    if (containsBaseEnvoy)
                    {
                        Dictionary<string, string> data2 = new Dictionary<string, string>();
                        data2.Add("%{serialNumber}", selectedEnvoy.Serial_Number);

                        await stopDisplaySearching();
                        ToolkitAlerts.DisplayAlertWithId("CEIncompatibleWithSystem", ConnectEnvoyBaseViewModel_HandleNotice, data2);
                        return;
                    }
                    else if (inverterCount == 0)
                    {
                        // A CE with no scanned microinverters cannot continue; the subclass's
                        // error handler receives the alert answer.
                        await stopDisplaySearching();
                        ToolkitAlerts.DisplayAlertWithId("CENoScannedMicroinverters", ConnectEnvoyBaseViewModel_HandleError);
                        return;
                    }

                    // Here we setup the currently linked site to be a CE.
                    JalnevelSystem newSystem = Configuration.Instance.currentListViewContext.systemInfo.System;
                    // Marks the current system as CE, saves it, then reloads systemInfo from the
                    // database so the context holds the saved state.
                    newSystem.Is_a_CE_System = true;
                    Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(newSystem);
                    Configuration.Instance.currentListViewContext.systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(newSystem.SystemId);
                    
                    // Fills the inverter comparison lists that CompleteConnectionToEnvoy's CE
                    // routing reads; a failed provisioning fetch stops the connection.
                    if ( await ExaminingReceivedData () == false)
                    {
                        await stopDisplaySearching();
                        ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnvoy");
                        return;
                    }
                }

                // Defaults to true so non-CE envoys skip the acknowledgement check.
                bool continueProcessing = true;
                if (selectedEnvoy.Comm_Envoy == true)
                {
                    // For CE, If we have a transient data situation, notify the user and halt.
					continueProcessing = await Utility.HandleCheckForCEAcknowledgement();
				}

                if (!continueProcessing)
                {
                    await stopDisplaySearching();
                    return;
                }
                else
                {
                    // Stop attempting to find Envoys!
                    if ( searching )
                    {
                        // people who want help to find a microinverter serial number after they've set everything up ... start
                        // a microinverter preconnect scan-to-find-the-envoy.
                        if (Configuration.Instance.GetPrescanSupported() && selectedEnvoy.EnvoyId != (int) DB_INDEX.UNDEFINED && selectedEnvoy.SystemId == (int) DB_INDEX.UNDEFINED)
                        {
                            // The prescan offer appears only when prescan is supported and the
                            // envoy is stored but not yet linked to a system. Accepting pushes the
                            // prescan page with this view model and returns without running the
                            // rest of the connection here.
                            if (await ToolkitAlerts.DisplayAlertWithIdAsync("PreconnectScanMicrosOnly") ==
                                (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
                            {
                                await navigation.PushAsync(new PreconnectScanPage(selectedEnvoy, this));
                                return;
                            }
                        }

                        // Queued on the main thread rather than awaited, so ConnectToEnvoy returns
                        // before CompleteConnectionToEnvoy runs and does not see its exceptions.
                        Device.BeginInvokeOnMainThread(ame);
                    }
					
                }
            }
        }

        public async Task CompleteConnectionToEnvoy(Boolean recheckConnectionToEnvoy = false)
        {
            // In the case we come from the preconnect scan page, we need to do this.
            if (recheckConnectionToEnvoy)
            {
                // With recheckConnectionToEnvoy set, the envoy is queried again first; a non-OK
                // response ends the flow the same way as in ConnectToEnvoy.
                EnvoyResponse response = await selectedEnvoy.GetEnvoyInformation(false, true);
                if (response != EnvoyResponse.OK)
                {
                    if (searching)
                    {
                        await Utility.DisplayEnvoyResponseAlert(response);
                    }
                    await stopDisplaySearching();
                    return;
                }
            }

            // When a site summary tile is selected and the user appears too early (before the update fetch is finished), we
            // wait up to three seconds for it to finish (it's a multi-threaded call and we're on the main thread). 
            DateTime endTime = DateTime.Now.AddSeconds(3);
            // The loop polls once a second and leaves as soon as the state is no longer
            // CheckingForUpdates or the clock passes endTime. Trace: with the check still running
            // it waits at about 0, 1 and 2 seconds and breaks at the first check after about 3
            // seconds.
            while (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.CheckingForUpdates )
            {
                if (DateTime.Now > endTime)
                {
                    break;
                }
                // sleeping for a second at a time is an irksome thing to do on our main/ui thread, but unlikely to be a very heavy biter on time at all here.
                await Task.Delay(1000);
            }

            // Security-package path: it sets up XAPI, uploads the security files and runs the
            // pre-upgrade script. Failures are only logged, the label is restored and the
            // connection goes on to the firmware checks below.
            if (EnvoySoftwareUpdate.Instance.IsEnvoySecurityPackageOutOfDate(selectedEnvoy))
            {
                // Uses searchPage directly, so this path assumes a searching page was created
                // earlier in the flow.
                searchPage.searchingLabel.Text = JalnevelLocalization.GetLocalizedString("FirmwareUpdateLabel");

                bool mustDoFullyEncryptedUpdate;
                bool encryptedUpdateOk;
                bool updateIsCritical;
                bool encryptedPreupdateScriptUseOk;
                bool updatePossible;

                updatePossible = EnvoySoftwareUpdate.Instance.determineTypeOfUpdate(out mustDoFullyEncryptedUpdate, out encryptedUpdateOk, out updateIsCritical, out encryptedPreupdateScriptUseOk) ;

                if (updatePossible)
                {
                    // A token source with no UI attached, so nothing on screen can cancel this
                    // security upload.
                    CancellationTokenSource cancelUploadTokenSource = new CancellationTokenSource();

                    // Here the function will setup the xapi feature and whether or not the unencrypted script is going to
                    // be usable.
                    UploadState status = await SetupXapi(selectedEnvoy, updatePossible, mustDoFullyEncryptedUpdate, updateIsCritical,
                        encryptedPreupdateScriptUseOk, cancelUploadTokenSource);


                    if (status == UploadState.Success)
                    {
                        status = await EnvoySoftwareUpdate.Instance.UploadSecurityFilesToEnvoy(selectedEnvoy, true, cancelUploadTokenSource);

                        if (status == UploadState.Success)
                        {
                            // The security script can run in any case, it's an unencrypted script.
                            bool scriptRanOk = await EnvoySoftwareUpdate.Instance.InvokePreupgradeScript(selectedEnvoy);
                            if (scriptRanOk == false)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Security script, failed to run!");
                            }
                        }
                    }
                }

                // Restores the searching text whether or not any upload step succeeded.
                searchPage.searchingLabel.Text = JalnevelLocalization.GetLocalizedString("SearchingEnvoyLabel");
            }


            // lets see what kind of update we're looking at.
            if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.DownloadingUpdates)
            {
                // This is where we can ask the user if they want to connect while we're downloading.
                if ( await askUserIfHeWantsToConnectDuringDownload() == true)
                {
                    // The helper returned true, meaning the user chose not to connect while the
                    // update downloads.
                    await stopDisplaySearching();
                    return;
                }
            }
            else if (Configuration.Instance.getEnvoyUpdateInEnlighten() && EnvoySoftwareUpdate.Instance.IsEnvoyOutOfDateNew(selectedEnvoy) || EnvoySoftwareUpdate.Instance.IsEnvoyOutOfDateCurrent(selectedEnvoy))
            {
                // The branch condition above reads as (update in Enlighten && out of date against
                // New) || out of date against Current, because && binds tighter than ||. Inside
                // it, an out-of-date Current version gets the on-device update path; otherwise
                // only the New check held, and the user is offered the download.
                if (EnvoySoftwareUpdate.Instance.IsEnvoyOutOfDateCurrent(selectedEnvoy))
                {
                    UserActions actionsBasedOnUpdate = new UserActions();

                    // An upgrade already running on the envoy skips the question and goes straight
                    // to the update steps.
                    if (selectedEnvoy.IsUpgradeInProgress() == true)
                    {
                        actionsBasedOnUpdate.updateEnvoy = true;
					}
                    else
                    {
						// first, is the update of the current envoy update version one which forces the updates immediately to happen?
						bool forceUpdate = false;
						// Any exception while comparing versions leaves forceUpdate false, so the
						// user is asked as for an optional update.
						try
						{
							string currentCriteria = "all";
							Version versionToCompare = EnvoySoftwareUpdate.Instance.EnvoyAppSoftwareVersionInCurrent(selectedEnvoy.Part_Number);
							forceUpdate = AppVersionChecker.Instance.envoyUpdateShouldBeForced(selectedEnvoy.GetSoftwareVersion(),
																									versionToCompare, 
																									currentCriteria);
						}
						catch
						{

						}
						// A cancel from the helper closes the search and ends the connection;
						// otherwise updateEnvoy decides whether the update page is shown.
						actionsBasedOnUpdate = await askUserIfHeWantsToUpdateNow(forceUpdate);
						if (actionsBasedOnUpdate.cancelAction)
						{
							await stopDisplaySearching();
							return;
						}
	                }

                    if (actionsBasedOnUpdate.updateEnvoy)
                    {
	                    // Device sleep is turned off so the screen does not lock during the long
	                    // upload and upgrade.
	                    DependencyService.Get<ISleepService>().disableSleep();
						envoyUpdatePage = new EnvoyUpdateView ();


	                    // The update page is pushed and the search page removed beneath it, so
	                    // going back skips the search page; stopDisplaySearching later pops this
	                    // update page itself.
	                    await navigation.PushAsync (envoyUpdatePage);

	                    if (navigation.NavigationStack.Contains (searchPage))
	                    {
		                    navigation.RemovePage (searchPage);
	                    }

                        bool mustDoFullyEncryptedUpdate;
                        bool encryptedUpdateOk;
                        bool updateIsCritical;
                        bool encryptedPreupdateScriptUseOk;
                        bool updatePossible;


                        updatePossible = EnvoySoftwareUpdate.Instance.determineTypeOfUpdate(out mustDoFullyEncryptedUpdate, out encryptedUpdateOk, out updateIsCritical, out encryptedPreupdateScriptUseOk);


						// Uses the update page's token source, so the user's cancel on that page
						// can stop the XAPI setup and the bundle upload.
						UploadState status = await SetupXapi ( 
                                                             selectedEnvoy,
                                                             updatePossible,
                                                             mustDoFullyEncryptedUpdate,
                                                             updateIsCritical,
                                                             encryptedPreupdateScriptUseOk,
                                                             envoyUpdatePage.cancelUploadTokenSource);

                        // If it's a fully encrypted update or an encrypted update is allowed, we use the encrypted script.
                        bool useEncryptedUploadScriptAlso = mustDoFullyEncryptedUpdate || encryptedUpdateOk ? true : false;
                        

                        // A cancel requested during setup overrides whatever status SetupXapi
                        // returned, so the bundle is not uploaded.
                        if ( envoyUpdatePage.cancelUploadTokenSource.IsCancellationRequested )
                        {
							status = UploadState.Canceled;
	                    }

						// Now, if status is success, we upload the bundle.
						if (status == UploadState.Success)
						{
							// The bundle is uploaded only after setup succeeded; the update page
							// is passed so the upload can report to it.
							status = await EnvoySoftwareUpdate.Instance.UploadFilesToEnvoy(selectedEnvoy,
								useEncryptedUploadScriptAlso,
								envoyUpdatePage,
								envoyUpdatePage.cancelUploadTokenSource);
						}

						// *OR* if status was set in the SetupXapi, we report that below.
						switch (status)
	                    {
		                    // Cancel returns at once: no alert, and the update page stays on the
		                    // stack.
		                    case UploadState.Canceled:
			                    return;
		                    case UploadState.Failed:
			                    await ToolkitAlerts.DisplayAlertWithIdAsync("UpdateFailed");
			                    break;
		                    case UploadState.Success:
			                    envoyUpdatePage.updateStatusToUpgradeStarted();
			                    // Runs only after a successful upload; the page is first switched
			                    // to its upgrade-started state.
			                    UpgradeState upgradeResponse = await EnvoySoftwareUpdate.Instance.UpgradeEnvoy(selectedEnvoy,
				                    mustDoFullyEncryptedUpdate);

		                        // Waits out any device sleep before reacting to the upgrade
		                        // result.
		                        await Utility.waitWhileAsleep();


								switch (upgradeResponse)
			                    {
									// An upgrade still in progress returns with the update page
									// left on screen.
									case UpgradeState.In_Progress:
										return;
				                case UpgradeState.Success:
					                await ToolkitAlerts.DisplayAlertWithIdAsync("UpdateSuccessful");
					                break;
				                case UpgradeState.Failed_With_Response:
					                await ToolkitAlerts.DisplayAlertWithIdAsync("UpdateFailed");
					                break;
				                // No response: the navigation bar is restored, the update page
				                // popped, and the timeout alert shown without being awaited.
				                case UpgradeState.Failed_With_No_Response:
					                NavigationPage.SetHasNavigationBar(envoyUpdatePage, true);
					                await navigation.PopAsync();

					                ToolkitAlerts.DisplayAlertWithId("EnvoyUpdateTimeout");
					                return;
			                }

		                    break;
	                    }

                        // Now re enable sleep mode!
						DependencyService.Get<ISleepService>().enableSleep();

					}
				}
				else
                {
					// Reached when only the New version check held: the user is offered a download
					// rather than an on-device update, using the New version for the forced check.
					bool forceUpdate = false;
					try
					{
						string currentCriteria = "all";
						Version versionToCompare = EnvoySoftwareUpdate.Instance.EnvoyAppSoftwareVersionInNew(selectedEnvoy.Part_Number);
						forceUpdate = AppVersionChecker.Instance.envoyUpdateShouldBeForced(selectedEnvoy.GetSoftwareVersion(), versionToCompare, currentCriteria);
					}
					catch
					{

					}

					// In this download helper, any agreement also cancels, so the connection
					// continues only when a non-forced download is declined.
					UserActions actionsBasedOnUpdate = await askUserIfHeWantsToDownloadUpdateNow(forceUpdate);
                    if (actionsBasedOnUpdate.cancelAction)
                    {
                        await stopDisplaySearching();
                        return;
                    }
                }
                // we got new data about the envoy, lets examine it again for RMA/update statuses.
                EnvoyResponse response = await selectedEnvoy.GetEnvoyInformation();
                // The envoy is queried again after the update or prompts, and any non-OK response
                // closes the search and stops here.
                if (response != EnvoyResponse.OK)
                {
                    await stopDisplaySearching();
                    return;
                }
            }

            // Final routing runs only while a search is marked active; otherwise the method ends
            // with no page pushed.
            if (searching)
            {
                if (!selectedEnvoy.Comm_Envoy)
                {
                    // A non-CE envoy that needs a region gets a country and state, either from its
                    // linked system, from a value shared by all systems, or from the user.
                    if (selectedEnvoy.BackboneNeedsRegion())
                    {
                        // The helper receives the two defaults by ref and may fill them; its
                        // result says whether those shared values should be used.
                        bool useStateAndCountryFromTheirSystemAlready = Utility.AllSystemsHaveSameCountryAndState(ref selectedEnvoy.defaultCountryCode, ref selectedEnvoy.defaultStateCode);
                        // A linked system's stored country and state take priority over the shared
                        // values.
                        if (selectedEnvoy.SystemId != (int)DB_INDEX.UNDEFINED)
                        {
                            // If it's a site we're linked with, we take the country and state from that system.
                            JalnevelSystem currentSystem = Configuration.Instance.JalnevelDatabase.GetSystemById((int)selectedEnvoy.SystemId);
                            if (currentSystem != null)
                            {
                                selectedEnvoy.defaultCountryCode =  currentSystem.Country;
                                // The system stores its state as country-dash-region, so only the
                                // region part is kept.
                                selectedEnvoy.defaultStateCode = Utility.RegionFromCountryDashRegion(currentSystem.State);
                            }
                        }
                        else if (!useStateAndCountryFromTheirSystemAlready)
                        {
                            // We don't know what country/region they want, so we ask them.
                            if (await EnvoyCountryRegionView.SelectCountryRegionAsync())
                            {
                                // then we'll apply the settings they made for it.
                                selectedEnvoy.defaultCountryCode = Configuration.Instance.GetDefaultEnvoyCountry();
                                selectedEnvoy.defaultStateCode = Utility.RegionFromCountryDashRegion(Configuration.Instance.GetDefaultEnvoyState());
                            }
                            else
                            {
                                // They didn't confirm where their equipment resides, stop the searching.
                                await stopDisplaySearching();
                                return;
                            }
                        }
                    }

                    // Envoys that aren't simulated go to the provisioning page.
                    if (!selectedEnvoy.isFakeEnvoy)
                    {
                        // After the provisioning page is pushed, the update page is removed if
                        // present, otherwise the search page, so back navigation skips past them.
                        await navigation.PushAsync (new ProvEnvoyDirectView (selectedEnvoy, Configuration.Instance.currentListViewContext));

                        if (navigation.NavigationStack.Contains (envoyUpdatePage))
                        {
                            navigation.RemovePage (envoyUpdatePage);
                        }
                        else if (navigation.NavigationStack.Contains (searchPage))
                        {
                            navigation.RemovePage (searchPage);
                        }
                    }
                    else
                    {
                        // Fake envoys open the local web view, with the system they are linked to
                        // read from the database.
                        JalnevelSystem accessedThroughSystem = Configuration.Instance.JalnevelDatabase.GetSystemById((int)this.selectedEnvoy.SystemId);

                        // Web sessions are deleted only when configuration asks for it and the
                        // envoy supports session ids.
                        if (Configuration.Instance.DeleteSessionsOnConnect() &&  selectedEnvoy.envoySupportsSessionIds())
                        {
                            // Cancel web sessions to facilitate better response times in the local comm webpage.
                            await selectedEnvoy.deleteAllSessions();
                        }

                        EnvoyWebMasterView ewmv = new EnvoyWebMasterView (selectedEnvoy, 0, 0, 0, accessedThroughSystem, this, Configuration.Instance.currentListViewContext);
                        await navigation.PushAsync (ewmv);

                        if (navigation.NavigationStack.Contains (envoyUpdatePage))
                        {
                            navigation.RemovePage (envoyUpdatePage);
                        }
                        else if (navigation.NavigationStack.Contains (searchPage))
                        {
                            navigation.RemovePage (searchPage);
                        }
                    }
                }
                else if (onBothAndVerified.Count != 0 && onlyOnEnvoyAndVerified.Count == 0)
                {
                    // Everything verified on the envoy is known on the device, go straight to provisioning.
                    startNewSite = false;
                    // All verified envoy inverters are already known on the device, so the CE goes
                    // straight to provisioning, and startNewSite is cleared.
                    performProv = true;

                    if (searching)
                    {
                        await navigation.PushAsync (new ProvEnvoyDirectView (selectedEnvoy, Configuration.Instance.currentListViewContext));

                        if (navigation.NavigationStack.Contains (envoyUpdatePage))
                        {
                            navigation.RemovePage (envoyUpdatePage);
                        }
                        else if (navigation.NavigationStack.Contains (searchPage))
                        {
                            navigation.RemovePage (searchPage);
                        }
                    }
                }
                else if (await ToolkitAlerts.DisplayAlertWithIdAsync("CEWhatIsGoingToHappen") == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK)
                {
                    // For any other mix of inverters the user is told what will happen, and the CE
                    // page opens only on OK.
                    await navigation.PushAsync (new CommEnvoyView (selectedEnvoy, this));

                    if (navigation.NavigationStack.Contains (envoyUpdatePage))
                    {
                        navigation.RemovePage (envoyUpdatePage);
                    }
                    else if (navigation.NavigationStack.Contains (searchPage))
                    {
                        navigation.RemovePage (searchPage);
                    }
                }
                else
                {
                    // Declining pops a single page and no connection page is opened.
                    await navigation.PopAsync();
                }
            }
        }

		/// <summary>
		/// Prepares the envoy for an upload and returns Success unless a required stage fails. Each
		/// of its three stages is skipped while an upgrade is already in progress. Stage one probes
		/// for XAPI when an encrypted update or encrypted pre-script is wanted; stage two uploads
		/// and runs the pre-upgrade script, then probes again; stage three initialises XAPI when it
		/// was found. Example: no XAPI, no fully encrypted update, both script flags true leads to
		/// an unencrypted script upload; if XAPI then reports a version, it is initialised.
		/// </summary>
		private async Task<UploadState> SetupXapi(
		    JalnevelEnvoy selectedEnvoy, 
		    bool updatePossible, 
		    bool mustDoFullyEncryptedUpdate, 
		    bool encryptedPreupdateScriptUseOk, 
		    bool unencryptedPreupdateScriptUseOk, 
		    CancellationTokenSource cancelUploadTokenSource)
	    {
            bool xapiAvailable = false;
	        UploadState status = UploadState.Success;

            // With an upgrade already in progress, all stages are skipped and Success is returned
            // unchanged.
            if (selectedEnvoy.IsUpgradeInProgress() == false)
            {
                if (updatePossible == true)
                {
                    if (mustDoFullyEncryptedUpdate || encryptedPreupdateScriptUseOk)
                    {
                        string xapiVersion = await EnvoySoftwareUpdate.Instance.XapiGetApiVersion(selectedEnvoy);

                        if (String.IsNullOrEmpty(xapiVersion))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "XAPI not present, can't use encrypted pre-script.");
                            // Only this local copy changes, so stage two uploads the unencrypted
                            // script instead; the failure below applies only when a fully
                            // encrypted update was required.
                            encryptedPreupdateScriptUseOk = false;

                            if (mustDoFullyEncryptedUpdate == true)
                            {
                                status = UploadState.Failed;

								DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Can't update because Envoy can't accept our encrypted update!!");                                
                            }
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "XAPI available for prescript, version = " + xapiVersion);
                            xapiAvailable = true;
                        }
                    }
                }
                else
                {
                    // An update that is not possible fails straight away and skips the later
                    // stages.
                    status = UploadState.Failed;
                    DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Envoy update not usable?!? Unexpected, get your crap together.");
                }
            }

            if (status == UploadState.Success && selectedEnvoy.IsUpgradeInProgress() == false)
		    {
				if (encryptedPreupdateScriptUseOk == true || unencryptedPreupdateScriptUseOk == true)
		        {
		            // The encrypted flag tells the upload which script to send; a failed or
		            // canceled upload status is returned as is.
		            status = await EnvoySoftwareUpdate.Instance.UploadUpgradeStartScriptToEnvoy(selectedEnvoy, encryptedPreupdateScriptUseOk, cancelUploadTokenSource);
		            if (status == UploadState.Success)
		            {
						bool scriptRanOk = await EnvoySoftwareUpdate.Instance.InvokePreupgradeScript(selectedEnvoy);
		                if (scriptRanOk == false)
		                {
			                status = UploadState.Failed;
		                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Pre-script, failed to run!");
		                }
		                else
		                {
		                    // XAPI is probed again because running the script can install it; its
		                    // absence is fatal only for a fully encrypted update.
		                    string thexsVersion = await EnvoySoftwareUpdate.Instance.XapiGetApiVersion(selectedEnvoy);
		                    if (String.IsNullOrEmpty(thexsVersion))
		                    {
		                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "After pre-script, XAPI not present!!!!");
		                        if (mustDoFullyEncryptedUpdate == true)
		                        {
			                        status = UploadState.Failed;
		                        }
                            }
		                    else
		                    {
		                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "After pre-script, XAPI set to " + thexsVersion);
		                        xapiAvailable = true;
		                    }
		                }
		            }
		        }
            }

	        // XAPI is initialised only when a probe found it and every earlier stage succeeded; a
	        // failed init fails the whole setup.
	        if ( status == UploadState.Success && xapiAvailable == true && selectedEnvoy.IsUpgradeInProgress() == false )
	        {
	            bool xapiInited = await EnvoySoftwareUpdate.Instance.XapiInit(selectedEnvoy);
	            if (xapiInited == false)
	            {
		            status = UploadState.Failed;
                }
	        }

            return status;
        }
        
	    /// <summary>
	    /// Compares inverters on the envoy with those stored on the device and fills the five
	    /// lists. Test mode needs both test sets to be non-null; with only one of them, the real
	    /// provisioning data is fetched. Returns false on the "FAILED" result or on any exception,
	    /// in which case the lists may be partly filled.
	    /// </summary>
	    public async Task<bool> ExaminingReceivedData(HashSet<JalnevelInverter> testAllInvertersOnEnvoy = null, HashSet<JalnevelInverter> testAllInvertersOnDevice = null)
	    {
		    try
		    {
			    // Lists and sets are cleared first so results from an earlier envoy or call never
			    // mix in.
			    onlyOnDevice.Clear();
			    onlyOnEnvoyAndUnverified.Clear();
			    onlyOnEnvoyAndVerified.Clear();
			    onBothAndUnverified.Clear();
			    onBothAndVerified.Clear();
			    AllInvertersOnEnvoy.Clear();
			    AllInvertersOnDevice.Clear();

			    // First we get the contents/linked microinverters for this envoy. It could be none at all.
				bool ok;
			    string data;

			    // Remember, tests get to indicate their own population ...
			    if (testAllInvertersOnEnvoy != null && testAllInvertersOnDevice != null)
			    {
					// Stands in for the report text only so the "FAILED" check passes in test
					// mode.
					data = "{}";
			    }
			    else
			    {
					data = await selectedEnvoy.getProvisioning ();
			    }

			    if (data != "FAILED")
			    {
				    if (testAllInvertersOnEnvoy != null && testAllInvertersOnDevice != null)
				    {
					    // populate from the arg lists if not null, this is for testing file loads and not attempting to run them through the provision/on BE.
					    AllInvertersOnEnvoy = testAllInvertersOnEnvoy;
					    // The caller's sets are assigned, not copied, so the next call's Clear
					    // empties the caller's sets too.
					    AllInvertersOnDevice = testAllInvertersOnDevice;
				    }
				    else
				    {
					    // Inverters on the device come from the local database by this envoy's id,
					    // while those on the envoy come from the deserialized provisioning report.
					    ProvisionReport reportData = JsonConvert.DeserializeObject<ProvisionReport>(data);

							// Let's get the inverters for this envoy!
						    AllInvertersOnDevice = new HashSet<JalnevelInverter>(Configuration.Instance.JalnevelDatabase.GetInvertersFromDbForEnvoyId(selectedEnvoy.EnvoyId));

						    // A report with no dev_types leaves the envoy set empty, so every
						    // device inverter ends up in onlyOnDevice.
						    if (reportData.dev_types != null)
						    {
							    for (int i = 0; i < reportData.dev_types.Count; i++)
							    {
								    // Only entries with dev_type "1" are read; each serial entry
								    // becomes a new inverter carrying just its serial and admin
								    // state.
								    if (reportData.dev_types[i].dev_type.Equals ("1"))
								    {
									    for (int j = 0; j < reportData.dev_types[i].part_nums.Count; j++)
									    {
										    for (int k = 0; k < reportData.dev_types[i].part_nums[j].serial_nums.Count; k++)
										    {
											    JalnevelInverter inverter = new JalnevelInverter ();
											    inverter.Serial_Number = reportData.dev_types[i].part_nums[j].serial_nums[k].sn;
											    inverter.Admin_State = reportData.dev_types[i].part_nums[j].serial_nums[k].admin_state;
											    AllInvertersOnEnvoy.Add (inverter);
										    }
									    }
								    }
							    }
						    }
					    }

					// Except and Intersect match inverters through JalnevelInverter's own
					// equality, not by reference. Example: device {A, B} and envoy {B, C} give
					// onlyOnDevice = [A], onBoth = [B], and onlyOnEnvoy = [C]. C then goes to
					// Verified or Unverified by its Admin_State.
					onlyOnDevice = AllInvertersOnDevice.Except(AllInvertersOnEnvoy).ToList();

				    // The Except result is split by Admin_State: equal to STATUS_PROVISIONED goes
				    // to Verified, anything else to Unverified.
				    onlyOnEnvoyAndVerified = AllInvertersOnEnvoy.Except(AllInvertersOnDevice).ToList().Where
					    (inverter => inverter.Admin_State.Equals((int)DB_INDEX.STATUS_PROVISIONED)).ToList();

				    onlyOnEnvoyAndUnverified = AllInvertersOnEnvoy.Except(AllInvertersOnDevice).ToList().Where
					    (inverter => !inverter.Admin_State.Equals((int)DB_INDEX.STATUS_PROVISIONED)).ToList();

				    // Intersect returns the elements of its first sequence, so the onBoth lists
				    // hold the envoy's copies and are split by the envoy's Admin_State, not the
				    // stored one.
				    onBothAndVerified = AllInvertersOnEnvoy.Intersect(AllInvertersOnDevice).ToList().Where
					    (inverter => inverter.Admin_State.Equals((int)DB_INDEX.STATUS_PROVISIONED)).ToList();

				    onBothAndUnverified = AllInvertersOnEnvoy.Intersect(AllInvertersOnDevice).ToList().Where
					    (inverter => !inverter.Admin_State.Equals((int)DB_INDEX.STATUS_PROVISIONED)).ToList();

				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllInvertersOnDevice count::" + AllInvertersOnDevice.Count.ToString());
				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllInvertersOnEnvoy count::" + AllInvertersOnEnvoy.Count.ToString());
				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnDevice count::" + onlyOnDevice.Count.ToString());

				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnEnvoyAndVerified count::" + onlyOnEnvoyAndVerified.Count.ToString());
				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnEnvoyAndUnverified count::" + onlyOnEnvoyAndUnverified.Count.ToString());

				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onBothAndVerified count::" + onBothAndVerified.Count.ToString());
				    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onBothAndUnverified count::" + onBothAndUnverified.Count.ToString());

				    // Reached only when a report string other than "FAILED" was processed without
				    // an exception.
				    ok = true;
			    }
			    else
			    {
				    ok = false;
			    }

			    return ok;
		    }
		    catch (Exception e)
		    {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExaminingReceivedData exception::" + e.Message);
			    return false;
		    }
	    }



        /// <summary>
        /// Receives the answer to the CENoScannedMicroinverters alert shown by ConnectToEnvoy.
        /// </summary>
        public abstract void ConnectEnvoyBaseViewModel_HandleError(int answer);

        /// <summary>
        /// Receives the answer to the CEIncompatibleWithSystem alert shown when a CE joins a system
        /// that has a non-CE envoy.
        /// </summary>
        public abstract void ConnectEnvoyBaseViewModel_HandleNotice(int answer);
    }

}
