using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Newtonsoft.Json;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Page hosting the gateway's local web interface. A connectivity check and a load timer run
    /// from construction until Disconnect, and any of these sources can end the session.
    /// alreadyShowingErrorAlert lets only one error alert at a time reach the user.
    /// </summary>
    public class EnvoyWebView : BaseContentPage
    {
        private JalnevelEnvoy _selectedEnvoy;
        public JalnevelEnvoy SelectedEnvoy { get { return _selectedEnvoy; } set
        {
            if (Equals(_selectedEnvoy, value)) return;
            _selectedEnvoy = value;
            OnPropertyChanged("SelectedEnvoy");
        } } // this is a Data Bond Member

        public bool countCheckComplete;
        public bool pageDone;
        public bool pageFinishedLoading;

        private bool _reportCanBeGenerated;
        private DateTime startTime;
        private CancellationTokenSource cancelSsidCheck;
        private bool sawMaxBackboneErrorCount;
        private bool sawMaxBackboneTimeoutCount;

        bool reportReady;
        bool previewReady;
        string previewData;
        public string mySessionId = string.Empty;
        private bool previewInProgress;

        private int ENVOY_BACKBONE_MAX_LOAD_TIME_IN_MS = 60000;
        public string backboneUrl;
        public bool reportCanBeGenerated { get { return _reportCanBeGenerated; } set {
            if (_reportCanBeGenerated != value)
            {
                _reportCanBeGenerated = value;
                OnPropertyChanged("reportCanBeGenerated");

                Device.BeginInvokeOnMainThread(() =>
                {
                   if (_reportCanBeGenerated)
                    {
                        this.ToolbarItems.Add(doneButton);
                    }
                   else
                    {
                        this.ToolbarItems.Remove(doneButton);
                    } 
                });
            }

            }
        }

        public Task<bool> reportTask;
        public Task<bool> previewTask;

        public System.Threading.Timer myTimer;
        public JalnevelSystem accessedThroughSystem;
        public EnvoyWebMasterView masterView;

        public EventHandler backHandler;
        private ToolbarItem doneButton;
        private bool alreadyShowingErrorAlert;
        private bool otherViewShowing;
        private bool showLostConnectionAlertUponReturn;

        public EnvoyWebView(JalnevelEnvoy selectedEnvoy, int inverterCount, int batteryCount, int nsrCount, JalnevelSystem accessedThroughSystem, 
                            EnvoyWebMasterView masterView)
        {
            this.accessedThroughSystem = accessedThroughSystem;
            startTime = DateTime.Now;
            NavigationPage.SetHasNavigationBar(this, true);
            alreadyShowingErrorAlert = false;

            doneButton = new ToolbarItem(JalnevelLocalization.GetLocalizedString("DoneButtonText"), null, () =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done Button Pressed");
                Done();

            });

            _selectedEnvoy = selectedEnvoy;
            this.masterView = masterView;

            Title = SelectedEnvoy.Serial_Number;

            previewInProgress = false;
            otherViewShowing = false;
            showLostConnectionAlertUponReturn = false;

            backboneUrl = SelectedEnvoy.backboneUrlForEnvoy(Configuration.Instance.deviceLocaleCode, 
                                                            Configuration.Instance.deviceRegionCode,
                                                            inverterCount, batteryCount, nsrCount,
                                                            accessedThroughSystem != null);

            // Start a timer, if we cant log into our envoy in a specified amount of time, then 
            // post an alert.
            startLoadTimeout();

            ThreadPool.QueueUserWorkItem(o => {
                initiateSsidCheck();
            });
        }

        public void Done()
        {
            ToolkitAlerts.DisplayAlertWithId("EnvoyMobileReportAvailable", HandleDisconnectVoid);
        }


        public async Task VideoHelp(VideoRequestInfo videoInfo)
        {
            // Show the video help page for the item specified...
            await DisplayHelp(videoInfo);
        }
        // Display video page modally.
        public async Task DisplayHelp(VideoRequestInfo videoInfo)

        {
            var modal = new NavigationPage(new ConfigEnvoyHelpPage(videoInfo))


            {
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White,
            };

            await Navigation.PushModalAsync(modal);

            otherViewShowing = true;
        }


        public void startLoadTimeout()
        {
            stopLoadTimeout();
            myTimer = new System.Threading.Timer(WebviewTimeoutAlert, null, ENVOY_BACKBONE_MAX_LOAD_TIME_IN_MS, 0);
        }
        public void stopLoadTimeout()
        {
            if (myTimer != null)
            {
                myTimer.Dispose();
            }
        }

        public void initiateGetReport()
        {
            reportTask = getReportInternal();
        }

        public void initiateGetProfile()
        {
            previewTask = getProfileInternal();
        }

        /// <summary>
        /// Returns false on a timeout in either wait stage. There are up to 10 s for
        /// reportCanBeGenerated and then 5 s for the renderer to call setEnvoyReport.
        /// Envoy_Report_Data is cleared first, so an old report is never taken for the new one.
        /// </summary>
        async Task<bool> getReportInternal()
        {
            reportReady = false;
            SelectedEnvoy.Envoy_Report_Data = "";

            DateTime timeout = DateTime.Now.AddSeconds(10.0);
            bool timeRemaining = true;

            if (!reportCanBeGenerated)
            {
                // Wait until we can generate the report, while we wait we check our timeout period... and also 
                // wait a little time initially to allow all of the necessary cookies to get established before
                // we try to generate the report...
                while (!reportCanBeGenerated && timeRemaining)
                {
                    await Task.Delay(100);
                    timeRemaining = DateTime.Now <= timeout;
                }
                // Runs only when the method had to wait. It fixes a pause of 0.5 s after the flag
                // turns true, and it also runs when the 10 s wait timed out.
                await Task.Delay(500);
            }

            // If the first wait timed out, no request is sent. timeRemaining is still false at
            // this point, so the method returns false.
            if (reportCanBeGenerated)
            {

                // Send a request to the webview renderers to request the report
                // Then wait until the report is ready..
                MessagingCenter.Send(this, "getReport");

                // 5 seconds to respond to report request..
                timeout = DateTime.Now.AddSeconds(5.0);
                timeRemaining = true;

                while (!reportReady && timeRemaining)
                {
                    await Task.Delay(100);
                    timeRemaining = DateTime.Now <= timeout;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "reportReady: " + reportReady.ToString());
            }

            // This reports only whether time was left. A report that never arrived within the 5 s
            // window returns false, but reportReady is not checked here.
            return timeRemaining; // if this is false, the attempt to get the envoy report timed out....
        }


        /// <summary>
        /// Same two-stage pattern as getReportInternal. It waits up to 10 s for the page to finish
        /// loading, then up to 180 s for previewEnvoyProfile to set previewReady, checking every
        /// 200 ms.
        /// </summary>
        async Task<bool> getProfileInternal()
        {
            previewReady = false;
            // Cleared so that PreviewProfile can tell "no answer" (null) apart from a reply left
            // over from an earlier preview.
            previewData = null;

            DateTime timeout = DateTime.Now.AddSeconds(10.0);
            bool timeRemaining = true;

            if (!pageFinishedLoading)
            {
                // Wait until the parent has finished loading..
                while (!pageFinishedLoading && timeRemaining)
                {
                    await Task.Delay(100);
                    timeRemaining = DateTime.Now <= timeout;
                }
                await Task.Delay(500);
            }

            if (pageFinishedLoading )
            {

                // Send a request to the webview renderers to request the profile preview
                // Then wait until the preview is ready..
                MessagingCenter.Send(this, "previewProfile");

                // 180 seconds to respond to preview request..
                timeout = DateTime.Now.AddSeconds(180.0);
                timeRemaining = true;

                while (!previewReady && timeRemaining)
                {
                    await Task.Delay(200);
                    timeRemaining = DateTime.Now <= timeout;
                }

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "previewReady: " + previewReady.ToString());
            }

            return timeRemaining; // if this is false, the attempt to get the profile preview timed out....
        }

        /// <summary>
        /// An async void wrapper so this can be passed as an alert callback. Exceptions from
        /// HandleDisconnect are not observed here.
        /// </summary>
        public async void HandleDisconnectVoid(int answer)
        {
            await HandleDisconnect(answer);
        }

           // answer will be:
           // YES_REMOVE_SYSTEM_AND_BACK_TO_SYSTEM_LIST = 1,
           // NO_KEEP_SYSTEM_AND_CONTINUE_TO_ASSIGN = 2,
           // NO_TO_POPUP_REPORT = -4
        public async Task HandleDisconnect(int answer = 2)
        {
           // pageDone makes the disconnect flow happen only once. A handled answer sets it before
           // the first await, so a second call exits here.
           if (!pageDone)
            { 
               // The report fetch is started before the inverter lookup below is awaited, so both
               // run at once. Answer 2 awaits reportTask later and depends on this having run.
               if (reportCanBeGenerated)
                {
                    // initiate this now, so we can get the ready of the report - if it exists.
                    initiateGetReport();   // does not block...
                }

               // The unassigned-inverter update runs for all three known answers. Any other value
               // skips it and also skips every branch below, so pageDone stays false.
               if (
                   (answer == 1) ||
                   (answer == 2) ||
                   (answer == -4)
                  )
                {

                    pageDone = true;

                    // The user wants to "diconnect" which means we will update the local (and remote database) via our presenter...
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.DonePop(): Disconnected from an Envoy that is associated with a system - Update the unassigned inverter list.");

                    // As part of the disconnect process, we need to update the unassigned inverter list.
                    if (!SelectedEnvoy.isFakeEnvoy)
                    {
                        List<JalnevelInverter> remainingInvertersOnEnvoyNotInAnArray = await SelectedEnvoy.DetermineInvertersOnEnvoyButNotOnDevice();

                        // Send these inverters to the local database, and if online mode, also the server...(yes, we're doing all in this one call -
                        // to save us from making 3 separate requests.

                        if (remainingInvertersOnEnvoyNotInAnArray.Count > 0)
                            // This method will update the local database and also the server...
                            JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(remainingInvertersOnEnvoyNotInAnArray, 
                                                                                      SelectedEnvoy.EnvoyId, 
                                                                                      SelectedEnvoy.SystemId);
                    }
                }

                // Envoy is removed if we press the back button on the Android device (which results in the YES_REMOVE... value being supplied - 
                // but we don't need to remove the envoy if the user has navigated to assign a different inverter - since he's going
                // to assign the devices on this envoy soon anyway...

                bool wasFromSuccessfulUserDisconnect = true;

                if (answer == 1)
                {
                    DependencyService.Get<IAnalyticsService>().setEnvoySN(SelectedEnvoy.Serial_Number);
                    DependencyService.Get<IAnalyticsService>().setEvent(
                        "Envoy_Report", "Viewed", "Disconnect");
                    // ViewReport is called with disconnect set to true before Disconnect. It shows
                    // the "not ready" alert and returns if no report can be generated.
                    await ViewReport(true /*disconnect*/); // The disconnect will pop back to the slideout menu

                    bool leaveRemoved = true;
                    await Disconnect(leaveRemoved, wasFromSuccessfulUserDisconnect);
                }
                else if (answer == 2)
                {
                    // reportTask was only assigned above when reportCanBeGenerated was true. The
                    // same check here keeps the code from awaiting a null task.
                    if (reportCanBeGenerated)
                    {
                        await reportTask; // wait until the report task finishes...
                    }

                    bool leaveRemoved = false;

                    await Disconnect(leaveRemoved, wasFromSuccessfulUserDisconnect);

                    // Runs after the page has been popped, so the activation prompt appears over
                    // the screen underneath.
                    await ShowActivateSystemPage();
                }
                else if (answer == -4)
                {
                    // Here the user wants to disconnect, but doesn't want to view the report (for whatever reason)

                    DependencyService.Get<IAnalyticsService>().setEnvoySN(SelectedEnvoy.Serial_Number);
                    DependencyService.Get<IAnalyticsService>().setEvent(
                        "Envoy_Report", "Viewed", "Disconnect");

                    bool removed = true;

                    await Disconnect(removed, wasFromSuccessfulUserDisconnect);
                }
            }
        }

        /// <summary>
        /// Logs how long the page was visible, in whole seconds since construction, and then
        /// removes the master view or pops it.
        /// </summary>
        public async Task DonePop(bool removePage)
        {
            Console.WriteLine("EnvoyWebView.DonePop called()");

            TimeSpan timeOnPage = DateTime.Now - startTime;

            DependencyService.Get<IAnalyticsService>().setEnvoySN(SelectedEnvoy.Serial_Number);

            string eventName = "Normal-Duration";
            if (SelectedEnvoy.Comm_Envoy) eventName = "CE-Duration";

            DependencyService.Get<IAnalyticsService>().setEvent(
                "Envoy_Web_View", "Viewed",
                eventName, (long)timeOnPage.TotalSeconds);
 
            // Popup or remove the EnvoyWebMasterView...
            if (removePage)
                masterView.Navigation.RemovePage(masterView);
            else
            {
                NavigationPage.SetHasNavigationBar(masterView, true);
                // PopAsync can throw when the master view has already popped itself. That
                // exception is ignored on purpose.
                try
                {
                    await masterView.Navigation.PopAsync();
                }
                catch
                {
                    // userPressedBack in EnvoyWebMasterView actually 
                    // popped itself back, we now get the response
                    // from the webview, so don't try to pop - it has already been done.
                }
            }
        }
        public async Task ShowActivateSystemPage()
        {
            // If we disconneected from an envoy that was not assigned to a system, we should let
            // user assign it at this point...
            if (SelectedEnvoy != null && SelectedEnvoy.SystemId == 0)
            {
                // System needs a name... get one from the user...
                Console.WriteLine("System needs a system");
                // Only a result of 1 goes on to system creation. Any other answer leaves the envoy
                // unassigned.
                if (await AssociateSystemPage.AskActivateSystem(SelectedEnvoy) == 1) // user accepted the assignment...
                {
                    // One has been assigned - so push edit system page to give it a name...
                    Configuration.Instance.masterPage.slideoutMenu.systemList.SuppressNoSystemsActionSheet = true;
                    Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.systemListMenuItem);
                    // The cast assumes that setPage has just made a SystemsList the current page
                    // of the Detail NavigationPage. Any other page throws InvalidCastException.
                    SystemsList systemsPage = (SystemsList)((NavigationPage)Configuration.Instance.masterPage.Detail).CurrentPage;
                    
                    await Configuration.Instance.masterPage.Detail.Navigation.PushAsync(new EditSystemPage(null, false, SelectedEnvoy));
                }
            }
        }

        public async Task ViewReport(bool disconnect = false)
        {
            if (!reportCanBeGenerated)
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyMobileNotReadyForReportRequest");
                return;
            }

            try
            {
                MessagingCenter.Send(this, "startActivityIndicator");

                // There is no timeout here. If the page never finishes loading, this loop keeps
                // the method waiting forever.
                while (!pageFinishedLoading)
                {
                   await Task.Delay(100);
                }

                // Throws NullReferenceException if initiateGetReport was never called. The catch
                // below only logs it, and the activity indicator is left running.
                await reportTask;
                MessagingCenter.Send(this, "stopActivityIndicator");
                IsBusy = false;

                // show the pdf page with our specified html sequence..
                EnvoyReportView newPage = new EnvoyReportView(SelectedEnvoy, this, disconnect);
                await masterView.Navigation.PushAsync(newPage);
                otherViewShowing = true;

            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ViewReport Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// The caller must call initiateGetProfile first, because a null previewTask ends in the
        /// generic error alert. "FAILED" and "NONE SELECTED" are matched without regard to case and
        /// end the method quietly.
        /// </summary>
        public async Task PreviewProfile()
        {
            try
            {
               while (!pageFinishedLoading)
                {
                   await Task.Delay(100);
                }

                await previewTask;

                IsBusy = false;

                if (previewData == null)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfile Envoy-UI returned null data");
                    return;
                }

                string upperCased = previewData.ToUpper();

                if (upperCased.Equals("FAILED"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfile Envoy-UI failed to get profile details!");
                    Exception issue = new Exception("Get Profile Preview Failed");
                    return;
                }

                if (upperCased.Equals("NONE SELECTED"))
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfile Envoy-UI wasn't trying to get details!");
                    return;
                }

                EnvoyWebJavaInterface.EnvoyReport report = Utility.MakeEnvoyReportClassFromJson(previewData);

                EnvoyReportView.ProfileReportInfo profileInfo = new EnvoyReportView.ProfileReportInfo();

                profileInfo.profileSettings[EnvoyReportView.ProfileSettingsType.mSeriesSettings].generateProfileSettingsInfo(report.agf_reports, SelectedEnvoy);
                profileInfo.profileSettings[EnvoyReportView.ProfileSettingsType.sSeriesSettings].generateProfileSettingsInfo(report.agf_reports, SelectedEnvoy);
                // The AC battery section is built only for envoys with internal meters. Other
                // section types stay empty and are dropped by the parameterCount check below.
                if (SelectedEnvoy.hasInternalMeters)
                {
                    profileInfo.profileSettings[EnvoyReportView.ProfileSettingsType.acBatterySettings].generateProfileSettingsInfo(report.agf_reports, SelectedEnvoy);
                }

                StringBuilder myString = new StringBuilder();

                // IOS is brain dead so if it sees something that looks like a date it converts it to something we don't want so we put in the meta 
                // tags the suppress this brain damaged interpretation...
                myString.Append("<html><meta name=\"format-detection\" content=\"email=no\" /><meta name=\"format-detection\" content=\"telephone=no\" /><meta name=\"format-detection\" content=\"address=no\" /><body>");

                foreach (KeyValuePair<EnvoyReportView.ProfileSettingsType, EnvoyReportView.ProfileSettingsInfo> kvp in profileInfo.profileSettings)
                {
                    if (kvp.Value.parameterCount > 0)
                    {
                        myString.Append(kvp.Value.settingsString);
                    }
                }

                myString.Append("</body></html>");

                EnvoyProfilePage newPage = new EnvoyProfilePage(myString.ToString());

                await Navigation.PushAsync(newPage);
                otherViewShowing = true;

            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PreviewProfile Exception message = " + e.Message);
                ToolkitAlerts.DisplayAlertWithId("PreviewProfileError");
            }
        }

        #region NetworkCheck

        /// <summary>
        /// While another page is in front, the alert is put off until OnAppearing, because only one
        /// alert box can be shown at a time.
        /// </summary>
        public void LostConnectionAlert()
        {
            if (otherViewShowing==true)
            {
                // Wait unitl we come back to the webview to show alert (otherwise - can't have more than one alert box at once..
                if (!alreadyShowingErrorAlert)
                {
                    showLostConnectionAlertUponReturn = true;
                }
                return;
            }
            if (!alreadyShowingErrorAlert)
            {
                alreadyShowingErrorAlert = true;
                ToolkitAlerts.DisplayAlertWithId("EnvoyMobileWebviewLostConnection", HandleLostConnectionDisconnect);
            }
        }

        async void HandleLostConnectionDisconnect(int answer)
        {
            bool envoyRemoved = false;
            bool wasFromSuccessfulUserDisconnect = false;
            alreadyShowingErrorAlert = false;
            await Disconnect(envoyRemoved, wasFromSuccessfulUserDisconnect);
        }

        /// <summary>
        /// Runs on a timer thread. The check is read there, but the flag is only set on the main
        /// thread, so two timeouts close together could both queue an alert.
        /// </summary>
        public void WebviewTimeoutAlert(Object state)
        {
            if (!alreadyShowingErrorAlert)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    alreadyShowingErrorAlert = true;
                    ToolkitAlerts.DisplayAlertWithId("EnvoyMobileWebviewTimeout", HandleWebviewTimeoutDisconnect);
                });
            }
        }

        /// <summary>
        /// Same handling as a lost connection. The page is popped, not removed, and the disconnect
        /// is not counted as a user disconnect.
        /// </summary>
        async void HandleWebviewTimeoutDisconnect(int answer)
        {
            bool envoyRemoved = false;
            bool wasFromSuccessfulUserDisconnect = false;
            alreadyShowingErrorAlert = false;
            await Disconnect(envoyRemoved, wasFromSuccessfulUserDisconnect);
        }
        #endregion

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Returning to this page makes alerts possible again, so any lost-connection alert
            // that was put off is shown now.
            otherViewShowing = false;

            if (showLostConnectionAlertUponReturn)
            {
                if (!alreadyShowingErrorAlert)
                {
                    alreadyShowingErrorAlert = true;
                    ToolkitAlerts.DisplayAlertWithId("EnvoyMobileWebviewLostConnection", HandleLostConnectionDisconnect);
                }
                showLostConnectionAlertUponReturn = false;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        #region SSIDCheck
        public void initiateSsidCheck()
        {
            // The token is handed to the periodic check, and Disconnect cancels it.
            // CheckBackboneErrorCounts treats a cancelled or null token as "leaving the page".
            cancelSsidCheck = new CancellationTokenSource();
            SsidCheck whichSsid = new SsidCheck();

            bool redirectingBackToInternet = false;

            whichSsid.periodicallyCheckEnvoyConnectivity(redirectingBackToInternet,SelectedEnvoy, cancelSsidCheck, showAlertAndLeave);
        }

        public void showAlertAndLeave(JalnevelEnvoy dummy)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                LostConnectionAlert();
            });
        }


        #endregion



        /// <summary>
        /// Only the first limit reached (errors or timeouts) raises an alert, because each check
        /// requires both saw-flags to be false. After that, the page never alerts on these counts
        /// again.
        /// </summary>
        public void CheckBackboneErrorCounts( string errorCountsJson )
        {
            if (cancelSsidCheck == null || cancelSsidCheck.IsCancellationRequested)
            {
                return; // we are already navigating away...
            }
            // A new JalnevelEnvoy is created only to read the threshold values.
            JalnevelEnvoy thresholdSource = new JalnevelEnvoy();

            if (! String.IsNullOrEmpty(errorCountsJson))
            {
                EnvoyWebJavaInterface.EnvoyWebErrorCounts errorCounts = JsonConvert.DeserializeObject<EnvoyWebJavaInterface.EnvoyWebErrorCounts>(errorCountsJson);

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,
                                    "error_count=" + sawMaxBackboneErrorCount.ToString() + 
                                   "/" + errorCounts.error_count.ToString() + 
                                   ", timeout_count=" + sawMaxBackboneTimeoutCount.ToString() + 
                                    "/" + errorCounts.timeout_count.ToString());

                
                if (errorCounts.error_count >= thresholdSource.ENVOY_BACKBONE_MAX_ERRORS &&
                    !sawMaxBackboneErrorCount && !sawMaxBackboneTimeoutCount)
                {
                    sawMaxBackboneErrorCount = true;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Hit max backbone errors!");
                    // We received too many errors - we can't display the report, notify the user...
                    if (!alreadyShowingErrorAlert)
                    {
                        alreadyShowingErrorAlert = true;
                        ToolkitAlerts.DisplayAlertWithId("EnvoyMobileBackboneError", HandleMaxErrorsOrTimeoutsResponse);
                    }
                }
                if (errorCounts.timeout_count >= thresholdSource.ENVOY_BACKBONE_MAX_TIMEOUTS &&
                    !sawMaxBackboneErrorCount && !sawMaxBackboneTimeoutCount)
                {
                    sawMaxBackboneTimeoutCount = true;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Hit max backbone timeouts!");
                    // We received too many timeouts - we can't display the report, notify the user...
                    if (!alreadyShowingErrorAlert)
                    {
                        // Unlike the error branch, alreadyShowingErrorAlert is not set here, so
                        // another alert could be shown on top of this one.
                        ToolkitAlerts.DisplayAlertWithId("EnvoyMobileBackboneTimeout", HandleMaxErrorsOrTimeoutsResponse);
                    }

                }
            }
        }

        /// <summary>
        /// Any answer reloads the page and arms a fresh load timer. The saw-flags are not reset, so
        /// later counts stay silent.
        /// </summary>
        private void HandleMaxErrorsOrTimeoutsResponse(int answer)
        {
            alreadyShowingErrorAlert = false;
            MessagingCenter.Send(this, "reloadPage");
            startLoadTimeout();
        }

        /// <summary>
        /// Order matters. Timers and the connectivity loop are stopped first, so they cannot raise
        /// new lost-connection alerts while the page is leaving. Then the webview is stopped and
        /// the page popped, and only after that is the session deleted.
        /// </summary>
        public async Task Disconnect(bool removePage, bool wasSuccessfulUserDisconnect)
        {
            // Make sure we disconnect from the Envoy, otherwise we will have an ongoing loop detecting lost connections.

            stopLoadTimeout();

            if (cancelSsidCheck != null)
            { 
                cancelSsidCheck.Cancel();
            }

            MessagingCenter.Send(this, "stopPage");

            if (this != null)
            {
                await DonePop(removePage);
            }

            // The session ID is cleared after deletion, so a second Disconnect does not delete it
            // again.
            if (!string.IsNullOrEmpty(mySessionId) && SelectedEnvoy.envoySupportsSessionIds())
            {
                await SelectedEnvoy.deleteSession(mySessionId);
                mySessionId = string.Empty;
            }

            // The Wi-Fi redirect prompt is shown only for a pop (removePage false) while the phone
            // is still on the gateway's access point.
            if ( !removePage && Configuration.Instance.IsConnectedViaAPMode())
            {
                // Redirect the user to the system wifi settings...

                if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                {
                    if (await ToolkitAlerts.DisplayAlertWithIdAsync("DisconnectButStillConnectedViaAPMode") == 1)
                    {
                        DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                    }
                }
                else
                {
                    await ToolkitAlerts.DisplayAlertWithIdAsync("DisconnectButStillConnectedViaAPModeNoSettings");
                }
            }           
        }

        public void processAjaxTimeoutInfo(string ajaxTimeoutJsonString)
        {
            if (string.IsNullOrEmpty(ajaxTimeoutJsonString))
            {
                return;
            }
            // The incoming JSON array is wrapped as {"entries": [...]}, so it maps onto
            // EnvoyAjaxTimeouts. For "[{...}]" the result is "{ \"entries\": [{...}]}".
            ajaxTimeoutJsonString = "{ \"entries\": " + ajaxTimeoutJsonString + "}";
            try
            {
                EnvoyWebJavaInterface.EnvoyAjaxTimeouts timeoutInfo = JsonConvert
                    .DeserializeObject<EnvoyWebJavaInterface.EnvoyAjaxTimeouts>(ajaxTimeoutJsonString);
                if (timeoutInfo != null && timeoutInfo.entries != null && timeoutInfo.entries.Count > 0)
                {
                    foreach (EnvoyWebJavaInterface.EnvoyAjaxTimeout timeout in timeoutInfo.entries)
                    {
                        DebugStorage.StoreItem(new DebugStorage.DebugRecordEnvoyBackboneTimeout()
                        { serialNumber = SelectedEnvoy.Serial_Number, timeout = timeout });
                    }
                }
            }
            catch (Exception re)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.processAjaxTimeoutInfo() - JSON parse error " +
                    ajaxTimeoutJsonString + " :: " + re.Message.ToString());
            }

            // because timeout is not critical
            // just dump the items - that will trigger an upload if we have 10
            // if fewer than 10 are accumulated, they will be sent next time
            // we cross the threshold
            DebugStorage.DumpItems();
        }

        public void processAjaxErrorInfo(string ajaxErrorJsonString)
        {
            if (string.IsNullOrEmpty(ajaxErrorJsonString))
            {
                return;
            }
            // Same wrapping as for timeouts. Any 4xx status in the batch causes a single page
            // reload after all entries are stored.
            ajaxErrorJsonString = "{ \"entries\": " + ajaxErrorJsonString + "}";

            bool reloadWeb = false;
            try
            {
                EnvoyWebJavaInterface.EnvoyAjaxErrors errorInfo = JsonConvert
                    .DeserializeObject<EnvoyWebJavaInterface.EnvoyAjaxErrors>(ajaxErrorJsonString);

                if (errorInfo != null && errorInfo.entries != null && errorInfo.entries.Count > 0)
                {
                    foreach (EnvoyWebJavaInterface.EnvoyAjaxError error in errorInfo.entries)
                    {
                        DebugStorage.DebugRecordEnvoyBackboneError record = new DebugStorage.DebugRecordEnvoyBackboneError();
                        record.serialNumber = SelectedEnvoy.Serial_Number;
                        record.error = error;
                        if (error.statusCode != null && (error.statusCode >= 400 && error.statusCode <= 499))
                        {
                            reloadWeb = true;
                        }
                        DebugStorage.StoreItem(record);
                    }
                }
            }
            catch (Exception re)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.processAjaxErrorInfo() - JSON parse error " +
                    ajaxErrorJsonString + " :: " + re.Message.ToString());
            }
            // Runs even after a parse error, so items from earlier calls are still flushed.
            DebugStorage.DumpItems();

            if (reloadWeb)
            { 
                MessagingCenter.Send(this, "reloadPage");
                startLoadTimeout();
            }
        }

        public void setEnvoyReport(string content)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.setEnvoyReport() called");
            DateTime now = DateTime.Now;
            string ticks = now.Ticks.ToString();
            string dateTime = now.ToShortDateString() + " " + now.ToShortTimeString();
       
            // The ticks value is inserted as the report_date field right after the opening brace
            // of the JSON content. For content "{\"a\":1}" the result is
            // "{\"report_date\":\"<ticks>\",\"a\":1}". This assumes content starts with "{". Empty
            // or null content is kept as it is.
            string newReport = String.Format("\"report_date\":\"{0}\"," ,ticks);

            string modifiedReport;

            if (!string.IsNullOrEmpty(content))
            {
                modifiedReport = content.Insert(1, newReport);
            }
            else
            {
                modifiedReport = content;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.setEnvoyReport: content: " + content);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.setEnvoyReport: Report: " + modifiedReport);



            // Update the system in the database when a system is currently selected.
            if (Configuration.Instance.currentListViewContext != null)
            {
                JalnevelSystem sysUpdate = Configuration.Instance.currentListViewContext.systemInfo.System;

                sysUpdate.Envoy_Report_Data = modifiedReport;
                sysUpdate.Have_envoy_Report_Data = true;
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(sysUpdate);

                // Fix up the "Provisioned" status... (for android 1.0 and 1.1 migration problems
                // which failed to mark some arrays provisioned in this case - where they have valid
                // report data - we will set the arrays as being provisioned...)
                foreach (JalnevelArray anArray in Configuration.Instance.currentListViewContext.systemInfo.Arrays)
                {
                    anArray.isProvisioned = true;
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(anArray);
                }
            }

            SelectedEnvoy.Envoy_Report_Data = modifiedReport;
            // The readable short date and time goes into Envoy_Report_Data_Date. The report JSON
            // itself only carries the raw ticks.
            SelectedEnvoy.Envoy_Report_Data_Date = dateTime;

            // The envoy row is written to the database only when the envoy belongs to a system
            // (SystemId not 0). Otherwise the report stays only in memory on SelectedEnvoy.
            if (SelectedEnvoy.SystemId != 0)
                Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(SelectedEnvoy);

            // Set last, so a waiting getReportInternal only sees the report once every field above
            // has been stored.
            reportReady = true;

        }

        public void previewEnvoyProfile(string content)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyWebView.previewEnvoyReport: content: " + content);
            previewData = content;

            previewReady = true;
        }

        public void ProcessPreviewProfileUrl(string url)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessPreviewProfileUrl");

            // We're on a background thread - so actually call preview only
            // on the main UI thread..
            if (!previewInProgress)
            {
                previewInProgress = true;

                // The task only hands the work to the main thread. previewInProgress stops a
                // second preview URL from starting another fetch until this preview finishes.
                Task startPreview = new Task(() =>
                {

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        initiateGetProfile();
                        await PreviewProfile();
                        // Not reset if PreviewProfile throws outside its own try. It catches all
                        // exceptions, so in practice this line is always reached.
                        previewInProgress = false;
                    
                    });


                });
                startPreview.Start();
            }
        }

        public void ProcessViewInverterInArrayUrl(string url)
        {
            string serialNumber = Utility.GetInverterSerialFromUrl(url);

            if (!string.IsNullOrEmpty(serialNumber))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessViewInverterInArrayUrl: View in array " + serialNumber);

                // Find the array that this serial number is in and navigate the user to the array grid with the inverter that was
                // identified as having an issue...

                // We select here in the database as this is independent of the mobile sync process - so where the report reflects the status
                // of the device on the envoy at the time the report was generated (which will be a bit earlier) the devices might have
                // been moved around by the user through the update mobile device process...
                // In some rare cases, they might have removed the device completely !!!


                JalnevelArray theArray = Configuration.Instance.JalnevelDatabase.GetArrayWithSN(serialNumber);

                Dictionary<string, string> parameters = new Dictionary<string, string>();

                parameters.Add("%{serialNumber}", serialNumber);

                if (theArray == null)

                {

                    // No array with this serial number...
             
                    ToolkitAlerts.DisplayAlertWithId("InverterSerialNumberNotFound", parameters);

                 }
                else if (accessedThroughSystem == null || theArray.SystemId != accessedThroughSystem.SystemId)
                {

                    // No array in current system with this serial number, but - it's in another system - so tell the user
                    // which system...

                    JalnevelSystem newSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(theArray.SystemId);

                    parameters.Add("%{systemName}", newSystem.SystemName);

                    ToolkitAlerts.DisplayAlertWithId("InverterSerialNumberFoundInOtherSystem",parameters);
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Going to view inverter " + serialNumber + " in array " + theArray.Label);

                    // Navigate to the array grid view for the array that has the serial number
                    // in it, and scroll the grid to the identified inverter...

                    Configuration.Instance.closeArrayGridCommand = false;
                    // The grid scrolls to the row index saved in currentIndexPosition, and
                    // justLocatedNode marks the inverter as the target.
                    int nodeId = Configuration.Instance.JalnevelDatabase.GetNodeIdFromInverter(serialNumber);
                    int nodeIndex = Configuration.Instance.JalnevelDatabase.GetIndexOfNode(nodeId);
                    Configuration.Instance.currentIndexPosition = nodeIndex;
                    ArrayGridView gridView = new ArrayGridView(theArray, null);
                    gridView.justLocatedNode = true;

                    // Not awaited, so any push failure is not seen here.
                    Navigation.PushAsync(gridView);
                    otherViewShowing = true;
                }
            }
            else
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessViewInverterInArrayUrl: failed to get serial number from url: " + url);
            }
        }


        public void HandleTooManySessionsError()
        {
            if (!alreadyShowingErrorAlert)
            {
                alreadyShowingErrorAlert = true;
                ToolkitAlerts.DisplayAlertWithId("EnvoyConnectionTooManySessionsError", DisconnectAfterShowingAlert);
            }
        }

        public void HandleErrorPageAppeared()
        {
            if (!alreadyShowingErrorAlert)
            {
                alreadyShowingErrorAlert = true;
                ToolkitAlerts.DisplayAlertWithId("EnvoyConnectionErrorPageAppeared", DisconnectAfterShowingAlert);
            }
        }

        public async void DisconnectAfterShowingAlert(int answer)
        {
            bool envoyRemoved = false;
            bool wasFromSuccessfulUserDisconnect = false;
            alreadyShowingErrorAlert = false;
            await Disconnect(envoyRemoved, wasFromSuccessfulUserDisconnect);
        }

        public void ProcessHelpRequestUrl(string url)
        {
            string contextId = Utility.GetHelpIdFromUrl(url);

            string minSwVerNeeded;
            string sourceUrl; 
            string help;

            string helpToDisplay = string.Empty;

            // Falls back to the source URL when no help text fits this envoy's software version.
            // If both are empty, nothing is shown.
            if (EnvoyHelpDownload.Instance.GetEnvoyHelpForContextualId(contextId, SelectedEnvoy.GetSoftwareVersion().ToString(), 
                                                                       out minSwVerNeeded, out sourceUrl, out help))
            {
                // get help using the contextId as the key..        
                helpToDisplay = help;
            }
            else if (!string.IsNullOrEmpty(sourceUrl))
            {
                helpToDisplay = sourceUrl;
            }

            if (!string.IsNullOrEmpty(helpToDisplay))
            {
                // Show the help page for the specified contextId
                EnvoyHelpPage newPage = new EnvoyHelpPage(helpToDisplay);

                try
                {
                    Navigation.PushAsync(newPage);
                    otherViewShowing = true;
                }
                catch (Exception e)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProcessHelpRequestUrl: failed to push! " + e.Message);
                }
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"ProcessHelpRequestUrl: could not get ANY help for help - ignoring:" + contextId);
            }
        }



        /// <summary>
        /// Always returns true, so the hardware back button never pops the page by itself. Leaving
        /// the page depends on backHandler.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (backHandler != null)
            {
                backHandler(this, new EventArgs());
            }
            return true;
        }
    }
}
