/*
 * Shows a filterable list of unassigned inverters for one system and device, and hands the chosen
 * serial number back through a callback. SelectUnassignedInverterViewModel is the binding context.
 * Each change in the search bar runs its filter and then binds the list to UnassignedInverterList
 * again. A tap pops this page and invokes the callback, unless the view model reports that
 * filtering left no records. DonePop walks a chain of pages back until it reaches a given target
 * page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public class SelectUnassignedInverterView : BaseContentPage
    {
        private SelectUnassignedInverterViewModel selectUnassignedInverterViewModel;


        private BaseViewModel parentViewModel;
        /// <summary>
        /// Receives the Serial_Number of the tapped row after the pop has been started.
        /// </summary>
        Action<string> OnInverterSelected;


        StackLayout pageLayout;
        /// <summary>
        /// Chooses between the replace and the new-inverter description text.
        /// </summary>
        bool isForReplace;

        ListView unassignedListView;

        /// <summary>
        /// popToView is passed to the view model and later compared against this page by DonePop.
        /// Any failure during construction is only logged.
        /// </summary>
        public SelectUnassignedInverterView(BaseViewModel parentViewModel, int systemId, int envoyId, bool isForReplace, Action<string> OnInverterSelected, object popToView)
        {
            try
            {
                this.parentViewModel = parentViewModel;
                this.OnInverterSelected = OnInverterSelected;
                this.isForReplace = isForReplace;

                NavigationPage.SetHasNavigationBar(this, true);

                selectUnassignedInverterViewModel = new SelectUnassignedInverterViewModel(Navigation, parentViewModel, envoyId, systemId, popToView);
                BindingContext = selectUnassignedInverterViewModel;

                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
                Title = "";

                pageLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = 10,
                    Spacing = 20,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                };


                // This must run before the ItemTapped handler is attached, because it is what
                // creates unassignedListView. If it threw, that line would be skipped and the
                // error only logged.
                makePageLayout(pageLayout);

                unassignedListView.ItemTapped += (sender, e) =>
                {
                    // While the view model's noRecordsAfterFilter is set, taps are ignored, so no
                    // serial number is returned.
                    if (!selectUnassignedInverterViewModel.noRecordsAfterFilter)
                    {
                        var inverterSelected = (JalnevelDeviceUnassigned)e.Item;
                        ((ListView)sender).SelectedItem = null;
                        // PopAsync is not awaited, so the callback runs while the pop is still in
                        // progress.
                        this.Navigation.PopAsync();
                        this.OnInverterSelected(inverterSelected.Serial_Number);
                    }
                };


                Content = pageLayout;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectUnassignedInverterView Exception message = " + ex.Message);
            }

        }

        void makePageLayout(StackLayout mainLayout)
        {
            Label description = new Label()
            {
                StyleId = "SelectUnassignedInverterDescriptionLabel",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                FontSize = 14,
            };

            //Setting the description based on if it was from add new replace inverters
            if (isForReplace)
            {
                description.Text = JalnevelLocalization.GetLocalizedString("SelectUnassignedInverterForReplace");
            }
            else
            {
                description.Text = JalnevelLocalization.GetLocalizedString("SelectUnassignedInverterForNew");
            }


            SearchBar searchbar = new SearchBar
            {
                Placeholder = JalnevelLocalization.GetLocalizedString("SerialNumber"),


            };

            // The filter runs on every text change, including when the text is cleared.
            searchbar.TextChanged += OnSearchTextChanged;

            // RowHeight is fixed at 40 units for every row.
            unassignedListView = new ListView
            {
                RowHeight = 40,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            unassignedListView.ItemTemplate = new DataTemplate(typeof(UnassignedInverterViewCell));

            unassignedListView.SetBinding(ListView.ItemsSourceProperty, "UnassignedInverterList");


            StackLayout unassignedListSectionLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = 0,
                Spacing = 0,

            };

            unassignedListSectionLayout.Children.Add(unassignedListView);


            mainLayout.Children.Add(description);

            mainLayout.Children.Add(searchbar);
            mainLayout.Children.Add(unassignedListSectionLayout);

        }


        /// <summary>
        /// Filters on the current search bar text, then binds the list again so it reads
        /// UnassignedInverterList as it stands after filtering.
        /// </summary>
        private void OnSearchTextChanged(object sender, EventArgs args)
        {
            var searchText = ((SearchBar)sender).Text;
            selectUnassignedInverterViewModel.filterSelectedInverters(searchText);
            unassignedListView.SetBinding(ListView.ItemsSourceProperty, "UnassignedInverterList");

        }



        /// <summary>
        /// If popToView is this page, nothing happens. Otherwise this page pops and the same target
        /// is passed to parentViewModel.DonePop. Errors are logged, not rethrown.
        /// </summary>
        public async Task DonePop(object popToView)
        {

            try
            {
                if (popToView != this)
                {
                    await Navigation.PopAsync();
                    await parentViewModel.DonePop(popToView);
                }
            } catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + e.Message);
            }
        }
    }
}
