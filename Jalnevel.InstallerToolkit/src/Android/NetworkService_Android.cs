using Android.Content;
using Android.Net.Nsd;
using Android.Net.Wifi;
using Jalnevel.InstallerToolkit.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using JavaException = Java.Lang.Exception;

namespace Jalnevel.InstallerToolkit.Android
{
    public class NetworkService_Android : INetworkServices
    {
        /// <summary>
        /// Passed to TimeSpan.FromSeconds for the Zeroconf resolver, so the scan window is 600
        /// seconds, or ten minutes.
        /// </summary>
        private const int DEFAULT_BONJOUR_TIMEOUT = 600;
        /// <summary>
        /// Used unchanged for the Zeroconf resolver, which takes the full DNS-SD type including the
        /// domain.
        /// </summary>
        private const string SEARCH_SERVICE_TYPE = "_jalnevel-envoy._tcp.local.";
        /// <summary>
        /// Static flag set while a Zeroconf handler probes an unidentified host; the retry loop in
        /// zcAskFailedEnvoysAgain polls it every 5 s and waits while it is set, so the two never
        /// probe at the same moment.
        /// </summary>
        private static bool zcActivelyCheckingAnEnvoy = false;
        /// <summary>
        /// Static list of every IP address already claimed by any discovery route in the current
        /// round. It is null until DiscoverEnvoys first runs and is replaced on each call, so a
        /// restart reports devices that were found before.
        /// </summary>
        private static List<string> processedIps = null;
        /// <summary>
        /// IP addresses that passed the name checks but whose isAnEnvoy probe returned false; the
        /// retry loop re-probes them and removes each one on success.
        /// </summary>
        private static List<string> foundIpsButFailedToIdentify = null;

        /// <summary>
        /// Cancels the current discovery round: the NSD listeners, the Zeroconf resolve, the
        /// well-known-address poll and the retry loop. It is replaced on every DiscoverEnvoys call
        /// and is null before the first one.
        /// </summary>
        private CancellationTokenSource mDnsCancelToken;
        /// <summary>
        /// Handed to SsidCheck together with ssidChanged; StopEnvoysDiscovery cancels it.
        /// </summary>
        private CancellationTokenSource ssidChangeCancelToken;

        /// <summary>
        /// Last non-empty SSID seen by CheckForSsidChanges, shared by all instances.
        /// </summary>
        private static string lastSsid = string.Empty;
        /// <summary>
        /// Gate that keeps at most one NSD resolve outstanding: OnServiceFound waits until it is
        /// true and sets it false before ResolveService, and the resolve listener sets it true
        /// again on success or failure.
        /// </summary>
        private static bool resolveAvailable = true;

        /// <summary>
        /// Callback from the latest DiscoverEnvoys call, kept so ssidChanged can restart discovery
        /// with the same callback.
        /// </summary>
        private Action<JalnevelEnvoy> currentAction;

        /// <summary>
        /// Stays at DateTime.MinValue, the default, until AppStartedOrResumed is first called.
        /// </summary>
        public DateTime lastAppStartupTime;

        public NetworkService_Android()
        {
            // Use SSID detection here to check for an Envoy on startup.
            // Typically we get SSID/connecting/DHCP BEFORE we even start to prepare the device, so just use that.
            CheckForSsidChanges();
        }

        /// <summary>
        /// Records the local clock time, which RestartTime returns.
        /// </summary>
        public void AppStartedOrResumed()
        {
            lastAppStartupTime = DateTime.Now;
        }

        public DateTime RestartTime()
        {
            return lastAppStartupTime;
        }

        private void CheckForSsidChanges()
        {
            // Clearing the field before the task starts means any non-empty SSID read below counts
            // as a change.
            lastSsid = string.Empty;
            Task.Run(async () =>
            {
                string newSsid = getCurrentSsid();

                if (!string.IsNullOrEmpty(newSsid))
                {
                    // With lastSsid just cleared, the first test holds for any non-empty SSID, so
                    // in practice the condition reduces to ConnectedViaEnvoyAp.
                    if (!newSsid.Equals(lastSsid) && this.ConnectedViaEnvoyAp())
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SSID changed so trying Envoy IP - " + newSsid);
                        bool result = await new JalnevelEnvoy("172.30.1.1").available();
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SSID changed result - " + result.ToString());
                    }
                    lastSsid = newSsid;
                }

                Thread.Sleep(1000);
            });
        }

        /// <summary>
        /// Begin looking for any Jalnevel Energy Envoys on the Wi-Fi.
        /// </summary>
        /// <param name="action">Action to perform via dispatcher when an Envoy is found.</param>
        public void DiscoverEnvoys(Action<JalnevelEnvoy> action)
        {
            // Stored first so that a later ssidChanged can restart discovery with this same
            // callback.
            this.currentAction = action;
            Console.WriteLine("Start Discover Envoys!");

            // Cancels the previous round. The NSD listeners, the Zeroconf resolve and the retry
            // loop each keep the old source, so the new source created below does not revive them.
            if (mDnsCancelToken != null && !mDnsCancelToken.IsCancellationRequested)
            {
                mDnsCancelToken.Cancel();
            }

            // Fresh lists mean deduplication starts over, and every device is reported again in
            // the new round.
            processedIps = new List<string>();
            foundIpsButFailedToIdentify = new List<string>();

            // One source shared by every route started below.
            mDnsCancelToken = new CancellationTokenSource();

            // Starts the background poll of the fixed AP-mode address; it checks AP mode on each
            // pass itself, so it also runs when the mDNS block below is skipped.
            checkWellKnownAPModeIPAddress(action);
            // Runs synchronously: every fake envoy is claimed and queued to the main thread before
            // this method continues.
            GetFakeEnvoys(action);

            // A new source for each round; StopEnvoysDiscovery cancels it, which ends the
            // SsidCheck registration made with it.
            ssidChangeCancelToken = new CancellationTokenSource();

            SsidCheck ssidCheck = new SsidCheck();
            ssidCheck.updateOnSsidChange(ssidChangeCancelToken, ssidChanged, 2000);

            // For 4.0 - customers on old release also needed "Search for Devices" - in 4.0 need to always do
            if (!Configuration.Instance.IsConnectedViaAPMode())
            {
                // Android's Wi-Fi stack filters multicast packets unless a multicast lock is held,
                // and both mDNS routes below depend on multicast replies.
                var multicastLock = ((WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService)).CreateMulticastLock("wifi lock");

                // NsdManager expects the type without the trailing "local." domain, while Zeroconf
                // takes the full name; "_jalnevel-envoy._tcp.local." becomes
                // "_jalnevel-envoy._tcp.".
                string serviceType = SEARCH_SERVICE_TYPE.Replace("local.", "");

                // The listener keeps this round's source so that it can stop its own NSD discovery
                // once the round is cancelled.
                var nsdListener = new NsdDiscoveryListener(mDnsCancelToken, this.currentAction);

                // A Java exception from starting NSD discovery is only logged, and the Zeroconf
                // route below still runs.
                try
                {
                    var nsdManager = (NsdManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.NsdService);
                    nsdManager.DiscoverServices(serviceType, NsdProtocol.DnsSd, nsdListener);
                }
                catch (Java.Lang.Exception jle)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DiscoverEnvoys saw exception " + jle.Message);
                }

                // Bound to the action parameter, which equals currentAction at this point.
                MyZeroconfHandler zChandle = new MyZeroconfHandler(action);
                // Stays null unless ResolveAsync returns a task; the finally block uses that to
                // tell whether releasing the lock has been handed to the continuation.
                Task resolveTask = null;

                try
                {
                    // The lock is held for the whole Zeroconf scan and is released in exactly one
                    // place: the continuation when the task ends, or the finally block if
                    // ResolveAsync throws first.
                    multicastLock.Acquire();

                    // Each host the resolver reports is passed to zcProcessResolvedEntry as it
                    // arrives. The task is not awaited, so DiscoverEnvoys returns while scanning
                    // continues until the timeout or cancellation.
                    resolveTask = Zeroconf.ZeroconfResolver.ResolveAsync(SEARCH_SERVICE_TYPE, TimeSpan.FromSeconds(DEFAULT_BONJOUR_TIMEOUT), 10, 1000, zChandle.zcProcessResolvedEntry, mDnsCancelToken.Token);
                    // ContinueWith without options runs whether the task completes, faults or is
                    // cancelled, so the lock is released in every case.
                    resolveTask.ContinueWith(t => multicastLock.Release());
                }
                finally
                {
                    // Only true when ResolveAsync threw. There is no catch, so that exception
                    // leaves DiscoverEnvoys after the lock is released.
                    if (resolveTask == null)
                    {
                        multicastLock.Release();
                    }
                }

                // Starts the background retry loop for unidentified addresses, tied to this
                // round's source.
                zChandle.zcAskFailedEnvoysAgain(mDnsCancelToken);
            }
        }

        /// <summary>
        /// The SSID has just changed, so we must restart everything
        /// </summary>
        /// <param name="newSsid">The new SSID that we just connected to</param>
        public void ssidChanged(string newSsid)
        {
            // Only restarts when the current round is still live, so an SSID change after
            // StopEnvoysDiscovery is ignored. A restart cancels both sources, then DiscoverEnvoys
            // builds new ones and a new SsidCheck with the stored callback.
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "**** SSID change detected = " + newSsid);

            // Restart Bonjour
            if (!mDnsCancelToken.IsCancellationRequested)
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "**** Bonjour RESTART");
                StopEnvoysDiscovery();
                DiscoverEnvoys(currentAction);
            }
        }

        /// <summary>
        /// True when Android reports an active network that is connected, of any type; no host is
        /// contacted. A Java exception from the system service yields false. getCurrentSsid depends
        /// on this check.
        /// </summary>
        public bool CheckInternetConnection()
        {
            try
            {
                var networkInfo = (global::Android.Net.ConnectivityManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.ConnectivityService);
                var activeNetwork = networkInfo.ActiveNetworkInfo;
                if (activeNetwork != null && activeNetwork.IsConnected)
                {
                    return true;
                }
                return false;
            }
            catch (JavaException e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CheckInternetConnection Exception:: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Indicates if device is connected via Wi-Fi.
        /// </summary>
        /// <returns>True, if the device is connected via WiFi, otherwise false.</returns>
        public bool ConnectedViaWifi()
        {
            // On a simulator or emulator this always reports Wi-Fi, without asking the system.
            if (DependencyService.Get<IDeviceInfo>().runningOnSimulatorOrEmulator())
            {
                return true;
            }
            var networkInfo = (global::Android.Net.ConnectivityManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.ConnectivityService);
            var activeNetwork = networkInfo.ActiveNetworkInfo;
            // Requires an active network that is connected and of type Wifi; with no active
            // network the result is false.
            return (activeNetwork != null &&
                    activeNetwork.IsConnected &&
                    activeNetwork.Type == global::Android.Net.ConnectivityType.Wifi);
        }

        /// <summary>
        /// Indicates if device is connected to an Envoy AP (SSID is ENVOY_dddddd).
        /// </summary>
        /// <returns>True, if the device is connected to an Envoy AP, otherwise false.</returns>
        public bool ConnectedViaEnvoyAp()
        {
            // A null SSID, from no connection or an unknown SSID, gives false.
            bool isConnected = false;
            string ssid = this.getCurrentSsid();

            if (ssid != null)
            {
                // The match is case sensitive and anchored: "ENVOY_123456" matches, while
                // "ENVOY_12345", "envoy_123456" and "ENVOY_123456x" do not. The emulator SSID
                // never matches.
                isConnected = Regex.IsMatch(ssid, "^ENVOY_[0-9]{6}$");
            }

            return isConnected;
        }

        /// <summary>
        /// Returns the six digits captured from the Envoy AP SSID, such as "123456" for
        /// "ENVOY_123456", or an empty string when the SSID is null or does not match.
        /// </summary>
        public string getEnvoyApLast6ofIp()
        {
            string last6 = string.Empty;
            string ssid = this.getCurrentSsid();

            if (ssid != null)
            {
                Match matchResult = Regex.Match(ssid, "^ENVOY_([0-9]{6})$");

                if (matchResult.Success)
                {
                    last6 = matchResult.Groups[1].Value;
                }
            }

            return last6;
        }

        /// <summary>
        /// Looks the address up with InetAddress.GetByName, then tests reachability with a 100 ms
        /// timeout. Any exception, .NET or Java, gives false.
        /// </summary>
        public bool IsIpReachable(string ipAddress)
        {
            DebugWrite.WriteLine(DBG_LEVEL.LOW, "IsIpReachable - Note this was not tested for Android - might work!");

            try
            {
                Java.Net.InetAddress network = Java.Net.InetAddress.GetByName(ipAddress);
                if (network != null)
                {
                    return network.IsReachable(100);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get the current (ASCII) SSID for the connected Wi-Fi.
        /// </summary>
        /// <returns>The ASCII SSID string, or null.</returns>
        public string getCurrentSsid()
        {
            // A fixed SSID on emulators, so ConnectedViaEnvoyAp is always false there.
            if (DependencyService.Get<IDeviceInfo>().runningOnSimulatorOrEmulator())
            {
                return "Emulator_SSID";
            }

            string currentSsid = null;

            // Reads Wi-Fi information only when ConnectivityManager reports a connected network;
            // otherwise the result stays null.
            if (CheckInternetConnection())
            {
                WifiManager wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService);
                // Android returns the SSID wrapped in double quotes when it decodes as UTF-8; the
                // quotes are stripped so the value compares equal to plain strings such as
                // "ENVOY_123456".
                currentSsid = wifiManager.ConnectionInfo.SSID.Replace("\"", "");
                // Android's placeholder for an SSID it cannot report becomes null, so callers
                // treat it like no connection.
                if (currentSsid.Equals("<unknown ssid>"))
                {
                    currentSsid = null;
                }
            }
            return currentSsid;
        }

        /// <summary>
        /// Discovery call for stopping to listen for Envoys.  NOTE: Sometimes takes a few seconds to actually cease.
        /// </summary>
        public void StopEnvoysDiscovery()
        {
            // Both sources are dereferenced, so DiscoverEnvoys must have run at least once. Each
            // loop stops only when it next checks its token, so work can continue for a few
            // seconds.
            Console.WriteLine("Stop Discovery");
            if (!mDnsCancelToken.IsCancellationRequested)
            {
                mDnsCancelToken.Cancel();
            }

            if (!ssidChangeCancelToken.IsCancellationRequested)
            {
                ssidChangeCancelToken.Cancel();
            }
        }

        /// <summary>
        /// Drains FakeBonjour until getFakeEnvoy returns null, claiming each new IP and queuing its
        /// delivery to the main thread.
        /// </summary>
        private void GetFakeEnvoys(Action<JalnevelEnvoy> action)
        {
            FakeBonjour fakeEnvoyService = new FakeBonjour();

            fakeEnvoyService.initialize();

            bool allDone = false;

            do
            {
                JalnevelEnvoy curr = fakeEnvoyService.getFakeEnvoy();

                if (curr == null)
                {
                    /////////
                    // At this time, we've delivered all the Fake Envoys for Bonjour..
                    /////////
                    allDone = true;
                }
                else
                {
                    // Find returns null for an absent string, so an address already claimed by any
                    // route is skipped and delivered at most once per round.
                    if (processedIps.Find(e1 => e1.Equals(curr.IP_Address)) == null)
                    {
                        processedIps.Add(curr.IP_Address);

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "processFoundEnvoys: 'Found' fake envoy {0}/{1}", curr.Serial_Number, curr.IP_Address);

                        // curr is declared inside the loop body, so each queued lambda captures
                        // its own envoy and not the last one.
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                action(curr);
                            });
                    }
                }
            } while (allDone == false);
        }

        protected void checkWellKnownAPModeIPAddress(Action<JalnevelEnvoy> action)
        {
            Task.Run(async () =>
            {
                do
                {
                    if (Configuration.Instance.IsConnectedViaAPMode())
                    {
                        // Checks the claim and cancellation before the probe so a finished or
                        // stopped round does no network work.
                        if (processedIps.Find(ipAddress => ipAddress.Equals("172.30.1.1")) == null && !mDnsCancelToken.IsCancellationRequested)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Well-known IP Address - checking.");

                            JalnevelEnvoy foundEnvoy = new JalnevelEnvoy("172.30.1.1");
                            // If the probe fails, the loop falls through to the 5 s sleep and
                            // tries again.
                            bool isAvailable = await foundEnvoy.available();

                            if (isAvailable)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Well-known found - IP Address::" + foundEnvoy.IP_Address + ", serial=" + foundEnvoy.Serial_Number);

                                // Checked again after the await, since another route may have
                                // claimed the address, or the round may have been cancelled, while
                                // the probe ran.
                                if (processedIps.Find(ipAddress => ipAddress.Equals("172.30.1.1")) == null && !mDnsCancelToken.IsCancellationRequested)
                                {
                                    processedIps.Add(foundEnvoy.IP_Address);

                                    // Called directly on this pool thread, unlike the other
                                    // routes, which queue delivery to the main thread.
                                    action(foundEnvoy);
                                }

                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Well-known found.");
                                // Leaves the loop once the device answers, even if the second
                                // check stopped its delivery.
                                break;
                            }
                        }
                        else
                        {
                            // Reached when the address is already claimed or the round is
                            // cancelled.
                            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Well-known already found or done.");
                            break;
                        }
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Waiting to check well-known address again.");

                    // The loop condition is tested after the sleep, so cancellation is noticed
                    // within about 5 s.
                    Thread.Sleep(5000);
                }
                while (!mDnsCancelToken.IsCancellationRequested);
            });
        }



        /// <summary>
        /// Not supported on Android: this only logs, and the two methods below return false and an
        /// empty string.
        /// </summary>
        public void StartTrackingEnvoyIp(string envoyIpAddress, CancellationTokenSource cancelCheck)
        {
            // Ios/Pcl only currently
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "StartTrackingEnvoyIp: Android does not support this method.");
        }

        public bool TrackedEnvoyIpIsReachable()
        {
            // Ios/Pcl only currently
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "TrackedEnvoyIpIsReachable: Android does not support this method.");
            return false;
        }

        public string TrackedEnvoyIpSerialNumber()
        {
            // Ios/Pcl only currently
            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "TrackedEnvoyIpSerialNumber: Android does not support this method.");
            return string.Empty;
        }

        /// <summary>
        /// Fire-and-forget attempt to join the AP named after the serial. It waits up to about 60 s
        /// for the SSID to appear in scan results, then adds an open network configuration and
        /// forces reconnection.
        /// </summary>
        public void ConnectToEnvoyAp(string envoySerialNumber)
        {
            Task desiredSsidActivation = new Task(async () =>
            {
                WifiScanner scanner = new WifiScanner();

                scanner.StartScanningForWifiNetworks();

                string currentSsid = getCurrentSsid();

                // Keeps the last six characters: serial "122012345678" gives "345678". A shorter
                // serial such as "12345" stays at five characters and is cleared, giving the SSID
                // "ENVOY_".
                string last6 = envoySerialNumber.Substring(Math.Max(0, envoySerialNumber.Length - 6));
                if (last6.Length < 6)
                {
                    last6 = string.Empty;
                }

                // No check that the six characters are digits; the result is used as given.
                string desiredSsid = "ENVOY_" + last6;

                if (currentSsid != null && currentSsid.Equals(desiredSsid))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Already connected to " + desiredSsid);
                    return;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Going to try and connect to " + desiredSsid);

                bool lookingForSsid = true;
                bool desiredSsidFound = false;
                // Counts one-second waits. The 61st miss makes ++searchTime exceed 60, so the
                // search gives up after 60 delays, about a minute.
                int searchTime = 0;

                do
                {
                    // The static list filled by the scan-results receiver is read again on each
                    // pass, so SSIDs seen since the last pass are included.
                    foreach (var network in WifiScanner.WiFiNetworks)
                    {
                        if (network == desiredSsid)
                        {
                            desiredSsidFound = true;
                            lookingForSsid = false;

                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SSID " + desiredSsid + " is present!");

                            // Leaves only the foreach; lookingForSsid being false then ends the
                            // outer loop.
                            break;
                        }
                    }

                    if (!desiredSsidFound)
                    {
                        if (++searchTime > 60)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed to find SSID " + desiredSsid);
                            lookingForSsid = false;
                            break;
                        }
                        await Task.Delay(1000);
                    }
                }
                while (lookingForSsid);

                // Unregisters the receiver and empties the shared list before any connection
                // attempt.
                scanner.StopScanningForWifiNetworks();

                if (!desiredSsidFound)
                {
                    return;
                }

                // We found the SSID, but maybe it just connected
                currentSsid = getCurrentSsid();
                if (currentSsid != null && currentSsid.Equals(desiredSsid))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Became connected to " + desiredSsid);
                    return;
                }

                // Let the android JNI/ANDR wifi system figure this out.
                WifiConfiguration config = new WifiConfiguration();
                // WifiConfiguration expects a named SSID inside double quotes.
                config.Ssid = "\"" + desiredSsid + "\"";
                // Bit 0 of AllowedKeyManagement is KeyMgmt.NONE, which marks the network as open
                // with no password.
                config.AllowedKeyManagement.Set(0);

                WifiManager wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService);

                // The returned network id is what EnableNetwork uses below.
                int netId = wifiManager.AddNetwork(config);

                // Repeats disconnect, enable and reconnect every 10 s until the desired SSID is
                // current, for at most four attempts.
                int connectRetries = 0;
                do
                {
                    wifiManager.Disconnect();

                    // Passing true disables the other configured networks, so the device joins
                    // this one; Reconnect then asks it to associate.
                    wifiManager.EnableNetwork(netId, true);
                    wifiManager.Reconnect();

                    await Task.Delay(10000);
                    currentSsid = getCurrentSsid();
                    if (currentSsid != null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "After reconnect invoked, SSID is " + currentSsid);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "After reconnect invoked, SSID is null");
                    }
                }
                while (++connectRetries < 4 && (currentSsid == null || !currentSsid.Equals(desiredSsid)));
            });

            desiredSsidActivation.Start();
        }

        /// <summary>
        /// Builds the same ENVOY_ SSID as ConnectToEnvoyAp, then keeps the phone on that network
        /// until cancelToken is cancelled.
        /// </summary>
        public void StayConnectedToEnvoyAp(string envoySerialNumber, CancellationTokenSource cancelToken)
        {
            // Note we have a strong dependency on ENVOY_aaaaaa for the last 6 digits, and envoy_sn being at least 12 chars, and all caps
            string last6 = envoySerialNumber.Substring(Math.Max(0, envoySerialNumber.Length - 6));
            if (last6.Length < 6)
            {
                last6 = string.Empty;
            }

            string envoySsid = "ENVOY_" + last6;

            this.StayConnectedToNetwork(envoySsid, cancelToken);
        }

        /// <summary>
        /// The scanner starts on the calling thread before the task. Each pass of the task runs as
        /// follows: if the phone is off the network, it waits up to about 20 s for the SSID in scan
        /// results, then reconnects with an open configuration in up to four 10 s attempts. It then
        /// sleeps 30 s when connected, or restarts scanning and sleeps 10 s when not.
        /// </summary>
        public void StayConnectedToNetwork(string networkSsid, CancellationTokenSource cancelToken)
        {
            WifiScanner scanner = new WifiScanner();

            scanner.StartScanningForWifiNetworks();

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Going to try and stay connected to " + networkSsid);

            Task desiredSsidActivation = new Task(async () =>
            {
                do
                {
                    string currentSsid = getCurrentSsid();

                    // A null SSID, meaning no connection, also starts the search.
                    if (currentSsid == null || !currentSsid.Equals(networkSsid))
                    {
                        bool lookingForSsid = true;
                        bool desiredSsidFound = false;
                        int searchTime = 0;

                        do
                        {
                            foreach (var network in WifiScanner.WiFiNetworks)
                            {
                                if (network == networkSsid)
                                {
                                    desiredSsidFound = true;
                                    lookingForSsid = false;

                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SSID " + networkSsid + " is present!");

                                    break;
                                }
                            }

                            if (!desiredSsidFound)
                            {
                                // Gives up after 20 one-second delays, about 20 s, and leaves the
                                // rest to the next outer pass.
                                if (++searchTime > 20)
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed to find SSID " + networkSsid);
                                    lookingForSsid = false;
                                    break;
                                }

                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Delay for SSID to appear in list...");
                                await Task.Delay(1000);
                            }
                        }
                        while (lookingForSsid && !cancelToken.IsCancellationRequested);

                        // Try to reconnect
                        if (desiredSsidFound)
                        {
                            // Get currentSsid again to check for race conditions
                            currentSsid = getCurrentSsid();
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "^^Current SSID = " + currentSsid);
                            if (string.IsNullOrEmpty(currentSsid) || !currentSsid.Equals(networkSsid))
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "^^Going to try and reconnect to desired SSID = " + networkSsid);
                                try
                                {
                                    // Let the android JNI/ANDR wifi system figure this out.
                                    WifiConfiguration config = new WifiConfiguration();
                                    config.Ssid = "\"" + networkSsid + "\"";
                                    config.AllowedKeyManagement.Set(0);

                                    WifiManager wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService);

                                    // Turns the Wi-Fi radio on before adding the network, so the
                                    // attempt can proceed when Wi-Fi is off.
                                    wifiManager.SetWifiEnabled(true);
                                    int netId = wifiManager.AddNetwork(config);
                                    // AddNetwork returns -1 on failure; no attempt is made this
                                    // pass, and the outer loop tries again after its 10 s wait
                                    // because the phone is still off the network.
                                    if (netId != -1)
                                    {
                                        // Persists the added configuration in the system's saved
                                        // networks.
                                        wifiManager.SaveConfiguration();
                                        int connectRetries = 0;

                                        do
                                        {
                                            // Checked before and after issuing the commands; a
                                            // cancellation that arrives during the 10 s delay is
                                            // noticed at the top of the next attempt.
                                            if (cancelToken.IsCancellationRequested)
                                            {
                                                // Don't waste any more time since we're no longer the topmost view
                                                break;
                                            }

                                            wifiManager.Disconnect();

                                            wifiManager.EnableNetwork(netId, true);
                                            wifiManager.Reconnect();

                                            if (cancelToken.IsCancellationRequested)
                                            {
                                                // Don't waste any more time since we're no longer the topmost view
                                                break;
                                            }

                                            await Task.Delay(10000);
                                            currentSsid = getCurrentSsid();
                                            if (currentSsid != null)
                                            {
                                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "After a reconnect attempt, SSID is " + currentSsid);
                                            }
                                            else
                                            {
                                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "After a reconnect attempt, SSID is null");
                                            }
                                        } while (++connectRetries < 4 && (currentSsid == null || !currentSsid.Equals(networkSsid)));
                                    }
                                    else
                                    {
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "netId was -1 == cannot try to reconnect.");
                                    }
                                }
                                catch (Exception reconnectException)
                                {
                                    // Any exception in the reconnect, .NET or Java, is only logged
                                    // and the outer loop continues.
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception trying to reconnect: " + reconnectException.ToString());
                                }
                            }
                        }
                    }

                    if (!cancelToken.IsCancellationRequested)
                    {
                        // Read again so the sleep length reflects the state after any reconnect
                        // attempt.
                        currentSsid = getCurrentSsid();

                        if (currentSsid != null && currentSsid.Equals(networkSsid))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Currently connected to desired SSID - sleeping");
                            await Task.Delay(30000);
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NOT Currently connected to desired SSID (" + currentSsid + ") restart scanning and sleeping");
                            // Restarting clears the shared list and requests a fresh scan, so the
                            // next pass sees only current results.
                            scanner.RestartScanningForWifiNetworks();

                            // Don't sleep as long since we aren't connected
                            await Task.Delay(10000);
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "^^Cancellation requested");
                    }
                }
                while (!cancelToken.IsCancellationRequested);

                // The scanner is stopped only after the loop ends. Cancellation is tested only
                // between passes, so it can take up to about 30 s to be noticed.
                scanner.StopScanningForWifiNetworks();
            });

            desiredSsidActivation.Start();
        }

        /// <summary>
        /// Listening for when a service is discovered.
        /// </summary>
        public class NsdDiscoveryListener : Java.Lang.Object, NsdManager.IDiscoveryListener
        {
            private CancellationTokenSource cancelToken;
            private Action<JalnevelEnvoy> currentAction;

            public NsdDiscoveryListener(CancellationTokenSource cancelToken, Action<JalnevelEnvoy> currentAction)
            {
                this.cancelToken = cancelToken;
                this.currentAction = currentAction;
            }

            /// <summary>
            /// This method is method is called as soon as the discovery process is started.
            /// </summary>
            /// <param name="serviceType">Service type.</param>
            public void OnDiscoveryStarted(string serviceType)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnDiscoveryStarted");
            }

            /// <summary>
            /// This method is method is called as soon as the discovery process is stopped.
            /// </summary>
            /// <param name="serviceType">Service type.</param>
            public void OnDiscoveryStopped(string serviceType)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnDiscoveryStopped");
            }

            /// <summary>
            /// This method is method is called when the discovery has found any service that's matching the service type we are searching
            /// </summary>
            /// <param name="serviceInfo">Service info.</param>
            public async void OnServiceFound(NsdServiceInfo serviceInfo)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnServiceFound");
                NsdManager manager = (NsdManager)Xamarin.Forms.Forms.Context.GetSystemService(global::Android.Content.Context.NsdService);

                // If our previous resolve didn't get delivered we need to wait!
                while (!NetworkService_Android.resolveAvailable)
                {
                    await Task.Delay(100);
                }

                // For a cancelled round it unregisters this listener instead of resolving, so that
                // round's NSD discovery stops when its next service is found.
                if (!cancelToken.IsCancellationRequested)
                {
                    NetworkService_Android.resolveAvailable = false;
                    try
                    {
                        // A new resolve listener per service, carrying the same token source and
                        // callback.
                        manager.ResolveService(serviceInfo, new NsdResolveListener(cancelToken, currentAction));
                    }
                    catch (JavaException jle)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener:OnServiceFound ResolveService saw exception " + jle.Message);
                    }
                }
                else
                {
                    try
                    {
                        manager.StopServiceDiscovery(this);
                    }
                    catch (JavaException jse)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener:OnServiceFound exception: " + jse.Message);
                    }
                }
            }

            /// <summary>
            /// This method is called when the service is lost.
            /// </summary>
            /// <param name="serviceInfo">Service info.</param>
            public void OnServiceLost(NsdServiceInfo serviceInfo)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnServiceLost");
            }

            /// <summary>
            /// Called when the start service discovery call failed.
            /// </summary>
            /// <param name="errorCode">Error code.</param>
            /// <param name="serviceType">Service type.</param>
            public void OnStartDiscoveryFailed(string serviceType, [global::Android.Runtime.GeneratedEnum] NsdFailure errorCode)
            {
                // Only logs; NSD discovery is not retried, and the Zeroconf route runs
                // independently.
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnStartDiscoveryFailed");
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ServiceType: " + serviceType);
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Error: " + errorCode.ToString());
            }

            /// <summary>
            /// Called when the stop service discovery call failed.
            /// </summary>
            /// <param name="errorCode">Error code.</param>
            /// <param name="serviceType">Service type.</param>
            public void OnStopDiscoveryFailed(string serviceType, [global::Android.Runtime.GeneratedEnum] NsdFailure errorCode)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener.OnStopDiscoveryFailed");
                // Tries StopServiceDiscovery again each time this failure is reported; a Java
                // exception is only logged.
                try
                {
                    var nsdManager = (NsdManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.NsdService);
                    nsdManager.StopServiceDiscovery(this);
                }
                catch (JavaException jle)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdDiscoveryListener:OnStopDiscoveryFailed saw exception " + jle.Message);
                }
            }
        }

        /// <summary>
        /// Listening for the Envoy resolve. Implements IResolveListener interface to receive callbacks associated with service resolution
        /// </summary>
        public class NsdResolveListener : Java.Lang.Object, NsdManager.IResolveListener
        {
            private CancellationTokenSource cancelToken;
            private Action<JalnevelEnvoy> currentAction;

            public NsdResolveListener(CancellationTokenSource cancelToken, Action<JalnevelEnvoy> currentAction)
            {
                this.cancelToken = cancelToken;
                this.currentAction = currentAction;
            }

            /// <summary>
            /// Handler for when the service resolution fails.
            /// </summary>
            /// <param name="serviceInfo">Service that was being resolved and the method being called on.</param>
            /// <param name="errorCode">A failure code indicating the reason that resolution failed. This has to be one of the error codes returned by onStartResolutionFailed(NsdServiceInfo, int). The error code will be one of: FAILURE_INTERNAL_ERROR FAILURE_ALREADY_ACTIVE</param>
            public void OnResolveFailed(NsdServiceInfo serviceInfo, NsdFailure errorCode)
            {
                // Reopens the gate so a waiting OnServiceFound can resolve; the failed service is
                // not retried.
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdResolveListener.OnResolveFailed");
                NetworkService_Android.resolveAvailable = true;
            }

            /// <summary>
            /// Called when the resolveService(NsdServiceInfo, NsdManager.ResolveListener) operation is successful and host address, port and service meta attributes are available in serviceInfo. A service can be resolved successfully while host address has changed. NsdManager will automatically stop reporting its old address. Upon receiving the callback, clients can use getHost() and/or getPort() to obtain the updated socket address of the resolved service.
            /// </summary>
            /// <param name="serviceInfo">Service for which resolution was successful.</param>
            public async void OnServiceResolved(NsdServiceInfo serviceInfo)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdResolveListener.OnServiceResolved");
                // The gate is reopened first, so other found services can resolve while this one
                // is probed.
                NetworkService_Android.resolveAvailable = true;
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Get Envoy Serial");

                string ip_address = serviceInfo.Host.ToString().Remove(0, 1);

                try
                {
                    if (!cancelToken.IsCancellationRequested)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Host Found: " + serviceInfo.ServiceName);

                        if (String.IsNullOrEmpty(ip_address))
                        {
                            return;
                        }

                        // The address is claimed before any await, so a second resolve of it
                        // during the probe is logged as a duplicate.
                        if (NetworkService_Android.processedIps.Find(e1 => e1.Equals(ip_address)) == null)
                        {
                            NetworkService_Android.processedIps.Add(ip_address);

                            bool ipLooksValid = !string.IsNullOrEmpty(ip_address);
                            bool mdnsLooksValid = false;
                            try
                            {
                                // Contains is case sensitive: a service named "envoy123" passes,
                                // while "Envoy123" does not.
                                mdnsLooksValid = mdnsLooksValid || (!string.IsNullOrEmpty(serviceInfo.ServiceName) && serviceInfo.ServiceName.Contains("envoy"));
                            }
                            catch
                            {
                                mdnsLooksValid = false;
                            }

                            if (!ipLooksValid || !mdnsLooksValid)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved not trying:: " + ip_address);
                                return;
                            }

                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved Checking into :: " + ip_address);
                            JalnevelEnvoy foundEnvoy = new JalnevelEnvoy(ip_address);

                            string envoySerial = null;
                            if (envoySerial != null)
                            {
                                foundEnvoy.Serial_Number = envoySerial;
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved bonjour found serial :: " + foundEnvoy.Serial_Number);
                            }
                            else
                            {
                                // On failure the address is recorded for the retry loop; it stays
                                // in processedIps.
                                if (await foundEnvoy.isAnEnvoy())
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved getInfo found serial :: {0}/{1}", foundEnvoy.IP_Address, foundEnvoy.Serial_Number);
                                }
                                else
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved getInfo did NOT find serial :: " + foundEnvoy.IP_Address);
                                    NetworkService_Android.foundIpsButFailedToIdentify.Add(foundEnvoy.IP_Address);
                                }
                            }

                            // Delivery requires a non-empty Serial_Number on the envoy object and
                            // happens on the main thread.
                            if (!String.IsNullOrEmpty((foundEnvoy.Serial_Number)))
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    currentAction(foundEnvoy);
                                });
                            }
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NsdResolveListener.OnServiceResolved duplicate :: " + ip_address);
                        }

                    }
                }
                catch (JavaException jle)
                {
                    // Only Java exceptions are caught here.
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "NsdResolveListener.OnServiceResolved saw exception " + jle.Message);
                }
            }
        }

        /// <summary>
        /// Handles hosts reported by the Zeroconf resolver for one round. It shares the static
        /// lists with the NSD route, so an address found by both routes is processed once.
        /// </summary>
        public class MyZeroconfHandler
        {
            private Action<JalnevelEnvoy> action;

            public MyZeroconfHandler(Action<JalnevelEnvoy> action)
            {
                this.action = action;
            }

            /// <summary>
            /// async void callback invoked by ResolveAsync for each host. It claims the IP, checks
            /// the names, takes the serial from TXT records or probes the device, and delivers on
            /// the main thread.
            /// </summary>
            public async void zcProcessResolvedEntry(Zeroconf.IZeroconfHost hostEntry)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Host Found: " + hostEntry.DisplayName);

                if (String.IsNullOrEmpty(hostEntry.IPAddress))
                {
                    return;
                }

                // Claimed before any await, so a repeat report of the same address during the
                // probe is treated as a duplicate.
                if (NetworkService_Android.processedIps.Find(e1 => e1.Equals(hostEntry.IPAddress)) == null)
                {
                    NetworkService_Android.processedIps.Add(hostEntry.IPAddress);

                    bool ipLooksValid = !string.IsNullOrEmpty(hostEntry.IPAddress);
                    bool mdnsLooksValid = false;
                    try
                    {
                        mdnsLooksValid = mdnsLooksValid || (!string.IsNullOrEmpty(hostEntry.DisplayName) && hostEntry.DisplayName.Contains("envoy"));
                        mdnsLooksValid = mdnsLooksValid || (!string.IsNullOrEmpty(hostEntry.Id) && hostEntry.Id.Contains("envoy"));
                        // When DisplayName is empty and Id is null, this line throws; the catch
                        // turns that into a rejection.
                        mdnsLooksValid = mdnsLooksValid || (string.IsNullOrEmpty(hostEntry.DisplayName) && hostEntry.Id.Equals(hostEntry.IPAddress));
                    }
                    catch
                    {
                        mdnsLooksValid = false;
                    }

                    if (!ipLooksValid || !mdnsLooksValid)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry not trying:: " + hostEntry.IPAddress);
                        return;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry Checking into :: " + hostEntry.IPAddress);
                    JalnevelEnvoy foundEnvoy = new JalnevelEnvoy(hostEntry.IPAddress);

                    // A serialnum TXT record supplies the serial without any network probe.
                    string envoySerial = zcGetSerialFromTxtRecord(hostEntry);
                    if (envoySerial != null)
                    {
                        foundEnvoy.Serial_Number = envoySerial;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry bonjour found serial :: " + foundEnvoy.Serial_Number);
                    }
                    else
                    {
                        // Set around the probe so the retry loop waits instead of probing at the
                        // same time.
                        NetworkService_Android.zcActivelyCheckingAnEnvoy = true;

                        if (await foundEnvoy.isAnEnvoy())
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry getInfo found serial :: {0}/{1}", foundEnvoy.IP_Address, foundEnvoy.Serial_Number);
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry getInfo did NOT find serial :: " + foundEnvoy.IP_Address);
                            NetworkService_Android.foundIpsButFailedToIdentify.Add(foundEnvoy.IP_Address);
                        }

                        NetworkService_Android.zcActivelyCheckingAnEnvoy = false;
                    }

                    if (!String.IsNullOrEmpty((foundEnvoy.Serial_Number)))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                action(foundEnvoy);
                            });
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcProcessResolvedEntry duplicate :: " + hostEntry.IPAddress);
                }
            }

            /// <summary>
            /// Walks every service, every property set and every key. The key match is exact and
            /// case sensitive, and when several records carry serialnum the last one wins. On any
            /// exception it logs and returns whatever was found before it, or null.
            /// </summary>
            private string zcGetSerialFromTxtRecord(Zeroconf.IZeroconfHost hostEntry)
            {
                string envoySerial = null;
                try
                {
                    foreach (var service in hostEntry.Services)
                    {
                        foreach (var record in service.Value.Properties)
                        {
                            foreach (KeyValuePair<string, string> properties in record)
                            {
                                if (properties.Key.Equals("serialnum"))
                                {
                                    envoySerial = properties.Value.ToString();
                                }
                            }
                        }
                    }
                }
                catch
                { // Lot of the TXT record may not be valid. Ignore
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zc: Failed to get txt info.");
                }

                return envoySerial;
            }

            /// <summary>
            /// Background loop, repeated until cancelled, that re-probes every address in the
            /// unidentified list, one at a time.
            /// </summary>
            public void zcAskFailedEnvoysAgain(CancellationTokenSource cancelToken)
            {
                Task discoveryTask = Task.Run(async () =>
                {
                    do
                    {
                        // Crashed before (exception non-error) while going through and removing entries during loop, so we need a copy of the list
                        List<string> currentList = new List<string>(NetworkService_Android.foundIpsButFailedToIdentify);
                        foreach (var failedEnvoyIp in currentList)
                        {
                            // Polls every 5 s while a Zeroconf handler is probing, so only one
                            // probe runs at a time.
                            do
                            {
                                if (NetworkService_Android.zcActivelyCheckingAnEnvoy)
                                {
                                    Thread.Sleep(5000);
                                }
                            }
                            while (NetworkService_Android.zcActivelyCheckingAnEnvoy);

                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcAskFailedEnvoysAgain: Asking " + failedEnvoyIp);

                            JalnevelEnvoy foundEnvoy = new JalnevelEnvoy(failedEnvoyIp);

                            if (await foundEnvoy.isAnEnvoy())
                            {
                                // Checked after the probe so a cancelled round delivers nothing
                                // more.
                                if (cancelToken.IsCancellationRequested)
                                {
                                    return;
                                }

                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcAskFailedEnvoysAgain: Got data! " + failedEnvoyIp + " - " + foundEnvoy.Serial_Number);
                                // Removed so that a later pass does not ask this address again.
                                NetworkService_Android.foundIpsButFailedToIdentify.Remove(foundEnvoy.IP_Address);

                                // Delivered only if no other route has claimed the address.
                                if (NetworkService_Android.processedIps.Find(ipAddress => ipAddress.Equals(foundEnvoy.IP_Address)) == null)
                                {
                                    NetworkService_Android.processedIps.Add(foundEnvoy.IP_Address);

                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        action(foundEnvoy);
                                    });
                                }
                            }
                            else
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "zcAskFailedEnvoysAgain: Still didn't get it: " + failedEnvoyIp);
                            }

                            // Checked after each address, so a stop takes effect within one probe.
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }
                        }
                    }
                    while (!cancelToken.IsCancellationRequested);
                });
            }
        }

        /// <summary>
        /// WiFiNetworks and wifiManager are static, so every scanner and every reader shares one
        /// list; starting or stopping any scanner replaces it with an empty one.
        /// </summary>
        private class WifiScanner
        {
            /// <summary>
            /// Uses the application context, so the receiver is registered against the application,
            /// not an activity.
            /// </summary>
            private Context context = global::Android.App.Application.Context;
            public static WifiManager wifiManager;
            private WifiReceiver wifiReceiver;

            public static List<string> WiFiNetworks;

            public WifiScanner()
            {

            }

            /// <summary>
            /// Resets the shared list, registers a receiver for scan-result broadcasts and requests
            /// a scan; results arrive asynchronously through WifiReceiver.
            /// </summary>
            public void StartScanningForWifiNetworks()
            {
                WiFiNetworks = new List<string>();

                wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
                wifiReceiver = new WifiReceiver();
                context.RegisterReceiver(wifiReceiver, new IntentFilter(WifiManager.ScanResultsAvailableAction));

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Starting scanner");
                wifiManager.StartScan();
            }

            /// <summary>
            /// Unregisters, clears and re-registers, then requests a new scan.
            /// </summary>
            public void RestartScanningForWifiNetworks()
            {
                StopScanningForWifiNetworks();
                StartScanningForWifiNetworks();
            }

            /// <summary>
            /// Unregisters the receiver from this instance's Start, so Start must have been called
            /// on the same instance first.
            /// </summary>
            public void StopScanningForWifiNetworks()
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Stopping scanner");
                context.UnregisterReceiver(wifiReceiver);
                wifiReceiver = null;
                WiFiNetworks = new List<string>();
            }

            private class WifiReceiver : BroadcastReceiver
            {
                /// <summary>
                /// Reads the full scan results on each broadcast and appends each non-empty SSID
                /// not yet listed. Hidden networks with empty SSIDs are skipped, and nothing is
                /// removed until Start or Stop resets the list.
                /// </summary>
                public override void OnReceive(Context context, Intent intent)
                {
                    WifiManager wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService);
                    IList<ScanResult> ScanResults = wifiManager.ScanResults;

                    foreach (var network in ScanResults)
                    {
                        if (!string.IsNullOrEmpty(network.Ssid))
                        {
                            if (!WifiScanner.WiFiNetworks.Contains(network.Ssid))
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Found SSID: " + network.Ssid);
                                WifiScanner.WiFiNetworks.Add(network.Ssid);
                            }
                        }
                    }
                }
            }
        }
    }
}
