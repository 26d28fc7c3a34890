/*
 * Stores one replacement case for a system: the case number, a type matching one of the two
 * constants, the old and new serials, and the status and error fields.
 */
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelRma
    {
        public const string RMA_TYPE_PCU = "pcu";
        public const string RMA_TYPE_PVM = "pvm";

        [PrimaryKey, AutoIncrement]
        public int RmaId { get; set; }
        public int EnlightenSystemId { get; set; }
        public string rmaCaseNumber { get; set; }
        public string rmaType { get; set; }
        public string oldSerial { get; set; }
        public string newSerial { get; set; }
        public int enlStatusCode { get; set; }
        public int enlErrorCode { get; set; }
        public string enlErrorSystem { get; set; }
    }
}
