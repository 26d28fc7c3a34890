/*
 * Lets an installer scan the barcodes of microinverters and AC batteries to attach them to one
 * Envoy before connecting to it. The constructor loads the devices already stored as unassigned
 * for that Envoy into two observable lists. It binds count labels, empty-state layouts and list
 * heights to each list's Count, then wires the buttons. Each scan session runs in a modal
 * ScanPage, adding and saving every successful read until a scan fails, is cancelled or the list
 * reaches its limit. The Envoy and lists are static, so the row cells' delete actions reach them
 * through static methods that act on whichever page was built last.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public partial class PreconnectScanPage : BaseContentPage
    {
        /// <summary>
        /// Static state replaced by each constructor. The static methods and nested converters read
        /// it, so it always refers to the most recently created page.
        /// </summary>
        static JalnevelEnvoy selectedEnvoy;
        static ObservableCollection<JalnevelDeviceUnassigned> batteryList;
        static ObservableCollection<JalnevelDeviceUnassigned> microinverterList;
        static ConnectEnvoyBaseViewModel envoyConnectBaseViewModel;

        /// <summary>
        /// Height per row, used to size each ListView to exactly fit its items.
        /// </summary>
        const int CellHeight = 44;
        public PreconnectScanPage(JalnevelEnvoy targetEnvoy, ConnectEnvoyBaseViewModel connectEnvoyBaseViewModel)
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, true);
            selectedEnvoy = targetEnvoy;
            envoyConnectBaseViewModel = connectEnvoyBaseViewModel;
            acBatterySection.IsVisible = false;

            // The lists are sorted by serial number only at load; later scans are appended at the
            // end in scan order.
            microinverterList = new ObservableCollection<JalnevelDeviceUnassigned>(Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(selectedEnvoy.EnvoyId, true).OrderBy(i => i.Serial_Number).ToList());
            batteryList = new ObservableCollection<JalnevelDeviceUnassigned>(Configuration.Instance.JalnevelDatabase.GetUnassignedACBatteriesForEnvoyId(selectedEnvoy.EnvoyId, true).OrderBy(b => b.Serial_Number).ToList());

            invertersListView.ItemsSource = microinverterList;
            acBatteriesListView.ItemsSource = batteryList;

            // Count changes on every Add and Remove, which re-runs the converter. The string
            // converters ignore the incoming value and recount the static list.
            preconnectScanNumMicroinvertersScanned.SetBinding(Label.TextProperty, new Binding("Count", BindingMode.Default, new InverterCountIntToString(), null, null, microinverterList));
            preconnectScanNumACBatteriesScanned.SetBinding(Label.TextProperty, new Binding("Count", BindingMode.Default, new ACBatteryCountIntToString(), null, null, batteryList));

            // Each empty-state layout is visible only while its list is empty.
            noMicroinvertersLayout.SetBinding(StackLayout.IsVisibleProperty, new Binding("Count", BindingMode.Default, new ACBatteryCountIntToVisible(), null, null, microinverterList));
            noACBatteriesLayout.SetBinding(StackLayout.IsVisibleProperty, new Binding("Count", BindingMode.Default, new InverterCountIntToVisible(), null, null, batteryList));

            // Height is rows times CellHeight, so 3 inverters give 132.
            invertersListView.SetBinding(ListView.HeightRequestProperty, new Binding("Count", BindingMode.Default, new InverterCountIntToHeight(), null, null, microinverterList));
            acBatteriesListView.SetBinding(ListView.HeightRequestProperty, new Binding("Count", BindingMode.Default, new ACBatteryCountIntToHeight(), null, null, batteryList));

            invertersListView.ItemSelected += (sender, e) =>
            {
                // Selection has no use on this page, so it is cleared at once and no row stays
                // highlighted.
                invertersListView.SelectedItem = null; // de-select the row
            };
            acBatteriesListView.ItemSelected += (sender, e) =>
            {
                acBatteriesListView.SelectedItem = null; // de-select the row
            };

            scanMicroinvertersButton.Clicked += async (sender, e) =>
            {
                // Scanning starts only below the inverter limit, and only after the platform
                // reports camera access. At the limit, an alert shows the maximum with its
                // placeholder filled in.
                if (GetScannedInverterCount() < Configuration.Instance.MAX_INVERTERS_PER_ENVOY){
                    bool cameraAuthorized = true;

					if (await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(cameraAuthorized))
					{
						await scan(microinverterList, batteryList, JalnevelInverter.InvDeviceType.Inverter);
					}
                }else{
                    Dictionary<string, string> replacementDict = new Dictionary<string, string>();
                    replacementDict.Add("%{maximumNumberOfInverters}", Configuration.Instance.MAX_INVERTERS_PER_ENVOY.ToString());
                    await ToolkitAlerts.DisplayAlertWithIdAsync("MaxInvertersScannedPerEnvoy", replacementDict);
                }
            };

            scanACBatteriesButton.Clicked += async (sender, e) =>
            {
                // AC batteries use the fixed limit of 39 per Envoy, the same value scan applies to
                // them.
                if (GetScannedACBatteryCount() < 39){
					bool cameraAuthorized = true;

					if (await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(cameraAuthorized))
					{
						await scan(batteryList, microinverterList, JalnevelInverter.InvDeviceType.ACBattery);
					}
                }else{
                    var replacementDict = new Dictionary<string, string>();
                    replacementDict.Add("%{maxACBatteriesCount}", batteryList.Count.ToString());
                    ToolkitAlerts.DisplayAlertWithId("MaxBatteriesScannedPerEnvoy", replacementDict);
                }
            };

            connectToEnvoyButton.Clicked += async (sender, e) =>
            {
                // The page is popped before the connection is completed, so the connection flow
                // continues from the previous page with a recheck of the Envoy connection.
                await this.Navigation.PopAsync();
                await envoyConnectBaseViewModel.CompleteConnectionToEnvoy(recheckConnectionToEnvoy: true);
            };
        }


		/// <summary>
		/// Validation callback given to ScanPage for each read. A serial absent from the unassigned
		/// table passes, and one already flagged ProvWithoutSystem for this same Envoy is a
		/// duplicate. A device unassigned for a different Envoy, or without the flag, still passes.
		/// </summary>
		ValidateResult validateScan(ScannedData scannedData)
		{
			// This may have been scanned for another system. Ways this is used:
			// - An Envoy may have also been an inverter in another system
			// - Two homes may be in adjacent systems using the same Envoy serial number.
			// This device may also be in the Unassigned Device table
			ValidateResult result = ValidateResult.OkKeepScanning;

			JalnevelDeviceUnassigned unassignedDevice = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceFromDbBySerialNumber(scannedData.PcuSerialNumber);
			if (unassignedDevice == null) {
				// This device hasnt been scanned before 
				return result;
			}

			// The device was already unassigned, so get any info about the previous scan. If we already scanned
			// this device since the last install, that would be bad (the user is scanning a bundle multiple times)

			if (unassignedDevice.ProvWithoutSystem && unassignedDevice.EnvoyId == selectedEnvoy.EnvoyId) {
				result = ValidateResult.DuplicateScan;
			}

			return result;
		}

        /// <summary>
        /// Runs one modal scanning session and feeds the results into myDeviceList. Each successful
        /// read reuses the stored unassigned record for that serial, or creates a new one. It then
        /// stamps the record with this Envoy, the device type and ProvWithoutSystem before adding
        /// and saving it.
        /// </summary>
        public async System.Threading.Tasks.Task scan(ObservableCollection<JalnevelDeviceUnassigned> myDeviceList, ObservableCollection<JalnevelDeviceUnassigned> otherDeviceList, JalnevelInverter.InvDeviceType deviceType)
        {
			// Not a Configuration max, because the Envoy won't report more than 39/Envoy
			int listLimit = 39;
			if (deviceType == JalnevelInverter.InvDeviceType.Inverter)
			{
				// Inverters take their limit from Configuration instead of the fixed 39.
				listLimit = Configuration.Instance.MAX_INVERTERS_PER_ENVOY;
			}

            bool includeDeviceTypeFooter = true;
			// The lambda captures this page, so every read is checked against the static
			// selectedEnvoy.
			Func<ScannedData, ValidateResult> validateFunction = (scannedData) => { return validateScan(scannedData); };
			ScanPage scanView = new ScanPage(includeDeviceTypeFooter, ScanType.PCU, validateFunction);
            var nav = new NavigationPage(scanView);
            nav.BarBackgroundColor = Color.Black;
            nav.BarTextColor = Color.White;
            await this.Navigation.PushModalAsync(nav);

            var keepScanning = true;
            while (keepScanning)
            {
                // Each await yields one scan result; the loop ends on the first unsuccessful one.
                var scannedData = await scanView.ScanAsync();

                if (scannedData.ScanSuccessful)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("Success. Code = {0}", scannedData.PcuSerialNumber));

                    string serialNumberString = scannedData.PcuSerialNumber;

					var successfulScan = Configuration.Instance.JalnevelDatabase.GetUnassignedInverterFromDbBySerialNumber(serialNumberString);
					// An existing record keeps its other stored fields; only EnvoyId, DeviceType
					// and ProvWithoutSystem are overwritten below.
					if (successfulScan == null) {
                        successfulScan = new JalnevelDeviceUnassigned();
                        successfulScan.Serial_Number = serialNumberString;
					}

                    successfulScan.EnvoyId = selectedEnvoy.EnvoyId;
                    successfulScan.DeviceType = (int)deviceType;
                    successfulScan.ProvWithoutSystem = true;
                    // Adding changes Count, which updates the label, empty-state and height
                    // bindings for this list.
                    myDeviceList.Add(successfulScan);

                    // Save this device in the database
                    Configuration.Instance.JalnevelDatabase.AddOrUpdateUnassignedDeviceInDb(successfulScan);
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed");
                    // something went wrong or the user hit cancel, so just bail
                    keepScanning = false;
                }

                // Checked after every iteration, so with a limit of 39 the 39th add ends the
                // session and tells ScanPage it is done. When the scan is cancelled or fails, Done
                // is not called from here.
                if (myDeviceList.Count >= listLimit)
                {
                    keepScanning = false;
                    await scanView.Done();
                }
            }
        }

        /// <summary>
        /// Counts only entries with a non-empty serial, so the result can be lower than
        /// microinverterList.Count. Returns 0 before any page has been created.
        /// </summary>
        public static int GetScannedInverterCount()
        {
            int numScanned = 0;
            if (microinverterList == null){
                return 0;
            }

            foreach (var microinverter in microinverterList){
                if (!string.IsNullOrEmpty(microinverter.Serial_Number)){
                    ++numScanned;
                }
            }

            return numScanned;
        }

        /// <summary>
        /// Same rule as GetScannedInverterCount, applied to batteryList.
        /// </summary>
        public static int GetScannedACBatteryCount()
        {
            int numScanned = 0;
            if (batteryList == null){
                return 0;
            }

            foreach (var battery in batteryList){
                if (!string.IsNullOrEmpty(battery.Serial_Number)){
                    ++numScanned;
                }
            }

            return numScanned;
        }

        /// <summary>
        /// Clears ProvWithoutSystem and saves the record instead of deleting it. The device stays
        /// in the unassigned table but no longer counts as a duplicate scan for this Envoy.
        /// Removing it from the list then updates the bound count, empty-state and height.
        /// </summary>
        public static void RemoveUnassignedACBattery(JalnevelDeviceUnassigned unassignedACBattery)
        {
            unassignedACBattery.ProvWithoutSystem = false;
            Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(unassignedACBattery);
            batteryList.Remove(unassignedACBattery);
        }

		/// <summary>
		/// Inverter counterpart of RemoveUnassignedACBattery, in the same order: clear the flag,
		/// save, then remove from the list.
		/// </summary>
		public static void RemoveUnassignedInverter(JalnevelDeviceUnassigned unassignedInverter)
		{
			unassignedInverter.ProvWithoutSystem = false;
			Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(unassignedInverter);
			microinverterList.Remove(unassignedInverter);
		}

        /// <summary>
        /// Fills %{numMicroinverters} in the localized template with the recount, so 5 serials put
        /// "5" in that spot.
        /// </summary>
        public class InverterCountIntToString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = GetScannedInverterCount();
                return JalnevelLocalization.GetLocalizedString("PreconnectScanNumMicroinvertersScanned").Replace("%{numMicroinverters}",numberOfScannedDevices.ToString());
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Fills %{numBatteries} in its localized template with the battery recount, in the same
        /// way as the inverter converter.
        /// </summary>
        public class ACBatteryCountIntToString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = GetScannedACBatteryCount();
                return JalnevelLocalization.GetLocalizedString("PreconnectScanNumACBatteriesScanned").Replace("%{numBatteries}",numberOfScannedDevices.ToString());
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns true for a count of 0 or less so the empty-state layout shows, and false once
        /// any item exists. It behaves the same as InverterCountIntToVisible.
        /// </summary>
        public class ACBatteryCountIntToVisible : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = (int)value;
                if (numberOfScannedDevices <= 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class InverterCountIntToVisible : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = (int)value;
                if (numberOfScannedDevices <= 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Height equals count times CellHeight, so zero items give a height of 0.
        /// </summary>
        public class ACBatteryCountIntToHeight : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = (int)value;
                return numberOfScannedDevices * CellHeight;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class InverterCountIntToHeight : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int numberOfScannedDevices = (int)value;
                return numberOfScannedDevices * CellHeight;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
