/*
 * Asks the installer to scan the serial label on the original part being returned, and accepts a
 * match against the inverter's PCU, AC module or PV module serial. A successful scan opens
 * RmaScanNewPage and prunes the navigation stack. The unable-to-scan link stops scanning and opens
 * the manual entry page instead.
 */
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public partial class RmaScanOriginalPage : BaseContentPage
    {
        JalnevelDeviceBase inverter;
        bool isModule;

        /// <summary>
        /// Guards the unable-to-scan tap so that repeated taps push the manual page only once.
        /// OnAppearing clears it when the page is shown again.
        /// </summary>
        bool tapped = false;

        public RmaScanOriginalPage(bool isModule, JalnevelDeviceBase inverter)
        {
            this.isModule = isModule;
            this.inverter = inverter;
            InitializeComponent();

            scanView.scanType = ScanType.ACM_RMA;
            // Scan results are passed to originalValueValidation, whose return value tells the
            // scan view whether to keep scanning.
            scanView.validateFunc = originalValueValidation;

            rmaSerialNumbersLabel.Text = JalnevelLocalization.GetLocalizedString("RmaScanAcModule").Replace("%{AcmSerialNumber}", inverter.AcmSerial).Replace("%{PvSerialNumber}", inverter.PvmSerial).Replace("%{PcuSerialNumber}", inverter.Serial_Number);

            var tapImageGesture = new TapGestureRecognizer();
            tapImageGesture.Tapped += async (s, e) =>
            {
                if(!tapped)
                {
                    tapped = true;
                    scanView.scanning = false;
                    await Navigation.PushAsync(new RmaManualValidateOriginalPage(isModule, inverter));

                }
            };

            RmaScanUnableToScan.GestureRecognizers.Add(tapImageGesture);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            tapped = false;
            scanView.scanning = true;

            var result = await scanView.ScanAsync();

            if (result.ScanSuccessful)
            {
                scanView.scanning = false;
                await Navigation.PushAsync(new RmaScanNewPage(isModule, inverter));

                // Remove self and previous (failed) scan page.
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 3]);
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }
        }




        protected ValidateResult originalValueValidation(ScannedData data)
        {
            // A match on any one of the three serials is enough. For example, a label carrying
            // only the AC module serial passes when it equals inverter.AcmSerial.
            if(data.PcuSerialNumber == inverter.Serial_Number || data.AcmSerialNumber == inverter.AcmSerial || data.PvSerialNumber == inverter.PvmSerial)
            {
                return ValidateResult.MatchStopScanning;
            }
            return ValidateResult.NoMatchScan;
        }
    }
}
