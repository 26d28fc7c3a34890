/*
 * Lists the AC batteries already scanned for one battery array and lets the installer scan more or
 * delete them, saving each change to the local database. The constructor loads the array's scanned
 * batteries into an observable list. That list drives the list view, a count label, an empty-state
 * layout and the list height through converters bound to its Count. scan runs a loop over a modal
 * scan page, filling unscanned database rows with scanned serial numbers until a scan fails or the
 * expected count is reached. The state is held in static fields so the converters and the static
 * RemoveBattery, called from each list cell, can reach it, which ties them to the most recently
 * constructed page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class BatteriesPage : BaseContentPage
    {
        public class IntToString : IValueConverter
        {
            /// <summary>
            /// The bound Count value is ignored, and the text is rebuilt from GetScannedCount and
            /// the system's expected battery count. For example, 2 scanned with 4 expected puts 2
            /// and 4 into the two placeholders.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int scannedCount = GetScannedCount();
                return JalnevelLocalization.GetLocalizedString("ACBatteriesScanned").Replace("%{numBatteries}", scannedCount.ToString()).Replace("%{maxNumBatteries}", system.Expected_ACB_Count.ToString());
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        public class IntToVisible : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // This is true only for an empty list, so the empty-state layout shows only when
                // no batteries are listed.
                int input = (int)value;
                if (input <= 0)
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
                throw new NotSupportedException();
            }
        }

        public class IntToHeight : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int input = (int)value;
                // Sizes the list to fit every row without scrolling, e.g. 3 batteries give 3 × 44
                // = 132.
                return input * CELL_HEIGHT;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        // static, available to converters
        static JalnevelSystem system;
        /// <summary>
        /// These are replaced each time a page is constructed, and the converters and static
        /// members read whatever the latest page set.
        /// </summary>
        static JalnevelAcbArray acbArray;
        static ObservableCollection<JalnevelAcBattery> batteryList;
        static int totalBatteries;

        const int CELL_HEIGHT = 44;

        public BatteriesPage(JalnevelSystem targetSystem, JalnevelAcbArray targetAcbArray)
        {
            InitializeComponent();
            system = targetSystem;
            acbArray = targetAcbArray;
            // Counts every battery row for the array, scanned or not. This is the limit that the
            // scan button and the done-button check compare against.
            totalBatteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acbArray.ArrayId).Count;
            // Starts with only the rows that already carry a serial number.
            batteryList = new ObservableCollection<JalnevelAcBattery>(Configuration.Instance.JalnevelDatabase.GetScannedBatteriesFromDbByAcbArrayId(acbArray.ArrayId));

            // Adding or removing a battery, whether by scanning or through a cell's delete action,
            // re-evaluates which of the scan and done buttons is shown.
            batteryList.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs e) =>
            {
                setButtonVisibility();
            };

            listView.ItemsSource = batteryList;

            // These bindings read Count from the collection itself, which raises a change for
            // Count on each add or remove, so the label, the empty-state layout and the height
            // follow the list.
            numBatteriesLabel.SetBinding(Label.TextProperty, new Binding("Count", converter: new IntToString(), source: batteryList));
            noBatteriesLayout.SetBinding(IsVisibleProperty, new Binding("Count", converter: new IntToVisible(), source: batteryList));
            listView.SetBinding(HeightRequestProperty, new Binding("Count", converter: new IntToHeight(), source: batteryList));

            // Clearing the selection keeps a tapped row from staying highlighted.
            listView.ItemSelected += (object sender, SelectedItemChangedEventArgs e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            setButtonVisibility();

            scanButton.Clicked += async (object sender, EventArgs e) =>
            {
                // Below the limit, camera permission is requested first with manual entry allowed,
                // and scanning starts only if it is granted.
                if (GetScannedCount() < totalBatteries)
                {
                    bool allowManualEntry = true;
                    if (await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(allowManualEntry))
                        await scan();
                }
                else
                {
                    // At the limit an alert is shown instead: a singular message for one battery,
                    // or a plural one that receives the listed count.
                    if (batteryList.Count == 1)
                    {
                        ToolkitAlerts.DisplayAlertWithId("MaxExpectedPcus");
                        return;
                    }                   
                    else
                    {
                        Dictionary<String, String> replacementStrings = new Dictionary<String, String>();
                        replacementStrings.Add("%{numBatteries}", batteryList.Count.ToString());
                        ToolkitAlerts.DisplayAlertWithId("MaxExpectedPcusPlural", replacementStrings);
                        return;
                    }
                }
            };

            doneButton.Clicked += async (object sender, EventArgs e) =>
            {
                await Navigation.PopAsync();
            };
        }

        async public Task scan()
        {
            // start scanning. On detecting a code
            //   save battery serial number in sigleton's system componenets list
            //   put batter serial number in battery list

            bool allowManualEntry = true;
            // The scan page stays open for the whole loop, and each ScanAsync call waits for the
            // next code.
            ScanPage scanView = new ScanPage(allowManualEntry, ScanType.ACB, null);
            NavigationPage scanlPageWrapper = new NavigationPage(scanView);
            scanlPageWrapper.BarBackgroundColor = Color.Black;
            scanlPageWrapper.BarTextColor = Color.White;
            await Navigation.PushModalAsync(scanlPageWrapper);
            bool keepScanning = true;
            while (keepScanning)
            {
                ScannedData results = await scanView.ScanAsync();
                if (results.ScanSuccessful)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("Success. Code = {0}", results.AcbSerialNumber));
                    // Each success takes one unscanned row for this array from the database,
                    // assigns the serial, shows it in the list and saves it.
                    JalnevelAcBattery newBattery = Configuration.Instance.JalnevelDatabase.GetUnscannedBatteryFromDbByAcbArrayId(acbArray.ArrayId);
                    newBattery.Serial_Number = results.AcbSerialNumber;
                    batteryList.Add(newBattery);
                    Configuration.Instance.JalnevelDatabase.UpdateBatteryInDb(newBattery);
                    // The array is flagged and saved only the first time it changes locally.
                    if (!acbArray.Updated_Locally)
                    {
                        acbArray.Updated_Locally = true;
                        Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed");
                    // A scan that is not successful ends the loop without calling Done on the scan
                    // page.
                    keepScanning = false;
                }

                // This is checked after every result, and reaching the system's expected count
                // closes the scan page through Done. For example, with 3 expected, the third
                // successful scan ends the loop.
                if (batteryList.Count >= system.Expected_ACB_Count)
                {
                    keepScanning = false;
                    await scanView.Done();
                }
            }
        }

        /// <summary>
        /// Counts only entries with a non-empty serial number, and returns 0 when no page has
        /// created the list yet.
        /// </summary>
        public static int GetScannedCount()
        {
            int battCount = 0;
            if (null == batteryList)
            {
                return 0;
            }

            foreach (JalnevelAcBattery currentBattery in batteryList)
            {
                if (!string.IsNullOrEmpty(currentBattery.Serial_Number))
                {
                    battCount++;
                }
            }
            return battCount;
        }

        public static void RemoveBattery(JalnevelAcBattery battery)
        {
            // The battery row stays in the database with an empty serial instead of being deleted,
            // and totalBatteries is left unchanged.
            battery.Serial_Number = string.Empty;
            Configuration.Instance.JalnevelDatabase.UpdateBatteryInDb(battery);
            if (!acbArray.Updated_Locally) 
            {
                acbArray.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
            }
            // The list is updated last, after the database is saved, and that fires
            // CollectionChanged, which refreshes the bindings and the buttons.
            batteryList.Remove(battery);
        }

        public void setButtonVisibility()
        {
            // Marshalled to the main thread because it changes view visibility and can be
            // triggered by collection events.
            Device.BeginInvokeOnMainThread(() => {          
                // For example, with 4 rows in the array and 4 listed, only the done button shows;
                // with 3 listed, only the scan button shows.
                if (batteryList.Count >= totalBatteries)
                {
                    // set the visiblity to "we are done"
                    doneButtonView.IsVisible = true;
                    scanButtonView.IsVisible = false;
                }
                else
                {
                    // set the visibility to "look for batteries"
                    doneButtonView.IsVisible = false;
                    scanButtonView.IsVisible = true;
                }
            });
        }
    }
}
