/*
 * Builds a list of JalnevelCountry records by merging two CSV texts fetched from an IFileService
 * through Xamarin.Forms DependencyService. One text is a semicolon-separated "code;name" list
 * parsed into Country objects, and the other is an eleven-column comma-separated table parsed into
 * SupportedCountry objects. Each wrapper reads its text line by line, keeps only rows with the
 * right field count that are not headers, and keys them by country code. CountriesCsvReader then
 * walks the plain country list and, for any code also present in the supported table, emits the
 * supported record instead of the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jalnevel.InstallerToolkit.Alerts;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// A line splitting into any other number of fields than two leaves validData false and every
    /// other property at its default (null or false).
    /// </summary>
    public class Country
    {
        #region private constants
        /// <summary>
        /// Column positions in a semicolon-split line; a name that itself contains a semicolon
        /// gives three fields and the row is rejected.
        /// </summary>
        const int countryIsoCodeColumn = 0;
        const int countryNameColumn    = 1;
        const int NUM_COLUMNS          = 2;
        #endregion

        #region properties
        public string countryCode               { get; protected set; }
        public string countryName               { get; protected set; }
        protected bool displaystateorprovince   { get; set; }
        protected bool northern_hemisphere      { get; set; }
        protected string regex                  { get; set; }
        protected string stateorprovince        { get; set; }
        protected bool supported                { get; set; }
        protected string ziporpost              { get; set; }
        protected string addresscelltype        { get; set; }
        public bool validData                   { get; protected set; }
        #endregion

        #region constructors
        /// <summary>
        /// Lets SupportedCountry build instances without running the two-column parse; validData
        /// stays false until the derived constructor sets it.
        /// </summary>
        protected Country()
        {
        }

        public Country(string line)
        {
            // For example, "FR;France" gives ["FR","France"], two fields, so the row is accepted.
            string[] columns = line.Split(';');
            validData = false;
            if (columns.Length == NUM_COLUMNS)
            {
                countryCode            = columns[countryIsoCodeColumn];
                countryName            = columns[countryNameColumn];
                // Fixed values for countries that have no row in the supported table; they show up
                // in the output as "NO", "YES" and "NO" for the three flags.
                displaystateorprovince = false;
                northern_hemisphere    = true;
                regex                  = "";
                stateorprovince        = "province";
                supported              = false;
                ziporpost              = "postal";
                addresscelltype        = "default";
                validData              = true;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Base rows are never headers, so in CountriesCsv only the two-field check decides whether
        /// a line is kept.
        /// </summary>
        public virtual bool isHeaderRow(string[] columns)
        {
            return false;
        }

        public virtual bool isHeaderRow()
        {
            return false;
        }

        /// <summary>
        /// A null argument still yields a new JalnevelCountry with unset fields rather than null;
        /// the three flags are rendered as "YES" or "NO" strings.
        /// </summary>
        public static JalnevelCountry JalnevelCountryFor(Country Country)
        {
            JalnevelCountry jalnevelCountry = new JalnevelCountry();
            if (Country != null)
            {
                jalnevelCountry.countrycode            = Country.countryCode;
                jalnevelCountry.addresscelltype        = Country.addresscelltype;
                jalnevelCountry.displaystateorprovince = Country.displaystateorprovince ? "YES" : "NO";
                jalnevelCountry.northern_hemisphere    = Country.northern_hemisphere ? "YES" : "NO";
                jalnevelCountry.regex                  = Country.regex;
                jalnevelCountry.stateorprovince        = Country.stateorprovince;
                jalnevelCountry.supported              = Country.supported ? "YES" : "NO";
                jalnevelCountry.ziporpost              = Country.ziporpost;
                jalnevelCountry.CountryName            = Country.countryName;
            }
            return jalnevelCountry;
        }
        #endregion
    }

    /// <summary>
    /// Column headers in the supported table match the constant names below, and a row must have
    /// exactly NUM_COLUMNS fields.
    /// </summary>
    public class SupportedCountry : Country
    {
        #region private constants
        const string countryIsoCodeHeader          = "country_iso_code";
        const int    countryIsoCodeColumn          = 0;
        const string countryNameHeader             = "country_name";
        const int    countryNameColumn             = 1;
        const string showSubRegionHeader           = "show_sub_region";
        const int    showSubRegionColumn           = 2;
        const string showSubSubRegionHeader        = "show_sub_sub_region";
        const int    showSubSubRegionColumn        = 3;
        const string supportedHeader               = "supported";
        const int    supportedColumn               = 4;
        const string regexHeader                   = "regex";
        const int    regexColumn                   = 5;
        const string ziporpostHeader               = "ziporpost";
        const int    ziporpostColumn               = 6;
        const string stateorprovinceHeader         = "stateorprovince";
        const int    stateorprovinceColumn         = 7;
        const string addresscelltypeHeader         = "addresscelltype";
        const int    addresscelltypeColumn         = 8;
        const string displaystateorprovinceHeader  = "displaystateorprovince";
        const int    displaystateorprovinceColumn  = 9;
        const string northernHemishpereHeader      = "northern_hemisphere";
        const int    northernHemishpereColumn      = 10;
        const int    NUM_COLUMNS                   = 11;
        #endregion

        #region constructors
        public SupportedCountry()
        {
        }

        /// <summary>
        /// The header check runs on the raw columns before any boolean conversion, so header text
        /// such as "supported" never reaches Convert.ToBoolean.
        /// </summary>
        public SupportedCountry(string line)
        {
            validData = false;
            // Plain split with no quote handling: a field containing a comma pushes the count past
            // eleven and the row is dropped.
            string[] columns = line.Split(',');
            if (columns.Length == NUM_COLUMNS && !isHeaderRow(columns))
            {
                countryCode            = columns[countryIsoCodeColumn];
                countryName            = columns[countryNameColumn];
                // Convert.ToBoolean accepts only "true" or "false" (case-insensitive, surrounding
                // whitespace ignored) and throws FormatException on anything else, such as "YES"
                // or an empty field, which aborts the whole table parse.
                displaystateorprovince = Convert.ToBoolean(columns[displaystateorprovinceColumn]);
                northern_hemisphere    = Convert.ToBoolean(columns[northernHemishpereColumn]);
                string regexValue = columns[regexColumn];
                if (!string.IsNullOrEmpty(regexValue))
                {
                    // Passing null as the replacement deletes every "#regex#" marker, so
                    // "#regex#^\d{5}$#regex#" becomes "^\d{5}$".
                    regexValue = regexValue.Replace("#regex#", null);
                }
                regex                  = regexValue;
                stateorprovince        = columns[stateorprovinceColumn];
                supported              = Convert.ToBoolean(columns[supportedColumn]);
                ziporpost              = columns[ziporpostColumn];
                addresscelltype        = columns[addresscelltypeColumn];
                validData              = true;
            }
        }
        #endregion

        #region public methods
        public override bool isHeaderRow(string[] columns)
        {
            // Either column matching its header name is enough; indexes 0 and 1 are in range
            // because the constructor checks the field count first and && short-circuits.
            return columns[countryIsoCodeColumn] == countryIsoCodeHeader || columns[countryNameColumn] == countryNameHeader;
        }

        public override bool isHeaderRow()
        {
            // Works on parsed fields; for an instance made by the line constructor this is false
            // whenever validData is true, because header rows are rejected before any field is
            // set.
            return countryCode == countryIsoCodeHeader || countryName == countryNameHeader;
        }

        /// <summary>
        /// Same mapping as Country.JalnevelCountryFor; the overload is picked by the argument's
        /// static type.
        /// </summary>
        public static JalnevelCountry JalnevelCountryFor(SupportedCountry supportedCountry)
        {
            JalnevelCountry jalnevelCountry = new JalnevelCountry();
            if (supportedCountry != null)
            {
                jalnevelCountry.countrycode            = supportedCountry.countryCode;
                jalnevelCountry.addresscelltype        = supportedCountry.addresscelltype;
                jalnevelCountry.displaystateorprovince = supportedCountry.displaystateorprovince ? "YES" : "NO";
                jalnevelCountry.northern_hemisphere    = supportedCountry.northern_hemisphere ? "YES" : "NO";
                jalnevelCountry.regex                  = supportedCountry.regex;
                jalnevelCountry.stateorprovince        = supportedCountry.stateorprovince;
                jalnevelCountry.supported              = supportedCountry.supported ? "YES" : "NO";
                jalnevelCountry.ziporpost              = supportedCountry.ziporpost;
                jalnevelCountry.CountryName            = supportedCountry.countryName;
            }
            return jalnevelCountry;
        }
        #endregion
    }

    public class CountriesCsv
    {
        /// <summary>
        /// Keyed by countryCode with the default case-sensitive comparer, so "de" and "DE" are
        /// distinct and will not match across the two tables.
        /// </summary>
        public Dictionary<string, Country> dict { get; private set; }

        public CountriesCsv(string csvString)
        {
            dict = new Dictionary<string, Country>();
            StringReader reader = new StringReader(csvString);
            string line;
            // ReadLine accepts \n, \r\n or \r endings; a blank line splits into one empty field
            // and is skipped as invalid.
            while ((line = reader.ReadLine()) != null)
            {
                // Echoes every raw line, including headers and rejected rows, to the console.
                Console.WriteLine(line);
                Country country = new Country(line);
                if (country.validData && !country.isHeaderRow())
                {
                    // Dictionary.Add throws ArgumentException on a repeated code, which stops the
                    // whole parse instead of keeping either entry.
                    dict.Add(country.countryCode, country);
                }
            }
        }
    }

    public class SupportedCountriesCsv
    {
        /// <summary>
        /// Same case-sensitive keying as CountriesCsv.dict; these keys are looked up with the plain
        /// country codes.
        /// </summary>
        public Dictionary<string, SupportedCountry> supportedCountryDict { get; private set; }

        public SupportedCountriesCsv(string csvString)
        {
            supportedCountryDict = new Dictionary<string, SupportedCountry>();
            StringReader reader = new StringReader(csvString);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Console.WriteLine(line);
                SupportedCountry supportedCountry = new SupportedCountry(line);
                if (supportedCountry.validData && !supportedCountry.isHeaderRow())
                {
                    // A duplicate code in the supported text throws here as well.
                    supportedCountryDict.Add(supportedCountry.countryCode, supportedCountry);
                }
            }
        }
    }

    public class CountriesCsvReader
    {
        public List<JalnevelCountry> getCountryList()
        {
            string countryCsvData = "";
            // The supported table is parsed before the country list, but the two are independent
            // until the merge below.
            string supportedCountryCsvData = DependencyService.Get<IFileService>().GetSupportedCountryCsvData();
            countryCsvData = DependencyService.Get<IFileService>().GetCountryCsvData();

            SupportedCountriesCsv supportedCountriesCsv = new SupportedCountriesCsv(supportedCountryCsvData);
            Dictionary<string, SupportedCountry> supportedCountryDict = supportedCountriesCsv.supportedCountryDict;
            CountriesCsv countriesCsv = new CountriesCsv(countryCsvData);
            Dictionary<string, Country> countryDict = countriesCsv.dict;

            // One entry per code in the plain country list; codes found only in the supported
            // table never reach the result.
            List<JalnevelCountry> countryList = new List<JalnevelCountry>();
            foreach (KeyValuePair<string, Country> pair in countryDict)
            {
                JalnevelCountry jalnevelCountry;
                string code = pair.Key;
                // For example, a code in both tables takes all fields from the supported row,
                // including its name, while a code only in the plain list gets the Country
                // defaults with supported "NO".
                if (supportedCountryDict.ContainsKey(code))
                {
                    jalnevelCountry = SupportedCountry.JalnevelCountryFor(supportedCountryDict[code]);
                    countryList.Add(jalnevelCountry);
                }
                else
                {
                    jalnevelCountry = Country.JalnevelCountryFor(pair.Value);
                    countryList.Add(jalnevelCountry);
                }
            }
            return countryList;
        }
    }
}
