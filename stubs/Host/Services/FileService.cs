// Stands in for the Android head's file service (MainActivity reading its bundled assets):
// the bundled data files from the Assets/ folder beside the host, read once at start.
using System;
using System.IO;

namespace Jalnevel.InstallerToolkit.Host
{
    public class FileService : Alerts.IFileService
    {
        readonly string allAlertsXml;
        readonly string countryDataCsv;
        readonly string supportedCountryDataCsv;
        readonly string countryRegionsDataCsv;
        readonly string authKeyEncryptedDataCsv;

        public FileService(string assetsFolder)
        {
            // As on the phone, a missing bundled file stops start-up. enph_info.csv is not shipped
            // (DEVELOPERS.md), so its absence reads as no data.
            allAlertsXml = File.ReadAllText(Path.Combine(assetsFolder, "AllAlerts.xml"));
            countryDataCsv = File.ReadAllText(Path.Combine(assetsFolder, "countries.txt"));
            supportedCountryDataCsv = File.ReadAllText(Path.Combine(assetsFolder, "supportedCountryData.csv"));
            countryRegionsDataCsv = File.ReadAllText(Path.Combine(assetsFolder, "country_regions.csv"));
            string authFile = Path.Combine(assetsFolder, "enph_info.csv");
            authKeyEncryptedDataCsv = File.Exists(authFile) ? File.ReadAllText(authFile) : string.Empty;
        }

        public string GetAllAlertsXML() => allAlertsXml;
        public string GetCountryCsvData() => countryDataCsv;
        public string GetSupportedCountryCsvData() => supportedCountryDataCsv;
        public string GetCountryRegionCsvData() => countryRegionsDataCsv;
        public string GetAuthKeyEncryptedData() => authKeyEncryptedDataCsv;

        // Backups are an iOS matter.
        public void SetDirectoryToSkipBackup(string directoryPath) { }

        public bool DirectoryCreateAndSkipBackup(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
            return true;
        }
    }
}
