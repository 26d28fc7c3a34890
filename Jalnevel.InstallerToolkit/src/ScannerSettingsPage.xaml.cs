/*
 * Settings page that shows the current scanning input and lets the user change it. Tapping
 * SelectLayout opens the SelectScanner alert: result 1 chooses the camera, 2 the Bluetooth
 * scanner, and any other result leaves the setting unchanged.
 */
using System;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Jalnevel.InstallerToolkit.Configuration;

namespace Jalnevel.InstallerToolkit
{
	public partial class ScannerSettingsPage : BaseContentPage
	{
		public ScannerSettingsPage()
		{
			InitializeComponent();

			// The binding source is the configuration singleton, not the page's binding context;
			// the converter turns the enum into display text.
			ScannerTypeLabel.SetBinding(Label.TextProperty, new Binding("ScanningInput", BindingMode.OneWay, new ScanningInputDeviceToString(), null, null, Configuration.Instance));
			var selectGesture = new TapGestureRecognizer();
			selectGesture.Tapped += async (s,e) => 
			{
				int cameraText = 1;
				int bluetoothText = 2;

				int result = await ToolkitAlerts.DisplayCustomAlertWithIdAsync("SelectScanner", null);

				if (result == cameraText) {
					Configuration.Instance.ScanningInput = ScanningInputDevice.Camera;
				} else if (result == bluetoothText) {
					Configuration.Instance.ScanningInput = ScanningInputDevice.Scanner;
				}
			};
			SelectLayout.GestureRecognizers.Add(selectGesture);
		}
	}
}
