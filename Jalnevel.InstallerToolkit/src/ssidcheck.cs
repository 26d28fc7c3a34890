/*
 * Watches the device's WiFi connection in background loops and calls back when the network or SSID
 * seems lost or changed. The constructor records the current SSID in originalSsid. Each public
 * envoy check starts a loop on Task.Run that waits CHECK_FREQUENCY_MS, tests internet access and
 * compares the current SSID with originalSsid. Problems are counted in the shared
 * ssidProblemDetectCount until a limit is passed, and then the loop calls the action once and
 * stops. updateOnSsidChange runs a separate loop that reports each new non-empty SSID, and every
 * loop also ends when its CancellationTokenSource is cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// This class periodically checks to see how stable the connection is to to the currently
    /// connected WiFi SSID.
    /// </summary>
    public class SsidCheck
    {
        /// <summary>
        /// Shared by both envoy loops of one instance. Each loop resets it at start and increments
        /// it on problems, so two loops running at once on the same instance count into the same
        /// value.
        /// </summary>
        private int ssidProblemDetectCount = 0;

        // Number of errors we allow as far as the network going down before we notify.
        private const int MAX_NETWORK_CHECK_ERRORS_ALLOWED = 7;

        // Max network errors when persistence is on
        private const int MAX_NETWORK_CHECK_ERRORS_ALLOWED_WITH_PERSISTENCE = 13;

        // Max number of reachability check errors in a row
        private const int MAX_REACHBILITY_CHECK_ERRORS_ALLOWED = 3;

        // Max allowed before verified that SSIDs match
        private const int MAX_SSID_CHECK_ERRORS_ALLOWED_BEFORE_VERIFIED = 3;

        // Max allowed after verified that SSIDs match
        private const int MAX_SSID_CHECK_ERRORS_ALLOWED_AFTER_VERIFIED = 19;

        // Max allowed while we are reconnecting
        private const int MAX_SSID_CHECK_ERRORS_ALLOWED_WHILE_RECONNECTING = 29;

        // How often the connectivity check runs, in ms
        private const int CHECK_FREQUENCY_MS = 10000;

        /// <summary>
        /// Set once in the constructor and used for every later SSID comparison in the envoy loops.
        /// The instance must therefore be created while on the network to watch; the persistence
        /// loop does not update this value.
        /// </summary>
        public string originalSsid;

        public SsidCheck()
        {
            ssidProblemDetectCount = 0;
            // A null or empty result here is only logged, but periodicallyCheckSsid later fails at
            // once when it is null.
            originalSsid = DependencyService.Get<INetworkServices>().getCurrentSsid();
            if (string.IsNullOrEmpty(originalSsid))
            {
                // shouldn't ever happen
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& SsidCheck - initial SSID is null so this won't work!");
            }
        }

        /// <summary>
        /// Non-persistent variant: any non-null SSID that differs from originalSsid calls the
        /// action on that check.
        /// </summary>
        public bool periodicallyCheckEnvoyConnectivity(bool ignoreNetworkOutage, JalnevelEnvoy envoy, CancellationTokenSource cancelCheck, Action<JalnevelEnvoy> connectivityLostAction)
        {
            return periodicallyCheckSsid(ignoreNetworkOutage, envoy, cancelCheck, connectivityLostAction);
        }

        /// <summary>
        /// Upgrade variant: also asks the platform to stay on the current network, and tolerates
        /// more problems before calling the action.
        /// </summary>
        public bool periodicallyCheckEnvoyConnectivityForUpgrade(bool ignoreNetworkOutage, JalnevelEnvoy envoy, CancellationTokenSource cancelCheck, Action<JalnevelEnvoy> connectivityLostAction)
        {
            return periodicallyCheckSsidWithPersistence(ignoreNetworkOutage, envoy, cancelCheck, connectivityLostAction);
        }

        /// <summary>
        /// When started, this function periodically checks SSID while trying to maintain the WiFi connection even if it changes
        /// </summary>
        private bool periodicallyCheckSsidWithPersistence(bool ignoreNetworkOutage, JalnevelEnvoy envoy, CancellationTokenSource cancelCheck, Action<JalnevelEnvoy> changedAction)
        {
            // Once set true, it stays true until the loop calls the action and breaks.
            bool callChangeActionAndLeave = false;
            // Starts at 3 and is raised to 29 once a check sees originalSsid. Before that match,
            // the fourth counted problem calls the action; after it, the thirtieth does.
            int maxSsidErrorsAllowed = MAX_SSID_CHECK_ERRORS_ALLOWED_BEFORE_VERIFIED;

            ssidProblemDetectCount = 0;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence called for Envoy at " + envoy.IP_Address + "/" + envoy.Serial_Number);

            var netWorkService = DependencyService.Get<INetworkServices>();

            // lastSsid, not originalSsid, is the network pinned below, while the checks inside the
            // loop still compare against originalSsid.
            string lastSsid = netWorkService.getCurrentSsid();
            if ((lastSsid == null) || string.IsNullOrEmpty(lastSsid))
            {
                // shouldn't ever happen - abort this
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence SSID starts out as null - can't continue!");
                // On a real device the action is called at once, and on a simulator or emulator it
                // is skipped. Either way false is returned and no loop is started.
                if (!DependencyService.Get<IDeviceInfo>().runningOnSimulatorOrEmulator())
                {
                    changedAction(envoy);
                }
                return false;
            }

            // Prevent Android from changing our WiFi network preference
            netWorkService.StayConnectedToNetwork(lastSsid, cancelCheck);

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence original SSID = " + originalSsid);

            // Runs on a thread-pool task, and the method returns true right after starting it, so
            // results arrive only through changedAction.
            Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        // The delay comes first, so the first check happens ten seconds after
                        // start. The token is not passed to Task.Delay, so a cancel is noticed
                        // only after the current wait ends.
                        await Task.Delay(CHECK_FREQUENCY_MS);

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence about to do a check");
                        if (true != cancelCheck.IsCancellationRequested)
                        {
                            if (!netWorkService.CheckInternetConnection())
                            {
                                if (false == ignoreNetworkOutage)
                                {
                                    // Only a matching SSID resets the counter, so outages and SSID
                                    // mismatches add up. The fourteenth counted problem calls the
                                    // action.
                                    if (++ssidProblemDetectCount > MAX_NETWORK_CHECK_ERRORS_ALLOWED_WITH_PERSISTENCE)
                                    {
                                        callChangeActionAndLeave = true;
                                    }
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence Internet down, count = " + ssidProblemDetectCount.ToString());
                                }
                                else
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence Internet down, ignored");
                                }
                            }
                            else
                            {
                                var nowCurrentSsid = netWorkService.getCurrentSsid();
                                if (nowCurrentSsid != null)
                                {
                                    // A different SSID is tolerated up to maxSsidErrorsAllowed
                                    // counted problems, as the platform may be rejoining the
                                    // network.
                                    if (false == nowCurrentSsid.Equals(originalSsid))
                                    {
                                        // could be android reconnecting
                                        if (++ssidProblemDetectCount > maxSsidErrorsAllowed)
                                        { 
                                            callChangeActionAndLeave = true;
                                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence will call action due to non-matching SSID");
                                        }
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence SSID not matching (count) " + nowCurrentSsid + "(" + ssidProblemDetectCount.ToString() + ")");
                                    }
                                    else
                                    {
                                        // A match clears all counted problems, internet outages
                                        // included.
                                        ssidProblemDetectCount = 0;
                                        maxSsidErrorsAllowed = MAX_SSID_CHECK_ERRORS_ALLOWED_WHILE_RECONNECTING;
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence SSID matched");
                                    }
                                }
                                else
                                {
                                    // With internet up, a null SSID is counted only when
                                    // ignoreNetworkOutage is true; otherwise it calls the action
                                    // on this check.
                                    if (ignoreNetworkOutage)
                                    {
                                        if (++ssidProblemDetectCount > maxSsidErrorsAllowed)
                                        {
                                            callChangeActionAndLeave = true;
                                        }
                                    }
                                    else
                                    {
                                        callChangeActionAndLeave = true;
                                    }
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence SSID went to null! (" + ssidProblemDetectCount.ToString() + ")");
                                }
                            }

                            // Checking cancellation again here keeps the action from firing when
                            // the caller cancelled during this check.
                            if ((true == callChangeActionAndLeave) && (true != cancelCheck.IsCancellationRequested))
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsidWithPersistence CALLING ACTION");
                                changedAction(envoy);
                                break;
                            }
                        }
                    }
                    while (false == cancelCheck.IsCancellationRequested);
                }
                catch
                {
                    // Any exception in the loop cancels the caller's token source. That ends the
                    // loop without calling the action, and the cancellation is seen by anyone else
                    // holding that source.
                    cancelCheck.Cancel();
                }
            });

            return true;
        }

        /// <summary>
        /// On Android, this periodically checks SSID. 
        /// </summary>
        private bool periodicallyCheckSsid(bool ignoreNetworkOutage, JalnevelEnvoy envoy, CancellationTokenSource cancelCheck, Action<JalnevelEnvoy> changedAction)
        {
            bool callChangeActionAndLeave = false;
            // Starts at 3 and becomes 19 once a check sees originalSsid. Here it limits only
            // null-SSID counts, since a different SSID calls the action at once.
            int maxSsidErrorsAllowed = MAX_SSID_CHECK_ERRORS_ALLOWED_BEFORE_VERIFIED;

            ssidProblemDetectCount = 0;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid called for Envoy at " + envoy.IP_Address + "/" + envoy.Serial_Number);

            var netWorkService = DependencyService.Get<INetworkServices>();

            // On a real device the action is called at once, and on a simulator or emulator it is
            // skipped. Either way false is returned and no loop is started.
            if (originalSsid == null)
            {
                // shouldn't ever happen - abort this
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid ssid starts out as null - can't continue!");
                if (!DependencyService.Get<IDeviceInfo>().runningOnSimulatorOrEmulator())
                {
                    changedAction(envoy);
                }
                return false;
            }
        
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid original SSID = " + originalSsid);

            // This loop has no catch, so an exception ends the task without calling the action or
            // cancelling the token, and the task is not awaited here.
            Task.Run(async () =>
            {
                do
                {
                    await Task.Delay(CHECK_FREQUENCY_MS);

                    if (true != cancelCheck.IsCancellationRequested)
                    {
                        if (false == netWorkService.CheckInternetConnection() )
                        {
                            if (false == ignoreNetworkOutage)
                            {
                                // More than 7, so the eighth counted outage since the last SSID
                                // match calls the action. With ignoreNetworkOutage set, outages
                                // are only logged and not counted.
                                if (++ssidProblemDetectCount > MAX_NETWORK_CHECK_ERRORS_ALLOWED)
                                {
                                    callChangeActionAndLeave = true;
                                }
                            }
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid Internet down, count = " + ssidProblemDetectCount.ToString());
                        }
                        else
                        {
                            var currentSsid = netWorkService.getCurrentSsid();
                            if (currentSsid != null)
                            {
                                if (false == currentSsid.Equals(originalSsid))
                                {
                                    // Any SSID other than originalSsid ends watching on this
                                    // check, with no tolerance count.
                                    callChangeActionAndLeave = true;
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid SSID changed! " + currentSsid);
                                }
                                else
                                {
                                    ssidProblemDetectCount = 0;
                                    maxSsidErrorsAllowed = MAX_SSID_CHECK_ERRORS_ALLOWED_AFTER_VERIFIED;
                                }
                            }
                            else
                            {
                                if (ignoreNetworkOutage)
                                {
                                    if (++ssidProblemDetectCount > maxSsidErrorsAllowed)
                                    {
                                        callChangeActionAndLeave = true;
                                    }
                                }
                                else
                                {
                                    callChangeActionAndLeave = true;
                                }
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid SSID went to null! (" + ssidProblemDetectCount.ToString() + ")");
                            }
                        }

                        if ((true == callChangeActionAndLeave) && (true != cancelCheck.IsCancellationRequested))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "&&&&& periodicallyCheckSsid CALLING ACTION");
                            changedAction(envoy);
                            break;
                        }
                    }
                }
                while (false == cancelCheck.IsCancellationRequested);

            });

            return true;
        }

        /// <summary>
        /// Periodically checks the current SSID and calls the action when it changes.
        /// </summary>
        public void updateOnSsidChange(CancellationTokenSource cancelSsidCheck, Action<string> ssidChangedAction, int checkFrequencyInMs = CHECK_FREQUENCY_MS)
        {
            // lastSsid starts as the SSID at call time, so the action fires only for a later
            // change and not for the current network.
            var netWorkService = DependencyService.Get<INetworkServices>();
            string lastSsid = netWorkService.getCurrentSsid();

            // Returns at once. The loop has no catch, and checkFrequencyInMs defaults to ten
            // seconds.
            Task.Run(async () =>
            {
                do
                {
                    bool ssidChangeDetected = false;
                    string currentSsid = string.Empty;

                    await Task.Delay(checkFrequencyInMs);

                    if (!cancelSsidCheck.IsCancellationRequested)
                    {

                        // Since next call is very expensive time-wise when WiFi is off, check for active WiFi before asking
                        if (Configuration.Instance.IsWifiNetworkAvailable())
                        {
                            currentSsid = netWorkService.getCurrentSsid();
                        }

                        // Empty results, including those returned when WiFi is unavailable, are
                        // skipped and lastSsid is kept. So dropping off "A" and rejoining "A"
                        // calls nothing, while moving from "A" to "B" calls the action with "B".
                        if (!string.IsNullOrEmpty(currentSsid))
                        {
                            // If there was no SSID at call time, the first non-empty one counts as
                            // a change.
                            if (string.IsNullOrEmpty(lastSsid))
                            {
                                ssidChangeDetected = true;
                            }
                            else if (false == lastSsid.Equals(currentSsid))
                            {
                                ssidChangeDetected = true;
                            }

                            if (ssidChangeDetected)
                            {
                                // The action runs inside the polling task, so the next wait starts
                                // only after it returns.
                                ssidChangedAction(currentSsid);
                                lastSsid = currentSsid; // now it's the last we knew
                            }
                        }
                    }
                }
                while (false == cancelSsidCheck.IsCancellationRequested);

            });
        }

    }

}
