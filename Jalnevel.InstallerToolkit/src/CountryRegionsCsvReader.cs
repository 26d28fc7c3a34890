using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Controller for managing the Country/Region CSV file operations.
    /// </summary>
    public class CountryRegionsCsvReader
    {
        #region Constructors
        public CountryRegionsCsvReader()
        {
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Gets the list of regions read from the country/region CSV data.
        /// </summary>
        public List<JalnevelState> getStateList()
        {
            // The CSV text comes from the platform file service registered with DependencyService.
            String csvString = DependencyService.Get<IFileService>().GetCountryRegionCsvData();
            CountryRegionsCsv fullCsv = new CountryRegionsCsv(csvString);

            // Returns a new list on each call; the file is re-read and re-parsed every time.
            return fullCsv.jalnevelList;
        }
        #endregion
    }
}
