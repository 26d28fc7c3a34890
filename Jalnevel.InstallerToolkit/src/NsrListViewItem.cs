/*
 * Builds one list row with a swipe-to-delete action, showing the bound item's SerialNumber beside
 * an arrow image. The Delete action receives the row's own item through CommandParameter. It
 * detaches that item from the system held by Configuration.Instance.currentListViewContext, saves
 * that system and asks the list to refresh.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using static Jalnevel.InstallerToolkit.Configuration;
using static Jalnevel.InstallerToolkit.DebugWrite;

namespace Jalnevel.InstallerToolkit
{
    public class NsrListViewItem: ViewCell
    {
        static JalnevelNsr nsrToDelete;
        Label content = new Label();

        public NsrListViewItem()
        {
            try
            {
                var outerCell = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 10,
                };

                content.TextColor = Color.White;
                content.FontSize = 15;
                content.HorizontalOptions = LayoutOptions.StartAndExpand;
                content.WidthRequest = 150;
                content.LineBreakMode = LineBreakMode.TailTruncation;
                // Binds to SerialNumber on whatever BindingContext the list view gives the cell,
                // so each row item must expose that property.
                content.SetBinding(Label.TextProperty, "SerialNumber");

                var arrow = new Image
                {
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    WidthRequest = 10
                };

                outerCell.Children.Add(content);
                outerCell.Children.Add(arrow);

                var deleteAction = new MenuItem { Text = JalnevelLocalization.GetLocalizedString("Delete"), IsDestructive = true }; // red background
                // Binding to "." passes the whole row item, which the Clicked handler casts to
                // JalnevelNsr, so a row bound to another type would throw there.
                deleteAction.SetBinding(MenuItem.CommandParameterProperty, new Binding(".")); //obj bound
                deleteAction.Clicked += (sender, e) =>
                {
                    // The system comes from the list context shared through Configuration, not
                    // from the item, so that context must be set before any row is deleted.
                    var system = Configuration.Instance.currentListViewContext.systemInfo.System;
                    var arrayToDelete = (JalnevelNsr)((MenuItem)sender).CommandParameter;
                    system.Updated_Locally = true;
                    Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                    arrayToDelete.RemoveFromSystem(system.SystemId);
                    Configuration.Instance.currentListViewContext.refreshPage();
                };

                this.ContextActions.Add(deleteAction);

                this.View = outerCell;
            }

            catch (Exception e)
            {
                // Layout errors are only logged, and if one happens before the last step the cell
                // is left without a View.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayListViewItem Exception message = " + e.Message);
            }
        }
    }
}
