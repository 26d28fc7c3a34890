/*
 * Loads one system's record, envoys, arrays, ACB arrays and NSR records from the local database
 * and exposes them, with formatted address text, as change-notifying properties for a
 * Xamarin.Forms page. The page calls UpdateSytemDetails to reload and reformat, and calls
 * SequenceDiagram to compare local data against the remote copy fetched through EnlightenAPI.
 * SequenceDiagram walks a chain of checks guarded by the shared stop, sync, error and
 * sequenceAborted flags, resetting them on entry. Alerts it raises come back through the Handle*
 * callbacks, which navigate, sync or open an editor. The isSyncInProgress flag blocks editing and
 * quick connect, and done() clears it.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class SystemOverviewModel : ConnectEnvoyBaseViewModel
	{
		/// <summary>
		/// Raw database snapshot; the envoys and arrays fields below point at its lists until
		/// UpdateSytemDetails replaces them through the list properties.
		/// </summary>
		public SystemInformation systemInfo;
		public List<JalnevelEnvoy> envoys;
		public List<JalnevelArray> arrays;

		/// <summary>
		/// With NullValueHandling.Ignore, JSON nulls are skipped during deserialization, so the
		/// matching members keep their default values.
		/// </summary>
		JsonSerializerSettings settings = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore
		};

		public const string TitleTextPropertyName = "TitleText";
		public const string AddressTextPropertyName = "AddressText";
		public const string AddressDetailsStreet1PropertyName = "AddressDetailsStreet1Text";
		public const string AddressDetailsStreet2PropertyName = "AddressDetailsStreet2Text";
		public const string AddressDetailsCityTownPropertyName = "AddressDetailsCityTownText";
		public const string AddressDetailsStatePropertyName = "AddressDetailsStateText";
		public const string AddressDetailsPostalCodePropertyName = "AddressDetailsPostalCodeText";
		public const string AddressDetailsCountryPropertyName = "AddressDetailsCountryText";
		public const string ArrayListPropertyName = "EnvoyArrayList";
		public const string AcbArrayListPropertyName = "AcbArrayList";
		public const string NsrArrayListPropertyName = "NsrArrayList";
		public const string EnvoyListPropertyName = "EnvoyList";

		JalnevelSystem jalnevelSystem;
		public SystemOverview systemOverviewView;
		/// <summary>
		/// Per-run flags for SequenceDiagram, reset at its start: stop ends the remaining
		/// comparisons, error records a failed remote step, sequenceAborted skips later steps, sync
		/// marks an immediate sync, and pop asks for the page to be popped at the end.
		/// </summary>
		bool stop;
		bool error;
		bool sequenceAborted;
		bool sync;
		bool pop;
		/// <summary>
		/// Set by warnIfUnassignedArraysExistUsePrefix and read by HandleEditingArray, so the
		/// warning must run before its alert callback.
		/// </summary>
		JalnevelArray arrayToFix;

		/// <summary>
		/// Gates ExecuteEditCommand and quickConnect; done() sets it back to false.
		/// </summary>
		public bool isSyncInProgress;
		public bool isSequenceDiagramInterrupted;
		/// <summary>
		/// Any database exception is logged and swallowed, so after a failure systemInfo and the
		/// list fields can stay null.
		/// </summary>
		public SystemOverviewModel(INavigation navigation, JalnevelSystem jalnevelSystem, SystemOverview systemOverviewView) : base(navigation, null)
		{
			try
			{	
				this.jalnevelSystem = jalnevelSystem;
				this.systemOverviewView = systemOverviewView;
				systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(jalnevelSystem.SystemId);
				envoys = systemInfo.Envoys;
				arrays = systemInfo.Arrays;
				acbArraysInSystem = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(jalnevelSystem.SystemId, false);
				nsrArraysInSystem = Configuration.Instance.JalnevelDatabase.GetNsrBySystemIdInList(jalnevelSystem.SystemId);
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel Exception message = " + e.Message);
			}
		}

		private string titleText;

		public string TitleText
		{
			get => titleText;
			set
			{
				// Ordinal comparison skips notification when the text is unchanged, so bindings
				// only refresh on a real change; the other text properties follow the same
				// pattern.
				if (string.Equals(titleText, value, StringComparison.Ordinal))
					return;

				titleText = value;
				OnPropertyChanged(TitleTextPropertyName);
			}
		}

		private string addressText;

		public string AddressText
		{
			get => addressText;
			set
			{
				if (string.Equals(addressText, value, StringComparison.Ordinal))
					return;

				addressText = value;
				OnPropertyChanged(AddressTextPropertyName);
			}
		}

		private string addressDetailsStreet1Text;

		public string AddressDetailsStreet1Text
		{
			get => addressDetailsStreet1Text;
			set
			{
				if (string.Equals(addressDetailsStreet1Text, value, StringComparison.Ordinal))
					return;

				addressDetailsStreet1Text = value;
				OnPropertyChanged(AddressDetailsStreet1PropertyName);
			}
		}

		private string addressDetailsStreet2Text;

		public string AddressDetailsStreet2Text
		{
			get => addressDetailsStreet2Text;
			set
			{
				if (string.Equals(addressDetailsStreet2Text, value, StringComparison.Ordinal))
					return;

				addressDetailsStreet2Text = value;
				OnPropertyChanged(AddressDetailsStreet2PropertyName);
			}
		}

		private string addressDetailsCityTownText;

		public string AddressDetailsCityTownText
		{
			get => addressDetailsCityTownText;
			set
			{
				if (string.Equals(addressDetailsCityTownText, value, StringComparison.Ordinal))
					return;

				addressDetailsCityTownText = value;
				OnPropertyChanged(AddressDetailsCityTownPropertyName);
			}
		}

		private string addressDetailsStateText;

		public string AddressDetailsStateText
		{
			get => addressDetailsStateText;
			set
			{
				if (string.Equals(addressDetailsStateText, value, StringComparison.Ordinal))
					return;

				addressDetailsStateText = value;
				OnPropertyChanged(AddressDetailsStatePropertyName);
			}
		}

		private string addressDetailsPostalCodeText;

		public string AddressDetailsPostalCodeText
		{
			get => addressDetailsPostalCodeText;
			set
			{
				if (string.Equals(addressDetailsPostalCodeText, value, StringComparison.Ordinal))
					return;

				addressDetailsPostalCodeText = value;
				OnPropertyChanged(AddressDetailsPostalCodePropertyName);
			}
		}

		private string addressDetailsCountryText;

		public string AddressDetailsCountryText
		{
			get => addressDetailsCountryText;
			set
			{
				if (string.Equals(addressDetailsCountryText, value, StringComparison.Ordinal))
					return;

				addressDetailsCountryText = value;
				OnPropertyChanged(AddressDetailsCountryPropertyName);
			}
		}

		public List<JalnevelArray> EnvoyArrayList
		{
			get
			{
				return arrays;
			}
			set
			{
				// List does not override Equals, so this is a reference check: assigning a new
				// list with identical contents still raises the notification.
				if (Equals(EnvoyArrayList, value))
					return;

				// Writes through the shared arrays field, so the public arrays member and this
				// property always see the same list.
				SetProperty(ref arrays, value, ArrayListPropertyName);
			}
		}

		List<JalnevelAcbArray> acbArraysInSystem;

		public List<JalnevelAcbArray> AcbArrayList
		{
			get { return acbArraysInSystem; }
			set
			{
				if (Equals(acbArraysInSystem, value))
					return;

				acbArraysInSystem = value;
				OnPropertyChanged(AcbArrayListPropertyName);
			}
		}

		List<JalnevelNsr> nsrArraysInSystem;

		public List<JalnevelNsr> NsrArrayList
		{
			get { return nsrArraysInSystem; }
			set
			{
				if (Equals(nsrArraysInSystem, value))
					return;

				nsrArraysInSystem = value;
				OnPropertyChanged(NsrArrayListPropertyName);
			}
		}

		public List<JalnevelEnvoy> EnvoyList
		{
			get
			{
				return envoys;
			}
			set
			{
				if (Equals(EnvoyList, value))
					return;

				SetProperty(ref envoys, value, EnvoyListPropertyName);
			}
		}

		public async Task ExecuteEditCommand(bool setFocusToAcbEntry)
		{
			// Ignored while a sync is running, so the edit page cannot open over in-progress data.
			if (!isSyncInProgress)
			{
				await navigation.PushAsync(new EditSystemPage(systemInfo.System, setFocusToAcbEntry));
			}
		}

		/// <summary>
		/// Requery order matters: systemInfo is replaced first, and each list setter then raises
		/// its own notification before the address text is rebuilt.
		/// </summary>
		public void UpdateSytemDetails()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverViewModel.UpdateSytemDetails() called ");
			systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(jalnevelSystem.SystemId);
			EnvoyList = systemInfo.Envoys;
			EnvoyArrayList = systemInfo.Arrays;
			AcbArrayList = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(jalnevelSystem.SystemId, false);
			NsrArrayList = Configuration.Instance.JalnevelDatabase.GetNsrBySystemIdInList(jalnevelSystem.SystemId);
			if (systemInfo.System != null)
			{
				TitleText = systemInfo.System.SystemName;

				// For example, name "Roof" with Ref_id "A1" gives "Roof (A1)"; an empty Ref_id
				// leaves just the name.
				if (string.IsNullOrEmpty(systemInfo.System.Ref_id))
				{
					AddressText = systemInfo.System.SystemName;
				}
				else
				{
					AddressText = systemInfo.System.SystemName + " (" + systemInfo.System.Ref_id + ")";
				}

				AddressDetailsStreet1Text = systemInfo.System.Street_1;
				AddressDetailsStreet2Text = systemInfo.System.Street_2;
				// For FR and IT the postal code comes before the city, otherwise after the
				// localized state; a comma follows the first part only when State is non-empty.
				// For example, a non-FR/IT system with City_Town "Springfield", State "IL" and
				// Postal_Code "62701" gives "Springfield, " plus the localized "IL" plus " 62701".
				if (systemInfo.System.Country == "FR" || systemInfo.System.Country == "IT")
				{
					if (String.IsNullOrEmpty(systemInfo.System.State))
					{
						AddressDetailsCityTownText = systemInfo.System.Postal_Code + " " + systemInfo.System.City_Town + " " + JalnevelLocalization.GetLocalizedString(systemInfo.System.State);
					}
					else
					{
						AddressDetailsCityTownText = systemInfo.System.Postal_Code + ", " + systemInfo.System.City_Town + " " + JalnevelLocalization.GetLocalizedString(systemInfo.System.State);
					}
				}
				else
				{
					if (String.IsNullOrEmpty(systemInfo.System.State))
					{
						AddressDetailsCityTownText = systemInfo.System.City_Town + " " + JalnevelLocalization.GetLocalizedString(systemInfo.System.State) + " " + systemInfo.System.Postal_Code;
					}
					else
					{
						AddressDetailsCityTownText = systemInfo.System.City_Town + ", " + JalnevelLocalization.GetLocalizedString(systemInfo.System.State) + " " + systemInfo.System.Postal_Code;
					}
				}
				AddressDetailsStateText = JalnevelLocalization.GetLocalizedString(systemInfo.System.State);
				AddressDetailsPostalCodeText = systemInfo.System.Postal_Code;

				AddressDetailsCountryText = JalnevelLocalization.GetLocalizedString(systemInfo.System.Country);

				// These view updates run after every text property is set, because they read the
				// refreshed model.
				systemOverviewView.SetStreet2Visibility();
				systemOverviewView.UpdateSystemMoreInfoIcon();
				systemOverviewView.UpdateAddArrayInstructionsLayoutVisibility();
			}
		}

		/// <summary>
		/// Alert callback handed to Utility.ThereAreDuplicateEnvoySNsOnDevice; answer 0 deletes the
		/// whole system and pops this page, and any other answer does nothing.
		/// </summary>
		private void DeleteDuplicateEnvoy(int answer)
		{
			try
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "deletedSystemIds " + answer.ToString());

				if (answer == 0)
				{
					jalnevelSystem.DeleteSystem();
					navigation.PopAsync();
				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DeleteSystems = " + e.Message);
			}
		}

		/// <summary>
		/// True only when the system has a nonzero EnlightenSystemId and its Last_Push_to_Enlighten
		/// exactly equals the fixed DateTime built here. It reads the view's systemInfo, not this
		/// model's field.
		/// </summary>
		bool shouldSyncImmediately()
		{
			DateTime notYetPushedToEnlighten = new DateTime(1970, 1, 1);
			return systemOverviewView.systemInfo.System.EnlightenSystemId != 0 &&
				systemOverviewView.systemInfo.System.Last_Push_to_Enlighten == notYetPushedToEnlighten;
		}

		/// <summary>
		/// Sequence: fetch the remote system, stop on errors, duplicate serials or no remote id,
		/// then run successive newer-than-last-sync checks (system, arrays, ACB arrays). The first
		/// one that finds newer remote data sets stop and may offer a sync.
		/// </summary>
		public async Task SequenceDiagram()
		{
			IsBusy = true;
			stop = false;
			error = false;
			sequenceAborted = false;
			sync = false;
			pop = false;
			EnlightenSystem singleSystem = null;
			try
			{
				// Availability is checked once up front and reused later, so a change during the
				// run is not seen.
				bool enlightenAvailable = await EnlightenAPI.EnlightenIsAvailable();
				if (systemInfo.System.EnlightenSystemId != 0)
				{
					try
					{
						if (Configuration.Instance.IsWorkingWithEnlighten() && enlightenAvailable)
						{
							singleSystem = await EnlightenAPI.GetEnlightenSystem(systemInfo.System.EnlightenSystemId);
						}
						else
						{
							IsBusy = true;
						}
					}
					catch (WebException ex)
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Sync NormalSystem WebException::" + ex.Message);
						var response = ex.Response as HttpWebResponse;
						// A 404 or 401 deletes the local system before alerting. The name is
						// captured first so the alert can still show it. Both cases abort the
						// sequence; other status codes only log and let it continue.
						if (response != null)
						{
							if (response.StatusCode == HttpStatusCode.NotFound)
							{
								string systemName = systemInfo.System.SystemName;
								systemInfo.System.DeleteSystem();
								Dictionary<string, string> substitutions = new Dictionary<string, string>();
								substitutions.Add("%{systemName}", systemName);
								ToolkitAlerts.DisplayAlertWithId("NotFoundSingular", HandleSystemNotFound, substitutions);
								sequenceAborted = true;
							}
							else if (response.StatusCode == HttpStatusCode.Unauthorized)
							{
								string systemName = systemInfo.System.SystemName;
								systemInfo.System.DeleteSystem();
								Dictionary<string, string> substitutions = new Dictionary<string, string>();
								substitutions.Add("%{systemName}", systemName);
								ToolkitAlerts.DisplayAlertWithId("UnAuthorizedSingular", HandleSystemUnauthorized, substitutions);
								sequenceAborted = true;
							}
							else
							{
								DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel.SequenceDiagram: Perhaps unhandled response to GetEnlightenSystem");
							}
							response.Close();
						}
						else
						{
							sequenceAborted = true;
						}
					}
				}
				if (sequenceAborted)
				{
					done();
					return;
				}
				// The helper receives DeleteDuplicateEnvoy as its alert callback; a true result
				// ends the sequence here, whatever the user answers later.
				if (Utility.ThereAreDuplicateEnvoySNsOnDevice(jalnevelSystem, DeleteDuplicateEnvoy))
				{
					done();
					return;
				}

				// Systems without a remote id have nothing to compare, so the sequence ends after
				// the duplicate check.
				if (systemInfo.System.EnlightenSystemId == 0)
				{
					done();
					return;
				}
				if (shouldSyncImmediately())
				{
					sync = true;
				}

				if (enlightenAvailable && Configuration.Instance.IsWorkingWithEnlighten())
				{
					if (sync)
					{
						if (!sequenceAborted)
						{
							// Only on the immediate-sync path: no network, or an environment whose
							// name is "Bogus", aborts the run; the latter waits ten seconds before
							// alerting.
							if (!Configuration.Instance.IsNetworkAvailable())
							{
								ToolkitAlerts.DisplayAlertWithId("NotConnectedToInternetNoSettings");
								sequenceAborted = true;
							}
							else if (Configuration.Instance.GetCurrentEnvironment().ToString().Equals("Bogus"))
							{
								await Task.Delay(new TimeSpan(0, 0, 10));
								ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
								sequenceAborted = true;
							}
						}
						if (sequenceAborted)
						{
							stop = true;
						}
					}
					if (!stop)
					{
						try
						{
							// If singleSystem is still null here, the exception is caught below
							// and marks the run as errored and aborted.
							if (singleSystem.IsEnlSystemNewerThanLastSyncOfSystem(systemInfo.System))
							{
								// The "newer data" alert is offered only when not already syncing
								// and the local system does not itself need syncing; stop is set
								// either way.
								if (!sync)
								{
									if (!systemInfo.System.systemNeedsSyncing())
									{
										ToolkitAlerts.DisplayAlertWithId("NewerDataInEnlightenSyncNeeded", HandleSync);
									}
								}
								stop = true;
							}
						}
						catch (Exception)
						{
							sequenceAborted = true;
							stop = true;
							error = true;
							done();
						}
					}

					// Array comparisons run only when the sync flag is unset; the same alert and
					// stop rule applies to each stage.
					if (!stop)
					{
						if (!sync)
						{
							try
							{
								
								// Exceptions here, including JSON or timestamp parse failures
								// inside the comparison helpers, fall through to the bare catch,
								// which sets error.
								var enlightenArraysForSystem = await EnlightenAPI.GetEnlightenArraysForSystem(systemInfo.System.EnlightenSystemId);
								if (!stop)
								{
									EnlightenArrays enlightenArraysInfo =
									JsonConvert.DeserializeObject<EnlightenArrays>(enlightenArraysForSystem, settings);
                                    if (IsNewerThanLastSyncOfSystemForArray(enlightenArraysInfo))
                                    {
                                        if (!systemInfo.System.systemNeedsSyncing())
                                        {
                                            ToolkitAlerts.DisplayAlertWithId("NewerDataInEnlightenSyncNeeded", HandleSync);
                                        }

                                        stop = true;
                                    }
                                }
                                else
                                {
									DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "IT happened.");
                                }

								if (!stop)
								{
									if (Configuration.Instance.GetAcbSupported())
									{
								
										SendResult enlightenAcbActiveArraysForSystem = await EnlightenAPI.GetEnlightenAcbArraysForSystem(systemInfo.System.EnlightenSystemId);
										string enlightenAcbArraysForSystem = enlightenAcbActiveArraysForSystem.content;
										// A failed ACB request skips deserializing its content and
										// counts as an error.
										if (!enlightenAcbActiveArraysForSystem.success)
										{
											sequenceAborted = true;
											stop = true;
											error = true;
										}

										if (!stop)
										{
											EnlightenAcbArrayInfo enlightenAcbArrayDetails =
												JsonConvert.DeserializeObject<EnlightenAcbArrayInfo>(enlightenAcbArraysForSystem, settings);

											if (IsNewerThanLastSyncOfSystemForAcbArray(enlightenAcbArrayDetails))
											{

												if (!systemInfo.System.systemNeedsSyncing())
												{
													ToolkitAlerts.DisplayAlertWithId("NewerDataInEnlightenSyncNeeded", HandleSync);
												}
												stop = true;
											}
										}
									}
								}
							}
							catch
							{
								error = true;
								done();
							}
						}
					}
				}

				// done() only clears two flags, so calling it again after an earlier catch has no
				// further effect.
				done();

				// The page is popped when pop is set, or when the immediate-sync path hit an
				// error.
				if (pop || (sync && error))
				{
					Pop();
				}
			}
			catch (WebException ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Sync NormalSystem WebException::" + ex.Message);
				var response = ex.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					string systemName = systemInfo.System.SystemName;
					systemInfo.System.DeleteSystem();
					Dictionary<string, string> substitutions = new Dictionary<string, string>();
					substitutions.Add("%{systemName}", systemName);
					ToolkitAlerts.DisplayAlertWithId("NotFoundSingular", HandleSystemNotFound, substitutions);
					response.Close();
				}
				done();
			}
		}

		/// <summary>
		/// Alert callback for a missing remote system: any answer pops back, since the local system
		/// was already deleted.
		/// </summary>
		private void HandleSystemNotFound(int answer)
		{
			try
			{
				navigation.PopAsync();
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Sync Utility HandleSystemNotFound exception::" + ex.Message);
			}
		}

		/// <summary>
		/// Refreshes the overview when a child page pops back here; Task.FromResult only gives the
		/// override an awaitable body.
		/// </summary>
		public override async Task DonePop(object popToView)
		{
			systemOverviewView.refreshPage();
			await Task.FromResult(0);
		}

		private void HandleSystemUnauthorized(int answer)
		{
			try
			{
				navigation.PopAsync();
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Sync Utility HandleSystemUnauthorized exception::" + ex.Message);
			}
		}

		/// <summary>
		/// Alert callback for "newer data" prompts. Answer 0 starts a sync through the view and
		/// waits on the completion source it fills in; other answers, or not working with
		/// Enlighten, do nothing.
		/// </summary>
		public async void HandleSync(int answer)
		{
			if (answer == 0 && Configuration.Instance.IsWorkingWithEnlighten())
			{
				//Sync forcefully request as Newer Data is already known

				TaskCompletionSource<SyncResult> invokeSyncTask = new TaskCompletionSource<SyncResult>();
				await systemOverviewView.InvokeSync(invokeSyncTask, syncFinishedAction, false, false);
				SyncResult syncResult = await invokeSyncTask.Task;
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "System overview (HandleSync) - Sync returned");
			}
		}

		/// <summary>
		/// Passed to InvokeSync as the completion callback; it only logs the result flags.
		/// </summary>
		public void syncFinishedAction(SyncResult syncResult)
		{
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SystemOverviewModel:syncFinishedAction: success=" + syncResult.successful + ", returnAfterSync=" + syncResult.returnAfterSync + ", isAutoSync=" + syncResult.isAutoSync + ", systemDeleted=" + syncResult.systemDeleted + ", firstPullOfSystemAlreadyKnownToEnlighten=" + syncResult.firstPullOfSystemAlreadyKnownToEnlighten);
		}

		/// <summary>
		/// Returns true if any remote array is unknown locally or was updated after that array's
		/// Last_Push_to_Enlighten, or if local arrays reference remote ids missing from the
		/// response. Null input or a null list gives false.
		/// </summary>
		private bool IsNewerThanLastSyncOfSystemForArray(EnlightenArrays EnlightenArrayDetails)
        {
            bool arrayListComparisonNewerThanLastPush = false;
            bool modifiedArraysAssignedByEnlightenButUnassignedByToolkit = false;
            if (EnlightenArrayDetails != null)
            {
                List<EnlightenArray> arraysInEnlightenSystem = EnlightenArrayDetails.arrays;
                List<int> arraysInEnlight = new List<int>();
                if (arraysInEnlightenSystem != null)
                {
                    foreach (EnlightenArray enlightenArray in arraysInEnlightenSystem)
                    {
						// Ids are collected before the lookup, so the id that triggered a break is
						// still in the list used for the missing-id check.
						arraysInEnlight.Add(enlightenArray.array_id);
						JalnevelArray existingArray = Configuration.Instance.JalnevelDatabase.GetArrayByEnlightenArrayId(enlightenArray.array_id);
                        if(existingArray == null)
                        {
                            arrayListComparisonNewerThanLastPush = true;
							break;
                        }

						// An empty updated_at counts as now, which is later than any past push and
						// so marks the array as newer. A non-numeric value makes int.Parse throw.
						DateTime enlUpdated = DateTime.Now;
						if (!string.IsNullOrEmpty(enlightenArray.updated_at))
						{
							enlUpdated = Configuration.Instance.FromUnixTime(int.Parse(enlightenArray.updated_at));
						}
						
						// Strictly later only: for example, a remote update one second after the
						// last push gives Compare 1, so true; equal times give 0, so false.
						arrayListComparisonNewerThanLastPush = DateTime.Compare(enlUpdated, existingArray.Last_Push_to_Enlighten) > 0;
						if (arrayListComparisonNewerThanLastPush)
                        {
							break;
                        }
                    }

					//if the user has ever pushed to enlighten, make sure you don't have arrays table entries assigned to enlightenIds that don't exist anymore
					modifiedArraysAssignedByEnlightenButUnassignedByToolkit = (Configuration.Instance.JalnevelDatabase.GetArraysBySystemIdAndEnlightenArrayId(systemInfo.System.SystemId, 0).Except(arraysInEnlight).ToList()).Count > 0;
				}
            }

			// The second flag comes from the local ids returned for this system minus every id
			// seen in the response; any leftover local id means the remote side dropped an array.
			return arrayListComparisonNewerThanLastPush || modifiedArraysAssignedByEnlightenButUnassignedByToolkit;
		}

		/// <summary>
		/// Same rule as the array check, but for battery arrays against Last_Enlighten_Update, with
		/// the missing-id test limited to non-deleted local records whose EnlightenArrayId is
		/// nonzero.
		/// </summary>
		private bool IsNewerThanLastSyncOfSystemForAcbArray(EnlightenAcbArrayInfo enlAcbArrayInfo)
		{
			bool arrayListComparisonNewerThanLastPush = false;
			bool modifiedArraysAssignedByEnlightenButUnassignedByToolkit = false;
			if (enlAcbArrayInfo != null)
			{
				List<EnlightenAcbArray> arraysInEnlightenSystem = enlAcbArrayInfo.battery_arrays;
				if (arraysInEnlightenSystem != null)
				{
					List<int> listOfEnlightenArrayIdsReturnedFromEnlighten = new List<int>();
					foreach (EnlightenAcbArray enlightenBatteryArray in arraysInEnlightenSystem)
					{
						listOfEnlightenArrayIdsReturnedFromEnlighten.Add(enlightenBatteryArray.battery_array_id);
						JalnevelAcbArray existingToolkitArray = Configuration.Instance.JalnevelDatabase.GetAcbArrayByEnlightenArrayId(enlightenBatteryArray.battery_array_id);
						if (existingToolkitArray == null)
						{
							arrayListComparisonNewerThanLastPush = true;
							break;
						}

						// updated_at is already numeric here, so no parse step or empty-value
						// fallback is needed.
						arrayListComparisonNewerThanLastPush = DateTime.Compare(Configuration.Instance.FromUnixTime(enlightenBatteryArray.updated_at), existingToolkitArray.Last_Enlighten_Update) > 0;
						if (arrayListComparisonNewerThanLastPush)
						{
							break;
						}
					}

					//if the user has ever pushed to enlighten, make sure you don't have battery arrays table entries assigned to enlightenIds that don't exist anymore
					List<JalnevelAcbArray> nonDeletedArrays =
						Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(systemInfo.System.SystemId, false);

					foreach (JalnevelAcbArray array in nonDeletedArrays)
					{
						if (array.EnlightenArrayId != 0)
						{
							if (!listOfEnlightenArrayIdsReturnedFromEnlighten.Contains(array.EnlightenArrayId))
							{
								//An array exists in our local database but does not exist in the data returned by sync overview
								modifiedArraysAssignedByEnlightenButUnassignedByToolkit = true;
								break;
							}
						}
					}
				}
			}


			return arrayListComparisonNewerThanLastPush || modifiedArraysAssignedByEnlightenButUnassignedByToolkit;
		}

		/// <summary>
		/// With exactly one envoy, arrays are auto-assigned and no warning is shown; with zero or
		/// several envoys, unassigned non-deleted arrays are listed. Returns whether an alert was
		/// raised; Is_a_CE_System systems never warn.
		/// </summary>
		public bool warnIfUnassignedArraysExistUsePrefix(string prefix)
		{
			bool alreadyWarnedOfUnassignedEnvoys = false;
			if(systemInfo.Envoys.Count == 1)
            {
				SyncUtility.AutoAssignEnvoys(systemInfo.System.SystemId, systemInfo.Envoys);
            }
            else
            {
				String arrayName = string.Empty;
				Dictionary<string, string> substitutions = new Dictionary<string, string>();
				string alertToShow = string.Empty;
				List<string> arrayNamesList = new List<string>();
				foreach (JalnevelArray jalnevelArray in systemInfo.Arrays)
				{
					if (!jalnevelArray.Flagged_for_Deletion && jalnevelArray.EnvoyId == 0)
					{
						arrayNamesList.Add(jalnevelArray.Label);
					}
				}
				// Sorting makes the alert text and the chosen array stable. For example, labels
				// "South" and "East" become "East, South", and arrayToFix becomes the array
				// labeled "East".
				arrayNamesList.Sort();
				if (arrayNamesList.Count != 0 && !systemInfo.System.Is_a_CE_System)
				{
					if (arrayNamesList.Count == 1)
					{
						arrayName = arrayNamesList[0];
						substitutions.Add("%{arrayName}", arrayName);
						alertToShow = prefix + "MissingEnvoyInArraySingular";
					}
					else
					{
						arrayName = arrayNamesList[0];
						string arrayNames = string.Join(", ", arrayNamesList);
						substitutions.Add("%{arrayNames}", arrayNames);
						alertToShow = prefix + "MissingEnvoyInArrayPlural";
					}
					alreadyWarnedOfUnassignedEnvoys = true;
					// If several arrays share the first label, the last match wins.
					foreach (JalnevelArray jalnevelArray in systemInfo.Arrays)
					{
						if (!string.IsNullOrEmpty(jalnevelArray.Label) && jalnevelArray.Label.Equals(arrayName))
						{
							arrayToFix = jalnevelArray;
						}
					}

					// The alert id is the prefix plus a singular or plural suffix, so the caller's
					// prefix selects the alert variant.
					ToolkitAlerts.DisplayAlertWithId(alertToShow, HandleEditingArray, substitutions);
				}
			}
			return alreadyWarnedOfUnassignedEnvoys;
		}

		/// <summary>
		/// Answer 0 opens the grid editor for arrayToFix, first setting the shared Configuration
		/// index from the database so the grid starts at that array's load position.
		/// </summary>
		public void HandleEditingArray(int answer)
		{
			if (answer == 0)
			{
				Configuration.Instance.closeArrayGridCommand = false;
				Configuration.Instance.currentIndexPosition = Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition(arrayToFix.ArrayId);
				navigation.PushAsync(new ArrayGridView(arrayToFix, systemOverviewView));
			}
		}

		/// <summary>
		/// Shared end-of-run reset used by every exit path of SequenceDiagram.
		/// </summary>
		private void done()
		{
			isSyncInProgress = false;
			IsBusy = false;
		}

		private void Pop()
		{
			navigation.PopAsync();
		}

		public override async void ConnectEnvoyBaseViewModel_HandleError(int answer)
		{
			await Task.FromResult(0);
		}

		/// <summary>
		/// Detaches the selected envoy from any system by setting SystemId to 0, saves it, then
		/// resizes the list view.
		/// </summary>
		public override async void ConnectEnvoyBaseViewModel_HandleNotice(int answer)
		{
			selectedEnvoy.SystemId = 0;
			Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(selectedEnvoy);
			systemOverview.SetListViewHeight();

			await Task.FromResult(0);
		}

		/// <summary>
		/// Zero envoys offers to add one when the alert answer is 1. Several envoys shows a serial
		/// picker; cancelling or picking an unknown value leaves selectedEnvoy null and skips
		/// FindEnvoyIP. A single envoy is used directly.
		/// </summary>
		public async Task quickConnect()
		{
			if (!isSyncInProgress)
			{
				// Serials are computed before the null check; the null-conditional operator keeps
				// a null list from throwing here.
				var envoySerialsToConnect = envoys?.Select(x => x.Serial_Number).ToArray();
				if (envoys != null)
				{
					if (envoys.Count == 0)
					{
						if (await ToolkitAlerts.DisplayAlertWithIdAsync("NeedToAddEnvoy") == 1)
						{
							await navigation.PushAsync(new SelectEnvoyView(false, null, this, systemOverviewView));
						}
					}
					else
					{

						if (envoys.Count > 1)
						{
							var result = await systemOverviewView.DisplayActionSheet(
							JalnevelLocalization.GetLocalizedString("SelectEnvoy"),
							JalnevelLocalization.GetLocalizedString("Cancel"),
							null,
							envoySerialsToConnect);
							var selectedEnvoySerial = result;
							selectedEnvoy = envoys.Find(envoy => envoy.Serial_Number == selectedEnvoySerial);
						}
						else
						{
							selectedEnvoy = envoys[0];
						}
						if (selectedEnvoy != null)
						{
							await FindEnvoyIP();
						}
					}
				}
			}
		}
	}
}
