/*
 * Provisions an envoy directly from the device. It compares the inverters, AC batteries and NSRs
 * that the local database lists for the selected envoy with what the envoy reports. It then pushes
 * the device's serials to the envoy in batches, reads them back to confirm them, and can delete
 * entries found only on the envoy. StartProvisioning drives the sequence: SendAGFProfile,
 * ExaminingReceivedData, StopDisablingScan and the three Provision methods run in that order, and
 * then the envoy web view opens. ExaminingReceivedData must run before the Provision methods
 * because it fills the shared sets and lists they read. Most steps report failure through the
 * shared provAborted flag, and once it is set each later step is skipped or cut short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// View model that takes care of provisioning.
    /// </summary>
    public class ProvEnvoyDirectViewModel : BaseViewModel
    {
        /// <summary>
        /// The page whose navigation stack is used to push the web view on completion and to pop
        /// back when an exception escapes StartProvisioning.
        /// </summary>
        private ProvEnvoyDirectView provEnvoyView;
        /// <summary>
        /// Target of every envoy call. Its SystemId and EnvoyId also decide which database rows
        /// count as being on the device.
        /// </summary>
        private JalnevelEnvoy SelectedEnvoy;
        /// <summary>
        /// Shared failure flag. Only the start of StartProvisioning resets it to false. A failed
        /// envoy call, a read-back mismatch or most caught exceptions set it, and each later step
        /// and batch loop checks it.
        /// </summary>
        private bool provAborted;
        /// <summary>
        /// Not read here except to be handed on unchanged to EnvoyWebMasterView.
        /// </summary>
        private object popToView; 

        /// <summary>
        /// Largest number of serials sent in one delete request; 70 envoy-only entries would go out
        /// as 32, 32 and 6.
        /// </summary>
        private int MAX_DELETE_AT_A_TIME = 32;
        /// <summary>
        /// Largest number of serials in one provisioning request; each Continue method slices its
        /// device set into batches of this size.
        /// </summary>
        private int MAX_ADD_AT_A_TIME = 32;

        /// <summary>
        /// Inverters the local database lists for this envoy. ExaminingReceivedData rebuilds it,
        /// and it is read afterwards for batching, the read-back check and the count passed to the
        /// web view.
        /// </summary>
        private HashSet<JalnevelInverter> AllInvertersOnDevice = new HashSet<JalnevelInverter>();
        /// <summary>
        /// Inverters parsed from the envoy's provisioning report. It is filled with Add rather than
        /// replaced, so ExaminingReceivedData clears it first to drop entries from an earlier run.
        /// </summary>
        private HashSet<JalnevelInverter> AllInvertersOnEnvoy = new HashSet<JalnevelInverter>();
        /// <summary>
        /// The six lists below are derived by ExaminingReceivedData from set difference and
        /// intersection of the two sets above; each verified and unverified split tests for an
        /// admin state of 2.
        /// </summary>
        private List<JalnevelInverter> onlyOnDevice = new List<JalnevelInverter>();
        private List<JalnevelInverter> onlyOnEnvoyAndVerified = new List<JalnevelInverter>();
        private List<JalnevelInverter> onlyOnEnvoyAndUnverified = new List<JalnevelInverter>();
        /// <summary>
        /// Union of the two only-on-envoy lists. ProvisionInverters uses this same list object as
        /// its delete queue and drains it batch by batch.
        /// </summary>
        private List<JalnevelInverter> onlyOnEnvoy = new List<JalnevelInverter>();
        private List<JalnevelInverter> onBothAndVerified = new List<JalnevelInverter>();
        private List<JalnevelInverter> onBothAndUnverified = new List<JalnevelInverter>();

        // Battery Vars
        private HashSet<JalnevelAcBattery> AllACBatteriesOnDevice = new HashSet<JalnevelAcBattery>();
        /// <summary>
        /// Same roles as the inverter sets and lists above, for entries the envoy reports under
        /// device type "11".
        /// </summary>
        private HashSet<JalnevelAcBattery> AllACBatteriesOnEnvoy = new HashSet<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnlyOnDevice = new List<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnlyOnEnvoyAndVerified = new List<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnlyOnEnvoyAndUnverified = new List<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnlyOnEnvoy = new List<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnBothAndVerified = new List<JalnevelAcBattery>();
        private List<JalnevelAcBattery> acbOnBothAndUnverified = new List<JalnevelAcBattery>();

        // Nsr Vars
        private HashSet<JalnevelNsr> AllNsrsOnDevice = new HashSet<JalnevelNsr>();
        /// <summary>
        /// Same roles again for NSRs, which the envoy reports under device type "12".
        /// </summary>
        private HashSet<JalnevelNsr> AllNsrsOnEnvoy = new HashSet<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnlyOnDevice = new List<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnlyOnEnvoyAndVerified = new List<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnlyOnEnvoyAndUnverified = new List<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnlyOnEnvoy = new List<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnBothAndVerified = new List<JalnevelNsr>();
        private List<JalnevelNsr> nsrOnBothAndUnverified = new List<JalnevelNsr>();

        /// <summary>
        /// Each flag starts true and is only ever set to false, by the matching Provision method
        /// when nothing differs; the Continue method then still slices and verifies but sends no
        /// batch.
        /// </summary>
        bool inverterProvNeeded = true;
        bool acBatteryProvNeeded = true;
        bool nsrProvNeeded = true;


        /// <summary>
        /// Only stores its arguments; no envoy or database call happens until StartProvisioning
        /// runs.
        /// </summary>
        public ProvEnvoyDirectViewModel(ProvEnvoyDirectView provEnvoyView, JalnevelEnvoy selectedEnvoy, object popToView)
        {
            try {
                this.popToView = popToView;
                this.provEnvoyView = provEnvoyView;
                SelectedEnvoy = selectedEnvoy;
            }
            catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProvEnvoyDirectViewModel ProvEnvoyDirectViewModel exception = " + e.Message);
            }
        }

        /// <summary>
        /// Sends a DELETE to the envoy's scan endpoint before any provisioning. A "FAILED" response
        /// or an exception sets provAborted, and StartProvisioning then skips every Provision
        /// method.
        /// </summary>
        public async Task StopDisablingScan() {
            try {
                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusDisablingScan"));
                var responseString = await SelectedEnvoy.InvokeEnvoyAPI("DELETE", Configuration.Instance.NEW_SCAN_SUFFIX, null, true);
                // Only the exact string "FAILED" counts as failure; any other response is logged
                // and lets provisioning continue.
                if (responseString == "FAILED") {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Disabling Scan Failed");
                    provAborted = true;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "responseString::" + responseString);
            } catch (Exception e) {
                provAborted = true;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception While Disabling Scan::" + e.Message);
            }
        }


        /// <summary>
        /// Uploads the current profile file only when its MD5 differs from the checksum the envoy
        /// reports, so an unchanged profile is not resent. Upload failures and exceptions are only
        /// logged and never set provAborted, so provisioning goes on either way.
        /// </summary>
        public async Task SendAGFProfile() {
            try {
                var filePath = EnvoyProfileDownload.Instance.GetCurrentProfileFilepath();
                // A null path means no profile is available, and the whole step is skipped without
                // contacting the envoy.
                if (filePath != null) {
                    DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusSendingAGFProfiles"));
                    var envoyMD5String = await SelectedEnvoy.getAgfIndex();
                    JObject envoyMD5JSON = JsonConvert.DeserializeObject<JObject>(envoyMD5String);

                    // Uppercased so the comparison with the local hash ignores letter case. A
                    // missing key makes the JObject indexer return null, and the ToString call
                    // then throws into the catch below.
                    string envoyMD5Value = envoyMD5JSON["last_package_profile_md5sum"].ToString().ToUpper();
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy MD5 value: " + envoyMD5Value);

                    var md5 = MD5.Create();
                    var stream = System.IO.File.OpenRead((filePath));

                    // BitConverter writes dash-separated uppercase pairs, for example bytes 0x0A
                    // and 0xFF give "0A-FF"; removing the dashes gives "0AFF", so a full MD5
                    // becomes 32 hex characters to compare with the envoy value.
                    string localMD5 = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToUpper();
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Local MD5 Value: " + localMD5);

                    // The string comparison is ordinal, so any difference in length or character
                    // forces an upload.
                    if (localMD5 != envoyMD5Value) {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MD5 Values different.  Uploading new agf file.");
                        var response = await SelectedEnvoy.UploadAGFProfiles(filePath);
                        // Only status 200 is logged as success; any other status is logged and
                        // otherwise ignored.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HTTP STATUS OK!");
                        }
                        else {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HTTP STATUS FAILED!");
                        }
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "MD5 Values the same.  Skipping Profile Upload.");
                    }
                }
            } catch (System.Exception sendAGFProfileEx) {
                string statusMessage = "Exception attempting to Send AGF Profiles";
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, statusMessage);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProvEnvoyDirectViewModel.SendAGFProfile Exception:: " + sendAGFProfileEx.Message);
            }
        }


        /// <summary>
        /// Chooses the device-side inverter list. An envoy in a system (SystemId not 0) takes every
        /// database inverter for its EnvoyId, and an envoy outside any system takes its unassigned
        /// inverters. On the unassigned path the result is a new list, empty when the query returns
        /// null or nothing.
        /// </summary>
        private List<JalnevelInverter> GetListOfInvertersForProv() {
            List<JalnevelInverter> InvertersToProvision;
            if (SelectedEnvoy.SystemId != 0) {
                InvertersToProvision = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbForEnvoyId(SelectedEnvoy.EnvoyId);
            }
            else {
                // Inverters not assigned to a system
                InvertersToProvision = new List<JalnevelInverter>();
                var unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(SelectedEnvoy.EnvoyId, true);
                if (unassignedInverters != null && unassignedInverters.Count > 0) {
                    // Right now, unassigned inverters are always verified
                    foreach (var inverter in unassignedInverters) {
                        // The fresh objects carry only Serial_Number; every other field keeps the
                        // value a new JalnevelInverter starts with.
                        JalnevelInverter newInverter = new JalnevelInverter();
                        newInverter.Serial_Number = inverter.Serial_Number;
                        InvertersToProvision.Add(newInverter);
                    }
                }
            }

            return InvertersToProvision;
        }

        /// <summary>
        /// Same choice for AC batteries: scanned batteries when the envoy belongs to a system,
        /// otherwise the unassigned-battery query, which is called with false as its second
        /// argument where the inverter query passes true.
        /// </summary>
        private List<JalnevelAcBattery> GetListOfACBatteriesForProv() {
            List<JalnevelAcBattery> ACBatteriesToProvision;
            if (SelectedEnvoy.SystemId != 0) {
                ACBatteriesToProvision = Configuration.Instance.JalnevelDatabase.GetScannedBatteriesFromDbForEnvoyId(SelectedEnvoy.EnvoyId);
            }
            else {
                // AC_Battery not assigned to a system
                ACBatteriesToProvision = new List<JalnevelAcBattery>();
                var unassignedACBatteries = Configuration.Instance.JalnevelDatabase.GetUnassignedACBatteriesForEnvoyId(SelectedEnvoy.EnvoyId, false);
                if (unassignedACBatteries != null && unassignedACBatteries.Count > 0) {
                    foreach (var battery in unassignedACBatteries) {
                        JalnevelAcBattery newAC_Battery = new JalnevelAcBattery();
                        newAC_Battery.Serial_Number = battery.Serial_Number;
                        ACBatteriesToProvision.Add(newAC_Battery);
                    }
                }
            }

            return ACBatteriesToProvision;
        }

        /// <summary>
        /// Device-side NSR list. An envoy with SystemId 0 gets the empty list created here, so no
        /// NSRs are provisioned for it.
        /// </summary>
        private List<JalnevelNsr> GetListOfNsrsForProv() {
            List<JalnevelNsr> NsrsToProvision = new List<JalnevelNsr>();
            if (SelectedEnvoy.SystemId != 0) {
                // NSRs must be on the same system as the envoy for provisioning, so we know we only need those NSRs 
                int SystemId = SelectedEnvoy.SystemId;
                // The envoy count for the system decides the query: with 0 or 1 envoys every NSR
                // of the system is taken, and with 2 or more only those tied to this EnvoyId.
                int SystemSize = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(SystemId).Count;
                if (SystemSize <= 1) {
                    // Load Nsrs repeated on all envoys under same system 
                    NsrsToProvision = Configuration.Instance.JalnevelDatabase.GetNsrBySystemIdInList(SystemId);
                }
                else {
                    // Load Nsrs for current envoy only
                    NsrsToProvision = Configuration.Instance.JalnevelDatabase.GetNsrsByEnvoyId(SelectedEnvoy.EnvoyId);
                }
            }

            return NsrsToProvision;
        }

        /// <summary>
        /// Rebuilds every on-device and on-envoy set and the six derived lists for each device
        /// type, and returns true only when the envoy report was read and parsed. When both
        /// optional sets are given, no envoy or database call is made: they replace the inverter
        /// sets as they are, and the battery and NSR sets stay empty. Passing only one of them
        /// falls back to the normal path.
        /// </summary>
        public async Task<bool> ExaminingReceivedData(HashSet<JalnevelInverter> testAllInvertersOnEnvoy = null, HashSet<JalnevelInverter> testAllInvertersOnDevice = null) {
            try {
                // Clearing comes first so that a failed read leaves no lists from a previous run
                // for the Provision methods to act on.
                onlyOnDevice.Clear();
                onlyOnEnvoyAndUnverified.Clear();
                onlyOnEnvoyAndVerified.Clear();
                onlyOnEnvoy.Clear();
                onBothAndUnverified.Clear();
                onBothAndVerified.Clear();
                AllInvertersOnEnvoy.Clear();
                AllInvertersOnDevice.Clear();

                // ACB
                acbOnlyOnDevice.Clear();
                acbOnlyOnEnvoyAndUnverified.Clear();
                acbOnlyOnEnvoyAndVerified.Clear();
                acbOnlyOnEnvoy.Clear();
                acbOnBothAndUnverified.Clear();
                acbOnBothAndVerified.Clear();
                AllACBatteriesOnEnvoy.Clear();
                AllACBatteriesOnDevice.Clear();

                // NSR
                nsrOnlyOnDevice.Clear();
                nsrOnlyOnEnvoyAndUnverified.Clear();
                nsrOnlyOnEnvoyAndVerified.Clear();
                nsrOnlyOnEnvoy.Clear();
                nsrOnBothAndUnverified.Clear();
                nsrOnBothAndVerified.Clear();
                AllNsrsOnEnvoy.Clear();
                AllNsrsOnDevice.Clear();

                // JSON response Form Server
                string provisionStringFromServer;

                // In the test path this literal only has to differ from "FAILED" so the branch
                // below is taken; it is not parsed.
                if (testAllInvertersOnEnvoy != null && testAllInvertersOnDevice != null) {
                    provisionStringFromServer = "{}";
                }
                else {
                    provisionStringFromServer = await SelectedEnvoy.getProvisioning();
                }
                // getProvisioning signals failure with the literal "FAILED". That ends the method
                // with false, and StartProvisioning then sets provAborted.
                if (provisionStringFromServer != "FAILED") {
                    if (testAllInvertersOnEnvoy != null && testAllInvertersOnDevice != null) {
                        AllInvertersOnEnvoy = testAllInvertersOnEnvoy;
                        AllInvertersOnDevice = testAllInvertersOnDevice;
                    }
                    else {
                        // Each entry of dev_types holds part_nums, each part number holds
                        // serial_nums, and each serial carries sn and admin_state.
                        ProvisionReport provOnEnvoy = JsonConvert.DeserializeObject<ProvisionReport>(provisionStringFromServer);
                        // The device sets are replaced with new HashSets, which also collapses
                        // duplicates in the database lists as judged by each type's own equality.
                        AllInvertersOnDevice = new HashSet<JalnevelInverter>(GetListOfInvertersForProv());
                        AllACBatteriesOnDevice = new HashSet<JalnevelAcBattery>(GetListOfACBatteriesForProv());
                        AllNsrsOnDevice = new HashSet<JalnevelNsr>(GetListOfNsrsForProv());
                        if (provOnEnvoy.dev_types != null) {
                            for (int i = 0; i < provOnEnvoy.dev_types.Count; i++) {
                                // Entries with dev_type "1" become inverters, "11" AC batteries
                                // and "12" NSRs; other types are ignored. Each serial is copied
                                // with its admin state so the verified split below can read it.
                                if (provOnEnvoy.dev_types[i].dev_type.Equals("1")) {
                                    for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                        for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                            JalnevelInverter serialFromEnvoy = new JalnevelInverter();
                                            serialFromEnvoy.Serial_Number = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn;
                                            serialFromEnvoy.Admin_State = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].admin_state;
                                            AllInvertersOnEnvoy.Add(serialFromEnvoy);
                                        }
                                    }
                                }
                                else if (provOnEnvoy.dev_types[i].dev_type.Equals("11")) {
                                    for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                        for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                            JalnevelAcBattery serialFromEnvoy = new JalnevelAcBattery();
                                            serialFromEnvoy.Serial_Number = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn;
                                            serialFromEnvoy.Admin_State = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].admin_state;
                                            AllACBatteriesOnEnvoy.Add(serialFromEnvoy);
                                        }
                                    }
                                }
                                else if (provOnEnvoy.dev_types[i].dev_type.Equals("12")) {
                                    for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                        for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                            JalnevelNsr serialFromEnvoy = new JalnevelNsr();
                                            serialFromEnvoy.SerialNumber = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn;
                                            serialFromEnvoy.AdminState = provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].admin_state;
                                            AllNsrsOnEnvoy.Add(serialFromEnvoy);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // ONLY ON DEVICE
                    onlyOnDevice = new List<JalnevelInverter>(AllInvertersOnDevice.Except(AllInvertersOnEnvoy));
                    // ONLY ON ENVOY VERIFIED
                    onlyOnEnvoyAndVerified = new List<JalnevelInverter>(new List<JalnevelInverter>(AllInvertersOnEnvoy.Except(AllInvertersOnDevice)).Where(inverter => inverter.Admin_State.Equals(2)));
                    // ONLY ON ENVOY UNVERIFIED
                    onlyOnEnvoyAndUnverified = new List<JalnevelInverter>(new List<JalnevelInverter>(AllInvertersOnEnvoy.Except(AllInvertersOnDevice)).Where(inverter => !inverter.Admin_State.Equals(2)));
                    // ONLY ON ENVOY
                    onlyOnEnvoy = new List<JalnevelInverter>(onlyOnEnvoyAndVerified);
                    // onlyOnEnvoy holds the verified entries followed by the unverified ones, so
                    // it covers every envoy entry missing from the device set. Except and
                    // Intersect both yield elements of their first sequence, so the onBoth lists
                    // hold the envoy's copies with the envoy's admin state, while onlyOnDevice
                    // holds device copies.
                    onlyOnEnvoy.AddRange(onlyOnEnvoyAndUnverified);
                    // ON BOTH AND VERIFIED
                    onBothAndVerified = new List<JalnevelInverter>(new List<JalnevelInverter>(AllInvertersOnEnvoy.Intersect(AllInvertersOnDevice)).Where(inverter => inverter.Admin_State.Equals(2)));
                    // ON BOTH AND UNVERIFIED
                    onBothAndUnverified = new List<JalnevelInverter>(new List<JalnevelInverter>(AllInvertersOnEnvoy.Intersect(AllInvertersOnDevice)).Where(inverter => !inverter.Admin_State.Equals(2)));

                    // ACB
                    // ONLY ON DEVICE
                    acbOnlyOnDevice = new List<JalnevelAcBattery>(AllACBatteriesOnDevice.Except(AllACBatteriesOnEnvoy));
                    // ONLY ON ENVOY VERIFIED
                    acbOnlyOnEnvoyAndVerified = new List<JalnevelAcBattery>(new List<JalnevelAcBattery>(AllACBatteriesOnEnvoy.Except(AllACBatteriesOnDevice)).Where(acb => acb.Admin_State.Equals(2)));
                    // ONLY ON ENVOY UNVERIFIED
                    acbOnlyOnEnvoyAndUnverified = new List<JalnevelAcBattery>(new List<JalnevelAcBattery>(AllACBatteriesOnEnvoy.Except(AllACBatteriesOnDevice)).Where(acb => !acb.Admin_State.Equals(2)));
                    // ONLY ON ENVOY
                    acbOnlyOnEnvoy = new List<JalnevelAcBattery>(acbOnlyOnEnvoyAndVerified);
                    // The battery lists follow the same rules, and acbOnlyOnEnvoy is later drained
                    // by the battery delete loop.
                    acbOnlyOnEnvoy.AddRange(acbOnlyOnEnvoyAndUnverified);
                    // ON BOTH AND VERIFIED
                    acbOnBothAndVerified = new List<JalnevelAcBattery>(new List<JalnevelAcBattery>(AllACBatteriesOnEnvoy.Intersect(AllACBatteriesOnDevice)).Where(acb => acb.Admin_State.Equals(2)));
                    // ON BOTH AND UNVERIFIED
                    acbOnBothAndUnverified = new List<JalnevelAcBattery>(new List<JalnevelAcBattery>(AllACBatteriesOnEnvoy.Intersect(AllACBatteriesOnDevice)).Where(acb => !acb.Admin_State.Equals(2)));

                    // NSR
                    // ONLY ON DEVICE
                    nsrOnlyOnDevice = new List<JalnevelNsr>(AllNsrsOnDevice.Except(AllNsrsOnEnvoy));
                    // ONLY ON ENVOY VERIFIED
                    nsrOnlyOnEnvoyAndVerified = new List<JalnevelNsr>(new List<JalnevelNsr>(AllNsrsOnEnvoy.Except(AllNsrsOnDevice)).Where(nsr => nsr.AdminState.Equals(2)));
                    // ONLY ON ENVOY UNVERIFIED
                    nsrOnlyOnEnvoyAndUnverified = new List<JalnevelNsr>(new List<JalnevelNsr>(AllNsrsOnEnvoy.Except(AllNsrsOnDevice)).Where(nsr => !nsr.AdminState.Equals(2)));
                    // ONLY ON ENVOY
                    nsrOnlyOnEnvoy = new List<JalnevelNsr>(nsrOnlyOnEnvoyAndVerified);
                    // The NSR lists follow them too; here the admin state is read from AdminState
                    // rather than Admin_State.
                    nsrOnlyOnEnvoy.AddRange(nsrOnlyOnEnvoyAndUnverified);
                    // ON BOTH AND VERIFIED
                    nsrOnBothAndVerified = new List<JalnevelNsr>(new List<JalnevelNsr>(AllNsrsOnEnvoy.Intersect(AllNsrsOnDevice)).Where(nsr => nsr.AdminState.Equals(2)));
                    // ON BOTH AND UNVERIFIED
                    nsrOnBothAndUnverified = new List<JalnevelNsr>(new List<JalnevelNsr>(AllNsrsOnEnvoy.Intersect(AllNsrsOnDevice)).Where(nsr => !nsr.AdminState.Equals(2)));

                    // Example, where entries sharing a letter compare equal: device {A, B, C} and
                    // envoy {B admin 2, C admin 1, D admin 2} give onlyOnDevice {A},
                    // onlyOnEnvoyAndVerified {D}, onlyOnEnvoyAndUnverified empty, onlyOnEnvoy {D},
                    // onBothAndVerified {B} and onBothAndUnverified {C}. The counts below are only
                    // logged.
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllInvertersOnDevice count::" + AllInvertersOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllInvertersOnEnvoy count::" + AllInvertersOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnDevice count::" + onlyOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnEnvoyAndVerified count::" + onlyOnEnvoyAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnEnvoyAndUnverified count::" + onlyOnEnvoyAndUnverified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onlyOnEnvoy count::" + onlyOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onBothAndVerified count::" + onBothAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "onBothAndUnverified count::" + onBothAndUnverified.Count);

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllACBatteriesOnDevice count::" + AllACBatteriesOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllACBatteriesOnEnvoy count::" + AllACBatteriesOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnlyOnDevice count::" + acbOnlyOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnlyOnEnvoyAndVerified count::" + acbOnlyOnEnvoyAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnlyOnEnvoyAndUnverified count::" + acbOnlyOnEnvoyAndUnverified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnlyOnEnvoy count::" + acbOnlyOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnBothAndVerified count::" + acbOnBothAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "acbOnBothAndUnverified count::" + acbOnBothAndUnverified.Count);

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllNsrsOnDevice count::" + AllNsrsOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AllNsrssOnEnvoy count::" + AllNsrsOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnlyOnDevice count::" + nsrOnlyOnDevice.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnlyOnEnvoyAndVerified count::" + nsrOnlyOnEnvoyAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnlyOnEnvoyAndUnverified count::" + nsrOnlyOnEnvoyAndUnverified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnlyOnEnvoy count::" + nsrOnlyOnEnvoy.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnBothAndVerified count::" + nsrOnBothAndVerified.Count);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nsrOnBothAndUnverified count::" + nsrOnBothAndUnverified.Count);

                    // True means the lists are current; it does not mean that anything differs
                    // between device and envoy.
                    return true;
                }else {
                    // Getting data from server failed.
                    return false;
                }

            } catch (System.Exception examiningReceivedDataEx) {
                // Any parse or database exception is reported as false, the same as a failed read,
                // so StartProvisioning aborts.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExaminingReceivedData exception::" + examiningReceivedDataEx.Message);
                return false;
            }
        }

        /// <summary>
        /// Pushes the device's inverters to the envoy and handles inverters that only the envoy
        /// has. The user is asked about deleting them before provisioning starts, but any deletes
        /// run only after provisioning. A result of 0 from the alert chooses delete.
        /// </summary>
        public async Task ProvisionInverters() {

            // Entries on both sides with admin state 2 do not count toward the need, so a fully
            // matched and verified set skips the sends.
            if (onlyOnDevice.Count == 0 && onBothAndUnverified.Count == 0 && onlyOnEnvoy.Count == 0) {
                // there is no need for inverter provisioning as envoy and the mobile have same inverters to provision.
                inverterProvNeeded = false;
            }

            // Any envoy-only entry, verified or not, triggers the delete prompt; the plural alert
            // receives the count through the %{inverterCount} placeholder.
            if (onlyOnEnvoy.Count != 0) {
                int result;
                if (onlyOnEnvoy.Count == 1) {
                    // We found a verified inverter on the envoy that does not exist on the device.
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedSingular");
                }
                else {
                    var dict = new Dictionary<string, string>();
                    dict.Add("%{inverterCount}", onlyOnEnvoy.Count.ToString());
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedPlural", dict);
                }
                var doOptionalDelete = result == 0;
                bool provisioningSuccess = await ContinueInverterProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Provision Completed Status: " + provisioningSuccess);

                // Deletes only when provisioning did not abort, the user chose delete, and entries
                // remain.
                if (!provAborted && doOptionalDelete && onlyOnEnvoy.Count > 0) {
                    // This is the same list object as onlyOnEnvoy, so each RemoveRange also
                    // shrinks the field; after a complete run onlyOnEnvoy is empty.
                    List<JalnevelInverter> serialsToDelete = onlyOnEnvoy;
                    int DeleteCount;

                    // With 40 entries the first pass sends 32 and leaves 8, and the second sends 8
                    // and breaks on zero. A failed batch sets provAborted, and the while condition
                    // then stops the loop with the rest unsent.
                    do {
                        if (serialsToDelete.Count >= MAX_DELETE_AT_A_TIME) {
                            DeleteCount = MAX_DELETE_AT_A_TIME;
                        }
                        else {
                            DeleteCount = serialsToDelete.Count;
                        }

                        List<JalnevelInverter> serialsThisTime = serialsToDelete.GetRange(0, DeleteCount);
                        serialsToDelete.RemoveRange(0, DeleteCount);

                        var deletesuccess = await SelectedEnvoy.provDelete(serialsThisTime);
                        if (!deletesuccess) {
                            provAborted = true;
                        }

                        if (serialsToDelete.Count == 0) {
                            break;
                        }
                    } while (!provAborted);

                }
            }
            else {
                // With no envoy-only entries there is nothing to ask about, so provisioning runs
                // straight away.
                bool provisioningSuccess = await ContinueInverterProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Provision Completed Status: " + provisioningSuccess);
            }
        }

        /// <summary>
        /// Same flow as ProvisionInverters for AC batteries: set acBatteryProvNeeded, prompt about
        /// envoy-only batteries, provision, then delete in batches if the user agreed and nothing
        /// aborted.
        /// </summary>
        public async Task ProvisionACBatteries() {
            if (acbOnlyOnDevice.Count == 0 && acbOnBothAndUnverified.Count == 0 && acbOnlyOnEnvoy.Count == 0) {
                // there is no need for inverter provisioning as envoy and the mobile have same AC_Batteries to provision.
                acBatteryProvNeeded = false;
            }

            if (acbOnlyOnEnvoy.Count != 0) {
                int result;
                // AC_Batteries are only deleted from the envoy if there are > 0 AC_Batteries being provisioned 
                if (acbOnlyOnEnvoy.Count == 1) {
                    // We found a verified inverter on the envoy that does not exist on the device.
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedAcbsSingular");
                }
                else {
                    var dict = new Dictionary<string, string>();
                    // The plural battery alert receives its count through the %{numBatteries}
                    // placeholder.
                    dict.Add("%{numBatteries}", acbOnlyOnEnvoy.Count.ToString());
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedAcbsPlural", dict);
                }
                var doOptionalDelete = result == 0;
                bool provisioningSuccess = await ContinueAcbProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AC Battery Provision Completed Status: " + provisioningSuccess);

                if (!provAborted && doOptionalDelete && acbOnlyOnEnvoy.Count > 0) {
                    // As with inverters, this drains acbOnlyOnEnvoy itself; batches go to
                    // provDeleteAcbs, and a failed batch stops the loop.
                    List<JalnevelAcBattery> serialsToDelete = acbOnlyOnEnvoy;
                    int DeleteCount;

                    do {
                        if (serialsToDelete.Count >= MAX_DELETE_AT_A_TIME) {
                            DeleteCount = MAX_DELETE_AT_A_TIME;
                        }
                        else {
                            DeleteCount = serialsToDelete.Count;
                        }

                        List<JalnevelAcBattery> serialsThisTime = serialsToDelete.GetRange(0, DeleteCount);
                        serialsToDelete.RemoveRange(0, DeleteCount);

                        var deletesuccess = await SelectedEnvoy.provDeleteAcbs(serialsThisTime);
                        if (!deletesuccess) {
                            provAborted = true;
                        }

                        if (serialsToDelete.Count == 0) {
                            break;
                        }
                    } while (!provAborted);

                }
            }
            else {
                bool provisioningSuccess = await ContinueAcbProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AC Battery Provision Completed Status: " + provisioningSuccess);
            }
        }

        /// <summary>
        /// Same flow again for NSRs, with nsrProvNeeded, the NSR alerts and provDeleteNsrs.
        /// </summary>
        public async Task ProvisionNsrs() {
            if (nsrOnlyOnDevice.Count == 0 && nsrOnBothAndUnverified.Count == 0 && nsrOnlyOnEnvoy.Count == 0) {
                // there is no need for inverter provisioning as envoy and the mobile have same Nsrs to provision.
                nsrProvNeeded = false;
            }

            if (nsrOnlyOnEnvoy.Count != 0) {
                int result;
                // Nsrs are only deleted from the envoy if there are > 0 Nsrs being provisioned 
                if (nsrOnlyOnEnvoy.Count == 1) {
                    // We found a verified nsr on the envoy that does not exist on the device.
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedNsrsSingular");
                }
                else {
                    var dict = new Dictionary<string, string>();
                    dict.Add("%{numNsrs}", nsrOnlyOnEnvoy.Count.ToString());
                    result = await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectWantToDeleteVerifiedNsrsPlural", dict);
                }
                var doOptionalDelete = result == 0;
                bool provisioningSuccess = await ContinueNsrProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Nsr Provision Completed Status: " + provisioningSuccess);

                if (!provAborted && doOptionalDelete && nsrOnlyOnEnvoy.Count > 0) {
                    // This drains nsrOnlyOnEnvoy in batches of MAX_DELETE_AT_A_TIME, stopping at
                    // the first failed batch.
                    List<JalnevelNsr> serialsToDelete = nsrOnlyOnEnvoy;
                    int DeleteCount;

                    do {
                        if (serialsToDelete.Count >= MAX_DELETE_AT_A_TIME) {
                            DeleteCount = MAX_DELETE_AT_A_TIME;
                        }
                        else {
                            DeleteCount = serialsToDelete.Count;
                        }

                        List<JalnevelNsr> serialsThisTime = serialsToDelete.GetRange(0, DeleteCount);
                        serialsToDelete.RemoveRange(0, DeleteCount);

                        var deletesuccess = await SelectedEnvoy.provDeleteNsrs(serialsThisTime);
                        if (!deletesuccess) {
                            provAborted = true;
                        }

                        if (serialsToDelete.Count == 0) {
                            break;
                        }
                    } while (!provAborted);

                }
            }
            else {
                bool provisioningSuccess = await ContinueNsrProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Nsr Provision Completed Status: " + provisioningSuccess);
            }
        }

        /// <summary>
        /// Runs the whole sequence and ends by opening the envoy web view, unless an exception
        /// escapes, in which case it pops back to the previous page instead. Each step after
        /// ExaminingReceivedData is guarded by provAborted, so the first failure skips the later
        /// provisioning steps while the final status and the web view still follow.
        /// </summary>
        public async Task StartProvisioning() {
            try {
                // Records whether any step ran, so a run with nothing to do shows neither the
                // success nor the failure status.
                bool provisioningAttempted = false;
                provAborted = false;
                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusConnectingToEnvoy"));

                // The profile is sent before the report is read, and its outcome never aborts the
                // run.
                if (((JalnevelEnvoy)SelectedEnvoy).envoySupportsAGF()) {
                    await SendAGFProfile();
                }

                // A false result skips every later step; the web view still opens, and because no
                // step ran no final status is shown.
                var result = await ExaminingReceivedData();
                provAborted = !result;

                // Batteries count only when the configuration supports them; otherwise
                // acBatteryCount stays 0 and the battery step is skipped as well.
                var inverterCount = AllInvertersOnDevice.Count;
                var acBatteryCount = 0;
                if (Configuration.Instance.GetAcbSupported()) {
                    acBatteryCount = AllACBatteriesOnDevice.Count;
                }

                // The scan is stopped once, before any provisioning, when at least one inverter or
                // battery is to be sent; NSRs alone do not trigger it. For example, 0 inverters
                // and 3 supported batteries still stop the scan.
                if (!provAborted && (inverterCount + acBatteryCount) > 0) {
                    provisioningAttempted = true;
                    await StopDisablingScan();
                }
                if (!provAborted && inverterCount > 0) {
                    provisioningAttempted = true;
                    await ProvisionInverters();
                }
                // Batteries also need envoy support; with batteries on the device but no envoy
                // support this step is skipped without an alert.
                if (!provAborted && acBatteryCount > 0 && ((JalnevelEnvoy)SelectedEnvoy).envoySupportsACBatteries()) {
                    provisioningAttempted = true;
                    await ProvisionACBatteries();
                }
                // NSRs are provisioned only on envoys reporting software 4.9.0 or later, and
                // ProvisionNsrs then runs and marks the run as attempted even when the device has
                // no NSRs. Older envoys with device NSRs get an alert, and the run continues
                // without them.
                if(!provAborted) {
                    if (SelectedEnvoy.GetSoftwareVersion() >= new Version(4, 9, 0)) {
                        provisioningAttempted = true;
                        await ProvisionNsrs();
                    } 
                    else if (AllNsrsOnDevice.Count() > 0) {
                        await ToolkitAlerts.DisplayAlertWithIdAsync("ProvDirectNSREnvoyVersion");
                    }
                }

                // A failed run shows the failure status and then a general network alert before
                // the web view opens.
                if (provisioningAttempted) {
                    if (!provAborted) {
                        DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusFinishedWithSuccess"));
                    }
                    else {
                        DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusFinishedWithFailure"));
                        await ToolkitAlerts.DisplayAlertWithIdAsync("GeneralEnvoyNetworkError");
                    }
                }
                // Opened whether the run succeeded, failed or had nothing to do.
                await OpenEnvoyWebView();
            }
            catch (Exception e) {
                provAborted = true;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Provisioning exception::" + e.Message);
                // On an escaped exception the navigation bar is shown again and this page is
                // popped instead of opening the web view.
                NavigationPage.SetHasNavigationBar(provEnvoyView, true);
                await provEnvoyView.Navigation.PopAsync();
            }

        }


        /// <summary>
        /// Optionally clears the envoy's sessions, waits one second, and pushes EnvoyWebMasterView
        /// with the device-side counts of inverters, batteries and NSRs. It then removes this page
        /// from the stack, so going back from the web view skips the provisioning page.
        /// </summary>
        async Task OpenEnvoyWebView() {
            if (Configuration.Instance.DeleteSessionsOnConnect()) {
                if (((JalnevelEnvoy)SelectedEnvoy).envoySupportsSessionIds()) {
                    await SelectedEnvoy.deleteAllSessions();
                }
            }

            await Task.Delay(new TimeSpan(0, 0, 1));
            // SystemId is passed as it stands, including 0 for an envoy outside any system.
            var system = Configuration.Instance.JalnevelDatabase.GetSystemById(SelectedEnvoy.SystemId);
            // The counts come from the device sets built by ExaminingReceivedData, not from what
            // the envoy accepted, and the battery count is passed even when batteries were not
            // provisioned.
            var envoyWebMasterView = new EnvoyWebMasterView(SelectedEnvoy, AllInvertersOnDevice.Count, AllACBatteriesOnDevice.Count, AllNsrsOnDevice.Count, system, this, popToView);
            await provEnvoyView.Navigation.PushAsync(envoyWebMasterView);
            // Removal comes after the push, so this page is still on the stack when the new page
            // is pushed from it.
            provEnvoyView.Navigation.RemovePage(provEnvoyView);

        }


        /// <summary>
        /// Reads the provisioning report back and sets provAborted unless every inverter in
        /// AllInvertersOnDevice appears among the envoy's dev_type "1" serials. It stops at the
        /// first missing serial, and a failed read or an exception also sets the flag.
        /// </summary>
        async Task checkProvisioningData() {
            try {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "started Provisioning data ckecking");
                string provisionInEnvoyText = await SelectedEnvoy.getProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::" + provisionInEnvoyText);
                if (provisionInEnvoyText != "FAILED") {
                    ProvisionReport provOnEnvoy = JsonConvert.DeserializeObject<ProvisionReport>(provisionInEnvoyText);
                    // Matching uses the serial string only, through List.Contains with ordinal,
                    // case-sensitive comparison, so admin state plays no part in this check.
                    List<string> SerialInEnvoy = new List<string>();
                    if (provOnEnvoy.dev_types != null) {
                        for (int i = 0; i < provOnEnvoy.dev_types.Count; i++) {
                            if (provOnEnvoy.dev_types[i].dev_type.Equals("1")) {
                                for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                    for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                        SerialInEnvoy.Add(provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn);
                                    }
                                }
                            }
                        }
                    }

                    // we only need to verify the inverters which are provisioned for this system. If an inverter serial number is not in provisioning list , we did not send it for provisioning anyway.
                    // the envoy may actually have additional inverters than the mobile knows about, and that's ok too.
                    foreach (JalnevelInverter serialToVerify in AllInvertersOnDevice) {
                        // Example: device {A, B} against envoy serials {B, C} fails on A and
                        // stops, while against {A, B, C} it passes.
                        if(!SerialInEnvoy.Contains(serialToVerify.Serial_Number)) {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::inverter not found on envoy::" + serialToVerify.Serial_Number);
                            provAborted = true;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::Aborting remaining check");
                            break;
                        }
                    }
                }
                else {
                    // Getting data from server failed.
                    provAborted = true;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "completed Provisioning data ckecking");
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "checkProvisioningData exception::" + e.Message);
                provAborted = true;
            }
        }

        /// <summary>
        /// Same read-back check for AC batteries, comparing Serial_Number against the envoy's
        /// dev_type "11" serials.
        /// </summary>
        async Task checkAcbProvisioningData() {
            try {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "started ACB Provisioning data ckecking");
                string provisionInEnvoyText = await SelectedEnvoy.getProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::" + provisionInEnvoyText);
                if (provisionInEnvoyText != "FAILED") {
                    ProvisionReport provOnEnvoy = JsonConvert.DeserializeObject<ProvisionReport>(provisionInEnvoyText);
                    List<string> SerialInEnvoy = new List<string>();
                    if (provOnEnvoy.dev_types != null) {
                        for (int i = 0; i < provOnEnvoy.dev_types.Count; i++) {
                            if (provOnEnvoy.dev_types[i].dev_type.Equals("11")) {
                                for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                    for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                        SerialInEnvoy.Add(provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn);
                                    }
                                }
                            }
                        }
                    }

                    // we only need to verify the ACBs which are provisioned for this system. If an ACB serial number is not in provisioning list , we did not send it for provisioning anyway.
                    // the envoy may actually have additional ACBs than the mobile knows about, and that's ok too.
                    foreach (JalnevelAcBattery serialToVerify in AllACBatteriesOnDevice) {
                        // The first battery missing from the envoy list sets provAborted and ends
                        // the loop; extra envoy serials are ignored.
                        if (!SerialInEnvoy.Contains(serialToVerify.Serial_Number)) {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::acb not found on envoy::" + serialToVerify.Serial_Number);
                            provAborted = true;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::Aborting remaining acb check");
                            break;
                        }
                    }
                }
                else {
                    // Getting data from server failed.
                    provAborted = true;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "completed Provisioning data ckecking");
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "checkProvisioningData exception::" + e.Message);
                provAborted = true;
            }
        }

        /// <summary>
        /// Same read-back check for NSRs, comparing SerialNumber against the envoy's dev_type "12"
        /// serials.
        /// </summary>
        async Task checkNsrProvisioningData() {
            try {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "started NSR Provisioning data ckecking");
                string provisionInEnvoyText = await SelectedEnvoy.getProvisioning();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::" + provisionInEnvoyText);
                if (provisionInEnvoyText != "FAILED") {
                    ProvisionReport provOnEnvoy = JsonConvert.DeserializeObject<ProvisionReport>(provisionInEnvoyText);
                    List<string> SerialInEnvoy = new List<string>();
                    if (provOnEnvoy.dev_types != null) {
                        for (int i = 0; i < provOnEnvoy.dev_types.Count; i++) {
                            if (provOnEnvoy.dev_types[i].dev_type.Equals("12")) {
                                for (int j = 0; j < provOnEnvoy.dev_types[i].part_nums.Count; j++) {
                                    for (int k = 0; k < provOnEnvoy.dev_types[i].part_nums[j].serial_nums.Count; k++) {
                                        SerialInEnvoy.Add(provOnEnvoy.dev_types[i].part_nums[j].serial_nums[k].sn);
                                    }
                                }
                            }
                        }
                    }

                    // we only need to verify the Nsrs which are provisioned for this system. If a Nsr serial number is not in provisioning list , we did not send it for provisioning anyway.
                    // the envoy may actually have additional Nsrs than the mobile knows about, and that's ok too.
                    foreach (JalnevelNsr serialToVerify in AllNsrsOnDevice) {
                        // The first NSR missing from the envoy list sets provAborted and ends the
                        // loop.
                        if (!SerialInEnvoy.Contains(serialToVerify.SerialNumber)) {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::nsr not found on envoy::" + serialToVerify.SerialNumber);
                            provAborted = true;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "check Provision data::Aborting remaining nsr check");
                            break;
                        }
                    }
                }
                else {
                    // Getting data from server failed.
                    provAborted = true;
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "completed Provisioning data ckecking");
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "checkProvisioningData exception::" + e.Message);
                provAborted = true;
            }
        }

        /// <summary>
        /// Sends every inverter in AllInvertersOnDevice, not only the missing ones, in batches of
        /// MAX_ADD_AT_A_TIME, then verifies them with checkProvisioningData. It returns false only
        /// when a batch send fails or an exception is caught; a caught exception does not touch
        /// provAborted. A verification mismatch only sets provAborted, which is what
        /// StartProvisioning reads.
        /// </summary>
        private async Task<bool> ContinueInverterProvisioning() {
            try {

                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusSendingInverterProvisioning"));
                bool ProvisioningCompleted = true;
                if (AllInvertersOnDevice.Count > 0) {
                    // Works on a copy, so slicing leaves AllInvertersOnDevice whole for the
                    // read-back check and the web view counts.
                    List<JalnevelInverter> serailNumtoAdd = new List<JalnevelInverter>(AllInvertersOnDevice);
                    int numToProv;

                    // With 70 inverters the batches are 32, 32 and 6. When inverterProvNeeded is
                    // false every slice is taken but none is sent, and once provAborted is set the
                    // loop ends after the current slice.
                    do {
                        if (serailNumtoAdd.Count >= MAX_ADD_AT_A_TIME) {
                            numToProv = MAX_ADD_AT_A_TIME;
                        }
                        else {
                            numToProv = serailNumtoAdd.Count;
                        }

                        List<JalnevelInverter> serialsThisTime = serailNumtoAdd.GetRange(0, numToProv);
                        serailNumtoAdd.RemoveRange(0, numToProv);

                        if (!provAborted && inverterProvNeeded) {
                            // A false result ends the loop after this batch and marks the run as
                            // aborted.
                            var provsuccess = await SelectedEnvoy.setProvisioning(serialsThisTime);
                            if (!provsuccess) {
                                provAborted = true;
                                ProvisioningCompleted = false;
                            }
                        }


                    } while (serailNumtoAdd.Count != 0 && !provAborted);

                    // Verify Inverter
                    DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusInverterVerifying"));
                }
                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusInverterVerifying"));
                // A one-second pause separates the last send from the read-back.
                await Task.Delay(new TimeSpan(0, 0, 1));
                // Because provAborted is shared, an abort from this loop or from an earlier step
                // also skips the read-back.
                if (!provAborted) {
                    await checkProvisioningData();
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provAborted : " + provAborted);
                return ProvisioningCompleted;
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ContinueProvisioning exception::" + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Battery counterpart of ContinueInverterProvisioning, using setAcbProvisioning,
        /// acBatteryProvNeeded and checkAcbProvisioningData, with the same return and flag rules.
        /// </summary>
        private async Task<bool> ContinueAcbProvisioning() {
            try {

                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusSendingACBatteryProvisioning"));
                bool ProvisioningCompleted = true;
                if (AllACBatteriesOnDevice.Count > 0) {
                    // Copy for the same reason as with inverters, so AllACBatteriesOnDevice stays
                    // whole for the read-back.
                    List<JalnevelAcBattery> serailNumtoAdd = new List<JalnevelAcBattery>(AllACBatteriesOnDevice);
                    int numToProv;

                    do {
                        if (serailNumtoAdd.Count >= MAX_ADD_AT_A_TIME) {
                            numToProv = MAX_ADD_AT_A_TIME;
                        }
                        else {
                            numToProv = serailNumtoAdd.Count;
                        }

                        List<JalnevelAcBattery> serialsThisTime = serailNumtoAdd.GetRange(0, numToProv);
                        serailNumtoAdd.RemoveRange(0, numToProv);

                        if (!provAborted && acBatteryProvNeeded) {
                            var provsuccess = await SelectedEnvoy.setAcbProvisioning(serialsThisTime);
                            if (!provsuccess) {
                                provAborted = true;
                                ProvisioningCompleted = false;
                            }
                        }


                    } while (serailNumtoAdd.Count != 0 && !provAborted);

                    // Verify AC Battery
                    DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusACBatteryVerifying"));
                }
                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusACBatteryVerifying"));
                await Task.Delay(new TimeSpan(0, 0, 1));
                if (!provAborted) {
                    await checkAcbProvisioningData();
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provAborted : " + provAborted);
                return ProvisioningCompleted;
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ContinueAcbProvisioning exception::" + e.Message);
                return false;
            }

        }

        /// <summary>
        /// NSR counterpart, using setNsrProvisioning, nsrProvNeeded and checkNsrProvisioningData,
        /// with the same return and flag rules.
        /// </summary>
        private async Task<bool> ContinueNsrProvisioning() {
            try {

                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusSendingNSRProvisioning"));
                bool ProvisioningCompleted = true;
                if (AllNsrsOnDevice.Count > 0) {
                    // Copy so that AllNsrsOnDevice stays whole for the read-back check and the NSR
                    // count passed to the web view.
                    List<JalnevelNsr> serailNumtoAdd = new List<JalnevelNsr>(AllNsrsOnDevice);
                    int numToProv;

                    do {
                        if (serailNumtoAdd.Count >= MAX_ADD_AT_A_TIME) {
                            numToProv = MAX_ADD_AT_A_TIME;
                        }
                        else {
                            numToProv = serailNumtoAdd.Count;
                        }

                        List<JalnevelNsr> serialsThisTime = serailNumtoAdd.GetRange(0, numToProv);
                        serailNumtoAdd.RemoveRange(0, numToProv);

                        if (!provAborted && nsrProvNeeded) {
                            var provsuccess = await SelectedEnvoy.setNsrProvisioning(serialsThisTime);
                            if (!provsuccess) {
                                provAborted = true;
                                ProvisioningCompleted = false;
                            }
                        }


                    } while (serailNumtoAdd.Count != 0 && !provAborted);

                    // Verify Nsr
                    DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusNSRVerifying"));
                }
                DependencyService.Get<ChangeProvStatus>().updateStatus(JalnevelLocalization.GetLocalizedString("ProvDirectStatusNSRVerifying"));
                await Task.Delay(new TimeSpan(0, 0, 1));
                if (!provAborted) {
                    await checkNsrProvisioningData();
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provAborted : " + provAborted);
                return ProvisioningCompleted;
            } catch (Exception e) {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ContinueAcbProvisioning exception::" + e.Message);
                return false;
            }

        }

    }
}
