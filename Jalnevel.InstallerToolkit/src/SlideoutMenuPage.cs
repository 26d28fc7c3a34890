/*
 * Builds the slideout menu shown as the master of SystemListMasterPage and turns menu taps into
 * detail pages. The constructor creates each menu item once, builds the ListView and its tap
 * handler, and calls updateMenuItems, which picks the visible entries from configuration on the
 * main thread. A tap stores the item on the master page, closes the menu and calls setPage.
 * setPage matches the item's id and then calls setDetailPage, shows an alert or pushes a help
 * page. lastSelectedItem is shared between these steps so that a connect attempt without Wi-Fi can
 * put the list selection back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class SlideoutMenuPage : ContentPage
    {
        /// <summary>
        /// Each menu entry is created once in the constructor and kept in these fields, so
        /// updateMenuItems re-adds the same instances and SystemListMasterPage can compare its last
        /// tapped item to them by reference.
        /// </summary>
        public SlideoutMenuItem home;
        public SlideoutMenuItem systemListMenuItem;
        public SlideoutMenuItem swapEnvoysListMenuItem;
        public SlideoutMenuItem settings;
        public SlideoutMenuItem debugMenuItem;
        public SlideoutMenuItem helpMenuItem;
        public SlideoutMenuItem connectToEnvoy;
        public SlideoutMenuItem videoLibrary;
        List<SlideoutMenuItem> _menuItems;
        /// <summary>
        /// The setter raises the change notification only when a different list object is assigned;
        /// updateMenuItems always assigns a fresh list, so each rebuild notifies once, before any
        /// items are added to it.
        /// </summary>
        public List<SlideoutMenuItem> menuItems {

            get => _menuItems;

            private set
            {
                if (Equals(_menuItems, value))
                {
                    return;
                }
                _menuItems = value;
                OnPropertyChanged("menuItems");
            }

        }
        public ListView listView;

        public SystemsList systemList = null;
        SystemListMasterPage masterPage;
        /// <summary>
        /// Holds the item the list should show as selected; setPage restores it when the connect
        /// entry cannot open its page, so the highlight falls back to the previous entry.
        /// </summary>
        Object lastSelectedItem = null;

        public SlideoutMenuPage(SystemListMasterPage masterPage, SystemsList systemList)
        {

            this.systemList = systemList;

            this.masterPage = masterPage;
            Title = "MENU";
            Icon = "slideout.png";
            // Each item takes a localized caption, an id that setPage matches on, and an image
            // file name.
            home = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("HomeMenuItem"), "landingPage", "home.png");
            systemListMenuItem = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("SystemsMenuItem"), "systems", "systems.png");
            swapEnvoysListMenuItem = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("SwapEnvoysMenuItem"), "swapEnvoys", "toolkit_btn_menu_swap.png");
            videoLibrary = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("VideoLibrary"), "videoLibrary", "videos.png");
            connectToEnvoy = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("ConnectEnvoyMenuItem"), "connectToEnvoy", "connect.png");
            settings = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("SettingsMenuItem"), "settings", "settings.png");

            debugMenuItem = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("DebugMenuItem"), "debugMenuItem", "toolkit_btn_menu_debug.png");
            helpMenuItem = new SlideoutMenuItem(JalnevelLocalization.GetLocalizedString("Help"),"helpMenuItem", "help.png");
            lastSelectedItem = home;
            listView = new ListView() { BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_BACKGROUND) };

            // The items are added inside the main-thread callback that updateMenuItems queues;
            // home is selected to match setPage(home), which SystemListMasterPage calls right
            // after constructing this page.
            updateMenuItems();
            listView.SelectedItem = home;
            DataTemplate dt = new DataTemplate(typeof(MainSlideoutMenuCell));
            listView.ItemTemplate = dt;
            // The item is stored on the master page before IsPresented is cleared, because closing
            // the menu raises the master page's IsPresentedChanged handler, which reads
            // lastClicked for analytics.
            listView.ItemTapped += (listSender, args) =>
            {
                if (args.Item != null)
                {
                    masterPage.lastClicked = (SlideoutMenuItem)args.Item;

                    masterPage.IsPresented = false;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, ((SlideoutMenuItem)args.Item).name);
                    setPage((SlideoutMenuItem)args.Item);
                }

            };

            // On iOS the list is wrapped in a stack with 40 units of padding above and below it;
            // other platforms use the list as the content directly.
            if (Device.RuntimePlatform == "iOS")
            {
                StackLayout stackLayout = new StackLayout() { BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_BACKGROUND), Padding = new Thickness(0, 40) };
                stackLayout.Children.Add(listView);
                Content = stackLayout;
            }
            else
            {
                Content = listView;
            }
        }

        /// <summary>
        /// Rebuilds the entries on the main thread, so it can be called from any thread. Order:
        /// home, connect, systems, swap (if enabled), settings, video library (only for the five
        /// listed locale codes), help (only if a help URL exists), debug (if server control is on).
        /// Example: locale "it" with no help URL and both flags off gives four entries.
        /// </summary>
        public void updateMenuItems()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                menuItems = new List<SlideoutMenuItem> { };

                menuItems.Add(home);
                menuItems.Add(connectToEnvoy);
                menuItems.Add(systemListMenuItem);
                if (Configuration.Instance.GetShowReplaceEnvoy())
                    menuItems.Add(swapEnvoysListMenuItem);
                menuItems.Add(settings);
                if (Configuration.Instance.deviceLocaleCode.Equals("en") ||
                    Configuration.Instance.deviceLocaleCode.Equals("es") ||
                    Configuration.Instance.deviceLocaleCode.Equals("de") ||
                    Configuration.Instance.deviceLocaleCode.Equals("nl") ||
                    Configuration.Instance.deviceLocaleCode.Equals("fr"))
                {
                    menuItems.Add(videoLibrary);
                }
                if(!String.IsNullOrEmpty(AppVersionChecker.Instance.ToolkitHelpUrlForRegionLocale(null, null)))
                {
                    menuItems.Add(helpMenuItem);
                }
                if (Configuration.Instance.GetShowServerControl())
                {
                    menuItems.Add(debugMenuItem);
                }
                listView.ItemsSource = menuItems;
            });
        }

        /// <summary>
        /// Static entry point for refreshing the menu after settings change; it reaches the
        /// instance through Configuration.Instance.masterPage, which must already be set.
        /// </summary>
        static public void RefreshSlideoutMenu()
        {
            Configuration.Instance.masterPage.slideoutMenu.updateMenuItems();
        }
        /// <summary>
        /// Callback for the WiFiConnectionRequired alert: answer 1 opens the device Wi-Fi settings,
        /// 0 does nothing, and any other value is only logged.
        /// </summary>
        public void HandleShowAPModeAlert(int answer)
        {
            if (answer == 1)
            {
                DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
            }
            else if (answer != 0)
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "HandleShowAPModeAlert - unexpected answer - ", answer.ToString());
            }
        }

        /// <summary>
        /// Replaces the detail with a fresh landing view and records home as last selected, without
        /// changing the list's highlighted item.
        /// </summary>
        public void setPageToHome()
        {
            masterPage.setDetailPage(new LandingView(masterPage), ColorCodes.CONNECTTOENVOY_BACKGROUND);
            lastSelectedItem = home;
        }
        /// <summary>
        /// Selects the item first, then swaps the detail page by matching item.id; an unknown id
        /// only changes the selection. Most entries build a new page each time, while systems
        /// reuses the single SystemsList passed to the constructor, so its state persists between
        /// visits.
        /// </summary>
        public void setPage(SlideoutMenuItem item)
        {

            listView.SelectedItem = item;

            if (item.id == "landingPage")
            {
                masterPage.setDetailPage(new LandingView(masterPage), ColorCodes.CONNECTTOENVOY_BACKGROUND);
            }
            else if (item.id == "systems")
            {
                masterPage.setDetailPage(systemList);
            }
            else if (item.id == "settings")
            {
                masterPage.setDetailPage(new SettingsPage());
            }
            else if (item.id == "debugMenuItem")
            {
                masterPage.setDetailPage(new DebugView());
            }
            else if (item.id == "swapEnvoys")
            {
                masterPage.setDetailPage(new EnvoySwapPage(null, null, null));
            }
            else if (item.id == "connectToEnvoy")
            {
                try
                {
                    if (Configuration.Instance.IsWifiNetworkAvailable())
                    {
                        masterPage.setDetailPage(new ConnectToEnvoyView());
                    }
                    else
                    {
                        // Without Wi-Fi no detail page changes, so the highlight is put back on
                        // the previously selected entry.
                        listView.SelectedItem = lastSelectedItem;

                        // Runs later on the main thread. If the AP mode help was already
                        // acknowledged or the video lookup failed, an alert is shown, with the
                        // settings shortcut only where the device can open Wi-Fi settings;
                        // otherwise the help page is pushed onto the current detail's navigation
                        // stack.
                        Device.BeginInvokeOnMainThread(async () =>
                        {

                            VideoRequestInfo info = VideoHelpDownload.VideoGetSpecificVideoById("envoy_ap_mode");
                            if (Configuration.Instance.HasAcknowledgedAPModeHelp() || !info.requestSuccessful)
                            {
                                IDeviceInfo info2 = DependencyService.Get<IDeviceInfo>();
                                if (info2.canShowWifiSettings())
                                {
                                    ToolkitAlerts.DisplayAlertWithId("WiFiConnectionRequired", HandleShowAPModeAlert);
                                }
                                else
                                {
                                    ToolkitAlerts.DisplayAlertWithId("WiFiConnectionRequiredNoSettings");
                                }
                            }
                            else
                            {
                                await masterPage.Detail.Navigation.PushAsync(new ApModeHelpPage());
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteConnectToEnvoyCommand Exception message = " + e.Message);
                }
            }
            else if (item.id == "videoLibrary")
            {
                // Started with no await, so the library page opens at once while the server check
                // runs alongside it. Task.Start with an async lambda returns at the first await,
                // so the lambda logs its own exceptions.
                Task task = new Task(async () =>
                {
                    try
                    {
                        await VideoHelpDownload.Instance.CheckServerForVideoHelpDownloadAsync();
                    }
                    catch (Exception e)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CheckServerForVideoHelpDownloadAsync Exception message = " + e.Message);
                    }
                });
                
                task.Start();
                masterPage.setDetailPage(new VideoLibraryPage());
            }
            else if (item.id == "helpMenuItem")
            {
                // The URL is read again rather than relying on the check in updateMenuItems; the
                // help page opens only when the connection is not in AP mode and a network is
                // available.
                string helpUrl = AppVersionChecker.Instance.ToolkitHelpUrlForRegionLocale(null, null);
                if (!String.IsNullOrEmpty(helpUrl))
                {
                    if (!Configuration.Instance.IsConnectedViaAPMode() && Configuration.Instance.IsNetworkAvailable())
                    {
                        ToolkitHelpPage helpPage = new ToolkitHelpPage(helpUrl, this);
                        masterPage.setDetailPage(helpPage);
                    }
                    else
                    {
                        ToolkitAlerts.DisplayAlertWithId("RequiresInternetConnection");
                    }
                }
                else
                {
                    ToolkitAlerts.DisplayAlertWithId("HelpUnavailable");
                }
            }

            // Records whatever ends up selected, including the previous item restored by the
            // connect branch, so a later failed connect reverts to it as well.
            lastSelectedItem = listView.SelectedItem;
        }

    }
}
