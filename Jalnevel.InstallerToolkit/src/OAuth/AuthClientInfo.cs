namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// One OAuth client entry of the AuthTable: an OAuth2 client id or OAuth1 consumer key, and its
	/// secret.
	/// </summary>
	public class AuthClientInfo
	{
		public string clientIdOrConsumerKey { get; set; }
		public string secret { get; set; }
	}
}
