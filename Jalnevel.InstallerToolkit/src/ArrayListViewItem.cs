/*
 * Builds a list row for one module array: its Label bound as text, a module count, an arrow and a
 * destructive Delete context action. OnBindingContextChanged fills the count from the database for
 * the bound JalnevelArray. Delete takes the tapped array from the menu item's CommandParameter and
 * stops with an alert if that array has a pending RMA. Otherwise it confirms with a message chosen
 * by CE status, provisioning and scanned-node count. On an answer of 1 it flags a CE system
 * Updated_Locally when the array's EnlightenArrayId is 0, deletes the array and refreshes the
 * current list context.
 */
using System;
using System.Collections.Generic;

using Localization = Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class ArrayListViewItem : ViewCell
    {
        Label content = new Label();
        Label modules = null;
        /// <summary>
        /// Static, so one value is shared by every ArrayListViewItem; the Delete handler stores the
        /// tapped array here before its awaits and reads it again after them.
        /// </summary>
        static Models.JalnevelArray arrayToDelete = null;

        public ArrayListViewItem()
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
                content.SetBinding(Label.TextProperty, "Label");

                modules = new Label
                {
                    TextColor = Color.White,
                    FontSize  = 15,
                    HorizontalOptions = LayoutOptions.End,
                };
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

                // CommandParameter follows the cell's binding context, which is how the handler
                // receives the tapped array.
                delete.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));

                delete.Clicked += async(sender, e) =>
                {
                    JalnevelSystem system = Configuration.Instance.currentListViewContext.systemInfo.System;
                    // The cast assumes the bound item is a JalnevelArray.
                    Models.JalnevelArray itemToDelete = (Models.JalnevelArray)((MenuItem)sender).CommandParameter;
                    arrayToDelete = itemToDelete;
                    int numberScanned = Configuration.Instance.JalnevelDatabase.GetScannedNodes(itemToDelete.ArrayId);

                    // A pending RMA blocks deletion outright, before any count-based prompt is
                    // shown.
                    if (itemToDelete.ArrayContainsPendingRma(system.EnlightenSystemId))
                    {
                        await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("ArrayDeleteBlockedByRma");
                        return;
                    }
                    int proceedDelete = 0;

                    // All four conditions must hold for the CE-specific prompt; e.g. a provisioned
                    // array on a CE system with report data but 0 scanned nodes falls through to
                    // the generic prompt.
                    if (system.Is_a_CE_System && system.Have_envoy_Report_Data && itemToDelete.isProvisioned && numberScanned > 0)
                    {
                        proceedDelete = await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("CEDoneArrayDelete?");
                    }
                    else
                    {
                        string messageId = "ArrayDeleteEmpty";

                        // 0 scanned keeps ArrayDeleteEmpty, 1 gives the singular form, 2 or more
                        // the plural; the array label and the count fill the two placeholders.
                        if (numberScanned == 1)
                        {
                            messageId = "ArrayDeleteNotEmptySingular";
                        }
                        else if (numberScanned > 1)
                        {
                            messageId = "ArrayDeleteNotEmptyPlural";
                        }
                        Dictionary<string, string> subStitutions = new Dictionary<string, string>();
                        subStitutions.Add("%{arrayName}", itemToDelete.Label);
                        subStitutions.Add("%{numberScanned}", numberScanned.ToString());
                        proceedDelete = await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync(messageId, subStitutions);
                    }

                    if (proceedDelete == 1)
                    {
                        // Only when EnlightenArrayId is 0 and the owning system is CE is the
                        // system flagged Updated_Locally and saved, before the array itself is
                        // removed.
                        if(arrayToDelete.EnlightenArrayId == 0 )
                        {
                            JalnevelSystem thisSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(arrayToDelete.SystemId);

                            if(thisSystem.Is_a_CE_System)
                            {
                                thisSystem.Updated_Locally = true;
                                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(thisSystem);
                            }
                            
                        }
                        // Deletes through the static field, so it acts on whichever array was last
                        // stored there.
                        arrayToDelete.DeleteArray(false);
                        Configuration.Instance.currentListViewContext.refreshPage();
                    }
                };

                ContextActions.Add(delete);
                View = layout;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayListViewItem Exception message = " + ex.Message);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext != null)
            {
                Models.JalnevelArray item = (Models.JalnevelArray)BindingContext;
                // StyleId carries the Enlighten array id, which is "0" for arrays whose
                // EnlightenArrayId is 0.
                content.StyleId  = item.EnlightenArrayId.ToString();

                // Uses GetAvailableModules, a different query from the scanned-node count that the
                // delete prompt uses.
                int numberModules = Configuration.Instance.JalnevelDatabase.GetAvailableModules(item.ArrayId);

                // Exactly 1 uses ModuleSingular; 0 and 2 or more use ModulePlural.
                if (numberModules == 1)
                {
                    modules.Text = numberModules + " " + Localization.JalnevelLocalization.GetLocalizedString("ModuleSingular");
                }
                else
                {
                    modules.Text = numberModules + " " + Localization.JalnevelLocalization.GetLocalizedString("ModulePlural");
                }
            }
        }
    }
}
