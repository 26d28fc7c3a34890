/*
 * Renders a ScanView by placing the page's barcode picker under a prompt label and, by scan mode,
 * buttons for entering serial numbers by hand. A nested delegate gets recognised codes from the
 * picker and passes each, stripped of line breaks, to processScan. processScan shows a green or
 * red label that fades out, sends the text to scanView.scanList, and on a good, accepted scan
 * either resets the prompt for the commission and RMA modes or records the scan and closes the
 * scanner. The element's ScanResume and ScanClear actions run Resume and clearLastScanned. The
 * done field keeps scans from overlapping, and Global.customScanAction is read and reset to none
 * along the way.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using CoreGraphics;
using ObtaVel.iOS;
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Plugin.Vibrate;

using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer(typeof(ScanView), typeof(ScanViewRenderer))]

namespace Jalnevel.InstallerToolkit.iOS
{
    public partial class ScanViewRenderer : ViewRenderer<ScanView, UIView>, IScannerRenderer
    {
        /// <summary>
        /// Shared by every renderer instance; CreateScanditView adds one each time it sets up a
        /// picker.
        /// </summary>
        static int activeScanViews = 0;

        /// <summary>
        /// Holds the feedback labels added by processScan; a label whose fade has started has Tag
        /// -323232, and clearLastScanned removes those.
        /// </summary>
        List<UILabel> lastScannedList;

        ScanView scanView;

        PickerScanDelegate pickerDelegate;

        UILabel scanningLabel;
        /// <summary>
        /// True from a good scan until processScan has finished with it; while true, new scans
        /// return at once.
        /// </summary>
        protected bool done = false;

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            base.OnElementPropertyChanged(sender, e);
        }

        void setLocalPicker() {
        }

        /// <summary>
        /// A null NewElement means the renderer is losing its element, so no setup is done; each
        /// new element gets a fresh picker setup and new actions.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<ScanView> e) {
            base.OnElementChanged(e);

            if (e.NewElement == null)
                return;

            scanView = e.NewElement as ScanView;

            CreateScanditView();

            // These actions let the shared ScanView resume or clear the scanner without a
            // reference to this renderer.
            scanView.ScanResume = () => {
                Resume();

            };

			scanView.ScanClear = () => {
				clearLastScanned();
				// Labels are cleared at once, while the view's own clearView runs later on the
				// main thread.
				Device.BeginInvokeOnMainThread ( async() => {
					await scanView.clearView();

				});
			};
        }

        /// <summary>
        /// Sizes everything from the renderer's Frame and the screen bounds when the element is
        /// set; the prompt sits 40 points above mid-screen, e.g. y = 293.5 on a 667-point screen.
        /// </summary>
        void CreateScanditView() {
            done = false;

            lastScannedList = new List<UILabel>();

            // Set up the barcode scanner.
            pickerDelegate = new PickerScanDelegate();
            // The back reference lets DidScan call processScan on this renderer.
            pickerDelegate.scannerRenderer = this;

            scanningLabel = new UILabel(new CGRect(0, (UIScreen.MainScreen.Bounds.Bottom / 2) - 40, Frame.Width, 25));
            scanningLabel.Text = "Scan an jalnevel label.";
            scanningLabel.TextAlignment = UITextAlignment.Center;
            scanningLabel.TextColor = UIColor.White;
            this.AddSubview(scanningLabel);

            // The same delegate receives scan and overlay UI callbacks; Dispose detaches both
            // before the picker is destroyed.
            scanView.picker.Delegate = pickerDelegate;
            scanView.picker.OverlayView.UIDelegate = pickerDelegate;

            int y = (int)Frame.Top;
            int x = (int)Frame.Left;
            scanView.picker.ViewFrame = new CGRect(x, y, Frame.Width, Frame.Height);

            // Show the camera selector.
            scanView.picker.OverlayView.ShouldShowCameraSelector = true;

            activeScanViews++;

            this.AddSubview(scanView.picker);

            // The five commission and RMA modes get a manual serial-number button; on a 667-point
            // screen it sits at y = 532 and the optional button below it at y = 587, each 50 tall,
            // inset 10 points per side.
            if (scanView.scanAction.customScanAction == CustomScanAction.programCommission ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaIntoSite ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfSite ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaIntoBatch ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfBatch) {

                if (!Global.toolkitIsFieldTool) {

                    UIButton wanTicken = null;

                    wanTicken = UIButton.FromType(UIButtonType.RoundedRect);
                    wanTicken.AccessibilityTraits = UIAccessibilityTrait.Button;
                    wanTicken.Frame = new CGRect(10, UIScreen.MainScreen.Bounds.Bottom - 80, UIScreen.MainScreen.Bounds.Right - 20, 50);
                    wanTicken.SetTitle(Global.GetLocalizedLabel("mb_sa_enter_serial_number"), UIControlState.Normal);
                    wanTicken.BackgroundColor = UIColor.FromRGB(8, 124, 154);
                    wanTicken.TouchUpInside += (object sender, EventArgs eva) => {
                        InserterdSerialNumberView insView = new InserterdSerialNumberView(this);
                        insView.ShowView();
                    };
					// This test reads Global.customScanAction, not the view's own action, so the
					// extra button is left out while the global action is an RMA out-of mode.
					if ( Global.customScanAction != CustomScanAction.rmaOutOfSite && Global.customScanAction != CustomScanAction.rmaOutOfBatch ) {
						AddSubview ( wanTicken );
					}
                }

                UIButton manualButton = null;

                manualButton = UIButton.FromType(UIButtonType.RoundedRect);
                manualButton.AccessibilityTraits = UIAccessibilityTrait.Button;
                manualButton.Frame = new CGRect(10, UIScreen.MainScreen.Bounds.Bottom - 135, UIScreen.MainScreen.Bounds.Right - 20, 50);
                manualButton.SetTitle(Global.GetLocalizedLabel("mb_sa_add_inverter_by_serial_number_label"), UIControlState.Normal);
                manualButton.BackgroundColor = UIColor.FromRGB(8, 124, 154);
                manualButton.TouchUpInside += (object sender, EventArgs eva) => {
                    GetInverterSerialNumberView inputView = new GetInverterSerialNumberView(this);
                    inputView.ShowView();
                };

                AddSubview(manualButton);
            } else {

                // Only switchAction gets a button in other modes; for the rest the button is
                // created but never added.
                UIButton wanTicken = null;

                wanTicken = UIButton.FromType(UIButtonType.RoundedRect);
                if (scanView.scanAction.customScanAction == CustomScanAction.switchAction) {
                    wanTicken.AccessibilityTraits = UIAccessibilityTrait.Button;
                    wanTicken.Frame = new CGRect(10, UIScreen.MainScreen.Bounds.Bottom - 80, UIScreen.MainScreen.Bounds.Right - 20, 50);
                    wanTicken.SetTitle(Global.GetLocalizedLabel("mb_sa_add_switch_manually"), UIControlState.Normal);
                    wanTicken.BackgroundColor = UIColor.FromRGB(8, 124, 154);
                    wanTicken.TouchUpInside += (object sender, EventArgs eva) => {
                        InserterdSerialNumberView insView = new InserterdSerialNumberView(this);
                        insView.ShowView();
                    };

                    AddSubview(wanTicken);
                }
            }
        }

        public void Close() {

        }

        /// <summary>
        /// Clears faded labels and, in the five multi-scan modes, sets the prompt to two lines
        /// asking for more scans or a return to review.
        /// </summary>
        public void Resume() {
            clearLastScanned();
            if (scanView.scanAction.customScanAction == CustomScanAction.programCommission ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfSite ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfBatch ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaIntoSite ||
                scanView.scanAction.customScanAction == CustomScanAction.rmaIntoBatch) {
                scanningLabel.Text = "Scan an jalnevel label.\nWhen done, hit the back button to review.";
            }
        }

        /// <summary>
        /// Two passes: the first takes every tagged label off the screen, the second keeps only
        /// untagged ones; e.g. three labels, two tagged, leaves one. lastScannedList must be set,
        /// and Dispose sets it to null.
        /// </summary>
        public void clearLastScanned() {
            Console.WriteLine("cleraLastScanned " + lastScannedList.Count);
            List<UILabel> newList = new List<UILabel>();
            foreach (UILabel label in lastScannedList) {
                if (label is UILabel) {
                    UILabel lastScan = (UILabel)label;
                    if (lastScan.Tag==-323232) {
                        lastScan.RemoveFromSuperview();
                    }
                }
            }
            foreach (UILabel label in lastScannedList) {
                if (label.Tag!=-323232) {
                    newList.Add(label);
                }
            }
            lastScannedList = newList;
        }
        public void StopScanning() {
            scanView.picker.StopScanning();

        }

        /// <summary>
        /// Delegates are detached before the picker is stopped, removed and destroyed, so late
        /// picker callbacks do not reach this renderer.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (scanView != null && scanView.picker != null) {
                scanView.picker.StopScanning();
                scanView.picker.Delegate = null;
                scanView.picker.OverlayView.UIDelegate = null;
                scanView.picker.RemoveFromSuperview();
                scanView.picker.StopCapturing();
                scanView.picker.Destroy();
                scanView.picker.Dispose();

                pickerDelegate = null;
            }
            scanView = null;
            lastScannedList = null;

            scanningLabel = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// DidScan is async void, so a new batch of codes can arrive while one is being awaited;
        /// done makes those calls return at once. The caller waits on tcs, not on the main-thread
        /// work.
        /// </summary>
        async Task processScan(String text, bool good) {
            if (done)
                return;

            var tcs = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(async () =>
            {
                var backColor = UIColor.Green;
                if (!good) {
                    backColor = UIColor.Red;
                }
                UILabel label = new UILabel();
                label.Text = text;
				label.LineBreakMode = UILineBreakMode.LastChar;
                label.BackgroundColor = backColor;
                label.TextAlignment = UITextAlignment.Center;
                label.TextColor = UIColor.Black;
                label.Layer.CornerRadius = 5;
                label.Layer.MasksToBounds = true;

                int i = 0;

                // A good scan stops the picker and clears old labels before scanList is awaited,
                // so no more codes come in during that call.
                if (good) {
                    done = true;
                    StopScanning();
                    clearLastScanned();
                }
                // Both good and bad scans are passed on; only a good scan acts on the result.
                bool success = await scanView.scanList(text);
                if (good) {

					// For RMA out-of modes the global action is set here, then copied into
					// tempAction and reset to none, so it is used by one scan only.
					CustomScanAction tempAction = CustomScanAction.none;

                    if (success) {
                        if (scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfSite ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaIntoSite ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfBatch ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaIntoBatch) {
                            StopScanning();
                        }

						if ( scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfSite ) { 
							Global.customScanAction = CustomScanAction.rmaOutOfSite;
						}
						if ( scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfBatch ) { 
							Global.customScanAction = CustomScanAction.rmaOutOfBatch;
						}
						if ( Global.customScanAction != CustomScanAction.none ) {
							System.Console.WriteLine ( "actionis  " + Global.customScanAction );
							tempAction = Global.customScanAction;
							Global.customScanAction = CustomScanAction.none;
						}
						System.Console.WriteLine ( "actionis  " + tempAction );
						if (tempAction==CustomScanAction.none) {
						// Auto-clear runs only when no custom action was used, waiting
						// autoScanClearWaitTime seconds, e.g. 3 becomes 3000 ms.
						if (Global.autoScanClear) {
							await Task.Delay(Global.autoScanClearWaitTime * 1000);
							clearLastScanned();
							await scanView.clearView();
						}
						}
                        // Multi-scan modes keep the scanner screen and only reset the prompt;
                        // other modes record the scan and close the scanner.
                        if (scanView.scanAction.customScanAction == CustomScanAction.programCommission ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfSite ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaOutOfBatch ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaIntoSite ||
                            scanView.scanAction.customScanAction == CustomScanAction.rmaIntoBatch) {
                            scanningLabel.Text = "Scan an jalnevel label.\nWhen done, hit the back button to review.";
                        } else {
                            try {
                                // Any failure while recording or reloading the page is swallowed,
                                // so the scanner still closes.
                                Global.lastScan.Add(new scanItem(text, true, DateTime.Now, false));
                                Device.BeginInvokeOnMainThread(() => {
                                    Global.lastScanPage.LoadQueryComponent();
                                });
                            } catch {

                            }
                            // Completing tcs here lets processScan's caller continue before
                            // CloseScanner finishes; TrySetResult below then does nothing.
                            tcs.SetResult(true);
                            await scanView.CloseScanner(true, "The item scanned was added");
							if (Global.customScanAction == CustomScanAction.systemLayoutViewRequest) {
								Global.customScanAction = CustomScanAction.none;
							}
							if (Global.customScanAction == CustomScanAction.programCommission) {
								Global.customScanAction = CustomScanAction.none;;
							}
                        }
                    }
                    // done is cleared whether or not scanList accepted the text, so the next good
                    // scan is handled.
                    done = false;
                    CrossVibrate.Current.Vibration(TimeSpan.FromSeconds(3));
                } else {
                    CrossVibrate.Current.Vibration(TimeSpan.FromSeconds(1));
                }

                // i stays 0, so each label sits 25 points tall at mid-screen, e.g. y = 333.5 on a
                // 667-point screen.
                label.Frame = new CGRect(scanningLabel.Frame.Left + 20, (UIScreen.MainScreen.Bounds.Bottom / 2) + (25 * i), Frame.Width - 40, 25);

				label.BecomeFirstResponder();

                AddSubview(label);
                lastScannedList.Add(label);
                // A 2-second fade of the newest label; the block tags it so a later
                // clearLastScanned removes it.
                UIView.Animate(2, 0, UIViewAnimationOptions.Autoreverse, () => {
                    Console.WriteLine("WHAT THE HELLLLL " + lastScannedList.Count);
                    UILabel lastScan = lastScannedList[lastScannedList.Count - 1];
                    lastScan.Tag = -323232;
                    lastScan.Alpha = 0f;
                }, () => {
                });
                // TrySetResult is used because the close path may already have set the result.
                tcs.TrySetResult(true);
            });
            await tcs.Task;
            return;
        }

        private class PickerScanDelegate : ObtaVel.iOS.ScanDelegate {

            public ScanViewRenderer scannerRenderer;

            /// <summary>
            /// Every newly recognised code is handled in turn, with each Global.cr and Global.lf
            /// removed and barcode.Best passed as the good flag.
            /// </summary>
            public async override void DidScan(BarcodePicker picker, IScanSession session) {
                Console.WriteLine("about to call ");

                foreach (Barcode barcode in session.NewlyRecognizedCodes) {
                    Console.WriteLine("AIso about to call");
                    await scannerRenderer.processScan(barcode.Data.Replace(Global.cr.ToString(), "").Replace(Global.lf.ToString(), ""), barcode.Best);
                }
            }
        }
    }
}
