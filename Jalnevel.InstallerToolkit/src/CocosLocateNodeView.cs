/*
 * A modal page where the user types or scans a serial number, and the matching node in a list
 * shared with the caller is marked as the single selected one. The constructor builds a close
 * button, a label and an entry, and routes the entry's completion into SerialNumberEntryCompleted.
 * That method parses the text, looks up the inverter in the database to get a node id, clears
 * selection on every node, selects the match and closes the modal. Each failure path shows a
 * localized alert with the serial number filled in, and the page stays open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class CocosLocateNodeView : BaseContentPage
    {
        private CustomEntry serialNumberEntry;

        /// <summary>
        /// Holds the caller's list reference, so selection changes made here act on the caller's
        /// elements.
        /// </summary>
        private BindingList<Jalnevel.InstallerToolkit.CocosSharp.JalnevelProductNode> nodes = null;

        public CocosLocateNodeView(BindingList<Jalnevel.InstallerToolkit.CocosSharp.JalnevelProductNode> nodes)
        {
            // Any exception while building the page is only logged, so the page can be shown
            // partly built.
            try
            {
                this.nodes = nodes;
                this.BackgroundImage = Configuration.Instance.backgroundimage;
                NavigationPage.SetHasNavigationBar(this, true);
                Title = JalnevelLocalization.GetLocalizedString("LocateInArray");
                var stackLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 20,
                    Spacing = 50,
                };


                //Close Image Button
                Image closeBtn = new Image();
                closeBtn.HorizontalOptions = LayoutOptions.Start;
                closeBtn.Source = "btn_scan_close.png";
                closeBtn.WidthRequest = 35;
                var closeBtnRecognizer = new TapGestureRecognizer();
                closeBtnRecognizer.Tapped += async (sender, e) =>
                {
                    await Navigation.PopModalAsync();
                };
                closeBtn.GestureRecognizers.Add(closeBtnRecognizer);

                var messageLabel = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("LocateInArrayLabelText"),
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 16,
                    StyleId = "LocateFieldMsg"
                };

                serialNumberEntry = new CustomEntry {
                    HeightRequest = Configuration.Instance.serialNumberEntryHeight,
                    WidthRequest = 200,
                    BackgroundColor = Configuration.Instance.serialNumberEntryColor,
                    Keyboard = Keyboard.Create(KeyboardFlags.None),
                    StyleId = "ScannedSNTextField"
                };
                serialNumberEntry.Placeholder = JalnevelLocalization.GetLocalizedString("LocateInArrayTextFieldText");
                serialNumberEntry.TextKey = "ScanArray";
                serialNumberEntry.OnCompleteAction = SerialNumberEntryCompleted;
                // This focus runs before the entry is on screen; the timer below focuses it again
                // once the page is laid out.
                serialNumberEntry.Focus();

                // Whitespace is trimmed before the shared completion logic runs, so it parses the
                // cleaned text.
                serialNumberEntry.Completed += (sender, e) => {
                    if (!string.IsNullOrEmpty(serialNumberEntry.Text))
                    {
                        serialNumberEntry.Text = serialNumberEntry.Text.Trim();
                    }
                    SerialNumberEntryCompleted();
                };

                stackLayout.Children.Add(closeBtn);
                stackLayout.Children.Add(messageLabel);
                stackLayout.Children.Add(serialNumberEntry);

                Content = stackLayout;
                // The timer fires once after 100 ms, because the callback returns false.
                Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), focusSerialNumberEntry);
            }
            catch(Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LocateNodeView Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Returning false tells Device.StartTimer not to repeat the callback.
        /// </summary>
        private bool focusSerialNumberEntry()
        {
            this.serialNumberEntry.Focus();
            return false;
        }

        private void SerialNumberEntryCompleted()
        {
            // A null or empty entry stops here with an alert; text made only of spaces passes this
            // check and is trimmed to empty below.
            if (String.IsNullOrEmpty(serialNumberEntry.Text))
            {
                ToolkitAlerts.DisplayAlertWithId("EmptySerialNumber");
                return;
            }

            serialNumberEntry.Text = serialNumberEntry.Text.Trim();
            ScannedData scandata = ScannedStringParserUtility.ParseSerialString(serialNumberEntry.Text);

            // Both a successful parse and a non-empty PCU serial are needed; otherwise the raw
            // entry text is reported as invalid.
            if (scandata.ScanSuccessful && !string.IsNullOrEmpty(scandata.PcuSerialNumber))
            {
                // A serial that the database does not know gets the not-found alert with the
                // HandleError callback.
                if (Configuration.Instance.JalnevelDatabase.IsInverterSerialNumberInDb(scandata.PcuSerialNumber))
                {
                    int nodeId = Configuration.Instance.JalnevelDatabase.GetNodeIdFromInverter(scandata.PcuSerialNumber);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Check Blank nodeId:: " + nodeId);
                    // A node id of -1 means the inverter is known but has no node. The alert is
                    // shown and the page stays open for another try.
                    if (nodeId == -1)
                    {
                        var replacements = new Dictionary<string, string>();
                        replacements.Add("%{serialNumber}", scandata.PcuSerialNumber);
                        ToolkitAlerts.DisplayAlertWithId("SerialNumberNotFound", replacements);
                        return;
                    }
                    // Every node is cleared and its image refreshed first, so that only the node
                    // selected below shows as selected.
                    nodes.ToList().ForEach(c =>
                        {
                            c.selected = false;
                            c.setImageBasedOnStatus();
                        }
                    );
                    // Takes the first node whose id equals the id from the database.
                    Jalnevel.InstallerToolkit.CocosSharp.JalnevelProductNode node = nodes.Where(c => c.id == nodeId).ToList()[0];
                    node.selected = true;
                    node.setImageBasedOnStatus();

                    // The pop is not awaited, because this method is synchronous.
                    Navigation.PopModalAsync();
                }
                else
                {
                    var replacements = new Dictionary<string, string>();
                    replacements.Add("%{serialNumber}", scandata.PcuSerialNumber);
                    ToolkitAlerts.DisplayAlertWithId("SerialNumberNotFound", HandleError, replacements);
                }
            }
            else
            {
                var replacements = new Dictionary<string, string>();
                replacements.Add("%{serialNumber}", serialNumberEntry.Text);
                ToolkitAlerts.DisplayAlertWithId("InvalidSerialNumber", HandleError, replacements);
            }
        }

        /// <summary>
        /// Alert callback; it ignores the button index, so dismissing an alert only closes the
        /// alert.
        /// </summary>
        void HandleError(int answer) {}
        /// <summary>
        /// On iOS, sets padding of 5 on the sides, 20 at the top and 0 at the bottom; on other
        /// platforms the layout is left unchanged.
        /// </summary>
        void SetUIAlignments(StackLayout StackLayout)
        {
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
