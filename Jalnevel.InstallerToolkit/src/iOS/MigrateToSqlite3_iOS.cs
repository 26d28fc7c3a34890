/*
 * Imports a JSON migration file into SQLite. The constructor reads the migration file from the
 * documents directory, or sends an analytics event if it is missing, and passes its text to
 * ImportJsonData. That method takes five sections keyed by table-name constants and inserts
 * systems, Envoys, arrays, inverters and nodes in that order, each row through InsertOrReplace on
 * a connection from FileAccess. finalize copies the migration file to a backup name. The static
 * lists hold the rows built by the most recent import.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.WCFService;
using Jalnevel.InstallerToolkit.EstimatedProduction;
using Jalnevel.InstallerToolkit.Localization;

using Microsoft.AppCenter.Analytics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SQLite;

using Xamarin.Forms;

[assembly: Dependency(typeof(MigrateToSqlite3_iOS))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class MigrateToSqlite3_iOS : IMigrateToSqlite3
	{
		const string COUNTRY_AU = "AU";
		const string COUNTRY_CA = "CA";
		const string COUNTRY_FR = "FR";
		const string COUNTRY_IT = "IT";
		const string COUNTRY_UK = "GB";
		const string COUNTRY_US = "US";

		/// <summary>
		/// Static, so they are shared by all instances; each Add method replaces its list at the
		/// start, so they only hold rows from the latest import.
		/// </summary>
		static List<JalnevelSystem> systemList = new List<JalnevelSystem>();
		static List<JalnevelEnvoy> envoyList = new List<JalnevelEnvoy>();
		static List<JalnevelArray> arrayList = new List<JalnevelArray>();
		static List<JalnevelInverter> inverterList = new List<JalnevelInverter>();
		static List<JalnevelNode> nodeList = new List<JalnevelNode>();

		public MigrateToSqlite3_iOS()
		{
            // The import runs inside the constructor, so creating this service performs the whole
            // migration at once, and any failure comes out of the constructor.
            this.makeCopy_oldSqlFile();
		}

        private void makeCopy_oldSqlFile() {
            System.Diagnostics.Debug.WriteLine("Entering makeCopy_oldSqlFile to finalize the migration before deleting");
            string docFileSys = FileAccess.documentDirectory;
            string migrationFile = System.IO.Path.Combine(docFileSys, Constants.FileNames.jsonSqlMigrationFile);

            string res = "";
            try
            {
                System.Diagnostics.Debug.WriteLine("pre-reading file, can be optimized further with a task to manage memory if system is getting slow...");

				if (System.IO.File.Exists(migrationFile))
				{
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(migrationFile))
                    {
                        // The whole file is read into memory as one string before parsing.
                        ImportJsonData(streamReader.ReadToEnd());
                        streamReader.Close();
                    }
				}
				else{
                    Analytics.TrackEvent($"{Constants.FileNames.jsonSqlMigrationFile} was not found. Aborting Migration.");
				}
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so a missing or malformed section stops
                // the constructor.
                throw;
            }
        }

        public void finalize() {
            System.Diagnostics.Debug.WriteLine("Entering finalize");
            String backupMigrationFile = FileAccess.documentDirectory + Constants.FileNames.backupJsonSqlMigrationFile;
            String migrationFile = FileAccess.documentDirectory + Constants.FileNames.jsonSqlMigrationFile;
            if(System.IO.File.Exists(migrationFile)){

                // Overwrites any earlier backup; when the migration file is missing nothing is
                // copied.
                System.IO.File.Copy(migrationFile, backupMigrationFile, true);
            }
        }

        public static void ImportJsonData (string JsonData)
        {
			// Parse Data to prepare it to be inserted into the database
			var data = JsonConvert.DeserializeObject<JToken>(JsonData);
			// Indexing a JSON object by a key it lacks gives null, and the matching Add step then
			// throws.
			var migrationSystem = data[Constants.Sqlite3DD.TABLE_SYSTEMS];
			var migrationEnvoys = data[Constants.Sqlite3DD.TABLE_ENVOYS];
			var migrationArrays = data[Constants.Sqlite3DD.TABLE_ARRAYS];
			var migrationModules = data[Constants.Sqlite3DD.TABLE_INVERTERS];
			var migrationNodes = data[Constants.Sqlite3DD.TABLE_NODES];

			System.Diagnostics.Debug.WriteLine($"Importing Data: \n{migrationSystem}\n\n{migrationEnvoys}\n\n{migrationArrays}\n\n{migrationModules}\n\n{migrationNodes}\n");

			JalnevelSystem jalnevelSystem = migrationSystem.ToObject<JalnevelSystem>();
            JalnevelEnvoy jalnevelEnvoy = migrationEnvoys.ToObject<JalnevelEnvoy>();
            JalnevelArray jalnevelArray = migrationArrays.ToObject<JalnevelArray>();

			System.Diagnostics.Debug.WriteLine($"\n\n\n system {migrationSystem["apiResponseTimes"]} \n\n\n");

            // Each step commits its own rows, so a failure in a later step leaves earlier tables
            // already migrated.
            AddSystem(migrationSystem);
			AddEnvoys(migrationEnvoys);
			AddArrays(migrationArrays);
			AddInverters(migrationModules);
			AddNodes(migrationNodes);
		}

		private static void AddSystem(JToken migrationSystem)
		{
			systemList = new List<JalnevelSystem>();
			System.Diagnostics.Debug.WriteLine("Migrating System Fragments.");

			// The count passed is the number of child tokens under apiResponseTimes. String fields
			// come through casts that give null when a key is absent.
			foreach(var newSystem in migrationSystem.ToList("apiResponseTimes", migrationSystem["apiResponseTimes"].ToList().Count))
			{
				JalnevelSystem system = new JalnevelSystem() { 
					systemID = (String)newSystem["systemID"],
					systemName = (String)newSystem["systemName"],
					inverterCount = (String)newSystem["inverterCount"],
					envoyCount = (String)newSystem["envoyCount"],
					systemImage = (String)newSystem["systemImage"],
					totalNumberArrays = (String)newSystem["totalNumberArrays"],
				};

				systemList.Add(system);
			}

			// The first system is logged only when one was produced.
			if (systemList.Count > 0)
				System.Diagnostics.Debug.WriteLine($"SystemList: {systemList[0].systemName}, {systemList[0].systemID}");

			foreach(var system in systemList)
			{
				// A connection is fetched for every row.
				var db = FileAccess.GetConnection();

				System.Diagnostics.Debug.WriteLine("Adding the following db system.");
				System.Diagnostics.Debug.WriteLine($"SystemList: {system.systemName}, {system.systemID}");

				// A row with the same primary key is replaced, so running the import again updates
				// rows instead of duplicating them.
				db.InsertOrReplace(system);
			}
		}

        //arrays table - id INTEGER PRIMARY KEY, locationID, locationName, gridRows, gridColumns, orientation, currentlyConstructedZone
        private static void AddArrays(JToken migrationArrays)
		{
			arrayList = new List<JalnevelArray>();

			System.Diagnostics.Debug.WriteLine("Migrating Arrays.");

			// Each item from the section is itself enumerated, so arrays are read from a nested
			// list sized by the design entry's child count.
			foreach(var list in migrationArrays.ToList("design", migrationArrays["design"].ToList().Count))
			{
				foreach (var newArray in list)
				{
					// id and locationID are cast to int, and a missing or non-numeric value
					// throws; all other fields are strings and may be null.
					JalnevelArray array = new JalnevelArray()
					{
						id = (int)newArray["id"],
						locationID = (int) newArray["locationID"],
						locationName = (String)newArray["locationName"],
						isDefaultLocation = (String)newArray["isDefaultLocation"],
						latitude = (String)newArray["latitude"],
						longitude = (String)newArray["longitude"],
						region = (String)newArray["region"],
						country = (String)newArray["country"],
						address1 = (String)newArray["address1"],
						city = (String)newArray["city"],
						state = (String)newArray["state"],
						timezone = (String)newArray["timezone"],
						orientation = (String)newArray["orientation"],
						currentlyConstructedZone =(String)newArray["currentlyConstructedZone"],
						t_inUse = (String)newArray["t_inUse"],
						pitch = (String)newArray["pitch"],
						systemId = (String)newArray["systemId"],
						envoyId = (String)newArray["envoyId"],
						dateOfActivation = (String)newArray["dateOfActivation"],
						dateOfDeactivation = (String)newArray["dateOfDeactivation"],
						firstRunDate =  (String)newArray["firstRunDate"],
						verSerializeSystemStatusWithInverterDetails = (String)newArray["verSerializeSystemStatusWithInverterDetails"],
						verSerializePVSystemDetailWithData = (String)newArray["verSerializePVSystemDetailWithData"],
						verSerializeSystemStatus = (String)newArray["verSerializeSystemStatus"],
						verSerializePVSystemDetails = (String)newArray["verSerializePVSystemDetails"],
					};

					
					arrayList.Add(array);
				}
			}

			// Like the systems step, the first array is logged only when one was produced.
			if (arrayList.Count > 0)
				System.Diagnostics.Debug.WriteLine($"ArrayList: {arrayList[0].id}, {arrayList[0].locationName}, {arrayList[0].region}, {arrayList[0].latitude}, {arrayList[0].longitude}");

			foreach(var array in arrayList)
			{
				var db = FileAccess.GetConnection();
				db.InsertOrReplace(array);
			}
		}

		private static void AddNodes(JToken nodes)
		{
			nodeList = new List<JalnevelNode>();
			System.Diagnostics.Debug.WriteLine("Migrating Nodes");

			// Every node field is cast to int, so one node with a missing or non-numeric field
			// throws before any node is inserted, because all nodes are built before the insert
			// loop.
			foreach (var newNode in nodes){
				JalnevelNode node = new JalnevelNode
				{
					id = (int)newNode["id"],
                    envoyId = (int)newNode["envoyId"],
                    moduleId = (int)newNode["moduleId"],
                    index = (int)newNode["index"],
                    x = (int)newNode["x"],
                    y = (int)newNode["y"],
                    z = (int)newNode["z"],
                    isConstructed = (int)newNode["isConstructed"],
                    isVisible = (int)newNode["isVisible"],
                    last_taped_weatherID = (int)newNode["last_taped_weatherID"],
                    last_monitored_weatherID = (int)newNode["last_monitored_weatherID"],
                    arrayId = (int)newNode["arrayId"],
                    powerStatusCode = (int)newNode["powerStatusCode"],
                    productionWhTotal = (int)newNode["productionWhTotal"],
					productionLast24Hours = (int)newNode["productionLast24Hours"],
					productionLast7Days = (int)newNode["productionLast7Days"],
					productionLast30Days = (int)newNode["productionLast30Days"],
                    taped = (int)newNode["taped"],
                    visible = (int)newNode["visible"]
				};

				nodeList.Add(node);
			}

			foreach (var node in nodeList)
			{
				var db = FileAccess.GetConnection();
				db.InsertOrReplace(node);
				System.Diagnostics.Debug.WriteLine($"Entering Node Device Data: (nodeid){node.id}, (Arrayid){node.arrayId}, (modId){node.x}, (productionWhTotal){node.productionWhTotal}, (productionLast24Hours){node.productionLast24Hours}, (visible){node.isVisible}");
			}
			var db2 = FileAccess.GetConnection();
			// Only counts the nodes of array 1 for the debug log.
			var envoyNodes = db2.Query<JalnevelNode>("SELECT * FROM node WHERE arrayId=1;");
			System.Diagnostics.Debug.WriteLine($"envoys.count =  {envoyNodes.Count}");
		}

        /// <summary>
        /// Receives the inverters section, which ImportJsonData holds as migrationModules.
        /// </summary>
        private static void AddInverters(JToken migrationEnvoys)
		{
			inverterList = new List<JalnevelInverter>();
			System.Diagnostics.Debug.WriteLine("Migrating Inverters");

			foreach(var newInverter in migrationEnvoys){
				// Integer fields throw on a missing key, while string fields become null; all
				// inverters are built before any is inserted.
				JalnevelInverter inverter = new JalnevelInverter
				{
					id = (int)newInverter["id"],
					arrayId = (int)newInverter["arrayId"],
					system_id = (int)newInverter["system_id"],
					last_report_date = (int)newInverter["last_report_date"],
					last_report_date_time = (String)newInverter["last_report_date_time"],
					last_report_watts = (String)newInverter["last_report_watts"],
					max_report_watts = (String)newInverter["max_report_watts"],
					serial_number = (String)newInverter["serial_number"],
					dc_rev = (String)newInverter["dc_rev"],
					emu_rev = (String)newInverter["emu_rev"],
					isVisible = (String)newInverter["isVisible"],
					watts_produced_wh_lifetime = (String)newInverter["watts_produced_wh_lifetime"],
					operational = (int)newInverter["operational"],
					fetched = (int)newInverter["fetched"]
				};

				inverterList.Add(inverter);
				System.Diagnostics.Debug.WriteLine($"arrayId = {inverter.arrayId}");
			}

			foreach (var inverter in inverterList)
			{
				System.Diagnostics.Debug.WriteLine($"Inserting Inverter {inverter.id}, {inverter.arrayId}");
				var db = FileAccess.GetConnection();
				db.InsertOrReplace(inverter);
			}

			var db2 = FileAccess.GetConnection();
			var tableInfoInverters = db2.Query<JalnevelInverter>("SELECT * FROM inverter WHERE arrayId=1");
			System.Diagnostics.Debug.WriteLine($"inverters.count =  {tableInfoInverters.Count}");
		}

        /* envoys table - envoyId INTEGER PRIMARY KEY, envoySn, systemId INTEGER, type, ipAddress, name, envoyVersion
		 * installerId INTEGER, t_backgroundAccess, t_localAccess, t_systemInUseStatus, t_systemAssignmentID
		 */
        private static void AddEnvoys(JToken migrationEnvoys)
		{
			envoyList = new List<JalnevelEnvoy>();

			System.Diagnostics.Debug.WriteLine("Migrating Envoys");
			// The Envoy rows come from a list sized by the child count of the inverters entry.
			var oldEnvoys = migrationEnvoys.ToList("inverters", migrationEnvoys["inverters"].ToList().Count);

			foreach(var newEnvoy in oldEnvoys)
			{
				// systemId must be numeric or the cast throws; every migrated Envoy gets active =
				// 1 whatever the JSON holds.
				JalnevelEnvoy envoy = new JalnevelEnvoy()
				{
					envoyId = (String)newEnvoy["envoyId"],
					envoySn = (String)newEnvoy["envoySn"],
					systemId = (int)newEnvoy["systemId"],
					type = (String)newEnvoy["type"],
					ipAddress = (String)newEnvoy["ipAddress"],
					name = (String)newEnvoy["name"],
					envoyVersion = (String)newEnvoy["envoyVersion"],
					installerId = (String)newEnvoy["installerId"],
					t_backgroundAccess = (String)newEnvoy["t_backgroundAccess"],
					t_localAccess = (String)newEnvoy["t_localAccess"],
					t_systemInUseStatus = (String)newEnvoy["t_systemInUseStatus"],
					t_systemAssignmentID = (String)newEnvoy["t_systemAssignmentID"],
					t_atLastPoll = (String)newEnvoy["t_atLastPoll"],
					t_envoyReturnName = (String)newEnvoy["t_envoyReturnName"],
					active = 1,
					assignedArrayId = (String)newEnvoy["assignedArrayId"]
				};
				envoyList.Add(envoy);
				System.Diagnostics.Debug.WriteLine($"Adding envoy: {envoy.name}, {envoy.assignedArrayId}");
			}

			foreach (var envoy in envoyList)
			{
				var db = FileAccess.GetConnection();
				db.InsertOrReplace(envoy);
			}
			var db2 = FileAccess.GetConnection();
			// Counts all Envoy rows after the insert, for the debug log.
			var envoys = db2.Query<JalnevelEnvoy>("SELECT * FROM envoy");
			System.Diagnostics.Debug.WriteLine($"envoys.count =  {envoys.Count}");
		}
	}
}
