using System.Collections.Generic;
using Jalnevel.InstallerToolkit.OAuth;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// The example request of RFC 5849 section 3.4.1 and its HMAC-SHA1 signature.
    /// </summary>
    public class OAuthRequestTests
    {
        const string Url = "http://example.com/request?b5=%3D%253D&a3=a&c%40=&a2=r%20b";
        const string FormBody = "c2&a3=2+q";

        static readonly KeyValuePair<string, string>[] OAuthParameters =
        {
            new KeyValuePair<string, string>("oauth_consumer_key", "9djdj82h48djs9d2"),
            new KeyValuePair<string, string>("oauth_token", "kkk9d7dh3k39sjv7"),
            new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"),
            new KeyValuePair<string, string>("oauth_timestamp", "137131201"),
            new KeyValuePair<string, string>("oauth_nonce", "7d8f3e4a"),
        };

        [Fact]
        public void SignatureIsHmacSha1OfTheBaseString()
        {
            Assert.Equal("r6/TJjbCOr97/+UU0NsvSne7s5g=",
                OAuthRequest.GetSignature("POST", Url, FormBody, OAuthParameters, "j49sk3j29djd", "dh893hdasih9"));
        }
    }
}
