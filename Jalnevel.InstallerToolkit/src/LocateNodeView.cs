/*
 * Builds a page where the user types or scans an inverter serial number and, when the serial is
 * found in the local database, records that node's grid index and returns to the array grid. The
 * constructor lays out a label and an entry and ties the entry's completion to
 * SerialNumberEntryCompleted. That handler trims and parses the text, looks the serial up, and
 * then either shows an alert or stores the index in Configuration.Instance.currentIndexPosition,
 * sets the grid view's justLocatedNode flag and pops the page. HandleError is the alert callback
 * that empties the entry after an unknown or invalid serial.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;


namespace Jalnevel.InstallerToolkit {
    public class LocateNodeView : BaseContentPage
    {
        /// <summary>
        /// Holds the typed or scanned serial; the completion handler reads and trims it, and
        /// HandleError clears it.
        /// </summary>
        CustomEntry serialNumberEntry;
        /// <summary>
        /// The grid page passed in by the caller; its justLocatedNode flag is set just before this
        /// page pops back.
        /// </summary>
        ArrayGridView arrayGridView;

        /// <summary>
        /// Any exception while building the layout is only logged at verbose level, and the page
        /// keeps whatever content was set before the failure.
        /// </summary>
        public LocateNodeView(ArrayGridView arrayGridView, JalnevelArray arrayDetails, IUpdateGridView gridRenderer)
        {
            try
            {
                // The view model shares this page's Navigation along with the same grid view and
                // array details, and becomes the binding context.
                LocateNodeViewModel locateViewModel = new LocateNodeViewModel(Navigation, arrayGridView, arrayDetails);
                BindingContext = locateViewModel;
                BackgroundImage = Configuration.Instance.backgroundimage;
                this.arrayGridView = arrayGridView;
                NavigationPage.SetHasNavigationBar(this, true);
                Title = Localization.JalnevelLocalization.GetLocalizedString("LocateInArray");
                StackLayout stackLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 20,
                    Spacing = 50
                };
                Label label = new Label()
                {
                    Text = Localization.JalnevelLocalization.GetLocalizedString("LocateInArrayLabelText"),
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 16,
                    StyleId = "LocateFieldMsg"
                };

                serialNumberEntry = new CustomEntry()
                {
                    HeightRequest = Configuration.Instance.serialNumberEntryHeight,
                    WidthRequest = 200,
                    BackgroundColor = Configuration.Instance.serialNumberEntryColor,
                    Keyboard = Keyboard.Create(KeyboardFlags.None),
                    StyleId = "ScannedSNTextField"
                };
                serialNumberEntry.Placeholder = Localization.JalnevelLocalization.GetLocalizedString("LocateInArrayTextFieldText");
                serialNumberEntry.TextKey = "ScanArray";
                serialNumberEntry.OnCompleteAction = SerialNumberEntryCompleted;


                // Attempting to solve a problem where the serial number entry field doesn't automatically get focus on the app's startup
                serialNumberEntry.Focus();

                // Trimming here means the parser sees no surrounding whitespace from a scanner or
                // keyboard; the handler trims again for calls that come from elsewhere.
                serialNumberEntry.Completed += (object sender, EventArgs e) =>
                {
                    if (!String.IsNullOrEmpty(serialNumberEntry.Text))
                    {
                        serialNumberEntry.Text = serialNumberEntry.Text.Trim();
                    }
                    SerialNumberEntryCompleted();
                };

                stackLayout.Children.Add(label);
                stackLayout.Children.Add(serialNumberEntry);
                this.Content = stackLayout;

                // Retries focus after a 100 ms delay; because focusSerialNumberEntry returns
                // false, the timer fires once and stops.
                Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), focusSerialNumberEntry);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LocateNodeView Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Timer callback; returning false tells Device.StartTimer not to repeat it.
        /// </summary>
        private bool focusSerialNumberEntry()
        {
            serialNumberEntry.Focus();

            return false;
        }


        /// <summary>
        /// Empty text, a failed parse or a result with no PCU serial, a serial missing from the
        /// database, and a serial with no node each end in an alert. Only a serial with a node
        /// stores its index and leaves the page.
        /// </summary>
        void SerialNumberEntryCompleted()
        {
            if (String.IsNullOrEmpty(serialNumberEntry.Text))
            {
                Alerts.ToolkitAlerts.DisplayAlertWithId("EmptySerialNumber");
            }
            else
            {
                serialNumberEntry.Text = serialNumberEntry.Text.Trim();

                // A code that parses but yields another kind of device serial, with no PCU serial,
                // falls through to the InvalidSerialNumber alert below.
                ScannedData scanData = ScannedStringParserUtility.ParseSerialString(serialNumberEntry.Text);
                if (scanData.ScanSuccessful && !String.IsNullOrEmpty(scanData.PcuSerialNumber))
                {
                    if (Configuration.Instance.JalnevelDatabase.IsInverterSerialNumberInDb(scanData.PcuSerialNumber))
                    {
                        int nodeId = Configuration.Instance.JalnevelDatabase.GetNodeIdFromInverter(scanData.PcuSerialNumber);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Check Blank nodeId:: " + nodeId.ToString());
                        // A node id of -1 means the inverter has no node. This alert has no
                        // callback, so the entry keeps its text.
                        if (nodeId == -1)
                        {
                            Dictionary<string, string> parameter1 = new Dictionary<string, string>();
                            parameter1.Add("%{serialNumber}", scanData.PcuSerialNumber);
                            Alerts.ToolkitAlerts.DisplayAlertWithId("SerialNumberNotFound", parameter1);
                        }
                        else
                        {
                            // The node's index is stored in shared configuration, and
                            // justLocatedNode marks that the current position came from this
                            // lookup.
                            int indexfromDb = Configuration.Instance.JalnevelDatabase.GetIndexOfNode(nodeId);

                            Configuration.Instance.currentIndexPosition = indexfromDb;

                            this.arrayGridView.justLocatedNode = true;
                            Navigation.PopAsync();
                        }
                    }
                    else
                    {
                        Dictionary<string, string> parameter1 = new Dictionary<string, string>();
                        parameter1.Add("%{serialNumber}", scanData.PcuSerialNumber);
                        // Passing HandleError clears the entry once the alert is dismissed, ready
                        // for the next serial.
                        Alerts.ToolkitAlerts.DisplayAlertWithId("SerialNumberNotFound", HandleError, parameter1);
                    }

                }
                else
                {
                    Dictionary<string, string> parameter1 = new Dictionary<string, string>();
                    parameter1.Add("%{serialNumber}", serialNumberEntry.Text);
                    // The raw entry text fills the %{serialNumber} parameter here, because no
                    // parsed serial exists.
                    Alerts.ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", HandleError, parameter1);
                }

            }
        }

        /// <summary>
        /// Exceptions from clearing the text are only logged, so this callback never throws back
        /// into the alert code.
        /// </summary>
        void HandleError(int answer)
        {
            try
            {
                // We selected OK in the InvalidSerialMessageBox. Want to clear the Input box
                serialNumberEntry.Text = string.Empty;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleError exception::" + ex.Message);
            }
        }

        /// <summary>
        /// On iOS only, this replaces the layout's padding with 5 left and right, 20 top and 0
        /// bottom; other platforms keep their existing padding.
        /// </summary>
        private void SetUIAlignments(StackLayout StackLayout)
        {
            //Setting the padding based on platform
            try
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    StackLayout.Padding = new Thickness(5, 20, 5, 0);
                }


            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetUIAlignments Exception message = " + ex.Message);
            }
        }

    }
}
