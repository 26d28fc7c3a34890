/*
 * Defines three named network states with the fixed values 0, 1 and 2.
 */
namespace Jalnevel.InstallerToolkit.iOS
{
	public enum NetworkStatus
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaWiFiNetwork = 2,
	}
}
