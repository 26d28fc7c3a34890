/*
 * Runs a modal page where the user picks a country and, when that country requires it, a state or
 * province, and reports the outcome through a TaskCompletionSource<bool>. SelectCountryRegionAsync
 * wraps the page in a NavigationPage, pushes it modally and returns the task. The constructor
 * resolves the starting countryCode and stateCode, and makePageLayout builds every control from
 * those two fields. Picks made in SelectCountryListView come back through OnCountrySelectedAction
 * and OnStateSelectedAtion, which update the fields and rebuild the layout in place. Continue
 * saves both codes and completes with true, and Cancel completes with false.
 */
using System;             
using Xamarin;
using Xamarin.Forms;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Jalnevel.InstallerToolkit.Localization;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Alerts;
using Color = Xamarin.Forms.Color;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class EnvoyCountryRegionView : BaseContentPage
    {
        private ScrollView bodyScrollView;
		/// <summary>
		/// The current selection, where null means nothing is chosen. makePageLayout reads these
		/// fields and the selection callbacks write them.
		/// </summary>
		private string countryCode;
		private string stateCode;
		private StackLayout pageLayout;
		/// <summary>
		/// Completed when the modal is dismissed. It is set to true only when Continue is tapped
		/// with a complete selection.
		/// </summary>
		TaskCompletionSource<bool> tcs;

		public EnvoyCountryRegionView(TaskCompletionSource<bool> tcs)
		{
			try
			{
				this.tcs = tcs;
				countryCode = null;
				stateCode = null;
				NavigationPage.SetHasNavigationBar(this, true);
				Title = JalnevelLocalization.GetLocalizedString("SystemLocation");
				BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
				// The stored defaults are used first. The fallbacks below apply only to the
				// country, so stateCode keeps its stored default even when the country comes from
				// a fallback.
				countryCode = Configuration.Instance.GetDefaultEnvoyCountry();
				stateCode = Configuration.Instance.GetDefaultEnvoyState();
				string companyCountry = Configuration.Instance.getCompanyCountry();

				if (string.IsNullOrEmpty(countryCode))
				{
					// Second choice is the country saved under "PreviouslySelectedCountry". An
					// empty default means no saved value, and countryCode is then left as it was.
					string previouslySelectedCountry = DependencyService.Get<ISettingsService>().GetValueOrDefault<string>("PreviouslySelectedCountry", string.Empty);
					if (!string.IsNullOrEmpty(previouslySelectedCountry))
					{
						countryCode = previouslySelectedCountry;

					}
				}

				// Last choice is the company country. countryCode stays null only when the
				// default, the saved value and the company country are all empty.
				if (string.IsNullOrEmpty(countryCode) && !String.IsNullOrEmpty(companyCountry)) // Auto select company country if preferences ain't set
				{
					countryCode = companyCountry;
				}

				pageLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Padding = 10,
					Spacing = 20,
					BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
				};

				// This must run after countryCode and stateCode are resolved, because the layout
				// reads them to fill the entries and to enable Continue.
				makePageLayout(pageLayout);
				//Body
				bodyScrollView = new ScrollView
				{
					Content = pageLayout,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand
				};
				Content = bodyScrollView;

			}
			catch (Exception e)
			{
				// Any construction failure is logged and the page shows only a Cancel button.
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyCountryRegionView Exception message = " + e.Message);
				var closeBtn = new Button
				{
					Text = JalnevelLocalization.GetLocalizedString("Cancel"),
					StyleId = "CancelButton",
				};
				closeBtn.Clicked += async (object sender, EventArgs args) =>
				{
					await Navigation.PopModalAsync();
					// TrySetResult does not throw if the task has already been completed.
					this.tcs.TrySetResult(false);
				};
				Content = closeBtn;
			}
		}

		/// <summary>
		/// Appends controls to mainLayout for the current countryCode and stateCode. The callbacks
		/// clear the children before calling it again so controls are not duplicated.
		/// regionFullySelected is computed once per build and captured by the Continue handler.
		/// </summary>
		void makePageLayout(StackLayout mainLayout)
		{
			JalnevelCountry eCountry = null;
			string displayCountry = null;
			string displayRegion = null;
			string regionDesc = null;
			bool regionFullySelected = false;

			var regionDescriptionLYT = new Label
			{
				Text = JalnevelLocalization.GetLocalizedString("SpecifyLocation"),
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.White,
				FontSize = 14,
				StyleId = "RegionDescriptionLabel",
			};

			if (!String.IsNullOrEmpty(countryCode))
			{
				eCountry = Configuration.Instance.JalnevelDatabase.GetCountryDetails(countryCode);
				displayCountry = JalnevelLocalization.GetLocalizedString(countryCode);
				// The selection counts as complete when a country is set and either no state is
				// needed or stateCode is set. For example, a country with displaystateorprovince
				// "YES" and a null stateCode gives false, so Continue is disabled. A country with
				// no details in the database counts as complete.
				if (eCountry != null && eCountry.displaystateorprovince.Equals("YES"))
				{
					regionFullySelected = (!String.IsNullOrEmpty(stateCode)) ? true : false;
				}
				else
				{
					regionFullySelected = true;
				}

			}

			var countryNameLYT = new CustomEntry
			{
				StyleId = "countryName",
				Text = displayCountry,
				TextKey = "EditSystemStateEntry",
				HeightRequest = 40,
				WidthRequest = Configuration.Instance.screenWidth - 20,
				Placeholder = JalnevelLocalization.GetLocalizedString("SystemAddressCountryPlaceholder"),
			};

			if (!String.IsNullOrEmpty(displayCountry))
			{
				countryNameLYT.Text = displayCountry;
			}

			// A transparent button at opacity 0.1, the same size as the entry, placed over it.
			// Taps open the country list instead of editing the text.
			Button countryValidationbtn = new Button
			{
				Text = "",
				StyleId = "countryButton",
				HeightRequest = countryNameLYT.HeightRequest,
				WidthRequest = countryNameLYT.WidthRequest,
				BackgroundColor = Color.Transparent,
				Opacity = 0.1
			};


			countryValidationbtn.Clicked += (s, a) =>
			{
				// The list calls OnCountrySelectedAction with the chosen code.
				Navigation.PushAsync(new SelectCountryListView(true, countryCode, OnCountrySelectedAction));
			};


			var countryStackLYT = new AbsoluteLayout
			{
				HeightRequest = countryNameLYT.HeightRequest,
				WidthRequest = countryNameLYT.WidthRequest
			};

			countryStackLYT.Children.Add(countryNameLYT, new Point(0, 0));
			// The button is added after the entry at the same point, so it sits on top and
			// receives the taps.
			countryStackLYT.Children.Add(countryValidationbtn, new Point(0, 0));


			if (eCountry != null)
			{
				if (eCountry.displaystateorprovince.Equals("YES"))
				{
					// The placeholder is the state text when stateorprovince is "state" and the
					// province text for any other value.
					if (eCountry.stateorprovince.Equals("state"))
					{
						regionDesc = JalnevelLocalization.GetLocalizedString("SystemAddressStatePlaceholder");
					}
					else
					{
						regionDesc = JalnevelLocalization.GetLocalizedString("province");
					}
					if (!String.IsNullOrEmpty(stateCode))
					{
						displayRegion = JalnevelLocalization.GetLocalizedString(stateCode);
					}
				}
			}

			// This entry is added to the page only when the country has displaystateorprovince
			// "YES" (see the end of this method).
			var regionNameLYT = new CustomEntry
			{
				StyleId = "regionName",
				TextKey = "EditSystemStateEntry",
				HeightRequest = 40,
				WidthRequest = Configuration.Instance.screenWidth - 20,
				Placeholder = regionDesc
			};

			if (!String.IsNullOrEmpty(displayRegion))
			{
				regionNameLYT.Text = displayRegion;
			}
			Button regionValidationbtn = new Button
			{
				Text = "",
				StyleId = "regionButton",
				HeightRequest = regionNameLYT.HeightRequest,
				WidthRequest = regionNameLYT.WidthRequest,
				BackgroundColor = Color.Transparent,
				Opacity = 0.1
			};


			regionValidationbtn.Clicked += (s, a) =>
			{
				// The current countryCode is passed along, and the chosen code comes back through
				// OnStateSelectedAtion.
				Navigation.PushAsync(new SelectCountryListView(false, countryCode, OnStateSelectedAtion));
			};
			var regionStackLYT = new AbsoluteLayout
			{
				HeightRequest = regionNameLYT.HeightRequest,
				WidthRequest = regionNameLYT.WidthRequest
			};
			regionStackLYT.Children.Add(regionNameLYT, new Point(0, 0));
			regionStackLYT.Children.Add(regionValidationbtn, new Point(0, 0));


			var continueBtn = new Button
			{
				Text = JalnevelLocalization.GetLocalizedString("Continue"),
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY),
				Font = Font.SystemFontOfSize(16.0, FontAttributes.Bold),
				StyleId = "ContinueButton"
			};

			// Continue can be tapped only when the selection is complete, so the else branch in
			// its handler normally does not run.
			if (regionFullySelected)
			{
				continueBtn.IsEnabled = true;
			}
			else
			{
				continueBtn.IsEnabled = false;
			}

			continueBtn.Clicked += async (object sender, EventArgs e) =>
			{
				// The modal is popped before the task completes, so the code that awaits
				// SelectCountryRegionAsync resumes after the page has closed.
				await Navigation.PopModalAsync();
				if (regionFullySelected)
				{
					//Save Country code and state code
					Configuration.Instance.SetDefaultEnvoyCountry(countryCode);
					Configuration.Instance.SetDefaultEnvoyState(stateCode);
					// SetResult throws if the task is already complete, so it must run only once
					// for each page.
					tcs.SetResult(true);
				}
				else
				{
					tcs.SetResult(false);
				}
			};


			var cancelBtn = new Button
			{
				Text = JalnevelLocalization.GetLocalizedString("Cancel"),
				TextColor = Color.Black,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.FromHex(ColorCodes.SECTION_HEADERS),
				Font = Font.SystemFontOfSize(16.0, FontAttributes.Bold),
				StyleId = "CancelButton",
			};

			cancelBtn.Clicked += async (object sender, EventArgs e) =>
			{
				await Navigation.PopModalAsync();
				tcs.SetResult(false);
			};

			// The order is description, country, optional region, Continue, then Cancel.
			mainLayout.Children.Add(regionDescriptionLYT);
			mainLayout.Children.Add(countryStackLYT);
			if (eCountry != null)
			{
				if (eCountry.displaystateorprovince.Equals("YES"))
				{
					mainLayout.Children.Add(regionStackLYT);
				}
			}
			mainLayout.Children.Add(continueBtn);
			mainLayout.Children.Add(cancelBtn);
		}

		void OnCountrySelectedAction(string newCountryCode)
		{
			// The layout is rebuilt only when the code actually changes. A new country clears
			// stateCode, because the old state belonged to the previous country, and this disables
			// Continue again until a state is picked where one is required.
			if (countryCode != newCountryCode)
			{
				countryCode = newCountryCode;
				stateCode = null;
				pageLayout.Children.Clear();
				makePageLayout(pageLayout);
			}
		}

		void OnStateSelectedAtion(string newStateCode)
		{
			// Re-picking the same state does nothing. A different state rebuilds the layout, which
			// recomputes whether Continue is enabled.
			if (stateCode != newStateCode)
			{
				stateCode = newStateCode;
				pageLayout.Children.Clear();
				makePageLayout(pageLayout);
			}
		}

		public static Task<bool> SelectCountryRegionAsync()
		{
			var tcs = new TaskCompletionSource<bool>();
			NavigationPage nav = new NavigationPage(new EnvoyCountryRegionView(tcs));
			nav.BarBackgroundColor = Color.Black;
			nav.BarTextColor = Color.White;
			// The push is not awaited. The returned task completes only when the user taps
			// Continue or Cancel on the page.
			Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(nav);
			return tcs.Task;
		}
	}

}
