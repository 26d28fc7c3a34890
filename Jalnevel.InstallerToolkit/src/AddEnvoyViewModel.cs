/*
 * Handles an installer's typed or scanned Envoy serial number and attaches that Envoy to the
 * system shown in SystemOverview. ExecuteSaveEnvoyCommand trims and parses the input, asks
 * Utility.OkToAddEnvoyToSystem whether the Envoy may join, and then saves the Envoy and the
 * updated system to the local database. It then refreshes the overview, tells SelectEnvoyViewModel
 * which Envoy was chosen, and hands the serial back to AddArrayViewModel when the page was opened
 * from the add-array flow. Bad or empty input plays the failure sound, shows an alert by id and
 * clears the bound field.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.ViewModels;
using System.Timers;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class AddEnvoyViewModel : BaseViewModel
	{
        #region Private members     
        private INavigation navigation;
        private string serialNumber = string.Empty;
        private SelectEnvoyViewModel selectEnvoyViewModel;
        private SystemOverview systemOverview;
        private bool isFromAddArrayPage;
        private AddArrayViewModel addArrayModel;

        #endregion

        #region Constructor
        public AddEnvoyViewModel(INavigation navigation, SelectEnvoyViewModel selectEnvoyViewModel, SystemOverview systemOverview, bool FromAddArrayPage, AddArrayViewModel addArrayViewModel)
        {
            try
            {
                this.selectEnvoyViewModel = selectEnvoyViewModel;
                this.systemOverview = systemOverview;
                this.isFromAddArrayPage = FromAddArrayPage;
                this.addArrayModel = addArrayViewModel;
                this.navigation = navigation;

            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnvoyViewModel Exception message = " + ex.Message);
            }
        }
        #endregion

        #region Bindable Properties : Entry field
        public const string serialNumberEntryPropertyName = "SerialNumber";

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                // Ordinal comparison returns early when the value is unchanged, so SetProperty
                // runs only on a real change.
                if (string.Equals(serialNumber, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetProperty(ref serialNumber, value, serialNumberEntryPropertyName);
            }
        }

        public const string SaveEnvoyCommandPropertyName = "SaveEnvoy";
        private Command saveEnvoy;
        public Command SaveEnvoy
        {
            get
            {
                return saveEnvoy ??
                    (saveEnvoy = new Command(async () => await ExecuteSaveEnvoyCommand()));
            }
        }
        /// <summary>
        /// The SaveEnvoy command calls this with the default, so a button tap plays the success
        /// sound. Other callers can pass false to save silently.
        /// </summary>
        public async Task ExecuteSaveEnvoyCommand(bool playSound = true)
        {
            try
            {
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    // The trimmed value goes to the backing field, not the property, so no change
                    // notification is raised for it.
                    serialNumber = serialNumber.Trim();
                }

                if (!string.IsNullOrEmpty(serialNumber))
                {
                    // The raw text may hold more than a bare serial. Only a successful parse that
                    // yields a non-empty EnvoySerialNumber is accepted, and that value replaces
                    // the input.
                    ScannedData scannedData = ScannedStringParserUtility.ParseSerialString(serialNumber);
                    if (scannedData.ScanSuccessful && !string.IsNullOrEmpty(scannedData.EnvoySerialNumber))
                    {
                        serialNumber = scannedData.EnvoySerialNumber;
                        bool iqbypassCheck = false;
                        JalnevelEnvoy newjalnevelEnvoySelected = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(serialNumber);
                        // When this returns false, the method ends here without saving, navigating
                        // or showing an alert of its own.
                        bool result = await Utility.OkToAddEnvoyToSystem(systemOverview.systemInfo.System, newjalnevelEnvoySelected, iqbypassCheck);
                        if (result)
                        {
                            if (playSound)
                            {
                                DependencyService.Get<IAudioService>().playSuccessAudio();
                            }

                            // This is called before SystemId is set to the current system and
                            // before the Envoy is written to the database.
                            newjalnevelEnvoySelected.UnassociateEnvoy();

                            newjalnevelEnvoySelected.SystemId = systemOverview.systemInfo.System.SystemId;
                            Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(newjalnevelEnvoySelected);

                            //check if there are unassigned inverters in this envoy then associate those inverters to currect system
                            newjalnevelEnvoySelected.AssociateUnassignedInvertersFromEnvoyToSystem();

                            // The expected battery count on the system is replaced by the value
                            // this call returns, which is computed from the Envoy's prescanned
                            // batteries.
                            systemOverview.systemInfo.System.Expected_ACB_Count = newjalnevelEnvoySelected.CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(systemOverview.systemInfo.System);

                            systemOverview.systemInfo.System.Updated_Locally = true;
                            if (newjalnevelEnvoySelected.Comm_Envoy)
                            {
                                systemOverview.systemInfo.System.Is_a_CE_System = true;
                            }
                            // The system is saved only after Updated_Locally, the battery count
                            // and, for a Comm_Envoy, the CE flag have been set, so a single write
                            // stores all three.
                            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemOverview.systemInfo.System);

                            systemOverview.refreshPage();

                            SyncUtility.AutoAssignEnvoys(systemOverview.systemInfo.System.SystemId, systemOverview.systemInfo.Envoys);
                            selectEnvoyViewModel.setEnvoySelected();
                            if (isFromAddArrayPage)
                            {
                                addArrayModel.isFromAddEnvoyPage = true;
                                addArrayModel.EnvoySerialNumber = newjalnevelEnvoySelected.Serial_Number;
                            }
                            // This page is popped first, and only then is DonePop awaited on the
                            // select-Envoy view model.
                            await navigation.PopAsync();
                            await selectEnvoyViewModel.DonePop();
                            DependencyService.Get<INetworkServices>().StopEnvoysDiscovery();

                            if (systemOverview.systemOverviewModel != null)
                            {
                                // EnvoyList is reloaded from the database after navigation, so the
                                // overview lists the newly added Envoy.
                                systemOverview.systemOverviewModel.EnvoyList = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemOverview.systemInfo.System.SystemId);
                            }

                        }
                    }
                    else
                    {
                        DependencyService.Get<IAudioService>().playFailureAudio();

                        var dict = new Dictionary<string, string>();
                        // The alert with id InvalidSerialNumber gets the rejected serial through
                        // this placeholder key.
                        dict.Add("%{serialNumber}", serialNumber);

                        await ToolkitAlerts.DisplayAlertWithIdAsync("InvalidSerialNumber", dict);

                        // The public setter is used here so that the bound entry field is notified
                        // and cleared.
                        SerialNumber = string.Empty;
                    }

                }
                else
                {
                    DependencyService.Get<IAudioService>().playFailureAudio();

                    await ToolkitAlerts.DisplayAlertWithIdAsync("AtLeastOneSerNum");

                    SerialNumber = string.Empty;
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteSaveEnvoyCommand Exception:: " + ex.Message);
            }
        }
        #endregion

    }
}
