namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// OAuth1 consumer settings of one environment: the sign-in URL and the consumer key and
	/// secret that sign every request.
	/// </summary>
	public class OAuthSettings
	{
		public string OAuthURL { get; set; }
		public string ConsumerKey { get; set; }
		public string ConsumerSecret { get; set; }
	}
}
