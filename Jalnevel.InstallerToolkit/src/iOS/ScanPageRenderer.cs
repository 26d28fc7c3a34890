using System;
using System.Collections.Generic;
using CoreGraphics;
using System.Threading.Tasks;
using ObtaVel.iOS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using UIKit;

namespace Jalnevel.InstallerToolkit.iOS
{
    public partial class ScanPageRenderer : PageRenderer, IScannerRenderer
    {
        private ScanPage scanView;
        private BarcodePicker picker;
        private PickerScanDelegate pickerDelegate;
        private UILabel scanningLabel;
        private List<UILabel> lastScannedList;
        protected bool done = false;

        public override void ViewDidAppear(bool animated)
        {
            base.ViewDidAppear(animated);
            Resume();

        }

        public override void ViewDidDisappear(bool animated)
        {

            base.ViewDidDisappear(animated);

            //Stop scanning
            if (picker.IsScanning)
            {

                //Stop preview
                picker.StopScanning();
                picker.StopPreview();

                //Pause scanning
                picker.Active = false;
                picker.IsScanning = false;
                picker.IsHidden = true;
                picker.Enabled = false;
            }
        }

        /// <summary>
        /// Builds the picker once per page load; Resume is called here and again in ViewDidAppear,
        /// and both are harmless because Resume skips a picker that is already scanning.
        /// </summary>
        public override void ViewDidLoad()
        {

            base.ViewDidLoad();

            lastScannedList = new List<UILabel>();

            //Keep the page so we can call back into it
            scanView = (ScanPage)this.Element;

            //Create our Scandit picker
            picker = new BarcodePicker(
                new CGRect(0, 0, UIScreen.MainScreen.ApplicationFrame.Width, UIScreen.MainScreen.ApplicationFrame.Height),
                Helpers.Constants.scanditKey);

            //Set scan area.
            float xMargin = Convert.ToSingle(UIScreen.MainScreen.ApplicationFrame.Width * 0.2);
            // Margins of 20% each side and 35% top and bottom leave a centre band 60% wide and 30%
            // high; on a 375 by 667 frame that is about 225 by 200 points.
            float yMargin = Convert.ToSingle(UIScreen.MainScreen.ApplicationFrame.Height * 0.35);
            picker.ScanAreaMargins = new UIEdgeInsets(yMargin, xMargin, yMargin, xMargin);

            //Create our Scandit delegate
            pickerDelegate = new PickerScanDelegate();
            pickerDelegate.scannerRenderer = this;
            picker.ScanDelegate = pickerDelegate;

            //Add handler for done event
            picker.DidManualSearch += Picker_DidManualSearch;
            picker.DidCancel += Picker_DidCancel;
            // The viewfinder is sized at half the height of the rect it is given.
            picker.ViewFinderDimensionForRect += (target) => { return (float)(target.Height * 0.50); };

            //Add picker to screen
            this.View.AddSubview(picker);

            //Add the scanning line to screen.
            int labelHeight = Convert.ToInt32(yMargin / 6);
            // At 3.5 times the vertical margin the line sits near 1.225 of the frame height, below
            // the visible area; it also starts hidden.
            int offSet = Convert.ToInt32(yMargin * 3.5);

            scanningLabel = new UILabel(new CGRect(0, offSet, UIScreen.MainScreen.ApplicationFrame.Width, labelHeight));
            scanningLabel.BackgroundColor = UIColor.FromRGBA(250, 176, 2, 255);
            scanningLabel.Hidden = true;
            this.View.AddSubview(scanningLabel);

            Resume();
        }

        /// <summary>
        /// Clears the delegate's record of seen codes, so a code read before can be accepted again
        /// after resuming.
        /// </summary>
        public void Resume()
        {

            //Clear sam set
            pickerDelegate.clearSeenSet();

            //Resume scanning
            if (!picker.IsScanning)
            {
                // The frame is reset before restarting in case the picker view was resized while
                // stopped.
                picker.Frame = new CGRect(0, 0, UIScreen.MainScreen.ApplicationFrame.Width, UIScreen.MainScreen.ApplicationFrame.Height);
                picker.ReStartEngine();

                picker.Active = true;
                picker.IsScanning = true;
                picker.IsHidden = false;
                picker.Enabled = true;
                picker.StartScanning();
            }
        }

        /// <summary>
        /// Scandit may raise this event several times after closing, so the done flag ensures the
        /// page is told only once.
        /// </summary>
        private async void Picker_DidManualSearch(object sender, EventArgs e)
        {

           //Make sure we aren't saving batteries
           if (Helpers.Settings.globalSleep) {UIApplication.SharedApplication.IdleTimerDisabled = true;}

            //Clear for next run
            clearLastScanned();


            //Do nothing if already done.
            //This happens because Scandit called this inner function two-three times after close happens.
            //But who knows, maybe this gets hit two-three times and adding a check here doesn't hurt.
            if (done) { return; }

            //Mark that we are done
            done = true;

            //Dispose of our scanner
            StopScanning();

            //Perform callback in underlying view
            scanView.scanCompleted("ManualSearch");

            //Display the App Store Take Photo prompt if the photo capture feature is enabled.
            if(Helpers.Constants.photoCaptureEnabled)
            {
                // The short delay gives the scan page time to react to the result before the
                // prompt appears.
                await Task.Delay(1000);
                DisplayAppStoreRequestTakePhoto();
            }
        }

        /// <summary>
        /// Shares the done flag with manual search and a good scan, so only the first of these
        /// reports a result.
        /// </summary>
        private void Picker_DidCancel(object sender, EventArgs e)
        {
            if (done) { return; }
            done = true;
            StopScanning();
            scanView.scanCompleted("Close");
        }

        public void Close()
        {
            StopScanning();
        }

        public void clearLastScanned()
        {

            //Make sure we aren't saving batteries
            if (Helpers.Settings.globalSleep) {UIApplication.SharedApplication.IdleTimerDisabled = true;}

            //Remove all scanned labels
            foreach (UILabel label in lastScannedList)
            {
                label.Hidden = true;
            }
            lastScannedList.Clear();
        }


        /// <summary>
        /// Sender carries text, the good flag and a duplicate flag, in that order, as an object
        /// array.
        /// </summary>
        private async void pickerFoundText(object sender, EventArgs e)
        {
            // This is to prevent unwanted scanning
            // Iam not sure whether Scandit already has it. Double checking.
            if (!picker.IsScanning){
                return;
            }

            object[] arg = (object[])sender;

            string text = (string)arg[0];
            bool good = (bool)arg[1];
			bool isDuplicate = (bool)arg[2];


            //Make sure we aren't saving batteries
            if (Helpers.Settings.globalSleep) {UIApplication.SharedApplication.IdleTimerDisabled = true;}


            //Defaults to green
            UIColor fillColor = UIColor.FromRGBA(0, 224, 143, 255);
            UIColor strokeColor = UIColor.FromRGBA(1, 190, 109, 255);

            //Create our label
            var cells = picker.GetOverlayViewForBarcode(text);
            // Each overlay is shown for two seconds and then hidden; the awaits run in turn, so
            // several overlays appear one after another.
            foreach (var view in cells)
            {

                //Change color to red if we don't like this barcode
                if (!good)
                {
                    fillColor = UIColor.FromRGBA(224, 68, 56, 255);
                    strokeColor = UIColor.FromRGBA(190, 0, 0, 255);
                }

                view.Hidden = false;
                view.BackgroundColor = fillColor;
                view.Layer.BorderColor = strokeColor.CGColor;
                view.Layer.BorderWidth = 2;

                lastScannedList.Add(view);

                //Show label for 2s
                await Task.Delay(2000);
                view.Hidden = true;
                lastScannedList.Remove(view);
            }
        }

        private partial class PickerScanDelegate : ScanDelegate
        {

            public ScanPageRenderer scannerRenderer;

            /// <summary>
            /// Clears old overlays first, then handles each new code; an invalid code turns red, a
            /// code already seen is skipped, and the first accepted code ends the scan.
            /// </summary>
            public override async void DidScan(BarcodePicker picker, IScanSession session)
            {

                //Make sure we aren't saving batteries
                if (Helpers.Settings.globalSleep) {UIApplication.SharedApplication.IdleTimerDisabled = true;}

                // Sessions with no new codes leave the current overlays in place.
                if (session.NewlyRecognizedCodes.Length == 0) return;
                scannerRenderer.clearLastScanned();

                //Do nothing if scanning is done.
                if (scannerRenderer.done) { return; }

                foreach (var barcode in session.NewlyRecognizedCodes as IBarcodeResult[])
                {

                    if (!Helpers.BarcodeDataWebservice.isValidBarcode(barcode.Data))
                    {
                        object[] arg = new object[3];
                        arg[0] = barcode.Data;
                        arg[1] = false;
                        arg[2] = false;
                        scannerRenderer.pickerFoundText(arg, new EventArgs());
                    }
                    else if (sawTextAlready(barcode.Data))
                    {
                        // Do nothing if already scanned.

                    }
                    else if (!Constants.CommissioningCheck.IsCommissioningNeeded() || Helpers.Wifi<string>.isWifiSsidAwaitingProtoInfoFromBarcode(barcode.Data))
                    {
                        object[] args = new object[3];
                        args[0] = barcode.Data;
                        args[1] = true;
                        args[2] = false;
                        scannerRenderer.pickerFoundText(args, new EventArgs());

                        // Done is set before stopping, so later callbacks from the same session
                        // return early.
                        scannerRenderer.done = true;
                        scannerRenderer.StopScanning();
                        scannerRenderer.scanView.scanCompleted(barcode.Data);

                        //Display the App Store Take Photo prompt if the photo capture feature is enabled.
                        if(Helpers.Constants.photoCaptureEnabled)
                        {
                            await Task.Delay(1000);
                            scannerRenderer.DisplayAppStoreRequestTakePhoto();
                        }
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Safe to call more than once: after the first call IsScanning is false and it returns at
        /// once. The picker is kept, since ViewDidDisappear and Resume still use it, and is
        /// disposed with the renderer.
        /// </summary>
        public void StopScanning()
        {
            if (picker.IsScanning == false) { return; }
            picker.StopScanning();
            picker.StopPreview();
            picker.Enabled = false;
            picker.IsHidden = true;
            picker.Active = false;
            picker.IsScanning = false;
            picker.RemoveFromSuperview();

            //Let phone go back to sleep if its not needed
            if (Helpers.Settings.globalSleep) {UIApplication.SharedApplication.IdleTimerDisabled = false;}

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && picker != null)
            {
                picker.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
