/*
 * Builds two debug panels for DebugView. The first raises toolkit alerts by ID and reports which
 * button was pressed. The second queues a batch of file downloads and polls their states until
 * none is still in progress. Each alert button checks a shared switch when clicked and either
 * awaits the alert or passes a callback; both routes end in HandleTestAlertButtonGeneric, which
 * turns the button index into text, logs it and shows it in a second alert. FileDownloadAction is
 * attached to every download request and lists the destination directory when the download service
 * invokes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
    public partial class DebugView : BaseContentPage
    {
        /// <summary>
        /// Returns the alert-testing panel: a toggle button above a section that starts hidden. The
        /// section holds six alert buttons and a "Use Async" switch row. Every handler is attached
        /// here, so each call builds a fresh, independent set of controls.
        /// </summary>
        StackLayout GetButtonTestingLayout()
        {
            var testingLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
            };

            // Starts hidden, so the page opens with only the toggle button visible; the Clicked
            // handler below is the only code that changes this.
            var testingSectionLayout = new StackLayout
            {
                IsVisible = false,
            };

            var showButtonTestingSectionButton = new Button
            {
                Text = "Show Button Testing Section",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "showButtonTestingSectionButton",
            };

            showButtonTestingSectionButton.Clicked += (sender, e) =>
            {
                // Flips the current visibility and then sets the button text from the new value.
                // The label therefore always names the action the next click will take, whatever
                // the starting state.
                testingSectionLayout.IsVisible = !testingSectionLayout.IsVisible;
                if (testingSectionLayout.IsVisible == true)
                {
                    showButtonTestingSectionButton.Text = "Hide Button Testing Section";
                }
                else
                {
                    showButtonTestingSectionButton.Text = "Show Button Testing Section";
                }
            };

            var testAlertCancelButton = new Button
            {
                Text = "Test Alert Cancel Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "testAlertCancelButton",
            };

            var testAlertNoCancelButton = new Button
            {
                Text = "Test Alert NO Cancel Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "testAlertNoCancel",
            };

            var testAlert1Button = new Button
            {
                Text = "Test Alert 1 Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "testAlert1",
            };

            var testAlert2Button = new Button
            {
                Text = "Test Alert 2 Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "testAlert2"
            };

            var testAlert3Button = new Button
            {
                Text = "Test Alert 3 Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "testAlert3"
            };

            var customAlertButton = new Button
            {
                Text = "Custom Alert Button",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "customAlertButton"
            };

            // Horizontal row pairing the label with the switch; it is added last, so it sits below
            // the six alert buttons.
            var useAsyncAlertLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
            };

            var useAsyncLabel = new Label
            {
                WidthRequest = 150,
                Text = "Use Async",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.White,
            };

            useAsyncAlertLayout.Children.Add(useAsyncLabel);

            var useAsyncAlertSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "useAsyncAlertSwitch",
            };

            // Every alert handler reads IsToggled at the moment of the click. Flipping the switch
            // changes the route of the next click only, and an alert that is already open keeps
            // its route.
            useAsyncAlertSwitch.IsToggled = false;

            // The handlers poll the switch directly, so this Toggled handler needs no body for the
            // alert routes to work.
            useAsyncAlertSwitch.Toggled += (sender, e) =>
            {
                // Occurs when the Switch is toggled
            };

            useAsyncAlertLayout.Children.Add(useAsyncAlertSwitch);

            // Shows how all six alert handlers work. With the switch on, the handler awaits the
            // index returned by the async call and passes it on tagged "(Async)". With it off, it
            // passes HandleTestAlertButton as the callback, which forwards the index with an empty
            // tag.
            testAlertCancelButton.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert Cancel Clicked (async) **********");
                    // The async lambda resumes here once the alert returns its index; the handler
                    // code that follows runs only after that.
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("TestAlertCancel");
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert Cancel Clicked **********");
                    // Returns without waiting; the result arrives later through
                    // HandleTestAlertButton.
                    ToolkitAlerts.DisplayAlertWithId("TestAlertCancel", HandleTestAlertButton);
                }
            };

            testAlertNoCancelButton.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert No Cancel Clicked (async) **********");
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("TestAlertNoCancel");
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert No Cancel Clicked **********");
                    ToolkitAlerts.DisplayAlertWithId("TestAlertNoCancel", HandleTestAlertButton);
                }
            };

            testAlert1Button.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 1 Clicked (async) **********");
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("TestAlert1");
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 1 Clicked **********");
                    ToolkitAlerts.DisplayAlertWithId("TestAlert1", HandleTestAlertButton);
                }
            };

            testAlert2Button.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 2 Clicked (async) **********");
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("TestAlert2");
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 2 Clicked **********");
                    ToolkitAlerts.DisplayAlertWithId("TestAlert2", HandleTestAlertButton);
                }
            };

            testAlert3Button.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 3 Clicked (async) **********");
                    int answer = await ToolkitAlerts.DisplayAlertWithIdAsync("TestAlert3");
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Test Alert 3 Clicked **********");
                    ToolkitAlerts.DisplayAlertWithId("TestAlert3", HandleTestAlertButton);
                }
            };

            // Unlike the other buttons, this one calls the custom-alert entry points, passing the
            // ID "TestAlert2" and null as the extra argument on both routes.
            customAlertButton.Clicked += async (sender, e) =>
            {
                if (useAsyncAlertSwitch.IsToggled == true)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Custom Alert Clicked (async) **********");
                    int answer = await ToolkitAlerts.DisplayCustomAlertWithIdAsync("TestAlert2", null);
                    HandleTestAlertButtonGeneric(answer, "(Async)");
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** Custom Alert Clicked **********");
                    ToolkitAlerts.DisplayCustomAlertWithId("TestAlert2", HandleTestAlertButton, null);
                }
            };

            // The order of these Add calls is the top-to-bottom order on screen, with the switch
            // row last.
            testingSectionLayout.Children.Add(testAlertCancelButton);
            testingSectionLayout.Children.Add(testAlertNoCancelButton);
            testingSectionLayout.Children.Add(testAlert1Button);
            testingSectionLayout.Children.Add(testAlert2Button);
            testingSectionLayout.Children.Add(testAlert3Button);
            testingSectionLayout.Children.Add(customAlertButton);
            testingSectionLayout.Children.Add(useAsyncAlertLayout);

            // The section is a child of the outer layout, so hiding it leaves the toggle button in
            // place.
            testingLayout.Children.Add(showButtonTestingSectionButton);
            testingLayout.Children.Add(testingSectionLayout);

            return testingLayout;
        }

        /// <summary>
        /// Callback for the non-async alert route. It matches the single-int callback that
        /// DisplayAlertWithId receives and forwards with an empty tag, so the result alert title
        /// has no "(Async)" suffix.
        /// </summary>
        public void HandleTestAlertButton(int answer)
        {
            HandleTestAlertButtonGeneric(answer);
        }

        /// <summary>
        /// Shared endpoint for both alert routes. It maps the index to a name, logs it and shows it
        /// in an alert with a single OK button. Example: answer 2 with "(Async)" gives the title
        /// "Button 2 (2) (Async)" and the message "That was button Button 2 (2)".
        /// </summary>
        public void HandleTestAlertButtonGeneric(int answer, string alertType = "")
        {
            // Default for any index outside 0–3. For example, answer 5 ends up as "Unknown!! (5)".
            string buttonString = "Unknown!!";
            if (answer == 0)
            {
                buttonString = "Cancel";
            }
            else if (answer == 1)
            {
                buttonString = "Button 1";
            }
            else if (answer == 2)
            {
                buttonString = "Button 2";
            }
            else if (answer == 3)
            {
                buttonString = "Button 3";
            }
            // The raw index is always appended, so the shown text stays exact even when the name
            // is "Unknown!!".
            buttonString += " (" + answer.ToString() + ")";
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "AlertButton - that was button - " + buttonString);
            // The Task from DisplayAlert is not awaited, so this method returns while the alert is
            // still on screen. With an empty tag the title keeps a trailing space.
            DisplayAlert(buttonString + " " + alertType, "That was button " + buttonString, "OK");
        }

        /// <summary>
        /// Returns the developer panel with two buttons, spaced 20 apart, and extra bottom padding
        /// of 60. Only the first button does real work; the second only writes start and end log
        /// lines.
        /// </summary>
        StackLayout GetDeveloperTestButtonsLayout()
        {
            var testLayout = new StackLayout
            {
                Padding = new Thickness(0, 20, 0, 60),
                Spacing = 20,
            };

            var localXmlStringsTestButton = new Button
            {
                Text = "Alex",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "alexButton",
            };

            // Async handler that starts a batch download and then polls the batch. All of its work
            // is inside one try block, so an exception from building the requests, the service
            // call or polling is logged by message, and the end marker is still written.
            localXmlStringsTestButton.Clicked += async (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** AlexButton.Clicked start **********");
                try
                {
                    // Combines the Personal special folder, its parent ("..") and
                    // "Library/BtsTemp" into one path. Every request below uses it as its
                    // destination.
                    string tempDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "..", "Library/BtsTemp");
                    // Each request is added to this list, and the same list goes to DownloadFiles
                    // and the polling loop. The order of Add calls is therefore the order in which
                    // requests are submitted and polled.
                    var filesToDownload = new List<DownloadRequest>();

                    DownloadRequest versionRequest = new DownloadRequest();
                    versionRequest.subsystemId = SubsystemId.EnvoySoftware;
                    versionRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US";
                    versionRequest.destinationPath = tempDirectory;
                    versionRequest.filename = "VERSION.txt";
                    // The handler is attached as a method group, so the service gets a delegate
                    // bound to this page instance.
                    versionRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(versionRequest);

                    DownloadRequest backboneRequest = new DownloadRequest();
                    backboneRequest.subsystemId = SubsystemId.EnvoySoftware;
                    backboneRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US/packages";
                    backboneRequest.destinationPath = tempDirectory;
                    backboneRequest.filename = "devimg_pkg-720f76-eu-p500-00005-r01-v01.02.52.tgz.eepkg";
                    backboneRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(backboneRequest);

                    // Reusing the variable is harmless because each new DownloadRequest replaces
                    // only the local reference. The previous object is already in the list and is
                    // not changed.
                    backboneRequest = new DownloadRequest();
                    backboneRequest.subsystemId = SubsystemId.EnvoySoftware;
                    backboneRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US/packages";
                    backboneRequest.destinationPath = tempDirectory;
                    backboneRequest.filename = "backbone-ad8746-all-p500-00010-r01-v02.01.15.tgz.eepkg";
                    backboneRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(backboneRequest);

                    backboneRequest = new DownloadRequest();
                    backboneRequest.subsystemId = SubsystemId.EnvoySoftware;
                    backboneRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US/packages";
                    backboneRequest.destinationPath = tempDirectory;
                    backboneRequest.filename = "devimg_pkg-720f76-na-p500-00004-r01-v01.02.52.tgz.eepkg";
                    backboneRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(backboneRequest);

                    backboneRequest = new DownloadRequest();
                    backboneRequest.subsystemId = SubsystemId.EnvoySoftware;
                    backboneRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US/packages";
                    backboneRequest.destinationPath = tempDirectory;
                    // The loop below stops polling a request once it reaches the NotFound, Failed
                    // or Successful state, so a request in any of those states never keeps the
                    // loop running.
                    backboneRequest.filename = "NOT_TO_BE_FOUND";
                    backboneRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(backboneRequest);

                    backboneRequest = new DownloadRequest();
                    backboneRequest.subsystemId = SubsystemId.EnvoySoftware;
                    backboneRequest.sourcePath = "https://s3.amazonaws.com/jalneveldevtest.upgrades/US/packages";
                    backboneRequest.destinationPath = tempDirectory;
                    backboneRequest.filename = "emu-D4.6.4@8eb3d3-am33-h1-p500-00002-r01-v04.06.04.tgz.eepkg";
                    backboneRequest.downloadCompleteAction = FileDownloadAction;
                    filesToDownload.Add(backboneRequest);

                    // The implementation is resolved through DependencyService at each use, here
                    // and again in the loop. The downloads are started with the whole list in a
                    // single call.
                    Xamarin.Forms.DependencyService.Get<FileDownload>().DownloadFiles(filesToDownload);

                    foreach (DownloadRequest request in filesToDownload)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Filename = " + request.filename);
                    }

                    // Polling contract: one pass checks every request, and the loop runs another
                    // pass only if at least one request is Paused, Pending or Running.
                    bool keepChecking = true;

                    do
                    {
                        // Reset at the start of each pass, so the flag reflects only the states
                        // seen in that pass.
                        keepChecking = false;

                        foreach (DownloadRequest request in filesToDownload)
                        {
                            DownloadStatus state = Xamarin.Forms.DependencyService.Get<FileDownload>().GetDownloadState(request);
                            // NotFound, Failed and Successful are treated as final and are skipped
                            // without logging. Any other state is logged together with its byte
                            // count.
                            if (state.dnldState != DownloadState.NotFound
                                && state.dnldState != DownloadState.Failed
                                && state.dnldState != DownloadState.Successful)
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Filename = " + state.dnldRequest.filename + ", state = " + state.dnldState.ToString() + ", bytes  = " + state.bytesSoFar.ToString());
                                // Only these three states extend polling. A non-final state
                                // outside this list is logged but does not keep the loop alive by
                                // itself.
                                if (state.dnldState == DownloadState.Paused
                                    || state.dnldState == DownloadState.Pending
                                    || state.dnldState == DownloadState.Running)
                                {
                                    keepChecking = true;
                                }
                            }
                        }

                        // Runs after every pass, including the last one, so the handler always
                        // waits at least 500 ms. For example, if the second pass finds only final
                        // states, the loop exits after about 1000 ms of delays.
                        await System.Threading.Tasks.Task.Delay(500);

                    } while (keepChecking);
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the stack trace and exception type are dropped.
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AlexButton Exception message = " + ex.Message);
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** AlexButton.Clicked end **********");
            };

            var localDllStringsTestButton = new Button
            {
                Text = "Sam",
                BackgroundColor = Color.Teal,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "samButton",
            };

            // The handler only writes two log markers and changes no state.
            localDllStringsTestButton.Clicked += (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** SamButton.Clicked start **********");
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "********** SamButton.Clicked end **********");
            };

            testLayout.Children.Add(localXmlStringsTestButton);
            testLayout.Children.Add(localDllStringsTestButton);

            return testLayout;
        }

        /// <summary>
        /// Attached to every request as its downloadCompleteAction, so it runs whenever the
        /// download service invokes that delegate. It logs the file name, state and byte count, and
        /// then lists the destination directory.
        /// </summary>
        public void FileDownloadAction(DownloadStatus dnldStatus)
        {
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "FileDownloadAction: " + dnldStatus.dnldRequest.filename + " status = " + dnldStatus.dnldState.ToString() + " (" + dnldStatus.bytesSoFar.ToString() + ")");

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Directory: " + dnldStatus.dnldRequest.destinationPath);

            // All requests share one destination, so each call lists the same directory and shows
            // the files present at that moment.
            string results = Utility.GetFileInfoInDirectory(dnldStatus.dnldRequest.destinationPath);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, results);
        }
    }
}
