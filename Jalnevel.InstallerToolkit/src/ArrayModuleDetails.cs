namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// One module of an array as the cloud service returns it: its position, the PV module's
    /// serial, its inverter and, for an AC module, the AC module's serial.
    /// </summary>
    public class ArrayModuleDetails
    {
        public int x { get; set; }
        public int y { get; set; }
        public int rotation { get; set; }
        public int module_id { get; set; }
        public string serial_num { get; set; }
        public ArrayInverter inverter { get; set; }
        public ArrayAcModule ac_module { get; set; }
    }
}
