// Stands in for the Android head's NetworkService_Android (src/Android/NetworkService_Android.cs):
// the phone is on a Wi-Fi network (not an Envoy's access point); discovery asks each address in
// env ENVOY_ADDRESSES with the app's own /info check, instead of mDNS.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Host
{
    public class NetworkServices : INetworkServices
    {
        public const string Ssid = "HOST_WIFI";

        DateTime lastAppStartupTime;
        CancellationTokenSource discoveryCancel;

        public void AppStartedOrResumed() => lastAppStartupTime = DateTime.Now;

        public DateTime RestartTime() => lastAppStartupTime;

        public bool CheckInternetConnection() => true;

        public bool ConnectedViaWifi() => true;

        public bool ConnectedViaEnvoyAp() => false;

        public string getCurrentSsid() => Ssid;

        public string getEnvoyApLast6ofIp() => string.Empty;

        public void DiscoverEnvoys(Action<JalnevelEnvoy> envoyFoundAction)
        {
            discoveryCancel?.Cancel();
            var cancel = discoveryCancel = new CancellationTokenSource();
            string addresses = Environment.GetEnvironmentVariable("ENVOY_ADDRESSES") ?? string.Empty;
            var processedIps = new HashSet<string>();
            foreach (string part in addresses.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string ip = part.Trim();
                if (!processedIps.Add(ip))
                    continue;
                Task.Run(async () =>
                {
                    // As the mDNS path does: ask the device who it is, and hand it on, on the main
                    // thread, only when it gave its serial.
                    JalnevelEnvoy foundEnvoy = new JalnevelEnvoy(ip);
                    bool isEnvoy = await foundEnvoy.isAnEnvoy();
                    if (isEnvoy && !cancel.IsCancellationRequested && !string.IsNullOrEmpty(foundEnvoy.Serial_Number))
                        Device.BeginInvokeOnMainThread(() => envoyFoundAction(foundEnvoy));
                });
            }
        }

        public void StopEnvoysDiscovery() => discoveryCancel?.Cancel();

        public bool IsIpReachable(string ipAddress)
        {
            try
            {
                using (var ping = new Ping())
                    return ping.Send(ipAddress, 100).Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        // As on Android: tracking an Envoy's address is an iOS matter.
        public void StartTrackingEnvoyIp(string envoyIpAddress, CancellationTokenSource cancelCheck) { }

        public bool TrackedEnvoyIpIsReachable() => false;

        public string TrackedEnvoyIpSerialNumber() => string.Empty;

        // The host stays on its one network; there is no other to rejoin.
        public void StayConnectedToEnvoyAp(string envoySerialNumber, CancellationTokenSource cancelToken) { }

        public void StayConnectedToNetwork(string networkSsid, CancellationTokenSource cancelToken) { }
    }
}
