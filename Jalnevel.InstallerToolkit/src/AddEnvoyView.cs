/*
 * Builds the screen where an installer types or scans a device serial number and saves it through
 * AddEnvoyViewModel, which is also the page's binding context. The entry's text is bound to the
 * view model's SerialNumber. Every save path calls ExecuteSaveEnvoyCommand: the toolbar Done item,
 * the add button and the entry's completion pass true, and a successful scan passes false. The
 * TextChanged handler shows only the scan button while the entry is empty and only the add button
 * once it holds text. Scanning first needs camera authorization and then runs a modal scan page.
 */
using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{

    public class AddEnvoyView : BaseContentPage
    {
        public CustomEntry serialNumberEntry;
        public Button serialScanButton;
        public Button addEnvoyButton;

        /// <summary>
        /// Created at the start of the constructor because the toolbar, button, completion and scan
        /// handlers all call into it.
        /// </summary>
        AddEnvoyViewModel addEnvoyViewModel;

        public AddEnvoyView(bool FromAddArrayPage, AddArrayViewModel addArrayViewModel,
                            SystemOverviewModel systemOverviewModel, SystemOverview systemOverview,
                            SelectEnvoyViewModel selectEnvoyViewModel)
        {
            // Any exception during setup is logged and swallowed, so the page object is still
            // returned even if Content was never assigned.
            try
            {
                addEnvoyViewModel = new AddEnvoyViewModel(this.Navigation, selectEnvoyViewModel, systemOverview, FromAddArrayPage, addArrayViewModel);
                this.BindingContext = addEnvoyViewModel;

                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
                NavigationPage.SetHasNavigationBar(this, true);
                Title = Localization.JalnevelLocalization.GetLocalizedString("AddEnvoyScreenTitle");

                this.ToolbarItems.Add(new ToolbarItem(Localization.JalnevelLocalization.GetLocalizedString("DoneButtonText"), null, async () =>
                {
                    await addEnvoyViewModel.ExecuteSaveEnvoyCommand(true);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnvoyView: Done Button Pressed");
                }));

                // mg is the stack padding, s the gap between rows, dfpx the extra size for the
                // bold note prefix, and wc the text colour of both labels.
                double mg = 15;
                double s = 30;
                double fS = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                double dfpx = 2;
                Color wc = Color.White;

                // The entry and buttons take two thirds of the screen width and the barcode image
                // takes half; on a 360-wide screen that is 240 and 180.
                double sw = Configuration.Instance.screenWidth * 2 / 3;
                double iW = Configuration.Instance.screenWidth * 1 / 2;


                Label mainInstructionLabel = new Label { Text = Localization.JalnevelLocalization.GetLocalizedString("AddEnvoyScreenText1"), TextColor = wc, FontSize = fS };
                serialNumberEntry = new CustomEntry
                {
                    TextKey = "AddEnvoy",
                    HeightRequest = 40,
                    Placeholder = Localization.JalnevelLocalization.GetLocalizedString("SerialNumber"),
                    WidthRequest = sw,
                    Keyboard = Keyboard.Numeric,
                    HorizontalOptions = LayoutOptions.Center,
                    StyleId = "EnvoySerialNumberTextfield"
                };

                // Entry.TextProperty binds two-way by default, so typing, or scan() writing Text,
                // flows into the view model's SerialNumber.
                serialNumberEntry.SetBinding(Entry.TextProperty, "SerialNumber");
                // The custom OnCompleteAction and the standard Completed event both lead to
                // doCompletionTask, which saves with true.
                serialNumberEntry.OnCompleteAction = doCompletionTask;
                serialNumberEntry.Completed += (sender, e) =>
                {
                    doCompletionTask();
                };
                serialNumberEntry.TextChanged += (sender, e) =>
                {
                    // Writing the trimmed text raises TextChanged once more; that pass has nothing
                    // left to trim, so it stops. For " 12 " the entry ends as "12" and shows the
                    // add button.
                    if (!String.IsNullOrEmpty(serialNumberEntry.Text))
                    {
                        serialNumberEntry.Text = serialNumberEntry.Text.Trim();
                    }
                    if (serialNumberEntry.Text.Length == 0)
                    {
                        serialScanButton.IsVisible = true;
                        addEnvoyButton.IsVisible = false;
                    }
                    else
                    {
                        serialScanButton.IsVisible = false;
                        addEnvoyButton.IsVisible = true;
                    }
                };

                serialScanButton = new Button
                {
                    Text = Localization.JalnevelLocalization.GetLocalizedString("AddEnvoyScreenScanButtonText"),
                    BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                    TextColor = Color.White,
                    BorderRadius = 0,
                    WidthRequest = sw,
                    HorizontalOptions = LayoutOptions.Center
                };
                serialScanButton.Clicked += async (sender, e) =>
                {
                    bool fromSettings = true;
                    if (await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(fromSettings) == true)
                        await scan();
                };

                // Starts hidden to match the empty entry; TextChanged shows it once there is text.
                addEnvoyButton = new Button
                {
                    Text = Localization.JalnevelLocalization.GetLocalizedString("AddEnvoyButtonText"),
                    BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
                    TextColor = Color.White,
                    BorderRadius = 0,
                    WidthRequest = sw,
                    HorizontalOptions = LayoutOptions.Center,
                    IsVisible = false
                };

                addEnvoyButton.Clicked += async (sender, e) =>
                {
                    await addEnvoyViewModel.ExecuteSaveEnvoyCommand(true);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnvoyView: Done Button Pressed");
                };


                // The note joins a bold prefix, dfpx points larger than the label font, with the
                // second instruction text at the label's own size.
                FormattedString fs = new FormattedString();
                fs.Spans.Add(new Span { Text = Localization.JalnevelLocalization.GetLocalizedString("Note:"), FontAttributes = FontAttributes.Bold, FontSize = fS + dfpx });
                fs.Spans.Add(new Span { Text = Localization.JalnevelLocalization.GetLocalizedString("AddEnvoyScreenText2") });

                Label secondaryInstructionLabel = new Label { FormattedText = fs, TextColor = wc, FontSize = fS };

                Image img = new Image { Source = "envoy_barcode.png", WidthRequest = iW, HorizontalOptions = LayoutOptions.Center, StyleId = "EnvoyBarCodeImage" };

                StackLayout stack = new StackLayout()
                {
                    Padding = mg,
                    Spacing = s,
                    Children = { mainInstructionLabel,
                                serialNumberEntry,
                                serialScanButton,
                                addEnvoyButton,
                                secondaryInstructionLabel,
                                img,
                    },
                };

                ScrollView scrollView = new ScrollView
                {
                    Content = stack
                };

                Content = scrollView;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnvoyView: Constructor(): Exception message: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Returns void so it fits both the OnCompleteAction delegate and the Completed handler; no
        /// caller can await it, so save failures are caught and logged here.
        /// </summary>
        async void doCompletionTask()
        {
            try
            {
                await addEnvoyViewModel.ExecuteSaveEnvoyCommand(true);
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnvoyView: doCompletionTask(): Exception message: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Opens ScanPage inside a modal NavigationPage with a black bar and waits for ScanAsync to
        /// return a result. On success the scanned serial goes into the entry, which updates the
        /// binding and button visibility, and the save runs with false. On failure only a log line
        /// is written.
        /// </summary>
        public async System.Threading.Tasks.Task scan()
        {
            bool smDetails = false;
            ScanPage scanView = new ScanPage(smDetails, ScanType.ENVOY);
            NavigationPage navigationPage = new NavigationPage(scanView);
            navigationPage.BarBackgroundColor = Color.Black;
            navigationPage.BarTextColor = Color.White;
            await this.Navigation.PushModalAsync(navigationPage);

            ScannedData scan = await scanView.ScanAsync();

            if (scan.ScanSuccessful)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, String.Format("Success. Code = {0}", scan.EnvoySerialNumber));

                // Text is set before the save so the bound SerialNumber already holds the scanned
                // value when the command runs.
                serialNumberEntry.Text = scan.EnvoySerialNumber;
                await addEnvoyViewModel.ExecuteSaveEnvoyCommand(false);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Failed");
            }
        }
    }
}
