/*
 * Scans the replacement unit in a swap and performs the replacement once a scan is accepted. The
 * constructor sets the scan view to look for a PV module or a PCU, and installs
 * originalValueValidation so that codes matching the old unit's serials are ignored. OnAppearing
 * starts a new scan request every time the page shows, awaits the scan view's result, then calls
 * AcmRma.performReplacement and pops. Tapping the unable-to-scan label stops scanning and opens
 * manual entry.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public partial class RmaScanNewPage : BaseContentPage
    {
        JalnevelDeviceBase inverter;

        bool isModule;

        bool tapped;

        public RmaScanNewPage(bool isModule, JalnevelDeviceBase inverter)
        {

            this.isModule = isModule;
            this.inverter = inverter;

            InitializeComponent();

            if (isModule)
            {
                scanView.scanType = ScanType.PV;
                scanNewText.Text = Localization.JalnevelLocalization.GetLocalizedString("RmaScanNewPVText");
            }
            else
            {
                scanView.scanType = ScanType.PCU;
            }


            scanView.validateFunc = originalValueValidation;

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // The tapped flag stops a double push until OnAppearing resets it. Turning scanning
            // off keeps reads from being accepted while the manual page is open.
            tapGestureRecognizer.Tapped += async (s, e) => {
                if (!tapped)
                {
                    tapped = true;
                    scanView.scanning = false;

                    await Navigation.PushAsync(new RmaManualEntryNewPage(isModule, inverter));
                }
            };

            RmaScanUnableToScan.GestureRecognizers.Add(tapGestureRecognizer);



        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            tapped = false;
            scanView.scanning = true;

            // Returns only when the scan view completes this request with an accepted result.
            ScannedData data = await scanView.ScanAsync();

            if (data.ScanSuccessful)
            {
                scanView.scanning = false;
                AcmRma.performReplacement(isModule, data, inverter);
                await Navigation.PopAsync();
            }
        }

        protected ValidateResult originalValueValidation(ScannedData data)
        {

            // A code matching any serial of the original device returns IgnoreScan, which the scan
            // view treats as a silent no-op, so rescanning the old unit never completes the
            // request.
            if(data.PcuSerialNumber == inverter.Serial_Number ||
               data.AcmSerialNumber == inverter.AcmSerial ||
               data.PvSerialNumber == inverter.PvmSerial)
            {
                return ValidateResult.IgnoreScan;
            }
            // OkStopScanning is still passed through the parsed data's default validator before
            // the scan view accepts it.
            return ValidateResult.OkStopScanning;
        }

    }
}
