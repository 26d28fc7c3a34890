/*
 * Shows remote search results in a modal for multi-selection and reports the choice through the
 * `TaskCompletionSource` passed to the constructor. The lambdas capture that source; they do not
 * store it in a field. Retrieve completes it with the selected raw records, and Cancel completes
 * it with an empty list, before either one closes the modal. `SetList` is called once the search
 * finishes. It keeps the raw records, shows sorted `JalnevelSystem` copies, updates the count
 * label and reveals Retrieve. Selection lives on each item's `isSelected`, bound by
 * `SearchEnlightenCell`.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class SearchEnlightenSystemsListPage : BaseContentPage
    {
        /// <summary>
        /// Set by Cancel; `SetList` then does nothing, since the search can finish after the user
        /// has left.
        /// </summary>
        bool canceled;
        /// <summary>
        /// Raw records from `SetList`, kept so Retrieve can map the displayed copies back to them
        /// by id.
        /// </summary>
        List<EnlightenSystem> enlightenSystems;
        /// <summary>
        /// True while a Retrieve press is being handled, so repeated taps return early.
        /// </summary>
        bool processingRetrieveButton = false;

        public SearchEnlightenSystemsListPage(TaskCompletionSource<List<EnlightenSystem>> tcs)
        {
            InitializeComponent();

            Title = JalnevelLocalization.GetLocalizedString("Results");

            listView.ItemTemplate = new DataTemplate(typeof(SearchEnlightenCell));
            listView.HasUnevenRows = true;

            // Deselect item on selection
            listView.ItemTapped += (sender, e) =>
            {
                listView.SelectedItem = null;
            };

            RetrieveButton.Clicked += async (sender, e) =>
                                 {
                                     // To prevent multiple button presses
                                     if (processingRetrieveButton)
                                     {
                                         return;
                                     }
                                     processingRetrieveButton = true;

                                     try
                                     {
                                         // Reads the list assigned to ItemsSource in `SetList` and
                                         // keeps the items flagged as selected.
                                         List<JalnevelSystem> selectedSystems = ((List<JalnevelSystem>)listView.ItemsSource).FindAll((JalnevelSystem h) => h.isSelected);
                                         // With nothing selected, the handler does nothing and the
                                         // modal stays open.
                                         if (selectedSystems.Count > 0)
                                         {
                                             string type = "InProgress";
                                             List<EnlightenSystem> enlightenResults = new List<EnlightenSystem>();
                                             foreach (JalnevelSystem system in selectedSystems)
                                             {
                                                 // Each displayed copy is mapped back to its raw
                                                 // record by matching `system_id` with
                                                 // `EnlightenSystemId`.
                                                 enlightenResults.Add(enlightenSystems.Find((EnlightenSystem listSystem) => listSystem.system_id == system.EnlightenSystemId));

                                                 //check status for 'Active'
                                                 if (system.Stage == 5)
                                                 {
                                                     type = "Active";
                                                 }
                                             }

                                             // Analytics
                                             DependencyService.Get<IAnalyticsService>().setEvent("Systems_List", "RetrieveSpecificSystem", type);

                                             Console.WriteLine("System type: " + type);

                                             // The awaiting caller's task is completed before the
                                             // modal is closed.
                                             tcs.SetResult(enlightenResults);
                                             await Navigation.PopModalAsync();
                                         }
                                     }
                                     finally
                                     {
                                         // Runs even if the lookup or the navigation throws, so
                                         // the button is never left locked.
                                         processingRetrieveButton = false;
                                     }
                                 };

            CancelButton.Clicked += async (sender, e) =>
            {
                // An empty list is how the caller learns that nothing was chosen.
                tcs.SetResult(new List<EnlightenSystem>());
                canceled = true;
                await Navigation.PopModalAsync();
            };


        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// `limit` is used only for the too-many-results check; the list is filled in either way.
        /// </summary>
        public async Task SetList(List<EnlightenSystem> list, int limit)
        {
            if (!canceled)
            {
                if (list.Count >= limit || list.Count >= limit)
                {
                    // When the count reaches the limit, e.g. 50 results with a limit of 50, this
                    // page is popped and an alert is shown, then the list below is still filled.
                    await Navigation.PopAsync();
                    await ToolkitAlerts.DisplayAlertWithIdAsync("SearchResultToLong");
                }

                enlightenSystems = list;

                var convertedList = new List<JalnevelSystem>();

                foreach (EnlightenSystem enlightenSystem in list)
                {
                    convertedList.Add(enlightenSystem.ToJalnevelSystem());
                }

                // The converted copies are sorted by name for display, while `enlightenSystems`
                // keeps the original order.
                convertedList.Sort(new SystemCompareByName());


                listView.ItemsSource = convertedList;

                // One result uses the singular text. More than one replaces the
                // `%{numberOfSystems}` placeholder, e.g. 3 gives "3". Retrieve is shown only when
                // something was found.
                if (list.Count > 0)
                {
                    if (list.Count == 1)
                    {
                        findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("SystemFound");
                    }
                    else
                    {
                        findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("SystemsFound").Replace("%{numberOfSystems}", list.Count.ToString());
                    }
                    RetrieveButton.IsVisible = true;
                }
                else
                {
                    findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("NoSystemsFound");
                }

                // Hide activity
                activity.IsRunning = false;
                activity.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// List cell that shows a system's name above its address, each truncated at the tail, with its
    /// selected state bound to the item.
    /// </summary>
    public class SearchEnlightenCell : SelectableCell
    {

        #region
        public static SystemsList listPage;

        #endregion

        #region Constructors

        Label systemNameLabel;
        Label systemAddressLabel;
        /// <summary>
        /// Despite the name, `Thickness(0, horizontalPadding)` applies this value as top and bottom
        /// padding.
        /// </summary>
        const double horizontalPadding = 5;
        StackLayout contentLayout;

        public SearchEnlightenCell()
        {
            this.contentLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Fill,
                StyleId = "System_List_Cell"
            };

            // Binds the cell's selected state to the bound item's `isSelected`, which is what the
            // Retrieve handler filters on.
            SetBinding(SelectableCell.IsSelectedProperty, new Binding("isSelected", BindingMode.Default));

            systemNameLabel = new Label
            {
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                StyleId = "system_name_label"
            };

            systemNameLabel.SetBinding(Label.TextProperty, "SystemName");

            systemAddressLabel = new Label
            {
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                StyleId = "system_addresss_label"
            };

            systemAddressLabel.SetBinding(Label.TextProperty, "SystemAddress");

            // A single column with two auto-height rows: the name in row 0 and the address in row
            // 1.
            var contentGrid = new Grid
            {
                VerticalOptions = LayoutOptions.Fill,
                Padding = new Thickness(0, horizontalPadding),
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition()
                }

            };

            contentGrid.Children.Add(systemNameLabel, 0, 0);
            contentGrid.Children.Add(systemAddressLabel, 0, 1);

            this.contentLayout.Children.Add(contentGrid);

            // Set the content for the viewcell.
            contentView.Content = contentLayout;
        }
        #endregion

        #region Overrides

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        #endregion
    }
}
