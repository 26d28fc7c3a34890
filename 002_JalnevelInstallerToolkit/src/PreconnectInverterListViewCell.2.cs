using System;

using Xamarin.Forms;

using Plugin.Vibrate;

namespace Jalnevel.InstallerToolkit
{
	public class PreconnectInverterListViewCell : TextCell
	{
		public PreconnectInverterListViewCell()
		{
			Height = 47.5;
			AutomationId = "PreconnectInverterListViewCell";
			this.Tapped += async (sender, e) => {
				// Tapping gives a 50 ms vibration and nothing else.
				CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(50));
			};
		}
	}
}
