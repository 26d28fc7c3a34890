namespace Jalnevel.InstallerToolkit.Models
{
    // Shared variables between JalnevelInverters and NSR's
    public class JalnevelDeviceBase
    {
        /// <summary>
        /// Fields shared by inverters and the unassigned-device rows.
        /// </summary>
        public string Serial_Number { get; set; }
        public string AcmSerial { get; set; }
        public string PvmSerial { get; set; }
    }
}
