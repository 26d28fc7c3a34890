/*
 * Builds a grouped list page that picks either a country or a state/province, depending on a flag.
 * The flag chooses the title, the jump-list letter, the cell template and how the items are
 * supplied. Data comes from a SelectCountySystemListModel seeded with the current country. Tapping
 * a usable item pops the page and passes that item's code to the optional callback.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
namespace Jalnevel.InstallerToolkit
{
    public class SelectCountryListView : BaseContentPage
    {
		/// <summary>
		/// Optional; when set, it receives the chosen country or state code after the pop has been
		/// started.
		/// </summary>
		private Action<string> onSelectedAction;
		public SelectCountryListView(bool isSelectCoutryView, string selectedCountry,Action<string> onSelectedAction = null)
		{
			this.onSelectedAction = onSelectedAction;
			NavigationPage.SetHasNavigationBar(this, true);
			BackgroundImage = Configuration.Instance.backgroundimage;
			// The country list reads CountryGroups through this BindingContext. The state list
			// takes model.StateGroups directly, once, so it does not follow later changes to the
			// binding context.
			var model = new SelectCountySystemListModel(selectedCountry);
			BindingContext = model;

			if(isSelectCoutryView)
			{
				Title = JalnevelLocalization.GetLocalizedString("select_country");
			}
			else 
			{
				Title = JalnevelLocalization.GetLocalizedString("select_state/province");
			}

            var layout = new StackLayout { Spacing = 0 };

            var listView = new ListView()
			{
				IsGroupingEnabled = true,
				BackgroundColor = Color.White
			};

			// The jump-list index binds to a different property of the group objects for each
			// mode: SecondLetter for countries, FirstLetter for states.
			if(isSelectCoutryView)
			{
				listView.GroupShortNameBinding = new Binding("SecondLetter");
			}
			else 
			{
				listView.GroupShortNameBinding = new Binding("FirstLetter");
			}
			listView.HasUnevenRows = true;

			listView.GroupHeaderTemplate = new DataTemplate(typeof(ListViewHeaderCell));
			if(isSelectCoutryView)
			{
				var itemTemplate = new DataTemplate(typeof(CountryListviewItem));
				listView.ItemTemplate = itemTemplate;
				listView.SetBinding(ListView.ItemsSourceProperty, "CountryGroups");
			}else{
				var itemTemplate = new DataTemplate(typeof(StateListViewItem));
				listView.ItemTemplate = itemTemplate;
	            listView.ItemsSource = model.StateGroups;

			}


            // e.Item is cast to the item type of the current mode. Names one character long or
            // shorter are ignored, so tapping them leaves the page open and the callback uncalled.
            listView.ItemTapped += (sender, e) => {
				if(isSelectCoutryView)
				{
					var item = (JalnevelCountry)e.Item;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Country name:: " + item.CountryName);
					if (item.CountryName.Length > 1) UpdateAddressView(item.countrycode);
					return;
				}else{
					var item = (JalnevelState)e.Item;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Country name:: " + item.StateName);
					if (item.StateName.Length > 1) SetStateCode(item);
					return;
				}

            };
            layout.Children.Add(listView);
            Content = layout;
        }
		private void UpdateAddressView(string selectedCountryCode)
        {
			// PopAsync is not awaited, so the callback runs while the pop is still in progress.
			Navigation.PopAsync();
			if (onSelectedAction != null) onSelectedAction(selectedCountryCode);
		}

        private void SetStateCode(JalnevelState jalnevelState)
        {
            Navigation.PopAsync();
			if (onSelectedAction != null) onSelectedAction(jalnevelState.statecode);
		}

    }
}
