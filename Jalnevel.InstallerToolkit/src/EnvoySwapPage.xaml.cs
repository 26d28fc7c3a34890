/*
 * Collects the serial numbers of an Envoy being replaced and of its replacement, checks them, and
 * hands a valid pair to EnvoySwapStatusPage, which runs the swap. Each serial can be typed or
 * filled by a camera scan. Finishing typed input trims the text and shows an alert if the serial
 * is invalid. A scan runs in a modal ScanPage, which rejects a code equal to the other entry. The
 * swap button validates both serials, refuses to start while connected in AP mode or without a
 * network, and asks for a final confirmation before pushing the status page. That page calls
 * onReplaceAttemptComplete when it closes, and the swapRunning flag blocks a second start until
 * this page appears again.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public partial class EnvoySwapPage : BaseContentPage {

        private const int pagePadding = 10;

        /// <summary>
        /// Set just before the status page is pushed and cleared in OnAppearing, so taps on the
        /// swap button while a swap is under way return at once.
        /// </summary>
        bool swapRunning;
        /// <summary>
        /// True only when the constructor got a non-empty old serial, which makes
        /// onReplaceAttemptComplete go back to the previous page instead of switching to home.
        /// </summary>
        bool fromEnvoyDetailsPage;
        EnvoyDetailsPage envoyDetailsPage;
        SystemOverview systemOverview;
        /// <summary>
        /// A non-empty oldEnvoySerial locks the old serial: it is shown in a label instead of the
        /// editable entry, the scan icon is hidden, and the instruction text uses the variant for
        /// that case. envoyDetailsPage and systemOverview may be null; they are only used after a
        /// successful swap.
        /// </summary>
        public EnvoySwapPage(SystemOverview systemOverview, string oldEnvoySerial = null, EnvoyDetailsPage envoyDetailsPage = null) {

			InitializeComponent();
			this.envoyDetailsPage = envoyDetailsPage;
			this.systemOverview = systemOverview;
			swapRunning = false;

			// They might have clicked the swap envoy button on the envoy details page.
			if (!string.IsNullOrEmpty(oldEnvoySerial)) {
				fromEnvoyDetailsPage = true;
				OldEnvoyEntry.Text = oldEnvoySerial;
				OldEnvoyEntry.IsVisible = false;
				OldSerialCameraImage.IsVisible = false;
				OldEnvoyLockedLabel.Text = oldEnvoySerial;
				OldEnvoyLockedLabel.IsVisible = true;
				ReplaceEnvoyInstructions3.Text = JalnevelLocalization.GetLocalizedString("ReplaceEnvoyInstructions3b");
			} else {
				OldEnvoyEntry.IsVisible = true;
				OldEnvoyLockedLabel.IsVisible = false;
				ReplaceEnvoyInstructions3.Text = JalnevelLocalization.GetLocalizedString("ReplaceEnvoyInstructions3a");
			}

            // Both on if button and on done accept.
            OldEnvoyEntry.OnCompleteAction = () => {
                if (!string.IsNullOrEmpty(OldEnvoyEntry.Text)) {
                    OldEnvoyEntry.Text = OldEnvoyEntry.Text.Trim();
                    validateEnvoySerialNumber(OldEnvoyEntry.Text);
                }
            };
			OldEnvoyEntry.Completed += (object sender, EventArgs e) => {
                if (!string.IsNullOrEmpty(OldEnvoyEntry.Text)) {
                    OldEnvoyEntry.Text = OldEnvoyEntry.Text.Trim();
                    validateEnvoySerialNumber(OldEnvoyEntry.Text);
                }
            };

            // Both on if button and on done accept.
            NewEnvoyEntry.OnCompleteAction = () => {
                if (!string.IsNullOrEmpty(NewEnvoyEntry.Text)) {
                    NewEnvoyEntry.Text = NewEnvoyEntry.Text.Trim();
                    validateEnvoySerialNumber(NewEnvoyEntry.Text);
                }
            };
			NewEnvoyEntry.Completed += (object sender, EventArgs e) => {
                if (!string.IsNullOrEmpty(NewEnvoyEntry.Text)) {
                    NewEnvoyEntry.Text = NewEnvoyEntry.Text.Trim();
                    validateEnvoySerialNumber(NewEnvoyEntry.Text);
                }
            };

			SwapEnvoysButton.Clicked += async (object sender1, EventArgs args1) => {

				if (swapRunning) {
                    return;
                }
                
                // Text is null until something is entered, so trimming is guarded; the trimmed
                // text is written back so the entries show exactly what gets validated.
                if (OldEnvoyEntry.Text != null) {
                    OldEnvoyEntry.Text = OldEnvoyEntry.Text.Trim();
                }
                if (NewEnvoyEntry.Text != null) {
                    NewEnvoyEntry.Text = NewEnvoyEntry.Text.Trim();
                }

                string oldSerialNumber = OldEnvoyEntry.Text;
                string newSerialNumber = NewEnvoyEntry.Text;

                // The checks are ordered so that one alert names the whole problem: both invalid,
                // then old only, then new only, then identical serials. For example, a valid old
                // serial with an invalid new one falls through to InvalidNewEnvoySwapSN. The
                // serials are passed by ref, so the swap uses whatever form the validator leaves
                // in them.
                if (!Utility.validEnvoySerialNumber(ref oldSerialNumber) && !Utility.validEnvoySerialNumber(ref newSerialNumber)) {

					// Both Bad.
					await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("InvalidEnvoySwapSNs");

				} else if (!Utility.validEnvoySerialNumber(ref oldSerialNumber)) {

					// Old Bad
					await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("InvalidOldEnvoySwapSN");

				} else if (!Utility.validEnvoySerialNumber(ref newSerialNumber)) {

					// New Bad
					await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("InvalidNewEnvoySwapSN");

				} else if (oldSerialNumber.Equals(newSerialNumber)) {

					// They are the same.
					await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("MatchingEnvoySwapSNs");

				} else {

                    // Stays empty when connectivity is fine. A non-empty id means the swap cannot
                    // go ahead and names the alert to show; the NoSettings variant is used when
                    // the device cannot open its Wi-Fi settings.
                    string alertId = string.Empty;

                    if (Configuration.Instance.IsConnectedViaAPMode()) {

                        // Check for connection to AP.
                        if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings()) {
                            alertId = "ConnectionToAPPreventsEnvoySwap";
                        } else {
                            alertId = "ConnectionToAPPreventsEnvoySwapNoSettings";
                        }

                    } else if (!Configuration.Instance.IsNetworkAvailable()) {

                        // Check for no network.
                        if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings()) {
                            alertId = "NoInternetPreventsEnvoySwap";
                        } else {
                            alertId = "NoInternetPreventsEnvoySwapNoSettings";
                        }

                    }

                    if (!string.IsNullOrEmpty(alertId)) {
                        // Fail.
                        var ret = await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync(alertId);
                        // A return of 1 from the blocking alert opens the system Wi-Fi settings so
                        // the user can change network; the swap is not started either way.
                        if (1 == ret)
                        {
                            DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                        }
                    } else {
                        var ret = await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("ReplaceEnvoyFinalWarning");
                        // The swap starts only when the final warning returns 1; any other answer
                        // leaves the page as it was.
                        if (1 == ret)
                        {
                            // Go Do.
                            swapRunning = true;
                            // onReplaceAttemptComplete is passed as the callback so the status
                            // page reports the outcome back here when it closes.
                            EnvoySwapStatusPage envoySwapStatus = new EnvoySwapStatusPage(oldSerialNumber, newSerialNumber, onReplaceAttemptComplete);
                            await Navigation.PushModalAsync(envoySwapStatus);
                        }
                    }
				}
			};

		}

        /// <summary>
        /// Called by EnvoySwapStatusPage with the outcome; a failure leaves navigation as it is.
        /// After a success started from the details page, that page is removed from the stack, the
        /// system overview is asked to sync, and this page is popped on the main thread, so the
        /// user lands beneath both pages. Otherwise the slideout menu switches to its home page.
        /// </summary>
        public void onReplaceAttemptComplete(bool success) {
            if (success) {
                if (fromEnvoyDetailsPage) {
                    if (null != envoyDetailsPage) {
                        Navigation.RemovePage(envoyDetailsPage);
                    }
                    if (null != systemOverview) {
                        systemOverview.setAutoSyncRequest();
                    }
                    Device.BeginInvokeOnMainThread(async () => {
                        await Navigation.PopAsync();
                    });
                } else {
                    Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.home);
                }
            }
        }

        /// <summary>
        /// Runs again when the status modal is dismissed, which clears swapRunning and re-enables
        /// the swap button.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            if(swapRunning) { 
                swapRunning = false;
            }
        }

        /// <summary>
        /// Shows the InvalidEnvoySN alert, with the serial substituted for %{serialNumber}, when
        /// the serial fails validation. The alert call is not awaited, so this returns without
        /// waiting for the user.
        /// </summary>
        private bool validateEnvoySerialNumber(string serialNumber) {

			if (!Utility.validEnvoySerialNumber(ref serialNumber)) {

				// Fail.
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("%{serialNumber}", serialNumber);
				Alerts.ToolkitAlerts.DisplayAlertWithId("InvalidEnvoySN", dictionary);

			}
			return true;
		}

		/// <summary>
		/// Asks for camera permission first and scans only if it is granted. A non-empty scan
		/// result replaces the old serial entry; an empty result or an exception from scanning
		/// leaves the entry unchanged.
		/// </summary>
		public void OnTapGestureRecognizerScanOldEnvoyTapped(object sender, EventArgs args) {
			Device.BeginInvokeOnMainThread(async () => {

				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Scan old envoy tapped");

				bool appHasCameraAuthorization = true;
				bool cameraAuthorized = await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(appHasCameraAuthorization);

				if (cameraAuthorized) {
					try {
						string scannedString = await doScan(OldEnvoyEntry.Text, NewEnvoyEntry.Text);
						if (!string.IsNullOrEmpty(scannedString)) {
							OldEnvoyEntry.Text = scannedString;
						}
					} catch {
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Catch on scanning. Done?");
					}
				}

			});
		}

		/// <summary>
		/// Mirrors the old-serial handler with the entries swapped, so here the old serial is the
		/// one a scan must not duplicate.
		/// </summary>
		public void OnTapGestureRecognizerScanNewEnvoyTapped(object sender, EventArgs args) {
			Device.BeginInvokeOnMainThread(async () => {

				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Scan new envoy tapped");

				bool appHasCameraAuthorization = true;
				bool cameraAuthorized = await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(appHasCameraAuthorization);

				if (cameraAuthorized) {
					try {
						string scannedString = await doScan(NewEnvoyEntry.Text, OldEnvoyEntry.Text);
						if (!string.IsNullOrEmpty(scannedString)) {
							NewEnvoyEntry.Text = scannedString;
						}
					} catch {
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Catch on scanning. Done?");
					}
				}

			});
		}


		/// <summary>
		/// Passed to ScanPage as the check for each scanned code. A code equal to the other entry's
		/// serial gives DuplicateScan, and anything else gives OkStopScanning. An empty or null
		/// other serial never counts as a duplicate.
		/// </summary>
		private ValidateResult validateScan(ScannedData scannedData, string otherSerialNumber = null) {

			ValidateResult validateResult = ValidateResult.OkStopScanning;

			// If we have a sibling serial, and it's a duplicate, we can't use it
			if (!string.IsNullOrEmpty(otherSerialNumber) && otherSerialNumber.Equals(scannedData.EnvoySerialNumber)) {
				return (ValidateResult.DuplicateScan);
			}

			return (validateResult);
		}

		/// <summary>
		/// Pushes ScanPage modally inside a NavigationPage and returns the scanned serial, or
		/// serialNumber unchanged if the scan was not successful. The first result, successful or
		/// not, ends the loop and closes the scanner with Done.
		/// </summary>
		private async System.Threading.Tasks.Task<string> doScan(string serialNumber, string otherSerialNumber) {

			Func<ScannedData, ValidateResult> func = (ScannedData scannedData) => {
				return (validateScan(scannedData, otherSerialNumber));
			};

			ScanPage scanView = new ScanPage(false, ScanType.ENVOY, func);

			NavigationPage navigationPage = new NavigationPage(scanView);
			navigationPage.BarBackgroundColor = Color.Black;
			navigationPage.BarTextColor = Color.White;
			await Navigation.PushModalAsync(navigationPage);
			bool keepScanning = true;
			while (keepScanning) {
				ScannedData scannedData = await scanView.ScanAsync();
				if (scannedData.ScanSuccessful) {
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, String.Format("Success. Code = {0}", scannedData.EnvoySerialNumber));

					serialNumber = scannedData.EnvoySerialNumber;
					keepScanning = false;
					await scanView.Done();
				} else {
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed");
					keepScanning = false;
					await scanView.Done();
				}
			}

			return (serialNumber);
		}

    }
}
