/*
 * Holds the provision report to be sent for one Envoy, as nested lists of device types, part
 * numbers and serial numbers. Device types are integers here.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    //serial_nums

    public class serialNum
    {
        public string sn { get; set; }

    }

    //part_nums

    public class partNum
    {
        public string part_num { get; set; }

        public List<serialNum> serial_nums { get; set; }

    }

    //dev_types

    public class deviceTypes
    {
        /// <summary>
        /// This is an int here, while the received report in devTypes stores the device type as a
        /// string.
        /// </summary>
        public int dev_type { get; set; }

        public List<partNum> part_nums { get; set; }
    }

    //SendProvisionReport

    public class SendProvisionReport
    {
        public string envoy_sn { get; set; }

        public List<deviceTypes> dev_types { get; set; }

    }
}
