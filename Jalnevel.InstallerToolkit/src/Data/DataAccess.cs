/*
 * Wraps one sqlite-net connection to a local SQLite file and provides typed lookups, inserts,
 * updates and deletes for systems, envoys, arrays, nodes, inverters, AC batteries, unassigned
 * devices, users, RMA and NSR records, plus country and state reference rows. The constructor
 * opens the connection and creates the tables, so every other member relies on the shared db field
 * being ready once construction returns. A stored version number drives MigrateDatabase, which
 * walks one step at a time from that version up to JalnevelDatabaseInfo.latestDatabaseVersion
 * inside one transaction and then reloads country and state rows. Several migrations, and the NSR
 * lookup, write through Configuration.Instance.JalnevelDatabase rather than through db directly.
 * Lookups report a miss in different ways depending on the method: null, -1, 0, an empty list or a
 * freshly built object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using SQLite;

namespace Jalnevel.InstallerToolkit.Data
{
    public class DataAccess
	{
        /// <summary>
        /// The single connection every method uses; it is assigned only in InitializeDatabase, so
        /// it is ready as soon as the constructor has returned.
        /// </summary>
        private SQLiteConnection db;

        /// <summary>
        /// Path passed to the constructor; it is used once, to open the connection.
        /// </summary>
        private string _databasePath;

        /// <summary>
        /// Opening and table creation happen here, so an unopenable path fails during construction
        /// rather than on the first query.
        /// </summary>
        public DataAccess(string databasePath)
        {
            _databasePath = databasePath;

            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            // ReadWrite with Create makes the file when it is absent, and FullMutex opens SQLite
            // in serialized mode so this one connection can be shared across threads. The final
            // false tells sqlite-net to store DateTime values as text rather than as ticks, which
            // governs how every DateTime column is written and read back.
            db = new SQLiteConnection(_databasePath, SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, false);
            // CreateTable creates a table when it is missing and otherwise keeps the existing
            // table and its rows, so running this on every start is how a new table exists before
            // any migration step reads it.
            db.CreateTable<JalnevelDatabaseInfo>();
            db.CreateTable<JalnevelSystem>();
            db.CreateTable<JalnevelEnvoy>();
            db.CreateTable<JalnevelArray>();
            db.CreateTable<JalnevelNode>();
            db.CreateTable<JalnevelInverter>();
            db.CreateTable<JalnevelAcBattery>();
            db.CreateTable<JalnevelAcbArray>();
            db.CreateTable<JalnevelCountry>();
            db.CreateTable<JalnevelState>();
            db.CreateTable<JalnevelDeviceUnassigned>(); // This table was renamed from 'JalnevelInverterUnassigned'
            db.CreateTable<JalnevelUser>();
			db.CreateTable<JalnevelRma>();
            db.CreateTable<JalnevelNsr>();
        }

        /// <summary>
        /// Transactions do not nest. A begin while one is already open is logged and ignored, so
        /// the outer caller's Commit also covers the inner work. MigrateDatabase and
        /// AddCountryAndStateCodesToDb depend on this check rather than on sqlite-net raising an
        /// error.
        /// </summary>
        public void BeginTransaction()
        {
            if (IsInTransaction() == true)
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "** Database Already in transaction - can't begin transaction");
                return;
            }
            DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Beginning database transaction");
            db.BeginTransaction();
        }

        /// <summary>
        /// Commit and Rollback only log when no transaction is open, so a second Commit or a
        /// Rollback after Commit does nothing further.
        /// </summary>
        public void Commit()
        {
            if (IsInTransaction())
            {
                DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Committing database");
                db.Commit();
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "** Database was not in transaction (can't commit!)");
            }
        }

        public void Rollback()
        {
            if (IsInTransaction())
            {
                DebugWrite.WriteLine(DBG_LEVEL.MEDIUM, "Rolling back database");
                db.Rollback();
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "** Database was not in transaction, rollback not possible.");
            }
        }

        /// <summary>
        /// Reads the connection's own flag, so it reflects any transaction on db, whether or not it
        /// was started through this class.
        /// </summary>
        public bool IsInTransaction()
        {
            return db.IsInTransaction;
        }

        /// <summary>
        /// The info table is used as a single-row table. When it is empty, a default row is
        /// inserted and returned, so callers always get an object whose Version is the
        /// JalnevelDatabaseInfo default. With more than one row, only the first is used.
        /// </summary>
        public JalnevelDatabaseInfo GetJalnevelDatabaseInfo()
        {
            var jalnevelDb = db.Table<JalnevelDatabaseInfo>().Select(s => s).ToList();
            if (jalnevelDb.Count == 0)
            {
                // Initialize to blank database
                var info = new JalnevelDatabaseInfo();
                db.Insert(info);
                return info;
            }

            return jalnevelDb[0];
        }


        /// <summary>
        /// The old JalnevelDatabase table takes precedence while it exists with a row. Migration
        /// step 1 drops it, after which the version comes from JalnevelDatabaseInfo.
        /// </summary>
        public int GetDatabaseVersion()
        {
            int dbVersion = 0;

            // First check the old "JalnevelDatabase" table.  If it doesn't exist,
            // then check the new JalnevelDatabaseInfo table
            bool dbInfoTableExists = false;
            // There is no table-exists query. The count on the old table throws when that table is
            // absent, and the exception itself is the signal. The count result is discarded.
            try
            {
                db.Query<int>("select count(*) from JalnevelDatabase");
                dbInfoTableExists = true;
            }
            catch
            {
                dbInfoTableExists = false;
            }
            List<JalnevelDatabase> jalnevelDb = null;
            if (dbInfoTableExists)
            {
                jalnevelDb = db.Table<JalnevelDatabase>().Select(s => s).ToList();
            }

            // The old table decides the version only when it exists and has at least one row; an
            // empty old table falls through to JalnevelDatabaseInfo, which is created if needed.
            if (jalnevelDb != null && jalnevelDb.Count != 0)
            {
                dbVersion = jalnevelDb[0].Version;
            }
            else
            {
                // Look for the new table, and get it from there.  This will create the table
                // if it doesn't already exist.
                var info = GetJalnevelDatabaseInfo();
                dbVersion = info.Version;
            }

            return dbVersion;
        }
        /// <summary>
        /// True only when the stored version is below the latest known one. A stored version above
        /// it also gives false, and MigrateDatabase would do nothing for it.
        /// </summary>
        public bool DatabaseUpdateNeeded()
        {
            return (GetDatabaseVersion() < JalnevelDatabaseInfo.latestDatabaseVersion);
        }
        /// <summary>
        /// Upgrade entry point: it reads the stored version and migrates to the latest. The
        /// constructor has already created the current tables, so each step can assume those tables
        /// exist.
        /// </summary>
        public void UpdateDatabaseVersion()
        {
            var newVersion = JalnevelDatabaseInfo.latestDatabaseVersion;
            UpdateDatabaseVersion(newVersion);
        }
        private void UpdateDatabaseVersion(int NewVersionNumber)
        {
            int dbVersion = GetDatabaseVersion();

            MigrateDatabase(dbVersion, NewVersionNumber);
        }

        /// <summary>
        /// Each loop pass runs the step numbered dbVersionToConvert, moving from that version to
        /// the next. For example, old 12 and new 15 run cases 12, 13 and 14 and then store 15.
        /// Every step and the version write share the transaction opened here. Steps that write
        /// through Configuration.Instance.JalnevelDatabase are inside it only when that object uses
        /// this same connection.
        /// </summary>
        private void MigrateDatabase(int oldVersion, int newVersion)
        {
            if (newVersion > oldVersion)
            {
                // Start DB Transaction.  This stops writing to disk until transaction complete.
                BeginTransaction();

                // Steps run in ascending order because later ones depend on earlier ones. For
                // example, step 10 reads the table that step 4 creates.
                for (int dbVersionToConvert = oldVersion; dbVersionToConvert < newVersion; dbVersionToConvert++)
                {
                    switch (dbVersionToConvert)
                    {
                        // Step 1 removes the old version table, so from then on GetDatabaseVersion
                        // takes the version from JalnevelDatabaseInfo.
                        case 1:
                        
                            // Remove JalnevelDatabase Table and replace it with the new JalnevelDatabaseInfo table
                            db.DropTable<JalnevelDatabase>();
                            db.CreateTable<JalnevelDatabaseInfo>();
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 1 to version 2");
                            break;
						// This case only writes a log line; the loop still advances past the
						// version.
						case 2:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 2 to version 3");
                            break;
                        case 3:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 3 to version 4");
                            Migration_3_to_4();
                            break;
                        case 4:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 4 to version 5");
                            // InitializeDatabase never creates JalnevelInverterUnassigned, so a
                            // database starting at version 4 or below gets it here, before
                            // Migration_10_to_11 reads and drops it.
                            db.CreateTable<JalnevelInverterUnassigned>();
                            break;
                        case 5:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 5 to version 6");
                            Migration_5_to_6();
                            break;
                        case 6:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 6 to version 7");
                            Migration_6_to_7();
                            break;
                        case 7:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 7 to version 8");
                            db.CreateTable<JalnevelUser>();
                            break;
                        case 8:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 8 to version 9");
                            Migration_8_to_9();
                            break;
                        case 9:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 9 to version 10");
                            Migration_9_to_10();
                            break;
                        case 10:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 10 to version 11");
                            Migration_10_to_11();
                            break;
						case 11:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 11 to version 12");
							Migration_11_to_12();
							break;
						case 12:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 12 to version 13");
							Migration_12_to_13();
							break;
						case 13:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 13 to version 14");
							Migration_13_to_14();
							break;
						case 14:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 14 to version 15");
							Migration_14_to_15();
							break;
						case 15:
                            DebugWrite.WriteLine(DBG_LEVEL.LOW, "Migrating database from version 14 to version 15");
                            break;
						// A version with no case logs a critical message, but the loop continues
						// and the final version is still written afterwards.
						default:
                            DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "MISSING DATABASE MIGRATION!!!");
                            break;
                    }
                }

                // The version is written only after every step has run, in the same transaction.
                // If the process stops before Commit, SQLite discards the uncommitted db changes
                // and the stored version stays old, so the migration runs again.
                var info = GetJalnevelDatabaseInfo();
                info.Version = newVersion;
                db.Update(info);


                // End DB Transaction - causes writes to flash to occur
                Commit();


                // Always Reload the Country and Region strings from the CSV files because the database doesn't get 
                // saved/migrated from build to build & switching the language would otherwise get lost. 
                Configuration.Instance.JalnevelDatabase.DeleteCountriesAndStates();
                // The delete runs first so the reload does not add duplicate rows. Both run after
                // Commit, so each can open its own transaction; BeginTransaction would ignore that
                // request while the migration transaction was still open.
                Configuration.Instance.JalnevelDatabase.AddCountryAndStateCodesToDb();
            }
        }

        /// <summary>
        /// Sets the current time as the create date on every system. For each array, it derives
        /// integer centre coordinates from the Enlighten_Position text, zeroes the bounds and
        /// copies Tilt into Tilt_float. It also zeroes every node's map position. All writes go
        /// through Configuration.Instance.JalnevelDatabase.
        /// </summary>
        private void Migration_3_to_4()
        {
            // Update all the systems to have a create date.
            var systems = GetAllSystemsFromDb();
            if (systems != null)
            {
                foreach (var system in systems)
                {
                    system.Create_DateTime = DateTime.Now;
                    Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                }
            }

            var arrays = GetAllArrays();
            if (arrays != null)
            {
                foreach (var array in arrays)
                {
                    // Update latitude, longitude here.
                    string[] position = System.Text.RegularExpressions.Regex.Replace(array.Enlighten_Position, "[{}a-zA-Z=]", "").Split(',');
                    float latitude = float.Parse(position[0]);
                    float longitude = float.Parse(position[1]);

                    array.Enl_Center_X = (int)latitude;
                    array.Enl_Center_Y = (int)longitude;
                    array.Enl_X_Min = 0;
                    array.Enl_X_Max = 0;
                    array.Enl_Y_Min = 0;
                    array.Enl_Y_Max = 0;

                    array.Tilt_float = array.Tilt;
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
                }
            }

            var nodes = GetAllNodes();
            if (nodes != null)
            {
                foreach (var node in nodes)
                {
                    node.Enl_X = 0;
                    node.Enl_Y = 0;
                    Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(node);
                }
            }
        }
        
		/// <summary>
		/// Raises Expected_PCU_Count to the scanned count only when more units were scanned than
		/// expected. For example, expected 10 with 12 scanned stores 12 and sets Updated_Locally;
		/// expected 10 with 8 scanned leaves the system untouched.
		/// </summary>
		private void Migration_5_to_6()
        {
            // Update all the systems to set correct pcu count.
            var systems = GetAllSystemsFromDb();
            if (systems != null)
            {
                foreach (var system in systems)
                {
                    // Get all the scanned pcu count for each system.
                    int pcuCount = JalnevelSystem.ScannedPcuCountForSystem(system.SystemId);

                    // If the scanned pcu count is greater than expected count, then update
                    // the system with the latest expected pcu count.
                    if (pcuCount > system.Expected_PCU_Count)
                    {
                        system.Expected_PCU_Count = pcuCount;
                        system.Updated_Locally = true;
                        Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                    }
                }
            }
        }
        /// <summary>
        /// For each eligible system, splits EnlightensListOfEnvoySerialNumbers on commas and
        /// attaches to that system every listed envoy that is not stored or has SystemId 0. A
        /// system is skipped when Is_a_CE_System is set, when EnlightenSystemId is 0, when
        /// Last_Push_to_Enlighten differs from 1970-01-01 midnight, or when the serial list is
        /// empty.
        /// </summary>
        private void Migration_6_to_7()
        {
            // Update all the systems to get unassigned envoys.
            var systems = GetAllSystemsFromDb();
            if (systems != null)
            {
                foreach (var system in systems)
                {
                    // Skip systems from CE.
                    if (system.Is_a_CE_System)
                    {
                        continue;
                    }

                    if (system.EnlightenSystemId == 0)
                    {
                        continue;
                    }

                    // From CanDelete SP API, for new systems we use only Envoy where as its older version Add In SP API uses Inverter.
                    // Thus, if System is new or not migrated with version earlier than 1.8, then Envoys can't be unassigned.
                    if (!system.Last_Push_to_Enlighten.Equals(new DateTime(1970, 1, 1)))
                    {
                        continue;
                    }
                    else
                    {
                        // If the system Listofenvoyserialnumber is empty, then no Envoys can be unassigned.
                        if (string.IsNullOrEmpty(system.EnlightensListOfEnvoySerialNumbers))
                        {
                            continue;
                        }
                        // Serials are collected in a first pass and written in a second, so each
                        // decision is made against the rows as they stood before this system's
                        // envoys were added or changed.
                        var unassignedEnvoys = new List<string> { };
                        var listOfEnvoys = new List<string>();
                        //All listOfEnvoySerialNumbers which doesn't have a envoy in the local db is Decalared unassigned envoy of system.
                        try
                        {
                            listOfEnvoys = system.EnlightensListOfEnvoySerialNumbers.Split(',').ToList();
                        }
                        catch
                        {
                            /* inverter serial number not avaialable probably */
                        }
                        foreach (var envoySerialNumber in listOfEnvoys)
                        {
                            //find in db.
                            var envoyInDb = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySerialNumber);
                            // EnvoyId 0 means no stored envoy; GetEnvoyBySerialNumber in this
                            // class returns a newly initialized envoy in that case. A stored envoy
                            // with SystemId 0 is unassigned. An envoy that already has any
                            // SystemId is logged and left alone.
                            if (envoyInDb.EnvoyId == 0)
                            {
                                unassignedEnvoys.Add(envoySerialNumber);
                            }
                            else if (envoyInDb.SystemId == 0)
                            {
                                unassignedEnvoys.Add(envoySerialNumber);
                            }
                            else
                            {
                                DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Envoy already owned by another system!");
                                continue;
                            }
                        }
                        foreach (var envoySerialNumber in unassignedEnvoys)
                        {
                            var envoyInDb = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoySerialNumber);
                            // The second lookup chooses between insert and update. An envoy that
                            // is not stored is inserted with this system's id. A stored but
                            // unassigned one goes through AddOrUpdateEnvoyInDb, which matches on
                            // serial and updates the existing row.
                            if (envoyInDb.EnvoyId == 0)
                            {
                                envoyInDb.SystemId = system.SystemId;
                                Configuration.Instance.JalnevelDatabase.AddEnvoyToDb(envoyInDb);
                            }
                            else if (envoyInDb.SystemId == 0)
                            {
                                envoyInDb.SystemId = system.SystemId;
                                Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoyInDb);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Merges the two old per-feature wifi-only flags into one cellular setting. Both old flags
        /// default to true when absent. Cellular download is turned on only when both were false.
        /// For example, software false and help true give wifionly true, so SetAutoDownloadCellular
        /// receives false.
        /// </summary>
        private void Migration_8_to_9()
        {
            // Previously there was one settings for wifi only and another for cellular only.
            // But there is only one settings now - so do migration to establish that by converting old settings
            string KEY_SW_WIFI_ONLY = "AutoDownloadEnvoySWWifiOnly";
            string KEY_HELP_WIFI_ONLY = "AutoDownloadEnvoyHelpWifiOnly";

            bool software_wifi = UserSettings.GetValueOrDefault<bool>(KEY_SW_WIFI_ONLY, true);
            bool help_wifi = UserSettings.GetValueOrDefault<bool>(KEY_HELP_WIFI_ONLY, true);

            bool wifionly;

            if ( (help_wifi == false) && (software_wifi == false))
            {
                wifionly = false; // AutoDownload cellular must have been set to "ON"
            }
            else
            {
                wifionly = true;  // Atleast one of them said "WiFi Only", so choose Wifi Only
            }

            Configuration.Instance.SetAutoDownloadCellular(!wifionly);
        }
        /// <summary>
        /// Logs the user out, clears the stored bundle state and turns envoy software auto-download
        /// on. This step makes no direct calls on db.
        /// </summary>
        private void Migration_9_to_10()
        {
            // Log the user out - this removes saved login info.  Needed because they were embedding the email
            // in the passwords earlier, which is no longer needed.
            Configuration.Instance.Logout();

            // Previously the bundles and ENCBundles folders were in the same place (root download folder)
            // however this caused problems for iOS and caused problems with Auto-downloading the Envoy Help 
            // to the ENCBundles folder, so move the Envoy Help file to the new location and 
            // Invalidate the bundles that we have on Envoy fw download, because they need to 
            // be re-accessed in the new ENCBundles folder.
            EnvoySoftwareUpdate.Instance.ClearBundleFull();

            // Because Envoy upgrade is now silent, change the default to ON for autodownload
            Configuration.Instance.SetAutoDownloadEnvoySw(true);
        }

        /// <summary>
        /// Copies each JalnevelInverterUnassigned row into JalnevelDeviceUnassigned as an Inverter
        /// with ProvWithoutSystem false, then drops the old table. Reading the old table needs it
        /// to exist, which step 4 guarantees for databases that start at version 4 or below.
        /// </summary>
        private void Migration_10_to_11()
        {
            // Rename unassigned inverter table to device table and add support for AC Modules
            db.CreateTable<JalnevelDeviceUnassigned>();

            // Rows are read before DropTable, while the old table still exists. When the insert
            // reaches this class's AddUnassignedDeviceToDb, rows with an empty Serial_Number are
            // rejected there and are not carried over.
            List<JalnevelInverterUnassigned> unassignedInverters = db.Table<JalnevelInverterUnassigned>().Select(s => s).ToList();
            if ((unassignedInverters != null) && (unassignedInverters.Count > 0))
            {
                foreach (var d in unassignedInverters)
                {
                    var newUnassgnDevice = new JalnevelDeviceUnassigned();
                    newUnassgnDevice.Serial_Number = d.Serial_Number;
                    newUnassgnDevice.EnvoyId = d.EnvoyId;
                    newUnassgnDevice.SystemId = d.SystemId;
                    newUnassgnDevice.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter; // Default to an Inverter
                    newUnassgnDevice.ProvWithoutSystem = false;
                    Configuration.Instance.JalnevelDatabase.AddUnassignedDeviceToDb(newUnassgnDevice);
                }
            }
            // All the un-assigned devices are now converted to the new table, so drop the old one
            db.DropTable<JalnevelInverterUnassigned>();
        }

        /// <summary>
        /// Only systems with a positive Expected_ACB_Count are touched. For each, the count is
        /// recomputed as the number of batteries stored across its ACB arrays, and arrays with no
        /// batteries are deleted. The system row is saved, with Updated_Locally set, only when the
        /// new count differs from the old one.
        /// </summary>
        private void Migration_11_to_12()
        {            
            var systems = Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb();

            foreach (var system in systems)
            {
                if(system.Expected_ACB_Count > 0)
                {
                    int initialCount = system.Expected_ACB_Count;
                    var acbArrayList = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId(system.SystemId);

                    // A system with no ACB arrays simply has its expected count reset to 0.
                    if (acbArrayList == null || acbArrayList.Count == 0)
                    {
                        system.Expected_ACB_Count = 0;
                    }
                    else
                    {
                        system.Expected_ACB_Count = 0;
                        var emptyArrayIdList = new List<int>();

                        // Example: array A with 3 batteries and array B with none give a count of
                        // 3, and B goes on the delete list.
                        foreach (var acb_array in acbArrayList)
                        {
                            var batteryList = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acb_array.ArrayId);

                            if (batteryList == null || batteryList.Count == 0)
                            {
                                emptyArrayIdList.Add(acb_array.ArrayId);
                            }
                            else
                            {
                                system.Expected_ACB_Count += batteryList.Count;
                            }
                        }

                        //to check num of expected ACBs
                        if (system.Expected_ACB_Count > 39)
                        {
                            // wrong Expected_ACB_Count, clear array set expected count to 0
                            system.Expected_ACB_Count = 0;
                            // When the total exceeds 39, every battery of every array is deleted
                            // and every array is queued for deletion, so the system ends with no
                            // ACB arrays and a count of 0. The Contains test stops an array that
                            // is already queued from being listed twice.
                            foreach (var acb_array in acbArrayList)
                            {
                                var batteryList = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acb_array.ArrayId);

                                if (batteryList != null && batteryList.Count > 0)
                                {
                                    foreach (var battery in batteryList)
                                    {
                                        Configuration.Instance.JalnevelDatabase.DeleteBatteryFromDb(battery.BatteryId);
                                    }
                                }

                                if (!emptyArrayIdList.Contains(acb_array.ArrayId))
                                {
                                    emptyArrayIdList.Add(acb_array.ArrayId);
                                }
                            }
                        }

                        // DeleteAcbArrayFromDb in this class also removes any batteries still
                        // linked to the array before it deletes the array row.
                        if (emptyArrayIdList.Count > 0)
                        {
                            foreach (var empty_array_id in emptyArrayIdList)
                            {
                                Configuration.Instance.JalnevelDatabase.DeleteAcbArrayFromDb(empty_array_id);
                            }
                        }
                    }

                    //update system_pcu count
                    if (initialCount != system.Expected_ACB_Count)
                    {
                        // Example: a stored count of 5 with 3 batteries found saves 3; a stored
                        // count of 3 with 3 found saves nothing.
                        system.Updated_Locally = true;
                        Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all downloaded video files, then starts a background task that checks the server
        /// for new ones. The task is started but not awaited, so this step returns at once and the
        /// check runs alongside the remaining steps and the Commit.
        /// </summary>
        private void Migration_12_to_13()
        {
            VideoHelpDownload.Instance.DeleteAllVideoFiles();
            new System.Threading.Tasks.Task(async () => { 
                await VideoHelpDownload.Instance.CheckServerForVideoHelpDownloadAsync();
            }).Start();
        }

		/// <summary>
		/// Marks every stored inverter as DeviceType Inverter and clears its AcmSerial and
		/// PvmSerial. Unassigned devices only have those two serials cleared and keep the
		/// DeviceType set by step 10. Both updates go directly through db via this class's update
		/// methods.
		/// </summary>
		private void Migration_13_to_14() {

            var inverters = db.Table<JalnevelInverter>().Select(s => s).ToList();
			if (inverters.Count != 0) {
				foreach (JalnevelInverter eachInverterInDb in inverters) {
					eachInverterInDb.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter;
					eachInverterInDb.AcmSerial = string.Empty;
                    eachInverterInDb.PvmSerial = string.Empty;                    
                    UpdateInverterInDb(eachInverterInDb);
				}
			}

            List<JalnevelDeviceUnassigned> unassignedDevice = db.Table<JalnevelDeviceUnassigned>().Select(s => s).ToList();
			if (unassignedDevice.Count > 0) {
				foreach (JalnevelDeviceUnassigned eachDevice in unassignedDevice) {
					eachDevice.AcmSerial = string.Empty;
					eachDevice.PvmSerial = string.Empty;
					UpdateUnassignedDeviceInDb(eachDevice);
				}
			}
		}



		/// <summary>
		/// InitializeDatabase also creates this table on every start, and CreateTable keeps an
		/// existing table, so this step changes nothing when the table already exists.
		/// </summary>
		private void Migration_14_to_15()
		{
            db.CreateTable<JalnevelRma>();
		}

        public List<JalnevelSystem> GetAllSystemsBasicFromDb()
        {
            // Only the listed columns are read, so the other properties of each returned system
            // are not filled from the database. Sorting by name and then by id happens in memory
            // after the query.
            return db.Query<JalnevelSystem>("SELECT SystemId,SystemName,State,Street_1,Street_2,City_Town,Postal_Code,Country,Ref_id,SystemNameId,Updated_Locally,EnlightenSystemId,System_Id_CE,Is_a_CE_System,Have_envoy_Report_Data FROM JalnevelSystem").OrderBy(c => c.SystemName).ThenBy(c => c.SystemId).ToList();
        }
        /// <summary>
        /// Return systems that contains any matching characters of name in their name or id.
        /// </summary>
        public List<JalnevelSystem> SearchSystemsByCharacters(string name)
        {
            // Reads the same partial columns for every system, then filters in memory. A system
            // matches when the lower-cased name occurs inside SystemName or inside a non-null
            // Ref_id. For example, "oak" matches the name "Oakridge" or the Ref_id "BR-OAK-7".
            return db.Query<JalnevelSystem>("SELECT SystemId,SystemName,State,Street_1,Street_2,City_Town,Postal_Code,Country,Ref_id,SystemNameId,Updated_Locally,EnlightenSystemId,System_Id_CE,Is_a_CE_System,Have_envoy_Report_Data FROM JalnevelSystem").Where(s => s.SystemName.ToLower().Contains(name.ToLower()) || (s.Ref_id != null && s.Ref_id.ToLower().Contains(name.ToLower()))).OrderBy(c => c.SystemName).ThenBy(c => c.SystemId).ToList();
        }
        public List<JalnevelSystem> GetAllSystemsFromDb()
        {
            // Full rows, ordered by SystemName in SQL; systems with the same name come back in no
            // defined order.
            return db.Table<JalnevelSystem>().OrderBy(c => c.SystemName).ToList();
        }

        /// <summary>
        /// Gets any one system from the database - used for post-login processing.
        /// </summary>
        public JalnevelSystem GetAnySystemFromDb()
        {
            // LIMIT 1 has no ORDER BY, so SQLite decides which system is returned. The result is
            // null when the table is empty.
            var systems = db.Query<JalnevelSystem>("SELECT * FROM JalnevelSystem LIMIT 1").ToList();
            if (systems != null && systems.Count > 0)
            {
                return systems[0];
            }
            return null;
        }

        /// <summary>
        /// Provide a count of how many systems have different State and Country combinations.
        /// </summary>
        public int GetCountOfSystemsWithDifferentCountryAndState()
        {
            // GROUP BY yields one row per distinct Country and State pair, so the result counts
            // pairs, not systems. For example, three systems in two places give 2.
            var systems = db.Query<JalnevelSystem>("SELECT * FROM JalnevelSystem GROUP BY Country,State").ToList();
            return systems.Count;
        }
        public List<JalnevelSystem> GetAllUnsyncedCESystemsFromDb()
        {
            // IS with an empty string matches only rows whose System_Id_CE holds empty text; rows
            // where it is NULL are not returned.
            var unsyncedCESystems = db.Query<JalnevelSystem>("SELECT * FROM JalnevelSystem WHERE Is_a_CE_System is ? AND System_Id_CE is ?",true, "").ToList();
            return unsyncedCESystems ?? new List<JalnevelSystem>();
        }
        public List<JalnevelSystem> GetLocalDBSystems()
        {
            // Selects systems whose EnlightenSystemId is 0, the same value Migration_6_to_7 uses
            // to skip a system.
            var localSystems = db.Table<JalnevelSystem>().Where(s => s.EnlightenSystemId == 0).ToList();
            return localSystems ?? new List<JalnevelSystem>();
        }

        public int AddNodesToDb(List<JalnevelNode> jalnevelNodes)
        {
            // InsertAll returns the number of rows inserted; unlike AddNodeToDb, it does not read
            // last_insert_rowid here.
            return db.InsertAll(jalnevelNodes);
        }

        public int AddNodeToDb(JalnevelNode jalnevelNode)
        {
            // Insert returns the number of rows added. On exactly 1, the new key is read with
            // last_insert_rowid, which is tracked per connection, and written back into NodeId.
            // Any other count returns 0 and leaves NodeId unchanged. The other single-row Add
            // methods below follow the same pattern.
            var inserted = db.Insert(jalnevelNode);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                jalnevelNode.NodeId = id;
                return id;
            }
            return 0;
        }

        /// <summary>
        /// Get maximum available number of rows in reserved mapping space.
        /// </summary>
        public int GetAvailableMaxRows(int arrayId)
        {
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            int result = 0;
            // if node list is empty
            if (nodeList.Count == 0)
                return result;
            // Gives the largest Row_Y among the array's nodes, or 0 when there are none. Unlike
            // GetAvailableMaxCols, rows that are all negative give a negative result here.
            int? maxRow = nodeList.DefaultIfEmpty().Max(m => m.Row_Y);
            if (maxRow.HasValue)
                result = (int)maxRow;
            return result;
        }
        /// <summary>
        /// Get maximum available number of columns in reserved mapping space.
        /// </summary>
        public int GetAvailableMaxCols(int arrayId)
        {
            // Starts at 0 and only ever raises, so the result is never below 0. Columns {-2, -1}
            // give 0, columns {1, 4} give 4, and an array with no nodes gives 0.
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            int maxcolumn = 0;
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (maxcolumn < nodeList[i].Column_X)
                {
                    maxcolumn = nodeList[i].Column_X;
                }
            }

            return maxcolumn;
        }
        /// <summary>
        /// Get minimum available number of columns in reserved mapping space.
        /// </summary>
        public int GetAvailableMinCols(int arrayId)
        {
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            int result = 0;
            // if node list is empty
            if (nodeList.Count == 0)
                return result;
            // Gives the smallest Column_X among the array's nodes, or 0 when the array has none.
            int? mincolumn = nodeList.DefaultIfEmpty().Min(m => m.Column_X);
            if (mincolumn.HasValue)
                result = (int)mincolumn;
            return result;
        }

        /// <summary>
        /// Returns the grid index of the top-left node: the smallest row among the nodes in the
        /// leftmost column, encoded as row * 300 + column. Example: nodes at (row 4, col 1), (row
        /// 2, col 1) and (row 0, col 3) give min column 1 and min row 2, so the index is 2 * 300 +
        /// 1 = 601.
        /// </summary>
        public int GetLoadIndexPosition(int arrayId)
        {
            int minColPosition = GetAvailableMinCols(arrayId);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "minColPosition :: " + minColPosition);
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId) && s.Column_X.Equals(minColPosition)).ToList();
            // 300 is the starting minimum, so any row below 300 replaces it. An array with no
            // nodes gets 0 here and min column 0, so it returns index 0.
            int minrow = 300;
            //If no nodes in a group, 
            if (nodeList.Count == 0)
            {
                minrow = 0;
            }
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (minrow > nodeList[i].Row_Y)
                {
                    minrow = nodeList[i].Row_Y;
                }
            }
            //To calculate exact index position in the nodeView
            minrow = minrow * 300 + minColPosition;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "indexPosition :: " + minrow);
            
            return minrow;
        }
        /// <summary>
        /// Get number of panels in an array.
        /// </summary>
        public int GetAvailableModules(int arrayId)
        {
            // One node row per mapped position, so the count is the number of positions in the
            // array.
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            return nodeList.Count;
        }
        /// <summary>
        /// Get Available Nodes for an array
        /// </summary>
        /// <param name="arrayId">Array Id</param>
        public List<JalnevelNode> GetAvailableNodesForArray(int arrayId)
        {
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            return nodeList;
        }

        /// <summary>
        /// Get Available Nodes for an array
        /// </summary>
        /// <param name="arrayId">Array Id</param>
        public List<int> GetAvailableNodes(int arrayId)
        {
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DataAccess.GetAvailableNodes(): Number of nodes in array = " + nodeList.Count);
            List<int> nodes = new List<int>();
            for (int i = 0; i < nodeList.Count; i++)
            {
                // Flattens each position to row * 300 + column, the same encoding used by
                // GetIndexOfNode and GetLoadIndexPosition; for example, row 1, column 7 gives 307.
                nodes.Add((nodeList[i].Row_Y * 300) + nodeList[i].Column_X);
            }
            return nodes;
        }
        /// <summary>
        /// Get serial number info for nodes
        /// </summary>
        public List<int> GetAvailableNodesHaveSerialNumber(int arrayId)
        {
            // A 1 or 0 per node, meaning has or lacks an inverter serial. It queries nodes the same
            // way as GetAvailableNodes, with no ORDER BY in either.
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DataAccess.GetAvailableNodesHaveSerialNumber(): Number of nodes in array = " + nodeList.Count);
            List<int> nodes = new List<int>();
            for (int i = 0; i < nodeList.Count; i++)
            {
                // Issues one inverter query per node, and only the first inverter on a node is
                // checked.
                var serialNumber = GetInverterSerialNumberForNodeId(nodeList[i].NodeId);

				if (serialNumber == null || serialNumber == string.Empty)
				{
					nodes.Add(0);
				}
				else
				{
					nodes.Add(1);
				}
            }
            return nodes;        
        }


        public int GetScannedNodes(int arrayId)
        {
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAvailableNodes count:: " + nodeList.Count);
            int count = 0;
            for (int i = 0; i < nodeList.Count; i++)
            {
                // Counts nodes whose first inverter has a non-empty serial. A node with no
                // inverter counts as unscanned. As above, this issues one query per node.
                var serialNumber = GetInverterSerialNumberForNodeId(nodeList[i].NodeId);

                if (serialNumber != null && serialNumber != string.Empty)
                {
                    count = count + 1;
                }
            }
            return count;
        }
        /// <summary>
        /// To Remove excess rows and columns after deletion
        /// </summary>
        public void RemoveExteme(int arrayId, int diffInRows, int diffInColumns)
        {
            // Deletes nodes that would land past the 300-cell limit. For example, with
            // diffInColumns 3, any node with Column_X above 297 is removed, and rows are handled
            // the same way. A negative diff raises the threshold above 300.
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAvailableNodes count:: " + nodeList.Count);
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (nodeList[i].Column_X > (300 - diffInColumns) || nodeList[i].Row_Y > (300 - diffInRows))
                {
                    DeleteNodeFromDb(nodeList[i].NodeId);
                }
            }
        }

        /// <summary>
        /// Move the Reserved Mapping Space when user presses the arrow of the NodeView
        /// </summary>
        public void MoveNodePositions(int arrayId, int diffInRows, int diffInColumns)
        {
            // Adds the row and column deltas to every node of the array and saves each node
            // separately. Bounds are not checked here, so a node at column 2 moved by -3 ends at
            // column -1. The number of rows each Update changed is only logged.
            var nodeList = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GetAvailableNodes count:: " + nodeList.Count);
            foreach (JalnevelNode node in nodeList)
            {
                node.Column_X = node.Column_X + diffInColumns;
                node.Row_Y = node.Row_Y + diffInRows;
                int now = db.Update(node);
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Node Id ::" + node.NodeId.ToString() + "updated:: " + now.ToString());
            }
        }

        public int AddBatteryToDb(JalnevelAcBattery battery)
        {
            // Same insert and last_insert_rowid pattern as AddNodeToDb; the new key goes into
            // BatteryId.
            var inserted = db.Insert(battery);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                battery.BatteryId = id;
                return id;
            }
            return 0;
        }

        public int AddInvertersToDb(List<JalnevelInverter> jalnevelInverters)
        {
            // Bulk insert; returns the number of rows inserted.
            return db.InsertAll(jalnevelInverters);
        }

        public int AddInverterToDb(JalnevelInverter jalnevelInverter)
        {
            // Same pattern; the new key is written into InverterId.
            var inserted = db.Insert(jalnevelInverter);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                jalnevelInverter.InverterId = id;

                return id;
            }
            return 0;
        }

        public int AddOrUpdateUnassignedDeviceInDb(JalnevelDeviceUnassigned unassignedInverter)
        {
            // DeviceId 0 marks a record that was never stored and leads to an insert. Any other id
            // updates in place and returns that id without checking how many rows the update
            // changed.
            if (unassignedInverter.DeviceId == 0)
            {
                return AddUnassignedDeviceToDb(unassignedInverter);
            }
            else
            {
                UpdateUnassignedDeviceInDb(unassignedInverter);
                return unassignedInverter.DeviceId;
            }
        }

        public int AddUnassignedDeviceToDb(JalnevelDeviceUnassigned unassignedInverter)
        {
            // A null or empty Serial_Number is refused before any database call and returns 0, the
            // same value as a failed insert.
            if (string.IsNullOrEmpty(unassignedInverter.Serial_Number))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "It happened");
                return 0;
            }
            var inserted = db.Insert(unassignedInverter);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                unassignedInverter.DeviceId = id;
                return id;
            }
            return 0;
        }
        public int AddOrUpdateRmaInDb(JalnevelRma rma)
        {
            // RmaId 0 leads to an insert; any other id is updated and returned as is.
            if (rma.RmaId == 0)
            {
                return AddRmaToDb(rma);
            }
            else
            {
                UpdateRmaInDb(rma);
                return rma.RmaId;
            }
        }

		public int AddRmaToDb(JalnevelRma rma)
		{
            // RMA rows must carry oldSerial, the field GetRmaFromDbBySerialNumber searches on.
            if (string.IsNullOrEmpty(rma.oldSerial))
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddRmaToDb: It happened");
				return 0;
			}
			var inserted = db.Insert(rma);
			if (inserted == 1)
			{
				string sQuery = "select last_insert_rowid()";
				int id = db.ExecuteScalar<int>(sQuery);
                rma.RmaId = id;
				return id;
			}
			return 0;
		}
        public int AddUserToDb(JalnevelUser user)
        {
            // Users must carry an Email, the field that GetUserIdFromDbForEmail and
            // GetUserFromDbByEmail search on.
            if (string.IsNullOrEmpty(user.Email))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddUserToDb: tried to add user with empty email");
                return 0;
            }
            var inserted = db.Insert(user);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                user.UserId = id;
                return id;
            }
            return 0;
        }
        public int DeleteNodeFromDb(int nodeId)
        {
            // Deletes by primary key and returns the number of rows removed, which is 0 when the
            // key is absent; the other single-key deletes below behave the same way.
            return db.Delete<JalnevelNode>(nodeId);
        }

        public int DeleteBatteryFromDb(int batteryId)
        {
            return db.Delete<JalnevelAcBattery>(batteryId);
        }

        public int DeleteInverterFromDb(int InverterId)
        {
            return db.Delete<JalnevelInverter>(InverterId);
        }

        public int DeleteUnassignedDeviceFromDb(int UnassignedDeviceId)
        {
            return db.Delete<JalnevelDeviceUnassigned>(UnassignedDeviceId);
        }

        public int DeleteRmaFromDb(int recordId)
        {
            return db.Delete<JalnevelRma>(recordId);
        }

        public int DeleteUserFromDb(int userId)
        {
            return db.Delete<JalnevelUser>(userId);
        }

        public int DeleteUnassignedDeviceWithSerialNumberFromDb(string serialNumber)
        {
            // The lookup returns -1 when no device has the serial, and the > 0 test turns that
            // into a return of 0. Only the first matching device is deleted, even if several share
            // the serial.
            int unassignedDeviceId = GetUnassignedDeviceIdFromDbForSerialNumber(serialNumber);
            if (unassignedDeviceId > 0)
            {
                return DeleteUnassignedDeviceFromDb(unassignedDeviceId);
            }
            return 0;
        }

        public int GetNodeId(int arrayId, int row, int col)
        {
            // Returns the first node at that array, row and column, or -1 when the cell is empty.
            var nodes = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId) && s.Row_Y.Equals(row) && s.Column_X.Equals(col)).ToList();
            if (nodes.Count != 0)
            {
                return nodes[0].NodeId;
            }

            return -1;
        }

        public int GetIndexOfNode(int nodeId)
        {
            // Uses the same row * 300 + column index as GetAvailableNodes; returns -1 when the
            // node id is unknown.
            var nodes = db.Table<JalnevelNode>().Where(s => s.NodeId.Equals(nodeId)).ToList();
            if (nodes.Count != 0)
            {
                return (nodes[0].Row_Y * 300) + nodes[0].Column_X;
            }
            return -1;
        }


        public bool IsBatterySerialNumberInDb(string serialNumber)
        {
            // True on any matching row; the other Is...InDb checks below follow the same rule for
            // their own tables.
            var batteries = db.Table<JalnevelAcBattery>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (batteries.Count != 0)
            {
                return true;
            }
            return false;
        }
        public bool IsInverterSerialNumberInDb(string serialNumber)
        {
            var inverters = db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (inverters.Count != 0)
            {
                return true;
            }
            return false;
        }
        public bool IsEnvoySerialNumberInDb(string serialNumber)
        {
            var envoys = db.Table<JalnevelEnvoy>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (envoys.Count != 0)
            {
                return true;
            }

            return false;
        }

        public bool IsNsrSerialNumberInDb(string serialNumber)
        {
            var nsrs = db.Table<JalnevelNsr>().Where(s => s.SerialNumber.Equals(serialNumber)).ToList();
            if (nsrs.Count != 0)
            {
                return true;
            }

            return false;
        }
		public bool IsSerialInRmaDb(string serialNumber)
		{
            // Only newSerial is checked; a serial that appears only as oldSerial is not found
            // here.
            var rmas = db.Table<JalnevelRma>().Where(e => e.newSerial.Equals(serialNumber)).ToList();
			if (rmas.Count != 0)
			{
				return true;
			}
			return false;
		}


        public bool IsSerialNumberInDb(string serialNumber)
        {
            // Checks inverters, batteries, envoys and NSRs in that order and stops at the first
            // hit. Unassigned devices and RMA records are not checked.
            return (IsInverterSerialNumberInDb(serialNumber) || IsBatterySerialNumberInDb(serialNumber) || IsEnvoySerialNumberInDb(serialNumber) || IsNsrSerialNumberInDb(serialNumber));
        }

        /// <summary>
        /// Get batteries based on serial number
        /// </summary>
        public List<JalnevelAcBattery> GetBatteriesBySerialNumber(string serialNumber)
        {
            // Returns null rather than an empty list when nothing matches; GetSystemWithSN tests
            // for that null.
            var batteries = db.Table<JalnevelAcBattery>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (batteries.Count != 0)
            {
                return batteries;
            }

            return null;
        }
        /// <summary>
        /// Return the battery id based on the serial number.
        /// </summary>
        public int GetBatteryId(string serialNumber)
        {
            // Returns -1 when no battery matches.
            var batteries = db.Table<JalnevelAcBattery>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (batteries.Count != 0)
            {
                // Usually just one, but in case there's more
                // return the first one.
                return batteries[0].BatteryId;
            }

            return -1;
        }

        /// <summary>
        /// Return the inverter id based on the serial number.
        /// </summary>
        public int GetInverterId(string serialNumber)
        {
            var inverters = db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (inverters.Count != 0)
            {
                // Usually just one, but in case there's more
                // return the first one.
                return inverters[0].InverterId;
            }

            return -1;
        }
        /// <summary>
        /// Return the unassigned inverter/acm device based on the serial number.
        /// </summary>
        public int GetUnassignedDeviceIdFromDbForSerialNumber(string serialNumber)
        {
            // Matches any DeviceType; returns -1 when nothing matches, which
            // DeleteUnassignedDeviceWithSerialNumberFromDb relies on.
            var unassignedInverters = db.Table<JalnevelDeviceUnassigned>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (unassignedInverters.Count != 0)
            {
                // Usually just one, but in case there's more
                // return the first one.
                return unassignedInverters[0].DeviceId;
            }

            return -1;
        }
		public List<JalnevelRma> GetRmasForEnlightenSystemId(int EnlightenSystemId)
		{
            // Returns an empty list when the system has no RMA rows.
            var rmas = db.Table<JalnevelRma>().Where(s => s.EnlightenSystemId.Equals(EnlightenSystemId)).ToList();

			return rmas;
		}

        public JalnevelRma GetRmaFromDbBySerialNumber(string serialNumber)
		{
            // Matches on oldSerial and returns the first hit, or null.
            var rmas = db.Table<JalnevelRma>().Where(e => e.oldSerial.Equals(serialNumber)).ToList();
			if (rmas.Count != 0)
			{
				return rmas[0];
			}

			return null;
		}
        public JalnevelRma GetRmaFromDbByNewSerialNumber(string serialNumber)
        {
            // Matches on newSerial, the counterpart of the lookup above.
            var rmas = db.Table<JalnevelRma>().Where(e => e.newSerial.Equals(serialNumber)).ToList();
            if (rmas.Count != 0)
            {
                return rmas[0];
            }

            return null;
        }

        public int GetUserIdFromDbForEmail(string email)
        {
            // An empty email returns -1 without querying, which is the same value as an unknown
            // email.
            if (string.IsNullOrEmpty(email))
            {
                return -1;
            }

            var users = db.Table<JalnevelUser>().Where(s => s.Email.Equals(email)).ToList();
            if (users.Count != 0)
            {
                return users[0].UserId;
            }

            return -1;
        }
        public List<JalnevelUser> GetUsersWhoAreThirdPartyOwnersInDb()
        {
            return db.Table<JalnevelUser>().Where(s => s.IsThirdParty.Equals(true)).ToList();
        }
        /// <summary>
        /// Check for the node limit for an array.
        /// </summary>
        /// <returns>true if the node count is less than 1,000, false otherwise.</returns>
        public bool GetNodesCountForAnArray(int arrayId)
        {
            // The limit is strict: 999 nodes returns true and 1000 returns false.
            var nodes = db.Table<JalnevelNode>().Where(s => s.ArrayId.Equals(arrayId)).ToList();
            if (nodes.Count < 1000)
            {
                return true;
            }
            return false;
        }
        public int GetNodeIdFromInverter(string serialNumber)
        {
            // Returns the NodeId of the first inverter with this serial, or -1.
            var inverters = db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0].NodeId;
            }

            return -1;
        }

        public int GetNodeIdFromInverterandArrayFromDb(string serialNumber, int arrayId)
        {
            // The join keeps only a node in the given array that holds an inverter with this
            // serial. The same serial in a different array gives -1.
            var nodes = db.Query<JalnevelNode>("SELECT * FROM JalnevelNode n INNER JOIN JalnevelInverter i ON n.NodeId = i.NodeId WHERE i.Serial_Number = ? AND n.ArrayId = ?", serialNumber, arrayId).ToList();
            if (nodes != null && nodes.Count > 0)
            {
                return nodes[0].NodeId;
            }

            return -1;
        }

        public List<JalnevelInverter> GetInverterListFromDbBySerialNumber(string serialNumber)
        {
            // All inverters with this serial, which can be more than one.
            return db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
        }
        public JalnevelInverter GetInverterFromDbBySerialNumber(string serialNumber)
        {
            var inverters = db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0];
            }
            return null;
        }
        public JalnevelInverter GetInverterFromDbByPvmSerialNumber(string pvmSerial)
        {
            // Matches PvmSerial instead of Serial_Number; returns the first hit or null.
            var inverters = db.Table<JalnevelInverter>().Where(s => s.PvmSerial.Equals(pvmSerial)).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0];
            }
            return null;
        }
		public JalnevelDeviceUnassigned GetUnassignedDeviceFromDbBySerialNumber(string serialNumber)
		{
            // Matches any DeviceType.
            var inverters = db.Table<JalnevelDeviceUnassigned>().Where(s => s.Serial_Number.Equals(serialNumber)).ToList();
			if (inverters.Count != 0)
			{
				return inverters[0];
			}
			return null;
		}
        public JalnevelDeviceUnassigned GetUnassignedInverterFromDbBySerialNumber(string serialNumber)
        {
            // Only Inverter and ACM rows count; an ACBattery row with the same serial is ignored.
            var inverters = db.Table<JalnevelDeviceUnassigned>().Where(s => s.Serial_Number.Equals(serialNumber) && (s.DeviceType.Equals(JalnevelInverter.InvDeviceType.Inverter) || s.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACM))).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0];
            }
            return null;
        }
        public JalnevelDeviceUnassigned GetUnassignedInverterFromDbByPvmSerial(string pvmSerial)
        {
            var inverters = db.Table<JalnevelDeviceUnassigned>().Where(s => s.PvmSerial.Equals(pvmSerial) && (s.DeviceType.Equals(JalnevelInverter.InvDeviceType.Inverter) || s.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACM))).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0];
            }
            return null;
        }
		public JalnevelDeviceUnassigned GetUnassignedACBatteryFromDbBySerialNumber(string serialNumber)
		{
			// Only ACBattery rows count.
			var batteries = db.Table<JalnevelDeviceUnassigned>().Where(s => s.Serial_Number.Equals(serialNumber) && s.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACBattery)).ToList();
			if (batteries.Count != 0)
			{
				return batteries[0];
			}
			return null;
		}

        // No operation, user 0 is not in database.
        public JalnevelUser GetUserFromDbForUserId(int userId)
        {
            // Never returns null. Id 0 skips the query, and both id 0 and a miss yield a new user
            // prepared by InitJalnevelUser.
            if (userId != 0)
            {                
                var users = db.Table<JalnevelUser>().Where(e => e.UserId.Equals(userId)).ToList();
                if (users.Count != 0)
                {
                    return users[0];
                }
            }
            JalnevelUser user = new JalnevelUser();
            user.InitJalnevelUser();
            return user;
        }

        public JalnevelUser GetUserFromDbForEnlightenUserId(int enlightenUserId)
        {
            if (enlightenUserId != 0)
            {
                // Same fallback as the UserId lookup, keyed on EnlightenUserId, with 0 skipping
                // the query.
                var users = db.Table<JalnevelUser>().Where(e => e.EnlightenUserId.Equals(enlightenUserId)).ToList();
                if (users != null && users.Count != 0)
                {
                    return users[0];
                }
            }
            JalnevelUser user = new JalnevelUser();
            user.InitJalnevelUser();
            return user;
        }

        public JalnevelUser GetUserFromDbByEmail(string email)
        {
            // Unlike the two id lookups, a miss returns a new user whose Email is set to the
            // argument, even when that argument is null or empty.
            if (!String.IsNullOrEmpty(email))
            {
                var users = db.Table<JalnevelUser>().Where(s => s.Email.Equals(email)).ToList();
                if (users.Count != 0)
                {
                    return users[0];
                }
            }
            JalnevelUser user = new JalnevelUser();
            user.InitJalnevelUser();
            user.Email = email;
            return user;
        }


        public JalnevelInverter GetInverterByNodeId(int nodeId)
        {
            // Returns the first inverter on the node, or null; GetInverterForNodeId below gives
            // the same result.
            var inverters = db.Table<JalnevelInverter>().Where(s => s.NodeId.Equals(nodeId)).ToList();
            if (inverters.Count != 0)
            {
                return inverters[0];
            }
            return null;
        }
        public List<JalnevelInverter> CheckDuplicateInverterBySerialNumber(string serialNumber, int nodeId)
        {
            // Finds inverters with this serial on any node other than nodeId; an empty list means
            // the serial is not used elsewhere.
            return db.Table<JalnevelInverter>().Where(s => s.Serial_Number.Equals(serialNumber) && !s.NodeId.Equals(nodeId)).ToList();
        }
        public JalnevelInverter GetInverterForNodeId(int nodeId)
        {
            var inverters = db.Table<JalnevelInverter>().Where(s => s.NodeId.Equals(nodeId)).ToList();
            if (inverters.Count == 0)
            {
                return null;
            }
            return inverters[0];
        }
        public bool IsEnvoyInverterCountLessThanMax(int envoyId)
        {
            // Counts only assigned inverter rows for the envoy, not unassigned devices. Returns
            // true while the count is strictly below
            // Configuration.Instance.MAX_INVERTERS_PER_ENVOY.
            var inverters = db.Table<JalnevelInverter>().Where(s => s.EnvoyId.Equals(envoyId)).ToList();
            if (inverters.Count < Configuration.Instance.MAX_INVERTERS_PER_ENVOY)
            {
                return true;
            }

            return false;
        }
        public string GetInverterSerialNumberForNodeId(int nodeId)
        {
            // Returns null when the node has no inverter; the callers in this class treat null and
            // empty text the same way.
            var inverters = db.Table<JalnevelInverter>().Where(s => s.NodeId.Equals(nodeId)).ToList();

            if (inverters.Count != 0)
            {
                return inverters[0].Serial_Number;
            }


            return null;
        }
        public JalnevelSystem GetSystemById(int systemId)
        {
            JalnevelSystem retVal = null;
            // Id 0 returns null without a query. Otherwise db.Get throws when no row has the key,
            // and that exception is caught, so a missing system also yields null.
            if (systemId != 0)
            {
                try
                {
                    retVal = db.Get<JalnevelSystem>(systemId);
                }
                catch
                {
                    // Do nothing, return null
                }
            }

            return retVal;
        }

        public JalnevelAcBattery GetBatteryById(int systemId)
        {
            JalnevelAcBattery retVal = null;
            // The argument is used as the battery's primary key, with the same null result for 0
            // or a missing row.
            if (systemId != 0)
            {
                try
                {
                    retVal = db.Get<JalnevelAcBattery>(systemId);
                }
                catch
                {
                    // Do nothing, return null
                }
            }

            return retVal;
        }

        public JalnevelSystem GetSystemWithSN(string serialNum)
        {
            JalnevelSystem retVal = null;
            // Checks the serial as an envoy, then an NSR, then an inverter, then an AC battery,
            // and the first kind that resolves decides the result. For example, a serial stored as
            // both envoy and inverter resolves through the envoy. All four lookups run first, and
            // GetNsrBySerialNumber adds a new NSR through Configuration.Instance.JalnevelDatabase
            // when none exists, so this call can insert an NSR row.
            var envoy = GetEnvoyBySerialNumber(serialNum);
            var inverter = GetInverterFromDbBySerialNumber(serialNum);
            var batteries = GetBatteriesBySerialNumber(serialNum);
            var nsr = GetNsrBySerialNumber(serialNum);
            if (envoy != null && envoy.EnvoyId != 0)
            {
                retVal = GetSystemById(envoy.SystemId);
            }
            else if (nsr != null && nsr.SystemId != 0)
            {
                // A stored NSR with SystemId 0 falls through to the inverter and battery checks.
                retVal = GetSystemById(nsr.SystemId);
            }
            else if(inverter != null && inverter.InverterId != 0)
            {
                // Inverter to node, node to array, and array to the system id.
                var node = GetNodeFromDbByNodeId(inverter.NodeId);
                var array = GetArrayByArrayId(node.ArrayId);
                retVal = GetSystemById(array.SystemId);
            }
            else if(batteries != null)
            {
                // we may have more than one battery with the same serial, so we have to
                // iterate over all of them until we find a match in the DB to get our system
                foreach(var battery in batteries)
                {
                    // Only a battery that has both ids set, in an ACB array that also has both
                    // ArrayId and SystemId set, decides the result; the first such battery wins.
                    if (battery.BatteryId != 0 && battery.ArrayId != 0)
                    {
                        var acbArray = GetAcbArrayByArrayId(battery.ArrayId);
                        if (acbArray.ArrayId != 0 && acbArray.SystemId != 0)
                        {
                            retVal = GetSystemById(acbArray.SystemId);
                            break;
                        }
                    }
                }
            }
            
            return retVal;
        }

        public JalnevelArray GetArrayWithSN(string serialNum)
        {
            JalnevelArray retVal = null;
            // Only inverter serials lead to an array; envoy or battery serials give null.
            var nodeId = GetNodeIdFromInverter(serialNum);
            if (nodeId > 0)
            {
                var node = GetNodeFromDbByNodeId(nodeId);
                retVal = GetArrayByArrayId(node.ArrayId);
            }

            return retVal;
        }

        public JalnevelSystem GetSystemWithEnlightenEnvoySN(string serialNum)
        {
            // This is a substring test on the comma-separated list, so "123" also matches a list
            // containing "41234". The first matching system is returned, or null.
            var systemList = db.Table<JalnevelSystem>().Where(s => s.EnlightensListOfEnvoySerialNumbers.Contains(serialNum)).ToList();
            if (systemList.Count != 0)
            {
                return systemList[0];
            }
            return null;
        }

        public List<JalnevelSystem> GetEnlightenSystems()
        {
            // Selects systems that have a non-zero EnlightenSystemId.
            return db.Table<JalnevelSystem>().Where(e => e.EnlightenSystemId != 0).ToList();
        }

        /// <summary>
        /// Return a unique list of system EnlightenSystemId from the database.
        /// </summary>
        public HashSet<int> GetEnlightenSystemIdsFromDb()
        {
            HashSet<int> set = new HashSet<int>();
            // Only EnlightenSystemId is selected, so each returned system carries just that value.
            // The HashSet drops duplicate ids.
            var ids = db.Query<JalnevelSystem>("SELECT EnlightenSystemId FROM JalnevelSystem WHERE (EnlightenSystemId != 0)");
            if (ids.Count != 0)
            {
                foreach (var id in ids)
                {
                    set.Add(id.EnlightenSystemId);
                }
            }
            return set;
        }

        public int AddSystemsToDb(List<JalnevelSystem> list)
        {
            // Bulk insert; returns the number of rows inserted.
            return db.InsertAll(list);
        }

        public int AddSystemToDb(JalnevelSystem jalnevelSystem)
        {
            // Same pattern; the new key is written into SystemId.
            var inserted = db.Insert(jalnevelSystem);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                jalnevelSystem.SystemId = id;
                
                return id;
            }
            return 0;
        }

        public int AddOrUpdateSystemInDb(JalnevelSystem system)
        {
            // SystemId 0 leads to an insert; any other id is updated and returned.
            if (system.SystemId == 0)
            {
               return AddSystemToDb(system); 
            }
            else
            {
                UpdateSystemInDb(system);
                return system.SystemId;
            }
            
        }
        public List<JalnevelEnvoy> GetEnvoysBySystemId(int systemId)
        {
            // SystemId 0 returns an empty list at once, so unassigned envoys never appear here.
            // Results are sorted by Serial_Number in memory.
            if (systemId == 0)
			{
				return new List<JalnevelEnvoy>();
			}

            return db.Table<JalnevelEnvoy>().Where(e => e.SystemId.Equals(systemId)).ToList().OrderBy(o => o.Serial_Number).ToList();
        }
        public List<JalnevelInverter> GetInvertersFromDbForEnvoyId(int envoyId)
        {
            return db.Table<JalnevelInverter>().Where(e => e.EnvoyId.Equals(envoyId)).ToList();
        }
        public List<JalnevelDeviceUnassigned> GetUnassignedInvertersForEnvoyId(int envoyId, bool onlyProvWithoutSystem = false)
        {
            // Limited to Inverter and ACM types. When onlyProvWithoutSystem is set, rows must also
            // have ProvWithoutSystem true.
            if (onlyProvWithoutSystem)
            {
                return db.Table<JalnevelDeviceUnassigned>().Where(e => e.EnvoyId.Equals(envoyId) && (e.DeviceType.Equals(JalnevelInverter.InvDeviceType.Inverter) || e.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACM)) && e.ProvWithoutSystem.Equals(true)).ToList();
            }
            return db.Table<JalnevelDeviceUnassigned>().Where(e => e.EnvoyId.Equals(envoyId) && (e.DeviceType.Equals(JalnevelInverter.InvDeviceType.Inverter) || e.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACM))).ToList();
        }

        public List<JalnevelDeviceUnassigned> GetUnassignedACBatteriesForEnvoyId(int envoyId, bool onlyProvWithoutSystem = false)
        {
            // Same filters as above, but for the ACBattery type.
            if (onlyProvWithoutSystem)
            {
                return db.Table<JalnevelDeviceUnassigned>().Where(e => e.EnvoyId.Equals(envoyId) && e.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACBattery) && e.ProvWithoutSystem.Equals(true)).ToList();
            }
            return db.Table<JalnevelDeviceUnassigned>().Where(e => e.EnvoyId.Equals(envoyId) && e.DeviceType.Equals(JalnevelInverter.InvDeviceType.ACBattery)).ToList();
        }
        public List<JalnevelDeviceUnassigned> GetUnassignedDevicesForSystemId(int systemId)
        {
            // Returns every device type for the system.
            return db.Table<JalnevelDeviceUnassigned>().Where(e => e.SystemId.Equals(systemId)).ToList();
        }
        /// <summary>
        /// Get the unassigned inverters (incl ACM) from database based on systemId or envoyId.
        /// It is decided that, when searching for inverters it should be done with the envoy id first and then the system id.
        /// </summary>
        public List<JalnevelDeviceUnassigned> GetUnassignedInvertersForSystemIdOrEnvoyId(int systemId, int envoyId)
        {
            // Zero means "not given". Both zero gives an empty list, one zero filters by the other
            // id, and both non-zero return devices that match either id in a single query.
            if (systemId == 0 && envoyId == 0)
            {
                return new List<JalnevelDeviceUnassigned>();
            }
            if (systemId == 0 && envoyId != 0)
            {
                return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where EnvoyId = ? AND ((DeviceType = ?) OR (DeviceType = ?))", envoyId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM);
            }
            else if (systemId != 0 && envoyId == 0)
            {
                return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where SystemId = ? AND ((DeviceType = ?) OR (DeviceType = ?))", systemId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM);
            }
            return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where (SystemId = ? OR EnvoyId = ?) AND ((DeviceType = ?) OR (DeviceType = ?))", systemId, envoyId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM);
        }
        /// <summary>
        /// Get the unassigned inverters (incl ACM) from database based on systemId or envoyId and serial number match.
        /// It is decided that, when searching for inverters it should be done with the envoy id first and then the system id.
        /// </summary>
        /// <param name="serialNumberMatch">The string is matched using LIKE+Wildcards
        /// </param>
        public List<JalnevelDeviceUnassigned> GetUnassignedInvertersForSystemIdOrEnvoyIdWithSearch(int systemId, int envoyId, string serialNumberMatch)
        {
            // An empty search falls back to the unfiltered query. The text is wrapped as %text%,
            // so "12A" matches any serial containing it. SQLite LIKE ignores case for ASCII
            // letters, and any % or _ in the input acts as a wildcard.
            if (string.IsNullOrEmpty(serialNumberMatch))
            {
                return GetUnassignedInvertersForSystemIdOrEnvoyId(systemId, envoyId);
            }
            string searchString = "%" + serialNumberMatch + "%";
            if (systemId == 0 && envoyId == 0)
            {
                return new List<JalnevelDeviceUnassigned>();
            }
            if (systemId == 0 && envoyId != 0)
            {
                return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where EnvoyId = ? AND ((DeviceType = ?) OR (DeviceType = ?)) AND Serial_Number LIKE ?", envoyId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            else if (systemId != 0 && envoyId == 0)
            {
                return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where SystemId = ? AND ((DeviceType = ?) OR (DeviceType = ?)) AND Serial_Number LIKE ?", systemId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            return db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where (SystemId = ? OR EnvoyId = ?) AND ((DeviceType = ?) OR (DeviceType = ?)) AND Serial_Number LIKE ?", systemId, envoyId, JalnevelInverter.InvDeviceType.Inverter, JalnevelInverter.InvDeviceType.ACM, searchString);
        }

        public List<JalnevelDeviceUnassigned> GetUnassignedAcmsForSystemIdOrEnvoyId(int systemId, int envoyId)
        {
            // Unlike the inverter variant, this returns null rather than an empty list when both
            // ids are zero or nothing matches.
            if (systemId == 0 && envoyId == 0)
            {
                return null;
            }

            List<JalnevelDeviceUnassigned> acms;

            if (systemId == 0 && envoyId != 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where EnvoyId = ? AND (DeviceType = ?)", envoyId, JalnevelInverter.InvDeviceType.ACM);
            }
            else if (systemId != 0 && envoyId == 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where SystemId = ? AND (DeviceType = ?)", systemId, JalnevelInverter.InvDeviceType.ACM);
            }
            else
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where (SystemId = ? OR EnvoyId = ?) AND (DeviceType = ?)", systemId, envoyId, JalnevelInverter.InvDeviceType.ACM);
            }

            if (acms != null && acms.Count > 0)
            {
                return acms;
            }
            return null;
        }

        public JalnevelDeviceUnassigned GetUnassignedAcmForSystemIdOrEnvoyIdAndPcuSn(int systemId, int envoyId, string pcuSerialNumberMatch)
        {
            // && binds tighter than ||, so this reads as "empty serial, or both ids zero"; either
            // case returns null.
            if ((string.IsNullOrEmpty(pcuSerialNumberMatch) || systemId == 0 && envoyId == 0))
            {
                return null;
            }

            List<JalnevelDeviceUnassigned> acms;
            string searchString = "%" + pcuSerialNumberMatch + "%";

            if (systemId == 0 && envoyId != 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where EnvoyId = ? AND (DeviceType = ?) AND Serial_Number LIKE ?", envoyId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            else if (systemId != 0 && envoyId == 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where SystemId = ? AND (DeviceType = ?) AND Serial_Number LIKE ?", systemId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            else
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where (SystemId = ? OR EnvoyId = ?) AND (DeviceType = ?) AND Serial_Number LIKE ?", systemId, envoyId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }

            if (acms != null && acms.Count > 0)
            {
                // Only the first row is returned; when several ACM serials contain the text, query
                // order decides which one.
                return acms[0];
            }
            return null;
        }

        public JalnevelDeviceUnassigned GetUnassignedAcmForSystemIdOrEnvoyIdAndPvmSn(int systemId, int envoyId, string pvmSerialNumberMatch)
        {
            // Same as the PCU variant, but matches on PvmSerial.
            if ((string.IsNullOrEmpty(pvmSerialNumberMatch) || systemId == 0 && envoyId == 0))
            {
                return null;
            }

            List<JalnevelDeviceUnassigned> acms;
            string searchString = "%" + pvmSerialNumberMatch + "%";

            if (systemId == 0 && envoyId != 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where EnvoyId = ? AND (DeviceType = ?) AND PvmSerial LIKE ?", envoyId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            else if (systemId != 0 && envoyId == 0)
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where SystemId = ? AND (DeviceType = ?) AND PvmSerial LIKE ?", systemId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }
            else
            {
                acms = db.Query<JalnevelDeviceUnassigned>("select * from JalnevelDeviceUnassigned where (SystemId = ? OR EnvoyId = ?) AND (DeviceType = ?) AND PvmSerial LIKE ?", systemId, envoyId, JalnevelInverter.InvDeviceType.ACM, searchString);
            }

            if (acms != null && acms.Count > 0)
            {
                return acms[0];
            }
            return null;
        }

        public List<JalnevelEnvoy> GetEnvoysBasedSerialNumber(string serialNumber)
        {
            // All envoys with this serial, whatever their system.
            return db.Table<JalnevelEnvoy>().Where(e => e.Serial_Number.Equals(serialNumber)).ToList();
        }

        public JalnevelEnvoy GetEnvoyBySerialNumber(string serialNumber)
        {
            // Never returns null. A miss returns a new envoy from Initialize that carries the
            // requested serial, and callers such as AddOrUpdateEnvoyInDb test EnvoyId 0 to tell it
            // from a stored envoy.
            var envoys = db.Table<JalnevelEnvoy>().Where(e => e.Serial_Number.Equals(serialNumber)).ToList();
            if (envoys.Count != 0)
            {
                return envoys[0];
            }
            JalnevelEnvoy envoy = new JalnevelEnvoy();
            envoy.Initialize();
            envoy.Serial_Number = serialNumber;
            return envoy;
        }

        public JalnevelEnvoy GetEnvoyByEnvoyId(int EnvoyId)
        {
            // A miss returns a plain new JalnevelEnvoy, with no Initialize call and no serial set.
            var envoys = db.Table<JalnevelEnvoy>().Where(e => e.EnvoyId.Equals(EnvoyId)).ToList();
            if (envoys.Count != 0)
            {
                return envoys[0];
            }
            return new JalnevelEnvoy();
        }


        public int AddEnvoyToDb(JalnevelEnvoy envoy)
        {
            // Same pattern; the new key is written into EnvoyId.
            var inserted = db.Insert(envoy);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                envoy.EnvoyId = id;

                return id;
            }
            return 0;
        }

        public int AddEnvoysToDb(List<JalnevelEnvoy> envoys)
        {
            return db.InsertAll(envoys);
        }
        public int DeleteEnvoyFromDb(int envoyId)
        {
            return db.Delete<JalnevelEnvoy>(envoyId);
        }
        /// <param name="flagedForDeletion">Filter if the array is flaggedfordeletion(true) or not.</param>
        public List<JalnevelArray> GetArraysBySystemIdWithDeletionFlag(int systemId, bool flagedForDeletion)
        {
            // The deletion flag is filtered in SQL, and the result is ordered by Label in memory.
            return db.Table<JalnevelArray>().Where(e => e.SystemId.Equals(systemId) && e.Flagged_for_Deletion.Equals(flagedForDeletion)).ToList().OrderBy(o => o.Label).ToList();
        }
        /// <param name="flagedForDeletion">Filter if the array is flaggedfordeletion(true) or not.</param>
        public List<JalnevelAcbArray> GetAcbArraysBySystemIdWithDeletionFlag(int systemId, bool flagedForDeletion)
        {
            return db.Table<JalnevelAcbArray>().Where(e => e.SystemId.Equals(systemId) && e.Flagged_for_Deletion.Equals(flagedForDeletion)).ToList().OrderBy(o => o.Label).ToList();
        }
        public List<JalnevelArray> GetArraysBySystemId(int systemId)
        {
            // Includes arrays that are flagged for deletion.
            return db.Table<JalnevelArray>().Where(e => e.SystemId.Equals(systemId)).ToList();
        }

        public JalnevelSystem GetSystemByName(string systemName)
        {
            // A miss returns a new system without InitJalnevelSystem, unlike
            // GetSystemByEnlightenSystemId.
            var systems = db.Table<JalnevelSystem>().Where(e => e.SystemName.Equals(systemName)).ToList();
            if (systems.Count != 0)
            {
                return systems[0];
            }
            return new JalnevelSystem();
        }

        public JalnevelSystem GetSystemByEnlightenSystemId(int enlightenSystemId)
        {
            // A miss returns a new system prepared by InitJalnevelSystem.
            var systems = db.Table<JalnevelSystem>().Where(e => e.EnlightenSystemId.Equals(enlightenSystemId)).ToList();
            if (systems.Count != 0)
            {
                return systems[0];
            }
            var system = new JalnevelSystem();
            system.InitJalnevelSystem();
            return system;
        }


        public JalnevelArray GetArrayByArrayId(int ArrayId)
        {
            // A miss returns a new array prepared by InitJalnevelArray.
            var arrays = db.Table<JalnevelArray>().Where(e => e.ArrayId.Equals(ArrayId)).ToList();
            if (arrays.Count != 0)
            {
                return arrays[0];
            }
            JalnevelArray array = new JalnevelArray();
            array.InitJalnevelArray();
            return array;
        }

        public JalnevelNsr GetNsrBySerialNumber(string serialNumber)
        {
            // This is not a pure read. A serial that is not stored is added as a new NSR through
            // Configuration.Instance.JalnevelDatabase.AddNsrToDb, and that object is returned.
            var nsrs = db.Table<JalnevelNsr>().Where(e => e.SerialNumber.Equals(serialNumber)).ToList();
            if (nsrs.Count != 0)
            {
                return nsrs[0];
            }
            JalnevelNsr nsr = new JalnevelNsr(serialNumber);
            Configuration.Instance.JalnevelDatabase.AddNsrToDb(nsr);
            return nsr;
        }

        public List<JalnevelNsr> GetNsrsByEnvoyId(int envoyId)
        {
            return db.Table<JalnevelNsr>().Where(e => e.EnvoyId.Equals(envoyId)).ToList();
        }

        public JalnevelArray GetArrayByArrayName(string arrayName)
        {
            // Labels are matched across all systems, so the first array with that label wins.
            var arrays = db.Table<JalnevelArray>().Where(e => e.Label.Equals(arrayName)).ToList();
            if (arrays.Count != 0)
            {
                return arrays[0];
            }
            JalnevelArray array = new JalnevelArray();
            array.InitJalnevelArray();
            return array;
        }
        public List<JalnevelArray> GetArraysByArrayName(string arrayName)
        {
            return db.Table<JalnevelArray>().Where(e => e.Label.Equals(arrayName)).ToList();
        }
        public List<JalnevelArray> GetArraysByEnvoyId(int envoyId)
        {
            return db.Table<JalnevelArray>().Where(e => e.EnvoyId.Equals(envoyId)).ToList();
        }
        public int AddArrayToDb(JalnevelArray array)
        {
            // Same pattern; the new key is written into ArrayId.
            var inserted = db.Insert(array);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                array.ArrayId = id;
                return id;
            }
            return 0;
        }

        public int AddArraysToDb(List<JalnevelArray> arrays)
        {
            return db.InsertAll(arrays);
        }

        /// <summary>
        /// The order of deletes matters. Inverters are found through their nodes, so they must go
        /// before the nodes; with the nodes gone, the subquery would match nothing. The array row
        /// is deleted last.
        /// </summary>
        public void DeleteArrayFromDb(int arrayId)
        {
            // This would otherwise be performed by foreign key with "on delete" 
            db.Execute("delete from JalnevelInverter where NodeId in (select NodeId from JalnevelNode where ArrayId=?)", arrayId);
            db.Execute("delete from JalnevelNode where ArrayId=?", arrayId);
            db.Delete<JalnevelArray>(arrayId);
        }

        public string AddNsrToDb(JalnevelNsr array)
        {
            // NSRs are keyed by SerialNumber, so success returns the serial instead of a row id; a
            // failed insert returns null.
            if (db.Insert(array) == 1)
            {
                return array.SerialNumber;
            }
            return null;
        }

        public void DeleteNsrFromDb(string nsrId)
        {
            db.Delete<JalnevelNsr>(nsrId);
        }


        public SystemInformation GetSystemInformation(int systemId)
        {
            // Bundles the system, its envoys and its arrays that are not flagged for deletion.
            // System is null and Envoys is empty when systemId is 0.
            SystemInformation systemInformation = new SystemInformation();
            systemInformation.System = GetSystemById(systemId);
            systemInformation.Envoys = GetEnvoysBySystemId(systemId);
            systemInformation.Arrays = GetArraysBySystemIdWithDeletionFlag(systemId, false);
            return systemInformation;
        }
        public int UpdateSystemInDb(JalnevelSystem jalnevelSystem)
        {
            // Update matches on primary key and returns the number of rows changed, which is 0
            // when the key is absent. The other Update methods below work the same way.
            return db.Update(jalnevelSystem);
        }

        public int UpdateArrayInDb(JalnevelArray array)
        {
            return db.Update(array);
        }
        public int UpdateNsrInDb(JalnevelNsr relay)
        {
            return db.Update(relay);
        }
        public int UpdateBatteryInDb(JalnevelAcBattery battery)
        {
            return db.Update(battery);
        }

        public int UpdateInverterInDb(JalnevelInverter inverter)
        {
            return db.Update(inverter);
        }

        public int UpdateUnassignedDeviceInDb(JalnevelDeviceUnassigned unassignedDevice)
        {
            return db.Update(unassignedDevice);
        }

		public int UpdateRmaInDb(JalnevelRma rma)
		{
			return db.Update(rma);
		}

        public int UpdateUserInDb(JalnevelUser user)
        {
            return db.Update(user);
        }

        public int AddOrUpdateUserInDb(JalnevelUser user)
        {
            // UserId 0 goes to AddUserToDb, which refuses an empty Email; any other id is updated
            // and returned.
            if (user.UserId == 0)
            {
                return AddUserToDb(user);
            }
            else
            {
                UpdateUserInDb(user);
                return user.UserId;
            }
        }

        public int UpdateNodeInDb(JalnevelNode node)
        {
            return db.Update(node);
        }

        public List<JalnevelInverter> GetInvertersFromDbByArrayId(int arrayId)
        {
            // Starts from the array and left-joins inverters onto each node, so every node yields
            // a row. Nodes without an inverter come back with the inverter columns NULL. The rows
            // are mapped onto JalnevelInverter by column name.
            return db.Query<JalnevelInverter>("select * from JalnevelArray EA inner join JalnevelNode EN ON EA.ArrayId = EN.ArrayId left outer join JalnevelInverter EI ON EI.NodeId = EN.NodeId where EA.ArrayId = ?", arrayId);
        }

        public List<JalnevelInverter> GetInvertersFromDbByArrayIdAndType(int arrayId, JalnevelInverter.InvDeviceType devType)
        {
            // The DeviceType test on the joined inverter drops nodes that have no inverter,
            // because NULL never equals a value.
            return db.Query<JalnevelInverter>("select * from JalnevelArray EA inner join JalnevelNode EN ON EA.ArrayId = EN.ArrayId left outer join JalnevelInverter EI ON EI.NodeId = EN.NodeId where EA.ArrayId = ? AND EI.DeviceType = ?", arrayId, devType);
        }

        public JalnevelNode GetNodeFromDbByNodeId(int nodeId)
        {
            // A miss returns a new JalnevelNode.
            var nodes = db.Table<JalnevelNode>().Where(e => e.NodeId.Equals(nodeId)).ToList();
            if (nodes.Count != 0)
            {
                return nodes[0];
            }
            return new JalnevelNode();
        }

        public List<SerialNumberNodeInformation> GetSerialNumbersAndNodeFromDbByArrayId(int arrayId)
        {
            // One row per node, with its position and the serial of its inverter, or NULL where
            // the node has none.
            return db.Query<SerialNumberNodeInformation>("select EN.NodeId, EN.Column_X , EN.Row_Y, EI.Serial_Number from JalnevelArray EA inner join JalnevelNode EN ON EA.ArrayId = EN.ArrayId left outer join JalnevelInverter EI ON EI.NodeId = EN.NodeId where EA.ArrayId = ?", arrayId);
        }

        public List<JalnevelCountry> GetCountries()
        {
            // Names come from the localization lookup keyed by countrycode, and sorting happens
            // afterwards, so the order follows the display language.
            var countries = db.Table<JalnevelCountry>().Select(e => e).ToList();
            for (int i = 0; i < countries.Count; i++)
            {
                countries[i].CountryName = JalnevelLocalization.GetLocalizedString(countries[i].countrycode);
            }
            countries = countries.OrderBy(s => s.CountryName).ToList();
            return countries;
        }

        public List<JalnevelCountry> GetSupportedCountries()
        {
            // Only rows whose supported column is exactly "YES" are kept.
            var countries = db.Table<JalnevelCountry>().Where(e => e.supported.Equals("YES")).ToList();
            for (int i = 0; i < countries.Count; i++)
            {
                countries[i].CountryName = JalnevelLocalization.GetLocalizedString(countries[i].countrycode);
            }
            countries = countries.OrderBy(s => s.CountryName).ToList();
            return countries;
        }

        public JalnevelCountry GetCountryDetails(string countrycode)
        {
            // Returns null on a miss; CountryName is not localized by this method.
            var countries = db.Table<JalnevelCountry>().Where(e => e.countrycode.Equals(countrycode)).ToList();
            if (countries.Count == 0)
            {
                return null;
            }
            return countries[0];
        }

        public JalnevelState GetStateDetails(string statecode)
        {
            var states = db.Table<JalnevelState>().Where(e => e.statecode.Equals(statecode)).ToList();
            if (states.Count == 0)
            {
                return null;
            }
            return states[0];
        }

        public List<JalnevelState> GetStates(string countrycode)
        {
            // States are localized but not sorted, and an empty result is returned unchanged.
            var states = db.Table<JalnevelState>().Where(e => e.countrycode.Equals(countrycode)).ToList();
            if (states.Count == 0)
            {
                return states;
            }
            for (int i = 0; i < states.Count; i++)
            {
                states[i].StateName = JalnevelLocalization.GetLocalizedString(states[i].statecode);
            }
            return states;
        }

        /// <summary>
        /// Inserts countries and then states from their CSV readers, with each batch between its
        /// own BeginTransaction and Commit, so SQLite commits once per batch rather than once per
        /// row. How long each batch took is logged. Any exception is caught and only logged.
        /// </summary>
        public void AddCountryAndStateCodesToDb()
        {
            try
            {
                CountriesCsvReader countriesReader = new CountriesCsvReader();
                List<JalnevelCountry> countryList = countriesReader.getCountryList();
                DateTime startTime = DateTime.Now;
                BeginTransaction();
                TimeSpan timeTaken;
                foreach (JalnevelCountry country in countryList)
                {
                    db.Insert(country);
                }
                Commit();
                timeTaken = DateTime.Now - startTime;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "TimeTaken to insert countries = " + timeTaken.TotalMilliseconds);

                startTime = DateTime.Now;
                BeginTransaction();
                CountryRegionsCsvReader regionsReader = new CountryRegionsCsvReader();
                foreach (JalnevelState state in regionsReader.getStateList())
                {
                    db.Insert(state);
                }
                Commit();
                timeTaken = DateTime.Now - startTime;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "TimeTaken to insert states = " + timeTaken.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception occured while adding countries and states = " + ex.Message);
            }
        }

        public void DeleteCountriesAndStates()
        {
            // Clears both tables in one transaction. It is run before AddCountryAndStateCodesToDb
            // so the reload does not duplicate rows.
            BeginTransaction();
            db.DeleteAll<JalnevelCountry>();
            db.DeleteAll<JalnevelState>();
            Commit();
        }

        public List<JalnevelSystem> SearchSystemsByReferenceId(string RefId)
        {
            // Matches Ref_id by substring; returns an empty list on a miss.
            var systems = db.Table<JalnevelSystem>().Where(s => s.Ref_id.Contains(RefId)).ToList();
            if (systems.Count != 0)
            {
                return systems;
            }
            return new List<JalnevelSystem>();
        }

        public int GetSystemIdByEnlightenSysId(int enlightenSysId)
        {
            // Returns the local SystemId for a remote id, or -1.
            var systems = db.Table<JalnevelSystem>().Where(e => e.EnlightenSystemId.Equals(enlightenSysId)).ToList();
            if (systems.Count != 0)
            {
                return systems[0].SystemId;
            }
            return -1;
        }

        public int GetSystemIdByName(string name)
        {
            // Returns the first system with this exact name, or -1.
            var systems = db.Table<JalnevelSystem>().Where(e => e.SystemName.Equals(name)).ToList();
            if (systems.Count != 0)
            {
                return systems[0].SystemId;
            }
            return -1;
        }

        public int DeleteSystemFromDb(int systemId)
        {
            return db.Delete<JalnevelSystem>(systemId);
        }


        public int UpdateEnvoyInDb(JalnevelEnvoy envoy)
        {
            return db.Update(envoy);
        }

        public int AddOrUpdateEnvoyInDb(JalnevelEnvoy envoy)
        {
            // Matches on Serial_Number, not on EnvoyId. When a stored envoy has the same serial,
            // its id is copied into the argument, which then overwrites the stored row; otherwise
            // the argument is inserted and gets a new EnvoyId.
            JalnevelEnvoy envoyToRet = GetEnvoyBySerialNumber(envoy.Serial_Number);
            if (envoyToRet.EnvoyId == 0)
            {
                return AddEnvoyToDb(envoy);
            }
            else
            {
                envoy.EnvoyId = envoyToRet.EnvoyId;
                UpdateEnvoyInDb(envoy);
                return envoy.EnvoyId;
            }
        }

        /// <summary>
        /// Get all envoys from database.
        /// For envoys to be displayed on the Envoy details list it is decided to display only the ones with system id
        /// therefore envoys with zero system id is considered as unassigned. For performing operations regarding envoys 
        /// we meed to consider all the envoys in the local db.
        /// <param name="includeUnassignedEnvoys">For displaying envoys in the envoys list, 
        /// this parameter should be set to false because we show only assigned envoys
        /// else set the parameter value to true</param>
        /// </summary>
        public List<JalnevelEnvoy> GetAllEnvoys(bool includeUnassignedEnvoys)
        {
            // When true, returns every row; when false, returns only envoys with a non-zero
            // SystemId.
            if (includeUnassignedEnvoys)
            {
                return db.Table<JalnevelEnvoy>().Select(s => s).ToList();
            }
            else
            {
                return db.Query<JalnevelEnvoy>("select * from JalnevelEnvoy where SystemId != 0");
            }
        }

        public List<JalnevelEnvoy> GetAllCEEnvoys()
        {
            // Selects envoys flagged with Comm_Envoy.
            return db.Table<JalnevelEnvoy>().Where(s => s.Comm_Envoy.Equals(true)).ToList(); ;
        }

        public List<JalnevelNode> GetAllNodes()
        {
            return db.Table<JalnevelNode>().Select(s => s).ToList();
        }

        public List<JalnevelAcBattery> GetAllBatteries()
        {
            return db.Table<JalnevelAcBattery>().Select(s => s).ToList();
        }

        public List<JalnevelInverter> GetAllInverters()
        {
            return db.Table<JalnevelInverter>().Select(s => s).ToList();
        }
		public List<JalnevelDeviceUnassigned> GetAllUnassignedDevices()
		{
            return db.Table<JalnevelDeviceUnassigned>().Select(s => s).ToList();
		}

		public List<JalnevelUser> GetAllUsersInDb()
		{
            return db.Table<JalnevelUser>().Select(s => s).ToList();
		}

        public List<JalnevelArray> GetAllArrays()
        {
            return db.Table<JalnevelArray>().Select(s => s).ToList();
        }

        public List<JalnevelArray> GetArraysByEnvoyIdBasedOnSystemId(int envoyId, int systemId)
        {
            return db.Table<JalnevelArray>().Where(e => e.EnvoyId.Equals(envoyId) && e.SystemId.Equals(systemId)).ToList();
        }

        public List<JalnevelAcBattery> GetBatteriesFromDbByAcbArrayId(int acbArrayId)
        {
            // The argument is the ACB array id, stored in the battery's ArrayId column.
            return db.Query<JalnevelAcBattery>("select * from JalnevelAcBattery where ArrayId = ?", acbArrayId);
        }

        public JalnevelAcBattery GetUnscannedBatteryFromDbByAcbArrayId(int acbArrayId)
        {
            // Returns the first battery without a serial, or a new JalnevelAcBattery when every
            // battery has one.
            var batteries = GetBatteriesFromDbByAcbArrayId(acbArrayId);
            var batteriesList = batteries.ToList();
            foreach (var battery in batteriesList)
            {
                if (string.IsNullOrEmpty(battery.Serial_Number))
                {
                    return battery;
                }
            }

            return new JalnevelAcBattery();
        }

        public List<JalnevelAcBattery> GetScannedBatteriesFromDbByAcbArrayId(int acbArrayId)
        {
            var batteryArray = new List<JalnevelAcBattery>();
            batteryArray = GetBatteriesFromDbByAcbArrayId(acbArrayId);
            // The loop walks a copy, so removing from batteryArray does not change the list being
            // enumerated; that change would throw.
            var filteredBatteryarray = batteryArray.ToList();
            foreach(JalnevelAcBattery battery in filteredBatteryarray)
            {
                if (String.IsNullOrEmpty(battery.Serial_Number))
                {
                    batteryArray.Remove(battery);
                }
            }
            return batteryArray;
        }

        public List<JalnevelAcBattery> GetScannedBatteriesFromDbForEnvoyId(int envoyId)
        {
            // Collects scanned batteries from every ACB array of the envoy, and returns an empty
            // list when there are none.
            var batteryArray = new List<JalnevelAcBattery> { };
            var acbArrayList = GetAcbArraysByEnvoyId(envoyId);
            if (acbArrayList != null)
            {
                foreach (var acbArray in acbArrayList)
                {
                    batteryArray.AddRange(GetScannedBatteriesFromDbByAcbArrayId(acbArray.ArrayId));
                }
            }

            return batteryArray;
        }
        public bool IsNorthernHemisphere(string countryName)
        {
            // The argument is compared with countrycode. An unknown code gives false, and
            // northern_hemisphere must equal "YES" exactly.
            var countries = db.Table<JalnevelCountry>().Where(e => e.countrycode.Equals(countryName)).ToList();
            return countries.Count != 0 && countries[0].northern_hemisphere.Equals("YES");
        }

        public JalnevelArray GetArrayByEnlightenArrayId(int EnlightenArrayId)
        {
            // Returns null on a miss.
            var arrays = db.Table<JalnevelArray>().Where(e => e.EnlightenArrayId.Equals(EnlightenArrayId)).ToList();

            if (arrays.Count != 0)
            {
                return arrays[0];
            }
            return null;
        }

        public int GetArrayIdByLabel(string label)
        {
            // Returns the first array with this label in any system, or -1.
            var arrays = db.Table<JalnevelArray>().Where(e => e.Label.Equals(label)).ToList();
            if (arrays.Count != 0)
            {
                return arrays[0].ArrayId;
            }
            return -1;
        }
        public JalnevelEnvoy GetEnvoyByEnlightenEnvoyId(int EnlightenEnvoyId)
        {
            // Returns null on a miss.
            var envoys = db.Table<JalnevelEnvoy>().Where(e => e.EnlightenEnvoyId.Equals(EnlightenEnvoyId)).ToList();
            if (envoys.Count != 0)
            {
                return envoys[0];
            }
            return null;
        }
        public int GetEnvoyIdBySerialNumber(string serial_number)
        {
            // Returns -1 on a miss.
            var envoys = db.Table<JalnevelEnvoy>().Where(e => e.Serial_Number.Equals(serial_number)).ToList();
            if (envoys.Count != 0)
            {
                return envoys[0].EnvoyId;
            }
            return -1;
        }

        public int GetNodeIdByEnlightenNodeId(int EnlightenNodeId)
        {
            // Returns -1 on a miss.
            var nodes = db.Table<JalnevelNode>().Where(e => e.EnlightenNodeId.Equals(EnlightenNodeId)).ToList();

            if (nodes.Count != 0)
            {
                return nodes[0].NodeId;
            }
            return -1;
        }
        public List<JalnevelArray> GetArrayByArrayNameWithSystemId(String arrayName, int systemid)
        {
            // Excludes arrays that are flagged for deletion.
            return db.Table<JalnevelArray>().Where(e => e.Label.Equals(arrayName) && e.SystemId.Equals(systemid) && e.Flagged_for_Deletion.Equals(false)).ToList();
        }

        public List<JalnevelAcbArray> GetAcbArrayByArrayNameWithSystemId(String arrayName, int systemid)
        {
            // Same filter as above, applied to ACB arrays.
            return db.Table<JalnevelAcbArray>().Where(e => e.Label.Equals(arrayName) && e.SystemId.Equals(systemid) && e.Flagged_for_Deletion.Equals(false)).ToList();
        }

        public List<int> GetArraysBySystemIdAndEnlightenArrayId(int systemId, int enlightenArrayId)
        {
            List<int> a = new List<int>();
            // Collects the EnlightenArrayId of every array in the system that has a non-zero one.
            var arrayList = db.Table<JalnevelArray>().Where(e => e.SystemId.Equals(systemId)).ToList();
            foreach (var array in arrayList)
            {
                if (array.EnlightenArrayId != 0)
                    a.Add(array.EnlightenArrayId);
            }

            return a;
        }

        public List<JalnevelEnvoy> GetEnvoysBasedSerialNumberForAnotherSystem(String serialNumber, int systemId)
        {
            var resList = new List<JalnevelEnvoy>();
            // Keeps envoys whose SystemId differs from systemId; when systemId is non-zero, that
            // includes unassigned envoys with SystemId 0.
            var list = db.Table<JalnevelEnvoy>().Where(e => e.Serial_Number.Equals(serialNumber)).ToList();
            foreach (var e in list)
            {
                if (e.SystemId != systemId)
                {
                    resList.Add(e);
                }
            }
            return resList;
        }
        public List<JalnevelNode> GetNodesByArrayId(int arrayId)
        {
            return db.Table<JalnevelNode>().Where(e => e.ArrayId.Equals(arrayId)).ToList();
        }

        public int AddAcbArrayToDb(JalnevelAcbArray acbArray)
        {
            // Same pattern; the new key is written into the ACB array's ArrayId.
            var inserted = db.Insert(acbArray);
            if (inserted == 1)
            {
                string sQuery = "select last_insert_rowid()";
                int id = db.ExecuteScalar<int>(sQuery);
                acbArray.ArrayId = id;
                return id;
            }
            return 0;
        }

        public int UpdateAcbArrayInDb(JalnevelAcbArray acbArray)
        {
            return db.Update(acbArray);
        }

        /// <summary>
        /// Batteries are deleted before the ACB array row, in the same way DeleteArrayFromDb clears
        /// dependents first.
        /// </summary>
        public void DeleteAcbArrayFromDb(int acbArrayId)
        {
            // This would otherwise be performed by foreign key with "on delete" 
            db.Execute("delete from JalnevelAcBattery where ArrayId=?", acbArrayId);
            db.Delete<JalnevelAcbArray>(acbArrayId);
        }

        public JalnevelAcbArray GetAcbArrayByArrayId(int acbArrayId)
        {
            // A miss returns a new JalnevelAcbArray with no initializer call.
            var arrays = db.Table<JalnevelAcbArray>().Where(e => e.ArrayId.Equals(acbArrayId)).ToList();
            if (arrays.Count != 0)
            {
                return arrays[0];
            }
            JalnevelAcbArray array = new JalnevelAcbArray();
            return array;
        }

        public List<JalnevelAcbArray> GetAcbArraysBySystemId(int systemId)
        {
            return db.Table<JalnevelAcbArray>().Where(a => a.SystemId.Equals(systemId)).ToList();
        }
        
        public List<JalnevelNsr> GetNsrBySystemIdInList(int systemId)
        {
            // Excludes NSRs marked Removed.
            return db.Table<JalnevelNsr>().Where(a => a.SystemId.Equals(systemId) && a.Removed.Equals(false)).ToList();
        }

        public List<JalnevelNsr> GetNsrUpdatedLocallyBySystemIdInList(int systemId)
        {
            // NSRs flagged UpdatedLocally.
            return db.Table<JalnevelNsr>().Where(a => a.SystemId.Equals(systemId) && a.UpdatedLocally.Equals(true)).ToList();
        }
        public List<JalnevelNsr> GetNsrToBeRemovedBySystemIdInList(int systemId)
        {
            // NSRs marked Removed, whether or not they are also UpdatedLocally.
            return db.Table<JalnevelNsr>().Where(a => a.SystemId.Equals(systemId) && a.Removed.Equals(true)).ToList();
        }

        public List<JalnevelNsr> GetNsrToBeAddedBySystemIdInList(int systemId)
        {
            // NSRs flagged Added.
            return db.Table<JalnevelNsr>().Where(a => a.SystemId.Equals(systemId) && a.Added.Equals(true)).ToList();
        }
        public JalnevelNsr GetNsrBySystemId(int systemId)
        {
            // Returns the first NSR of the system, including removed ones, or null.
            var nsrs = db.Table<JalnevelNsr>().Where(a => a.SystemId.Equals(systemId)).ToList();
            if (nsrs.Count > 0)
            {
                return nsrs[0];
            }
            return null;
        }
        public List<JalnevelAcbArray> GetAcbArraysByEnvoyId(int envoyId)
        {
            return db.Table<JalnevelAcbArray>().Where(a => a.EnvoyId.Equals(envoyId)).ToList();
        }

        public JalnevelAcbArray GetAcbArrayByEnlightenArrayId(int EnlightenBatteryArrayId)
        {
            // Returns null on a miss.
            var arrays = db.Table<JalnevelAcbArray>().Where(e => e.EnlightenArrayId.Equals(EnlightenBatteryArrayId)).ToList();

            if (arrays.Count != 0)
            {
                return arrays[0];
            }
            return null;
        }
    }
}
