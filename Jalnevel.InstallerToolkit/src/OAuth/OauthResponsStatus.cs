using System.Linq;

namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// This provides the return status from the Oauth get response process
	/// </summary>
	public enum OauthResponsStatus
	{
		/// <summary>
		/// A status of OK is returned when the attempt to Oauth the API call is successful
		/// </summary>
		Ok,

		/// <summary>
		/// A Timeout status is returned when the Oauth API call does not complete in the allocated time
		/// </summary>
		Timeout,

		/// <summary>
		/// A Failed status is returned when there is an error or the API call is rejected
		/// </summary>
		Failed
	}
}
