using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.OAuth;

namespace Jalnevel.InstallerToolkit
{
	public class EnlightenAPI
	{

        private const string ACTIVATION_SUFFIX = "/api/v2/activations";
        /// <summary>
        /// The %d and %{system_id} markers are literal text that callers swap with string.Replace,
        /// not format specifiers.
        /// </summary>
        private const string ACTIVATION_USER_SUFFIX = "/api/v2/activations/%d/users";
        private const string ARRAYS_SUFFIX_FORMAT = "/api/v2/systems/%d/arrays";
        private const string ENVOYS_SUFFIX_FORMAT = "/api/v2/systems/%d/envoys";
        private const string NSR_SUFFIX_FORMAT = "/api/v2/systems/%d/nsr";
        private const string NSRS_SUFFIX_FORMAT = "/api/v3/systems/%d/nsrs";
        private const string USERS_FORMAT = "/api/v2/users";
        private const string USERS_SELF_FORMAT = "/api/v2/users/self";
        private const string PROFILES_SUFFIX = "/api/v2/grid_profiles/package";
        private const string ACB_ARRAYS_SUFFIX_FORMAT = "/api/v2/systems/%d/battery_arrays";
        private const string REPLACE_ENVOY_SUFFIX_FORMAT = "/api/v2/envoy_replacements";
        private const string REPLACE_DEVICE_SUFFIX_FORMAT = "/api/v2/systems/%{system_id}/device_replacements";
        private const string VERIFIED_INVERTER_SUFFIX = "verified_inverters";
        private const string EXPECTED_INVERTER_SUFFIX = "expected_inverters";

        private const string API_V2_COMM_ENVOY_SUFFIX_FORMAT = "/api/v2/commissioning/envoys/";
        private const string API_V2_COMM_UPDATE_NONVOYS_SUFFIX_FORMAT = "/api/v2/commissioning/nonvoys";

		private const string VIDEO_TOP_MANIFEST_FILENAME = "videoTopManifest.xml";
        /// <summary>
        /// Seconds of remaining token lifetime below which a new token is requested; 1800 s is 30
        /// minutes.
        /// </summary>
        private const int OAUTH2_MINIMUM_TOKEN_EXPIRY_TIME_IN_SECONDS = 1800;

        public class ProfileData
        {
            public List<string> ids { get; set; }

            //Construct the Data object for the Id's
            public ProfileData()
            {
            }
        }

        #region Shared Helpers

        /// <summary>
        /// Sends a form-encoded PUT or POST through an already signed HttpWebRequest and never
        /// throws. Failures come back as success false. When the server answered with an error,
        /// content holds its error body; otherwise content is empty.
        /// </summary>
        public static async Task<SendResult> GetPutorPostResponse(HttpWebRequest request, string bodyData, int timeout)
        {
            SendResult sendResult = new SendResult();
            sendResult.success = true;
            sendResult.content = String.Empty;
            try
            {
                request.Accept = "application/x-www-form-urlencoded";
                request.ContentType = "application/x-www-form-urlencoded";

                // Every & and + in the body is percent-encoded before sending. A body is therefore
                // sent as one value, and + arrives as a literal plus instead of a space. Callers
                // must not pre-encode these two characters.
                bodyData = bodyData.Replace("&", "%26");
                bodyData = bodyData.Replace("+", "%2B");
                
                // ContentLength must be the UTF-8 byte count, not the string length. For example,
                // "é" is one char but two bytes.
                var data = System.Text.Encoding.UTF8.GetBytes(bodyData);

                request.ContentLength = data.Length;
                // Timeout is in milliseconds and covers the synchronous stream write.
                request.Timeout = timeout;
                // The body must be fully written before the response is requested, or the request
                // is sent incomplete.
                request.GetRequestStream().Write(data, 0, data.Length);
                using (var resp = await request.GetResponseAsync())
                {
                    using (var dataStream = new StreamReader(resp.GetResponseStream()))
                    {
                        sendResult.content = dataStream.ReadToEnd();
                    }
                }
            }
            catch (WebException Wex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetPutorPostResponse web Exception ex : " + Wex.Message);
                sendResult.success = false;
                // A WebException from a 4xx/5xx still carries the server's response, so its body
                // is read for the caller. A timeout or DNS failure has no response and leaves
                // content empty.
                if (Wex.Response != null)
                {
                    using (var responseStream = (HttpWebResponse)Wex.Response)
                    using (var reader = new StreamReader(responseStream.GetResponseStream()))
                    {
                        sendResult.content = reader.ReadToEnd();
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "error message::" + sendResult.content);
                    }
                }
            }
#if MONOANDROID
            catch (Java.Lang.Exception cto)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetPutorPostResponse Exception ex: " + cto.Message);
                sendResult.success = false;
            }
#endif
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetPutorPostResponse Exception ex: " + ex.Message);
                sendResult.success = false;
            }
            return sendResult;
        }

		public static async Task<SendResult> GetPutorPostResponse(HttpWebRequest request, string bodyData)
        {
            // The default timeout is 10000 ms. SendEnlightenArray passes a longer one.
            return await GetPutorPostResponse(request, bodyData, 10000);
        }

        #endregion
		
        /// <summary>
        /// Quick reachability check: true only when the API base URL answers 200 within about 3
        /// seconds. Any exception, non-200 or slow answer gives false.
        /// </summary>
        public static async Task<Boolean> EnlightenIsAvailable()
        {
            try
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Start waiting for connectivity " + DateTime.UtcNow);

                var request = WebRequest.Create(Configuration.Instance.GetEnlightenAPIUrl());
                int timeOutMillis = 3000;
                request.Timeout = timeOutMillis;

                var requestTask = request.GetResponseAsync();
                // HttpWebRequest.Timeout does not apply to GetResponseAsync, so the 3000 ms limit
                // is enforced by racing the request against a delay. On timeout the request is
                // left running and false is returned.
                var completed = await Task.WhenAny(requestTask, Task.Delay(timeOutMillis));
                if (completed == requestTask)
                {
                    var resp = (await requestTask) as HttpWebResponse;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Enlighten Available");
                    HttpStatusCode status = resp.StatusCode;
                    resp.Close();
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Done waiting for connectivity " + DateTime.UtcNow);
                    // Redirects or other 2xx codes that end in a non-200 status count as
                    // unavailable.
                    return (status == (HttpStatusCode.OK)); 
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Enlighten not Available - " + ex.ToString());
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Done waiting for connectivity " + DateTime.UtcNow);
                return false;
            }
        }

        /// <summary>
        /// Fetches one page of in-progress systems, up to 200. next is the paging cursor from the
        /// previous page and is appended as given. Empty or null means the first page.
        /// </summary>
        public static async Task<EnlightenSystems> GetAllEnlightenSystems(string next) 
		{
            string requestType = "GET";
            string queryString = "stage=in_progress&limit=200";
            
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACTIVATION_SUFFIX;

            if (!String.IsNullOrEmpty(next))
            {
                queryString += "&next=" + next;
            }

            requestURL += "?" + queryString;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAllEnlightenSystems({0}) - url={1}", requestType, requestURL);

			var response = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.HttpClientOauthRequest(requestType, requestURL, queryString, true);

			// A non-success status returns null rather than throwing. An unparsable body also
			// yields null through EnlightenSystemsFromJson, unless both shapes fail there.
			if (response.IsSuccessStatusCode) {
				var jsonContent = await response.Content.ReadAsStringAsync();
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetAllEnlightenSystems - response=" + jsonContent);
				return EnlightenSystemsFromJson(jsonContent);
			}
			else {
				return null;
			}
		}

        public static async Task<String> GetAllEnlightenSystemsFilteredByName(string filter, bool activeSystems, string next)
        {
            return await GetAllEnlightenSystemsFiltered(filter, "system_name", activeSystems, next);
        }

        public static async Task<String> GetAllEnlightenSystemsFilteredByReferenceId(string filter, bool activeSystems, string next)
        {
            return await GetAllEnlightenSystemsFiltered(filter, "reference", activeSystems, next);
        }

        /// <summary>
        /// Searches systems by one field and returns the raw response body, including error bodies
        /// on non-success. limit defaults to 100. An explicit null sends "limit=" with no value.
        /// </summary>
        public static async Task<String> GetAllEnlightenSystemsFiltered(string filter, string quearyType, bool activeSystems, string next, int? limit = 100)
        {
            string requestType = "GET";
            string queryString = "expand=owner,host&limit=" + limit;

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACTIVATION_SUFFIX;

            if (!String.IsNullOrEmpty(next))
            {
                queryString += "&next=" + next;
            }

            // activeSystems false restricts the search to in-progress systems. True applies no
            // stage filter at all.
            if (!activeSystems)
            {
                queryString += "&stage=in_progress";
            }
            string filterQueryStr = queryString;
            // An empty filter searches without the field condition. A non-empty one is
            // URL-encoded, so spaces and & in a name are safe.
            if (!String.IsNullOrEmpty(filter))
            {
                filterQueryStr += "&" + quearyType + "=" + WebUtility.UrlEncode(filter);
            }

            requestURL += "?" + filterQueryStr;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAllEnlightenSystems({0}) - url={1}", requestType, requestURL);

			// The full query string, filter included, is passed along with the URL.
			var response = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.HttpClientOauthRequest(requestType, requestURL, filterQueryStr, true);

			var jsonContent = await response.Content.ReadAsStringAsync();
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetAllEnlightenSystems - response=" + jsonContent);
			return jsonContent;
		}

		/// <summary>
		/// Parses one system. It tries the expanded shape first, then the unexpanded one converted
		/// to the same type. It returns null for null or empty input, or when neither shape parses.
		/// </summary>
		public static EnlightenSystem EnlightenSystemFromJson(string jsonContent)
		{
			EnlightenSystem enlightenSystem = null;
			if(!String.IsNullOrEmpty(jsonContent))
			{
				var settings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore,
				};
				try
				{
					enlightenSystem = JsonConvert.DeserializeObject<EnlightenSystem>(jsonContent, settings);
				}
				catch
				{
                    try
                    {
                        EnlightenSystemUnexpanded enlightenSystemUnexpanded = JsonConvert.DeserializeObject<EnlightenSystemUnexpanded>(jsonContent, settings);
                        enlightenSystem = EnlightenSystemUnexpanded.makeEnlightenSystemFromUnexpanded(enlightenSystemUnexpanded);
                    }
                    catch
                    {

                    }
				}
			}
			return enlightenSystem;
		}

        /// <summary>
        /// Same two-shape parsing for a list. An exception from the second, unexpanded parse is not
        /// caught here and reaches the caller.
        /// </summary>
        public static EnlightenSystems EnlightenSystemsFromJson(string jsonContent)
        {
            EnlightenSystems enlightenSystems = null;
            if (!String.IsNullOrEmpty(jsonContent))
            {
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                };
                try
                {
                    enlightenSystems = JsonConvert.DeserializeObject<EnlightenSystems>(jsonContent, settings);
                }
                catch
                {
                    EnlightenUnexpandedSystems enlightenUnexpandedSystems = JsonConvert.DeserializeObject<EnlightenUnexpandedSystems>(jsonContent, settings);
                    enlightenSystems = EnlightenSystemUnexpanded.makeEnlightenSystemsFromUnexpandedSystems(enlightenUnexpandedSystems);
                }
            }
            return enlightenSystems;
        }

		/// <summary>
		/// Fetches one system with owner, owner company and host expanded. A non-2xx status throws
		/// a WebException from GetResponseAsync, because nothing here catches it.
		/// </summary>
		public static async Task<EnlightenSystem> GetEnlightenSystem(int enlightenSystemID) 
		{
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACTIVATION_SUFFIX + "/" + enlightenSystemID.ToString();
            string queryString = "expand=owner,owner.company,host";

            requestURL += "?" + queryString;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenSystem({0}) - url={1}", requestType, requestURL);

			var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, queryString, true).GetResponseAsync();
			string jsonContent = string.Empty;
			using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
			{
				jsonContent = sr.ReadToEnd();
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenSystem - response=" + jsonContent);
			}

			return EnlightenSystemFromJson(jsonContent);
        }
        
		public static async Task<SendResult> SendEnlightenSystem(int enlightenSystemId, string bodyData)
		{

            string requestType = "POST";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACTIVATION_SUFFIX;
            // An id of 0 means a new system, so it is a POST to the collection. Any other id is a
            // PUT to that system.
            if (enlightenSystemId != 0) {
                requestType = "PUT";
                requestURL = requestURL + "/" + enlightenSystemId.ToString();
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenSystem({0}) - url={1}", requestType, requestURL);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenSystem - bodyData=" + bodyData);

			SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

            if (result.success)
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenSystem - response=" + result.content);
			}
			else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendEnlightenSystem - send failure=" + result.content);
            }
			return result;
		}

        public static async Task<SendResult> SendEnlightenCESystem(string enlightenSystemIdCE, string bodyData)
        {

            string requestType = "POST";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + API_V2_COMM_UPDATE_NONVOYS_SUFFIX_FORMAT;
            // An empty or null id creates through POST; otherwise the id is appended and the
            // record is updated with PUT.
            if (!string.IsNullOrEmpty(enlightenSystemIdCE))
            {
                requestURL = requestURL + "/" + enlightenSystemIdCE;
                requestType = "PUT";
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendCESystem({0}) - url={1}", requestType, requestURL);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendCESystem - bodyData=" + bodyData);

            SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

            if (result.success)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendCESystem - response=" + result.content);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendCESystem - send failure=" + result.content);
            }
            return result;
        }

        public static async Task<SendResult> SendEnlightenUser(int enlightenUserId, string bodyData)
        {

            string requestType = "POST";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + USERS_FORMAT;
            if (enlightenUserId != 0) {
                // A non-zero id is still sent as a PUT; it is only logged at high level.
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendEnlightenUser - unexpected update!!!");
                requestType = "PUT";
                requestURL = requestURL + "/" + enlightenUserId.ToString();
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenUser({0}) - url={1}", requestType, requestURL);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenUser - bodyData=" + bodyData);

			SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

            if (result.success)
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenUser - response=" + result.content);
			}
			else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendEnlightenUser - send failure=" + result.content);
            }
			return result;
		}

        public static async Task<SendResult> UpdateEnlightenSystemUser(int enlightenSystemId, int enlightenUserId, string bodyData)
        {
            string requestType = "PUT";
            // The URL is built before the ids are checked. A zero id returns the failure below
            // without any request.
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACTIVATION_USER_SUFFIX.Replace("%d", enlightenSystemId.ToString()) + "/" + enlightenUserId.ToString();

            // Either id being 0 fails early, with a readable message in content for the caller.
            if (enlightenUserId == 0 || enlightenSystemId == 0)
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "UpdateEnlightenSystemUser - bad ID used");
                return new SendResult()
                {
                    success = false,
                    content = "System ID or User ID was invalid."
                };
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UpdateEnlightenSystemUser({0}) - url={1}", requestType, requestURL);
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateEnlightenSystemUser - bodyData=" + bodyData);

            SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

            if (result.success)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateEnlightenSystemUser - response=" + result.content);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "UpdateEnlightenSystemUser - send failure=" + result.content);
            }
            return result;
        }

		/// <summary>
		/// Returns the raw gateway list for a system. Non-2xx statuses surface as a WebException to
		/// the caller.
		/// </summary>
		public static async Task<string> GetEnlightenEnvoys(int enlightenSystemId) 
		{
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ENVOYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString());

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenEnvoys({0}) - url={1}", requestType, requestURL);

			var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL).GetResponseAsync();
			string responseString;
			using(StreamReader sr = new StreamReader(httpResponse.GetResponseStream())) {
				responseString = sr.ReadToEnd();
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenEnvoys - response=" + responseString);
			}
			return responseString;
		}

        /// <summary>
        /// Lists the network relays of a system through the v3 endpoint, with the shared one-retry
        /// token handling. It returns the raw body and status instead of throwing.
        /// </summary>
        public static async Task<SendResult> GetEnlightenNSRSForSystem(int enlightenSystemID)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + NSRS_SUFFIX_FORMAT.Replace("%d", enlightenSystemID.ToString());

            try
            {
                do
                {
                    // A token failure is returned as is, without making the API call. Its
                    // statusCode tells the caller whether the credentials were rejected.
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenNSRSForSystem - url=" + requestURL);

                    // A new HttpClient with its own 30 s timeout is made on each pass, so a retry
                    // picks up the freshly stored access token in its Authorization header.
                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());
                    HttpResponseMessage response = await httpClient.GetAsync(requestURL);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenNsrsForSystem - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenNsrsForSystem - failed ({0})", result.statusCode.ToString());
                        // A 401 or 400 is treated as a token problem. Both stored tokens are
                        // deleted, so the next pass through GetOrRefreshOAuth2TokenIfNeeded does a
                        // full password grant. retryOnce allows exactly one such retry. A second
                        // 400/401 breaks out and returns that response.
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            // The post-increment makes the first failure retry (0 < 1) and the
                            // second stop (1 < 1 is false).
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    // Every other outcome, success or a non-auth failure, leaves the loop after
                    // one attempt.
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenNsrForSystem - exception =" + ex.Message);
                // On an exception this method returns a fresh result with null content and status
                // 500. The other loops keep whatever content the last attempt left in result.
                result = new SendResult();
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }

            return result;
        }

        /// <summary>
        /// Creates or updates one relay, keyed by its serial number in the URL.
        /// </summary>
        public static async Task<SendResult> SendEnlightenNSRUpdate(int enlightenSystemId, JalnevelNsr nsr)
        {
            // A relay without a part number is sent with the configured default.
            string partNumber = (nsr.PartNumber ?? Configuration.Instance.DEFAULT_NSR_PN);
            int provEid = 0;
            // prov_envoy_id stays 0 when the relay has no local gateway id or the gateway is not
            // in the local database. Otherwise it is the gateway's cloud id, not its local id.
            if (nsr.EnvoyId != 0)
            {
                JalnevelEnvoy e = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(nsr.EnvoyId);
                if (e != null)
                {
                    provEid = e.EnlightenEnvoyId;
                }
            }
            // The braces are doubled because String.Format treats single braces as placeholders.
            // prov_envoy_id is written unquoted as a JSON number.
            string bodyData = String.Format("{{\"serial_num\": \"{0}\", \"part_num\": \"{1}\", \"prov_envoy_id\": {2}}}", nsr.SerialNumber, partNumber, provEid);

            int retryOnce = 0;

            SendResult result = new SendResult();

            // skip_in_use=true is sent on every relay update.
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + NSRS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + nsr.SerialNumber + "?skip_in_use=true";
            string requestType = "PUT";

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenNsrArray({0}) - url={1}", requestType, requestURL);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenNsrArray - request=" + bodyData);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());

                    StringContent content = new StringContent(bodyData, System.Text.Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await httpClient.PutAsync(requestURL, content);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenNsrArray - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenNsrArray - failed ({0})={1}", result.statusCode.ToString(), result.content);
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenNsrArray - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }
            return result;

        }

        /// <summary>
        /// Deletes a relay by serial number, with the same one-retry token handling as the other
        /// Bearer calls.
        /// </summary>
        public static async Task<SendResult> DeleteEnlightenNsr(int enlightenSystemId, JalnevelNsr nsr)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + NSRS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + nsr.SerialNumber;

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DeleteEnlightenNsrArray(DELETE) - url=" + requestURL);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());

                    HttpResponseMessage response = await httpClient.DeleteAsync(requestURL);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenNsrArray - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenNsrArray - failed ({0})", result.statusCode.ToString());
                        // content can be an empty string here but is never null after a completed
                        // read, so ToString does not throw.
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenNsrArray - content ({0})", result.content.ToString());
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenNsrArray - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }
            return result;
        }

        /// <summary>
        /// Returns the raw expected-inverter list for one gateway of a system. Errors throw as in
        /// GetEnlightenEnvoys.
        /// </summary>
        public static async Task<string> GetEnlightenExpectedInverters(int enlightenSystemId, int envoyId)
        {
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ENVOYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + envoyId.ToString() + "/" + EXPECTED_INVERTER_SUFFIX;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenExpectedInverters({0}) - url={1}", requestType, requestURL);

            var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL).GetResponseAsync();
            string responseString;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenExpectedInverters - response=" + responseString);
            }
            return responseString;
        }

        public static async Task<string> GetEnlightenArraysForSystem(int enlightenSystemID)
        {
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemID.ToString());

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenArraysForSystem({0}) - url={1}", requestType, requestURL);

            var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL).GetResponseAsync();
            string responseString;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenArraysForSystem - response=" + responseString);
            }
            return responseString;
        }

        /// <summary>
        /// Returns one array by id as raw text; errors throw from GetResponseAsync.
        /// </summary>
        public static async Task<string> GetEnlightenArray(int enlightenSystemId, int arrayId)
        {
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + arrayId.ToString();

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenArrayModules({0}) - url={1}", requestType, requestURL);

            var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL).GetResponseAsync();
            string responseString;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenArrayModules - response=" + responseString);
            }
            return responseString;
        }

        public static async Task<SendResult> SendEnlightenArray(int enlightenSystemId, int enlightenArrayId, String bodyData)
        {
            String requestType = "POST";
            String requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString());
            // A zero array id creates a new array with POST; a non-zero id replaces that array
            // with PUT.
            if (enlightenArrayId != 0)
            {
                requestType = "PUT";
                requestURL += "/" + enlightenArrayId;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendArrayForSystem({0}) - url={1}", requestType, requestURL);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendArrayForSystem - bodyData=" + bodyData);

            // use the long timeout here
            SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData, 100000);
            
            if (result.success)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendArrayForSystem - response=" + result.content);
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendArrayForSystem - send error=" + result.content);
            }
            return result;
        }

        /// <summary>
        /// Returns the raw delete response. A failed delete throws a WebException instead of
        /// returning a status.
        /// </summary>
        public static async Task<string> DeleteEnlightenArray(int enlightenSystemId, int enlightenArrayId)
        {
            string jsonContent = string.Empty;
            string requestType = "DELETE";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + enlightenArrayId;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DeleteEnlightenArray({0}) - url={1}", requestType, requestURL);

            var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL).GetResponseAsync();
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                jsonContent = sr.ReadToEnd();
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenArray - response=" + jsonContent);
            }
            return jsonContent;
        }


        #region Replace Envoy Support

        /// <summary>
        /// Asks the service to move a system from an old gateway serial to a new one. It uses the
        /// shared one-retry token handling and returns the status and body.
        /// </summary>
        public static async Task<SendResult> EnlightenReplaceEnvoy(string oldEnvoySerialNum, string newEnvoySerialNum)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + REPLACE_ENVOY_SUFFIX_FORMAT;
            string requestType = "POST";

            EnlightenReplaceEnvoyRequest bodyData = new EnlightenReplaceEnvoyRequest();
            bodyData.old_serial_num = oldEnvoySerialNum;
            bodyData.new_serial_num = newEnvoySerialNum;

            string requestData = JsonConvert.SerializeObject(bodyData);
            
            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnlightenReplaceEnvoy({0}) - url={1}", requestType, requestURL);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnlightenReplaceEnvoy - request=" + requestData);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());

                    StringContent content = new StringContent(requestData, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

                    HttpResponseMessage response = await httpClient.PostAsync(requestURL, content);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceEnvoy - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceEnvoy - failed({0})={1}", result.statusCode.ToString(), result.content);
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceEnvoy - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }
            return result;
        }

        #endregion
        #region Replace Device Support

        /// <summary>
        /// Replaces one device by serial number within a system, with the same retry rules as the
        /// gateway replacement.
        /// </summary>
        public static async Task<SendResult> EnlightenReplaceDevice(int systemId, string oldSerialNum, string newSerialNum)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + REPLACE_DEVICE_SUFFIX_FORMAT;
            // The system id fills the named placeholder in the path, which is not a %d format like
            // the other paths.
            requestURL = requestURL.Replace("%{system_id}", systemId.ToString());
            string requestType = "POST";

            EnlightenReplaceDeviceRequest bodyData = new EnlightenReplaceDeviceRequest();
            bodyData.new_serial_num = newSerialNum;
            bodyData.old_serial_num = oldSerialNum;

            string requestData = JsonConvert.SerializeObject(bodyData);

            try
            {
                do
                {
					result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
					if(!result.success) {
						return result;
					}
						
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnlightenReplaceDevice({0}) - url={1}", requestType, requestURL);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnlightenReplaceDevice - request=" + requestData);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());
                    
                    StringContent content = new StringContent(requestData, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

                    HttpResponseMessage response = await httpClient.PostAsync(requestURL, content);
                    result.content = await response.Content.ReadAsStringAsync();
					result.success = response.IsSuccessStatusCode;
					result.statusCode = response.StatusCode;

					if (result.success)
					{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceDevice - response({0})={1}", result.statusCode.ToString(), result.content);
					}
					else
					{
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceDevice - failed({0})={1}", result.statusCode.ToString(), result.content);
						if(result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest) {
							Configuration.Instance.DeleteOAuth2AccessToken();
							Configuration.Instance.DeleteOAuth2RefreshToken();
							if(retryOnce++ < 1) {
								continue;
							}
						}
					}
                    break;
                } while(true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "EnlightenReplaceDevice - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }
			return result;
        }

        #endregion

        #region ACB Support

        /// <summary>
        /// Lists battery arrays for a system with Bearer auth. The raw body and status come back in
        /// the result.
        /// </summary>
        public static async Task<SendResult> GetEnlightenAcbArraysForSystem(int enlightenSystemID)
        {

            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACB_ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemID.ToString());

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenAcbArraysForSystem - url=" + requestURL);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());
                    HttpResponseMessage response = await httpClient.GetAsync(requestURL);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArraysForSystem - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArraysForSystem - failed ({0})", result.statusCode.ToString());
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArraysForSystem - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }

            return result;
        }

        public static async Task<SendResult> GetEnlightenAcbArray(int enlightenSystemId, int arrayId)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACB_ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + arrayId.ToString();

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnlightenAcbArray(GET) - url=" + requestURL);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());
                    HttpResponseMessage response = await httpClient.GetAsync(requestURL);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArray - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArray - failed ({0})", result.statusCode.ToString());
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetEnlightenAcbArray - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }

            return result;
        }

        public static async Task<SendResult> SendEnlightenAcbArray(int enlightenSystemId, int enlightenArrayId, string bodyData)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACB_ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString());
            String requestType = "POST";
            // A zero id means create (POST); otherwise the array id is appended and the array is
            // updated with PUT.
            if (enlightenArrayId != 0)
            {
                requestURL += "/" + enlightenArrayId;
                requestType = "PUT";
            }

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenAcbArray({0}) - url={1}", requestType, requestURL);
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenAcbArray - request=" + bodyData);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());

                    StringContent content = new StringContent(bodyData, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

                    HttpResponseMessage response;
                    // The verb follows the same zero test as the URL, so a POST never goes to an
                    // id URL.
                    if (enlightenArrayId == 0)
                    {
                        response = await httpClient.PostAsync(requestURL, content);
                    }
                    else
                    {
                        response = await httpClient.PutAsync(requestURL, content);
                    }

                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenAcbArray - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenAcbArray - failed ({0})", result.statusCode.ToString());
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenAcbArray - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }
            return result;
        }

        /// <summary>
        /// Deletes one battery array; the outcome is in success and statusCode, not an exception.
        /// </summary>
        public static async Task<SendResult> DeleteEnlightenAcbArray(int enlightenSystemId, int enlightenArrayId)
        {
            int retryOnce = 0;

            SendResult result = new SendResult();

            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ACB_ARRAYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + enlightenArrayId;

            try
            {
                do
                {
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    if (!result.success)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DeleteEnlightenAcbArray(DELETE) - url=" + requestURL);

                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30); //30 seconds
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken());

                    HttpResponseMessage response = await httpClient.DeleteAsync(requestURL);
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenAcbArray - response({0})={1}", result.statusCode.ToString(), result.content);
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenAcbArray - failed ({0})", result.statusCode.ToString());
                        if (result.statusCode == HttpStatusCode.Unauthorized || result.statusCode == HttpStatusCode.BadRequest)
                        {
                            Configuration.Instance.DeleteOAuth2AccessToken();
                            Configuration.Instance.DeleteOAuth2RefreshToken();
                            if (retryOnce++ < 1)
                            {
                                continue;
                            }
                        }
                    }
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "DeleteEnlightenAcbArray - exception =" + ex.Message);
                result.success = false;
                result.statusCode = HttpStatusCode.InternalServerError;
            }

            return result;
        }
        #endregion

        #region Vereified/Updated Inverters
        /// <summary>
        /// Replaces a gateway's verified inverter list with PUT. The body goes through the shared
        /// form sender, so &amp; and + in it are encoded.
        /// </summary>
        public static async Task<SendResult> SendEnlightenVerifiedInverters(int enlightenSystemId, int envoyId, String bodyData)
        {
            String requestType = "PUT";
            String requestURL = Configuration.Instance.GetEnlightenAPIUrl() + ENVOYS_SUFFIX_FORMAT.Replace("%d", enlightenSystemId.ToString()) + "/" + envoyId.ToString() + "/" + VERIFIED_INVERTER_SUFFIX;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendEnlightenVerifiedInverters({0}) - url={1}", requestType, requestURL);

            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenVerifiedInverters - bodyData=" + bodyData);

			SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

			if (result.success)
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendEnlightenVerifiedInverters - response=" + result.content);
			}
			else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendEnlightenVerifiedInverters - send failure=" + result.content);
            }
			return result;
        }

        #endregion

        #region NSR Support

        /// <summary>
        /// Looks up a gateway being commissioned by its serial number, which is appended to the
        /// path as given. It waits at most 10000 ms and throws on non-2xx statuses.
        /// </summary>
        public static async Task<string> GetIfCommissioningEnvoy(string serialNumber)
        {
            string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + API_V2_COMM_ENVOY_SUFFIX_FORMAT + serialNumber;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetIfCommissioningEnvoy({0}) - url={1}", requestType, requestURL);

            var httpRequest = Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL);
            httpRequest.Timeout = 10000;

            var httpResponse = await httpRequest.GetResponseAsync();
            string responseString;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                responseString = sr.ReadToEnd();
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetIfCommissioningEnvoy - response=" + responseString);
            }
            return responseString;
        }
        #endregion

		/// <summary>
		/// Returns the signed-in user's record with company expanded. An empty body is logged as a
		/// login failure but still returned as an empty string.
		/// </summary>
		public static async Task<string> GetSelfUserInfo()
		{
			string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + USERS_SELF_FORMAT;
            string queryString = "expand=company";

            requestURL += "?" + queryString;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetSelfUserInfo({0}) - url={1}", requestType, requestURL);

			var httpResponse = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, queryString, true).GetResponseAsync();
			string responseString= string.Empty;
			using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
			{
				responseString = sr.ReadToEnd();
			}

            if(String.IsNullOrEmpty(responseString)) { 
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetSelfUserInfo - login failure");
            }
            else
            {
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetSelfUserInfo - response=" + responseString);
            }
            return responseString;
		}

        /// <summary>
        /// A user id of 0 returns null without a request. Otherwise the raw body is returned
        /// whatever the status.
        /// </summary>
        public static async Task<string> GetUserInfo(int enlightenUserId)
        {
            if(enlightenUserId == 0) { 
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "GetUserInfo bad user ID attempted.");
                return null;
            }
			string requestType = "GET";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + USERS_FORMAT + "/" + enlightenUserId.ToString();
            string queryString = "expand=company";

            // queryString is a constant here, so the check always passes.
            if (!String.IsNullOrEmpty(queryString))
            {
                requestURL += "?" + queryString;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetUserInfo({0}) - url={1}", requestType, requestURL);

			var response = await Jalnevel.InstallerToolkit.OAuth.OAuthRequest.HttpClientOauthRequest(requestType, requestURL, queryString, true);

			var jsonContent = await response.Content.ReadAsStringAsync();
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetUserInfo - response=" + jsonContent);
            
			return jsonContent;

		}

		public static async Task<SendResult> SendUserInfo(int enlightenUserId, string bodyData)
        {
            string requestType = "POST";
            string requestURL = Configuration.Instance.GetEnlightenAPIUrl() + USERS_FORMAT;
            // A zero id creates a user with POST; any other id updates that user with PUT.
            if (enlightenUserId != 0) {
                requestType = "PUT";
                requestURL = requestURL + "/" + enlightenUserId.ToString();
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SendUserInfo({0}) - url={1}", requestType, requestURL);
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendUserInfo - bodyData=" + bodyData);

			SendResult result = await GetPutorPostResponse(Jalnevel.InstallerToolkit.OAuth.OAuthRequest.GetOAuthRequest(requestType, requestURL, bodyData), bodyData);

            if (result.success)
			{
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SendUserInfo - response=" + result.content);
			}
			else
            {
                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "SendUserInfo - send failure=" + result.content);
            }
            return result;
		}

		/// <summary>
		/// Downloads the version manifest without OAuth. It returns null when the download fails,
		/// the body is empty, or the JSON does not parse.
		/// </summary>
		public static async Task<AppVersionInfo> GetAppVersionInfo()
		{
			AppVersionInfo allAppVersionInfo = null;
			string jsonContent = null;
			try {
				string requestURL = (Configuration.Instance.GetAppVersionInfoUrl() + "/" + Configuration.Instance.VersionManifestFilename());
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAppVersionInfo - url=" + requestURL);
                var request = WebRequest.Create(requestURL);
                request.Timeout = 10000;
                var asyncResponse = await request.GetResponseAsync();
                var httpResponse = asyncResponse as HttpWebResponse;
				using(var dataStream = new StreamReader(httpResponse.GetResponseStream())) {
					jsonContent = dataStream.ReadToEnd();
					DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetAppVersionInfo - response=" + jsonContent);
				}
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAppVersionInfo failure - " + ex.ToString());
			}

			if(!string.IsNullOrEmpty(jsonContent))
			{
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                };
                try
                {
					allAppVersionInfo = JsonConvert.DeserializeObject<AppVersionInfo>(jsonContent, settings);
                }
                catch (Exception ex)
                {
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAppVersionInfo failed to convert json to class - " + ex.ToString());
				}
			}
			return allAppVersionInfo;
		}

		/// <summary>
		/// Downloads the gateway help manifest without OAuth. success is true and content is set
		/// only for a 200. Other statuses and exceptions leave content null. Without a response the
		/// status stays 500.
		/// </summary>
		public static async Task<SendResult> GetEnvoyHelpManifest()
		{
			SendResult getHelpManifestResult = new SendResult();
			getHelpManifestResult.success = false;
			getHelpManifestResult.statusCode = HttpStatusCode.InternalServerError;
			getHelpManifestResult.content = null;
			try {
				string requestURL = (Configuration.Instance.GetEnvoyHelpManifestUrl() + "/" + Configuration.Instance.EnvoyHelpManifestFilename());
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyHelpManifest - url=" + requestURL);
				var request = WebRequest.Create(requestURL);
                request.Timeout = 10000;
				var gResponse = await request.GetResponseAsync();
                var httpResponse = gResponse as HttpWebResponse;
				getHelpManifestResult.statusCode = httpResponse.StatusCode;
				getHelpManifestResult.success = (getHelpManifestResult.statusCode == HttpStatusCode.OK);
				if(getHelpManifestResult.success) {
					using(var dataStream = new StreamReader(httpResponse.GetResponseStream()))	{
						getHelpManifestResult.content = dataStream.ReadToEnd();
					}
				}
            }
#if MONOANDROID
            catch (Java.Lang.Exception cto)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyHelpManifest Exception ex: " + cto.Message);
                getHelpManifestResult.success = false;
            }
#endif
            catch (Exception ex)
            {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetEnvoyHelpManifest Exception ex: " + ex.Message);
				getHelpManifestResult.success = false;
			}
			return getHelpManifestResult;
		}
        
		/// <summary>
		/// Builds baseUrl/[subdir/]videoTopManifest.xml and deserializes it as XML. Any failure,
		/// including bad XML, returns null.
		/// </summary>
		public static async Task<VideoTopManifest> GetVideoTopManifest()
		{
			VideoTopManifest videoTopManifest = null;
			try {
                string requestURL = Configuration.Instance.GetVideoHelpManifestUrl() + "/";

                // The subdirectory is optional. When it is empty the file is read straight from
                // the base URL.
                if(!String.IsNullOrEmpty(Configuration.Instance.VideoAwsSubdirName()))
                {
                    requestURL += Configuration.Instance.VideoAwsSubdirName() + "/";
                }

                requestURL += VIDEO_TOP_MANIFEST_FILENAME;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoTopManifest - url=" + requestURL);
				var request = WebRequest.Create(requestURL);
                request.Timeout = 10000;
				var gResponse = await request.GetResponseAsync();
                var httpResponse = gResponse as HttpWebResponse;

				using(var dataStream = new StreamReader(httpResponse.GetResponseStream()))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(VideoTopManifest));
					videoTopManifest = (VideoTopManifest)serializer.Deserialize(dataStream);
				}
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoTopManifest failure - " + ex.ToString());
				videoTopManifest = null;
			}
			return videoTopManifest;
		}

        /// <summary>
        /// Reads the bucket listing at the base video URL as an S3-style ListBucketResult; null on
        /// any failure.
        /// </summary>
        public static async Task<ListBucketResult> GetVideoFolderContents()
        {
            ListBucketResult folderResult = null;
            try
            {
                string requestURL = Configuration.Instance.GetVideoHelpManifestUrl();

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoFolderContents - url=" + requestURL);
                var request = WebRequest.Create(requestURL);
                request.Timeout = 10000;
                var gResponse = await request.GetResponseAsync();
                var httpResponse = gResponse as HttpWebResponse;

                using (var dataStream = new StreamReader(httpResponse.GetResponseStream()))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ListBucketResult));
                    folderResult = (ListBucketResult)serializer.Deserialize(dataStream);
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoFolderContents failure - " + ex.ToString());
                folderResult = null;
            }
            return folderResult;
        }

        /// <summary>
        /// filePath is relative to the video base URL and is appended after a single slash; null on
        /// any failure.
        /// </summary>
        public static async Task<VideoManifestFile> GetVideoManifestFileFromServer(string filePath)
        {
            VideoManifestFile videoTopManifest = null;
            try
            {
                string requestURL = Configuration.Instance.GetVideoHelpManifestUrl() + "/" + filePath;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoManifestFileFromServer - url=" + requestURL);
                var request = WebRequest.Create(requestURL);
                request.Timeout = 10000;
                var gResponse = await request.GetResponseAsync();
                var httpResponse = gResponse as HttpWebResponse;

                using (var dataStream = new StreamReader(httpResponse.GetResponseStream()))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(VideoManifestFile));
                    videoTopManifest = (VideoManifestFile)serializer.Deserialize(dataStream);
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetVideoManifestFileFromServer failure - " + ex.ToString());
                videoTopManifest = null;
            }
            return videoTopManifest;
        }

        #region OAuth 2.0 Related


        /// <summary>
        /// Makes sure a usable access token is in configuration before a Bearer request. It tries a
        /// refresh-token grant first, then falls back to a password grant with the stored login. On
        /// success, content holds the raw token JSON, and it has already been saved.
        /// </summary>
        public static async Task<SendResult> GetOrRefreshOAuth2TokenIfNeeded()
		{
			SendResult result = new SendResult();
			if (NeedNewOAuth2Token()) {
				if(!string.IsNullOrEmpty(Configuration.Instance.GetOAuth2RefreshToken())) {
					//refresh
					result = await RefreshOAuth2Token(Configuration.Instance.GetOAuth2RefreshToken());
					if(!result.success) {
                        // The stored refresh token is cleared only when the server rejects it with
                        // 400 or 401. A transport failure from RefreshOAuth2Token leaves
                        // statusCode at its default, so the refresh token is kept for a later
                        // attempt. The password grant is still tried.
                        if (result.statusCode == HttpStatusCode.BadRequest || result.statusCode == HttpStatusCode.Unauthorized)
                        {
							Configuration.Instance.SetOAuth2RefreshToken(string.Empty); //this might have been revoked
						}
						// This falls back to the password grant even when the refresh failed for a
						// network reason. The returned result then reflects the password grant,
						// not the refresh.
						result = await GetOAuth2Token(Configuration.Instance.GetLoginUserName(), Configuration.Instance.GetLoginPassword());
					}
				}
				else {
					//new token
					result = await GetOAuth2Token(Configuration.Instance.GetLoginUserName(), Configuration.Instance.GetLoginPassword());
				}
				if (result.success) {
					// A 2xx response whose body lacks the required token fields is turned into a
					// failure here. This keeps a half-valid token from being stored.
					if(ProcessAuth2TokenDataString(result.content, true)) {
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2TokenIfNeeded: Successfully processed token");
                        return result;
                    }
					else {
						DebugWrite.WriteLine(DBG_LEVEL.HIGH, "GetOAuth2TokenIfNeeded: Failed to process access token response: " + result?.ToString());
						result.success = false;
						return result;
					}
				}
				else {
					// Only a 400 or 401 from the token endpoint logs the user out. Timeouts and
					// server errors return failure but keep the session.
					if(result.statusCode == HttpStatusCode.BadRequest || result.statusCode == HttpStatusCode.Unauthorized)
					{
						Configuration.Instance.Logout();
					}
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2TokenIfNeeded: failed to get OAuth2 Token! (" + result.statusCode + ")");
                    return result;
				}
			}
			else {
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2TokenIfNeeded: Not needed");
                // When no token is needed, the result carries no content or status code; callers
                // look only at success.
                result.success = true;
                return result;
			}
		}

        public static bool NeedNewOAuth2Token()
		{
			// A missing access token or a missing refresh token both count as needing a new token.
			// This is also how the retry loops force a fresh password grant after they delete both
			// tokens.
			if(string.IsNullOrEmpty(Configuration.Instance.GetOAuth2AccessToken()) || string.IsNullOrEmpty(Configuration.Instance.GetOAuth2RefreshToken()))
			{
				return true;
			}

			// The local clock is used here and when the expiry is stored, so the two stay
			// comparable.
			DateTime currentTime = DateTime.Now;
			// An expiry at or before the current time always forces a new token, whatever the
			// margin.
			if (DateTime.Compare(currentTime, Configuration.Instance.GetOAuth2AccessTokenExpiry()) >= 0) { 
				return true;
			}
            // Both times are cut down to whole seconds before subtracting, so the margin test
            // works in seconds and drops any fractions.
            long tokenExpiry = Configuration.Instance.GetOAuth2AccessTokenExpiry().Ticks / TimeSpan.TicksPerSecond;
            long currentLong = currentTime.Ticks / TimeSpan.TicksPerSecond;
            long timeDeltaInSecond = tokenExpiry - currentLong;

            int minimumTokenRequestTime = OAUTH2_MINIMUM_TOKEN_EXPIRY_TIME_IN_SECONDS;

            var useFastExpiry = Configuration.Instance.GetOAuth2UseFastExpiryClient();
            if (useFastExpiry) {
                // A fast-expiry client narrows the margin to 30 s, so a short-lived token is still
                // used for most of its life instead of being renewed on every call.
                minimumTokenRequestTime = 30;
            }
            // Refresh early rather than at the deadline. With an expiry of 10:40:00 and a current
            // time of 10:15:00 the delta is 1500 s, which is below 1800, so a new token is
            // requested even though 25 minutes remain.
            return timeDeltaInSecond < minimumTokenRequestTime;
        }

        public static bool ProcessAuth2TokenDataString(string tokenData, bool saveResults)
        {
            bool retval = false;
            try
            {
                EnlightenOAuth2AccessToken accessTokenResult = JsonConvert.DeserializeObject<EnlightenOAuth2AccessToken>(tokenData);
                // The token is accepted only if it has an access token, a refresh token and a
                // positive lifetime. Anything else, including unparsable JSON, returns false and
                // leaves stored tokens untouched.
                if (!(String.IsNullOrEmpty(accessTokenResult.access_token) || String.IsNullOrEmpty(accessTokenResult.refresh_token) || accessTokenResult.expires_in <= 0))
                {
                    // With saveResults false this only checks the response; nothing is stored.
                    if(saveResults) {
                        Configuration.Instance.SetOAuth2AccessToken(accessTokenResult.access_token);
                        Configuration.Instance.SetOAuth2RefreshToken(accessTokenResult.refresh_token);
                        DateTime currentTime = DateTime.Now;
                        // One second is taken off the lifetime the server reports. A token with
                        // expires_in 3600 gets a stored expiry of now + 3599 s. With the 1800 s
                        // margin it is then used for about 1799 s before renewal.
                        DateTime tokenExpiry = currentTime.AddSeconds(accessTokenResult.expires_in - 1);
                        Configuration.Instance.SetOAuth2AccessTokenExpiry(tokenExpiry);
                    }
                    retval = true;
                }
            }
            catch
            {
            }
            return retval;
        }

        public static async Task<SendResult> GetOAuth2Token(string username, string password)
        {
            SendResult result = new SendResult();
            result.success = false;
            result.content = null;

            string url = Configuration.Instance.GetOAuth2TokenUrl();

			try {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2Token - url=" + url);
                var client = new HttpClient();
                client.Timeout = new TimeSpan(0, 0, 30); //30 seconds

                string combinedCredentials = string.Format("{0}:{1}", Configuration.Instance.GetOAuth2ClientId(), Configuration.Instance.GetOAuth2Secret());
				string encodedCredentials = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combinedCredentials));
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

				// Username and password are percent-escaped, so characters like & or + in a
				// password do not split or change the form fields.
				var encodedContent = new StringContent("grant_type=password&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
				var response = await client.PostAsync(url, encodedContent);
                // The status is recorded before the success check, so the caller can tell a
                // 400/401 rejection from other failures.
                result.statusCode = response.StatusCode;
				if (response.IsSuccessStatusCode) {
					result.success = true;
					result.content = await response.Content.ReadAsStringAsync();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2Token: Successfully got new token (" + result.statusCode.ToString() + ")");
				}
				else
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetOAuth2Token: Failed to get new token! (" + result.statusCode.ToString() + ")");
				}
			}
			catch (Exception ex) {
				DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetOAuth2Token - exception =" + ex.Message);
				result.success = false;
				// A transport failure is reported as 500. That is not 400/401, so it never
				// triggers a logout in GetOrRefreshOAuth2TokenIfNeeded.
				result.statusCode = HttpStatusCode.InternalServerError;
			}

			return result;
        }

        public static async Task<SendResult> RefreshOAuth2Token(string refreshToken)
        {
            SendResult result = new SendResult();
            result.success = false;
            result.content = null;

            string url = Configuration.Instance.GetOAuth2TokenUrl();

			try {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RefreshOAuth2Token - url=" + url);
				var client = new HttpClient();
                client.Timeout = new TimeSpan(0, 0, 30); //30 seconds

                string combinedCredentials = string.Format("{0}:{1}", Configuration.Instance.GetOAuth2ClientId(), Configuration.Instance.GetOAuth2Secret());
				string encodedCredentials = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combinedCredentials));
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

				var encodedContent = new StringContent("grant_type=refresh_token&refresh_token=" + Configuration.Instance.GetOAuth2RefreshToken(), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
				var response = await client.PostAsync(url, encodedContent);
                result.statusCode = response.StatusCode;
                if (response.IsSuccessStatusCode) {
					result.success = true;
					result.content = await response.Content.ReadAsStringAsync();
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RefreshOAuth2Token: Successfully refreshed token (" + result.statusCode.ToString() + ")");
				}
				else
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "RefreshOAuth2Token: Failed to refresh token! (" + result.statusCode.ToString() + ")");
				}
				// A non-2xx response is returned with success false and content null; only the
				// status code tells why.
				return result;
			}
			catch(Exception)
			{
				Console.WriteLine("RefreshOAuth2Token: Connection Failed");
				return result;
			}

        }
        #endregion

    }
}
