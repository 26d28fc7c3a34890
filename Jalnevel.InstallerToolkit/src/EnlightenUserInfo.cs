/*
 * Plain data holder for a user record, with role lists as strings and nested company details.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
	public class EnlightenUserInfo
	{
		public string active { get; set; }
		public string company_id { get; set; }
		public List<string> company_roles { get; set; }
		/// <summary>
		/// Separate from company_id above; nothing in this class keeps the two in step.
		/// </summary>
		public EnlightenCompanyInfo company { get; set; }
		public List<string> user_roles { get; set; }
		public string email { get; set; }
		public string enlighten_emails { get; set; }
		public string enlighten_view { get; set; }
		public string first_name { get; set; }
		public string last_name { get; set; }
		public string user_id { get; set; }
	}
}
