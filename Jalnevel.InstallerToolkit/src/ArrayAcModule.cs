namespace Jalnevel.InstallerToolkit
{
    public class ArrayAcModule
    {
        public string serial_num { get; set; }
    }
}
