/*
 * Shows the locally stored systems as a searchable, pull-to-refresh list page and keeps that list
 * in step with the local database and Enlighten. setListViewSource reads the database, either all
 * systems or a trimmed name search sorted by SystemName. It sets the empty-state panels and hands
 * the result to updateSystemList. For searches that method reloads the bound collection outright;
 * otherwise it applies batched removals, batched insertions and in-place field updates on the main
 * thread. Appearing, pull-to-refresh and the no-systems action sheet can start an Enlighten pull
 * through checkForUpdates, whose completion callback reports unauthorized or missing systems and
 * reloads the list. Cells call back into the page through a static reference after a delete, and
 * thisViewIsShowing, TheNoSystemsActionSheetIsShowing and SuppressNoSystemsActionSheet decide when
 * the no-systems sheet may appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The list shows systemList directly, while the public flags below steer when the page's own
    /// handlers offer the no-systems sheet.
    /// </summary>
    public class SystemsList : BaseContentPage
    {
        /// <summary>
        /// Also set as the page's BindingContext; it adds systems picked from Enlighten and runs
        /// the Enlighten pull.
        /// </summary>
        public SystemsListModel systemsListModel;
        public ISystemListUpdate _systemUpdateListener;
        public CustomEntry searchEntry;
        public ListView list;
        public Button searchCancel;
        /// <summary>
        /// Shows the last Enlighten pull time, or the localized Loading text while a pull runs.
        /// </summary>
        Label statusLabel;

        /// <summary>
        /// Empty-state panels placed above the list; setListViewSource shows at most one of them:
        /// noSystems when the database has no systems, noResults when a search matches nothing.
        /// </summary>
        ContentView noSystemsLayout, noResultsLayout;

        /// <summary>
        /// Bound as the list's ItemsSource. updateSystemList edits this collection in place (bulk
        /// remove, bulk insert, field updates) rather than replacing it, and posts all of those
        /// edits to the main thread.
        /// </summary>
        BulkObservableCollection<JalnevelSystem> systemList;

        /// <summary>
        /// One-shot flag: when set, OnAppearing skips the no-systems sheet for an empty list and
        /// then clears it; selectSpecificSystem sets it temporarily while its picker is open.
        /// </summary>
        public bool SuppressNoSystemsActionSheet;
        /// <summary>
        /// True while the no-systems sheet is waiting for an answer, so a second call to
        /// DisplayNoSystemsActionSheetIfRequired does not stack another sheet on top.
        /// </summary>
        public bool TheNoSystemsActionSheetIsShowing;
        /// <summary>
        /// Set in OnAppearing and cleared in OnDisappearing; the no-systems sheet is shown only
        /// while this is true.
        /// </summary>
        public bool thisViewIsShowing;
        public bool firstTimeIn = true;

        /// <summary>
        /// Static, so the converters of all cells share one image source for the needs-syncing
        /// marker.
        /// </summary>
        static ImageSource orangeDotImageSource = ImageSource.FromFile("icon_system_sync.png");

        public class SystemTextCell : TextCell
        {
            /// <summary>
            /// Plain text cell that shows only the bound item's SystemName.
            /// </summary>
            public SystemTextCell()
            {
                SetBinding(TextProperty, new Binding("SystemName"));
            }
        }

        public class BoolToImageSource : IValueConverter
        {
            /// <summary>
            /// Maps NeedsSyncing to the marker: true gives the orange dot image, false gives null,
            /// which leaves the image empty. The value must be a bool, or the cast throws.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return ((bool)value) ? orangeDotImageSource : null;
            }

            /// <summary>
            /// The cell binds one way only, so converting back is never asked for and throws.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Row template with three columns (sync marker, name above address, right arrow) plus a
        /// Delete context action.
        /// </summary>
        public class SystemListCell : ViewCell
        {
            /// <summary>
            /// Set by the SystemsList constructor before its template is assigned. Being static, it
            /// is shared by all cells, so with several SystemsList pages alive it points at the one
            /// built last.
            /// </summary>
            public static SystemsList listPage;
            Image leftImage;

            public SystemListCell()
            {
                int leftWidth = 15;
                int leftHeight = 15;
                int leftPadding = 10;
                int middleRightPadding = 10;
                int rightPadding = 10;
                // The middle column gets the screen width left after the marker and arrow columns
                // and their paddings: width minus 15, 20, 10 and 20. A 375-wide screen gives 310,
                // used by both labels and by the middle grid column.
                int middleWidth = Configuration.Instance.screenWidth - leftWidth - (leftPadding * 2) - middleRightPadding - (rightPadding * 2);

                leftImage = new Image()
                {
                    IsVisible = true
                };

                // Shows the orange dot only while the bound system's NeedsSyncing is true.
                leftImage.SetBinding(Image.SourceProperty, "NeedsSyncing", BindingMode.OneWay, new BoolToImageSource());

                ContentView leftLayout = new ContentView
                {
                    Content = leftImage,
                    HeightRequest = leftHeight,
                    MinimumHeightRequest = leftHeight,
                    WidthRequest = leftWidth,
                    MinimumWidthRequest = leftWidth,
                    Padding = new Thickness(leftPadding)
                };

                Label systemNameLabel = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    StyleId = "system_name_label",
                    WidthRequest = middleWidth,
                    MinimumWidthRequest = middleWidth
                };
                systemNameLabel.SetBinding(Label.TextProperty, "SystemName");

                Label systemAddressLabel = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    StyleId = "system_addresss_label",
                    WidthRequest = middleWidth,
                    MinimumWidthRequest = middleWidth
                };
                systemAddressLabel.SetBinding(Label.TextProperty, "SystemAddress");

                // Two auto-height rows stack the name above the smaller address text in a single
                // column.
                Grid middleLayout = new Grid
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto }
                    }

                };
                middleLayout.Children.Add(systemNameLabel, 0, 0);
                middleLayout.Children.Add(systemAddressLabel, 0, 1);

                Image rightArrow = new Image()
                {
                    Source = ImageSource.FromFile("arrow_right.png")
                };

                ContentView rightLayout = new ContentView
                {
                    Content = rightArrow,
                    WidthRequest = rightPadding,
                    MinimumWidthRequest = rightPadding,
                    HorizontalOptions = LayoutOptions.End,
                    Padding = new Thickness(10)
                };

                // Outer row: an auto-width marker column, the fixed middle column computed above,
                // and an auto-width arrow column.
                Grid layout = new Grid
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    Padding = new Thickness(0, 5),
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = new GridLength(middleWidth,GridUnitType.Absolute) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
               };

                layout.Children.Add(leftLayout, 0, 0);
                layout.Children.Add(middleLayout, 1, 0);
                layout.Children.Add(rightLayout, 2, 0);

                layout.BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
                View = layout;

                MenuItem deleteSystem = new MenuItem()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Delete"),
                    IsDestructive = true
                }; //End menu
                // Binding to "." puts the row's own JalnevelSystem into CommandParameter, so the
                // click handler knows which row was swiped.
                deleteSystem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                deleteSystem.Clicked += async (sender, e) =>
                {
                    JalnevelSystem selectedSystem = (JalnevelSystem)((MenuItem)sender).CommandParameter;
                    // The row item is re-read from the database by id, so the RMA and sync checks
                    // use the stored data rather than the list's copy.
                    JalnevelSystem system = Configuration.Instance.JalnevelDatabase.GetSystemById(selectedSystem.SystemId);
                    JalnevelSystem s = (JalnevelSystem)BindingContext;
                    // Deletion is refused while the system has unsent RMAs; that alert only
                    // informs and ends the handler.
                    if (system.SystemContainsUnsentRmas())
                    {
                        await ToolkitAlerts.DisplayAlertWithIdAsync("SystemDeleteBlockedByRma");
                        return;
                    }
                    // Fills the %{systemName} placeholder in whichever confirmation text is chosen
                    // below.
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    d.Add("%{systemName}", system.SystemName);
                    int result;
                    // Wording depends on sync state. With no Enlighten id (0) and no CE id, the
                    // system has never been synced; with either id present it has changed since
                    // its last sync; a system that needs no syncing gets the plain prompt.
                    if (system.systemNeedsSyncing())
                    {
                        if (system.EnlightenSystemId == 0 && String.IsNullOrEmpty(system.System_Id_CE))
                            result = await ToolkitAlerts.DisplayAlertWithIdAsync("SystemDeleteNeverSynced", d);
                        else
                            result = await ToolkitAlerts.DisplayAlertWithIdAsync("SystemDeleteChangedSinceSync", d);
                    }
                    else
                    {
                        result = await ToolkitAlerts.DisplayAlertWithIdAsync("SystemDelete?", d);
                    }

                    // Answer 0 is taken as confirmation. After deleting, the page reloads its list
                    // through the static page reference and, if the database is now empty, may
                    // offer the no-systems sheet.
                    if (result == 0)
                    {
                        // The id comes from the cell's BindingContext, which is the same row item
                        // the menu's CommandParameter was bound to.
                        JalnevelSystem.DeleteSystem(s.SystemId);

                        await listPage.setListViewSource();
                        await listPage.DisplayNoSystemsActionSheetIfRequired();
                    }

                }; //End Delete Action
                this.ContextActions.Add(deleteSystem);

            }

        } //end SystemListCell class

        /// <summary>
        /// Treats two systems as equal when their SystemId matches, and hashes on the id to stay
        /// consistent with that.
        /// </summary>
        class SystemCompare : IEqualityComparer<JalnevelSystem>
        {
            public bool Equals(JalnevelSystem system1, JalnevelSystem system2)
            {
                return system1.SystemId == system2.SystemId;
            }

            public int GetHashCode(JalnevelSystem system)
            {
                return system.SystemId.GetHashCode();
            }
        }

        /// <summary>
        /// Builds the toolbar, search bar, list and status bar and wires their events. The
        /// parameter seeds SuppressNoSystemsActionSheet, so the first OnAppearing can skip the
        /// no-systems sheet.
        /// </summary>
        public SystemsList(bool suppressNoSystemsActionSheet= false)
        {
            NavigationPage.SetHasNavigationBar(this, true);
            Title = JalnevelLocalization.GetLocalizedString("Systems");
           
            if (Xamarin.Forms.Device.Idiom == TargetIdiom.Tablet)
                BackgroundImage = "background_tablet.png";
            else
                BackgroundImage = "background.png";

            // The plus button opens an empty EditSystemPage for a new system.
            ToolbarItems.Add(new ToolbarItem("Plus_button", "add_white.png", async () =>
            {
                StyleId = "Plus_button";
                await OpenAddSystemView();
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Add Button Pressed");
            }, ToolbarItemOrder.Default, 0));

            systemsListModel = new SystemsListModel();
            BindingContext = systemsListModel;

            SuppressNoSystemsActionSheet = suppressNoSystemsActionSheet;
            TheNoSystemsActionSheetIsShowing = false;
            // The list starts filled straight from the database; OnAppearing then refreshes it
            // through setListViewSource.
            systemList = new BulkObservableCollection<JalnevelSystem>(Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb());

            // Starts with the last-pull text; each pull swaps it to Loading and back.
            statusLabel = new Label()
            {
                Text = getLastSyncString(),
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex(ColorCodes.BACKGROUND),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            ContentView statusLabelView = new ContentView
            {
                Content = statusLabel,
                BackgroundColor = Color.FromHex(ColorCodes.MENU_STATUS),
                Padding = new Thickness(10, 7, 10, 7)
            };

            ContentView statusLabelOuter = new ContentView
            {
                Content = statusLabelView,
                BackgroundColor = Color.FromHex(ColorCodes.SEPARATOR),
                Padding = new Thickness(0, 1, 0, 0)
            };

            Image magGlass = new Image()
            {
                Source = "search_btn.png"
            };

            searchEntry = new CustomEntry()
            {
                Placeholder = JalnevelLocalization.GetLocalizedString("NameOrReferenceID"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                StyleId = "LocalSearchEntry",
                TextKey = "SystemListSearch"
            };

            // Only iOS and Android get an entry background here; other platforms keep the default.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    {
                        searchEntry.BackgroundColor = Color.White;
                        break;
                    }
                case "Android":
                    {
                        searchEntry.BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_CONNECTVIAIPBUTTON);
                        break;
                    }
            }

            // searchCancel is assigned only after these handlers are attached; they read it when
            // focus changes, by which time the constructor has set it.
            searchEntry.Focused += (sender, e) =>
            {
                searchCancel.IsVisible = true;
            };
            // Cancel stays visible after focus is lost while the box still holds text, so the
            // search can still be cleared.
            searchEntry.Unfocused += (sender, e) =>
            {
                if (String.IsNullOrEmpty(searchEntry.Text))
                {
                    searchCancel.IsVisible = false;
                }
            };
            searchCancel = new Button()
            {
                Text = "Cancel",
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false,
                BackgroundColor = Color.Transparent,
                TextColor = Color.White
            };
            // Clearing the text raises TextChanged, which reloads the full list.
            searchCancel.Clicked += (sender, e) =>
            {
                searchEntry.Text = null;
                searchEntry.Unfocus();
                searchCancel.IsVisible = false;
            };

            StackLayout searchLayout = new StackLayout
            {
                Padding = new Thickness(5, 0),
                BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_CONNECTVIAIPBUTTON),
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 40,
                Children = { magGlass, searchEntry, searchCancel }
            };

            list = new ListView();
            list.BackgroundColor = Color.Transparent;
            list.SeparatorColor = Color.FromHex(ColorCodes.SEPARATOR);

            // Must be set before cells are built from the template, since each cell's delete
            // handler calls back into the page through it.
            SystemListCell.listPage = this;

            list.ItemTemplate = new DataTemplate(typeof(SystemListCell));

            list.HasUnevenRows = true;
            // Pull-to-refresh opens a chooser instead of refreshing directly; OnAppearing also
            // tests this flag before its automatic pull.
            list.IsPullToRefreshEnabled = true;
            list.BackgroundColor = Color.Transparent;
            list.ItemsSource = systemList;
            // The spinner is ended as soon as the chooser answers, before any long pull. Answer 1
            // pulls in-progress systems, 2 opens the Enlighten picker, and any other answer only
            // reloads the list from the database.
            list.Refreshing += async (object sender, EventArgs e) =>
            {
                int result = await ToolkitAlerts.DisplayCustomAlertWithIdAsync("ChooseSystems");
                const int getInProgress = 1;
                const int getSpecificSystem = 2;

                list.EndRefresh();

                if (result == getInProgress)
                {
                    await selectInProgress();

                }
                else if (result == getSpecificSystem)
                {
                    await selectSpecificSystem();
                }

                await setListViewSource();
            };

            //Set Up List Events
            list.ItemSelected += (sender, e) =>
            {
                // Setting SelectedItem to null fires ItemSelected again with null, which this
                // check skips; clearing it also lets the same row be tapped again later.
                if (list.SelectedItem != null)
                {
                    // preventDoubleTap stays true from the first tap until OnAppearing resets it,
                    // so extra taps made before the overview page opens are dropped.
                    if (preventDoubleTap)
                    {
                        list.SelectedItem = null;
                        return;
                    }

                    preventDoubleTap = true;
                    PushToSystemOverViewPage((JalnevelSystem)e.SelectedItem);
                    list.SelectedItem = null;
                }
            };

            // Each text change re-queries the database with search set, so the list is reloaded as
            // a whole rather than diffed; the no-systems sheet is checked afterwards.
            searchEntry.TextChanged += async (object sender, TextChangedEventArgs e) =>
            {
                bool search = true;
                await setListViewSource(search);
                await DisplayNoSystemsActionSheetIfRequired();
            };

            noResultsLayout = new ContentView
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = new Thickness(15),
                IsVisible = false,
                Content = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("NoResults"),
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center
                }
            };

            noSystemsLayout = new ContentView
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = new Thickness(15),
                IsVisible = false,
                Content = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("NoSystems"),
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center
                }
            };

            // The empty-state panels sit between the search bar and the list, so showing one
            // pushes the list down.
            StackLayout layout = new StackLayout
            {
                Children = {
                    searchLayout,
                    noResultsLayout,
                    noSystemsLayout,
                    list,
                    statusLabelOuter
                },
                Spacing = 0,

            };//End Layout

            Content = layout;
        }

        /// <summary>
        /// Runs a user-requested pull with pullingNewSystems set, showing Loading in the status bar
        /// while it runs and the last-pull text afterwards.
        /// </summary>
        private async Task selectInProgress()
        {
            statusLabel.Text = JalnevelLocalization.GetLocalizedString("Loading");

            bool pullingNewSystems = true;
            await checkForUpdates(true, false, pullingNewSystems);
            statusLabel.Text = getLastSyncString();
        }

        /// <summary>
        /// Lets the user pick systems from an Enlighten search and adds each one locally. The
        /// suppress flag is forced on while Enlighten is checked and the picker is open, so
        /// OnAppearing does not raise the no-systems sheet in between. It is restored on both
        /// paths.
        /// </summary>
        private async Task selectSpecificSystem()
        {
            bool showError = true;
            bool oldSuppressNoSystemsActionSheet = SuppressNoSystemsActionSheet;
            SuppressNoSystemsActionSheet = true;
            if (await Utility.CheckEnlightenAvailable(showError, EnlightenStatusType.Generic) == EnlightenStatus.Available)
            {
                List<EnlightenSystem> systemsToAdd = await SearchEnlightenSystemsPage.SelectSystemsFromEnlightenAsync();
                SuppressNoSystemsActionSheet = oldSuppressNoSystemsActionSheet;

                // Each picked system is added through the model; the list is reloaded once, after
                // all of them are added.
                foreach (EnlightenSystem s in systemsToAdd)
                {
                    systemsListModel.AddNewJalnevelSystemFromEnlightenSystem(s);
                }
                await setListViewSource();
                // Exactly one pick opens that system's overview; zero or several picks run a
                // user-requested Enlighten update instead.
                if (systemsToAdd.Count == 1)
                {
                    // The new local id is looked up by Enlighten id, because
                    // AddNewJalnevelSystemFromEnlightenSystem's result is not kept.
                    int sysid = Configuration.Instance.JalnevelDatabase.GetSystemIdByEnlightenSysId(systemsToAdd[0].system_id);
                    await Navigation.PushAsync(new SystemOverview(sysid, this));

                }
                else
                {
                    statusLabel.Text = JalnevelLocalization.GetLocalizedString("Loading");

                    await checkForUpdates(true);

                    statusLabel.Text = getLastSyncString();
                }
            }
            else
            {
                SuppressNoSystemsActionSheet = oldSuppressNoSystemsActionSheet;
            }
            // Runs on every path, so a cancelled or empty pick that leaves the database empty
            // still leads to the sheet.
            await DisplayNoSystemsActionSheetIfRequired();

        }

        /// <summary>
        /// Rebuilds the shown list from the database. An empty or null search box loads all
        /// systems; otherwise the trimmed text is searched and the results are sorted by
        /// SystemName. search is passed on unchanged to updateSystemList.
        /// </summary>
        public async Task setListViewSource(bool search = false)
        {
            if (searchEntry.Text == null || searchEntry.Text.Length < 1)
            {
                List<JalnevelSystem> newList = Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb();
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The two panels are never both shown: each branch hides one and sets the
                    // other from the result count.
                    if (newList.Count() > 0)
                    {
                        noSystemsLayout.IsVisible = false;
                        noResultsLayout.IsVisible = false;
                    }
                    else
                    {
                        noResultsLayout.IsVisible = false;
                        noSystemsLayout.IsVisible = true;
                    }
                });
                await updateSystemList(newList, search);
            }
            else
            {
                // Text made only of spaces still takes this branch and searches with the empty
                // trimmed string.
                string searchText = searchEntry.Text.Trim();
                List<JalnevelSystem> newList = Configuration.Instance.JalnevelDatabase.SearchSystemsByCharacters(searchText).OrderBy(o => o.SystemName).ToList();
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (newList.Count() > 0)
                    {
                        noResultsLayout.IsVisible = false;
                        noSystemsLayout.IsVisible = false;
                    }
                    else
                    {
                        noSystemsLayout.IsVisible = false;
                        noResultsLayout.IsVisible = true;
                    }
                });
                await updateSystemList(newList, search);
            }
        }
        /// <summary>
        /// Brings systemList in line with currentSystems on the main thread and returns only after
        /// that work has run. With search set it reloads the collection in one call. Otherwise it
        /// removes rows that are gone, inserts new rows in contiguous batches and copies fresh
        /// fields onto the rows that remain.
        /// </summary>
        public async Task updateSystemList(List<JalnevelSystem> currentSystems, bool search = false)
        {
            Console.WriteLine("Start Update System List");
            // Captured by the main-thread block, which clears it when done. The polling loop below
            // waits on it because BeginInvokeOnMainThread returns before the block runs.
            bool systemListUpdating = true;

            await Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (search)
                    {
                        systemList.loadList(currentSystems);
                    }
                    else
                    {
                        Console.WriteLine("Start Create Enum");
                        // The enumerator is moved to the first item now and is walked in the
                        // update pass at the end, after removals and inserts are done.
                        IEnumerator<JalnevelSystem> currentSystemsEnum = currentSystems.GetEnumerator();
                        currentSystemsEnum.MoveNext();
                        Console.WriteLine("End Create Enum");
                        // Both lists are diffed with JalnevelSystem's own equality, not
                        // SystemCompare. The index maths below also needs systemList and
                        // currentSystems to stay sorted by name.
                        List<JalnevelSystem> systemsToAdd = (List<JalnevelSystem>)currentSystems.ToList().Except(systemList.ToList()).ToList();
                        List<JalnevelSystem> systemsToRemove = (List<JalnevelSystem>)systemList.ToList().Except(currentSystems.ToList()).ToList();
                        List<JalnevelSystem> systemsBatch = new List<JalnevelSystem>();
                        // The -5 starting values are placeholders: the first item of each loop
                        // finds the batch empty and sets both from its own index.
                        int processStart = -5;
                        int processEnd = -5;
                        List<JalnevelSystem> systemListCopy;
                        //Get Systems to Remove

                        Console.WriteLine("Start Remove Systems");
                        systemListCopy = systemList.ToList();
                        systemsBatch = new List<JalnevelSystem>();
                        processStart = -5;
                        processEnd = -5;
                        // Removes runs of adjacent rows together. Except keeps systemList's order,
                        // so indexes rise; an index one past the last grows the run, and a gap
                        // flushes it. Example: rows A,B,C,D,E with B,C,E to remove give indexes
                        // 1,2,4. B and C form a batch at 1, and E's gap flushes it. That leaves
                        // A,D,E, where E is found again at 2 and flushed after the loop.
                        foreach (JalnevelSystem so in systemsToRemove)
                        {
                            int rIndex = systemListCopy.BinarySearch(so, new SystemCompareByName());
                            if (systemsBatch.Count > 0)
                            {
                                if ((rIndex - processEnd) == 1)
                                {
                                    systemsBatch.Add(so);
                                }
                                else
                                {
                                    // After a flush the later rows have shifted, so the copy is
                                    // refreshed and this item's index is looked up again before it
                                    // starts the next batch.
                                    systemList.BulkRemove(systemsBatch, processStart);
                                    systemListCopy = systemList.ToList();
                                    rIndex = systemListCopy.BinarySearch(so, new SystemCompareByName());
                                    processStart = rIndex;

                                    systemsBatch.Clear();
                                    systemsBatch.Add(so);
                                }
                            }
                            else
                            {
                                systemsBatch.Add(so);
                                processStart = rIndex;
                            }
                            processEnd = rIndex;
                        }

                        // Flushes the last run, which the loop never flushes itself.
                        if (systemsBatch.Count > 0)
                        {
                            systemList.BulkRemove(systemsBatch, processStart);
                        }
                        Console.WriteLine("End Remove Systems");

                        //Get Systems to Add
                        Console.WriteLine("Start Add new Systems");
                        systemsBatch = new List<JalnevelSystem>();
                        processStart = -5;
                        processEnd = -5;
                        // Indexes come from currentSystems, so each is a new row's final position.
                        // Removals are done, so the kept rows are already in currentSystems'
                        // order. Inserting runs in rising order puts each one at its final index
                        // without recomputing. Example: target A,B,C,D with A,D kept gives B,C at
                        // 1 and 2, inserted as one batch at 1.
                        foreach (JalnevelSystem so in systemsToAdd)
                        {
                            int rIndex = currentSystems.BinarySearch(so, new SystemCompareByName());
                            if (systemsBatch.Count > 0)
                            {
                                if ((rIndex - processEnd) == 1)
                                {
                                    systemsBatch.Add(so);
                                }
                                else
                                {
                                    systemList.BulkInsert(systemsBatch, processStart);

                                    processStart = rIndex;
                                    systemsBatch.Clear();
                                    systemsBatch.Add(so);
                                }
                            }
                            else
                            {
                                systemsBatch.Add(so);
                                processStart = rIndex;
                            }
                            processEnd = rIndex;
                        }

                        // Flushes the last run of inserts.
                        if (systemsBatch.Count > 0)
                        {
                            systemList.BulkInsert(systemsBatch, processStart);
                        }
                        Console.WriteLine("End Add new Systems");
                        Console.WriteLine("Start Update");

                        // Walks the reconciled list and the fresh list side by side by SystemId,
                        // copying database values onto the existing row objects; the enumerator
                        // moves on only after a match. The null check covers an empty or exhausted
                        // currentSystems.
                        foreach (JalnevelSystem s in systemList.ToList())
                        {
                            if (currentSystemsEnum.Current != null)
                            {
                                if (s.SystemId == currentSystemsEnum.Current.SystemId)
                                {
                                    s.SystemId = currentSystemsEnum.Current.SystemId;
                                    s.Ref_id = currentSystemsEnum.Current.Ref_id;
                                    s.SystemNameId = currentSystemsEnum.Current.SystemNameId;
                                    s.EnlightenSystemId = currentSystemsEnum.Current.EnlightenSystemId;
                                    s.Is_a_CE_System = currentSystemsEnum.Current.Is_a_CE_System;
                                    s.Have_envoy_Report_Data = currentSystemsEnum.Current.Have_envoy_Report_Data;
                                    s.System_Id_CE = currentSystemsEnum.Current.System_Id_CE;
                                    s.Updated_Locally = currentSystemsEnum.Current.Updated_Locally;

                                    s.SystemName = currentSystemsEnum.Current.SystemName;
                                    s.NeedsSyncing = currentSystemsEnum.Current.NeedsSyncing;
                                    currentSystemsEnum.MoveNext();
                                }
                            }
                        }
                        Console.WriteLine("End Update");
                    }
                    // Cleared last inside the main-thread block, after every edit above has been
                    // made.
                    systemListUpdating = false;
                });
            });

            //Wait for UI to finish rendering
            do
            {
                // Polls every 300 ms until the main-thread block has run; the Task.Run only posts
                // that block and finishes at once.
                if (systemListUpdating)
                {
                    await Task.Delay(300);
                }
            }
            while (systemListUpdating);
            Console.WriteLine("End Update System List");
        }

        /// <summary>
        /// Builds the status text from the last Enlighten pull time in short date and time form. An
        /// epoch value marks that no pull has happened yet and is shown as the never-updated text
        /// instead.
        /// </summary>
        private string getLastSyncString()
        {
            DateTime tmpUpdate = Configuration.Instance.GetLastPullFromEnlighten();
            var updatedDateString = tmpUpdate.ToShortDateString() + " " + tmpUpdate.ToShortTimeString();
            if (tmpUpdate.Equals(new DateTime(1970, 1, 1)))
            {
                return JalnevelLocalization.GetLocalizedString("LastUpdateFormat") + JalnevelLocalization.GetLocalizedString("NeverUpdated");
            }
            else
            {
                return JalnevelLocalization.GetLocalizedString("LastUpdateFormat") + updatedDateString;
            }
        }

        /// <summary>
        /// Opens an empty EditSystemPage for a new system; the toolbar button and the no-systems
        /// sheet both use it.
        /// </summary>
        public async Task OpenAddSystemView()
        {
            await Navigation.PushAsync(new EditSystemPage(null, false));
        }

        /// <summary>
        /// Reloads the system by id before opening its overview; the push is not awaited, so this
        /// returns at once.
        /// </summary>
        public void PushToSystemOverViewPage(JalnevelSystem partialJalnevelSystem)
        {
            JalnevelSystem jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(partialJalnevelSystem.SystemId);
            Navigation.PushAsync(new SystemOverview(jalnevelSystem.SystemId, this)); //push system detail page to the corresponding tab
        }//end pushTodetail
        /// <summary>
        /// Runs each time the page becomes visible and reloads the list. An empty list may get the
        /// no-systems sheet. Otherwise, when pull-to-refresh is enabled, the page runs an Enlighten
        /// update the user did not ask for and reloads again. Analytics are then cleared of any
        /// system id and name.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Re-enables row taps that were blocked after the last tap opened an overview.
            preventDoubleTap = false;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemList.OnAppearing() start");

            thisViewIsShowing = true;
            await setListViewSource();

            if (systemList.Count == 0)
            {
                if (!SuppressNoSystemsActionSheet)
                {
                    // Not awaited, so OnAppearing does not wait for the user's answer to the
                    // sheet.
                    DisplayNoSystemsActionSheetIfRequired().IgnoreResult();
                }
                // Cleared even when already false, so suppression lasts for one appearance only.
                SuppressNoSystemsActionSheet = false;
            }
            else if (list.IsPullToRefreshEnabled)
            {
                statusLabel.Text = JalnevelLocalization.GetLocalizedString("Loading");

                // false marks the pull as not asked for by the user, so availability errors are
                // not shown.
                await checkForUpdates(false);

                statusLabel.Text = getLastSyncString();
                await setListViewSource();
            }

            base.OnAppearing();
            DependencyService.Get<IAnalyticsService>().setSystemId(null);
            DependencyService.Get<IAnalyticsService>().setSystemName(null);

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemList.OnAppearing() end");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            thisViewIsShowing = false;
        }

        /// <summary>
        /// Static, so one tap guard is shared by every SystemsList instance.
        /// </summary>
        private static bool preventDoubleTap = false;
        /// <summary>
        /// Same push as OpenAddSystemView, but async void, so callers cannot await it.
        /// </summary>
        public async void LoadAddSystemView()
        {
            await Navigation.PushAsync(new EditSystemPage(null, false));
        }

        /// <summary>
        /// Pulls from Enlighten only when Utility reports it available; userAskedForIt also decides
        /// whether an error is shown when it is not available.
        /// </summary>
        public async Task checkForUpdates(bool userAskedForIt, bool first=false, bool pullingNewSystems = false)
        {
            if (await Utility.CheckEnlightenAvailable(userAskedForIt, EnlightenStatusType.Generic) == EnlightenStatus.Available)
            {
                bool isFreshRefresh = true;
                await getLatestSystemFromEnlighten(isFreshRefresh, userAskedForIt, pullingNewSystems);
            }
        }

        /// <summary>
        /// Hands the pull to the model with GetSystemsFromEnlightenCompleted as its completion
        /// callback, passing userAskedForIt and pullingNewSystems through.
        /// </summary>
        public async Task getLatestSystemFromEnlighten(bool isFreshRefresh, bool userAskedForIt, bool pullingNewSystems = false)
        {
            await systemsListModel.GetSystemsFromEnlighten
            (
                GetSystemsFromEnlightenCompleted,
                userAskedForIt,
                pullingNewSystems
            );

        }
        /// <summary>
        /// Reports the pull's outcome and reloads the list. Unauthorized systems take precedence:
        /// when there are any, deleted-system names are not reported in this call. A single name
        /// goes into the singular message; several use the plural message without names.
        /// </summary>
        private async void GetSystemsFromEnlightenCompleted(List<string> deletedSystemNames, List<string> unauthorizedSystemNames)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetSystemsFromEnlightenCompleted::: deleted: " + deletedSystemNames.Count.ToString() + ", unauth: " + unauthorizedSystemNames.Count.ToString());
            if (unauthorizedSystemNames.Count > 0)
            {
                if (unauthorizedSystemNames.Count == 1)
                {
                    var unAuthorizedSystemName = unauthorizedSystemNames.First();
                    var dictionary = new Dictionary<string, string>();
                    dictionary.Add("%{systemName}", unAuthorizedSystemName);

                    // Alerts are posted to the main thread with DeleteLocalSystems as their answer
                    // callback.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ToolkitAlerts.DisplayAlertWithId("UnAuthorizedSingular", DeleteLocalSystems, dictionary);
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ToolkitAlerts.DisplayAlertWithId("UnAuthorizedPlural", DeleteLocalSystems);
                    });
                }
            }
            else if (deletedSystemNames.Count > 0)
            {
                if (deletedSystemNames.Count == 1)
                {
                    var deletedSystemName = deletedSystemNames.First();
                    var dictionary = new Dictionary<string, string>();
                    dictionary.Add("%{systemName}", deletedSystemName);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ToolkitAlerts.DisplayAlertWithId("NotFoundSingular", DeleteLocalSystems, dictionary);
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ToolkitAlerts.DisplayAlertWithId("NotFoundPlural", DeleteLocalSystems);
                    });
                }
            }
            // Reloads on every outcome, including when both lists are empty.
            await setListViewSource();
        }

        private void DeleteLocalSystems(int answer)
        {
            //Nothing needed here.  Alert is just to inform user
        }

        /// <summary>
        /// Shows the sheet only when the page is visible, no sheet is already up, the search box
        /// holds fewer than two characters and the database has no systems. Answer 1 opens the add
        /// page, 2 pulls in-progress systems and checks again, and 3 opens the Enlighten picker.
        /// Answer 0 or any unknown value sends the slide-out menu to its home page.
        /// </summary>
        public async Task DisplayNoSystemsActionSheetIfRequired()
        {
            if (!thisViewIsShowing)
                return;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemList.DisplayNoSystemsActionSheetIfRequired() start");
            if (TheNoSystemsActionSheetIsShowing)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DisplayNoSystemsActionSheetIfRequired() prevented from showing");
            }
            else if (searchEntry.Text != null && searchEntry.Text.Length > 1)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DisplayNoSystemsActionSheetIfRequired() prevented from showing");
            }
            else if (Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb().Count == 0)
            {
                const int cancel = 0;
                const int createNewSystem = 1;
                const int getInProgress = 2;
                const int searchEnlighten = 3;
                
                // Held true around the await, so a call made while the sheet is open takes the
                // first branch above.
                TheNoSystemsActionSheetIsShowing = true;
                int result = await ToolkitAlerts.DisplayAlertWithIdAsync("NoSystems");
                TheNoSystemsActionSheetIsShowing = false;

                if (result == createNewSystem)
                {
                    await OpenAddSystemView();
                }
                else if (result == getInProgress)
                {
                    await selectInProgress();
                    await setListViewSource();
                    // Not awaited; if the pull brought in no systems, the sheet is offered again.
                    DisplayNoSystemsActionSheetIfRequired().IgnoreResult();
                }
                else if (result == searchEnlighten)
                {
                    await selectSpecificSystem();
                }
                else if (result == cancel)
                {
                    Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.home);
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemList.DisplayNoSystemsActionSheetIfRequired(): ERROR: Invalid option: " + result.ToString());
                    Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.home);
                }
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemList.DisplayNoSystemsActionSheetIfRequired() end");
        }
    }

}
