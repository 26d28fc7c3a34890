using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xamarin.Forms;
using System.Xml;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit.Alerts
{
    /// <summary>
    /// This class shows alerts defined in an XML file and looked up by ID. All of its state is
    /// static and shared across callers.
    /// </summary>
    public class ToolkitAlerts
    {
        /// <summary>
        /// This stores all of the loaded alerts in a dictionary for fast lookups
        /// </summary>
        static Dictionary<string, Alert> allAlerts;

        /// <summary>
        /// This is a one-shot request for a vertically stacked button layout. Only the custom-alert
        /// methods set it, and each display clears it after reading it.
        /// </summary>
        static bool isVerticalButtonsAlert;

        /// <summary>
        /// Method to diplay an alert for the given alert ID.
        /// The lookup of alert ID to the text of the alert is handled here
        /// so that the developer doesn't need to implement this.
        /// </summary>
        /// <param name="alertId">ID of the alert to display.</param>
        public static void DisplayAlertWithId(string alertId)
        {
            // The cast picks the Action<int> overload, because a bare null would match more than
            // one overload.
            DisplayAlertWithId(alertId, (Action<int>)null);
        }

        public static void DisplayAlertWithId(string alertId, Dictionary<string, string> replaceText)
        {
            DisplayAlertWithId(alertId, null, replaceText);
        }

        public static void DisplayAlertWithId(string alertId, Action<int> action)
        {
            DisplayAlertWithId(alertId, action, null);
        }

        public static void DisplayAlertWithId(string alertId, Action<int> action, Dictionary<string, string> replaceText)
        {
            // An empty append string means nothing is appended to the message.
            DisplayAlertWithId(alertId, action, replaceText, string.Empty);
        }

        public static void DisplayCustomAlertWithId(string alertId, Action<int> action, Dictionary<string, string> replaceText = null)
        {
            // This sets the shared static flag that the next display reads and then clears. The
            // flag is not passed as an argument, so it must be set right before that display call.
            isVerticalButtonsAlert = true;
            DisplayAlertWithId(alertId, action, replaceText, string.Empty);
        }

        public static Task<int> DisplayCustomAlertWithIdAsync(string alertId, Dictionary<string, string> replaceText = null)
        {
            // Same one-shot flag as the callback version. It is consumed by the display call on
            // the next line.
            isVerticalButtonsAlert = true;
            return DisplayAlertWithIdAsync(alertId, replaceText, string.Empty);
        }

        /// <summary>
        /// Method to diplay an alert for the given alert ID.
        /// The lookup of alert ID to the text of the alert is handled here
        /// so that the developer doesn't need to implement this.
        /// </summary>
        /// <param name="alertId">ID of the alert to display.</param>
        /// <param name="action">Callback receiving the chosen button.</param>
        /// <param name="replaceText">Replacements applied to the alert message.</param>
        /// <param name="stringToAppend">String to be appended at the end of the alert message.</param>
        public static void DisplayAlertWithId(string alertId, Action<int> action, Dictionary<string, string> replaceText, string stringToAppend)
        {
            // Alerts are specially handled because they come from a different string file separate from the
            // normal Localized strings.  This separate string file contains data that is used to generate the
            // hard coded system alerts in ESA.  By moving the alerts data out of here and literally making it data
            // this needs less maintenace from both an ESA side and a developer side.  It can now be centrally managed
            // and referenced by IDs.  Additionally the localizable strings for the alerts are also included.
            // This is a big win.

            // First check to see if the alerts are set
            if (allAlerts == null)
            {
                // The XML is loaded lazily on the first use of any entry point and is then cached
                // for the life of the process.
                InitializeToolkitAlerts();
            }

            // Get the alert string from the list to display
            Alert alert = allAlerts[alertId];

            // now set each of the alert portions from the localized strings. 
            // This is used in the DisplayAlert method so it needs to have the defined string already
            string title = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedTitleKey);

            // Get the body of the alert. Use the alert ID as the key. 
            // If all is going well we don't expect this to fail
            string message = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.AlertID, "Missing String");

            // Some alerts have variable information included in them.  
            // Using a dictionary of strings we can replace the longer string in the replace key with the shorter value
            if (replaceText != null)
            {
                foreach (KeyValuePair<string, string> pair in replaceText)
                {
                    // Replacements run in the dictionary's enumeration order, and each one works
                    // on the output of the previous one. For example, with a message "Set {A} to
                    // {B}" and pairs {A}→"x" and {B}→"y", the result is "Set x to y". If a
                    // replacement value contains another key, that key can be replaced again.
                    message = message.Replace(pair.Key, pair.Value);
                }
            }

            if (!string.IsNullOrEmpty(stringToAppend))
            {
                // A single space separates the appended text from the message. For example, "Check
                // wiring" plus "(E12)" gives "Check wiring (E12)".
                message = message + " " + stringToAppend;
            }

            string cancelButtonText = null;
            // Buttons whose key is empty or missing stay null, which tells the alert service to
            // leave that button out.
            if (!string.IsNullOrEmpty(alert.LocalizedCancelButtonTitleKey))
            {
                cancelButtonText = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedCancelButtonTitleKey);
            }

            string button1Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle1Key))
            {
                button1Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle1Key);
            }

            string button2Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle2Key))
            {
                button2Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle2Key);
            }

            string button3Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle3Key))
            {
                button3Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle3Key);
            }

            if (isVerticalButtonsAlert)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android the third button's text is replaced by this marker string, and
                    // any localized third-button text from the alert definition is discarded. The
                    // platform alert service is expected to recognise the marker and show the
                    // other buttons stacked vertically.
                    button3Text = "DisplayAlertWithTwoButtonsVertically";
                }
                // The flag is cleared after every display that reads it, on every platform. A
                // vertical-buttons request therefore lasts for exactly one alert and does not
                // carry into the next call.
                isVerticalButtonsAlert = false;
            }
            
            // The alert service is resolved and called on the main thread because platform alert
            // UI must be shown there. This method returns before the alert appears, and the chosen
            // button is reported only through the callback, which may be null.
            Device.BeginInvokeOnMainThread(() => DependencyService.Get<IAlertService>().Displayalert(alertId, title, message, button1Text, button2Text, button3Text, cancelButtonText, action));
        }


        public static Task<int> DisplayAlertWithIdAsync(string alertId)
        {
            return DisplayAlertWithIdAsync(alertId, null, string.Empty);
        }

        public static Task<int> DisplayAlertWithIdAsync(string alertId, Dictionary<string, string> replaceText)
        {
            return DisplayAlertWithIdAsync(alertId, replaceText, string.Empty);
        }

        public static Task<int> DisplayAlertWithIdAsync(string alertId, Dictionary<string, string> replaceText, string stringToAppend)
        {
            // Alerts are specially handled because they come from a different string file separate from the
            // normal Localized strings.  This separate string file contains data that is used to generate the
            // hard coded system alerts in ESA.  By moving the alerts data out of here and literally making it data
            // this needs less maintenace from both an ESA side and a developer side.  It can now be centrally managed
            // and referenced by IDs.  Additionally the localizable strings for the alerts are also included.
            // This is a big win.

            // First check to see if the alerts are set
            if (allAlerts == null)
            {
                InitializeToolkitAlerts();
            }

            // Get the alert string from the list to display
            Alert alert = allAlerts[alertId];

            // now set each of the alert portions from the localized strings. 
            // This is used in the DisplayAlert method so it needs to have the defined string already
            string title = null;
            // An empty title key gives a null title here. The callback version, by contrast,
            // always looks up the title key.
            if (!string.IsNullOrEmpty(alert.LocalizedTitleKey))
            {
                title = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedTitleKey);
            }

            // Get the body of the alert. Use the alert ID as the key. 
            // If all is going well we don't expect this to fail
            string message = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.AlertID, "Missing String");

            // Some alerts have variable information included in them.  
            // Using a dictionary of strings we can replace the longer string in the replace key with the shorter value
            if (replaceText != null)
            {
                foreach (KeyValuePair<string, string> pair in replaceText)
                {
                    message = message.Replace(pair.Key, pair.Value);
                }
            }

            if (!string.IsNullOrEmpty(stringToAppend))
            {
                message = message + " " + stringToAppend;
            }

            string cancelButtonText = null;
            if (!string.IsNullOrEmpty(alert.LocalizedCancelButtonTitleKey))
            {
                cancelButtonText = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedCancelButtonTitleKey);
            }

            string button1Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle1Key))
            {
                button1Text = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle1Key);
            }

            string button2Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle2Key))
            {
                button2Text = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle2Key);
            }

            string button3Text = null;
            if (!string.IsNullOrEmpty(alert.LocalizedOtherButtonTitle3Key))
            {
                button3Text = Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alert.LocalizedOtherButtonTitle3Key);
            }

            if (isVerticalButtonsAlert)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    button3Text = "DisplayAlertWithTwoButtonsVertically";
                }
                isVerticalButtonsAlert = false;
            }

            // Unlike the callback version, this calls the service on the current thread without
            // marshalling to the main thread. The returned task completes with the chosen button's
            // index.
            return DependencyService.Get<IAlertService>().DisplayalertAsync(alertId, title, message, button1Text, button2Text, button3Text, cancelButtonText);
        }

        /// <summary>
        /// Streamlined method that returns a list of alert IDs for automated tests.
        /// </summary>
        public static List<string> GetAllAlertIdsForTesting()
        {
            if (allAlerts == null)
            {
                InitializeToolkitAlerts();
            }

            // This returns a copy of the keys, so callers can change the list without affecting
            // the loaded alerts.
            return new List<string>(allAlerts.Keys);
        }

        /// <summary>
        /// This gets the string attached to the alert ID. Should be a valid alert ID
        /// </summary>
        /// <returns>The alert message.</returns>
        /// <param name="alertId">Alert ID.</param>
        public static string GetAlertMessage(string alertId)
        {
            if (allAlerts == null)
            {
                InitializeToolkitAlerts();
            }

            // Loading the alert file here does not change the result, because the message comes
            // only from localization by ID. An unknown ID gives "Missing String" rather than an
            // exception.
            return Localization.JalnevelLocalization.GetLocalizedString(Localization.LocalizationType.ToolkitInstaller, alertId, "Missing String");
        }

        // Parse the alert data
        private static void InitializeToolkitAlerts()
        {
            string alertXmlString = DependencyService.Get<IFileService>().GetAllAlertsXML();

            // The XML root element must be named "document". Each child "Alert" element becomes
            // one Alert object.
            var serializer = new XmlSerializer(typeof(AlertsData), new XmlRootAttribute("document"));
            using (var reader = new StringReader(alertXmlString))
            {
                using (var xreader = XmlReader.Create(reader))
                {
                    // The data needs to be put into the right format for the ToolkitAlerts array
                    var doc = (AlertsData)serializer.Deserialize(xreader);

                    // A new dictionary is built on every load and assigned here, after
                    // deserialization has succeeded.
                    allAlerts = new Dictionary<string, Alert>();

                    foreach (var alert in doc.Alerts)
                    {
                        // When the file lists the same AlertID more than once, the first entry is
                        // kept and later ones are dropped without error, so an edit to a duplicate
                        // further down the file has no effect.
                        if (!allAlerts.ContainsKey(alert.AlertID))
                        {
                            allAlerts.Add(alert.AlertID, alert);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// This is the deserialization target for the alert XML. The constructor creates an empty list,
    /// so a document with no Alert elements gives an empty collection rather than null.
    /// </summary>
    public class AlertsData
    {
        public AlertsData()
        {
            this.Alerts = new List<Alert>();
        }

        [XmlElement("Alert")]
        public List<Alert> Alerts { get; set; }
    }

    /// <summary>
    /// This is one alert definition. Its AlertID is both the lookup key and the localization key
    /// for the message text.
    /// </summary>
    public class Alert
    {
        [XmlElement(ElementName = "AlertID")]
        public string AlertID { get; set; }

        [XmlElement(ElementName = "LocalizedTitleKey")]
        public string LocalizedTitleKey { get; set; }

        [XmlElement(ElementName = "LocalizedCancelButtonTitleKey")]
        public string LocalizedCancelButtonTitleKey { get; set; }

        [XmlElement(ElementName = "LocalizedOtherButtonTitle1Key")]
        public string LocalizedOtherButtonTitle1Key { get; set; }

        [XmlElement(ElementName = "LocalizedOtherButtonTitle2Key")]
        public string LocalizedOtherButtonTitle2Key { get; set; }

        [XmlElement(ElementName = "LocalizedOtherButtonTitle3Key")]
        public string LocalizedOtherButtonTitle3Key { get; set; }
    }
}

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// This is implemented per platform and resolved through DependencyService. Null button texts
    /// mean those buttons are not shown.
    /// </summary>
    public interface IAlertService
    {
        void Displayalert(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText, Action<int> action);
        Task<int> DisplayalertAsync(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText);
    }
}
namespace Jalnevel.InstallerToolkit.Alerts
{
    /// <summary>
    /// This is a per-platform file access service. GetAllAlertsXML must return the whole alert
    /// document as a string.
    /// </summary>
    public interface IFileService
    {
        string GetAllAlertsXML();
        string GetCountryCsvData();
        string GetSupportedCountryCsvData();
        string GetCountryRegionCsvData();
        string GetAuthKeyEncryptedData();
        void SetDirectoryToSkipBackup(string directoryPath);
        bool DirectoryCreateAndSkipBackup(string directoryPath);
    }
}
