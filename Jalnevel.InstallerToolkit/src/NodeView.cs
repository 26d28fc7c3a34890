/*
 * Presents one cell of an array as the center of a 5x5 image grid. The user binds an inverter
 * serial number to the module at that cell by hardware scanner, soft keyboard, camera, or a list
 * of unassigned inverters. The constructor builds the layout and wires every gesture. Moving to a
 * neighbor animates the grid by one cell, snaps it back, and repaints the images from database
 * rows around the new currentIndex, so the center image stays tied to nodeRow/nodeColumn. Serial
 * text flows through CurrentSerialNumber into addserialNumber, which validates it, writes nodes
 * and inverters to the database, and hands off to doAfterAddInverterWork for auto-advance and
 * refresh.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Plugin.Vibrate;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Page holding the per-cell scanning state. Most members read or write the shared fields
    /// nodeId, nodeRow, nodeColumn and currentIndex. Those fields must be changed together, as
    /// changePositionsOfNode and addserialNumber do, or the title, the center image and the
    /// database writes refer to different cells.
    /// </summary>
    public class NodeView : BaseContentPage
    {

        /// <summary>
        /// Root layout of the page. The grid, serial entry, scan button, add button, the eight edge
        /// tap targets and the footer are all placed on it at absolute points.
        /// </summary>
        AbsoluteLayout absoluteLayout;
        Grid gridLayout;
        int gridImageHeight;
        int gridImageWidth;

        /// <summary>
        /// Two scanning-mode flags. FocusSerialNumberEntry focuses the entry only while at least
        /// one is true. The Scanner device starts with the automatic flag set. The button handler
        /// sets the user-request flag, and HandleKeyboardWillShow clears both.
        /// </summary>
        bool inScanningModeAutomatically = false;
        bool inScanningModeByUserRequest = false;
        /// <summary>
        /// Screen distance of one grid step. columnUpdatePosition is the vertical step: image
        /// height plus row spacing. rowUpdatePosition is the horizontal step: image width plus
        /// column spacing. changePositionsOfNode multiplies both by scaleValue.
        /// </summary>
        int columnUpdatePosition;
        int rowUpdatePosition;
        /// <summary>
        /// Grid origin computed in the constructor that puts the center image in the middle of the
        /// viewable area. samePosition restores rowPosition/columnPosition to these after every
        /// move.
        /// </summary>
        int default_rowPosition;
        int default_columnPosition;
        int rowPosition;
        int columnPosition;

        // top, center, and bottom -- columns
        // left, center, and right -- rows
        int leftTopPosition = 6;
        int centerTopPosition = 7;
        int rightTopPosition = 8;
        int leftCenterPosition = 11;
        /// <summary>
        /// Indices into nodeViewImages, which drawNewGrid fills row by row in a 5x5 grid: index =
        /// gridRow * 5 + gridColumn. Index 12 is gridRow 2, gridColumn 2, the center. Indices 6, 7,
        /// 8, 11, 13, 16, 17 and 18 are its eight neighbors. Taps on the outer ring match none of
        /// them and do nothing.
        /// </summary>
        int centerPosition = 12;
        int rightCenterPosition = 13;
        int leftBottomPosition = 16;
        int centerBottomPosition = 17;
        int rightBottomPosition = 18;

        /// <summary>
        /// Multiplier packing a cell into one integer: currentIndex = nodeRow * max_rows +
        /// nodeColumn. Example: row 2, column 5 gives 605, and 605 / 300 = 2, 605 % 300 = 5 recover
        /// the cell. The unpacking only matches the cell while the column stays between 0 and 299.
        /// </summary>
        int max_rows = 300;
        /// <summary>
        /// Database id of the node at nodeRow/nodeColumn. It is -1 when GetNodeId finds no node
        /// there, and addserialNumber then creates one before writing an inverter.
        /// </summary>
        int nodeId = -1;
        /// <summary>
        /// Cell coordinates of the center image. changePositionsOfNode can drive them below zero
        /// when the user moves left of column 0 or above row 0. addserialNumber turns such a
        /// position into column or row 0 and shifts the existing nodes.
        /// </summary>
        int nodeColumn = -1;
        int nodeRow = -1;
        /// <summary>
        /// Packed form of nodeRow/nodeColumn (see max_rows).
        /// changeBackGroundImagebasedOnMicroInverterAvailibity offsets it to find each surrounding
        /// cell, and setRowAndModulePosition publishes it to
        /// Configuration.Instance.currentIndexPosition.
        /// </summary>
        int currentIndex = -1;
        /// <summary>
        /// The 25 Image views of the grid, in the same order as the position indices. The
        /// constructor fills the list before drawNewGrid adds the images to gridLayout.
        /// </summary>
        List<Image> nodeViewImages =new List<Image>();
        public CustomEntry serialNumberTextEntry;
        public CustomScanButton serialNumberEntryButton;
        /// <summary>
        /// Six images chosen by orientation in the constructor. The three states are: no node, node
        /// without inverter serial, and node with inverter serial. Each has an unselected form for
        /// neighbors and a selected form for the center image.
        /// </summary>
        ImageSource gridEmptyImageFilename = "";
        ImageSource gridUnScanImageFilename = "";
        ImageSource gridScanImageFilename = "";
        ImageSource gridEmptySelectImage = "";
        ImageSource gridUnScanSelectImage = "";
        ImageSource gridScanSelectImage = "";
        /// <summary>
        /// Serial that loadMicroInverterSerialNumber last read for the current node, or null when
        /// no node exists. addserialNumber applies the expected-count limit only when this is
        /// empty, so a cell that already had an inverter can be rescanned at the limit.
        /// </summary>
        string nodeSerialNumberBeforeChanges;
        /// <summary>
        /// Set true on construction and in OnAppearing. FocusSerialNumberEntry uses it to
        /// re-register the keyboard callback once per appearance, then clears it.
        /// </summary>
        bool justEnteredView = true;
        string currentSerialNumber;
        /// <summary>
        /// Bound to both the serial entry's Text and the scan button's Text. Setting it updates
        /// both controls, and typing in the entry writes back here. It holds a prompt text
        /// (tapText) while no serial is shown.
        /// </summary>
        public string CurrentSerialNumber
        {
            get { return currentSerialNumber; }
            set
            {
                // Ordinal equality skips the change notification, so writing the same value does
                // not echo back into the bound controls.
                if (string.Equals(currentSerialNumber, value, StringComparison.Ordinal))
                    return;
                currentSerialNumber = value;
                OnPropertyChanged("CurrentSerialNumber");
            }
        }
        /// <summary>
        /// tapToScanText and readyToScanText are the two localized prompts, or empty strings for
        /// SoftKeyboard input. tapText is the prompt currently shown for an empty cell, and it
        /// switches between them as scanning mode turns on and off.
        /// </summary>
        string tapText;
        string tapToScanText;
        string readyToScanText;
        /// <summary>
        /// Running count of scanned inverters in the whole system, loaded once from the database.
        /// addserialNumber increments it on each new inverter, DeleteInverter decrements it, and it
        /// is compared with currentSystem.Expected_PCU_Count to reject scans and to stop auto-scan.
        /// </summary>
        int numberOfScannedPcusInThisSystem = 0;
        /// <summary>
        /// False until OnAppearing runs. DelayThenFocusSerialNumberEntry returns at once while it
        /// is false, so focus requests made during construction do nothing.
        /// </summary>
        bool viewIsShowing = false;
        /// <summary>
        /// pcuSerial values of the system's ready, waiting and failed ACM RMAs, filled by the
        /// constructor. The delete handler refuses to delete an inverter whose serial is in this
        /// list.
        /// </summary>
        List<string> lockedSerials = new List<string>();
        public SystemOverview systemOverviewVal;
        JalnevelSystem currentSystem;
        JalnevelArray currentArrayDetails;
        public JalnevelArray arrayDetailsList;
        List<SerialNumberNodeInformation> jalnevelSerialNumberNodeValues;
        Image replaceButton;
        Image deleteButton;
        Image addButton;
        /// <summary>
        /// Gates every place that makes replaceButton visible, together with the device-type and
        /// EnlightenSystemId checks.
        /// </summary>
        bool replaceButtonForRmaTestingOk = false;
        /// <summary>
        /// Set false by addserialNumber when it had to create the node for the current cell.
        /// doAfterAddInverterWork then keeps auto-scan going even when the next cell has no module,
        /// and resets the flag to true.
        /// </summary>
        bool current_position_had_module = true;
     
        /// <summary>
        /// Auto-scan direction: 0 advances to the right neighbor after each add, 1 to the left. The
        /// arrow images set it, and moves against this direction switch auto-scan off.
        /// </summary>
        int autoDirection = 0;
        bool autoOn = false;
        CustomSwitch autoSwitch;


        /// <summary>
        /// Raised while code turns the auto switch off, so the switch's Toggled handler does not
        /// start another focus request during the auto-off sequence.
        /// </summary>
        bool DoNotFocus = false;
        /// <summary>
        /// Camera scan page created by scan(false) and reused by scan(true). Its NavigationPage
        /// wrapper is the object checked on the modal stack before calling Done.
        /// </summary>
        ScanPage scanView = null;
        NavigationPage scanViewNavigation = null;
        SetModuleCountView setModuleCountView = null;
        SelectUnassignedInverterView selectUnassignedInverterView = null;
        ToolbarItem keyboardToolbarItem = null;

        /// <summary>
        /// Ratio of screen width to the visible grid width. It is applied to the grid with ScaleTo
        /// and to every move distance, so one step moves the scaled grid by exactly one cell.
        /// </summary>
        float scaleValue;

        /// <summary>
        /// Counters sent to the analytics service in OnDisappearing. addserialNumber increments one
        /// of them on every call, before any validation.
        /// </summary>
        int ScannedInverters = 0;
        int ManualInverters = 0;
        /// <summary>
        /// Set true before pushing the camera page or the manual assign view, and reset in
        /// OnAppearing. OnDisappearing sends analytics only when it is false, so temporary
        /// navigation away does not report the counters.
        /// </summary>
        bool pushingNewPage = false;

        #region Init
        /// <summary>
        /// index is a packed cell (see max_rows). The body runs inside a try block, so any
        /// exception leaves a partly built page and is only logged. Step order matters: nodeId and
        /// the image list must exist before drawNewGrid and loadMicroInverterSerialNumber run, and
        /// the add button must exist before setScanButtonAppearence.
        /// </summary>
        public NodeView(JalnevelArray arrayDetails, int index, ArrayGridView arrayGridView, SystemOverview systemOverview)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView constructor called");
            viewIsShowing = false;
            // Collects serials from the ready, waiting and failed lists of ACM RMAs for this
            // system's EnlightenSystemId. Null or empty lists are skipped.
            RmaList rmasForThisSystem = new RmaList();
            rmasForThisSystem.GetAcmRmasFromDbForEnlightenId(systemOverview.systemInfo.System.EnlightenSystemId);
            if (rmasForThisSystem.readyAcmRmas != null && rmasForThisSystem.readyAcmRmas.Count > 0)
            {
                foreach (AcmRma rma in rmasForThisSystem.readyAcmRmas)
                {
                    lockedSerials.Add(rma.pcuSerial);
                }
            }
            if (rmasForThisSystem.waitingAcmRmas != null && rmasForThisSystem.waitingAcmRmas.Count > 0)
            {
                foreach (AcmRma rma in rmasForThisSystem.waitingAcmRmas)
                {
                    lockedSerials.Add(rma.pcuSerial);
                }
            }
            if (rmasForThisSystem.failedAcmRmas != null && rmasForThisSystem.failedAcmRmas.Count > 0)
            {
                foreach (AcmRma rma in rmasForThisSystem.failedAcmRmas)
                {
                    lockedSerials.Add(rma.pcuSerial);
                }
            }

            // Every device except SoftKeyboard shows a localized prompt in the entry. SoftKeyboard
            // uses empty prompts, so an empty cell shows blank text.
            if (Configuration.Instance.GetCurrentScanningInputDevice() != Configuration.ScanningInputDevice.SoftKeyboard)
            {
                tapToScanText = JalnevelLocalization.GetLocalizedString("TapToScan");
                readyToScanText = JalnevelLocalization.GetLocalizedString("ReadyToScan");
            }
            else
            {
                tapToScanText = "";
                readyToScanText = "";
            }
            tapText = tapToScanText;
            try
            {
                Configuration.Instance.currentNodeViewContext = this;
                arrayDetailsList = arrayDetails;
                NavigationPage.SetHasNavigationBar(this, true);
                this.BindingContext = new NodeViewModel(base.Navigation, arrayDetails, index, arrayGridView, systemOverview);
                this.Title = this.getRowsAndColumnsInformation();
                // A hardware scanner is treated as always ready, so the page starts in automatic
                // scanning mode and shows the ReadyToScan prompt instead of TapToScan.
                if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Scanner)
                {
                    inScanningModeAutomatically = true;
                    inScanningModeByUserRequest = false;
                    tapText = JalnevelLocalization.GetLocalizedString("ReadyToScan");
                }
                // Only SoftKeyboard input gets the toolbar item. Tapping it removes focus from the
                // serial entry, and any exception is logged.
                if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.SoftKeyboard)
                {
                    keyboardToolbarItem = new ToolbarItem(
                                              "keyboard_icon",
                                              "keyboard_icon.png",
                                              () =>
                                              {
                                                  DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: Keyboard icon pressed");
                                                  try
                                                  {
                                                      if ((Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Scanner) ||
                                                          (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.SoftKeyboard))
                                                      {
                                                          serialNumberTextEntry.Unfocus();
                                                      }
                                                  }
                                                  catch (Exception e)
                                                  {
                                                      DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView keyboardImageGestureRecognizer exception::" + e.Message);
                                                  }
                                              });
                    this.ToolbarItems.Add(keyboardToolbarItem);
                }

                systemOverviewVal = systemOverview;
                this.BackgroundImage = Configuration.Instance.backgroundimage;


                //get the current system details
                currentSystem = systemOverviewVal.systemInfo.System;
                //Number of Pcus in system
                numberOfScannedPcusInThisSystem = JalnevelSystem.ScannedPcuCountForSystem(this.currentSystem.SystemId);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView got called with array Id = " + arrayDetails.ArrayId + " and Index = " + index);

                gridLayout = new Grid
                {
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                absoluteLayout = new AbsoluteLayout { BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND), VerticalOptions = LayoutOptions.FillAndExpand };
                // Landscape arrays use wide 180x90 images, 40 row spacing and 180/12 = 15 column
                // spacing. Portrait arrays use tall 80x160 images, 80/4 = 20 column spacing and
                // 160/16 = 10 row spacing.
                if (arrayDetails.Orientation.Equals("Landscape"))
                {
                    gridEmptyImageFilename = ImageSource.FromFile("landscape_no_module_unselected.png");
                    gridEmptySelectImage = ImageSource.FromFile("landscape_no_module_selected.png");
                    gridUnScanImageFilename = ImageSource.FromFile("landscape_module_unselected.png");
                    gridUnScanSelectImage = ImageSource.FromFile("landscape_module_selected.png");
                    gridScanImageFilename = ImageSource.FromFile("landscape_module_and_inverter_unselected.png");
                    gridScanSelectImage = ImageSource.FromFile("landscape_module_and_inverter_selected.png");

                    gridImageHeight = 90;
                    gridImageWidth = 180;
                    gridLayout.RowSpacing = 40;
                    gridLayout.ColumnSpacing = gridImageWidth / 12;
                }
                else
                {
                    gridEmptyImageFilename = ImageSource.FromFile("portrait_no_module_unselected.png");
                    gridEmptySelectImage = ImageSource.FromFile("portrait_no_module_selected.png");
                    gridUnScanImageFilename = ImageSource.FromFile("portrait_module_unselected.png");
                    gridUnScanSelectImage = ImageSource.FromFile("portrait_module_selected.png");
                    gridScanImageFilename = ImageSource.FromFile("portrait_module_and_inverter_unselected.png");
                    gridScanSelectImage = ImageSource.FromFile("portrait_module_and_inverter_selected.png");
                    gridImageHeight = 160;
                    gridImageWidth = 80;
                    gridLayout.ColumnSpacing = gridImageWidth / 4;
                    gridLayout.RowSpacing = gridImageHeight / 16;
                }
                // Example: portrait gives columnUpdatePosition = 160 + 10 = 170 and
                // rowUpdatePosition = 80 + 20 = 100. Landscape gives 90 + 40 = 130 and 180 + 15 =
                // 195.
                columnUpdatePosition = gridImageHeight + (int)gridLayout.RowSpacing;
                rowUpdatePosition = gridImageWidth + (int)gridLayout.ColumnSpacing;
                // Place the center of the grid in the verticle and horizontal center of the absolute layout.
                int upArrowHeight = 80;
                int upArrowWidth = 80;
                // Distance from the grid's top edge to the middle of the center image: two rows,
                // half of the center row, and two gaps. Portrait: 160*2 + 80 + 10 + 10 = 420.
                int maxColumnWidth = gridImageHeight * 2 + (gridImageHeight / 2) + (int)gridLayout.RowSpacing + (int)gridLayout.RowSpacing;
                int columnViewableSpace = Configuration.Instance.screenHeight - upArrowHeight - upArrowWidth;
                // Shifts the grid so the center image's middle sits at half the viewable height.
                // Example: screen height 800 leaves 800 - 160 = 640 viewable, and columnPosition =
                // -(420 - 320) = -100.
                columnPosition = (maxColumnWidth - columnViewableSpace / 2) * -1;
                int maxRowWidth = gridImageWidth * 2 + (gridImageWidth / 2) + (int)gridLayout.ColumnSpacing + (int)gridLayout.ColumnSpacing;
                int rowViewableSpace = Configuration.Instance.screenWidth;
                // Same for the horizontal axis over the full screen width. Portrait: maxRowWidth =
                // 80*2 + 40 + 20 + 20 = 240. With width 400, rowPosition = -(240 - 200) = -40.
                rowPosition = (maxRowWidth - rowViewableSpace / 2) * -1;
                default_rowPosition = rowPosition;
                default_columnPosition = columnPosition;
                currentIndex = index;
                // Unpacks the cell from index. C# integer division and remainder keep the sign, so
                // a negative index gives a negative column.
                nodeColumn = index % max_rows;
                nodeRow = index / max_rows;
                // -1 here means no node exists at this cell yet.
                nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(arrayDetails.ArrayId, nodeRow, nodeColumn);
                currentArrayDetails = arrayDetails;

                double gridWitdh;
                // Width the screen should show: 1.5 images plus two gaps in landscape (180*1.5 +
                // 30 = 300), 2.5 images plus two gaps in portrait (80*2.5 + 40 = 240).
                if (arrayDetails.Orientation.Equals("Landscape"))
                {
                    gridWitdh = gridImageWidth * 1.5 + gridLayout.ColumnSpacing * 2;
                }
                else
                {
                    gridWitdh = gridImageWidth * 2.5 + gridLayout.ColumnSpacing * 2;
                }

                double scale = gridLayout.Scale;
                // Example: portrait on a 400-wide screen gives 400 / 240 ≈ 1.67. ScaleTo scales
                // around the grid's center by default, so the center image stays in place while
                // neighbors spread out.
                scaleValue = (float)rowViewableSpace / (float)gridWitdh;
                gridLayout.ScaleTo(scale * scaleValue, 250);

                var gridLayoutGestureRecognizer = new TapGestureRecognizer();
                // A tap anywhere on the grid that no image handles only asks for focus on the
                // serial entry.
                gridLayoutGestureRecognizer.Tapped += (s, e) =>
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: gridLayoutGestureRecognizer.Tapped() called");
                    DelayThenFocusSerialNumberEntry();
                };
                gridLayout.GestureRecognizers.Add(gridLayoutGestureRecognizer);

                deleteButton = new Image { Source = "delete_symbol", HeightRequest = 25, WidthRequest = 25, StyleId = "deleteModuleButton", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End };
                var deleteButtonGestureRecognizer = new TapGestureRecognizer();
                // Picks the delete question from the module count and whether the center node has
                // an inverter. Each answer handler resets the highlighted delete icon and
                // refocuses the entry.
                deleteButtonGestureRecognizer.Tapped += (s, e) =>
                {
                    try
                    {
                        bool moduleHasInverter = (Configuration.Instance.JalnevelDatabase.GetInverterId(CurrentSerialNumber) != -1);
                        // GetInverterId returning -1 means no inverter row for the serial. A
                        // serial under an open RMA cannot be deleted.
                        if ((lockedSerials != null) && (moduleHasInverter) && lockedSerials.Contains(currentSerialNumber))
                        {
                            ToolkitAlerts.DisplayAlertWithId("MicroinverterDeleteBlockedByRma");
                            return;
                        }

                        deleteButton.Source = "delete_symbol_highlighted";
                        // With one module left only the inverter can be removed, so the
                        // single-choice question goes to HandleDeleteInverter.
                        if (Configuration.Instance.JalnevelDatabase.GetAvailableModules(arrayDetails.ArrayId) == 1)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.deleteButtonGestureRecognizer(): Last module. Has inverter.");
                            ToolkitAlerts.DisplayAlertWithId("DeleteMicroinverterQuestion", HandleDeleteInverter);
                        }
                        else
                        {
                            if (moduleHasInverter)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.deleteButtonGestureRecognizer(): Not last module. Has inverter.");
                                // Android uses the custom alert for this three-choice question.
                                // Both platforms route the answer to HandleDeleteModuleOrInverter.
                                if (Device.RuntimePlatform == "Android")
                                {
                                    ToolkitAlerts.DisplayCustomAlertWithId("ConfirmDeleteQuestion", HandleDeleteModuleOrInverter);
                                }
                                else
                                {
                                    ToolkitAlerts.DisplayAlertWithId("ConfirmDeleteQuestion", HandleDeleteModuleOrInverter);
                                }
                            }
                            else
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.deleteButtonGestureRecognizer(): Not last module. No inverter.");
                                ToolkitAlerts.DisplayAlertWithId("DeleteModuleQuestion", HandleDeleteModule);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Node View deleteButtonGestureRecognizer exception::" + exc.Message);
                    }
                };
                deleteButton.GestureRecognizers.Add(deleteButtonGestureRecognizer);

                // Starts hidden according to replaceButtonForRmaTestingOk. Its question's answer
                // goes to HandleReplaceModuleOrInverter.
                replaceButton = new Image { Source = "pvmicon", HeightRequest = 25, WidthRequest = 25, StyleId = "replaceModuleButton", IsVisible = replaceButtonForRmaTestingOk, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.End };
                var replaceButtonGestureRecognizer = new TapGestureRecognizer();
                replaceButtonGestureRecognizer.Tapped += (s, e) =>
                {
                    ToolkitAlerts.DisplayAlertWithId("ConfirmReplaceQuestion", HandleReplaceModuleOrInverter);
                };
                replaceButton.GestureRecognizers.Add(replaceButtonGestureRecognizer);

                addButton = new Image { Source = "add_micro_list3", HeightRequest = Configuration.Instance.serialNumberEntryHeight - 2, WidthRequest = Configuration.Instance.serialNumberEntryHeight - 2, StyleId = "addModuleButton" };
                var addButtonGestureRecognizer = new TapGestureRecognizer();
                // Opens the list of unassigned inverters only when at least one exists. The chosen
                // serial comes back through OnInverterSelected.
                addButtonGestureRecognizer.Tapped += (s, e) =>
                {
                    try
                    {
                        List<JalnevelDeviceUnassigned> microinvertersNotConnectedToNodes = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForSystemIdOrEnvoyId(currentArrayDetails.SystemId, currentArrayDetails.EnvoyId);

                        if (microinvertersNotConnectedToNodes.Count > 0)
                        {
                            // nodeId is read again from the database because it may have changed
                            // since construction, then used to tell the list view whether the cell
                            // already holds an inverter.
                            this.nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(this.currentArrayDetails.ArrayId, this.nodeRow, this.nodeColumn);
                            string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(this.nodeId);
                            bool currentPositionHasInverter = !string.IsNullOrEmpty(serialNumberForThisNode);
                            selectUnassignedInverterView = new SelectUnassignedInverterView(null, currentArrayDetails.SystemId, currentArrayDetails.EnvoyId, currentPositionHasInverter, OnInverterSelected, this);
                            Navigation.PushAsync(selectUnassignedInverterView);
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "No unassigned inverters to show");
                        }
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Node View addButtonGestureRecognizer exception::" + exception.Message);
                    }
                };
                addButton.GestureRecognizers.Add(addButtonGestureRecognizer);

                // Must run after addButton is created, since it reads the database to set the add
                // button's visibility and the scan button's text alignment.
                setScanButtonAppearence();

                this.serialNumberTextEntry = new CustomEntry
                {
                    MinimumHeightRequest = 40,
                    WidthRequest = Configuration.Instance.serialEntryWidthValue,
                    BackgroundColor = Configuration.Instance.serialNumberEntryColor,
                    StyleId = "UserInputTextField",
                    TextKey = "ScanArray",
                    Keyboard = Keyboard.Create(KeyboardFlags.None)
                };
                // The custom entry's completion action and the standard Completed event both lead
                // to TextEntryCompleteAction.
                this.serialNumberTextEntry.OnCompleteAction = new Action(async() => 
                {
                    await TextEntryCompleteAction();
                });
                this.serialNumberTextEntry.Completed += async (sender, e) => 
                {
                    await TextEntryCompleteAction();
                };
                serialNumberTextEntry.BindingContext = this;
                // Binds the entry to CurrentSerialNumber on this page, not on the NodeViewModel
                // set as the page's BindingContext.
                serialNumberTextEntry.SetBinding(Entry.TextProperty, "CurrentSerialNumber");
                serialNumberTextEntry.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Unfocused");
                };
                serialNumberTextEntry.Focused += (object sender, FocusEventArgs e) =>
                   {
                       DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Focused");
                       // The entry keeps focus to receive scanner input while the soft keyboard is
                       // hidden on every focus.
                       DependencyService.Get<IKeyboardService>().HideSoftKeyboard();
                   };


                this.serialNumberEntryButton = new CustomScanButton
                {
                    TextColor = Color.Black,
                    BackgroundColor = Color.White,
                    HeightRequest = Configuration.Instance.serialNumberEntryHeight,
                    WidthRequest = Configuration.Instance.serialEntryWidthValue,
                    FontSize = 14,
                    Alignment = "Center"
                };
                serialNumberEntryButton.BindingContext = this;
                // The scan button shows the same CurrentSerialNumber text as the entry and sits at
                // the same point when both are shown.
                serialNumberEntryButton.SetBinding(Button.TextProperty, "CurrentSerialNumber");

                this.serialNumberEntryButton.Clicked += async(sender, e) => 
                {
                    await SerialNumberEntryButtonClicked();
                };

                StackLayout StackLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.Black,
                    WidthRequest = Configuration.Instance.screenWidth + 5
                };

 
                StackLayout rowsAndModulesLayout = new StackLayout { Padding = 5, Spacing = 5, Orientation = StackOrientation.Horizontal };

                StackLayout autoLayout = new StackLayout { Padding = 0, Spacing = 5, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.StartAndExpand, WidthRequest = Configuration.Instance.screenWidth };

                var leftButton = new Image { Source = "autoLeftArrow.png", BackgroundColor = Color.Black, HeightRequest = 30, VerticalOptions = LayoutOptions.CenterAndExpand, StyleId = "auto arrow left" };

                var rightButton = new Image { Source = "autoRightArrow_selected.png", BackgroundColor = Color.White, HeightRequest = 30, VerticalOptions = LayoutOptions.CenterAndExpand, StyleId = "auto arrow right" };

                var modulesButtonLayout = new ContentView{ Padding = 1, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center, BackgroundColor=Color.White};
                var modulesInnerLayout = new StackLayout { Padding = 1, Spacing = 1, HorizontalOptions = LayoutOptions.EndAndExpand, Orientation = StackOrientation.Vertical, BackgroundColor = Color.Black };

                var autoRowLabel = new Label { HorizontalOptions = LayoutOptions.Start, TextColor = Color.White, FontSize = 17, VerticalOptions = LayoutOptions.CenterAndExpand, StyleId = "Auto", Text = JalnevelLocalization.GetLocalizedString("Auto"), WidthRequest = 50 };

                autoSwitch = new CustomSwitch { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.Start, StyleId = "AutoSwitch_OFF" };
                // Mirrors the switch into autoOn. DoNotFocus suppresses the focus request when
                // code turns the switch off during the auto-off sequence.
                autoSwitch.Toggled += (object sender, ToggledEventArgs e) =>
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: autoSwitch.Toggled() called");
                        autoOn = autoSwitch.IsToggled;
                        if (!DoNotFocus)
                        {
                            DelayThenFocusSerialNumberEntry();
                        }
                    };

                var secretLocationButton = new UnderLineText { HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, HeightRequest = 50, Text=" secretButton", StyleId = "SecretLocation", TextKey="SecretLocationButton", TextColor=Color.Black};

                var leftButtonGestureRecognizer = new TapGestureRecognizer();
                // Selects left-moving auto-scan: the left arrow gets the white background and
                // selected image, and autoDirection becomes 1.
                leftButtonGestureRecognizer.Tapped += (s, e) =>
                {
                    try
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: leftButtonGestureRecognizer.Tapped() called");
                        rightButton.BackgroundColor = Color.Black;
                        leftButton.BackgroundColor = Color.White;
                        leftButton.Source = "autoLeftArrow_selected.png";
                        rightButton.Source = "autoRightArrow.png";
                        autoDirection = 1;
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView leftButtonGestureRecognizer exception::" + exception.Message);
                    }
                    DelayThenFocusSerialNumberEntry();
                };
                leftButton.GestureRecognizers.Add(leftButtonGestureRecognizer);

                var rightButtonGestureRecognizer = new TapGestureRecognizer();
                // Selects right-moving auto-scan, the initial state matching the images created
                // above: autoDirection becomes 0.
                rightButtonGestureRecognizer.Tapped += (s, e) =>
                {
                    try
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: rightButtonGestureRecognizer.Tapped() called");
                        rightButton.BackgroundColor = Color.White;
                        leftButton.BackgroundColor = Color.Black;
                        rightButton.Source = "autoRightArrow_selected.png";
                        leftButton.Source = "autoLeftArrow.png";
                        autoDirection = 0;
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView rightButtonGestureRecognizer exception::" + exception.Message);
                    }
                    DelayThenFocusSerialNumberEntry();
                };
                rightButton.GestureRecognizers.Add(rightButtonGestureRecognizer);

                modulesInnerLayout.Children.Add(leftButton);
                modulesInnerLayout.Children.Add(rightButton);

                modulesButtonLayout.Content = modulesInnerLayout;

                autoLayout.Children.Add(autoRowLabel);
                autoLayout.Children.Add(autoSwitch);
                autoLayout.Children.Add(secretLocationButton);
                autoLayout.Children.Add(modulesButtonLayout);

                rowsAndModulesLayout.Children.Add(autoLayout);
                StackLayout.Children.Add(rowsAndModulesLayout);

                var footerLayoutGestureRecognizer = new TapGestureRecognizer();
                footerLayoutGestureRecognizer.Tapped += (s, e) =>
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: footerLayoutGestureRecognizer.Tapped() called");
                        DelayThenFocusSerialNumberEntry();
                    };
                StackLayout.GestureRecognizers.Add(footerLayoutGestureRecognizer);


                // Builds the 25 grid images, all starting as empty cells.
                // changeBackGroundImagebasedOnMicroInverterAvailibity and
                // loadMicroInverterSerialNumber set their real images afterwards.
                for (int gridCounter = 0; gridCounter < 25; gridCounter++)
                {
                    // Copy of the loop counter for the closure, so each tap handler compares its
                    // own grid index.
                    int position = gridCounter;
                    Image newImage = new Image();
                    newImage.HeightRequest = gridImageHeight;
                    newImage.WidthRequest = gridImageWidth;
                    newImage.Source = gridEmptyImageFilename;
                    newImage.StyleId = position.ToString();
                    nodeViewImages.Add(newImage);
                    // Attach gesture recognizer
                    var newImageGestureRecognizer = new TapGestureRecognizer();
                    newImageGestureRecognizer.Tapped += new SingleClickListener(async (object s, EventArgs e) =>
                    {
                        try
                        {
                            // Each neighbor tap moves one cell in that direction. Most moves
                            // switch auto-scan off first.
                            if (position == leftTopPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("lefttop");
                            }
                            else if (position == leftCenterPosition)
                            {
                                // A left move keeps auto-scan on only when auto-scan already runs
                                // left (autoDirection 1). The right-center branch below mirrors
                                // this.
                                if (autoOn && autoDirection == 0)
                                {
                                    autoSwitch.IsToggled = false;
                                    autoOn = false;
                                }
                                await changePositionsOfNode("leftcenter");
                            }
                            else if (position == leftBottomPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("leftbottom");
                            }
                            else if (position == centerTopPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("centertop");
                            }
                            else if (position == centerPosition)
                            {
                                // The center image does not move. It only refocuses the entry.
                                DelayThenFocusSerialNumberEntry();
                            }
                            else if (position == centerBottomPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("centerbottom");
                            }
                            else if (position == rightTopPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("righttop");
                            }
                            else if (position == rightCenterPosition)
                            {
                                if (autoOn && autoDirection == 1)
                                {
                                    autoSwitch.IsToggled = false;
                                    autoOn = false;
                                }
                                await changePositionsOfNode("rightcenter");
                            }
                            else if (position == rightBottomPosition)
                            {
                                autoSwitch.IsToggled = false;
                                autoOn = false;
                                await changePositionsOfNode("rightbottom");
                            }
                        }
                        catch (Exception exc)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView newImageGestureRecognizer exception::" + exc.Message);
                        }
                    }).OnClick;
                    newImage.GestureRecognizers.Add(newImageGestureRecognizer);
                }
                // drawNewGrid places the images and paints the neighbors, then
                // loadMicroInverterSerialNumber sets the center image, buttons and text for
                // nodeId.
                drawNewGrid();
                loadMicroInverterSerialNumber();
                // The entry is placed for every device but Camera, centered on the viewable area.
                // Example: width 400 and entry width 200 put its left edge at 200 - 100 = 100.
                if (Configuration.Instance.GetCurrentScanningInputDevice() != Configuration.ScanningInputDevice.Camera)
                {
                    this.absoluteLayout.Children.Add(
                        this.serialNumberTextEntry,
                        new Point(
                            (float)((rowViewableSpace / 2) - (Configuration.Instance.serialEntryWidthValue / 2)),
                            (float)((columnViewableSpace / 2) - (Configuration.Instance.serialNumberEntryHeight / 2))
                        )
                    );
                }
                // The scan button goes to the same point as the entry, except for SoftKeyboard
                // input, which uses the entry alone.
                if (Configuration.Instance.GetCurrentScanningInputDevice() != Configuration.ScanningInputDevice.SoftKeyboard)
                {
                    this.absoluteLayout.Children.Add(
                        this.serialNumberEntryButton,
                        new Point(
                            (float)((rowViewableSpace / 2) - (Configuration.Instance.serialEntryWidthValue / 2)),
                            (float)((columnViewableSpace / 2) - (Configuration.Instance.serialNumberEntryHeight / 2))
                        )
                    );
                }
                // Puts the square add button, size entry height minus 2, flush inside the
                // bottom-right corner of the entry/button area with a 1-unit margin.
                this.absoluteLayout.Children.Add(
                    this.addButton,
                    new Point(
                        (float)((rowViewableSpace / 2) + (Configuration.Instance.serialEntryWidthValue / 2) - ((Configuration.Instance.serialNumberEntryHeight - 2) + 1)),
                        (float)((columnViewableSpace / 2) + (Configuration.Instance.serialNumberEntryHeight / 2) - ((Configuration.Instance.serialNumberEntryHeight - 2) + 1))
                    )
                );

                // Eight 15x15 images with no source act as invisible tap targets at the screen
                // edges and corners. Each one repeats the matching neighbor tap, including the
                // same auto-scan rules.
                int buttonSize = 15;
                Image moveButton1 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton6" };
                var moveButton1GestureRecognizer = new TapGestureRecognizer();
                moveButton1GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("lefttop");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton1GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton1.GestureRecognizers.Add(moveButton1GestureRecognizer);

                Image moveButton2 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton11" };
                var moveButton2GestureRecognizer = new TapGestureRecognizer();
                moveButton2GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        if (autoOn && autoDirection == 0)
                        {
                            autoSwitch.IsToggled = false;
                            autoOn = false;
                        }
                        await changePositionsOfNode("leftcenter");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton2GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton2.GestureRecognizers.Add(moveButton2GestureRecognizer);

                Image moveButton3 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton16" };
                var moveButton3GestureRecognizer = new TapGestureRecognizer();
                moveButton3GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("leftbottom");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton3GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton3.GestureRecognizers.Add(moveButton3GestureRecognizer);

                Image moveButton4 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton8" };
                var moveButton4GestureRecognizer = new TapGestureRecognizer();
                moveButton4GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("righttop");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton4GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton4.GestureRecognizers.Add(moveButton4GestureRecognizer);

                Image moveButton5 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton13" };
                var moveButton5GestureRecognizer = new TapGestureRecognizer();
                moveButton5GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        if (autoOn && autoDirection == 1)
                        {
                            autoSwitch.IsToggled = false;
                            autoOn = false;
                        }
                        await changePositionsOfNode("rightcenter");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton5GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton5.GestureRecognizers.Add(moveButton5GestureRecognizer);

                Image moveButton6 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton18" };
                var moveButton6GestureRecognizer = new TapGestureRecognizer();
                moveButton6GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("rightbottom");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton6GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton6.GestureRecognizers.Add(moveButton6GestureRecognizer);

                Image moveButton7 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton7" };
                var moveButton7GestureRecognizer = new TapGestureRecognizer();
                moveButton7GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("centertop");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton7GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton7.GestureRecognizers.Add(moveButton7GestureRecognizer);

                Image moveButton8 = new Image { Source = null, HeightRequest = buttonSize, WidthRequest = buttonSize, StyleId = "ModuleButton17" };
                var moveButton8GestureRecognizer = new TapGestureRecognizer();
                moveButton8GestureRecognizer.Tapped += async (s, e) =>
                {
                    try
                    {
                        autoSwitch.IsToggled = false;
                        autoOn = false;
                        await changePositionsOfNode("centerbottom");
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView moveButton8GestureRecognizer exception::" + exception.Message);
                    }
                };
                moveButton8.GestureRecognizers.Add(moveButton8GestureRecognizer);

                // Target coordinates. Example with width 400 and viewable height 640: left x 20,
                // center x 200 - 7 = 193, right x 400 - 15 - 20 = 365; top y 20, center y 313,
                // bottom y 605.
                int lpad = 20;
                int cpad = rowViewableSpace / 2 - buttonSize / 2;
                int r1pad = rowViewableSpace - buttonSize - lpad;
                int topY = lpad;
                int centerY = columnViewableSpace / 2 - buttonSize / 2;
                int bottomY = columnViewableSpace - buttonSize - lpad;


                this.absoluteLayout.Children.Add(moveButton1, new Point(lpad, topY));
                this.absoluteLayout.Children.Add(moveButton2, new Point(lpad, centerY));
                this.absoluteLayout.Children.Add(moveButton3, new Point(lpad, bottomY));
                this.absoluteLayout.Children.Add(moveButton4, new Point(r1pad, topY));
                this.absoluteLayout.Children.Add(moveButton5, new Point(r1pad, centerY));
                this.absoluteLayout.Children.Add(moveButton6, new Point(r1pad, bottomY));
                this.absoluteLayout.Children.Add(moveButton7, new Point(cpad, topY));
                this.absoluteLayout.Children.Add(moveButton8, new Point(cpad, bottomY));

                // Proportional y of 1.01 anchors the footer with the auto controls at the bottom
                // edge of the page.
                AbsoluteLayout.SetLayoutFlags(StackLayout, AbsoluteLayoutFlags.PositionProportional);
                this.absoluteLayout.Children.Add(StackLayout, new Point(0, 1.01));

                // Sets the title and reloads the center cell a second time, after all controls
                // exist.
                setRowAndModulePosition();

                Content = this.absoluteLayout;
                justEnteredView = true;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView Exception message = " + ex.Message);
            }
        }
        #endregion Init

        #region class helpers
        /// <summary>
        /// Callback from SetModuleCountView. The new expected count is set on the currentSystem
        /// object that addserialNumber and doAfterAddInverterWork compare against, then the entry
        /// is reset and refocused.
        /// </summary>
        private void OnCountSet(int targetModuleCount)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnCountSet = " + targetModuleCount.ToString());
            currentSystem.Expected_PCU_Count = targetModuleCount;
            HandleError(0);
        }

        /// <summary>
        /// Cancel callback from SetModuleCountView. The int argument is ignored, and the entry is
        /// only reset and refocused.
        /// </summary>
        private void OnCancel(int dummy)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnCancel");
            HandleError(0);
        }

        /// <summary>
        /// The scan button's text moves to the right when the add button overlaps it, and is
        /// centered otherwise. It runs on every appearance and after every add or delete.
        /// </summary>
        private void setScanButtonAppearence()
        {
            this.addButton.IsVisible = this.okToShowAddButton();
            if (serialNumberEntryButton != null)
            {
                if (this.addButton.IsVisible)
                {
                    serialNumberEntryButton.Alignment = "Right";
                }
                else
                {
                    serialNumberEntryButton.Alignment = "Center";
                }
            }
        }

        /// <summary>
        /// True only when the center node has no inverter serial and the system or envoy has at
        /// least one unassigned inverter. A missing node (nodeId -1) counts as having no serial.
        /// </summary>
        private bool okToShowAddButton()
        {
            string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(this.nodeId);
            if (!string.IsNullOrEmpty(serialNumberForThisNode))
            {
                return false;
            }
            List<JalnevelDeviceUnassigned> microinvertersNotConnectedToNodes = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForSystemIdOrEnvoyId(currentArrayDetails.SystemId, currentArrayDetails.EnvoyId);
            if (microinvertersNotConnectedToNodes.Count <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts the picked serial into CurrentSerialNumber and adds it with the unassigned-list
        /// flag set, which stops doAfterAddInverterWork from starting another camera scan.
        /// </summary>
        private async void OnInverterSelected(string serialNumber)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnInverterSelected=" + serialNumber);
            this.CurrentSerialNumber = serialNumber;
            this.makeSuccessSoundUponSuccess = false;
            await addserialNumber(null, false, true);
        }
        #endregion class helpers
        #region Actions
        /// <summary>
        /// With autoNextScan false, a new camera page is pushed modally. With true, the open
        /// scanView is reused, so scan(false) must have run first. A failed scan is only logged.
        /// </summary>
        public async Task scan(bool autoNextScan = false)
        {
            if (!autoNextScan)
            {
                scanView = new ScanPage(this.autoOn, ScanType.PCU, null);
                scanViewNavigation = new NavigationPage(this.scanView)
                {
                    BarBackgroundColor = Color.Black,
                    BarTextColor = Color.White
                };
                pushingNewPage = true;
                await Navigation.PushModalAsync(this.scanViewNavigation);
            }
            // The parsed result goes straight to addserialNumber, so no second parse of
            // CurrentSerialNumber is needed. Camera adds play no success sound.
            ScannedData scannedData = await scanView.ScanAsync();
            if (scannedData.ScanSuccessful)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, string.Format("Success. Code = {0}", scannedData.PcuSerialNumber));
                this.CurrentSerialNumber = scannedData.PcuSerialNumber;
                this.makeSuccessSoundUponSuccess = false;
                await addserialNumber(scannedData, false, false);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed");
            }
        }

        /// <summary>
        /// Focus is requested only after the page has appeared and never for Camera input. The 100
        /// ms timer leaves time for the layout or a closing alert before the entry takes focus.
        /// </summary>
        public void DelayThenFocusSerialNumberEntry()
        {
            if (!viewIsShowing)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DelayThenFocusSerialNumberEntry skipped -- too early");
                return;
            }
            if (Configuration.Instance.GetCurrentScanningInputDevice() != Configuration.ScanningInputDevice.Camera)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: DelayThenFocusSerialNumberEntry() called");
                // FocusSerialNumberEntry returns false, so the timer fires only once.
                Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), FocusSerialNumberEntry);
            }
        }

        /// <summary>
        /// Does nothing unless a scanning mode is on. Returning false stops the Device.StartTimer
        /// repetition that called it.
        /// </summary>
        bool FocusSerialNumberEntry()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: FocusSerialNumberEntry() called");
            if (!this.inScanningModeAutomatically && !this.inScanningModeByUserRequest)
            {
                return false;
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView: FocusSerialNumberEntry() continuing");
            // The keyboard callback is removed and registered again once per appearance, so
            // HandleKeyboardWillShow is registered once, not repeatedly.
            if (justEnteredView)
            {
                DependencyService.Get<IKeyboardService>().DeregisterForKeyboardActivity();
                DependencyService.Get<IKeyboardService>().RegisterForKeyboardActivity(this.HandleKeyboardWillShow);
                justEnteredView = false;
            }
            if (Configuration.Instance.GetCurrentScanningInputDevice() != Configuration.ScanningInputDevice.Camera)
            {
                this.serialNumberTextEntry.Focus();
            }
            DependencyService.Get<IKeyboardService>().HideSoftKeyboard();
            return false;

        }



        /// <summary>
        /// Runs when the entry completes. A cell that already has an inverter refuses new input
        /// until it is deleted, and reloading restores the stored serial over whatever was typed.
        /// </summary>
        public async Task TextEntryCompleteAction()
        {
            string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(this.nodeId);
            if (!string.IsNullOrEmpty(serialNumberForThisNode))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "TextEntryCompleteAction: serial already is: " + serialNumberForThisNode);
                await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteBeforeScanning");
                this.loadMicroInverterSerialNumber();
                return;
            }

            // The entry shows a prompt when empty, so scanner input can arrive appended to it.
            // Removing both prompts leaves only the scanned characters. Example: a ReadyToScan
            // prompt followed by a serial becomes just the serial.
            string trimmedSerial = CurrentSerialNumber;
            if (!string.IsNullOrEmpty(this.tapToScanText))
            {
                trimmedSerial = trimmedSerial.Replace(this.tapToScanText, "");
            }
            if (!string.IsNullOrEmpty(this.readyToScanText))
            {
                trimmedSerial = trimmedSerial.Replace(this.readyToScanText, "");
            }
            CurrentSerialNumber = trimmedSerial;
            this.makeSuccessSoundUponSuccess = true;
            await this.addserialNumber(null, false, false);
        }

        /// <summary>
        /// Leaves the scan flow and opens the settings page from the slide-out menu. The iOS root
        /// pop runs inside the main-thread call, just before the page is switched.
        /// </summary>
        private static async void SendUserToSettingsPage()
        {
            if (Device.RuntimePlatform == "Android")
            {
                // Due to a possible bug introduced by the changes for iOS 12.2, we cannot call 
                // LoadFactory view directly.  It will stay hidden behind the system overview
                // view.  Popping back to the root and cylining our way to the load factory
                // view seems to be the only thing that works for android right now.
                await Configuration.Instance.masterPage.Detail.Navigation.PopToRootAsync();
                await Task.Delay(100);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    Configuration.Instance.masterPage.Detail.Navigation.PopToRootAsync();
                }
                Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.settings);
            });
        }

        /// <summary>
        /// Refuses a cell that already has an inverter. Camera input opens the camera page.
        /// Otherwise an unfocused entry enters user-requested scanning mode, and tapping while the
        /// entry is already focused offers the settings page (answer 1).
        /// </summary>
        public async Task SerialNumberEntryButtonClicked()
        {
                string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(this.nodeId);
                if (!string.IsNullOrEmpty(serialNumberForThisNode))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SerialNumberEntryButtonClicked: serial already is: " + serialNumberForThisNode);
                    await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteBeforeScanning");
                    return;
                }
                if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                {
                    await this.scan(false);
                }
                else if (!this.serialNumberTextEntry.IsFocused)
                {
                    // Switches the shown prompt to readyToScanText only while the text still is
                    // the old prompt, so a typed or scanned value is kept.
                    this.inScanningModeByUserRequest = true;
                    inScanningModeAutomatically = false;
                    if (this.CurrentSerialNumber.Equals(this.tapText))
                    {
                        this.CurrentSerialNumber = this.readyToScanText;
                    }
                    this.tapText = JalnevelLocalization.GetLocalizedString("ReadyToScan");
                    this.FocusSerialNumberEntry();
                }
                else if (await ToolkitAlerts.DisplayAlertWithIdAsync("ScannerIsRequred") == 1)
                {
                    NodeView.SendUserToSettingsPage();
                }
        }

        /// <summary>
        /// Opens the manual assign view. Auto-scan is switched off and pushingNewPage set, so
        /// leaving for this view sends no analytics.
        /// </summary>
        public void loadSerialAssignView()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadSerialAssignView() called");
            pushingNewPage = true;
            autoOn = false;
            autoSwitch.IsToggled = false;
            Navigation.PushAsync(new ManualSerialAssignView(this));
        }

        /// <summary>
        /// Set by each caller before addserialNumber. True only for entry completion, so
        /// doAfterAddInverterWork plays the success sound just for typed or hardware-scanned
        /// serials.
        /// </summary>
        public bool makeSuccessSoundUponSuccess;

        /// <summary>
        /// Central add path. scannedData may be null, in which case CurrentSerialNumber is parsed.
        /// The checks run in order: part-number-only scan, invalid serial, expected-count limit,
        /// duplicate serial, node and envoy limits. The first failing check shows its alert and
        /// returns. Only then is a node created if missing and an inverter inserted or updated. Any
        /// exception is logged and ends the call.
        /// </summary>
        public async Task addserialNumber(ScannedData scannedData, bool manual, bool fromUnassignedList)
        {
            current_position_had_module = true;

            // Counted before validation, so rejected serials are counted too.
            if (manual)
            {
                ManualInverters++;
            }
            else
            {
                ScannedInverters++;
            }
            bool currentSystemChanged = false;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.addserialNumber() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.addserialNumber: nodeId = " + nodeId);
            try
            {
                // Callers with a camera result pass it in. Entry and list input arrive only as
                // text.
                if (scannedData == null)
                {
                    scannedData = ScannedStringParserUtility.ParseSerialString(CurrentSerialNumber);
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.addserialNumber(): serialNumber: " + scannedData.PcuSerialNumber);
                // A converted value starting with "p:" and no PCU serial is handled as a
                // part-number scan. An existing inverter on this node keeps its row but loses its
                // serial and takes the part number. doAfterAddInverterWork then paints the center
                // as a module without inverter.
                if (scannedData.RawConverted != null && scannedData.RawConverted.StartsWith("p:", StringComparison.Ordinal) && scannedData.PcuSerialNumber == null)
                {
                    this.CurrentSerialNumber = tapText;
                    if (this.nodeId != -1)
                    {
                        JalnevelInverter jalnevelInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(this.nodeId);
                        if (jalnevelInverter != null)
                        {
                            jalnevelInverter.Serial_Number = string.Empty;
                            jalnevelInverter.Part_Number = scannedData.PartNumber;
                            jalnevelInverter.DeviceType = 0;
                            Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(jalnevelInverter);
                        }
                    }
                    await this.doAfterAddInverterWork(false, fromUnassignedList);
                    return;
                }
                else if (!scannedData.ScanSuccessful || string.IsNullOrEmpty(scannedData.PcuSerialNumber))
                {
                    // Covers both a failed parse and a parse with no PCU serial. HandleError puts
                    // the prompt back and refocuses after the alert.
                    DependencyService.Get<IAudioService>().playFailureAudio();
                    var infoToShow = new Dictionary<string, string>();
                    infoToShow.Add("%{serialNumber}", scannedData.RawData);
                    ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", HandleError, infoToShow);
                    return;
                }
                else if (string.IsNullOrEmpty(this.nodeSerialNumberBeforeChanges) && this.numberOfScannedPcusInThisSystem >= this.currentSystem.Expected_PCU_Count)
                {
                    // At the expected count a new inverter is refused. The camera page is closed
                    // first so the alert is visible. Cells that already had a serial are exempt
                    // (see nodeSerialNumberBeforeChanges).
                    if (this.Navigation.ModalStack.Contains(this.scanViewNavigation))
                    {
                        await scanView.Done();
                    }
                    var infoToShow = new Dictionary<string, string>();
                    infoToShow.Add("%{numberExpected}", this.currentSystem.Expected_PCU_Count.ToString());
                    int result;
                    // Picks the zero, singular or plural message. Example: Expected_PCU_Count 1
                    // uses the singular text with %{numberExpected} = "1".
                    if (currentSystem.Expected_PCU_Count == 0)
                    {
                        result = await ToolkitAlerts.DisplayAlertWithIdAsync("ScanRejectedAtMaxPCUsZero", infoToShow);
                    }
                    else if (currentSystem.Expected_PCU_Count == 1)
                    {
                        result = await ToolkitAlerts.DisplayAlertWithIdAsync("ScanRejectedAtMaxPCUsSingular", infoToShow);
                    }
                    else
                    {
                        result = await ToolkitAlerts.DisplayAlertWithIdAsync("ScanRejectedAtMaxPCUsPlural", infoToShow);
                    }
                    // Answer 1 opens SetModuleCountView modally with keyboard callbacks removed.
                    // Its OnCountSet or OnCancel callback later resets the entry. Any other answer
                    // resets it at once.
                    if (result == 1)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "User wants to edit count.");
                        this.setModuleCountView = new SetModuleCountView(null, this.currentSystem.SystemId, this.numberOfScannedPcusInThisSystem, this.OnCountSet, this.OnCancel, this);
                        NavigationPage setModuleCountViewNavigation = new NavigationPage(this.setModuleCountView);
                        setModuleCountViewNavigation.BarBackgroundColor = Color.Black;
                        setModuleCountViewNavigation.BarTextColor = Color.White;
                        Xamarin.Forms.DependencyService.Get<IKeyboardService>().DeregisterForKeyboardActivity();
                        await this.Navigation.PushModalAsync(setModuleCountViewNavigation);
                    }
                    else
                    {
                        HandleError(result);
                    }
                    return;
                }
                else if (Configuration.Instance.JalnevelDatabase.IsSerialNumberInDb(scannedData.PcuSerialNumber))
                {
                    // A serial already in the database is accepted only when no system is found
                    // for it and it is an inverter serial. In that case the first inverter row
                    // with that serial is deleted and the add goes on, moving the inverter here.
                    // Any other case shows the duplicate alert, with an empty system name when
                    // none was found.
                    JalnevelSystem jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemWithSN(scannedData.PcuSerialNumber);
                    if (jalnevelSystem == null && Configuration.Instance.JalnevelDatabase.IsInverterSerialNumberInDb(scannedData.PcuSerialNumber))
                    {
                        List<JalnevelInverter> inverterList = Configuration.Instance.JalnevelDatabase.GetInverterListFromDbBySerialNumber(scannedData.PcuSerialNumber);
                        if (inverterList.Count > 0)
                        {
                            int inverterId = inverterList[0].InverterId;
                            Configuration.Instance.JalnevelDatabase.DeleteInverterFromDb(inverterId);
                        }
                    }
                    else
                    {
                        DependencyService.Get<IAudioService>().playFailureAudio();
                        var infoToShow = new Dictionary<string, string>();
                        infoToShow.Add("%{serialNumber}", scannedData.PcuSerialNumber);
                        infoToShow.Add("%{systemName}", jalnevelSystem?.SystemName ?? string.Empty);
                        ToolkitAlerts.DisplayAlertWithId("DuplicateSerialNumber", HandleError, infoToShow);
                        return;
                    }
                }
                // A missing node can only be created while GetNodesCountForAnArray allows it, and
                // any inverter needs room under the envoy limit. Both failures also stop
                // auto-scan.
                if (this.nodeId == -1 && !Configuration.Instance.JalnevelDatabase.GetNodesCountForAnArray(this.arrayDetailsList.ArrayId))
                {
                    ToolkitAlerts.DisplayAlertWithId("ArrayWouldExceedMaxNumberOfModulesPerEnvoy", HandleError);
                    await stopAutoScanAfterFailure();
                    return;
                }
                else if (!Configuration.Instance.JalnevelDatabase.IsEnvoyInverterCountLessThanMax(arrayDetailsList.EnvoyId))
                {
                    var infoToShow = new Dictionary<string, string>();
                    infoToShow.Add("%{maximumNumberOfInverters}", Configuration.Instance.MAX_INVERTERS_PER_ENVOY.ToString());
                    ToolkitAlerts.DisplayAlertWithId("InverterWouldExceedMaxNumberOfModulesPerEnvoy", HandleError, infoToShow);
                    await stopAutoScanAfterFailure();
                    return;
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nodeId 1 = " + nodeId);
                    if (this.nodeId == -1)
                    {
                        // Since we were unable to find an existing node at the requested location,
                        // create a new one.  This may occur during the following circumstances:
                        //  - This is the very first module to be scanned into this array.
                        //  - This module was added in place of a previously missing module
                        //      (using the Add Module feature).
                        //  - This module is dragged off the current grid, off to the right or
                        //      down, thus expanding the grid.
                        //      AND
                        //       - User has elected to automatically scan in modules
                        //       (see toggle in bottom left corner of the Scan page)
                        //       OR
                        //       - This module is scanned into an existing place-holder position.
                        current_position_had_module = false;
                        JalnevelNode node = new JalnevelNode();
                        node.ArrayId = arrayDetailsList.ArrayId;
                        node.Ui_State = 4;
                        if (arrayDetailsList.Orientation == "Landscape")
                        {
                            node.Rotation = 90;
                        }
                        else
                        {
                            node.Rotation = 0;
                        }
                        // A negative coordinate means the user moved past the first column or row.
                        // The node goes to 0 and the overshoot is passed on as a shift. Example:
                        // nodeColumn -1, nodeRow 2 gives extraColumns 1, extraRows 0, and a node
                        // at column 0, row 2.
                        int extraColumns = 0;
                        int extraRows = 0;
                        if (this.nodeColumn < 0)
                        {
                            extraColumns = -1 * this.nodeColumn;
                            node.Column_X = 0;
                        }
                        else
                        {
                            node.Column_X = nodeColumn;
                        }
                        if (this.nodeRow < 0)
                        {
                            extraRows = -1 * this.nodeRow;
                            node.Row_Y = 0;
                        }
                        else
                        {
                            node.Row_Y = nodeRow;
                        }
                        // Both shift calls run before AddNodeToDb, so the new node at 0 is not
                        // among the nodes shifted.
                        if (extraColumns != 0 || extraRows != 0)
                        {
                            Configuration.Instance.JalnevelDatabase.RemoveExteme(arrayDetailsList.ArrayId, extraRows, extraColumns);
                            Configuration.Instance.JalnevelDatabase.MoveNodePositions(arrayDetailsList.ArrayId, extraRows, extraColumns);
                        }
                        node.EnlightenNodeId = 0;
                        Configuration.Instance.JalnevelDatabase.AddNodeToDb(node);
                        // Re-packs currentIndex for coordinates clamped to 0. Example: nodeColumn
                        // -1 at row 2 becomes column 0 with currentIndex 2 * 300 = 600. nodeId is
                        // then read back from the database for the new row.
                        if (nodeColumn < 0 && nodeRow < 0)
                        {
                            currentIndex = 0;
                            nodeColumn = 0;
                            nodeRow = 0;
                        }
                        else if (nodeColumn < 0)
                        {
                            currentIndex = nodeRow * max_rows;
                            nodeColumn = 0;
                        }
                        else if (nodeRow < 0)
                        {
                            currentIndex = nodeColumn;
                            nodeRow = 0;
                        }
                        nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(currentArrayDetails.ArrayId, nodeRow, nodeColumn);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "currentIndex = " + currentIndex);
                    }


                    // The node state is updated before the inverter is written, and on every path
                    // that reaches here, including a rescan of the same serial.
                    JalnevelNode currentNode = new JalnevelNode();
                    currentNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
                    currentNode.Ui_State = 3;
                    Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(currentNode);

                    //Check whether the node already has inverter or not.If yes, modify inverter properties else insert inverter
                    //Get serial number
                    string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(this.nodeId);
                    JalnevelInverter jalnevelInverter = null;
                    bool dbInverterIsUpdated = false;
                    CurrentSerialNumber = scannedData.PcuSerialNumber;
                    // No serial on this node means a fresh inverter. A non-empty ACM serial
                    // selects DeviceType 2, otherwise 0, and the PVM serial is left empty.
                    if (string.IsNullOrEmpty(serialNumberForThisNode))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "nodeId 2 = " + nodeId);
                        jalnevelInverter = new JalnevelInverter();
                        jalnevelInverter.Serial_Number = scannedData.PcuSerialNumber;
                        jalnevelInverter.Part_Number = scannedData.PartNumber;
                        if (!string.IsNullOrEmpty(scannedData.AcmSerialNumber))
                        {
                            jalnevelInverter.DeviceType = 2; //new
                            jalnevelInverter.AcmSerial = scannedData.AcmSerialNumber;
                            jalnevelInverter.PvmSerial = string.Empty;
                        }
                        else
                        {
                            jalnevelInverter.DeviceType = 0; //old pcu
                            jalnevelInverter.AcmSerial = string.Empty;
                            jalnevelInverter.PvmSerial = string.Empty;
                        }
                        jalnevelInverter.NodeId = this.nodeId;
                        jalnevelInverter.EnvoyId = arrayDetailsList.EnvoyId;
                    }
                    else
                    {
                        // An existing inverter row is reused. A different serial replaces its
                        // serial and device fields and clears the part number, and any scanned
                        // part number then fills it in again.
                        dbInverterIsUpdated = true;
                        jalnevelInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(this.nodeId);
                        if (!serialNumberForThisNode.Equals(scannedData.PcuSerialNumber))
                        {
                            jalnevelInverter.Serial_Number = scannedData.PcuSerialNumber;
                            if (!string.IsNullOrEmpty(scannedData.AcmSerialNumber))
                            {
                                jalnevelInverter.DeviceType = 2; //new
                                jalnevelInverter.AcmSerial = scannedData.AcmSerialNumber;
                                jalnevelInverter.PvmSerial = string.Empty;
                            }
                            else
                            {
                                jalnevelInverter.DeviceType = 0; //old pcu
                                jalnevelInverter.AcmSerial = string.Empty;
                                jalnevelInverter.PvmSerial = string.Empty;
                            }
                            jalnevelInverter.Part_Number = string.Empty;
                        }
                        if (!string.IsNullOrEmpty(scannedData.PartNumber))
                        {
                            jalnevelInverter.Part_Number = scannedData.PartNumber;
                        }
                    }
                    if (!currentSystem.HaveScannedSerialNumbers)
                    {
                        currentSystem.HaveScannedSerialNumbers = true;
                        currentSystemChanged = true;
                    }

                    // For an updated row, only a changed serial is written. The old serial goes
                    // back to the unassigned list and the new one is removed from it. The same
                    // serial only refreshes the UI.
                    if (dbInverterIsUpdated)
                    {
                        if (serialNumberForThisNode != this.CurrentSerialNumber)
                        {
                            JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumber(serialNumberForThisNode, currentArrayDetails.EnvoyId, currentArrayDetails.SystemId, false);
                            Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceWithSerialNumberFromDb(CurrentSerialNumber);
                            if (currentSystem.Have_envoy_Report_Data)
                            {
                                currentSystem.Have_envoy_Report_Data = false;
                                currentSystemChanged = true;
                            }
                            Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(jalnevelInverter);
                        }
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Inverter got updated");
                        await this.doAfterAddInverterWork(true, fromUnassignedList);
                    }
                    else if (Configuration.Instance.JalnevelDatabase.IsEnvoyInverterCountLessThanMax(arrayDetailsList.EnvoyId))
                    {
                        // The envoy limit is checked again just before inserting, and only a real
                        // insert increments the system's scanned count.
                        jalnevelInverter.AddInverter(true);
                        this.numberOfScannedPcusInThisSystem++;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Inverter got added");
                        if (currentSystem.Have_envoy_Report_Data)
                        {
                            currentSystem.Have_envoy_Report_Data = false;
                            currentSystemChanged = true;
                        }
                        await this.doAfterAddInverterWork(true, fromUnassignedList);
                    }
                    else
                    {
                        var infoToShow = new Dictionary<string, string>();
                        infoToShow.Add("%{maximumNumberOfInverters}", Configuration.Instance.MAX_INVERTERS_PER_ENVOY.ToString());
                        ToolkitAlerts.DisplayAlertWithId("InverterWouldExceedMaxNumberOfModulesPerEnvoy", HandleError, infoToShow);
                    }

                    //Array in foreground
                    arrayDetailsList.Updated_Locally = true;
                    // The array is marked as changed locally and saved on every path that gets
                    // past the limit checks, even when the last limit alert was shown. The system
                    // row is saved only if a flag on it changed.
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(arrayDetailsList);
                    if (currentSystemChanged)
                    {
                        Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(currentSystem);
                    }
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView addserialNumber exception::" + e.Message);
            }
        }

        /// <summary>
        /// Shared alert callback: the answer is ignored. The entry text goes back to the current
        /// prompt, or to empty when there is none, and focus is requested again.
        /// </summary>
        void HandleError(int answer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleError() called");
            try
            {
                if (!string.IsNullOrEmpty(tapText))
                {
                    CurrentSerialNumber = tapText;
                }
                else
                {
                    CurrentSerialNumber = "";
                }
                DelayThenFocusSerialNumberEntry();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleError exception::" + e.Message);
            }
        }

        /// <summary>
        /// Follow-up after a successful add. It refreshes the delete, replace and add buttons, then
        /// either advances auto-scan or switches it off. isInverterAvailable chooses the center
        /// image when auto-scan is off. fromUnassignedList stops the automatic camera rescan.
        /// </summary>
        private async Task doAfterAddInverterWork(bool isInverterAvailable, bool fromUnassignedList)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork() called");
            try
            {
                // Only typed or hardware-scanned adds play the success sound.
                if (makeSuccessSoundUponSuccess)
                {
                    DependencyService.Get<IAudioService>().playSuccessAudio();
                }
                JalnevelInverter jalnevelInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(nodeId);
                deleteButton.Source = "delete_symbol";
                deleteButton.IsVisible = true;
                // The replace button needs a DeviceType 2 inverter and a system with a positive
                // EnlightenSystemId, on top of replaceButtonForRmaTestingOk.
                if (jalnevelInverter != null && jalnevelInverter.DeviceType == 2 && systemOverviewVal.systemInfo.System.EnlightenSystemId > 0)
                {
                    replaceButton.IsVisible = replaceButtonForRmaTestingOk;
                }
                else
                {
                    replaceButton.IsVisible = false;
                }
                this.setScanButtonAppearence();
                // Auto-scan continues only below the expected count. It also needs one of three:
                // the next cell in autoDirection has a node, the array size is the 1x1 default, or
                // this add created the current node.
                if (this.autoOn)
                {
                    bool turnOffAutoScan = false;
                    if (this.numberOfScannedPcusInThisSystem >= this.currentSystem.Expected_PCU_Count)
                    {
                        turnOffAutoScan = true;
                    }
                    if (!turnOffAutoScan)
                    {
                        // Example: a 1x1 array keeps extending to the right by creating a node at
                        // each new cell. A user-sized array stops at the first cell without a
                        // module, unless this add just created one.
                        if (this.NextPositionHasModule() || !this.UserDefinedTheArraySize() || !current_position_had_module)
                        {
                            current_position_had_module = true;
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Do not turn off auto-scan off.");
                            if (this.autoDirection == 0)
                            {
                                await this.changePositionsOfNode("rightcenter");
                            }
                            else
                            {
                                await this.changePositionsOfNode("leftcenter");
                            }
                            // The camera page stays open during auto-scan. scan(true) waits on the
                            // existing scanView for the next code without pushing a new page.
                            if (!fromUnassignedList && Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                            {
                                Device.BeginInvokeOnMainThread(async () => {
                                    await scan(true);
                                });
                            }
                        }
                        else
                        {
                            turnOffAutoScan = true;
                        }
                    }
                    
                     if (turnOffAutoScan)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Turn off auto-scan.");
                        if (this.Navigation.ModalStack.Contains(this.scanViewNavigation))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Dismissing camera scan view");
                            await scanView.Done();
                        }
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Turning off auto scan");
                        // DoNotFocus covers the switch change. The sound waits 100 ms with the
                        // camera and 600 ms otherwise, and only the camera path vibrates.
                        this.DoNotFocus = true;
                        this.autoSwitch.IsToggled = false;
                        this.autoOn = false;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Delay before playing autoOff sound");
                        if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                        {
                            await Task.Delay(100);
                        }
                        else
                        {
                            await Task.Delay(600);
                        }
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Playing autoOff Sound");
                        DependencyService.Get<IAudioService>().playAutoOffAudio();
                        if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.doAfterAddInverterWork(): Vibrating");
                            CrossVibrate.Current.Vibration(500);
                        }
                        this.nodeViewImages[this.centerPosition].Source = this.gridScanSelectImage;
                        DoNotFocus = false;
                    }
                }
                else if (isInverterAvailable)
                {
                    // Without auto-scan the center image follows isInverterAvailable: module with
                    // inverter, or module only after a part-number scan.
                    this.nodeViewImages[this.centerPosition].Source = this.gridScanSelectImage;
                }
                else
                {
                    this.nodeViewImages[this.centerPosition].Source = this.gridUnScanSelectImage;
                }
                DelayThenFocusSerialNumberEntry();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView doAfterAddInverterWork exception::" + e.Message);
            }
        }

        /// <summary>
        /// Same switch-off sequence as in doAfterAddInverterWork, used after the node-limit and
        /// envoy-limit failures. It does nothing when auto-scan is off.
        /// </summary>
        private async Task stopAutoScanAfterFailure()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure() called");
            try
            {
                if (this.autoOn)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Turn off auto-scan.");
                    if (this.Navigation.ModalStack.Contains(this.scanViewNavigation))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Dismissing camera scan view");
                        await scanView.Done();
                    }
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Turning off auto scan");
                    this.DoNotFocus = true;
                    this.autoSwitch.IsToggled = false;
                    this.autoOn = false;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Delay before playing autoOff sound");
                    if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                    {
                        await Task.Delay(100);
                    }
                    else
                    {
                        await Task.Delay(600);
                    }
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Playing autoOff Sound");
                    DependencyService.Get<IAudioService>().playAutoOffAudio();
                    if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.stopAutoScanAfterFailure(): Vibrating");
                        CrossVibrate.Current.Vibration(500);
                    }
                    DoNotFocus = false;
                    DelayThenFocusSerialNumberEntry();
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView:stopAutoScanAfterFailure exception::" + e.Message);
            }
        }
        /// <summary>
        /// Resets the per-appearance flags before anything else. Only after viewIsShowing is true
        /// can DelayThenFocusSerialNumberEntry schedule focus.
        /// </summary>
        protected override void OnAppearing()
        {
            justEnteredView = true;
            pushingNewPage = false;
            viewIsShowing = true;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.OnAppearing() called ");
            try
            {
                base.OnAppearing();
                setScanButtonAppearence();
                DependencyService.Get<IKeyboardService>().RegisterForKeyboardActivity(HandleKeyboardWillShow);
                DelayThenFocusSerialNumberEntry();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView OnAppearing Exception message = " + e.Message);
            }
        }
        /// <summary>
        /// Always clears the edit flag and removes the keyboard callback, then decides whether this
        /// counts as leaving the page for analytics.
        /// </summary>
        protected override void OnDisappearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.OnDisappearing() called ");
            base.OnDisappearing();
            Configuration.Instance.editArrayGridCommand = false;
            DependencyService.Get<IKeyboardService>().DeregisterForKeyboardActivity();
            // Going to the count or unassigned-list views keeps the page open, so no analytics are
            // sent.
            if (this.Navigation.NavigationStack.Contains(this.setModuleCountView) ||
                this.Navigation.NavigationStack.Contains(this.selectUnassignedInverterView))
            {
                // We are moving to the SetModuleCountView or the SelectUnassignedInverterView view.
                return;
            }
            // The scanned counter is reported under Camera or Scanner according to the current
            // input device, and the manual counter separately.
            if (!pushingNewPage)
            {
                DependencyService.Get<IAnalyticsService>().setArrayId(currentArrayDetails.EnlightenArrayId.ToString());
                DependencyService.Get<IAnalyticsService>().setArrayName(currentArrayDetails.Label);
                if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                {
                    DependencyService.Get<IAnalyticsService>().setEvent("Array_Scan_View", "Scanned", "Camera", ScannedInverters);
                }
                else
                {
                    DependencyService.Get<IAnalyticsService>().setEvent("Array_Scan_View", "Scanned", "Scanner", ScannedInverters);
                }
                DependencyService.Get<IAnalyticsService>().setArrayId(currentArrayDetails.EnlightenArrayId.ToString());
                DependencyService.Get<IAnalyticsService>().setArrayName(currentArrayDetails.Label);
                DependencyService.Get<IAnalyticsService>().setEvent("Array_Scan_View", "Scanned", "Manual", ManualInverters);
            }
        }

        /// <summary>
        /// Keyboard callback, active only for the Scanner device. If the entry is focused when the
        /// callback fires, the entry loses focus and scanning mode ends. If not, scanning mode is
        /// entered and the entry is focused.
        /// </summary>
        public void HandleKeyboardWillShow()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleKeyboardWillShow() called");
            if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Scanner)
            {
                if (this.serialNumberTextEntry.IsFocused)
                {
                    this.serialNumberTextEntry.Unfocus();
                    if (this.inScanningModeByUserRequest)
                    {
                        // The alert runs on a background task, so this callback returns at once.
                        // Answer 1 opens the settings page.
                        Task.Run(async () =>
                        {
                            if (await ToolkitAlerts.DisplayAlertWithIdAsync("MustUseScanner") == 1)
                            {
                                NodeView.SendUserToSettingsPage();
                            };
                        });
                    }
                    else if (this.inScanningModeAutomatically)
                    {
                        Task.Run(async () =>
                        {
                            if (await ToolkitAlerts.DisplayAlertWithIdAsync("MustUseScanner") == 1)
                            {
                                NodeView.SendUserToSettingsPage();
                            };
                        });
                    }
                    // Both scanning modes end, and the prompt goes back to TapToScan if it was
                    // still shown.
                    this.inScanningModeAutomatically = false;
                    this.inScanningModeByUserRequest = false;
                    if (this.CurrentSerialNumber.Equals(this.tapText))
                    {
                        this.CurrentSerialNumber = this.tapToScanText;
                    }
                    this.tapText = JalnevelLocalization.GetLocalizedString("TapToScan");
                }
                else
                {
                    // Runs on the main thread because it changes bound text and focus. A
                    // user-requested mode is kept rather than replaced by the automatic one.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (!this.inScanningModeByUserRequest)
                        {
                            this.inScanningModeAutomatically = true;
                        }
                        if (this.CurrentSerialNumber.Equals(this.tapText))
                        {
                            this.CurrentSerialNumber = this.readyToScanText;
                        }
                        this.tapText = JalnevelLocalization.GetLocalizedString("ReadyToScan");
                        this.serialNumberTextEntry.Focus();
                    });
                }
            }
        }

        void PopToArrayGridView()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.PopToArrayGridView() called");
            Navigation.PopAsync();
        }

        /// <summary>
        /// Callback of the single-choice question. Answer 0 deletes the inverter and 1 cancels.
        /// Other values are only logged.
        /// </summary>
        void HandleDeleteInverter(int answer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter: answer: " + answer);
            try
            {
                deleteButton.Source = "delete_symbol";
                if (answer == 0)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter: Deleting inverter");
                    DeleteInverter();
                }
                else if (answer == 1)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter: Delete cancelled");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter: WARNING: Unexpected answer received: " + answer);
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteInverter: Exception message = " + e.Message);
            }
            DelayThenFocusSerialNumberEntry();
        }

        /// <summary>
        /// Callback of the module-only question, with the same answer convention as
        /// HandleDeleteInverter: 0 deletes and 1 cancels.
        /// </summary>
        void HandleDeleteModule(int answer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: answer: " + answer);
            try
            {
                deleteButton.Source = "delete_symbol";
                if (answer == 0)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Deleting module");
                    DeleteModule();
                }
                else if (answer == 1)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Delete cancelled");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: WARNING: Unexpected answer received: " + answer);
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModule: Exception message = " + e.Message);
            }
            DelayThenFocusSerialNumberEntry();
        }

        /// <summary>
        /// Answer 1 requests an RMA for the inverter serial, 2 for the PVM serial, and 3 for both.
        /// Any other answer returns without changes.
        /// </summary>
        void HandleReplaceModuleOrInverter(int answer)
        {
            bool repPcu = false;
            bool repPvm = false;
            if (answer == 1)
            {
                repPcu = true;
            }
            else if (answer == 2)
            {
                repPvm = true;
            }
            else if (answer == 3)
            {
                repPcu = true;
                repPvm = true;
            }
            else
            {
                return;
            }

            JalnevelNode currentNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
            JalnevelInverter jalnevelInverter = null;
            // The node must exist and hold a DeviceType 2 inverter with both ACM and PVM serials,
            // and the system must have a positive EnlightenSystemId.
            if (currentNode.NodeId != 0)
            {
                jalnevelInverter = Configuration.Instance.JalnevelDatabase.GetInverterByNodeId(nodeId);
                if (jalnevelInverter == null || // Do we have an inverter?
                    jalnevelInverter.DeviceType != 2 ||  // Is this of type ACM
                    string.IsNullOrEmpty(jalnevelInverter.AcmSerial) ||  // Is ACM serial number filled in?
                    string.IsNullOrEmpty(jalnevelInverter.PvmSerial))    // Is PVM serial number filled in?
                {
                    return;
                }
            }
            else
            {
                return;
            }

            if (this.systemOverviewVal.systemInfo.System.EnlightenSystemId <= 0)
            { // System has not been uploaded to Enlighten
                return;
            }
            if (repPcu)
            {
                JalnevelRma currentRma = Configuration.Instance.JalnevelDatabase.GetRmaFromDbBySerialNumber(jalnevelInverter.Serial_Number);
                if (currentRma != null && currentRma.enlStatusCode == 201)
                {
                    // We will overwrite rmas that have a enlightenStatusCode of 201 (waiting)
                    Configuration.Instance.JalnevelDatabase.DeleteRmaFromDb(currentRma.RmaId);
                    currentRma = null;
                }

                // An RMA in any status other than 201 is kept unchanged. A missing or just-deleted
                // one is created with only the old serial and the system id.
                if (currentRma == null)
                {
                    currentRma = new JalnevelRma();
                    currentRma.EnlightenSystemId = this.systemOverviewVal.systemInfo.System.EnlightenSystemId;
                    currentRma.rmaType = "pcu";
                    currentRma.oldSerial = jalnevelInverter.Serial_Number;
                    // Do not set the new serial
                    Configuration.Instance.JalnevelDatabase.AddOrUpdateRmaInDb(currentRma);
                }
            }

            if (repPvm)
            {
                JalnevelRma currentRma = Configuration.Instance.JalnevelDatabase.GetRmaFromDbBySerialNumber(jalnevelInverter.PvmSerial);
                if (currentRma != null && currentRma.enlStatusCode == 201)
                {
                    // We will overwrite rmas that have a enlightenStatusCode of 201 (waiting)
                    Configuration.Instance.JalnevelDatabase.DeleteRmaFromDb(currentRma.RmaId);
                    currentRma = null;
                }

                if (currentRma == null)
                {
                    currentRma = new JalnevelRma();
                    currentRma.EnlightenSystemId = this.systemOverviewVal.systemInfo.System.EnlightenSystemId;
                    currentRma.rmaType = "pvm";
                    currentRma.oldSerial = jalnevelInverter.PvmSerial;
                    // Do not set the new serial
                    Configuration.Instance.JalnevelDatabase.AddOrUpdateRmaInDb(currentRma);
                }
            }
        }


        /// <summary>
        /// Callback of the three-choice question. Here 1 deletes the inverter, 2 deletes the module
        /// and its inverter, and 0 cancels, unlike the 0-means-delete convention of
        /// HandleDeleteInverter.
        /// </summary>
        void HandleDeleteModuleOrInverter(int answer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: answer: " + answer);
            try
            {
                bool deleteInverter = false;
                bool deleteModuleAndInverter = false;
                bool doNotDelete = false;

                switch (answer)
                {
                    case 1:
                        deleteInverter = true;
                        break;
                    case 2:
                        deleteModuleAndInverter = true;
                        break;
                    case 0:
                        doNotDelete = true;
                        break;
                    default:
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: WARNING: Unexpected answer received: " + answer);
                        break;
                }
                deleteButton.Source = "delete_symbol";
                if (deleteInverter)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Deleting inverter");
                    DeleteInverter();
                }
                else if (deleteModuleAndInverter)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Deleting module and inverter");
                    DeleteModule();
                }
                else if (doNotDelete)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Delete cancelled");
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.HandleDeleteModuleOrInverter: Exception message = " + e.Message);
            }
            DelayThenFocusSerialNumberEntry();
        }

        /// <summary>
        /// Removes the inverter from the current node and turns the cell back into a module without
        /// inverter. The UI and counters change only when DeleteInverter returns 1. Other results
        /// are only logged.
        /// </summary>
        void DeleteInverter()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter() called");
            JalnevelNode thisNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: Deleting inverter on node with nodeId: " + nodeId);
            if (Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(nodeId) != null)
            {
                JalnevelInverter thisInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(nodeId);
                if (thisInverter != null)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: Deleting inverter with SN " + thisInverter.Serial_Number + " and id " + thisInverter.InverterId);
                    // After success: the scanned count drops by one, the array is marked as
                    // changed locally, and the node state is set to 1.
                    if (thisInverter.DeleteInverter() == 1)
                    {
                        this.numberOfScannedPcusInThisSystem--;
                        if (!this.currentSystem.HaveScannedSerialNumbers)
                        {
                            this.currentSystem.HaveScannedSerialNumbers = true;
                            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(this.currentSystem);
                        }
                        //Array in foreground
                        arrayDetailsList.Updated_Locally = true;
                        Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(arrayDetailsList);
                        //Node
                        thisNode.Ui_State = 1;
                        Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(thisNode);
                        nodeViewImages[centerPosition].Source = gridUnScanSelectImage;
                        CurrentSerialNumber = tapText;
                        // Delete stays available only while more than one module remains, the same
                        // rule the delete handler enforces.
                        if (Configuration.Instance.JalnevelDatabase.GetAvailableModules(arrayDetailsList.ArrayId) > 1)
                        {
                            deleteButton.IsVisible = true;
                        }
                        else
                        {
                            deleteButton.IsVisible = false;
                        }
                        replaceButton.IsVisible = false;
                        setScanButtonAppearence();

                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: WARNING: Failed to delete inverter from DB ");
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: WARNING: Inverter was not found in DB ");
                }
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteInverter: WARNING: Node does not have an inverter. nodeId: " + nodeId);
            }
        }

        /// <summary>
        /// Deletes any inverter first, then the node. Success is a return of 1 from
        /// DeleteNodeFromDb.
        /// </summary>
        void DeleteModule()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteModule() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteModule: Deleting module with nodeId: " + nodeId);
            if (Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(nodeId) != null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteModule: The module has an inverter. Deleting the inverter.");
                DeleteInverter();
            }
            if (Configuration.Instance.JalnevelDatabase.DeleteNodeFromDb(nodeId) == 1)
            {
                arrayDetailsList.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(arrayDetailsList);
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(currentSystem);
                nodeViewImages[centerPosition].Source = gridEmptySelectImage;
                CurrentSerialNumber = tapText;
                deleteButton.IsVisible = false;
                replaceButton.IsVisible = false;
                // nodeId is read again after the delete, normally -1, so a later add creates a new
                // node at this cell.
                nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(currentArrayDetails.ArrayId, nodeRow, nodeColumn);
                setScanButtonAppearence();
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.DeleteModule: WARNING: Failed to delete module from DB ");
            }
        }

        /// <summary>
        /// Looks up a packed cell in jalnevelSerialNumberNodeValues, which
        /// changeBackGroundImagebasedOnMicroInverterAvailibity must have loaded. Negative indices,
        /// missing cells and exceptions all give -1.
        /// </summary>
        int getNodeFromIndexForImage(JalnevelArray arrayDetails, int index)
        {
            try
            {
                if (index < 0)
                {
                    return -1;
                }
                int tmpNodeColumn = index % max_rows;
                int tmpNodeRow = index / max_rows;
                // Example: index 302 looks for column 2, row 1.
                SerialNumberNodeInformation value = jalnevelSerialNumberNodeValues.Find(r => r.Column_X.Equals(tmpNodeColumn) && r.Row_Y.Equals(tmpNodeRow));
                if (value != null)
                {
                    return value.NodeId;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView getNodeFromIndexForImage Exception message = " + e.Message);
                return -1;
            }

        }

        void SetUIAlignments(StackLayout StackLayout)
        {
            try
            {
                StackLayout.Padding = new Thickness(5, 20, 5, 0);
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView SetUIAlignments Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Builds the title from the localized RowModule text, with 1-based numbers. A negative
        /// coordinate shows as 1, the position a node created there would get. Example: nodeRow 0,
        /// nodeColumn 4 fills %{rowNum} with 1 and %{moduleNum} with 5.
        /// </summary>
        string getRowsAndColumnsInformation()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.getRowsAndColumnsInformation() called");
            try
            {
                int columnNumberForDisplay;
                int rowNumberForDisplay;
                if (nodeRow < 0 && nodeColumn < 0)
                {
                    columnNumberForDisplay = 1;
                    rowNumberForDisplay = 1;
                }
                else if (nodeRow < 0)
                {
                    columnNumberForDisplay = 1;
                    rowNumberForDisplay = nodeColumn + 1;
                }
                else if (nodeColumn < 0)
                {
                    columnNumberForDisplay = nodeRow + 1;
                    rowNumberForDisplay = 1;
                }
                else
                {
                    columnNumberForDisplay = nodeRow + 1;
                    rowNumberForDisplay = nodeColumn + 1;
                }
                return JalnevelLocalization.GetLocalizedString("RowModule").Replace("%{rowNum}", columnNumberForDisplay.ToString()).Replace("%{moduleNum}", rowNumberForDisplay.ToString());
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView getRowsAndColumnsInformation Exception message = " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Runs after every move and at the end of construction. It also publishes currentIndex
        /// through Configuration.Instance.currentIndexPosition.
        /// </summary>
        void setRowAndModulePosition()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.setRowAndModulePosition() called");
            try
            {
                string columnAndRowInformatin = getRowsAndColumnsInformation();
                this.Title = columnAndRowInformatin;
                Configuration.Instance.currentIndexPosition = currentIndex;

                loadMicroInverterSerialNumber();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView setRowAndModulePosition Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Brings the center cell's image, delete and replace buttons and text in line with the
        /// database for nodeId. It then fixes the add button and requests focus. Exceptions are
        /// logged and leave the UI partly updated.
        /// </summary>
        void loadMicroInverterSerialNumber()
        {
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber() called.");
                if (nodeId != -1)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): nodeId: " + nodeId);
                    JalnevelNode thisNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): node.NodeId:   " + thisNode.NodeId);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): node.Ui_State: " + thisNode.Ui_State);
                    JalnevelInverter thisInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(nodeId);
                    if (thisInverter != null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): inverter.InverterId:    " + thisInverter.InverterId);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): inverter.NodeId:        " + thisInverter.NodeId);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): inverter.Serial_Number: " + thisInverter.Serial_Number);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): inverter: null");
                    }
                    string serialNumberForThisNode = Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(nodeId);
                    // Records the serial as it was on arrival at this cell, for the expected-count
                    // check in addserialNumber.
                    this.nodeSerialNumberBeforeChanges = serialNumberForThisNode;
                    if (serialNumberForThisNode != null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): serialNumberForThisNode: " + serialNumberForThisNode);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): serialNumberForThisNode: null");
                    }
                    deleteButton.Source = "delete_symbol";
                    CurrentSerialNumber = serialNumberForThisNode;
                    if (serialNumberForThisNode == null || serialNumberForThisNode == string.Empty)
                    {
                        CurrentSerialNumber = this.tapText;
                        nodeViewImages[centerPosition].Source = gridUnScanSelectImage;
                        if (Configuration.Instance.JalnevelDatabase.GetAvailableModules(arrayDetailsList.ArrayId) > 1)
                        {
                            deleteButton.IsVisible = true;
                        }
                        else
                        {
                            deleteButton.IsVisible = false;
                        }
                        replaceButton.IsVisible = false;
                    }
                    else
                    {
                        nodeViewImages[centerPosition].Source = gridScanSelectImage;
                        deleteButton.IsVisible = true;
                        // thisInverter is used here only in the branch where the node has a
                        // serial, so the device-type check runs only when a serial was found.
                        replaceButton.IsVisible = (replaceButtonForRmaTestingOk && systemOverviewVal.systemInfo.System.EnlightenSystemId > 0 && thisInverter.DeviceType == 2);
                    }
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): nodeId: " + nodeId);
                    // No node: nothing to delete or replace, and the center shows the empty-cell
                    // image with the prompt.
                    this.nodeSerialNumberBeforeChanges = null;
                    CurrentSerialNumber = this.tapText;
                    deleteButton.IsVisible = false;
                    replaceButton.IsVisible = false;
                    nodeViewImages[centerPosition].Source = gridEmptySelectImage;
                }

                setScanButtonAppearence();
                DelayThenFocusSerialNumberEntry();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.loadMicroInverterSerialNumber(): Exception message = " + e.Message);
            }

        }

        /// <summary>
        /// Reads the serial from the list cached in
        /// changeBackGroundImagebasedOnMicroInverterAvailibity. A missing node, an empty serial and
        /// an exception all give string.Empty.
        /// </summary>
        string getSerialNumberFromNodeId(int myNodeId)
        {
            try
            {
                SerialNumberNodeInformation value = jalnevelSerialNumberNodeValues.Find(r => r.NodeId.Equals(myNodeId));
                if (value != null)
                {
                    if (value.Serial_Number != "")
                    {
                        return value.Serial_Number;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "getSerialNumberFromNodeId Exception = " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reloads the array's nodes and serials, then paints the 24 neighbor images. Each image's
        /// source is currentIndex offset by (gridRow - 2) * max_rows + (gridColumn - 2).
        /// </summary>
        void changeBackGroundImagebasedOnMicroInverterAvailibity()
        {
            try
            {
                jalnevelSerialNumberNodeValues = Configuration.Instance.JalnevelDatabase.GetSerialNumbersAndNodeFromDbByArrayId(currentArrayDetails.ArrayId);
                // Example: with currentIndex 301 (row 1, column 1), image 0 asks for 301 - 600 - 2
                // = -301, which is negative and therefore empty. Image 6 asks for 0, the node at
                // row 0, column 0.
                nodeViewImages[0].Source = requiredImage(currentIndex - 2 * max_rows - 2);
                nodeViewImages[1].Source = requiredImage(currentIndex - 2 * max_rows - 1);
                nodeViewImages[2].Source = requiredImage(currentIndex - 2 * max_rows);
                nodeViewImages[3].Source = requiredImage(currentIndex - 2 * max_rows + 1);
                nodeViewImages[4].Source = requiredImage(currentIndex - 2 * max_rows + 2);

                nodeViewImages[5].Source = requiredImage(currentIndex - max_rows - 2);
                nodeViewImages[6].Source = requiredImage(currentIndex - 1 - max_rows);
                nodeViewImages[7].Source = requiredImage(currentIndex - max_rows);
                nodeViewImages[8].Source = requiredImage(currentIndex - max_rows + 1);
                nodeViewImages[9].Source = requiredImage(currentIndex - max_rows + 2);

                // Image 12, the center, is skipped here. loadMicroInverterSerialNumber sets it
                // with the selected image forms.
                nodeViewImages[10].Source = requiredImage(currentIndex - 2);
                nodeViewImages[11].Source = requiredImage(currentIndex - 1);
                nodeViewImages[13].Source = requiredImage(currentIndex + 1);
                nodeViewImages[14].Source = requiredImage(currentIndex + 2);

                nodeViewImages[15].Source = requiredImage(currentIndex + max_rows - 2);
                nodeViewImages[16].Source = requiredImage(currentIndex - 1 + max_rows);
                nodeViewImages[17].Source = requiredImage(currentIndex + max_rows);
                nodeViewImages[18].Source = requiredImage(currentIndex + 1 + max_rows);
                nodeViewImages[19].Source = requiredImage(currentIndex + max_rows + 2);

                nodeViewImages[20].Source = requiredImage(currentIndex + 2 * max_rows - 2);
                nodeViewImages[21].Source = requiredImage(currentIndex + 2 * max_rows - 1);
                nodeViewImages[22].Source = requiredImage(currentIndex + 2 * max_rows);
                nodeViewImages[23].Source = requiredImage(currentIndex + 2 * max_rows + 1);
                nodeViewImages[24].Source = requiredImage(currentIndex + 2 * max_rows + 2);
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView changeBackGroundImagebasedOnMicroInverterAvailibity Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Three-way choice for a neighbor: no node gives the empty image, a node without serial
        /// gives the module image, and a node with serial gives the module-and-inverter image.
        /// </summary>
        ImageSource requiredImage(int position)
        {
            int tempNodeId = -1;
            ImageSource gridImageFilename = "";
            tempNodeId = getNodeFromIndexForImage(currentArrayDetails, position);
            if (tempNodeId == -1)
            {
                gridImageFilename = gridEmptyImageFilename;
            }
            else if (string.IsNullOrEmpty(getSerialNumberFromNodeId(tempNodeId)))
            {
                gridImageFilename = gridUnScanImageFilename;
            }
            else
            {
                gridImageFilename = gridScanImageFilename;
            }
            return gridImageFilename;
        }

        /// <summary>
        /// Adds the 25 images row by row, so list index gridRow * 5 + gridColumn lands at that grid
        /// cell. It then places the grid at its default origin and paints the neighbors. It must
        /// run once, since it adds children without removing any.
        /// </summary>
        bool drawNewGrid()
        {
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.drawNewGrid() called");
                int nodeViewImagesCounter = 0;
                for (int gridRowCounter = 0; gridRowCounter < 5; gridRowCounter++)
                {
                    for (int gridColumnCounter = 0; gridColumnCounter < 5; gridColumnCounter++)
                    {
                        this.gridLayout.Children.Add(nodeViewImages[nodeViewImagesCounter], gridColumnCounter, gridRowCounter);//row and column
                        nodeViewImagesCounter++;
                    }
                }
                // The delete and replace icons share the center cell and overlay the center image.
                // Their own Start/End alignment puts them in opposite bottom corners.
                this.gridLayout.Children.Add(deleteButton, 2, 2);
                this.gridLayout.Children.Add(replaceButton, 2, 2);
                this.absoluteLayout.Children.Add(this.gridLayout, new Point(rowPosition, columnPosition));
                changeBackGroundImagebasedOnMicroInverterAvailibity();
                return false;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView drawNewGrid Exception message = " + e.Message);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.drawNewGrid() END. ");
                return false;
            }
        }

        /// <summary>
        /// Snaps the grid back to the default origin with no animation and reloads the title and
        /// center cell. After a move the grid looks unchanged while its images now show the new
        /// neighborhood.
        /// </summary>
        bool samePosition()
        {
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.samePosition() called");
                rowPosition = default_rowPosition;
                columnPosition = default_columnPosition;
                Rectangle viewSize = gridLayout.Bounds;
                Rectangle destination = new Rectangle(new Point(new Size(rowPosition, columnPosition)), viewSize.Size);
                gridLayout.LayoutTo(destination, 0);
                setRowAndModulePosition();
                return false;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView samePosition Exception message = " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Guard so a tap during the move animation is ignored instead of stepping twice.
        /// </summary>
        bool moving = false;


        /// <summary>
        /// Moves one cell in the directions named in position. It animates the grid in the opposite
        /// direction by one scaled step, repaints the neighbors, and snaps back. nodeRow,
        /// nodeColumn, currentIndex and nodeId change together.
        /// </summary>
        async Task changePositionsOfNode(string position)
        {
            try
            {
                string serialnumberForThisNode = CurrentSerialNumber;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.changePositionsOfNode() called = " + serialnumberForThisNode);

                // Text that is neither empty, a prompt, nor 12 characters long is taken as
                // incomplete input. The move is cancelled and the stored serial reloaded. Example:
                // "12345" blocks the move, while a 12-character serial or the prompt lets it
                // through.
                if (!string.IsNullOrEmpty(serialnumberForThisNode) &&
                    (serialnumberForThisNode.Length != 0) &&
                    (serialnumberForThisNode.Length != 12) &&
                    (serialnumberForThisNode != this.tapToScanText) &&
                    (serialnumberForThisNode != this.readyToScanText))
                {
                    loadMicroInverterSerialNumber();
                    return;
                }

                if (!moving)
                {
                    moving = true;
                    CurrentSerialNumber = string.Empty;
                    Rectangle viewSize = gridLayout.Bounds;

                    double newRowPosition = viewSize.X;
                    double newColumnPosition = viewSize.Y;
                    // Substring tests let one string move on both axes. Example: "lefttop" moves
                    // the grid right and down, leaving column - 1 and row - 1 in the center with
                    // currentIndex reduced by 301. "centertop" moves only vertically.
                    if (position.Contains("right"))
                    {
                        newRowPosition = viewSize.X - rowUpdatePosition * scaleValue;
                        nodeColumn++;
                        currentIndex++;
                    }
                    else if (position.Contains("left"))
                    {
                        newRowPosition = viewSize.X + rowUpdatePosition * scaleValue;
                        nodeColumn--;
                        currentIndex--;
                    }
                    if (position.Contains("bottom"))
                    {
                        newColumnPosition = viewSize.Y - columnUpdatePosition * scaleValue;
                        nodeRow++;
                        currentIndex += max_rows;
                    }
                    else if (position.Contains("top"))
                    {
                        newColumnPosition = viewSize.Y + columnUpdatePosition * scaleValue;
                        nodeRow--;
                        currentIndex -= max_rows;
                    }
                    nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(currentArrayDetails.ArrayId, nodeRow, nodeColumn);

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "New nodeId: {0}", nodeId);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "New nodeRow: {0}", nodeRow);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "New nodeColumn: {0}", nodeColumn);

                    Rectangle destination = new Rectangle(new Point(new Size(newRowPosition, newColumnPosition)), viewSize.Size);
                    uint animationDuration = 300;
                    // No animation while the camera page is shown, so auto-scan moves finish at
                    // once.
                    if (this.Navigation.ModalStack.Contains(scanView))
                    {
                        animationDuration = 0;
                    }
                    await gridLayout.LayoutTo(destination, animationDuration);
                    // The neighbors are repainted for the new currentIndex before samePosition
                    // snaps back and reloads the center, so both belong to the same cell.
                    changeBackGroundImagebasedOnMicroInverterAvailibity();
                    samePosition();
                    moving = false;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView changePositionsOfNode Exception message = " + e.Message);
                moving = false;
            }
        }



        /// <summary>
        /// Checks whether the next cell in autoDirection (column + 1 for 0, column - 1 for 1) has a
        /// node in the database. Exceptions count as no module.
        /// </summary>
        bool NextPositionHasModule()
        {
            bool hasModule = false;
            try
            {
                int nodeId;
                if (this.autoDirection == 0)
                {
                    nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(this.currentArrayDetails.ArrayId, this.nodeRow, this.nodeColumn + 1);
                }
                else
                {
                    nodeId = Configuration.Instance.JalnevelDatabase.GetNodeId(this.currentArrayDetails.ArrayId, this.nodeRow, this.nodeColumn - 1);
                }
                hasModule = (nodeId != -1);
            }
            catch(Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.NextPositionHasModule(): EXCEPTION: " + e.Message);
                hasModule = false;
            }
            return hasModule;
        }

        /// <summary>
        /// Returns true unless the array is 1 row by 1 column. doAfterAddInverterWork treats 1x1 as
        /// not yet sized, which lets auto-scan keep creating cells.
        /// </summary>
        bool UserDefinedTheArraySize()
        {
            bool definedByUser = false;
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.UserDefinedTheArraySize(): currentArrayDetails.Rows: " + currentArrayDetails.Rows.ToString());
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.UserDefinedTheArraySize(): currentArrayDetails.Rows: " + currentArrayDetails.Columns.ToString());
                if (currentArrayDetails.Rows !=1 || currentArrayDetails.Columns != 1)
                {
                    definedByUser = true;
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView.UserDefinedTheArraySize(): EXCEPTION: " + e.Message);
                definedByUser = false;
            }
            return definedByUser;
        }
        #endregion Actions
    }
}
