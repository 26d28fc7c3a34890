/*
 * Payload for a new array. Its modules are a list of string-to-int dictionaries, so each module's
 * fields are free key and value pairs.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	public class SendNewArrayData
	{
		public string array_id { get; set; }
		public string label { get; set; }
		public string azimuth { get; set; }
		public float tilt { get; set; }
		public int x { get; set; }
		public int y { get; set; }
		public string provisioned_envoy { get; set; }
		public List<Dictionary<string, int>> modules { get; set; }
	}
}
