/*
 * Data shapes for a system's array layout. EnlightenArrays carries the system id, its arrays and
 * the devices not placed in any array, and EnlightenUnassignedDevices carries that unassigned list
 * alone. The classes hold properties only, and their snake_case names let Newtonsoft.Json, which
 * this file imports, map them by name to JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalnevel.InstallerToolkit
{
    public class EnlightenArray
    {
        public int array_id { get; set; }
        public int azimuth { get; set; }
        public string label { get; set; }
        public List<string> reporting_envoys { get; set; }
        public string provisioned_envoy { get; set; }
        public string updated_at { get; set; }
        public string x { get; set; }
        public string y { get; set; }
        public float tilt { get; set; }
    }

    public class EnlightenUnassignedDevice
    {
        public string inverter_serial_num { get; set; }
        public string ac_module_serial_num { get; set; }
        public string pv_module_serial_num { get; set; }
    }

    public class EnlightenUnassignedDevices
    {
        public List<EnlightenUnassignedDevice> unassigned { get; set; }
    }

    public class EnlightenArrays
    {
        public int system_id { get; set; }
        public List<EnlightenArray> arrays { get; set; }
        public List<EnlightenUnassignedDevice> unassigned { get; set; }
    }
}
