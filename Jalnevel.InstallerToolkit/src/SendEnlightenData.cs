using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
	public class SingleSystemAddress
	{
		public string city { get; set; }
		public string street1 { get; set; }
		public string street2 { get; set; }
		public string postal_code { get; set; }
		public string state { get; set; }
		public string country { get; set; }
	}

	public class SendArrayToEnlightenData //this needs to be public to serialize correctly
	{
		/// <summary>
		/// Sent as a string even though the cloud returns array_id as an int.
		/// </summary>
		public string array_id { get; set; }
		public string azimuth { get; set; }
		public string label { get; set; }
		public float tilt { get; set; }
		public List<ArrayModule> modules { get; set; }
		public string provisioned_envoy { get; set; }
		public int x { get; set; }
		public int y { get; set; }
	}

	public class ArrayModule
	{
		/// <summary>
		/// The x and y values are exchanged relative to the local layout, so mapping code must swap
		/// them both ways.
		/// </summary>
		public int y { get; set; } //swapped in 1.47 to accommodate strange Enlighten schema
		public ArrayInverter inverter { get; set; }
		public int x { get; set; } //swapped in 1.47 to accommodate strange Enlighten schema
		public int rotation { get; set; }
		public int module_id { get; set; }
	}

	public class ArrayInverter
	{
		public int inverter_id { get; set; }
		public string serial_num { get; set; }
    }

	/// <summary>
	/// Body for creating a single system; expected_pcu_count tells the cloud service how many
	/// microinverters to expect.
	/// </summary>
	public class SendSingleSystemData //this needs to be public to serialize correctly
	{
		public string reference { get; set; }
		public List<string> envoy_serial_numbers { get; set; }
		public int expected_pcu_count { get; set; }
		public SingleSystemAddress address { get; set; }
		public string system_name { get; set; }
		public string owner { get; set; }
		public string host { get; set; }
		public bool is_lease { get; set; }
	}

	public class SendUserData //this needs to be public to serialize correctly
	{
		public bool active { get; set; }
		public string email { get; set; }
		public string first_name { get; set; }
		public string last_name { get; set; }
		public string phone { get; set; }
	}

}
