/*
 * Declares the result codes that Envoy network operations can report.
 */
namespace Jalnevel.InstallerToolkit.Models
{
    public enum EnvoyResponse
    {
        ProvEnvoyIpAddressMissing,
        ProvEnvoyIpAddressBad,
        NotConnectedToInternet,
        EnvoySerialMismatch,
        GeneralEnvoyNetworkError,
        /// <summary>
        /// OK is last, so an unassigned EnvoyResponse defaults to ProvEnvoyIpAddressMissing.
        /// </summary>
        OK
    }
}
