/*
 * A modal page sends each pending device replacement for one Enlighten system, saves every outcome
 * and shows a summary. The constructor stores its inputs and starts a spinner. OnAppearing checks
 * that Enlighten is reachable, sends the replacements one at a time, counts 201 responses as
 * successes, then picks the result text and which sections are visible. Both the Done button and
 * the unreachable path close the modal before calling the completion callback. Successful
 * replacements are regrouped and shown as RmaCompleteCell rows.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public partial class RmaSendStatusPage : BaseContentPage
    {
        int enlightenSystemId;
        List<AcmRma> pendingAcmRmas;
        /// <summary>
        /// Counts replacements answered with status 201; zero versus nonzero decides whether the
        /// result is failure and whether the completed section is shown.
        /// </summary>
        int numSuccessfullySentRmas;
        public SyncingActivity activity;
        Action<bool> onCompletionAction;
        private bool waitingRmasExist;
        /// <summary>
        /// Set true only when every sent replacement succeeded and none are waiting; the Done
        /// button passes this value to the callback.
        /// </summary>
        private bool completeSuccess;

        public RmaSendStatusPage(int enlightenSystemId, List<AcmRma> pendingAcmRmas, bool waitingRmasExist, Action<bool> completionAction)
        {
            InitializeComponent();
            this.enlightenSystemId = enlightenSystemId;
            this.pendingAcmRmas = pendingAcmRmas;
            onCompletionAction = completionAction;
            this.waitingRmasExist = waitingRmasExist;

            activity = new SyncingActivity {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = Configuration.Instance.screenWidth - 20,
                StyleId = "ReplaceDeviceActivity"
            };
            RmaSendStatusActivityLayout.Children.Add(activity);

            // The modal is popped before the callback runs, so the callback sees the page already
            // closed.
            RmaSendDoneButton.Clicked += async (object sender, EventArgs e) =>
            {
                await Navigation.PopModalAsync();
                if (onCompletionAction != null)
                    onCompletionAction(completeSuccess);
            };

            activity.startActivity();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reset on each appearance so a later appearance does not keep an earlier success.
            completeSuccess = false;

            // Label and section updates run on the main thread, and the sends inside are awaited
            // one after another.
            Device.BeginInvokeOnMainThread(async () =>
            {
                RmaSendStatus.Text = JalnevelLocalization.GetLocalizedString("CheckingEnlightenConnectivity");
                if (await Utility.CheckEnlightenAvailable(true, EnlightenStatusType.Generic) == EnlightenStatus.Available)
                {
                    RmaSendStatus.Text = JalnevelLocalization.GetLocalizedString("SendingReplacementData");
                    RmaList newlyCompletedAcmRmas = new RmaList();
                    bool oneOrMoreFailed = false;
                    foreach (AcmRma acmRma in pendingAcmRmas)
                    {
                        // Entries with no replacement list are skipped rather than counted as
                        // failures.
                        if (acmRma.rmas != null)
                        {
                            foreach (RmaDetails rma in acmRma.rmas)
                            {
                                // The response is folded into the rma, and the rma is saved
                                // whether or not the send succeeded, so failed status codes are
                                // stored too.
                                SyncUtility.ProcessDeviceReplacementResult(await EnlightenAPI.EnlightenReplaceDevice(enlightenSystemId, rma.oldSerial, rma.newSerial), rma);
                                rma.UpdateRmaInDb();
                                if (rma.enlStatusCode == 201)
                                {
                                    numSuccessfullySentRmas++;
                                    // Successes are regrouped by their ACM, PCU and PVM serials
                                    // into a fresh list, which later becomes the rows of the
                                    // completed table.
                                    newlyCompletedAcmRmas.InsertOrUpdateAcmRma(newlyCompletedAcmRmas.completedAcmRmas, acmRma.acmSerial, acmRma.pcuSerial, acmRma.pvmSerial, rma.rmaDeviceType, rma.makeJalnevelRma());
                                }
                                else
                                {
                                    oneOrMoreFailed = true;
                                }
                            }
                        }
                    }

                    // Example: three sent, two return 201 and one fails, giving partial. If all
                    // three succeed but waitingRmasExist is true, the result is still partial.
                    // Only all-succeeded with none waiting gives complete and sets
                    // completeSuccess.
                    if (numSuccessfullySentRmas == 0)
                    {
                        RmaSendResultLabel.Text = JalnevelLocalization.GetLocalizedString("ReplacementsFailed");
                        RmaSendDoneButton.Text = JalnevelLocalization.GetLocalizedString("OK");
                    }
                    else if (oneOrMoreFailed || waitingRmasExist)
                    {
                        RmaSendResultLabel.Text = JalnevelLocalization.GetLocalizedString("ReplacementsPartiallyComplete");
                        RmaSendDoneButton.Text = JalnevelLocalization.GetLocalizedString("OK");
                    }
                    else
                    {
                        RmaSendResultLabel.Text = JalnevelLocalization.GetLocalizedString("ReplacementsComplete");
                        RmaSendDoneButton.Text = JalnevelLocalization.GetLocalizedString("DoneButtonText");
                        completeSuccess = true;
                    }

                    if (numSuccessfullySentRmas != 0)
                    {
                        PopulateCompletedRmasSection(newlyCompletedAcmRmas.completedAcmRmas);
                        RmasCompletedSection.IsVisible = true;
                    }
                    // The failure and waiting notes are independent, so both can show together
                    // with a partial result.
                    RmaFailureExistsSection.IsVisible = oneOrMoreFailed;
                    RmaPendingExistsSection.IsVisible = waitingRmasExist;
                    RmaSendInProgressSection.IsVisible = false;
                    RmaSendResultsSection.IsVisible = true;
                }
                else
                {
                    // When Enlighten is not available, nothing is sent and the callback gets
                    // false. The spinner is still stopped below.
                    await Navigation.PopModalAsync();
                    if (onCompletionAction != null)
                        onCompletionAction(false);
                }
                activity.stopActivity();
            });
        }

        private void PopulateCompletedRmasSection(List<AcmRma> completedAcmRmas)
        {
            foreach (AcmRma acmRma in completedAcmRmas)
            {
                if (acmRma.rmas != null)
                {
                    RmaCompleteCell cell = new RmaCompleteCell(acmRma);
                    RmasTable.Add(cell);
                }
            }
        }
    }

    /// <summary>
    /// A table row whose vertical layout is filled by RmaPage.ProcessAcmRma in completed-list mode
    /// for one ACM entry.
    /// </summary>
    public class RmaCompleteCell : ViewCell
    {
        public StackLayout layout;

        public RmaCompleteCell(AcmRma acmRma)
        {
            layout = new StackLayout { Orientation = StackOrientation.Vertical };

            RmaPage.ProcessAcmRma(layout, acmRma, RmaList.RmaListType.CompletedAcmRmas);

            View = layout;
        }
    }
}
