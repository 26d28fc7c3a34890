/*
 * Declares a job action enum and the interfaces through which shared code reaches arrays, devices,
 * status text and platform network services; nothing is implemented here.
 */
using System;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// No explicit values, so members number 0 to 6 in declaration order.
    /// </summary>
    public enum JobActions
    {
        NoAction,
        CreateLocalDirectory,
        DeleteLocalDirectory,
        KeepLocalDirectory,
        DeleteLocalFile,
        KeepLocalFile,
        DownloadFromAwsServer
    };

    public interface ArrayInterface {
        int GetId();

        int GetSystemId();

        string GetName();
    };

    public interface DeviceInterface {
        int GetId();
    };

    public interface ChangeProvStatus {
        void updateStatus(string statusText);
    };

    /// <summary>
    /// Combines connectivity checks, discovery that hands each found JalnevelEnvoy to a callback,
    /// and long-running watchers that take a CancellationTokenSource; StopEnvoysDiscovery pairs
    /// with DiscoverEnvoys.
    /// </summary>
    public interface INetworkServices
    {
        void AppStartedOrResumed();
        DateTime RestartTime();

        bool CheckInternetConnection();

        bool ConnectedViaWifi();
        bool ConnectedViaEnvoyAp();

        // Envoy discovery
        void DiscoverEnvoys(Action<JalnevelEnvoy> envoyFoundAction);
        void StopEnvoysDiscovery();

        // Network status checks
        String getCurrentSsid();
        String getEnvoyApLast6ofIp();

        // IP direct checks
        Boolean IsIpReachable(string ipAddress);
        /// <summary>
        /// TrackedEnvoyIpIsReachable and TrackedEnvoyIpSerialNumber report on the address passed
        /// here.
        /// </summary>
        void StartTrackingEnvoyIp(string envoyIpAddress, System.Threading.CancellationTokenSource cancelCheck);
        Boolean TrackedEnvoyIpIsReachable();
        String TrackedEnvoyIpSerialNumber();

        // Host checks
        void StayConnectedToEnvoyAp(string envoySerialNumber, System.Threading.CancellationTokenSource cancelToken);
        void StayConnectedToNetwork(string networkSsid, System.Threading.CancellationTokenSource cancelToken);
    };
}
