/*
 * Results page for a search across all systems, plus the cell that draws each result. The caller
 * creates the page and later fills it through SetList. Select switches the slideout menu to the
 * system list, closes the modal, imports the system first if it is not stored locally, opens its
 * overview and then completes the task with 2. Cancel sets the canceled flag and goes back two
 * pages. After a cancel, SetList does nothing.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
	public partial class SearchAllSystemsListPage : BaseContentPage
	{
		/// <summary>
		/// Shared between the Cancel handler and SetList, so results that arrive after a cancel are
		/// dropped.
		/// </summary>
		bool canceled = false;

		public SearchAllSystemsListPage(TaskCompletionSource<int> tcs, JalnevelEnvoy envoy, bool searchEnlighten = true)
		{
			InitializeComponent();
			Title = JalnevelLocalization.GetLocalizedString("Results");
			localOnlyLabel.FontSize = Device.GetNamedSize(NamedSize.Small, localOnlyLabel);

			int margin = 20;
			// Example: screenWidth 400 gives an image width of 30 and a label width of 400 - 30 -
			// 20 = 350.
			double imageWidth = Configuration.Instance.screenWidth * 0.075;
			localOnlyImage.WidthRequest = imageWidth;
			localOnlyLabel.WidthRequest = Configuration.Instance.screenWidth - imageWidth - margin;
			localOnlyLabel.MinimumWidthRequest = Configuration.Instance.screenWidth - imageWidth - margin;

			// The local-only notice is hidden when the search includes Enlighten.
			if (searchEnlighten) {
				localOnlyLayout.IsVisible = false;
			}

			listView.ItemTemplate = new DataTemplate(typeof(SearchAllCell));
			listView.HasUnevenRows = true;

			SelectButton.Clicked += async (object sender, EventArgs e) => {
				// With nothing selected the click does nothing, and tcs stays incomplete.
				JalnevelSystem selectedSystem = (JalnevelSystem)listView.SelectedItem;

				if (selectedSystem != null) 
				{
					// The cast below relies on setPage having made a SystemsList the current page
					// of the detail NavigationPage; the no-systems sheet is suppressed before that
					// switch.
					Configuration.Instance.masterPage.slideoutMenu.systemList.SuppressNoSystemsActionSheet = true;
					Configuration.Instance.masterPage.slideoutMenu.setPage(Configuration.Instance.masterPage.slideoutMenu.systemListMenuItem);
					SystemsList systemList  = (SystemsList)((NavigationPage)Configuration.Instance.masterPage.Detail).CurrentPage;
					await Navigation.PopModalAsync();

					if(selectedSystem != null) 
					{
						// SystemId 0 marks a result that is not in the local database: its
						// Enlighten record is fetched by id, added locally, given the returned id,
						// and the list is refreshed before the overview opens.
						if (selectedSystem.SystemId == 0) 
						{
							List<EnlightenSystem> enlightenSystems = await SyncUtility.GetAllSystemsFromEnlightenFilteredBySystemId (selectedSystem.EnlightenSystemId.ToString(), false);
							EnlightenSystem selectedEnlightenSystem = enlightenSystems[0];
							selectedSystem.SystemId = systemList.systemsListModel.AddNewJalnevelSystemFromEnlightenSystem (selectedEnlightenSystem);
							await systemList.setListViewSource (false);
						}

						await Configuration.Instance.masterPage.Detail.Navigation.PushAsync (new SystemOverview (selectedSystem.SystemId, systemList, envoy));
					}

					tcs.SetResult(2); // since it's a modal, "pop" is only way set result
				}
			};

			CancelButton.Clicked += async (object sender, EventArgs e) => {
				canceled = true;
				// Removes the page just below this one and then pops; for a stack [A, B, this],
				// the user lands on A.
				Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
				await Navigation.PopAsync();
			};
		}

		protected override void OnAppearing() 
		{
			base.OnAppearing();
		}

		/// <summary>
		/// When the count reaches the limit (for example 50 results with a limit of 50), the page
		/// is popped and the too-long alert is shown, yet the list is still assigned. One result
		/// shows "SystemFound", three substitute 3 into "SystemsFound", and none shows
		/// "NoSystemsFound" without revealing the Select button. The spinner stops in every case
		/// that is not canceled.
		/// </summary>
		public async Task SetList(List<JalnevelSystem> list, int limit)
		{
			if (!canceled) {
				if (list.Count >= limit || list.Count >= limit) {
					await Navigation.PopAsync();
					await ToolkitAlerts.DisplayAlertWithIdAsync("SearchResultToLong");
				}
				listView.ItemsSource = list;
				if (list.Count > 0) 
				{
					if (list.Count == 1) 
					{
						findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("SystemFound");
					} 
					else 
					{
						findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("SystemsFound").Replace("%{numberOfSystems}", list.Count.ToString());
					}
					SelectButton.IsVisible = true;
				} 
				else 
				{
					findSystemsLabel.Text = JalnevelLocalization.GetLocalizedString("NoSystemsFound");
				}
				activity.IsRunning = false;
				activity.IsVisible = false;
			}
		}
	}

	/// <summary>
	/// Row template with the system name on top and the address below, each bound by property name
	/// to the list item and cut off at the tail when too long.
	/// </summary>
	public class SearchAllCell : ViewCell
	{
		public static SystemsList listPage;
		StackLayout contentLayout;
		public SearchAllCell ()
		{
			double horizontalPadding = 15;
			double verticalPadding = 5;

			contentLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.Fill,
				StyleId = "System_List_Cell"
			};

			Label systemNameLabel = new Label {
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				StyleId = "system_name_label"
			};

			systemNameLabel.SetBinding(Label.TextProperty, "SystemName");

			Label systemAddressLabel = new Label {
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				StyleId = "system_addresss_label"
			};

			systemAddressLabel.SetBinding(Label.TextProperty, "SystemAddress");

			Grid grid = new Grid {
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(horizontalPadding, verticalPadding),
				RowSpacing = 0,
				ColumnSpacing = 0,
				RowDefinitions = {
					new RowDefinition(){ Height = GridLength.Auto },
					new RowDefinition(){ Height = GridLength.Auto }
				},
				ColumnDefinitions = {
					new ColumnDefinition ()
				}
			};

			// The single column holds the name in row 0 and the address in row 1; both rows size
			// to their content.
			grid.Children.Add(systemNameLabel, 0, 0);
			grid.Children.Add(systemAddressLabel, 0, 1);

			contentLayout.Children.Add(grid);

			View = contentLayout;
		}

		protected override void OnAppearing() 
		{
			base.OnAppearing();
		}
	}
}
