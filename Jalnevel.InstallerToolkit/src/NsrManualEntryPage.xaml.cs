/*
 * Lets the user type an NSR serial number when scanning fails, and both the keyboard's Completed
 * event and the done button run process. Valid input that is not a duplicate attaches the NSR to
 * the system, saves the system and then unwinds past the scan page. Any other input raises an
 * alert for a duplicate, invalid or empty serial.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NsrManualEntryPage : BaseContentPage
    {
        JalnevelSystem system;

        public NsrManualEntryPage(JalnevelSystem system)
        {
            this.system = system;
            InitializeComponent();
            // A plain keyboard, with no capitalization, spellcheck or suggestions, leaves the
            // serial exactly as typed.
            serialEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
            serialEntry.Focus();

            serialEntry.Completed += async (sender, e) =>
            {
                await process();
            };

            doneButton.Clicked += async (sender, e) =>
            {
                await process();
            };
        }

        private async Task process()
        {
            // Null text is passed as an empty string, so the parser always receives a string.
            ScannedData scanResult = ScannedStringParserUtility.ParseSerialString(serialEntry.Text == null ? "" : serialEntry.Text);
            if(scanResult.ScanSuccessful && scanResult.NsrSerialNumber != null)
            {
                // When the validator reports DuplicateScan, the alert fills its %{serialNumber}
                // and %{systemName} placeholders from the system that GetSystemWithSN finds for
                // that serial.
                if(scanResult.defaultValidator(ScanType.NSR) == ValidateResult.DuplicateScan)
                {
                    var error = new Dictionary<string, string>();
                    JalnevelSystem existingSystem = Configuration.Instance.JalnevelDatabase.GetSystemWithSN(scanResult.NsrSerialNumber);
                    error.Add("%{serialNumber}", scanResult.NsrSerialNumber);
                    error.Add("%{systemName}", existingSystem.SystemName);
                    await ToolkitAlerts.DisplayAlertWithIdAsync("DuplicateSerialNumber", error);
                }
                else
                {
                    var nsrToAdd = Configuration.Instance.JalnevelDatabase.GetNsrBySerialNumber(scanResult.NsrSerialNumber);
                    nsrToAdd.AddToSystem(system.SystemId);
                    system.Updated_Locally = true;
                    Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                    // In the shown flow, index Count - 2 is the NsrScanPage that pushed this page.
                    // Removing it before the pop sends the user to the page below the scanner
                    // rather than back into it.
                    this.Navigation.RemovePage(this.Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                    await this.Navigation.PopAsync();
                }
            }
            else
            {
                if(!string.IsNullOrEmpty(serialEntry.Text))
                {
                    var error = new Dictionary<string, string>();
                    error.Add("%{serialNumber}", serialEntry.Text);
                    ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", error);
                }
                else
                {
                    ToolkitAlerts.DisplayAlertWithId("EmptySerialNumber");
                }
            }
        }
    }
}
