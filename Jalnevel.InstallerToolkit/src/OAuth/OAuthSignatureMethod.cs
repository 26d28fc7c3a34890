namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// Specifies what hashing method will be used to encode the signature.
	/// </summary>
	public enum OAuthSignatureMethod
	{
		/// <summary>
		/// Specifies that HMAC-SHA1 will be used, with current subclass.
		/// </summary>
		HmacSha1,

		/// <summary>
		/// Specifies that the signature will not be hashed, and passed in plain text.
		/// </summary>
		PlainText,

		/// <summary>
		/// Specifies that RSA-SHA1 will be used, with current subclass.
		/// </summary>
		RsaSha1
	}
}
