using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Hosts the gateway web view as the detail page and a SlideoutMenuPage as the master; the menu
    /// reaches back into this page's envoyWebView, so it must be set before the menu is built.
    /// </summary>
    public class EnvoyWebMasterView : MasterDetailPage
    {
        public EnvoyWebView envoyWebView;
        
        public EnvoyWebMasterView(JalnevelEnvoy selectedEnvoy, int inverterCount, int batteryCount, int nsrCount, JalnevelSystem accessedThroughSystem, ViewModels.BaseViewModel parentViewModel, object popToView)
        {
            this.IsPresentedChanged += setMenu;
            EnvoyWebView webView = new EnvoyWebView(selectedEnvoy, inverterCount, batteryCount, nsrCount, accessedThroughSystem, this);
            // On iOS the web view is wrapped in its own black navigation bar and the outer bar is
            // hidden; on Android the outer bar shows the web view's title with no back button.
            if (Device.RuntimePlatform == Device.iOS)
            {
                NavigationPage.SetHasNavigationBar(this, false);
                NavigationPage navigationPage = new NavigationPage(webView);
                navigationPage.BarBackgroundColor = Color.Black;
                navigationPage.BarTextColor = Color.White;
                this.Detail = navigationPage;
            }
            else
            {
                // API level 21 is Android 5.0; older versions show an app icon in the action bar,
                // while newer ones use a spacer image.
#if MONOANDROID
                if ((int)global::Android.OS.Build.VERSION.SdkInt < 21)
                {
                    NavigationPage.SetTitleIcon(this, "actionbaricon.png");
                }
                else
                {
                    NavigationPage.SetTitleIcon(this, "spacer.png");
                }
#endif
                Title = webView.Title;
                NavigationPage.SetHasNavigationBar(this, true);
                NavigationPage.SetHasBackButton(this, false);
                this.Detail = webView;
            }

            this.StyleId = "WebMenuPage";
            
            NavigationPage.SetBackButtonTitle(webView, JalnevelLocalization.GetLocalizedString("Back"));

            this.envoyWebView = webView;
            Master = new SlideoutMenuPage(this);
        }

        /// <summary>
        /// Keeps the help video from being offered again each time this page reappears while the
        /// help is still unacknowledged.
        /// </summary>
        private bool shownHelpOnce = false;
        protected async override void OnAppearing()
        {
            // The video is offered only while the user has not acknowledged the gateway help, and
            // at most once per page instance.
            if (!shownHelpOnce && !Configuration.Instance.HasAcknowledgedConfigEnvoyHelp())
            {
                // The video is chosen by whether the gateway has internal meters and by its
                // software version.
                VideoRequestInfo reportVideoInformation = VideoHelpDownload.VideoGetSpecificVideoById("installer_toolkit", true, this.envoyWebView.SelectedEnvoy.hasInternalMeters, true, this.envoyWebView.SelectedEnvoy.GetSoftwareVersion());
                // shownHelpOnce is set only after a successful lookup, so a failed lookup is tried
                // again on the next appearance.
                if (reportVideoInformation.requestSuccessful)
                {
                    shownHelpOnce = true;
                    await envoyWebView.VideoHelp(reportVideoInformation);
                }
            }

            base.OnAppearing();
        }

        public void setMenu(object sender, EventArgs e)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Set Menu");

        }

        /// <summary>
        /// Cell for one menu entry: a 30 by 30 icon followed by its name, bound to MenuItem's
        /// imageSource and name.
        /// </summary>
        public class SlideoutMenuCell : ViewCell
        {
            public SlideoutMenuCell()
            {
                var image = new Image { HeightRequest = 30, WidthRequest = 30 };
                image.SetBinding(Image.SourceProperty, "imageSource");
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(10, 0)
                };

                var label = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "slideout_menu_label"
                };
                label.SetBinding(Label.TextProperty, "name");

                stack.Children.Add(image);
                stack.Children.Add(label);

                View = stack;
            }
        }

        /// <summary>
        /// Menu entry; the menu handler chooses the action by id, so ids must match the strings
        /// compared there.
        /// </summary>
        public class MenuItem
        {
            public string name { get; private set; }
            public string id { get; private set; }

            public ImageSource imageSource { get; private set; }

            public MenuItem(string name, string id, string imageFile)
            {
                this.name = name;
                this.id = id;
                this.imageSource = ImageSource.FromFile(imageFile);
            }
        }

        public class SlideoutMenuPage : ContentPage
        {
            public MenuItem help;
            public MenuItem viewReport;
            public MenuItem videoLibrary;
            public MenuItem disconnect;

            List<MenuItem> _menuItems;
            /// <summary>
            /// The setter raises a change only when a different list is assigned; adding items to
            /// the list raises nothing.
            /// </summary>
            public List<MenuItem> menuItems
            {
                get { return _menuItems; }
                private set
                {
                    if (Equals(_menuItems, value))
                        return;
                    _menuItems = value;
                    OnPropertyChanged(nameof(menuItems));
                }
            }

            public ListView listView;

            public SlideoutMenuPage(EnvoyWebMasterView envoyWebMasterView)
            {
                Title = "MENU";
                Icon = "slideout.png";
                help = new MenuItem(JalnevelLocalization.GetLocalizedString("Help"), "help", "help.png");
                videoLibrary =   new MenuItem(JalnevelLocalization.GetLocalizedString("VideoLibrary"), "videoLibrary", "toolkit_btn_menu_video.png");
                viewReport = new MenuItem(JalnevelLocalization.GetLocalizedString("ViewReport"), "report", "report.png");
                disconnect = new MenuItem(JalnevelLocalization.GetLocalizedString("Disconnect"), "disconnect", "disconnect.png");

                // The backing field is set directly, so no change is raised while the list is
                // being filled.
                _menuItems = new List<MenuItem>();
                menuItems.Add(disconnect);
                menuItems.Add(viewReport);

                // The video library entry is offered only for these five device locales; help is
                // always added last.
                if(Configuration.Instance.deviceLocaleCode.Equals("en") ||
                    Configuration.Instance.deviceLocaleCode.Equals("es") ||
                    Configuration.Instance.deviceLocaleCode.Equals("de") ||
                    Configuration.Instance.deviceLocaleCode.Equals("nl") ||
                    Configuration.Instance.deviceLocaleCode.Equals("fr"))
                {
                    menuItems.Add(videoLibrary);
                }

                menuItems.Add(help);

                listView = new ListView
                {
                    BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_BACKGROUND),
                    ItemsSource = menuItems
                };
                DataTemplate cellTemplate = new DataTemplate(typeof(SlideoutMenuCell));
                listView.ItemTemplate = cellTemplate;

                // Clearing SelectedItem first lets the same entry be tapped again, and it raises
                // ItemSelected with a null item, which the null check ignores.
                listView.ItemSelected += async (listSender, args) =>
                {
                    if (args.SelectedItem != null)
                    {
                        listView.SelectedItem = null;
                        envoyWebMasterView.IsPresented = false;
                        // The half-second wait lets the menu finish sliding closed before an alert
                        // or a pushed page appears on top of it.
                        await Task.Delay(500);
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, ((MenuItem)args.SelectedItem).name);
                        // Once the web view reports pageDone, every menu choice is ignored.
                        if (!envoyWebMasterView.envoyWebView.pageDone)
                        {
                            if (((MenuItem)args.SelectedItem).id == "disconnect")
                            {
                                bool doDisconnect = true;
                                // When no report can be generated, the user is warned first;
                                // choosing the option at index 0 cancels the disconnect.
                                if (!envoyWebMasterView.envoyWebView.reportCanBeGenerated)
                                {
                                    if (await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyMobileReportUnavailable") == 0)
                                    {
                                        doDisconnect = false;
                                    }
                                }

                                if (doDisconnect)
                                {
                                    await envoyWebMasterView.envoyWebView.HandleDisconnect(DisconnectCode.MenuDisconnectButton);
                                }
                            }
                            else if (((MenuItem)args.SelectedItem).id == "report")
                            {
                                Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setEnvoySN(envoyWebMasterView.envoyWebView.SelectedEnvoy.Serial_Number);
                                Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setEvent("Envoy_Report", "Viewed", "Connected", null);
                                // The report fetch is started here and ViewReport is then awaited;
                                // passing false is kept as is.
                                envoyWebMasterView.envoyWebView.initiateGetReport();
                                await envoyWebMasterView.envoyWebView.ViewReport(false);
                            }
                            else if (((MenuItem)args.SelectedItem).id == "videoLibrary")
                            {
                                // The server is checked for video updates before the library
                                // opens, so the page lists whatever this check finds.
                                await VideoHelpDownload.Instance.CheckServerForVideoHelpDownloadAsync();
                                await envoyWebMasterView.Detail.Navigation.PushAsync(new VideoLibraryPage());
                            }
                            else if (((MenuItem)args.SelectedItem).id == "help")
                            {
                                Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setEnvoySN(envoyWebMasterView.envoyWebView.SelectedEnvoy.Serial_Number);
                                Xamarin.Forms.DependencyService.Get<IAnalyticsService>().setEvent("Envoy_Web_View", "View_Help", null, null);
                                string url = "";
                                string filename = "";
                                // Help is looked up by the gateway's software version string, so
                                // each release gets its own help file; the url and the contextual
                                // help list are not used here.
                                var purpose2 = EnvoyHelpDownload.GetHelpForEnvoyRelease(envoyWebMasterView.envoyWebView.SelectedEnvoy.GetSoftwareVersion().ToString(), out url, out filename, out List<EnvoyContextualHelp> fake);
                                if (purpose2 == EnvoyHelpDownload.EnvoyHelpGetRequestStatus.Success)
                                {
                                    await envoyWebMasterView.Detail.Navigation.PushAsync(new EnvoyHelpPage(filename));
                                }
                                else if (purpose2 == EnvoyHelpDownload.EnvoyHelpGetRequestStatus.HelpExistsButIsNotDownloaded || purpose2 ==  EnvoyHelpDownload.EnvoyHelpGetRequestStatus.UnknownHaveNotContactedServer)
                                {
                                    if (await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyHelpDownload") == 0)
                                    {
                                        // Choosing to download pushes the download page and then
                                        // disconnects from the gateway with the NeedToDownload
                                        // code.
                                        await Navigation.PushAsync(new EnvoyDownloadPage(true));
                                        await envoyWebMasterView.envoyWebView.HandleDisconnect(DisconnectCode.NeedToDownload);
                                    }
                                }
                                else
                                {
                                    // Any other status means no help is available for this
                                    // release.
                                    Alerts.ToolkitAlerts.DisplayAlertWithId("EnvoyHelpUnavailable");
                                }
                            }
                        }
                    }
                };

                if (Device.RuntimePlatform == Device.iOS)
                {
                    // On iOS the menu is padded by 40 at the top and bottom, and the page
                    // background takes the same color as the list.
                    var layoutContainer = new StackLayout
                    {
                        BackgroundColor = this.BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_BACKGROUND),
                        Padding = new Thickness(0, 40)
                    };
                    layoutContainer.Children.Add(listView);
                    Content = layoutContainer;
                }
                else
                {
                    Content = listView;
                }
            }
        }
    }
}
