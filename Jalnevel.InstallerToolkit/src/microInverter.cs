/*
 * Holds three values: the sn and aid strings and an admin_state integer.
 */
namespace Jalnevel.InstallerToolkit
{
    public class microInverter
    {
		public string sn { get; set; }
		public int admin_state { get; set; }
        public string aid { get; set; }
    }
}
