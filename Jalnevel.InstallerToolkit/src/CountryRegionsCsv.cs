using System.Collections.Generic;
using System.IO;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// This is the complete CSV file data.
    /// </summary>
    /// <remarks>
    /// This is a storage class - only used to read from the file;
    /// so no writes.
    /// The CSV file can contain one or more
    /// <see cref="Jalnevel.InstallerToolkit.CountryRegion"/>
    /// </remarks>
    public class CountryRegionsCsv
    {
        /// <summary>
        /// Property representing the CSV file contents as a collection
        /// of <see cref="Jalnevel.InstallerToolkit.CountryRegion"/>
        /// </summary>
        public List<CountryRegion> list { get; private set; }

        /// <summary>
        /// Property representing the CSV file contents as a collection
        /// of <see cref="Jalnevel.InstallerToolkit.JalnevelState"/>
        /// </summary>
        public List<JalnevelState> jalnevelList { get; private set; }
        #region Constructors
        /// <summary>
        /// Takes a complete string representing the content of the CSV file and
        /// populates the entire collection of records.
        /// </summary>
        /// <remarks>
        /// We only insert valid records that are not a header row.
        /// </remarks>
        public CountryRegionsCsv(string csvString)
        {
            // Both lists are built together and kept index-aligned: entry n of one corresponds to
            // entry n of the other.
            list = new List<CountryRegion>();
            jalnevelList = new List<JalnevelState>();

            StringReader reader = new System.IO.StringReader(csvString);

            // Read the file line by line.
            string line;
            // ReadLine strips line endings, so CRLF and LF input both split cleanly; an empty
            // string gives empty lists.
            while ((line = reader.ReadLine()) != null)
            {
                // Every raw line, headers and rejected rows included, is echoed to the console.
                System.Console.WriteLine(line);
                CountryRegion cr = new CountryRegion(line);
                // The header check is repeated on the parsed fields alongside validData before a
                // row is accepted.
                if ((cr.validData) && (!cr.isHeaderRow()))
                {
                    list.Add(cr);

                    jalnevelList.Add(CountryRegion.JalnevelStateFor(cr));
                }
            }
        }
        #endregion
    }
}
