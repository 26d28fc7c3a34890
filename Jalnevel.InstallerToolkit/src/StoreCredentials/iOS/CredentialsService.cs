/*
 * Stores and removes username/password pairs in the iOS keychain as generic-password items keyed
 * by a service string: "LoginCredentials" for the login pair, or an identifier the caller chooses
 * for other pairs. Each call builds a fresh SecRecord through GetDefaultKeychainService and sets
 * Service on it. A write also sets Account and ValueData. The record then goes to one of the
 * SecKeyChain wrappers. A write deletes the existing item for its service first, so repeated saves
 * replace the item instead of colliding with it. Keychain failures are logged through LogService
 * and never thrown, so callers cannot tell whether a save or delete worked. The Dependency
 * attribute registers the class with Xamarin.Forms DependencyService.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Storage;
using Foundation;
using Security;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(StoreCredentials.iOS.CredentialsService))]

namespace StoreCredentials.iOS
{
    public class CredentialsService : ICredentialsService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveLoginCredentials(string userName, string password)
        {
            WriteCredentialsSecurely(userName, password, "LoginCredentials");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteLoginCredentials()
        {
            DeleteSecureCredentials("LoginCredentials");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveOtherCredentials(string identifier, string userName, string password)
        {
            WriteCredentialsSecurely(userName, password, identifier);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteOtherCredentials(string identifier)
        {
            DeleteSecureCredentials(identifier);
        }

        public string LoginUserName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Each getter runs its own keychain query, so reading both the user name and the
                // password costs two lookups.
                var userx = ReadCredentialsSecurely("LoginCredentials");

                if (string.IsNullOrWhiteSpace(userx.Username) == false)
                {
                    LogService.Telemetry("USR:  LoginUserName: " + userx.Username);
                }
                else
                {
                    LogService.Telemetry("USR:  LoginUserName: blank");
                }

                return userx.Username;
            }
        }

        public string LoginPassword
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var userx = ReadCredentialsSecurely("LoginCredentials");

                // Only "blank" or "set" is logged for the password, never its value.
                LogService.Telemetry("USR:  LoginUserPsd: " + (string.IsNullOrEmpty(userx.Password) ? "blank" : "set"));

                return userx.Password;
            }
        }

        /// <summary>
        /// The record carries only the generic-password kind. Callers must set Service themselves,
        /// or a query or delete would match every item of this kind.
        /// </summary>
        SecRecord GetDefaultKeychainService()
        {
            var record = new SecRecord(SecKind.GenericPassword);
            return record;
        }

        /// <summary>
        /// Write to keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteRecordToKeychain(SecRecord record)
        {
            // Apart from a duplicate, which the delete in WriteCredentialsSecurely avoids, any
            // failure from Add is sent to sampled telemetry and then dropped.
            var s = SecKeyChain.Add(record);
            if (s != SecStatusCode.Success)
            {
                var message = "Jalnevel INSTALLER - Cannot save to Certificate Store - can cause pairing problems - " + s.ToString();
                LogService.TelemetrySampled(message);
            }
        }

        /// <summary>
        /// Read from keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ReadRecordFromKeychain(SecRecord record)
        {
            SecStatusCode status;
            // The query matches on the fields already set in the record (kind and Service). On
            // success only Account and ValueData are copied into the caller's record, which is how
            // ReadCredentialsSecurely gets the result back through its argument. On failure the
            // record is left unchanged.
            var reconstitute = SecKeyChain.QueryAsRecord(record, out status);

            if (status == SecStatusCode.Success && reconstitute != null)
            {
                record.Account = reconstitute.Account;
                record.ValueData = reconstitute.ValueData;
            }
        }

        /// <summary>
        /// Delete from keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DeleteRecordFromKeychain(SecRecord record)
        {
            // Remove reports ItemNotFound when nothing matches. Because every save deletes first,
            // the very first save for a service also logs this message.
            var s = SecKeyChain.Remove(record);
            if (s != SecStatusCode.Success)
            {
                LogService.Telemetry("Cannot remove item from certificate store: " + s.ToString());
            }
        }

        /// <summary>
        /// Write credentials to keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteCredentialsSecurely(string username, string password, string service)
        {
            // The delete must come before Add, because Add refuses an item whose kind and service
            // already exist.
            DeleteSecureCredentials(service);

            var passwordRecord = GetDefaultKeychainService();
            passwordRecord.Account = username;
            passwordRecord.Service = service;
            passwordRecord.ValueData = NSData.FromString(password);

            WriteRecordToKeychain(passwordRecord);
        }

        /// <summary>
        /// Read credentials from keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        Credentials ReadCredentialsSecurely(string identifier)
        {
            var passwordRecord = GetDefaultKeychainService();
            passwordRecord.Service = identifier;

            ReadRecordFromKeychain(passwordRecord);

            var credentials = new Credentials();
            credentials.Identifier = identifier;

            if (passwordRecord != null)
            {
                credentials.Username = passwordRecord.Account;
                if (passwordRecord.ValueData != null)
                {
                    credentials.Password = passwordRecord.ValueData.ToString();
                }
            }

            return credentials;
        }

        /// <summary>
        /// Delete credentials from keychain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DeleteSecureCredentials(string identifier)
        {
            var passwordRecord = GetDefaultKeychainService();
            passwordRecord.Service = identifier;

            DeleteRecordFromKeychain(passwordRecord);
        }
    }
}
