/*
 * Holds an error code and separate lists of invalid, duplicate and message strings.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	public class ErrorResponse
	{
		public int errorCode { get; set; }
		public List<string> invalids { get; set; }
		public List<string> errorMessages { get; set; }
		public List<string> duplicates { get; set; }
	}
}
