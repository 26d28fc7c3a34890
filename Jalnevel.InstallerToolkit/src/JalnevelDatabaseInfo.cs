using System;
using SQLite;

namespace Jalnevel.InstallerToolkit
{
        public class JalnevelDatabaseInfo
        {
                [PrimaryKey]
                public int JalnevelDB_PK { get; set; }
                //current version reflects the version of the database that actually exists on the tablet.
                public int Version { get; set; }

                // latestDatabaseVersion reflects the latest version within the applications code.
                public static int latestDatabaseVersion = 16;
                /// <summary>
                /// New rows take the code's latest version, so a freshly created table records the
                /// schema this build expects.
                /// </summary>
                public JalnevelDatabaseInfo()
                {
                        Version = latestDatabaseVersion;
                }
        }
}
