/*
 * Attaches the stored user name and password to every request RestSharp sends through it, as a
 * NetworkCredential set on the request's Credentials.
 */
using RestSharp.Authenticators;
using RestSharp;
using System.Net;

namespace Jalnevel.InstallerToolkit.Models
{
	public class DigestAuthenticator : IAuthenticator
	{
		private readonly string _user;
		private readonly string _pass;

		public DigestAuthenticator(string user, string pass)
		{
			_user = user;
			_pass = pass;
		}

		public void Authenticate(IRestClient client, IRestRequest request)
		{
			request.Credentials = new NetworkCredential(_user, _pass);
		}
	}
}
