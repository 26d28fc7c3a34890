using System.Collections.Generic;
using System.Net;

namespace Jalnevel.InstallerToolkit.Models
{
	/// <summary>
	/// Class representing response to envoy send - used in image part3 upload & check for file existence
	/// </summary>
	public class EnvoySendResult
	{
		/// <summary>
		/// Success of the request
		/// </summary>
		public bool success;
		/// <summary>
		/// HTTP Status Code
		/// </summary>
		public HttpStatusCode statusCode;
		/// <summary>
		/// HTTP Response Content - rarely interesting
		/// </summary>
		public string content;

		/// <summary>
		/// Defaults describe a failed call, so a result that is never filled in reads as not
		/// successful with status BadRequest and empty content.
		/// </summary>
		public EnvoySendResult()
		{
			this.success = false;
			this.statusCode = HttpStatusCode.BadRequest;
			this.content = string.Empty;
		}
	}

	/// <summary>
	/// Legacy API model for response from Envoy
	/// </summary>
	public class XapiApiSupportResponse
	{
		public long timestamp { get; set; }
		public string serial_num { get; set; }
		public string api_version { get; set; }
		public string api_implementation { get; set; }
	}

	/// <summary>
	/// Legacy API model for response from Envoy
	/// </summary>
	public class OldUpdateApiResponse
	{
		public int status_code { get; set; }
		public int reason_code { get; set; }
		public string message_key { get; set; }
		public long timestamp { get; set; }
		public string serial_num { get; set; }
	}

	public class EnvoySessionInfo
	{
		public string id { get; set; }
		public string user { get; set; }
		public string lastActivity { get; set; }
		public bool expired { get; set; }
	}

	public class EnvoySessionsApi
	{
		public List<EnvoySessionInfo> sessions { get; set; }
	}
}
