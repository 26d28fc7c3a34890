using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;

[assembly: InternalsVisibleTo("InstallerToolkit.Tests")]

namespace Jalnevel.InstallerToolkit.OAuth
{
	/// <summary>
	/// OAuth1 (RFC 5849) client: the xAuth sign-in, and requests signed with HMAC-SHA1 using the
	/// consumer key and secret of Configuration.GetOAuthSettings() and the signed-in user's token
	/// pair. The query of the URL and a form-encoded body are part of the signature.
	/// </summary>
	public static class OAuthRequest
	{
		private const string SIGNATURE_METHOD = "HMAC-SHA1";
		private const string FORM_CONTENT_TYPE = "application/x-www-form-urlencoded";
		private const int HTTP_TIMEOUT_SECONDS = 30;

		/// <summary>
		/// Signs in with xAuth: the user name and password are posted to the OAuth URL, signed with
		/// the consumer key and secret only. A 2xx answer gives status Ok and an account holding
		/// the form-encoded oauth_token and oauth_token_secret of the reply. A 400 or 401 refuses
		/// the credentials: status Ok with a null account, which LoginViewModel shows as a wrong
		/// user name or password and EnlightenWebView answers by offering to sign in again. A
		/// timeout gives Timeout; any other status or error gives Failed, with a null account.
		/// </summary>
		public static async Task<OauthResponse> LoginToJalnevel(string username, string password)
		{
			try
			{
				OAuthSettings settings = Configuration.Instance.GetOAuthSettings();
				if (settings == null)
				{
					DebugWrite.WriteLine(DBG_LEVEL.HIGH, "LoginToJalnevel - no OAuth settings for this environment");
					return new OauthResponse(null, OauthResponsStatus.Failed);
				}
				string body = "x_auth_mode=client_auth&x_auth_username=" + PercentEncode(username) + "&x_auth_password=" + PercentEncode(password);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToJalnevel - url=" + settings.OAuthURL);

				var client = new HttpClient();
				client.Timeout = new TimeSpan(0, 0, HTTP_TIMEOUT_SECONDS);
				var request = new HttpRequestMessage(HttpMethod.Post, settings.OAuthURL);
				request.Content = new StringContent(body, Encoding.UTF8, FORM_CONTENT_TYPE);
				request.Headers.Authorization = new AuthenticationHeaderValue("OAuth",
					GetAuthorizationParameters("POST", settings.OAuthURL, body, settings.ConsumerKey, settings.ConsumerSecret, null, null));
				var response = await client.SendAsync(request);
				if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToJalnevel - credentials refused (" + response.StatusCode.ToString() + ")");
					return new OauthResponse(null, OauthResponsStatus.Ok);
				}
				if (!response.IsSuccessStatusCode)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToJalnevel - failed (" + response.StatusCode.ToString() + ")");
					return new OauthResponse(null, OauthResponsStatus.Failed);
				}

				LoginAccount account = new LoginAccount();
				account.Email = username;
				foreach (KeyValuePair<string, string> pair in ParseForm(await response.Content.ReadAsStringAsync()))
				{
					if (pair.Key == "oauth_token")
					{
						account.OAuthToken = pair.Value;
					}
					else if (pair.Key == "oauth_token_secret")
					{
						account.OAuthSecret = pair.Value;
					}
				}
				return new OauthResponse(account, OauthResponsStatus.Ok);
			}
			catch (Exception ex) when (ex is TaskCanceledException || ex is HttpRequestException)
			{
				// HttpClient reports its timeout as a cancelled task, and a server it cannot reach
				// as a request exception: either way no answer came in time.
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToJalnevel - timeout or no connection");
				return new OauthResponse(null, OauthResponsStatus.Timeout);
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginToJalnevel - exception =" + ex.Message);
				return new OauthResponse(null, OauthResponsStatus.Failed);
			}
		}

		/// <summary>
		/// Returns a signed HttpWebRequest for the current user; the caller sends it. When
		/// isQueryString is true, parameters is the query that url already ends with, and it is
		/// signed from url. Otherwise parameters is the form body that GetPutorPostResponse writes
		/// to the request.
		/// </summary>
		public static HttpWebRequest GetOAuthRequest(string method, string url, string parameters = "", bool isQueryString = false)
		{
			string formBody = string.Empty;
			if (!isQueryString && !string.IsNullOrEmpty(parameters))
			{
				// GetPutorPostResponse percent-encodes every & and + of the body before sending it,
				// so the body is signed as the server receives it.
				formBody = parameters.Replace("&", "%26").Replace("+", "%2B");
			}
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.Headers[HttpRequestHeader.Authorization] = "OAuth " + GetUserAuthorizationParameters(method, url, formBody);
			return request;
		}

		public static Task<HttpResponseMessage> HttpClientOauthRequest(string method, string url, string parameters, bool isQueryString)
		{
			return HttpClientOauthRequest(new HttpMethod(method), url, parameters, isQueryString, null);
		}

		/// <summary>
		/// Sends a request signed for the current user and returns the answer whatever its status.
		/// When isQueryString is true, body is the query that url already ends with; otherwise a
		/// non-empty body is sent form-encoded. lastModified, when set, is sent as
		/// If-Modified-Since.
		/// </summary>
		public static async Task<HttpResponseMessage> HttpClientOauthRequest(HttpMethod method, string url, string body, bool isQueryString, DateTimeOffset? lastModified)
		{
			string formBody = isQueryString ? string.Empty : (body ?? string.Empty);
			var client = new HttpClient();
			client.Timeout = new TimeSpan(0, 0, HTTP_TIMEOUT_SECONDS);
			var request = new HttpRequestMessage(method, url);
			if (!string.IsNullOrEmpty(formBody))
			{
				request.Content = new StringContent(formBody, Encoding.UTF8, FORM_CONTENT_TYPE);
			}
			request.Headers.IfModifiedSince = lastModified;
			request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", GetUserAuthorizationParameters(method.Method, url, formBody));
			return await client.SendAsync(request);
		}

		private static string GetUserAuthorizationParameters(string method, string url, string formBody)
		{
			OAuthSettings settings = Configuration.Instance.GetOAuthSettings() ?? new OAuthSettings();
			LoginAccount user = Configuration.Instance.GetCurrentUser();
			return GetAuthorizationParameters(method, url, formBody, settings.ConsumerKey, settings.ConsumerSecret, user.OAuthToken, user.OAuthSecret);
		}

		/// <summary>
		/// The parameters of the "OAuth" Authorization header, signature included. oauth_token is
		/// left out when there is no token (sign-in).
		/// </summary>
		private static string GetAuthorizationParameters(string method, string url, string formBody, string consumerKey, string consumerSecret, string token, string tokenSecret)
		{
			var oauthParameters = new List<KeyValuePair<string, string>>();
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey ?? string.Empty));
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_nonce", Guid.NewGuid().ToString("N")));
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_signature_method", SIGNATURE_METHOD));
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()));
			if (!string.IsNullOrEmpty(token))
			{
				oauthParameters.Add(new KeyValuePair<string, string>("oauth_token", token));
			}
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));

			string signature = GetSignature(method, url, formBody, oauthParameters, consumerSecret, tokenSecret);
			oauthParameters.Add(new KeyValuePair<string, string>("oauth_signature", signature));
			return string.Join(", ", oauthParameters.Select(p => PercentEncode(p.Key) + "=\"" + PercentEncode(p.Value) + "\""));
		}

		/// <summary>
		/// HMAC-SHA1 signature (RFC 5849 section 3.4.2) of the request, base64 encoded. The key is
		/// the encoded consumer secret and token secret joined by &amp;; either may be empty.
		/// </summary>
		internal static string GetSignature(string method, string url, string formBody, IEnumerable<KeyValuePair<string, string>> oauthParameters, string consumerSecret, string tokenSecret)
		{
			string key = PercentEncode(consumerSecret) + "&" + PercentEncode(tokenSecret);
			using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
			{
				byte[] hash = hmac.ComputeHash(Encoding.ASCII.GetBytes(GetSignatureBase(method, url, formBody, oauthParameters)));
				return Convert.ToBase64String(hash);
			}
		}

		/// <summary>
		/// Signature base string (RFC 5849 section 3.4.1): the method, the base URI without query,
		/// and the sorted, encoded parameters from the query of url, the form body and the oauth
		/// parameters.
		/// </summary>
		internal static string GetSignatureBase(string method, string url, string formBody, IEnumerable<KeyValuePair<string, string>> oauthParameters)
		{
			string query = string.Empty;
			int queryStart = url.IndexOf('?');
			if (queryStart >= 0)
			{
				query = url.Substring(queryStart + 1);
				int fragmentStart = query.IndexOf('#');
				if (fragmentStart >= 0)
				{
					query = query.Substring(0, fragmentStart);
				}
			}
			Uri uri = new Uri(url);
			string baseUri = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port) + uri.AbsolutePath;

			var parameters = ParseForm(query).Concat(ParseForm(formBody)).Concat(oauthParameters)
				.Select(p => new KeyValuePair<string, string>(PercentEncode(p.Key), PercentEncode(p.Value)))
				.OrderBy(p => p.Key, StringComparer.Ordinal)
				.ThenBy(p => p.Value, StringComparer.Ordinal);
			string normalized = string.Join("&", parameters.Select(p => p.Key + "=" + p.Value));

			return method.ToUpperInvariant() + "&" + PercentEncode(baseUri) + "&" + PercentEncode(normalized);
		}

		/// <summary>
		/// Splits application/x-www-form-urlencoded text into decoded name/value pairs. A name
		/// without "=" has an empty value.
		/// </summary>
		private static List<KeyValuePair<string, string>> ParseForm(string text)
		{
			var pairs = new List<KeyValuePair<string, string>>();
			if (string.IsNullOrEmpty(text))
			{
				return pairs;
			}
			foreach (string part in text.Split('&'))
			{
				if (part.Length == 0)
				{
					continue;
				}
				int equals = part.IndexOf('=');
				string name = equals < 0 ? part : part.Substring(0, equals);
				string value = equals < 0 ? string.Empty : part.Substring(equals + 1);
				pairs.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(name), WebUtility.UrlDecode(value)));
			}
			return pairs;
		}

		/// <summary>
		/// RFC 5849 section 3.6 encoding: UTF-8 bytes, every byte but ALPHA, DIGIT, "-", ".", "_"
		/// and "~" as %XX with upper-case hex. Null encodes as empty.
		/// </summary>
		private static string PercentEncode(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}
			var encoded = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(value))
			{
				if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~')
				{
					encoded.Append((char)b);
				}
				else
				{
					encoded.Append('%').Append(b.ToString("X2"));
				}
			}
			return encoded.ToString();
		}
	}
}
