/*
 * Builds grouped country and state lists for a selection screen and marks the country whose
 * countrycode equals the code given to the constructor. Both properties query the database and
 * build fresh row objects on every read, so flags changed on one returned list are not seen by the
 * next read. CountryGroups puts the supported countries first as one group, then all countries in
 * alphabetical groups. StateGroups returns only alphabetical groups of the selected country's
 * states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
namespace Jalnevel.InstallerToolkit
{
    public class SelectCountySystemListModel : BaseViewModel
    {
        public SelectCountySystemListModel(string selectedCountry)
        {
            _selectedCountry = selectedCountry;
        }

        /// <summary>
        /// Compared with countrycode and passed to GetStates, so it holds a country code, not a
        /// display name.
        /// </summary>
        string _selectedCountry;

        public List<CountryGroup> CountryGroups
        {
            get
            {
                var allCountries = Configuration.Instance.JalnevelDatabase.GetCountries();

                var countries = new List<JalnevelCountryChecked>();
                foreach (JalnevelCountry country in allCountries)
                {
                    var sysModel = new JalnevelCountryChecked();
                    sysModel.addresscelltype = country.addresscelltype;
                    sysModel.countrycode = country.countrycode;
                    sysModel.CountryName = country.CountryName;
                    sysModel.displaystateorprovince = country.displaystateorprovince;
                    sysModel.northern_hemisphere = country.northern_hemisphere;
                    sysModel.regex = country.regex;
                    sysModel.stateorprovince = country.stateorprovince;
                    sysModel.supported = country.supported;
                    sysModel.ziporpost = country.ziporpost;
                    // string.Equals here is ordinal and case-sensitive: with "US" selected, a row
                    // whose code is "us" stays unchecked.
                    sysModel.IsChecked = country.countrycode.Equals(_selectedCountry);
                    sysModel.IsValid = true;
                    countries.Add(sysModel);
                }
                // GroupBy keeps keys in the order they first appear, so sorting first yields
                // groups A, B, C in order, each already sorted; "Chile" and "Canada" both land in
                // group "C" as Canada, then Chile.
                countries = countries.OrderBy(o => o.CountryName).ToList();
                var grouped = countries.GroupBy(country => country.CountryName.Substring(0, 1));
                var groupedCountries = new List<CountryGroup>();

                var supportedCountries = Configuration.Instance.JalnevelDatabase.GetSupportedCountries();
                var supportedCountryList = new List<JalnevelCountryChecked>();
                // These are separate copies, so a country returned by both queries appears twice,
                // once here and once in its letter group, as two distinct objects; this group
                // keeps the query's order.
                foreach (JalnevelCountry country in supportedCountries)
                {
                    var sysModel = new JalnevelCountryChecked();
                    sysModel.addresscelltype = country.addresscelltype;
                    sysModel.countrycode = country.countrycode;
                    sysModel.CountryName = country.CountryName;
                    sysModel.displaystateorprovince = country.displaystateorprovince;
                    sysModel.northern_hemisphere = country.northern_hemisphere;
                    sysModel.regex = country.regex;
                    sysModel.stateorprovince = country.stateorprovince;
                    sysModel.supported = country.supported;
                    sysModel.ziporpost = country.ziporpost;
                    sysModel.IsChecked = country.countrycode.Equals(_selectedCountry);
                    sysModel.IsValid = true;
                    supportedCountryList.Add(sysModel);
                }
                // Added before the letter groups, so it is always the first group, even when the
                // supported query returns no rows and the group is empty.
                groupedCountries.Add(new CountryGroup(supportedCountryList));
                foreach (var country in grouped)
                {
                    groupedCountries.Add(new CountryGroup(country.ToList()));
                }

                return groupedCountries;
            }
        }

        public List<StateGroup> StateGroups
        {
            get
            {
                var allStates = Configuration.Instance.JalnevelDatabase.GetStates(_selectedCountry);

                var states = new List<JalnevelStateChecked>();
                foreach (JalnevelState state in allStates)
                {
                    var sysModel = new JalnevelStateChecked();
                    sysModel.countrycode = state.countrycode;
                    sysModel.statecode = state.statecode;
                    sysModel.StateName = state.StateName;
                    // IsChecked is never set here, so every state row starts unchecked.
                    sysModel.IsValid = true;
                    states.Add(sysModel);
                }

                // Same sort-then-group step as CountryGroups: names are sorted by the default
                // string comparer, then grouped by their first character.
                var grouped = states
                    .OrderBy(orderStates => orderStates.StateName)
                    .ToList()
                    .GroupBy(state => state.StateName.Substring(0, 1));
                var groupedStates = new List<StateGroup>();
                foreach (var state in grouped)
                {
                    groupedStates.Add(new StateGroup(state.ToList()));
                }
                return groupedStates;
            }
        }
    }
}
