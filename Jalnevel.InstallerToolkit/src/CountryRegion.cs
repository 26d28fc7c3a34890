using System;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Model class representing a row in the country and region CSV list
    /// </summary>
    /// <remarks>
    /// Model storage class.
    /// </remarks>
    public class CountryRegion
    {
        /// <summary>
        /// Header row country code string
        /// </summary>
        const string countryCodeHeader = "country_code";

        /// <summary>
        /// Header row column index for country code
        /// </summary>
        const int countryCodeColumn = 0;

        /// <summary>
        /// Header row region code string
        /// </summary>
        const string regionCodeHeader = "region_code";
        /// <summary>
        /// Header row column index for region code
        /// </summary>
        const int regionCodeColumn = 1;

        /// <summary>
        /// Header row region name string
        /// </summary>
        const string regionNameHeader = "region_name";

        /// <summary>
        /// Header row column index for region name
        /// </summary>
        const int regionNameColumn = 2;

        /// <summary>
        /// Expected number of columns per row 
        /// </summary>
        const int NUM_COLUMNS = regionNameColumn + 1;

        #region Public Properties

        /// <summary>
        /// Property representing the country code. It's a 3 char code that uses the 
        /// ISO 3166 Alpha-3 code for countries
        /// <see cref="https://www.iso.org/obp/ui/#search/code/"/>
        /// </summary>
        public string countrycode { get; private set; }

        /// <summary>
        /// Property representing the region code.
        /// <see cref="https://www.iso.org/obp/ui/#search/code/"/>
        /// </summary>
        public string regioncode { get; private set; }

        /// <summary>
        /// Property representing the region name (en-US) for the country.
        /// </summary>
        public string regionname { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of this object from a single CSV line.
        /// </summary>
        public CountryRegion(string line)
        {
            // Split on bare commas with no quoting, so a region name containing a comma yields
            // more than three columns and the row is rejected as invalid.
            string[] columns = line.Split(',');
            validData = false;

            // Header rows are recognised by any one of the three known header names, so a header
            // is skipped even if only one column matches.
            if (!isHeaderRow(columns))
            {
                // Only rows with exactly three columns are kept; blank lines split to one column
                // and stay invalid with null fields.
                if (columns.Length == NUM_COLUMNS)
                {
                    countrycode = columns[countryCodeColumn];
                    regioncode = columns[regionCodeColumn];
                    regionname = columns[regionNameColumn];
                    validData = true;
                }
            }
        }

        /// <summary>
        /// True only when the line had exactly three columns and was not a header; callers should
        /// check this before using the code fields.
        /// </summary>
        public bool validData { get; protected set; }

        public bool isHeaderRow(string[] columns)
        {
            // Short rows cannot be a header; this also keeps the column indexes below from going
            // out of range.
            if (columns.Length < NUM_COLUMNS)
            {
                return false;
            }

            return ((columns[countryCodeColumn] == countryCodeHeader) ||
                (columns[regionCodeColumn] == regionCodeHeader) ||
               (columns[regionNameColumn] == regionNameHeader));
        }

        /// <summary>
        /// Checks the stored fields rather than raw columns, so it is always false for rows the
        /// constructor rejected, whose fields stay null.
        /// </summary>
        public bool isHeaderRow()
        {
            return ((countrycode == countryCodeHeader) ||
                (regioncode == regionCodeHeader) ||
               (regionname == regionNameHeader));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Converts a CountryRegion model object into an JalnevelState
        /// model object. The bulk of the work is in figuring out how
        /// to create a state code (of the form Country-State).
        /// </summary>
        public static JalnevelState JalnevelStateFor(CountryRegion countryRegion)
        {
            // A null input still returns an empty state rather than null, so callers never receive
            // null here.
            JalnevelState state = new JalnevelState();

            if (countryRegion != null)
            {
                state.countrycode = countryRegion.countrycode;

                // Example: country "AUS" and region "NSW" give the state code "AUS-NSW".
                state.statecode = countryRegion.countrycode + "-"
               + countryRegion.regioncode;

                state.StateName = countryRegion.regionname;
            }
            return state;
        }

        #endregion
    }
}
