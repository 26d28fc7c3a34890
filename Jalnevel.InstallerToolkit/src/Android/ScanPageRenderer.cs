/*
 * Shows a full-screen barcode scanner over the current activity for a ScanPage, with a
 * hold-to-scan button, a done button, a scanning label and a stack of recently scanned labels.
 * OnElementChanged builds all of it, registers this renderer on the page and starts the camera
 * after a 500 ms timer; the scanner then runs continuously. Recognized codes go through DidScan to
 * the page. Holding the button only sets the page's scanning flag and may accept a result that is
 * already pending. Close sets the done flag so later scans are ignored, then stops and removes the
 * picker on the UI thread.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using ScanditBarcodePicker.Android;
using ScanditBarcodePicker.Android.Recognition;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Button = Android.Widget.Button;
using Color = Android.Graphics.Color;
using ImageButton = Android.Widget.ImageButton;
using RelativeLayout = Android.Widget.RelativeLayout;
using TextAlignment = Android.Views.TextAlignment;
using View = Android.Views.View;

namespace Jalnevel.InstallerToolkit.Android
{
    internal class ScanPageRenderer : PageRenderer, IScannerRenderer, IOnScanListener
    {
        private Activity activity;
        private ScanPage scanView = null;
        private BarcodePicker picker;
        private Button button;
        private ImageButton doneButton;
        private TextView scanningLabel;
        private List<TextView> lastScannedList;
        /// <summary>
        /// Set by Close before teardown, so DidScan stops forwarding codes even while the picker is
        /// still being removed.
        /// </summary>
        private bool done = false;

        /// <summary>
        /// Timer callback; returning false makes Device.StartTimer run it only once. The null check
        /// covers a Close that happened before the timer fired.
        /// </summary>
        private bool initScanning()
        {
            picker?.StartScanning();
            return false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // The element must be a ScanPage. Storing this renderer on it lets the page reach the
            // scanner through IScannerRenderer.
            scanView = e.NewElement as ScanPage;
            scanView.renderer = this;

            activity = Context as Activity;

            ScanditLicense.AppKey = scanView.license;

            lastScannedList = new List<TextView>();

            ScanSettings settings = ScanSettings.Create();

            int[] symbologies = new int[] {
                Barcode.SymbologyQr,
                Barcode.SymbologyInterleaved2Of5,
                Barcode.SymbologyCode128,
                Barcode.SymbologyCode39
            };

            for (int i = 0; i < symbologies.Length; i++)
            {
                settings.SetSymbologyEnabled(symbologies[i], true);
            }

            // Accepted Code 128 lengths form the inclusive range from minScanLength to
            // maxScanLength; for 10 and 12 the array is {10, 11, 12}. maxScanLength must not be
            // below minScanLength, or the array size is negative and the allocation throws.
            short[] numberOfCharacters = new short[scanView.maxScanLength - scanView.minScanLength + 1];
            int counter = 0;
            for (short i = (short) scanView.minScanLength; i <= (short) scanView.maxScanLength; i++)
            {
                numberOfCharacters[counter++] = i;
            }
            settings.GetSymbologySettings(Barcode.SymbologyCode128).SetActiveSymbolCounts(numberOfCharacters);

            // Only restrict the scanning area for speed
            settings.RestrictedAreaScanningEnabled = true;

            // Settings for increasing performance
            settings.SetScanningHotSpot(0.5f, 0.45f);
            settings.ScanningHotSpotHeight = 0.1f;
            settings.CodeCachingDuration = 2000;
            settings.CodeDuplicateFilter = 100;
            settings.HighDensityModeEnabled = true;

            picker = new BarcodePicker(Context, settings);
            picker.OverlayView.SetViewfinderDimension(0.8f, 0.1f, 0.6f, 0.4f);
            picker.OverlayView.SetBeepEnabled(false);
            picker.OverlayView.SetVibrateEnabled(false);
            picker.OverlayView.SetTorchEnabled(false);
            picker.SetOnScanListener(this);

            GradientDrawable scanningLabelShape = new GradientDrawable();
            scanningLabelShape.SetCornerRadius(8);
            scanningLabelShape.SetAlpha(190);
            scanningLabelShape.SetColor(Color.Black);

            scanningLabel = new TextView(picker.Context);
            scanningLabel.Text = scanView.scanningText;
            scanningLabel.SetTextColor(Color.White);
            scanningLabel.TextAlignment = TextAlignment.Center;
            scanningLabel.Gravity = GravityFlags.Center;
            scanningLabel.Visibility = ViewStates.Invisible;
            scanningLabel.Background = scanningLabelShape;

            var scanningLabelLayoutParams = new RelativeLayout.LayoutParams(scanView.scanningLabelWidth, scanView.scanningLabelHeight);
            scanningLabelLayoutParams.LeftMargin = scanView.scanningLabelX;
            scanningLabelLayoutParams.TopMargin = scanView.scanningLabelY;
            
            GradientDrawable buttonShape = new GradientDrawable();
            buttonShape.SetAlpha(80);
            buttonShape.SetColor(Color.Black);

            button = new Button(picker.Context);
            button.Text = scanView.scanText;
            button.Background = buttonShape;
            button.TextSize = 40;
            // Scanning is active only while the button is held: pressing down calls StartScanning
            // and lifting calls StopScanning.
            button.Touch += (object sender, View.TouchEventArgs theEvent) =>
            {
                if (theEvent.Event.Action == global::Android.Views.MotionEventActions.Down)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Start Scanning");
                    StartScanning();
                }
                else if (theEvent.Event.Action == global::Android.Views.MotionEventActions.Up)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Stop Scanning");
                    StopScanning();
                }
            };

            var buttonLayoutParams = new RelativeLayout.LayoutParams(scanView.buttonWidth, scanView.buttonHeight);
            buttonLayoutParams.LeftMargin = scanView.buttonX;
            buttonLayoutParams.TopMargin = scanView.buttonY;

            doneButton = new ImageButton(picker.Context);
            doneButton.SetImageResource(Resource.Drawable.scandone);
            doneButton.SetBackgroundColor(Color.Transparent);

            var doneButtonLayoutParams = new RelativeLayout.LayoutParams(scanView.doneButtonWidth, scanView.doneButtonHeight);
            doneButtonLayoutParams.LeftMargin = scanView.doneButtonX;
            doneButtonLayoutParams.TopMargin = scanView.doneButtonY;
            // Finishing the scan session is left to the page's Done method.
            doneButton.Click += async (object sender, System.EventArgs theEvent) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Pressed");
                await scanView.Done();
            };

            // Children added later draw on top, so the scanning label is layered above both
            // buttons.
            picker.AddView(button, buttonLayoutParams);
            picker.AddView(doneButton, doneButtonLayoutParams);
            picker.AddView(scanningLabel, scanningLabelLayoutParams);
            // The picker is layered over the existing content at full size rather than replacing
            // it, which is why Close removes it from its parent.
            activity.AddContentView(picker, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

            Device.StartTimer(new System.TimeSpan(0,0,0,0,500), initScanning); 
        }

        /// <summary>
        /// Restarts the camera only if Close has not already released the picker.
        /// </summary>
        public void Resume()
        {
            System.Console.WriteLine("Resume Scanning");
            if (picker != null)
            {
                picker.StartScanning();
            }
        }

        /// <summary>
        /// Can be called off the UI thread: the flag is set at once and the view work is posted to
        /// the UI thread. A second call finds picker null and only logs.
        /// </summary>
        public void Close()
        {
            done = true;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close start");
            activity.RunOnUiThread(() => {
                try
                {
                    System.GC.Collect();
                    if (picker == null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close called again?!?");
                        return;
                    }
                    picker.StopScanning();
                    // The picker must be detached from the content view added in OnElementChanged
                    // before it is disposed.
                    ViewGroup viewGroup = (ViewGroup) picker.Parent;
                    viewGroup.RemoveView(picker);
                    picker.Dispose();
                    picker = null;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close finish");
                }
                catch (Java.Lang.Exception ex)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close exception: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Removes every label from the screen. The list keeps its entries, so later animations
        /// still iterate over them.
        /// </summary>
        public void clearLastScanned()
        {
            lastScannedList.ForEach(view => view.RemoveFromParent());
        }

        /// <summary>
        /// Adds a label at the top of the stack, green for a good scan and red for a bad one, and
        /// fades it in. The UI work is posted without waiting, and the 500 ms delay matches the
        /// animation, so awaiting callers resume about when it ends.
        /// </summary>
        public async System.Threading.Tasks.Task SetLastScanned(string text, bool good)
        {
            activity.RunOnUiThread(() => {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Set Lasts Scanned " + text);

                if (picker == null)
                {
                    return;
                }

                GradientDrawable lastScannedShape = new GradientDrawable();
                lastScannedShape.SetCornerRadius(8);
                lastScannedShape.SetAlpha(190);
                if (good)
                {
                    lastScannedShape.SetColor(Color.ForestGreen);
                }
                else
                {
                    lastScannedShape.SetColor(Color.Red);
                }

                TextView lastScanned = new TextView(picker.Context);
                lastScanned.Text = text;
                lastScanned.SetTextColor(Color.White);
                lastScanned.TextAlignment = TextAlignment.Center;
                lastScanned.Gravity = GravityFlags.Center;
                lastScanned.Background = lastScannedShape;
                lastScanned.Alpha = 0;

                var lastScannedLayoutParams = new RelativeLayout.LayoutParams(scanView.lastScannedLabelWidth, scanView.lastScannedLabelHeight);

                lastScannedLayoutParams.LeftMargin = scanView.lastScannedLabelX;
                lastScannedLayoutParams.TopMargin = scanView.lastScannedLabelY;

                // Index 0 always holds the newest label, which is the one the animator fades in.
                lastScannedList.Insert(0, lastScanned);

                picker.AddView(lastScanned, lastScannedLayoutParams);
                // Keeps the scan button above the new label so touches still reach it.
                button.BringToFront();

                ValueAnimator animator = ValueAnimator.OfFloat(0F, 1F);
                animator.SetDuration(500);
                animator.Update += delegate (object sender, ValueAnimator.AnimatorUpdateEventArgs e) {
                    float newValue = (float)e.Animation.AnimatedValue;
                    lastScannedList[0].Alpha = newValue;
                    int position = 0;
                    lastScannedList.ForEach(textView => {
                        // Each label moves from its slot toward the next one. Example: with label
                        // height 40 and spacer 10, the newest label ends at 50, and the label
                        // pushed to position 1 starts at 50 and ends at 100. Every label therefore
                        // shifts one slot down without jumping.
                        textView.TranslationY = ((scanView.lastScannedLabelHeight + scanView.spacer) * position) + ((scanView.lastScannedLabelHeight + scanView.spacer) * newValue);
                        position++;
                    });
                };
                animator.Start();
            });
            await System.Threading.Tasks.Task.Delay(new System.TimeSpan(0, 0, 0, 0, 500));
        }

        public async void StartScanning()
         {
            scanView.scanning = true;
            scanningLabel.Visibility = ViewStates.Visible;
            // A code recognized before the button was pressed is accepted now. This is skipped if
            // an accept is already running, the result is empty, or it equals the last accepted
            // code.
            if (!scanView.acceptRunning && !string.IsNullOrEmpty(scanView.scanResult.rawCode) && scanView.scanResult.rawCode != scanView.lastScanned.rawCode)
            {
                await scanView.AcceptScan(scanView.scanResult);
            }
        }

        public void StopScanning()
        {
            scanView.scanning = false;
            scanningLabel.Visibility = ViewStates.Invisible;
            // Don't stop the scanner since it will just accept the next one
        }

        public void DidCancel()
        {
        }

        public void DidManualSearch(string text)
        {
        }

        /// <summary>
        /// Only the first newly recognized code of each callback is passed to the page, and nothing
        /// is forwarded after Close.
        /// </summary>
        public async void DidScan(IScanSession session)
        {
            if (!done)
            {
                if (session.NewlyRecognizedCodes.Count > 0)
                {
                    Barcode barcode = session.NewlyRecognizedCodes[0];
                    await scanView.DidScanBarcode(barcode.Data, barcode.SymbologyName);
                }
            }
        }
    }
}
