using Xamarin.Forms;

using Plugin.Vibrate;

namespace Jalnevel.InstallerToolkit
{
	public class BatteryListViewCell : TextCell
	{
		public BatteryListViewCell ()
		{
			// Fixed 47.5-point row height; tapping does nothing.
			Height = 47.5;
			AutomationId = "BatteryListViewCell";
			this.Tapped += async (sender, e) => {
			};
		}
	}
}
