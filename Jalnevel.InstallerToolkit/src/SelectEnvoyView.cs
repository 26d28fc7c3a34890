/*
 * Builds a page for choosing a device record for a system, either from a saved list or from a list
 * that fills while a network search runs, plus a tappable label that runs the view model's add
 * command. SelectEnvoyViewModel is the binding context, so list contents, header text and the busy
 * spinner follow its EnvoyList, SavedEnvoyList, SearchStatusText, SavedStatusText and IsBusy
 * properties. Each pick goes through Utility.OkToAddEnvoyToSystem first. From the add-array flow
 * the pick is written back to that view model and the page pops; otherwise the system is flagged
 * as updated locally and ContinueAddingSavedEnvoy merges the pick into the stored record, ties it
 * to the system and pops. OnAppearing starts the search and OnDisappearing stops it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization;
using System.Net.Http;

namespace Jalnevel.InstallerToolkit
{
    public class SelectEnvoyView : BaseContentPage
    {

        /// <summary>
        /// Page-wide view model; besides the bound properties it supplies savedEnvoyCheckedList,
        /// which decides whether the saved section is built, and the envoySelected flag read in
        /// OnAppearing.
        /// </summary>
        SelectEnvoyViewModel selectEnvoy;

        /// <summary>
        /// Kept as a field so SetListViewHeight can resize the discovered list after the
        /// constructor has finished.
        /// </summary>
        ListView envoyList;
      

        /// <summary>
        /// When true, a pick is handed back to addArrayViewModel and the page pops, instead of the
        /// pick being saved to the system here.
        /// </summary>
        bool isFromAddArrayPage;

        AddArrayViewModel addArrayViewModel;
        SystemOverview systemOverview;

        /// <summary>
        /// All construction sits inside one try block, so any failure is only logged. If it fails
        /// before the last step, Content is never set and the page shows nothing.
        /// </summary>
        public SelectEnvoyView(bool isFromAddArrayPage,AddArrayViewModel addArrayViewModel,SystemOverviewModel systemOverviewModel,SystemOverview systemOverview)
        {
            try {
                NavigationPage.SetHasNavigationBar(this, true);

                Title = JalnevelLocalization.GetLocalizedString("SelectEnvoy");


                this.isFromAddArrayPage = isFromAddArrayPage;
                this.addArrayViewModel = addArrayViewModel;
                this.systemOverview = systemOverview;

                // The view model receives Navigation and this page, so it can push or pop pages
                // itself, for example from ExecuteAddEnvoyCommand.
                selectEnvoy = new SelectEnvoyViewModel(Navigation, isFromAddArrayPage, addArrayViewModel, systemOverviewModel, systemOverview, this);
                BindingContext = selectEnvoy;

                BackgroundImage = Configuration.Instance.backgroundimage;

                StackLayout bodyLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 10,
                };

                StackLayout addEnvoySection = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 10,
                };

                Label desc = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("SelectEnvoyDescription"),
                    TextColor = Color.White,
                    FontSize = 16,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                Label addNewEnvoy = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("AddNewEnvoy"),
                    TextColor = Color.White,
                    BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                    HeightRequest = 45,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    StyleId = "AddNewEnvoy",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center

                };

                addEnvoySection.Children.Add(desc);
                addEnvoySection.Children.Add(addNewEnvoy);

                // Only Android tablets get the larger description text, 20 instead of 16; every
                // other device and platform keeps 16.
                if (Device.Idiom == TargetIdiom.Tablet && Device.RuntimePlatform == "Android")
                {
                    desc.FontSize = 20;
                }

                TapGestureRecognizer addEnvoyTap = new TapGestureRecognizer();
                // The add action hangs off a tap on a Label rather than a Button, so there is no
                // enabled or pressed state; every tap starts another call to
                // ExecuteAddEnvoyCommand.
                addEnvoyTap.Tapped += async (s, e) =>
                {
                    await selectEnvoy.ExecuteAddEnvoyCommand();
                };

                addNewEnvoy.GestureRecognizers.Add(addEnvoyTap);

                StackLayout savedAndDiscoveredEnvoys = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,

                };

                StackLayout discoveredHeader = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                    Padding = 10,
                    HeightRequest = 25

                };


                Label searching = new Label()
                {
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FontSize = 18

                };
                searching.SetBinding(Label.TextProperty, "SearchStatusText");

                ActivityIndicator searchingIndicator = new ActivityIndicator()
                {
                    Color = Color.Black,
                    IsEnabled = true
                };
                searchingIndicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy");
                searchingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");


                discoveredHeader.Children.Add(searching);
                discoveredHeader.Children.Add(searchingIndicator);

                envoyList = new ListView()
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
                };
                envoyList.ItemTemplate = new DataTemplate(typeof(SelectSavedEnvoyListItem));
                envoyList.SetBinding(ListView.ItemsSourceProperty, "EnvoyList");
                // The list's HeightRequest is also set from the item count by SetListViewHeight,
                // which the timer below runs once.
                envoyList.SetBinding(ListView.HeightProperty, "ListHeight");

                // The handler clears SelectedItem after handling a row, so tapping the same row
                // again raises ItemSelected again. That reset raises this event a second time with
                // a null item, which the guard below ignores.
                envoyList.ItemSelected += async (sender, e) =>
                {
                    if (e.SelectedItem == null)
                    {
                        return;
                    }
                    
                    await HandleDiscoveredEnvoyRowSelected(isFromAddArrayPage, addArrayViewModel, systemOverview, e);

                    envoyList.SelectedItem = null;

                };

                savedAndDiscoveredEnvoys.Children.Add(discoveredHeader);
                savedAndDiscoveredEnvoys.Children.Add(envoyList);

                bodyLayout.Children.Add(addEnvoySection);

                // The saved section is added before the discovered section is appended, so it sits
                // above it, and it is built only when there is at least one saved item.
                if (selectEnvoy.savedEnvoyCheckedList.Count > 0)
                {
                    SetSavedEnvoysList(bodyLayout);
                }

               
                // For a system already marked Is_a_CE_System, the discovered section is still
                // added to the layout but is hidden.
                if (systemOverview.systemInfo.System.Is_a_CE_System){
                    savedAndDiscoveredEnvoys.IsVisible = false;
                }

                bodyLayout.Children.Add(savedAndDiscoveredEnvoys);

                ScrollView scrollView = new ScrollView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = bodyLayout,
                    StyleId="bodyScrollView"
                };

                // Because SetListViewHeight always returns false, the timer stops after its first
                // run. The height is therefore set once, one second after construction, from
                // whatever EnvoyList holds at that moment.
                Device.StartTimer(new TimeSpan(0, 0, 1), SetListViewHeight);

                Content = scrollView;


            } catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyView Exception message = " + ex.Message);
            }
        }


        /// <summary>
        /// Checks and routes a row picked from the discovered list. The same steps are written out
        /// again in the saved list's handler. The result is always 0, so callers await it only to
        /// know it has finished. A pick that fails the check is simply dropped here; the caller
        /// still clears the selection afterwards.
        /// </summary>
        async Task<int> HandleDiscoveredEnvoyRowSelected(bool isFromAddArrayPage, AddArrayViewModel addArrayViewModel, SystemOverview systemOverview, SelectedItemChangedEventArgs e) {
            var selectedEnvoy = (JalnevelEnvoy)e.SelectedItem;
            bool fromDiscoveredEnvoys = true;
            if (await Utility.OkToAddEnvoyToSystem(systemOverview.systemInfo.System, selectedEnvoy, fromDiscoveredEnvoys))
            {
                 
                // Add-array flow: the serial number and the record go back to the caller's view
                // model, and popping returns the user to that page.
                if (isFromAddArrayPage)
                {
                    addArrayViewModel.EnvoySerialNumber = selectedEnvoy.Serial_Number;
                    addArrayViewModel.selectedEnvoy = selectedEnvoy;

                    await Navigation.PopAsync();

                }
                else
                {
                    //If this is not from add array screen mark the system as updated locally
                    systemOverview.systemInfo.System.Updated_Locally = true;
                    // The flag is saved to the database and the overview refreshed before
                    // ContinueAddingSavedEnvoy runs, and that method writes the system again
                    // later.
                    Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemOverview.systemInfo.System);

                    systemOverview.refreshPage();

                    ContinueAddingSavedEnvoy(selectedEnvoy);
                }
            }
            return 0;
        }



        /// <summary>
        /// Sets the discovered list's height to 44 units per item; for example, 5 items give a
        /// HeightRequest of 220 and 0 items give 0. A null EnvoyList leaves the height unchanged.
        /// Every path returns false, so a Device.StartTimer caller runs it only once.
        /// </summary>
        public bool SetListViewHeight()
        {
            try
            {
                if (selectEnvoy.EnvoyList != null)
                {
                    int listCount = selectEnvoy.EnvoyList.Count;

                    envoyList.HeightRequest = listCount * 44;

                    
                }
                return false;

            } catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelecteEnvoyView setListViewHeight Exception message = " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Builds the saved section: a header bound to SavedStatusText and a list bound to
        /// SavedEnvoyList, appended to bodyLayout. If anything throws, the error is logged and the
        /// section is left out.
        /// </summary>
        void SetSavedEnvoysList(StackLayout bodyLayout)
        {
            try
            {
               

                StackLayout savedAndDiscoveredEnvoys = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,

                };

                StackLayout savedHeader = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                    Padding = 10,
                    HeightRequest = 25

                };

                Label savedEnvoysLabel = new Label()
                {
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FontSize = 18

                };
                savedEnvoysLabel.SetBinding(Label.TextProperty, "SavedStatusText");


                savedHeader.Children.Add(savedEnvoysLabel);

                ListView savedEnvoyList = new ListView()
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
                };
                savedEnvoyList.ItemTemplate = new DataTemplate(typeof(SelectSavedEnvoyListItem));
                savedEnvoyList.SetBinding(ListView.ItemsSourceProperty, "SavedEnvoyList");

                // The height is fixed once, from the saved count at 44 units per row (3 items give
                // 132), and nothing on this page updates it later.
                savedEnvoyList.HeightRequest = selectEnvoy.savedEnvoyCheckedList.Count * 44;

                 // Uses the same check and routing as HandleDiscoveredEnvoyRowSelected, but clears
                 // the selection only when the check fails. A successful pick therefore stays
                 // highlighted until the page pops.
                 savedEnvoyList.ItemSelected += async (sender, e) =>
                {
                    if (e.SelectedItem == null)
                    {
                        return;
                    }
                    
                    var envoySelected = (JalnevelEnvoy)e.SelectedItem;
                    bool fromDiscoveredEnvoys = true;
                    if (await Utility.OkToAddEnvoyToSystem(systemOverview.systemInfo.System, envoySelected, fromDiscoveredEnvoys))
                    {
                        if (isFromAddArrayPage)
                        {
                            addArrayViewModel.EnvoySerialNumber = envoySelected.Serial_Number;
                            addArrayViewModel.selectedEnvoy = envoySelected;

                            await Navigation.PopAsync();
                        }
                        else
                        {
                            //If this is not from add array screen mark the system as updated locally
                            systemOverview.systemInfo.System.Updated_Locally = true;
                            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemOverview.systemInfo.System);

                            systemOverview.refreshPage();

                            ContinueAddingSavedEnvoy(envoySelected);
                        
                        }

                    }
                    else
                    {
                        // Clearing the selection raises ItemSelected with a null item, which the
                        // guard at the top of this handler skips.
                        savedEnvoyList.SelectedItem = null;
                    }

                 };

                savedAndDiscoveredEnvoys.Children.Add(savedHeader);
                savedAndDiscoveredEnvoys.Children.Add(savedEnvoyList);

               
                bodyLayout.Children.Add(savedAndDiscoveredEnvoys);


            } catch (Exception ex)
            {
              
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyView SetSavedEnvoysList Exception message = " + ex.Message);

            }



        }


        /// <summary>
        /// As an async void method it cannot be awaited, so callers carry on right away and
        /// exceptions thrown here do not reach them. It merges the picked record into the stored
        /// one found by serial number, moves that record to this system, brings over its inverters
        /// and batteries, reloads the system information, runs auto-assignment, stops discovery and
        /// pops the page.
        /// </summary>
        async void ContinueAddingSavedEnvoy(JalnevelEnvoy envoySelected)
        {
            JalnevelEnvoy indatabaseEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySelected.Serial_Number);
            // Only a stored EnvoyId of 0 is replaced with the picked record's id; a nonzero stored
            // id is kept. Every other field copied below overwrites the stored value.
            if (indatabaseEnvoy.EnvoyId == 0)
            {
                indatabaseEnvoy.EnvoyId = envoySelected.EnvoyId;
            }
            indatabaseEnvoy.EnlightenEnvoyId = envoySelected.EnlightenEnvoyId;
            indatabaseEnvoy.Comm_Envoy = envoySelected.Comm_Envoy;
            indatabaseEnvoy.IP_Address = envoySelected.IP_Address;
            indatabaseEnvoy.Label = envoySelected.Label;
            indatabaseEnvoy.Part_Number = envoySelected.Part_Number;
            indatabaseEnvoy.Serial_Number = envoySelected.Serial_Number;
            indatabaseEnvoy.Software_Version = envoySelected.Software_Version;
            indatabaseEnvoy.Envoy_Report_Data = envoySelected.Envoy_Report_Data;
            indatabaseEnvoy.Envoy_Report_Data_Date = envoySelected.Envoy_Report_Data_Date;

            indatabaseEnvoy.upgradeInProgressState = envoySelected.upgradeInProgressState;
            indatabaseEnvoy.UpgradeInProgressStartTime = envoySelected.UpgradeInProgressStartTime;

            indatabaseEnvoy.UnassociateEnvoy();

            // This is set after UnassociateEnvoy and before the save on the next line, so the
            // stored record carries this system's id.
            indatabaseEnvoy.SystemId = systemOverview.systemInfo.System.SystemId;

            Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(indatabaseEnvoy);
            // Both calls run after the record has been saved. The battery call's return value
            // replaces the system's Expected_ACB_Count.
            indatabaseEnvoy.AssociateUnassignedInvertersFromEnvoyToSystem();
            systemOverview.systemInfo.System.Expected_ACB_Count = indatabaseEnvoy.CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(systemOverview.systemInfo.System);
                

            // The device list is read back from the database by system id, so it includes the
            // record saved just above.
            systemOverview.systemInfo.Envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(indatabaseEnvoy.SystemId);
            // A Comm_Envoy pick marks the whole system as Is_a_CE_System, and the constructor
            // hides the discovered list for such systems the next time this page is built.
            if (indatabaseEnvoy.Comm_Envoy)
            {
                systemOverview.systemInfo.System.Is_a_CE_System = true;
                systemOverview.systemInfo.System.Updated_Locally = true;
            }
            // Persists the new Expected_ACB_Count and any CE flags before the system information
            // is reloaded on the next step.
            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemOverview.systemInfo.System);

            // RECALCULATE FOR SELECT ENVOY
            systemOverview.systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(systemOverview.systemInfo.System.SystemId);

            // SystemId and Envoys are read from the object just returned by GetSystemInformation,
            // which replaced the one updated above.
            SyncUtility.AutoAssignEnvoys(systemOverview.systemInfo.System.SystemId, systemOverview.systemInfo.Envoys);

            systemOverview.refreshPage();

            // Discovery is stopped here before the pop, and OnDisappearing stops it again when the
            // page leaves.
            DependencyService.Get<INetworkServices>().StopEnvoysDiscovery();

            await Navigation.PopAsync();
        }






        /// <summary>
        /// The search starts only while the view model's envoySelected flag is false, so showing
        /// the page again after a pick does not restart it.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();


            if (!selectEnvoy.envoySelected)
            {
                selectEnvoy.SearchEnvoys();
            }
        }

        /// <summary>
        /// Runs whenever the page leaves the screen, including when another page is pushed over it,
        /// such as one opened by the add command. The search therefore restarts through OnAppearing
        /// on return unless a pick was made.
        /// </summary>
        protected override void OnDisappearing()
        {
            selectEnvoy.StopEnvoyDiscovery();
        }


        /// <summary>
        /// Adds 20 units of top padding and 5 on each side, only when running on iOS; on other
        /// platforms the layout keeps its current padding.
        /// </summary>
        void SetUIAlignments(StackLayout StackLayout)
        {
            try {
                if (Device.RuntimePlatform == "iOS")
                {
                    StackLayout.Padding = new Thickness(5, 20, 5, 0);
                }

            } catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyView SetUIAlignments Exception message = " + e.Message);
            }

        }





    }
}
