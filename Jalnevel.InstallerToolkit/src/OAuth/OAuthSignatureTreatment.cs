namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// Specifies how parameters in the signature base string  will be treated.
	/// </summary>
	public enum OAuthSignatureTreatment
	{
		/// <summary>
		/// Chooses the behavior defined in Appendix A of the OAuth 1.0 documentation.
		/// </summary>
		Escaped,

		/// <summary>
		/// Chooses unescaped behavior, as it was interpreted by some OAuth projects.
		/// </summary>
		Unescaped
	}
}
