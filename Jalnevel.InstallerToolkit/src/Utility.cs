/*
 * Collects static helpers for the installer toolkit: input checks on serial numbers, IP addresses
 * and URL tails, and alert flows that pass an alert id to ToolkitAlerts and then act on the button
 * index it returns. It also holds gates that decide whether network, login or stored data allow an
 * action. In the shown alert flows, answer 1 opens the system Wi-Fi settings through IDeviceInfo,
 * and 0 usually cancels or does nothing. CheckAWSAvailable and CheckEnlightenAvailable chain their
 * checks by passing one EnlightenStatus through checkApMode, then checkNetworkAvailable, then
 * further gates. Each later gate runs only while the status is still Available. Shared state lives
 * in Configuration.Instance and its JalnevelDatabase, which several helpers both read and update.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using System.Collections.Generic;

using System.Threading.Tasks;

using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Models;

using Jalnevel.InstallerToolkit.Alerts;

using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Every member is static; apart from the issue-code field, all state comes from
    /// Configuration.Instance, its database and the answers returned by alerts.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// A public const, so the literal is copied into each calling assembly at compile time;
        /// changing it requires rebuilding those callers.
        /// </summary>
        public const string wellKnownAPModeIpAddress = "172.30.1.1";

        /// <summary>
        /// Runs the seeding step only while the country table is empty, so once any country exists,
        /// further calls only perform the count query.
        /// </summary>
        public static void addCountryAndStateCodes()
        {
            if (Configuration.Instance.JalnevelDatabase.GetCountries().Count == 0)
            {
                Configuration.Instance.JalnevelDatabase.AddCountryAndStateCodesToDb();
            }
        }

        /// <summary>
        /// Accepts only a non-null string of exactly 12 ASCII digits: "123456789012" passes, while
        /// "12345678901" (11 digits) and "12345678901A" fail. The ref parameter is read but not
        /// reassigned here.
        /// </summary>
        public static bool validEnvoySerialNumber(ref string serialNumber)
        {
            // Null is handled before Length and IsDigitsOnly are reached, so a null serial returns
            // false instead of throwing.
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }

            // serial numbers are all numeric and exactly 12 digits
            if ((serialNumber.Length != 12) || (!Utility.IsDigitsOnly(serialNumber)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only '0' through '9' count, so other Unicode digits that char.IsDigit would accept fail
        /// here. An empty string returns true because the loop never runs, so callers that need a
        /// length must check it themselves. A null argument throws when foreach starts.
        /// </summary>
        public static bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the run of digits after the last slash. "a/b/123" gives "123", and a trailing
        /// slash as in "a/b/" gives an empty string. If the final segment is not all digits
        /// ("a/b/12x"), or if there is no slash, the result is null.
        /// </summary>
        public static string GetInverterSerialFromUrl(string url)
        {
            string serial = null;
            // ToString on a string returns the same string; a null url throws
            // NullReferenceException here before the regex runs.
            Match match = Regex.Match(url.ToString(), @"^.*\/(\d*)$", RegexOptions.Singleline);
            if (match.Success)
            {
                serial = match.Groups[1].Value;
            }

            return serial;
        }

        /// <summary>
        /// The greedy .* makes the capture start after the last slash, so "help/topics/abc" gives
        /// "abc" and "help/" gives an empty string. A url with no slash gives null. Singleline lets
        /// . match newlines, so the prefix may span lines.
        /// </summary>
        public static string GetHelpIdFromUrl(string url)
        {
            string helpId = null;
            Match match = Regex.Match(url.ToString(), @"^.*\/(.*)$", RegexOptions.Singleline);
            if (match.Success)
            {
                helpId = match.Groups[1].Value;
            }

            return helpId;
        }

        /// <summary>
        /// Displays for an alert based on an EnvoyResponse
        /// </summary>
        /// <remarks>
        /// <para>
        /// Components should use the EnvoyResponse enum to track view related issues. The alert view should perform the actual display of alerts, so any alert related text or buttons would be on the alert view. This method acts as the translation function.
        /// </para>
        /// </remarks>
        /// <param name="response">The current response</param>
        public static async Task<bool> DisplayEnvoyResponseAlert(EnvoyResponse response)
        {
            // Only the five listed responses show an alert. Any other value falls through without
            // an alert, and the method returns true in every case, so the result says nothing
            // about what was shown. NotConnectedToInternet always uses the NoSettings alert id,
            // whatever the device can do.
            switch (response)
            {
                case EnvoyResponse.EnvoySerialMismatch:
                    await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoySerialMismatch");
                    break;
                case EnvoyResponse.GeneralEnvoyNetworkError:
                    await ToolkitAlerts.DisplayAlertWithIdAsync("GeneralEnvoyNetworkError");
                    break;
                case EnvoyResponse.NotConnectedToInternet:
                    await ToolkitAlerts.DisplayAlertWithIdAsync("NotConnectedToInternetNoSettings");
                    break;
                case EnvoyResponse.ProvEnvoyIpAddressBad:
                    await ToolkitAlerts.DisplayAlertWithIdAsync("ProvEnvoyIpAddressBad");
                    break;
                case EnvoyResponse.ProvEnvoyIpAddressMissing:
                    await ToolkitAlerts.DisplayAlertWithIdAsync("ProvEnvoyIpAddressMissing");
                    break;
            }

            return true;
        }

        /// <summary>
        /// Picks the alert id by whether the device can open Wi-Fi settings, opens those settings
        /// when the user answers 1, and returns the raw answer so callers can react to other
        /// buttons; answer 0 does nothing here.
        /// </summary>
        public static async Task<int> showAndHandleConnectedViaAPModeAlert()
        {
            int answer = 0;
            // canShowWifiSettings only chooses which alert id is used; the answer handling below
            // is identical for both ids.
            if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
            {
                // OK Button
                answer = await ToolkitAlerts.DisplayAlertWithIdAsync("ConnectedViaAPMode");
            }
            else
            {
                answer = await ToolkitAlerts.DisplayAlertWithIdAsync("ConnectedViaAPModeNoSettings");
            }

            // handle answer... this should be this way because there may be more than one answer option in the future
            if (answer != 0)
            {
                if (answer == 1)
                {
                    DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                }
            }

            return answer;
        }

        /// <summary>
        /// Same flow as showAndHandleConnectedViaAPModeAlert with the not-connected alert ids; the
        /// answer == 1 check does not depend on which of the two ids was shown.
        /// </summary>
        public static async Task<int> showAndHandleNotConnectedToInternetAlert()
        {
            int answer = 0;
            if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
            {
                // OK Button
                answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NotConnectedToInternet");
            }
            else
            {
                answer = await ToolkitAlerts.DisplayAlertWithIdAsync("NotConnectedToInternetNoSettings");
            }

            // handle answer... this should be this way because there may be more than one answer option in the future
            if (answer != 0)
            {
                if (answer == 1)
                {
                    DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                }
            }

            return answer;
        }

        public static bool IsValidIPAddress(string ipAddress)
        {
            try
            {
                // A null input throws here and is caught below, so null yields false rather than
                // an exception.
                if (ipAddress.Contains("envoy"))
                {
                    return true;
                }

                return Regex.IsMatch(ipAddress, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$");
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "IsValidIPAddress Exception message = " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Value filled into the %{issueCode} placeholder of both duplicate-serial alerts below.
        /// </summary>
        private static string INSTALLER_TOOLKIT_ISSUE_CODE_1 = "ITIC_1";

        /// <summary>
        /// Reports whether any Envoy serial on a checked system is also returned by
        /// GetSystemWithEnlightenEnvoySN for a different SystemId, showing an alert for each such
        /// clash. When a system is given, it is checked only if its EnlightenSystemId is 0; a
        /// system with a non-zero id leaves the list empty, so the result is false with no alert.
        /// When null is given, every local DB system is scanned.
        /// </summary>
        public static bool ThereAreDuplicateEnvoySNsOnDevice(JalnevelSystem optionalSingleSystemToCheck, System.Action<int> alertAction)
        {
            bool result = false;
            bool checkingASingleSystemIsSpecified = (optionalSingleSystemToCheck != null);

            try
            {
                List<JalnevelSystem> systemsToCheck = new List<JalnevelSystem>();

                // The two branches leave systemsToCheck empty when a system is given but already
                // has an EnlightenSystemId, which makes the loops below do nothing.
                if (checkingASingleSystemIsSpecified && optionalSingleSystemToCheck.EnlightenSystemId == 0)
                {
                    systemsToCheck.Add(optionalSingleSystemToCheck);
                }
                else if (!checkingASingleSystemIsSpecified)
                {
                    systemsToCheck.AddRange(Configuration.Instance.JalnevelDatabase.GetLocalDBSystems());
                }

                foreach (var system in systemsToCheck)
                {
                    foreach (var envoy in Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(system.SystemId))
                    {
                        JalnevelSystem systemWithEnlightEnvoySN = Configuration.Instance.JalnevelDatabase.GetSystemWithEnlightenEnvoySN(envoy.Serial_Number);

                        if (systemWithEnlightEnvoySN != null)
                        {
                            // A match on the same SystemId is the serial's own record; only a
                            // different system counts as a duplicate.
                            if (systemWithEnlightEnvoySN.SystemId != system.SystemId)
                            {
                                // The loops keep going after a hit, so several clashes produce
                                // several alerts, each given the same alertAction.
                                result = true;

                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ThereAreDuplicateEnvoySNsOnDevice: dup detected " + system.SystemId.ToString());
                                Dictionary<string, string> dict = new Dictionary<string, string>();

                                // The single-system wording names only the other system, while the
                                // scan-all wording names both the local system and the clashing
                                // one.
                                if (checkingASingleSystemIsSpecified)
                                {
                                    // "Note: a system with the dotted serial number %{systemName} already exist on this device"
                                    dict.Add(@"%{systemName}", systemWithEnlightEnvoySN.SystemName);
                                    dict.Add(@"%{serialNumber}", envoy.Serial_Number);
                                    dict.Add(@"%{issueCode}", INSTALLER_TOOLKIT_ISSUE_CODE_1);
                                    // This call is not awaited, so any user answer reaches the
                                    // caller only through alertAction, never through this method's
                                    // return value.
                                    ToolkitAlerts.DisplayAlertWithId("OrangeDotDuplicateEnvoySNFormat", alertAction, dict);
                                }
                                else
                                {
                                    // "The %{systemName2} system already has an Envoy with the serial number %{serialNumber}. This system %{systemName1} cannot be synced."
                                    dict.Add(@"%{systemName1}", system.SystemName);
                                    dict.Add(@"%{systemName2}", systemWithEnlightEnvoySN.SystemName);
                                    dict.Add(@"%{serialNumber}", envoy.Serial_Number);
                                    dict.Add(@"%{issueCode}", INSTALLER_TOOLKIT_ISSUE_CODE_1);
                                    ToolkitAlerts.DisplayAlertWithId("DuplicateEnvoySNFormat", alertAction, dict);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a database error, is logged and swallowed. result keeps the
                // value it had when the exception hit, so duplicates found before the failure
                // still return true.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ThereAreDuplicateEnvoySNsOnDevice:: " + ex.Message);
                // just go forward and log it
            }

            return result;
        }

        /// <summary>
        /// Returns a task that completes once Configuration.Instance.asleep reads false, checking
        /// every two seconds; if it is already false, the task finishes after one check. After
        /// wake-up, awaiting it can add up to two seconds of delay, and it takes no timeout or
        /// cancellation token.
        /// </summary>
        public static Task waitWhileAsleep()
        {
            // Task.Run moves the polling loop onto the thread pool; asleep is read without a lock
            // on each pass.
            return Task.Run(async () =>
            {
                while (Configuration.Instance.asleep)
                {
                    await Task.Delay(new TimeSpan(0, 0, 2));
                }
            });
        }

        /// <summary>
        /// Builds an EnvoyReport from JSON in either the current layout, whose status groups hold
        /// DeviceInfo objects, or the EnvoyReportPre3_11 layout, whose groups are plain serial
        /// lists. Null or empty input returns a new empty report rather than null. Devices parsed
        /// from the current layout are marked has_lr_data = true. Devices rebuilt from the older
        /// layout get false, with zero lr_date and lr_watts.
        /// </summary>
        public static EnvoyWebJavaInterface.EnvoyReport MakeEnvoyReportClassFromJson(string jsonReport)
        {
            EnvoyWebJavaInterface.EnvoyReport envoyReport = new EnvoyWebJavaInterface.EnvoyReport();

            if (string.IsNullOrEmpty(jsonReport))
            {
                return envoyReport;
            }
            else 
            {
                // Try to parse into new format - throws exception if it fails to parse as is
                try
                {
                    // Deserializing into the current type throws when the JSON does not fit it,
                    // for example a group holding strings where DeviceInfo objects are expected,
                    // which sends control to the older-layout parse in the catch block.
                    envoyReport = JsonConvert.DeserializeObject<EnvoyWebJavaInterface.EnvoyReport>(jsonReport);

                    // The flag is set on every device in each of the three group collections the
                    // current layout can carry; the null checks skip absent sections and null
                    // group lists.
                    if (envoyReport.tpm_status_groups != null)
                    {
                        foreach(KeyValuePair<string, System.Collections.Generic.List<EnvoyWebJavaInterface.DeviceInfo>> pair in envoyReport.tpm_status_groups)
                        {
                            if (envoyReport.tpm_status_groups[pair.Key] != null) 
                            {
                                foreach(EnvoyWebJavaInterface.DeviceInfo device in envoyReport.tpm_status_groups[pair.Key])
                                {
                                    device.has_lr_data = true;
                                }
                            }
                        }
                    }

                    if ((envoyReport.map_profile != null) && (envoyReport.map_profile.tpm_status_groups != null))
                    {
                        foreach(KeyValuePair<string, System.Collections.Generic.List<EnvoyWebJavaInterface.DeviceInfo>> pair in envoyReport.map_profile.tpm_status_groups)
                        {
                            if (envoyReport.map_profile.tpm_status_groups[pair.Key] != null) 
                            {
                                foreach(EnvoyWebJavaInterface.DeviceInfo device in envoyReport.map_profile.tpm_status_groups[pair.Key])
                                {
                                    device.has_lr_data = true;
                                }
                            }
                        }
                    }

                    // Each AGF profile's device lists are marked the same way as the TPM groups
                    // above.
                    if ((envoyReport.agf_profiles != null) && (envoyReport.agf_profiles.Count > 0))
                    {
                        foreach(EnvoyWebJavaInterface.AGFProfilePre4_4 agfProfilePre4_4 in envoyReport.agf_profiles)
                        {
                            foreach (KeyValuePair<string, System.Collections.Generic.List<EnvoyWebJavaInterface.DeviceInfo>> pair in agfProfilePre4_4.agf_status_groups) 
                            {
                                if (agfProfilePre4_4.agf_status_groups[pair.Key] != null) 
                                {
                                    foreach(EnvoyWebJavaInterface.DeviceInfo device in agfProfilePre4_4.agf_status_groups[pair.Key])
                                    {
                                        device.has_lr_data = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Try to parse into old format 
                    EnvoyWebJavaInterface.EnvoyReportPre3_11 envoyReportPre3_11 = JsonConvert.DeserializeObject<EnvoyWebJavaInterface.EnvoyReportPre3_11>(jsonReport);
                    // Only these seven fields plus the rebuilt groups are copied; every other
                    // field keeps whatever envoyReport already held. An exception from this second
                    // parse is not caught and propagates to the caller.
                    envoyReport.report_date = envoyReportPre3_11.report_date;
                    envoyReport.serial = envoyReportPre3_11.serial;
                    envoyReport.sw_version = envoyReportPre3_11.sw_version;
                    envoyReport.tpm_profile = envoyReportPre3_11.tpm_profile;
                    envoyReport.envoy_type = envoyReportPre3_11.envoy_type;
                    envoyReport.tpm_status_names = envoyReportPre3_11.tpm_status_names;
                    envoyReport.tpm_parameters = envoyReportPre3_11.tpm_parameters;

                    // Rebuilds each group with one DeviceInfo per serial, keeping the group keys
                    // and the order of serials. For example, group "A": ["111","222"] becomes two
                    // devices with serials 111 and 222, both with has_lr_data false.
                    envoyReport.tpm_status_groups = new Dictionary<string, System.Collections.Generic.List<EnvoyWebJavaInterface.DeviceInfo>>();
                    foreach (KeyValuePair<string, System.Collections.Generic.List<string>> pair in envoyReportPre3_11.tpm_status_groups)
                    {
                        List<string> serial_nums = envoyReportPre3_11.tpm_status_groups[pair.Key];
                        List<EnvoyWebJavaInterface.DeviceInfo> devices = new List<EnvoyWebJavaInterface.DeviceInfo>();

                        foreach (string serial in serial_nums)
                        {
                            EnvoyWebJavaInterface.DeviceInfo device = new EnvoyWebJavaInterface.DeviceInfo();
                            device.serial = serial;
                            device.lr_date = 0;
                            device.lr_watts = 0;
                            device.has_lr_data = false;

                            devices.Add(device);
                        }

                        envoyReport.tpm_status_groups.Add(pair.Key, devices);
                    }
                }
            }

            return envoyReport;
        }

        /// <summary>
        /// Returns true at once if CE terms were acknowledged before. Otherwise it loops on the
        /// terms alert until the user cancels (0, returns false) or agrees (2, stores the
        /// acknowledgement and returns true). Answer 1 shows the details, or explains why no
        /// network is available, and then shows the terms alert again. Any other answer also loops
        /// without change.
        /// </summary>
        public static async Task<bool> HandleCheckForCEAcknowledgement()
        {
            if (!Configuration.Instance.HasAcknowledgedCE()) 
            {
                while (true)
                {
                    // Each pass of the loop shows the terms alert again, after any detour taken
                    // for answer 1.
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("CETermsAndConditions");

                    if (answer == 0) // Cancel
                    {
                        return false;
                    }
                    else if (answer == 2) // Agree
                    {
                        // The acknowledgement is stored before returning, so later calls skip the
                        // alert entirely.
                        Configuration.Instance.SetAcknowledgedCE(true);
                        return true;
                    }
                    else if (answer == 1) // More Details...
                    {
                        // Handle show network not available alert, if necessary
                        if ((Configuration.Instance.IsNetworkAvailable()) && (!Configuration.Instance.IsConnectedViaAPMode()))
                        {
                            // The details page is opened only when a network is available and the
                            // device is not on AP mode; in every other case the network-problem
                            // alerts below are shown instead.
                            Device.OpenUri(new Uri("https://maker.example/en-us/end-user-license-agreement-for-the-unmonitored-systems-kit"));
                        }
                        else 
                        {
                            int answer2 = 0;
                            // AP mode is tested first, so a device on AP mode gets the AP-mode
                            // wording even when the network check also failed.
                            if (Configuration.Instance.IsConnectedViaAPMode())
                            {
                                // OK button and Go to WiFi Settings button
                                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                                {
                                    answer2 = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButConnectedViaAPMode");
                                }
                                else
                                {
                                    answer2 = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButConnectedViaAPModeNoSettings");
                                }
                            }
                            else
                            {
                                // OK button and Go to WiFi Settings button
                                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                                {
                                    answer2 = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButNotConnected");
                                }
                                else
                                {
                                    answer2 = await ToolkitAlerts.DisplayAlertWithIdAsync("NeedNetworkButNotConnectedNoSettings");
                                }
                            }

                            // handle answer... this should be this way because there may be more than one answer option in the future
                            if (answer2 != 0)
                            {
                                // Answer 1 opens the Wi-Fi settings, while other non-zero answers
                                // are only logged. Either way control continues to the terms alert
                                // again.
                                if (answer2 == 1)
                                {
                                    DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                                }
                                else
                                {
                                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "HandleConnectedViaAPMode - unexpected answer - ", answer2.ToString());
                                }
                            }
                        }

                        // may get back to the alert ... depending on what happens with the dialog
                        continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Asks once for the scanning input when none is set. Answer 1 stores Scanner and answer 2
        /// stores Camera, both returning true. Answer 0 or any other value stores nothing and
        /// returns false, so the prompt appears again on the next call.
        /// </summary>
        public static async Task<bool> HandleCheckForScanningInputIsSet()
        {
            if (!Configuration.Instance.IsScanningInputDeviceSet())
            {
                int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("SelectScanningDevice");

                if (answer == 0)
                {
                    return false;
                }
                else if (answer == 1)
                {
                    Configuration.Instance.SetCurrentScanningInputDevice(Configuration.ScanningInputDevice.Scanner);
                    return true;
                }
                else if (answer == 2)
                {
                    Configuration.Instance.SetCurrentScanningInputDevice(Configuration.ScanningInputDevice.Camera);
                    return true;
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "HandleCheckForScanningInputEverSelected - unexpected answer - ", answer.ToString());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True as soon as one unsynced CE system both passes
        /// systemNeverSyncedAndOlderThanThreeMonths and has Envoy report data; the break stops at
        /// the first such system. An empty list from the database gives false.
        /// </summary>
        public static bool IsCEUseBlocked()
        {
            bool ceUseBlocked = false;
            foreach (var system in Configuration.Instance.JalnevelDatabase.GetAllUnsyncedCESystemsFromDb())
            {
                if (system.systemNeverSyncedAndOlderThanThreeMonths() && system.Have_envoy_Report_Data)
                {
                    ceUseBlocked = true;
                    break;
                }
            }

            return ceUseBlocked;
        }

        /// <summary>
        /// Decides whether envoy may be added to system, showing at most one alert that explains a
        /// refusal or asks about a move. Checks run in order: CE/non-CE compatibility from
        /// DetermineIfOkToAddAnEnvoy, then the IsCEUseBlocked block for systems without
        /// System_Id_CE, then whether the envoy already belongs to a stored system. This method
        /// itself assigns nothing on envoy or system.
        /// </summary>
        public static async Task<bool> OkToAddEnvoyToSystem(JalnevelSystem system, JalnevelEnvoy envoy, bool okToReAdd)
        {
            bool okToAdd = false;

            bool okToAddCE = false;
            bool okToAddNonCE = false;

            // The envoy's current owner. A SystemId that matches no stored system is treated as an
            // unassigned envoy and is allowed further down.
            int origEnvoySystemId = envoy.SystemId;

            system.DetermineIfOkToAddAnEnvoy(ref okToAddCE, ref okToAddNonCE);

            // Compatibility is tested first; the CE block and the ownership checks run only when
            // the envoy's type fits the system.
            if (envoy.Comm_Envoy && (!okToAddCE))
            {
                // "Cannot add commercial units to this type of system"
                await ToolkitAlerts.DisplayAlertWithIdAsync("CECannotAddCEToThisSystem");
            }
            else if ((!envoy.Comm_Envoy) && (!okToAddNonCE))
            {
                // A non-CE envoy refused for a reason other than these two gets no alert, and the
                // method returns false.
                if (system.Is_a_CE_System)
                {
                    // "Cannot add this unit to a CE-only system"
                    await ToolkitAlerts.DisplayAlertWithIdAsync("CECannotAddNonCEToThisSystem");
                }
                else if (system.Expected_ACB_Count > 0)
                {
                    // Can't add an extra envoy to system with an ACB or Q-Relay
                    await ToolkitAlerts.DisplayAlertWithIdAsync("CannotAddExtraEnvoyToSystemWithStorage");
                }
            }
            else if (envoy.Comm_Envoy && IsCEUseBlocked() && string.IsNullOrEmpty(system.System_Id_CE))
            {
                // Call new alert - can't add this one since another CE system was synced more than three months ago.
                await ToolkitAlerts.DisplayAlertWithIdAsync("CEBlockedMustSyncFirst");
            }
            else
            {
                JalnevelSystem origEnvoySystem = Configuration.Instance.JalnevelDatabase.GetSystemById(origEnvoySystemId);

                if (origEnvoySystem != null)
                {
                    // Re-adding to the same system is allowed only when the caller passes
                    // okToReAdd. Without it, a CE envoy goes on to the move prompt, and a non-CE
                    // envoy gets the duplicate alert even for its own system.
                    if ((envoy.SystemId == system.SystemId) && (okToReAdd))
                    {
                        // re-adding the CE envoy to the same system
                        okToAdd = true;
                    }
                    else if (envoy.Comm_Envoy)
                    {
                        int answer = 0;
                        // When the old owner already has report data, no prompt is shown and
                        // answer stays 0, so the move is allowed without asking. When the prompt
                        // is shown, answer 0 allows the move and any other button refuses it.
                        if (!origEnvoySystem.Have_envoy_Report_Data)
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            // "CEWarningCEMovedFromElsewhere"
                            // "The commercial (CE) Envoy S serial number %{serialNumber} is already associated with a system named %{systemName}. Only the most recent CE gateway Envoy associated with a system can be synced to Enlighten. Do you want to move the serial number association to this installation?"
                            dict.Add("%{systemName}", origEnvoySystem.SystemName);
                            answer = await ToolkitAlerts.DisplayAlertWithIdAsync("CEWarningCEMovedFromElsewhere", dict);
                        }

                        if (answer == 0)
                        {
                            okToAdd = true;
                        }
                    }
                    else
                    {
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        // Fetched by the same id as origEnvoySystem, which was just found
                        // non-null, so SystemName can be read here.
                        JalnevelSystem existingSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(envoy.SystemId);
                        // "The serial number %{serialNumber} is already associated with a previously created system named '%{systemName}'. If you believe the envoy serial number is incorrect return to the Scan System screen before going forward."
                        dict.Add("%{serialNumber}", envoy.Serial_Number);
                        dict.Add("%{systemName}", existingSystem.SystemName);
                        // "This serial number is already associated with another system."
                        await ToolkitAlerts.DisplayAlertWithIdAsync("DuplicateSerialNumber", dict);
                    }
                }
                else
                {
                    // No stored system owns the envoy's SystemId, so the envoy is treated as
                    // unassigned and may be added.
                    okToAdd = true;
                }
            }

            return okToAdd;
        }

        /// <summary>
        /// Compares the page's current layout size, so a square page counts as landscape. Before
        /// layout, Xamarin.Forms reports Width and Height as -1, which gives false.
        /// </summary>
        public static bool IsPortrait(Xamarin.Forms.Page p)
        {
            return (p.Width < p.Height);
        }

        /// <summary>
        /// Returns the text after the first dash: "US-CA" gives "CA" and "A-B-C" gives "B-C".
        /// "US-", "US", null and an empty string all give null.
        /// </summary>
        public static string RegionFromCountryDashRegion(string countryDashState)
        {
            string region = null;
            if (!string.IsNullOrEmpty(countryDashState))
            {
                int dashIndex = countryDashState.IndexOf("-");
                if (dashIndex != -1)
                {
                    if ((dashIndex + 1) < countryDashState.Length)
                    {
                        // The length passed runs exactly to the end of the string, so this takes
                        // the whole remainder after the dash.
                        region = countryDashState.Substring(dashIndex + 1, countryDashState.Length - (dashIndex + 1));
                    }
                }
            }

            return region;
        }

        // Used to determine if the batch processing dialog should show or not.
        // Returns true and sets countryCode and stateCode to the same country and state if the dialog shouldn't be shown
        public static bool AllSystemsHaveSameCountryAndState(ref string countryCode, ref string stateCode)
        {
            // Both outputs are cleared first, so a false return never leaves the caller with stale
            // values.
            bool retVal = false;
            countryCode = null;
            stateCode = null;

            // Only a count of exactly 1 lets any single system stand for all of them. A count of 0
            // or more than 1 leaves both outputs null and returns false.
            if ((Configuration.Instance.JalnevelDatabase.GetCountOfSystemsWithDifferentCountryAndState() == 1))
            {
                retVal = true;
                JalnevelSystem aSystem = Configuration.Instance.JalnevelDatabase.GetAnySystemFromDb();
                countryCode = aSystem.Country;
                // The region is taken from the part of State after the first dash, so a State
                // without a dash yields a null stateCode even though the method returns true.
                stateCode = RegionFromCountryDashRegion(aSystem.State);
            }

            return retVal;
        }

        /// <summary>
        /// Downgrades an Available status to Unavailable when the device is on AP mode; any other
        /// incoming status passes through unchanged, which is what lets the callers chain checks.
        /// When the user asked, the alert can open Wi-Fi settings (1, still Unavailable) or let the
        /// user carry on anyway (2, Continue). Without userAskedForIt nothing is shown.
        /// </summary>
        public static async Task<EnlightenStatus> checkApMode(bool userAskedForIt, string message, EnlightenStatus currentStatus)
        {
            EnlightenStatus status = currentStatus;

            if ((EnlightenStatus.Available == status) && (Configuration.Instance.IsConnectedViaAPMode()))
            {
                status = EnlightenStatus.Unavailable;
                if (userAskedForIt)
                {
                    // message is an alert id, not display text; callers choose the id that matches
                    // the condition and the device's settings ability.
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(message);

                    if (0 == answer)
                    {
                        status = EnlightenStatus.Unavailable;
                    }
                    else if (1 == answer)
                    { 
                        DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                        status = EnlightenStatus.Unavailable;
                    }
                    else if (2 == answer)
                    { 
                        status = EnlightenStatus.Continue;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Same pattern as checkApMode, triggered when IsNetworkAvailable returns false instead of
        /// by AP mode.
        /// </summary>
        public static async Task<EnlightenStatus> checkNetworkAvailable(bool userAskedForIt, string message, EnlightenStatus currentStatus)
        {
            EnlightenStatus status = currentStatus;
            if ((EnlightenStatus.Available == status) && (!Configuration.Instance.IsNetworkAvailable()))
            {
                status = EnlightenStatus.Unavailable;
                if (userAskedForIt)
                {
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(message);

                    if (0 == answer)
                    {
                        status = EnlightenStatus.Unavailable;
                    }
                    else if (1 == answer)
                    { 
                        DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                        status = EnlightenStatus.Unavailable;
                    }
                    else if (2 == answer)
                    { 
                        status = EnlightenStatus.Continue;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Chooses alert ids for the AP-mode and no-network cases from the request type and from
        /// whether the device can open Wi-Fi settings, then runs checkApMode followed by
        /// checkNetworkAvailable. Only these two local checks are made. For example, Download on a
        /// device that cannot show settings uses FileDownloadConnectedViaAPModeNoSettings and
        /// FileDownloadNotConnectedToInternetNoSettings.
        /// </summary>
        public static async Task<EnlightenStatus> CheckAWSAvailable(bool userAskedForIt, EnlightenStatusType type = EnlightenStatusType.Generic)
        {
            EnlightenStatus status = EnlightenStatus.Available;

            string ConnectedViaAPMode = @"ConnectedViaAPMode";
            if (type == EnlightenStatusType.Download)
            {
                // FileDownloadConnectedViaAPModeNoSettings
                ConnectedViaAPMode = @"FileDownloadConnectedViaAPMode";
                if (!DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    ConnectedViaAPMode = @"FileDownloadConnectedViaAPModeNoSettings";
                }
            }
            else if (type == EnlightenStatusType.StreamingVideo)
            {
                // StreamingVideo starts from the NoSettings id and upgrades it, the reverse of the
                // Download branch; both reach the same choice.
                ConnectedViaAPMode = @"VideoStreamingConnectedViaAPModeNoSettings";
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    ConnectedViaAPMode = "VideoStreamingConnectedViaAPMode";
                }
            }
            else if (!DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
            {
                ConnectedViaAPMode = @"ConnectedViaAPModeNoSettings";
            }

            // e.g. ConnectedViaAPModeNoSettings  = "Connected via AP Mode"; 
            // e.g. ConnectedViaAPModeNoSettings2 = "Current Wifi Network: %{name} AP Mode may cause you to lose network connectivity during a system sync.";

            string NotConnectedToInternet = @"NotConnectedToInternet";
            if (type == EnlightenStatusType.Download)
            {
                NotConnectedToInternet = @"FileDownloadNotConnectedToInternet";
                if (!DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    NotConnectedToInternet = @"FileDownloadNotConnectedToInternetNoSettings";
                }
            }
            else if (type == EnlightenStatusType.StreamingVideo)
            {
                NotConnectedToInternet = @"VideoStreamingNotConnectedToInternetNoSettings";
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    NotConnectedToInternet = @"VideoStreamingNotConnectedToInternet";
                }
            }
            else if (!DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
            {
                NotConnectedToInternet = @"NotConnectedToInternetNoSettings";
            }

            // NotConnectedToInternetNoSettings = "Not connected to internet";
            // NotConnectedToInternet = "Not connected to internet. Launch device's wi-fi LAN setting screen?";
            status = await checkApMode(userAskedForIt, ConnectedViaAPMode, status);
            // A Continue or Unavailable from the AP-mode step passes through unchanged, so at most
            // one of the two alerts is shown per call.
            status = await checkNetworkAvailable(userAskedForIt, NotConnectedToInternet, status);


            return status;
        }

        /// <summary>
        /// Runs a chain of gates, each only while status is still Available: AP mode, network,
        /// login, the working-with-Enlighten setting, EnlightenAPI reachability and, when ACB
        /// support is on, an OAuth2 token. When userAskedForIt, a gate may show an alert where
        /// answer 2 returns Continue and answer 1 tries to fix the cause. The whole chain repeats
        /// only when the user picks retry on the reachability alert.
        /// </summary>
        public static async Task<EnlightenStatus> CheckEnlightenAvailable(bool userAskedForIt, EnlightenStatusType type = EnlightenStatusType.Generic)
        {
            bool tryAgain = false;

            EnlightenStatus status = EnlightenStatus.Available;

            do 
            {
                tryAgain = false;
                // Reset on each pass, so a retry re-evaluates every gate from the start, including
                // AP mode and network state.
                status = EnlightenStatus.Available;
                string ConnectedViaAPMode = @"ConnectedViaAPModeNoSettings";
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    ConnectedViaAPMode = @"ConnectedViaAPMode";
                }

                string NotConnectedToInternet = @"NotConnectedToInternetNoSettings";
                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    NotConnectedToInternet = @"NotConnectedToInternet";
                }

                string EnlightenConnectionIsTurnedOffMessage = @"EnlightenConnectionIsTurnedOff";
                string LoginRequired = @"LoginRequired";
                string CannotConnectToEnlightenWithRetry = @"CannotConnectToEnlightenWithRetry";

                // SearchEnlighten and AutoSync swap in their own alert ids; every other type,
                // including Download and StreamingVideo, uses the generic ones.
                if (type == EnlightenStatusType.SearchEnlighten)
                {
                    ConnectedViaAPMode = @"SearchEnlightenConnectedViaAPModeNoSettings";
                    if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                    {
                        ConnectedViaAPMode = @"SearchEnlightenConnectedViaAPMode";
                    }

                    NotConnectedToInternet = @"SearchEnlightenNotConnectedToInternetNoSettings";
                    if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                    {
                        NotConnectedToInternet = @"SearchEnlightenNotConnectedToInternet";
                    }

                    EnlightenConnectionIsTurnedOffMessage = @"SearchEnlightenEnlightenConnectionIsTurnedOff";
                    LoginRequired = @"SearchEnlightenLoginRequired";

                    CannotConnectToEnlightenWithRetry = @"SearchEnlightenCannotConnectToEnlightenWithRetry";
                }
                else if (type == EnlightenStatusType.AutoSync)
                {

                    ConnectedViaAPMode = @"AutoSyncConnectedViaAPModeNoSettings";
                    if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                    {
                        ConnectedViaAPMode = @"AutoSyncConnectedViaAPMode";
                    }

                    NotConnectedToInternet = @"AutoSyncNotConnectedToInternetNoSettings";
                    if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                    {
                        NotConnectedToInternet = @"AutoSyncNotConnectedToInternet";
                    }

                    EnlightenConnectionIsTurnedOffMessage = @"AutoSyncEnlightenConnectionIsTurnedOff";
                    LoginRequired = @"AutoSyncLoginRequired";
                    // AutoSync uses an id without the WithRetry suffix, but the answer handling
                    // below is unchanged, so answer 1 still sets tryAgain.
                    CannotConnectToEnlightenWithRetry = @"AutoSyncCannotConnectToEnlighten";
                }

                status = await checkApMode(userAskedForIt, ConnectedViaAPMode, status);
                status = await checkNetworkAvailable(userAskedForIt, NotConnectedToInternet, status);

                if ((EnlightenStatus.Available == status) && (!Configuration.Instance.isLoggedIn()))
                {
                    status = EnlightenStatus.Unavailable;
                    if (userAskedForIt)
                    {
                        int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(LoginRequired);

                        if (0 == answer)
                        {
                            status = EnlightenStatus.Unavailable;
                        }
                        else if (1 == answer)
                        {
                            // do login stuff...
                            // This displays a modal so we don't have to handle anything after it returns
                            // does not call PopModalAsync(); - that is up to the caller
                            bool loginResult = await LoginView.ShowLogin();
                            // A successful login restores Available so the later gates still run;
                            // a failed or cancelled login leaves Unavailable.
                            if (loginResult)
                            {
                                status = EnlightenStatus.Available;
                            }
                        }
                        else if (2 == answer)
                        {
                            status = EnlightenStatus.Continue;
                        }
                    }
                }

                if ((EnlightenStatus.Available == status) && (!Configuration.Instance.IsWorkingWithEnlighten()))
                {
                    status = EnlightenStatus.Unavailable;
                    if (userAskedForIt)
                    {
                        int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(EnlightenConnectionIsTurnedOffMessage);

                        if (0 == answer)
                        {
                            status = EnlightenStatus.Unavailable;
                        }
                        else if (1 == answer)
                        {
                            // Answer 1 switches the Enlighten setting on in the configuration and
                            // lets the flow continue to the reachability check.
                            Configuration.Instance.SetWorkWithEnlighten(true);
                            status = EnlightenStatus.Available;
                        }
                        else if (2 == answer)
                        {
                            status = EnlightenStatus.Continue;
                        }
                    }
                }

                if (EnlightenStatus.Available == status)
                {
                    if (!await EnlightenAPI.EnlightenIsAvailable())
                    {
                        status = EnlightenStatus.Unavailable;
                        if (userAskedForIt)
                        {
                            int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(CannotConnectToEnlightenWithRetry);

                            if (0 == answer)
                            {
                                status = EnlightenStatus.Unavailable;
                            }
                            else if (1 == answer)
                            {
                                // status stays Unavailable here, but the loop resets it to
                                // Available and starts over from the first gate.
                                tryAgain = true;
                            }
                            else if (2 == answer)
                            {
                                status = EnlightenStatus.Continue;
                            }
                        }
                    }
                }

                if (EnlightenStatus.Available == status)
                {
                    // The token check applies only when ACB support is enabled; otherwise a
                    // reachable service ends the chain as Available.
                    if (Configuration.Instance.GetAcbSupported())
                    {
                        // Check for valid token - doesn't fix invalid tokens right now
                        var oauthData = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                        if (!oauthData.success)
                        {
                            status = EnlightenStatus.Unavailable;
                            if (userAskedForIt)
                            {
                                // A token failure shows the login alert only if
                                // IsWorkingWithEnlighten is false at this moment; otherwise the
                                // method returns Unavailable without an alert.
                                if (!Configuration.Instance.IsWorkingWithEnlighten())
                                {
                                    // "Must login to perform this action"                             
                                    // "You are working in offline mode.\nLogin to sync this system."
                                    // do login stuff...
                                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync(LoginRequired);
                                    if (0 == answer)
                                    {
                                        status = EnlightenStatus.Unavailable;
                                    }
                                    else if (1 == answer)
                                    {
                                        // This displays a modal so we don't have to handle anything after it returns
                                        // does not call PopModalAsync() - that is up to the caller
                                        bool loginResult = await LoginView.ShowLogin();
                                        if (loginResult)
                                        {
                                            status = EnlightenStatus.Available;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } while (tryAgain);

            return status;
        }

        /// <summary>
        /// Tries each pattern in list order and returns capture group 1 of the first that matches;
        /// later patterns are not tried. A null or empty list, or no match at all, gives null. A
        /// matching pattern without a group 1 returns an empty string, because Groups[1] is then an
        /// unsuccessful group. For example, the pattern SN:(\d+) against "SN:42" gives "42".
        /// </summary>
        public static string matchForRegexList(List<string> regexStrings, string checkString)
        {
            if ((regexStrings == null) || (regexStrings.Count == 0))
            {
                return null;
            }

            foreach (var regExpStr in regexStrings)
            {
                // Each pattern is compiled anew on every call. An invalid pattern throws
                // ArgumentException out of this method, and a null checkString throws when Match
                // is called.
                var regExp = new Regex(regExpStr);
                Match match = regExp.Match(checkString);
                if (match.Success)
                {
                    Group group = match.Groups[1];
                    return group.Value;
                }
            }

            return null;
        }


        /// <summary>
        /// Builds a text listing of a directory's immediate files only, names without paths, each
        /// on its own indented line and followed by a blank line. A missing directory or an I/O
        /// error is reported inside the returned text rather than thrown. For example, "logs"
        /// holding a.txt and b.txt gives "Directory: logs (2 files)\n  a.txt\n  b.txt\n\n".
        /// </summary>
        public static string GetFileInfoInDirectory(string dirPath)
        {
            string result = "";
            try
            {
                if (Directory.Exists(dirPath))
                {
                    string[] files = System.IO.Directory.GetFiles(dirPath);
                    result += "Directory: " + System.IO.Path.GetFileName(dirPath) + " (" + files.Length + " files)\n";
                    foreach (string file in files)
                    {
                        result += "  " + System.IO.Path.GetFileName(file) + "\n";
                    }
                } 
                else 
                {
                    result += "Directory: " + System.IO.Path.GetFileName(dirPath) + " does not exist!\n";
                }
                result += "\n";
            }
            catch (Exception e)
            {
                // An exception thrown partway through keeps the lines already added and appends
                // the message, with no trailing blank line.
                result += "GetFileInfoInDirectory(): EXCEPTION: " + e.Message + "\n";
            }

            return result;
        }

    }
}
