/*
 * Holds a provision report received for one Envoy as nested lists. The report holds device types,
 * each type holds part numbers, and each part number holds microInverter serial entries. The count
 * fields are strings.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	//part_nums
	#region part_nums

	public class partNums
	{
		public string part_num { get; set; }

		public string tan { get; set; }

		/// <summary>
		/// Held as text. Nothing shown here ties this value to the length of serial_nums.
		/// </summary>
		public string num_serial_nums { get; set; }

		public List<microInverter> serial_nums { get; set; }

	}

	#endregion

	#region dev_types

	public class devTypes
	{
		public string dev_type { get; set; }

		public string num_part_nums { get; set; }

		public List<partNums> part_nums { get; set; }
	}

	#endregion 

    //ProvisionReport
	public class ProvisionReport
	{
        public string envoy_sn { get; set; }

        public string num_dev_types { get; set; }

		public List<devTypes> dev_types { get; set; }

	}

}
