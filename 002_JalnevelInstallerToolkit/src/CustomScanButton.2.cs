using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public class CustomScanButton : Button
	{
		/// <summary>
		/// The value is accepted and ignored.
		/// </summary>
		public string Alignment {
			set {
			}
		}

	}
}
