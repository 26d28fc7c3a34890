namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// The JSON answer of the OAuth2 token endpoint. expires_in is the token lifetime in seconds.
	/// </summary>
	public class EnlightenOAuth2AccessToken
	{
		public string access_token { get; set; }
		public string refresh_token { get; set; }
		public long expires_in { get; set; }
	}
}
