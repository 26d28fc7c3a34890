/*
 * Builds and runs a Xamarin.Forms page for one stored system. The page shows the address, a
 * replacements (RMA) banner, the envoy and array lists, optional ACB and NSR lists, an optional
 * service menu row, and a bottom toolbar for scan, sync and connect. The constructor reads the
 * system once from Configuration.Instance.JalnevelDatabase, builds every view and binds the lists
 * to SystemOverviewModel properties. After that, refreshPage and SetListViewHeight re-read the
 * database and resize each list to its row count. Most tap handlers share the busySelectingItem
 * flag so that only one navigation push starts at a time. InvokeSync puts a sync behind
 * availability, device-count, unassigned-array and CE checks, and OnAppearing uses it for
 * automatic syncs before it attaches a pending envoy to the system.
 */
namespace Jalnevel.InstallerToolkit
{
    using Jalnevel.InstallerToolkit.Alerts;
    using Jalnevel.InstallerToolkit.Localization;
    using Jalnevel.InstallerToolkit.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    // This is the main page of the toolkit. It displays information for the selected system from envoys,
    // arrays, ACBs and NSRs.  There is an Edit button that allows for the name, ACB count and address to
    // be updated.  Pressing to connect will bring up another page that will allow the Installer App to
    // connect to a selected envoy. There is also a RMA tab which informs the user that their are 
    // replacement components that have failed for the selected system, pressing on this tab will bring
    // up the RmaPage.
   
    public class SystemOverview : BaseContentPage
    {
        /// <summary>
        /// Starts as the full screen height. The constructor then subtracts headerLayoutHeight and,
        /// on Android, a further 10. For example, a screenHeight of 800 becomes 740, then 730 on
        /// Android.
        /// </summary>
        private int bodyLayoutHeight = Configuration.Instance.screenHeight;
        private int headerLayoutHeight = 60;
        /// <summary>
        /// Holds the system record with its envoys and arrays. SetListViewHeight replaces it with a
        /// fresh database read each time it runs, so any value taken from it before a refresh can
        /// differ from what the page shows afterwards.
        /// </summary>
        public Models.SystemInformation systemInfo;
        /// <summary>
        /// Database id of the system. It is the key for every re-read, in SetListViewHeight,
        /// OnAppearing and UpdateAddArrayInstructionsLayoutVisibility.
        /// </summary>
        private int jalnevelSystemId = 0;
        /// <summary>
        /// Replaced on every SetListViewHeight call. It is only read there, to count online and
        /// offline envoys for the list height.
        /// </summary>
        private List<JalnevelEnvoy> envoys = new List<JalnevelEnvoy>();
        /// <summary>
        /// Replaced on every SetListViewHeight call. The scan tool uses its order and count to map
        /// an action-sheet index back to an array, so it must match the labels offered in the
        /// sheet.
        /// </summary>
        private List<JalnevelArray> arrays = new List<JalnevelArray>();
        private ListView arrayList;
        private ListView acbList;
        /// <summary>
        /// Added to the page only when ACB support is on. In that case acbList and addAcbButton
        /// exist, and every later use of them is guarded by the same GetAcbSupported check.
        /// </summary>
        private StackLayout acbLayout = new StackLayout { Spacing = 0 };
        private ListView nsrList;
        /// <summary>
        /// Added to the page only when the system's country supports NSRs. nsrList is still always
        /// created, so SetListViewHeight can size it unconditionally.
        /// </summary>
        private StackLayout nsrLayout = new StackLayout { Spacing = 0 };
        private Image addAcbButton;
        private Image addNsrButton;
        /// <summary>
        /// Also used as the base height of the system name label, which gets this value plus 5,
        /// giving 25.
        /// </summary>
        private int addressLabelWidth = 20;
        private int addressLabelHeight = 18;
        private ListView envoyListView;
        public SystemOverviewModel systemOverviewModel;
        private Label addressStreet2Label;
        private StackLayout replacementsLayout;
        private StackLayout addArrayInstructionsLayout;
        private Image systemMoreInfoIcon;
        /// <summary>
        /// Set while InvokeSync runs so that a second call returns an unsuccessful result at once
        /// instead of starting another sync. OnAppearing clears it each time the page shows.
        /// </summary>
        public bool preventDoubleSync = false;
        /// <summary>
        /// Shared guard for every tap that pushes a page. Each handler sets it, awaits the push and
        /// clears it. PushAsync finishes once the new page is shown, so the flag blocks a second
        /// push during the transition. OnAppearing also clears it on return.
        /// </summary>
        private bool busySelectingItem = false;
        /// <summary>
        /// Limits the automatic sync in OnAppearing to one attempt. It is reset only by
        /// setAutoSyncRequest.
        /// </summary>
        private bool autoSyncAttempted = false;
        /// <summary>
        /// Static, so it is shared by every SystemOverview instance. It guards only the service
        /// menu row, which does not use busySelectingItem.
        /// </summary>
        private static bool preventDoubleTap;

        // In OnAppearing() the JalnevelEnvoy 'addEnvoy' is associated with the JalnevelSystem 'systemInfo.System'
        private JalnevelEnvoy addEnvoy;

        public bool isSystemOverviewFocused = true;
        /// <summary>
        /// When true, the next refreshPage that finds the network usable runs the model's
        /// SequenceDiagram and clears this flag. After a sync, InvokeSync sets it from the sync
        /// page's userEnteredEnlightenView.
        /// </summary>
        public bool checkForChanges = true;
        /// <summary>
        /// True until the first OnAppearing finishes its full path. Later appearances take the
        /// short refresh-only path unless an auto sync request is pending.
        /// </summary>
        private bool onWayIn = true;
        /// <summary>
        /// Set by setAutoSyncRequest and consumed by the next OnAppearing, which also passes its
        /// value on as returnAfterSync.
        /// </summary>
        private bool autoSyncRequestPending = false;

        /// <summary>
        /// Builds the whole page once from the database snapshot for jalnevel_System_Id. Later
        /// changes are shown through refreshPage and SetListViewHeight. addEnvoy, when given, is
        /// associated with the system on first appearance.
        /// </summary>
        public SystemOverview(int jalnevel_System_Id, SystemsList systemListView, JalnevelEnvoy addEnvoy = null)
        {
            // Content is assigned only as the last step. Any exception while building therefore
            // leaves the page without content, and the error is only written to the debug log.
            try
            {
                // Per-instance state is reset explicitly so that every new page starts with no tap
                // in progress, no pending auto sync and the full first-appearance path in
                // OnAppearing.
                this.addEnvoy = addEnvoy;
                this.busySelectingItem = false;
                this.onWayIn = true;
                this.autoSyncRequestPending = false;

                this.jalnevelSystemId = jalnevel_System_Id;

                this.bodyLayoutHeight = Configuration.Instance.screenHeight - this.headerLayoutHeight;

                Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, true);

                // The system record is read once here. envoys and arrays fall back to empty lists
                // when no record comes back.
                systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(this.jalnevelSystemId);

                if (systemInfo != null)
                {
                    envoys = systemInfo.Envoys;
                    arrays = systemInfo.Arrays;
                }
                else
                {
                    envoys = new List<JalnevelEnvoy>();
                    arrays = new List<JalnevelArray>();
                }

                this.checkForChanges = true;

                // The model receives this page, so it can call back into the view.
                // syncFinishedAction later reaches refreshPage through the model's
                // systemOverviewView.
                systemOverviewModel = new SystemOverviewModel(this.Navigation, this.systemInfo.System, this);

                var button1 = new ToolbarItem
                {
                    Text = JalnevelLocalization.GetLocalizedString("Edit")
                };

                // Passing false opens the edit flow from the toolbar. The ACB header tap calls the
                // same command with true.
                button1.Clicked += async delegate
                {
                    await systemOverviewModel.ExecuteEditCommand(false);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Edit Button Pressed");
                };

                ToolbarItems.Add(button1);

                // Every SetBinding path below, such as AddressText, EnvoyList, EnvoyArrayList,
                // AcbArrayList and NsrArrayList, resolves against this model.
                BindingContext = systemOverviewModel;

                BackgroundImage = Configuration.Instance.backgroundimage;

                var bodyLayout = new StackLayout { Spacing = 7 };

                // With FillAndExpand inside the outer StackLayout, the scroll view takes the space
                // left above the bottom toolbar. HeightRequest is only its starting size request.
                ScrollView bodyScrollView = new ScrollView {
                    HeightRequest = 45,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = bodyLayout,
                    StyleId = "bodyScrollView"
                };

                // First child of the body. updateRmaIndication rebuilds its children or hides it,
                // so it must exist before that call.
                this.replacementsLayout = new StackLayout
                {
                    HeightRequest = 50,
                    BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS_NEW ),
                    Orientation = StackOrientation.Horizontal,
                };

                var rmaTapGestureRecognizer = new TapGestureRecognizer();
                // Opens RmaPage for the current system. The page only shows this banner when there
                // are replacement devices to report.
                rmaTapGestureRecognizer.Tapped += async (s, e) => {
                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        await this.Navigation.PushAsync(new RmaPage(this.systemInfo.System));
                        this.busySelectingItem = false;
                    }
                };
                this.replacementsLayout.GestureRecognizers.Add(rmaTapGestureRecognizer);
                bodyLayout.Children.Add(this.replacementsLayout);
                // Runs only after replacementsLayout has been created and added, because it clears
                // and refills that layout's children.
                updateRmaIndication();

                //System Info Layout
                var addressInfoLayout = new StackLayout
                {
                    Padding = new Thickness(10, 5, 5, 5),
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill
                };

                //left
                var leftColumn = new StackLayout
                {
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };

                //System Name
                var systemNameLabel = new UnderLineText
                {
                    TextKey = "systemName",
                    HorizontalTextAlignment = TextAlignment.Start,
                    TextColor = Color.White,
                    WidthRequest = 4 * Configuration.Instance.screenWidth / 5,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    HeightRequest = addressLabelWidth + 5,
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemName",
                    LineBreakMode = LineBreakMode.MiddleTruncation
                };
                // The name label shows the model's AddressText, so edits made through the model
                // reach the label through the binding.
                systemNameLabel.SetBinding(Label.TextProperty, "AddressText");

                //System Address
                var addressLabel1 = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    WidthRequest = Configuration.Instance.screenWidth - 60,
                    HeightRequest = addressLabelHeight,
                    TextColor = Color.White,
                    FontSize = 14,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemAddressStreet1",
                    LineBreakMode = LineBreakMode.MiddleTruncation
                };

                this.addressStreet2Label = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    HeightRequest = addressLabelHeight,
                    TextColor = Color.White,
                    FontSize = 14,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemAddressStreet2",
                    LineBreakMode = LineBreakMode.MiddleTruncation
                };

                var addressLabel2 = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    HeightRequest = addressLabelHeight,
                    TextColor = Color.White,
                    FontSize = 14,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemAddressCityTown",
                    LineBreakMode = LineBreakMode.MiddleTruncation
                };

                // Its text matches the background and its width is 1, so it does not show. Its
                // StyleId carries the system id as a string.
                var systemHiddenLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    TextColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    HeightRequest = addressLabelHeight,
                    FontSize = 14,
                    WidthRequest = 1,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    Text = "systemHiddenLabel",
                };

                // A CE system exposes System_Id_CE. Any other system exposes EnlightenSystemId, so
                // the label carries only one of the two ids.
                if( systemInfo.System.Is_a_CE_System )
                {
                    systemHiddenLabel.StyleId = systemInfo.System.System_Id_CE.ToString();
                }
                else
                {
                    systemHiddenLabel.StyleId = systemInfo.System.EnlightenSystemId.ToString();
                }


                var addressLabel3 = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    HeightRequest = addressLabelHeight,
                    TextColor = Color.White,
                    FontSize = 14,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemAddressPostalCode",
                };

                var addressLabel4 = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    WidthRequest = Configuration.Instance.screenWidth - 60,
                    HeightRequest = addressLabelHeight,
                    TextColor = Color.White,
                    FontSize = 14,
                    BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                    StyleId = "SystemAddressCountry",
                };

                // City or town and the hidden id label share one horizontal row, three quarters of
                // the screen wide.
                var cityTownAndPostalCodeStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 5,
                    WidthRequest = 3 * Configuration.Instance.screenWidth / 4
                };

                // Each address label binds to its own model property, so refreshes through
                // UpdateSytemDetails update the labels without rebuilding them.
                addressLabel1.SetBinding(Label.TextProperty, "AddressDetailsStreet1Text");
                this.addressStreet2Label.SetBinding(Label.TextProperty, "AddressDetailsStreet2Text");
                addressLabel2.SetBinding(Label.TextProperty, "AddressDetailsCityTownText");
                addressLabel3.SetBinding(Label.TextProperty, "AddressDetailsPostalCodeText");
                addressLabel4.SetBinding(Label.TextProperty, "AddressDetailsCountryText");

                leftColumn.Children.Add(systemNameLabel);
                leftColumn.Children.Add(addressLabel1);
                leftColumn.Children.Add(this.addressStreet2Label);

                cityTownAndPostalCodeStackLayout.Children.Add(addressLabel2);
                cityTownAndPostalCodeStackLayout.Children.Add(systemHiddenLabel);

                leftColumn.Children.Add(cityTownAndPostalCodeStackLayout);
                leftColumn.Children.Add(addressLabel4);

                // Called after addressStreet2Label has been assigned, because it sets that label's
                // visibility from Street_2.
                this.SetStreet2Visibility();

                //More info
                this.systemMoreInfoIcon = new Image
                {
                    Source = "info_btn_sqr_dark.png",
                    HeightRequest = 50,
                    WidthRequest = 50,
                    VerticalOptions = LayoutOptions.Start,
                    StyleId = "systemInfoImageDark"
                };

                var systemMoreInfoButtonContentView = new ContentView
                {
                    Content = this.systemMoreInfoIcon,
                    Padding = new Thickness( 15, 0, 0, 10 ),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                var systemMoreInfoTapGestureRecognizer = new TapGestureRecognizer();
                // Passes both the database id and EnlightenSystemId, plus the shared model, so the
                // info page works on the same model instance.
                systemMoreInfoTapGestureRecognizer.Tapped += async (s, e) => {
                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        await this.Navigation.PushAsync(new SystemMoreInfoView( this.jalnevelSystemId, this.systemInfo.System.EnlightenSystemId, this.systemOverviewModel));
                        this.busySelectingItem = false;
                    }
                };
                systemMoreInfoButtonContentView.GestureRecognizers.Add(systemMoreInfoTapGestureRecognizer);

                //add left and right columns
                addressInfoLayout.Children.Add(leftColumn);
                addressInfoLayout.Children.Add(systemMoreInfoButtonContentView);
                // Must come after systemMoreInfoIcon is created. It picks the orange or dark icon
                // from systemNeedsSyncing.
                UpdateSystemMoreInfoIcon();

                //Add System Info Layout to Body
                bodyLayout.Children.Add(addressInfoLayout);


                var envoysLayout = new StackLayout { Spacing = 0 };

                var envoysHeaderLayout = new StackLayout
                {
                    Padding = 5,
                    HeightRequest = 40,
                    BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                    Orientation = StackOrientation.Horizontal
                };

                var envoysLabel = new Label {
                    Text = JalnevelLocalization.GetLocalizedString("Envoys"),
                    TextColor = Color.Black,
                    HeightRequest = 45,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    StyleId = "Envoys_Heading",
                };

                var addEnvoyButton = new Image
                {
                    Source = "add_btn.png",
                    HeightRequest = 32,
                    WidthRequest = 20,
                    StyleId = "AddEnvoyPlus",
                };
                var envoysTapGestureRecognizer = new TapGestureRecognizer();
                // The whole envoy header, not just the plus image, takes the tap. A non-CE system
                // can always add an envoy. A CE system can add one only while EnvoyList is empty;
                // otherwise the CECannotAddAnotherEnvoy alert shows instead.
                envoysTapGestureRecognizer.Tapped += async (s, e) => {

                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        // Marks the model's sequence diagram as interrupted before leaving the
                        // page. Every list and header tap that navigates away does the same.
                        this.systemOverviewModel.isSequenceDiagramInterrupted = true;
                        if( this.systemInfo.System.Is_a_CE_System == false ) 
                        {
                            await this.Navigation.PushAsync(
                                new SelectEnvoyView( false, null, this.systemOverviewModel, this)
                            );
                        }
                        else
                        {
                            if( this.systemOverviewModel.EnvoyList.Count != 0) 
                            {
                                ToolkitAlerts.DisplayAlertWithId( "CECannotAddAnotherEnvoy" );
                            }
                            else 
                            {
                                await this.Navigation.PushAsync(
                                    new SelectEnvoyView( false, null, this.systemOverviewModel, this)
                                );
                            }
                        }
                        this.busySelectingItem = false;
                    }

                };
                envoysHeaderLayout.GestureRecognizers.Add(envoysTapGestureRecognizer);

                this.envoyListView = new ListView {BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ), SeparatorColor = Color.FromHex( ColorCodes.SEPARATOR ), HasUnevenRows = true };
                // A static field shared by all envoy cells, set before the template creates any of
                // them.
                EnvoyListViewItem.navigation = Navigation;
                this.envoyListView.ItemTemplate = new DataTemplate(typeof(EnvoyListViewItem));
                this.envoyListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "EnvoyList");
                // Clearing SelectedItem before the push removes the row's highlight, so the list
                // shows no selection when the user comes back.
                this.envoyListView.ItemTapped += async (sender, e) =>
                {
                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        this.systemOverviewModel.isSequenceDiagramInterrupted = true;
                        var envoy = (JalnevelEnvoy)e.Item;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverview: envoyListView.ItemTapped() called for Envoy SN " + envoy.Serial_Number);
                        this.envoyListView.SelectedItem = null;
                        await this.Navigation.PushAsync(new EnvoyDetailsPage(envoy, this));
                        this.busySelectingItem = false;
                    }
                };

                envoysHeaderLayout.Children.Add(envoysLabel);
                envoysHeaderLayout.Children.Add(addEnvoyButton);

                envoysLayout.Children.Add(envoysHeaderLayout);
                envoysLayout.Children.Add(envoyListView);

                //Add Layout to Body
                bodyLayout.Children.Add(envoysLayout);


                //Array Layout
                var arraysLayout = new StackLayout { Spacing = 0 };

                var arraysHeaderLayout = new StackLayout
                {
                    Padding = 5,
                    BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 40
                };
                // Registers this page as the shared list-view context in Configuration.
                Configuration.Instance.currentListViewContext = this;


                var arraysLabel = new Label {
                    Text = JalnevelLocalization.GetLocalizedString("Arrays"),
                    TextColor = Color.Black,
                    HeightRequest = 40,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    StyleId = "Arrays_Heading",
                };

                var addArrayButton = new Image
                {
                    Source = "add_btn.png",
                    HeightRequest = 32,
                    WidthRequest = 20,
                    StyleId = "AddArrayPlus",
                };
                var arraysTapGestureRecognizer = new TapGestureRecognizer();
                // Opens AddArrayView with an empty name and no existing array. The scan tool's
                // Microinverters branch uses the same call.
                arraysTapGestureRecognizer.Tapped += async (s, e) => {
                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        this.systemOverviewModel.isSequenceDiagramInterrupted = true;
                        await this.Navigation.PushAsync(
                            new AddArrayView(
                                string.Empty, 
                                null, 
                                false, 
                                this.systemOverviewModel, 
                                this,
                                null, 
                                null
                            ) 
                        );
                        this.busySelectingItem = false;
                    }
                };
                arraysHeaderLayout.GestureRecognizers.Add(arraysTapGestureRecognizer);


                this.arrayList = new ListView();
                this.arrayList.BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND );
                this.arrayList.SeparatorColor = Color.FromHex( ColorCodes.SEPARATOR );
                arrayList.ItemTemplate = new DataTemplate(typeof(ArrayListViewItem));
                arrayList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "EnvoyArrayList");
                // Tapping an array re-reads it from the database by ArrayId, so the pushed page
                // gets the stored record rather than the list item. UseNewArray then chooses
                // between the two array pages.
                arrayList.ItemTapped += async (sender, e) =>
                {

                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        this.systemOverviewModel.isSequenceDiagramInterrupted = true;
                        var thisArray = (JalnevelArray)e.Item;
                        arrayList.BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND );
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy :: "+ thisArray);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy :: "+ thisArray.Rows);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Columns :: "+ thisArray.Columns);

                        var array = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(thisArray.ArrayId);
                        arrayList.SelectedItem = null;
                        Configuration.Instance.closeArrayGridCommand = false; // Set this first to insure it does not pre-empt loading of the graph/grid
                        Configuration.Instance.editArrayViewFromGrid = false;
                        // These three shared Configuration values are set in the same order before
                        // every array-grid push on this page, both here and in the scan tool.
                        Configuration.Instance.currentIndexPosition = 
                            Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition( thisArray.ArrayId );

                        if (Configuration.Instance.UseNewArray())
                        {
                            await this.Navigation.PushAsync(new CocosPanelArrayPage(array));
                        }
                        else
                        {
                            await this.Navigation.PushAsync(new ArrayGridView(array, this, false));
                        }
                            this.busySelectingItem = false;
                        }
                };

                //ArrayAddLayout - to explain how to assign microinverters to arrays
                this.addArrayInstructionsLayout = new StackLayout
                {
                    Padding = new Thickness( 10, 10, 10, 30 ),
                    Spacing = 10,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    HorizontalOptions = LayoutOptions.Fill,
                    IsVisible = false,
                };
                var arrayMessageLayout = new StackLayout
                {
                    Padding = new Thickness( 0, 0, 0, 10 ),
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill
                };

                var infoImage = new Image
                {
                    Source = "info.png",
                    HeightRequest = 20,
                    WidthRequest = 20,
                    VerticalOptions = LayoutOptions.Start,
                    StyleId = "infoImage"
                };

                var addArrayInstructionsLabel = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("AddArrayInstructionsText"),
                    TextColor = Color.White,
                    FontSize = 14
                };

                // The video lookup runs while the page is being built. Its requestSuccessful
                // result alone decides whether the Learn More button is visible.
                VideoRequestInfo request = VideoHelpDownload.VideoGetSpecificVideoById(
                                                    "assigning_microinverters", 
                                                    false, 
                                                    false, 
                                                    false,
                                                    null );

                var addArrayInstructionsButton = new Button
                {
                    Text = JalnevelLocalization.GetLocalizedString("LearnMoreButton"),
                    TextColor = Color.White,
                    BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                    BorderRadius = 0,
                    StyleId = "addArrayInstructionsButton",
                    IsVisible = request.requestSuccessful
                };

                // Always pushes AddArrayHelpPage. It does not use busySelectingItem, so it is not
                // blocked by other taps.
                addArrayInstructionsButton.Clicked += async (sender, e) =>
                {
                    await this.Navigation.PushAsync(
                        new AddArrayHelpPage());
                };

                arrayMessageLayout.Children.Add(infoImage);
                arrayMessageLayout.Children.Add(addArrayInstructionsLabel);

                this.addArrayInstructionsLayout.Children.Add(arrayMessageLayout);
                this.addArrayInstructionsLayout.Children.Add(addArrayInstructionsButton);


                arraysHeaderLayout.Children.Add(arraysLabel);
                arraysHeaderLayout.Children.Add(addArrayButton);

                arraysLayout.Children.Add(arraysHeaderLayout);
                arraysLayout.Children.Add(arrayList);
                arraysLayout.Children.Add(this.addArrayInstructionsLayout);

                bodyLayout.Children.Add(arraysLayout);

                //ACB List Section
                if( Configuration.Instance.GetAcbSupported() )
                {
                    var acbLayoutTitle = new StackLayout
                    {
                        Padding = 5,
                        BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = 40
                    };

                    var acbLabel = new Label {
                        Text = JalnevelLocalization.GetLocalizedString("TargetACBatteriesLabel"),
                        TextColor = Color.Black,
                        HeightRequest = 40,
                        FontSize = 18,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalTextAlignment = TextAlignment.Center,
                        StyleId = "ACB_Heading",
                    };

                    this.addAcbButton = new Image
                    {
                        Source = "add_btn.png",
                        HeightRequest = 32,
                        WidthRequest = 20,
                        StyleId = "AddACBPlus",
                    };


                    // The plus shows only while Expected_ACB_Count is 0 or less. refreshPage
                    // applies the same rule again after each refresh.
                    if (systemInfo.System.Expected_ACB_Count > 0)
                    {
                        addAcbButton.IsVisible = false;
                    }
                    else
                    {
                        addAcbButton.IsVisible = true;
                    }

                    var acbsTapGestureRecognizer = new TapGestureRecognizer();
                    // The header tap does something only while the plus is visible, that is, while
                    // no batteries are expected. It then opens the edit flow with true.
                    acbsTapGestureRecognizer.Tapped += async (s, e) => {
                        if( this.addAcbButton.IsVisible )
                        {
                            if( this.busySelectingItem == false )
                            {
                                this.busySelectingItem = true;
                                await this.systemOverviewModel.ExecuteEditCommand(true);
                                this.busySelectingItem = false;
                            }
                        }
                    };
                    acbLayoutTitle.GestureRecognizers.Add(acbsTapGestureRecognizer);

                    this.acbList = new ListView();
                    this.acbList.BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND );
                    this.acbList.SeparatorColor = Color.FromHex( ColorCodes.SEPARATOR );
                    acbList.ItemTemplate = new DataTemplate(typeof(AcbListViewItem));
                    acbList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "AcbArrayList");
                    // Looks up the system's non-deleted ACB arrays. It opens a page only when
                    // there is exactly one; zero, several or null only write a debug line.
                    // SelectedItem is cleared even when the busy flag blocked the tap.
                    acbList.ItemTapped += async (sender, e) =>
                    {
                        if( this.busySelectingItem == false )
                        {
                            this.busySelectingItem = true;
                            List<JalnevelAcbArray> thisSystemsAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag( this.systemInfo.System.SystemId, false );
                            if( (thisSystemsAcbArrays != null) && (thisSystemsAcbArrays.Count == 1) )
                            {
                                if( Configuration.Instance.UseNewArray() )
                                {
                                    await this.Navigation.PushAsync( new CocosPanelArrayPage( thisSystemsAcbArrays[0] ) );
                                }
                                else
                                {
                                    await this.Navigation.PushAsync( new BatteriesPage(this.systemInfo.System, thisSystemsAcbArrays[0]) );
                                }
                            }
                            else
                            {
                                // should never happen
                                DebugWrite.WriteLine( DBG_LEVEL.DEBUGGING, "Tried to scan batteries when there was no array to scan or too many to chose from!" );
                            }
                            this.busySelectingItem = false;
                        }
                        this.acbList.SelectedItem = null;
                    };

                    acbLayoutTitle.Children.Add(acbLabel);
                    acbLayoutTitle.Children.Add(addAcbButton);

                    this.acbLayout.Children.Add(acbLayoutTitle);
                    this.acbLayout.Children.Add(this.acbList);
                    acbLayout.IsVisible = true;
                    bodyLayout.Children.Add(this.acbLayout);
                }


                //NSR List Section
                var nsrLayoutTitle = new StackLayout
                {
                    Padding = 5,
                    BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 40
                };

                var nsrLabel = new Label {
                    Text = JalnevelLocalization.GetLocalizedString("TargetNSRLabel"),
                    TextColor = Color.Black,
                    HeightRequest = 40,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    StyleId = "NSR_Heading",
                };

                this.addNsrButton = new Image
                {
                    Source = "add_btn.png",
                    HeightRequest = 32,
                    WidthRequest = 20,
                    StyleId = "AddNSRPlus",
                };

                var nsrsTapGestureRecognizer = new TapGestureRecognizer();
                // The tap does something only while addNsrButton is visible. After the scan page
                // is pushed, the body scrolls down 44 units with animation from its current
                // position.
                nsrsTapGestureRecognizer.Tapped += async (s, e) => {
                    if( this.addNsrButton.IsVisible )
                    {
                        if( this.busySelectingItem == false )
                        {
                            this.busySelectingItem = true;
                            await this.Navigation.PushAsync(new NsrScanPage(systemInfo.System));
                            await bodyScrollView.ScrollToAsync( bodyScrollView.ScrollX, bodyScrollView.ScrollY + 44, true );
                            this.busySelectingItem = false;
                        }
                    }
                };
                nsrLayoutTitle.GestureRecognizers.Add(nsrsTapGestureRecognizer);


                this.nsrList = new ListView();
                this.nsrList.BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND );
                this.nsrList.SeparatorColor = Color.FromHex( ColorCodes.SEPARATOR );
                nsrList.ItemTemplate = new DataTemplate(typeof(NsrListViewItem));
                nsrList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "NsrArrayList");
                // Each NSR row opens EditNsrView for the tapped item. The selection is cleared
                // whether or not the tap went through.
                nsrList.ItemTapped += async (sender, e) =>
                {
                    if( this.busySelectingItem == false )
                    {
                        this.busySelectingItem = true;
                        this.systemOverviewModel.isSequenceDiagramInterrupted = true;
                        var nsr = (JalnevelNsr)e.Item;
                        await this.Navigation.PushAsync(new EditNsrView(nsr));
                        this.busySelectingItem = false;
                    }
                    this.nsrList.SelectedItem = null;
                };

                nsrLayoutTitle.Children.Add(nsrLabel);
                nsrLayoutTitle.Children.Add(this.addNsrButton);

                this.nsrLayout.Children.Add(nsrLayoutTitle);
                this.nsrLayout.Children.Add(this.nsrList);

#pragma warning disable CS0618 // Type or member is obsolete
                // The NSR section joins the body only for countries that support NSRs. Its list is
                // still built and sized either way.
                if( Configuration.Instance.RegionSupportsNSR(systemInfo.System.Country) )
                {
                    bodyLayout.Children.Add(nsrLayout);
                }
#pragma warning restore CS0618 // Type or member is obsolete


                //ServiceLayout Section
                if( Configuration.Instance.GetServiceMenuSupported() )
                {
                    SettingsCell serviceButton = new SettingsCell { LeftLabelText = JalnevelLocalization.GetLocalizedString("ServiceMenuTitle") };

                    TableView tableView = new TableView 
                    {
                        BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND ),
                        Root = new TableRoot 
                        {
                            new TableSection 
                            {
                                serviceButton
                            }
                        }, 
                        RowHeight = 44,
                        HeightRequest = 62,
                        Intent = TableIntent.Menu
                    };


                    // Ignores a tap while a previous service-menu push is still in progress.
                    // Because the flag is static, this holds across every instance of this page.
                    serviceButton.Tapped += async (sender, e) =>
                    {
                        if( preventDoubleTap == true )
                        {
                            return;
                        }
                        preventDoubleTap = true;
                        await this.Navigation.PushAsync(new ServiceMenuPage(systemInfo.System));
                        preventDoubleTap = false;
                   };

#pragma warning disable CS0618 // Type or member is obsolete
                    bodyLayout.Children.Add(tableView);
#pragma warning restore CS0618 // Type or member is obsolete
                }


                // Runs after every ListView exists. It touches envoyListView, arrayList, nsrList
                // and, when supported, acbList, and it re-reads the system from the database
                // first.
                SetListViewHeight();

                var bottomToolbarLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 1,
                    Padding = 1,
                    WidthRequest = Configuration.Instance.screenWidth,
                    BackgroundColor = Color.FromHex(ColorCodes.SEPARATOR)
                };

                //Tool Buttons

                var array_tool = new ToolbarButton(JalnevelLocalization.GetLocalizedString("Scan"), "toolkit_icon_scan.png");
                // Each toolbar image gets a StyleId so it can be picked out by id. The connect
                // button's id is used exactly as written.
                array_tool.image.StyleId = "ArrayGunTool";
                var sync_tool = new ToolbarButton(JalnevelLocalization.GetLocalizedString("Sync"), "toolkit_icon_sync.png");
                sync_tool.image.StyleId = "SyncTool";
                var connect_tool = new ToolbarButton(JalnevelLocalization.GetLocalizedString("Connect"), "toolkit_icon_connect.png");
                connect_tool.image.StyleId = "btn connect up";


                if ( Device.RuntimePlatform == Device.Android)
                {
                    this.bodyLayoutHeight = this.bodyLayoutHeight - 10; // temporary fix
                }


                bottomToolbarLayout.Children.Add(array_tool);
                bottomToolbarLayout.Children.Add(sync_tool);
                bottomToolbarLayout.Children.Add(connect_tool);

                var arrayTapGestureRecognizer = new TapGestureRecognizer();
                // Scan tool handler, wrapped in SingleClickListener. It does nothing while the
                // model reports a sync in progress. With ACB support it offers array labels plus
                // an ACBatteries entry; without it, it goes straight to an array.
                SingleClickListener scArrayList = new SingleClickListener(async (s, e) =>
                {
                    if( this.systemOverviewModel.isSyncInProgress == false )
                    {
                        if( Configuration.Instance.GetAcbSupported() )
                        {
                            string scanActionSheetTitle = "";
                            bool scanArrays = false;
                            bool scanBatteries = false;
                            int  scanActionSheetIdx = 0;
                            bool scanActionSheetWasCancelled = true;

                            if( this.arrays.Count > 0 )
                            {
                                scanArrays = true;
                            }

                            // Battery scanning is offered only when the system expects at least
                            // one AC battery.
                            scanBatteries = this.systemInfo.System.Expected_ACB_Count > 0;

                            if( scanArrays || scanBatteries )
                            {
                                string scanActionSheetSelection = "";
                                // The sheet items are the array labels in this.arrays order, with
                                // ACBatteries appended last. For example, arrays A and B with
                                // batteries give [A, B, ACBatteries].
                                List<string> scanActionSheetItems = this.arrays.Select( X => X.Label ).ToList();

                                if( scanBatteries )
                                {
                                    scanActionSheetItems.Add( JalnevelLocalization.GetLocalizedString("ACBatteries") );
                                }

                                // With exactly one item the index stays 0. If that single item is
                                // ACBatteries, meaning there are no arrays, the check below
                                // compares 0 with -1 and takes the battery path.
                                if( scanActionSheetItems.Count == 1 )
                                {
                                    // Skip putting up the action sheet when choice is obvious
                                    scanActionSheetWasCancelled = false;
                                    scanActionSheetSelection = scanActionSheetItems[0];
                                }
                                else
                                {
                                    scanActionSheetTitle = JalnevelLocalization.GetLocalizedString("ScanActionSheetTitle");
                                    var scanActionSheetButtons = scanActionSheetItems.ToArray();
                                    scanActionSheetSelection = await DisplayActionSheet( scanActionSheetTitle, 
                                                                                         JalnevelLocalization.GetLocalizedString("Cancel"), 
                                                                                         null, 
                                                                                         scanActionSheetButtons );

                                    // The chosen text is matched back to its position. Cancel or a
                                    // dismissed sheet matches nothing, so the cancelled flag stays
                                    // true. When two labels are equal, the first match wins.
                                    for( int i=0 ; i<scanActionSheetItems.Count ; i++ )
                                    {
                                        if( scanActionSheetItems[i].Equals( scanActionSheetSelection ) )
                                        {
                                            scanActionSheetIdx = i;
                                            scanActionSheetWasCancelled = false;
                                            break;
                                        }
                                    }
                                }

                                if( scanActionSheetWasCancelled == false )
                                {
                                    // Any index past the last array can only be the appended
                                    // battery entry. For example, with [A, B, ACBatteries],
                                    // picking ACBatteries gives index 2, which is greater than 1.
                                    if( scanActionSheetIdx > (this.arrays.Count - 1) )
                                    {
                                        List<JalnevelAcbArray> thisSystemsAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag( this.systemInfo.System.SystemId, false );
                                        // Battery scanning needs exactly one non-deleted ACB array
                                        // for the system; any other count only writes a debug
                                        // line.
                                        if( ( thisSystemsAcbArrays != null ) && (thisSystemsAcbArrays.Count == 1) )
                                        {
                                            if( Configuration.Instance.UseNewArray() )
                                            {
                                                await this.Navigation.PushAsync( new CocosPanelArrayPage( thisSystemsAcbArrays[0] ) );
                                            }
                                            else
                                            {
                                                await this.Navigation.PushAsync( new BatteriesPage(this.systemInfo.System, thisSystemsAcbArrays[0]) );
                                            }
                                        }
                                        else
                                        {
                                            // should never happen
                                            DebugWrite.WriteLine( DBG_LEVEL.DEBUGGING, "Tried to scan batteries when there was no array to scan or too many to chose from!" );
                                        }
                                    }
                                    else
                                    {
                                        Configuration.Instance.closeArrayGridCommand = false; // Set this first to insure it does not pre-empt loading of the graph/grid
                                        Configuration.Instance.editArrayViewFromGrid = false;
                                        Configuration.Instance.currentIndexPosition = Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition( this.arrays[scanActionSheetIdx].ArrayId );
                                        await this.Navigation.PushAsync(new ArrayGridView(this.arrays[scanActionSheetIdx], this, true)); // Start scanning array and skip unassigned array check
                                    }
    
                                }
                            }
                            else
                            {
                                // With no arrays and no expected batteries, the user is asked
                                // which kind of device to scan. The answer is compared by
                                // localized text, so Cancel matches neither branch.
                                List<string> addArrayActionSheetItems = new List<string>();
                                addArrayActionSheetItems.Add( JalnevelLocalization.GetLocalizedString("Microinverters") );
                                addArrayActionSheetItems.Add( JalnevelLocalization.GetLocalizedString("ACBatteries") );

                                scanActionSheetTitle = JalnevelLocalization.GetLocalizedString("ScanActionSheetTitle");
                                var addArrayActionSheetButtons = addArrayActionSheetItems.ToArray();
                                string scanActionSheetSelection = await DisplayActionSheet( scanActionSheetTitle, 
                                                                                            JalnevelLocalization.GetLocalizedString("Cancel"), 
                                                                                            null, 
                                                                                            addArrayActionSheetButtons );

                                if( scanActionSheetSelection == JalnevelLocalization.GetLocalizedString( "ACBatteries") )
                                {
                                    
                                    // An alert answer of 1 continues into EditSystemPage with
                                    // true, where storage can be added. Any other answer stays on
                                    // this page.
                                    if( await ToolkitAlerts.DisplayAlertWithIdAsync( "NeedToAddStorage") == 1 )
                                    {
                                        await this.Navigation.PushAsync(new EditSystemPage(this.systemInfo.System, true));
                                    }
                                }

                                if( scanActionSheetSelection == JalnevelLocalization.GetLocalizedString( "Microinverters") )
                                {
                                    // An answer of 1 opens AddArrayView, so the user can create an
                                    // array before scanning.
                                    if( await ToolkitAlerts.DisplayAlertWithIdAsync( "NeedToAddArray") == 1 )
                                    {
                                        await this.Navigation.PushAsync(
                                            new AddArrayView(
                                                string.Empty, 
                                                null, 
                                                false, 
                                                this.systemOverviewModel, 
                                                this, 
                                                null, 
                                                null) );
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without ACB support, zero arrays prompts the user to add one, a
                            // single array opens directly, and several arrays open a SelectArray
                            // sheet matched back by label.
                            var ArrayListItemArray = this.arrays.Select(X=>X.Label).ToArray();
                            if( this.arrays != null )
                            {
                                if( this.arrays.Count == 0 )
                                {
                                    if( await ToolkitAlerts.DisplayAlertWithIdAsync("NeedToAddArray") == 1 )
                                    {
                                        await this.Navigation.PushAsync(new AddArrayView(string.Empty, null, false, systemOverviewModel, this, null, null));
                                    }
                                }
                                else if( this.arrays.Count == 1 )
                                {
                                    Configuration.Instance.closeArrayGridCommand = false; // Set this first to insure it does not pre-empt loading of the graph/grid
                                    Configuration.Instance.editArrayViewFromGrid = false;
                                    Configuration.Instance.currentIndexPosition = Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition( this.arrays[0].ArrayId );
                                    await this.Navigation.PushAsync(new ArrayGridView(this.arrays[0], this, true)); // Start scanning array and skip unassigned array check
                                }
                                else
                                {
                                    var selectedArray = await DisplayActionSheet(JalnevelLocalization.GetLocalizedString("SelectArray"), JalnevelLocalization.GetLocalizedString("Cancel"), null, ArrayListItemArray);

                                    // Only the first array whose label equals the selection opens.
                                    // A cancelled sheet matches no label, so nothing is pushed.
                                    for( int i = 0 ; i < this.arrays.Count ; i++ )
                                    {
                                        if( this.arrays[i].Label.Equals(selectedArray) )
                                        {
                                            Configuration.Instance.closeArrayGridCommand = false; // Set this first to insure it does not pre-empt loading of the graph/grid
                                            Configuration.Instance.editArrayViewFromGrid = false;
                                            Configuration.Instance.currentIndexPosition = Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition( this.arrays[i].ArrayId );
                                            await this.Navigation.PushAsync(new ArrayGridView(this.arrays[i], this, true)); // Start scanning array and skip unassigned array check
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
                arrayTapGestureRecognizer.Tapped += scArrayList.OnClick;
                array_tool.GestureRecognizers.Add(arrayTapGestureRecognizer);

                var webTapGestureRecognizer = new TapGestureRecognizer();
                SingleClickListener scStartWevAppu = new SingleClickListener(async (s, e) =>
                {
                    // The connect tool hands the whole connect flow to the model's quickConnect.
                    await this.systemOverviewModel.quickConnect();
                });
                webTapGestureRecognizer.Tapped += scStartWevAppu.OnClick;
                connect_tool.GestureRecognizers.Add(webTapGestureRecognizer);
                
                var syncTapGestureRecognizer = new TapGestureRecognizer();
                // A manual sync: isAutoSync and returnAfterSync are both false. The handler waits
                // first for InvokeSync and then for the completion source, which InvokeSync always
                // completes before it returns.
                SingleClickListener scSyncList = new SingleClickListener(async (s, e) =>
                {
                    TaskCompletionSource<SyncResult> invokeSyncTask = new TaskCompletionSource<SyncResult>();
                    await InvokeSync(invokeSyncTask,syncFinishedAction, false, false);
                    await invokeSyncTask.Task;
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "syncTapGestureRecognizer - Sync returned");
                });
                syncTapGestureRecognizer.Tapped += scSyncList.OnClick;
                sync_tool.GestureRecognizers.Add(syncTapGestureRecognizer);

                //
                // Put everything together
                //
                var modal = new StackLayout { Spacing = 0 };
                modal.Children.Add(bodyScrollView);
                modal.Children.Add(bottomToolbarLayout);
                // The outer stack holds the scrolling body above the fixed bottom toolbar.
                Content = modal;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverview Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Queues an automatic sync for the next OnAppearing and allows a new attempt. It marks the
        /// system as locally updated and saves it, so the stored record shows that changes are
        /// waiting.
        /// </summary>
        public void setAutoSyncRequest()
        {
            this.autoSyncRequestPending = true;
            this.autoSyncAttempted = false;
            systemInfo.System.Updated_Locally = true;
            Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemInfo.System);
        }

        /// <summary>
        /// Callback passed into InvokeSync. It logs every SyncResult field, refreshes the page
        /// through the model and sets the model's Title to the system name.
        /// </summary>
        public void syncFinishedAction(SyncResult syncResult)
        {
            DebugWrite.WriteLine( DBG_LEVEL.DEBUGGING, "SystemOverview:syncFinishedAction: success=" + syncResult.successful.ToString() + ", returnAfterSync=" + syncResult.returnAfterSync.ToString() + ", isAutoSync=" + syncResult.isAutoSync.ToString() + ", systemDeleted=" + syncResult.systemDeleted.ToString() + ", firstPullOfSystemAlreadyKnownToEnlighten=" + syncResult.firstPullOfSystemAlreadyKnownToEnlighten.ToString() );
            this.systemOverviewModel.systemOverviewView.refreshPage();
            this.systemOverviewModel.Title = this.systemOverviewModel.systemInfo.System.SystemName;
        }

        /// <summary>
        /// Returns 0 in every case; the real outcome arrives through invokeSyncTask and
        /// syncFinishedAction, which are each completed or called once. A system with a nonzero
        /// EnlightenSystemId whose Last_Push_to_Enlighten still equals the fixed DateTime below is
        /// flagged firstPullOfSystemAlreadyKnownToEnlighten.
        /// </summary>
        public async Task<int> InvokeSync(  TaskCompletionSource<SyncResult> invokeSyncTask, Action<SyncResult> syncFinishedAction, bool isAutoSync, bool returnAfterSync )
        {
            SyncResult syncResult = new SyncResult();
            syncResult.successful = false;
            syncResult.systemDeleted = false;
            syncResult.returnAfterSync = returnAfterSync;
            syncResult.isAutoSync = isAutoSync;
            syncResult.firstPullOfSystemAlreadyKnownToEnlighten = false;
            if(( this.systemInfo.System.EnlightenSystemId != 0 ) && ( this.systemInfo.System.Last_Push_to_Enlighten.Equals( new DateTime( 1970, 1, 1 ) ) == true ))
            {
                syncResult.firstPullOfSystemAlreadyKnownToEnlighten = true;
            }

            // Re-entry guard. A second call while one is running reports the default unsuccessful
            // result at once. It leaves the flag set, because the first call is still running and
            // clears it when it finishes.
            if (this.preventDoubleSync == true)
            {
                if (syncFinishedAction != null)    // Closure variable - note: check for null to avoid crash
                {
                    syncFinishedAction(syncResult);
                }

                invokeSyncTask.SetResult(syncResult);   //async return result
                return 0;
            }
            this.preventDoubleSync = true;

            // When the model already has a sync in progress, every check is skipped and the
            // unsuccessful default result is reported below.
            if (this.systemOverviewModel.isSyncInProgress == false)
            {
                bool proceedWithSync = true;
                bool popNow = false;
                popNow = false;
                proceedWithSync = true;
                // ReachableView - to inform the user that they need connection to PC (ethernet, WiFi or Mobile) check for this,
                // to Enlighten and check for remote access
                var enlightenStatus = EnlightenStatus.Unavailable;

                // Only an automatic sync of a system flagged as a first pull asks for the AutoSync
                // availability check. Every other call uses the Generic check.
                if ((isAutoSync == true) && (syncResult.firstPullOfSystemAlreadyKnownToEnlighten == true))
                {
                    enlightenStatus = await Utility.CheckEnlightenAvailable(true, EnlightenStatusType.AutoSync);
                }
                else
                {
                    enlightenStatus = await Utility.CheckEnlightenAvailable(true, EnlightenStatusType.Generic);
                }

                // Unavailable stops the sync. For an automatic first pull it also pops this page.
                // Continue stops without popping. Any other status lets the sync proceed.
                if (enlightenStatus == EnlightenStatus.Unavailable)
                {
                    proceedWithSync = false;
                    if( (isAutoSync == true) && (syncResult.firstPullOfSystemAlreadyKnownToEnlighten == true))
                    {
                        popNow = true;
                    }
                }
                else if (enlightenStatus == EnlightenStatus.Continue)
                {
                    proceedWithSync = false;
                    popNow = false;
                }

                //
                // Check for the proper number of scanned devices vs. the number expected
                // If there are less than the number expected, inform the user and give them
                // the chance to correct the count.
                // 
                if (proceedWithSync == true)
                {
                    // The device-count check applies only to manual syncs, and only when at least
                    // one PCU has been scanned. For example, 20 expected and 18 scanned shows the
                    // plural alert with those two numbers filled in; 1 scanned uses the singular
                    // text.
                    if( isAutoSync == false )
                    { 
                        int numScannedPcus = JalnevelSystem.ScannedPcuCountForSystem(this.systemInfo.System.SystemId);
                        if (( numScannedPcus != 0) && (systemInfo.System.Expected_PCU_Count > numScannedPcus))
                        {
                            Dictionary<string,string> replaceStrings = new Dictionary<string, string>();
                            replaceStrings.Add("%{numberExpected}", systemInfo.System.Expected_PCU_Count.ToString());
                            replaceStrings.Add("%{numberScanned}", numScannedPcus.ToString() );
                            string scanCountMisMatchAlertId = "ExpectedCountNotScannedCountSingular";
                            if (numScannedPcus != 1)
                            {
                                scanCountMisMatchAlertId = "ExpectedCountNotScannedCountPlural";
                            }
                            var userAnswer1 = -1;
                            // Android shows the custom alert variant; every other platform uses
                            // the standard alert. Both receive the same id and replacement
                            // strings.
                            if (Device.RuntimePlatform == "Android")
                            {
                                userAnswer1 = await ToolkitAlerts.DisplayCustomAlertWithIdAsync(scanCountMisMatchAlertId, replaceStrings);
                            }
                            else
                            {
                                userAnswer1 = await ToolkitAlerts.DisplayAlertWithIdAsync(scanCountMisMatchAlertId, replaceStrings);
                            }

                            // Answer 0 stops the sync and 1 continues despite the mismatch. Any
                            // other value opens SetModuleCountView modally and stops this sync;
                            // OnCountSet then stores the new expected count.
                            if (userAnswer1 == 0)
                            {
                                proceedWithSync = false;
                            }
                            else if (userAnswer1 != 1)
                            {   // allow count to be fixed
                                NavigationPage setModuleCountPage = new NavigationPage(new SetModuleCountView(null, 
                                                                                                              systemInfo.System.SystemId,
                                                                                                              numScannedPcus,
                                                                                                              new Action<int>(this.OnCountSet),
                                                                                                              new Action<int>(this.OnCancel),
                                                                                                              this));
                                setModuleCountPage.BarBackgroundColor = Color.Black;
                                setModuleCountPage.BarTextColor = Color.White;

                                await this.Navigation.PushModalAsync(setModuleCountPage);
                                proceedWithSync = false;
                            }
                        }
                    }
                }

                if( proceedWithSync == true )
                {
                    // The model returns true when it warned about unassigned arrays. In that case
                    // the sync stops.
                    bool result = this.systemOverviewModel.warnIfUnassignedArraysExistUsePrefix("OnSync");
                    proceedWithSync = !result;
                }

                if( (proceedWithSync == true) && this.systemInfo.System.Is_a_CE_System )
                {
                    // CE systems need an extra acknowledgement, and its result decides whether the
                    // sync goes ahead.
                    proceedWithSync = await Utility.HandleCheckForCEAcknowledgement();
                }

                //
                // Proceed with sync
                //
                if ( proceedWithSync == true )
                {
                    // The sync page is shown modally and completes its own completion source.
                    // Waiting on it lets the steps below run after the sync page is done.
                    TaskCompletionSource<SyncResult> syncFromEnlightenViewTask = new TaskCompletionSource<SyncResult>();
                    SyncFromEnlightenView syncPage = new SyncFromEnlightenView( this.systemInfo.System.SystemId, syncFromEnlightenViewTask, true, returnAfterSync, this.systemOverviewModel );
                    NavigationPage syncNavigationPage = new NavigationPage( syncPage );
                    syncNavigationPage.BarBackgroundColor = Color.Black;
                    syncNavigationPage.BarTextColor = Color.White;
                    await this.Navigation.PushModalAsync(syncNavigationPage);
                    
                    // to avoid duplication of code, waiting till the 'Sync' is complete and then refershing this page
                    await syncFromEnlightenViewTask.Task;
                    this.checkForChanges = syncPage.userEnteredEnlightenView;
                    // The system is looked up again, because a sync can remove it. A missing
                    // record is reported as unsuccessful with systemDeleted set, and the page's
                    // own success value is ignored.
                    if( Configuration.Instance.JalnevelDatabase.GetSystemById( this.systemOverviewModel.systemInfo.System.SystemId ) != null )
                    {
                        syncResult.successful = syncFromEnlightenViewTask.Task.Result.successful;
                    }
                    else
                    {
                        syncResult.successful = false;
                        syncResult.systemDeleted = true;
                    }
                }
                else if( popNow == true )
                {
                    // Reached only when an automatic first-pull sync found the service
                    // unavailable. This page is popped.
                    await this.Navigation.PopAsync();
                }
            }

            this.preventDoubleSync = false;    // Allow Sync

            // The completion source is completed only if the re-entry path has not already done
            // it. The callback runs before SetResult, the same order as that path.
            if( invokeSyncTask.Task.IsCompleted == false )
            {
                if (syncFinishedAction != null)    // Closure variable - note: check for null to avoid crash
                {
                    syncFinishedAction(syncResult);
                }

                invokeSyncTask.SetResult(syncResult);   //async return result
            }
            
            return 0;                       // Ignored
        }

        // called when the expected module count is set
        private void OnCountSet(int targetModuleCount)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnCountSet = " + targetModuleCount.ToString());
            this.systemInfo.System.Expected_PCU_Count = targetModuleCount;
            systemOverviewModel.UpdateSytemDetails();
        }

        // called when setting the expected module count is cancelled
        private void OnCancel(int dummy)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OnCancel");
        }

        /// <summary>
        /// Runs every time the page shows. After the first time it only refreshes, unless
        /// setAutoSyncRequest queued a sync. The full path re-reads the system, may run one
        /// automatic sync and then attaches any pending addEnvoy.
        /// </summary>
        protected async override void OnAppearing()
        {

            DebugWrite.WriteLine(DBG_LEVEL.LOW, "SystemOverview.OnAppearing() called ");

            base.OnAppearing();

            // Clears the tap guard so that coming back from a pushed page allows taps again.
            this.busySelectingItem = false;

            // reset this flag, that's used to prevent an inadvertent double sync
            // in general this variable is reset when the page is displayed
            this.preventDoubleSync = false;

            // The short path for later appearances: refresh and stop, skipping the auto sync,
            // envoy association and analytics below.
            if ((this.onWayIn == false) && (this.autoSyncRequestPending == false))
            {
                refreshPage();
                return;
            }
            this.onWayIn = false;

            //
            // Get our system relative to database id
            //
            JalnevelSystem system = Configuration.Instance.JalnevelDatabase.GetSystemById(this.jalnevelSystemId);
            // If the system has gone from the database, the page waits half a second and pops
            // itself.
            if (system == null)
            {
                await Task.Delay(500);  // wait a smidgen for the screen to update
                await this.Navigation.PopAsync();
            }
            else
            {
                refreshPage();
                
                bool autoSyncRequest = false;
                // An automatic sync runs for a first-pull system or a queued request, and only
                // while autoSyncAttempted is false. A queued request also sets returnAfterSync.
                if ( (( system.EnlightenSystemId != 0 ) && ( system.Last_Push_to_Enlighten.Equals( new DateTime( 1970, 1, 1 ) ) == true ))
                     || (autoSyncRequestPending == true) )
                {
                    autoSyncRequest = true;
                }

                if ((autoSyncRequest == true) && (autoSyncAttempted == false))
                {
                    bool returnAfterSync = autoSyncRequestPending;
                    // Both flags change before the sync starts, so an appearance during the sync
                    // cannot start a second automatic sync.
                    this.autoSyncRequestPending = false;
                    this.autoSyncAttempted = true;
                    TaskCompletionSource<SyncResult> invokeSyncTask = new TaskCompletionSource<SyncResult>();
                    await InvokeSync(invokeSyncTask, syncFinishedAction, autoSyncRequest, returnAfterSync);
                    await invokeSyncTask.Task;
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "System overview - auto sync onAppearing - Sync returned");
                    // The system is re-read after the sync. If it was deleted, the method returns
                    // before the envoy association and analytics steps.
                    this.systemInfo.System = Configuration.Instance.JalnevelDatabase.GetSystemById(systemInfo.System.SystemId);
                    if (this.systemInfo.System == null)
                    {
                        return;
                    }
                }
                    
                //
                // Associate this envoy with the system if needed
                //
                if( this.addEnvoy != null )
                {
                    // The pending envoy is attached only when Utility.OkToAddEnvoyToSystem allows
                    // it. Otherwise this page is popped.
                    bool isSyncRequest = true;
                    if (await Utility.OkToAddEnvoyToSystem(this.systemInfo.System, this.addEnvoy, isSyncRequest) == true) 
                    {
                        // Detach unassigned devices from this envoy and delete prescanned but never assigned devices from this envoy
                        this.addEnvoy.UnassociateEnvoy();

                        // Associate the envoy with this system
                        this.addEnvoy.SystemId = this.systemInfo.System.SystemId;
                        // The envoy is saved with its new SystemId before its unassigned inverters
                        // and prescanned batteries are moved to the system.
                        Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(this.addEnvoy);

                        // Associate unassigned devices from this envoy
                        this.addEnvoy.AssociateUnassignedInvertersFromEnvoyToSystem();

                        // Get battery and battery array configuration from this envoy
                        this.systemInfo.System.Expected_ACB_Count = this.addEnvoy.CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(this.systemInfo.System);

                        // change Updated_Locally to true, to indicate we need to sync to enlighten or else
                        // because the two envoys will be differerently associated, this will 'hide' the fact
                        // that the envoys are associated now
                        this.systemInfo.System.Updated_Locally = true; // so that we can sync envoys to system on cloud
                        Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(this.systemInfo.System);

                        //
                        // Check to see if this the first envoy to be added to this system and we had existing
                        // arrays that we did not know the envoy they belonged to.

                        if (this.systemInfo.Envoys.Count == 0)
                        {
                            foreach (JalnevelArray thisArray in this.systemInfo.Arrays)
                            {
                                thisArray.EnvoyId = Configuration.Instance.JalnevelDatabase.GetEnvoyIdBySerialNumber(this.addEnvoy.Serial_Number);
                                Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(thisArray);
                            }
                        }

                        // Cleared so that the association runs only once for this page.
                        this.addEnvoy = null;
                        refreshPage();
                    }
                    else
                    {
                        await this.Navigation.PopAsync();
                    }
                }
            }

            // Set the analytics fields for this system.
            DependencyService.Get<IAnalyticsService>().setSystemId(systemInfo.System.EnlightenSystemId.ToString());
            // Not reached on the short path, because that path returns earlier.
            DependencyService.Get<IAnalyticsService>().setSystemName(systemInfo.System.SystemName);

        }


        // To be called every time the operating state changes for this SytemOverview
        public async void refreshPage()
        {
            this.systemOverviewModel.Refresh = false;

            systemOverviewModel.UpdateSytemDetails();

            updateRmaIndication();

            // Title comes from the model's system record.
            Title = this.systemOverviewModel.systemInfo.System.SystemName;
            SetListViewHeight();

            if ( Configuration.Instance.GetAcbSupported() )
            {
                if (systemInfo.System.Expected_ACB_Count > 0)
                {
                    this.addAcbButton.IsVisible = false;
                }
                else
                {
                    this.addAcbButton.IsVisible = true;
                }
            }


            // User Experience feature for connection preview
            if ((Configuration.Instance.IsNetworkAvailable() &&
                 Configuration.Instance.IsWorkingWithEnlighten() &&
                 ( (Configuration.Instance.IsConnectedViaAPMode() == false) && (this.checkForChanges == true) )) )
            {
                // The flag is cleared before the await, so a refresh that arrives while
                // SequenceDiagram runs does not start a second one.
                this.checkForChanges = false;
                await systemOverviewModel.SequenceDiagram();
            }
        }

        private void updateRmaIndication()
        {
            // A system with no EnlightenSystemId (0 or less), or with the RMA feature disabled,
            // gets an empty, hidden banner.
            if ((this.systemInfo.System.EnlightenSystemId <= 0) || (Configuration.Instance.GetAcmRmaEnabled() == false))
            {
                this.replacementsLayout.IsVisible = false;
                this.replacementsLayout.Children.Clear();
                return;
            }

            RmaList rmaList = new RmaList();
            rmaList.GetAcmRmasFromDbForEnlightenId(this.systemInfo.System.EnlightenSystemId);
            // Counts individual replacement devices, not RMA groups. Ready, waiting and failed
            // groups each add the size of their rmas list, and null lists count as 0. For example,
            // one ready group of 2 and one failed group of 1 give 3.
            int numRmaDevices = 0;

            if (rmaList.readyAcmRmas != null)
            {
                foreach (AcmRma acmRma in rmaList.readyAcmRmas)
                {
                    if (acmRma.rmas != null)
                    {
                        numRmaDevices = numRmaDevices + acmRma.rmas.Count;
                    }
                }
            }

            if (rmaList.waitingAcmRmas != null)
            {
                foreach (AcmRma acmRma in rmaList.waitingAcmRmas)
                {
                    if (acmRma.rmas != null)
                    {
                        numRmaDevices = numRmaDevices + acmRma.rmas.Count;
                    }
                }
            }

            if (rmaList.failedAcmRmas != null)
            {
                foreach (AcmRma acmRma in rmaList.failedAcmRmas)
                {
                    if (acmRma.rmas != null)
                    {
                        numRmaDevices = numRmaDevices + acmRma.rmas.Count;
                    }
                }
            }

            // Bad RMAs count only when ShowBadRmas is on.
            if ((Configuration.Instance.ShowBadRmas() == true) && (rmaList.badRmas != null))
            {
                numRmaDevices = numRmaDevices + rmaList.badRmas.Count;
            }

            if (numRmaDevices == 0)
            {
                this.replacementsLayout.IsVisible = false;
                this.replacementsLayout.Children.Clear();
                return;
            }

            // A total of exactly 1 picks the singular text and larger totals the plural.
            // %{deviceCount} is replaced by the number, so 3 yields the plural text with 3 filled
            // in.
            string textKey = "AuthorizedReplacementSingular";
            if (numRmaDevices > 1)
            {
                textKey = "AuthorizedReplacementPlural";
            }
            string text = JalnevelLocalization.GetLocalizedString(textKey).Replace("%{deviceCount}", numRmaDevices.ToString());

            // Children are cleared before new ones are added, so repeated refreshes do not stack
            // duplicate banners.
            replacementsLayout.Children.Clear();
            replacementsLayout.IsVisible = true;

            // The banner is rebuilt from scratch: an orange warning block, the count text and a
            // right arrow, in that order.
            var replacementIconLayout = new StackLayout
            {
                HeightRequest = 45,
                WidthRequest = 45,
                BackgroundColor = Color.FromHex(ColorCodes.ALERT_ORANGE),
            };

            var replacementIcon = new Image
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Source = "warning_sign",
                HeightRequest = 20,
                StyleId = "ReplacmentsIcon",
            };
            replacementIconLayout.Children.Add(replacementIcon);

            var replacementsLabel = new Label {
                Text = text,
                TextColor = Color.Black,
                HeightRequest = 45,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                StyleId = "Envoys_Heading",
            };

            var disclosureArrow = new Image
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Source = "arrow_right_dark.png",
                WidthRequest = 10,
                StyleId = "ReplacmentsDisclosureArrow",
            };

            var disclosureArrowIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, 10, 0),
            };
            disclosureArrowIconLayout.Children.Add(disclosureArrow);

            this.replacementsLayout.Children.Add(replacementIconLayout);
            this.replacementsLayout.Children.Add(replacementsLabel);
            this.replacementsLayout.Children.Add(disclosureArrowIconLayout);

        }

        public void SetStreet2Visibility()
        {
            // Street 2 is hidden when it is null or empty, so the layout does not keep a blank
            // line.
            if( string.IsNullOrEmpty( systemInfo.System.Street_2 ) == true )
            {
                this.addressStreet2Label.IsVisible = false;
            }
            else
            {
                this.addressStreet2Label.IsVisible = true;
            }
        }

        public void UpdateAddArrayInstructionsLayoutVisibility()
        {
            // The instructions show only when the system has no arrays and an envoy of this system
            // still has unassigned inverters. Both values come from state already loaded or
            // queried by jalnevelSystemId.
            if( (this.arrays.Count == 0) && (JalnevelDeviceUnassigned.SystemHasEnvoyWithUnassignedInverters(this.jalnevelSystemId) == true) )
            {
                this.addArrayInstructionsLayout.IsVisible = true;
            }
            else
            {
                this.addArrayInstructionsLayout.IsVisible = false;
            }
        }

        public void UpdateSystemMoreInfoIcon()
        {
            // The info icon turns orange when the system reports that it needs syncing and dark
            // otherwise. Its StyleId changes with it.
            if( this.systemInfo.System.systemNeedsSyncing() == true )
            {
                this.systemMoreInfoIcon.Source = "info_btn_sqr_orange.png";
                this.systemMoreInfoIcon.StyleId = "systemInfoImageOrange";
            }
            else 
            {
                this.systemMoreInfoIcon.Source = "info_btn_sqr_dark.png";
                this.systemMoreInfoIcon.StyleId = "systemInfoImageDark";
            }
        }

        /// <summary>
        /// Answers 1 and -1 open AddArrayView; any other answer does nothing. Exceptions are only
        /// logged.
        /// </summary>
        private async void HandleEmptyArray(int answer)
        {
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleEmptyArray got called ");
                if (answer == 1 || answer == -1)
                {
                    await this.Navigation.PushAsync(new AddArrayView(string.Empty, null, false, systemOverviewModel, this, null, null));
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "NodeView HandleEmptyArray Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Adds top and right padding to the given layout on Android only; other platforms keep
        /// their padding.
        /// </summary>
        private void SetUIAlignments(StackLayout StackLayout)
        {
            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    StackLayout.Padding = new Thickness( 0, 20, 5, 0 );
                }
            }

            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverview SetUIAlignments Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// A tappable toolbar tile with an image over a text label. The handlers attach gesture
        /// recognizers to the tile itself.
        /// </summary>
        public class ToolbarButton : ContentView
        {
            public ImageSource imageSource;
            public Image image;
            public string text;
            public Label label;

            public ToolbarButton(string buttonText, string imageFilename)
            {

                var toolbarItemlayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical
                };
                // Each image asks for screenWidth / 3.8, so three tiles fit across one row. For
                // example, a screenWidth of 380 gives 100 per image.
                this.image = new Image
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = Configuration.Instance.screenWidth / 3.8,
                    HeightRequest = 50,
                    Source = ImageSource.FromFile(imageFilename)
                };

                this.label = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    TextColor = Color.White,
                    Text = buttonText
                };

                toolbarItemlayout.Children.Add(image);
                toolbarItemlayout.Children.Add(label);

                this.HorizontalOptions = LayoutOptions.FillAndExpand;
                this.BackgroundColor = Color.FromHex( ColorCodes.BACKGROUND );
                this.Padding = new Thickness( 0, 10, 0, 5 );
                Content = toolbarItemlayout;
            }
        }

        /// <summary>
        /// Ignores its argument and completes at once without doing anything.
        /// </summary>
        public async Task DonePop(object popToView)
        {
            await Task.FromResult(0);
        }

        /// <summary>
        /// Re-reads the system from the database, replaces systemInfo, envoys and arrays, and sizes
        /// each list to its rows, so the outer scroll view scrolls instead of the lists. Exceptions
        /// are only logged, so a failure can leave some lists at their old heights.
        /// </summary>
        public void SetListViewHeight()
        {
            try
            {
                this.systemOverviewModel.systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(this.jalnevelSystemId);
                this.envoys = this.systemOverviewModel.systemInfo.Envoys;
                this.arrays = this.systemOverviewModel.systemInfo.Arrays;
                // The page and the model end up pointing at the same freshly read
                // SystemInformation.
                this.systemInfo = this.systemOverviewModel.systemInfo;

                // In case the number of arrays changed on the system, adjust the height of the array list
                var numArrays = this.arrays.Count();
                int numOfflineEnvoys = 0;
                int numOnlineEnvoys = 0;
                // An envoy with report data uses the taller 91-unit cell; one without uses 40. For
                // example, 1 online and 2 offline envoys give 91 + 80 = 171.
                foreach (JalnevelEnvoy envoy in this.envoys)
                {
                    if (envoy.HaveReportData == true)
                    {
                        numOnlineEnvoys = numOnlineEnvoys + 1;
                    }
                    else
                    {
                        numOfflineEnvoys = numOfflineEnvoys + 1;
                    }
                }
                envoyListView.HeightRequest = numOfflineEnvoys * 40 + numOnlineEnvoys * 91;
                // Array, ACB and NSR rows are each 44 units, so 3 arrays ask for 132.
                arrayList.HeightRequest = numArrays * 44;
                // acbList exists only when ACB support is on, so it is sized only then.
                if( Configuration.Instance.GetAcbSupported() )
                {
                    acbList.HeightRequest = this.systemOverviewModel.AcbArrayList.Count * 44;
                }
                nsrList.HeightRequest = this.systemOverviewModel.NsrArrayList.Count * 44;

                // Runs after the re-read so that the bound labels show the new record, and the
                // info icon is updated from it right after.
                systemOverviewModel.UpdateSytemDetails();

                this.UpdateSystemMoreInfoIcon();
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverview SetListViewHeight Exception message = " + e.Message);
            }
        }
    }
}
