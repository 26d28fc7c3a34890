/*
 * Provides a page where a serial number is typed in by hand to replace a device under RMA.
 * Pressing Enter in the entry and clicking Next both run process. That method parses the text,
 * checks it against the expected kind (PV for modules, PCU otherwise), and on success performs the
 * replacement once and goes back past the scan page. Otherwise it shows an invalid-serial or
 * empty-serial alert.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public partial class RmaManualEntryNewPage : BaseContentPage
	{
        private JalnevelDeviceBase inverter;

        private bool isModule;

        /// <summary>
        /// Set on the first successful replacement and never reset, so a second Enter or Next does
        /// not repeat the replacement.
        /// </summary>
        private bool replacementDone;

        public RmaManualEntryNewPage(bool isModule, JalnevelDeviceBase inverter)
        {
            this.isModule = isModule;
            this.inverter = inverter;

            InitializeComponent();

            if (isModule)
            {
                serialNumberInfoLabel.Text = JalnevelLocalization.GetLocalizedString("PVSerialNumberScreenText");
            }

            // KeyboardFlags.None turns off capitalization, spellcheck and suggestions, so the
            // serial is typed exactly as entered.
            serialEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
            // Focus is requested before the page is shown, so it may have no effect.
            serialEntry.Focus();
            serialEntry.Completed += async (object sender, EventArgs e) => {
                await process();
            };


            nextButton.Clicked += async (object sender, EventArgs e) => {
                await process();
            };
        }

        private async Task process()
        {
            // Null text becomes an empty string before parsing, so the parser always gets a
            // string.
            ScannedData data = ScannedStringParserUtility.ParseSerialString(serialEntry.Text ?? "");
            // The serial must parse and match the expected kind: PV for modules, PCU for
            // microinverters.
            if (data.ScanSuccessful && ((isModule && data.PvSerialNumber != null) || (!isModule && data.PcuSerialNumber != null)))
            {
                if (replacementDone)
                {
                    return;
                }
                // The flag is set before the awaited navigation, so a trigger that arrives during
                // PopAsync returns early.
                replacementDone = true;
                AcmRma.performReplacement(isModule, data, inverter);
                // The scan page underneath is removed, and then this page is popped, returning to
                // the page that started the flow.
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                await Navigation.PopAsync();
                return;
            }
            else if (!string.IsNullOrEmpty(serialEntry.Text))
            {
                // The alert fills its serial-number placeholder with the entered text.
                Dictionary<string, string> parameter = new Dictionary<string, string>();
                parameter.Add("%{serialNumber}", serialEntry.Text);
                ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", parameter);
                return;
            }
            else
            {
                // Reached when the text is null or empty.
                ToolkitAlerts.DisplayAlertWithId("EmptySerialNumber");
                return;
            }
        }
    }
}
