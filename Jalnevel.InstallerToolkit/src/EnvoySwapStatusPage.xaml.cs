/*
 * Shows the progress and result of one Envoy replacement request sent to Enlighten, as a modal
 * pushed by EnvoySwapPage. The constructor stores both serials and the completion callback and
 * starts a spinner. When the page appears, it checks Enlighten connectivity and sends the replace
 * request. It then hides the spinner and fills either the success or the failure section with
 * localized text whose #{...} tokens are replaced with values. The Done button closes the modal
 * and reports the outcome through the callback; if Enlighten cannot be reached, the callback gets
 * false and the modal closes without showing a result.
 */
using System;

using Xamarin.Forms;
using Newtonsoft.Json;
using System.Net;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public partial class EnvoySwapStatusPage : BaseContentPage {

        private const int pagePadding = 10;

		public SyncingActivity activity;

		string oldEnvoySerialNumber;
		string newEnvoySerialNumber;
        /// <summary>
        /// May be null; every call to it is guarded.
        /// </summary>
        Action<bool> onCompletionAction;
        /// <summary>
        /// Stays false unless Enlighten accepted the request, and is what the Done button reports
        /// to the callback.
        /// </summary>
        bool success;

		public EnvoySwapStatusPage(string oldSerial, string newSerial, Action<bool> completionAction = null ) {

			InitializeComponent();

			oldEnvoySerialNumber = oldSerial;
			newEnvoySerialNumber = newSerial;
            onCompletionAction = completionAction;

			// Pops the modal before calling the callback, so the callback runs with the caller's
			// page on top and can change navigation from there.
			EnvoySwapDoneButton.Clicked += (object sender, EventArgs e) => {
				Device.BeginInvokeOnMainThread(async () => {

					await Navigation.PopModalAsync();
                    if(null != onCompletionAction) {
                        onCompletionAction(success);
                    }
				});
			};

			activity = new SyncingActivity() {
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = Configuration.Instance.screenWidth - 20,
                StyleId = "ReplaceEnvoyActivity"
            };

			EnvoySwapActivityLayout.Children.Add(activity);

			activity.startActivity();
		}

		protected override void OnAppearing() {
			base.OnAppearing();

			Device.BeginInvokeOnMainThread(async () => {

				// Status text is updated before each awaited step so the user sees which stage is
				// running.
				EnvoySwapStatus.Text = JalnevelLocalization.GetLocalizedString("CheckingEnlightenConnectivity");

				if (await Utility.CheckEnlightenAvailable(true, EnlightenStatusType.Generic) == EnlightenStatus.Available) {

					EnvoySwapStatus.Text = JalnevelLocalization.GetLocalizedString("SendingSwapToEnglighten");

					SendResult result = await EnlightenAPI.EnlightenReplaceEnvoy(oldEnvoySerialNumber, newEnvoySerialNumber);

					activity.finished();
					EnvoySwapActivityLayout.IsVisible = false;
					EnvoySwapDoneButton.IsVisible = true;
					EnvoySwapStatus.HorizontalTextAlignment = TextAlignment.Start;


					if(!result.success) {

						EnvoySwapSuccessResultsSection.IsVisible = false;
						EnvoySwapFailureResultsSection.IsVisible = true;

						EnvoySwapStatus.Text = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailed");

						int errorCode = 0;
						string serialNumber = "";
						string newSerialNumber = "";
						string systemName = "";

						// Only 404 and 422 responses have their body read as an error response.
						// Other failures, or a body that fails to parse, keep errorCode at 0 and
						// get the generic explanation.
						switch (result.statusCode) {
							case HttpStatusCode.NotFound:
							case (HttpStatusCode)422: // Unprocessable Entity
								try {
                                    EnlightenReplaceEnvoyErrorResponse enlightenReplaceEnvoyErrorResponse = JsonConvert.DeserializeObject<EnlightenReplaceEnvoyErrorResponse>(result.content);

									errorCode = enlightenReplaceEnvoyErrorResponse.errorCode;
									serialNumber = enlightenReplaceEnvoyErrorResponse.serial_num;
									newSerialNumber = enlightenReplaceEnvoyErrorResponse.new_serial_num;
									if (null != enlightenReplaceEnvoyErrorResponse.system) {
										systemName = enlightenReplaceEnvoyErrorResponse.system.name;
									}
								}
								catch { }
								break;
							default:
								break;
						}

						string explanation = "";

						// The error code picks the explanation. For 16, the serial returned by
						// Enlighten is compared with the old one to tell which serial was not
						// found. For 17, the placeholder serial is set to the requested new
						// serial. For 18, the response's replacement serial is compared with the
						// one requested here, to tell a repeat of this request from a different
						// pending one.
						switch (errorCode) {
							
							case 16: // Serial not found.
								if (serialNumber.Equals(oldEnvoySerialNumber)) {
									explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureOldSerialNotFound");
								} else {
									explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureNewSerialNotFound");
								}

								break;

							case 17: // Serial already in use.

								explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureAlreadyInUse");
								serialNumber = newEnvoySerialNumber;

								break;

							case 18: // Replacement serial already set.
								if (newEnvoySerialNumber.Equals(newSerialNumber)) {
									explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureThisReplacementAlreadyRequested");
								} else {
									explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureOtherReplacementAlreadyRequested");
								}
								break;

							default:
								explanation = JalnevelLocalization.GetLocalizedString("EnvoyReplacementFailureOther");
								break;
						}
						// Each token is replaced only where the chosen text contains it; strings
						// without a token are left as they are.
						explanation = explanation.Replace("#{systemName}", systemName);
						explanation = explanation.Replace("#{serialNumber}", serialNumber);
						explanation = explanation.Replace("#{oldSerialNumber}", oldEnvoySerialNumber);
						explanation = explanation.Replace("#{newSerialNumber}", newSerialNumber);
						EnvoySwapFailureExplanation.Text = explanation;

						EnvoySwapDoneButton.Text = JalnevelLocalization.GetLocalizedString("OK");
						
					} else {

                        // Set before parsing, so a success response with an unreadable body still
                        // counts as success, with both counts left at 0.
                        success = true;

						int numMicroinverters = 0;
						int numACBatteries = 0;

						try {
                            EnlightenReplaceEnvoySuccessResponse enlightenReplaceEnvoySuccessResponse = JsonConvert.DeserializeObject<EnlightenReplaceEnvoySuccessResponse>(result.content);
							numMicroinverters = enlightenReplaceEnvoySuccessResponse.microinverters;
							numACBatteries = enlightenReplaceEnvoySuccessResponse.batteries;
						}
						catch { }
						
						EnvoySwapSuccessResultsSection.IsVisible = true;
						EnvoySwapFailureResultsSection.IsVisible = false;

						EnvoySwapStatus.Text = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessfullyInitiated");
						EnvoySwapExplanation1.Text = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation1");
						string explanation2 = "";
						// The text is picked by counting each device kind as zero, one or many;
						// for example, 3 microinverters and 1 AC battery select the
						// MultiMicro1ACBattery string. With both counts at 0, no string is picked,
						// the text stays empty and the second explanation is hidden.
						if (numMicroinverters > 0 || numACBatteries > 0) {
							if (numMicroinverters == 0) {
								if (numACBatteries == 1) {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_0Micro1ACBattery");
								} else {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_0MicroMultiACBattery");
								}
							} else if (numMicroinverters == 1) {
								if (numACBatteries == 0) {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_1Micro0ACBattery");
								} else if (numACBatteries == 1) {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_1Micro1ACBattery");
								} else {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_1MicroMultiACBattery");
								}
							} else {
								if (numACBatteries == 0) {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_MultiMicro0ACBattery");
								} else if (numACBatteries == 1) {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_MultiMicro1ACBattery");
								} else {
									explanation2 = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation2_MultiMicroMultiACBattery");
								}
							}
						}
						explanation2 = explanation2.Replace("#{numMicroinverters}", numMicroinverters.ToString());
						explanation2 = explanation2.Replace("#{numACBatteries}", numACBatteries.ToString());
						if (string.IsNullOrEmpty(explanation2)) {
							EnvoySwapExplanation2.IsVisible = false;
						} else {
							EnvoySwapExplanation2.IsVisible = true;
							EnvoySwapExplanation2.Text = explanation2;
						}

						// The #{emailAddress} token is filled with the logged-in user name from
						// Configuration.
						EnvoySwapExplanation3.Text = JalnevelLocalization.GetLocalizedString("EnvoyReplacementSuccessExplanation3").Replace("#{emailAddress}", Configuration.Instance.GetLoginUserName());
					}

				} else {

                    // On the unreachable path the callback runs before the pop, the reverse of the
                    // Done button's order.
                    if(null != onCompletionAction) {
                        onCompletionAction(false);
                    }

					await Navigation.PopModalAsync();

				}

			});
		}

    }
}
