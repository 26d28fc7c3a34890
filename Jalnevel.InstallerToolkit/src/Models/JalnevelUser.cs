/*
 * Stores a user with contact details, and CleanupUserDb removes stored users that no system names
 * as host or owner, while third-party users are always kept.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelUser
    {
        [AutoIncrement,PrimaryKey]
        public int UserId { get; set; }
        public int EnlightenUserId { get; set; }
        public bool IsThirdParty { get; set; }

        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Sets every field to zero, false or empty, including UserId.
        /// </summary>
        public void InitJalnevelUser()
        {
            UserId = 0;
            EnlightenUserId = 0;
            IsThirdParty = false;
            LastName = string.Empty;
            FirstName = string.Empty;
            Email = string.Empty;
            Phone = string.Empty;
            CompanyName = string.Empty;
        }

        /// <summary>
        /// Ids of 0 are left out of the reference set. Example: with systems pointing at users 3
        /// and 5, and users 3, 5, 7 (third party) and 8 stored, only 8 is deleted.
        /// </summary>
        public static void CleanupUserDb()
        {
            HashSet<int> userReferenceDb = new HashSet<int>();
            List<JalnevelSystem> systems = Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb();
            foreach (JalnevelSystem system in systems)
            {
                if (system.HostUserId != 0)
                {
                    userReferenceDb.Add(system.HostUserId);
                }
                if (system.OwnerUserId != 0)
                {
                    userReferenceDb.Add(system.OwnerUserId);
                }
            }
            List<JalnevelUser> users = Configuration.Instance.JalnevelDatabase.GetAllUsersInDb();
            foreach (JalnevelUser user in users)
            {
                if ((!userReferenceDb.Contains(user.UserId)) && (!user.IsThirdParty))
                {
                    Configuration.Instance.JalnevelDatabase.DeleteUserFromDb(user.UserId);
                }
            }
        }
    }
}
