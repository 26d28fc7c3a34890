/*
 * Stores a user name and password per service name in the Xamarin.Auth account store, and is
 * registered with Xamarin.Forms DependencyService as ICredentialsService. Login credentials use
 * App.AppName as the service name, while the Other methods take a caller-given identifier;
 * otherwise both sets follow the same path. Each call creates a fresh AccountStore from
 * Forms.Context, so nothing is cached and every read sees the latest save. Saving first deletes an
 * existing account for that service, then stores the new one with the password under its Password
 * property, the same key the readers look up.
 */
using Jalnevel.InstallerToolkit;
using Xamarin.Auth;
using Xamarin.Forms;
using System.Linq;
using StoreCredentials.Droid;

[assembly: Dependency(typeof(CredentialsService))]
namespace StoreCredentials.Droid
{
    public class CredentialsService : ICredentialsService
    {
        public string LoginUserName
        {
            get
            {
                // Takes the first account stored for App.AppName; with none, the null-conditional
                // operator yields null rather than throwing.
                var account = AccountStore.Create(Forms.Context).FindAccountsForService(App.AppName).FirstOrDefault();
                return account?.Username;
            }
        }
        public string LoginPassword
        {
            get
            {
                var account = AccountStore.Create(Forms.Context).FindAccountsForService(App.AppName).FirstOrDefault();
                // Yields null when no account exists; an account saved by this class always
                // carries the Password key this indexer reads.
                return account?.Properties["Password"];
            }
        }

        #region Login Credentials
        public void SaveLoginCredentials(string userName, string password)
        {
            // Blank, whitespace-only or null input makes the save a silent no-op, leaving any
            // stored credentials as they were.
            if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
            {
                var account = new Account
                {
                    Username = userName
                };
                // The old account is deleted before the new one is saved, so FirstOrDefault in the
                // readers picks up the new values rather than a leftover account.
                if (DoLoginCredentialsExist())
                {
                    DeleteLoginCredentials();
                }
                account.Properties.Add("Password", password);
                AccountStore.Create(Forms.Context).Save(account, App.AppName);
            }
        }
        public void DeleteLoginCredentials()
        {
            var account = AccountStore.Create(Forms.Context).FindAccountsForService(App.AppName).FirstOrDefault();
            if (account != null)
                AccountStore.Create(Forms.Context).Delete(account, App.AppName);
        }

        public bool DoLoginCredentialsExist()
        {
            if (!AccountStore.Create(Forms.Context).FindAccountsForService(App.AppName).Any())
                return false;
            return true;
        }
        #endregion

        #region Refresh Token
        /// <summary>
        /// To save Refresh Token credentials
        /// </summary>
        /// <param name="identifier">Platform specific identifier. The account is stored in its Identifier</param>
        /// <param name="userName">User name to save</param>
        /// <param name="password">Password to save</param>
        public void SaveOtherCredentials(string identifier, string userName, string password)
        {
            // All three values must be non-blank; otherwise nothing is stored or deleted.
            if (!string.IsNullOrWhiteSpace(identifier) && !string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
            {
                var account = new Account
                {
                    Username = userName
                };
                if (DoOtherCredentialsExist(identifier))
                {
                    DeleteOtherCredentials(identifier);
                }
                account.Properties.Add("Password", password);
                AccountStore.Create(Forms.Context).Save(account, identifier);
            }
        }

        /// <summary>
        /// To delete Refresh Token credentials
        /// </summary>
        /// <param name="identifier">Platform specific identifier. The account is stored in its Identifier</param>
        public void DeleteOtherCredentials(string identifier)
        {
            var account = AccountStore.Create(Forms.Context).FindAccountsForService(identifier).FirstOrDefault();
            if (account != null)
                AccountStore.Create(Forms.Context).Delete(account, identifier);
        }

        /// <summary>
        /// Method to check if credentials exist
        /// </summary>
        /// <param name="identifier">Platform specific identifier. The account is stored in its Identifier</param>
        public bool DoOtherCredentialsExist(string identifier)
        {
            if (!AccountStore.Create(Forms.Context).FindAccountsForService(identifier).Any())
                return false;
            return true;
        }

        public bool GetOtherCredentials(string identifier, out string userName, out string password)
        {
            // On a hit both out values come from the first account and the result is true; on a
            // miss both are null and the result is false, so callers can test the bool alone.
            var account = AccountStore.Create(Forms.Context).FindAccountsForService(identifier).FirstOrDefault();
            if (account != null)
            {
                userName = account.Username;
                password = account.Properties["Password"];
                return true;
            }
            userName = null;
            password = null;
            return false;
        }
        #endregion
    }
}
