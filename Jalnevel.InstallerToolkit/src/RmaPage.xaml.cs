/*
 * Lists the replacement requests (RMAs) stored locally for one system and lets the installer
 * submit the ready ones. Each time the page appears it reloads the records from the database and
 * appends a table row per record, grouped as waiting, ready, failed (under a heading) and, if
 * configured, bad. It also counts devices rather than records to decide button wording and section
 * visibility. OnDisappearing empties the table so the next appearance starts clean. The static
 * layout builders reach navigation through the static fields set by the constructor, and
 * showNextPage chooses which find page to open for a device.
 */
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public partial class RmaPage : BaseContentPage
    {
        /// <summary>
        /// Static, so every RmaPage instance shares one system: constructing a new page overwrites
        /// it, and OnAppearing and the submit handler read whichever was set last.
        /// </summary>
        static JalnevelSystem system;
        /// <summary>
        /// Static copy of the page's Navigation, needed because showNextPage and the layout
        /// builders are static and have no page instance; it points at the most recently
        /// constructed page.
        /// </summary>
        static INavigation navigation;
        /// <summary>
        /// Set on the first submit tap and cleared only in OnAppearing, so further taps are ignored
        /// until the page appears again.
        /// </summary>
        bool preventDoubleTap;
        /// <summary>
        /// Number of devices (not AcmRma records) in the waiting list; the submit handler passes
        /// only whether it is above zero.
        /// </summary>
        int waitingRmasCount;
        /// <summary>
        /// Replaced with a fresh list in every OnAppearing; the submit handler reads readyAcmRmas
        /// from whatever instance is current at tap time.
        /// </summary>
        RmaList allSystemAcmRmas = new RmaList();

        public RmaPage(JalnevelSystem targetSystem)
        {
            InitializeComponent();
            system = targetSystem;
            navigation = this.Navigation;

            // Registered once here, not in OnAppearing, so repeated appearances do not stack extra
            // handlers.
            SendRmasToEnlightenButton.Clicked += async (sender, e) =>
            {
                if (!preventDoubleTap)
                {
                    preventDoubleTap = true;
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Submit Replacement tapped");

                    // Hands the status page the system id, only the ready records, a flag saying
                    // waiting devices remain, and onSubmitFinished to call when sending ends.
                    RmaSendStatusPage rmaSendStatusPage = new RmaSendStatusPage(system.EnlightenSystemId, allSystemAcmRmas.readyAcmRmas, waitingRmasCount > 0, onSubmitFinished);
                    await Navigation.PushModalAsync(rmaSendStatusPage);
                }
            };
        }

        /// <summary>
        /// Callback given to RmaSendStatusPage; on anything but full success it does nothing and
        /// this page stays open.
        /// </summary>
        public void onSubmitFinished(bool completeSuccess)
        {
            if (completeSuccess)
            {
                // Marshalled to the main thread so the pop runs on the UI thread whichever thread
                // invokes the callback.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();
                });
            }
        }

        protected override void OnAppearing()
        {
            // Everything below rebuilds state, which is safe only because OnDisappearing cleared
            // the table; otherwise rows would be appended a second time.
            base.OnAppearing();
            preventDoubleTap = false;
            waitingRmasCount = 0;
            int readyAcmRmaCount = 0;
            int countRmas = 0;

            // A new list is created so records loaded on a previous appearance are not mixed with
            // the fresh load.
            allSystemAcmRmas = new RmaList();
            allSystemAcmRmas.GetAcmRmasFromDbForEnlightenId(system.EnlightenSystemId);
            if (allSystemAcmRmas.waitingAcmRmas != null
                && allSystemAcmRmas.waitingAcmRmas.Count > 0)
            {
                // Rows are added in call order, so waiting records always appear above ready,
                // failed and bad ones.
                waitingRmasCount = ProcessAcmRmas(allSystemAcmRmas.waitingAcmRmas, RmaList.RmaListType.WaitingAcmRmas);
                countRmas += waitingRmasCount;
            }

            if (allSystemAcmRmas.readyAcmRmas != null
                && allSystemAcmRmas.readyAcmRmas.Count > 0)
            {
                readyAcmRmaCount = ProcessAcmRmas(allSystemAcmRmas.readyAcmRmas, RmaList.RmaListType.ReadyAcmRmas);
                // The count is per device, so one AC module with both a PCU and a PVM entry gives
                // 2 and selects the plural label even though it is one record.
                if (readyAcmRmaCount > 1)
                {
                    SendRmasToEnlightenButton.Text = JalnevelLocalization.GetLocalizedString("SubmitReplacementsButton");
                }
                else
                {
                    SendRmasToEnlightenButton.Text = JalnevelLocalization.GetLocalizedString("SubmitReplacementButton");
                }
                // Shown whenever the ready list has records, even if those records yield a device
                // count of zero; OnDisappearing hides it again.
                SendRmasButtonSection.IsVisible = true;
                countRmas += readyAcmRmaCount;
            }

            if (allSystemAcmRmas.failedAcmRmas != null
                && allSystemAcmRmas.failedAcmRmas.Count > 0)
            {
                // The heading row is added just before the failed rows and only when at least one
                // failed record exists.
                RmaFailureHeadingCell rmaFailureHeadingCell = new RmaFailureHeadingCell();
                AllRmasTable.Add(rmaFailureHeadingCell);
                countRmas += ProcessAcmRmas(allSystemAcmRmas.failedAcmRmas, RmaList.RmaListType.FailedAcmRmas);
            }

            // Bad records are shown only when the configuration allows it; otherwise they neither
            // appear nor count toward countRmas.
            if (Configuration.Instance.ShowBadRmas()
                && allSystemAcmRmas.badRmas != null
                && allSystemAcmRmas.badRmas.Count > 0)
            {
                countRmas += ProcessBadRmas(allSystemAcmRmas.badRmas);
            }

            // Visibility depends on devices counted, so lists whose records all have null rmas add
            // no count and leave the section hidden.
            if (countRmas > 0)
            {
                AllRmasSection.IsVisible = true;
            }
        }

        /// <summary>
        /// Adds one RmaCell per record whose rmas list is non-null and returns a device count: Find
        /// takes the first PCU and first PVM entry, so each record adds 0, 1 or 2. Example: entries
        /// PCU, PVM gives 2; PCU, PCU gives 1; a record with null rmas adds nothing and gets no
        /// cell, while one with neither type still gets a cell but adds 0.
        /// </summary>
        public int ProcessAcmRmas(List<AcmRma> acmRmas, RmaList.RmaListType rmaListType)
        {
            int countRmas = 0;
            foreach (AcmRma acmRma in acmRmas)
            {
                if (acmRma.rmas != null)
                {
                    RmaDetails rmaDetails = acmRma.rmas.Find(r1 => r1.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPcu);
                    RmaDetails rmaPvmDetails = acmRma.rmas.Find(r1 => r1.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm);
                    if (rmaDetails != null)
                    {
                        countRmas++;
                    }
                    if (rmaPvmDetails != null)
                    {
                        countRmas++;
                    }
                    RmaCell rmaCell = new RmaCell(acmRma, rmaListType);
                    AllRmasTable.Add(rmaCell);
                }

            }
            return countRmas;
        }

        /// <summary>
        /// Builds the block for one record inside acmReplacementsLayout: an ACM serial title, then
        /// the PCU layout, a separator if a PVM entry exists, then the PVM layout in the same
        /// container. rmas must be non-null, since Find is called on it without a check. Returns
        /// the device count, with list types other than ready, waiting, completed and failed
        /// counted out again.
        /// </summary>
        public static int ProcessAcmRma(StackLayout acmReplacementsLayout, AcmRma acmRma, RmaList.RmaListType rmaListType)
        {
            int countRmas = 0;
            StackLayout rmaLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = 5,
                Spacing = 10,
            };
            // The localized text carries a %{serialNumber} placeholder that is replaced with the
            // ACM serial.
            Label titleLabel = new Label
            {
                TextColor = Color.White,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString("ACModuleAndSerial").Replace("%{serialNumber}", acmRma.acmSerial),
            };
            rmaLayoutInner.Children.Add(titleLabel);
            StackLayout rmaLayout = null;
            // Only the first entry of each device type is used; further entries of the same type
            // are ignored.
            RmaDetails rmaDetails = acmRma.rmas.Find(r1 => r1.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPcu);
            RmaDetails rmaPvmDetails = acmRma.rmas.Find(r1 => r1.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm);

            if (rmaDetails != null)
            {
                countRmas++;
                // Each builder receives the current rmaLayout; when it is null the builder creates
                // the container, otherwise it appends to it, which is how the PVM block lands in
                // the same box as the PCU block.
                if (rmaListType == RmaList.RmaListType.ReadyAcmRmas) // Ready status acm rma
                {
                    rmaLayout = MakeReadyRmaLayout(rmaLayout, rmaDetails);
                }
                else if (rmaListType == RmaList.RmaListType.WaitingAcmRmas) // Waiting (since time stamp) status acm rma
                {
                    rmaLayout = MakeWaitingRmaLayout(rmaLayout, rmaDetails);
                }
                else if (rmaListType == RmaList.RmaListType.CompletedAcmRmas)
                {
                    rmaLayout = MakeCompletedRmaLayout(rmaLayout, rmaDetails);
                }
                else if (rmaListType == RmaList.RmaListType.FailedAcmRmas)
                {
                    rmaLayout = MakeFailedRmaLayout(rmaLayout, rmaDetails);
                }
                else
                {
                    // For an unhandled list type the device is removed from the count it was just
                    // given, so the net contribution is zero.
                    rmaDetails = null;
                    countRmas--;
                }
                // The separator is added only when both devices are present, placing a thin line
                // between the PCU and PVM blocks.
                if (rmaPvmDetails != null)
                {
                    StackLayout seperatorLayout = new StackLayout
                    {
                        HeightRequest = 5,
                    };
                    BoxView separator = new BoxView
                    {
                        HeightRequest = 1,
                        BackgroundColor = Color.Black,
                        Opacity = 0.2,
                    };
                    seperatorLayout.Children.Add(separator);
                    rmaLayout.Children.Add(seperatorLayout);
                }
            }
            // Same selection as for the PCU, passing the possibly already built rmaLayout so the
            // PVM block is appended after the separator.
            if (rmaPvmDetails != null)
            {
                countRmas++;
                if (rmaListType == RmaList.RmaListType.ReadyAcmRmas) // Ready status acm rma
                {
                    rmaLayout = MakeReadyRmaLayout(rmaLayout, rmaPvmDetails);
                }
                else if (rmaListType == RmaList.RmaListType.WaitingAcmRmas) // Waiting (since time stamp) status acm rma
                {
                    rmaLayout = MakeWaitingRmaLayout(rmaLayout, rmaPvmDetails);
                }
                else if (rmaListType == RmaList.RmaListType.CompletedAcmRmas)
                {
                    rmaLayout = MakeCompletedRmaLayout(rmaLayout, rmaPvmDetails);
                }
                else if (rmaListType == RmaList.RmaListType.FailedAcmRmas)
                {
                    rmaLayout = MakeFailedRmaLayout(rmaLayout, rmaPvmDetails);
                }
                else
                {
                    rmaPvmDetails = null;
                    countRmas--;
                }
            }
            // When neither device produced a layout, nothing is added, not even the title label.
            if (rmaLayout != null)
            {
                rmaLayoutInner.Children.Add(rmaLayout);
                acmReplacementsLayout.Children.Add(rmaLayoutInner);
            }
            return countRmas;
        }

        /// <summary>
        /// Adds one BadRmaCell per entry, so the returned count always equals the list length; an
        /// empty list adds nothing and returns 0.
        /// </summary>
        int ProcessBadRmas(List<RmaDetails> badRmas)
        {
            int countRmas = 0;
            foreach (RmaDetails rmaDetail in badRmas)
            {
                BadRmaCell badRmaCell = new BadRmaCell(rmaDetail);
                AllRmasTable.Add(badRmaCell);
                countRmas++;
            }
            return countRmas;
        }

        /// <summary>
        /// Appends a waiting device row (icon plus old serial) and a replace button to
        /// pendingReplacementLayout, creating the shaded container when null. Defaults are for a
        /// microinverter and switch to PV module strings and icon when the device type is AcmPvm.
        /// </summary>
        static StackLayout MakeWaitingRmaLayout(StackLayout pendingReplacementLayout, RmaDetails rma)
        {
            string imageName = "microicon";
            string replaceString = "MicroinverterAndSerial";
            string buttonString = "ReplaceMicroinverterButton";
            if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
            {
                imageName = "pvmicon";
                replaceString = "PVModuleAndSerial";
                buttonString = "ReplacePVModuleButton";
            }

            // Creating the container only when none is passed in lets a caller chain two devices
            // into one shaded box.
            if (pendingReplacementLayout == null)
            {
                pendingReplacementLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS_NEW),
                    Padding = new Thickness(10, 10, 10, 10),
                    Spacing = 10,
                };
            }
            StackLayout pendingReplacementLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            StackLayout pendingReplacementLayoutOuter = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            StackLayout pendingReplacementIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            Image rmaMicroIcon = new Image
            {
                Source = imageName,
                HeightRequest = 12,
            };
            pendingReplacementIconLayout.Children.Add(rmaMicroIcon);
            Label pendingReplacementNote = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString(replaceString).Replace("%{serialNumber}", rma.oldSerial),
            };
            pendingReplacementIconLayout.Children.Add(pendingReplacementNote);
            pendingReplacementLayoutOuter.Children.Add(pendingReplacementIconLayout);
            pendingReplacementLayoutInner.Children.Add(pendingReplacementLayoutOuter);
            pendingReplacementLayout.Children.Add(pendingReplacementLayoutInner);
            Button replaceDeviceButton = new Button
            {
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                TextColor = Color.White,
                Text = JalnevelLocalization.GetLocalizedString(buttonString),
                FontSize = 13,
                BorderRadius = 0,
                HeightRequest = 40,
            };
            // The button opens the find flow directly, with isModule true only for a PVM device.
            replaceDeviceButton.Clicked += (sender, args) =>
            {
                showNextPage(rma, rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm);
            };
            pendingReplacementLayout.Children.Add(replaceDeviceButton);
            return pendingReplacementLayout;

        }

        /// <summary>
        /// Appends a ready device row showing the old serial, the scanned replacement serial and a
        /// pencil icon that lets the user rescan. Same device-type switch and container reuse as
        /// the waiting builder.
        /// </summary>
        private static StackLayout MakeReadyRmaLayout(StackLayout readyReplacementLayout, RmaDetails rma)
        {
            string imageName = "microicon";
            string replaceString = "MicroinverterAndSerial";
            if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
            {
                imageName = "pvmicon";
                replaceString = "PVModuleAndSerial";
            }

            if (readyReplacementLayout == null)
            {
                readyReplacementLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS_NEW),
                    Padding = new Thickness(10, 10, 10, 10),
                    Spacing = 10,
                };
            }
            StackLayout readyReplacementLayoutOuter = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
            };
            StackLayout readyReplacementLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            StackLayout pencilIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            Image rmaMicroIcon = new Image
            {
                Source = imageName,
                HeightRequest = 12,
            };
            pencilIconLayout.Children.Add(rmaMicroIcon);
            Label readyReplacementNote = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString(replaceString).Replace("%{serialNumber}", rma.oldSerial),
            };
            pencilIconLayout.Children.Add(readyReplacementNote);
            readyReplacementLayoutInner.Children.Add(pencilIconLayout);
            Label rmaMicroSn = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString("ReplacementAndSerial").Replace("%{serialNumber}", rma.newSerial),
            };
            readyReplacementLayoutInner.Children.Add(rmaMicroSn);
            readyReplacementLayoutOuter.Children.Add(readyReplacementLayoutInner);
            Image pencilIcon = new Image
            {
                Source = "pencil.png",
                HeightRequest = 15,
                WidthRequest = 15,
                VerticalOptions = LayoutOptions.End,
                StyleId = "pencilIcon"
            };
            StackLayout pencilIconOuter = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            // The 20-unit left padding keeps the pencil clear of the serial text beside it.
            StackLayout pencilIconInner = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(20, 0, 0, 0),
                VerticalOptions = LayoutOptions.EndAndExpand,
            };
            pencilIconInner.Children.Add(pencilIcon);
            pencilIconOuter.Children.Add(pencilIconInner);
            TapGestureRecognizer pencilRecognizer = new TapGestureRecognizer();
            // Unlike the failed layout, rescanning a ready device first asks for confirmation,
            // since a replacement serial is already recorded.
            pencilRecognizer.Tapped += async (s, e) =>
            {
                // Any result other than the OK response index, such as cancel, ends the handler
                // without navigating.
                bool newScan = await ToolkitAlerts.DisplayAlertWithIdAsync("ReplacementAlreadyScanned") == (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK;
                if (!newScan) { return; }
                showNextPage(rma, rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm);
            };
            // The recognizer is attached to the pencil's column rather than the image, so the
            // whole column height is the tap area.
            pencilIconOuter.GestureRecognizers.Add(pencilRecognizer);
            readyReplacementLayoutOuter.Children.Add(pencilIconOuter);
            readyReplacementLayout.Children.Add(readyReplacementLayoutOuter);

            return readyReplacementLayout;
        }

        /// <summary>
        /// Appends a read-only completed device row: old serial and the serial it was replaced by,
        /// with no button or gesture. Uses the same device-type switch and container reuse as the
        /// other builders.
        /// </summary>
        public static StackLayout MakeCompletedRmaLayout(StackLayout completedReplacementLayout, RmaDetails rma)
        {
            string imageName = "microicon";
            string replaceString = "MicroinverterAndSerial";
            if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
            {
                imageName = "pvmicon";
                replaceString = "PVModuleAndSerial";
            }

            if (completedReplacementLayout == null)
            {
                completedReplacementLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS_NEW),
                    Padding = new Thickness(10, 10, 10, 10),
                    Spacing = 10,
                };
            }
            StackLayout completedReplacementLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            StackLayout pencilIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            StackLayout completedReplacementLayout2 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            Image rmaMicroIcon = new Image
            {
                Source = imageName,
                HeightRequest = 12,
            };
            completedReplacementLayout2.Children.Add(rmaMicroIcon);
            Label completedReplacementNote = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString(replaceString).Replace("%{serialNumber}", rma.oldSerial),
            };
            completedReplacementLayout2.Children.Add(completedReplacementNote);
            pencilIconLayout.Children.Add(completedReplacementLayout2);
            Label completedReplacementLayout3 = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString("ReplacedByAndSerial").Replace("%{serialNumber}", rma.newSerial),
            };
            pencilIconLayout.Children.Add(completedReplacementLayout3);
            completedReplacementLayoutInner.Children.Add(pencilIconLayout);
            completedReplacementLayout.Children.Add(completedReplacementLayoutInner);
            return completedReplacementLayout;
        }

        /// <summary>
        /// Appends a failed device row with old and new serials, followed by a red error line
        /// chosen by enlErrorCode. Only code 17 also gets a pencil icon that opens the find flow,
        /// without the confirmation the ready layout asks for.
        /// </summary>
        static StackLayout MakeFailedRmaLayout(StackLayout failedReplacementLayout, RmaDetails rma)
        {
            string imageName = "microicon";
            string replaceString = "MicroinverterAndSerial";
            if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
            {
                imageName = "pvmicon";
                replaceString = "PVModuleAndSerial";
            }

            if (failedReplacementLayout == null)
            {
                failedReplacementLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS_NEW),
                    Padding = new Thickness(10, 10, 10, 10),
                    Spacing = 10,
                };
            }
            StackLayout failedReplacementLayoutOuter = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
            };
            StackLayout failedReplacementLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            StackLayout pencilIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            Image rmaMicroIcon = new Image
            {
                Source = imageName,
                HeightRequest = 12,
            };
            pencilIconLayout.Children.Add(rmaMicroIcon);
            Label failedReplacementNote = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString(replaceString).Replace("%{serialNumber}", rma.oldSerial),
            };
            pencilIconLayout.Children.Add(failedReplacementNote);
            failedReplacementLayoutInner.Children.Add(pencilIconLayout);
            Label rmaMicroSn = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString("ReplacementAndSerial").Replace("%{serialNumber}", rma.newSerial),
            };
            failedReplacementLayoutInner.Children.Add(rmaMicroSn);
            failedReplacementLayoutOuter.Children.Add(failedReplacementLayoutInner);
            // The pencil is built only for this code; every other failure code leaves the row
            // without any action.
            if (rma.enlErrorCode == 17)
            {
                Image pencilIcon = new Image
                {
                    Source = "pencil.png",
                    HeightRequest = 15,
                    WidthRequest = 15,
                    VerticalOptions = LayoutOptions.End,
                    StyleId = "pencilIcon"
                };
                TapGestureRecognizer pencilRecognizer = new TapGestureRecognizer();
                pencilRecognizer.Tapped += (s, e) =>
                {
                    showNextPage(rma, rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm);
                };
                // Here the recognizer is on the image itself, so only the 15 by 15 icon responds
                // to taps.
                pencilIcon.GestureRecognizers.Add(pencilRecognizer);
                StackLayout pencilIconOuter = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };
                StackLayout pencilIconInner = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                };
                pencilIconInner.Children.Add(pencilIcon);
                pencilIconOuter.Children.Add(pencilIconInner);
                failedReplacementLayoutOuter.Children.Add(pencilIconOuter);
            }
            // The serial row is added before the error label, so the red message always sits
            // beneath it.
            failedReplacementLayout.Children.Add(failedReplacementLayoutOuter);
            switch (rma.enlErrorCode)
            {
                case 16:
                    Label failedReplacementErrorLayout1 = new Label
                    {
                        TextColor = Color.Red,
                        FontSize = 13,
                        Text = JalnevelLocalization.GetLocalizedString("DevReplacementError16"),
                    };
                    failedReplacementLayout.Children.Add(failedReplacementErrorLayout1);
                    break;
                case 17:
                    Label failedReplacementErrorLayout2 = new Label
                    {
                        TextColor = Color.Red,
                        FontSize = 13,
                        Text = JalnevelLocalization.GetLocalizedString("DevReplacementError17").Replace("%{systemName}", rma.enlErrorSystem),
                    };
                    failedReplacementLayout.Children.Add(failedReplacementErrorLayout2);
                    break;
                case 18:
                    string localeString;
                    // Code 18 picks a PVM or PCU variant of the message by device type, both
                    // filled with the old serial.
                    if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
                    {
                        localeString = JalnevelLocalization.GetLocalizedString("DevReplacementError18Pvm").Replace("%{serialNumber}", rma.oldSerial);
                    }
                    else
                    {
                        localeString = JalnevelLocalization.GetLocalizedString("DevReplacementError18Pcu").Replace("%{serialNumber}", rma.oldSerial);
                    }
                    Label failedReplacementErrorLayout3 = new Label
                    {
                        TextColor = Color.Red,
                        FontSize = 13,
                        Text = localeString,
                    };
                    failedReplacementLayout.Children.Add(failedReplacementErrorLayout3);
                    break;
                default:
                    Label failedReplacementErrorLayoutDefault = new Label
                    {
                        TextColor = Color.Red,
                        FontSize = 13,
                        Text = JalnevelLocalization.GetLocalizedString("DevReplacementErrorUnknown").Replace("%{errorCode}", rma.enlErrorCode.ToString()),
                    };
                    failedReplacementLayout.Children.Add(failedReplacementErrorLayoutDefault);
                    break;
            }
            return failedReplacementLayout;
        }

        /// <summary>
        /// Builds a standalone block for a bad record: it always creates its own container and
        /// shows the case number, then icon plus old serial, with no actions.
        /// </summary>
        public static StackLayout MakeBadRmaLayout(RmaDetails rma)
        {
            string imageName = "microicon";
            string replaceString = "MicroinverterAndSerial";
            if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
            {
                imageName = "pvmicon";
                replaceString = "PVModuleAndSerial";
            }

            StackLayout failedReplacementLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS_NEW),
                Padding = new Thickness(10, 10, 10, 10),
                Spacing = 10,
            };
            StackLayout failedReplacementLayoutOuter = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            StackLayout failedReplacementLayoutInner = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 10,
            };
            Label rmaNumber = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString("BadRMA").Replace("%{rmaNumber}", rma.rmaCaseNumber.ToString()),
            };
            failedReplacementLayout.Children.Add(rmaNumber);
            StackLayout pencilIconLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
            };
            Image rmaMicroIcon = new Image
            {
                Source = imageName,
                HeightRequest = 12,
            };
            pencilIconLayout.Children.Add(rmaMicroIcon);
            Label failedReplacementNote = new Label
            {
                TextColor = Color.Black,
                FontSize = 13,
                Text = JalnevelLocalization.GetLocalizedString(replaceString).Replace("%{serialNumber}", rma.oldSerial),
            };
            pencilIconLayout.Children.Add(failedReplacementNote);
            failedReplacementLayoutInner.Children.Add(pencilIconLayout);
            failedReplacementLayoutOuter.Children.Add(failedReplacementLayoutInner);
            failedReplacementLayout.Children.Add(failedReplacementLayoutOuter);
            return failedReplacementLayout;
        }

        /// <summary>
        /// Opens the page used to locate the device being replaced. It walks old serial to node id
        /// to node to array; when every step yields a non-null, non-zero result it pushes
        /// RmaFindPage with that array and node, otherwise it falls back to RMAFindNoArrayPage. A
        /// null acmRma or old serial therefore also takes the fallback, passing acmRma as given.
        /// </summary>
        private static void showNextPage(RmaDetails acmRma, bool isModule)
        {
            bool useRmaNoArrayPage = true;
            if (acmRma != null)
            {
                if (acmRma.oldSerial != null)
                {
                    int nodeId = 0;
                    // A module is looked up through the inverter recorded for its PVM serial,
                    // while a microinverter serial gives the node id directly.
                    if (isModule)
                    {
                        JalnevelInverter inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbByPvmSerialNumber(acmRma.oldSerial);
                        if (inverter != null)
                        {
                            nodeId = inverter.NodeId;
                        }
                    }
                    else
                    {
                        nodeId = Configuration.Instance.JalnevelDatabase.GetNodeIdFromInverter(acmRma.oldSerial);
                    }
                    // Zero is treated as not found at each step, both for the node id and for the
                    // ArrayId of the loaded array.
                    if (nodeId != 0)
                    {
                        JalnevelNode node = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
                        if (node != null)
                        {
                            if (node.NodeId != 0)
                            {
                                JalnevelArray array = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(node.ArrayId);
                                if (array != null)
                                {
                                    if (array.ArrayId != 0)
                                    {
                                        // Uses the static navigation, so the page is pushed onto
                                        // the stack of the most recently constructed RmaPage; the
                                        // push is not awaited.
                                        navigation.PushAsync(new RmaFindPage(array, node, isModule));
                                        useRmaNoArrayPage = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (useRmaNoArrayPage)
            {
                navigation.PushAsync(new RMAFindNoArrayPage(acmRma, isModule));
            }
        }

        /// <summary>
        /// Hiding both sections and clearing the table undoes everything OnAppearing adds, so the
        /// next appearance rebuilds from an empty table instead of duplicating rows.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AllRmasSection.IsVisible = false;
            SendRmasButtonSection.IsVisible = false;
            AllRmasTable.Clear();
        }
    }
}
