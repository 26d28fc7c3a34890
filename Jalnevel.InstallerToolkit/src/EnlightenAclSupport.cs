/*
 * Plain data shapes for asking the Enlighten service to replace an old serial with a new one and
 * for reading its reply, with one set for envoys and one for other devices. Each request carries
 * only the old and new serials. A success reply gives microinverter and battery counts. An error
 * reply gives a numeric code, messages, the serials involved and a name and location record for
 * the system.
 */
using System.Collections.Generic;

#pragma warning disable CS0168, CS0219, CS0414

namespace Jalnevel.InstallerToolkit
{
    public class ReplacementSystem
    {
        public string name;
        public string location;

        public ReplacementSystem()
        {
        }
    }

    public class EnlightenReplaceEnvoyErrorResponse
    {
        /// <summary>
        /// Known errorCode values for comparison; EnlightenReplaceDeviceErrorResponse repeats the
        /// same four numbers.
        /// </summary>
        public const int ERROR_CODE_NOT_FOUND = 16;
        public const int ERROR_CODE_ALREADY_IN_USE = 17;
        public const int ERROR_CODE_ALREADY_REQUESTED = 18;
        public const int ERROR_CODE_BAD_REQUEST = 19;

        public int errorCode { get; set; }
        public List<string> errorMessages { get; set; }

        public string serial_num { get; set; }
        public string old_serial_num { get; set; }
        public string new_serial_num { get; set; }
        /// <summary>
        /// The device error reply uses ReplacementErrorSystemInfo here instead, which has the same
        /// two fields.
        /// </summary>
        public ReplacementSystem system { get; set; }
    }

    public class EnlightenReplaceEnvoySuccessResponse
    {
        public int microinverters { get; set; }
        public int batteries { get; set; }
    }

    public class EnlightenReplaceEnvoyRequest
    {
        public string old_serial_num { get; set; }
        public string new_serial_num { get; set; }
    }

    public class ReplacementErrorSystemInfo
    {
        public string name;
        public string location;

        public ReplacementErrorSystemInfo()
        {
        }
    }

    public class EnlightenReplaceDeviceRequest
    {
        public string old_serial_num { get; set; }
        public string new_serial_num { get; set; }
    }

    public class EnlightenReplaceDeviceErrorResponse
    {
        public const int ERROR_CODE_NOT_FOUND = 16;
        public const int ERROR_CODE_ALREADY_IN_USE = 17;
        public const int ERROR_CODE_ALREADY_REQUESTED = 18;
        public const int ERROR_CODE_BAD_REQUEST = 19;

        public int errorCode { get; set; }
        public List<string> errorMessages { get; set; }

        public string serial_num { get; set; }
        public string old_serial_num { get; set; }
        public string new_serial_num { get; set; }
        public ReplacementErrorSystemInfo system { get; set; }
    }

}
