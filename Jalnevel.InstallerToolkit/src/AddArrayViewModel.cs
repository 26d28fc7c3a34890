/*
 * Backs the page for adding or editing a solar array: it holds the form's values as text and, on
 * save, checks the name, ties the chosen envoy to the current system, then either updates the
 * existing array with its nodes and inverters or inserts a new one and creates its nodes. The
 * constructor stores the page, grid and system references, seeds a default azimuth from the
 * system's country, loads the stored array's values in edit mode and picks the system's envoy when
 * it has exactly one. Save and Cancel both clear the shared Configuration grid flags, refresh the
 * system overview and pop the page. enlightenRect turns the row and column counts and a stored
 * position string into the array's layout rectangle.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Xamarin.Forms;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// All numeric form values are kept as strings so they can bind straight to text entries; they
    /// are parsed only at save time or inside enlightenRect, so text that is not a number shows up
    /// there as a parse exception.
    /// </summary>
    public class AddArrayViewModel : BaseViewModel
    {
        #region Fields

        INavigation navigation;
        /// <summary>
        /// Set by callers after construction; when present, an envoy newly attached during save
        /// takes its IP address.
        /// </summary>
        public JalnevelEnvoy selectedEnvoy;
        /// <summary>
        /// A second property name raised alongside "ArrayOrientation" on each change; it is a
        /// public field, so a caller can change which extra name is raised.
        /// </summary>
        public string ArrayOrientationProperty = "OrientationProperty";

        /// <summary>
        /// enlightenRect and the node rotation both compare against "Portrait" exactly, so any
        /// other string, including different letter case, is treated as landscape.
        /// </summary>
        string arrayOrientation = "Portrait";
        public string ArrayOrientation
        {
            get
            {
                return arrayOrientation;
            }
            set
            {
                if (String.Equals(arrayOrientation, value, StringComparison.Ordinal))
                    return;


                if (ArrayOrientation != value)
                {
                    arrayOrientation = value;
                    OnPropertyChanged("ArrayOrientation");
                    OnPropertyChanged(ArrayOrientationProperty);
                }
            }
        }

        JalnevelArray addArrayInfo;
        /// <summary>
        /// True when the page edits addArrayInfo; it decides whether setArrayDetails loads stored
        /// values, whether save updates or inserts, and whether a name match with the same ArrayId
        /// is allowed.
        /// </summary>
        bool FromEditArray;

        SystemOverview systemOverview;
        ArrayGridView arrayView;
        /// <summary>
        /// Blocks a second save from starting while the first one is still awaiting; set at the
        /// start of a save and cleared on the blank-name, duplicate, over-long-name and
        /// outer-exception paths.
        /// </summary>
        bool isSaveInProgress = false;

        IUpdateGridView _gridRenderer;
        AddArrayView addArrayView;
        /// <summary>
        /// Public field read by the EnvoySerialNumber getter; when true the getter leaves IsBusy
        /// untouched. It still holds false while the constructor runs.
        /// </summary>
        public bool isFromAddEnvoyPage = false;
        /// <summary>
        /// Becomes 1 only when the constructor finds exactly one envoy for the system; otherwise it
        /// stays 0, which the EnvoySerialNumber getter checks.
        /// </summary>
        int _envoyCount = 0;

        /// <summary>
        /// Per-column width (W) and per-row height (H) for enlightenRect, in portrait (_P) and
        /// landscape (_L); landscape swaps the portrait pair, so a 100 by 200 portrait cell becomes
        /// 200 by 100.
        /// </summary>
        private const int W_ENLIGHTEN_P = 100;
        private const int W_ENLIGHTEN_L = 200;
        private const int H_ENLIGHTEN_P = 200;
        private const int H_ENLIGHTEN_L = 100;
        
        /// <summary>
        /// Default azimuth for systems whose country the database reports as northern hemisphere;
        /// all other systems default to "0".
        /// </summary>
        private int SOUTHERNHEMISPHEREOFFSET = 180;

        string arrayName = string.Empty;
        public const string ArrayNamePropertyName = "ArrayName";

        string envoySerialNumber = string.Empty;
        public const string EnvoySerialNumberPropertyName = "EnvoySerialNumber";

        /// <summary>
        /// Rows, columns and tilt default to "1", "1" and "0" for a new array; in edit mode
        /// setArrayDetails overwrites them from the stored array.
        /// </summary>
        string rowValue = "1";
        public const string ArrayRowValuePropertyName = "ArrayRowValue";

        string columnValue = "1";
        public const string ArrayColumnValuePropertyName = "ArrayColumnValue";

        string tiltValue = "0";
        public const string ArrayTiltValuePropertyName = "ArrayTiltValue";

        /// <summary>
        /// The constructor assigns "180" or "0" from the hemisphere check before setArrayDetails
        /// runs, so in edit mode the stored azimuth replaces that default.
        /// </summary>
        string azimuthValue;
        public const string ArrayAzimuthValuePropertyName = "ArrayAzimuthValue";

        /// <summary>
        /// Each command is created on the first read of its property and then reused.
        /// </summary>
        Command saveCommand = null;
        public const string SaveButtonCommandPropertyName = "SaveCommand";

        Command cancelCommand = null;
        public const string CancelButtonCommandPropertyName = "CancelCommand";

        #endregion

        #region Constructor
        /// <summary>
        /// Order matters: the azimuth default is set before setArrayDetails so edit mode's stored
        /// azimuth wins, and the envoy lookup comes last so a single envoy's serial replaces the
        /// one loaded from the edited array. Any exception is logged and leaves the fields not yet
        /// set at their defaults.
        /// </summary>
        public AddArrayViewModel(INavigation navigation,AddArrayView addArrayView, JalnevelArray selectedArray, bool isFromEditArray, SystemOverviewModel systemOverviewViewModel,SystemOverview systemOverview, ArrayGridView arrayGridView, IUpdateGridView gridRenderer)
        {
            try
            {
                _gridRenderer = gridRenderer;
                this.navigation = navigation;
                arrayView = arrayGridView;
                FromEditArray = isFromEditArray;
                addArrayInfo = selectedArray;
                this.systemOverview = systemOverview;
                this.addArrayView = addArrayView;

                var isNorthernHemisphere = Configuration.Instance.JalnevelDatabase.IsNorthernHemisphere(systemOverview.systemInfo.System.Country);
                this.azimuthValue = (isNorthernHemisphere ? this.SOUTHERNHEMISPHEREOFFSET.ToString() : "0");

                setArrayDetails();

                if (!this.isFromAddEnvoyPage)
                {
                    List<JalnevelEnvoy> existingEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemOverview.systemInfo.System.SystemId);
                    // Only a system with exactly one envoy is auto-filled: _envoyCount becomes 1
                    // and the serial goes through the property setter, so change notification
                    // fires; with zero or several envoys the serial is left as it was.
                    if (existingEnvoys != null && existingEnvoys.Count == 1)
                    {
                        _envoyCount = existingEnvoys.Count;
                        EnvoySerialNumber = existingEnvoys[0].Serial_Number;
                    }
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddArrayViewModel Exception message = " + e.Message);
                return;
            }
        }
        #endregion

        #region Public
        public string ArrayName
        {
            get
            {
                return arrayName;
            }
            set
            {
                if (String.Equals(arrayName, value, StringComparison.Ordinal))
                    return;

				// The ordinal comparison counts a change in letter case as a new value, although
				// the duplicate check at save ignores case.
				this.SetProperty(ref arrayName, value);
            }
        }
        public Command SaveCommand
        {
            get
            {
                // The async lambda lets the Command start the save without waiting;
                // ExecuteSaveCommand catches its own exceptions in its outer try.
                return saveCommand ?? (saveCommand = new Command(async () => await ExecuteSaveCommand()));
            }
        }

        /// <summary>
        /// Runs in stages: the view validates the name, isSaveInProgress blocks re-entry, the envoy
        /// is attached to this system, a JalnevelArray is built from the form strings, the name is
        /// checked for length and duplicates, then the edit branch updates the stored array while
        /// the add branch reads optional tags, inserts the array and creates its nodes. A value
        /// such as a row of "two" throws during parsing and lands in the outer catch, which clears
        /// the flag and logs.
        /// </summary>
        public async Task ExecuteSaveCommand()
        {
            try
            {
                string error = addArrayView.ValidateArrayName();
                // Only an empty string from ValidateArrayName counts as valid; any other text is
                // passed on as the alert id.
                if (error == string.Empty)
                {
                    // A tap that arrives while an earlier save is still running does nothing at
                    // all.
                    if (!isSaveInProgress)
                    {
                        isSaveInProgress = true;

                        if (!string.IsNullOrEmpty(arrayName))
                        {
                            // With no envoy serial the attach stage is skipped entirely.
                            if (!string.IsNullOrEmpty(envoySerialNumber))
                            {
                                List<JalnevelEnvoy> existingEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemOverview.systemInfo.System.SystemId); 
                                JalnevelEnvoy envoyfromdatabase = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySerialNumber);
                                // First case: the serial is not among this system's envoys and the
                                // stored record has EnvoyId 0, so it is given this SystemId, the
                                // selected envoy's IP address if one is set, and saved.
                                if (existingEnvoys.Find(e1 => e1.Serial_Number.Equals(envoySerialNumber)) == null && envoyfromdatabase.EnvoyId == 0)
                                {
                                    envoyfromdatabase.SystemId = this.systemOverview.systemInfo.System.SystemId;

                                    if (this.selectedEnvoy != null)
                                        envoyfromdatabase.IP_Address = this.selectedEnvoy.IP_Address;

                                    Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoyfromdatabase);
                                    this.systemOverview.SetListViewHeight();
                                }
                                else if (envoyfromdatabase.SystemId != systemOverview.systemInfo.System.SystemId)
                                {
                                    envoyfromdatabase.UnassociateEnvoy();
                                    envoyfromdatabase.SystemId = this.systemOverview.systemInfo.System.SystemId;
                                    Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoyfromdatabase);
                                    envoyfromdatabase.AssociateUnassignedInvertersFromEnvoyToSystem();
                                }
                            }
                            // Looked up again after the attach stage so that EnvoyId reflects any
                            // record just saved.
                            JalnevelEnvoy selEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySerialNumber);
                            // Parsing the row, column, azimuth and tilt strings here means a
                            // non-numeric value aborts the save before the duplicate check runs.
                            JalnevelArray jalnevelArray = new JalnevelArray();
                            jalnevelArray.InitJalnevelArray();
                            jalnevelArray.Azimuth = int.Parse(azimuthValue);
                            jalnevelArray.Columns = int.Parse(columnValue);
                            jalnevelArray.Orientation = ArrayOrientation;
                            jalnevelArray.Label = arrayName;
                            jalnevelArray.Rows = int.Parse(rowValue);
                            jalnevelArray.Tilt_float = float.Parse(tiltValue);
                            jalnevelArray.EnvoyId = selEnvoy.EnvoyId;
                            jalnevelArray.SystemId = systemOverview.systemInfo.System.SystemId;
                            // New arrays are placed at Enlighten origin {X=0,Y=0}, with the
                            // rectangle centred on it. Edits copy the stored position back below
                            // and centre the rectangle on that position instead.
                            jalnevelArray.Enlighten_Position = new System.Drawing.Point(0, 0).ToString();
                            // Example: Portrait with 2 rows and 3 columns gives width 3*100=300
                            // and height 2*200=400, so the rectangle starts at X=-150, Y=-200 and
                            // is 300 by 400.
                            jalnevelArray.Enlighten_Rect = enlightenRect(jalnevelArray.Enlighten_Position).ToString();
                            jalnevelArray.Updated_Locally = true;

                            // Only arrays not flagged as deleted take part in the duplicate check.
                            var arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemIdWithDeletionFlag(systemOverview.systemInfo.System.SystemId, false);

                            // A name over 250 characters shows ArrayTooLong and clears the flag,
                            // which skips both save branches below without returning.
                            if (arrayName.Length <= 250)
                            {
                                bool hasDuplicateFound = false;
                                // Case-insensitive, so "Roof A" and "roof a" collide. The check
                                // uses the text as typed, before any <name=...> tag is pulled out
                                // in the add branch.
                                JalnevelArray recordFound = arrays.Find(x => x.Label.Equals(arrayName, StringComparison.OrdinalIgnoreCase));
                                if (recordFound != null)
                                {
                                    // While editing, finding the array's own record is not a
                                    // duplicate; only a different ArrayId carrying the same label
                                    // is.
                                    if (FromEditArray)
                                    {
                                        if (addArrayInfo.ArrayId != recordFound.ArrayId)
                                        {
                                            hasDuplicateFound = true;
                                        }
                                    }
                                    else
                                    {
                                        hasDuplicateFound = true;
                                    }
                                }
                                if (hasDuplicateFound)
                                {
                                    isSaveInProgress = false;
                                    ToolkitAlerts.DisplayAlertWithId("DuplicateArrayName");
                                    return;
                                }
                            }
                            else
                            {
                                ToolkitAlerts.DisplayAlertWithId("ArrayTooLong");
                                isSaveInProgress = false;
                            }
                            if (isSaveInProgress)
                            {
                                // The new object replaces the stored array by ArrayId, so the
                                // position, bounds, Enlighten id and sync timestamps are copied
                                // from addArrayInfo rather than left at the values set by
                                // InitJalnevelArray.
                                if (FromEditArray)
                                {
                                    jalnevelArray.ArrayId = addArrayInfo.ArrayId;
                                    jalnevelArray.Enlighten_Position = addArrayInfo.Enlighten_Position;
                                    // The rectangle is recomputed from the stored position with
                                    // the current rows, columns and orientation, so a resized
                                    // array stays centred where it was.
                                    jalnevelArray.Enlighten_Rect = enlightenRect(jalnevelArray.Enlighten_Position).ToString();
                                    jalnevelArray.Enl_Center_X = addArrayInfo.Enl_Center_X;
                                    jalnevelArray.Enl_Center_Y = addArrayInfo.Enl_Center_Y;
                                    jalnevelArray.Enl_X_Min = addArrayInfo.Enl_X_Min;
                                    jalnevelArray.Enl_X_Max = addArrayInfo.Enl_X_Max;
                                    jalnevelArray.Enl_Y_Min = addArrayInfo.Enl_Y_Min;
                                    jalnevelArray.Enl_Y_Max = addArrayInfo.Enl_Y_Max;
                                    jalnevelArray.EnlightenArrayId = addArrayInfo.EnlightenArrayId;
                                    jalnevelArray.Last_Enlighten_Update = addArrayInfo.Last_Enlighten_Update;
                                    jalnevelArray.Last_Push_to_Enlighten = addArrayInfo.Last_Push_to_Enlighten;
                                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ExecuteSaveCommand: Array = " + jalnevelArray.Label);
                                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ExecuteSaveCommand: Last_Enlighten_Update = " + jalnevelArray.Last_Enlighten_Update);
                                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ExecuteSaveCommand: Last_Push_to_Enlighten = " + jalnevelArray.Last_Push_to_Enlighten);

                                    // Nodes change only when the orientation changed: each
                                    // available node gets rotation 0 for "Portrait" and 90
                                    // otherwise, and is written back.
                                    if (addArrayInfo.Orientation != ArrayOrientation)
                                    {
                                        foreach (var node in Configuration.Instance.JalnevelDatabase.GetAvailableNodesForArray(jalnevelArray.ArrayId))
                                        {
                                            if (ArrayOrientation.Equals("Portrait"))
                                            {
                                                node.Rotation = 0;
                                            }
                                            else
                                            {
                                                node.Rotation = 90;
                                            }
                                            Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(node);
                                        }
                                    }
                                    var rowsUpdated = Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(jalnevelArray);
                                    var invertersArray = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbByArrayId(jalnevelArray.ArrayId);
                                    // One inverter object is refilled and written for each stored
                                    // inverter, copying its identity fields and setting EnvoyId to
                                    // the array's envoy, so a changed envoy reaches all of the
                                    // array's inverters.
                                    JalnevelInverter uncasedArray = new JalnevelInverter();
                                    for (int i = 0; i < invertersArray.Count; i++)
                                    {
                                        uncasedArray.EnvoyId = jalnevelArray.EnvoyId;
                                        uncasedArray.EnlightenInverterId = invertersArray[i].EnlightenInverterId;
                                        uncasedArray.InverterId = invertersArray[i].InverterId;
                                        uncasedArray.NodeId = invertersArray[i].NodeId;
                                        uncasedArray.Part_Number = invertersArray[i].Part_Number;
                                        uncasedArray.DeviceType = invertersArray[i].DeviceType;
                                        uncasedArray.Serial_Number = invertersArray[i].Serial_Number;
                                        uncasedArray.AcmSerial = invertersArray[i].AcmSerial;
                                        uncasedArray.PvmSerial = invertersArray[i].PvmSerial;
                                        Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(uncasedArray);
                                    }
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "update Array :: " + rowsUpdated);
                                    // Both shared grid flags are cleared before every pop of this
                                    // page, in the save paths and in cancel alike.
                                    Configuration.Instance.editArrayViewFromGrid = false;
                                    Configuration.Instance.closeArrayGridCommand = false;
                                    if (this.systemOverview != null)
                                    {
                                        this.systemOverview.SetListViewHeight();
                                    }

                                    try
                                    {
                                        //update grid view if open
                                        if (Device.RuntimePlatform == Device.Android && _gridRenderer != null)
                                        {
                                            _gridRenderer.UpdateGridPage();
                                            this.arrayView.arrayDetails = jalnevelArray;
                                        }

                                        if (this.systemOverview != null)
                                        {
                                            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(this.systemOverview.systemInfo.System);
                                            this.systemOverview.SetListViewHeight();
                                        }

                                        // A failure from the grid refresh, the system update or
                                        // navigation is logged here and does not reach the outer
                                        // catch, so isSaveInProgress stays set.
                                        await navigation.PopAsync();
                                    }
                                    catch (Exception e)
                                    {
                                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception in update array = " + e.Message);
                                    }
                                }
                                else
                                {
                                    // Add branch: the typed name may carry tags such as
                                    // "<name=Roof A><sn=...><pn=...>"; without a name tag the
                                    // whole text becomes the label and no serial or part number is
                                    // read.
                                    string formatted_array_name = arrayName;                           
                                    string formatted_part_num = "";
                                    string formatted_serial_num = "";
                                    string formatted_acm_serial = "";
                                    bool doAutoFill = false;

                                    // handle <name> <pn> <sn>
                                    Match regex_match = Regex.Match(arrayName, "<name=([^>]+)>", RegexOptions.IgnoreCase);
                                    if (regex_match.Success)
                                    {
                                        formatted_array_name = regex_match.Groups[1].Value.Trim();

                                        string sn_string = string.Empty;
                                        regex_match = Regex.Match(arrayName, "<sn=([^>]+)>", RegexOptions.IgnoreCase);
                                        if (regex_match.Success)
                                        {
                                            sn_string = regex_match.Groups[1].Value.Trim();
                                            // Auto-fill turns on only when the parser reports
                                            // success and returns a PCU serial; the ACM serial is
                                            // optional.
                                            ScannedData scanned_data = ScannedStringParserUtility.ParseSerialString(sn_string);

                                            if(scanned_data.ScanSuccessful && !string.IsNullOrEmpty(scanned_data.PcuSerialNumber))
                                            {
                                                formatted_serial_num = scanned_data.PcuSerialNumber;
                                                doAutoFill = true;

                                                if (!string.IsNullOrEmpty(scanned_data.AcmSerialNumber))
                                                    formatted_acm_serial = scanned_data.AcmSerialNumber;

                                                // The part number is kept only if it contains three
                                                // digits, a dash, five digits, a dash, then a letter
                                                // and two digits, for example "800-00123-A01"; the
                                                // pattern is not anchored, so text around it stays
                                                // in the value. Otherwise it is cleared.
                                                regex_match = Regex.Match(arrayName, "<pn=([^>]+)>", RegexOptions.IgnoreCase);
                                                if(regex_match.Success)
                                                {
                                                    formatted_part_num = regex_match.Groups[1].Value.Trim();

                                                    regex_match = Regex.Match(formatted_part_num, "\\d{3}\\-\\d{5}\\-([[A-Za-z][0-9][0-9])", RegexOptions.IgnoreCase);
                                                    if (!regex_match.Success)
                                                        formatted_part_num = "";
                                                    
                                                } else
                                                {
                                                    formatted_part_num = "";
                                                }
                                            }                                      
                                        }

                                        // A name tag without a usable serial ends the save: the
                                        // alert shows the raw sn text (empty when there was no sn
                                        // tag), the page is closed and no array is added.
                                        if(string.IsNullOrEmpty(formatted_serial_num))
                                        {
                                            Dictionary<string, string> param = new Dictionary<string, string>();
                                            param.Add("%{serialNumber}", sn_string);
                                            ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", param);

                                            try
                                            {
                                                Configuration.Instance.editArrayViewFromGrid = false;
                                                Configuration.Instance.closeArrayGridCommand = false;
                                                await navigation.PopAsync();
                                            }
                                            catch (Exception e)
                                            {
                                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception in update array = " + e.Message);
                                            }
                                            return;
                                        }

                                    }


                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "formatted_array_name 3 = " + formatted_array_name);
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "formatted_part_num 3 = " + formatted_part_num);
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "formatted_serial_num 3 = " + formatted_serial_num);
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "doAutoFill 3 = " + doAutoFill.ToString());


                                    // A name tag whose value trims to empty leaves the label as
                                    // the full typed text.
                                    if (!string.IsNullOrEmpty(formatted_array_name))
                                    {
                                        jalnevelArray.Label = formatted_array_name;
                                        arrayName = formatted_array_name;
                                    }
                                    // New arrays always start unprovisioned.
                                    jalnevelArray.isProvisioned = false;
                                    var arrayId = Configuration.Instance.JalnevelDatabase.AddArrayToDb(jalnevelArray);
                                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Added array :: " + arrayId);
                                    // A positive id means the insert succeeded; otherwise no nodes
                                    // are created and the page stays open.
                                    if (arrayId > 0)
                                    {
                                        // add or update the scanned pcu and part number
                                        if(doAutoFill)
                                        {
                                            systemOverview.systemInfo.System.HaveScannedSerialNumbers = true;
                                            JalnevelNode.AddNodesAndInverters(rowValue, columnValue, arrayId, formatted_serial_num, formatted_part_num, formatted_acm_serial, selEnvoy.EnvoyId, ArrayOrientation);
                                        }
                                        else
                                        {
                                            JalnevelNode.AddNodes(rowValue, columnValue, arrayId, ArrayOrientation);
                                        }

                                        Configuration.Instance.editArrayViewFromGrid = false;
                                        Configuration.Instance.closeArrayGridCommand = false;
                                        if (this.systemOverview != null)
                                        {
                                            // The system record is saved before the overview is
                                            // rebuilt, so a HaveScannedSerialNumbers change set
                                            // above is written too.
                                            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemOverview.systemInfo.System);
                                            this.systemOverview.refreshPage();
                                        }

                                        await navigation.PopAsync();
                                    }
                                }
							}
						}
                        else
                        {
                            // Reached when ValidateArrayName passed but the name is still null or
                            // empty.
                            isSaveInProgress = false;
                            ToolkitAlerts.DisplayAlertWithId("ArrayIsBlank");
                        }
                    }
                }
                else
                {
                    ToolkitAlerts.DisplayAlertWithId(error);
                }
            }
            catch (Exception e)
            {
                isSaveInProgress = false;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteSaveCommand Exception message = " + e.Message);
                return;
            }
        }

        public Command CancelCommand
        {
            get
            {
                return cancelCommand ?? (cancelCommand = new Command(async () => await ExecuteCancelCommand()));
            }
        }

        /// <summary>
        /// Changes no stored data: it clears the sequence-diagram interruption flag and both grid
        /// flags, rebuilds the overview for an add or only resizes its list for an edit, and closes
        /// the page. Errors are logged and the page may stay open.
        /// </summary>
        protected async Task ExecuteCancelCommand()
        {
            try
            {
                if (this.systemOverview != null)
                {
                    this.systemOverview.systemOverviewModel.isSequenceDiagramInterrupted = false;
                }
                Configuration.Instance.closeArrayGridCommand = false;
                Configuration.Instance.editArrayViewFromGrid = false;
                if (!this.FromEditArray)
                {
                    this.systemOverview.refreshPage();
                }
                else
                {
                    this.systemOverview.SetListViewHeight();
                }

                await navigation.PopAsync();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteCancelCommand Exception message = " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Reading the serial also sets IsBusy: unless isFromAddEnvoyPage is true, IsBusy becomes
        /// false only for a CE system with exactly one envoy and true in every other case; with the
        /// flag true IsBusy is left alone. Every binding read therefore updates IsBusy.
        /// </summary>
        public string EnvoySerialNumber
        {
            get
            {
                if (!isFromAddEnvoyPage)
                {
                    if (_envoyCount == 1)
                    {
                        if (this.systemOverview.systemInfo.System.Is_a_CE_System)
                        {
                            this.IsBusy = false;
                        }
                        else
                        {
                            this.IsBusy = true;
                        }
                        return envoySerialNumber;
                    }
                    else
                    {
                        this.IsBusy = true;
                    }
                }
                return envoySerialNumber;
            }
            set
            {
                if (String.Equals(envoySerialNumber, value, StringComparison.Ordinal))
                    return;

                // Null input is stored as an empty string.
                if (string.IsNullOrEmpty(value))
                {
                    value = string.Empty;
                }
				this.SetProperty(ref envoySerialNumber, value);
                
            }
        }

        /// <summary>
        /// Rows and columns stay strings here; int.Parse at save and in enlightenRect rejects
        /// anything that is not a whole number.
        /// </summary>
        public string ArrayRowValue
        {
            get
            {
                return rowValue;
            }
            set
            {
                if (String.Equals(rowValue, value, StringComparison.Ordinal))
                    return;

				this.SetProperty(ref rowValue, value);
            }
        }
        public string ArrayColumnValue
        {
            get
            {
                return columnValue;
            }
            set
            {
                if (String.Equals(columnValue, value, StringComparison.Ordinal))
                    return;

				this.SetProperty(ref columnValue, value);
            }
        }

        /// <summary>
        /// Tilt is read with float.Parse at save, which follows the current culture's number
        /// format.
        /// </summary>
        public string ArrayTiltValue
        {
            get
            {
                return tiltValue;
            }
            set
            {
                if (String.Equals(tiltValue, value, StringComparison.Ordinal))
                    return;
                
				this.SetProperty(ref tiltValue, value);
            }
        }
        /// <summary>
        /// Starts as "180" or "0" by hemisphere, or the stored value in edit mode; read with
        /// int.Parse at save.
        /// </summary>
        public string ArrayAzimuthValue
        {
            get
            {
                return azimuthValue;
            }
            set
            {
                if (String.Equals(azimuthValue, value, StringComparison.Ordinal))
                    return;

				this.SetProperty(ref azimuthValue, value);
            }
        }

        #endregion

        #region Private
        /// <summary>
        /// Only edit mode loads anything, and values go straight into the backing fields, so no
        /// change notifications fire during construction. The envoy lookup runs first, so if it
        /// throws none of the other stored values are loaded.
        /// </summary>
        void setArrayDetails()
        {
            try
            {
                if (FromEditArray)
                {
                    envoySerialNumber = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(addArrayInfo.EnvoyId).Serial_Number;
                    arrayName = addArrayInfo.Label;
                    tiltValue = addArrayInfo.Tilt_float.ToString();
                    azimuthValue = addArrayInfo.Azimuth.ToString();
                    rowValue = addArrayInfo.Rows.ToString();
                    columnValue = addArrayInfo.Columns.ToString();
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setArrayDetails Exception message = " + e.Message);
                return;
            }
        }
        #endregion
        /// <summary>
        /// Builds a Xamarin.Forms Rectangle centred on a position string in System.Drawing.Point
        /// form such as "{X=0,Y=0}": braces, letters and '=' are stripped to leave "0,0", keeping
        /// any minus sign. Rows and columns are parsed on each call, so the current form values set
        /// the size. Example: landscape, 1 row, 4 columns at "{X=50,Y=20}" gives width 800 and
        /// height 100, so X=50-400=-350 and Y=20-50=-30.
        /// </summary>
        public Rectangle enlightenRect(string enlightenPosition)
        {
            int height = (ArrayOrientation.Equals("Portrait") ? H_ENLIGHTEN_P : H_ENLIGHTEN_L) * int.Parse(rowValue);
            int width = (ArrayOrientation.Equals("Portrait") ? W_ENLIGHTEN_P : W_ENLIGHTEN_L) * int.Parse(columnValue);
            string[] enlightenRectCoordinates = Regex.Replace(enlightenPosition, @"[\{\}a-zA-Z=]", "").Split(',');
            return new Rectangle(int.Parse(enlightenRectCoordinates[0]) - width / 2, int.Parse(enlightenRectCoordinates[1]) - height / 2, width, height);
        }
    }
}
