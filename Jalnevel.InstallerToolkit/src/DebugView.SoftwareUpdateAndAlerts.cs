/*
 * Builds two debug-screen sections for the partial DebugView page as Xamarin.Forms StackLayouts:
 * one for Envoy software-update settings and bundle maintenance, one that shows every toolkit
 * alert in turn. Each builder creates its controls, wires their event handlers or bindings to the
 * shared singletons (EnvoySoftwareUpdate.Instance, Configuration.Instance,
 * AppVersionChecker.Instance, ToolkitAlerts), and returns the assembled layout for the caller to
 * place on the page. No state is kept on the page itself; switches read their starting value from
 * the singletons, and their handlers or two-way bindings write changes straight back. Destructive
 * actions ask for confirmation through DisplayAlert before calling into EnvoySoftwareUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
    public partial class DebugView : BaseContentPage
    {
        /// <summary>
        /// Returns a new vertical layout each time it is called, holding a title, three
        /// bundle-directory buttons, the force-update switch row, the two beta rows, the alt-path
        /// switch row and the upgrade-location entry row, in the order they are added at the end of
        /// this method.
        /// </summary>
        private StackLayout GetEnvoySoftwareUpdateDebuggingLayout()
        {
            // Outer container that every row and button below is added to just before the method
            // returns.
            StackLayout enablementLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label enablementLabel = new Label
            {
                Text = "Envoy Software Update Section",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "envoySoftwareUpdateTitleLabel"
            };

            // The three buttons share the same fixed width of 230 and minimum height of 40, so
            // they line up as a centered column.
            Button listBundleDirectoriesButton = new Button
            {
                Text = "List Bundle Directories",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 230,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoySoftwareUpdateListBundleDirectoriesButton"
            };

            Button clearBundlePartialDirButton = new Button
            {
                Text = "Clear Bundle Partial Dir",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 230,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoySoftwareUpdateClearBundlePartialDirButton"
            };

            Button clearBundleFullDirButton = new Button
            {
                Text = "Clear Bundle Full Dir",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                MinimumHeightRequest = 40,
                WidthRequest = 230,
                BorderRadius = 0,
                StyleId = "envoySoftwareUpdateClearBundleFullDirButton"
            };

            listBundleDirectoriesButton.Clicked += (sender, e) =>
            {
                // The text returned here is shown in the alert and also placed on the clipboard.
                string bundleDirectories = EnvoySoftwareUpdate.Instance.PrintBundleDirectories();
                // Copied before the note below is appended, so the clipboard holds only the
                // directory listing and not the trailing message.
                DependencyService.Get<IDeviceInfo>().CopyToClipboard(bundleDirectories);
                bundleDirectories += "\nInformation also copied to the clipboard.";
                DisplayAlert("Bundle Directory info:", bundleDirectories, "OK");
                return;
            };

            // DisplayAlert with accept and cancel labels resolves to true only when "Yes" is
            // chosen; "No" leaves the directory untouched.
            clearBundlePartialDirButton.Clicked += async (sender, e) =>
            {
                bool result = await DisplayAlert("Clear Bundle Partial Dir", "\nDo you really want to delete all the files in Bundle Partial dir?", "Yes", "No");
                if (result)
                {
                    EnvoySoftwareUpdate.Instance.ClearBundlePartial();
                }
                return;
            };

            // Same confirm-then-clear pattern as the partial directory button, but calls
            // ClearBundleFull instead.
            clearBundleFullDirButton.Clicked += async (sender, e) =>
            {
                bool result = await DisplayAlert("Clear Bundle Full Dir", "\nDo you REALLY want to delete all the files in Bundle Full dir?", "Yes", "No");
                if (result)
                {
                    EnvoySoftwareUpdate.Instance.ClearBundleFull();
                }
                return;
            };

            // Horizontal row pairing the "Force Envoy Update" label on the left with its switch
            // pushed to the right by EndAndExpand.
            StackLayout envoySoftwareUpdateEnable = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label envoySoftwareUpdateMsg = new Label()
            {
                Text = "Force Envoy Update",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 180, // Without this the text is cut-off on the bottom of the label. Not sure why.
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "forceEnvoyUpdateText",
                LineBreakMode = LineBreakMode.TailTruncation
            };

            envoySoftwareUpdateEnable.Children.Add(envoySoftwareUpdateMsg);

            Switch forceEnvoyUpdate = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                StyleId = "forceEnvoyUpdateSwitch"
            };

            // Starting state comes from Configuration, so the switch reflects the stored value
            // each time this section is built.
            forceEnvoyUpdate.IsToggled = Configuration.Instance.getForceEnvoyUpgrade();

            // Every change is written straight back to Configuration; no confirmation or side
            // effect beyond the stored flag.
            forceEnvoyUpdate.Toggled += (sender, e) =>
            {
                Configuration.Instance.SetForceEnvoyUpgrade(forceEnvoyUpdate.IsToggled);
            };

            envoySoftwareUpdateEnable.Children.Add(forceEnvoyUpdate);

            // Groups the manifest-driven and local beta rows so they stack together between the
            // force-update row and the alt-path row.
            StackLayout betaSettingsLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            StackLayout backgroundStackLayout2 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label checkForBetaUpgradeMsg = new Label()
            {
                Text = "Beta Allowed (manifest setting)",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 250,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            backgroundStackLayout2.Children.Add(checkForBetaUpgradeMsg);

            Switch betaAllowedManifestSettingSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "betaAllowedManifestSettingSwitch"
            };

            bool dataValid;
            // The manifest switch mirrors userIsInBetaAccessList; the out value is written into
            // dataValid but the toggle state depends only on the returned bool.
            betaAllowedManifestSettingSwitch.IsToggled = AppVersionChecker.Instance.userIsInBetaAccessList(out dataValid);

            // The user cannot change this switch. Trace: manifest says false, user flips to true,
            // IsToggled (true) differs from the manifest (false), so the handler sets it back to
            // false; that set raises Toggled again, now the values match, and the else branch
            // shows the explanation alert. So a flip ends with the switch restored and one alert
            // shown.
            betaAllowedManifestSettingSwitch.Toggled += (sender, e) =>
            {
                if (betaAllowedManifestSettingSwitch.IsToggled != AppVersionChecker.Instance.userIsInBetaAccessList(out dataValid))
                {
                    betaAllowedManifestSettingSwitch.IsToggled = AppVersionChecker.Instance.userIsInBetaAccessList(out dataValid); // Don't allow this to be changed.
                }
                else
                {
                    // Also reached directly when the manifest value has changed since the switch
                    // was last set, in which case the switch simply keeps the new value and the
                    // alert explains it.
                    DisplayAlert("Beta Allowed Manifest Setting", "This setting can only be changed in the version manifest file. However the setting has just been refreshed to reflect the latest read from that file.", "OK");
                }
            };

            backgroundStackLayout2.Children.Add(betaAllowedManifestSettingSwitch);

            StackLayout backgroundStackLayout3 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label betaAllowedLabel = new Label()
            {
                Text = "Beta Allowed (local setting)",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 250,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            backgroundStackLayout3.Children.Add(betaAllowedLabel);

            Switch betaAllowedLocalSettingSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "betaAllowedLocalSettingSwitch"
            };

            betaAllowedLocalSettingSwitch.IsToggled = Configuration.Instance.GetBetaAllowedLocallySupported();

            betaAllowedLocalSettingSwitch.Toggled += (sender, e) =>
            {
                // Captured before the local setting is written, so it can be compared with
                // GetBetaAllowed afterwards to detect whether the write changed the effective
                // result.
                bool prevBetaAllowed = Configuration.Instance.GetBetaAllowed();

                bool manifestDataValid = false;
                // Re-reads the manifest access list on every toggle rather than using the value
                // read when the section was built.
                bool manifestFileSuppressesBetaLocalSetting = AppVersionChecker.Instance.userIsInBetaAccessList(out manifestDataValid);

                // If the user disables a locally enabled beta setting, but the manifest enables it, then tell about the silliness of disabling it.
                if (Configuration.Instance.GetBetaAllowedLocallySupported() && manifestFileSuppressesBetaLocalSetting)
                {
                    DisplayAlert("Beta Allowed Locally Disabled", "However the beta feature is enabled in the manifest file, so the feature is still enabled.", "OK");
                }

                // Now set the local setting based upon what the user set it to (which can have no effect if the manifest file setting is in effect.)
                Configuration.Instance.SetBetaAllowedLocallySupported(betaAllowedLocalSettingSwitch.IsToggled);

                // ReactToBetaSettingsChange runs only when GetBetaAllowed gives a different answer
                // after the write; if it stays the same, the local toggle is stored but nothing
                // else is triggered.
                if (prevBetaAllowed != Configuration.Instance.GetBetaAllowed())
                {
                    // If these are different, react to the change too.
                    EnvoySoftwareUpdate.Instance.ReactToBetaSettingsChange(); // We need to react to the settings change also.
                }

            };

            backgroundStackLayout3.Children.Add(betaAllowedLocalSettingSwitch);

            // Manifest row goes first, then the local row, inside the grouped beta layout.
            betaSettingsLayout.Children.Add(backgroundStackLayout2); // Manifest setting
            betaSettingsLayout.Children.Add(backgroundStackLayout3); // Local setting

            StackLayout backgroundStackLayout4 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label altPathLabel = new Label()
            {
                Text = "Use Alt Path",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 300,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            backgroundStackLayout4.Children.Add(altPathLabel);

            Switch altPathSettingSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "altPathSettingSwitch"
            };

            // Sets the initial state from Configuration; the binding on the next line then
            // supplies the value from the bound property.
            altPathSettingSwitch.IsToggled = Configuration.Instance.GetUseAltEnvoySoftwarePath();

            // Binds IsToggled to UseAltEnvoySoftwarePath on Configuration.Instance;
            // Switch.IsToggled binds two-way by default, so toggling writes to that property
            // without a Toggled handler.
            altPathSettingSwitch.SetBinding(Switch.IsToggledProperty, new Binding("UseAltEnvoySoftwarePath", BindingMode.Default, null, null, null, Configuration.Instance));

            backgroundStackLayout4.Children.Add(altPathSettingSwitch);


            // Unlike the other rows, this layout sets no BackgroundColor, so it shows whatever
            // lies behind it.
            StackLayout backgroundStackLayout5 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
            };

            Label upgradeLocationLabel = new Label()
            {
                Text = "Upgrade Location",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 150,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            backgroundStackLayout5.Children.Add(upgradeLocationLabel);

            // Entry starts with the stored alt path; the binding below then ties its text to
            // Configuration.
            CustomEntry envoyUpgradeLocationEntryWithClearButton = new CustomEntry
            {
                Text = Configuration.Instance.GetAltEnvoySoftwarePath(),
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                TextKey = "EditSystemEmail",
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "envoyUpgradeLocationEntry"
            };

            // Entry.Text also binds two-way by default, so typing updates AltEnvoySoftwarePath on
            // Configuration.Instance as the text changes, before the Unfocused check runs.
            envoyUpgradeLocationEntryWithClearButton.SetBinding(Entry.TextProperty, new Binding("AltEnvoySoftwarePath", BindingMode.Default, null, null, null, Configuration.Instance));

            // Check after the value changes, once the user has left the entry text box.
            envoyUpgradeLocationEntryWithClearButton.Unfocused += async (sender, e) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyUpgradeLocationEntry Unfocused");
                // Runs the upgrade-server check each time focus leaves the entry, even if the text
                // did not change; the handler is async, so the check continues after the event
                // returns.
                await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
            };

            backgroundStackLayout5.Children.Add(envoyUpgradeLocationEntryWithClearButton);

            // Order of these Add calls sets the top-to-bottom order of the section on screen.
            enablementLayout.Children.Add(enablementLabel);
            enablementLayout.Children.Add(listBundleDirectoriesButton);
            enablementLayout.Children.Add(clearBundlePartialDirButton);
            enablementLayout.Children.Add(clearBundleFullDirButton);
            enablementLayout.Children.Add(envoySoftwareUpdateEnable);

            enablementLayout.Children.Add(betaSettingsLayout);

            enablementLayout.Children.Add(backgroundStackLayout4);

            enablementLayout.Children.Add(backgroundStackLayout5);

            // Caller receives a fresh layout; the handlers above hold references to their own
            // controls, so each built section works independently.
            return enablementLayout;
        }


        /// <summary>
        /// Returns a vertical layout with a title and one button that, after confirmation, shows
        /// every alert ID from ToolkitAlerts one after another with sample substitution text.
        /// </summary>
        private StackLayout GetAlertDebuggingLayout()
        {
            StackLayout alertDebuggingLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            Label alertDebuggingTitleLabel = new Label
            {
                Text = "Alert Debugging Section",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "alertDebuggingTitleLabel"
            };

            Button alertDebuggingShowAllButton = new Button
            {
                Text = "Show All Alerts",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "alertDebuggingShowAllButton"
            };


            alertDebuggingShowAllButton.Clicked += async (sender, e) =>
            {
                // Fetches the full list of alert IDs at click time, so newly registered alerts are
                // included without changing this code.
                List<string> allAlertIds = Jalnevel.InstallerToolkit.Alerts.ToolkitAlerts.GetAllAlertIdsForTesting();
                // The count shown is the list size minus one; the loop below skips the ID
                // ZzzzAlertTestIsDone. Choosing Cancel returns false and nothing is shown.
                bool answer = await DisplayAlert("Are you SURE?", "There are " + (allAlertIds.Count - 1) + " alerts to display.\n\nAre you SURE you want to start this?", "OK", "Cancel");
                if (answer)
                {
                    // Maps each %{name} token that alert texts may contain to a sample value. The
                    // same dictionary is passed with every alert, so an alert using a key not
                    // listed here gets no value for it; Add throws on a duplicate key, so each key
                    // must appear once.
                    Dictionary<string, string> replacementTextDict = new Dictionary<string, string>();

                    replacementTextDict.Add("%{arrayNames}", "South Array, North Array");
                    replacementTextDict.Add("%{arrayName}", "Sally's Array");
                    replacementTextDict.Add("%{countryName}", "United States");
                    replacementTextDict.Add("%{email}", "nobody@installer.example");
                    replacementTextDict.Add("%{fakeEnvoyInfo}", "fake-envoy-url:0000");
                    replacementTextDict.Add("%{first}", "Joseph");
                    replacementTextDict.Add("%{issueCode}", "ITIC_1");
                    replacementTextDict.Add("%{last}", "Smith-Jones");
                    replacementTextDict.Add("%{maxACBatteriesCount}", "39");
                    // Unlike the other fixed samples, this value comes from Configuration, so the
                    // alert shows the real configured inverter limit.
                    replacementTextDict.Add("%{maximumNumberOfInverters}", Configuration.Instance.MAX_INVERTERS_PER_ENVOY.ToString());
                    replacementTextDict.Add("%{numBatteries}", "3");
                    replacementTextDict.Add("%{numberACBatteriesScanned}", "2");
                    replacementTextDict.Add("%{numberExpected}", "5");
                    replacementTextDict.Add("%{numberScanned}", "3");
                    replacementTextDict.Add("%{partialSerialNumber}", "123456");
                    replacementTextDict.Add("%{phone}", "707-555-1212");
                    replacementTextDict.Add("%{serialNumbers}", "991220030201, 991002030402");
                    replacementTextDict.Add("%{serialNumber}", "991000111222");
                    replacementTextDict.Add("%{ssid}", "ENVOY_0123345");
                    replacementTextDict.Add("%{systemName1}", "Apple Spaceship Building");
                    replacementTextDict.Add("%{systemName2}", "Area 51 Secret Installation");
                    replacementTextDict.Add("%{systemName}", "Brown Residence");
                    replacementTextDict.Add("%{oldValue}", "2");
                    replacementTextDict.Add("%{newValue}", "1");

                    // Each DisplayAlertWithIdAsync call is awaited before the next starts, so the
                    // alerts come up one at a time rather than stacking.
                    foreach (string alertId in allAlertIds)
                    {
                        // Case-sensitive comparison; any ID not exactly equal to
                        // ZzzzAlertTestIsDone is shown and logged.
                        if (!alertId.Equals("ZzzzAlertTestIsDone"))
                        {
                            // Logged at HIGH level before the alert appears, so the debug output
                            // names the alert currently on screen.
                            DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Showing alert ID: " + alertId);
                            await ToolkitAlerts.DisplayAlertWithIdAsync(alertId, replacementTextDict);
                        }
                    };
                }
            };

            // Title first, then the button, giving the section's top-to-bottom order.
            alertDebuggingLayout.Children.Add(alertDebuggingTitleLabel);
            alertDebuggingLayout.Children.Add(alertDebuggingShowAllButton);

            return alertDebuggingLayout;
        }
    }
}
