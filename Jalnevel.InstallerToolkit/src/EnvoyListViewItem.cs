/*
 * Renders a saved Envoy as a two-part list cell: a serial-number row with an arrow, and below it a
 * summary-report row that shows only when the bound item's HaveReportData is true. Tapping the
 * report row pushes an EnvoyReportView through the static navigation field. The Delete context
 * action stores the item's text in the static envoyToDelete and shows a confirmation alert with
 * DeleteEnvoy as its callback. DeleteEnvoy then deletes the Envoy, marks and saves its system,
 * re-runs CE state and auto-assignment for that system, and refreshes the current list page.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class EnvoyListViewItem : ViewCell
	{
		Label serialNumberLabel;
		/// <summary>
		/// One value shared by every cell: each Delete click overwrites it and DeleteEnvoy reads
		/// it, so only one pending deletion can be held at a time.
		/// </summary>
		static string envoyToDelete;
		/// <summary>
		/// Static, so every cell's tap handler uses the same INavigation; this class only reads it,
		/// so it must be assigned before a report row is tapped.
		/// </summary>
		public static INavigation navigation;

		const int serialNumberLayoutPaddingTop = 10;
		const int serialNumberLayoutPaddingBottom = 10;
		const int rightArrowImageHeight = 20;
		/// <summary>
		/// 40 = top padding 10 + arrow height 20 + bottom padding 10.
		/// </summary>
		const int serialNumberHeight = 40;
		const int cellLayoutSpacing = 0;


		const int summaryReportTitleLabelHeight = 20;
		const int summaryReportDateLabelHeight = 20;
		const int summaryReportLabelLayoutSpacing = 6;
		const int summaryReportLayoutPaddingBottom = 5;
		/// <summary>
		/// 51 = title label 20 + date label 20 + spacing 6 + bottom padding 5.
		/// </summary>
		const int summaryReportHeight = 51;

		/// <summary>
		/// Row height when the report row is hidden: 40.
		/// </summary>
		public const int shortCellHeight = serialNumberHeight;
		/// <summary>
		/// Row height with the report row shown: 40 + 51 = 91.
		/// </summary>
		public const int tallCellHeight = shortCellHeight + summaryReportHeight;
			
		public EnvoyListViewItem()
		{
			try{
				StackLayout serialNumberLayout = new StackLayout
				{
					Padding = new Thickness(10, serialNumberLayoutPaddingTop, 10, serialNumberLayoutPaddingBottom),
					Orientation = StackOrientation.Horizontal,
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
				};

				serialNumberLabel = new Label
				{
					HorizontalOptions = LayoutOptions.StartAndExpand,
					TextColor = Color.White,
					FontSize = 15
				};
				serialNumberLabel.SetBinding(Label.TextProperty, "Serial_Number");
					
				Image rightArrowImage = new Image
				{
					Source = "arrow_right.png",
					HeightRequest = rightArrowImageHeight,
					WidthRequest = 10
				};
					
				serialNumberLayout.Children.Add(serialNumberLabel);
				serialNumberLayout.Children.Add(rightArrowImage);


				// A fixed "-" with no binding, occupying the left column of the report row.
				Label statusText = new Label
				{
					Text = "-",
					HorizontalOptions = LayoutOptions.Start,
					TextColor = Color.White,
					FontSize = 15,
					HeightRequest = summaryReportTitleLabelHeight
				};

				Label summaryReportTitleLabel = new Label
				{
					Text = JalnevelLocalization.GetLocalizedString("SummaryReportTitle"),
					HorizontalOptions = LayoutOptions.StartAndExpand,
					TextColor = Color.White,
					FontSize = 15,
					HeightRequest = summaryReportTitleLabelHeight,
				};

				Label dateText = new Label
				{
					HorizontalOptions = LayoutOptions.Start,
					TextColor = Color.White,
					FontSize = 10,
					HeightRequest = summaryReportDateLabelHeight
				};
				dateText.SetBinding(Label.TextProperty, "GetEnvoyReportDataDate");

				// Its text color equals the row background and its font size is 1, so the
				// GetHiddenSerialNumber text sits in the layout without being readable.
				Label hiddenLabel = new Label
				{
					HorizontalOptions = LayoutOptions.StartAndExpand,
					TextColor = Color.FromHex(ColorCodes.BACKGROUND),
					FontSize = 1,
					HeightRequest = summaryReportDateLabelHeight,
				};
				hiddenLabel.SetBinding(Label.TextProperty, "GetHiddenSerialNumber");
						

				// Sized to shortCellHeight (40), so the icon spans the report row's height.
				Image reportIcon = new Image{
					Source = "toolkit_btn_report.png",
					HeightRequest = shortCellHeight,
					HorizontalOptions = LayoutOptions.End,
					StyleId = "ReportIcon"
				};

				StackLayout reportLabel = new StackLayout
				{
					
					Padding = new Thickness(0, 0, 0, 0),
					Spacing = summaryReportLabelLayoutSpacing,
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				reportLabel.Children.Add(summaryReportTitleLabel);
				reportLabel.Children.Add(dateText);

				StackLayout summaryReportLayout = new StackLayout
				{
					Padding = new Thickness(10, 0, 10, summaryReportLayoutPaddingBottom),
					Orientation = StackOrientation.Horizontal,
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
				};
				summaryReportLayout.Children.Add(statusText);
				summaryReportLayout.Children.Add(reportLabel);
				summaryReportLayout.Children.Add(hiddenLabel);
				summaryReportLayout.Children.Add(reportIcon);

				// When HaveReportData is false this whole row collapses, leaving only the serial
				// row at shortCellHeight.
				summaryReportLayout.SetBinding(View.IsVisibleProperty, "HaveReportData");

				TapGestureRecognizer summaryReportGestureRecognizer = new TapGestureRecognizer();
				// Binding "." passes the whole bound item, so the tap handler can cast it back to
				// JalnevelEnvoy.
				summaryReportGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

				summaryReportLayout.GestureRecognizers.Add(summaryReportGestureRecognizer);

				summaryReportGestureRecognizer.Tapped += async (sender, e) =>
				{
					// sender is the report row, and its first gesture recognizer is the one added
					// above, whose CommandParameter holds the bound JalnevelEnvoy; adding another
					// recognizer ahead of it would break this cast.
					JalnevelEnvoy envoy = (JalnevelEnvoy)((TapGestureRecognizer)((StackLayout)sender).GestureRecognizers[0]).CommandParameter;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyListViewItem: summaryReportGestureRecognizer.Clicked() called for Envoy SN: " + envoy.Serial_Number);

					DependencyService.Get<IAnalyticsService>().setEvent("Envoy_Report", "Viewed", "Overview");

					EnvoyReportView envoyReportView = new EnvoyReportView(envoy, null, false);
					await navigation.PushAsync(envoyReportView);
				};


				StackLayout cellLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Spacing = cellLayoutSpacing
				};
				cellLayout.Children.Add(serialNumberLayout);
				cellLayout.Children.Add(summaryReportLayout);

				View = cellLayout;

				MenuItem deleteEnvoyAction = new MenuItem { Text = JalnevelLocalization.GetLocalizedString("Delete"), IsDestructive = true };
				deleteEnvoyAction.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
					
				deleteEnvoyAction.Clicked += (sender, e) =>
				{
					// Takes the string form of the bound item, which later serves both as the
					// serial-number lookup key in DeleteEnvoy and as the %{serialNumber} text in
					// the alert.
					envoyToDelete = ((MenuItem)sender).CommandParameter.ToString();

					// The lambda ignores its int and returns the DeleteEnvoy method group, so
					// callback(0) simply yields DeleteEnvoy as an Action<int> for the alert.
					Func<int, Action<int>> callback = (action) => DeleteEnvoy;

					System.Collections.Generic.Dictionary<string, string> localizedStringDictionary = new System.Collections.Generic.Dictionary<string, string>();
					localizedStringDictionary.Add("%{serialNumber}", envoyToDelete);

					Alerts.ToolkitAlerts.DisplayAlertWithId("DeleteEnvoy?", callback(0), localizedStringDictionary);
				};
				ContextActions.Add(deleteEnvoyAction);
			}catch(Exception e){
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyListViewItem Exception message = " +e.Message);
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// The cast below needs a JalnevelEnvoy context; any other type throws
			// InvalidCastException here.
			if (BindingContext != null)
			{
				JalnevelEnvoy obj = (JalnevelEnvoy)BindingContext;
					
				// Runs on every binding change, so the label's StyleId always follows the current
				// item's EnlightenEnvoyId.
				serialNumberLabel.StyleId = obj.EnlightenEnvoyId.ToString();
					
			}
		}
			
		/// <summary>
		/// Does anything only when answer is 0, and works from the static envoyToDelete, so a
		/// Delete click must have set it first.
		/// </summary>
		public void DeleteEnvoy(int answer)
		{
			if (answer == 0)
			{
				JalnevelEnvoy envoyToBeDeleted = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoyToDelete);
				// The system is looked up from the Envoy's SystemId before the Envoy is deleted.
				JalnevelSystem systemWithWhichTheEnvoyToDeleteIsAssociated = Configuration.Instance.JalnevelDatabase.GetSystemById(envoyToBeDeleted.SystemId);

				envoyToBeDeleted.DeleteEnvoy();

				// With no matching system, the method skips straight to the page refresh.
				if (systemWithWhichTheEnvoyToDeleteIsAssociated != null)
				{
					// Marks the system as changed locally and saves it.
					systemWithWhichTheEnvoyToDeleteIsAssociated.Updated_Locally = true;
					Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(systemWithWhichTheEnvoyToDeleteIsAssociated);
					if (systemWithWhichTheEnvoyToDeleteIsAssociated.Is_a_CE_System)
					{
						// For a CE system, CE state is recomputed from the Envoys read for that
						// system after the deletion.
						SyncUtility.UpdateCEState(systemWithWhichTheEnvoyToDeleteIsAssociated, Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemWithWhichTheEnvoyToDeleteIsAssociated.SystemId));
					}
					//Pass null because no system has been selected for the Envoys to be added to
					SyncUtility.AutoAssignEnvoys(systemWithWhichTheEnvoyToDeleteIsAssociated.SystemId, null);
				}
				// Runs whether or not a system was found, as long as answer was 0.
				Configuration.Instance.currentListViewContext.refreshPage();
			}
		}
	}
}
