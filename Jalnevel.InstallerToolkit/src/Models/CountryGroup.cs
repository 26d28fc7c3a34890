/*
 * Holds a list of countries as one section whose header letters are read from the first country's
 * name, so the group must hold at least one country with a non-empty name.
 */
using System;
using System.Collections.Generic;

using SQLite;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Models
{
    public class CountryGroup : List<JalnevelCountryChecked>
    {
        public CountryGroup(List<JalnevelCountryChecked> countries)
        {
            AddRange(countries);
        }
        public string FirstLetter
        {
            get
            {
                // A name starting with a space gets an empty header; for example " Other" gives ""
                // here but " " from SecondLetter.
                return this[0].CountryName.Substring(0, 1).Equals(" ") ? "" : this[0].CountryName.Substring(0, 1);
            }
        }

        public string SecondLetter
        {
            get
            {
                return this[0].CountryName.Substring(0, 1);
            }
        }
    }
}
