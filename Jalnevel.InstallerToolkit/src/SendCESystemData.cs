using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Array payload for CE systems; azimuth is sent as a string, unlike the int read back in
	/// EnlightenArrayModules.
	/// </summary>
	public class CEarray //this needs to be public to serialize correctly
	{
		public string azimuth { get; set; }
		public string label { get; set; }
		public float tilt { get; set; }
		public List<CEmodule> modules { get; set; }
		public int x { get; set; }
		public int y { get; set; }
	}

	public class CEmodule //this needs to be public to serialize correctly
	{
		public int y { get; set; }
		public CEinverter inverter { get; set; }
		public int x { get; set; }
		public int rotation { get; set; }
	}
	public class CEinverter //this needs to be public to serialize correctly
	{
		public string serial_num { get; set; }
	}

	/// <summary>
	/// The selected profile is sent as a key/value pair, and settings holds any further name/value
	/// overrides.
	/// </summary>
	public class CEtpmConfig //this needs to be public to serialize correctly
	{
		public string selected_profile_key { get; set; }
		public string selected_profile_value { get; set; }
		public Dictionary<string, string> settings { get; set; }
	}

	public class CETpmState //this needs to be public to serialize correctly
	{
		public int tpm_state { get; set; }
	}


	public class CESystemAddress//this needs to be public to serialize correctly
	{
		public string city { get; set; }
		public string street1 { get; set; }
		public string street2 { get; set; }
		public string postal_code { get; set; }
		public string state { get; set; }
		public string country { get; set; }
	}

	/// <summary>
	/// Top-level body for creating a CE system; field names form the JSON contract and must not be
	/// renamed.
	/// </summary>
	public class SendCESystemData
	{
		/// <summary>
		/// Keyed by device identifier, each entry carrying the state value to apply to that device.
		/// </summary>
		public Dictionary<string, CETpmState> devices { get; set; }
		public CESystemAddress address { get; set; }
		public List<CEarray> arrays { get; set; }
		public string installer_ref { get; set; }
		public string system_name { get; set; }
		public CEtpmConfig tpm_config { get; set; }
	}
}
