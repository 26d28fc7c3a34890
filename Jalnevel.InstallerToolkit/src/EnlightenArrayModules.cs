/*
 * Plain data classes whose snake_case property names match the JSON keys. With Newtonsoft.Json,
 * which maps keys to properties by name, they can read arrays, envoys and expected inverters.
 */
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Describes one array: its id, position, azimuth, tilt and extents, its placed modules, and
    /// any unassigned devices.
    /// </summary>
    public class EnlightenArrayModules
    {
		public string uri { get; set; }
		public int array_id { get; set; }
		public int azimuth { get; set; }
		public string label { get; set; }
		public int updated_at { get; set; }
		/// <summary>
		/// reporting_envoys lists every envoy that reports for this array, while provisioned_envoy
		/// holds only one.
		/// </summary>
		public List<string> reporting_envoys { get; set; }
		public string provisioned_envoy { get; set; }
		public int x { get; set; }
		public int y { get; set; }
		public EnlightenArrayExtents extents { get; set; }
		public float tilt { get; set; }
		public List<ArrayModuleDetails> modules { get; set; }
		public List<EnlightenUnassignedDevice> unassigned { get; set; }
    }

	public class EnvoysDetails
	{
		public int envoy_id { get; set; }
		public string serial_number { get; set; }
		public string part_number { get; set; }
		public string status { get; set; }
		public string name { get; set; }
		public string last_report_at { get; set; }
	}

	public class EnlightenEnvoys
	{
		public int system_id { get; set; }
		public List<EnvoysDetails> envoys { get; set; }
	}

	public class ExpectedInverters 
	{
		public string serial_num { get; set; }
		public int inverter_id { get; set; }
		public string part_num { get; set; }
	}

	/// <summary>
	/// Links one envoy id to the inverters listed for it, each given by serial, id and part number.
	/// </summary>
	public class EnlightenExpectedEnvoys 
	{
		public int envoy_id { get; set; }
		public List<ExpectedInverters> expected_inverters { get; set; }
	}

}
