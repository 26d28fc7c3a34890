/*
 * Resets the selected envoy to a new site, then moves the user on or back. StartResettingEnvoy
 * runs the steps in order. It refreshes envoy info and unselects the TPM profile when
 * _4_OrLaterRelease is false. It sends start-new-site with up to three tries, then polls until the
 * envoy is available or a deadline passes. It restores the stored profile id and hands off to
 * startWrapUp. sequenceAborted is the shared state: once set, each helper returns an empty string
 * without calling the envoy, and startWrapUp takes its failure path.
 */
using System;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
	public class CommEnvoyViewModel : BaseViewModel
	{
		private int WAIT_INTERVAL_IN_SECONDS = 5;                   // Every 5 seconds query inverters
		/// <summary>
		/// Waited once before the first poll; it counts against the total wait because untilDate is
		/// fixed before this delay starts.
		/// </summary>
		private int INITIAL_DELAY_IN_SECONDS = 100;
		/// <summary>
		/// Waited after polling ends, whether or not the envoy came back.
		/// </summary>
		private int FINAL_DELAY_IN_SECONDS = 10;
		/// <summary>
		/// Deadline used when _4_OrLaterRelease is false; when it is true the 400-second value
		/// below applies instead.
		/// </summary>
		private int TOTAL_MAX_WAIT_TIME_IN_SECONDS = 300;           //  5*60 so if for 5 minutes after start command
																	// was accepted site is not up stop testing
		private int TOTAL_MAX_WAIT_TIME_IN_SECS_FOR_4_0 = 400;

		internal CommEnvoyView commEnvoyView;

		private JalnevelEnvoy selectedEnvoy;

		/// <summary>
		/// Read once when the view model is built, so GetProfileIdForSystem sees the system that
		/// was current then, not a later selection.
		/// </summary>
		private JalnevelSystem currentSystem = Configuration.Instance.currentListViewContext.systemInfo.System;

		/// <summary>
		/// Set when every start-new-site try fails, when the envoy is not available by the
		/// deadline, or when an exception escapes StartResettingEnvoy; nothing here clears it.
		/// </summary>
		private bool sequenceAborted;



		public CommEnvoyViewModel(CommEnvoyView commEnvoyView, JalnevelEnvoy selectedEnvoy)
		{
			this.commEnvoyView = commEnvoyView;
			this.selectedEnvoy = selectedEnvoy;
		}

		/// <summary>
		/// Returns 0 when there is no report data, or when the profile id is empty; 0 means there
		/// is no profile to restore.
		/// </summary>
		private int GetProfileIdForSystem()
		{
			int currentProfileId = 0;
			if (!string.IsNullOrEmpty(currentSystem.Envoy_Report_Data))
			{
				EnvoyWebJavaInterface.EnvoyReport envoyReportData = Utility.MakeEnvoyReportClassFromJson(currentSystem.Envoy_Report_Data);
				string deployed_profile_id = null;

				string yaml_profile_name = null;

				// More than two tpm's can be underneath an envoy
				// TPM's selected as production and consumption use same profileid?
				if (envoyReportData.tpm_profile != null)
				{
					deployed_profile_id = envoyReportData.tpm_profile.profile_id;
					yaml_profile_name = envoyReportData.tpm_profile.yaml_profile_name;
				}
				if (string.IsNullOrEmpty(deployed_profile_id))
				{
					currentProfileId = 0;
				}
				else
				{
					// Runs only when the profile id is set.
					currentProfileId = int.Parse(deployed_profile_id);
				}
			}
			return currentProfileId;
		}
		private async Task<string> unselectTPMForEnvoy()
		{
			string profileUnselectResponse = string.Empty;
			if (sequenceAborted == false)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "#### Un-select profile ####");
				profileUnselectResponse = await selectedEnvoy.InvokeEnvoyAPI("PUT", Configuration.Instance.CE_PROFILE_UNSELECT_SUFFIX, "{}", true);
			}
			return profileUnselectResponse;
		}
		private async Task<string> startNewSiteForEnvoy()
		{
			string startNewSiteResponse = string.Empty;
			if (sequenceAborted == false)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "#### Send start new site ####");
				startNewSiteResponse = await selectedEnvoy.InvokeEnvoyAPI("PUT", Configuration.Instance.CE_START_NEW_SITE_SUFFIX, "{}", true);

			}
			return startNewSiteResponse;
		}
		private async Task<string> selectTpmProfile()
		{
			string profileSelectResponse = string.Empty;
			if (sequenceAborted == false)
			{
				// calculate here
				int profileIdForCurrentSystem = GetProfileIdForSystem();
				// The restore runs only when the user may view TPM data for this envoy and the
				// report held a non-zero id; otherwise the response stays empty.
				if (selectedEnvoy.userCanViewTPMForEnvoy() && profileIdForCurrentSystem != 0)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " Restoring profile ID" + profileIdForCurrentSystem + " on Envoy " + DateTime.UtcNow.ToString());

					// For id 42 this builds {"profile":{"profile_id":"42"}}; the id is sent as a
					// JSON string, not a number.
					string selectProfileJson = "{\"profile\":{\"profile_id\":\"" + profileIdForCurrentSystem + "\"}}";
					profileSelectResponse = await selectedEnvoy.InvokeEnvoyAPI("PUT", Configuration.Instance.CE_PROFILE_SELECT_SUFFIX, selectProfileJson, true);
				}
			}
			return profileSelectResponse;
		}


		/// <summary>
		/// Callers do not await this method, so StartResettingEnvoy's task can complete while the
		/// alert or navigation is still running.
		/// </summary>
		private async void startWrapUp()
		{
			if (sequenceAborted)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "#### New site setup failed " + DateTime.UtcNow.ToString());
				await ToolkitAlerts.DisplayAlertWithIdAsync("CannotReestablishToEnvoy");

				try
				{
					// A failure to pop is logged and kept inside this async void method instead of
					// escaping it.
					await commEnvoyView.Navigation.PopAsync();
				}
				catch (Exception e)
				{
					sequenceAborted = true;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception While HandleError::" + e.Message);
				}
			}
			else
			{
				await Utility.waitWhileAsleep();
				// Pushing first and removing this page afterwards means Back from the new page
				// skips the reset screen.
				await commEnvoyView.Navigation.PushAsync(new ProvEnvoyDirectView(selectedEnvoy, Configuration.Instance.currentListViewContext));
				commEnvoyView.Navigation.RemovePage(commEnvoyView);
			}
		}

		public async Task StartResettingEnvoy()
		{
			try
			{
				await selectedEnvoy.GetEnvoyInformation(false, false);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyInfo:" + selectedEnvoy);

				if (!selectedEnvoy._4_OrLaterRelease())
				{
					string profileUnselectResponse = await unselectTPMForEnvoy();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProfileUnselectResponse:" + profileUnselectResponse);
				}

				// A try succeeds only when the reply parses to JSON whose message_key is
				// "task.complete". Any other reply waits 5 seconds and tries again, and so does
				// "FAILED". The wait also follows the last try, so three failures add 15 seconds
				// before the abort.
				int retryCount = 3;
				bool startFailed = true;
				for (int retry = 0; retry < retryCount; retry++)
				{
					string startNewSiteResponse = await startNewSiteForEnvoy();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "startNewSiteResponse:" + startNewSiteResponse);

					// first check whether start failed dies for some other reasons, checking below won't capture failed request
					if (startNewSiteResponse.Equals("FAILED"))
					{
						DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Start New Site FAILED");
						await Task.Delay(new TimeSpan(0, 0, 5));
						continue;
					}

					JObject valueStartNewSite = JsonConvert.DeserializeObject<JObject>(startNewSiteResponse);
					if (valueStartNewSite != null && ((string)valueStartNewSite["message_key"] == "task.complete"))
					{
						startFailed = false;
						break;
					}
					else
					{
						DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Start New Site Failed");
						// wait for 5 seconds before next retry
						await Task.Delay(new TimeSpan(0, 0, 5));
						continue;
					}
				}
				if (startFailed)
				{
					sequenceAborted = true;
				}
				if (!sequenceAborted)
				{
					// Example when _4_OrLaterRelease is false: untilDate is the start plus 300
					// seconds. The first 100 go to the initial delay, which leaves about 200
					// seconds of polling at one check per 5 seconds plus the time available()
					// takes, so at most about 40 checks.
					DateTime startDate = System.DateTime.UtcNow;
					int tot_wait_time = (selectedEnvoy._4_OrLaterRelease() ? TOTAL_MAX_WAIT_TIME_IN_SECS_FOR_4_0 : TOTAL_MAX_WAIT_TIME_IN_SECONDS);
					DateTime untilDate = startDate.AddSeconds(tot_wait_time);
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CurrentDate ::" + startDate.ToString());
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CurrentDate2 ::" + untilDate.ToString());
					bool envoyRecovered = false;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "###  Start waiting for new site at " + DateTime.UtcNow.ToString() + "###");
					// Initial delay
					await Task.Delay(new TimeSpan(0, 0, INITIAL_DELAY_IN_SECONDS));
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "#### Finished with initial delay at " + DateTime.UtcNow.ToString() + "###");

					// The body runs at least once even if the deadline passed during the initial
					// delay, and the deadline is checked only after each poll.
					do
					{
						if (!sequenceAborted && !envoyRecovered)
						{
							await Task.Delay(new TimeSpan(0, 0, WAIT_INTERVAL_IN_SECONDS));
							envoyRecovered = await selectedEnvoy.available();
						}
					} while ((untilDate > System.DateTime.UtcNow) && !envoyRecovered);

					await Task.Delay(new TimeSpan(0, 0, FINAL_DELAY_IN_SECONDS));

					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "### After big wait for " + DateTime.UtcNow.Subtract(startDate).TotalSeconds + " " + DateTime.UtcNow.ToString());
					// Reaching the deadline without recovery aborts the sequence. selectTpmProfile
					// then skips the restore and startWrapUp shows the failure alert.
					sequenceAborted = !envoyRecovered;
				}

				// Called on both paths; after an abort it returns an empty string without
				// contacting the envoy.
				string profileSelectResponse = await selectTpmProfile();
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "selectingTPMProfileResponse =" + profileSelectResponse);
				startWrapUp();
			}
			catch (Exception e)
			{
				// Any exception, including one from int.Parse on the stored profile id, aborts the
				// sequence and still runs the failure wrap-up.
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StartResettingEnvoy exception =" + e.Message);
				sequenceAborted = true;
				startWrapUp();
				return;
			}
		}


	}

}
