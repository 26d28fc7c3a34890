/*
 * A table row linking an inverter serial to an envoy and system, keyed by an auto-incremented id.
 */
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelInverterUnassigned
    {
        [PrimaryKey, AutoIncrement]
        public int InverterId { get; set; }
        public string Serial_Number { get; set; }
        public int EnvoyId { get; set; }
        public int SystemId { get; set; }
    }
}
