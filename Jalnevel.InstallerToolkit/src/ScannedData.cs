
/*
 * Holds the outcome of one scan (raw text, a success flag, a part number and a serial per device
 * kind) and checks a scanned serial against the database reached through Configuration.Instance.
 * defaultValidator selects the serial for the scan type; a serial that is recorded but linked to
 * no system or RMA record has its leftover device rows deleted so it can be scanned again, while a
 * linked one is reported as a duplicate.
 */
namespace Jalnevel.InstallerToolkit
{
    public class ScannedData
    {
        /// <summary>
        /// Starts with no scan: every string is null and ScanSuccessful is false, so the serial for
        /// a scan type stays null until it is set.
        /// </summary>
        public ScannedData()
        {
            this.RawData = null;
            this.RawConverted = null;
            this.ScanSuccessful = false;
            this.PartNumber = null;
            this.EnvoySerialNumber = null;
            this.PcuSerialNumber = null;
            this.AcbSerialNumber = null;
            this.AcmSerialNumber = null;
            this.PvSerialNumber = null;
            this.NsrSerialNumber = null;
        }

        public string RawData { get; set; }
        public string RawConverted { get; set; }
        public bool ScanSuccessful { get; set; }
        public string PartNumber { get; set; }
        public string EnvoySerialNumber { get; set; }
        public string PcuSerialNumber { get; set; }
        public string AcbSerialNumber { get; set; }
        public string AcmSerialNumber { get; set; }
        public string PvSerialNumber { get; set; }
        public string NsrSerialNumber { get; set; }


        /// <summary>
        /// Default validation
        /// </summary>
        public ValidateResult defaultValidator(ScanType scanType)
        {
            // Stays OkKeepScanning unless the serial is found and already linked to a system or
            // RMA record.
            ValidateResult result = ValidateResult.OkKeepScanning;
            string serialnumber = null;
            switch (scanType)
            {
                case ScanType.PCU:
                    serialnumber = PcuSerialNumber;
                    break;
                case ScanType.ENVOY:
                    serialnumber = EnvoySerialNumber;
                    break;
                case ScanType.ACB:
                    serialnumber = AcbSerialNumber;
                    break;
                case ScanType.NSR:
                    serialnumber = NsrSerialNumber;
                    break;
                // Scan types other than PCU, ENVOY, ACB and NSR skip all database checks and pass.
                default:
                    return result;
            }

            if (Configuration.Instance.JalnevelDatabase.IsSerialNumberInDb(serialnumber) || Configuration.Instance.JalnevelDatabase.IsSerialInRmaDb(serialnumber))
            {
                var system = Configuration.Instance.JalnevelDatabase.GetSystemWithSN(serialnumber);
                var rmaSystem = Configuration.Instance.JalnevelDatabase.GetRmaFromDbByNewSerialNumber(serialnumber);
                // Found but unlinked means an orphaned record: the inverter, envoy and NSR rows
                // with this serial are removed and the result stays OkKeepScanning.
                if (system == null && rmaSystem == null)
                {
                    var res = Configuration.Instance.JalnevelDatabase.GetInverterFromDbBySerialNumber(serialnumber);
                    if (res != null)
                    {
                        int InverterId = res.InverterId;
                        Configuration.Instance.JalnevelDatabase.DeleteInverterFromDb(InverterId);
                    }

                    var env = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(serialnumber);

                    if (env != null)
                    {
                        int EnvoyId = env.EnvoyId;
                        Configuration.Instance.JalnevelDatabase.DeleteEnvoyFromDb(EnvoyId);
                    }

                    if (Configuration.Instance.JalnevelDatabase.IsNsrSerialNumberInDb(serialnumber))
                    {
                        Configuration.Instance.JalnevelDatabase.DeleteNsrFromDb(serialnumber);
                    }
                }
                else
                {
                    // The serial belongs to a system, or is the new serial of an RMA, so it cannot
                    // be scanned again.
                    result = ValidateResult.DuplicateScan;
                }
            }
            
            return result;
        }
    }
}
