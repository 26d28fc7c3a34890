/*
 * Holds barcode scanning state and overlay layout for a scanner renderer, and turns raw reads into
 * one awaited ScannedData result. A caller gets a pending task from ScanAsync. The renderer passes
 * reads to DidScanBarcode, which drops repeats within three seconds and, while scanning is set,
 * hands the read to AcceptScan. AcceptScan processes one scan at a time and queues the rest.
 * processScan parses the code, picks the serial for scanType, runs validateFunc and then the
 * default validator, gives vibration, sound and label feedback, and completes the pending task on
 * an accepted result. OnSizeAllocated fills the public layout fields.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using System.Threading.Tasks;
using Plugin.Vibrate;

namespace Jalnevel.InstallerToolkit
{
	public class ScanView : View
	{
        /// <summary>
        /// Left edge of the torch button. It is computed from the width before density scaling,
        /// unlike the other layout fields.
        /// </summary>
        public int torchOffsetLeft;
        public int spacer;
        public int viewFinderHeight;
        public int scanningLabelHeight;
        public int scanningLabelWidth;
        public int scanningLabelX;
        public int scanningLabelY;
        public int lastScannedLabelHeight;
        public int lastScannedLabelWidth;
        public int lastScannedLabelX;
        public int lastScannedLabelY;
        public int buttonHeight;
        public int buttonWidth;
        public int buttonX;
        public int buttonY;


        /// <summary>
        /// When true, each layout pass sets scanning and uses a taller viewfinder.
        /// </summary>
        public bool autoAccept = true;

        /// <summary>
        /// Must be assigned before the first size allocation, because OnSizeAllocated calls Resume
        /// on it.
        /// </summary>
        public IScannerRenderer renderer;

        public const float landScapeHeight = 0.4f;
        public const float landScapeWidth = 0.6f;

        public ScanType scanType;
        /// <summary>
        /// When false, an accepted scan closes the renderer.
        /// </summary>
        public bool auto;

        /// <summary>
        /// Holds scans that arrived while another was being processed or while no request was
        /// pending; they are taken newest first.
        /// </summary>
        private List<ScanResult> scans = new List<ScanResult>();

        /// <summary>
        /// The last raw read from DidScanBarcode, compared with the next read to drop repeats.
        /// </summary>
        public ScanResult scanResult = new ScanResult()
        {
            Success = false,
            rawCode = null,
            validatedCode = null,
            time = DateTime.Now
        };

        /// <summary>
        /// The most recent result handed to processScan, whatever its outcome.
        /// </summary>
        public ScanResult lastScanned = new ScanResult()
        {
            Success = false,
            rawCode = null,
            validatedCode = null,
            time = DateTime.Now
        };

        public string license = "YOUR_SCANDIT_LICENSE_KEY";

        public int minScanLength = 9;
        public int maxScanLength = Configuration.Instance.GetScanMaxLength() + 4;

        /// <summary>
        /// Optional caller check on the parsed data, run before the default validator.
        /// </summary>
        public Func<ScannedData, ValidateResult> validateFunc;

        /// <summary>
        /// The pending result for the latest ScanAsync call; it is null until the first call.
        /// </summary>
        private TaskCompletionSource<ScannedData> tcs;

        public float viewFinderHeightFraction = 0.1f;
        public float viewFinderWidthFraction = 0.8f;
        public float scanHeight = 0.5f;
        private float? baseScanHeight;

        public int torchSize = 40;
        public int torchPadding = 5;

        /// <summary>
        /// Reads are passed to AcceptScan only while this is set.
        /// </summary>
        public bool scanning;
        public bool acceptRunning;

        public string scanText = Localization.JalnevelLocalization.GetLocalizedString("Scan");
        public string scanningText = Localization.JalnevelLocalization.GetLocalizedString("Scanning");

        public ScanView()
		{
		}

        /// <summary>
        /// If validateFunc is left null, only the parsed data's default validator decides whether a
        /// scan is accepted.
        /// </summary>
        public ScanView(ScanType scanType, Func<ScannedData, ValidateResult> validateFunc = null, bool autoAccept = true)
        {
            this.scanType = scanType;
            this.validateFunc = validateFunc;
            this.autoAccept = autoAccept;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            if(autoAccept)
            {
                scanning = true;
            }
            
            base.OnSizeAllocated(width, height);

            double scanWidth = width;

            height *= Configuration.Instance.density;
            width *= Configuration.Instance.density;

            // Every size below is a fraction of the scaled height. For example, a height of 700
            // gives spacer 7 and buttonHeight 150 (700·3/14), so buttonY is 550.
            spacer = (int)(height * 0.01);
            buttonHeight = (int)(height * (double)3 / (double)14);
            buttonWidth = (int)width + 1;
            buttonX = -1;
            buttonY = (int)(height - buttonHeight);

            // This moves the scan centre up by half the button's share of the height, measured
            // from the value the field held before the first size allocation.
            baseScanHeight = baseScanHeight ?? scanHeight;
            // Continuing the example with a base of 0.5, scanHeight becomes 0.5 − 150/700/2 ≈
            // 0.393, which puts the scan centre near 275.
            scanHeight = baseScanHeight.Value - (float)((buttonHeight / height) / 2);

            if (autoAccept)
            {
                viewFinderHeightFraction = 0.3f;
            }

            viewFinderHeight = (int)(viewFinderHeightFraction * height);

            scanningLabelHeight = (int)(height * 0.05);
            scanningLabelWidth = (int)(width / 4);
            scanningLabelX = (int)((width - scanningLabelWidth) / 2);
            // Places the scanning label just above the viewfinder. With the auto-accept viewfinder
            // of 210 in the same example, this gives 275 − 105 − 35 − 7 = 128.
            scanningLabelY = (int)(height * scanHeight - viewFinderHeight / 2 - scanningLabelHeight - spacer);

            lastScannedLabelHeight = (int)(height * 0.05);
            lastScannedLabelWidth = (int)(width * 0.85);
            lastScannedLabelX = ((int)width - lastScannedLabelWidth) / 2;

            // Centres the last-scanned label on the viewfinder's bottom edge, using integer
            // halves: 275 + 105 − 17 = 363 in the same example.
            lastScannedLabelY = (int)(height * scanHeight + viewFinderHeight / 2 - lastScannedLabelHeight / 2);

            torchOffsetLeft = (int)scanWidth - torchSize - torchPadding;
            renderer.Resume();
        }

        /// <summary>
        /// Each call replaces the completion source, so a later accepted scan completes only the
        /// latest caller's task.
        /// </summary>
        public Task<ScannedData> ScanAsync()
        {
            tcs = new TaskCompletionSource<ScannedData>();
            return tcs.Task;
        }

        /// <summary>
        /// TrySetCanceled does nothing if the task has already finished; otherwise awaiting callers
        /// get a cancellation exception.
        /// </summary>
        public void cancelScan()
        {
            if(tcs != null)
            {
                tcs.TrySetCanceled();
            }
        }

        public async Task DidScanBarcode(string barcode, string type)
        {
            try
            {
                // A read equal to the stored code within three seconds is skipped. For example,
                // the same code read at 0 s and 2 s counts once, but is read again at 4 s because
                // a skipped read does not reset the time.
                if (scanResult.rawCode == barcode)
                {
                    if (scanResult.time.AddSeconds(3) > DateTime.Now)
                    {
                        //We just scanned this barcode so skip;
                        return;
                    }
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "barcode scanned: {0}, '{1}'", type, barcode);
                // The stored result is replaced even while scanning is off, so the repeat window
                // starts from the latest read.
                scanResult = new ScanResult()
                {
                    Success = true,
                    rawCode = barcode.Trim(),
                    validatedCode = null,
                    time = DateTime.Now,
                };

                if (scanning)
                {
                    Console.WriteLine("Did scan barcode and scanning in prgoress, accept scan");
                    await AcceptScan(scanResult);
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller of DidScanBarcode never
                // sees them.
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Exception: " + ex.ToString());
                DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Exception: " + ex.StackTrace);
                Console.WriteLine("Scanning may have completed");
            }
        }

        /// <summary>
        /// A scan is queued instead of processed when another is already running, or when there is
        /// no pending, uncompleted request.
        /// </summary>
        public async Task AcceptScan(ScanResult localScanResult)
        {
            if(acceptRunning || tcs == null || tcs.Task.IsCompleted)
            {
                Console.WriteLine("Add to List, already accepting");
                scans.Add(localScanResult);
                return;
            }

            Console.WriteLine("Accepting Scan");
            // This flag is the only guard against processing scans concurrently. Every path out of
            // processScan must leave it false, and the finally block around the await clears it again.
            acceptRunning = true;

            try
            {
                await processScan(localScanResult);
            }
            finally
            {
                acceptRunning = false;
            }

            // After processing, only the newest queued scan is accepted next, and older entries
            // wait for later rounds. processScan drops any that are more than three seconds old.
            if(scans.Count > 0)
            {
                Console.WriteLine("Scans in queue, running accept");

                ScanResult next = scans[scans.Count - 1];
                scans.Remove(next);

                await AcceptScan(next);
            }
        }

        public void clearLastscanned()
        {
            this.renderer.clearLastScanned();
        }

        public async Task processScan(ScanResult localScanResult)
        {
            lastScanned = localScanResult;

            if (localScanResult.rawCode != null)
            {
                // Results older than three seconds are dropped, which discards stale scans taken
                // from the queue.
                if((DateTime.Now - localScanResult.time).TotalSeconds > 3)
                {
                    acceptRunning = false;
                    Console.WriteLine("Scan result to old");
                    return;
                }
            }
            else
            {
                acceptRunning = false;
                Console.WriteLine("Scan result null");
                return;
            }

            ScannedData data = ScannedStringParserUtility.ParseSerialString(localScanResult.rawCode);

            // This starts from the parser's success. The chain below also requires a serial of the
            // kind scanType asks for, so a PV scan type with only a PCU serial parsed ends as an
            // invalid scan.
            bool typeMatches = data.ScanSuccessful;

            if(typeMatches)
            {
                if(scanType == ScanType.ENVOY && !string.IsNullOrEmpty(data.EnvoySerialNumber))
                {
                    localScanResult.validatedCode = data.EnvoySerialNumber;
                }
                else if(scanType == ScanType.NSR && !string.IsNullOrEmpty(data.NsrSerialNumber))
                {
                    localScanResult.validatedCode = data.NsrSerialNumber;
                }
                else if(scanType == ScanType.PCU && !string.IsNullOrEmpty(data.PcuSerialNumber))
                {
                    localScanResult.validatedCode = data.PcuSerialNumber;
                    typeMatches = true;
                }
                else if(scanType == ScanType.ACB && !string.IsNullOrEmpty(data.AcbSerialNumber))
                {
                    localScanResult.validatedCode = data.AcbSerialNumber;
                    typeMatches = true;
                }
                else if(scanType == ScanType.ACM && !string.IsNullOrEmpty(data.AcmSerialNumber))
                {
                    localScanResult.validatedCode = data.AcmSerialNumber;
                    typeMatches = true;
                }
                else if (scanType == ScanType.PV && !string.IsNullOrEmpty(data.PvSerialNumber))
                {
                    localScanResult.validatedCode = data.PvSerialNumber;
                    typeMatches = true;
                }
                else if(scanType == ScanType.ACM_RMA && 
                        (!string.IsNullOrEmpty(data.AcmSerialNumber) || !string.IsNullOrEmpty(data.PvSerialNumber) || !string.IsNullOrEmpty(data.PcuSerialNumber)))
                {
                    // For ACM_RMA the ACM serial takes priority, then the PV serial, then the PCU
                    // serial.
                    if (data.AcmSerialNumber != null)
                    {
                        localScanResult.validatedCode = data.AcmSerialNumber;
                    }
                    else if (data.PvSerialNumber != null)
                    {
                        localScanResult.validatedCode = data.PvSerialNumber;
                    }
                    else if (data.PcuSerialNumber != null)
                    {
                        localScanResult.validatedCode = data.PcuSerialNumber;
                    }
                    typeMatches = true;
                }
                else
                {
                    typeMatches = false;
                }
            }

            if(!typeMatches)
            {
                // A 500 ms vibration and the failure sound run on a separate task that is not
                // awaited, so they do not hold up the label update.
                new Task(() =>
                {
                    CrossVibrate.Current.Vibration(500);
                    Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.IAudioService>().playFailureAudio();
                }).Start();

                await this.renderer.SetLastScanned(Localization.JalnevelLocalization.GetLocalizedString("InvalidScan"), false);

                acceptRunning = false;
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, string.Format("{0} doesn't match allowed patterns", localScanResult.rawCode));
                return;
            }

            localScanResult.Success = true;

            // Because the result starts as OkKeepScanning, validateFunc always runs when it is
            // set. Any Ok result, whether from validateFunc or from the default, is then replaced
            // by the data's default validator for this scanType. DuplicateScan, NoMatchScan,
            // MatchStopScanning and IgnoreScan returned by validateFunc are kept as they are.
            ValidateResult result = ValidateResult.OkKeepScanning;

            if(result == ValidateResult.OkKeepScanning && validateFunc != null)
            {
                result = validateFunc(data);
            }

            if (result == ValidateResult.OkKeepScanning || result == ValidateResult.OkStopScanning)
            {
                result = data.defaultValidator(scanType);
            }

            switch (result)
            {
                case ValidateResult.DuplicateScan:
                case ValidateResult.NoMatchScan:
                    new Task(() =>
                    {
                        CrossVibrate.Current.Vibration(500);
                        Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.IAudioService>().playFailureAudio();
                    }).Start();

                    if (result == ValidateResult.DuplicateScan)
                    {
                        await this.renderer.SetLastScanned(Localization.JalnevelLocalization.GetLocalizedString("Duplicate"), false);
                    }
                    else
                    {
                        await this.renderer.SetLastScanned(Localization.JalnevelLocalization.GetLocalizedString("NoMatch") + ": " + localScanResult.validatedCode, false);
                    }

                    acceptRunning = false;
                    Console.WriteLine("Scan result duplicate");
                    break;
                // Each of these three results completes the pending request, including
                // OkKeepScanning.
                case ValidateResult.OkKeepScanning:
                case ValidateResult.OkStopScanning:
                case ValidateResult.MatchStopScanning:

                    var vib = Task.Factory.StartNew(() =>
                    {
                        CrossVibrate.Current.Vibration(500);
                        Xamarin.Forms.DependencyService.Get<Jalnevel.InstallerToolkit.IAudioService>().playSuccessAudio();
                    });

                    if (result == ValidateResult.MatchStopScanning)
                    {
                        await this.renderer.SetLastScanned(Localization.JalnevelLocalization.GetLocalizedString("Match") + ": " + localScanResult.validatedCode, true);
                    }
                    else
                    {
                        await this.renderer.SetLastScanned(Localization.JalnevelLocalization.GetLocalizedString("Scanned") + ": " + localScanResult.validatedCode, true);
                    }

                    if (!auto)
                    {
                        this.renderer.Close();
                    }

                    Console.WriteLine("Scanned completed");

                    // A request that is already completed, for example by an earlier accepted scan
                    // with no ScanAsync call since, is left as is.
                    if (tcs.Task.IsCompleted)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Task Complete, a new scan has not been requested but has been scanned, skipping");
                    }
                    else
                    {
                        tcs.SetResult(data);
                    }
                    break;

                // IgnoreScan gives no feedback and leaves the request pending, so scanning
                // continues.
                case ValidateResult.IgnoreScan:
                    break;
            }
        }
    }
}
