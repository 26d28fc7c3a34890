/*
 * Shows one envoy's details: the scanned microinverter count for each array, an optional AC
 * battery count, and actions bound to EnvoyDetailViewModel. The View in Enlighten and Replace
 * Envoy buttons each record a nextAction and run a sync through SystemOverview.InvokeSync. The
 * sync passes its SyncResult to syncFinishedAction, which stores it. The next time the page
 * appears, OnAppearing reads nextAction and syncResult together, then either opens the Enlighten
 * envoy view modally or pushes EnvoySwapPage, and clears both values.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
    public partial class EnvoyDetailsPage : BaseContentPage
    {
		/// <summary>
		/// Values for nextAction. They tell OnAppearing which follow-up to run after a sync.
		/// </summary>
		public const int NEXT_ACTION_NONE = 0;
		public const int NEXT_ACTION_VIEW_IN_ENLIGHTEN = 1;
		public const int NEXT_ACTION_REPLACE_ENVOY = 2;

		List<JalnevelArray> arrays;
		EnvoyDetailViewModel envoyDetailViewModel;
		SystemOverview systemOverview;
		JalnevelEnvoy selectedEnvoy;
		/// <summary>
		/// Set by syncFinishedAction. While it is null, OnAppearing does nothing beyond resetting
		/// the title.
		/// </summary>
		SyncResult syncResult = null;
		int nextAction = NEXT_ACTION_NONE;

		public EnvoyDetailsPage(JalnevelEnvoy selectedEnvoy, SystemOverview systemOverview)
        {
			InitializeComponent();

			this.systemOverview = systemOverview;
			this.selectedEnvoy = selectedEnvoy;

			NavigationPage.SetHasNavigationBar(this, true);

			Title = selectedEnvoy.Serial_Number;

			// Loads the arrays of this envoy within its system. Each array gets one label below.
			arrays = Configuration.Instance.JalnevelDatabase.GetArraysByEnvoyIdBasedOnSystemId(selectedEnvoy.EnvoyId, selectedEnvoy.SystemId);

			envoyDetailViewModel = new EnvoyDetailViewModel(Navigation, selectedEnvoy, arrays, systemOverview);
			BindingContext = envoyDetailViewModel;

			int totalModules = 0;

			syncResult = null;

			if (arrays.Count != 0)
			{
				for (int i = 0; i < arrays.Count; i++)
				{
					var arrayItem = new Label
					{
						Text = arrays[i].Label,
						TextColor = Color.White,
						FontSize = 16,
						StyleId = arrays[i].Label + "scanned"
					};

					int scanned = Configuration.Instance.JalnevelDatabase.GetScannedNodes(arrays[i].ArrayId);
					totalModules += scanned;
 
					string localizeString;
					// Chooses a plural, singular or none text from the count. For example, 3
					// scanned nodes selects the plural text, and its %{numMicroinverters} token
					// becomes "3".
					if (scanned > 1)
					{
						localizeString = JalnevelLocalization.GetLocalizedString("MicroinvertersScannedPlural");
					} else if (scanned == 1)
					{
						localizeString = JalnevelLocalization.GetLocalizedString("MicroinvertersScannedSingular");
					} else
					{
						localizeString = JalnevelLocalization.GetLocalizedString("MicroinvertersScannedNone");
					}

					localizeString = localizeString.Replace("%{numMicroinverters}", scanned.ToString());
					localizeString = localizeString.Replace("%{arrayName}", arrays[i].Label);

					arrayItem.Text = localizeString;

					arraysSection.Children.Add(arrayItem);
				}
			} else
			{
				// Removes any existing children so the section shows only the "NoArrays" label.
				arraysSection.Children.Clear();

				var noArray = new Label
				{
					Text = JalnevelLocalization.GetLocalizedString("NoArrays"),
					TextColor = Color.White,
					FontSize = 16,
					FontAttributes = FontAttributes.Bold,
				};
				arraysSection.StyleId = noArray.Text;
				arraysSection.Children.Add(noArray);
			}

			var acBatteriesCount = Jalnevel.InstallerToolkit.Models.JalnevelSystem.ScannedACBatteriesCountForSystem(selectedEnvoy.SystemId);
			bool enableStorageSection = false;
			// Check and set AC Battery visibility based on configuration defaults
			if( acBatteriesCount == 0 || !Configuration.Instance.GetAcbSupported())
			{
				storageSection.IsVisible = false;
				enableStorageSection = false;
			}
			else
			{
				enableStorageSection = true;
			}

			if (enableStorageSection)
			{
				string storageString;
				// A count of 1 uses the singular text and anything above 1 uses the plural. This
				// text fills a #{acBatteryCount} token, not a %{...} token.
				if (acBatteriesCount > 1)
				{
					storageString = JalnevelLocalization.GetLocalizedString("ACBatteriesScannedPlural");
				} else
				{
					storageString = JalnevelLocalization.GetLocalizedString("ACBatteriesScannedSingular");
				}
				storageString = storageString.Replace("#{acBatteryCount}", acBatteriesCount.ToString());

				var item = new Label
				{
					Text = storageString,
					TextColor = Color.White,
					FontSize = 16,
					StyleId = "storageInfo"
				};
				storageSection.Children.Add(item);
			}

			if (Configuration.Instance.GetAcbSupported())
			{
				ConnectToEnvoyDescription.Text = JalnevelLocalization.GetLocalizedString("ConnectToEnvoyDescription");
			} else {
				ConnectToEnvoyDescription.Text = JalnevelLocalization.GetLocalizedString("ConnectToEnvoyDescriptionNoAcbSupport");
			}

			ConnectToEnvoyButton.Clicked += async (object sender, EventArgs ea) =>
			{
				// Finding and connecting to the envoy is handled by the view model.
				await envoyDetailViewModel.FindEnvoyIP();
			};

			if (Configuration.Instance.GetShowReplaceEnvoy())
				ReplaceEnvoySection.IsVisible = true;
			else
				ReplaceEnvoySection.IsVisible = false;

			ViewEnvoyInEnlightenButton.Clicked += async (object sender, EventArgs ea) =>
			{
				// nextAction is set before the sync so that OnAppearing knows which follow-up to
				// run once the result is stored.
				nextAction = NEXT_ACTION_VIEW_IN_ENLIGHTEN;
				var invokeSyncTask = new TaskCompletionSource<SyncResult>();

				// syncFinishedAction receives the SyncResult. The handler then also awaits
				// invokeSyncTask before it goes on.
				await systemOverview.InvokeSync(invokeSyncTask, syncFinishedAction, isAutoSync: true, returnAfterSync: true);

				await invokeSyncTask.Task;

				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ViewEnvoyInEnlighten - Sync returned");

				// This should always be the same, but during auto sync you never know.
				systemOverview.systemInfo.System = Configuration.Instance.JalnevelDatabase.GetSystemById(systemOverview.systemInfo.System.SystemId);
				// When no system with that id is found, this page leaves instead of showing stale
				// data.
				if (systemOverview.systemInfo.System == null)
				{
					await Navigation.PopAsync();
				}
			};

			ReplaceEnvoyButton.Clicked += async (object sender, EventArgs ea) =>
			{
				// Uses the same sync flow as View in Enlighten and differs only in the recorded
				// nextAction.
				nextAction = NEXT_ACTION_REPLACE_ENVOY;
				var invokeSyncTask = new TaskCompletionSource<SyncResult>();

				await systemOverview.InvokeSync(invokeSyncTask, syncFinishedAction, isAutoSync: true, returnAfterSync: true);

				await invokeSyncTask.Task;

				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "ViewEnvoyInEnlighten - Sync returned");

				// This should always be the same, but during auto sync you never know.
				systemOverview.systemInfo.System = Configuration.Instance.JalnevelDatabase.GetSystemById(systemOverview.systemInfo.System.SystemId);
				if (systemOverview.systemInfo.System == null)
				{
					await Navigation.PopAsync();
				}
			};
		}

		public void syncFinishedAction(SyncResult syncResult)
		{
			// Stores the result for OnAppearing and logs its flags.
			this.syncResult = syncResult;
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnvoyDetails:syncFinishedAction: success=" + syncResult.successful + ", returnAfterSync=" + syncResult.returnAfterSync + ", isAutoSync=" + syncResult.isAutoSync + ", systemDeleted=" + syncResult.systemDeleted + ", firstPullOfSystemAlreadyKnownToEnlighten=" + syncResult.firstPullOfSystemAlreadyKnownToEnlighten);
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing();

			// Restores the serial number as the title, because the Replace Envoy path changes the
			// title to "Back" before pushing the swap page.
			Title = selectedEnvoy.Serial_Number;

			if (syncResult == null)
				return;

			if (nextAction == NEXT_ACTION_VIEW_IN_ENLIGHTEN)
			{
				// nextAction is cleared first so that a later appearance does not run the same
				// follow-up again.
				nextAction = NEXT_ACTION_NONE;

				if (syncResult.successful)
				{
					syncResult = null;

					// Reloads the envoy by serial number after the sync. If it is missing or now
					// belongs to another system, the user is alerted and the page closes.
					JalnevelEnvoy envoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(selectedEnvoy.Serial_Number);
					if (envoy != null && envoy.SystemId == systemOverview.systemInfo.System.SystemId)
					{
						selectedEnvoy = envoy;
					} else
					{
						await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyNotAssociatedWithSystem");
						await Navigation.PopAsync();
						return;
					}

					// The Enlighten page needs a nonzero EnlightenEnvoyId and a system stage of at
					// least 3. For example, a system at stage 2 shows the alert and opens nothing.
					if (selectedEnvoy.EnlightenEnvoyId == 0 || systemOverview.systemInfo.System.Stage < 3)
					{
						await ToolkitAlerts.DisplayAlertWithIdAsync("EnlightenPageNotAvailable");
						return;
					}

					// Show the enlighten view
					string appendString = "&mobile=1";
					// Phones get "&mobile=1" and tablets get nothing.
					if (Device.Idiom == TargetIdiom.Tablet)
					{
						appendString = "";
					}

					// For example, EnlightenSystemId 42 and EnlightenEnvoyId 7 on a phone give
					// base + "/systems/42/envoys/7?locale=" + locale + "&mobile=1&toolkit=1".
					string enlightenUrlString = Configuration.Instance.GetEnlightenWebUrl() +
												"/systems/" + systemOverview.systemInfo.System.EnlightenSystemId.ToString() + "/envoys/" + selectedEnvoy.EnlightenEnvoyId.ToString() +
												"?locale=" + Configuration.Instance.deviceLocaleCode +
												appendString +
												"&toolkit=1" +
												"";
					string loadingLocalizeString = JalnevelLocalization.GetLocalizedString("LoadingEnlightenEnvoyView");
					bool enlightenSupported = true;
					NavigationPage modalPage = new NavigationPage(new EnlightenWebView(systemOverview.systemInfo.System, enlightenSupported, enlightenUrlString, loadingLocalizeString));
					modalPage.BarBackgroundColor = Color.Black;
					modalPage.BarTextColor = Color.White;

					// The web view is pushed modally on the master page's detail navigation, not
					// on this page's own stack.
					await Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(modalPage);
				}
			} else if (nextAction == NEXT_ACTION_REPLACE_ENVOY)
			{
				nextAction = NEXT_ACTION_NONE;

				if (syncResult.successful)
				{
					syncResult = null;
					JalnevelEnvoy envoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(selectedEnvoy.Serial_Number);
					if (envoy != null && envoy.SystemId == systemOverview.systemInfo.System.SystemId)
					{
						selectedEnvoy = envoy;
					}
					else
					{
						await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyNotAssociatedWithSystem");
						await Navigation.PopAsync();
						return;
					}

					// Replacing an envoy has the same requirements as viewing it in Enlighten, but
					// shows a different alert.
					if (selectedEnvoy.EnlightenEnvoyId == 0 || systemOverview.systemInfo.System.Stage < 3)
					{
						await ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyNotAvailableInEnlighten");
						return;
					}

					Title = JalnevelLocalization.GetLocalizedString("Back");
					// This page is passed to EnvoySwapPage along with the system overview and the
					// serial number.
					await Navigation.PushAsync(new EnvoySwapPage(systemOverview, selectedEnvoy.Serial_Number, this));
				}
			}
			// Clears the result on the remaining paths, including unsuccessful syncs. Successful
			// paths have already cleared it above, so a stored result is acted on at most once.
			syncResult = null;
		}
	}
}
