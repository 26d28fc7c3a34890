namespace Jalnevel.InstallerToolkit.Models
{
    /// <summary>
    /// The signed-in user: the email used to sign in and the OAuth1 token pair that signs the
    /// calls made for that user.
    /// </summary>
    public class LoginAccount
    {
        public string Email { get; set; }
        public string OAuthToken { get; set; }
        public string OAuthSecret { get; set; }
    }
}
