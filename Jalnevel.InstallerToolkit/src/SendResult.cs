using System.Net;
namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Model for whether an OAPI send and processing succeeded or failed.
	/// </summary>
	public class SendResult
	{
		/// <summary>
		/// Stays false unless the sender sets it; a new instance means not yet succeeded.
		/// </summary>
		public bool success = false;
		public HttpStatusCode statusCode;
		/// <summary>
		/// Response body as received.
		/// </summary>
		public string content;


		public SendResult()
		{

		}
	}
}
