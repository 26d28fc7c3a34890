/*
 * Builds a settings page that shows and drives three independent downloads (help sets, profiles
 * and software), each kept as state on a shared singleton. Each Init method binds one section's
 * widgets to its singleton's state through value converters, and wires button clicks and
 * auto-download switches to server checks and downloads. The converters ignore the bound value and
 * read the singleton directly, so the binding path only decides when they run again. While the
 * page is visible it subscribes to finished-download messages and shows at most one error alert at
 * a time, guarded by a static flag. The static helpers can run the same download and pending
 * checks without a page instance.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit {
	public partial class EnvoyDownloadPage : BaseContentPage {
		/// <summary>
		/// Shared by every instance of the page, not per page. It is true while a
		/// "SomethingWentWrong" alert is being shown, so a second failure message cannot stack a
		/// second alert. It is cleared when the alert closes, and also by the constructor and by
		/// OnAppearing and OnDisappearing so a stale value cannot block alerts on a new visit.
		/// </summary>
		static bool showingSomethingWentWrong = false;
		/// <summary>
		/// When fromEnvoyWebViewHelp is true the page is reduced to the help section: the general
		/// settings and the software and profile top sections are hidden, and a background help
		/// check may start.
		/// </summary>
		public EnvoyDownloadPage(bool fromEnvoyWebViewHelp = false) {
			InitializeComponent();
			showingSomethingWentWrong = false;
			// InitForSoftwareDownload binds UseBetaSwitch.IsEnabled. The IsToggled binding for the
			// same switch is set further down and again in OnAppearing.
			InitForSoftwareDownload(fromEnvoyWebViewHelp);
			InitForHelpDownload(fromEnvoyWebViewHelp);
			InitForProfileDownload(fromEnvoyWebViewHelp);
			SettingsLayout.IsVisible = !fromEnvoyWebViewHelp;
			// The cellular row only shows when EnvoyDownload.ShowCellularOption is true. Each
			// auto-download switch calls UpdateShowCellularOption so this row refreshes after a
			// toggle.
			CellularDownloadLayout.SetBinding(IsVisibleProperty, new Binding("ShowCellularOption", source: EnvoyDownload.Instance));
			CellularDownloadSwitch.SetBinding(Switch.IsToggledProperty, new Binding("AutoDownloadCellular", source: Configuration.Instance));
			// Changing the cellular setting re-runs a non-forced check for each subsystem that has
			// auto-download on and is idle, in the order help, profiles, software. Profiles and
			// software also need a logged-in user. Each check is awaited before the next begins,
			// so a slow help check delays the other two.
			this.CellularDownloadSwitch.Toggled += async delegate {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload CellularDownloadSwitch.Toggled called (" + Configuration.Instance.AutoDownloadCellular.ToString() + ")");
				if (Configuration.Instance.AutoDownloadEnvoyHelp && (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle))
					await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
				if (Configuration.Instance.AutoDownloadEnvoyProfiles && Configuration.Instance.isLoggedIn() && (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle))
					await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(false, true);
				if (Configuration.Instance.AutoDownloadEnvoySw && Configuration.Instance.isLoggedIn() && (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle && Configuration.Instance.isLoggedIn()))
					await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
			};
			// The beta row is shown only when the configuration allows beta.
			UseBetaLayout.SetBinding(IsVisibleProperty, new Binding("BetaAllowedProperty", source: Configuration.Instance));
			// OnDisappearing removes this binding and OnAppearing adds it again, so the switch
			// follows UseBetaProperty only while the page is on screen.
			UseBetaSwitch.SetBinding(Switch.IsToggledProperty, new Binding("UseBetaProperty", source: Configuration.Instance));
			this.UseBetaSwitch.Toggled += delegate {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload UseBetaSwitch.Toggled called (" + Configuration.Instance.GetUseBeta().ToString() + ")");
			};
			TapGestureRecognizer tap = new TapGestureRecognizer();
			tap.Tapped += (s, e) => {
			};
			UseBetaSwitch.GestureRecognizers.Add(tap);
		}
		/// <summary>
		/// Help section setup. Every binding uses HelpDownloadState as its path, so each converter
		/// re-evaluates whenever that property raises a change. The converters then read
		/// EnvoyHelpDownload.Instance for the error and availability flags that the state alone
		/// does not carry.
		/// </summary>
		void InitForHelpDownload(bool fromEnvoyWebViewHelp) {
			HelpStatusActivity.SetBinding(IsVisibleProperty, new Binding("HelpDownloadState", BindingMode.OneWay,
						new EnvoyHelpDownloadStateDeviceToActivity(), source: EnvoyHelpDownload.Instance));
			HelpStatusShortLabel.SetBinding(Label.TextProperty, new Binding("HelpDownloadState", BindingMode.OneWay, new EnvoyHelpDownloadStateDeviceToButtonText(), source: EnvoyHelpDownload.Instance));
			HelpStatusLayout.SetBinding(IsVisibleProperty, new Binding("HelpDownloadState", BindingMode.OneWay, new EnvoyHelpDownloadStateDeviceToStatusLayoutVisible(), source: EnvoyHelpDownload.Instance));
			// The background's width request copies the layout's minimum width, so the two stay
			// the same size. Both are 20 less than the configured screen width. The button below
			// uses 18.
			HelpStatusLayout.MinimumWidthRequest = Configuration.Instance.screenWidth - 20;
			HelpStatusLayoutBackground.WidthRequest = HelpStatusLayout.MinimumWidthRequest;
			HelpDownloadButton.SetBinding(IsVisibleProperty, new Binding("HelpDownloadState", BindingMode.OneWay,
						                  new EnvoyHelpDownloadStateDeviceToStatusButtonVisible(), source: EnvoyHelpDownload.Instance));
			HelpDownloadButton.WidthRequest = Configuration.Instance.screenWidth - 18;
			HelpDownloadButton.SetBinding(Button.TextProperty, new Binding("HelpDownloadState", BindingMode.OneWay,
				new EnvoyHelpDownloadStateDeviceToButtonText(), source: EnvoyHelpDownload.Instance));
			// A manual help tap first checks that the server side is available. Any status other
			// than Available ends the handler with nothing else done.
			HelpDownloadButton.Clicked += async delegate (object sender, EventArgs e) {
				EnlightenStatus status = await Utility.CheckAWSAvailable(true, EnlightenStatusType.Download);
				if (status == EnlightenStatus.Available)
				{
					if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle) {
						// In idle with no error and a known update, the handler forces a fresh
						// check and then tries the download. With an error it only re-checks,
						// which can clear the error and bring the button back. With no error and
						// nothing available, the tap does nothing.
						if ((EnvoyHelpDownload.Instance.Error == EnvoyHelpDownload.EnvoyHelpDownloadError.NoError) && EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer) {
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload button clicked() called and being processed");
							// This re-check runs before the download so that
							// DownloadHelpIfPossible sees the latest availability flag. It still
							// verifies state and storage itself.
							await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(true);
							await DownloadHelpIfPossible(false);
						}
						else if (EnvoyHelpDownload.Instance.Error != EnvoyHelpDownload.EnvoyHelpDownloadError.NoError)
							await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(true);
					}
					else {
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload button clicked() called and being ignored");
					}
				}
			};
			HelpDownloadButton.Font = Font.SystemFontOfSize(14);
			HelpAutoDownloadSwitch.SetBinding(Switch.IsToggledProperty, new Binding("AutoDownloadEnvoyHelp", source: Configuration.Instance));
			// Turning help auto-download on while idle starts a non-forced check at once. Turning
			// it off only refreshes the cellular row.
			HelpAutoDownloadSwitch.Toggled += async delegate {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyHelpDownload AutoDownloadEnvoyHelp.Toggled called (" + Configuration.Instance.AutoDownloadEnvoyHelp.ToString() + ")");
				EnvoyDownload.Instance.UpdateShowCellularOption();
				if (Configuration.Instance.AutoDownloadEnvoyHelp && (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle))
					await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
			};
			// This runs only when the page is opened from the web view help, nothing is running
			// and no help update is known yet. The task is started and never awaited, so the
			// constructor returns before the check finishes, and the bindings pick up the
			// resulting state changes.
			if (fromEnvoyWebViewHelp && (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle) &&
					!EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer) {
				Task task1 = new Task(async () => {
					await EnvoyHelpDownload.Instance.CheckServerForEnvoyHelpDownloadAsync(false);
				});
				task1.Start();
			}
		}
		/// <summary>
		/// Software section setup, built the same way as the help section but with a progress bar
		/// and a login gate. It also makes the beta switch usable only while idle.
		/// </summary>
		void InitForSoftwareDownload(bool fromEnvoyWebViewHelp) {
			SoftwareTopSectionLayout.IsVisible = !fromEnvoyWebViewHelp;
			SoftwareStatusActivity.SetBinding(IsVisibleProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
						new EnvoySoftwareUpdateStateDeviceToActivity(), source: EnvoySoftwareUpdate.Instance));
			// The short label re-evaluates on SoftwareDownloadStateUpdated, while the other
			// bindings re-evaluate on SoftwareDownloadState. Its text therefore refreshes whenever
			// the singleton raises that property, such as during a download when the file count
			// changes.
			SoftwareStatusShortLabel.SetBinding(Label.TextProperty, new Binding("SoftwareDownloadStateUpdated", BindingMode.OneWay,
				new EnvoySoftwareUpdateStateDeviceToButtonText(), source: EnvoySoftwareUpdate.Instance));
			SoftwareStatusLayout.SetBinding(IsVisibleProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
				new EnvoySoftwareUpdateStateDeviceToStatusLayoutVisible(), source: EnvoySoftwareUpdate.Instance));
			SoftwareStatusLayout.MinimumWidthRequest = Configuration.Instance.screenWidth - 20;
			SoftwareStatusLayoutBackground.WidthRequest = SoftwareStatusLayout.MinimumWidthRequest;
			// The progress value is taken from the singleton by the converter, and the visibility
			// binding below decides whether the bar is shown at all.
			SoftwareDownloadProgress.SetBinding(ProgressBar.ProgressProperty, new Binding("DownloadPercentProgress", BindingMode.OneWay,
				new EnvoySoftwareUpdatePercentToProgress(), source: EnvoySoftwareUpdate.Instance));
			SoftwareDownloadProgress.SetBinding(IsVisibleProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
				new EnvoySoftwareUpdatePercentToProgressVisible(), source: EnvoySoftwareUpdate.Instance));
			SoftwareDownloadButton.SetBinding(IsVisibleProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
				new EnvoySoftwareUpdateStateDeviceToStatusButtonVisible(), source: EnvoySoftwareUpdate.Instance));
			SoftwareDownloadButton.WidthRequest = Configuration.Instance.screenWidth - 18;
			SoftwareDownloadButton.SetBinding(Button.TextProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
				                  new EnvoySoftwareUpdateStateDeviceToButtonText(), source: EnvoySoftwareUpdate.Instance));
			// A manual software tap goes through a login check, then a server-availability check,
			// then the same idle, error and availability branching as the help button.
			SoftwareDownloadButton.Clicked += async delegate (object sender, EventArgs e) {
				// A logged-out user gets the "LoggedOutEnvoySoftware" alert and no network call is
				// made.
				if (Configuration.Instance.isLoggedIn() == false)
				{
					ToolkitAlerts.DisplayAlertWithId("LoggedOutEnvoySoftware");
					return;
				}
				EnlightenStatus status = await Utility.CheckAWSAvailable(true, EnlightenStatusType.Download);
				if (status == EnlightenStatus.Available)
				{
					if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) {
						// The percentage is reset on every idle tap, even one that only re-checks,
						// so a new download starts the bar at zero.
						EnvoySoftwareUpdate.Instance.DownloadPercentProgress = 0;
						if ((EnvoySoftwareUpdate.Instance.Error == EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError) && EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer) {
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.envoySoftwareUpdateButton.Clicked() called and being processed");
							await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(true);
							await DownloadSoftwareIfPossible(false);
						}
						else if (EnvoySoftwareUpdate.Instance.Error != EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError)
							await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(true);
					}
					else {
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.envoySoftwareUpdateButton.Clicked() called and being ignored");
					}
				}
			};
			SoftwareDownloadButton.Font = Font.SystemFontOfSize(14);
			// The beta switch can only be changed while software is idle, so the beta choice
			// cannot change during a check or a download.
			UseBetaSwitch.SetBinding(IsEnabledProperty, new Binding("SoftwareDownloadState", BindingMode.OneWay,
						new EnvoySoftwareUpdateStateDeviceToBetaToggleAvailable(), source: EnvoySoftwareUpdate.Instance));
			SoftwareAutoDownloadSwitch.SetBinding(Switch.IsToggledProperty, new Binding("AutoDownloadEnvoySw", source: Configuration.Instance));
			SoftwareAutoDownloadSwitch.Toggled += async delegate {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AutoDownload.Toggled called (" + Configuration.Instance.AutoDownloadEnvoySw.ToString() + ")");
				EnvoyDownload.Instance.UpdateShowCellularOption();
				// Switching software auto-download off cancels any software downloads already
				// handed to the FileDownload service. Switching it on starts a check when the user
				// is logged in and the software download is idle.
				if (!Configuration.Instance.AutoDownloadEnvoySw)
					DependencyService.Get<FileDownload>().CancelSubsystemDownloads(SubsystemId.EnvoySoftware);
				if (Configuration.Instance.AutoDownloadEnvoySw && Configuration.Instance.isLoggedIn() && (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle && Configuration.Instance.isLoggedIn()))
					await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false);
			};
		}
		/// <summary>
		/// Profile section setup. Unlike help and software, a missing current profile file
		/// (GetCurrentProfileFilepath returning null) counts as needing a download even when the
		/// server reports nothing new.
		/// </summary>
		void InitForProfileDownload(bool fromEnvoyWebViewHelp) {
			ProfilesTopSectionLayout.IsVisible = !fromEnvoyWebViewHelp;
			ProfileStatusActivity.SetBinding(IsVisibleProperty, new Binding("ProfileDownloadState", BindingMode.OneWay, 
				new EnvoyProfileDownloadStateDeviceToActivity(), source: EnvoyProfileDownload.Instance));
			ProfileStatusShortLabel.SetBinding(Label.TextProperty, new Binding("ProfileDownloadState", BindingMode.OneWay, 
				new EnvoyProfileDownloadStateDeviceToButtonText(), source: EnvoyProfileDownload.Instance));
			ProfileStatusLayout.SetBinding(IsVisibleProperty, new Binding("ProfileDownloadState", BindingMode.OneWay, 
				new EnvoyProfileDownloadStateDeviceToStatusLayoutVisible(), source: EnvoyProfileDownload.Instance));
			ProfileStatusLayout.MinimumWidthRequest = Configuration.Instance.screenWidth - 20;
			ProfileStatusLayoutBackground.WidthRequest = ProfileStatusLayout.MinimumWidthRequest;
			ProfileDownloadButton.SetBinding(IsVisibleProperty, new Binding("ProfileDownloadState", BindingMode.OneWay, 
				new EnvoyProfileDownloadStateDeviceToStatusButtonVisible(), source: EnvoyProfileDownload.Instance));
			ProfileDownloadButton.WidthRequest = Configuration.Instance.screenWidth - 18;
			ProfileDownloadButton.SetBinding(Button.TextProperty, new Binding("ProfileDownloadState", BindingMode.OneWay,
				new EnvoyProfileDownloadStateDeviceToButtonText(), source: EnvoyProfileDownload.Instance));
			// A manual profile tap needs server availability, a logged-in user and an idle state.
			// A logged-out tap falls into the "ignored" log branch with no alert.
			ProfileDownloadButton.Clicked += async delegate (object sender, EventArgs e) {
				EnlightenStatus status = await Utility.CheckAWSAvailable(true, EnlightenStatusType.Download);
				if (status == EnlightenStatus.Available)
				{
					if (Configuration.Instance.isLoggedIn() && (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)) {
						// The download path runs when there is no error and either an update is
						// known or no profile file exists yet. An error alone only triggers the
						// call with false as its first argument.
						if ((EnvoyProfileDownload.Instance.Error == EnvoyProfileDownload.EnvoyProfileDownloadError.NoError) &&
							(EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer ||
								(EnvoyProfileDownload.Instance.GetCurrentProfileFilepath() == null))) {
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload button clicked() called and being processed");
							await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(true, false);
						}
						else if (EnvoyProfileDownload.Instance.Error != EnvoyProfileDownload.EnvoyProfileDownloadError.NoError) {
							await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(false, false);
						}
					}
					else {
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload button clicked() called and being ignored");
					}
				}
			};
			ProfileDownloadButton.Font = Font.SystemFontOfSize(14);
			ProfilesAutoDownloadSwitch.SetBinding(Switch.IsToggledProperty, new Binding("AutoDownloadEnvoyProfiles", source: Configuration.Instance));
			ProfilesAutoDownloadSwitch.Toggled += async delegate {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyProfileDownload AutoDownloadEnvoyProfiles.Toggled called (" + Configuration.Instance.AutoDownloadEnvoyProfiles.ToString() + ")");
				EnvoyDownload.Instance.UpdateShowCellularOption();
				if (Configuration.Instance.AutoDownloadEnvoyProfiles && (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle))
					await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles(false, true);
			};
		}
		/// <summary>
		/// OnAppearing resets the alert guard, restores the beta binding and starts listening for
		/// the three finished messages. Each message only causes an alert when its subsystem has an
		/// error.
		/// </summary>
		protected override void OnAppearing() {
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyDownloadPage.OnAppearing() called.");
			showingSomethingWentWrong = false;
			UseBetaSwitch.SetBinding(Switch.IsToggledProperty, new Binding("UseBetaProperty", source: Configuration.Instance));
			// The subscriptions are keyed by this page and removed in OnDisappearing. Finished
			// messages that arrive while the page is hidden therefore produce no alert from this
			// page.
			MessagingCenter.Subscribe<EnvoyHelpDownloadMessage>(this, "EnvoyHelpDownloadFinished", sender => HandleEnvoyHelpDownloadMessage());
			MessagingCenter.Subscribe<EnvoySoftwareUpdateMessage>(this, "EnvoySoftwareUpdateDownloadFinished", sender => HandleEnvoySoftwareUpdateMessage());
			MessagingCenter.Subscribe<EnvoyProfileDownloadMessage>(this, "EnvoyProfileDownloadFinished", sender => HandleEnvoyProfileDownloadMessage());
			base.OnAppearing();
		}
		/// <summary>
		/// OnDisappearing undoes OnAppearing: it unsubscribes the same three message names, clears
		/// the guard and drops the beta IsToggled binding.
		/// </summary>
		protected override void OnDisappearing() {
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyDownloadPage.OnDisappearing() called.");
			MessagingCenter.Unsubscribe<EnvoyHelpDownloadMessage>(this, "EnvoyHelpDownloadFinished");
			MessagingCenter.Unsubscribe<EnvoySoftwareUpdateMessage>(this, "EnvoySoftwareUpdateDownloadFinished");
			MessagingCenter.Unsubscribe<EnvoyProfileDownloadMessage>(this, "EnvoyProfileDownloadFinished");
			showingSomethingWentWrong = false;
			UseBetaSwitch.RemoveBinding(Switch.IsToggledProperty);
			base.OnDisappearing();
		}

		/// <summary>
		/// Runs when a software download finishes. An alert is shown only when the singleton holds
		/// an error and no other error alert is already open.
		/// </summary>
		void HandleEnvoySoftwareUpdateMessage() {
			if ((EnvoySoftwareUpdate.Instance.Error != EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError) && (!showingSomethingWentWrong)) {
				showingSomethingWentWrong = true;
				// The flag is set before the task starts, so a message arriving while the alert is
				// open is dropped. The flag is cleared only after the alert is dismissed.
				Task task1 = new Task(async () => {
					await ToolkitAlerts.DisplayAlertWithIdAsync("SomethingWentWrong");
					showingSomethingWentWrong = false;
				});
				task1.Start();
			}
		}

		/// <summary>
		/// Same guard-and-alert pattern as the software handler, for help downloads.
		/// </summary>
		void HandleEnvoyHelpDownloadMessage() {
			if ((EnvoyHelpDownload.Instance.Error != EnvoyHelpDownload.EnvoyHelpDownloadError.NoError) && (!showingSomethingWentWrong)) {
				showingSomethingWentWrong = true;
				Task task1 = new Task(async () => {
					await ToolkitAlerts.DisplayAlertWithIdAsync("SomethingWentWrong");
					showingSomethingWentWrong = false;
				});
				task1.Start();
			}
		}

		/// <summary>
		/// Same guard-and-alert pattern, for profile downloads.
		/// </summary>
		void HandleEnvoyProfileDownloadMessage() {
			if ((EnvoyProfileDownload.Instance.Error != EnvoyProfileDownload.EnvoyProfileDownloadError.NoError) && (!showingSomethingWentWrong)) {
				showingSomethingWentWrong = true;
				Task task1 = new Task(async () => {
					await ToolkitAlerts.DisplayAlertWithIdAsync("SomethingWentWrong");
					showingSomethingWentWrong = false;
				});
				task1.Start();
			}
		}

		#region help
		/// <summary>
		/// This is static so other code can call it without the page. It does nothing unless help
		/// is idle and an update is known. With isAutoDownload true it never shows an alert and
		/// silently skips when space is short. With false it tells the user that the download
		/// cannot proceed.
		/// </summary>
		public static async Task DownloadHelpIfPossible(bool isAutoDownload) {
			if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle) {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadIfPossible: called and being processed");
				if (EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer) {
					long bytesAvailableInInternalStorage = DependencyService.Get<IDeviceInfo>().internalStorageFreeBytes();
					// The megabyte figure in this log uses whole-number division by 1048576, so
					// 5,000,000 free bytes logs as 4 MB.
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.DownloadIfPossible: Internal storage available: " + (bytesAvailableInInternalStorage / 1048576).ToString() + " MB (" + bytesAvailableInInternalStorage.ToString() + " bytes)");
					// The check is strict: needed space must be below free space, so needing
					// exactly the free amount blocks the download.
					if (EnvoyHelpDownload.Instance.StorageNeededToProcess() < (bytesAvailableInInternalStorage)) {
						EnvoyHelpDownload.Instance.DownloadHelpSetsFromServer(isAutoDownload);
					}
					else if (!isAutoDownload) {
						if (DependencyService.Get<IDeviceInfo>().canShowInternalStorageSettings()) {
							int choice = await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadHelp");
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Got answer = " + choice.ToString());
							// Choice 0 returns, and choice 1 opens the device's internal storage
							// settings. Any other value is only logged.
							if (choice == 0)
								return;
							else if (choice == 1) {
								// Go to internal storage location
								DependencyService.Get<IDeviceInfo>().showInternalStorageSettings();
							}
							else {
								DebugWrite.WriteLine(DBG_LEVEL.LOW, "SettingsView.DownloadIfPossible - unexpected answer - ", choice.ToString());
							}
						}
						else {
							// Used when the device cannot open storage settings, so the alert
							// offers no way to go there.
							await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadHelpNoSettings");
						}
					}
				}
			}
			else {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyDownloadPage.DownloadIfPossible called and being ignored");
			}
		}
		/// <summary>
		/// The status layout is the exact opposite of the help button converter below. In idle with
		/// an error or an available update the button shows and the layout hides; in every other
		/// case the layout shows and the button hides.
		/// </summary>
		public class EnvoyHelpDownloadStateDeviceToStatusLayoutVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle)
				{
					if (EnvoyHelpDownload.Instance.Error != EnvoyHelpDownload.EnvoyHelpDownloadError.NoError || EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer)
						return false;
				}
				return true;
			}
			/// <summary>
			/// The bindings are one-way, so converting back is never needed and throws
			/// NotSupportedException.
			/// </summary>
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The button is visible only when idle and either an error exists or an update is
		/// available, so the user has something to act on.
		/// </summary>
		public class EnvoyHelpDownloadStateDeviceToStatusButtonVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle)
				{
					if (EnvoyHelpDownload.Instance.Error != EnvoyHelpDownload.EnvoyHelpDownloadError.NoError || EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer)
						return true;
				}
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The spinner shows only while checking or downloading. Idle and any other state hide it.
		/// </summary>
		public class EnvoyHelpDownloadStateDeviceToActivity : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle)
					return false;
				else if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.CheckingForUpdates)
					return true;
				else if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.DownloadingUpdates)
					return true;
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Builds the help button and label text from state, availability and error, in that order
		/// of priority. An available update wins over an error, so an available download shows its
		/// size even if Error is set.
		/// </summary>
		public class EnvoyHelpDownloadStateDeviceToButtonText : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.Idle) {
					if (EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServer) {
						// Sizes use decimal units and drop any remainder. For example, 2,500,000
						// bytes gives 2500 and then 2 megabytes, 750,000 bytes gives 750
						// kilobytes, and 400 bytes gives 0 kilobytes, so the raw byte count 400 is
						// shown.
						int totalSize = (int)(EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize / 1e3);
						int totalMegabytes = totalSize / 1000;
						String downloadSize = "";
						if (totalMegabytes > 0)
							downloadSize = totalMegabytes.ToString() + " " + JalnevelLocalization.GetLocalizedString("Megabytes");
						else if (totalSize > 0)
							downloadSize = totalSize.ToString() + " " + JalnevelLocalization.GetLocalizedString("Kilobytes");
						else
							downloadSize = EnvoyHelpDownload.Instance.EnvoyHelpDownloadAvailableFromUpgradeServerTotalSize.ToString() + " " + JalnevelLocalization.GetLocalizedString("Bytes");
						return String.Format("{0} ({1})", JalnevelLocalization.GetLocalizedString("DownloadNow"), downloadSize);
					}
					else if (EnvoyHelpDownload.Instance.Error != EnvoyHelpDownload.EnvoyHelpDownloadError.NoError) {
						// this is special case where 1) help would be eligible for download but 2) due to a local error (server, no storage, ...) we can't
						return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
					}
					// Reached when idle with no error and nothing new on the server, meaning the
					// help is current.
					return JalnevelLocalization.GetLocalizedString("DownloadComplete");
				}
				else if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.CheckingForUpdates)
					return JalnevelLocalization.GetLocalizedString("CheckingForUpdates");
				else if (EnvoyHelpDownload.Instance.HelpDownloadState == EnvoyHelpDownload.EnvoyHelpDownloadState.DownloadingUpdates)
					return JalnevelLocalization.GetLocalizedString("DownloadInProgress");
				// A state other than Idle, CheckingForUpdates or DownloadingUpdates is logged as
				// critical, and the text falls back to CheckForUpdate.
				DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "SettingsView.EnvoyHelpDownloadMessageHandler(): Invalid EnvoyHelpDownloadState: " + EnvoyHelpDownload.Instance.HelpDownloadState.ToString());
				return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		#endregion

		#region profile

		/// <summary>
		/// Returns true only when a profile download is wanted but auto-download is not allowed.
		/// The user must be logged in, auto-download must be ruled out, the server must be
		/// available, and the profile state must be idle with either an update or no current
		/// profile file. The cheap local checks run before the awaited availability call.
		/// </summary>
		public static async Task<bool> IsProfileDownloadPendingButAutoPrevented() {
			if (!Configuration.Instance.isLoggedIn())
				return false;
			if (EnvoyProfileDownload.Instance.EnvoyProfileCouldAutoDownload())
				return false;
			if ((await Utility.CheckAWSAvailable(false, EnlightenStatusType.Download)) != EnlightenStatus.Available)
				return false;
			if ((EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle) &&
						(EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer ||
							(EnvoyProfileDownload.Instance.GetCurrentProfileFilepath() == null))) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// The same complement of the button converter as in help, extended with the
		/// missing-profile-file case, so a device with no profile always shows the button rather
		/// than the status layout.
		/// </summary>
		public class EnvoyProfileDownloadStateDeviceToStatusLayoutVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
				{
					if (EnvoyProfileDownload.Instance.Error != EnvoyProfileDownload.EnvoyProfileDownloadError.NoError || EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer ||
							(EnvoyProfileDownload.Instance.GetCurrentProfileFilepath() == null))
						return false;
				}
				return true;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The button shows when idle and there is an error, an available update or no current
		/// profile file.
		/// </summary>
		public class EnvoyProfileDownloadStateDeviceToStatusButtonVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
				{
					if (EnvoyProfileDownload.Instance.Error != EnvoyProfileDownload.EnvoyProfileDownloadError.NoError || EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer ||
							(EnvoyProfileDownload.Instance.GetCurrentProfileFilepath() == null))
						return true;
				}
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The spinner shows only in CheckingForUpdates or DownloadingUpdates.
		/// </summary>
		public class EnvoyProfileDownloadStateDeviceToActivity : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle)
					return false;
				else if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.CheckingForUpdates)
					return true;
				else if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.DownloadingUpdates)
					return true;
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Same size formatting as the help text, but the byte fallback prints the double directly.
		/// Text priority in idle is available update, then error, then missing file, then
		/// DownloadComplete.
		/// </summary>
		public class EnvoyProfileDownloadStateDeviceToButtonText : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle) {
					if (EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServer) {
						double totalBytes = EnvoyProfileDownload.Instance.EnvoyProfileDownloadAvailableFromUpgradeServerTotalSize;
						// For example, 1,200,000 bytes gives 1200 kilobytes and 1 megabyte, so the
						// label reads the localized DownloadNow followed by "1" and the localized
						// megabytes word.
						int totalKilobytes = (int)(totalBytes / 1e3);
						int totalMegabytes = totalKilobytes / 1000;
						String downloadSize = "";
						if (totalMegabytes > 0)
							downloadSize = totalMegabytes.ToString() + " " + JalnevelLocalization.GetLocalizedString("Megabytes");
						else if (totalKilobytes > 0)
							downloadSize = totalKilobytes.ToString() + " " + JalnevelLocalization.GetLocalizedString("Kilobytes");
						else
							downloadSize = totalBytes.ToString() + " " + JalnevelLocalization.GetLocalizedString("Bytes");
						return String.Format("{0} ({1})", JalnevelLocalization.GetLocalizedString("DownloadNow"), downloadSize);
					}
					else if (EnvoyProfileDownload.Instance.Error != EnvoyProfileDownload.EnvoyProfileDownloadError.NoError)
						return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
					else if (EnvoyProfileDownload.Instance.GetCurrentProfileFilepath() == null)
						return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
					return JalnevelLocalization.GetLocalizedString("DownloadComplete");
				}
				else if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.CheckingForUpdates)
					return JalnevelLocalization.GetLocalizedString("CheckingForUpdates");
				else if (EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.DownloadingUpdates)
					return JalnevelLocalization.GetLocalizedString("DownloadInProgress");
				DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "EnvoyProfileDownloadMessageHandler(): Invalid EnvoyProfileDownloadState: " + EnvoyProfileDownload.Instance.ProfileDownloadState.ToString());
				return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		#endregion

		#region software

		/// <summary>
		/// Returns true only when a software update is wanted but auto-download is not allowed. The
		/// user must be logged in, auto-download must be ruled out, the server must be available,
		/// and the software must be idle with an update available.
		/// </summary>
		public static async Task<bool> IsSoftwareDownloadPendingButAutoPrevented() {
			if (!Configuration.Instance.isLoggedIn())
				return false;
			if (EnvoySoftwareUpdate.Instance.EnvoySoftwareCouldAutoDownload())
				return false;
			if ((await Utility.CheckAWSAvailable(false, EnlightenStatusType.Download)) != EnlightenStatus.Available)
				return false;
			if ((EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) &&
						EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// This is static, like the help version, but it adds a login gate and a final
		/// AllowedToDownloadWithAlerts check before the package download starts. The isAutoDownload
		/// flag is passed on to that check and to the download itself.
		/// </summary>
		public static async Task DownloadSoftwareIfPossible(bool isAutoDownload) {
			if (!Configuration.Instance.isLoggedIn())
				return;
			if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.DownloadIfPossible: called and being processed");
				if (EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer) {
					long bytesAvailableInInternalStorage = DependencyService.Get<IDeviceInfo>().internalStorageFreeBytes();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.DownloadIfPossible: Internal storage available: " + (bytesAvailableInInternalStorage / 1048576).ToString() + " MB (" + bytesAvailableInInternalStorage.ToString() + " bytes)");
					// Free space must exceed the computed need plus 52428800 bytes. For example, a
					// need of 100,000,000 bytes with 150,000,000 free fails, since 152,428,800 is
					// not below 150,000,000.
					if ((EnvoySoftwareUpdate.Instance.DetermineStorageSpaceNeededToDownloadEnvoySoftware() + 52428800) < (bytesAvailableInInternalStorage)) {
						// Even with enough space, the download starts only if
						// AllowedToDownloadWithAlerts returns true for this auto or manual
						// request.
						if (await EnvoySoftwareUpdate.Instance.AllowedToDownloadWithAlerts(isAutoDownload))
							EnvoySoftwareUpdate.Instance.DownloadPackageFilesFromUpgradeServer(isAutoDownload);
					}
					else if (!isAutoDownload) {
						if (DependencyService.Get<IDeviceInfo>().canShowInternalStorageSettings()) {
							int choice = await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadSoftware");
							DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Got answer = " + choice.ToString());
							// The same handling as help: choice 0 returns, choice 1 opens the
							// storage settings, and any other value is logged.
							if (choice == 0)
								return;
							else if (choice == 1) {
								// Go to internal storage location
								DependencyService.Get<IDeviceInfo>().showInternalStorageSettings();
							}
							else {
								DebugWrite.WriteLine(DBG_LEVEL.LOW, "SettingsView.DownloadIfPossible - unexpected answer - ", choice.ToString());
							}
						}
						else {
							await ToolkitAlerts.DisplayAlertWithIdAsync("CannotDownloadSoftwareNoSettings");
						}
					}
				}
			}
			else {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SettingsView.DownloadIfPossible called and being ignored");
			}
		}

		/// <summary>
		/// Shows the status layout unless the button converter below would show the button, so
		/// exactly one of the two is visible.
		/// </summary>
		public class EnvoySoftwareUpdateStateDeviceToStatusLayoutVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle)
				{
					if (EnvoySoftwareUpdate.Instance.Error != EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError || EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer)
						return false;
				}
				return true;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Ignores the bound value and returns the singleton's current DownloadPercentProgress. It
		/// re-evaluates when the singleton raises DownloadPercentProgress.
		/// </summary>
		public class EnvoySoftwareUpdatePercentToProgress : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				return EnvoySoftwareUpdate.Instance.DownloadPercentProgress;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// The bar shows only while downloading, and only when the configuration reports that the
		/// new download method is supported.
		/// </summary>
		public class EnvoySoftwareUpdatePercentToProgressVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (Configuration.Instance.GetNewDownloadSupported() && (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.DownloadingUpdates))
					return true;
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// The button shows only when idle with an error or with an available update.
		/// </summary>
		public class EnvoySoftwareUpdateStateDeviceToStatusButtonVisible : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle)
				{
					if (EnvoySoftwareUpdate.Instance.Error != EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError || EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer)
						return true;
				}
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Returns true only in Idle, which the beta switch uses as IsEnabled.
		/// </summary>
		public class EnvoySoftwareUpdateStateDeviceToBetaToggleAvailable : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle)
					return true;
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The spinner shows only while checking or downloading.
		/// </summary>
		public class EnvoySoftwareUpdateStateDeviceToActivity : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle)
					return false;
				else if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.CheckingForUpdates)
					return true;
				else if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.DownloadingUpdates)
					return true;
				return false;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Unlike help and profiles, the offer here needs no error as well as an available update.
		/// The size is printed as the singleton's value, with the megabytes word appended and no
		/// conversion.
		/// </summary>
		public class EnvoySoftwareUpdateStateDeviceToButtonText : IValueConverter {
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
				if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle) {
					// With an error, CheckForUpdate is shown even when an update is flagged
					// available. DownloadComplete is shown only with no error and nothing
					// available.
					if ((EnvoySoftwareUpdate.Instance.Error == EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError) && EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServer)
						return String.Format("{0} ({1} {2})", JalnevelLocalization.GetLocalizedString("DownloadNow"), EnvoySoftwareUpdate.Instance.EnvoySoftwareUpdateAvailableFromUpgradeServerTotalSize, JalnevelLocalization.GetLocalizedString("Megabytes"));
					else if (EnvoySoftwareUpdate.Instance.Error != EnvoySoftwareUpdate.EnvoySoftwareUpdateError.NoError) {
						// this is special case where 1) software would be eligible for download but 2) due to a local error (server, no storage, ...) we can't
						return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
					}
					return JalnevelLocalization.GetLocalizedString("DownloadComplete");
				}
				else if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.CheckingForUpdates)
					return JalnevelLocalization.GetLocalizedString("CheckingForUpdates");
				else if (EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.DownloadingUpdates) {
					// Shows the number of the file in progress, one more than those finished,
					// capped at the total. For example, 3 of 5 done reads as 4 of 5, and 5 of 5
					// done stays at 5 of 5 rather than 6.
					int displayableFileNumberBeingDownloading = EnvoySoftwareUpdate.Instance.DownloadProgress.FilesDownloadedSoFar + 1;
					if (displayableFileNumberBeingDownloading > EnvoySoftwareUpdate.Instance.DownloadProgress.TotalFilesInSetBeingDownloaded)
						displayableFileNumberBeingDownloading = EnvoySoftwareUpdate.Instance.DownloadProgress.TotalFilesInSetBeingDownloaded;
					return JalnevelLocalization.GetLocalizedString("DownloadingXofY").Replace(@"%{downloadingFileNumber}", displayableFileNumberBeingDownloading.ToString()).Replace(@"%{totalFilesToDownload}", EnvoySoftwareUpdate.Instance.DownloadProgress.TotalFilesInSetBeingDownloaded.ToString());
				}
				DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "SettingsView.EnvoySoftwareUpdateMessageHandler(): Invalid EnvoySoftwareUpdateState: " + EnvoySoftwareUpdate.Instance.SoftwareDownloadState.ToString());
				return JalnevelLocalization.GetLocalizedString("CheckForUpdate");
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
				throw new NotSupportedException();
			}
		}
		#endregion
	}
}
