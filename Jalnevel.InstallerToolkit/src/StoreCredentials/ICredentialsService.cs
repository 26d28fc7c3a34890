namespace StoreCredentials
{
        /// <summary>
        /// Defines a set of methods for storing and retrieving Installer credentials.
        /// </summary>
        public interface ICredentialsService
        {
            /// <summary>
            /// Gets the login user name.
            /// </summary>
            /// <value>The login user name.</value>
            string LoginUserName { get; }

            /// <summary>
            /// Gets the login password.
            /// </summary>
            /// <value>The login password.</value>
            string LoginPassword { get; }

            /// <summary>
            /// Saves the login credentials.
            /// </summary>
            /// <param name="userName">The user's login name.</param>
            /// <param name="password">The user's login password.</param>
            void SaveLoginCredentials(string userName, string password);

            /// <summary>
            /// Deletes the login credentials.
            /// </summary>
            void DeleteLoginCredentials();

            /// <summary>
            /// Does this object have login credentials.
            /// </summary>
            /// <returns>True if login credentials exist, false otherwise.</returns>
            bool DoLoginCredentialsExist();

            /// <summary>
            /// Saves the credentials for a location other than the login location.
            /// </summary>
            /// <param name="identifier">The key to search the database on.</param>
            /// <param name="userName">The user's login name.</param>
            /// <param name="password">The user's login password.</param>
            void SaveOtherCredentials(string identifier, string userName, string password);

            /// <summary>
            /// Deletes credentials for a location other than the login location.
            /// </summary>
            /// <param name="identifier">The key to search the database on.</param>
            void DeleteOtherCredentials(string identifier);

            /// <summary>
            /// Checks if credentials exist for a location other than login.
            /// </summary>
            /// <param name="identifier">The key to search the database on.</param>
            /// <returns>True if credetials exist, false otherwies.</returns>
            bool DoOtherCredentialsExist(string identifier);

            /// <summary>
            /// Gets the credentials of a location other than login.
            /// </summary>
            /// <returns>True if credetials, false otherwise.</returns>
            /// <param name="identifier">The key to search the database on.</param>
            /// <param name="userName">The user name to set if credentials exist.</param>
            /// <param name="password">The password to set if credentials exist.</param>
            bool GetOtherCredentials(string identifier, out string userName, out string password);
        }
}
