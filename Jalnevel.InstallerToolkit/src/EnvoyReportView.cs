/*
 * Builds an installer report for one envoy in three forms, all from the JSON report stored on it:
 * an HTML report, a short HTML message body, and a multi-page PDF drawn with Xfinium. The
 * constructor produces all three and keeps them in public fields. The HTML and PDF paths each
 * parse the report again and group devices the same way: older TPM and per-profile data go through
 * makeReportForTpmProfile and makeReportForAgfProfilePre4_4, and agf_reports data goes through
 * makeReportForAgfProfile, which sorts devices into DeviceGroupType buckets and fills
 * ProfileSettingsInfo tables. Titles keep #{index} and #{br} tokens until the caller knows how
 * many profiles there are and whether it is writing HTML or PDF. PDF drawing shares one page
 * cursor, currentPage and currentY, between GeneratePdfReport, DrawLine and DrawTable, and each of
 * them starts a new page when the next block would cross the bottom margin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using EnvoyWebJavaInterface;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.Text;
using Jalnevel.InstallerToolkit.Models;
using static Jalnevel.InstallerToolkit.Alerts.ToolkitAlerts;
using static Jalnevel.InstallerToolkit.Localization.JalnevelLocalization;


namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Report page: the constructor does all the report generation up front, the lifecycle
    /// overrides only toggle the navigation bar, and Done or the hardware back button leave the
    /// page and may lead the user to reconnect or to the activation page.
    /// </summary>
    public class EnvoyReportView : BaseContentPage
    {
        /// <summary>
        /// Full HTML report from GenerateHTMLReport; it is an empty string when that method caught
        /// an exception, and stays null when the constructor failed before reaching it.
        /// </summary>
        public string htmlData;
        /// <summary>
        /// Short HTML message body from GenerateHTMLBody, holding only the heading, the report date
        /// and time, and a toolkit link.
        /// </summary>
        public string htmlDataBody;
        /// <summary>
        /// Set last in the constructor, so it stays null when any generator throws; for serial
        /// "1234" it is "Envoy_1234_Report.pdf".
        /// </summary>
        public string envoy_report_file_name;
        /// <summary>
        /// The PDF being built; GeneratePdfReport assigns it while drawing (DrawLine and DrawTable
        /// add pages to it) and the constructor assigns the same returned document again.
        /// </summary>
        public PdfFixedDocument doc;
        /// <summary>
        /// Copied from the envoy before any generation, so it is set even when a later step throws.
        /// </summary>
        public string envoySerialNumber;

        /// <summary>
        /// Both are only read by Done; the page shows the activation page only when a web view was
        /// passed in and disconnect is true.
        /// </summary>
        private EnvoyWebView webView;
        private bool disconnect;

        // PDF Constants
        private const double marginLeft = 18.0;
        /// <summary>
        /// Y at which drawing resumes on every new page; Y grows down the page, as the bottom
        /// checks against Height - marginBottom show.
        /// </summary>
        private const double marginTop = 40.0;
        /// <summary>
        /// Every page-break test compares against currentPage.Height minus this value, so content
        /// stops 18 units above the bottom edge.
        /// </summary>
        private const double marginBottom = 18.0;
        /// <summary>
        /// Vertical step after a section title or setting-group name, and the per-group allowance
        /// in the pre-4.4 settings height estimate.
        /// </summary>
        private const double mediumBoldHeight = 18.0;
        private const double smallMediumBoldHeight = 16.0;
        /// <summary>
        /// Step after one small text line (address lines, profile titles, group names) and the
        /// per-title allowance in the settings estimates.
        /// </summary>
        private const double smallBoldHeight = 14.0;
        /// <summary>
        /// Same value as smallBoldHeight; it serves as the text allowance in the page-break checks
        /// and as the footer line spacing.
        /// </summary>
        private const double smallHeight = 14.0;
        /// <summary>
        /// Used both as a font size (12) and as the base table row height and settings-line step,
        /// so changing it resizes text and spacing together.
        /// </summary>
        private const double extraSmallHeight = 12.0;
        /// <summary>
        /// Added in DrawLine to its own parameter copy only; the caller's currentY is not moved by
        /// it.
        /// </summary>
        private const double lineHeight = 2.0;

        /// <summary>
        /// Page currently being drawn; GeneratePdfReport, DrawLine and DrawTable replace it with a
        /// fresh page whenever they break.
        /// </summary>
        private PdfPage currentPage;
        /// <summary>
        /// Shared Y cursor; DrawTable and the page-break branch of DrawLine write it directly, and
        /// GeneratePdfReport also assigns it from DrawTable's return value.
        /// </summary>
        private double currentY;

        /// <summary>
        /// Address-layout codes returned by AddressTypeForIsoCode and switched on in
        /// GetAddressFormatString; the values only need to be distinct.
        /// </summary>
        const int eACT_Default = 0;
        const int eACT_US = 1;
        const int eACT_CA_AU = 2;
        const int eACT_IT = 3;
        const int eACT_FR = 4;
        const int eACT_GB = 5;


        /// <summary>
        /// Builds all report outputs eagerly; the system is loaded only when the envoy carries a
        /// non-zero SystemId, and the generators skip their system sections when it is null.
        /// </summary>
        public EnvoyReportView(JalnevelEnvoy envoy, EnvoyWebView webView = null, bool disconnect = false)
        {
            try
            {
                // Hides the bar at construction as well as in OnAppearing, so it is already hidden
                // on the first push.
                Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);               

                envoySerialNumber = envoy.Serial_Number;
                JalnevelSystem system = null;
                this.webView = webView;
                this.disconnect = disconnect;

                // A SystemId of 0 means no linked system, so system stays null.
                if (envoy.SystemId != 0)
                {
                    system = Configuration.Instance.JalnevelDatabase.GetSystemById(envoy.SystemId);
                }

                // The three generators run in this order, and each one parses
                // envoy.Envoy_Report_Data again on its own.
                htmlData = GenerateHTMLReport(envoy, system);
                htmlDataBody = GenerateHTMLBody(envoy, system);
                doc = GeneratePdfReport(envoy, system);

                // generate a filename based on the envoy serial number
                // this is used in a couple of different places
                envoy_report_file_name = "Envoy_" + envoy.Serial_Number + "_Report.pdf"; 
            }
            catch (Exception e)
            {
                // Any exception ends construction quietly; only the fields assigned before the
                // failing step hold values.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyReportView Exception message = " + e.Message);
            }
        }

        protected override void OnAppearing()
        {
            // Hidden on every appearance, because OnDisappearing and Done turn the bar back on for
            // whatever page is shown next.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Restores the bar when the page goes away, so other pages are not left without one.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, true);

            base.OnDisappearing();
        }

        /// <summary>
        /// Leaves the report page and, when it was opened with a web view and disconnect set,
        /// checks whether the device is still joined to the access point, prompts about it, and
        /// then asks the web view to show the activate-system page.
        /// </summary>
        public async void Done()
        {
            try
            {
                // Turns the bar back on before popping, so the previous page appears with it.
                Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, true);
                // The page is popped first; the alerts that follow are still shown through this
                // page instance.
                await Navigation.PopAsync();

                if (webView != null && disconnect)
                {
                    // The prompts appear only while the connection is still via access-point mode;
                    // either way the activate page is shown afterwards.
                    if (Configuration.Instance.IsConnectedViaAPMode())
                    {
                        if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                        {
                            // An answer of 1 from this alert id opens the system Wi-Fi settings;
                            // any other answer just continues.
                            var ans = await DisplayAlertWithIdAsync("DisconnectButStillConnectedViaAPMode");
                            if (ans == 1)
                            {
                                DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                            }
                        }
                        else
                        {
                            // Platforms that cannot open Wi-Fi settings get an informational alert
                            // instead.
                            await DisplayAlertWithIdAsync("DisconnectButStillConnectedViaAPModeNoSettings");
                        }
                    }

                    await webView.ShowActivateSystemPage();
                }
            }
            catch (Exception e)
            {
                // Errors from navigation or alerts are only logged, because nothing awaits this
                // method.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Maps a two-letter country code to an address-layout code with a case-sensitive match:
        /// "US" gives eACT_US, "CA" and "AU" share eACT_CA_AU, and "us", unknown codes or null all
        /// fall to eACT_Default.
        /// </summary>
        public static int AddressTypeForIsoCode(string isoCode)
        {
            int addressType = eACT_Default;
            switch (isoCode)
            {
                case "US":
                    addressType = eACT_US;
                    break;
                case "CA":
                case "AU":
                    addressType = eACT_CA_AU;
                    break;
                case "IT":
                    addressType = eACT_IT;
                    break;
                case "FR":
                    addressType = eACT_FR;
                    break;
                case "GB":
                    addressType = eACT_GB;
                    break;
                default:
                    addressType = eACT_Default;
                    break;
            }

            return addressType;
        }

        /// <summary>
        /// Turns a nullable count of milliseconds since the Unix epoch into a UTC DateTime,
        /// truncated to whole seconds; validDate is false when the input is null, cannot convert,
        /// or yields zero seconds, and the epoch itself is returned in those cases.
        /// </summary>
        public static DateTime DateTimeFromUtcMilliseconds(double? utc_milliseconds, out bool validDate)
        {
            // The epoch is both the base for adding seconds and the value returned for missing
            // input.
            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            if (!utc_milliseconds.HasValue)
            {
                validDate = false;
                return result;
            }

            int milliseconds = 0;
            try
            {
                // The value is divided by 1000 and kept as whole seconds, so 1,500,000,123,456 ms
                // becomes 1,500,000,123 seconds and the 456 ms are dropped.
                milliseconds = (int)(Convert.ToInt64(utc_milliseconds.Value) / 1000);
            }
            catch
            {
                // When the conversion throws, the seconds fall back to 0, which also marks the
                // date invalid below.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "The date string number cannot fit in an Int64.");
                milliseconds = 0;
            }

            // Zero seconds counts as no date, so any input under 1000 ms is reported as invalid.
            validDate = (milliseconds != 0);
            result = result.AddSeconds(milliseconds);

            return result;
        }

        /// <summary>
        /// Picks an address template with #{…} tokens for the system's country; the caller replaces
        /// the tokens. system must be non-null, since its Country and Street_2 are read directly.
        /// </summary>
        public static string GetAddressFormatString(JalnevelSystem system)
        {
            // Street-first layout with "city, state, postcode"; with the tokens filled it gives
            // street1, break, city, state and postcode on one line, break, country, break.
            string addressNoStreet2 = "#{street1}#{break}#{city}, #{state}, #{postorzip}#{break}#{country}#{break}";
            string addressWithStreet2 = "#{street1}#{break}#{street2}#{break}#{city}, #{state}, #{postorzip}#{break}#{country}#{break}";

            // Postcode-before-city layout without state, used for eACT_FR.
            string endOfAddress = "#{street1}#{break}#{postorzip}, #{city}#{break}#{country}#{break}";
            string endOfAddressStreet2 = "#{street1}#{break}#{street2}#{break}#{postorzip}, #{city}#{break}#{country}#{break}";

            // Postcode, city and state on one line, used for eACT_IT; it has no street2 line at
            // all.
            string endOfAddressPostalCodeFirstWithState = "#{street1}#{break}#{postorzip}, #{city}, #{state}#{break}#{country}#{break}";

            // City and postcode without state, used for GB and for every code not matched above.
            string gbAddressNoStreet2 = "#{street1}#{break}#{city}, #{postorzip}#{break}#{country}#{break}";
            string gbAddressWithStreet2 = "#{street1}#{break}#{street2}#{break}#{city}, #{postorzip}#{break}#{country}#{break}";

            string addressFormatString;

            // Each branch except IT uses the second-street variant only when Street_2 is
            // non-empty, so a blank second line never leaves an empty break.
            switch (AddressTypeForIsoCode(system.Country))
            {
                case eACT_US:
                case eACT_CA_AU:
                    if (!string.IsNullOrEmpty(system.Street_2))
                    {
                        addressFormatString = addressWithStreet2;
                    }
                    else
                    {
                        addressFormatString = addressNoStreet2;
                    }
                    break;

                case eACT_FR:
                    if (!string.IsNullOrEmpty(system.Street_2))
                    {
                        addressFormatString = endOfAddressStreet2;
                    }
                    else
                    {
                        addressFormatString = endOfAddress;
                    }
                    break;

                // For IT, Street_2 is never shown, whatever its value.
                case eACT_IT:
                    addressFormatString = endOfAddressPostalCodeFirstWithState;
                    break;

                // GB, unknown and unlisted countries all share the city-then-postcode layout.
                case eACT_GB:
                case eACT_Default:
                default:
                    if (!string.IsNullOrEmpty(system.Street_2))
                    {
                        addressFormatString = gbAddressWithStreet2;
                    }
                    else
                    {
                        addressFormatString = gbAddressNoStreet2;
                    }
                    break;
            }

            return addressFormatString;
        }

        /// <summary>
        /// Renders a device list as text: for each device the serial, an optional type label in
        /// parentheses, a break, and then a detail line chosen by local_type and showDetails.
        /// breakString is inserted verbatim, so the same method can serve HTML with "&lt;br/&gt;"
        /// or another separator.
        /// </summary>
        public static string GetDeviceString(List<DeviceInfo> devices, bool showType, bool showDetails, string breakString, JalnevelEnvoy envoy)
        {
            StringBuilder deviceString = new StringBuilder();

            // Devices are written in the list's order; callers sort by serial beforehand.
            foreach (var inverter in devices)
            {
                deviceString.Append(inverter.serial);
                if (showType)
                {
                    // Types not listed here get no label, only the break.
                    switch(inverter.local_type)
                    {
                        case DeviceType.MSeriesInverter:
                            deviceString.Append(" (" + GetLocalizedString("EnvoyReportMSeriesInverter") + ")" + breakString);
                            break;

                        case DeviceType.SSeriesInverter:
                            // The same SSeriesInverter type is labelled differently depending on
                            // the envoy model.
                            if (envoy.IsEnvoyIQ())
                            {
                                deviceString.Append(" (" + GetLocalizedString("EnvoyReportIQSeriesInverter") + ")" + breakString);
                            }
                            else
                            {
                                deviceString.Append(" (" + GetLocalizedString("EnvoyReportSSeriesInverter") + ")" + breakString);
                            }
                            break;

                        case DeviceType.ACBattery:
                            deviceString.Append(" (" + GetLocalizedString("EnvoyReportACBattery") + ")" + breakString);
                            break;

                        case DeviceType.NSR:
                            deviceString.Append(" (" + GetLocalizedString("EnvoyReportACBattery") + ")" + breakString);
                            break;

                        default:
                            deviceString.Append(breakString);
                            break;
                    }
                }
                else
                {
                    deviceString.Append(breakString);
                }

                // The last-report date is parsed for every device, even when it is not shown,
                // because every branch below checks validLastReportDate.
                DateTime lastReportDate = DateTimeFromUtcMilliseconds(inverter.lr_date, out bool validLastReportDate);

                // Battery detail needs showDetails; without it batteries fall to the last branch
                // and show only the date line.
                if (inverter.local_type == DeviceType.ACBattery && showDetails)
                {
                    if (validLastReportDate)
                    {
                        // Dates are shown in the device's local time using the short date and
                        // short time formats of the current culture.
                        string dateTimeString = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                        deviceString.Append(GetLocalizedString("EnvoyReportLastReport") + " " + dateTimeString + breakString);
                    }

                    // The sign of lr_watts is the direction: 0 is idle, positive is discharging,
                    // and negative is charging, shown as the absolute value, so -350 prints
                    // "Charging 350 W".
                    if (inverter.lr_watts == 0)
                    {
                        deviceString.Append(GetLocalizedString("EnvoyReportBatteryIdle") + ", ");
                    }
                    else if (inverter.lr_watts > 0)
                    {
                        deviceString.Append(GetLocalizedString("EnvoyReportBatteryDischarging") + " " + inverter.lr_watts.ToString() + " W, ");
                    }
                    else
                    {
                        deviceString.Append(GetLocalizedString("EnvoyReportBatteryCharging") + " " + Math.Abs(inverter.lr_watts).ToString() + " W, ");
                    }

                    // The localized template's #{percentCharge} token is filled with the
                    // percentage, or with "TBD" when none was reported.
                    string stateOfCharge = GetLocalizedString("EnvoyReportBatteryStateOfCharge");
                    if (inverter.percent_charge != null)
                    {
                        stateOfCharge = stateOfCharge.Replace("#{percentCharge}", inverter.percent_charge.ToString());
                    }
                    else
                    {
                        stateOfCharge = stateOfCharge.Replace("#{percentCharge}", "TBD");
                    }
                    // A battery entry always ends with a blank line, even when no valid date was
                    // written above it.
                    deviceString.Append(stateOfCharge + breakString + breakString);
                }
                else if (inverter.local_type == DeviceType.NSR && showDetails)
                {
                    // update the NSR if the "show details" is set            
                    if (validLastReportDate)
                    {
                        // An NSR with a valid date shows the date and the localized relay state;
                        // without a date only a single break is written.
                        string dateTimeString = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                        deviceString.Append(GetLocalizedString("EnvoyReportLastReport") + " " + dateTimeString);
                        if (showDetails)
                        {
                            // inverter.relay is used as a localization key, so the text shown is
                            // whatever string that key maps to.
                            deviceString.Append(" - " + GetLocalizedString(inverter.relay) + breakString + breakString);
                        }
                        else
                        {
                            deviceString.Append(breakString + breakString);
                        }
                    }
                    else
                    {
                        deviceString.Append(breakString);
                    }
                }
                else
                {   // update the AGF (microinverter) string
                    // Every other device, including batteries and NSRs when showDetails is false,
                    // shows its date and, with details on, the last reported watts.
                    if (validLastReportDate)
                    {
                        string dateTimeString = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                        deviceString.Append(GetLocalizedString("EnvoyReportLastReport") + " " + dateTimeString);
                        if (showDetails)
                        {
                            // With details on, an entry reads the serial, break, the last-report
                            // label, date and time, " - 250 W", and a blank line.
                            deviceString.Append(" - " + inverter.lr_watts.ToString() + " W" + breakString + breakString);
                        }
                        else
                        {
                            deviceString.Append(breakString + breakString);
                        }
                    }
                    else
                    {
                        // No valid date means no date line, just one break after the serial line.
                        deviceString.Append(breakString);
                    }
                }
            }

            // An empty device list returns an empty string, which callers treat as "no section".
            return deviceString.ToString();
        }

        /// <summary>
        /// Builds the pre-4.4 summary for the TPM profile: it splits devices by status-group key
        /// into set, factory, alt-vf and not-set lists, and writes HTML text for each non-empty
        /// list. It also fills profiles with titled device lists for the PDF, and when
        /// profileSelected is set it adds the sorted parameter settings. Titles keep #{index} (and
        /// any #{br}) for the caller.
        /// </summary>
        public static ProfileReportInfoPre4_4 makeReportForTpmProfile(bool profileSelected, string profileName, string specName, Dictionary<string, List<DeviceInfo>> tpm_status_groups, List<Parameter> tpm_parameters, string envoyType, int index, JalnevelEnvoy envoy)
        {
            ProfileReportInfoPre4_4 profileReportInfo = new ProfileReportInfoPre4_4();
            profileReportInfo.profileName = profileName;
            profileReportInfo.index = index;

            // Counts are taken after sorting the devices into lists; inverterCount totals every
            // status group, whatever list a group went to.
            int inverterCount = 0;
            int setInverterCount = 0;
            int altInverterCount = 0;
            int factoryInverterCount = 0;
            int notSetDeviceCount = 0;
            string setInverterText = "";
            string notSetText = "";
            string altInverterText = "";
            string factoryInverterText = "";

            // The four lists are filled below and then appear in the HTML and in profiles in the
            // order set, not-set, alt-vf, factory.
            List<DeviceInfo> setInverters = new List<DeviceInfo>();
            List<DeviceInfo> altInverters = new List<DeviceInfo>();
            List<DeviceInfo> factoryInverters = new List<DeviceInfo>();
            List<DeviceInfo> notSetDevices = new List<DeviceInfo>();

            // sort into set and alt_vf inverters
            foreach (var statusGroup in tpm_status_groups)
            {
                // Indexing by the key just returns statusGroup.Value; the group is then ordered by
                // serial.
                var inverters_by_status = tpm_status_groups[statusGroup.Key].OrderBy(inverter => inverter.serial).ToList();
                inverterCount += inverters_by_status.Count;
                // Status keys are strings: "2" set, "3" factory, "6" alt-vf, and any other key is
                // handled by the default branch.
                switch (statusGroup.Key)
                {
                    case "2":   // set inverters
                        setInverters.AddRange(inverters_by_status);
                        break;

                    case "3":
                        factoryInverters.AddRange(inverters_by_status);
                        break;

                    case "6":   // alt_vf inverters
                        altInverters.AddRange(inverters_by_status);
                        break;

                    default:
                        // With no profile selected on an "NA" envoy type, other statuses count as
                        // factory-set; otherwise they are not set.
                        if (!profileSelected && envoyType == "NA")
                        {
                            factoryInverters.AddRange(inverters_by_status);
                        }
                        else
                        {
                            notSetDevices.AddRange(inverters_by_status);
                        }
                        break;
                }
            }

            // Each count comes from its final list, so devices from several unknown keys merged
            // into one list are counted together.
            setInverterCount = setInverters.Count;
            notSetDeviceCount = notSetDevices.Count;
            altInverterCount = altInverters.Count;
            factoryInverterCount = factoryInverters.Count;

            // Re-sorting matters when a list was merged from several status groups, because each
            // group was ordered only on its own.
            if (setInverterCount > 0)
            {
                // organize inverters in each group by serial number
                var setInverters_by_serial = setInverters.OrderBy(inverter => inverter.serial).ToList();
                setInverters = setInverters_by_serial;
                // Set devices show details (watts); the not-set list below passes showDetails
                // false and shows only dates.
                setInverterText = GetDeviceString(setInverters, false, true, "<br/>", envoy);
            }

            if (notSetDeviceCount > 0)
            {
                // organize inverters in each group by serial number
                var notSetDevices_by_serial = notSetDevices.OrderBy(inverter => inverter.serial).ToList();
                notSetDevices = notSetDevices_by_serial;
                notSetText = GetDeviceString(notSetDevices, false, false, "<br/>", envoy);
            }

            if (altInverterCount > 0)
            {
                // organize inverters in each group by serial number
                var altInverters_by_serial = altInverters.OrderBy(inverter => inverter.serial).ToList();
                altInverters = altInverters_by_serial;
                altInverterText = GetDeviceString(altInverters, false, true, "<br/>", envoy);
            }

            if (factoryInverterCount > 0)
            {
                // organize inverters in each group by serial number
                var factoryInverters_by_serial = factoryInverters.OrderBy(inverter => inverter.serial).ToList();
                factoryInverters = factoryInverters_by_serial;
                factoryInverterText = GetDeviceString(factoryInverters, false, true, "<br/>", envoy);
            }


            profileReportInfo.microsString = new StringBuilder();

            // SET INVERTERS
            if (!string.IsNullOrEmpty(setInverterText))
            {
                // The template is chosen by count (singular or plural) and by whether a regulatory
                // spec name exists.
                string prefix = "";
                if (setInverterCount == 1)
                {
                    if (string.IsNullOrEmpty(specName))
                    {
                        prefix = GetLocalizedString("EnvoyReportSetMicroinvertersNoRegSpecSingular");
                    }
                    else
                    {
                        prefix = GetLocalizedString("EnvoyReportSetMicroinvertersSingular");
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(specName))
                    {
                        prefix = GetLocalizedString("EnvoyReportSetMicroinvertersNoRegSpecPlural");
                    }
                    else
                    {
                        prefix = GetLocalizedString("EnvoyReportSetMicroinvertersPlural");
                    }
                }
                // The singular templates may not contain the count token, in which case this
                // replace changes nothing.
                prefix = prefix.Replace("#{set_microinverters_count}", setInverterCount.ToString());
                // #{index} stays in the text until the report knows whether several profiles
                // exist; the HTML path then writes " (n) " or a space, and the PDF path writes the
                // bare number or nothing.
                prefix = prefix.Replace("#{profile_name}", profileName + "#{index}");
                prefix = prefix.Replace("#{reg_spec_name}", specName);

                // The PDF copy of the title keeps #{br} so GeneratePdfReport can split it into two
                // drawn lines.
                ProfileInfoPre4_4 profileGroupInfoSet = new ProfileInfoPre4_4();
                profileGroupInfoSet.profileTitle = prefix;
                profileGroupInfoSet.inverterInfo = setInverters;
                profileReportInfo.profiles.Add(profileGroupInfoSet);
                
                // The HTML text drops #{br}, joining both halves on one line.
                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix + "<br/><br/>");
                profileReportInfo.microsString.Append(setInverterText + "<br/>");
            }

            // NON_SET INVERTERS
            if (!string.IsNullOrEmpty(notSetText))
            {
                // Not-set titles have no profile or spec tokens; only the plural template gets the
                // count.
                string prefix = "";
                if (notSetDeviceCount == 1)
                {
                    prefix = GetLocalizedString("EnvoyReportNonSetMicroinvertersSingular");
                }
                else
                {
                    // For 4 devices the plural template's #{not_set_microinverters_count} token
                    // becomes "4".
                    prefix = GetLocalizedString("EnvoyReportNonSetMicroinvertersPlural").Replace("#{not_set_microinverters_count}", notSetDeviceCount.ToString());
                }

                ProfileInfoPre4_4 profileGroupInfoNotSet = new ProfileInfoPre4_4();
                profileGroupInfoNotSet.profileTitle = prefix;
                profileGroupInfoNotSet.inverterInfo = notSetDevices;
                profileReportInfo.profiles.Add(profileGroupInfoNotSet);

                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix);
                profileReportInfo.microsString.Append("<br/><br/>");
                profileReportInfo.microsString.Append(notSetText + "<br/>");
            }

            // ALT_VF INVERTERS
            if (!string.IsNullOrEmpty(altInverterText))
            {
                // Alt-vf devices follow the same pattern: singular with no count, plural with
                // #{altvf_microinverters_count} filled.
                string prefix = "";
                if (altInverterCount == 1)
                {
                    prefix = GetLocalizedString("EnvoyReportAltVfMicroinvertersSingular");
                }
                else
                {
                    prefix = GetLocalizedString("EnvoyReportAltVfMicroinvertersPlural").Replace("#{altvf_microinverters_count}", altInverterCount.ToString());
                }
                
                ProfileInfoPre4_4 profileGroupInfoAltVf = new ProfileInfoPre4_4();
                profileGroupInfoAltVf.profileTitle = prefix;
                profileGroupInfoAltVf.inverterInfo = altInverters;
                profileReportInfo.profiles.Add(profileGroupInfoAltVf);

                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix);
                profileReportInfo.microsString.Append("<br/><br/>");
                profileReportInfo.microsString.Append(altInverterText + "<br/>");
            }
            
            //FACTORY INVERTERS
            if(!string.IsNullOrEmpty(factoryInverterText))
            {
                // Factory devices also cover other statuses that the default branch moved here for
                // an unselected "NA" profile.
                string prefix = "";
                if (factoryInverterCount == 1)
                {
                    prefix = GetLocalizedString("EnvoyReportFactoryMicroinvertersSingular");
                }
                else
                {
                    prefix = GetLocalizedString("EnvoyReportFactoryMicroinvertersPlural").Replace("#{factory_microinverters_count}", factoryInverterCount.ToString());
                }

                ProfileInfoPre4_4 profileGroupInfoFactory = new ProfileInfoPre4_4();
                profileGroupInfoFactory.profileTitle = prefix;
                profileGroupInfoFactory.inverterInfo = factoryInverters;
                profileReportInfo.profiles.Add(profileGroupInfoFactory);

                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix);
                profileReportInfo.microsString.Append("<br/><br/>");
                profileReportInfo.microsString.Append(factoryInverterText + "<br/>");
            }

            // The total covers all four lists, including not-set devices.
            profileReportInfo.totalInverters = inverterCount;

            // The settings text is created even when empty, so callers can append it without a
            // null check.
            profileReportInfo.settingsString = new StringBuilder();
            // Without a selected profile, settingsString stays empty and settingTitle stays null;
            // the PDF settings loop uses that null title to skip this profile.
            if (profileSelected)  // only generate settings info if a profile is selected
            {
                profileReportInfo.settingsString.Append("<hr/>");
                profileReportInfo.settingsString.Append("<strong>" + profileName + "#{index}" + GetLocalizedString("SettingsTitle") + "</strong><br/>");
                profileReportInfo.settingsString.Append("<hr/>");
                // The PDF title mirrors the HTML heading and keeps #{index} for the same later
                // replacement.
                profileReportInfo.settingTitle = profileName + "#{index}" + GetLocalizedString("SettingsTitle");

                // sort the settings to display by translated_name    
                if (tpm_parameters != null)
                {
                    // Settings are ordered by translated name, not by the order in the report.
                    var sorted_tpm_parameters = tpm_parameters.OrderBy(s => s.translated_name).ToList();
                    List<string> settingStrings = new List<string>();

                    foreach (var parameter in sorted_tpm_parameters)
                    {
                        profileReportInfo.settingsString.Append(parameter.translated_name + ": " + parameter.translated_value + "<br/>");
                        settingStrings.Add(parameter.translated_name + ": " + parameter.translated_value);
                    }
                    // All TPM settings go into one group with an empty name; the PDF draws group
                    // names only when more than one group exists, so that name never appears.
                    profileReportInfo.settingGroups.Add("", settingStrings);
                }
            }
            return profileReportInfo;
        }
        /// <summary>
        /// Builds the pre-4.4 summary for one agf profile: status key "2" is set and every other
        /// key is not set, with no factory or alt-vf split. Unlike the TPM version it always writes
        /// settings, grouped by report_details.
        /// </summary>
        public static ProfileReportInfoPre4_4 makeReportForAgfProfilePre4_4(AGFProfilePre4_4 agfProfile, int index, JalnevelEnvoy envoy)
        {
            ProfileReportInfoPre4_4 profileReportInfo = new ProfileReportInfoPre4_4();
            int deviceCount = 0;

            profileReportInfo.index = index;
            profileReportInfo.profileName = agfProfile.translated_name;

            int setInverterCount = 0;
            int notSetDeviceCount = 0;
            string setInverterText = "";
            string notSetText = "";
            List<DeviceInfo> setInverters = new List<DeviceInfo>();
            List<DeviceInfo> notSetDevices = new List<DeviceInfo>();

            // sort into set and non-set inverters
            foreach (var statusGroup in agfProfile.agf_status_groups)
            {
                // Each status group is ordered by serial before merging, and deviceCount totals
                // every group.
                var inverters_by_status = agfProfile.agf_status_groups[statusGroup.Key].OrderBy(inverter => inverter.serial).ToList();
                deviceCount += inverters_by_status.Count;

                // Only the exact key "2" counts as set here.
                if (statusGroup.Key == "2")   // set inverters
                {
                    setInverters.AddRange(inverters_by_status);
                }
                else // non-set inverters
                {
                    notSetDevices.AddRange(inverters_by_status);
                }
            }

            setInverterCount = setInverters.Count;
            notSetDeviceCount = notSetDevices.Count;

            if (setInverterCount > 0)
            {
                // organize inverters in each group by serial number
                var setInverters_by_serial = setInverters.OrderBy(inverter => inverter.serial).ToList();
                setInverters = setInverters_by_serial;
                setInverterText = GetDeviceString(setInverters, false, true, "<br/>", envoy);
            }

            if (notSetDeviceCount > 0)
            {
                // organize inverters in each group by serial number
                var notSetDevices_by_serial = notSetDevices.OrderBy(inverter => inverter.serial).ToList();
                notSetDevices = notSetDevices_by_serial;
                notSetText = GetDeviceString(notSetDevices, false, false, "<br/>", envoy);
            }
    
            profileReportInfo.microsString = new StringBuilder();

            // SET INVERTERS
            if (!string.IsNullOrEmpty(setInverterText))
            {
                string prefix = "";
                if (setInverterCount == 1)
                {
                    // Agf profiles always use the no-spec templates, since they carry no
                    // regulatory spec name.
                    prefix = GetLocalizedString("EnvoyReportSetMicroinvertersNoRegSpecSingular");
                }
                else
                {
                    prefix = GetLocalizedString("EnvoyReportSetMicroinvertersNoRegSpecPlural").Replace("#{set_microinverters_count}", setInverterCount.ToString());
                }

                // The profile name is followed by #{index} for later replacement, as in the TPM
                // version.
                prefix = prefix.Replace("#{profile_name}", agfProfile.translated_name + "#{index}");

                ProfileInfoPre4_4 profileGroupInfoSet = new ProfileInfoPre4_4();
                profileGroupInfoSet.profileTitle = prefix;
                profileGroupInfoSet.inverterInfo = setInverters;
                profileReportInfo.profiles.Add(profileGroupInfoSet);

                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix + "<br/><br/>");
                profileReportInfo.microsString.Append(setInverterText + "<br/>");
            }

            // NON_SET INVERTERS
            if (!string.IsNullOrEmpty(notSetText))
            {
                string prefix = "";
                if (notSetDeviceCount == 1)
                {
                    prefix = GetLocalizedString("EnvoyReportNonSetMicroinvertersSingular");
                }
                else
                {
                    prefix = GetLocalizedString("EnvoyReportNonSetMicroinvertersPlural").Replace("#{not_set_microinverters_count}", notSetDeviceCount.ToString());
                }

                ProfileInfoPre4_4 profileGroupInfoNotSet = new ProfileInfoPre4_4();
                profileGroupInfoNotSet.profileTitle = prefix;
                profileGroupInfoNotSet.inverterInfo = notSetDevices;
                profileReportInfo.profiles.Add(profileGroupInfoNotSet);

                prefix = prefix.Replace("#{br}", "");
                profileReportInfo.microsString.Append(prefix);
                profileReportInfo.microsString.Append("<br/><br/>");
                profileReportInfo.microsString.Append(notSetText + "<br/>");
            }

            // totalInverters covers set and not-set devices alike.
            profileReportInfo.totalInverters = deviceCount;

            // Settings are written whether or not devices exist, with one bold heading per report
            // group.
            profileReportInfo.settingsString = new StringBuilder();
            profileReportInfo.settingsString.Append("<hr/>");
            profileReportInfo.settingsString.Append("<strong>" + agfProfile.translated_name + "#{index}" + GetLocalizedString("SettingsTitle") + "</strong><br/>");
            profileReportInfo.settingsString.Append("<hr/>");
            profileReportInfo.settingTitle = agfProfile.translated_name + "#{index}" + GetLocalizedString("SettingsTitle");

            // Groups and their parameters keep the order given in report_details.
            foreach (ReportGroup group in agfProfile.report_details)
            {
                profileReportInfo.settingsString.Append("<strong>" + group.translated_group_name + "</strong><br/>");
                List<string> groupStrings = new List<string>();
                foreach (Parameter parameter in group.parameters)
                {
                    // A non-breaking space indents each parameter under its group heading in the
                    // HTML.
                    profileReportInfo.settingsString.Append("&nbsp;" + parameter.translated_name + ": " + parameter.translated_value + "<br/>");
                    groupStrings.Add(parameter.translated_name + ": " + parameter.translated_value);
                }

                // Group names become dictionary keys, so two groups with the same translated name
                // make Dictionary.Add throw.
                profileReportInfo.settingGroups.Add(group.translated_group_name, groupStrings);
            }

            return profileReportInfo;
        }

        /// <summary>
        /// Returns the singular localized title template for a device group; NotSetDeviceGroupType
        /// and any unlisted value both get the no-profile template.
        /// </summary>
        public static string GetGroupTitleForGroupTypeSingular(DeviceGroupType groupType, JalnevelEnvoy envoy)
        {
            switch (groupType)
            {
                case DeviceGroupType.SetSSeriesInverterGroupType:
                    // S-series groups are titled by envoy model, matching the device labels in
                    // GetDeviceString.
                    if (envoy.IsEnvoyIQ())
                    {
                        return GetLocalizedString("EnvoyReportIQSeriesInverterSingular");
                    }
                    else
                    {
                        return GetLocalizedString("EnvoyReportSSeriesInverterSingular");
                    }

                case DeviceGroupType.SetMSeriesInverterGroupType:
                    return GetLocalizedString("EnvoyReportMSeriesInverterSingular");

                case DeviceGroupType.FactorySetInverterGroupType:
                    return GetLocalizedString("EnvoyReportFactoryMicroinvertersSingular");

                case DeviceGroupType.AltVfSetInverterGroupType:
                    return GetLocalizedString("EnvoyReportAltVfMicroinvertersSingular");

                case DeviceGroupType.SetACBatteryGroupType:
                    return GetLocalizedString("EnvoyReportACBatterySingular");

                case DeviceGroupType.FactorySetACBatteryGroupType:
                    return GetLocalizedString("EnvoyReportFactoryACBatterySingular");

                case DeviceGroupType.SetNSRGroupType:
                    return GetLocalizedString("EnvoyReportNSRSingular");
                case DeviceGroupType.FactorySetNSRGroupType:
                    return GetLocalizedString("EnvoyReportFactoryNSRSingular");

                case DeviceGroupType.NotSetDeviceGroupType:
                default:
                    return GetLocalizedString("EnvoyReportNoProfileDevicesSingular");
            }
        }

        /// <summary>
        /// Produces a group heading: empty for 0 devices, the singular template for 1 and the
        /// plural template otherwise, with every known count token filled; for 3 devices in profile
        /// "P", #{profileName} becomes "P" and #{numInverters} becomes "3".
        /// </summary>
        public static string GetGroupTitleForInverterGroup(DeviceGroupType groupType, string profileName, int deviceCount, JalnevelEnvoy envoy)
        {
            string groupTitle = string.Empty;

            // Callers only ask for non-empty groups, so the empty result is a safeguard.
            if (deviceCount == 0)
            {
                return groupTitle;
            }

            if (deviceCount == 1)
            {
                groupTitle = GetGroupTitleForGroupTypeSingular(groupType, envoy);
            }
            else
            {
                groupTitle = GetGroupTitleForGroupTypePlural(groupType, envoy);
            }

            // All count-token spellings are replaced because templates for different groups use
            // different names; tokens a template lacks are left untouched.
            groupTitle = groupTitle.Replace("#{profileName}", profileName);
            groupTitle = groupTitle.Replace("#{numInverters}", deviceCount.ToString());
            groupTitle = groupTitle.Replace("#{factory_microinverters_count}", deviceCount.ToString());
            groupTitle = groupTitle.Replace("#{altvf_microinverters_count}", deviceCount.ToString());
            groupTitle = groupTitle.Replace("#{numACBatteries}", deviceCount.ToString());
            groupTitle = groupTitle.Replace("#{numDevices}", deviceCount.ToString());

            return groupTitle;
        }

        /// <summary>
        /// Plural counterpart of GetGroupTitleForGroupTypeSingular with the same mapping and
        /// fallback.
        /// </summary>
        public static string GetGroupTitleForGroupTypePlural(DeviceGroupType groupType, JalnevelEnvoy envoy)
        {
            switch(groupType)
            {
                case DeviceGroupType.SetSSeriesInverterGroupType:
                    if (envoy.IsEnvoyIQ())
                    {
                        return GetLocalizedString("EnvoyReportIQSeriesInverterPlural");
                    }
                    else
                    {
                        return GetLocalizedString("EnvoyReportSSeriesInverterPlural");
                    }

                case DeviceGroupType.SetMSeriesInverterGroupType:
                    return GetLocalizedString("EnvoyReportMSeriesInverterPlural");

                case DeviceGroupType.FactorySetInverterGroupType:
                    return GetLocalizedString("EnvoyReportFactoryMicroinvertersPlural");

                case DeviceGroupType.AltVfSetInverterGroupType:
                    return GetLocalizedString("EnvoyReportAltVfMicroinvertersPlural");

                case DeviceGroupType.SetACBatteryGroupType:
                    return GetLocalizedString("EnvoyReportACBatteryPlural");

                case DeviceGroupType.FactorySetACBatteryGroupType:
                    return GetLocalizedString("EnvoyReportFactoryACBatteryPlural");

                case DeviceGroupType.SetNSRGroupType:
                    return GetLocalizedString("EnvoyReportNSRPlural");

                case DeviceGroupType.FactorySetNSRGroupType:
                    return GetLocalizedString("EnvoyReportFactoryNSRPlural");

                case DeviceGroupType.NotSetDeviceGroupType:
                default:
                    return GetLocalizedString("EnvoyReportNoProfileDevicesPlural");
            }
        }

        /// <summary>
        /// Builds the agf_reports summary: it classifies microinverters, AC batteries and NSRs into
        /// DeviceGroupType buckets, writes an HTML section per non-empty bucket, and fills the
        /// settings for each device type that has set devices. The DeviceInfo objects passed in are
        /// changed in place, because local_type and has_lr_data are overwritten.
        /// </summary>
        public static ProfileReportInfo makeReportForAgfProfile(string envoyType, AgfReports agfReports, List<DeviceInfo> microinverters, List<DeviceInfo> ac_batteries, List<DeviceInfo> nsrs, JalnevelEnvoy envoy)
        {
            ProfileReportInfo profileReportInfo = new ProfileReportInfo();
            // A profile counts as selected when agf_reports has a non-empty profile_id; this
            // drives the factory fallback below and whether the PDF prints settings.
            profileReportInfo.profileSelected = !string.IsNullOrEmpty(agfReports.profile_id);

            profileReportInfo.totalInverters = 0;

            // Null device lists are skipped, so their totals stay 0.
            if(microinverters != null)
            {
                // sort all the devices into the correct group
                foreach (DeviceInfo device in microinverters)
                {
                    // Every microinverter is counted, whatever bucket it ends up in.
                    profileReportInfo.totalInverters++;
                    device.has_lr_data = true;
                    // Starts as Unknown; only a record type of "AGF" or "TPM", in any letter case,
                    // changes it.
                    device.local_type = DeviceType.Unknown;

                    if (!string.IsNullOrEmpty(device.device_record_type))
                    {
                        if (device.device_record_type.ToUpper().Equals("AGF"))
                        {
                            device.local_type = DeviceType.SSeriesInverter;
                        }
                        else if (device.device_record_type.ToUpper().Equals("TPM"))
                        {
                            device.local_type = DeviceType.MSeriesInverter;
                        }
                    }
                        
                    // profile_status is numeric here, unlike the string keys of the pre-4.4 status
                    // groups.
                    switch(device.profile_status)
                    {
                        case 2:
                            // Set devices go to a type-specific bucket; a set device of unknown
                            // type is treated as not set.
                            if (device.local_type == DeviceType.SSeriesInverter)
                            {
                                profileReportInfo.deviceGroups[DeviceGroupType.SetSSeriesInverterGroupType].Add(device);
                            }
                            else if (device.local_type == DeviceType.MSeriesInverter)
                            {
                                profileReportInfo.deviceGroups[DeviceGroupType.SetMSeriesInverterGroupType].Add(device);
                            }
                            else
                            {
                                profileReportInfo.deviceGroups[DeviceGroupType.NotSetDeviceGroupType].Add(device);
                            }
                            break;

                        // Status 3 is factory and 6 is alt-vf, whatever the device type.
                        case 3:
                            profileReportInfo.deviceGroups[DeviceGroupType.FactorySetInverterGroupType].Add(device);
                            break;

                        case 6:
                            profileReportInfo.deviceGroups[DeviceGroupType.AltVfSetInverterGroupType].Add(device);
                            break;

                        // Any other status, including 0, is factory for an unselected "NA" profile
                        // and not set otherwise.
                        default:
                            if (!profileReportInfo.profileSelected && envoyType == "NA")
                            {
                                profileReportInfo.deviceGroups[DeviceGroupType.FactorySetInverterGroupType].Add(device);
                            }
                            else
                            { 
                                profileReportInfo.deviceGroups[DeviceGroupType.NotSetDeviceGroupType].Add(device);
                            }
                            break;
                    }
                }
            }
            
            // Batteries and NSRs only use status 2 for set; all other statuses follow the same
            // factory/not-set rule as microinverters.
            if(ac_batteries != null)
            {
                foreach (DeviceInfo device in ac_batteries)
                {
                    profileReportInfo.totalACBatteries++;
                    device.has_lr_data = true;
                    device.local_type = DeviceType.ACBattery;

                    // Batteries and NSRs share the not-set bucket with microinverters, so that
                    // bucket can mix device types.
                    if (device.profile_status == 2)
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.SetACBatteryGroupType].Add(device);
                    }
                    else if (!profileReportInfo.profileSelected && envoyType == "NA")
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.FactorySetACBatteryGroupType].Add(device);
                    }
                    else
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.NotSetDeviceGroupType].Add(device);
                    }
                }
            }
            
            if (nsrs != null)
            {
                foreach (DeviceInfo device in nsrs)
                {
                    profileReportInfo.totalNsrs++;
                    device.has_lr_data = true;
                    device.local_type = DeviceType.NSR;

                    if (device.profile_status == 2)
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.SetNSRGroupType].Add(device);
                    }
                    else if (!profileReportInfo.profileSelected && envoyType == "NA")
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.FactorySetNSRGroupType].Add(device);
                    }
                    else
                    {
                        profileReportInfo.deviceGroups[DeviceGroupType.NotSetDeviceGroupType].Add(device);
                    }
                }
            }

            // Enum.GetValues returns the values in numeric order, so the HTML sections follow the
            // DeviceGroupType declaration order, with not-set devices last.
            foreach(DeviceGroupType groupType in Enum.GetValues(typeof(DeviceGroupType)))
            {
                if (profileReportInfo.deviceGroups[groupType].Count > 0)
                {
                    // sort the devices by serial number
                    var sorted_devices = profileReportInfo.deviceGroups[groupType].OrderBy(inverter => inverter.serial).ToList();

                    // The sorted list replaces the bucket, so the PDF pass later reads the devices
                    // already ordered by serial.
                    profileReportInfo.deviceGroups[groupType] = sorted_devices;

                    // agf_reports.profile_name fills #{profileName}; #{br} is dropped for HTML,
                    // and the PDF asks for the title again and splits it.
                    string groupTitle = GetGroupTitleForInverterGroup(groupType, agfReports.profile_name, profileReportInfo.deviceGroups[groupType].Count, envoy);
                    groupTitle = groupTitle.Replace("#{br}", "");
                    profileReportInfo.microsString.Append("<strong>" + groupTitle + "</strong><br/><br/>");

                    // Type labels are shown only in buckets whose title does not already name the
                    // device type: not-set, factory and alt-vf.
                    bool showType = groupType == DeviceGroupType.NotSetDeviceGroupType || groupType == DeviceGroupType.FactorySetInverterGroupType || groupType == DeviceGroupType.AltVfSetInverterGroupType;
                    // Not-set devices show only dates; every other bucket shows watts, battery
                    // state or relay state.
                    bool showDetails = groupType != DeviceGroupType.NotSetDeviceGroupType;
                    profileReportInfo.microsString.Append(GetDeviceString(profileReportInfo.deviceGroups[groupType], showType, showDetails, "<br/>", envoy));
                }
            }

            // Settings are built only for device types with at least one set device; each call
            // fills the matching pre-created ProfileSettingsInfo.
            if (profileReportInfo.deviceGroups[DeviceGroupType.SetMSeriesInverterGroupType].Count > 0)
            {
                profileReportInfo.profileSettings[ProfileSettingsType.mSeriesSettings].generateProfileSettingsInfo(agfReports, envoy);
            }

            if (profileReportInfo.deviceGroups[DeviceGroupType.SetSSeriesInverterGroupType].Count > 0)
            {
                profileReportInfo.profileSettings[ProfileSettingsType.sSeriesSettings].generateProfileSettingsInfo(agfReports, envoy);
            }

            if (profileReportInfo.deviceGroups[DeviceGroupType.SetACBatteryGroupType].Count > 0)
            {
                profileReportInfo.profileSettings[ProfileSettingsType.acBatterySettings].generateProfileSettingsInfo(agfReports, envoy);
            }

            if (profileReportInfo.deviceGroups[DeviceGroupType.SetNSRGroupType].Count > 0)
            {
                profileReportInfo.profileSettings[ProfileSettingsType.nsrSettings].generateProfileSettingsInfo(agfReports, envoy); ;
            }

            return profileReportInfo;
        }
        /// <summary>
        /// Builds the short HTML body: a heading with the envoy serial, the report date and time,
        /// and a link to the toolkit page. system is not used.
        /// </summary>
        public static string GenerateHTMLBody(JalnevelEnvoy envoy, JalnevelSystem system)
        {
            EnvoyReport report = Utility.MakeEnvoyReportClassFromJson(envoy.Envoy_Report_Data);

            //Hotlink for Body in HTML.
            string tookitLink = "https://vendor.example/installer-toolkit";
            // Five listed language codes, matched exactly, get a language-specific link path;
            // every other locale keeps the default link.
            if (Configuration.Instance.deviceLocaleCode.Equals("fr") || Configuration.Instance.deviceLocaleCode.Equals("de") || Configuration.Instance.deviceLocaleCode.Equals("it") || Configuration.Instance.deviceLocaleCode.Equals("es") || Configuration.Instance.deviceLocaleCode.Equals("nl"))
            {
                tookitLink = "https://vendor.example/" + Configuration.Instance.deviceLocaleCode + "/installer-toolkit";
            }

            // report_date is read as DateTime ticks (100-nanosecond units from year 1), not as
            // epoch milliseconds like the last-report dates.
            long ticks = Convert.ToInt64(report.report_date);
            DateTime reportDateTime = new DateTime(ticks);

            StringBuilder htmlBody = new StringBuilder();

            htmlBody.Append("<html><body>");
            // This template uses the %{…} token style, unlike the #{…} tokens elsewhere.
            htmlBody.Append(GetLocalizedString("EnvoyReportHeading").Replace("%{envoy}", envoy.Serial_Number));

            htmlBody.Append("<br/><br/>");
            htmlBody.Append(GetLocalizedString("EnvoyReportDateString").Replace("%{Date}", reportDateTime.ToShortDateString()).Replace("%{Time}", reportDateTime.ToShortTimeString()));
            // The link text is fixed in English and is not localized.
            htmlBody.Append(" <a href=\"" + tookitLink + "\">Jalnevel Installer Toolkit</a>.");

            htmlBody.Append("<br/></body></html>");

            return htmlBody.ToString();
        }

        /// <summary>
        /// Joins the device-count lines that apply with "&lt;br&gt;" only between present parts: 0
        /// microinverters, 2 batteries and 1 NSR gives the battery line, "&lt;br&gt;", and the
        /// relay line; all zeros give an empty string.
        /// </summary>
        public static string GetMicroinvertersTitleString(int totalMIs, int totalACBs, int totalNSRs)
        {
            string title = string.Empty;

            // Each part appears only when its count is positive.
            if (totalMIs > 0)
            {
                // how many microinverters are connected to envoy
                title = GetLocalizedString("EnvoyReportMicroinvertersCount").Replace("#{microinverter_count}", totalMIs.ToString());
            }

            if (totalACBs > 0)
            {
                if (totalMIs > 0)
                {
                    title += "<br>";
                }

                title += GetLocalizedString("EnvoyReportACBatteriesCount").Replace("#{acBatteryCount}", totalACBs.ToString());
            }

            // The relay line gets a leading break when either earlier part was written.
            if (totalNSRs > 0)
            {
                if (totalMIs > 0 || totalACBs > 0)
                {
                    title += "<br>";
                }

                title += GetLocalizedString("EnvoyReportRelaysCount").Replace("#{nsrCount}", totalNSRs.ToString());
            }

            return title;
        }

        /// <summary>
        /// Builds the full HTML report: a title and date, system name, id, address and owner, the
        /// envoy and meter details, the agf_reports tariff, then device counts, pre-4.4 profile
        /// device lists and settings, and finally the agf_reports groups and settings. Any
        /// exception gives an empty string.
        /// </summary>
        public static string GenerateHTMLReport(JalnevelEnvoy envoy, JalnevelSystem system)
        {
            try
            {
                int totalInverters = 0;
                int totalACBatteries = 0;
                int totalNsrs = 0;
                List<ProfileReportInfoPre4_4> profilesInfoPre4_4 = new List<ProfileReportInfoPre4_4>();
                ProfileReportInfo profileInfo = new ProfileReportInfo();

                EnvoyReport report = Utility.MakeEnvoyReportClassFromJson(envoy.Envoy_Report_Data);

                // These flags decide which data shapes are present; a report can carry the older
                // TPM groups, map-profile groups, a list of agf profiles, agf_reports, or several
                // of them.
                bool groupsExist = report.tpm_status_groups != null;
                bool tpmGroupsExistWithMap = report.map_profile != null && report.map_profile.tpm_status_groups != null;
                bool tpmProfileExists = report.tpm_profile != null;
                bool tpmProfileExistsWithMap = report.map_profile != null && report.map_profile.tpm_profile != null;
                bool agfProfilesExist = report.agf_profiles != null && report.agf_profiles.Count > 0;
                bool agfReportsExist = report.agf_reports != null;

                // A TPM profile counts as selected when it has a profile_id or a map_id; in the
                // map-profile form, the presence of tpm_profile is enough.
                bool selectedTpmAgfProfile = tpmProfileExists && (report.tpm_profile.profile_id != null || report.tpm_profile.map_id != null);
                bool selectedTpmAgfProfileWithMap = tpmProfileExistsWithMap;

                // Same tick-based date as the message body, shown without time-zone conversion.
                long ticks = Convert.ToInt64(report.report_date);
                DateTime reportDateTime = new DateTime(ticks);
                string dateTimeString = reportDateTime.ToShortDateString() + " " + reportDateTime.ToShortTimeString();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyReportView.GenerateHTMLReport(): reportDateTime: " + dateTimeString);
                StringBuilder htmlResponse = new StringBuilder();

                htmlResponse.Append("<html><body>");

                htmlResponse.Append("<strong>" + GetLocalizedString("EnvoyReportTitle") + "</strong><br/>");
                htmlResponse.Append(dateTimeString + "<br/>");

                // SYSTEM START
                if (system != null)
                {
                    // The system sections appear only for a linked system; each is tested
                    // separately.
                    htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportSystemName") + "</strong><br/>");
                    htmlResponse.Append(system.SystemName + "<br/>");
                }

                // get the system ID
                if (system != null && system.EnlightenSystemId != 0)
                {
                    // The id section appears only for a non-zero EnlightenSystemId.
                    string systemId = system.EnlightenSystemId.ToString();
                    htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportSystemId") + "</strong><br/>");
                    htmlResponse.Append(systemId + "<br/>");
                }

                // get the system address
                if (system != null)
                {
                    htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportSystemAddress") + "</strong><br/>");

                    // The country template is filled token by token; all #{break} tokens become
                    // "<br/>", so the address ends with a trailing break.
                    string address = GetAddressFormatString(system);

                    address = address.Replace("#{street1}", system.Street_1);
                    address = address.Replace("#{street2}", system.Street_2);
                    address = address.Replace("#{city}", system.City_Town);
                    // State and country are passed through GetLocalizedString, so stored codes are
                    // shown as their localized names.
                    address = address.Replace("#{state}", GetLocalizedString(system.State));
                    address = address.Replace("#{postorzip}", system.Postal_Code);
                    address = address.Replace("#{country}", GetLocalizedString(system.Country));
                    address = address.Replace("#{break}", "<br/>");

                    htmlResponse.Append(address);
                }

                // if we have an Enlighten System ID, display system owner
                if (system != null && system.EnlightenSystemId != 0 && system.ThirdPartyOwned && system.OwnerUserId != 0)
                {
                    // get the system owner information from the database
                    JalnevelUser user = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.OwnerUserId);

                    // The owner's email is shown only when the user record, looked up by
                    // OwnerUserId, also has a non-zero EnlightenUserId and is marked third party.
                    if (user.EnlightenUserId != 0 && user.IsThirdParty)
                    {
                        htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportSystemOwner") + "</strong><br/>");
                        htmlResponse.Append(user.Email + "<br/>");
                    }
                }
                // SYSTEM END

                // ENVOY START
                htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportEnvoy") + "</strong><br/>");
                // The serial and version come from the parsed report, not from the envoy object.
                htmlResponse.Append(GetLocalizedString("EnvoyReportSerialNumber") + report.serial + "<br/>");
                htmlResponse.Append(GetLocalizedString("EnvoyReportSoftwareVersion") + report.sw_version + "<br/>");

                if (!string.IsNullOrEmpty(report.connection_type))
                {
                    htmlResponse.Append(GetLocalizedString("EnvoyReportConnectionType") + report.connection_type + "<br/>");
                }

                // The last-report date is shown only when present and valid, in local time.
                if (report.last_report_date != null)
                {
                    DateTime lastReportDate = DateTimeFromUtcMilliseconds(report.last_report_date, out bool validLastReportDate);
                    if (validLastReportDate)
                    {
                        string dateTimeString2 = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                        htmlResponse.Append(GetLocalizedString("EnvoyReportLastReportToEnlighten") + dateTimeString2 + "<br/>");
                    }
                }

                // The metered/not-metered type line is written only for S-based envoys, with
                // wording chosen by envoy model.
                if (envoy.IsEnvoySBased())
                {
                    string meterStatus;

                    // meter_info's has_meter is read first, and then any meters object overrides
                    // it, counting a production or consumption meter as present.
                    bool has_consumption_meter = false;
                    if (report.meter_info != null)
                    {
                        has_consumption_meter = report.meter_info.has_meter;
                    }
                    if (report.meters != null)
                    {
                        has_consumption_meter = (report.meters.production != null || report.meters.consumption != null);
                    }

                    if (envoy.IsEnvoyIQ())
                    {
                        if (has_consumption_meter)
                        {
                            meterStatus = GetLocalizedString("EnvoyIQMetered");
                        }
                        else
                        {
                            meterStatus = GetLocalizedString("EnvoyIQNotMetered");
                        }
                    }
                    else
                    {
                        if (has_consumption_meter)
                        {
                            meterStatus = GetLocalizedString("EnvoySMetered");
                        }
                        else
                        {
                            meterStatus = GetLocalizedString("EnvoySNotMetered");
                        }
                    }
                    htmlResponse.Append(GetLocalizedString("EnvoyReportType") + meterStatus + "<br/>");
                }

                // The meter_info and meters sections are independent, so a report that carries
                // both prints both production headings.
                if (report.meter_info != null && report.meter_info.has_meter)
                {
                    htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportProductionMeter") + "</strong><br/>");
                    if (report.meter_info.meter_enabled)
                    {
                        htmlResponse.Append(report.meter_info.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "<br/>");
                        htmlResponse.Append(GetLocalizedString("EnvoyReportStatus") + report.meter_info.metering_status + "<br/>");
                    }
                    else
                    {
                        htmlResponse.Append(GetLocalizedString("EnvoyReportDisabled") + "<br/>");
                    }
                }               

                // Each meter counts as enabled only when its state is exactly "enabled";
                // otherwise, including a null or empty state, it shows the disabled text.
                if (report.meters != null)
                {
                    if (report.meters.production != null)
                    {
                        htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportProductionMeter") + "</strong><br/>");
                        if (!string.IsNullOrEmpty(report.meters.production.state) && report.meters.production.state.Equals("enabled"))
                        {
                            htmlResponse.Append(report.meters.production.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "<br/>");
                            htmlResponse.Append(GetLocalizedString("EnvoyReportStatus") + report.meters.production.metering_status + "<br/>");
                        }
                        else
                        {
                            htmlResponse.Append(GetLocalizedString("EnvoyReportDisabled") + "<br/>");
                        }
                    }
                    if (report.meters.consumption != null)
                    {
                        htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportConsumptionMeter") + "</strong><br/>");
                        if (!string.IsNullOrEmpty(report.meters.consumption.state) && report.meters.consumption.state.Equals("enabled"))
                        {
                            htmlResponse.Append(report.meters.consumption.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "<br/>");
                            htmlResponse.Append(GetLocalizedString("EnvoyReportStatus") + report.meters.consumption.metering_status + "<br/>");
                        }
                        else
                        {
                            htmlResponse.Append(GetLocalizedString("EnvoyReportDisabled") + "<br/>");
                        }
                    }
                }

                // ENVOY END

                if (agfReportsExist)
                {
                    // retrieve profile information
                    profileInfo = makeReportForAgfProfile(report.envoy_type, report.agf_reports, report.microinverters, report.ac_batteries, report.nsrs, envoy);
                    // The agf_reports totals are taken first; the TPM and pre-4.4 profile counts
                    // below are added to totalInverters.
                    totalInverters = profileInfo.totalInverters;
                    totalACBatteries = profileInfo.totalACBatteries;
                    totalNsrs = profileInfo.totalNsrs;

                    // The tariff section needs at least one AC battery and a non-empty structure;
                    // the peak start line is optional within it.
                    if (totalACBatteries > 0 && !string.IsNullOrEmpty(report.tariff_rate_structure))
                    {
                        htmlResponse.Append("<br/><strong>" + GetLocalizedString("EnvoyReportTariffRateStructure") + "</strong><br/>");
                        htmlResponse.Append(report.tariff_rate_structure + "<br/>");
                        if (!string.IsNullOrEmpty(report.peak_start_time))
                        {
                            htmlResponse.Append(GetLocalizedString("EnvoyReportPeakStartTime") + report.peak_start_time + "<br/>");
                        }
                    }
                }

                // MICROS START ----

                htmlResponse.Append("<br/><hr/>");

                // Report Groups are usually made up of one profile,  but could have more than one profile in the group.  If there is more than one profile in a single group,  we display 
                // microinverters for each profile that was in the Report group
                int profileIndex = 1;
                // Only one TPM source is used: the top-level tpm_status_groups when present,
                // otherwise the map-profile copy.
                if (groupsExist || tpmGroupsExistWithMap)
                {
                    bool selectedTpm_selectedAGF = false;
                    string mainProfileName = string.Empty;
                    string specName = string.Empty;

                    Dictionary<string, List<DeviceInfo>> tpm_status_groups = null;
                    List<Parameter> tpm_parameters = null;

                    // The profile name is filled only when a profile is selected; otherwise it
                    // stays empty and titles show just the index.
                    if (groupsExist)
                    {
                        selectedTpm_selectedAGF = selectedTpmAgfProfile;

                        if (selectedTpm_selectedAGF)
                        {
                            mainProfileName = report.tpm_profile.translated_name;
                        }
                        // The spec name may be null when tpm_profile is missing, which
                        // makeReportForTpmProfile treats as no spec.
                        specName = report.tpm_profile?.translated_spec_name;
                        tpm_status_groups = report.tpm_status_groups;
                        tpm_parameters = report.tpm_parameters;
                    }
                    else
                    {
                        selectedTpm_selectedAGF = selectedTpmAgfProfileWithMap;

                        if(selectedTpm_selectedAGF)
                        {
                            mainProfileName = report.map_profile.tpm_profile.translated_name;
                        }
                        specName = string.Empty;    // we no longer report the registration specification
                        tpm_status_groups = report.map_profile.tpm_status_groups;
                        tpm_parameters = report.map_profile.tpm_parameters;
                    }

                    // The post-increment gives the TPM profile index 1 and moves the counter on
                    // for the agf profiles that follow.
                    ProfileReportInfoPre4_4 profileReportInfoTpm = makeReportForTpmProfile(selectedTpm_selectedAGF, mainProfileName, specName, tpm_status_groups, tpm_parameters, report.envoy_type, profileIndex++, envoy);
                    totalInverters += profileReportInfoTpm.totalInverters;
                    profilesInfoPre4_4.Add(profileReportInfoTpm);
                }

                // Profiles is a list of profiles selected from Map Profile
                if (agfProfilesExist)
                {
                    // Each agf profile gets the next index in list order.
                    foreach (var agfProfile in report.agf_profiles)
                    {
                        ProfileReportInfoPre4_4 profileReportInfoAgf = makeReportForAgfProfilePre4_4(agfProfile, profileIndex++, envoy);
                        totalInverters += profileReportInfoAgf.totalInverters;
                        profilesInfoPre4_4.Add(profileReportInfoAgf);
                    }
                }

                // this is the microinverter title (how many microinverters, etc.)
                htmlResponse.Append("<strong>" + GetMicroinvertersTitleString(totalInverters, totalACBatteries, totalNsrs) + "</strong><br/><hr/>");

                // this is where we generate the profile microinverters strings
                bool multipleProfiles = profilesInfoPre4_4.Count > 1;
                // Index text is needed only when there is more than one pre-4.4 profile; otherwise
                // a single space replaces the token.
                foreach (ProfileReportInfoPre4_4 profileReportInfo in profilesInfoPre4_4)
                {
                    if (multipleProfiles)
                    {
                        // StringBuilder.Replace edits the builder in place, so after this call
                        // microsString holds the final text; with two profiles, profile 2's token
                        // becomes " (2) ".
                        htmlResponse.Append(profileReportInfo.microsString.Replace("#{index}", " (" + profileReportInfo.index.ToString() + ") "));
                    }
                    else
                    {
                        htmlResponse.Append(profileReportInfo.microsString.Replace("#{index}", " "));
                    }
                }

                // this is where we generate the profile settings strings
                foreach (ProfileReportInfoPre4_4 profileReportInfo in profilesInfoPre4_4)
                {
                    if (multipleProfiles)
                    {
                        htmlResponse.Append(profileReportInfo.settingsString.Replace("#{index}", " (" + profileReportInfo.index.ToString() + ") "));
                    }
                    else
                    {
                        htmlResponse.Append(profileReportInfo.settingsString.Replace("#{index}", " "));
                    }
                }

                // MICROS END ----

                // GROUP PROFILE START ----
                if (agfReportsExist)
                {
                    // display microinverters by status
                    htmlResponse.Append(profileInfo.microsString);

                    // display profile settings
                    foreach (var profileSettings in profileInfo.profileSettings)
                    {
                        // Settings types with no accepted parameters are skipped, even when their
                        // device group exists.
                        if (profileSettings.Value.parameterCount > 0)
                        {
                            htmlResponse.Append(profileSettings.Value.settingsString);
                        }
                    }
                }
                // GROUP PROFILE END ----

                // add jalnevel link
                htmlResponse.Append("<a href='http://www.vendor.example'>Jalnevel Energy Inc.</a><br/>");

                htmlResponse.Append("</body></html>");
                return htmlResponse.ToString();
            }
            catch (Exception e)
            {
                // Any failure gives an empty report, and the error is only logged.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GenerateHTMLReport Exception message = " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Copies the serial of each device in list order; duplicates are kept.
        /// </summary>
        public static List<string> GetSerialNumbers(List<DeviceInfo> statusGroups)
        {
            List<string> serialNumbers = new List<string>();

            foreach (var device in statusGroups)
            {
                serialNumbers.Add(device.serial);
            }

            return serialNumbers;
        }
        /// <summary>
        /// Sets the given layout's padding to left 5, top 20, right 5, bottom 0; any exception is
        /// logged and ignored.
        /// </summary>
        void SetUIAlignments(StackLayout StackLayout)
        {
            try
            {
                // set the layout padding for the PDS
                StackLayout.Padding = new Xamarin.Forms.Thickness(5, 20, 5, 0);
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetUIAlignments Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Returning true stops the default back navigation; Done does the pop itself so that its
        /// reconnect prompts can follow.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Done();
            return true;
        }

        /// <summary>
        /// Draws the PDF report into doc and returns it. It gathers the same profile data as the
        /// HTML path, then draws a title and date, the system block, and tables for the envoy,
        /// meters and connection, followed by the device tables per profile and per agf group and
        /// the settings blocks, and ends with a footer. It relies on the shared currentPage and
        /// currentY cursor and may add pages at any step.
        /// </summary>
        public PdfFixedDocument GeneratePdfReport(JalnevelEnvoy envoy, JalnevelSystem system)
        {
            // The report is parsed again here, independently of GenerateHTMLReport.
            EnvoyReport report = Utility.MakeEnvoyReportClassFromJson(envoy.Envoy_Report_Data);

            long ticks = Convert.ToInt64(report.report_date);
            DateTime reportDateTime = new DateTime(ticks);
            string dateTimeString = reportDateTime.ToShortDateString() + " " + reportDateTime.ToShortTimeString();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyReportView.GeneratePdfReport(): reportDateTime: " + dateTimeString);

            int totalInverters = 0;
            int totalACBatteries = 0;
            int totalNsrs = 0;
            List<ProfileReportInfoPre4_4> profilesInfoPre4_4 = new List<ProfileReportInfoPre4_4>();
            ProfileReportInfo profileInfo = new ProfileReportInfo();

            bool groupsExist = report.tpm_status_groups != null;
            bool tpmGroupsExistWithMap = report.map_profile != null && report.map_profile.tpm_status_groups != null;
            bool tpmProfileExists = report.tpm_profile != null;
            bool tpmProfileExistsWithMap = report.map_profile != null && report.map_profile.tpm_profile != null;
            bool agfProfilesExist = report.agf_profiles != null && report.agf_profiles.Count > 0;
            bool agfReportsExist = report.agf_reports != null;

            bool selectedTpmAgfProfile = tpmProfileExists && (report.tpm_profile.profile_id != null || report.tpm_profile.map_id != null);
            bool selectedTpmAgfProfileWithMap = tpmProfileExistsWithMap;

            // MICROS START ----

            int profileIndex = 1;
            // TPM source selection matches the HTML path; here the map-profile case always uses an
            // empty spec name.
            if (groupsExist || tpmGroupsExistWithMap)
            {
                bool selectedTpm_selectedAGF = false;
                string mainProfileName = string.Empty;
                string specName = string.Empty;

                Dictionary<string, List<DeviceInfo>> tpm_status_groups = null;
                List<Parameter> tpm_parameters = null;

                if (groupsExist)
                {
                    selectedTpm_selectedAGF = selectedTpmAgfProfile;

                    if (selectedTpm_selectedAGF)
                    {
                        mainProfileName = report.tpm_profile.translated_name;
                    }
                    specName = report.tpm_profile?.translated_spec_name;
                    tpm_status_groups = report.tpm_status_groups;
                    tpm_parameters = report.tpm_parameters;
                }
                else
                {
                    selectedTpm_selectedAGF = selectedTpmAgfProfileWithMap;

                    if (selectedTpm_selectedAGF)
                    {
                        mainProfileName = report.map_profile.tpm_profile.translated_name;
                    }
                    specName = string.Empty;
                    tpm_status_groups = report.map_profile.tpm_status_groups;
                    tpm_parameters = report.map_profile.tpm_parameters;
                }

                // The profile index starts at 1 and increases across the TPM and agf profiles, as
                // in the HTML report.
                ProfileReportInfoPre4_4 profileReportInfoPre4_4 = makeReportForTpmProfile(selectedTpm_selectedAGF, mainProfileName, specName, tpm_status_groups, tpm_parameters, report.envoy_type, profileIndex++, envoy);
                totalInverters += profileReportInfoPre4_4.totalInverters;
                profilesInfoPre4_4.Add(profileReportInfoPre4_4);
            }

            // Profiles is a list of profiles selected from Map Profile
            if (agfProfilesExist)
            {
                foreach (var agfProfile in report.agf_profiles)
                {
                    ProfileReportInfoPre4_4 profileReportInfoPre4_4 = makeReportForAgfProfilePre4_4(agfProfile, profileIndex++, envoy);
                    totalInverters += profileReportInfoPre4_4.totalInverters;
                    profilesInfoPre4_4.Add(profileReportInfoPre4_4);
                }
            }

            // These are assignments, so when agf_reports exists its totals replace the pre-4.4
            // inverter sum in the PDF count line.
            if (agfReportsExist)
            {
                // retrieve profile information
                profileInfo = makeReportForAgfProfile(report.envoy_type, report.agf_reports, report.microinverters, report.ac_batteries, report.nsrs, envoy);
                totalInverters = profileInfo.totalInverters;
                totalACBatteries = profileInfo.totalACBatteries;
                totalNsrs = profileInfo.totalNsrs;
            }

            // this is where we generate the "general" settings strings
            // set up the generic settings
            double headerSpacing = 30.0;
            // Fixed vertical and horizontal spacings; tableSpacing also serves as the left indent
            // added to marginLeft for almost every drawn item.
            double headingSpacing = 20.0;
            double tableSpacing = 10.0;
            double tableHeadRowSpacing = 5.0;
            double textSpacing = 5.0;
            double tableSpacingWithTopOffset = 15.0;

            // Settings tables use a 300-wide first column for row labels and 100 for each value
            // column.
            List<double> environmentTableColumnWidths = new List<double>() { 300, 100, 100, 100 };
            // Device and envoy tables use the first N widths for N headings, so three columns span
            // 145 + 145 + 135 = 425 units.
            List<double> tableColumnWidths = new List<double>() { 145, 145, 135, 135 };
            // The row heights start at 12; only the top value grows, and it doubles when a meter
            // cell holds two lines.
            double rowHeightGeneric = extraSmallHeight;
            double rowHeightGenericTop = rowHeightGeneric;
            double rowHeightGenericMid = rowHeightGeneric;
            double rowHeightGenericBottom = rowHeightGeneric;
            // Each device table has three columns: serial, last report, and a third column that
            // depends on the group (power, device type, relay position or state of charge).
            List<string> microinverterHeadingItems = new List<string> { GetLocalizedString("SerialNumber"), GetLocalizedString("EnvoyReportLastReportNoColon"), GetLocalizedString("PowerOutput") };
            List<string> tpmHeadingItems = new List<string> { GetLocalizedString("SerialNumber"), GetLocalizedString("EnvoyReportLastReportNoColon"), GetLocalizedString("DeviceType") };
            List<string> nsrHeadingItems = new List<string> { GetLocalizedString("SerialNumber"), GetLocalizedString("EnvoyReportLastReportNoColon"), GetLocalizedString("Position") };
            List<string> acBatteryHeadingItems = new List<string> { GetLocalizedString("SerialNumber"), GetLocalizedString("EnvoyReportLastReportNoColon"), GetLocalizedString("StateOfCharge") };


            List<string> envoyHeadings = new List<string>() { GetLocalizedString("SerialNumber"), GetLocalizedString("EnvoyReportSoftwareVersionNoColon") };

            List<List<string>> envoyRows = new List<List<string>>();
            // The envoy table always has exactly one row; columns are added to it together with
            // their headings below.
            envoyRows.Add(new List<string>() { envoy.Serial_Number, report.sw_version });

            if (envoy.IsEnvoySBased())
            {
                string meterStatus;

                bool has_consumption_meter = false;
                if (report.meter_info != null)
                {
                    has_consumption_meter = report.meter_info.has_meter;
                }
                if (report.meters != null)
                {
                    has_consumption_meter = (report.meters.production != null || report.meters.consumption != null);
                }

                if (envoy.IsEnvoyIQ())
                {
                    if (has_consumption_meter)
                    {
                        meterStatus = GetLocalizedString("EnvoyIQMetered");
                    }
                    else
                    {
                        meterStatus = GetLocalizedString("EnvoyIQNotMetered");
                    }
                }
                else
                {
                    if (has_consumption_meter)
                    {
                        meterStatus = GetLocalizedString("EnvoySMetered");
                    }
                    else
                    {
                        meterStatus = GetLocalizedString("EnvoySNotMetered");
                    }
                }
                // Headings and row cells are appended in step, so each heading stays aligned with
                // its cell.
                envoyHeadings.Add(GetLocalizedString("EnvoyReportTypeSansColon"));
                envoyRows[0].Add(meterStatus);
            }

            // A production meter from meter_info adds a fourth column, whose two-line value uses
            // "\n" instead of "<br/>".
            if (report.meter_info != null && report.meter_info.has_meter)
            {
                string meterString;
                if (report.meter_info.meter_enabled)
                {
                    meterString = report.meter_info.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "\n";
                    meterString += GetLocalizedString("EnvoyReportStatus") + report.meter_info.metering_status;
                    // The doubled height applies to the envoy table, to the connection table that
                    // also uses rowHeightGenericTop? no, to the settings tables, which are drawn
                    // with rowHeightGenericTop as their row height.
                    rowHeightGenericTop *= 2.0;
                }
                else
                {
                    meterString = GetLocalizedString("EnvoyReportDisabled");
                }
                envoyHeadings.Add(GetLocalizedString("EnvoyReportProductionMeter"));
                envoyRows[0].Add(meterString);
            }

            // The meter table starts with a single empty row and is drawn only when some heading
            // was added.
            List<string> meterProductionConsumptionHeadings = new List<string>();
            List<List<string>> meterProductionConsumptionRows = new List<List<string>>() { new List<string>() { } };
            // Unlike the HTML report, the meters and tariff table is built only for S-based
            // envoys.
            if (envoy.IsEnvoySBased() && report.meters != null)
            {
                if (report.meters.production != null)
                {
                    string meterString = string.Empty;

                    if (!string.IsNullOrEmpty(report.meters.production.state) && report.meters.production.state.Equals("enabled"))
                    {
                        meterString = report.meters.production.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "\n";
                        meterString += GetLocalizedString("EnvoyReportStatus") + report.meters.production.metering_status;
                    }
                    else
                    {
                        meterString = GetLocalizedString("EnvoyReportDisabled");
                    }

                    meterProductionConsumptionHeadings.Add(GetLocalizedString("EnvoyReportProductionMeter"));
                    meterProductionConsumptionRows[0].Add(meterString);
                }
                if (report.meters.consumption != null)
                {
                    string meterString = string.Empty;
                    if (!string.IsNullOrEmpty(report.meters.consumption.state) && report.meters.consumption.state.Equals("enabled"))
                    {
                        meterString = report.meters.consumption.lifetime_energy + " " + GetLocalizedString("EnvoyReportLifetimeEnergy") + "\n";
                        meterString += GetLocalizedString("EnvoyReportStatus") + report.meters.consumption.metering_status;
                    }
                    else
                    {
                        meterString = GetLocalizedString("EnvoyReportDisabled");
                    }

                    meterProductionConsumptionHeadings.Add(GetLocalizedString("EnvoyReportConsumptionMeter"));
                    meterProductionConsumptionRows[0].Add(meterString);
                }
                // The tariff cell holds the structure on one line and an optional peak start time
                // on the next.
                if (totalACBatteries > 0 && !string.IsNullOrEmpty(report.tariff_rate_structure))
                {
                    string tsrString = report.tariff_rate_structure + "\n";
                    if (!string.IsNullOrEmpty(report.peak_start_time))
                    {
                        tsrString += GetLocalizedString("EnvoyReportPeakStartTime") + report.peak_start_time;
                    }

                    meterProductionConsumptionHeadings.Add(GetLocalizedString("EnvoyReportTariffRateStructure"));
                    meterProductionConsumptionRows[0].Add(tsrString);
                }
            }

            // The connection table is drawn only when a connection type or a valid last-report
            // date exists.
            List<string> connectionHeadings = new List<string>();
            List<List<string>> connectionRows = new List<List<string>>() { new List<string>() { } };

            if (!string.IsNullOrEmpty(report.connection_type))
            {
                connectionHeadings.Add(GetLocalizedString("EnvoyReportConnectionTypeNoColon"));
                connectionRows[0].Add(report.connection_type);
            }

            if (report.last_report_date != null)
            {
                DateTime lastReportDate = DateTimeFromUtcMilliseconds(report.last_report_date, out bool validLastReportDate);
                if (validLastReportDate)
                {
                    string dateTimeString2 = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                    connectionHeadings.Add(GetLocalizedString("EnvoyReportLastReportToEnlightenNoColon"));
                    connectionRows[0].Add(dateTimeString2);
                }
            }



            // set up the microinverters settings
            List<Xfinium.Pdf.Graphics.PdfStringHorizontalAlign> microinverterTableColumnAlignment = new List<PdfStringHorizontalAlign>() { PdfStringHorizontalAlign.Left,
                                                                                                                                              PdfStringHorizontalAlign.Left,
                                                                                                                                              PdfStringHorizontalAlign.Left,
                                                                                                                                              PdfStringHorizontalAlign.Left};

            // Device tables right-align the third column (watts and similar values); the
            // four-entry list is used for the envoy and settings tables.
            List<Xfinium.Pdf.Graphics.PdfStringHorizontalAlign> composedDeviceColumnAlignment = new List<PdfStringHorizontalAlign>() { PdfStringHorizontalAlign.Left,
                                                                                                                                        PdfStringHorizontalAlign.Left,
                                                                                                                                        PdfStringHorizontalAlign.Right};


            // Table headings are 10-point bold and table cells 10-point regular; the other fonts
            // are for titles and free text.
            PdfStandardFont environmentHeadingFont = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, 10);
            PdfStandardFont environmentRowFont = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);

            // Generate a new pdf doc
            doc = new PdfFixedDocument();
            // A fresh document replaces the doc field, and its first page becomes the drawing
            // target.
            currentPage = doc.Pages.Add();

            // Track the Y coordinate of content we add to the page
            currentY = marginTop;

            // Generate the default shared objects
            PdfBrush brush = new PdfBrush();
            PdfStandardFont standardFontMediumBold = new PdfStandardFont(PdfStandardFontFace.Helvetica, 20);
            PdfStandardFont standardFontSmallMediumBold = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, smallHeight);
            PdfStandardFont standardFontSmallBold = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, extraSmallHeight);
            PdfStandardFont standardFontSmall = new PdfStandardFont(PdfStandardFontFace.Helvetica, extraSmallHeight);
            PdfStandardFont standardFontRegular = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);
            // used for the rows
            PdfStringAppearanceOptions appearance = new PdfStringAppearanceOptions();
            // appearance and layout are reused for the date and for both footer lines.
            appearance.Brush = brush;
            appearance.Font = standardFontSmall;
            PdfStringLayoutOptions layout = new PdfStringLayoutOptions();
            layout.HorizontalAlign = PdfStringHorizontalAlign.Left;

            // Draw the title
            currentPage.Graphics.DrawString(GetLocalizedString("EnvoyReportTitle"), standardFontMediumBold, brush, marginLeft, currentY);

            // Draw the date
            // right justified layout for the date
            layout.HorizontalAlign = PdfStringHorizontalAlign.Right;
            // The date is right-aligned inside a box spanning the page width minus both side
            // margins, on the same Y as the title.
            layout.Width = currentPage.Width - (marginLeft * 2);
            layout.X = marginLeft;
            layout.Y = currentY;
            currentPage.Graphics.DrawString(dateTimeString, appearance, layout);
            // The rule is drawn 30 units below the title line, with 20 more before the next
            // content.
            currentY += headerSpacing;

            // draw a horizontal rule
            DrawLine(doc, currentY);
            currentY += headingSpacing;

            // System info
            if (system != null)
            {
                // The system block starts without a page check because it is always on the first
                // page, just below the header.
                currentPage.Graphics.DrawString(system.SystemName, standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                currentY += mediumBoldHeight;
                currentPage.Graphics.DrawString(system.Street_1, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                currentY += smallBoldHeight;
                if (!string.IsNullOrEmpty(system.Street_2))
                {
                    currentPage.Graphics.DrawString(system.Street_2, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                    currentY += smallBoldHeight;
                }
                // SystemAddressLastLine is used as stored here, whereas the HTML report builds the
                // address from the country template.
                currentPage.Graphics.DrawString(system.SystemAddressLastLine, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                currentY += smallBoldHeight;
                currentPage.Graphics.DrawString(system.Country, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                currentY += smallBoldHeight;

                // get the system ID
                if (system != null && system.EnlightenSystemId != 0)
                {
                    // The id line, and the owner line when one applies, sit 20 units below the
                    // address.
                    currentY += headingSpacing;
                    // get the system ID
                    string systemIdString = GetLocalizedString("EnvoyReportSystemIdWithColon") + system.EnlightenSystemId.ToString();
                    currentPage.Graphics.DrawString(systemIdString, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                    currentY += smallBoldHeight;

                    // if we have an Enlighten System ID, display system owner
                    if (system.ThirdPartyOwned && system.OwnerUserId != 0)
                    {
                        // get the system owner information from the database
                        JalnevelUser user = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.OwnerUserId);

                        // Owner rules match the HTML report: the user record must also be third
                        // party with a non-zero id.
                        if (user.EnlightenUserId != 0 && user.IsThirdParty)
                        {
                            string systemOwner = GetLocalizedString("EnvoyReportSystemOwnerWithColon") + user.Email;
                            currentPage.Graphics.DrawString(systemOwner, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                            currentY += smallBoldHeight;
                        }
                    }
                }

                // A rule always closes the system block; without a system the envoy section
                // follows the header rule directly.
                currentY += headingSpacing;
                DrawLine(doc, currentY);
                currentY += headingSpacing;
            }


            // Second section header         
            currentPage.Graphics.DrawString(GetLocalizedString("Envoy"), standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);

            // The envoy table begins below the section title, which takes mediumBoldHeight plus 5.
            currentY += mediumBoldHeight + tableHeadRowSpacing;

            // DrawTable moves the shared cursor and returns it; each table gets only as many
            // widths as it has headings.
            currentY = DrawTable(marginTop, marginBottom, marginLeft + tableSpacing, envoyHeadings, rowHeightGeneric, envoyRows, tableColumnWidths.Take(envoyHeadings.Count).ToList(), rowHeightGenericTop, microinverterTableColumnAlignment, environmentHeadingFont, environmentRowFont);

            // The extra tables are drawn only when they have headings, each offset 15 units below
            // the previous one.
            if (meterProductionConsumptionHeadings.Count > 0)
            {
                currentY += tableSpacingWithTopOffset;
                currentY = DrawTable(marginTop, marginBottom, marginLeft + tableSpacing, meterProductionConsumptionHeadings, rowHeightGeneric, meterProductionConsumptionRows, tableColumnWidths.Take(meterProductionConsumptionHeadings.Count).ToList(), rowHeightGenericMid, microinverterTableColumnAlignment, environmentHeadingFont, environmentRowFont);
            }

            if (connectionHeadings.Count > 0)
            {
                currentY += tableSpacingWithTopOffset;
                currentY = DrawTable(marginTop, marginBottom, marginLeft + tableSpacing, connectionHeadings, rowHeightGeneric, connectionRows, tableColumnWidths.Take(connectionHeadings.Count).ToList(), rowHeightGenericBottom, microinverterTableColumnAlignment, environmentHeadingFont, environmentRowFont);
            }

            // This keeps currentPage on the document's last page, where DrawTable may have moved
            // drawing.
            currentPage = doc.Pages[doc.Pages.Count - 1];


            currentY += headingSpacing;
            DrawLine(doc, currentY);
            currentY += headingSpacing;

            // The HTML "<br>" joins become " | " so the counts fit on one PDF line.
            string microsString = GetMicroinvertersTitleString(totalInverters, totalACBatteries, totalNsrs).Replace("<br>", " | ");
            currentPage.Graphics.DrawString(microsString, standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
            currentY += mediumBoldHeight;

            bool multipleProfiles = profilesInfoPre4_4.Count > 1;
            // Every titled group of every pre-4.4 profile gets a title and a table, in index
            // order.
            foreach (ProfileReportInfoPre4_4 profileReportInfo in profilesInfoPre4_4)
            {
                foreach (ProfileInfoPre4_4 profileInfo2 in profileReportInfo.profiles)
                {
                    // Only the title line is checked here; DrawTable makes its own check before
                    // the heading and first row.
                    if ((currentY + smallHeight + textSpacing) >= (currentPage.Height - marginBottom))
                    {
                        currentPage.Graphics.CompressAndClose();
                        currentPage = doc.Pages.Add();

                        // Reset the Y coordinate to the top
                        currentY = marginTop;
                    }

                    // check if this profile has multiple groups
                    if (multipleProfiles)
                    {
                        // With several profiles the token becomes the bare number, e.g. "2"; a
                        // single profile drops it. The title is changed in the object itself.
                        profileInfo2.profileTitle = profileInfo2.profileTitle.Replace("#{index}", profileReportInfo.index.ToString());
                    }
                    else
                    {
                        profileInfo2.profileTitle = profileInfo2.profileTitle.Replace("#{index}", "");
                    }

                    // Section header - profile title
                    //check for #{br}
                    if (profileInfo2.profileTitle.Contains("#{br}"))
                    {
                        // A title containing #{br} is drawn as its first two pieces on separate
                        // lines; empty pieces are removed by the split.
                        string[] replacement = { "#{br}" };
                        string[] profileStrings = profileInfo2.profileTitle.Split(replacement, StringSplitOptions.RemoveEmptyEntries);
                        currentPage.Graphics.DrawString(profileStrings[0], standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                        currentY += smallBoldHeight;

                        currentPage.Graphics.DrawString(profileStrings[1], standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                        currentY += smallBoldHeight;
                    }
                    else
                    {
                        currentPage.Graphics.DrawString(profileInfo2.profileTitle, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                        currentY += smallBoldHeight;
                    }

                    // A 5-unit gap separates the title from its table.
                    currentY += textSpacing;

                    // Every pre-4.4 row shows watts in the third column, whatever the device type;
                    // the date cell is blank when the date is invalid.
                    List<List<string>> rows = new List<List<string>>();
                    foreach (var inverter in profileInfo2.inverterInfo)
                    {
                        DateTime lastReportDate = DateTimeFromUtcMilliseconds(inverter.lr_date, out bool validLastReportDate);
                        string dateTimeString2 = string.Empty;
                        if (validLastReportDate)
                        {
                            dateTimeString2 = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                        }

                        rows.Add(new List<string>() { inverter.serial, dateTimeString2, inverter.lr_watts.ToString() + " W" });
                    }

                    // These tables use 12 for both heading and row height; taller text still grows
                    // a row inside DrawTable.
                    currentY = DrawTable(marginTop, marginBottom, marginLeft + tableSpacing, microinverterHeadingItems, rowHeightGenericMid, rows, tableColumnWidths.Take(microinverterHeadingItems.Count).ToList(), rowHeightGenericMid, composedDeviceColumnAlignment, environmentHeadingFont, environmentRowFont);


                    // 20 units follow each table, before the next title.
                    currentPage = doc.Pages[doc.Pages.Count - 1];
                    currentY += headingSpacing;
                }
            }

            // AGF REPORT DETAILS
            if (agfReportsExist)
            {
                // Buckets are drawn in enum order, the same order as the HTML report.
                foreach (var statusGroupType in Enum.GetValues(typeof(DeviceGroupType)))
                {
                    if(profileInfo.deviceGroups[(DeviceGroupType)statusGroupType].Count > 0)
                    {
                        // we need more space for ACBattery
                        double currentInverterRowHeightRows = rowHeightGeneric;
                        // Battery rows start twice as tall, since their middle cell holds a date
                        // line and a power line.
                        if((DeviceGroupType)statusGroupType == DeviceGroupType.FactorySetACBatteryGroupType || (DeviceGroupType)statusGroupType == DeviceGroupType.SetACBatteryGroupType)
                        {
                            currentInverterRowHeightRows = rowHeightGeneric * 2;
                        }

                        // not-set devices get all columns left aligned
                        List<PdfStringHorizontalAlign> currentInverterTableColumnAlignment = composedDeviceColumnAlignment;
                        // The not-set bucket shows a device-type text in its third column, so all
                        // three columns are left-aligned there.
                        if ((DeviceGroupType)statusGroupType == DeviceGroupType.NotSetDeviceGroupType)
                        {
                            currentInverterTableColumnAlignment = new List<PdfStringHorizontalAlign>() { PdfStringHorizontalAlign.Left,
                                                                                                         PdfStringHorizontalAlign.Left,
                                                                                                         PdfStringHorizontalAlign.Left};
                        }

                        // check that we have room on the page for the group title and microinverters
                        if ((currentY + smallHeight + textSpacing) >= (currentPage.Height - marginBottom))
                        {
                            // The page break happens before the group title, so a title does not
                            // end up alone on the previous page.
                            currentPage.Graphics.CompressAndClose();
                            currentPage = doc.Pages.Add();

                            // Reset the Y coordinate to the top
                            currentY = marginTop;
                        }

                        // The title is built again from the sorted bucket, keeping #{br} so it can
                        // be split into two lines.
                        string groupTitle = GetGroupTitleForInverterGroup((DeviceGroupType)statusGroupType, report.agf_reports.profile_name, profileInfo.deviceGroups[(DeviceGroupType)statusGroupType].Count, envoy);
                        // Section header - profile title
                        //check for #{br}
                        if (groupTitle.Contains("#{br}"))
                        {
                            string[] replacement = { "#{br}" };
                            string[] profileStrings = groupTitle.Split(replacement, StringSplitOptions.RemoveEmptyEntries);
                            currentPage.Graphics.DrawString(profileStrings[0], standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                            currentY += smallBoldHeight;

                            currentPage.Graphics.DrawString(profileStrings[1], standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                            currentY += smallBoldHeight;
                        }
                        else
                        {
                            currentPage.Graphics.DrawString(groupTitle, standardFontSmall, brush, marginLeft + tableSpacing, currentY);
                            currentY += smallBoldHeight;
                        }

                        currentY += textSpacing;

                        // The heading set is picked per bucket: device type for not-set, state of
                        // charge for batteries, position for NSRs, and power for every other
                        // bucket.
                        List<string> headingItems = microinverterHeadingItems;
                        if ((DeviceGroupType)statusGroupType == DeviceGroupType.NotSetDeviceGroupType)
                        {
                            headingItems = tpmHeadingItems;
                        }
                        else if ((DeviceGroupType)statusGroupType == DeviceGroupType.SetACBatteryGroupType || (DeviceGroupType)statusGroupType == DeviceGroupType.FactorySetACBatteryGroupType)
                        {
                            headingItems = acBatteryHeadingItems;
                        }
                        else if ((DeviceGroupType)statusGroupType == DeviceGroupType.SetNSRGroupType || (DeviceGroupType)statusGroupType == DeviceGroupType.FactorySetNSRGroupType)
                        {
                            headingItems = nsrHeadingItems;
                        }

                        // The rows are built in the bucket's sorted order.
                        List<List<string>> rows = new List<List<string>>();
                        foreach (var inverter in profileInfo.deviceGroups[(DeviceGroupType)statusGroupType])
                        {

                            DateTime lastReportDate = DateTimeFromUtcMilliseconds(inverter.lr_date, out bool validLastReportDate);
                            string dateTimeString2 = string.Empty;
                            if (validLastReportDate)
                            {
                                dateTimeString2 = lastReportDate.ToLocalTime().ToShortDateString() + ", " + lastReportDate.ToLocalTime().ToShortTimeString();
                            }

                            if ((DeviceGroupType)statusGroupType == DeviceGroupType.NotSetDeviceGroupType)
                            {
                                string profileStatusForRow = string.Empty;

                                // Types without a case here, such as NSR or Unknown, get an empty
                                // third cell.
                                switch(inverter.local_type)
                                {
                                    case DeviceType.MSeriesInverter:
                                        profileStatusForRow = GetLocalizedString("EnvoyReportMSeriesInverter");
                                        break;
                                    case DeviceType.SSeriesInverter:
                                        if (envoy.IsEnvoyIQ())
                                        {
                                            profileStatusForRow = GetLocalizedString("EnvoyReportIQSeriesInverter");
                                        }
                                        else
                                        {
                                            profileStatusForRow = GetLocalizedString("EnvoyReportSSeriesInverter");
                                        }
                                        break;
                                    case DeviceType.ACBattery:
                                        profileStatusForRow = GetLocalizedString("EnvoyReportACBattery");
                                        break;
                                }
                                rows.Add(new List<string>() { inverter.serial, dateTimeString2, profileStatusForRow });
                            }
                            else if((DeviceGroupType)statusGroupType == DeviceGroupType.SetACBatteryGroupType || (DeviceGroupType)statusGroupType == DeviceGroupType.FactorySetACBatteryGroupType)
                            {
                                // The middle battery cell has the date (when valid) and the power
                                // direction on separate lines, following the sign rule used in
                                // GetDeviceString.
                                StringBuilder detailString = new StringBuilder();
                                if (validLastReportDate)
                                {
                                    detailString.Append(dateTimeString2 + "\n");
                                }

                                if (inverter.lr_watts == 0)
                                {
                                    detailString.Append(GetLocalizedString("EnvoyReportBatteryIdle"));
                                }
                                else if (inverter.lr_watts > 0)
                                {
                                    detailString.Append(GetLocalizedString("EnvoyReportBatteryDischarging") + " " + inverter.lr_watts.ToString() + " W");
                                }
                                else
                                {
                                    detailString.Append(GetLocalizedString("EnvoyReportBatteryCharging") + " " + Math.Abs(inverter.lr_watts).ToString() + " W");
                                }

                                // The no-title template is used because the column heading already
                                // names the value; missing charge shows "TBD".
                                string stateOfCharge = GetLocalizedString("EnvoyReportBatteryStateOfChargeNoTitle");
                                if (inverter.percent_charge != null)
                                {
                                    stateOfCharge = stateOfCharge.Replace("#{percentCharge}", inverter.percent_charge.ToString());
                                }
                                else
                                {
                                    stateOfCharge = stateOfCharge.Replace("#{percentCharge}", "TBD");
                                }
                                
                                rows.Add(new List<string>() { inverter.serial, detailString.ToString(), stateOfCharge });
                            }
                            else if ((DeviceGroupType)statusGroupType == DeviceGroupType.SetNSRGroupType || (DeviceGroupType)statusGroupType == DeviceGroupType.FactorySetNSRGroupType)
                            {
                                // NSR rows show the localized relay state, using the relay value
                                // as the key.
                                rows.Add(new List<string>() { inverter.serial, dateTimeString2, GetLocalizedString(inverter.relay) });
                            }
                            else
                            {
                                rows.Add(new List<string>() { inverter.serial, dateTimeString2, inverter.lr_watts.ToString() + " W" });
                            }
                        }

                        // The heading row uses the generic height; data rows use the bucket's
                        // height, and both still grow to fit their text.
                        currentY = DrawTable(marginTop, marginBottom, marginLeft + tableSpacing, headingItems, rowHeightGeneric, rows, tableColumnWidths.Take(headingItems.Count).ToList(), currentInverterRowHeightRows, currentInverterTableColumnAlignment, environmentHeadingFont, environmentRowFont);


                        currentPage = doc.Pages[doc.Pages.Count - 1];
                        currentY += headingSpacing;
                    }
                }
            }

            // One rule separates the device tables from the settings, whether or not any tables
            // were drawn.
            DrawLine(doc, currentY);
            currentY += headingSpacing;

            // SETTINGS
            foreach (var profileReportInfo in profilesInfoPre4_4)
            {
                // Only profiles with a settingTitle have settings: unselected TPM profiles are
                // skipped, while agf pre-4.4 profiles always have one.
                if (!string.IsNullOrEmpty(profileReportInfo.settingTitle))
                {
                    double settingsHeight = 0;
                    double titleHeight;
                    double endSpace;

                    foreach (KeyValuePair<string, List<string>> group in profileReportInfo.settingGroups)
                    {
                        // The estimate adds up lines before scaling: 10 parameters in 1 group give
                        // 10 × 12 + 1 × 18 + 18 = 156 units.
                        settingsHeight += group.Value.Count;
                    }
                    settingsHeight = settingsHeight * rowHeightGeneric;
                    titleHeight = profileReportInfo.settingGroups.Count * mediumBoldHeight;
                    endSpace = 18;

                    // If the whole settings block will not fit, it moves to a new page; once
                    // started it is drawn without further checks.
                    if ((currentY + settingsHeight + titleHeight + endSpace) >= (currentPage.Height - marginBottom))
                    {
                        currentPage.Graphics.CompressAndClose();
                        currentPage = doc.Pages.Add();

                        // Reset the Y coordinate to the top
                        currentY = marginTop;
                    }

                    // check if this profile has multiple groups
                    if (multipleProfiles)
                    {
                        // The same index rule as the device titles: the bare number with several
                        // profiles, nothing with one.
                        profileReportInfo.settingTitle = profileReportInfo.settingTitle.Replace("#{index}", profileReportInfo.index.ToString());
                    }
                    else
                    {
                        profileReportInfo.settingTitle = profileReportInfo.settingTitle.Replace("#{index}", "");
                    }

                    // detect #{br}
                    if (profileReportInfo.settingTitle.Contains("#{br}"))
                    {
                        // A split title takes two lines of mediumBoldHeight plus 5 each.
                        string[] replacement = { "#{br}" };
                        string[] settingStrings = profileReportInfo.settingTitle.Split(replacement, StringSplitOptions.RemoveEmptyEntries);
                        currentPage.Graphics.DrawString(settingStrings[0], standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                        currentY += mediumBoldHeight + textSpacing;

                        currentPage.Graphics.DrawString(settingStrings[1], standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                        currentY += mediumBoldHeight + textSpacing;
                    }
                    else
                    {
                        // Section header - profile title
                        currentPage.Graphics.DrawString(profileReportInfo.settingTitle, standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                        currentY += mediumBoldHeight + textSpacing;
                    }
                    foreach (KeyValuePair<string, List<string>> group in profileReportInfo.settingGroups)
                    {
                        // Group names are drawn only when there is more than one group, which
                        // hides the unnamed TPM group.
                        if (profileReportInfo.settingGroups.Count > 1)
                        {
                            currentPage.Graphics.DrawString(group.Key, standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                            currentY += mediumBoldHeight;
                        }
                        foreach (string parameter in group.Value)
                        {
                            currentPage.Graphics.DrawString(parameter, standardFontRegular, brush, marginLeft + tableSpacing, currentY);
                            currentY += extraSmallHeight;
                        }
                    }

                    // Each profile's settings end with a rule and 20-unit gaps on both sides.
                    currentY += headingSpacing;
                    DrawLine(doc, currentY);
                    currentY += headingSpacing;
                }
            }

            // G_SERIES SETTINGS
            if (agfReportsExist && profileInfo.profileSelected)
            {
                // The agf_reports settings need a selected profile, and each settings type prints
                // only when it has accepted parameters.
                foreach (var profileSetting in profileInfo.profileSettings)
                {
                    if (profileSetting.Value.parameterCount > 0)
                    {
                        double settingsHeight = 0;
                        // The estimate is parameters × 12 + groups × 14 + 18; it counts lines, not
                        // table rows, so it is approximate for the tables drawn below.
                        settingsHeight = profileSetting.Value.parameterCount * rowHeightGeneric;
                        double titleHeight = profileSetting.Value.groupCount * smallBoldHeight;
                        double endSpace = 18;

                        // check that we have room on the page for the group title and microinverters
                        if ((currentY + settingsHeight + titleHeight + endSpace) >= (currentPage.Height - marginBottom))
                        {
                            currentPage.Graphics.CompressAndClose();
                            currentPage = doc.Pages.Add();

                            // Reset the Y coordinate to the top
                            currentY = marginTop;
                        }

                        // detect #{br}
                        if (profileSetting.Value.title.Contains("#{br}"))
                        {
                            string[] replacement = { "#{br}" };
                            string[] profileStrings = profileSetting.Value.title.Split(replacement, StringSplitOptions.RemoveEmptyEntries);
                            currentPage.Graphics.DrawString(profileStrings[0], standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                            currentY += mediumBoldHeight + textSpacing;

                            currentPage.Graphics.DrawString(profileStrings[1], standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                            currentY += mediumBoldHeight + textSpacing;
                        }
                        else
                        {
                            // Section header - profile title
                            currentPage.Graphics.DrawString(profileSetting.Value.title, standardFontSmallMediumBold, brush, marginLeft + tableSpacing, currentY);
                            currentY += mediumBoldHeight + textSpacing;


                        }
                        // Each group has its own page check, because a whole settings type may be
                        // longer than one page.
                        foreach (var group in profileSetting.Value.groups)
                        {
                            // Here settingsHeight and titleHeight are reused for the per-group
                            // estimate.
                            settingsHeight = group.parameterStrings.Count * rowHeightGeneric;
                            titleHeight = smallBoldHeight;

                            // check that we have room on the page for the group title and microinverters
                            if ((currentY + settingsHeight + titleHeight) >= (currentPage.Height - marginBottom))
                            {
                                currentPage.Graphics.CompressAndClose();
                                currentPage = doc.Pages.Add();

                                // Reset the Y coordinate to the top
                                currentY = marginTop;
                            }

                            currentY += textSpacing;

                            // The group name is drawn in 12-point bold above its tables.
                            currentPage.Graphics.DrawString(group.groupName, standardFontSmallBold, brush, marginLeft + tableSpacing, currentY);
                            currentY += smallBoldHeight;

                            foreach (var table in group.tables)
                            {
                                // Settings tables are indented by a second tableSpacing and use
                                // the 300/100 widths, with rowHeightGenericTop as the row height.
                                currentY = DrawTable(marginTop,  marginBottom,  marginLeft + tableSpacing + tableSpacing, table.Value.headings, rowHeightGeneric, table.Value.rowsList, environmentTableColumnWidths.Take(table.Value.headings.Count).ToList(), rowHeightGenericTop, microinverterTableColumnAlignment, environmentHeadingFont, environmentRowFont);
                                currentY += smallBoldHeight;
                            }
                        }
                        currentY += headingSpacing;
                        DrawLine(doc, currentY);
                        currentY += headingSpacing;
                    }
                }
            }


            // Save some space for the footer     
            if ((currentY + smallHeight + smallHeight + headingSpacing) >= (currentPage.Height - marginBottom))
            {
                // Reserves room for two footer lines plus a 20-unit gap before the final rule,
                // moving the footer to a new page if needed.
                currentPage.Graphics.CompressAndClose();
                currentPage = doc.Pages.Add();

                // Reset the Y coordinate to the top
                currentY = marginTop;
            }

            // The footer reuses the right-aligned layout set for the date, so both lines sit
            // against the right margin.
            layout.Y = currentY;
            // Draw Footer - Jalnevel Installer Toolkit
            currentPage.Graphics.DrawString(GetLocalizedString("GeneratedBy") + " Jalnevel Installer Toolkit", appearance, layout);

            // Draw Footer - Copyright Line
            currentY += smallHeight;
            layout.Y = currentY;
            currentPage.Graphics.DrawString("© 2008-" + DateTime.Now.Year.ToString() + " Jalnevel Energy Inc. " + GetLocalizedString("AllRightsReserved"), appearance, layout);

            // The final rule may start a new page inside DrawLine if the footer reached the bottom
            // margin.
            currentY += (smallHeight + headingSpacing);
            DrawLine(doc, currentY);

            // Close report with zipping of the page content
            currentPage.Graphics.CompressAndClose();

            // The last page is compressed and closed just before returning.
            return doc;
        }



        /// <summary>
        /// Draws a 0.5-wide black rule from marginLeft to the page width minus marginLeft at the
        /// given Y; when that Y is at or past the bottom margin it moves to a new page first and
        /// draws at marginTop.
        /// </summary>
        public void DrawLine(PdfFixedDocument doc, double currentY)
        {
            PdfPen fillPen = new PdfPen(PdfRgbColor.Black, .5);

            // The test uses the passed Y, which callers always take from currentY.
            if (currentY >= (currentPage.Height - marginBottom))
            {
                currentPage.Graphics.CompressAndClose();
                currentPage = doc.Pages.Add();

                // Reset the Y coordinate to the top
                currentY = marginTop;
                // The reset is written back to the shared cursor, because callers go on from
                // currentY and not from this parameter.
                this.currentY = currentY;
            }

            // The line is drawn at the local Y, which after a page break is marginTop.
            currentPage.Graphics.DrawLine(fillPen, marginLeft, currentY, (currentPage.Width - marginLeft), currentY);

            currentY += lineHeight;
        }

        /// <summary>
        /// Draws a bordered table at the shared cursor and returns the new Y. A heading row is
        /// drawn before the first data row and again at the top of every continuation page. Each
        /// row is as tall as its tallest cell needs (measured text plus 5), but no shorter than
        /// rowHeightRows. Rows must not have more cells than columnWidths or colAlignment have
        /// entries. An empty rows list draws nothing, not even headings, and returns the unchanged
        /// Y.
        /// </summary>
        public double DrawTable(double marginTop, double marginBottom, double marginLeft, List<string> headings, double rowHeightHeading, List<List<string>> rows, List<double> columnWidths, double rowHeightRows, List<PdfStringHorizontalAlign> colAlignment, PdfFont headingfont, PdfFont rowFont)
        {
            PdfBrush brush = new PdfBrush(PdfRgbColor.Black);
            PdfPen fillPen = new PdfPen(PdfRgbColor.Black, .5);
            PdfStringAppearanceOptions headingOpts = new PdfStringAppearanceOptions();
            headingOpts.Brush = brush;
            PdfStringAppearanceOptions rowsOpts = new PdfStringAppearanceOptions();
            rowsOpts.Brush = brush;
            PdfStringLayoutOptions layout = new PdfStringLayoutOptions();
            layout.VerticalAlign = PdfStringVerticalAlign.Middle;
            // firstpass makes the heading row appear before the first row and again after each
            // page break.
            bool firstpass = true;

            int rowCounter = 0;
            foreach (var row in rows)
            {
                // Each row starts at rowHeightRows and only grows: with a minimum of 12 and a cell
                // measuring 24, the row is max(12, 29) = 29.
                double rowHeight = rowHeightRows;
                int colCounter = 0;
                foreach (var column in row)
                {
                    // The assignment inside the call sets layout.Width and also passes it as the
                    // measuring width, the column width minus 10 for the 5-unit padding on each
                    // side.
                    double colHeightRow = PdfTextEngine.GetStringHeight(column, rowFont, layout.Width = columnWidths[colCounter] - 10.0);
                    rowHeight = Math.Max(rowHeight, (colHeightRow + 5));
                    colCounter++;
                }

                // The heading height is measured like a row, using the heading font and
                // rowHeightHeading as the minimum.
                if (firstpass)
                {
                    headingOpts.Font = headingfont;
                    layout.HorizontalAlign = PdfStringHorizontalAlign.Left;


                    double localrowHeight = rowHeightHeading;
                    int localcolCounter = 0;
                    foreach (var name in headings)
                    {
                        double colHeightH = PdfTextEngine.GetStringHeight(name, headingfont, layout.Width = columnWidths[localcolCounter] - 10.0);
                        localrowHeight = Math.Max(localrowHeight, (colHeightH + 5));
                        localcolCounter++;
                    }

                    // The heading and the first data row are kept together; if both do not fit,
                    // the table starts on a new page at marginTop.
                    if ((currentY + localrowHeight + rowHeight) >= (currentPage.Height - marginBottom))
                    {
                        currentPage.Graphics.CompressAndClose();
                        currentPage = doc.Pages.Add();

                        // Reset the Y coordinate to the top
                        currentY = marginTop;
                    }

                    // The top border spans the sum of all column widths, even when some columns
                    // have no heading.
                    currentPage.Graphics.DrawLine(fillPen, marginLeft, currentY, (marginLeft + columnWidths.Sum()), currentY);

                    localcolCounter = 0;
                    //draw headings borders top and bottom and borders between all the headings
                    foreach (var name in headings)
                    {
                        // Each column's left border is at marginLeft plus the sum of the widths
                        // before it; for widths 145, 145, 135 that gives offsets 0, 145 and 290.
                        currentPage.Graphics.DrawLine(fillPen, (marginLeft + columnWidths.Take(localcolCounter).Sum()), (currentY), (marginLeft + columnWidths.Take(localcolCounter).Sum()), (currentY + localrowHeight));
                        layout.X = (marginLeft + columnWidths.Take(localcolCounter).Sum()) + 5;

                        // Text is vertically centred in the row, because of the Middle alignment
                        // set above, and inset 5 from the column's left edge.
                        layout.Y = currentY + localrowHeight / 2;
                        layout.Width = columnWidths[localcolCounter] - 10;

                        currentPage.Graphics.DrawString(name, headingOpts, layout);
                        localcolCounter++;

                        if (localcolCounter == headings.Count)
                        {
                            currentPage.Graphics.DrawLine(fillPen, (marginLeft + columnWidths.Take(localcolCounter).Sum()), (currentY), (marginLeft + columnWidths.Take(localcolCounter).Sum()), (currentY + localrowHeight));
                        }
                    }

                    // The cursor moves past the heading before the bottom heading border is drawn.
                    currentY += localrowHeight;

                    currentPage.Graphics.DrawLine(fillPen, marginLeft, currentY, (marginLeft + columnWidths.Sum()), currentY);

                    firstpass = false;

                    rowsOpts.Font = rowFont;
                }

                // All cells in a row share one centre line, halfway down the row.
                layout.Y = currentY + (rowHeight / 2);

                colCounter = 0;
                foreach (var column in row)
                {
                    // Cells are drawn and bordered left to right; a row shorter than the heading
                    // row closes its border after its last cell.
                    currentPage.Graphics.DrawLine(fillPen, (marginLeft + columnWidths.Take(colCounter).Sum()), (currentY), (marginLeft + columnWidths.Take(colCounter).Sum()), (currentY + rowHeight));

                    layout.HorizontalAlign = colAlignment[colCounter];
                    layout.X = (marginLeft + columnWidths.Take(colCounter).Sum()) + 5;

                    layout.Width = columnWidths[colCounter] - 10;


                    currentPage.Graphics.DrawString(column, rowsOpts, layout);
                    colCounter++;

                    // The right border is drawn after the row's last cell, so its position depends
                    // on this row's cell count.
                    if (colCounter == row.Count)
                    {
                        currentPage.Graphics.DrawLine(fillPen, (marginLeft + columnWidths.Take(colCounter).Sum()), (currentY), (marginLeft + columnWidths.Take(colCounter).Sum()), (currentY + rowHeight));
                    }
                }

                currentY += rowHeight;

                currentPage.Graphics.DrawLine(fillPen, marginLeft, currentY, (marginLeft + columnWidths.Sum()), currentY);

                // This row's height serves as the estimate for the next one; if that would cross
                // the bottom margin and rows remain, a new page starts and the headings repeat
                // there.
                if (((currentY + rowHeight) > (currentPage.Height - marginBottom)) && (rowCounter < (rows.Count - 1)))
                {
                    currentPage.Graphics.CompressAndClose();
                    currentPage = doc.Pages.Add();
                    currentY = marginTop;
                    firstpass = true;
                }

                rowCounter++;
            }

            // The returned Y equals the shared field, which DrawTable has already updated.
            return currentY;
        }

        /// <summary>
        /// Groups for the agf_reports devices; the numeric order here is the order in which both
        /// reports show the groups, so reordering it reorders the output.
        /// </summary>
        public enum DeviceGroupType
        {
            SetMSeriesInverterGroupType = 0,
            SetSSeriesInverterGroupType,
            FactorySetInverterGroupType,
            AltVfSetInverterGroupType,
            SetACBatteryGroupType,
            FactorySetACBatteryGroupType,
            SetNSRGroupType,
            FactorySetNSRGroupType,
            NotSetDeviceGroupType
        }

        /// <summary>
        /// The device kinds that can carry agf_reports settings; ProfileReportInfo creates one
        /// ProfileSettingsInfo for each value.
        /// </summary>
        public enum ProfileSettingsType
        {
            mSeriesSettings = 0,
            sSeriesSettings,
            acBatterySettings,
            nsrSettings
        }

        // profileReportInfo class is used for generating the HTML report, logger and PDF
        public class ProfileReportInfoPre4_4
        {
            /// <summary>
            /// Position among the pre-4.4 profiles, starting at 1; it replaces #{index} once the
            /// caller knows there are several profiles.
            /// </summary>
            public int index;
            public string profileName;
            /// <summary>
            /// Count of all devices across the profile's status groups, set or not.
            /// </summary>
            public int totalInverters;
            /// <summary>
            /// HTML device sections, still holding #{index} until GenerateHTMLReport replaces it in
            /// place.
            /// </summary>
            public StringBuilder microsString;
            public StringBuilder settingsString;
            /// <summary>
            /// PDF settings heading; it stays null for an unselected TPM profile, and the PDF uses
            /// that to skip the settings.
            /// </summary>
            public string settingTitle;
            /// <summary>
            /// Keys are group names and values are "name: value" lines; the TPM version uses one
            /// entry with an empty key.
            /// </summary>
            public Dictionary<string, List<string>> settingGroups;      // group_name, parameter strings

            /// <summary>
            /// One entry per non-empty status list, in set, not-set, alt-vf, factory order, with
            /// titles still holding #{index} and #{br}.
            /// </summary>
            public List<ProfileInfoPre4_4> profiles;

            public ProfileReportInfoPre4_4()
            {
                profiles = new List<ProfileInfoPre4_4>();
                settingGroups = new Dictionary<string, List<string>>();
            }
        }

        // profileReportGroup class is used for generating the microinverter profile strings,  one for each group
        public class ProfileInfoPre4_4
        {
            /// <summary>
            /// Group title that may still hold #{index} and #{br}; GeneratePdfReport replaces the
            /// first and splits on the second.
            /// </summary>
            public string profileTitle;
            public List<DeviceInfo> inverterInfo;
        }

        /// <summary>
        /// Settings table for the PDF: headings[0] is the table name, used as the row-label column,
        /// and each further heading is a column name in order of first use.
        /// </summary>
        public class Table
        {
            public string name;
            public List<string> headings = new List<string>();
            /// <summary>
            /// Row name to (heading to cell text); each row's first cell is stored under the
            /// table-name heading, and cells are later read in heading order.
            /// </summary>
            public Dictionary<string, Dictionary<string, string>> rowsDictionary = new Dictionary<string, Dictionary<string, string>>();
            /// <summary>
            /// Rows aligned to headings, with "" for missing cells; filled from rowsDictionary
            /// after every parameter has been added.
            /// </summary>
            public List<List<string>> rowsList = new List<List<string>>();
        }

        // profileSettings is used when displaying profile settings
        public class ProfileSettingsGroup
        {
            /// <summary>
            /// groupName is drawn above its tables; parameterStrings are counted for the page
            /// estimates; tables hold the drawn cells.
            /// </summary>
            public string groupName;
            public List<string> parameterStrings;
            public Dictionary<string, Table> tables;

            public ProfileSettingsGroup()
            {
                groupName = string.Empty;
                parameterStrings = new List<string>();
                tables = new Dictionary<string, Table>();
            }
        }

        /// <summary>
        /// Settings for one device kind from agf_reports: an HTML block plus grouped tables for the
        /// PDF, with group and parameter counts used to skip empty kinds and to estimate page
        /// space.
        /// </summary>
        public class ProfileSettingsInfo
        {
            /// <summary>
            /// Fixed at construction; it decides the title and which parameter types are accepted.
            /// </summary>
            private ProfileSettingsType profileType;
            public string title;
            public StringBuilder settingsString;
            /// <summary>
            /// The counts accumulate with each generateProfileSettingsInfo call, so each instance
            /// is meant to be filled once per report.
            /// </summary>
            public int groupCount;
            public int parameterCount;
            public List<ProfileSettingsGroup> groups;

            public ProfileSettingsInfo(ProfileSettingsType pType)
            {
                profileType = pType;
                title = string.Empty;
                settingsString = new StringBuilder();
                groupCount = 0;
                parameterCount = 0;
                groups = new List<ProfileSettingsGroup>();
            }

            /// <summary>
            /// Fills the title, HTML and groups from agf_reports.profile_data: groups are ordered
            /// by label, parameters within a group by label, and only parameters whose type this
            /// kind accepts are kept. A group is added only if at least one parameter was kept.
            /// </summary>
            public void generateProfileSettingsInfo(AgfReports agfReports, JalnevelEnvoy envoy)
            {
                // Without profile_data nothing is added, so the counts stay 0 and neither report
                // prints this kind.
                if (agfReports.profile_data == null)
                {   // nothing to do
                    return;
                }

                bool supportAGFParams = false;
                bool supportTPMParams = false;

                // M-series settings accept only TPM parameters; S-series, battery and NSR settings
                // accept both AGF and TPM.
                if (profileType == ProfileSettingsType.mSeriesSettings)            // M_SERIES
                {
                    supportAGFParams = false;
                    supportTPMParams = true;
                    title = GetLocalizedString("EnvoyReportMSeriesInverterProfileSettings").Replace("#{profileName}", agfReports.profile_name);
                }
                else if (profileType == ProfileSettingsType.sSeriesSettings)          // S_SERIES
                {
                    supportAGFParams = true;
                    supportTPMParams = true;
                    if (envoy.IsEnvoyIQ())
                    {
                        title = GetLocalizedString("EnvoyReportIQSeriesInverterProfileSettings").Replace("#{profileName}", agfReports.profile_name);
                    }
                    else
                    {
                        title = GetLocalizedString("EnvoyReportSSeriesInverterProfileSettings").Replace("#{profileName}", agfReports.profile_name);
                    }
                }
                else if (profileType == ProfileSettingsType.acBatterySettings)             // AC_BATTERY
                {
                    supportAGFParams = true;
                    supportTPMParams = true;
                    title = GetLocalizedString("EnvoyReportACBatteryProfileSettings").Replace("#{profileName}", agfReports.profile_name);
                }
                else if (profileType == ProfileSettingsType.nsrSettings)             // NSR
                {
                    supportAGFParams = true;
                    supportTPMParams = true;
                    title = GetLocalizedString("EnvoyReportNsrProfileSettings").Replace("#{profileName}", agfReports.profile_name);
                }
                // The HTML heading drops #{br}, while the title field keeps it for the two-line
                // PDF heading.
                string settingsTitle = title.Replace("#{br}", "");
                settingsString.Append("<strong>" + settingsTitle + "</strong><br/><br/>");

                // Groups are sorted by label; the keys of profile_data.groups are not used.
                var profileGroups = agfReports.profile_data.groups.Values.ToList().OrderBy(group => group.label).ToList();

                foreach (var group in profileGroups)
                {
                    bool parametersExistInGroup = false;

                    List<string> parameterStrings = new List<string>();
                    // sort the parameters by name,  dont really need this,   because we might have rows and columns that would collide with the sorting
                    var parameters = group.parameters.Values.ToList().OrderBy(parameter => parameter.label).ToList();

                    // Each group's HTML lines collect here and are written only if the group turns
                    // out to have accepted parameters.
                    StringBuilder settingsStringTmp = new StringBuilder();

                    // go through the profile and organize the tables for each group
                    Dictionary<string, Table> tables = new Dictionary<string, Table>();

                    // Parameters with a null parameter_type are skipped; the type comparison
                    // ignores letter case.
                    foreach (var parameter in parameters)
                    {
                        if (parameter.parameter_type != null)
                        {
                            bool parameterGenerated = false;
                            if (supportAGFParams && parameter.parameter_type.ToUpper().Equals("AGF"))
                            {
                                parameterGenerated = true;
                            }
                            else if (supportTPMParams && parameter.parameter_type.ToUpper().Equals("TPM"))
                            {
                                parameterGenerated = true;
                            }

                            if (parameterGenerated)
                            {
                                // check for the name of the table
                                string tableName = GetLocalizedString("ParameterName");

                                // A parameter without a table name goes to a default table named
                                // by the localized "ParameterName" text.
                                if (parameter.table != null)
                                {
                                    tableName = parameter.table;
                                }

                                // A new table's first heading is its own name, which labels the
                                // row-name column.
                                if (!tables.ContainsKey(tableName))
                                {
                                    tables.Add(tableName, new Table() { name = tableName });
                                    // add the table names as the first heading
                                    tables[tableName].headings.Add(tableName);
                                }

                                var currentTable = tables[tableName];

                                // check for the name of the column
                                string columnName = "Value";
                                // A parameter without a column name goes to a "Value" column;
                                // headings are added only once, in order of first use.
                                if (parameter.column != null)
                                {
                                    columnName = parameter.column;
                                }

                                // add it as a heading
                                if (!currentTable.headings.Contains(columnName))
                                {
                                    currentTable.headings.Add(columnName);
                                }

                                // check for the name of the row
                                string rowName = parameter.label;
                                // The row is keyed by parameter.row when present, otherwise by the
                                // parameter's label, so parameters sharing a row name fill cells
                                // of one table row.
                                if (parameter.row != null)
                                {
                                    rowName = parameter.row;
                                }

                                // add it as a new row
                                if (!currentTable.rowsDictionary.ContainsKey(rowName))
                                {
                                    // A new row gets its name as the first cell; the value added
                                    // next uses Dictionary.Add, so two parameters with the same
                                    // row and column in one table make it throw.
                                    currentTable.rowsDictionary.Add(rowName, new Dictionary<string, string>());
                                    currentTable.rowsDictionary[rowName].Add(tableName, rowName);
                                }

                                // add the value - we add the units here
                                currentTable.rowsDictionary[rowName].Add(columnName, parameter.display_value + " " + parameter.units);


                                // The flat line form is used for the HTML and for the line counts;
                                // for a label "Voltage" with display_value "240" and units "V" it
                                // reads "Voltage: 240 V".
                                string settingString = parameter.label + ": " + parameter.display_value + " " + parameter.units;
                                parameterStrings.Add(settingString);
                                settingsStringTmp.Append("&nbsp;" + settingString + "<br/>");

                                parametersExistInGroup = true;
                            }
                        }
                    }

                    // generate the rows now from our dictionary
                    foreach (KeyValuePair<string, Table> table in tables)
                    {
                        // Rows are expanded only after all parameters are in, so a column first
                        // seen late still gets an aligned, possibly empty, cell in earlier rows:
                        // for headings T, Min, Max, a row with only Min becomes "Voltage", "200
                        // V", "".
                        foreach (KeyValuePair<string, Dictionary<string, string>> row in table.Value.rowsDictionary)
                        {
                            List<string> line = new List<string>();
                            foreach (var heading in table.Value.headings)
                            {
                                string rowData = "";
                                if (row.Value.ContainsKey(heading))
                                {
                                    rowData = row.Value[heading];
                                }
                                line.Add(rowData);
                            }
                            //add the row
                            table.Value.rowsList.Add(line);
                        }
                    }


                    // A group is counted only if at least one parameter was kept, so filtered-out
                    // groups add neither HTML nor tables.
                    if (parametersExistInGroup)
                    {
                        // display the group title once
                        settingsString.Append("<strong>" + group.label + "</strong><br/>");
                        // display the parse strings
                        settingsString.Append(settingsStringTmp + "<br/>");

                        // generate the group info for the PDF
                        ProfileSettingsGroup g = new ProfileSettingsGroup();
                        g.groupName = group.label;
                        g.parameterStrings = parameterStrings;
                        g.tables = tables;

                        groups.Add(g);

                        // groupCount and parameterCount drive the PDF space estimate and the
                        // parameterCount > 0 checks in both reports.
                        groupCount++;
                        parameterCount += parameterStrings.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Result of makeReportForAgfProfile: device buckets, per-type totals, the HTML device text
        /// and settings for each device kind.
        /// </summary>
        public class ProfileReportInfo
        {
            

            /// <summary>
            /// True when agf_reports has a profile_id; the PDF prints the agf_reports settings only
            /// when this is set.
            /// </summary>
            public bool profileSelected;
            public int totalInverters;
            public int totalACBatteries;
            public int totalNsrs;

            /// <summary>
            /// Holds every DeviceGroupType key from construction, so the indexing in both reports
            /// never fails on a missing key.
            /// </summary>
            public Dictionary<DeviceGroupType, List<DeviceInfo>> deviceGroups;
            public StringBuilder microsString;

            /// <summary>
            /// Holds every ProfileSettingsType key from construction; entries with no parameters
            /// are skipped when the reports are written.
            /// </summary>
            public Dictionary<ProfileSettingsType, ProfileSettingsInfo> profileSettings;

            /// <summary>
            /// Pre-creates all buckets and settings objects so that a report without agf_reports
            /// can still be indexed, with every count at 0.
            /// </summary>
            public ProfileReportInfo()
            {
                profileSelected = false;
                totalInverters = 0;
                totalACBatteries = 0;
                totalNsrs = 0;
                microsString = new StringBuilder();

                profileSettings = new Dictionary<ProfileSettingsType, ProfileSettingsInfo>();

                profileSettings.Add(ProfileSettingsType.mSeriesSettings, new ProfileSettingsInfo(ProfileSettingsType.mSeriesSettings));
                profileSettings.Add(ProfileSettingsType.sSeriesSettings, new ProfileSettingsInfo(ProfileSettingsType.sSeriesSettings));
                profileSettings.Add(ProfileSettingsType.acBatterySettings, new ProfileSettingsInfo(ProfileSettingsType.acBatterySettings));
                profileSettings.Add(ProfileSettingsType.nsrSettings, new ProfileSettingsInfo(ProfileSettingsType.nsrSettings));

                deviceGroups = new Dictionary<DeviceGroupType, List<DeviceInfo>>();

                deviceGroups.Add(DeviceGroupType.SetMSeriesInverterGroupType, new List<DeviceInfo>());
                deviceGroups.Add(DeviceGroupType.SetSSeriesInverterGroupType, new List<DeviceInfo>());
                deviceGroups.Add(DeviceGroupType.FactorySetInverterGroupType, new List<DeviceInfo>());
                deviceGroups.Add(DeviceGroupType.AltVfSetInverterGroupType, new List<DeviceInfo>());

                deviceGroups.Add(DeviceGroupType.SetACBatteryGroupType, new List<DeviceInfo>());
                deviceGroups.Add(DeviceGroupType.FactorySetACBatteryGroupType, new List<DeviceInfo>());
                
                deviceGroups.Add(DeviceGroupType.SetNSRGroupType, new List<DeviceInfo>());
                deviceGroups.Add(DeviceGroupType.FactorySetNSRGroupType, new List<DeviceInfo>());

                deviceGroups.Add(DeviceGroupType.NotSetDeviceGroupType, new List<DeviceInfo>());
            }
        }
    }
}
