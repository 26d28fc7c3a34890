/*
 * Holds the node id, grid column and row, and serial number for one array node.
 */
namespace Jalnevel.InstallerToolkit
{
    public class SerialNumberNodeInformation
    {
        public int NodeId { get; set; }
        public int Column_X { get; set; }
        public int Row_Y { get; set; }
        public string Serial_Number { get; set; }

        public SerialNumberNodeInformation()
        {
        }
    }
}
