/*
 * Builds a list row for a system's AC battery storage: a fixed localized title, a battery count
 * and an arrow, plus a destructive Delete context action. OnBindingContextChanged fills in the
 * count from a database lookup on the bound JalnevelAcbArray's ArrayId. Delete reads its system
 * from Configuration.Instance.currentListViewContext, not from the tapped item. It asks for
 * confirmation with a message chosen by the system's scanned battery count. On an answer of 1 it
 * deletes every ACB array of that system, zeroes Expected_ACB_Count, marks the system
 * Updated_Locally, saves it and refreshes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class AcbListViewItem : ViewCell
    {
        /// <summary>
        /// Title label whose Text is set once to a localized string rather than bound; only its
        /// StyleId changes per bound item.
        /// </summary>
        Label content = new Label();
        Label modules;

        public AcbListViewItem()
        {
            try
            {
                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 10
                };

                content.TextColor           = Color.White;
                content.FontSize            = 15;
                content.HorizontalOptions   = LayoutOptions.StartAndExpand;
                content.WidthRequest        = 150;
                content.LineBreakMode       = LineBreakMode.TailTruncation;
                content.Text = Localization.JalnevelLocalization.GetLocalizedString("ACBatteries");

                modules = new Label
                {
                    TextColor = Color.White,
                    FontSize  = 15,
                    HorizontalOptions = LayoutOptions.End,
                };
                // Stays empty until a binding context arrives, when OnBindingContextChanged writes
                // the battery count into it.
                modules.Text = "";

                var arrow = new Image()
                {
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    WidthRequest = 10
                };

                layout.Children.Add(content);
                layout.Children.Add(modules);
                layout.Children.Add(arrow);

                var delete = new MenuItem
                {
                    Text = Localization.JalnevelLocalization.GetLocalizedString("Delete"),
                    IsDestructive = true
                };

                delete.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));

                delete.Clicked += async(sender, e) =>
                {
                    // The count comes from the current list context's system, so both the prompt
                    // and the deletion below cover the whole system rather than only the row that
                    // was tapped.
                    int numberScanned = Models.JalnevelSystem.ScannedACBatteriesCountForSystem(Configuration.Instance.currentListViewContext.systemInfo.System.SystemId);
                    string messageId = "StorageDeleteEmpty";

                    // Picks the message by count: 0 keeps StorageDeleteEmpty, 1 gives the singular
                    // form, 2 or more the plural; e.g. 3 scanned gives StorageDeleteNotEmptyPlural
                    // with %{numberScanned} replaced by "3".
                    if (numberScanned == 1)
                    {
                        messageId = "StorageDeleteNotEmptySingular";
                    }
                    else if (numberScanned > 1)
                    {
                        messageId = "StorageDeleteNotEmptyPlural";
                    }
                    Dictionary<string, string> subStitutions = new Dictionary<string, string>();
                    subStitutions.Add("%{numberScanned}", numberScanned.ToString());

                    int proceedDelete = await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync(messageId, subStitutions);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Delete answer = " + proceedDelete.ToString());

                    // Only an answer of 1 deletes; any other value leaves the data unchanged.
                    if (proceedDelete == 1)
                    {
                        // Delete the acb array.
                        Models.JalnevelSystem deviceInfo = Configuration.Instance.currentListViewContext.systemInfo.System;
                        List<Models.JalnevelAcbArray> acbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId(deviceInfo.SystemId);

                        // A null list skips the loop, but the system is still reset and saved
                        // below.
                        if (acbArrays != null)
                        {
                            foreach (Models.JalnevelAcbArray acbArray in acbArrays)
                            {
                                acbArray.DeleteAcbArray(false);
                            }
                        } 
                        // Zeroing the expected count and flagging Updated_Locally records the
                        // removal on the system row itself; refreshPage runs after the save so the
                        // reloaded list reflects it.
                        deviceInfo.Expected_ACB_Count   = 0;
                        deviceInfo.Updated_Locally      = true;
                        Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(deviceInfo);
                        Configuration.Instance.currentListViewContext.refreshPage();
                    }
                };

                ContextActions.Add(delete);
                View = layout;
            }
            catch (Exception ex)
            {
                // A failure while building the cell is only logged, so View may be left unset.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AcbListViewItem Exception message = " + ex.Message);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if(BindingContext != null)
            {
                // Assumes the bound item is a JalnevelAcbArray; any other type throws
                // InvalidCastException here.
                Models.JalnevelAcbArray item = (Models.JalnevelAcbArray)BindingContext;
                content.StyleId  = item.Label.ToString();

                // Stays 0 when the lookup returns null, which shows "0" with the plural word.
                int batteries = 0;
                List<Models.JalnevelAcBattery> listOfBatteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(item.ArrayId);

                if (listOfBatteries != null)
                {
                    batteries = listOfBatteries.Count();
                }

                // Only exactly 1 uses the singular word; 0 and 2 or more use batteryPlural.
                if (batteries == 1)
                {
                    modules.Text = batteries + " " + Localization.JalnevelLocalization.GetLocalizedString("battery");
                }
                else
                {
                    modules.Text = batteries + " " + Localization.JalnevelLocalization.GetLocalizedString("batteryPlural");
                }
            }
        }
    }
}
