using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// The bundled table of OAuth client entries, keyed by the storage id constants of
	/// Configuration.
	/// </summary>
	public class AuthTable
	{
		public Dictionary<string, AuthClientInfo> ids { get; set; }
	}
}
