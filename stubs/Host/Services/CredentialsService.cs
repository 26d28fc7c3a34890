// Stands in for the Android key store service (src/StoreCredentials/Droid/CredentialsService.cs):
// accounts by service name in credentials.json in the data folder; the login account is kept
// under App.AppName, other credentials under their identifier.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using StoreCredentials;

namespace Jalnevel.InstallerToolkit.Host
{
    public class CredentialsService : ICredentialsService
    {
        public class Account
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        readonly string file;
        readonly Dictionary<string, Account> accounts;

        public CredentialsService(string dataFolder)
        {
            file = Path.Combine(dataFolder, "credentials.json");
            accounts = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, Account>>(File.ReadAllText(file))
                : new Dictionary<string, Account>();
        }

        public string LoginUserName => Find(App.AppName)?.Username;

        public string LoginPassword => Find(App.AppName)?.Password;

        public void SaveLoginCredentials(string userName, string password) => SaveOtherCredentials(App.AppName, userName, password);

        public void DeleteLoginCredentials() => DeleteOtherCredentials(App.AppName);

        public bool DoLoginCredentialsExist() => Find(App.AppName) != null;

        public void SaveOtherCredentials(string identifier, string userName, string password)
        {
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
                return;
            lock (accounts)
            {
                accounts[identifier] = new Account { Username = userName, Password = password };
                Write();
            }
        }

        public void DeleteOtherCredentials(string identifier)
        {
            lock (accounts)
            {
                if (identifier != null && accounts.Remove(identifier))
                    Write();
            }
        }

        public bool DoOtherCredentialsExist(string identifier) => Find(identifier) != null;

        public bool GetOtherCredentials(string identifier, out string userName, out string password)
        {
            var account = Find(identifier);
            userName = account?.Username;
            password = account?.Password;
            return account != null;
        }

        Account Find(string identifier)
        {
            lock (accounts)
                return identifier != null && accounts.TryGetValue(identifier, out var account) ? account : null;
        }

        void Write()
        {
            File.WriteAllText(file, JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
