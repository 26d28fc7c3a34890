using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
    public class ServiceManagerAPI
    {
        // CaseNumber / RMA Suffix
        private const string RMA_SUFFIX = "/api/v1/rmas";

        /// Get open RMAs for given enlightenSystemId (aka site_id)
        public static async Task<SendResult> GetRmas(int enlightenSystemId)
        {
            // The loop runs at most twice: once, then once more after clearing stored tokens on
            // 401 or 400.
            int retryOnce = 0;
            SendResult result = new SendResult();
            var requestURL = Configuration.Instance.GetServiceManagerApiUrl() + RMA_SUFFIX;
            var urlData = "site_id=" + enlightenSystemId.ToString() + "&status=open";
            requestURL += "?" + urlData;

            try
            {
                // We may need to retry on an expired token. So lets loop atleast once.
                do
                {
                    // Before trying to send, we must get a renerated or refreshed OAuth2 access token if needed.
                    result = await EnlightenAPI.GetOrRefreshOAuth2TokenIfNeeded();
                    // If getting or renewing oauth2 token failed, just return the error.
                    if (result.success == false)
                    {
                        return result;
                    }

                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetRmas(GET) - url=" + requestURL);
                    // Create the request
                    var httpClient = new HttpClient() { 
                        Timeout = new TimeSpan(0, 0, 30), 
                        DefaultRequestHeaders = 
							{ 
                                Authorization = new AuthenticationHeaderValue("Bearer", Configuration.Instance.GetOAuth2AccessToken()) 
							}
                    };
    
                    var response = await httpClient.GetAsync(requestURL); 
                    result.content = await response.Content.ReadAsStringAsync();
                    result.success = response.IsSuccessStatusCode;
                    result.statusCode = response.StatusCode;

                    if (result.success == false)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetRmas - failed ({0})", result.statusCode.ToString());
                        // Has it have our Auth token expired? If not, just break out since retry wont help w/ anything
                        if ((result.statusCode != HttpStatusCode.Unauthorized) && (result.statusCode != HttpStatusCode.BadRequest))
                        {
                            break;
                        }

                        // Yes. Our token has expired, so delete local copy.
                        Configuration.Instance.DeleteOAuth2AccessToken();
                        Configuration.Instance.DeleteOAuth2RefreshToken();
                    }
                    else
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetRmas - response({0})={1}", result.statusCode.ToString(), result.content);
    
                        return result;
                    }
                } while (retryOnce++ < 1);
                
                // We will either return 200 or eventually return a failure code.
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "GetRmas - exception =" + e.Message);
                result.success = false;
                // Any exception, timeouts included, is reported as 500 with success false, and
                // content stays whatever the last pass set.
                result.statusCode = HttpStatusCode.InternalServerError;
            }
            return result;
        }
    }

    public class ServiceManagerRmaData
    {
        public string case_number { get; set; }
        public string site_id { get; set; }
        public System.Collections.Generic.List<ServiceManagerReplacement> replacements { get; set; }
    }

    public class ServiceManagerReplacement
    {
        public const string SM_RMA_TYPE_ACMPCU = "acm_pcu";
        public const string SM_RMA_TYPE_ACMPVM = "acm_pv";
        public string replacement_type { get; set; }
        public string serial_number { get; set; }
    }
}
