/*
 * Plain data holder for a company: numeric id, name, role list and free-text location.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    public class EnlightenCompany
    {
        public int company_id { get; set; }
        public string company_name { get; set; }
        public List<string> roles { get; set; }
        public string location { get; set; }
    }
}
