/*
 * Holds one country's settings as a bindable model. Each property keeps a backing field and uses
 * BaseModel's RaisePropertyChanged to notify listeners only when its value actually changes.
 * SelectCountySystemListModel copies every property from database rows into JalnevelCountryChecked
 * items. ToString gives the display name, so a list or picker that shows the object directly shows
 * CountryName.
 */
using System;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class JalnevelCountry : BaseModel
    {
        private string _countrycode;
        public string countrycode
        {
            get { return _countrycode; }
            set
            {
                // The comparison is ordinal: setting the same value or null over null raises no
                // event, but a change of case only, such as "us" to "US", counts as a change.
                if (string.Equals(_countrycode, value, StringComparison.Ordinal))
                    return;
                _countrycode = value;
                // The name passed must match the property name exactly, or bindings to countrycode
                // are not refreshed.
                RaisePropertyChanged("countrycode");
            }
        }

        private string _addresscelltype;
        public string addresscelltype
        {
            get { return _addresscelltype; }
            set
            {
                if (string.Equals(_addresscelltype, value, StringComparison.Ordinal))
                    return;
                _addresscelltype = value;
                RaisePropertyChanged("addresscelltype");
            }
        }

        private string _displaystateorprovince;
        public string displaystateorprovince
        {
            get { return _displaystateorprovince; }
            set
            {
                if (string.Equals(_displaystateorprovince, value, StringComparison.Ordinal))
                    return;
                _displaystateorprovince = value;
                RaisePropertyChanged("displaystateorprovince");
            }
        }

        /// <summary>
        /// Kept as a string, not a bool; its value is copied through unchanged and never
        /// interpreted here.
        /// </summary>
        private string _northern_hemisphere;
        public string northern_hemisphere
        {
            get { return _northern_hemisphere; }
            set
            {
                if (string.Equals(_northern_hemisphere, value, StringComparison.Ordinal))
                    return;
                _northern_hemisphere = value;
                RaisePropertyChanged("northern_hemisphere");
            }
        }

        /// <summary>
        /// Stored as text only; nothing in this class compiles or applies the pattern.
        /// </summary>
        private string _regex;
        public string regex
        {
            get { return _regex; }
            set
            {
                if (string.Equals(_regex, value, StringComparison.Ordinal))
                    return;
                _regex = value;
                RaisePropertyChanged("regex");
            }
        }

        private string _stateorprovince;
        public string stateorprovince
        {
            get { return _stateorprovince; }
            set
            {
                if (string.Equals(_stateorprovince, value, StringComparison.Ordinal))
                    return;
                _stateorprovince = value;
                RaisePropertyChanged("stateorprovince");
            }
        }

        /// <summary>
        /// Also a string. The list model builds its supported group from the GetSupportedCountries
        /// query, not from this property.
        /// </summary>
        private string _supported;
        public string supported
        {
            get { return _supported; }
            set
            {
                if (string.Equals(_supported, value, StringComparison.Ordinal))
                    return;
                _supported = value;
                RaisePropertyChanged("supported");
            }
        }

        private string _ziporpost;
        public string ziporpost
        {
            get { return _ziporpost; }
            set
            {
                if (string.Equals(_ziporpost, value, StringComparison.Ordinal))
                    return;
                _ziporpost = value;
                RaisePropertyChanged("ziporpost");
            }
        }

        private string _countryname;
        public string CountryName
        {
            get { return _countryname; }
            set
            {
                if (string.Equals(_countryname, value, StringComparison.Ordinal))
                    return;
                _countryname = value;
                // Raised as "CountryName" to match the capitalized property, unlike the lowercase
                // names above.
                RaisePropertyChanged("CountryName");
            }
        }

        /// <summary>
        /// Returns null when CountryName was never set.
        /// </summary>
        public override string ToString() => CountryName;
    }
}
