namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The commissioning answer for one gateway serial.
    /// </summary>
    public class EnvoyData
    {
        public string SerialNumber { get; set; }
        public bool IsCE { get; set; }
    }
}
