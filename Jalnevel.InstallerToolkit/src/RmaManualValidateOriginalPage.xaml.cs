/*
 * Shows the serial number of the unit being replaced, either the PV module serial for a module or
 * the inverter serial otherwise. On Next, it opens the scan page for the new unit and removes the
 * pages that led here.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public partial class RmaManualValidateOriginalPage : BaseContentPage
	{
        /// <summary>
        /// Blocks a second push from repeated taps; OnAppearing clears it when the page shows
        /// again.
        /// </summary>
        private bool tapped;

		public RmaManualValidateOriginalPage (bool isModule, JalnevelDeviceBase inverter)
		{
			InitializeComponent();

			if(isModule)
            {
                rmaInfoLabel.Text = JalnevelLocalization.GetLocalizedString("RmaManualValidateModuleInfo").Replace("%{SerialNumber}", inverter.PvmSerial);
            }
            else
            {
                rmaInfoLabel.Text = JalnevelLocalization.GetLocalizedString("RmaManualValidateMicroInfo").Replace("%{SerialNumber}", inverter.Serial_Number);
            }

            nextButton.Clicked += async (sender, e) => {
                if (!tapped)
                {
                    tapped = true;
                    await Navigation.PushAsync(new RmaScanNewPage(isModule, inverter));
                    // The new page is on top after the push. Each removal shrinks the stack, so
                    // this order of indexes removes the third page below the new one, then the
                    // second, then this page: [.., B, C, this, New] becomes [.., New].
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 4]);
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 3]);
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                }
            };
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            tapped = false;
        }
	}
}
