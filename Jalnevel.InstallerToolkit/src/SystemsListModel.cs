/*
 * Pulls the user's systems from the Enlighten service page by page and reconciles them with the
 * local database. Each page's systems are merged into matching local records, optionally added as
 * new systems, and their ids collected; the next page is requested before the current one is
 * processed. After a complete pull, unless new systems are being pulled, systems known locally but
 * missing from the results are checked one by one, and those answered with 404 or 401 are deleted
 * and reported by name through the caller's action. A successful pull stores the pull time and may
 * sync CE systems.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Jalnevel.InstallerToolkit.ViewModels;
using Xamarin.Forms;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;
using System.Threading;
using System.Linq;
using System.Net;

namespace Jalnevel.InstallerToolkit
{
	public class SystemsListModel : BaseViewModel
	{
		public SystemsListModel()
		{
        }

        /// <summary>
        /// Returns true only when no step aborted the pull. userAskedForIt decides whether failures
        /// raise alerts. The action receives the deleted and unauthorized system names and runs
        /// whenever Enlighten reported itself available, even if the pull later aborted.
        /// </summary>
        public async Task<bool> GetSystemsFromEnlighten(Action<List<string>, List<string>> action, bool userAskedForIt, bool pullingNewSystems=false)
        {
            var totalSystemsProcessed= 0;
            var SystemsPullAborted = false;
            // Enlighten ids already stored locally; compared after paging to find systems
            // Enlighten no longer lists.
            var SetOfEnlightenSystemIdsAlreadyInDevice = Configuration.Instance.JalnevelDatabase.GetEnlightenSystemIdsFromDb();
            var SetOfIncomingEnlightenSystemIds = new HashSet<int>();
            var SetOfEnlightenSystemIdsOnlyOnDevice = new HashSet<int>();
            var deletedSystemNames = new List<string>();
            var unauthorizedSystemNames = new List<string>();

            if (Configuration.Instance.IsNetworkAvailable())
            {
                // The pull runs on a pool thread; SystemsPullAborted and the name lists are
                // captured locals and are read after this await.
                await Task.Run(async () =>
                {
                    if (await EnlightenAPI.EnlightenIsAvailable())
                    {
                        var nextPageAvailable = true;
                        var next = string.Empty;

                        var totalStartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        var startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                        Task<EnlightenSystems> nextList = null;

                        while (nextPageAvailable && !SystemsPullAborted)
                        {
                            EnlightenSystems activationsFromEnlighten = null;

                            // Enlighten service call
                            try
                            {
                                // The first page is requested with an empty cursor; every later
                                // pass awaits the fetch started while the previous page was
                                // processed.
                                if (nextList == null) activationsFromEnlighten = await EnlightenAPI.GetAllEnlightenSystems(next);
                                else activationsFromEnlighten = await nextList;
                            }
                            catch (WebException ex)
                            {
                                // A WebException while paging ends the loop and marks the pull
                                // aborted, which later skips the deletion pass, the pull timestamp
                                // and the CE sync.
                                DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetAllSystems Exception:: " + ex.Message);
                                if (userAskedForIt)
                                {
                                    ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
                                }

                                SystemsPullAborted = true;
                            }

                            // Process results from Enlighten
                            if (!SystemsPullAborted)
                            {
                                try
                                {
                                    // A null page or an empty next cursor marks the last page, so
                                    // no further fetch is started.
                                    if (activationsFromEnlighten == null || string.IsNullOrEmpty(activationsFromEnlighten.next))
                                    {
                                        nextPageAvailable = false;
                                    }
                                    else
                                    {
                                        next = activationsFromEnlighten.next;
                                        // Kick off the next fetch
                                        nextList = EnlightenAPI.GetAllEnlightenSystems(next);
                                    }

                                    if (activationsFromEnlighten != null)
                                    {
                                        // Every system on the page is merged locally, added as a
                                        // new system only when pullingNewSystems is true, and its
                                        // id recorded so it is not treated as device-only later.
                                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "Processing " + activationsFromEnlighten.systems.Count + " systems from Enlighten");

                                        foreach (EnlightenSystem es in activationsFromEnlighten.systems)
                                        {
                                            // Update in DB
                                            updateLocalSystem(es);

                                            // If we are pulling new systems, add
                                            if (pullingNewSystems)
                                            {
                                                AddNewJalnevelSystemFromEnlightenSystem(es);
                                            }
                                            SetOfIncomingEnlightenSystemIds.Add(es.system_id);
                                        }
                                        totalSystemsProcessed += activationsFromEnlighten.systems.Count;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A processing error is only logged; SystemsPullAborted is not
                                    // set, so paging continues with any fetch already started.
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetSystemsFromEnlighten Exception message = " + e.Message);
                                }
                            }
                            activationsFromEnlighten = null;
                        }
                        var endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Processing " + totalSystemsProcessed + " systems from Enlighten took " + (endTime - startTime) + " milliseconds");

                        if (!SystemsPullAborted)
                        {
                            // Set difference, e.g. local ids {1,2,3} and incoming ids {2,3} leave
                            // {1}, which is checked individually below.
                            SetOfEnlightenSystemIdsOnlyOnDevice = new HashSet<int>(SetOfEnlightenSystemIdsAlreadyInDevice.Except(SetOfIncomingEnlightenSystemIds));
                        }

                        // The per-system check runs only after a complete pull and never in
                        // pullingNewSystems mode.
                        if (!SystemsPullAborted && SetOfEnlightenSystemIdsOnlyOnDevice.Count > 0 && !pullingNewSystems)
                        {
                            startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            var systemCount = 0;
                            var deletedSystemCount = 0;
                            foreach (var enlightenSystemId in SetOfEnlightenSystemIdsOnlyOnDevice)
                            {
                                // Pre-increment pauses two seconds before the 50th, 100th, 150th
                                // request, and so on.
                                if (++systemCount % 50 == 0)
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Processed " + systemCount + " GetSingleSystem calls...");
                                    await Task.Delay(2000);
                                }
                                // Enlighten service call
                                try
                                {
                                    // A successful reply leaves the local system untouched; only
                                    // error responses below change anything.
                                    var enlightenSys = await EnlightenAPI.GetEnlightenSystem(enlightenSystemId);
                                }
                                catch (WebException ex)
                                {
                                    // A WebException with no HTTP response stays an unknown error
                                    // and aborts the loop below.
                                    var httpWebResponse = ex.Response as HttpWebResponse;
                                    bool knownError = false;
                                    if (httpWebResponse != null)
                                    {
                                        bool cleanupSystem = false;
                                        knownError = true;

                                        var systemId = Configuration.Instance.JalnevelDatabase.GetSystemIdByEnlightenSysId(enlightenSystemId);
                                        // An Enlighten id with no local system mapped to it is
                                        // treated as an unknown error and aborts the pull.
                                        if (systemId <= 0)
                                        {
                                            SystemsPullAborted = true;
                                            knownError = false;
                                        }
                                        else
                                        {
                                            var system = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
                                            // 404 and 401 mark the system for deletion and record
                                            // its name in the list the caller receives; 503 and
                                            // any other status abort.
                                            if (httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                            {
                                                cleanupSystem = true;
                                                deletedSystemNames.Add(system.SystemName);
                                            }
                                            else if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
                                            {
                                                cleanupSystem = true;
                                                unauthorizedSystemNames.Add(system.SystemName);
                                            }
                                            else if (httpWebResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                                            {
                                                DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Enlighten service unavailable - throttling?");
                                                if (userAskedForIt)
                                                {
                                                    ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
                                                }
                                                SystemsPullAborted = true;
                                                // Leaves the foreach with knownError still true, so
                                                // the unknown-error block below does not alert a
                                                // second time.
                                                break;
                                            }
                                            else
                                            {
                                                // Unhandled response
                                                SystemsPullAborted = true;
                                                knownError = false;
                                            }

                                            // Clean it up if it was deleted or unauth'ed
                                            if (cleanupSystem)
                                            {
                                                DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Deleting deleted/unauth system " + system.SystemName);
                                                // Deletion happens right away, so systems removed
                                                // before a later abort stay removed.
                                                JalnevelSystem.DeleteSystem(systemId);
                                                deletedSystemCount++;
                                            }
                                        }
                                    }
                                    // Unknown errors alert only when the user asked, mark the pull
                                    // aborted and stop checking the remaining ids.
                                    if (!knownError)
                                    {
                                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetEnlightenSystem unhandled Exception:: " + ex.Message);
                                        if (userAskedForIt)
                                        {
                                            ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
                                        }

                                        SystemsPullAborted = true;
                                        break;
                                    }
                                }
                            }
                            endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Deleting " + deletedSystemCount + " systems from Enlighten took " + (endTime - startTime) + " milliseconds");
                        }

                        // Also reached after an abort, so the caller gets whatever names were
                        // collected up to that point.
                        action(deletedSystemNames, unauthorizedSystemNames);

                        // The duplicate envoy serial check passes AlertAction, which ignores the
                        // user's answer.
                        Utility.ThereAreDuplicateEnvoySNsOnDevice(null, AlertAction);

                        if (!SystemsPullAborted)
                        {
                            // The last-pull time is stored only when nothing aborted.
                            Configuration.Instance.SetLastPullFromEnlighten(DateTime.Now.ToLocalTime());
                        }

                        // Sync CE systems after we have processed Enlighten list
                        if (!SystemsPullAborted && Configuration.Instance.HasAcknowledgedCE())
                        {
                            // CE systems are synced only after a complete pull and only once CE
                            // has been acknowledged.
                            await Sync.SyncCESystems();
                        }

                        endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "**** Total pull took " + (endTime - totalStartTime) + " milliseconds");
                    }
                    else
                    {
                        if (userAskedForIt)
                        {
                            ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
                        }

                        SystemsPullAborted = true;
                    }
                });
            }
            else
            {
                if (userAskedForIt)
                {
                    ToolkitAlerts.DisplayAlertWithId("NotConnectedToInternetNoSettings");
                }

                SystemsPullAborted = true;
            }

            return !SystemsPullAborted;

        }

        public void updateLocalSystem(EnlightenSystem enlightenSystem)
        {
            // Enlighten data is merged only when the local system exists, has no pending changes
            // and its Last_Push_to_Enlighten still holds the Unix-epoch value that the code
            // compares against.
            var localSystem = Configuration.Instance.JalnevelDatabase.GetSystemByEnlightenSystemId(enlightenSystem.system_id);
            // Only update when I have no pending changes
            if (localSystem != null && !localSystem.systemNeedsSyncing())
            {
                //Update only when system Last_Push_to_Enlighten is uninitialized
                if (localSystem.Last_Push_to_Enlighten.Equals(new DateTime(1970, 1, 1)))
                {
                    System.Console.WriteLine("Updating System Locally");
                    SyncUtility.MergeSyncInfoForSystem(localSystem, enlightenSystem, false);
                }
            }
        }

        /// <summary>
        /// When a local system already carries a nonzero EnlightenSystemId its SystemId is returned
        /// unchanged; otherwise the converted system is inserted and each listed envoy serial is
        /// attached to it.
        /// </summary>
        public int AddNewJalnevelSystemFromEnlightenSystem(EnlightenSystem enlightenSystem)
        {
            var jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemByEnlightenSystemId(enlightenSystem.system_id);
            if (jalnevelSystem.EnlightenSystemId != 0)
            {
                return jalnevelSystem.SystemId;
            }

            jalnevelSystem = enlightenSystem.ToJalnevelSystem();
            var systemId = Configuration.Instance.JalnevelDatabase.AddSystemToDb(jalnevelSystem);

            if (enlightenSystem.envoy_serial_numbers != null && enlightenSystem.envoy_serial_numbers.Count != 0)
            {
                // Process Envoys
                foreach (var id in enlightenSystem.envoy_serial_numbers)
                {
                    var env = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(id);
                    // EnvoyId 0 is treated as a serial not yet stored, so the returned object is
                    // saved as a new envoy under the new system.
                    if (env.EnvoyId == 0)
                    {
                        // Envoy needs to be added to the device
                        env.SystemId = systemId;
                        Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(env);
                    }
                    else
                    {
                        // Envoy was already in the device, unassociate it from existing system, then reassociate with new system
                        env.UnassociateEnvoy();
                        env.SystemId = systemId;
                        Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(env);

                        // Now associate inverters to the new system
                        env.AssociateUnassignedInvertersFromEnvoyToSystem();

                        // Create batteries
                        jalnevelSystem.Expected_ACB_Count =
                            env.CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(jalnevelSystem);
                    }
                }
                // Serials are stored comma-joined, e.g. S1 and S2 become "S1,S2", and the system
                // is then saved again.
                jalnevelSystem.Envoys_at_Last_Sync = String.Join(",", enlightenSystem.envoy_serial_numbers);
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(jalnevelSystem);
            }

            return jalnevelSystem.SystemId;
        }
        /// <summary>
        /// Callback for the duplicate-serial alert; the answer is not acted on.
        /// </summary>
        void AlertAction(int action)
        {
        }

        private Command refreshCommand;
        public Command RefreshCommand =>
            refreshCommand ?? (refreshCommand = new Command(async () => await ExecuteRefreshCommand()));

        /// <summary>
        /// Re-entry while busy returns at once; otherwise IsBusy stays true for five seconds on a
        /// pool thread and then clears, with no data reloaded.
        /// </summary>
        private async Task ExecuteRefreshCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            await Task.Run(() =>
            {
                Thread.Sleep(5000);
            });

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Pulltorefresh completed");
            IsBusy = false;
        }
    }
}
