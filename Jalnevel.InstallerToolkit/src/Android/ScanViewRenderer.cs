/*
 * Shows a Xamarin.Forms ScanView as a Scandit BarcodePicker camera view with optional overlay
 * controls. OnElementChanged and Resume rebuild the picker in three steps. Close stops and
 * disposes the old picker on the UI thread, CreateScanditView configures a new one, and
 * setLocalPicker makes it the native control and starts scanning. The picker is a static field
 * shared by all renderer instances; activeScanViews counts renderers so that Dispose releases the
 * picker and calls base.Dispose only when the count drops to zero or below. Recognized codes go
 * from DidScan to ScanView.DidScanBarcode, the hold-to-scan button toggles ScanView.scanning, and
 * SetLastScanned stacks colored result labels with a fade animation.
 */
using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Views;
using Xamarin.Forms.Platform.Android;

using ScanditBarcodePicker.Android;
using ScanditBarcodePicker.Android.Recognition;
using Android.App;
using System.Collections.Generic;
using Xamarin.Forms;
using Android.Util;
using Android.Animation;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(Jalnevel.InstallerToolkit.Android.ScanViewRenderer))]
namespace Jalnevel.InstallerToolkit.Android
{
    public class ScanViewRenderer : ViewRenderer<ScanView, global::Android.Views.View>, IOnScanListener, IScannerRenderer
    {
        private Activity activity;
        /// <summary>
        /// Incremented on each OnElementChanged with a non-null element and decremented on each
        /// Dispose.
        /// </summary>
        private static int activeScanViews = 0;

        private global::Android.Widget.Button button;
        private TextView scanningLabel;
        private static JalnevelBarcodePicker picker;
        private ScanView scanView;
        /// <summary>
        /// While true, DidScan ignores recognized codes.
        /// </summary>
        protected bool done = false;
        private List<TextView> lastScannedList;

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
        }

        /// <summary>
        /// The picker is detached from any earlier parent first, because an Android view can have
        /// only one parent; a failed detach is ignored. Setting scanView.renderer lets the shared
        /// ScanView call back into this renderer.
        /// </summary>
        private void setLocalPicker()
        {
            try
            {
				Xamarin.Forms.Platform.Android.ViewExtensions.RemoveFromParent(picker);
            }
            catch { }
            picker.SetOnScanListener(this);
            scanView.renderer = this;
            SetNativeControl(picker);
            picker.StartScanning();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ScanView> e)
        {
            base.OnElementChanged(e);
            if (Element != null)
            {
                this.activity = this.Context as global::Android.App.Activity;
                scanView = Element;
                this.lastScannedList = new List<TextView>();
                // OnElementChanged runs on the UI thread, so RunOnUiThread inside Close runs at
                // once and the old picker is gone before the new one is created.
                this.Close();
                CreateScanditView();
                setLocalPicker();
                ScanViewRenderer.activeScanViews++;
             }
        }

        void CreateScanditView()
        {
            // The license key must be set before the picker is constructed below.
            ScanditLicense.AppKey = scanView.license;
            var scanSettings = ScanSettings.Create();
            int[] symbologies = {
                Barcode.SymbologyQr,
                Barcode.SymbologyInterleaved2Of5,
                Barcode.SymbologyCode128,
                Barcode.SymbologyCode39
            };
            foreach (var symbology in symbologies)
            {
                scanSettings.SetSymbologyEnabled(symbology, true);
            }
            // Some barcodes we scan are 12 and 20 characters long. Notice a big
            // performance gain if we can cut down the range of legal lenghts parsed.
            short[] symbolCounts = new short[scanView.maxScanLength - scanView.minScanLength + 1];
            int index = 0;
            for (var i = (short)scanView.minScanLength; i <= (short)scanView.maxScanLength; i++)
            {
                symbolCounts[index++] = i;
            }
            // set it every time, because i suspect that the settings object is static
            scanSettings.GetSymbologySettings(Barcode.SymbologyCode128).SetActiveSymbolCounts(symbolCounts);
            scanSettings.RestrictedAreaScanningEnabled = false;
            // The hotspot is horizontally centered, and its vertical position is the fraction
            // given by scanHeight.
            scanSettings.SetScanningHotSpot(0.5f, scanView.scanHeight);
            // Without autoAccept the hotspot is narrowed to a 0.1-high band with high density mode
            // on. Only this mode gets the viewfinder, the scan button and the label.
            if (!scanView.autoAccept)
            {
                scanSettings.ScanningHotSpotHeight = 0.1F;
                scanSettings.HighDensityModeEnabled = true;
            }
            picker = new JalnevelBarcodePicker(Context, scanSettings);
            
            if (!scanView.autoAccept)
            {
                picker.OverlayView.SetViewfinderDimension
                   (scanView.viewFinderWidthFraction,
                    scanView.viewFinderHeightFraction,
                    0.6F,
                    0.4F);
            }
            picker.OverlayView.SetBeepEnabled(false);
            picker.OverlayView.SetVibrateEnabled(false);
            // Until we re-enable this, recalculate x coordinates when the
            // following five numbers are changed.
            picker.OverlayView.SetTorchEnabled(false);
            picker.OverlayView.SetTorchButtonMarginsAndSize(
                scanView.torchOffsetLeft, scanView.torchPadding, scanView.torchSize, scanView.torchSize);

            // Creates flat-rounded corner background for each scanning buttons
            GradientDrawable backgroundShape = new GradientDrawable();
            // The corner radius is 8 and the alpha is 190 of 255, about 75% opaque.
            backgroundShape.SetCornerRadius(8);
            backgroundShape.SetAlpha(190);
            backgroundShape.SetColor(global::Android.Graphics.Color.Black);

            this.scanningLabel = new TextView(picker.Context);

            scanningLabel.Text = scanView.scanningText;
            scanningLabel.SetTextColor(global::Android.Graphics.Color.White);
            this.scanningLabel.TextAlignment = global::Android.Views.TextAlignment.Center;
            scanningLabel.Gravity = GravityFlags.Center;
            this.scanningLabel.Visibility = ViewStates.Invisible;
            this.scanningLabel.Background = backgroundShape;

            // Calculate position on display!
            var buttonParams1 = new global::Android.Widget.RelativeLayout.LayoutParams(scanView.scanningLabelWidth, scanView.scanningLabelHeight);
            buttonParams1.LeftMargin = scanView.scanningLabelX;
            buttonParams1.TopMargin = scanView.scanningLabelY;

            var backgroundShape2 = new GradientDrawable();
            backgroundShape2.SetAlpha(80);
            backgroundShape2.SetColor(global::Android.Graphics.Color.Black);

            this.button = new global::Android.Widget.Button(picker.Context);
            this.button.Text = scanView.scanText;
            this.button.Background = backgroundShape2;
            this.button.TextSize = 40;

            // Works as hold-to-scan: pressing down starts scanning and lifting stops it. Other
            // touch actions are not handled.
            this.button.Touch += (object sender, global::Android.Views.View.TouchEventArgs theEvent) =>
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

            var buttonParams = new global::Android.Widget.RelativeLayout.LayoutParams(scanView.buttonWidth, scanView.buttonHeight);
            buttonParams.LeftMargin = scanView.buttonX;
            buttonParams.TopMargin = scanView.buttonY;
            if (!scanView.autoAccept)
            {
                picker.AddView(this.button, buttonParams);
                picker.AddView(this.scanningLabel, buttonParams1);
            }
        }


        /// <summary>
        /// Only the first newly recognized code in a session callback is forwarded. Nothing is
        /// forwarded when done is set or the list is empty.
        /// </summary>
        public async void DidScan(IScanSession session)
        {
            System.Console.WriteLine("Delegate DidScanBarcode");

            if (!done && session.NewlyRecognizedCodes.Count > 0)
            {
                var recognizedCode = session.NewlyRecognizedCodes[0];
                await scanView.DidScanBarcode(recognizedCode.Data, recognizedCode.SymbologyName);
            }
        }

        /// <summary>
        /// Does nothing when no picker exists, for example after Close or Dispose has released it.
        /// </summary>
        public void Resume()
        {
            System.Console.WriteLine("Resume Scanning");
            if (picker != null)
            {
                Close();
                this.CreateScanditView();
                setLocalPicker();
            }
        }
        /// <summary>
        /// The work runs on the UI thread. A null picker returns early, so a repeated Close only
        /// logs. A picker with no parent makes the cast or RemoveView throw, and that is ignored.
        /// Only Java exceptions are caught by the outer handler, and the final log line can run
        /// before the queued work when Close is called off the UI thread.
        /// </summary>
        public void Close()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close start");
            activity.RunOnUiThread(new System.Action(() =>
            {
                try
                {
                    // I have added this line for performance reasons
                    // in a moment of otherwise unexplained frustration.
                    // Was trying out the idea that it is better to include
                    // this line here, and not in the parse barcode code.
                    System.GC.Collect();

                    if (picker == null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close called again?!?");
                        return;
                    }
                    // Attempted fix for the camera not opening for second time from a page
                    picker.StopScanning();

                    try {
                        ((ViewGroup)picker.Parent).RemoveView(picker);
                    }
                    catch
                    {
                        //already removed from group most likely?
                    }

                    // Disposal runs through manual_dispose because JalnevelBarcodePicker's Dispose
                    // override does nothing. Clearing the field makes later Close or Resume calls
                    // see no picker.
                    picker.manual_dispose();
                    picker = null;

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close finish");
                }
                catch (Java.Lang.Exception ex)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close exception: " + ex.Message);
                }
            }));
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ScanPageRenderer: close complete");
        }

        /// <summary>
        /// Removes each label from its parent; the list itself is left unchanged.
        /// </summary>
        public void clearLastScanned()
        {
            this.lastScannedList.ForEach((TextView view) =>
            {
				Xamarin.Forms.Platform.Android.ViewExtensions.RemoveFromParent(view);
            });
        }

        /// <summary>
        /// Adds a green (good) or red label at the front of the list and fades it in over 500 ms.
        /// At the same time every label shifts down one slot, and the fifth fades out. Example:
        /// label height 60 and spacer 10 give a 70-pixel slot; at progress 0.5 the label at index 2
        /// sits at 140 + 35 = 175 and ends at 210. Labels past the fifth keep the zero alpha from
        /// their earlier fade.
        /// </summary>
        public async Task SetLastScanned(string text, bool good)
        {
            activity.RunOnUiThread(new System.Action(() =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Set Lasts Scanned " + text);
            // With no picker there is nothing to attach to, so the label is skipped.
            if (picker == null) return;

            var backgroundShape2 = new GradientDrawable();
            backgroundShape2.SetCornerRadius(8);
            backgroundShape2.SetAlpha(190);
            if (good)
            {
                backgroundShape2.SetColor(global::Android.Graphics.Color.ForestGreen);
            }
            else
            {
                backgroundShape2.SetColor(global::Android.Graphics.Color.Red);
            }
            var lastScannedView = new TextView(picker.Context);

            lastScannedView.Text = text;
            lastScannedView.SetTextColor(global::Android.Graphics.Color.White);
            lastScannedView.TextAlignment = global::Android.Views.TextAlignment.Center;
            lastScannedView.Gravity = GravityFlags.Center;
            lastScannedView.Background = backgroundShape2;
            lastScannedView.Alpha = 0;

            // Calculate position on display!
            var buttonParams1 = new global::Android.Widget.RelativeLayout.LayoutParams(scanView.lastScannedLabelWidth, scanView.lastScannedLabelHeight);
            buttonParams1.LeftMargin = scanView.lastScannedLabelX;
            buttonParams1.TopMargin = scanView.lastScannedLabelY;

            this.lastScannedList.Insert(0, lastScannedView);
            picker.AddView(lastScannedView, buttonParams1);

            ValueAnimator buttonAnimator = ValueAnimator.OfFloat(0.0f, 1.0f);
            buttonAnimator.SetDuration(500);
            buttonAnimator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs e) =>
            {
                float newValue = (float)e.Animation.AnimatedValue;

                lastScannedList[0].Alpha = newValue;
                if (lastScannedList.Count >= 5)
                {
                    lastScannedList[4].Alpha = 1.0F - newValue;
                }
                int position = 0;
                this.lastScannedList.ForEach((TextView textView) =>
                {
                    textView.TranslationY = (scanView.lastScannedLabelHeight + scanView.spacer) * position + (scanView.lastScannedLabelHeight + scanView.spacer) * newValue;
                    position++;
                });
            };

            buttonAnimator.Start();
            }));
            // Waits as long as the animation, so a caller awaiting this gives the animation
            // roughly its full time.
            await Task.Delay(new TimeSpan(0,0,0,0,500));
        }

        /// <summary>
        /// A pending result is accepted on press only if no accept is running, its rawCode is
        /// non-empty and it differs from the last accepted code. Example: scanResult "ABC" with
        /// lastScanned "ABC" is not accepted again.
        /// </summary>
        public async void StartScanning()
        {
            scanView.scanning = true;
            if (scanView.acceptRunning == false &&
                !String.IsNullOrEmpty(scanView.scanResult.rawCode) &&
                scanView.scanResult.rawCode != scanView.lastScanned.rawCode)
            {
                await scanView.AcceptScan(scanView.scanResult);
            }
        }

        public void StopScanning()
        {
            // Only the flag changes; the picker keeps scanning.
            scanView.scanning = false;
        }

        /// <summary>
        /// With two renderers, the first Dispose leaves the count at 1 and releases nothing. The
        /// shared picker and base.Dispose are handled only when the count reaches zero or below.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ScanViewRenderer Dispose");
            ScanViewRenderer.activeScanViews--;
            if (ScanViewRenderer.activeScanViews <= 0)
            {
                // Hmmm - this is what android renderers should do?
                if (picker != null)
                {
                    // Trying to test whether or not we won't crash if
                    // GC races us dispose the picker?
                    picker.StopScanning();
                    picker.manual_dispose();
                    picker = null;
                }
                base.Dispose(disposing);
            }
        }

        class JalnevelBarcodePicker : BarcodePicker
        {
            public JalnevelBarcodePicker(global::Android.Content.Context p0, ScanSettings p1) : base(p0, p1)
            {
            }
            public JalnevelBarcodePicker(global::Android.Content.Context p0) : base(p0)
            {
            }
            /// <summary>
            /// Not calling the base here means runtime-driven disposal leaves the native picker
            /// alone; only manual_dispose releases it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "JalnevelBarcodePicker Dispose");
                // everything is broken - I don't want to call the base class dispose
                // this can happen because the renderer is doing garbage collection
                // at exactly the wrong moment?
            }
            public void manual_dispose()
            {
                // this I do want!
                base.Dispose(true);
            }
        }
    }
}
