/*
 * Runs a sync for one stored system on a modal page and reports the outcome to a caller through a
 * TaskCompletionSource. The constructor builds a spinner, a status label and three hidden buttons.
 * Each OnAppearing creates a fresh SyncFromEnlightenModel as binding context and decides whether
 * to start a Sync, whose completion callback SyncCompleted records success and has the model show
 * or hide buttons. OnDisappearing aborts the sync, and the rerunSync flag set by the webview
 * buttons restarts it on return. The caller's task completes only in finish, normally from the
 * Done button, which also pops the modal page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using System.Net.NetworkInformation;


namespace Jalnevel.InstallerToolkit
{
    public class SyncFromEnlightenView : BaseContentPage
    {
        /// <summary>
        /// SQL id of the system; each database lookup re-reads the row by this id, since the system
        /// can change or be deleted while the page is open.
        /// </summary>
        private int systemIdToSync = -1;
        public SyncFromEnlightenModel syncModel;
        public SyncResult syncResult = new SyncResult();
        private bool isSyncButtonPressed; // true if sync was initiated by a button from the systems list page
        /// <summary>
        /// Set once a sync has been started, so returning to the page does not start it again
        /// unless rerunSync is set.
        /// </summary>
        private bool syncStarted;
        private Sync sync;
        public SyncingActivity activity;
        public Label label;
        public Button openEnlightenWebviewButton;
        public Button openBatteryBuilderWebviewButton;
        public Button doneButton;
        // this flag is set in SetSyncStatus to know if user entered the enlighten view... have to determine if hitting the back button
        // took them out of the enlighten view, or if it was natural
        public bool userEnteredEnlightenView;
        private bool rerunSync;
        private bool returnAfterSync;
        /// <summary>
        /// Completed once with syncResult by finish; the caller awaits its Task to learn the
        /// outcome.
        /// </summary>
        private TaskCompletionSource<SyncResult> SyncFromEnlightenViewTask;
        /// <summary>
        /// True when the system has a non-zero EnlightenSystemId but a last push date of
        /// 1970-01-01, the value OnAppearing treats as a system never pushed; always false for CE
        /// systems. When true, SyncCompleted hides all three buttons after a successful sync.
        /// </summary>
        private bool firstPullOfSystemAlreadyKnownToEnlighten;

        public SyncFromEnlightenView(int SystemSQLId, TaskCompletionSource<SyncResult> SyncFromEnlightenViewTask, bool isSyncButtonPressed,
                                     bool returnAfterSync, SystemOverviewModel systemOverviewModel)
        {
            NavigationPage.SetHasBackButton(this, false);
            this.SyncFromEnlightenViewTask = SyncFromEnlightenViewTask;
            this.syncStarted = false;
            NavigationPage.SetHasNavigationBar(this, false);

            this.Title = JalnevelLocalization.GetLocalizedString("SyncingTitle");

            this.systemIdToSync = SystemSQLId;
            this.isSyncButtonPressed = isSyncButtonPressed;
            this.returnAfterSync = returnAfterSync;

            // if the siteid is greater than zero, then this system was at least pushed to enlighten once.
            // but, if the firstpull value is zero, then the system has been removed from enlighten and re-added at some point
            // (or just re-added).
            if( systemOverviewModel.systemInfo.System.Is_a_CE_System)
            {
                this.firstPullOfSystemAlreadyKnownToEnlighten = false;
            }
            else
            {
                this.firstPullOfSystemAlreadyKnownToEnlighten =
                    systemOverviewModel.systemInfo.System.EnlightenSystemId != 0 &&
                    systemOverviewModel.systemInfo.System.Last_Push_to_Enlighten.Equals(new DateTime(1970, 1, 1));
            }

            string btnText = "ViewActivationCheckList";
            // Stage 3 or higher switches the first button's caption; OnAppearing recomputes it
            // from the database because the stage can change between appearances.
            if (systemOverviewModel.systemInfo.System.Stage >= 3)
            {
                btnText = "ViewInEnlighten";
            }

            this.openEnlightenWebviewButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString(btnText),
                 TextColor = Color.Black,
                BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                StyleId = "EnlightenWebviewButton",
                WidthRequest = 280,
                IsVisible = false,
                IsEnabled = false,
            };

            this.openEnlightenWebviewButton.Clicked += (sender, e) =>
            {
                // After the webview is loaded, a rerun is requested only when the stored system is
                // at Stage 3 or above; a missing system or a lower stage leaves rerunSync false.
                syncModel.LoadEnlightenWebview(systemIdToSync, false);

                // the sync will rerun only if the value of Stage is 3 or more
                JalnevelSystem jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemIdToSync);
                if (jalnevelSystem != null)
                {
                    if (jalnevelSystem.Stage < 3)
                    {
                        this.rerunSync = false;
                    }
                    else
                    {
                        this.rerunSync = true;
                    }
                }
                else
                {
                    this.rerunSync = false;
                }
            };

            this.openBatteryBuilderWebviewButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("ViewACBatteryBuilder"),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
                StyleId = "BatteryBuilderWebviewButton",
                WidthRequest = 280,
                IsVisible = false,
                IsEnabled = false,
            };

            this.openBatteryBuilderWebviewButton.Clicked += (sender, e) =>
            {
                // Opening the battery builder always requests a sync rerun on the next appearance.
                syncModel.LoadEnlightenWebview(systemIdToSync, true);
                this.rerunSync = true;
            };

            this.doneButton = new Button
            {
                Text = JalnevelLocalization.GetLocalizedString("DoneButtonText"),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                StyleId = "DoneButton",
                WidthRequest = 280,
                IsVisible = false,
                IsEnabled = false,
            };

            this.doneButton.Clicked += async (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Button Pressed");
                await finish(true);             
            };

            StackLayout layout = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Padding = new Thickness(40, 80, 40, 0),
                Spacing = 30
            };

            activity = new SyncingActivity
            {
                HorizontalOptions = LayoutOptions.Center,
                StyleId = "LoadingImage",
            };

            label = new Label
            {
                TextColor = Color.White,
                FontSize = 18,
                Text = "",
                HorizontalTextAlignment = TextAlignment.Center
            };

            layout.Children.Add(activity);
            layout.Children.Add(label);
            layout.Children.Add(this.openEnlightenWebviewButton);
            layout.Children.Add(this.openBatteryBuilderWebviewButton);
            layout.Children.Add(this.doneButton);
            Content = layout;
        }

        /// <summary>
        /// Completes the caller's task at most once: the IsCompleted check avoids a second
        /// SetResult, which would throw. returnAfterSync is copied into the result just before it
        /// is published, and with doPop the modal page is popped only after the result is set.
        /// </summary>
        public async Task finish(bool doPop = false)
        {
            if (!this.SyncFromEnlightenViewTask.Task.IsCompleted)
            {
                this.syncResult.returnAfterSync = returnAfterSync;

                this.SyncFromEnlightenViewTask.SetResult(this.syncResult);
            }

            if (doPop)
            {
                await this.Navigation.PopModalAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // reset the view model status everytime we navigate to this page.
            syncModel = new SyncFromEnlightenModel(this);
            this.BindingContext = this.syncModel;

            string btnText = "ViewActivationCheckList";
            // The stored row is re-read on every appearance; if it no longer exists, no sync
            // starts and the caption keeps its default.
            JalnevelSystem jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemIdToSync);
            if (jalnevelSystem != null && (jalnevelSystem.Stage >= 3))
            {
                btnText = "ViewInEnlighten";
            }

            this.openEnlightenWebviewButton.Text = JalnevelLocalization.GetLocalizedString(btnText);

            if (jalnevelSystem != null)
            {
                bool is_a_new_system = jalnevelSystem.Last_Push_to_Enlighten.Equals(new DateTime(1970, 1, 1));
                // if sync button is pressed or this is the first time this system has been synced then do a sync
                if (isSyncButtonPressed || is_a_new_system || rerunSync)
                {
                    // Clearing the flag makes a button-initiated sync a one-time trigger, so later
                    // appearances rely on the new-system check or rerunSync.
                    isSyncButtonPressed = false;

                    sync = new Sync(syncModel);

                    // check if the sync is really started, or if it's supposed to rerun from the beginning
                    if (!syncStarted || rerunSync)
                    {
                        // Example: on the first appearance after the Sync button, syncStarted is
                        // false and the sync starts. Back from the battery builder, rerunSync is
                        // true, the sync starts again and the flag is cleared. Back from the first
                        // button on an already pushed Stage 2 system, every trigger is false and
                        // nothing restarts.
                        rerunSync = false;
                        syncStarted = true;
                        sync.InitializeSync(this.systemIdToSync, returnAfterSync);
                        sync.InitiateSync(new Action<bool>(SyncCompleted));
                    }
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Aborts the Sync whenever the page leaves the screen, including when another page
            // covers it; whether it starts again on return depends on the triggers in OnAppearing.
            if (this.sync != null)
            {
                this.sync.AbortSync();
            }
        }

        /// <summary>
        /// Handle the hardware back button
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            // don't allow the hardware back button to back out of this screen... use the done button instead
            return true;
        }

        /// <summary>
        /// Callback passed to InitiateSync. Success is forced to false when the system row is gone.
        /// It stops the spinner, shows the final image and status, and picks the buttons; it never
        /// completes the caller's task, which is left to finish.
        /// </summary>
        public void SyncCompleted(bool syncSuccessful)
        {
            //double check the system still exists, it's possible the user deleted it into the syncing screen.
            JalnevelSystem jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemIdToSync);
            if (jalnevelSystem == null)
            {
                syncSuccessful = false;
            }

            this.syncResult.successful = syncSuccessful;

            this.syncModel.StopActivityIndicator();
            this.syncModel.SetFinalSyncImage();

            if (syncSuccessful)
            {
                this.syncModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncComplete"));

                if (jalnevelSystem != null)
                {


                    // CE systems get neither link button after a successful sync, while the Done
                    // button's state is left as the model has it.
                    if (jalnevelSystem.Is_a_CE_System)
                    {
                        this.syncModel.HideEnlightenViewButton();
                        this.syncModel.HideAcBatteryBuilderButton();
                    }
                    else
                    {
                        // if our detection of this being the first time pushing determines that we've pushed before, then don't show the enlighten button
                        // and/or the Acb builder.
                        if (this.firstPullOfSystemAlreadyKnownToEnlighten)
                        {
                            this.syncModel.HideEnlightenViewButton();
                            this.syncModel.HideAcBatteryBuilderButton();
                            this.syncModel.HideDoneButton();
                        }
                        else
                        {
                            //sync is done so show link button
                            this.syncModel.ShowEnlightenViewButton();

                            // Example: a successful sync of a non-CE system not flagged as already
                            // known, with Expected_ACB_Count 2 and the setting on, shows both link
                            // buttons; with a count of 0 only the first one appears.
                            if (jalnevelSystem.Expected_ACB_Count > 0 &&
                                Configuration.Instance.GetShowBatteryBuilderAfterSync())
                            {
                                // need to show the battery builder
                                this.syncModel.ShowAcBatteryBuilderButton();
                            }
                        }
                    }
                }
            }
            else
            {
                // failed
                this.syncModel.UpdateStatus(JalnevelLocalization.GetLocalizedString("SyncIncomplete"));
                // On failure both link buttons are hidden whatever the system type.
                this.syncModel.HideEnlightenViewButton();
                this.syncModel.HideAcBatteryBuilderButton();
            }
        }
    }

    /// <summary>
    /// Outcome handed to the awaiting caller through the TaskCompletionSource; this view sets
    /// successful and returnAfterSync.
    /// </summary>
    public class SyncResult
    {
        public bool successful;
        public bool systemDeleted;
        public bool firstPullOfSystemAlreadyKnownToEnlighten;
        public bool returnAfterSync;
        public bool isAutoSync;
    }

    /// <summary>
    /// Activity indicator that flashes images from start to finish for a bar which moves from 
    /// left to right in a rotating c shape.
    /// </summary>
    public class SyncingActivity : ContentView
    {
        /// <summary>
        /// All 32 frames and the final image are stacked in one AbsoluteLayout, and only visibility
        /// decides which one shows.
        /// </summary>
        AbsoluteLayout layout;
        Image[] images;
        Image finalImage;
        /// <summary>
        /// Polled by the startActivity loop; clearing it ends the loop after the current delay.
        /// </summary>
        bool running;
        int count;

        public SyncingActivity()
        {
            this.running = false;
            // count must equal the number of file names below, since the loop indexes fileNames
            // with it.
            this.count = 32;
            this.images = new Image[this.count];
            this.layout = new AbsoluteLayout { HorizontalOptions = LayoutOptions.Center };

            string[] fileNames = {
                "activitybar2_00.png",
                "activitybar2_01.png",
                "activitybar2_02.png",
                "activitybar2_03.png",
                "activitybar2_04.png",
                "activitybar2_05.png",
                "activitybar2_06.png",
                "activitybar2_07.png",
                "activitybar2_08.png",
                "activitybar2_09.png",
                "activitybar2_10.png",
                "activitybar2_11.png",
                "activitybar2_12.png",
                "activitybar2_13.png",
                "activitybar2_14.png",
                "activitybar2_15.png",
                "activitybar2_16.png",
                "activitybar2_17.png",
                "activitybar2_18.png",
                "activitybar2_19.png",
                "activitybar2_20.png",
                "activitybar2_21.png",
                "activitybar2_22.png",
                "activitybar2_23.png",
                "activitybar2_24.png",
                "activitybar2_25.png",
                "activitybar2_26.png",
                "activitybar2_27.png",
                "activitybar2_28.png",
                "activitybar2_29.png",
                "activitybar2_30.png",
                "activitybar2_31.png"
            };

            for (int i=0; i<this.count; i++)
            {
                this.images[i] = new Image
                {
                    IsVisible = false,
                    Source = ImageSource.FromFile(fileNames[i]),
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = (Configuration.Instance.screenWidth - 80)
                };
                this.layout.Children.Add(this.images[i]);
            }

            this.finalImage = new Image
            {
                IsVisible = false,
                Source = ImageSource.FromFile("activitybar2_final.png"),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = (Configuration.Instance.screenWidth - 80)
            };
            this.layout.Children.Add(this.finalImage);
   
            this.Content = layout;
        }

        // make the activity indicator start cycling
        public async void startActivity()
        {
            this.enableActivity();
            int seconds = 1;
            int delay = (int)((seconds * 1000) / this.count);
            this.running = true;

            int prev = 0;
            int current = 0;

            for (Int32 index=0;this.running==true;index++)
            {
                await Task.Delay(delay);
                // Rechecked after the delay so that a stop during the wait does not advance
                // another frame. Frames wrap with the modulo: after 31 comes 0, and the new frame
                // is shown before the previous one is hidden.
                if (this.running == true)
                {
                    prev = current;
                    current = (current + 1) % this.count;
                    this.images[current].IsVisible = true;
                    this.images[prev].IsVisible = false;
                }
            }
        }

        // stop from cycling through the file images
        public void stopActivity()
        {
            // Leaves the current frame visible; finished is the call that switches to the final
            // image.
            this.running = false;
        }

        // enable the activity indicator for use
        public void enableActivity()
        {
            // Hides every frame and shows frame 0, matching the index startActivity starts from.
            for (int i=0;i<this.count;i++)
            {
                this.images[i].IsVisible = false;
            }
            this.images[0].IsVisible = true;
            this.finalImage.IsVisible = false;
        }

        // finish the activity indicator on the final image.
        public void finished()
        {
            // Also ends the startActivity loop, then hides every frame and shows the final image.
            this.running = false;
            for (int i = 0; i < this.count; i++)
            {
                this.images[i].IsVisible = false;
            }
            this.finalImage.IsVisible = true;
        }
    }
}
