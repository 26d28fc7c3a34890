/*
 * Bundles the account returned by a login request with the status of that request, so callers can
 * read both together.
 */
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit.OAuth
{
    public class OauthResponse
    {
        public LoginAccount account;
        public OauthResponsStatus status;
        public OauthResponse(LoginAccount account, OauthResponsStatus status)
        {
            this.account = account;
            this.status = status;
        }
    }
}
