/*
 * Builds the debug page's version-testing section and its feature switches. Each Get...Layout
 * method creates a new StackLayout tree and returns its root for the page to place. Controls read
 * their starting values from Configuration.Instance or AppVersionChecker.Instance once, when the
 * layout is built. Event handlers write changes back to those singletons and, through captured
 * local variables, update the labels of sibling controls. The methods share no state with each
 * other apart from those two singletons.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
	public partial class DebugView : BaseContentPage
	{
		/// <summary>
		/// Returns a vertical root with a show/hide button on top and a collapsible section below
		/// it. The section holds the explanation label, the two clear-value rows, the delete-all
		/// button, the manifest filename row and the validate button. Button captions are computed
		/// once from Configuration when this runs, so they show the stored values as of page entry.
		/// </summary>
		private StackLayout GetVersionTestingLayout()
		{
			Xamarin.Forms.StackLayout debuggingLayout = new Xamarin.Forms.StackLayout
			{
				Padding = 10,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			// Starts hidden. Only the Clicked handler of showVersionTestingSectionButton changes
			// its visibility, so the user must tap that button before any version-testing control
			// can be reached.
			Xamarin.Forms.StackLayout versionTestingSectionLayout = new Xamarin.Forms.StackLayout
			{
				IsVisible = false
			};
			Xamarin.Forms.Button showVersionTestingSectionButton = new Xamarin.Forms.Button
			{
				Text = "Show Version Testing Section",
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Button)),
				WidthRequest = 320.0,
				MinimumHeightRequest = 40.0,
				BorderRadius = 0,
				StyleId = "showVersionTestingSectionButton"
			};
			// Flips visibility first and then picks the caption from the new state. For example,
			// on the first tap IsVisible goes from false to true and the caption becomes "Hide
			// Version Testing Section"; a second tap restores both.
			showVersionTestingSectionButton.Clicked += delegate
			{
				versionTestingSectionLayout.IsVisible = !versionTestingSectionLayout.IsVisible;
				if (versionTestingSectionLayout.IsVisible)
				{
					showVersionTestingSectionButton.Text = "Hide Version Testing Section";
				}
				else
				{
					showVersionTestingSectionButton.Text = "Show Version Testing Section";
				}
			};
			Xamarin.Forms.Label versionTestingExplanationLabel = new Xamarin.Forms.Label
			{
				Text = "All of the setting here relate to version testing. They update ONLY upon entry to this view and when touching them.",
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.White,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
				StyleId = "versionTestingExplanationLabel"
			};
			Xamarin.Forms.StackLayout clearWarningsStartVersionLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				Padding = 10
			};
			// The default caption covers a null stored value. Otherwise the caption embeds the
			// value's ToString(), e.g. "Clear Store Version (x)". The getter is called once for
			// the test and again for the text.
			string buttonText = "No last store version";
			if (Configuration.Instance.GetAppstoreVersionUserToldAbout() != null)
			{
				buttonText = "Clear Store Version (" + Configuration.Instance.GetAppstoreVersionUserToldAbout().ToString() + ")";
			}
			Xamarin.Forms.Button clearLastStoreVersionButton = new Xamarin.Forms.Button
			{
				Text = buttonText,
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Button)),
				WidthRequest = 320.0,
				MinimumHeightRequest = 40.0,
				BorderRadius = 0,
				StyleId = "clearLastStoreVersionButton"
			};
			// Clears the stored value and resets this button's own caption, which the handler
			// reaches through the closure over the local variable.
			clearLastStoreVersionButton.Clicked += delegate
			{
				// When the value is already null, the click changes nothing and leaves the caption
				// as it is.
				if (Configuration.Instance.GetAppstoreVersionUserToldAbout() != null)
				{
					Configuration.Instance.ClearAppstoreVersionUserToldAbout();
					clearLastStoreVersionButton.Text = "No last store version";
				}
			};
			clearWarningsStartVersionLayout.Children.Add(clearLastStoreVersionButton);
			Xamarin.Forms.StackLayout clearWarningsStartVersionLayout2 = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				Padding = 10
			};
			// Follows the same pattern as the store-version caption: a default text for null,
			// otherwise the stored value appended in parentheses.
			string warnAfterVersionButtonText = "No 'warning after' version";
			if (Configuration.Instance.GetWarnIfOlderThanVersion() != null)
			{
				warnAfterVersionButtonText = "Clear 'warning after' Version (" + Configuration.Instance.GetWarnIfOlderThanVersion().ToString() + ")";
			}
			Xamarin.Forms.Button clearWarningsStartVersionButton = new Xamarin.Forms.Button
			{
				Text = warnAfterVersionButtonText,
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Button)),
				WidthRequest = 320.0,
				MinimumHeightRequest = 40.0,
				BorderRadius = 0,
				StyleId = "clearWarnginsStartVersionButton"
			};
			// Mirrors the store-version clear handler, but works on the warn-if-older-than value.
			clearWarningsStartVersionButton.Clicked += delegate
			{
				if (Configuration.Instance.GetWarnIfOlderThanVersion() != null)
				{
					Configuration.Instance.ClearWarnIfOlderThanVersion();
					clearWarningsStartVersionButton.Text = "No 'warning after' version";
				}
			};
			clearWarningsStartVersionLayout2.Children.Add(clearWarningsStartVersionButton);
			Xamarin.Forms.Button deleteStoredVersionInfoButton = new Xamarin.Forms.Button
			{
				Text = "Delete Stored Version Info",
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Button)),
				WidthRequest = 320.0,
				MinimumHeightRequest = 40.0,
				BorderRadius = 0,
				StyleId = "deleteStoredVersionInfoButton"
			};
			// Async because it awaits the Yes/No alert. Answering "No" leaves everything
			// untouched.
			deleteStoredVersionInfoButton.Clicked += async delegate
			{
				if (await DisplayAlert("Delete Stored Version Info", "\nDo you really want to delete all stored version info?", "Yes", "No"))
				{
					// Clears the two Configuration values the same way the individual buttons do,
					// so their captions also reset on screen. This works because the handler
					// captures those button variables.
					if (Configuration.Instance.GetWarnIfOlderThanVersion() != null)
					{
						Configuration.Instance.ClearWarnIfOlderThanVersion();
						clearWarningsStartVersionButton.Text = "No 'warning after' version";
					}
					if (Configuration.Instance.GetAppstoreVersionUserToldAbout() != null)
					{
						Configuration.Instance.ClearAppstoreVersionUserToldAbout();
						clearLastStoreVersionButton.Text = "No last store version";
					}
					// Runs after the two Configuration values are cleared, and runs on every
					// confirmed delete, even when both values were already null.
					AppVersionChecker.Instance.DeleteAllVersionInfo();
				}
			};
			Xamarin.Forms.StackLayout versionServerManifestFilenameLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10
			};
			Xamarin.Forms.Label versionServerManifestFilenameLabel = new Xamarin.Forms.Label
			{
				Text = "Version Manifest Filename",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 110.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			versionServerManifestFilenameLayout.Children.Add(versionServerManifestFilenameLabel);
			// Text starts empty. The binding added just below replaces it with the
			// VersionServerManifestFilename property once the entry has a BindingContext, which it
			// inherits from its parent chain.
			CustomEntry versionServerManifestFilenameEntry = new CustomEntry
			{
				Text = "",
				TextKey = "EditSystemEmail",
				Keyboard = Keyboard.Create(KeyboardFlags.None),
				BackgroundColor = Color.White,
				TextColor = Color.Black,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = 200.0,
				MinimumHeightRequest = 40.0,
				StyleId = "versionServerManifestFilenameEntry"
			};
			// Entry.TextProperty uses TwoWay as its default binding mode, so edits in the entry
			// flow back to the bound property as well as being filled from it.
			versionServerManifestFilenameEntry.SetBinding(Entry.TextProperty, "VersionServerManifestFilename", BindingMode.Default);
			versionServerManifestFilenameLayout.Children.Add(versionServerManifestFilenameEntry);
			Xamarin.Forms.Button validateManifestButton = new Xamarin.Forms.Button
			{
				Text = "Validate Release Info",
				BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Button)),
				WidthRequest = 320.0,
				MinimumHeightRequest = 40.0,
				BorderRadius = 0,
				StyleId = "validateManifestButton"
			};
			// Builds a text report, copies it to the clipboard and then shows it in an alert. The
			// copy happens before the alert opens, so it is done even if the alert is dismissed
			// straight away.
			validateManifestButton.Clicked += async delegate
			{
				bool thereAreErrors = false;
				// The header shows the filename as Configuration reports it, not the entry's
				// current text.
				string message = string.Format("Manifest Filename: {0}\n\n", Configuration.Instance.VersionManifestFilename());
				// validateGeneral appends its findings and reports through its out parameter
				// whether errors were found.
				message += AppVersionChecker.Instance.validateGeneral(out thereAreErrors);
				// The app-specific and definition checks are appended only when the general check
				// finds no errors. Otherwise the report ends after the general section.
				if (!thereAreErrors)
				{
					message += AppVersionChecker.Instance.validateAppSpecificControls();
					message += "\n";
					message += AppVersionChecker.Instance.validateEnvoyDefinitions();
				}
				message += "\nThis data has been copied to the clipboard.";
				// DependencyService resolves the platform implementation of IDeviceInfo, which
				// does the clipboard copy.
				DependencyService.Get<IDeviceInfo>().CopyToClipboard(message);
				await DisplayAlert("Results", message, "Ok");
			};
			// The order of these Add calls sets the vertical order of the section's rows, from the
			// explanation label down to the validate button.
			versionTestingSectionLayout.Children.Add(versionTestingExplanationLabel);
			versionTestingSectionLayout.Children.Add(clearWarningsStartVersionLayout);
			versionTestingSectionLayout.Children.Add(clearWarningsStartVersionLayout2);
			versionTestingSectionLayout.Children.Add(deleteStoredVersionInfoButton);
			versionTestingSectionLayout.Children.Add(versionServerManifestFilenameLayout);
			versionTestingSectionLayout.Children.Add(validateManifestButton);
			// The toggle button goes above the section so its position stays fixed while the
			// section below collapses and expands.
			debuggingLayout.Children.Add(showVersionTestingSectionButton);
			debuggingLayout.Children.Add(versionTestingSectionLayout);
			return debuggingLayout;
		}

		/// <summary>
		/// Returns one horizontal row with a label and a switch that selects the soft keyboard as
		/// the scanning input device.
		/// </summary>
		private StackLayout GetScanWithKeyboardLayout()
		{
			Xamarin.Forms.StackLayout scanWithKeyboardLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.Label scanWithKeyboardLabel = new Xamarin.Forms.Label
			{
				Text = "Use Keyboard For Scanning",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 150.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			scanWithKeyboardLayout.Children.Add(scanWithKeyboardLabel);
			Xamarin.Forms.Switch scanWithKeyboardSwitch = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				StyleId = "scanWithKeyboardSwitch"
			};
			// Assigned before the Toggled handler is attached, so setting the starting state does
			// not run the handler.
			scanWithKeyboardSwitch.IsToggled = Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.SoftKeyboard;
			// Ignores the switch's new value and flips the stored setting instead. If the current
			// device is SoftKeyboard the setting is cleared, otherwise it is set to SoftKeyboard.
			// Switch and stored setting agree only while nothing else changes the setting as the
			// page is open.
			scanWithKeyboardSwitch.Toggled += delegate
			{
				if (Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.SoftKeyboard)
				{
					Configuration.Instance.ClearCurrentScanningInputDevice();
				}
				else
				{
					Configuration.Instance.SetCurrentScanningInputDevice(Configuration.ScanningInputDevice.SoftKeyboard);
				}
			};
			scanWithKeyboardLayout.Children.Add(scanWithKeyboardSwitch);
			return scanWithKeyboardLayout;
		}

		/// <summary>
		/// Returns a label-and-switch row for the fake Bonjour flag.
		/// </summary>
		private StackLayout GetFakeBonjourLayout()
		{
			Xamarin.Forms.StackLayout fakeBonjourLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.Label fakeBonjourLabel = new Xamarin.Forms.Label
			{
				Text = "Use Fake Bonjour",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 150.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			fakeBonjourLayout.Children.Add(fakeBonjourLabel);
			Xamarin.Forms.Switch fakeBonjourSwitch = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				StyleId = "fakeBonjourSwitch"
			};
			fakeBonjourSwitch.IsToggled = Configuration.Instance.UseFakeBonjour();
			// Unlike the keyboard switch, this handler writes the switch's own new IsToggled value
			// straight to Configuration.
			fakeBonjourSwitch.Toggled += delegate
			{
				Configuration.Instance.SetUseFakeBonjour(fakeBonjourSwitch.IsToggled);
			};
			fakeBonjourLayout.Children.Add(fakeBonjourSwitch);
			return fakeBonjourLayout;
		}

		/// <summary>
		/// Returns a label-and-switch row for the flag that controls showing 'bad' RMAs, built the
		/// same way as the fake Bonjour row.
		/// </summary>
		private StackLayout GetShowBadRmasLayout()
		{
			Xamarin.Forms.StackLayout showBadRmasLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.Label showBadRmasLabel = new Xamarin.Forms.Label
			{
				Text = "Show 'Bad' RMAs",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 150.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			showBadRmasLayout.Children.Add(showBadRmasLabel);
			Xamarin.Forms.Switch showBadRmasSwitch = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				StyleId = "showBadRmasSwitch"
			};
			showBadRmasSwitch.IsToggled = Configuration.Instance.ShowBadRmas();
			// Writes the switch's new state directly, so the stored flag always follows the last
			// toggle.
			showBadRmasSwitch.Toggled += delegate
			{
				Configuration.Instance.SetShowBadRmas(showBadRmasSwitch.IsToggled);
			};
			showBadRmasLayout.Children.Add(showBadRmasSwitch);
			return showBadRmasLayout;
		}

		/// <summary>
		/// Returns a vertical block of two rows. The first switch mirrors the ACB support value
		/// from the version manifest, and the second edits the local ACB setting.
		/// </summary>
		private StackLayout GetAcbSupportedLayout()
		{
			bool dataValid;
			Xamarin.Forms.StackLayout totalSupportLayout = new Xamarin.Forms.StackLayout
			{
				Padding = 10,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.StackLayout acbManifestSettingLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.Label acbManifestSettingLabel = new Xamarin.Forms.Label
			{
				Text = "ACB Support (manifest setting)",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 250.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			acbManifestSettingLayout.Children.Add(acbManifestSettingLabel);
			Xamarin.Forms.Switch acbManifestSettingSwitch = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				StyleId = "acbManifestSettingSwitch"
			};
			// The starting state comes from AppVersionChecker, which reads the manifest, and not
			// from Configuration.
			acbManifestSettingSwitch.IsToggled = AppVersionChecker.Instance.acbSupportEnabled(out dataValid);
			// This switch cannot hold a change the user makes. Each toggle re-reads the manifest
			// value, puts the switch back to it, and shows an alert explaining that the value can
			// only be changed in the manifest file.
			acbManifestSettingSwitch.Toggled += delegate
			{
				bool dataValid2;
				acbManifestSettingSwitch.IsToggled = AppVersionChecker.Instance.acbSupportEnabled(out dataValid2);
				DisplayAlert("ACB Support Manifest Setting", "This setting can only be changed in the version manifest file. However the setting has just been refreshed to reflect the latest read from that file.", "OK");
			};
			acbManifestSettingLayout.Children.Add(acbManifestSettingSwitch);
			Xamarin.Forms.StackLayout acbLocalSettingLayout = new Xamarin.Forms.StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 10,
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
			};
			Xamarin.Forms.Label acbLocalSettingLabel = new Xamarin.Forms.Label
			{
				Text = "ACB Support (local setting)",
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = Color.White,
				WidthRequest = 250.0,
				FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label))
			};
			acbLocalSettingLayout.Children.Add(acbLocalSettingLabel);
			Xamarin.Forms.Switch acbLocalSettingSwitch = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				StyleId = "acbLocalSettingSwitch"
			};
			acbLocalSettingSwitch.IsToggled = Configuration.Instance.GetAcbLocallySupported();
			// Decides the new value from the stored local flag, not from the switch's state.
			// Stored true becomes false, and stored false becomes true.
			acbLocalSettingSwitch.Toggled += delegate
			{
				bool dataValid2;
				// Read on every toggle so the warning below reflects the latest manifest value.
				bool manifestSetting = AppVersionChecker.Instance.acbSupportEnabled(out dataValid2);
				if (Configuration.Instance.GetAcbLocallySupported())
				{
					Configuration.Instance.SetAcbLocallySupported(acbSupported: false);
					// Turning the local flag off while the manifest enables ACB triggers the
					// alert. For example, with local true and manifest true, a toggle stores false
					// and warns that support stays on because of the manifest. Turning the flag on
					// shows no alert.
					if (manifestSetting)
					{
						DisplayAlert("ACB Support Locally Disabled", "However AC Battery support is enabled in the manifest file, so it is still enabled.", "OK");
					}
				}
				else
				{
					Configuration.Instance.SetAcbLocallySupported(acbSupported: true);
				}
			};
			acbLocalSettingLayout.Children.Add(acbLocalSettingSwitch);
			// The manifest row is placed above the local row.
			totalSupportLayout.Children.Add(acbManifestSettingLayout);
			totalSupportLayout.Children.Add(acbLocalSettingLayout);
			return totalSupportLayout;
		}
	}
}
