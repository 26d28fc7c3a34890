/*
 * Scans an NSR barcode when the page appears and, on a successful scan, attaches the matching NSR
 * record to the given system, marks the system as changed locally, saves it and returns to the
 * previous page. A tap on the unable-to-scan control stops scanning and pushes NsrManualEntryPage
 * instead. The tapped flag stops repeated taps from pushing that page more than once before this
 * page appears again.
 */
using System;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Jalnevel.InstallerToolkit.Configuration;
using static Jalnevel.InstallerToolkit.DebugWrite;

namespace Jalnevel.InstallerToolkit
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NsrScanPage : BaseContentPage
    {
        JalnevelSystem system;
        private bool tapped;

        public NsrScanPage(JalnevelSystem system)
        {
            this.system = system;
            InitializeComponent();
            scanView.scanType = ScanType.NSR;

            //Tap gesture for Manual Entry
            var NsrUnableToScanGesture = new TapGestureRecognizer();
            NsrUnableToScanGesture.Tapped += async (s, e) => {
                if (!tapped)
                {
                    tapped = true;
                    scanView.scanning = false;
                    await this.Navigation.PushAsync(new NsrManualEntryPage(this.system));
                }
            };

            NsrUnableToScan.GestureRecognizers.Add(NsrUnableToScanGesture);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Cleared here so the manual-entry tap works again each time this page comes back into
            // view.
            tapped = false;
            scanView.scanning = true;
            ScannedData scannedData = await scanView.ScanAsync();
            if(scannedData.ScanSuccessful)
            {
                scanView.scanning = false;
                var nsrToAdd = Configuration.Instance.JalnevelDatabase.GetNsrBySerialNumber(scannedData.EnvoySerialNumber);
                nsrToAdd.AddToSystem(system.SystemId);
                system.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                await this.Navigation.PopAsync();
            }
        }
    }
}
