/*
 * Plain data holder for a company's id, name, location and list of role strings.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	public class EnlightenCompanyInfo
	{
		public string company_id { get; set; }
		public string company_name { get; set; }
		public string location { get; set; }
		public List<string> roles { get; set; }
	}
}
