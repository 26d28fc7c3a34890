/*
 * Builds the installer toolkit's landing screen: two main action buttons, a settings and about
 * block, and title images sized from the configured screen dimensions. Each button is routed
 * through a SingleClickListener to a command on the LandingViewModel held as binding context. On
 * construction the page picks one startup prompt: a data migration alert, the login modal on first
 * launch, or an alert offering another app. Each time the page appears it either updates the
 * database version behind a modal or starts a background loop that reminds the user about pending
 * downloads, which OnDisappearing cancels.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class LandingView : BaseContentPage
    {
        Button connectToEnvoyButton;
        Button viewSystemsButton;
        StackLayout settingsAndAboutLayout;

        // Used to start/stop the background download reminder
        bool landingPageShowing = false;
        /// <summary>
        /// Reminder loop started in OnAppearing; OnDisappearing disposes and clears it.
        /// </summary>
        Task downloadAlertTask = null;
        /// <summary>
        /// Recreated on each appearance; cancelling it wakes the loop from its delay and ends it.
        /// </summary>
        CancellationTokenSource downloadAlertCancellation = null;
        /// <summary>
        /// Minimum gap in minutes between two reminders, also used to size the loop's sleep before
        /// the next check.
        /// </summary>
        const int downloadAlertFrequencyInMin = 60;

        public LandingView(SystemListMasterPage masterPage)
        {
            NavigationPage.SetHasNavigationBar(this, true);
            BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);

            // The view model gets this page's Navigation, so its commands navigate from this page;
            // the casts below rely on BindingContext staying a LandingViewModel.
            BindingContext = new LandingViewModel(Navigation, masterPage);

            Image titleImage = new Image
            {
                Source = ImageSource.FromFile("title_text.png"),
                WidthRequest = (Configuration.Instance.screenWidth * 0.5f),
                StyleId = "title_image",
            };

            Image imageLines = new Image
            {
                Source = ImageSource.FromFile("jalnevel_text.png"),
                WidthRequest = (Configuration.Instance.screenWidth * 0.5f),
                StyleId = "logo_image"
            };
            // Below 550 units of height the bottom logo is hidden, though its ContentView stays in
            // the layout.
            if (Configuration.Instance.screenHeight < 550)
            {
                imageLines.IsVisible = false;
            }
            connectToEnvoyButton = new Button {
                Text = JalnevelLocalization.GetLocalizedString("ConnectToAnEnvoyButtonText"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.LANDINGPAGE_BUTTON),
                Font = Font.SystemFontOfSize(15),
                StyleId="ConnectButton",
                BorderRadius=0,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = (Configuration.Instance.screenWidth * 0.75f)
            };
            viewSystemsButton = new Button {
                Text = JalnevelLocalization.GetLocalizedString("SystemOverview"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.LANDINGPAGE_BUTTON),
                Font = Font.SystemFontOfSize(16),
                StyleId="System Overview",
                BorderRadius=0,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = (Configuration.Instance.screenWidth * 0.75f)
            };
            settingsAndAboutLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = (Configuration.Instance.screenWidth * 0.75f),
                Spacing = 0
            };
            // The top padding of 30 separates the settings block from the two main buttons.
            settingsAndAboutLayout.Padding = new Thickness(0, 30, 0, 0);


            StackLayout topSeparator = new StackLayout
            {
                HeightRequest = 2,
                BackgroundColor = Color.FromHex(ColorCodes.LANDINGPAGE_SEPERATOR)
            };
            var settingsButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("SettingsButtonText"),
                BorderRadius=0,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Font = Font.SystemFontOfSize(15),
                StyleId="SettingsButton"
            };
            StackLayout middleSeparator = new StackLayout
            {
                HeightRequest = 2,
                BackgroundColor = Color.FromHex(ColorCodes.LANDINGPAGE_SEPERATOR)
            };
            var aboutButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("About"),
                BorderRadius=0,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Font = Font.SystemFontOfSize(15),
                StyleId="AboutButton"
            };
            StackLayout bottomSeparator = new StackLayout
            {
                HeightRequest = 2,
                BackgroundColor = Color.FromHex(ColorCodes.LANDINGPAGE_SEPERATOR)
            };

            // Each button calls OnClick on its own SingleClickListener, which wraps the matching
            // view model command.
            aboutButton.Clicked += new SingleClickListener(((LandingViewModel)BindingContext).ExecuteAboutCommand).OnClick;
            settingsButton.Clicked += new SingleClickListener(((LandingViewModel)BindingContext).ExecuteSettingsCommand).OnClick;
            connectToEnvoyButton.Clicked += new SingleClickListener(((LandingViewModel)BindingContext).ExecuteConnectToEnvoyCommand).OnClick;
            viewSystemsButton.Clicked += new SingleClickListener(((LandingViewModel)BindingContext).ExecuteSystemsListCommand).OnClick;
            // Added in this order, the children give separator, settings, separator, about,
            // separator.
            settingsAndAboutLayout.Children.Add(topSeparator);
            settingsAndAboutLayout.Children.Add(settingsButton);
            settingsAndAboutLayout.Children.Add(middleSeparator);
            settingsAndAboutLayout.Children.Add(aboutButton);
            settingsAndAboutLayout.Children.Add(bottomSeparator);
            // The two CenterAndExpand ContentViews around the title and logo share the spare
            // vertical space, keeping the buttons and settings block between them.
            StackLayout stackLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Children ={
                    new ContentView(){VerticalOptions=LayoutOptions.CenterAndExpand,HorizontalOptions=LayoutOptions.Center,Content=titleImage},
                    new StackLayout
                    {
                        Children =
                        {
                            connectToEnvoyButton,
                            viewSystemsButton
                        },
                        Spacing = 20
                    },
                    settingsAndAboutLayout,
                    new ContentView(){VerticalOptions=LayoutOptions.CenterAndExpand,HorizontalOptions=LayoutOptions.Center,Content=imageLines}
                }
            };

            Content = stackLayout;

            Configuration config = Configuration.Instance;
            Models.LoginAccount user = config.GetCurrentUser();

            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("database",Configuration.Instance.GetCurrentEnvironment().ToString());
            properties.Add("offline", (!Configuration.Instance.isLoggedIn()).ToString());

            IMigrateToSqlite3 migrate = DependencyService.Get<IMigrateToSqlite3>();

            // Only one startup prompt runs: a pending migration takes priority over first-launch
            // login, and the banner check runs only when neither applies.
            if(migrate.migrationNeeded())
            {
                // HandleMigration later receives the index of the button the user chose.
                ToolkitAlerts.DisplayAlertWithId("MigrateData", this.HandleMigration);
            }
            else if(Configuration.Instance.IsFirstLaunch())
            {
                showLogin();
            }else {
                showITK3Banner();
            }
        }
        /// <summary>
        /// Shows the banner only if at least 24 hours have passed since the stored time; for
        /// example, 23.5 hours gives no alert and 25 hours shows it. That time changes only in
        /// HandleBanner, so the banner returns on each later construction until it is answered.
        /// </summary>
        public void showITK3Banner() {

            DateTime lastShownBannerTime = Configuration.Instance.GetLastShownBannerDateTime();
            DateTime curntTime = System.DateTime.Now;

            if ((curntTime - lastShownBannerTime).TotalHours >= 24)
            {
                ToolkitAlerts.DisplayAlertWithId("DownloadITK3AppBanner", this.HandleBanner);
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Elapse banner Time - " + (curntTime - lastShownBannerTime).TotalHours.ToString());

        }
        /// <summary>
        /// Answer 0 means yes and opens the store page for ITK3_PACKAGE_NAME, but only when an
        /// IDeviceInfo implementation is registered.
        /// </summary>
        public void HandleBanner(int answer)
        {
            int YES = 0;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleBanner = " + answer.ToString());
            if (YES == answer)
            {
                IDeviceInfo device = DependencyService.Get<IDeviceInfo>();
                if (device != null)
                {
                    string appID = Configuration.ITK3_PACKAGE_NAME;
                    device.showAppstorePage(appID);
                }

            }
            // Recorded for any answer, so either choice suppresses the banner for the next 24
            // hours.
            Configuration.Instance.SetLastShownBannerDateTime(System.DateTime.Now);
            return;
        }
        /// <summary>
        /// Pushes LoginView(false) modally inside a black-barred NavigationPage; Wait blocks the
        /// caller until the push task finishes.
        /// </summary>
        public void showLogin()
        {
            var navigationPage = new NavigationPage(new LoginView(false))
            {
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White,
            };
            Navigation.PushModalAsync(navigationPage).Wait();
        }
        /// <summary>
        /// UpdateDatabaseVersion runs on the calling thread between the push and the pop, so the
        /// message view stays up for the whole update.
        /// </summary>
        public async Task HandleDatabaseUpdate()
        {
            await Navigation.PushModalAsync(new MigratingDatabaseView("updateDatabaseMessage"));
            Configuration.Instance.JalnevelDatabase.UpdateDatabaseVersion();
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Answer 0 accepts the migration; if the user declines, or migrate returns false, loggedIn
        /// stays false and the login modal follows.
        /// </summary>
        public async void HandleMigration(int answer)
		{
            bool loggedIn = false;
            if(0 == answer)
            {
                //Bring up migration modal
                await Navigation.PushModalAsync(new MigratingDatabaseView("migrateDataMessage"));

                //Migrate data to sqlite3 on a background thread
                await Task.Run(() =>
                {
                    // Runs inside Task.Run, leaving the UI thread free to show the modal; loggedIn
                    // is written there and read only after the await returns.
                    IMigrateToSqlite3 migrate = DependencyService.Get<IMigrateToSqlite3>();
                    loggedIn = migrate.migrate();
                });

                await Navigation.PopModalAsync();

            }
            // finalize is called whether or not the user accepted the migration.
            IMigrateToSqlite3 finalize = DependencyService.Get<IMigrateToSqlite3>();
            finalize.finalize();

            if(!loggedIn)
            {
                var navigationPage = new NavigationPage(new LoginView(false))
                {
                    BarBackgroundColor = Color.Black,
                    BarTextColor = Color.White,
                };
                await Navigation.PushModalAsync(navigationPage);
            }

        }

        /// <summary>
        /// landingPageShowing is set before any await, so a loop still running from an earlier
        /// appearance may alert again.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing(); 
            landingPageShowing = true;
            // While a database update is needed, this appearance starts no reminder loop.
            if (Configuration.Instance.JalnevelDatabase.DatabaseUpdateNeeded())
            {
                await HandleDatabaseUpdate();
            }          
            else 
            {
                // The loop runs until OnDisappearing cancels its token, so each appearance has
                // one loop. landingPageShowing is what keeps a hidden page from alerting.
                downloadAlertCancellation = new CancellationTokenSource();
                CancellationToken downloadAlertToken = downloadAlertCancellation.Token;
                // The loop body runs on a thread-pool task, so UI work inside it goes through
                // BeginInvokeOnMainThread.
                downloadAlertTask = new Task(async () =>
                {
                    // Set when an alert is queued and cleared once the user answers, so a second
                    // reminder never stacks on an open one.
                    bool preventOverlappingAlerts = false;
                    while (!downloadAlertToken.IsCancellationRequested)
                    { // stopped by OnDisappearing through the cancellation token
                        bool profileDownloadPending = await EnvoyDownloadPage.IsProfileDownloadPendingButAutoPrevented();
                        bool softwareDownloadPending = await EnvoyDownloadPage.IsSoftwareDownloadPendingButAutoPrevented();
                        DateTime now = DateTime.Now;
                        TimeSpan sinceProfileDownloadWarning = now - Configuration.Instance.GetLastProfileDownloadWarning();
                        TimeSpan sinceSoftwareDownloadWarning = now - Configuration.Instance.GetLastEnvoyDownloadWarning();
                        TimeSpan sinceLastDownloadWarning;
                        // With both downloads pending, the larger elapsed time wins: profile 90
                        // min and software 30 min gives 90, so a reminder is due.
                        if (profileDownloadPending && softwareDownloadPending)
                        {
                            sinceLastDownloadWarning = sinceProfileDownloadWarning.TotalMinutes > sinceSoftwareDownloadWarning.TotalMinutes ? sinceProfileDownloadWarning : sinceSoftwareDownloadWarning;
                        }
                        else
                        {
                            // With one download pending, only its elapsed time counts; with none,
                            // the software time is used only to size the sleep.
                            sinceLastDownloadWarning = profileDownloadPending ? sinceProfileDownloadWarning : sinceSoftwareDownloadWarning;
                        }
                        if ((profileDownloadPending || softwareDownloadPending) && landingPageShowing && !preventOverlappingAlerts
                            && !downloadAlertToken.IsCancellationRequested
                            && sinceLastDownloadWarning.TotalMinutes > downloadAlertFrequencyInMin)
                        {
                            // Timestamps are stored before the alert shows, so later checks
                            // measure from this reminder even while it is still open.
                            if (profileDownloadPending)
                            {
                                Configuration.Instance.SetLastProfileDownloadWarning(now);
                            }
                            if (softwareDownloadPending)
                            {
                                Configuration.Instance.SetLastEnvoyDownloadWarning(now);
                            }
                            preventOverlappingAlerts = true;
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // The alert runs on the main thread; answer 1 opens the download
                                // page on this page's navigation stack.
                                int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyResourcesAvailable");
                                preventOverlappingAlerts = false;
                                if (answer == 1)
                                {
                                    await Navigation.PushAsync(new EnvoyDownloadPage(fromEnvoyWebViewHelp: false));
                                }
                            });
                        }
                        // sinceLastDownloadWarning was computed before this pass stored new
                        // timestamps, so right after an alert it is still over 60 and the loop
                        // sleeps 5 minutes. The next pass sees about 5 minutes elapsed and sleeps
                        // (60 - 5) * 60000 = 3,300,000 ms, about 55 minutes.
                        int sleepTime = 5 * 60 * 1000; // by default, check again in 5 minutes
                        if (sinceLastDownloadWarning.TotalMinutes < downloadAlertFrequencyInMin)
                        {
                            sleepTime = (int)((downloadAlertFrequencyInMin - sinceLastDownloadWarning.TotalMinutes) * 60 * 1000);
                        }
                        // Cancelling the token during the delay raises TaskCanceledException,
                        // which ends the loop.
                        try { await Task.Delay(sleepTime, downloadAlertToken); }
                        catch (TaskCanceledException) { break; }
                    }
                });
                downloadAlertTask.Start();
            }
        }
        protected override void OnDisappearing()
        {
            // Cleared first so a running reminder loop stops raising alerts; the loop itself ends
            // through its cancellation token.
            landingPageShowing = false;
            // Cancelled and then nulled, so the next OnAppearing creates a fresh source instead of
            // reusing a cancelled one.
            if (downloadAlertCancellation != null)
            {
                downloadAlertCancellation.Cancel();
                downloadAlertCancellation = null;
            }
            if (downloadAlertTask != null)
            {
                // Task.Dispose throws if the task has not completed; the exception is ignored and
                // the reference dropped either way.
                try { downloadAlertTask.Dispose(); }
                catch { }
                downloadAlertTask = null;
            }
            base.OnDisappearing();
        }
    }
}
