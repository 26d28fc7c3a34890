/*
 * Synchronises one locally stored system with the remote server by pulling, merging and pushing.
 * InitializeSync loads the system and its envoys. InitiateSync checks login and preconditions.
 * StartSync opens a local database transaction, checks connectivity and each envoy's CE state,
 * then runs SyncCESystem or SyncNormalSystem. The normal path merges system and envoy data, plans
 * per-array actions from timestamps and local flags, asks the user about conflicts, and runs the
 * plans in ordered passes. Stages share instance fields and one CancellationTokenSource: failures
 * call syncCancel, later stages test syncInProgress, and FinishSync commits or rolls back. A
 * static table keyed by system id stops concurrent syncs of one system.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class Sync
	{
		const int CANCEL_INDEX = 2;
		const int REPLACE_ON_ENLIGHTEN = 0;
		const int REPLACE_ON_DEVICE = 1;
		const int RESTORE_TO_ENLIGHTEN = 1;
		const int DELETE_ON_DEVICE = 0;
		/// <summary>
		/// Spacing added by PositionArrays after the farthest already placed array, and again
		/// between each pair of newly placed arrays; see the worked layout example there.
		/// </summary>
		const int MARGIN = 200;

		/// <summary>
		/// Server error codes matched against ErrorResponse.errorCode after a rejected system push
		/// in SyncNormalSystem. Each selects a different alert and placeholder set; any other code
		/// falls through to the generic Unprocessable alert.
		/// </summary>
		const int ENL_ERROR_CODE_DUP_SN = 2;
		const int ENL_ERROR_CODE_INVALID_SN = 4;
		const int ENL_ERROR_CODE_BAD_OWNER = 10;

		/// <summary>
		/// Milliseconds derived from DateTime.Now ticks (ticks divided by 10,000), set when
		/// StartSync begins. FinishSync subtracts it from the same measure only to log how long the
		/// sync took.
		/// </summary>
		long syncStartTime;
		/// <summary>
		/// Result handed to the completion callback. FinishSync sets it to whether the sync was
		/// still uncancelled, and DoneComplete and exitSync branch on it afterwards, so it is only
		/// meaningful once FinishSync has run.
		/// </summary>
		bool syncSuccessful;
		/// <summary>
		/// Last array object rebuilt from server JSON by UseReturnedArrayData. PutArrayToEnlighten
		/// applies the returned timestamps to it, relying on it being the same object just placed
		/// in asmInfo.Array.
		/// </summary>
		JalnevelArray finalArray = null;
		/// <summary>
		/// ACB counterpart of finalArray. UseReturnedAcbArrayData sets it, and
		/// SendAcbArrayToEnlighten uses it for the returned timestamps.
		/// </summary>
		JalnevelAcbArray finalAcbArray = null;

		/// <summary>
		/// Local id of the system being synced, set by InitializeSync. It is the key used in
		/// systemSyncInProgress and the system id given to unassigned devices.
		/// </summary>
		int systemIdToSync;
		JalnevelSystem _localSystem;
		List<JalnevelEnvoy> _localEnvoys = new List<JalnevelEnvoy>();
		
		/// <summary>
		/// True only for a non-CE system that already has a server id but whose
		/// Last_Push_to_Enlighten is still the epoch value. It makes the sync return to the caller
		/// immediately and refreshes timestamps after the first pull.
		/// </summary>
		bool _firstPullOfSystemAlreadyKnownToEnlighten;
		/// <summary>
		/// Shared stop flag for the whole run. syncCancel cancels it, syncInProgress reads it, and
		/// FinishSync disposes it and sets it to null, after which syncInProgress reports false for
		/// good, so an instance does no sync work after FinishSync.
		/// </summary>
		CancellationTokenSource syncAllowedToRun;
		/// <summary>
		/// Decided in InitializeSync. When false, the system push in SyncNormalSystem and envoy
		/// provisioning in PerformEnvoyInvertersSync are skipped, while pulls and array merges
		/// still run.
		/// </summary>
		bool _doFullSync;
		/// <summary>
		/// Pairs of inverter serial and server array id, collected by GetArrayFromEnlighten when an
		/// incoming serial already exists locally. The SyncMergeStart block resets the list and
		/// HandleFinishBlock examines it.
		/// </summary>
		List<Dictionary<string, string>> dupInvSerials;
		/// <summary>
		/// Set when data was skipped (dual serials, duplicate inverters) without cancelling.
		/// FinishSync then shows the incomplete status even though syncSuccessful can still be
		/// true.
		/// </summary>
		bool _isSyncIncomplete;
		SyncFromEnlightenModel syncFromEnlightenModel;
		/// <summary>
		/// Reset to false at the start of every action block. GetArrayFromEnlighten and
		/// GetAcbArrayFromEnlighten set it after renaming a pulled array, and the action block then
		/// turns the Get entry into a Put for the later push pass.
		/// </summary>
		bool _push_to_enlighten;
        /// <summary>
        /// Used only when parsing an ErrorResponse, so absent JSON fields are skipped rather than
        /// written as nulls.
        /// </summary>
        JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Set on a 401 response. When no immediate return was requested, exitSync closes the sync
        /// view with finish(false) only if this is true; otherwise the view stays open.
        /// </summary>
        bool doAutoPop;

		/// <summary>
		/// Together these pick the branch in exitSync. shouldImmediatelyReturnFromSyncVC is raised
		/// during the sync (first pull, deleted system, duplicate run, declined acknowledgement);
		/// returnAfterSync comes from the caller of InitializeSync.
		/// </summary>
		bool shouldImmediatelyReturnFromSyncVC;
		bool returnAfterSync;

		/// <summary>
		/// Callback given to InitiateSync. FinishSync invokes it with syncSuccessful before
		/// releasing the system id from the shared table.
		/// </summary>
		Action<bool> syncCompleteAction;

		/// <summary>
		/// The model may be null, as in the background CE sync started by SyncCESystems; FinishSync
		/// uses ?. on it and exitSync returns early when it is null.
		/// </summary>
		public Sync(SyncFromEnlightenModel syncFromEnlightenModel)
		{
			this.syncFromEnlightenModel = syncFromEnlightenModel;
			this.syncAllowedToRun = new CancellationTokenSource();
			// Cancellation callbacks run synchronously inside Cancel() and only on the first call.
			// The first syncCancel therefore also rolls back the transaction it has just reopened;
			// later syncCancel calls only roll back and reopen.
			this.syncAllowedToRun.Token.Register(() => {
				SyncWasCancelled();
			});
		}

		/// <summary>
		/// Must run before InitiateSync or SyncCESystemInBackground, since those read _localSystem
		/// and _localEnvoys; a systemId of 0 leaves every field as it was. For returnAfterSync and
		/// first-pull cases, the sync returns to the caller immediately and does a full sync only
		/// when systemNeedsSyncing says so. Every other case does a full sync.
		/// </summary>
		public void InitializeSync(int systemId, bool returnAfterSync)
		{
			this.returnAfterSync = returnAfterSync;
			// Reset here so a stale true from an earlier use cannot reach exitSync before
			// FinishSync has run.
			this.syncSuccessful = false;

			if (systemId != 0)
			{
				systemIdToSync = systemId;

				syncFromEnlightenModel?.HideEnlightenViewButton();
				syncFromEnlightenModel?.HideAcBatteryBuilderButton();

				this._localSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemIdToSync);
				this._localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemIdToSync);

				if(_localSystem.Is_a_CE_System)
				{
                    _firstPullOfSystemAlreadyKnownToEnlighten = false;
				}
				else
				{
					// Example: EnlightenSystemId 25 with Last_Push_to_Enlighten still equal to the
					// epoch DateTime built here gives true. After any recorded push, or with
					// EnlightenSystemId 0, it gives false.
					_firstPullOfSystemAlreadyKnownToEnlighten = _localSystem.EnlightenSystemId != 0 && _localSystem.Last_Push_to_Enlighten.Equals(new DateTime(1970, 1, 1));
				}

				// Example: a first pull of a system that systemNeedsSyncing reports as unchanged
				// gives _doFullSync false, so the later push and provisioning are skipped while
				// the pull and merges still run.
				if (_firstPullOfSystemAlreadyKnownToEnlighten || returnAfterSync)
				{
					shouldImmediatelyReturnFromSyncVC = true;

					if (this._localSystem.systemNeedsSyncing())
						_doFullSync = true;
					else
						_doFullSync = false;
                }
                else
                {
                    this._doFullSync = true;
                }
			}
		}

		/// <summary>
		/// Entry point for the view. It is async void, so the caller cannot await it and only
		/// learns the outcome through syncCompleteAction, which is reached only through FinishSync.
		/// The early exits below pop the modal without calling it.
		/// </summary>
		public async void InitiateSync(Action<bool> syncCompleteAction)
		{
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "InitiateSync invoked");
            this.syncCompleteAction = syncCompleteAction;
			bool ceSwitchable = false;
            Configuration.Instance.isSyncCompleted = false;
           
            /*
				Because we have the sync view controller up to this point anyway,
				this is an easy to check for logged in. We only logout and show the modal login in this case too,
				instead of "we can't sync because you aren't logged in"
				*/
            if (Configuration.Instance.isLoggedIn())
			{
				// Fresh maps each run, because MergeSyncArray, MergeSyncAcbArray and
				// UseReturnedArrayData use Dictionary.Add, which throws on a key already present
				// from a previous run.
				this.arraysUpdatedInEnlighten = new Dictionary<int, bool>();
				this.arraysUpdatedLocally = new Dictionary<int, bool>();
				this.acbArraysUpdatedInEnlighten = new Dictionary<int, bool>();

				// ceSwitchable means the system could still change CE state. For a CE system
				// CanSwitchCEState decides; for a normal system, only one never pushed to the
				// server (EnlightenSystemId 0) qualifies.
				if (_localSystem.Is_a_CE_System)
				{
					ceSwitchable = _localSystem.CanSwitchCEState();
				}
				else
				{
					ceSwitchable = this._localSystem.EnlightenSystemId == 0;
				}

				// Outside a first pull, a switchable system with no envoys cannot be synced. The
				// alert is shown and the modal popped without starting the sync or calling the
				// completion callback.
				if ((_firstPullOfSystemAlreadyKnownToEnlighten == false) && ceSwitchable && (_localEnvoys.Count == 0))
				{
					await ToolkitAlerts.DisplayAlertWithIdAsync("MustHaveAtLeastOneEnvoy");
					this.syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncIncomplete"));

					await this.syncFromEnlightenModel.view.Navigation.PopModalAsync();
				}
				else if(_localSystem.Is_a_CE_System && string.IsNullOrEmpty(_localSystem.Envoy_Report_Data))
				{
					// A CE system needs stored report data before it can sync; without it the sync
					// is abandoned the same way.
					await ToolkitAlerts.DisplayAlertWithIdAsync("CESyncNeedsReportData");
					await this.syncFromEnlightenModel.view.Navigation.PopModalAsync();
				}
				else if (_localSystem.Is_a_CE_System && (!string.IsNullOrEmpty(_localSystem.Envoy_Report_Data) && !_localSystem.Have_envoy_Report_Data))
				{
					// Report data is present but Have_envoy_Report_Data is false. Button index 0
					// proceeds with the old data; any other index pops the modal on the main
					// thread.
					int choice = await ToolkitAlerts.DisplayAlertWithIdAsync ("CESyncWithOldReportData");

					if (choice == 0)
					{
						// Yes
						await StartSync();
					}
					else
					{
                        DebugWrite.WriteLine(DBG_LEVEL.HIGH, "ConfirmCESyncWithOldData popAsync");
                        Device.BeginInvokeOnMainThread(async () => {
							// No
							await this.syncFromEnlightenModel.view.Navigation.PopModalAsync();
						});
					}
			    }
				else
				{
					await StartSync();
				}
			}
			else
			{
				// Not logged in: no sync starts, and a login modal is pushed over the sync view
				// instead of reporting a failure.
				NavigationPage modalLoginPage = new NavigationPage(new LoginView(false));
				modalLoginPage.BarBackgroundColor = Color.Black;
				modalLoginPage.BarTextColor = Color.White;
				await this.syncFromEnlightenModel.view.Navigation.PushModalAsync(modalLoginPage);
			}
		}

		/// <summary>
		/// Process-wide set of local system ids currently syncing, shared by every Sync instance
		/// and the static SyncCESystems. StartSync and SyncCESystems add the id; FinishSync and
		/// AbortSync remove it. StartSync refuses to run a second sync for an id already present.
		/// </summary>
		static Hashtable systemSyncInProgress = new Hashtable();

		/// <summary>
		/// Stops a running sync from outside. The cancel only happens while the token source still
		/// exists (before FinishSync), but the id is always released so another sync of this system
		/// can start.
		/// </summary>
		public void AbortSync() {
            
            if (this.syncAllowedToRun != null)
            {
                this.syncCancel(); // this will ultimately cause SyncWasCancelled(), if needed.
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Aborting Sync!");
            }

		 	systemSyncInProgress.Remove (systemIdToSync);
		}

		/// <summary>
		/// Common end of every completed or cancelled run, and the order matters. syncSuccessful is
		/// captured while the token still exists, the transaction is committed or rolled back to
		/// match, and the callback sees the final result. Only then is the token set to null, which
		/// makes every later syncInProgress() call return false.
		/// </summary>
		void FinishSync()
		{
			// The incomplete text is shown both for a cancelled run and for one that finished but
			// flagged _isSyncIncomplete.
			if (!syncInProgress() || _isSyncIncomplete)
				syncFromEnlightenModel?.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncIncomplete"));
			else
				syncFromEnlightenModel?.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncComplete"));

			// Example: a sync started at 1,000,000 ms and ending at 1,004,250 ms logs 4250ms.
			long ticks = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            DebugWrite.WriteLine (DBG_LEVEL.HIGH, "...Finish Sync - " + (ticks - this.syncStartTime).ToString() + "ms");

			syncSuccessful = syncInProgress();

			// After a cancel, any transaction still open is rolled back here. An uncancelled run
			// commits everything written since the last action block.
			if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				if(syncSuccessful)
				{
					Configuration.Instance.JalnevelDatabase.Commit();
				}
				else
				{
					Configuration.Instance.JalnevelDatabase.Rollback();
				}
			}

			syncAllowedToRun.Dispose();

			if (this.syncCompleteAction != null)
			{
				this.syncCompleteAction(syncSuccessful);
			}

			systemSyncInProgress.Remove (systemIdToSync);

            Configuration.Instance.isSyncCompleted = true;
			syncAllowedToRun = null;
		}

		/// <summary>
		/// Runs from the token registration inside Cancel(), so it executes on whichever thread
		/// called syncCancel, before Cancel() returns.
		/// </summary>
		void SyncWasCancelled()
		{
			DebugWrite.WriteLine (DBG_LEVEL.LOW, "Sync cancelled!!");

			// Rollback changes to local DB, if needed.
			if (Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Rollback ();
			}
		}

		/// <summary>
		/// Per-array change flags used by ProvisioningIsReqdForEnvoy. arraysUpdatedLocally is keyed
		/// by local ArrayId and filled before the array merge. arraysUpdatedInEnlighten is filled
		/// by MergeSyncArray with server array ids and by UseReturnedArrayData with local ids.
		/// acbArraysUpdatedInEnlighten is keyed by server battery array id.
		/// </summary>
		Dictionary<int, bool> arraysUpdatedInEnlighten;
		Dictionary<int, bool> arraysUpdatedLocally;
		Dictionary<int, bool> acbArraysUpdatedInEnlighten;

        /// <summary>
        /// Runs the preflight inside a new local transaction: a leftover transaction is committed
        /// first so its work is kept, then one is opened for syncCancel and FinishSync to roll back
        /// or commit. Connectivity failures cancel but do not return; later blocks skip work
        /// through syncInProgress, and the final else reaches FinishSync. Any exception cancels and
        /// finishes.
        /// </summary>
        async Task StartSync()
        {
            this.syncStartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            DebugWrite.WriteLine (DBG_LEVEL.HIGH, "Start Sync...");
			try
			{
				if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
				{
					Configuration.Instance.JalnevelDatabase.Commit();
				}

				Configuration.Instance.JalnevelDatabase.BeginTransaction();

				syncFromEnlightenModel.StartActivityIndicator();
				syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncingSystems"));

                // Queried before the network check so both results are available. A missing
                // network wins and shows its own alert; otherwise an unreachable server shows the
                // second one.
                bool gotEnlightenStatus = await EnlightenAPI.EnlightenIsAvailable();

                if (!Configuration.Instance.IsNetworkAvailable())
				{
					ToolkitAlerts.DisplayAlertWithId("NotConnectedToInternetNoSettings");

					this.syncCancel();

				}
                else if (!gotEnlightenStatus)
                {
                    ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");

					this.syncCancel();
				}

				// Starts from the stored flag. After each envoy check it is re-read from
				// _localSystem, so the state after the last envoy decides between the CE and the
				// normal path.
				bool doCESync = _localSystem.Is_a_CE_System;

				// Check for CE systems trying to sync normally.
				foreach(JalnevelEnvoy envoy in _localEnvoys)
				{
					string envoyData = string.Empty;

					if(syncInProgress())
					{
						try
						{
							envoyData = await EnlightenAPI.GetIfCommissioningEnvoy(envoy.Serial_Number);
						}
					    catch (System.Net.WebException webex) // 404 is okay, it means this is not a CE server and should succeed in Enlighten.
					    {
							DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "API Exception: " + webex.Message);

					        // Only a WebException carrying HTTP 404 is tolerated, and it leaves
					        // envoyData empty. Any other status, a missing response or any other
					        // exception type cancels the sync.
					        var response = webex.Response as System.Net.HttpWebResponse;

					        if (response != null)
					        {
					            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
					            {
					                // Do nothing
					            }
                                else
					            {
					                this.syncCancel();
					            }
					        }
					        else
					        {
					            this.syncCancel();
					        }
					    }
					    catch
						{
							this.syncCancel();
						}

						if(syncInProgress())
						{
							// envoyData is passed even when empty after a 404.
							// CheckAndCorrectCEConsistency then decides whether the envoy set is
							// compatible; a false result cancels, and it has already queued its
							// own alert and navigation.
							SyncUtility.UpdateCeStateForEnvoy(_localSystem, envoy, envoyData);

							if(this.CheckAndCorrectCEConsistency(envoy) == false)
							{
								this.syncCancel();
							}
							else if(_localSystem.Is_a_CE_System && string.IsNullOrEmpty(_localSystem.Envoy_Report_Data))
							{
								// The alert is shown on the main thread while this method cancels
								// at once and then waits on the TaskCompletionSource, so the sync
								// does not move on until the user dismisses the alert.
								TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();

								Device.BeginInvokeOnMainThread (async () => {
									await ToolkitAlerts.DisplayAlertWithIdAsync ("CESyncNeedsReportData");
									alertTaskCompletion.SetResult (1);
								});

								this.syncCancel();

								await alertTaskCompletion.Task;
							}

							doCESync = _localSystem.Is_a_CE_System;
						}
					}
				}

				if(syncInProgress())
				{
					// A second Sync for a system already in the static table exits at once through
					// exitSync with an immediate return. It skips FinishSync, never calls the
					// completion callback, and leaves the other run's id in place.
					if (systemSyncInProgress.Contains (systemIdToSync)) {
						shouldImmediatelyReturnFromSyncVC = true;
						exitSync ();
						return;
					}
						
					// Claims the system id; FinishSync or AbortSync releases it.
					systemSyncInProgress [systemIdToSync] = true;


					if(doCESync)
					{
						// The CE path needs the user's acknowledgement. Declining cancels,
						// finishes and exits with an immediate return so the view closes.
						bool tcAlreadyAgreed = await Utility.HandleCheckForCEAcknowledgement();

						if(tcAlreadyAgreed == true)
						{
							await this.SyncCESystemInBackground ();
						}
						else
						{
							shouldImmediatelyReturnFromSyncVC = true;
							this.syncCancel();
							FinishSync();
							exitSync();
						}
					}
					else
					{
						await this.SyncNormalSystemInBackground ();
					}
				}
				else
				{
					// Preflight was cancelled: finish to roll back and report, then run exitSync
					// for navigation. DoneComplete is not run here, so the system's
					// Updated_Locally flag is left as it was.
					FinishSync();
					exitSync();
				}
			}
			catch (Exception ex)
			{
				// An exception anywhere above cancels and finishes; exitSync is not called from
				// this path.
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "StartSync Exception::" + ex.Message);
				this.syncCancel();

				FinishSync();
			}
        }

		/// <summary>
		/// Post-sync bookkeeping run after FinishSync. On failure the system is flagged
		/// Updated_Locally so a later sync pushes it again; _localSystem is null when a 404 or 401
		/// led to its deletion, which the null check covers. On success flags are cleared, envoys
		/// auto-assigned, AutoUpdatePcuCountIfNecessary run, overlap checked and users cleaned up.
		/// Always returns 0.
		/// </summary>
		async Task<int> DoneComplete()
		{
			DebugWrite.WriteLine (DBG_LEVEL.HIGH, "DoneComplete Invoked");

			if (!syncSuccessful)
			{
				if (_localSystem != null)
				{
					_localSystem.Updated_Locally = true;
					Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(_localSystem);
				}
			}
			else
			{
				// Complete putting the system onto the device.
				this._localSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(_localSystem.SystemId);
				this._localSystem.Updated_Locally = false;
				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(_localSystem);

				// Every array of the system is marked as no longer changed locally, so the next
				// MergeSyncArray counts them as unchanged unless they are edited again.
				foreach (JalnevelArray array in Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(_localSystem.SystemId))
				{
					array.Updated_Locally = false;
					Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
				}
				
				// Envoys are reloaded because the gateway merge and AddEnvoys changed them in the
				// database.
				this._localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this.systemIdToSync);
				SyncUtility.AutoAssignEnvoys(this._localSystem.SystemId, this._localEnvoys);
				SyncUtility.AutoUpdatePcuCountIfNecessary(_localSystem.SystemId);

				// The overlap check, which may show an alert and wait for it, is skipped when the
				// view is about to close immediately.
				if(!shouldImmediatelyReturnFromSyncVC)
				{
					await CheckForArrayOverlap(_localSystem.SystemId);
				}

				JalnevelUser.CleanupUserDb();
			}

			exitSync();

			return 0;
		}

		/// <summary>
		/// Decides how the sync view closes, on the main thread. With an immediate return and
		/// returnAfterSync, it calls finish with the real result; with an immediate return alone,
		/// finish(true), plus popping the detail navigation to its root after a failure. Without an
		/// immediate return, it calls finish(false) only when doAutoPop is set. A null model does
		/// nothing.
		/// </summary>
		void exitSync()
		{
			if (this.syncFromEnlightenModel == null)
			{
				return;
			}

			if (shouldImmediatelyReturnFromSyncVC && returnAfterSync)
			{
				Device.BeginInvokeOnMainThread(async () => {
					await this.syncFromEnlightenModel.view.finish(syncSuccessful);
				});
			}
			else if(shouldImmediatelyReturnFromSyncVC)
			{
				if (!syncSuccessful)
				{
					Device.BeginInvokeOnMainThread(async () => {
						await this.syncFromEnlightenModel.view.finish(true);
						await Configuration.Instance.masterPage.Detail.Navigation.PopToRootAsync();

					});
				}
				else
				{
					Device.BeginInvokeOnMainThread(async () => {
						await this.syncFromEnlightenModel.view.finish(true);
					});
				}
			}
			else
			{
				if(doAutoPop)
				{
					Device.BeginInvokeOnMainThread(async () => {
						await this.syncFromEnlightenModel.view.finish(false);
					});
				}
			}
		}

		/// <summary>
		/// Always returns Double.MaxValue and has no side effects; callers ignore the result.
		/// </summary>
		double BackgroundTimeRemaining()
		{
			return Double.MaxValue;
		}
        
		/// <summary>
		/// Full sync of a non-CE system, in order: ACB array planning when supported, system pull
		/// and merge, system users, system push and second merge, envoys, array planning, user
		/// questions, array and ACB passes, inverters and provisioning, NSRs, RMAs. Each stage runs
		/// only while nothing before it cancelled. FinishSync and DoneComplete run at the end
		/// unless the first check returns early or an exception escapes.
		/// </summary>
		async public Task SyncNormalSystem()
		{
			if(!syncInProgress())
			{
				// Something bad happened.
				return;
			}

			BackgroundTimeRemaining();

			syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncingSystems"));

			// Check if system has AC Batteries to determine which url to construct to pull the systems
			bool systemHasAcBatteries = false;
			List<AcbArraySyncMerge> syncMergeInfoAcbArray = new List<AcbArraySyncMerge>();

			// ACB arrays are planned first because systemHasAcBatteries, derived from that plan,
			// changes how the gateway merge treats envoys.
			if(Configuration.Instance.GetAcbSupported())
			{
				if(syncInProgress())
				{
					// A system already on the server has its ACB arrays fetched and merged, and a
					// failed request or a null merge result cancels. A system with no server id
					// plans a Post for each local ACB array instead.
					if(this._localSystem.EnlightenSystemId != 0)
					{
						// Request all the arrays for this system from Enlighten
						this.syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("GettingBatteryArrayOverview"));
					
						if (this._localSystem != null)
						{
							SendResult result = await EnlightenAPI.GetEnlightenAcbArraysForSystem(this._localSystem.EnlightenSystemId);

							if(result.success == false)
							{
								this.syncCancel();
							}
							else
							{
								syncMergeInfoAcbArray = await this.MergeSyncAcbArray(result.content);

								if (syncMergeInfoAcbArray == null)
								{
									this.syncCancel();
								}
							}
						}
					}
					else
					{
						// There won't be enlighten acb arrays to pull from enlighten so just get the local acb arrays and push
						syncMergeInfoAcbArray = await this.MergeSyncAcbArray(string.Empty); // string is empty so it will do the system post operation.

						if (syncMergeInfoAcbArray == null)
						{
							this.syncCancel();
						}
					}
				}

				if(syncInProgress())
				{
					// Battery presence is derived from the plan, not the database: any entry whose
					// action keeps or sends a battery array counts. Entries that only delete
					// (SyncMergeDelete, SyncMergeDeleteLocal) or add unassigned batteries do not,
					// so a system whose only ACB array is being deleted is treated as having none.
					foreach (var info in syncMergeInfoAcbArray)
					{
						if (info.action == AcbSyncMergeAction.SyncMergeNoOp ||
						    info.action == AcbSyncMergeAction.SyncMergeReplace ||
						    info.action == AcbSyncMergeAction.SyncMergeEnlDeleteThenPost ||
						    info.action == AcbSyncMergeAction.SyncMergeMakeAsNew ||
						    info.action == AcbSyncMergeAction.SyncMergeDeleteLocalThenGet ||
						    info.action == AcbSyncMergeAction.SyncMergeAskUserBothChanged ||
						    info.action == AcbSyncMergeAction.SyncMergeAskUserKeepEnlOrOurs ||
						    info.action == AcbSyncMergeAction.SyncMergeGet ||
						    info.action == AcbSyncMergeAction.SyncMergeGetRessurect ||
						    info.action == AcbSyncMergeAction.SyncMergePost ||
						    info.action == AcbSyncMergeAction.SyncMergePut)
						{
							systemHasAcBatteries = true;
							break;
						}
					}
				}
			}

			// Request system data from Enlighten
			if(syncInProgress())
			{
				try
				{
					// Pull phase: a system never pushed (id 0) has nothing to pull. postSync false
					// makes the gateway merge only mark or append envoys in memory rather than
					// change the database.
					if (this._localSystem.EnlightenSystemId != 0)
		            {
		                EnlightenSystem enlightenSystemData = await EnlightenAPI.GetEnlightenSystem(this._localSystem.EnlightenSystemId);

		                bool success = await this.MergeSyncSystem(enlightenSystemData, systemHasAcBatteries, false);

						if (success == false)
						{
							this.syncCancel();
						}
						else
						{
							// When first syncing this system update the timestamps.
							if (this._firstPullOfSystemAlreadyKnownToEnlighten)
							{
						        // On a first pull, the local system object is replaced by the one
						        // UpdateTimestampsForSystem returns, so later stages use it.
						        this._localSystem = SyncUtility.UpdateTimestampsForSystem(enlightenSystemData);
							}
						}
					}
		        }
		        catch(System.Net.WebException webex)
		        {
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Sync NormalSystem WebException::" + webex.Message);

					var response = webex.Response as System.Net.HttpWebResponse;

					// A 404 or 401 deletes the local system and nulls _localSystem, so
					// DoneComplete skips its update and exitSync closes the view. Any
					// WebException, handled status or not, cancels.
					if (response != null)
					{
						if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
						{
							var systemName = _localSystem.SystemName;
							this._localSystem.DeleteSystem();
							_localSystem = null; // Set this to null so the finish block doesn't try to update the system.

							shouldImmediatelyReturnFromSyncVC = true;
							Dictionary<string, string> dict = new Dictionary<string, string> ();
							dict.Add ("%{systemName}", systemName);
							await ToolkitAlerts.DisplayAlertWithIdAsync("NotFoundSingular", dict);
						}
						else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
						{
							var systemName = _localSystem.SystemName;
							this._localSystem.DeleteSystem();
							_localSystem = null; // Set this to null so the finish block doesn't try to update the system.

							shouldImmediatelyReturnFromSyncVC = true;
							Dictionary<string, string> dict = new Dictionary<string, string> ();
							dict.Add ("%{systemName}", systemName);
							await ToolkitAlerts.DisplayAlertWithIdAsync("UnAuthorizedSingular", dict);

							doAutoPop = true;
						}
						else
						{
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel.SequenceDiagram: Perhaps unhandled response to GetEnlightenSystem");
						}
					}
					this.syncCancel();
		        }
			}

			BackgroundTimeRemaining();

			if(syncInProgress())
			{
				// Runs even on a pull-only sync; a false result cancels before anything is pushed.
				var createSystemUsersResult = await SyncUtility.CreateSystemUsersInEnlightenIfNecessary(_localSystem);

				if(!createSystemUsersResult)
				{
					this.syncCancel();
				}
			}

			// Push this local system up to Enlighten
			if (syncInProgress() && this._doFullSync)
			{
				string body = "system=";
				var localSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(this._localSystem.SystemId);
				string systemData = SyncUtility.JsonDataFromSystem(localSystem, _localEnvoys);
				body += systemData;
				SendResult result = null;

				try
				{  
					result = await EnlightenAPI.SendEnlightenSystem(localSystem.EnlightenSystemId, body);
				}
                catch(System.Net.WebException webex)
                {		
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Error sending systems to enlighten, Canceling Sync");
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "SendEnlightenSystem Exception " + webex.Message);

					this.syncCancel();
				}

				// result stays null when the send threw, but that path has already cancelled, so
				// the syncInProgress test keeps result.success from being read.
				if (syncInProgress() && result.success == false)
				{
					this.syncCancel();
				}

				if (syncInProgress())
				{
					EnlightenSystem enlightenSystemData = EnlightenAPI.EnlightenSystemFromJson(result.content);

					// When the response names an owner or host email, the system is fetched again
					// and that copy is merged instead.
					if (((enlightenSystemData.owner != null) && (!string.IsNullOrEmpty(enlightenSystemData.owner.email))) || ((enlightenSystemData.host != null) && 
						(!string.IsNullOrEmpty(enlightenSystemData.host.email))))
					{
						// We refetch to get all fields eLis insists on writing back.
						enlightenSystemData = await EnlightenAPI.GetEnlightenSystem(enlightenSystemData.system_id);

						if(enlightenSystemData == null)
						{
							this.syncCancel();
						}
					}

					// Snapshot of envoy serials before the post-push merge, skipping envoys the
					// pull merge marked with EnlightenEnvoyId -100. Serials present afterwards but
					// missing from the snapshot are reported. Example: snapshot {A, B} with C
					// marked, then {A, B, C} after the merge reloads envoys, gives {C} and the
					// singular alert.
					List<string> preEnvoySet = this.GetPreEnvoyList();
					bool success = await this.MergeSyncSystem(enlightenSystemData, systemHasAcBatteries, true);

					if (success)
					{
						// When first syncing this system update the timestamps.
						this._localSystem = SyncUtility.UpdateTimestampsForSystem(enlightenSystemData);

						List<string> lostEnvoys = SyncUtility.GetEnvoySerialNumbersFromEnvoysList(_localEnvoys).Except(preEnvoySet).ToList();

						// notify user if any envoy claim are denied
						if (lostEnvoys != null && lostEnvoys.Count > 0)
						{
							string sns = string.Join(", ", lostEnvoys);
							Dictionary<string, string> dict = new Dictionary<string, string>();
							string alertId = "UndeletableSNformatSingular";

							// More than one serial switches both the alert id and the placeholder
							// key; serials are joined with a comma and a space.
							if (lostEnvoys.Count > 1)
							{
								alertId = "UndeletableSNformatPlural";
								dict.Add("%{serialNumbers}", sns);
							}
							else
							{
								dict.Add("%{serialNumber}", sns);
							}
							
							TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();

							Device.BeginInvokeOnMainThread (async () => {
								await ToolkitAlerts.DisplayAlertWithIdAsync (alertId, dict);
								alertTaskCompletion.SetResult (1);
							});

							await alertTaskCompletion.Task;
						}
					}
					else
					{
						this.syncCancel();
					}
				}
				else
				{
					// Reached when the sync is no longer in progress after the push, including a
					// send that threw. result.content is read as an ErrorResponse; when there is
					// no result or the body does not parse, the exception is logged and the sync
					// cancels again. The sync stays cancelled either way, so later stages are
					// skipped.
					try
					{
						ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(result.content, JsonSettings);
						Dictionary<string, string> replaceText = new Dictionary<string, string>();
						string alertID = string.Empty;
						string stringToAppend = string.Empty;

						// Example: code 2 with duplicates S1 and S2 fills %{serialNumbers} with
						// "S1, S2", appends every error message in parentheses joined by commas,
						// and uses the plural alert. A single duplicate uses only the first
						// message and the singular alert.
						if (errorResponse.errorCode == ENL_ERROR_CODE_DUP_SN)
						{
							if (errorResponse.duplicates.Count > 1) // Display dos mensajes
							{
								replaceText.Add("%{serialNumbers}", string.Join(", ", errorResponse.duplicates));
								stringToAppend = "(" + string.Join(",", errorResponse.errorMessages) + ")";
								alertID = "DuplicateSNformats";
							}
							else
							{
								replaceText.Add("%{serialNumber}", errorResponse.duplicates[0]);
								stringToAppend = "(" + errorResponse.errorMessages[0] + ")";
								alertID = "DuplicateSNformat";
							}
						}
						else if (errorResponse.errorCode == ENL_ERROR_CODE_INVALID_SN)
						{
							if (errorResponse.invalids.Count > 1)
							{
								replaceText.Add("%{serialNumbers}", string.Join(", ", errorResponse.invalids));
								stringToAppend = "(" + string.Join(",", errorResponse.errorMessages) + ")";
								alertID = "InvalidSNformats";
							}
							else
							{
								replaceText.Add("%{serialNumber}", errorResponse.invalids[0]);
								stringToAppend = "(" + errorResponse.errorMessages[0] + ")";
								alertID = "InvalidSNformat";
							}
						}
						else if (errorResponse.errorCode == ENL_ERROR_CODE_BAD_OWNER)
						{
							// The owner email comes from the local user record for OwnerUserId,
							// not from the server response.
							JalnevelUser owner = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(_localSystem.OwnerUserId);
							replaceText.Add("%{email}", owner.Email);
							alertID = "OwnerDoesNotExist";
						}
						else
						{
							// Any other code shows the first error message with the generic alert.
							stringToAppend = "(" + errorResponse.errorMessages[0] + ")";
							alertID = "Unprocessable";
						}

						// The alert runs on the main thread, and this method waits for it to close
						// before moving on to the later stages, which all skip because the sync is
						// cancelled.
						TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();

						Device.BeginInvokeOnMainThread (async () => {
							await ToolkitAlerts.DisplayAlertWithIdAsync (alertID, replaceText, stringToAppend);
							alertTaskCompletion.SetResult (1);
						});

						await alertTaskCompletion.Task;
					}
					catch (Exception ex)
					{
                       DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "JSON Exception:::" + ex.Message);
					   this.syncCancel();
					}

				}
			}

			// Envoys
			if (syncInProgress())
			{
				await this.PerformEnvoysSync();
			}

			List<ArraySyncMerge> syncMergeInfoArray = new List<ArraySyncMerge>();

			if (syncInProgress())
			{
				// Captured before any action block rewrites the arrays, so
				// ProvisioningIsReqdForEnvoy can still see which local arrays had been edited.
				List<JalnevelArray> cachedLocalArrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(_localSystem.SystemId);
				foreach (JalnevelArray localArray in cachedLocalArrays)
				{
					this.arraysUpdatedLocally.Add(localArray.ArrayId, localArray.Updated_Locally);
				}

				// Request all the arrays for this system from Enlighten
				this.syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("GettingArrayOverview"));

				if(this._localSystem != null)
				{
					// The whole server array list is planned in one pass; a null plan (bad JSON or
					// dates) cancels.
					syncMergeInfoArray = this.MergeSyncArray(await EnlightenAPI.GetEnlightenArraysForSystem(this._localSystem.EnlightenSystemId));

					if (syncMergeInfoArray == null)
					{
						this.syncCancel();
					}
				}
			}

			// Present questions to user for action.
			if (syncInProgress())
			{
				// Questions may rewrite the planned actions. A cancel choice also runs
				// DoneComplete at once, and the loops stop at their next check.
				syncMergeInfoArray = await this.AskQuestionsToUser(syncMergeInfoArray);

				syncMergeInfoAcbArray = await this.AskAcbQuestionsToUser(syncMergeInfoAcbArray);
			}

			if (syncInProgress())
			{
				// Regular arrays are merged before ACB arrays, and each action block commits its
				// own work.
				await this.ContinueArraySyncMerge(syncMergeInfoArray);
			}

			if (syncInProgress())
			{
				await this.ContinueAcbArraySyncMerge(syncMergeInfoAcbArray);
			}

			// Envoy Inverters.
			if (syncInProgress())
			{
				// Runs after the array passes so provisioning sees the arrays and scanned nodes as
				// they stand after the merge.
				await this.PerformEnvoyInvertersSync();
			}

			if (syncInProgress())
			{
				await this.PerformNsrSync();
			}

			// RMAs are fetched only when the feature is enabled and the system has ACMs; a failure
			// there does not cancel.
			if(syncInProgress() &&
				Configuration.Instance.GetAcmRmaEnabled() && 
			    _localSystem.SystemHasAcms(true))
			{
				syncFromEnlightenModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("CheckingForRMAs"));
				await GetRmasAtSyncTime ();
			}
			
			// Done now.
			FinishSync();
			await DoneComplete();
		}

		/// <summary>
		/// Resolves the two ACB ask actions in place, stopping once the sync is cancelled; Android
		/// uses the custom alert. Both-changed: 0 cancels and runs DoneComplete, 1 becomes
		/// SyncMergePut, 2 becomes SyncMergeGet. Keep-one: 0 cancels and runs DoneComplete, 1
		/// becomes SyncMergeEnlDeleteThenPost, 2 becomes SyncMergeDeleteLocalThenGet. Other indexes
		/// leave the ask action, which no pass selects.
		/// </summary>
		async Task<List<AcbArraySyncMerge>> AskAcbQuestionsToUser(List<AcbArraySyncMerge> acbArraySyncMergeInfo)
		{
			for(int i=0; i < acbArraySyncMergeInfo.Count && syncInProgress(); i++)
			{
				AcbArraySyncMerge asmInfo = acbArraySyncMergeInfo[i];

				// Array problem needs to be fixed
				if (asmInfo.action == AcbSyncMergeAction.SyncMergeAskUserBothChanged)
				{
					// Button positions differ between the two prompts, so each branch declares its
					// own index mapping.
					int cancelButtonIndex = 0;
					int keepMineButtonIndex = 1;
					int keepEnlightenButtonIndex = 2;

					int choice;

					if(Device.RuntimePlatform == "Android")
					{
						choice = await ToolkitAlerts.DisplayCustomAlertWithIdAsync ("AcbChangedOnDeviceAndEnl", null);
					}
					else
					{
						choice = await ToolkitAlerts.DisplayAlertWithIdAsync ("AcbChangedOnDeviceAndEnl");
					}

					if (choice == cancelButtonIndex)
					{
						this.syncCancel();
						await DoneComplete();
					}
					else if (choice == keepMineButtonIndex)
					{
						acbArraySyncMergeInfo[i].action = AcbSyncMergeAction.SyncMergePut;
					}
					else if (choice == keepEnlightenButtonIndex)
					{
						acbArraySyncMergeInfo[i].action = AcbSyncMergeAction.SyncMergeGet;
	                }
				}
				else if(asmInfo.action == AcbSyncMergeAction.SyncMergeAskUserKeepEnlOrOurs)
				{
					int keepEnlightenButtonIndex = 0;
					int keepMineButtonIndex = 1;
					int cancelButtonIndex = 2;
					int choice;

					if(Device.RuntimePlatform == "Android")
					{
						choice = await ToolkitAlerts.DisplayCustomAlertWithIdAsync ("KeepOurAcbOrEnlighten", null);
					}
					else
					{
						choice = await ToolkitAlerts.DisplayAlertWithIdAsync ("KeepOurAcbOrEnlighten");
					}

					// Index 0 stops the sync and runs DoneComplete. The method still returns the
					// list, but the caller's later passes skip it because syncInProgress is false.
					if (choice == keepEnlightenButtonIndex)
					{
						this.syncCancel();
						await DoneComplete();
					}
					else if(choice == keepMineButtonIndex)
					{
						acbArraySyncMergeInfo[i].action = AcbSyncMergeAction.SyncMergeEnlDeleteThenPost;
					}
					else if(choice == cancelButtonIndex)
					{
						acbArraySyncMergeInfo[i].action = AcbSyncMergeAction.SyncMergeDeleteLocalThenGet;
					}
				}
			}

			return acbArraySyncMergeInfo;
		}

		/// <summary>
		/// Resolves array ask actions in place, one alert per array labelled with its name.
		/// Both-changed: 0 cancels and runs DoneComplete, 1 keeps the local copy as SyncMergePut, 2
		/// takes the server copy as SyncMergeGet. Deleted on the server but unchanged here: 0
		/// re-posts it as new with ArrayId 0, 1 deletes it locally. Other indexes leave the ask
		/// action, which no pass selects, so that array is untouched.
		/// </summary>
		async Task<List<ArraySyncMerge>> AskQuestionsToUser(List<ArraySyncMerge> arraySyncMergeInfo)
		{
			for(int i=0; i < arraySyncMergeInfo.Count && syncInProgress(); i++)
			{
				ArraySyncMerge asmInfo = arraySyncMergeInfo[i];

				// Array problem needs to be fixed
				if (asmInfo.Action == SyncMergeAction.SyncMergeAskUserBothChanged)
				{
					Dictionary<string, string> dict = new Dictionary<string, string> ();
					dict.Add("%{arrayName}", asmInfo.Array.Label);
					int cancelButtonIndex = 0;
					int keepMineButtonIndex = 1;
					int keepEnlightenButtonIndex = 2;

					int choice;

					if(Device.RuntimePlatform == "Android")
					{
						choice = await ToolkitAlerts.DisplayCustomAlertWithIdAsync ("ChangedOnDeviceAndEnl", dict);
					}
					else
					{
						choice = await ToolkitAlerts.DisplayAlertWithIdAsync ("ChangedOnDeviceAndEnl", dict);
					}

					if (choice == cancelButtonIndex)
					{
						this.syncCancel();
						await DoneComplete();
					}
					else if (choice == keepMineButtonIndex)
					{
						arraySyncMergeInfo[i].Action = SyncMergeAction.SyncMergePut;
					}
					else if (choice == keepEnlightenButtonIndex)
					{
						arraySyncMergeInfo[i].Action = SyncMergeAction.SyncMergeGet;
	                }
				}
				else if(asmInfo.Action == SyncMergeAction.SyncMergeAskUserOkToDelete)
				{
					// Post
					Dictionary<string, string> dict = new Dictionary<string, string> ();
					dict.Add("%{arrayName}", asmInfo.Array.Label);
					int cancelButtonIndex = 0;
					int deleteButtonIndex = 1;
					// This prompt uses the platform alert on every platform, unlike the
					// both-changed prompt.
					int choice = await ToolkitAlerts.DisplayAlertWithIdAsync ("UnchangedOnDeviceAndDeletedEnl", dict);

					if (choice == cancelButtonIndex)
					{
						// Just post it again as new.
						arraySyncMergeInfo[i].Action = SyncMergeAction.SyncMergePost;
						// ArrayId 0 is the server id that SendNewArrayToEnlighten sends, so the
						// array is created anew rather than updated.
						arraySyncMergeInfo[i].ArrayId = 0;
					}
					else if (choice == deleteButtonIndex)
					{
						arraySyncMergeInfo[i].Action = SyncMergeAction.SyncMergeDeleteLocal;
					}
				}
			}

			return arraySyncMergeInfo;
		}

		/// <summary>
		/// Runs the plan in ordered passes, each entry in its own committed action block: start,
		/// pulls and local deletions, server deletions and make-as-new, layout, posts and puts,
		/// unassigned devices, finish. Earlier passes can rewrite actions for later ones: a renamed
		/// Get and a MakeAsNew both become pushes. If every entry is NoOp, or the list is empty,
		/// nothing runs, including the finish block.
		/// </summary>
		async Task ContinueArraySyncMerge(List<ArraySyncMerge> syncMergeInfoArray)
		{
			BackgroundTimeRemaining();

			// Iterate through each item and perform the necessary action block
			bool thereIsArraySyncMergeWorkToDo = false;
			foreach (var info in syncMergeInfoArray)
			{
				if (info.Action != SyncMergeAction.SyncMergeNoOp)
				{
					thereIsArraySyncMergeWorkToDo = true;
					break;
				}
			}

			// Each pass re-checks syncInProgress, so a failure stops all later passes, though a
			// pass already running still attempts its remaining entries.
			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				ArraySyncMerge info = new ArraySyncMerge();
				info.Action = SyncMergeAction.SyncMergeStart;
				await this.PerformActionBlock (info);
			}

			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoArray)
				{
					if(info.Action == SyncMergeAction.SyncMergeGet || info.Action == SyncMergeAction.SyncMergeGetRessurect || info.Action == SyncMergeAction.SyncMergeDeleteLocal)
					{
						await this.PerformActionBlock (info);
					}
				}
			}
			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true )
			{
				foreach (var info in syncMergeInfoArray)
				{
					if(info.Action == SyncMergeAction.SyncMergeDelete || info.Action == SyncMergeAction.SyncMergeMakeAsNew)
					{
						await this.PerformActionBlock (info);
					}
				}
			}

			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				// Layout runs after deletions so removed arrays no longer take space, and before
				// the post/put pass so the new positions are sent.
				PositionArrays (syncMergeInfoArray);
			}

			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoArray)
				{
					if(info.Action == SyncMergeAction.SyncMergePost || info.Action == SyncMergeAction.SyncMergePut)
					{
						await this.PerformActionBlock (info);
					}
				}
			}

			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoArray)
				{
					if(info.Action == SyncMergeAction.SyncMergeAddUnassignedDevs)
					{
						await this.PerformActionBlock (info);
					}
				}
			}

			if(syncInProgress() & thereIsArraySyncMergeWorkToDo == true)
			{
				ArraySyncMerge info = new ArraySyncMerge();
				info.Action = SyncMergeAction.SyncMergeFinish;
				await this.PerformActionBlock (info);
			}
		}

		/// <summary>
		/// Same pass order as for regular arrays, without a layout step. Pulls also cover
		/// DeleteLocalThenGet and pushes cover EnlDeleteThenPost, the two outcomes of the keep-one
		/// prompt.
		/// </summary>
		async Task ContinueAcbArraySyncMerge(List<AcbArraySyncMerge> syncMergeInfoAcbArray)
		{
			BackgroundTimeRemaining();

			// Iterate through each item and perform the necessary action block
			bool thereIsAcbArraySyncMergeWorkToDo = false;
			foreach (var info in syncMergeInfoAcbArray)
			{
				if (info.action != AcbSyncMergeAction.SyncMergeNoOp)
				{
					thereIsAcbArraySyncMergeWorkToDo = true;
					break;
				}
			}

			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				AcbArraySyncMerge info = new AcbArraySyncMerge();
				info.action = AcbSyncMergeAction.SyncMergeStart;
				await this.PerformAcbActionBlock (info);
			}
			
			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoAcbArray)
				{
					if(info.action == AcbSyncMergeAction.SyncMergeGet || 
					   info.action == AcbSyncMergeAction.SyncMergeGetRessurect || 
					   info.action == AcbSyncMergeAction.SyncMergeDeleteLocal ||
					   info.action == AcbSyncMergeAction.SyncMergeDeleteLocalThenGet)
					{
						await this.PerformAcbActionBlock (info);
					}
				}
			}

			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoAcbArray)
				{
					if(info.action == AcbSyncMergeAction.SyncMergeDelete || 
					   info.action == AcbSyncMergeAction.SyncMergeMakeAsNew)
					{
						await this.PerformAcbActionBlock (info);
					}
				}
			}

			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoAcbArray)
				{
					if(info.action == AcbSyncMergeAction.SyncMergePost || 
					   info.action == AcbSyncMergeAction.SyncMergePut || 
					   info.action == AcbSyncMergeAction.SyncMergeEnlDeleteThenPost)
					{
						await this.PerformAcbActionBlock (info);
					}
				}
			}

			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				foreach (var info in syncMergeInfoAcbArray)
				{
					if(info.action == AcbSyncMergeAction.SyncMergeAddUnassignedAcbs)
					{
						await this.PerformAcbActionBlock (info);
					}
				}
			}

			if(syncInProgress() && thereIsAcbArraySyncMergeWorkToDo == true)
			{
				AcbArraySyncMerge info = new AcbArraySyncMerge();
				info.action = AcbSyncMergeAction.SyncMergeFinish;
				await this.PerformAcbActionBlock (info);
			}
		}
		
		/// <summary>
		/// Provisioning is needed only when the system has scanned serials and at least one of this
		/// envoy's local arrays both changed (on the server or locally, per the two flag maps) and
		/// has scanned nodes. Example: arrays 3 and 4, where 3 is flagged updated locally and has 2
		/// scanned nodes, give true. If neither is flagged, scanned nodes alone give false.
		/// </summary>
		bool ProvisioningIsReqdForEnvoy(JalnevelSystem system, JalnevelEnvoy envoy)
		{
			bool isRequired = system.HaveScannedSerialNumbers;

			/// Only do provisioning if we are sending nodes to an array that was changed locally. 
			/// This avoids creating new arrays that will never be populated 
			/// once we don't allow array creation from scanning in this class. 
			/// This is a bit heavy-handed and doesn't do isRequired based on which envoy got more/less SNs
			bool atLeastOneArrayNeedsProvisioning = false;

			if(isRequired)
			{
				List<JalnevelArray> localArrays = Configuration.Instance.JalnevelDatabase.GetArraysByEnvoyId(envoy.EnvoyId);

				foreach(JalnevelArray a in localArrays)
				{
					bool arrayIsUpdated = false;
					arraysUpdatedInEnlighten.TryGetValue (a.ArrayId, out arrayIsUpdated); // this returns false if not in the dictionary
														// and if true would end up creating a new array - exactly the behavior
														// we want to not let happen
					
					if (arrayIsUpdated == false)
					{
						arraysUpdatedLocally.TryGetValue(a.ArrayId, out arrayIsUpdated);
					}

					if(arrayIsUpdated == true && Configuration.Instance.JalnevelDatabase.GetScannedNodes(a.ArrayId) > 0)
					{
						atLeastOneArrayNeedsProvisioning = true;
						break;
					}
				}
			}

			return isRequired && atLeastOneArrayNeedsProvisioning;
		}
		/// <summary>
		/// False before any token exists, after FinishSync has nulled it, or once syncCancel has
		/// run.
		/// </summary>
		bool syncInProgress()
		{
			bool inProgress = false;

			if (this.syncAllowedToRun != null)
			{
				inProgress = !this.syncAllowedToRun.IsCancellationRequested;
			}

			return inProgress;
		}

		/// <summary>
		/// Rolls back the open transaction and at once opens a new one, then signals the token. It
		/// can be called many times; only the first call triggers SyncWasCancelled, which rolls
		/// back the transaction just opened.
		/// </summary>
		void syncCancel()
		{
			// Rollback changes to local DB, if needed.
			if (Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Rollback();
				Configuration.Instance.JalnevelDatabase.BeginTransaction();
			}

			if (this.syncAllowedToRun != null)
			{
				this.syncAllowedToRun.Cancel();
			}
		}

		/// <summary>
		/// Fetches the server's envoy list for the system and merges it through
		/// UpdateEnvoysWithJsonData; a false result or any exception cancels.
		/// </summary>
		async Task PerformEnvoysSync()
		{
			BackgroundTimeRemaining();

			try
			{
				// Now get a list of envoys.
				if (syncInProgress())
				{
					string envoyData = await EnlightenAPI.GetEnlightenEnvoys(_localSystem.EnlightenSystemId);

					bool success = await SyncUtility.UpdateEnvoysWithJsonData(_localSystem, envoyData);

					if (!success)
					{
						this.syncCancel();
					}
				}
			}
			catch(System.Exception)
			{
				this.syncCancel();
			}
		}

		/// <summary>
		/// Push then pull. Locally changed NSRs are sent first: removed ones are deleted on the
		/// server and then locally, and others are updated with their flags cleared. Then the
		/// server list is fetched and matched by serial number. A failed push is remembered but the
		/// pull still runs, and the sync cancels only at the end. Any exception, including a bad
		/// server response, cancels.
		/// </summary>
		async Task PerformNsrSync()
		{
			BackgroundTimeRemaining();

			try
			{
				if(syncInProgress())
				{
					//1. push the nsrs to enlighten that have been updated locally.					
					List<JalnevelNsr> updatedNsrs = Configuration.Instance.JalnevelDatabase.GetNsrUpdatedLocallyBySystemIdInList(this._localSystem.SystemId);
					bool success = true;

					foreach(JalnevelNsr nsr in updatedNsrs)
					{
						SendResult result = null;

						if(nsr.Removed)
						{
							result = await EnlightenAPI.DeleteEnlightenNsr(this._localSystem.EnlightenSystemId, nsr);

							if(result != null && result.success)
							{
								nsr.DeleteFromSystem();
							}
						}
						else
						{
							result = await EnlightenAPI.SendEnlightenNSRUpdate(this._localSystem.EnlightenSystemId, nsr);

							if(result != null && result.success)
							{
								nsr.Added = false;
								nsr.UpdatedLocally = false;
								nsr.Save();
							}
						}

						// A null result counts as neither success nor failure.
						if(result != null && result.success == false)
						{
							success = false;
						}
					}

					// The server list is the reference: existing local NSRs take its part number
					// and provisioning envoy, unknown serials are created, and local NSRs absent
					// from it are deleted.
					List<EnlightenNsr> remoteNsrs = JsonConvert.DeserializeObject<List<EnlightenNsr>>((await EnlightenAPI.GetEnlightenNSRSForSystem(this._localSystem.EnlightenSystemId)).content);
					List<JalnevelNsr> localNsrs = Configuration.Instance.JalnevelDatabase.GetNsrBySystemIdInList(_localSystem.SystemId);

					foreach(EnlightenNsr remoteNsr in remoteNsrs)
					{
						JalnevelNsr existingNsr = localNsrs.Where(nsr => nsr.SerialNumber == remoteNsr.serial_num).FirstOrDefault();

						// A provisioning envoy id of 0, or one that matches no local envoy, leaves
						// the NSR with EnvoyId 0.
						int envoyId = 0;

						if(existingNsr != null)
						{
							existingNsr.PartNumber = remoteNsr.part_num;

							if(remoteNsr.prov_envoy_id != 0)
							{
								JalnevelEnvoy provisioningEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnlightenEnvoyId(remoteNsr.prov_envoy_id);

								if(provisioningEnvoy != null)
								{
									envoyId = provisioningEnvoy.EnvoyId;
								}
							}

							existingNsr.EnvoyId = envoyId;
							existingNsr.Save();
						}
						else
						{
							// Add the new NSR
							existingNsr = Configuration.Instance.JalnevelDatabase.GetNsrBySerialNumber(remoteNsr.serial_num); // Here so it gets the right RID when the next line calls save.
							existingNsr.SystemId = _localSystem.SystemId;
							existingNsr.PartNumber = remoteNsr.part_num;

							if(remoteNsr.prov_envoy_id != 0)
							{
								JalnevelEnvoy provisioningEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnlightenEnvoyId(remoteNsr.prov_envoy_id);

								if(provisioningEnvoy != null)
								{
									envoyId = provisioningEnvoy.EnvoyId;
								}
							}

							existingNsr.EnvoyId = envoyId;
							existingNsr.Save();
						}
					}

					foreach(JalnevelNsr localNsr in localNsrs)
					{
						EnlightenNsr remoteNsr = remoteNsrs.Where(nsr => nsr.serial_num == localNsr.SerialNumber).FirstOrDefault();

						if(remoteNsr == null)
						{
							localNsr.DeleteFromSystem();
						}
					}

					// NSR_Updated_Locally is cleared only when no push reported failure.
					if(success)
					{
						this._localSystem.NSR_Updated_Locally = false;
						Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(this._localSystem);
					}
					else
					{
						this.syncCancel();
					}
				}
			}
			catch(System.Exception)
			{
				this.syncCancel();
			}
		}

		/// <summary>
		/// Two steps. Expected inverters are pulled for each envoy that has a server id. Then
		/// envoys are reloaded from the database and, on a full sync, each envoy that needs
		/// provisioning and has a server id posts its scanned serials; a failed post or any
		/// exception cancels. The reload runs even when a cancel skipped the first step.
		/// </summary>
		async Task PerformEnvoyInvertersSync()
		{
			BackgroundTimeRemaining();

			try
			{
				if (syncInProgress())
				{
					foreach(JalnevelEnvoy envoy in this._localEnvoys)
					{
						if(envoy.EnlightenEnvoyId != 0)
						{
							string jsonInverters = await EnlightenAPI.GetEnlightenExpectedInverters(_localSystem.EnlightenSystemId, envoy.EnlightenEnvoyId);                             
								
							SyncUtility.UpdateExpectedInverters(jsonInverters, envoy);
						}
					}
				}

				this._localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this._localSystem.SystemId);

				foreach(JalnevelEnvoy matchedEnvoy in this._localEnvoys)
				{
					if(this.ProvisioningIsReqdForEnvoy(this._localSystem, matchedEnvoy) && this._doFullSync)
					{
						if(matchedEnvoy.EnlightenEnvoyId != 0 && syncInProgress())
						{
							// The body is the literal prefix followed by the envoy's serial JSON
							// from JsonDataToProvisionGateway; the status line substitutes the
							// envoy serial into the localized text.
							string body = "serial_nums=";
							string bucket = SyncUtility.JsonDataToProvisionGateway(matchedEnvoy);
							body += bucket;
							string statusText = JalnevelLocalization.GetLocalizedString("SyncingProv");
							statusText = statusText.Replace("%{serialNumber}", matchedEnvoy.Serial_Number);

							syncFromEnlightenModel.UpdateStatus(statusText);

							var result = await EnlightenAPI.SendEnlightenVerifiedInverters(this._localSystem.EnlightenSystemId, matchedEnvoy.EnlightenEnvoyId, body);

							if(result.success == false)
							{
								this.syncCancel();
							}
						}
					}
				}
			}
			catch(Exception)
			{
				this.syncCancel();
			}

			BackgroundTimeRemaining();
		}

		/// <summary>
		/// RMA retrieval errors are swallowed; the result only reports whether the sync is still
		/// running.
		/// </summary>
		async Task<bool> GetRmasAtSyncTime()
		{
			BackgroundTimeRemaining();

			try
			{
				await SyncUtility.GetRmasForSystem (_localSystem.EnlightenSystemId);
			}
			catch(Exception)
			{
				// Right now we don't care if RMA retrieval fails.
			}

			BackgroundTimeRemaining();

			return this.syncInProgress();
		}

		/// <summary>
		/// Unlike RMA retrieval, a failure submitting device replacements cancels the sync; the
		/// result reports whether it is still running.
		/// </summary>
		async Task<bool> PerformDeviceReplacementsAtSyncTime()
		{
			BackgroundTimeRemaining();

			try
			{
				await SyncUtility.SubmitDeviceReplacementsToEnlighten (_localSystem);
			}
			catch(Exception)
			{
				this.syncCancel ();
			}

			BackgroundTimeRemaining();

			return this.syncInProgress();
		}

		/// <summary>
		/// Separating axis test for convex polygons: for each edge of both polygons, all points are
		/// projected onto that edge's normal and the two ranges compared, and any gap proves no
		/// overlap. Touching shapes count as intersecting because the comparison is strict.
		/// Example: squares [0,10]x[0,10] and [10,20]x[0,10] give ranges 0..100 and 100..200 on
		/// normal (10,0), which meet, so the result is true. Empty inputs return true.
		/// </summary>
		public static bool doPloygonsIntersect(List<Xamarin.Forms.Point> PolygonA, List<Xamarin.Forms.Point> PloygonB)
		{
			foreach(List<Xamarin.Forms.Point> p in new List<Xamarin.Forms.Point>[]{PolygonA, PloygonB})
			{
				for(int i1=0; i1 < p.Count; i1++)
				{
					// Wraps the last vertex to the first, so the closing edge is tested too.
					int i2 = (i1+1) % p.Count;
					
					Xamarin.Forms.Point p1 = p[i1];
					Xamarin.Forms.Point p2 = p[i2];
					
					// Perpendicular to the edge as (dy, -dx). It is not normalised, which scales
					// both ranges equally and leaves the comparison unchanged.
					Xamarin.Forms.Point normal = new Xamarin.Forms.Point(p2.Y - p1.Y, p1.X - p2.X);
					
					double? minA = null, maxA = null;

					foreach(Xamarin.Forms.Point aPoint in PolygonA)
					{
						double projected = normal.X*aPoint.X + normal.Y*aPoint.Y;
						
						if(minA == null || projected < minA)
						{
							minA = projected;
						}
						
						if(maxA == null || projected > maxA)
						{
							maxA = projected;
						}
					}

					double? minB = null, maxB = null;

					foreach(Xamarin.Forms.Point bPoint in PloygonB)
					{
						double projected = normal.X*bPoint.X + normal.Y*bPoint.Y;
						
						if(minB == null || projected < minB)
						{
							minB = projected;
						}
						
						if(maxB == null || projected > maxB)
						{
							maxB = projected;
						}
					}
					
					if(maxA < minB || maxB < minA)
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Checks pairs of arrays as axis-aligned rectangles built from their stored extents. At
		/// the first overlapping pair, an alert is shown and awaited and the method returns. Arrays
		/// with zero X or Y extent have no coordinates and are skipped, and fewer than two arrays
		/// means nothing is checked. Always returns 0.
		/// </summary>
		public static async Task<int> CheckForArrayOverlap(int systemId)
		{
			List<JalnevelArray> systemArrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(systemId);

			bool arrayOverlap = false;
			int systemArraysCount = systemArrays.Count;

			if(systemArraysCount < 2)
			{
				// No more than 1 array. overlap will be impossible.
				return 0;
			}
			else
			{
				int j = 0;

				// Outer loop over j, inner over k greater than j, so each unordered pair is
				// compared once; arrayOverlap doubles as the outer loop's done flag. Example with
				// 3 arrays: pairs (0,1), (0,2), (1,2), then j becomes 2, reaches count minus 1,
				// and stops.
				do
				{
					JalnevelArray array1 = systemArrays[j];

					if(array1.Enl_X_Min != array1.Enl_X_Max && array1.Enl_Y_Min != array1.Enl_Y_Max) // Make sure array has coordinates.
					{
						List<Xamarin.Forms.Point> firstPoly = new List<Xamarin.Forms.Point>();

						firstPoly.Add(new Xamarin.Forms.Point((double)array1.Enl_X_Min, (double)array1.Enl_Y_Min));
						firstPoly.Add(new Xamarin.Forms.Point((double)array1.Enl_X_Min, (double)array1.Enl_Y_Max));
						firstPoly.Add(new Xamarin.Forms.Point((double)array1.Enl_X_Max, (double)array1.Enl_Y_Max));
						firstPoly.Add(new Xamarin.Forms.Point((double)array1.Enl_X_Max, (double)array1.Enl_Y_Min));

						bool isLastArray = false;
						int k = j + 1;

						do
						{
							JalnevelArray array2 = systemArrays[k];
							
							if(array2.Enl_X_Min != array2.Enl_X_Max && array2.Enl_Y_Min != array2.Enl_Y_Max) // Make sure array has coordinates.
							{		
								List<Xamarin.Forms.Point> secondPoly = new List<Xamarin.Forms.Point>();
								
								secondPoly.Add(new Xamarin.Forms.Point((double)array2.Enl_X_Min, (double)array2.Enl_Y_Min));
								secondPoly.Add(new Xamarin.Forms.Point((double)array2.Enl_X_Min, (double)array2.Enl_Y_Max));
								secondPoly.Add(new Xamarin.Forms.Point((double)array2.Enl_X_Max, (double)array2.Enl_Y_Max));
								secondPoly.Add(new Xamarin.Forms.Point((double)array2.Enl_X_Max, (double)array2.Enl_Y_Min));
												
								if(Sync.doPloygonsIntersect(firstPoly, secondPoly))
								{
									DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Arrays {0} and {1} have array overlap", array1.Label, array2.Label);
									TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();
									
									Device.BeginInvokeOnMainThread (async () => {
										await ToolkitAlerts.DisplayAlertWithIdAsync ("ArraysOverlapAfterSync");
										alertTaskCompletion.SetResult (1);
									});
									
									await alertTaskCompletion.Task;
								
									isLastArray = true;
									arrayOverlap = true;

									return 0;
								}
								else
								{
									DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Arrays {0} and {1} do not overlap", array1.Label, array2.Label);
								}
							}

							if((k = k + 1) >= systemArraysCount)
							{
								isLastArray = true;
							}

						} while (!isLastArray);
					}

					if((j = j + 1) >= systemArraysCount - 1)
					{
						// All done.
						arrayOverlap = true;
					}

				} while (!arrayOverlap);
			}

			return 0;
		}

		/// <summary>
		/// Lays out arrays with no position in a horizontal row to the right of everything already
		/// placed. Placed arrays have a Last_Push_to_Enlighten other than the epoch and
		/// DateTime.MinValue; their x is parsed, and the half diagonal of the rightmost one is
		/// kept. Each new array is saved with Updated_Locally true so the push pass sends its
		/// position.
		/// </summary>
		void PositionArrays (List<ArraySyncMerge> syncMergeInfoArray=null)
		{
			List<JalnevelArray> arraysWithoutPositions = new List<JalnevelArray> ();
			float maxEnlDistX = 0.0f;
			double maxSqrXYFromCenter = 0.0;

			foreach (var myArray in Configuration.Instance.JalnevelDatabase.GetArraysBySystemId (this._localSystem.SystemId)) 
			{
				if ((new DateTime (1970, 1, 1).Equals (myArray.Last_Push_to_Enlighten) == false) && 
					(myArray.Last_Push_to_Enlighten.Equals (DateTime.MinValue) == false))
				{
					// Position information for an array uses curly brackets with x= and y=
					float distX = float.Parse (Regex.Replace (myArray.Enlighten_Position, @"[\{\}a-zA-Z=]", "").Split (new Char [] { ',' }) [0]);

					// distX comes from stripping braces, letters and '=' from the stored position
					// and taking the part before the first comma: "{X=120,Y=40}" becomes "120,40",
					// giving 120. System.Drawing.Point.ToString writes this same shape, so
					// positions written below parse back.
					maxEnlDistX = Math.Max (distX, maxEnlDistX);

					// Equality after Math.Max means this array holds the largest x so far, ties
					// included, so the tracked half diagonal belongs to the rightmost array.
					if (maxEnlDistX == distX) 
					{
						Xamarin.Forms.Rectangle temp = SyncUtility.enlightenRect (myArray);
						maxSqrXYFromCenter = Math.Sqrt((Math.Pow((temp.Size.Width/2.0),2) + Math.Pow((temp.Size.Height/2.0),2)));
					}
				}
				else
				{
					arraysWithoutPositions.Add (myArray);
				}
			}
			// Increment the greatest known positioned x by the arrays diameter plus a little bit for padding between arrays
			maxEnlDistX += (float)(maxSqrXYFromCenter) + MARGIN;
			// Worked layout: rightmost x 500 with half diagonal 50 gives 500 + 50 + 200 = 750. A
			// first new array with half diagonal 30 goes to x 780; a second with half diagonal 40
			// goes to 780 + 30 + 40 + 200 = 1050. All sit at y 0, and half diagonals are truncated
			// to int at each step. With nothing placed, the start is 200.
			int arraysWithoutPositionsCount = arraysWithoutPositions.Count;

			if (arraysWithoutPositionsCount >= 1) 
			{
				// Place first array that has never been positioned
				JalnevelArray aryToLayout = arraysWithoutPositions [0];
				System.Drawing.Point point = new System.Drawing.Point (0, 0);
				aryToLayout.Enlighten_Position = point.ToString();

				Xamarin.Forms.Rectangle tmpFrame = SyncUtility.enlightenRect (aryToLayout);
				double sqrXYFromCent = Math.Sqrt ((Math.Pow ((tmpFrame.Size.Width / 2.0), 2) + 
				                                  Math.Pow ((tmpFrame.Size.Height / 2.0), 2)));
				int maxDist = (int)maxEnlDistX + (int)sqrXYFromCent;
				System.Drawing.Point point2 = new System.Drawing.Point (maxDist, 0);
				aryToLayout.Enlighten_Position = point2.ToString();
				aryToLayout.Updated_Locally = true;
				Configuration.Instance.JalnevelDatabase.UpdateArrayInDb (aryToLayout);

				// Plan entries that refer to this array are pointed at the updated object, so the
				// later post or put sends the new position.
				if (syncMergeInfoArray != null)
				{
					foreach (var info in syncMergeInfoArray) 
					{
						if (info.Array != null && info.Array.ArrayId == aryToLayout.ArrayId) 
						{
							info.Array = aryToLayout;
							break;
						}
					}
				}

				// Place the remaining arrays in a row
				for (int arrayIndex = 1; arrayIndex < arraysWithoutPositionsCount; arrayIndex++) 
				{
					// Update distance for force center point of the last item placed
					JalnevelArray aryToLayout2 = arraysWithoutPositions[arrayIndex];
					Xamarin.Forms.Rectangle tmpFrame2 = SyncUtility.enlightenRect (aryToLayout2);
					
					double sqrXYFromCent2 = Math.Sqrt ((Math.Pow ((tmpFrame2.Size.Width / 2.0), 2) + 
					                                    Math.Pow ((tmpFrame2.Size.Height / 2.0), 2)));
					
					maxDist = maxDist + (int)sqrXYFromCent + (int)sqrXYFromCent2 + MARGIN;
					
					// Update the enlighten position
					System.Drawing.Point pointToUpdate = new System.Drawing.Point (maxDist, 0);
					aryToLayout2.Enlighten_Position = pointToUpdate.ToString();
					aryToLayout2.Updated_Locally = true;
					sqrXYFromCent = sqrXYFromCent2;
					Configuration.Instance.JalnevelDatabase.UpdateArrayInDb (aryToLayout2);

					if (syncMergeInfoArray != null)
					{
						foreach (var info in syncMergeInfoArray) 
						{
							if (info.Array != null && info.Array.ArrayId == aryToLayout2.ArrayId) 
							{
								info.Array = aryToLayout2;
								break;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Runs one planned action in its own transaction: whatever is open is committed first, and
		/// the block's writes are committed afterwards. A later cancel's rollback therefore cannot
		/// undo earlier completed blocks.
		/// </summary>
		async Task PerformActionBlock(ArraySyncMerge asminfo)
		{
			// Commit DB
			if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Commit();
			}

			Configuration.Instance.JalnevelDatabase.BeginTransaction();

            this._push_to_enlighten = false;

            switch (asminfo.Action)
            {
                case SyncMergeAction.SyncMergeStart:
                    // Start clears the duplicate-serial record that Get blocks fill and the finish
                    // block reads.
                    this.dupInvSerials = new List<Dictionary<string, string>>();
                    break;

                case SyncMergeAction.SyncMergeGet:
                    // A renamed pull is switched to Put, so the later post/put pass sends the new
                    // name to the server.
                    await this.GetArrayFromEnlighten(asminfo);
                    if (this._push_to_enlighten)
					{
						asminfo.Action = SyncMergeAction.SyncMergePut;
					}

                    break;

                case SyncMergeAction.SyncMergeGetRessurect:
                    // The locally flagged copy is removed and the array pulled again from the
                    // server.
                    asminfo.Array.DeleteArray(true);
                    asminfo.Array = null;
                    await this.GetArrayFromEnlighten(asminfo);
                    break;

                case SyncMergeAction.SyncMergePut:
                    await this.PutArrayToEnlighten(asminfo);
                    break;

                // Pushes only when the array still carries its local change flag.
                case SyncMergeAction.SyncMergePutIfUpdated:
                    if (asminfo.Array.Updated_Locally)
                    {
                        await this.PutArrayToEnlighten(asminfo);
                    }
                    break;

                case SyncMergeAction.SyncMergeDelete:
                    // Deleted on the server by server id first, then locally; the local deletion
                    // happens even when the server call threw and cancelled.
                    await this.DeleteArrayForSystem(asminfo);
                    asminfo.Array.DeleteArray(true);
                    break;

                case SyncMergeAction.SyncMergePost:
                    await this.SendNewArrayToEnlighten(asminfo);
                    break;

                case SyncMergeAction.SyncMergeMakeAsNew:
                    // The server id is cleared on both the plan entry and the array, and the
                    // action becomes Post, so the later post/put pass creates the array again on
                    // the server.
                    asminfo.ArrayId = 0;
                    asminfo.Array.EnlightenArrayId = 0;
                    asminfo.Array.Updated_Locally = true;
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asminfo.Array);
                    asminfo.Action = SyncMergeAction.SyncMergePost;
                    break;

                case SyncMergeAction.SyncMergeDeleteLocal:
                    asminfo.Array.DeleteArray(true);
                    break;

                case SyncMergeAction.SyncMergeFinish:
                    await this.HandleFinishBlock();
                    break;

                // Ask actions are resolved earlier. Reaching here shows a debug alert whose button
                // handler pops the sync view.
                case SyncMergeAction.SyncMergeAskUserBothChanged:
                case SyncMergeAction.SyncMergeAskUserOkToDelete:
                    // Unhandled local error
                    DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_Unexpected_Action", "Debug Alert",
                        "Unexpected Action", null, null, null, "OK", HandleError);

                    break;

                case SyncMergeAction.SyncMergeAddUnassignedDevs:
                    {
                        // Serials already used by a local inverter are skipped, and an older
                        // unassigned record for the serial is deleted and replaced. A device with
                        // an AC module serial is stored as an ACM entry, otherwise as a plain
                        // inverter entry.
                        foreach (EnlightenUnassignedDevice unassignedDev in asminfo.unassignedDevices.unassigned)
                        {
                            if (!string.IsNullOrEmpty(unassignedDev.inverter_serial_num))
                            {
                                // Don't add a duplicate.
                                JalnevelInverter inUseInverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbBySerialNumber(unassignedDev.inverter_serial_num);
                                if (inUseInverter == null)
                                {
                                    int existingUnassignedDevice = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceIdFromDbForSerialNumber(unassignedDev.inverter_serial_num);

                                    if (existingUnassignedDevice != 0)
                                    {
                                        Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(existingUnassignedDevice);
                                    }

                                    if (!string.IsNullOrEmpty(unassignedDev.ac_module_serial_num))
                                    {
                                        JalnevelDeviceUnassigned.AddUnassignedAcmSerialNumber(unassignedDev.inverter_serial_num,
                                                                                        unassignedDev.ac_module_serial_num,
                                                                                        unassignedDev.pv_module_serial_num,
                                                                                        0, // System does not exist yet on device.
                                                                                        systemIdToSync,
                                                                                        true);
                                    }
                                    else
                                    {
                                        JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumber(unassignedDev.inverter_serial_num,
                                                                             0, // System does not exist yet on device.
                                                                             systemIdToSync,
                                                                             true);
                                    }
                                }
                            }
                        }

                        break;
                    }
			}

			// Commit DB
			if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Commit();
			}

			Configuration.Instance.JalnevelDatabase.BeginTransaction();
		}

		/// <summary>
		/// ACB counterpart of PerformActionBlock, with the same commit before and after each
		/// action. Here Put and Post both send the array, EnlDeleteThenPost deletes the server copy
		/// before sending the local one, and DeleteLocalThenGet drops the local copy and pulls.
		/// NoOp and Start do nothing; any other unlisted action shows the debug alert.
		/// </summary>
		async Task PerformAcbActionBlock(AcbArraySyncMerge asminfo)
		{
			// Commit DB
			if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Commit();
			}

			Configuration.Instance.JalnevelDatabase.BeginTransaction();

			this._push_to_enlighten = false;

			switch(asminfo.action)
			{
				case AcbSyncMergeAction.SyncMergeGet :
					await this.GetAcbArrayFromEnlighten (asminfo);
					if (this._push_to_enlighten)
					{
						asminfo.action = AcbSyncMergeAction.SyncMergePut;
					}
					break;

				case AcbSyncMergeAction.SyncMergeGetRessurect :
					asminfo.acbArray.DeleteAcbArray (true);
					asminfo.acbArray = null;
					await this.GetAcbArrayFromEnlighten (asminfo);
					break;

				case AcbSyncMergeAction.SyncMergePut :
					// SendAcbArrayToEnlighten sends with the array's own server id, so Post and
					// Put use the same call.
					await this.SendAcbArrayToEnlighten (asminfo.acbArray);
					break;

				case AcbSyncMergeAction.SyncMergeDeleteLocalThenGet :
					asminfo.acbArray.DeleteAcbArray (true);
					asminfo.acbArray = null;
					await this.GetAcbArrayFromEnlighten (asminfo);
					break;

				case AcbSyncMergeAction.SyncMergeDelete :
					await this.DeleteAcbArrayForSystem (asminfo);	
					asminfo.acbArray.DeleteAcbArray(true);
					break;

				case AcbSyncMergeAction.SyncMergeEnlDeleteThenPost :
					await this.DeleteAcbArrayForSystem (asminfo);
					await this.SendAcbArrayToEnlighten (asminfo.acbArray);
					break;

				case AcbSyncMergeAction.SyncMergePost :
					await this.SendAcbArrayToEnlighten (asminfo.acbArray);
					break;

				case AcbSyncMergeAction.SyncMergeMakeAsNew :
					asminfo.enlightenArrayId = 0;
					asminfo.acbArray.EnlightenArrayId = 0;
					asminfo.acbArray.Updated_Locally = true;
					Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(asminfo.acbArray);
					asminfo.action = AcbSyncMergeAction.SyncMergePost;
					break;

				case AcbSyncMergeAction.SyncMergeDeleteLocal :
					asminfo.acbArray.DeleteAcbArray(true);
					break;

				case AcbSyncMergeAction.SyncMergeFinish :
					await this.HandleAcbFinishBlock ();
					break;

				case AcbSyncMergeAction.SyncMergeAddUnassignedAcbs :
					{
						// Only serials with no local battery record are added as unassigned ACBs.
						foreach (string unassignedAcb in asminfo.unassignedAcbs.unassigned)
						{
							if (!string.IsNullOrEmpty(unassignedAcb))
							{
								JalnevelAcBattery existingAcb = Configuration.Instance.JalnevelDatabase.GetBatteriesBySerialNumber(unassignedAcb)?.FirstOrDefault();

								if(existingAcb == null)
								{
									JalnevelDeviceUnassigned.AddUnassignedACBatterySerialNumber(unassignedAcb, 0, systemIdToSync);
								}
							}
						}
					}
					break;

				case AcbSyncMergeAction.SyncMergeNoOp :
				case AcbSyncMergeAction.SyncMergeStart :
					break;

				default :
					// Unhandled local error
					DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_Unexpected_Action", "Debug Alert",
						"Unexpected Action", null, null, null, "OK", HandleError);

					break;
			}

			// Commit DB
			if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
			{
				Configuration.Instance.JalnevelDatabase.Commit();
			}

			Configuration.Instance.JalnevelDatabase.BeginTransaction();
		}

		/// <summary>
		/// True only when a local envoy with this serial exists and has Comm_Envoy set.
		/// </summary>
		bool serialNumberIsKnownCE(string serialNum)
		{
			JalnevelEnvoy localEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(serialNum);

			if(localEnvoy != null && localEnvoy.Comm_Envoy == true)
				return true;
			else
				return false;
		}
		
		//*** Handle finish block
		async Task<int> HandleFinishBlock()
		{
			bool duplicatesFound = false;
			List<JalnevelArray> dupSerialArrays = new List<JalnevelArray> ();

			// Look for inverter serial numbers that are either duplicated within the same array or cross-array
			foreach (Dictionary<string, string> inverterDict in this.dupInvSerials)
			{
				string invSerNum = inverterDict ["serial"];

				if (SyncUtility.SerialNumberCount (invSerNum, null) > 1) 
				{
					duplicatesFound = true;

					int arrayIdToClear = Convert.ToInt32 (inverterDict ["enlightenArrayId"]);
					JalnevelArray tmpArr = Configuration.Instance.JalnevelDatabase.GetArrayByEnlightenArrayId (arrayIdToClear);

					// An unknown server array id ends the whole scan, not just this entry.
					if (tmpArr == null) 
						break;

					int nodeToClear = Configuration.Instance.JalnevelDatabase.GetNodeIdFromInverterandArrayFromDb (invSerNum, tmpArr.ArrayId);

					if (nodeToClear > 0) 
					{
						SyncUtility.ClearNodeInverter (nodeToClear);
						// Tick arithmetic relative to the epoch; the result equals
						// Last_Enlighten_Update minus one tick. Example: an update at epoch plus
						// 500 ticks gives a push time at epoch plus 499 ticks.
						long ticks = (tmpArr.Last_Enlighten_Update-(new DateTime (1970,1,1))).Ticks;
						ticks--;
						tmpArr.Last_Push_to_Enlighten = new DateTime ((ticks) + (new DateTime (1970,1,1)).Ticks);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "HandleFinishBlock: Array = " + tmpArr.Label);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "HandleFinishBlock: Last_Enlighten_Update = " + tmpArr.Last_Enlighten_Update.ToString());
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "HandleFinishBlock: Last_Push_to_Enlighten = " + tmpArr.Last_Push_to_Enlighten.ToString());
						Configuration.Instance.JalnevelDatabase.UpdateArrayInDb (tmpArr);

						bool found = false;

						foreach (var a in dupSerialArrays)
						{
							if (a.ArrayId == tmpArr.ArrayId) 
							{
								found = true;
								break;
							}
						}

						if (found == false) 
						{
							dupSerialArrays.Add (tmpArr);
						}
					}
				}
			}

			if (duplicatesFound == true) 
			{
				// Sort them in alphabetical order.
				dupSerialArrays = dupSerialArrays.OrderBy (a => a.Label).ToList ();
				string arraysString = string.Join (", ", dupSerialArrays.Select (m => m.Label));

				var replaceText = new Dictionary<string, string> ();
				replaceText.Add ("%{arrayNames}", arraysString);

				_isSyncIncomplete = true;

				TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();

				Device.BeginInvokeOnMainThread (async () => {
					await ToolkitAlerts.DisplayAlertWithIdAsync ("DuplicateIncomingArraySerialNumbers", replaceText);
					alertTaskCompletion.SetResult (1);
				});

				await alertTaskCompletion.Task;
			}
			
			return 0;
		}

		/// <summary>
		/// Recounts batteries over all local ACB arrays and stores the count as Expected_ACB_Count
		/// when it differs. If any batteries exist and the system has more than one envoy, an alert
		/// is shown and awaited and the sync cancelled. Example: arrays with 3 and 1 batteries give
		/// 4, and with 2 envoys that cancels. Always returns 0.
		/// </summary>
		async Task<int> HandleAcbFinishBlock()
		{
			int acbCount = 0;

			List<JalnevelAcbArray> Acbs = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId (this._localSystem.SystemId);
			if (Acbs != null)
			{
				foreach(JalnevelAcbArray arr in Acbs)
				{
					List<JalnevelAcBattery> batteriesInArray = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(arr.ArrayId);

					if(batteriesInArray != null)
					{
						acbCount += batteriesInArray.Count;
					}
				}
			}

			if (this._localSystem.Expected_ACB_Count != acbCount)
			{
				_localSystem.Expected_ACB_Count = acbCount;
				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(_localSystem);
			}

			List<JalnevelEnvoy> localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this._localSystem.SystemId);

			if(acbCount > 0 && localEnvoys.Count > 1)
			{
				TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();
				
				Device.BeginInvokeOnMainThread (async () => {
					await ToolkitAlerts.DisplayAlertWithIdAsync ("SyncTooManyEnvoys");
					alertTaskCompletion.SetResult (1);
				});
				
				await alertTaskCompletion.Task;
				this.syncCancel();
			}

			return 0;
			
		}

		//*** Send the new array to enlighten
		async Task SendNewArrayToEnlighten(ArraySyncMerge asmInfo)
		{
			try
			{
				string body = "array=";
				string dict = SyncUtility.SimpleDictionaryForNewArray(asmInfo.Array);
				body += dict;
				
				SendResult result = await this.SendArrayForSystem(asmInfo.ArrayId, body);

				if(result.success)
				{
					asmInfo.Array = this.UpdateArrayId(asmInfo, result.content);
					
					if(Configuration.Instance.JalnevelDatabase.IsInTransaction())
					{
						Configuration.Instance.JalnevelDatabase.Commit();
					}

					asmInfo.ArrayId = asmInfo.Array.EnlightenArrayId;

					// Sync nodes to the new array, and with new position.
					await this.PutArrayToEnlighten(asmInfo);
				}
			}
			catch(Exception)
			{
				this.syncCancel();
			}
		}

		/// <summary>
		/// Reads array_id from the server JSON and writes it to both the plan entry and the local
		/// array record.
		/// </summary>
		JalnevelArray UpdateArrayId(ArraySyncMerge asmInfo, string data)
		{
			EnlightenArray enlightenArray = JsonConvert.DeserializeObject<EnlightenArray>(data);

			asmInfo.ArrayId = enlightenArray.array_id;
			asmInfo.Array.EnlightenArrayId = enlightenArray.array_id;
			Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);

			return asmInfo.Array;
		}

		/// <summary>
		/// Uses the plan's server array id. Only an exception cancels; the call's return value is
		/// not examined.
		/// </summary>
		async Task DeleteArrayForSystem(ArraySyncMerge asmInfo)
		{
			try
			{
				await EnlightenAPI.DeleteEnlightenArray(this._localSystem.EnlightenSystemId, asmInfo.ArrayId);
			}
			catch(Exception)
			{
				this.syncCancel();
			}
		}

		async Task DeleteAcbArrayForSystem(AcbArraySyncMerge asmInfo)
		{
			try
			{
				await EnlightenAPI.DeleteEnlightenAcbArray(this._localSystem.EnlightenSystemId, asmInfo.enlightenArrayId);
			}
			catch(Exception)
			{
				this.syncCancel();
			}
		}

		/// <summary>
		/// Sends the full array (nodes and position). On success the local array is rebuilt from
		/// the response and its timestamps set from the same JSON. On any failure the sync cancels
		/// and the push time is set to the epoch: PositionArrays then treats the array as
		/// unpositioned and MergeSyncArray sees it as older than the server copy.
		/// </summary>
		async Task PutArrayToEnlighten(ArraySyncMerge asmInfo)
		{
			try
			{
				string body = "array=";
				string dict = SyncUtility.DictionaryForArray(asmInfo.Array);
				body += dict;
				
				SendResult result = await this.SendArrayForSystem(asmInfo.Array.EnlightenArrayId, body);
				JalnevelArray jalnevelArray = null;

				if(result.success)
				{
					jalnevelArray = this.UseReturnedArrayData(result.content);
				}

				if(jalnevelArray != null)
				{
					// It's ok to always set the new timestamps
					asmInfo.Array = jalnevelArray;
					
					// finalArray is the object UseReturnedArrayData just returned, so this updates
					// asmInfo.Array.
					SyncUtility.UpdateArrayTimestampsWithData(this.finalArray, result.content);
				}
				else
				{
					this.syncCancel();

					//*** Get an array already in Enlighten The next pass will update it.
	                //*** This happens if a dup serial number is detected after getting a new array for the first time.
					asmInfo.Array.Last_Push_to_Enlighten = new DateTime (1970, 1, 1); // This means that it Enlighten doesn't have data for it and to move it to the bottom of the array stack.
					Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten Cancel: Array = " + asmInfo.Array.Label);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten Cancel: Last_Enlighten_Update = " + asmInfo.Array.Last_Enlighten_Update.ToString());
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten Cancel: Last_Push_to_Enlighten = " + asmInfo.Array.Last_Push_to_Enlighten.ToString());
				}
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "PutArrayToEnlighten Exception:: " + ex.Message);

				this.syncCancel();

				//*** Get an array already in Enlighten The next pass will update it.
                //*** This happens if a dup serial number is detected after getting a new array for the first time.
				asmInfo.Array.Last_Push_to_Enlighten = new DateTime (1970, 1, 1);
				Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten-catch: Array = " + asmInfo.Array.Label);
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten-catch: Last_Enlighten_Update = " + asmInfo.Array.Last_Enlighten_Update.ToString());
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "PutArrayToEnlighten-catch: Last_Push_to_Enlighten = " + asmInfo.Array.Last_Push_to_Enlighten.ToString());
			}
		}

		/// <summary>
		/// Cancels on an unsuccessful send but still returns the result so the caller can branch on
		/// success.
		/// </summary>
		async Task<SendResult> SendArrayForSystem(int enlightenArrayId, string bodyData)
		{
			SendResult result = await EnlightenAPI.SendEnlightenArray(this._localSystem.EnlightenSystemId,
																						  enlightenArrayId,
																						  bodyData);
			if (result.success == false)
			{
				this.syncCancel();
			}

			return result;
		}

		/// <summary>
		/// Sends one ACB array with its own server id. On success the array is rebuilt from the
		/// response and its timestamps set; reassigning the parameter does not change the caller's
		/// reference. On failure the sync cancels and Last_Enlighten_Update is set to the epoch.
		/// MergeSyncAcbArray compares that field, so a later server time makes the next sync treat
		/// the array as changed on the server.
		/// </summary>
		async Task SendAcbArrayToEnlighten (JalnevelAcbArray acbArray)
		{
			try 
			{
				string encodedEnlAcbArrayModel = SyncUtility.EnlightenAcbArrayForJalnevelAcbArray(acbArray);
				SendResult result = await this.SendAcbArrayForSystem(acbArray.EnlightenArrayId, encodedEnlAcbArrayModel);

				JalnevelAcbArray returnedAcbArray = null;

				if(result.success)
				{
					returnedAcbArray = this.UseReturnedAcbArrayData(acbArray.ArrayId, result.content);
				}

				if (returnedAcbArray != null)
				{
					// It's ok to always set the new timestamps
					acbArray = returnedAcbArray;
			
					SyncUtility.UpdateAcbArrayTimestampsWithData(this.finalAcbArray, result.content);
				}
				else
				{
					this.syncCancel();

					acbArray.Last_Enlighten_Update = new DateTime (1970, 1, 1);
					Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "SendAcbArrayToEnlighten Cancel: Array = " + acbArray.Label);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "SendAcbArrayToEnlighten Cancel: Last_Enlighten_Update = " + acbArray.Last_Enlighten_Update.ToString());
				}
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "SendAcbArrayToEnlighten Exception:: " + ex.Message);

				this.syncCancel();

				acbArray.Last_Enlighten_Update = new DateTime (1970, 1, 1);
				Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "SendAcbArrayToEnlighten-catch: Array = " + acbArray.Label);
				DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "SendAcbArrayToEnlighten-catch: Last_Enlighten_Update = " + acbArray.Last_Enlighten_Update.ToString());
			}
		}

		async Task<SendResult> SendAcbArrayForSystem(int enlightenAcbArrayId, string bodyData)
		{
			SendResult result = await EnlightenAPI.SendEnlightenAcbArray(this._localSystem.EnlightenSystemId,
				enlightenAcbArrayId,
				bodyData);
			
			if (result.success == false)
			{
				this.syncCancel();
			}
			
			return result;
		}

		//*** Get array from enlighten
		async Task GetArrayFromEnlighten(ArraySyncMerge asmInfo)
		{
			try
			{
				string arrayData = await EnlightenAPI.GetEnlightenArray(this._localSystem.EnlightenSystemId,
                                                                                 asmInfo.ArrayId);
                
				// Check for possible error
				List<string> inverterSNs = SyncUtility.GetInverterSNsInJSONData(arrayData);

				if (inverterSNs == null)
				{
					this.syncCancel();
					return;
				}

				bool hasDuallySNs = SyncUtility.DuallySNsInJSONData(arrayData);
				string arrayLabel = SyncUtility.GetArrayLabelFromJSONData(arrayData);

				if (hasDuallySNs == true)
				{
					Dictionary<string, string> replaceText = new Dictionary<string, string>();
					replaceText.Add("%{arrayName}", arrayLabel);

					this._isSyncIncomplete = true;
					await ToolkitAlerts.DisplayAlertWithIdAsync("Duallies", replaceText);
					return;
				}

				foreach (string inverterSN in inverterSNs)
				{
					// Check duplicates
					if (SyncUtility.SerialNumberCount(inverterSN, asmInfo.Array) > 0)
					{
						Dictionary<string, string> dict = new Dictionary<string, string>();
						dict.Add("serial", inverterSN);
						dict.Add("enlightenArrayId", asmInfo.ArrayId.ToString());
						this.dupInvSerials.Add(dict);
					}
				}

				// Recording happens before the rebuild, so HandleFinishBlock can check counts
				// after every pull has run.
				asmInfo.Array = this.UseReturnedArrayData(arrayData);

				if (asmInfo.Array != null)
				{
					// asmInfo.Array.ArrayId is the rebuilt array's id, which the name clash check
					// excludes.
					if(SyncUtility.IsDuplicateArrayName(_localSystem, asmInfo.Array.ArrayId, arrayLabel) == true)
					{
						// Name exists on the device, but not in Enlighten.
						asmInfo.Array.Label = SyncUtility.GetUniqueArrayName(arrayLabel, (int)asmInfo.Array.SystemId);
						Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);
						_push_to_enlighten = true; // When this array gets dequeued after sync for merge operations, it will push this array back up to enlighten with the new name.
					}
					else
					{ 
						// Check for possible error
						SyncUtility.UpdateArrayTimestampsWithData(asmInfo.Array, arrayData);
					}
				}
				else
				{
					// Error getting array data.
					this.syncCancel();

                    //*** Get an array already in Enlighten The next pass will update it.
                    //*** This happens if a dup serial number is detected after getting a new array for the first time.
					if(asmInfo.Array != null)
					{
						asmInfo.Array.Last_Push_to_Enlighten = new DateTime (1970, 1, 1); // This means that it Enlighten doesn't have data for it and to move it to the bottom of the array stack.
						Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten: Array = " + asmInfo.Array.Label);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten: Last_Enlighten_Update = " + asmInfo.Array.Last_Enlighten_Update.ToString());
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten: Last_Push_to_Enlighten = " + asmInfo.Array.Last_Push_to_Enlighten.ToString());
					}
				}
			}
			catch(Exception ex)
			{
				this.syncCancel();

				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, ex.Message);

				//*** Get an array already in Enlighten The next pass will update it.
                //*** This happens if a dup serial number is detected after getting a new array for the first time.
				if (asmInfo.Array != null)
				{
					asmInfo.Array.Last_Push_to_Enlighten = new DateTime (1970, 1, 1); // This means that it Enlighten doesn't have data for it and to move it to the bottom of the array stack.
					Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(asmInfo.Array);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten-catch: Array = " + asmInfo.Array.Label);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten-catch: Last_Enlighten_Update = " + asmInfo.Array.Last_Enlighten_Update.ToString());
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten-catch: Last_Push_to_Enlighten = " + asmInfo.Array.Last_Push_to_Enlighten.ToString());
				}
			}
		}

		/// <summary>
		/// ACB counterpart of GetArrayFromEnlighten, without the serial duplicate checks. The
		/// current local array id is passed on so UseReturnedAcbArrayData deletes that array before
		/// creating its replacement. For arrays only on the server the id is 0 and nothing is
		/// deleted.
		/// </summary>
		async Task GetAcbArrayFromEnlighten(AcbArraySyncMerge asmInfo)
		{
			try
			{
				SendResult result = await EnlightenAPI.GetEnlightenAcbArray(this._localSystem.EnlightenSystemId,
					asmInfo.enlightenArrayId);

				if(result.success == false)
				{
					this.syncCancel();
					return;
				}

				// Check for possible error
				var acBatterySNs = SyncUtility.GetAcBatterySNsInEnlightenAcbArrayJson(result.content);

				if (acBatterySNs == null)
				{
					this.syncCancel();
					return;
				}

				string acbArrayLabel = SyncUtility.GetAcbArrayLabelFromJSONData(result.content);

				int currentLocalArrayId = 0;
				if(asmInfo.acbArray != null)
				{
					currentLocalArrayId = asmInfo.acbArray.ArrayId;
				}

				//// Assign the new data from enlighten
				asmInfo.acbArray = this.UseReturnedAcbArrayData(currentLocalArrayId, result.content);

				if (asmInfo.acbArray != null)
				{
					if(SyncUtility.IsDuplicateAcbArrayName(_localSystem, asmInfo.acbArray.ArrayId, acbArrayLabel) == true)
					{
						// Name exists on the device, but not in Enlighten.
						asmInfo.acbArray.Label = SyncUtility.GetUniqueAcbArrayName(acbArrayLabel, asmInfo.acbArray.SystemId);
						Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(asmInfo.acbArray);
						_push_to_enlighten = true; // When this array gets dequeued after sync for merge operations, it will push this array back up to enlighten with the new name.
					}
					else
					{ 
						// Check for possible error
						SyncUtility.UpdateAcbArrayTimestampsWithData(asmInfo.acbArray, result.content);
					}
				}
				else
				{
					// Error getting array data.
					this.syncCancel();

					if(asmInfo.acbArray != null)
					{
						asmInfo.acbArray.Last_Enlighten_Update = new DateTime (1970, 1, 1); // This means that it Enlighten doesn't have data for it and to move it to the bottom of the array stack.
						Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(asmInfo.acbArray);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten: Array = " + asmInfo.acbArray.Label);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten: Last_Enlighten_Update = " + asmInfo.acbArray.Last_Enlighten_Update.ToString());
					}
				}
			}
			catch(Exception ex)
			{
				this.syncCancel();

				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, ex.Message);

				if (asmInfo.acbArray != null)
				{
					asmInfo.acbArray.Last_Enlighten_Update = new DateTime (1970, 1, 1); // This means that it Enlighten doesn't have data for it and to move it to the bottom of the array stack.
					Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(asmInfo.acbArray);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten-catch: Array = " + asmInfo.acbArray.Label);
					DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "GetArrayFromEnlighten-catch: Last_Enlighten_Update = " + asmInfo.acbArray.Last_Enlighten_Update.ToString());
				}
			}
		}

		/// <summary>
		/// Replaces the local array that has this server id with a fresh one built from the JSON,
		/// moving the change flags from the old local id to the new one. Example: local array 7
		/// with flags (true, false) is deleted, the new array gets id 12, and both maps get key 12
		/// with the same values. With no match, the new array gets false flags.
		/// </summary>
		JalnevelArray UseReturnedArrayData(string jsonData)
		{
			EnlightenArrayModules eAryMod = Newtonsoft.Json.JsonConvert.DeserializeObject<EnlightenArrayModules>(jsonData);
			JalnevelArray returnedArray = Configuration.Instance.JalnevelDatabase.GetArrayByEnlightenArrayId(eAryMod.array_id);
			bool wasUpdatedInEnlighten = false;
			bool wasUpdatedLocally = false;

			if (returnedArray != null)
			{
				if (arraysUpdatedInEnlighten.TryGetValue (returnedArray.ArrayId, out wasUpdatedInEnlighten) == true) 
				{
					arraysUpdatedInEnlighten.Remove (returnedArray.ArrayId);
				}

				if (arraysUpdatedLocally.TryGetValue (returnedArray.ArrayId, out wasUpdatedLocally) == true) 
				{
					arraysUpdatedLocally.Remove (returnedArray.ArrayId);
				}

				returnedArray.DeleteArray (true);	
				returnedArray = null;
			}
			returnedArray = SyncUtility.CreateNewArrayForSystem(eAryMod, _localSystem.SystemId);

			this.finalArray = returnedArray;
			arraysUpdatedInEnlighten.Add (returnedArray.ArrayId, wasUpdatedInEnlighten);
			arraysUpdatedLocally.Add (returnedArray.ArrayId, wasUpdatedLocally);

			return returnedArray;
		}

		/// <summary>
		/// Deletes the local ACB array with the given id when it is non-zero and found, then
		/// creates one from the server JSON; no flag maps are carried over.
		/// </summary>
		JalnevelAcbArray UseReturnedAcbArrayData(int forAcbArrayId, string jsonData)
		{
			EnlightenAcbArray eAryMod = Newtonsoft.Json.JsonConvert.DeserializeObject<EnlightenAcbArray>(jsonData);
			JalnevelAcbArray returnedAcbArray = null;

			if(forAcbArrayId !=0)
			{
				returnedAcbArray = Configuration.Instance.JalnevelDatabase.GetAcbArrayByArrayId(forAcbArrayId);
			}

			if (returnedAcbArray != null && returnedAcbArray.ArrayId != 0)
			{
				returnedAcbArray.DeleteAcbArray (true);	
			}

			returnedAcbArray = SyncUtility.CreateAcbArrayFromEnlightenData(eAryMod, _localSystem);
			this.finalAcbArray = returnedAcbArray;
			
			return returnedAcbArray;
		}

		// Returns a list of acb array sync-merge information
		async Task<List<AcbArraySyncMerge>> MergeSyncAcbArray (string enlightenAcbArrayJsonData)
		{
			List<AcbArraySyncMerge> finalAcbArraySyncMergeArray = new List<AcbArraySyncMerge> ();
			List<JalnevelAcbArray> localAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId (this._localSystem.SystemId);

			if (String.IsNullOrEmpty(enlightenAcbArrayJsonData)) 
			{
				// This happens because the system has battery serial numbers, but the system is not in Enlighten yet.
				// Send all the local arrays to Enlighten with a post.
				if(_localSystem.EnlightenSystemId == 0)
				{
					foreach (JalnevelAcbArray localArray in localAcbArrays)
					{
						AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
						syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergePost;
						syncAcbArrayMerge.enlightenArrayId = 0;
						syncAcbArrayMerge.acbArray = localArray;
						finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
					}

					return finalAcbArraySyncMergeArray;
				}
				else
				{ 
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ACB Array data bad");
					return null;
				}
			}

			EnlightenAcbArrayInfo enlightenAcbArrays = JsonConvert.DeserializeObject<EnlightenAcbArrayInfo> (enlightenAcbArrayJsonData);

			if (enlightenAcbArrays == null || enlightenAcbArrays.battery_arrays == null) 
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ACB Array data bad");
				return null;
			}

			// More than one server battery array stops planning with an alert.
			if (enlightenAcbArrays.battery_arrays.Count > 1)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Enlighten had more than one ACB Array! Can't sync.");
				await ToolkitAlerts.DisplayAlertWithIdAsync("SyncTooManyAcbArrays");
				return null;
			}

			List<int> enlightenArrayIds = new List<int> ();
			List<int> arraysUpToDateInEnlighten = new List<int> (); // Array IDs
			List<int> updateMeAry = new List<int> (); // Array IDs
			foreach (EnlightenAcbArray enlightenArray in enlightenAcbArrays.battery_arrays)
			{
				JalnevelAcbArray localArray = null;

				if (0 != enlightenArray.battery_array_id) 
				{
					enlightenArrayIds.Add(enlightenArray.battery_array_id);
					localArray = Configuration.Instance.JalnevelDatabase.GetAcbArrayByEnlightenArrayId(enlightenArray.battery_array_id);
				}
				else
				{
					return null;
				}

				if (localArray != null)
				{
					// Check dates
					DateTime enlightenArrayDate = Configuration.Instance.FromUnixTime(enlightenArray.updated_at);				
					DateTime lastEnlightenUpdate = localArray.Last_Enlighten_Update;

					if (lastEnlightenUpdate.Equals (enlightenArrayDate)) 
					{
						arraysUpToDateInEnlighten.Add (enlightenArray.battery_array_id);
						this.acbArraysUpdatedInEnlighten.Add (enlightenArray.battery_array_id, false);
					}
					else if (localArray.Last_Enlighten_Update < enlightenArrayDate)
					{
						updateMeAry.Add (enlightenArray.battery_array_id);
						this.acbArraysUpdatedInEnlighten.Add (enlightenArray.battery_array_id, true);
					}	
				}
			}

			// Non-flagged and flagged local arrays are read separately; the flagged ones' server
			// ids form flaggedMeAry.
			List<JalnevelAcbArray> allLocalArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(this._localSystem.SystemId, false);
			List<JalnevelAcbArray> flaggedArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(this._localSystem.SystemId, true);

			List<int> postMeAry = new List<int>();

			foreach (JalnevelAcbArray array in allLocalArrays)
			{
				if (0 == array.EnlightenArrayId || enlightenArrayIds.Contains(array.EnlightenArrayId) == true)
				{
					postMeAry.Add (array.ArrayId); // Local Array ID needed to complete the post.
				}
			}

			List<int> localEnlightenArrayIds = new List<int>();

			foreach(JalnevelAcbArray localArray in allLocalArrays)
			{
				if (localArray.EnlightenArrayId != 0)  // 0 is newly added
				{
					localEnlightenArrayIds.Add (localArray.EnlightenArrayId);
				}
			}

			List<int> flaggedMeAry = new List<int>();

			foreach(JalnevelAcbArray flaggedArray in flaggedArrays)
			{
				flaggedMeAry.Add (flaggedArray.EnlightenArrayId);
			}

			List<int> unUpdatedLocallyMeAry = new List<int>();

			foreach (JalnevelAcbArray array in allLocalArrays)
			{
				if (0 != array.EnlightenArrayId && false == array.Updated_Locally)
				{
					unUpdatedLocallyMeAry.Add (array.EnlightenArrayId);
				}
			}

			List<int> syncItemsArray = new List<int> ();
			
			foreach (JalnevelAcbArray array in allLocalArrays)
			{
				if (0 != array.EnlightenArrayId && true == array.Updated_Locally)
				{
					syncItemsArray.Add (array.EnlightenArrayId);
				}
			}

			// Arrays known locally that Enlighten no longer has.
			List<int> deletedInEnlightenAry = new List<int> ();
			// deletedInEnlighten is the local server ids plus the flagged ids, minus the server
			// ids; newInEnlighten is the server ids minus both local groups. Example: local {5,
			// 6}, flagged {7}, server {5, 8} gives deleted {6, 7} and new {8}.
			deletedInEnlightenAry.AddRange (localEnlightenArrayIds);
			deletedInEnlightenAry = deletedInEnlightenAry.Union (flaggedMeAry).ToList ();
			deletedInEnlightenAry = deletedInEnlightenAry.Except (enlightenArrayIds).ToList ();

			// Arrays in Enlighten that are not known locally.
			List<int> newInEnlightenAry = new List<int> ();
			newInEnlightenAry.AddRange (enlightenArrayIds);
			newInEnlightenAry = newInEnlightenAry.Except (localEnlightenArrayIds).ToList ();
			newInEnlightenAry = newInEnlightenAry.Except (flaggedMeAry).ToList ();

			// Unchanged locally and up to date in Enlighten.
			List<int> tmpAryA = new List<int> ();
			// Grid of outcomes. Unchanged: up to date gives NoOp, updated gives Get, deleted gives
			// Delete. Changed: up to date gives Put, updated gives the both-changed question,
			// deleted gives MakeAsNew. Flagged: up to date gives Delete, updated gives
			// GetRessurect, deleted gives DeleteLocal. Unlike regular arrays, an unchanged ACB
			// array gone from the server is deleted without asking.
			tmpAryA.AddRange (unUpdatedLocallyMeAry);
			foreach (int item in tmpAryA.Intersect (arraysUpToDateInEnlighten).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeNoOp;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Changed locally and up to date in Enlighten.
			List<int> tmpAryB = new List<int> ();
			tmpAryB.AddRange (syncItemsArray);
			foreach (int item in tmpAryB.Intersect (arraysUpToDateInEnlighten).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergePut;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Deleted locally and up to date in Enlighten.
			List<int> tmpAryC = new List<int> ();
			tmpAryC.AddRange (flaggedMeAry);
			foreach (int item in tmpAryC.Intersect (arraysUpToDateInEnlighten).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeDelete;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// New local arrays: ask the user if Enlighten has an unknown array, otherwise post.
			foreach (JalnevelAcbArray localArray in localAcbArrays)
			{
				// Each new local array is paired with the first unclaimed server-only array, and
				// the user is asked which to keep; once those run out, new local arrays are
				// posted. Example: two new local arrays and one server-only array give one
				// keep-one question and one Post.
				if (localArray.EnlightenArrayId == 0)
				{
					if (newInEnlightenAry.Count != 0)
					{
						AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
						syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeAskUserKeepEnlOrOurs;
						syncAcbArrayMerge.enlightenArrayId = newInEnlightenAry[0];
						syncAcbArrayMerge.acbArray = localArray;
						finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
						newInEnlightenAry.Remove (newInEnlightenAry[0]);
					}
					else
					{
						AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
						syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergePost;
						syncAcbArrayMerge.enlightenArrayId = 0;
						syncAcbArrayMerge.acbArray = localArray;
						finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
					}
				}
			}

			// Unchanged locally and updated in Enlighten.
			List<int> tmpAryD = new List<int> ();
			tmpAryD.AddRange (unUpdatedLocallyMeAry);
			foreach (int item in tmpAryD.Intersect (updateMeAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeGet;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Changed locally and updated in Enlighten.
			List<int> tmpAryE = new List<int> ();
			tmpAryE.AddRange (syncItemsArray);
			foreach (int item in tmpAryE.Intersect (updateMeAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeAskUserBothChanged;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Deleted locally and updated in Enlighten.
			List<int> tmpAryF = new List<int> ();
			tmpAryF.AddRange (flaggedMeAry);
			foreach (int item in tmpAryF.Intersect (updateMeAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeGetRessurect;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Unchanged locally and deleted in Enlighten.
			List<int> tmpAryG = new List<int> ();
			tmpAryG.AddRange (unUpdatedLocallyMeAry);
			foreach (int item in tmpAryG.Intersect (deletedInEnlightenAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeDelete;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Changed locally and deleted in Enlighten.
			List<int> tmpAryH = new List<int> ();
			tmpAryH.AddRange (syncItemsArray);
			foreach (int item in tmpAryH.Intersect (deletedInEnlightenAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeMakeAsNew;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Deleted locally and deleted in Enlighten.
			List<int> tmpAryI = new List<int> ();
			tmpAryI.AddRange (flaggedMeAry);
			foreach (int item in tmpAryI.Intersect (deletedInEnlightenAry).ToList())
			{
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeDeleteLocal;
				syncAcbArrayMerge.enlightenArrayId = item;
				syncAcbArrayMerge.acbArray = localAcbArrays.Find (a => a.EnlightenArrayId.Equals (item));
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			// Remaining arrays only in Enlighten.
			foreach (int item in newInEnlightenAry)
			{
				// Server-only arrays not claimed above are pulled, and their entries carry no
				// local array.
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeGet;
				syncAcbArrayMerge.enlightenArrayId = item;
				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}
			
			// Call for unassigned array data
			if (enlightenAcbArrays.unassigned != null && enlightenAcbArrays.unassigned.Count > 0)
			{
				// Unassigned battery serials from the server become one entry, handled in the last
				// pass.
				AcbArraySyncMerge syncAcbArrayMerge = new AcbArraySyncMerge ();
				syncAcbArrayMerge.action = AcbSyncMergeAction.SyncMergeAddUnassignedAcbs;
				syncAcbArrayMerge.enlightenArrayId = 0;
				syncAcbArrayMerge.acbArray = null;

				syncAcbArrayMerge.unassignedAcbs = new EnlightenUnassignedAcbs();
				syncAcbArrayMerge.unassignedAcbs.unassigned = enlightenAcbArrays.unassigned.ToList();

				finalAcbArraySyncMergeArray.Add (syncAcbArrayMerge);
			}

			return finalAcbArraySyncMergeArray;
		}
		
		/// <summary>
		/// Builds the regular array plan like MergeSyncAcbArray, but dates are compared with
		/// Last_Push_to_Enlighten. A server entry with id 0 only shows a debug alert, while a
		/// missing or non-numeric updated_at on a known array shows one and returns null.
		/// Never-posted local arrays are always posted, and an unchanged array deleted on the
		/// server becomes a question. Null JSON or array list returns null.
		/// </summary>
		List<ArraySyncMerge> MergeSyncArray (string arrayJsonData)
		{
			List<ArraySyncMerge> finalArraySyncMergeArray = new List<ArraySyncMerge>();

			EnlightenArrays enlightenArrays = JsonConvert.DeserializeObject<EnlightenArrays>(arrayJsonData);

			if (enlightenArrays == null)
			{
				return null;
			}

			List<int> enlightenArrayIds;
			List<int> arraysUpToDateInEnlighten;
			List<int> updateMeAry;

			if (enlightenArrays.arrays != null)
			{
				enlightenArrayIds = new List<int>();
				arraysUpToDateInEnlighten = new List<int>(); // Array IDs
				updateMeAry = new List<int>(); // Array IDs
				 
				foreach (EnlightenArray enlightenArray in enlightenArrays.arrays)
				{
					JalnevelArray localArray = null;

					if (0 != enlightenArray.array_id)
					{
						enlightenArrayIds.Add(enlightenArray.array_id);
					  	localArray = Configuration.Instance.JalnevelDatabase.GetArrayByEnlightenArrayId (enlightenArray.array_id);
				 
					}
					else
					{
						DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_Unexpected_Format", "Debug Alert",
							"unexpected data format", null, null, null, "OK", HandleError);
					}
					
					if (localArray != null)
					{
						// Check dates
						if (string.IsNullOrEmpty(enlightenArray.updated_at))
						{
							DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_No_Last_Enlighten", "Debug Alert",
								"no last enlighten update date", null, null, null, "OK", HandleError);
							return null;
						}
						
						long tempUpdatedAt;
						if (long.TryParse(enlightenArray.updated_at, out tempUpdatedAt) == false)
						{
							DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_No_Last_Enlighten", "Debug Alert",
								"no last enlighten update date", null, null, null, "OK", HandleError);
							return null;
						}

						// Equal values mean up to date, and an earlier local push time means the
						// server copy is newer. A later local value puts the array in neither
						// list.
						DateTime enlightenArrayDate = Configuration.Instance.FromUnixTime(int.Parse (enlightenArray.updated_at));				
						DateTime lastEnlightenUpdate = localArray.Last_Push_to_Enlighten;

						if (lastEnlightenUpdate.Equals (enlightenArrayDate))
						{
							arraysUpToDateInEnlighten.Add(enlightenArray.array_id);
							this.arraysUpdatedInEnlighten.Add(enlightenArray.array_id, false);
						}
						else if (localArray.Last_Push_to_Enlighten < enlightenArrayDate)
						{
							updateMeAry.Add(enlightenArray.array_id);
							this.arraysUpdatedInEnlighten.Add(enlightenArray.array_id, true);
						}
					}
				}

				// Local ids are split into non-flagged server ids, flagged ids, and, among the
				// non-flagged, unchanged and changed ones. Non-flagged arrays with server id 0
				// fall only into the never-posted group below.
				List<JalnevelArray> allLocalArrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId (this._localSystem.SystemId);
				List<int> allLocalArrayIds = new List<int> ();

				foreach (JalnevelArray ea in allLocalArrays) 
				{
					if (0 != ea.EnlightenArrayId && false == ea.Flagged_for_Deletion) 
					{
						allLocalArrayIds.Add (ea.EnlightenArrayId);
					}
				}

				List<int> flaggedMeAry = new List<int> ();

				foreach (JalnevelArray ea in allLocalArrays) 
				{
					if (ea.Flagged_for_Deletion) 
					{
						flaggedMeAry.Add (ea.EnlightenArrayId);
					}
				}

				List<int> unUpdatedLocallyMeAry = new List<int> ();

				foreach (JalnevelArray ea in allLocalArrays) 
				{
					if (0 != ea.EnlightenArrayId && false == ea.Flagged_for_Deletion && false == ea.Updated_Locally) 
					{
						unUpdatedLocallyMeAry.Add (ea.EnlightenArrayId);
					}
				}
					
				List<int> syncItemsArray = new List<int> ();
				
				foreach (JalnevelArray ea in allLocalArrays) 
				{
					if (0 != ea.EnlightenArrayId && false == ea.Flagged_for_Deletion && true == ea.Updated_Locally) 
					{
						syncItemsArray.Add (ea.EnlightenArrayId);
					}
				}

				// Arrays known locally that Enlighten no longer has.
				List<int> deletedInEnlightenAry = new List<int> ();
				// Same set arithmetic as the ACB plan: local {5, 6}, flagged {7}, server {5, 8}
				// gives deleted {6, 7} and new {8}.
				deletedInEnlightenAry.AddRange (allLocalArrayIds);
				deletedInEnlightenAry = deletedInEnlightenAry.Union (flaggedMeAry).ToList ();
				deletedInEnlightenAry = deletedInEnlightenAry.Except (enlightenArrayIds).ToList ();

				// Arrays in Enlighten that are not known locally.
				List<int> newInEnlightenAry = new List<int> ();
				newInEnlightenAry.AddRange (enlightenArrayIds);
				newInEnlightenAry = newInEnlightenAry.Except (allLocalArrayIds).ToList ();
				newInEnlightenAry = newInEnlightenAry.Except (flaggedMeAry).ToList ();

				// Unchanged locally and up to date in Enlighten.
				List<int> tmpAryA = new List<int> ();
				tmpAryA.AddRange (unUpdatedLocallyMeAry);
				foreach (int item in tmpAryA.Intersect (arraysUpToDateInEnlighten).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeNoOp;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Changed locally and up to date in Enlighten.
				List<int> tmpAryB = new List<int> ();
				tmpAryB.AddRange (syncItemsArray);
				foreach (int item in tmpAryB.Intersect (arraysUpToDateInEnlighten).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergePut;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Deleted locally and up to date in Enlighten.
				List<int> tmpAryC = new List<int> ();
				tmpAryC.AddRange (flaggedMeAry);
				foreach (int item in tmpAryC.Intersect (arraysUpToDateInEnlighten).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeDelete;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Arrays that have never been posted to Enlighten.
				foreach(JalnevelArray ea in allLocalArrays) 
				{
					// Every array with no server id is posted, without the pairing against
					// server-only arrays that the ACB plan does.
					if (ea.EnlightenArrayId == 0) 
					{
						ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
						
						syncArrayMerge.Action = SyncMergeAction.SyncMergePost;
						syncArrayMerge.ArrayId = 0;
						syncArrayMerge.Array = ea;
						finalArraySyncMergeArray.Add (syncArrayMerge);
					}
				}

				// Unchanged locally and updated in Enlighten.
				List<int> tmpAryD = new List<int> ();
				tmpAryD.AddRange (unUpdatedLocallyMeAry);
				foreach (int item in tmpAryD.Intersect (updateMeAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeGet;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Changed locally and updated in Enlighten.
				List<int> tmpAryE = new List<int> ();
				tmpAryE.AddRange (syncItemsArray);
				foreach (int item in tmpAryE.Intersect (updateMeAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeAskUserBothChanged;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Deleted locally and updated in Enlighten.
				List<int> tmpAryF = new List<int> ();
				tmpAryF.AddRange (flaggedMeAry);
				foreach (int item in tmpAryF.Intersect (updateMeAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeGetRessurect;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Unchanged locally and deleted in Enlighten.
				List<int> tmpAryG = new List<int> ();
				tmpAryG.AddRange (unUpdatedLocallyMeAry);
				// Unchanged here but gone from the server: AskQuestionsToUser asks the user before
				// anything is deleted.
				foreach (int item in tmpAryG.Intersect (deletedInEnlightenAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeAskUserOkToDelete;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Changed locally and deleted in Enlighten.
				List<int> tmpAryH = new List<int> ();
				tmpAryH.AddRange (syncItemsArray);
				foreach (int item in tmpAryH.Intersect (deletedInEnlightenAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeMakeAsNew;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Deleted locally and deleted in Enlighten.
				List<int> tmpAryI = new List<int> ();
				tmpAryI.AddRange (flaggedMeAry);
				foreach (int item in tmpAryI.Intersect (deletedInEnlightenAry).ToList()) 
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeDeleteLocal;
					syncArrayMerge.ArrayId = item;
					syncArrayMerge.Array = allLocalArrays.Find (a => a.EnlightenArrayId.Equals (item));
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				// Arrays only in Enlighten.
				foreach (int item in newInEnlightenAry)
				{
					// Server-only arrays are pulled with no local array attached;
					// GetArrayFromEnlighten creates one.
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge ();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeGet;
					syncArrayMerge.ArrayId = item;
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}
				
				if (null != enlightenArrays.unassigned && enlightenArrays.unassigned.Count > 0)
				{
					ArraySyncMerge syncArrayMerge = new ArraySyncMerge();
					syncArrayMerge.Action = SyncMergeAction.SyncMergeAddUnassignedDevs;
					syncArrayMerge.ArrayId = 0;
					syncArrayMerge.Array = null;
					syncArrayMerge.unassignedDevices = new EnlightenUnassignedDevices();
					// The unassigned list is copied into the plan entry, so later changes to the
					// parsed object do not affect it.
					syncArrayMerge.unassignedDevices.unassigned = enlightenArrays.unassigned.ToList(); // Copy First
					finalArraySyncMergeArray.Add (syncArrayMerge);
				}

				return finalArraySyncMergeArray;
			}

			return null;
		}

		/// <summary>
		/// Both merges always run, because each is awaited before the results are combined; the
		/// gateway merge runs even when the system merge failed.
		/// </summary>
		async Task<bool> MergeSyncSystem(EnlightenSystem enlightenSystemData, bool systemHasAcBatteries, bool postSync)
		{
			BackgroundTimeRemaining();

			// Merge System Information - No UI code here
			bool mergeSystemInfoSuccess = await this.MergeSyncInfoForSystem(enlightenSystemData);
			
			// Manage Envoy serial numbers 
			bool mergeGatewayInfoSuccess = await this.MergeSyncGatewaySNsInfoForSystem(enlightenSystemData, systemHasAcBatteries, postSync);

			return mergeSystemInfoSuccess && mergeGatewayInfoSuccess;
		}

		/// <summary>
		/// System fields are merged first, then owner and host. A failure at either step shows a
		/// debug alert, whose handler pops the sync view, and returns false.
		/// </summary>
		async Task<bool> MergeSyncInfoForSystem(EnlightenSystem enlightenSystemData)
		{
			BackgroundTimeRemaining();

			bool success = SyncUtility.MergeSyncInfoForSystem (_localSystem, enlightenSystemData, true);

			if(!success)
			{
				DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_Unexpected_Format", "Debug Alert",
					"unexpected data format", null, null, null, "OK", this.HandleError);
			}
			else
			{
				success = await SyncUtility.MergeSystemOwnerHostInfo (_localSystem, enlightenSystemData);
				
				if(!success)
				{
					DependencyService.Get<IAlertService>(DependencyFetchTarget.GlobalInstance).Displayalert("Debug_Alert_Unexpected_Format", "Debug Alert2",
						"unexpected data format", null, null, null, "OK", this.HandleError);
				}
			}

			return success;
		}
		
		async Task<bool> MergeSyncGatewaySNsInfoForSystem(EnlightenSystem enlightenSystemData, bool systemHasAcBatteries, bool postSync)
		{
			BackgroundTimeRemaining();

			// Merge System Information
			bool success = true;
			
			if (null != enlightenSystemData)
			{
				// Build incoming array list                       
				List<string> incomingEnvoySerialNumbers = new List<string> ();
				
				if (null != enlightenSystemData.envoy_serial_numbers)
				{
					incomingEnvoySerialNumbers = enlightenSystemData.envoy_serial_numbers;
				}
				
				// Get Local envoy serial numbers
				List<string> localEnvoySerialNumbers = SyncUtility.GetEnvoySerialNumbersFromEnvoysList(_localEnvoys);
				
				// Find last sync system
				JalnevelSystem lastSyncedSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(_localSystem.SystemId);
				List<string> lastSyncedEnvoySerialNumbers = SyncUtility.GetEnvoysAtLastSync (lastSyncedSystem);
				
				// Example: S {A, B}, L {A, C}, I {A, B, D} gives removed locally {B}, removed on
				// the server {}, and C = {A, B, D, C} minus {B} = {A, D, C}.
				List<string> aSetsDeltaBAnswer = lastSyncedEnvoySerialNumbers.Except(localEnvoySerialNumbers).ToList();
				List<string> bSetsDeltaAAnswer = lastSyncedEnvoySerialNumbers.Except(incomingEnvoySerialNumbers).ToList();
				
				/// The union of A and B.
				List<string> cSetUnionAAnswer = incomingEnvoySerialNumbers.Union(localEnvoySerialNumbers).ToList();
				
				/// Subtract the intersection of A and B minus cleanlist
				cSetUnionAAnswer = cSetUnionAAnswer.Except(aSetsDeltaBAnswer).ToList();
				
				if (systemHasAcBatteries) // Throw alert if too many envoys for CBSs
				{
					// With the example sets and batteries present, C minus {} has 3 serials, so
					// the alert is shown and the merge fails without touching envoys or the saved
					// list.
					if(cSetUnionAAnswer.Except(bSetsDeltaAAnswer).ToList().Count > 1)
					{
						TaskCompletionSource<int> alertTaskCompletion = new TaskCompletionSource<int> ();

						Device.BeginInvokeOnMainThread (async () => {
							await ToolkitAlerts.DisplayAlertWithIdAsync("SyncTooManyEnvoys");
							alertTaskCompletion.SetResult (1);
						});

						await alertTaskCompletion.Task;
						success = false;
					}
				}
				else
				{
					// Before the push, only the in-memory envoy is marked with EnlightenEnvoyId
					// -100, which GetPreEnvoyList later skips; after the push, the local envoy
					// record is deleted. Either way the serial leaves C.
					foreach(string envoySerial in bSetsDeltaAAnswer)
					{
						if(postSync)
						{
						   JalnevelEnvoy tempLocalEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySerial);
						   tempLocalEnvoy.DeleteEnvoy();
					   }
					   else
					   {
					       foreach(JalnevelEnvoy localEnvoyDevice in _localEnvoys)
					       {
					    		if(localEnvoyDevice.Serial_Number.Equals(envoySerial))
					    		{
					    			localEnvoyDevice.EnlightenEnvoyId = -100;
					    			break;
					    		}
					    	}
					   }
						
					   cSetUnionAAnswer.Remove(envoySerial);
					}
					
					// Remove the last sync envoys from cUaAS answer
					// Then add the rest to the system.
					List<string> difference = cSetUnionAAnswer.Except(lastSyncedEnvoySerialNumbers).ToList();
					// difference is C minus S minus L, the serials new on the server, which is {D}
					// in the example. Before the push they are only appended in memory with
					// EnlightenEnvoyId -99; after it, AddEnvoys attaches them in the database,
					// taking them from another system if needed.
					difference = difference.Except(localEnvoySerialNumbers).ToList();
					
					if(postSync)
					{
					    this.AddEnvoys (difference, true /* steal if necessary */);
				    }
				    else
				    {
				       foreach(string envoySerial in difference)
				       {
				       	this._localEnvoys.Add (new JalnevelEnvoy () 
                                  {
                                      Serial_Number = envoySerial, SystemId = lastSyncedSystem.SystemId, EnlightenEnvoyId = -99
                                  });
				       }
				    }
					
					// After the push C becomes the saved last-sync list ("A,D,C" in the example),
					// and the envoy list is reloaded so later stages see the database state.
					if(postSync)
					{
						lastSyncedSystem.Envoys_at_Last_Sync = string.Join(",", cSetUnionAAnswer);
						Configuration.Instance.JalnevelDatabase.UpdateSystemInDb (lastSyncedSystem);
						this._localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this.systemIdToSync);
					}
				}
			}
			else
			{
				 /// Stop this whole thing. We've had a critical failure. Never change this assignment
				 success = false;
			}

			return success;
		}

		/// <summary>
		/// Attaches each serial's envoy record to this system. With stealIfNecessary, an envoy on
		/// another system is deleted and reattached here; without it, only a log line is written.
		/// An envoy already on this system is left as is.
		/// </summary>
		void AddEnvoys(List<string> envoySerialNumbers, bool stealIfNecessary)
		{
			foreach(string envoySerialNumber in envoySerialNumbers)
			{
				JalnevelEnvoy anEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber (envoySerialNumber);
				
				if (anEnvoy.SystemId != 0 && anEnvoy.SystemId != _localSystem.SystemId && stealIfNecessary) 
				{
					anEnvoy.DeleteEnvoy ();
					anEnvoy.SystemId = 0;
				}

				if (anEnvoy.SystemId == 0) 
				{
					anEnvoy.SystemId = _localSystem.SystemId;
					Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb (anEnvoy);
				} 
				else if (anEnvoy.SystemId != _localSystem.SystemId) 
				{
					 DebugWrite.WriteLine (DBG_LEVEL.HIGH, "AddEnvoys Error! Attempt to take an Envoy away from another system! (" + envoySerialNumber + ")");
				}
			}
		}
		
		/// <summary>
		/// Serials of the in-memory envoys, skipping those the pull merge marked with
		/// EnlightenEnvoyId -100.
		/// </summary>
		List<string> GetPreEnvoyList()
		{
			List<string> preEnvoyList = new List<string> ();

			foreach(JalnevelEnvoy preEnvoyCheck in _localEnvoys)
			{
			    if (preEnvoyCheck.EnlightenEnvoyId != -100) 
			    {
			    	preEnvoyList.Add(preEnvoyCheck.Serial_Number);
			    }
			}
			
			return preEnvoyList;
		}
		
		/// <summary>
		/// Callback for the debug alerts. The answer is ignored and the sync modal is popped on the
		/// main thread; exceptions thrown while scheduling are logged.
		/// </summary>
		void HandleError(int answer)
		{
            // Make sure this VC goes away.
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "HandleError popAsync");
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.syncFromEnlightenModel.view.Navigation.PopModalAsync();
                });
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleError exception::" + ex.Message);
            }
		}
		
		// If false is returned this sync will cancel.
		// Technically this can be called on a CE system being loaded normally or on a normal system being sync CE at first.
		public bool CheckAndCorrectCEConsistency(JalnevelEnvoy envoy)
		{
			bool retVal = true;

			if (_localEnvoys.Count > 1) 
			{
				// CE system sync requires exactly 1 envoy.
				foreach (JalnevelEnvoy synlEnvoy in _localEnvoys) 
				{
					if(synlEnvoy.Comm_Envoy == true) // Found the envoy that was a CE server when commissioning
					{
						Dictionary<string, string> dict = new Dictionary<string, string> ();
						dict.Add("%{serialNumber}", synlEnvoy.Serial_Number);

						// The alert and the pop are queued on the main thread, and the method does
						// not wait for them.
						Device.BeginInvokeOnMainThread(() => {
							ToolkitAlerts.DisplayAlertWithId("CECannotConnect", dict);
							DebugWrite.WriteLine(DBG_LEVEL.HIGH, "CheckAndCorrectCEConsistency popAsync");
							this.syncFromEnlightenModel.view.Navigation.PopAsync();
						});

						// Save it before we cancel, otherwise we'll lose this info.
						Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(synlEnvoy);
						retVal = false;
					}
				}

				if(retVal == false)
				{
					SyncUtility.UpdateCEState(_localSystem, _localEnvoys);
				}
			}
			else if (envoy.Comm_Envoy == true && _localSystem.Is_a_CE_System == false)
			{
				if(_localSystem.CanSwitchCEState())
				{
					SyncUtility.UpdateCEState(_localSystem, _localEnvoys);
				}
				else
				{
					Dictionary<string, string> dict = new Dictionary<string, string> ();
					dict.Add("%{serialNumber}", envoy.Serial_Number);

					// There are enlighten envoys associated with this system that would prevent the sync from running, so we do not switch the system to a CE system.
					Device.BeginInvokeOnMainThread(() => {
						ToolkitAlerts.DisplayAlertWithId("CEIncompatibleWithSystem", dict);
					});

					// Save it before we cancel, otherwise we'll lose this info.
					Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoy);
					
					DebugWrite.WriteLine(DBG_LEVEL.HIGH, "CheckAndCorrectCEConsistency popAsync2");
					Device.BeginInvokeOnMainThread(() => {
						this.syncFromEnlightenModel.view.Navigation.PopAsync();
					});
					// The only way to get here is if we had a CE system that was pointed at an Enlighten server with legacy envoy.
					retVal = false;
				}
			}

			return retVal;
		}
		
		/// <summary>
		/// Thin wrappers that only await the sync method; StartSync and the static SyncCESystems
		/// call these.
		/// </summary>
		async Task SyncCESystemInBackground()
		{
			await this.SyncCESystem();
		}
		
		async Task SyncNormalSystemInBackground()
		{
			await this.SyncNormalSystem();
		}

		/// <summary>
		/// CE sync. It reloads the system and envoys from the database, so it also works for
		/// instances created by SyncCESystems, and lays out unpositioned arrays. It sends the whole
		/// system through SendEnlightenCESystem with System_Id_CE and, on success, stores the
		/// returned data and the push and array timestamps. A 404 deletes the local system; a 401
		/// logs out and sets doAutoPop. FinishSync and DoneComplete always run.
		/// </summary>
		async public Task SyncCESystem()
		{
			BackgroundTimeRemaining();

			_localSystem = Configuration.Instance.JalnevelDatabase.GetSystemById (systemIdToSync);
			this._localEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemIdToSync);

			try
			{
				// Called with no plan, so only the stored arrays are updated.
				PositionArrays ();

				string bucket = "nonvoy=" + SyncUtility.JsonDataForCESystem(_localSystem);
				var result = await EnlightenAPI.SendEnlightenCESystem (_localSystem.System_Id_CE, bucket);

				if(result.success)
				{
					bool success = SyncUtility.updateCeSystem(_localSystem, result.content);

					if(success == true)
					{
						SyncUtility.updateLastPushToEnlightenForCESystem(_localSystem);	

						foreach (JalnevelArray array in Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(_localSystem.SystemId))
						{
							SyncUtility.UpdateArrayLastEnlightenTimesForCESystem(_localSystem, array);
						}
					}
					else
					{
						this.syncCancel();
					}
				}
				else
				{
					this.syncCancel();
				}
			}
			catch(System.Net.WebException webex)
			{
				DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Sync CE System WebException::" + webex.Message);
				var response = webex.Response as System.Net.HttpWebResponse;
				
				if (response != null)
				{
					if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
					{
						// CE system deleted. Delete everything!
						_localSystem.DeleteSystem();
						_localSystem = null; // Set this to null so the finish block doesn't try to update the system.
						
						shouldImmediatelyReturnFromSyncVC = true;
					}
					else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
					{
						Configuration.Instance.Logout();
						doAutoPop = true;
					}
				}

				this.syncCancel();
			}
			catch
			{
				this.syncCancel();
			}

			FinishSync();
			await DoneComplete();
		}

		/// <summary>
		/// Background CE sync, one at a time, of each system that is CE, has report data, needs
		/// syncing and is not already syncing. Each uses a Sync with no view model, so status
		/// updates and navigation are skipped, and holds the system id in the shared table while it
		/// runs. Nothing runs until the CE terms were acknowledged; an exception stops the
		/// remaining systems and is only logged.
		/// </summary>
		public static async Task SyncCESystems()
		{
			// We can't sync CEs unless T&C's have been previously acknowledged
			if(Configuration.Instance.HasAcknowledgedCE() == false)
			{
				DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Auto-Sync CEs called without T&C's acknowledgement done. No auto-sync done.");
				return;
			}

			bool synced = false;

			try
			{
				List<JalnevelSystem> systems = Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb();

				foreach(JalnevelSystem system in systems)
				{
					bool isInProgress = (systemSyncInProgress.Contains(system.SystemId));

					if(system.Is_a_CE_System && system.Have_envoy_Report_Data && system.systemNeedsSyncing() && !isInProgress)
					{
						DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Start Auto-sync CE system " + system.SystemName);

						Sync syncer = new Sync(null);
						syncer.InitializeSync(system.SystemId, false);

						systemSyncInProgress [system.SystemId] = true;
						await syncer.SyncCESystemInBackground();
						// FinishSync has already removed the id by the time the await returns, so
						// this Remove finds no key, which Hashtable.Remove ignores.
						systemSyncInProgress.Remove (system.SystemId);

						synced = true;
					}
				}

				if(synced)
				{	
					DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Auto-sync CE systems complete at " + DateTime.UtcNow.ToString());
				}
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.LOW, "SyncCESystems Exception::" + ex.Message);
			}
		}
	}
}
