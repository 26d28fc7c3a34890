/*
 * Discovers envoys and tracks the connection to one on iOS. DiscoverEnvoys starts a discovery
 * pass. It resets per-run state, stores the caller's found-envoy callback, retries IPs that
 * earlier failed to identify, optionally reports a fake envoy, probes two fixed addresses after a
 * delay, and starts a Bonjour browser. The browser turns each found service into IP addresses and
 * probes them. While activelyCheckingAnEnvoy is true, the SSID-change checks run from
 * AppStartedOrResumed stay silent. The tracking methods cancel and replace the single
 * trackedEnvoy. An EnvoyConnectionTracking watches one IP through NetworkReachability and also
 * polls it until the envoy answers. The static Reachability class turns reachability flags into
 * the ReachabilityChanged and EnvoyApReachabilityChanged events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CoreFoundation;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Common;
using Jalnevel.InstallerToolkit.DataAccess;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Models.Properties;
using Jalnevel.InstallerToolkit.Services;
using Foundation;
using Newtonsoft.Json;
using NetworkExtension;
using RestSharp;
using SystemConfiguration;
using UIKit;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.iOS
{
    public partial class NetworkService_iOS : INetworkServices
    {
        /// <summary>
        /// Current Bonjour browser. StartBonjourService replaces it, and StopEnvoysDiscovery stops
        /// it without clearing the field.
        /// </summary>
        NSNetServiceBrowser _bonjourBrowserService;
        bool _moreComing;

        /// <summary>
        /// Callback saved by DiscoverEnvoys. GetFakeEnvoys posts a call to it on the main thread,
        /// so it is null until the first discovery pass.
        /// </summary>
        Action<JalnevelEnvoy> _envoyFoundaction;

        /// <summary>
        /// DiscoverEnvoys creates a new source for each pass, and StopEnvoysDiscovery cancels
        /// whichever source is current.
        /// </summary>
        CancellationTokenSource cancelDiscoveryToken;

        /// <summary>
        /// CheckForAppRestart zeroes these counters once per fresh app run, not at every discovery
        /// pass.
        /// </summary>
        public int numFound = 0;
        public int resolveCount = 0;
        int queueCount = 0;

        /// <summary>
        /// IP strings already handled in this pass; HandleFoundService only logs an address that is
        /// listed here. DiscoverEnvoys empties it at the start of every pass.
        /// </summary>
        List<string> processedIps = new List<string>();
        /// <summary>
        /// IPs kept for another attempt. AskFailedEnvoysAgain empties the list at the next
        /// DiscoverEnvoys and probes each entry again.
        /// </summary>
        List<string> foundIpsButFailedToIdentify = new List<string>();

        /// <summary>
        /// At most one tracker exists. StartTrackingEnvoyIp and StayConnectedToNetwork cancel its
        /// token before replacing it.
        /// </summary>
        EnvoyConnectionTracking trackedEnvoy;

        // hotspot helper for iOS 11 and up
        public static HotspotHelper myHotspotHelper;

        // if actively checking an envoy (at discovery or to connect to an Ap envoy)
        bool activelyCheckingAnEnvoy;

        // last ssid used to find envoys and to check for changes
        string lastSsid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkService_iOS()
        {

        }


        // ----------------------------------------------------------
        //  check for hotspot ssid changes
        //
        //  if wifi on and not own ap
        //  and not in the middle of an envoy discovery effort (ActivelyCheckingAnEnvoy)
        //  then see if ssid changed
        //      if it did calle appropriate ssid event handler
        //
        //  just set the var if nothing changed or not checking
        // ----------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void CheckForSsidChanges()
        {
            // Example: lastSsid is "HomeNet" and the current SSID is "Envoy_AP", with AP mode off
            // and no discovery running, so HotspotSwitched("Envoy_AP") runs. An empty current SSID
            // is never reported.
            var currentSsid = this.GetHotspotInfo();

            if (!string.IsNullOrEmpty(currentSsid))
            {
                if (Settings.OurModeIsAp == false)
                {
                    if (activelyCheckingAnEnvoy == false)
                    {
                        if (string.Equals(currentSsid, lastSsid) == false)
                        {
                            HotspotSwitched(currentSsid);
                        }
                    }
                }
            }

            // This assignment runs on every path, including the skipped ones. A switch that
            // happens during AP mode or active discovery is therefore absorbed and not reported
            // later. An empty reading also resets lastSsid, so the next non-empty SSID counts as a
            // change.
            lastSsid = currentSsid;
        }

        // -----------------------------------------------
        //  check for ssid changes when app approaches
        // -----------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AppStartedOrResumed()
        {
            if (Settings.OurUserIsInvited == true)
            {
                // Invited users do not always have wifi enabled - to avoid unnecessary warnings when returning
                //   to the app, do not check for SSID changes
                return;
            }

            CheckForSsidChanges();
        }

        // ----------------------------------------------------------
        //  discover envoys that are on the network and in ap mode
        // ----------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscoverEnvoys(Action<JalnevelEnvoy> envoyFoundAction)
        {
            // Set first so that CheckForSsidChanges stays silent for the whole pass. In this file
            // only StartTrackingEnvoyIp sets it back to false.
            activelyCheckingAnEnvoy = true;
            LogService.Screen("DRA - NetworkService_iOS DiscoverEnvoys");

            cancelDiscoveryToken = new CancellationTokenSource();

            // Runs before processedIps.Clear below. On a fresh run it also zeroes the counters and
            // replaces Settings.OurTnailStorage with an empty list.
            CheckForAppRestart();

            processedIps.Clear();

            // reset last ssid before we start checking envoys
            lastSsid = GetHotspotInfo();

            // Must be stored before GetFakeEnvoys, which posts a call to this callback.
            _envoyFoundaction = envoyFoundAction;

            // The retry tasks are not awaited, so they overlap with everything that follows,
            // including the Bonjour search.
            AskFailedEnvoysAgain();

            #region getFakeEnvoys
            GetFakeEnvoys();
            #endregion

            #region lookForWellKnownAPModeIPAddress
            // The fixed-address probes and Bonjour each sit behind their own feature flag. With
            // both flags off, a pass consists only of retries and the optional fake envoy.
            if (FeatureFlag.UseWellKnownApModeIpAddresToDiscoverEnvoys == true)
            {
                checkWellKnownAPModeIPAddress();
            }
            #endregion

            #region bonjourService
            if (FeatureFlag.UseBonjourToDiscoverEnvoys == true)
            {
                StartBonjourService(false);
            }
            #endregion
        }


        // --------------------------------------------------------------
        //  app restart - go throught this once per run of the app
        // --------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void CheckForAppRestart()
        {
            // OurRunIsFresh is cleared at the end, so later passes in the same run keep numFound,
            // resolveCount and the stored list.
            if (Settings.OurRunIsFresh == true)
            {
                numFound = 0;
                resolveCount = 0;

                processedIps.Clear();

                Settings.OurTnailStorage = new List<string>();
                Settings.OurRunIsFresh = false;
            }
        }

        // --------------------------------------------------------------------------------
        //  if an IP address was found that was associated with an envoy
        //     but we could not identify said envoy for some reason
        //     then try asking again now that we are doing a new discovery
        //     since presumably we now have better luck identifying it
        // --------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AskFailedEnvoysAgain()
        {
            if (this.foundIpsButFailedToIdentify.Count > 0)
            {
                // Working from a copy lets the field be emptied first, so the loop never walks a
                // list that is being changed.
                var theCopy = new List<string>(this.foundIpsButFailedToIdentify);
                this.foundIpsButFailedToIdentify.Clear();

                foreach (var ip in theCopy)
                {
                    // The task is kept only in a local and never awaited, so all retries run at
                    // once and their exceptions are not observed here.
                    Task tt = CheckIpForEnvoyApAsync(ip);
                }
            }
        }

        // ------------------------------------------------------------
        //  if we are testing with fake envoys, set some ip addresses
        // ------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void GetFakeEnvoys()
        {
            if (Settings.ApSupportEnabled == true)
            {
                var fakeEnvoy = new JalnevelEnvoy();

                fakeEnvoy.IpAddress = "192.168.10.1";

                fakeEnvoy.Ethernet.IpAddress = "192.168.10.1";
                fakeEnvoy.Ethernet.IsConnected = true;
                fakeEnvoy.WiFi.IpAddress = "192.168.10.1";
                fakeEnvoy.WiFi.IsConnected = true;

                fakeEnvoy.SerialNumber = "121212";

                fakeEnvoy.Info.Envoy.Software = "D2.1.3";
                fakeEnvoy.Info.Envoy.Tnail = "tEST1";

                // The callback is posted to the main thread, so it runs after DiscoverEnvoys has
                // returned.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _envoyFoundaction(fakeEnvoy);
                });
            }
        }

        // ------------------------------------
        //  check known ap mode IP address
        // ------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void checkWellKnownAPModeIPAddress()
        {
            Task.Run(async () =>
            {
                // wait a couple seconds before searching Wifi
                await Task.Delay(3 * 1000);

                // Last parameter is not willing to force lookup (query after 2 seconds).
                await this.CheckForEnvoyApAsync("Envoy.local", 3, true, false);
            });

            Task.Run(async () =>
            {
                // wait a couple seconds before searching Wifi
                await Task.Delay(5 * 1000);

                // Last parameter is not willing to force lookup (query after 2 seconds).
                await this.CheckForEnvoyApAsync("10.0.0.33", 3, true, false);
            });
        }

        // ------------------------------------------------------
        //  invoked when the browser finishes finding envoys
        // ------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleSearchStopped(object sender, EventArgs e)
        {
            // NotSearched and SearchStopped both end here. The RunSearchSequence task is
            // discarded, so its exceptions are not observed by this handler.
            Task pp = RunSearchSequence();
        }

        // ------------------------------------------------------
        //  invoked when the browser finds an envoy
        // ------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        async void HandleFoundService(object sender, NSNetServiceEventArgs e)
        {
            NSNetService foundZeroconfService = e.Service;

            // The service name is used only in the log lines below.
            String nameToDebug = foundZeroconfService.Name;

            // Addresses are probed one after another, because each await finishes before the next
            // address is parsed. Because the method is async void, exceptions are not returned to
            // the browser that raised the event.
            foreach (var address in foundZeroconfService.Addresses)
            {
                if (address != null)
                {
                    // Each resolved address is read from the socket address structure that
                    // Bonjour reports.
                    var ipAddress = AddressFromSockaddr(address.ToArray());

                    if (ipAddress != null)
                    {
                        // ts and the appended text only build the log message below.
                        var ts = " saved";

                        if (processedIps.Contains(ipAddress.ToString()) == false)
                        {
                            await CheckIpForEnvoyApAsync(ipAddress.ToString());

                            string removeNameFromResultToDebug = nameToDebug;
                            removeNameFromResultToDebug += ":192.168.10.1" + ts;

                            LogService.Screen("V56.  stock  nsd found list add " + removeNameFromResultToDebug);
                        }
                        else
                        {
                            LogService.Screen("V56.  stock  nsd found list add " + nameToDebug);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Byte 1 holds the address family. Any other family, or a buffer shorter than the length
        /// checked for its family, returns null.
        /// </summary>
        static IPAddress AddressFromSockaddr(byte[] data)
        {
            // Family 2: the address is the four bytes at offsets 4–7. For example, bytes 192, 168,
            // 10, 1 there give 192.168.10.1.
            if (data.Length >= 8 && data[1] == 2)
            {
                return new IPAddress(data.Skip(4).Take(4).ToArray());
            }
            // Family 30: sixteen address bytes from offset 8, plus a 32-bit scope id read from
            // offsets 24–27 in machine byte order. This is why at least 28 bytes are required.
            if (data.Length >= 28 && data[1] == 30)
            {
                return new IPAddress(data.Skip(8).Take(16).ToArray(), BitConverter.ToUInt32(data, 24));
            }
            return null;
        }

        // -------------------------------------------------------
        //  actually tell the bonjour service to look for envoys
        // -------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartBonjourService(bool isRestart)
        {
            // stop any search currently in progress and release everything
            if (_bonjourBrowserService != null)
            {
                // On a plain start, the old browser's NotSearched, ServiceRemoved and
                // SearchStopped handlers are detached before the browser is dropped.
                if (isRestart == false)
                {
                    _bonjourBrowserService.NotSearched -= HandleSearchStopped;
                    _bonjourBrowserService.ServiceRemoved -= HandleServiceRemoved;
                    _bonjourBrowserService.SearchStopped -= HandleSearchStopped;
                }

                _bonjourBrowserService = null;
            }


            // allocate a service browser
            _bonjourBrowserService = new NSNetServiceBrowser();

            // specify the delegate that will handle events
            _bonjourBrowserService.NotSearched += HandleSearchStopped;
            // Only FoundService turns results into probes. NotSearched and SearchStopped trigger
            // RunSearchSequence.
            _bonjourBrowserService.FoundService += HandleFoundService;
            _bonjourBrowserService.ServiceRemoved += HandleServiceRemoved;
            _bonjourBrowserService.SearchStopped += HandleSearchStopped;

            // search for vendor sockets
            _bonjourBrowserService.SearchForService("_ap-service._tcp.", "local.");
        }

        // --------------------------------------------------
        //  stop looking for envoys
        // --------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopEnvoysDiscovery()
        {
            // Stopping does not clear activelyCheckingAnEnvoy, so SSID checks stay silent until
            // StartTrackingEnvoyIp runs.
            if (cancelDiscoveryToken != null)
            {
                cancelDiscoveryToken.Cancel();
            }

            if (_bonjourBrowserService != null)
            {
                try
                {
                    // The browser is removed from the main run loop before it is stopped. An
                    // exception from either call is swallowed, so stop errors never reach the
                    // caller.
                    _bonjourBrowserService.RemoveFromRunLoop(NSRunLoop.Main, NSRunLoop.NSDefaultRunLoopMode);
                    _bonjourBrowserService.Stop();
                }
                catch
                {

                }
            }
        }

        ////////////////////////////////////////////////////
        //  tracking connection with known AP mode envoy  //
        ////////////////////////////////////////////////////

        // ------------------------------------------
        //  start tracking an envoy ip if we are ap
        // ------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartTrackingEnvoyIp(string envoyIpAddress, CancellationTokenSource cancelCheck)
        {
            // Cleared in every mode, which ends the pause on SSID checks even when nothing is
            // tracked.
            activelyCheckingAnEnvoy = false;

            // Outside AP mode the current tracker keeps running and no new tracker is created.
            if (Settings.OurModeIsAp == true)
            {
                if (this.trackedEnvoy != null)
                {
                    if (this.trackedEnvoy.cancelEnvoyConnectionTrackingToken != null)
                    {
                        this.trackedEnvoy.cancelEnvoyConnectionTrackingToken.Cancel();
                    }
                }

                this.trackedEnvoy = null;

                LogService.Log("tAsk - track ap mode no");
                this.trackedEnvoy = new EnvoyConnectionTracking();

                // With an empty address, the new tracker stores an empty IP and starts neither a
                // reachability watch nor polling.
                if (String.IsNullOrEmpty(envoyIpAddress) == false)
                {
                    this.trackedEnvoy.envoyIpAddressToTrack = envoyIpAddress;
                    this.trackedEnvoy.CheckAndUpdateEnvoyReachable();
                }
                else
                {
                    this.trackedEnvoy.envoyIpAddressToTrack = string.Empty;
                }
            }
        }

        // -----------------------------------------------------
        //  track apmode envoy safely - force another envoy if necessary
        // -----------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StayConnectedToEnvoyAp(string envoySerialNumber, CancellationTokenSource cancelToken)
        {
            // Reset on every call, before any other check.
            Settings.TrackingTogo = false;

            var serialTarget = envoySerialNumber;

            // remove any delimiters from the envoy's serial number
            if (serialTarget != null)
            {
                // Serials are compared with ':' and '-' removed, so "12:34-56" and "123456" match.
                serialTarget = serialTarget.Replace(":", "");
                serialTarget = serialTarget.Replace("-", "");
            }

            if (this.trackedEnvoy != null)
            {
                // With no connected envoy, serialModeling is null.
                var serialModeling = this.trackedEnvoy.envoyConnectedTo != null ? this.trackedEnvoy.envoyConnectedTo.SerialNumber : null;

                if (serialModeling != null)
                {
                    serialModeling = serialModeling.Replace(":", "");
                    serialModeling = serialModeling.Replace("-", "");
                }

                LogService.Log("trAs - check envoy - going to convert serial target to join, might be a text");
                // A null target skips everything below, including stopping discovery.
                if (serialTarget != null)
                {
                    StopEnvoysDiscovery();

                    LogService.Log("trAs - checking cancel token - serNum: " + string.Concat(serialModeling, "target: ", serialTarget));

                    // String.Compare orders null before any string, so a null current serial never
                    // equals a target and tracking is cancelled.
                    if (String.Compare(serialModeling, serialTarget) != 0)
                    {
                        LogService.Log("trAs - had a different thing going on ... hm ..");
                        LogService.Log("but now have this.trackedEnvoy.cancelEnvoyConnectionTrackingToken.Cancel();");
                        if (this.trackedEnvoy.cancelEnvoyConnectionTrackingToken != null)
                        {
                            this.trackedEnvoy.cancelEnvoyConnectionTrackingToken.Cancel();
                        }
                    }
                    else
                    {
                        //don't cancel - switching on and off to force disocover - update the ip address
                        LogService.Log("trAs - setting envoy connected to something bonafide, something with a something ip address");
                        LogService.Log("trAs - just gonna stay this the OK i swear");

                        // Reached only when both serials are non-null and equal, which means
                        // envoyConnectedTo exists. Its IP is refreshed from the tracked address.
                        this.trackedEnvoy.envoyConnectedTo.IpAddress = this.trackedEnvoy.envoyIpAddressToTrack;
                    }
                }
            }
        }

        // -----------------------------------------------------
        //  track wifi network a bit longer to get some info
        // -----------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StayConnectedToNetwork(string networkSsid, CancellationTokenSource cancelToken)
        {
            // Cancels any existing tracker whatever the mode, unlike StartTrackingEnvoyIp, which
            // acts only in AP mode.
            if (trackedEnvoy != null)
            {
                if (trackedEnvoy.cancelEnvoyConnectionTrackingToken != null)
                {
                    trackedEnvoy.cancelEnvoyConnectionTrackingToken.Cancel();
                }
            }

            trackedEnvoy = null;
            // Set to reachable up front; EnvoyApOnChange sets it false later if a flags check
            // fails.
            Reachability.envoyApWifiNetworkIsDirectlyReachable = true;

            LogService.Log("track - track wifi no");
            trackedEnvoy = new EnvoyConnectionTracking();

            if (String.IsNullOrEmpty(networkSsid) == false)
            {
                // The SSID only decides whether to track at all; the address watched is
                // ServerSSIDQuery.localNetworkIp.
                trackedEnvoy.envoyIpAddressToTrack = ServerSSIDQuery.localNetworkIp;
                trackedEnvoy.CheckAndUpdateEnvoyReachable();
            }
            else
            {
                trackedEnvoy.envoyIpAddressToTrack = string.Empty;
            }
        }
    }

    // ---------------------------------
    //  hotspot helper (for iOS 11 up)
    // ---------------------------------
    public class HotspotHelper
    {
        /// <summary>
        /// Assigned by init and null until init is called.
        /// </summary>
        public DispatchQueue queueForHotspotWork;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void init()
        {
            this.queueForHotspotWork = new DispatchQueue("com.jalnevel.hotspot.client");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void hotspotDelegate(NEHotspotHelperCommand cmd)
        {
            // Only logs the command type; it takes no other action.
            LogService.Log("HHH:  HotSpot - hotspot in the delegate method with cmd type " + cmd.CommandType);
        }
    }

    // ----------------------------------
    //  network reachability tracking
    // ----------------------------------
    public static partial class Reachability
    {
        public static string HostName = string.Empty;

        public static event EventHandler ReachabilityChanged;
        public static NetworkReachability envoyApWiFiNetworkReachability;
        public static bool envoyApWifiNetworkIsDirectlyReachable;
        static NetworkReachability adHocWiFiNetworkReachability;

        static NetworkReachability defaultRouteReachability;
        static NetworkReachability remoteHostReachability;

        /// <summary>
        /// Envoy whose address CheckAndUpdateEnvoyApDirectlyReachable watches. While it is null,
        /// that method does nothing.
        /// </summary>
        public static JalnevelEnvoy apModeEnvoy;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void OnChange(NetworkReachabilityFlags flags)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var h = ReachabilityChanged;

            if (h != null)
            {
                // This is an equality test, so the flags must be Reachable alone: Reachable|IsWWAN
                // or Reachable|IsDirect take the else branch. Subscribers receive a null sender
                // and null args.
                if (flags == NetworkReachabilityFlags.Reachable)
                {
                    LogService.Log("handlemsg - h not null - remote flags. r");
                    //doing this as watching - force any interesting callbacks
                    h(null, null);
                }
                else
                {
                    LogService.Log("handlemsg - not reachable - remote flags. r");
                }
            }
            else
            {
                LogService.Log("handlemsg - h is null - remote flags. r");
            }
        }

        public static event EventHandler EnvoyApReachabilityChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void EnvoyApOnChange(NetworkReachabilityFlags flags)
        {
            var h = EnvoyApReachabilityChanged;

            if (h != null)
            {
                // This is a bit test: Reachable must be set with neither ConnectionRequired nor
                // IsWWAN. Reachable|IsDirect passes, while Reachable|IsWWAN sets the flag to
                // false. With no subscriber, the flag is left unchanged.
                if ((flags & NetworkReachabilityFlags.Reachable) != 0 && (flags & (NetworkReachabilityFlags.ConnectionRequired | NetworkReachabilityFlags.IsWWAN)) == 0)
                {
                    LogService.Log("handlemsg - h not null - adhoc flags. r");
                    envoyApWifiNetworkIsDirectlyReachable = true;

                    //doing this as watching - force any interesting callbacks
                    h(null, null);
                }
                else
                {
                    envoyApWifiNetworkIsDirectlyReachable = false;
                    LogService.Log("handlemsg - h not null - not reachable - adhoc flags. r");
                }
            }
            else
            {
                LogService.Log("handlemsg - h is null - adhoc flags. r");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheckAndUpdateEnvoyApDirectlyReachable()
        {
            // Chooses one address in order: the envoy's own IpAddress, then Ethernet if connected,
            // then WiFi if connected. A connected Ethernet with an empty IP ends the search
            // without trying WiFi. Each match replaces envoyApWiFiNetworkReachability.
            if (Reachability.apModeEnvoy != null)
            {
                if (String.IsNullOrEmpty(Reachability.apModeEnvoy.IpAddress) == false)
                {
                    envoyApWiFiNetworkReachability = new NetworkReachability(Reachability.apModeEnvoy.IpAddress);
                    SetNotification(envoyApWiFiNetworkReachability, true);
                    LogService.Log("TIN:  work - route - check adhoc - tin: " + Reachability.apModeEnvoy.IpAddress);
                }
                else
                {
                    if (Reachability.apModeEnvoy.Ethernet.IsConnected == true)
                    {
                        if (String.IsNullOrEmpty(Reachability.apModeEnvoy.Ethernet.IpAddress) == false)
                        {
                            envoyApWiFiNetworkReachability = new NetworkReachability(Reachability.apModeEnvoy.Ethernet.IpAddress);
                            SetNotification(envoyApWiFiNetworkReachability, true);
                            LogService.Log("TIN:  eth - route - check adhoc - tip: " + Reachability.apModeEnvoy.Ethernet.IpAddress);
                        }
                    }
                    else
                    {
                        if (Reachability.apModeEnvoy.WiFi.IsConnected == true)
                        {
                            if (String.IsNullOrEmpty(Reachability.apModeEnvoy.WiFi.IpAddress) == false)
                            {
                                envoyApWiFiNetworkReachability = new NetworkReachability(Reachability.apModeEnvoy.WiFi.IpAddress);
                                SetNotification(envoyApWiFiNetworkReachability, true);
                                LogService.Log("TIN:  wifi - route - check adhoc - tip: " + Reachability.apModeEnvoy.WiFi.IpAddress);
                            }
                        }
                    }
                }
            }
        }
    }

    // -------------------------------------
    //  wait until envoy reachable by wifi
    // -------------------------------------
    public partial class EnvoyConnectionTracking
    {
        /// <summary>
        /// Set once reachability or polling has confirmed the envoy. It keeps OnReachabilityChange
        /// from raising the event twice.
        /// </summary>
        public bool envoyIsReachable;
        public JalnevelEnvoy envoyConnectedTo;

        /// <summary>
        /// Created by CheckAndUpdateEnvoyReachable if absent. Cancelling it ends the polling loop
        /// in getEnvoyInfoUntilGot.
        /// </summary>
        public CancellationTokenSource cancelEnvoyConnectionTrackingToken;

        NetworkReachability envoyNetworkReachability;
        /// <summary>
        /// Private event whose subscribers are the lambdas added by CheckAndUpdateEnvoyReachable,
        /// one per call.
        /// </summary>
        private event EventHandler envoyReachabilityChangeEventHandler;

        public string envoyIpAddressToTrack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnReachabilityChange(NetworkReachabilityFlags flags)
        {
            var h = envoyReachabilityChangeEventHandler;

            if (h != null)
            {
                // Raises the event only once. The flag is set before invoking, so the subscriber's
                // own call back into this method finds it true and only logs.
                if ((flags & NetworkReachabilityFlags.Reachable) != 0 && (flags & (NetworkReachabilityFlags.ConnectionRequired | NetworkReachabilityFlags.IsWWAN)) == 0 && this.envoyIsReachable == false)
                {
                    this.envoyIsReachable = true;
                    LogService.Log("env - h not null - remote flags. r");
                    //doing thbis as watching - force any interesting callbacks
                    h(null, null);

                    this.envoyIsReachable = true;        //overkill probably, but just to be sure
                    // After the first success, SetNotification is called with false on this
                    // tracker's reachability object.
                    SetNotification(this.envoyNetworkReachability, false);
                }
                else
                {
                    LogService.Log("env - not reachable - env flags. r");
                }
            }
            else
            {
                LogService.Log("env - h is null - env flags. r");
            }
        }

        // ----------------------------------
        //  attempt to reach the envoy
        // ----------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckAndUpdateEnvoyReachable()
        {
            LogService.Log("tAsk - envoy check");

            this.envoyIsReachable = false;

            // An existing token is kept even if it is already cancelled, in which case the polling
            // loop exits at once.
            if (this.cancelEnvoyConnectionTrackingToken == null)
                this.cancelEnvoyConnectionTrackingToken = new CancellationTokenSource();

            // Replaced with an empty envoy on each call; the hardware identification done during
            // polling fills it in.
            this.envoyConnectedTo = new JalnevelEnvoy();
            // Each reachability success runs this lambda, which starts a further polling loop next
            // to any loop already running.
            this.envoyReachabilityChangeEventHandler += (object sender, EventArgs e) =>
            {
                LogService.Log("tAsk - check envoy - found");
                OnReachabilityChange(NetworkReachabilityFlags.Reachable);

                getEnvoyInfoUntilGot();
            };

            if (String.IsNullOrEmpty(envoyIpAddressToTrack) == false)
            {
                if (FeatureFlag.LogDiscoveryActivity) LogService.Log("disco - trackedc - tracking callback has no IP address - looking for " + envoyIpAddressToTrack);

                // Callbacks reach OnReachabilityChange through the current thread's run loop in
                // default mode, so that thread must be running its loop to receive them.
                this.envoyNetworkReachability = new NetworkReachability(envoyIpAddressToTrack);

                this.envoyNetworkReachability.SetNotification(this.OnReachabilityChange);
                this.envoyNetworkReachability.Schedule(CFRunLoop.Current, CFRunLoop.ModeDefault);

                LogService.Log("CFRunLoop.Current: " + CFRunLoop.Current);
                LogService.Log("CFRunLoop.ModeCommon: " + CFRunLoop.ModeCommon);

                // Polling starts immediately and does not wait for a reachability callback.
                getEnvoyInfoUntilGot();
            }
            else
            {
                LogService.Log("disco - trackd - object null exception -  no IP address - looking for " + envoyIpAddressToTrack);
            }
        }

        // ----------------------------------------------
        //  keep trying to reach an envoy until success
        //  then get it's info
        // ----------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void getEnvoyInfoUntilGot()
        {
            bool keepTrying = true;

            // Polls once a second with no limit until the envoy answers or tracking is cancelled.
            while (keepTrying && this.cancelEnvoyConnectionTrackingToken?.IsCancellationRequested != true)
            {
                // A null reading means the envoy did not answer; the loop waits 1 second and tries
                // again.
                var tempReading = await Connectivity.GetEnvoyInfoFromSpecificUrlAsync(this.envoyIpAddressToTrack);

                if (tempReading == null)
                {
                    LogService.Log("track - Apmoderead - TrackB - observing remote host - missing");
                    await Task.Delay(1000);
                }
                else
                {
                    LogService.Log("track - Apmoderead - TrackB - observing remote host - found");

                    // This runs the subscribed handler only if the envoy was not yet marked
                    // reachable; the handler starts another getEnvoyInfoUntilGot loop.
                    OnReachabilityChange(NetworkReachabilityFlags.Reachable);

                    LogService.Log("track - apmode death only 1");
                    // Normally set by CheckAndUpdateEnvoyReachable; replaced with an empty envoy
                    // if it has been cleared.
                    if (envoyConnectedTo == null)
                    {
                        LogService.Log("danger-track - apmode death only 2 - cancel token - set to dummy");
                        envoyConnectedTo = new JalnevelEnvoy();
                    }

                    LogService.Log("track - apmode death only 4");
                    //ping again
                    for (int tries = 0; tries < 6; tries++)
                    {
                        // Makes up to six more readings. Each success writes the hardware
                        // identification into envoyConnectedTo and calls SwitchToDefaultRoute. For
                        // example, three answers followed by no answer give three identifications
                        // and three route switches before the break.
                        var aReading = await Connectivity.GetEnvoyInfoFromSpecificUrlAsync(envoyIpAddressToTrack);

                        if (aReading != null)
                        {
                            LogService.Log("track - trackEnv - envoy ap mode -  got reading again after requerying - getting hardwareIdentification");
                            await Connectivity.GetEnvoyHardwareIdentificationAsync(envoyConnectedTo);

                            LogService.Log("track - setting serial number to " + envoyConnectedTo.SerialNumber);

                            SwitchToDefaultRoute(envoyConnectedTo);
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Ends the outer loop after the re-read phase, whatever the re-reads returned.
                    keepTrying = false;
                }
            }
        }
    }
}
