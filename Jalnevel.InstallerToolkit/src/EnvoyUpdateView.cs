/*
 * Shows the progress of an Envoy software update in two phases: uploading files, then the upgrade
 * on the device. The constructor builds the whole layout once. At the start the first warning
 * banner and the Cancel button are visible, and the Back button is hidden. Callers report upload
 * counts through updateTransferStatus, which runs on the main thread, and call
 * updateStatusToUpgradeStarted once the upgrade command is sent, which swaps the banners and the
 * buttons. The on-screen buttons and the hardware back button all lead to backButtonClick, which
 * reads backButton.IsVisible to tell which phase the page is in before asking the user to confirm
 * and leaving.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// View for showing the status of the Envoy software update
    /// </summary>
    public class EnvoyUpdateView : BaseContentPage
    {
        #region Parameters

        /// <summary>
        /// Starts with the status message. updateStatusToUpgradeStarted replaces it with the
        /// part-two message.
        /// </summary>
        private Label infoLabel;
        /// <summary>
        /// Upload-phase warning banner. It is visible from construction and hidden once the upgrade
        /// starts.
        /// </summary>
        private ContentView warningContent;
        /// <summary>
        /// In-progress warning banner. It starts hidden and is shown together with noteContent when
        /// the upgrade starts.
        /// </summary>
        private ContentView warning2Content;
        /// <summary>
        /// Informational banner with a blue strip. It starts hidden and is shown only after the
        /// upgrade starts.
        /// </summary>
        private ContentView noteContent;
        private ActivityIndicator activityIndicator;
        /// <summary>
        /// Sits beside the spinner and shows the "X of Y" upload text. It stays empty until
        /// updateTransferStatus is called, and is cleared again whenever the total is zero.
        /// </summary>
        private Label transferStatus;
        private Label status;
        /// <summary>
        /// The visibility of this button also acts as the phase flag. backButtonClick treats a
        /// visible Back button as "upgrade in progress".
        /// </summary>
        private Button backButton;
        /// <summary>
        /// Visible only during the upload phase. updateStatusToUpgradeStarted hides it.
        /// </summary>
        private Button cancelButton;

        /// <summary>
        /// Scale applied to the activity indicator, chosen per platform in the constructor.
        /// </summary>
        private double aiScale;

        /// <summary>
        /// If the update is canceled during the upload token source for cancelation should
        /// be passed down to stop the upload of the new firmware files.
        /// </summary>
        public CancellationTokenSource cancelUploadTokenSource = new CancellationTokenSource();
        #endregion

        #region Constructor

        /// <summary>
        /// Builds the whole view tree once. Later methods only change visibility and text on the
        /// fields kept here, so every control they touch must be created in this constructor.
        /// </summary>
        public EnvoyUpdateView()
        {
            Title = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateStatusTitle");
            // The navigation bar is hidden so the page cannot be left through it. Both exit paths
            // in backButtonClick turn the bar back on before popping.
            NavigationPage.SetHasNavigationBar(this, false);

            infoLabel = new Label {
                Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateStatusMessage"),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White};

            // Android shrinks the indicator to half size, and every other platform enlarges it to
            // 1.6 times.
            if (Device.RuntimePlatform == Device.Android)
            {
                aiScale = 0.5;
            }
            else
            {
                aiScale = 1.6;
            }

            activityIndicator = new ActivityIndicator { Scale = aiScale, IsRunning = true, Color = Color.FromHex(ColorCodes.BTN_PRIMARY ) };
            // The outer row centres an inner row that puts the spinner and transferStatus side by
            // side with 10 units of spacing.
            StackLayout mainLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center};
            StackLayout layout = new StackLayout {Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, Spacing = 10 };
            transferStatus = new Label { Text = string.Empty, TextColor = Color.White, VerticalTextAlignment = TextAlignment.Center };
            layout.Children.Add(activityIndicator);
            layout.Children.Add(transferStatus);
            mainLayout.Children.Add(layout);


            // warning banner
            warningContent = new ContentView {
                IsVisible = true,
                BackgroundColor = Color.FromHex(ColorCodes.ALERT_BACKGROUND),
                Content = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                    Children = {
                        new ContentView {
                            // Each banner uses the same pattern: a fixed 70-unit coloured strip
                            // with a half-scale icon, then a bold title and a body text.
                            MinimumWidthRequest = 70,
                            WidthRequest = 70,
                            BackgroundColor = Color.FromHex(ColorCodes.ALERT_ORANGE),
                            Content = new Image { Scale = .5, Source = ImageSource.FromFile("warning_sign.png") }
                        },
                        new ContentView {
                            Content = new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                Padding = new Thickness(5,5,5,5),
                                Children = {
                                    new Label {
                                        FontAttributes = FontAttributes.Bold,
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateWarningTitle")
                                    },
                                    new Label {
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateWarningText")
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // warning 2 banner
            warning2Content = new ContentView {
                IsVisible = false,
                BackgroundColor = Color.FromHex(ColorCodes.ALERT_BACKGROUND),
                Content = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        new ContentView {
                            // Same layout as the first banner, with the in-progress title and
                            // text. It starts hidden.
                            MinimumWidthRequest = 70,
                            WidthRequest = 70,
                            BackgroundColor = Color.FromHex(ColorCodes.ALERT_ORANGE),
                            Content = new Image { Scale = .5, Source = ImageSource.FromFile("warning_sign.png") }
                        },
                        new ContentView {
                            Content = new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                Padding = new Thickness(5,5,5,5),
                                Children = {
                                    new Label {
                                        FontAttributes = FontAttributes.Bold,
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateInProgressWarningTitle")
                                    },
                                    new Label {
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateInProgressWarningText")
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // info important banner
            noteContent = new ContentView {
                IsVisible = false,
                BackgroundColor = Color.FromHex(ColorCodes.ALERT_BACKGROUND),
                Content = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        new ContentView {
                            // Same layout again, but with a blue strip and an info icon instead of
                            // the orange warning.
                            MinimumWidthRequest = 70,
                            WidthRequest = 70,
                            BackgroundColor = Color.FromHex(ColorCodes.ALERT_BLUE),
                            Content = new Image { Scale = .5, Source = ImageSource.FromFile("info_sign.png") }
                        },
                        new ContentView {
                            Content = new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                Padding = new Thickness(5,5,5,5),
                                Children = {
                                    new Label {
                                        FontAttributes = FontAttributes.Bold,
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateNoteTitle")
                                    },
                                    new Label {
                                        TextColor = Color.Black,
                                        Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateNoteText")
                                    }
                                }
                            }
                        }
                    }
                }
            };
            
            // status label
            status = new Label { Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateUploadStatus"), HorizontalTextAlignment = TextAlignment.Center, 
                TextColor = Color.White
            };

            // back button
            backButton = new Button {
                Text = JalnevelLocalization.GetLocalizedString("Back"),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Font = Font.SystemFontOfSize(16, FontAttributes.Bold),
                StyleId = "BackButton",
                IsVisible = false,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            // Both buttons share this handler. backButtonClick tells the phases apart by
            // backButton.IsVisible, not by the sender.
            backButton.Clicked += backButtonClickedHandler;

            // cancel button
            cancelButton = new Button {
                Text = JalnevelLocalization.GetLocalizedString("Cancel"),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex( ColorCodes.SECTION_HEADERS ),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Font = Font.SystemFontOfSize(16, FontAttributes.Bold),
                StyleId = "CancelButton",
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            // Cancel reuses the Back handler. Because Back is hidden during upload, a Cancel click
            // takes the upload-cancel branch.
            cancelButton.Clicked += backButtonClickedHandler;

            // The order of the children sets the vertical order from top to bottom. The buttons
            // use EndAndExpand, so they sit in the space left below the banners.
            var content = new StackLayout {
                Children = {
                    status,
                    infoLabel,
                    mainLayout,
                    warningContent,
                    warning2Content,
                    noteContent,
                    backButton,
                    cancelButton
                },
                Spacing = 30
            };
            // Platforms other than iOS and Android keep the default of 40.
            int topPadding = 40;
            switch (Device.RuntimePlatform)
            {
            // Example: iOS gives a top padding of 40, Android gives 20, and the sides and bottom
            // stay at 10 in both cases.
            case Device.iOS:
                topPadding = 40;
                break;
            case Device.Android:
                topPadding = 20;
                break;
            }
            content.Padding = new Thickness(10, topPadding, 10 , 10);//top needs more room for status banner bellow android and iOS

            content.Orientation = StackOrientation.Vertical;
            content.BackgroundColor = Color.FromHex(ColorCodes.CONNECTTOENVOY_BACKGROUND);

            // The ScrollView lets the stack scroll when the visible banners and buttons are taller
            // than the screen.
            Content = new ScrollView { Content = content };

        }
        #endregion
        /// <summary>
        /// This function hides the first warning banner and shows the in-progress warning
        /// and note banners after the upgrade command is sent to the Envoy
        /// </summary>
        public void updateStatusToUpgradeStarted(){
            // After these steps backButton is visible, which switches backButtonClick to the
            // upgrade-phase confirmation and away from cancelling the upload.
            warningContent.IsVisible = false;
            noteContent.IsVisible = true;
            warning2Content.IsVisible = true;
            infoLabel.Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateStatusMessagePart2");
            status.Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateUpgradeStatus");
            cancelButton.IsVisible = false;
            backButton.IsVisible = true;
        }

        /// <summary>
        /// Can be called from a non-UI thread, because the label update is posted to the main
        /// thread. Example: the values 2 and 5 fill the two placeholders of the localized "X of Y"
        /// string. A total of 0 clears the label.
        /// </summary>
        public void updateTransferStatus(int uploadingFileNumber, int totalFilesToUpload)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A total of zero clears the label before the placeholder text can be built.
                if (totalFilesToUpload == 0)
                {
                    transferStatus.Text = string.Empty;
                    return;
                }
                // The localized template must contain both placeholders, and each is replaced by
                // its number as text.
                transferStatus.Text = JalnevelLocalization.GetLocalizedString("EnvoySoftwareUpdateUploadStatusXofY")
                    .Replace("%{uploadingFileNumber}", uploadingFileNumber.ToString()).Replace("%{totalFilesToUpload}", totalFilesToUpload.ToString());
            });
        }
        /// <summary>
        /// overriden navigation function, handles back button being pressed on the phone.
        /// </summary>
        /// <returns>The back button pressed.</returns>
        protected override bool OnBackButtonPressed()
        {
            // The task is not awaited, so this returns true at once and the default back
            // navigation never happens. The page is popped only if the user confirms inside
            // backButtonClick.
            Task backbuttonTask = backButtonClick();
            // disable using back button ontop of default
            return true;
        }

        /// <summary>
        /// handler for when the  back button is clicked
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments</param>
        private async void backButtonClickedHandler(object sender, EventArgs e)
        {
            // An event handler can't return a Task, so this async void wrapper awaits the shared
            // logic.
            await backButtonClick();
        }
        /// <summary>
        /// Returns to the connect to Envoy page
        /// </summary>
        private async Task backButtonClick()
        {
            // don't allow the user to leave the update screen while an update is happening
            if (backButton.IsVisible)
            {
                // Upgrade phase: only an alert result of 0 leads to leaving, and any other result
                // keeps the page open.
                if (await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyUpdateUpgrading") == 0)
                {
                    // The update singleton is told to stop waiting for the upgrade before this
                    // page goes away.
                    EnvoySoftwareUpdate.Instance.stopWaitingForUpgrade();
                    // enable the navbar again
                    NavigationPage.SetHasNavigationBar(this, true);
                    // Pops back to the previous page on the navigation stack.
                    await Navigation.PopAsync();
                }
            }
            else if (await ToolkitAlerts.DisplayAlertWithIdAsync("CancelUpdate") == 0)
            {
                //if token isn't null that means the canceltoken is still open (hasn't been closed)
                if (cancelUploadTokenSource != null && !cancelUploadTokenSource.IsCancellationRequested)
                {
                    // Cancelling the token stops the file upload that received it. The check skips
                    // sources that already had a cancel requested, because this method does not
                    // dispose or replace the source.
                    cancelUploadTokenSource.Cancel();
                }

                // enable the navbar again
                NavigationPage.SetHasNavigationBar(this, true);
                // This runs even if the token was already cancelled, so a confirmed cancel always
                // leaves the page.
                await Navigation.PopAsync();
            }
        }

    }
}
