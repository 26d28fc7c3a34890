/*
 * Plain data holder for a user: ids, active flag, role lists, contact and name strings, and a
 * nested EnlightenCompany.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    public class EnlightenUser
    {
        /// <summary>
        /// Both ids are nullable, so an unset value reads as null rather than zero.
        /// </summary>
        public int? user_id { get; set; }
        public bool active { get; set; }
        public int? company_id { get; set; }
        public List<string> company_roles { get; set; }
        public List<string> user_roles { get; set; }
        public string email { get; set; }
        public bool enlighten_emails { get; set; }
        public string enlighten_view { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string phone { get; set; }

        public EnlightenCompany company { get; set; }
    }
}
