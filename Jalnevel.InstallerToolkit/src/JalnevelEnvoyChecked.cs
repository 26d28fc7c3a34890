/*
 * Adds a settable IsChecked flag to JalnevelEnvoy, for example for selection in lists.
 */
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class JalnevelEnvoyChecked : JalnevelEnvoy
	{
		public JalnevelEnvoyChecked()
		{
			
		}

		public bool IsChecked { get; set; }
	}
}
