/*
 * Converts between the locally stored installation model (systems, envoys, PV arrays with grid
 * nodes and inverters, AC battery arrays, users and RMAs) and the JSON exchanged with the
 * Enlighten service, and applies sync rules to the local database. Outbound builders read rows
 * through Configuration.Instance.JalnevelDatabase and serialize request bodies; two write-only
 * converters drop zero ids and empty fields from module entries. Inbound handlers deserialize
 * responses, compare timestamps and Updated_Locally flags to decide which side wins, and write the
 * result back through the same database object. Array layouts are translated between Enlighten
 * coordinates and local row/column grids using fixed cell sizes per orientation.
 * MergeSystemOwnerHostInfo calls CreateSystemUsersInEnlightenIfNecessary before
 * CreateOrUpdateSystemUsersFromEnlightenSystem, so local-only users reach Enlighten before
 * Enlighten's users are read back.
 */
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Holds no instance state: every member outside the nested converters is static, and all
	/// lasting effects go through the shared database on Configuration.Instance or through toolkit
	/// alerts.
	/// </summary>
	public class SyncUtility
	{

		/// <summary>
		/// Write-only Json.NET converter passed to SerializeObject in DictionaryForArray. It builds
		/// each ArrayModule's JSON by hand so that module_id and inverter_id are left out when they
		/// are 0 and inverter is left out when null, instead of being sent as zeros or nulls.
		/// </summary>
		private class JsonSerializerForArrayModules : JsonConverter
		{
			/// <summary>
			/// Types this converter claims. CanConvert compares types exactly, so a subclass of a
			/// listed type is not matched.
			/// </summary>
			readonly Type[] _types;
			public JsonSerializerForArrayModules(params Type[] types)
			{
				this._types = types;
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				// The value is first turned into a token with a default serializer only to learn
				// its JSON shape; anything that does not come out as a JSON object is written
				// unchanged.
				var t = Newtonsoft.Json.Linq.JToken.FromObject(value);
				if (t.Type != Newtonsoft.Json.Linq.JTokenType.Object)
				{
					t.WriteTo(writer);
				}
				else
				{
					// Only x, y, rotation, module_id and inverter are emitted; any other
					// ArrayModule members are not written.
					ArrayModule arrayModuleToWrite = (ArrayModule)value;
					Newtonsoft.Json.Linq.JObject o = new Newtonsoft.Json.Linq.JObject();
					Newtonsoft.Json.Linq.JObject inv = new Newtonsoft.Json.Linq.JObject();
					o.Add("x", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.x));
					o.Add("y", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.y));
					o.Add("rotation", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.rotation));
					if (arrayModuleToWrite.module_id != 0)
					{
						o.Add("module_id", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.module_id));
					}
					if (arrayModuleToWrite.inverter != null)
					{
						// serial_num is written for every present inverter, even an empty one;
						// DictionaryForArray attaches an inverter only when its serial is
						// non-empty.
						inv.Add("serial_num", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.inverter.serial_num));
						if (arrayModuleToWrite.inverter.inverter_id != 0)
						{
							inv.Add("inverter_id", Newtonsoft.Json.Linq.JToken.FromObject(arrayModuleToWrite.inverter.inverter_id));
						}
						o.Add("inverter", inv);
					}

					o.WriteTo(writer);
				}

			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
			}

			/// <summary>
			/// CanRead false makes Json.NET use its default deserialization for these types, so
			/// ReadJson is not reached.
			/// </summary>
			public override bool CanRead
			{
				get { return false; }
			}

			public override bool CanConvert(Type objectType)
			{
				return this._types.Any(t => t == objectType);
			}
		}

		/// <summary>
		/// Same pattern as the array-module converter, for EnlightenAcbModule entries built in
		/// EnlightenAcbArrayForJalnevelAcbArray: top and left are always written, module_id only
		/// when non-zero and serial_num only when non-empty, so batteries with no Enlighten id or
		/// serial go out without those keys.
		/// </summary>
		private class JsonSerializerForAcbArrayModules : JsonConverter
		{
			readonly Type[] _types;
			public JsonSerializerForAcbArrayModules(params Type[] types)
			{
				this._types = types;
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var t = Newtonsoft.Json.Linq.JToken.FromObject(value);
				if (t.Type != Newtonsoft.Json.Linq.JTokenType.Object)
				{
					t.WriteTo(writer);
				}
				else
				{
					EnlightenAcbModule acbModuleToWrite = (EnlightenAcbModule)value;
					Newtonsoft.Json.Linq.JObject o = new Newtonsoft.Json.Linq.JObject();
					o.Add("top", Newtonsoft.Json.Linq.JToken.FromObject(acbModuleToWrite.top));
					o.Add("left", Newtonsoft.Json.Linq.JToken.FromObject(acbModuleToWrite.left));
					if (acbModuleToWrite.module_id != 0)
					{
						o.Add("module_id", Newtonsoft.Json.Linq.JToken.FromObject(acbModuleToWrite.module_id));
					}
					if (!String.IsNullOrEmpty(acbModuleToWrite.serial_num))
					{
						o.Add("serial_num", Newtonsoft.Json.Linq.JToken.FromObject(acbModuleToWrite.serial_num));
					}


					o.WriteTo(writer);
				}

			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override bool CanConvert(Type objectType)
			{
				return this._types.Any(t => t == objectType);
			}
		}

		/// <summary>
		/// Serial endings checked by DuallySNsInJSONData with EndsWith, so the match is
		/// case-sensitive and only at the end of the serial.
		/// </summary>
		private const string DUALLY_SUFFIX_A = "-A";
		private const string DUALLY_SUFFIX_B = "-B";
		/// <summary>
		/// Node Ui_State codes; ClearNodeInverter sets eUi_State_Invisible.
		/// </summary>
		private const int eUi_State_HaveInverter = 3;
		private const int eUi_State_Invisible = 4;

		/// <summary>
		/// Size of one module cell in Enlighten layout units: portrait cells are 100 wide by 200
		/// tall, and landscape cells swap the two. enlightenRect, DictionaryForArray and
		/// JsonDataForCESystem turn grid positions into coordinates with these;
		/// CreateNewArrayForSystem keeps its own local copies of the same numbers.
		/// </summary>
		private const int W_ENLIGHTEN_P = 100;
		private const int W_ENLIGHTEN_L = 200;
		private const int H_ENLIGHTEN_P = 200;
		private const int H_ENLIGHTEN_L = 100;

		/// <summary>
		/// Marks the envoy and its system as CE when the envoy's own data response reports IsCE for
		/// the same serial number. A mismatched serial, a null parse result or IsCE false changes
		/// nothing, and this method never clears the flags. The envoy row is saved before the
		/// system row.
		/// </summary>
		public static void UpdateCeStateForEnvoy(JalnevelSystem system, JalnevelEnvoy envoy, string envoyDataResponse)
		{
			EnvoyData jsonProperties = JsonConvert.DeserializeObject<EnvoyData>(envoyDataResponse);
			if (jsonProperties != null && envoy.Serial_Number == jsonProperties.SerialNumber && jsonProperties.IsCE == true)
			{
				envoy.Comm_Envoy = true;
				system.Is_a_CE_System = true;
				Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoy);
				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
			}
		}

		/// <summary>
		/// Updates the CE_State property for the system depending upon the number of Envoys and the CE_State property
		/// </summary>
		public static void UpdateCEState(JalnevelSystem system, List<JalnevelEnvoy> envoys)
		{	//confirm that the system's CE state can be switched
			// Nothing changes when CanSwitchCEState is false. Taken together the branches keep
			// Is_a_CE_System true only when the system has exactly one envoy and that envoy has
			// Comm_Envoy true; each clear also blanks System_Id_CE, and every change is saved at
			// once.
			if (system.CanSwitchCEState())
			{ 	//perform our logic
				if (system.Is_a_CE_System != true)
				{	//if system is not a CE system and we have one envoy that is CE, mark the system as CE
					if (envoys.Count == 1)
					{
						if (envoys[0].Comm_Envoy == true)
						{
							system.Is_a_CE_System = true;
							Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
						}
					}
				}
				else
				{	//if the system is CE and there is no envoy, or one non-ce envoy, clear the CE state
					if (envoys.Count == 0)
					{
						system.Is_a_CE_System = false;
						system.System_Id_CE = "";
						Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
					} else if (envoys.Count == 1) {
						if (envoys[0].Comm_Envoy != true)
						{
							system.Is_a_CE_System = false;
							system.System_Id_CE = "";
							Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
						}
					}
					//if the system is CE and there are two or more envoys, clear the CE state
					else
					{
						system.Is_a_CE_System = false;
						system.System_Id_CE = "";
						Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
					}
				}
			}
		}

		/// <summary>
		/// The method will Auto-Assign Envoys to Arrays if there is only one envoy to assign array.
		/// </summary>
		/// <param name="systemId">primary system id for database lookup</param>
		/// <param name="envoys">list of envoys for system, can be loaded from database if nil</param>
		public static void AutoAssignEnvoys(int systemId, List<JalnevelEnvoy> envoys)
		{
			// A null list is replaced by the system's envoys from the database; a list passed in
			// is used as given, even if the database holds a different set.
			if (envoys == null)
			{
				envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemId);
			}

			// Runs only when exactly one envoy is known; with zero or several envoys no array,
			// battery array or inverter is changed.
			if (envoys != null && envoys.Count == 1){
				//Auto Assign Envoy for All Arrays
				var arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(systemId);
				foreach (var array in arrays)
				{
					// Arrays that already have an envoy keep it; EnvoyId 0 means unassigned.
					// Updated_Locally marks the array as changed on the device, which the merge
					// logic treats as local data being newer.
					if (array.EnvoyId == 0)
					{
						array.EnvoyId = envoys[0].EnvoyId;
						array.Updated_Locally = true;
						Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
						//Assign Inverter to Envoy
						var nodes = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(array.ArrayId);
						// Inverters on the nodes of a newly assigned array follow it to the same
						// envoy; nodes without an inverter are skipped, and inverters of arrays
						// that were already assigned are not touched.
						foreach (var node in nodes)
						{
							var inv = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(node.NodeId);
							if (inv != null)
							{ //Update envoy id
								inv.EnvoyId = envoys[0].EnvoyId;
								Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(inv);
							}
						}
					}
				}

				//Auto Assign Envoy for All AcbArrays
				var acbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(systemId, false);
				// Battery arrays flagged for deletion are excluded by the query and keep their
				// EnvoyId; battery arrays have no per-battery envoy step here.
				foreach (var acbArray in acbArrays)
				{
					if (acbArray.EnvoyId == 0)
					{
						acbArray.EnvoyId = envoys[0].EnvoyId;
						acbArray.Updated_Locally = true;
						Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
					}
				}
			}
		}




		/// <summary>
		/// Only ever raises Expected_PCU_Count to the scanned count, never lowers it: expected 10
		/// with 12 scanned becomes 12 and is saved with Updated_Locally set, while 8 scanned leaves
		/// 10 and saves nothing.
		/// </summary>
		public static void AutoUpdatePcuCountIfNecessary(int systemId)
		{
			JalnevelSystem thisSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
			int scannedPcuCount = JalnevelSystem.ScannedPcuCountForSystem(thisSystem.SystemId);
			if (scannedPcuCount > thisSystem.Expected_PCU_Count)
			{
				thisSystem.Expected_PCU_Count = scannedPcuCount;
				thisSystem.Updated_Locally = true;
				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(thisSystem);
			}
		}

		/// <summary>
		/// For a CE system that already has a CE id, stamps the array as just synced: both
		/// timestamps get the same local time and Updated_Locally is cleared so the array no longer
		/// counts as changed on the device. Systems that are not CE, or have no CE id yet, are left
		/// alone.
		/// </summary>
		public static void UpdateArrayLastEnlightenTimesForCESystem(JalnevelSystem system, JalnevelArray array)
		{
			if (system.Is_a_CE_System && !String.IsNullOrEmpty(system.System_Id_CE))
			{
				array.Last_Enlighten_Update = DateTime.Now;
				array.Last_Push_to_Enlighten = array.Last_Enlighten_Update;
				array.Updated_Locally = false;
				Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
			}
		}

		/// <summary>
		/// System-level counterpart: for a CE system with a CE id, push and pull times get the same
		/// local time and Updated_Locally is cleared before the save.
		/// </summary>
		public static void updateLastPushToEnlightenForCESystem(JalnevelSystem system)
        {
			if (system.Is_a_CE_System && !String.IsNullOrEmpty(system.System_Id_CE))
			{
				system.Last_Push_to_Enlighten = DateTime.Now;
				system.Last_Pull_from_Enlighten = system.Last_Push_to_Enlighten;
				system.Updated_Locally = false;
				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
			}
		}

		/// <summary>
		/// Stores the CE system id from a JSON object of string values. Each entry overwrites
		/// System_Id_CE and is saved, so with several entries the last one enumerated wins; a null
		/// or empty value stores an empty string. A JSON null leaves the system unchanged and still
		/// returns true, while any exception from parsing or saving returns false.
		/// </summary>
		public static bool updateCeSystem(JalnevelSystem system,string JsonData)
        {
			bool result = true;
			try
			{
				var deserializedCeSystem = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonData);
				if (deserializedCeSystem != null)
				{
					foreach (var pair in deserializedCeSystem)
					{
						string CeSystemIdToUse = string.Empty;
						if (!string.IsNullOrEmpty(pair.Value))
						{
							CeSystemIdToUse = pair.Value;
						}
						system.System_Id_CE = CeSystemIdToUse;
						Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
					}
				}
			}
			catch (Exception)
			{
				result = false;
				//unable to deserialize CE system for the system
			}
			return result;
		}

		/// <summary>
		/// Builds the gateway provisioning body: a JSON array of the serial numbers of the
		/// inverters linked to this envoy, in database order; an envoy with no inverters gives an
		/// empty array.
		/// </summary>
		public static string JsonDataToProvisionGateway(JalnevelEnvoy envoy)
		{
			var InvertersInEnvoy = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbForEnvoyId(envoy.EnvoyId);
			List<string> inverterSerialNumbers = new List<string>();
			foreach (var inverter in InvertersInEnvoy)
			{
				inverterSerialNumbers.Add(inverter.Serial_Number);
			}
			return JsonConvert.SerializeObject(inverterSerialNumbers);
		}

		/// <summary>
		/// Merges the envoy list from Enlighten into local envoy rows. Returns false only after the
		/// user has been shown the too-many-envoys alert; a response without an envoys list is
		/// logged and treated as success.
		/// </summary>
		public static async Task<bool> UpdateEnvoysWithJsonData(JalnevelSystem system, string jsonData)
		{
			EnlightenEnvoys deserializedData = JsonConvert.DeserializeObject<EnlightenEnvoys>(jsonData);
			if (deserializedData.envoys == null)
			{
				DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "UpdateEnvoysWithJsonData " + system.SystemId + " JsonUtility systems should not be nil");
				return true;
			}
			// Union of local and Enlighten serials for this system, each counted once, used only
			// for the battery check below. Example: local E1 and Enlighten E1, E2 give 2 serials.
			List<string> knownSerialsForSystemId = new List<string>();
			foreach (var knownEnvoy in Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(system.SystemId))
            {
				knownSerialsForSystemId.Add(knownEnvoy.Serial_Number);
            }
			foreach (var enlightenAnvoy in deserializedData.envoys)
			{
				if (!knownSerialsForSystemId.Contains(enlightenAnvoy.serial_number))
                {
					knownSerialsForSystemId.Add(enlightenAnvoy.serial_number);
				}
			}
			// A system expecting AC batteries may have at most one envoy across both sides; with
			// two or more the merge stops before any envoy is written.
			if (system.Expected_ACB_Count > 0 && knownSerialsForSystemId.Count > 1)
			{
				// The alert is shown on the UI thread; the TaskCompletionSource lets this method
				// wait until the alert task finishes before returning false.
				var alertTaskCompletion = new TaskCompletionSource<int>();
				Device.BeginInvokeOnMainThread(async () =>
				{
					await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("SyncTooManyEnvoys");
					alertTaskCompletion.SetResult(1);
				});
				await alertTaskCompletion.Task;
				return false;
			}
			foreach (var envoy in deserializedData.envoys)
			{
				string env = envoy.serial_number;

				JalnevelEnvoy localEnvoy = null;
				// Envoys with an empty serial are skipped. The lookup result is used directly, and
				// an EnvoyId of 0 on it marks a row not stored yet, which is then attached to this
				// system; stored rows keep their SystemId.
				if (!string.IsNullOrEmpty(env))
				{
					localEnvoy = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(env);

					if (localEnvoy.EnvoyId == 0)
					{
						localEnvoy.SystemId = system.SystemId;
					}

					// Enlighten's envoy id, name and part number always overwrite the local values
					// before the row is added or updated.
					localEnvoy.EnlightenEnvoyId = envoy.envoy_id;
					localEnvoy.Label = envoy.name;
					localEnvoy.Part_Number = envoy.part_number;
					Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(localEnvoy);
				}
			}
			return true;
		}

		/// <summary>
		/// Copies serial and part numbers of expected inverters onto this envoy's local inverter
		/// rows, matched by Enlighten inverter id. The JSON must name the same Enlighten envoy id
		/// as the local envoy, otherwise only a debug line is written. Expected inverters with no
		/// local match are ignored; no rows are created here.
		/// </summary>
		public static void UpdateExpectedInverters(string jsonData, JalnevelEnvoy envoy)
		{
			EnlightenExpectedEnvoys deserializedData = JsonConvert.DeserializeObject<EnlightenExpectedEnvoys>(jsonData);
			int envoyId = deserializedData.envoy_id;
			if (envoy.EnlightenEnvoyId != envoyId)
			{
				DebugWrite.WriteLine(DBG_LEVEL.LOW, "SystemID in JSON " + envoyId + " is not the same as System ID of system" + envoy.EnlightenEnvoyId);
				return;
			}
			List<JalnevelInverter> devInverters = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbForEnvoyId(envoy.EnvoyId);
			foreach (var expectedInv in deserializedData.expected_inverters)
			{
				string serial_num = expectedInv.serial_num;
				int inverterID = expectedInv.inverter_id;
				string partNumber = expectedInv.part_num;
				// Find returns the first local inverter with that Enlighten id, so a matched
				// inverter is also re-linked to this envoy below.
				JalnevelInverter matchingInverter =
					 devInverters.Find(e1 => e1.EnlightenInverterId.Equals(inverterID));
				if (matchingInverter != null)
				{
					matchingInverter.Serial_Number = serial_num;
					matchingInverter.Part_Number = partNumber;
					matchingInverter.EnvoyId = envoy.EnvoyId;
					Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(matchingInverter);
				}
			}
		}

		/// <summary>
		/// Creates a local AC battery array and its batteries from Enlighten data and saves them.
		/// The array starts as synced (Updated_Locally false, update time from updated_at) and
		/// unassigned, unless the system has exactly one envoy, which it is then given. Each module
		/// becomes a battery marked IsPositioned with Enlighten's top/left, linked through the id
		/// returned by AddAcbArrayToDb; a null module list adds no batteries.
		/// </summary>
		public static JalnevelAcbArray CreateAcbArrayFromEnlightenData(EnlightenAcbArray enlightenAcbArray, JalnevelSystem system)
        {
			JalnevelAcbArray jalnevelAcbArray = new JalnevelAcbArray();
			var updatedTime = Configuration.Instance.FromUnixTime(enlightenAcbArray.updated_at);
			var envoysInSystem = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(system.SystemId);
			jalnevelAcbArray.EnlightenArrayId = enlightenAcbArray.battery_array_id;
			jalnevelAcbArray.Flagged_for_Deletion = false;
			jalnevelAcbArray.Label = enlightenAcbArray.label;
			jalnevelAcbArray.Last_Enlighten_Update = updatedTime;
			jalnevelAcbArray.Updated_Locally = false;
			jalnevelAcbArray.EnvoyId = 0;
			jalnevelAcbArray.SystemId = system.SystemId;
			jalnevelAcbArray.Enl_Top = enlightenAcbArray.top;
			jalnevelAcbArray.Enl_Left = enlightenAcbArray.left;
			if (envoysInSystem.Count == 1)
            {
				jalnevelAcbArray.EnvoyId = envoysInSystem[0].EnvoyId;
            }
			// The id returned here, not a field of the returned object, is what links the
			// batteries to the new array.
			var arrayId = Configuration.Instance.JalnevelDatabase.AddAcbArrayToDb(jalnevelAcbArray);
			if (enlightenAcbArray.modules != null)
			{
				foreach (var module in enlightenAcbArray.modules)
				{
					var batteryToAdd = new JalnevelAcBattery();
					batteryToAdd.EnlightenModuleId = module.module_id;
					batteryToAdd.Serial_Number = module.serial_num;
					batteryToAdd.ArrayId = arrayId;
					batteryToAdd.IsPositioned = true;
					batteryToAdd.Enlighten_Top = module.top;
					batteryToAdd.Enlighten_Left = module.left;
					Configuration.Instance.JalnevelDatabase.AddBatteryToDb(batteryToAdd);
				}
			}
			return jalnevelAcbArray;
		}

		/// <summary>
		/// Gets the array's bounding box in Enlighten units, centred on Enlighten_Position. That
		/// string is in Point.ToString form as written by CreateNewArrayForSystem; stripping
		/// braces, letters and '=' leaves "x,y". Example: portrait, 2 rows by 3 columns at
		/// {X=500,Y=300} gives width 300 and height 400, so the rectangle is (350, 100, 300, 400).
		/// Any orientation other than "Portrait" uses landscape sizes.
		/// </summary>
		public static Rectangle enlightenRect(JalnevelArray array)
		{
			int arrayHeight = array.Orientation.Equals("Portrait") ? H_ENLIGHTEN_P * array.Rows : H_ENLIGHTEN_L * array.Rows;
			int arrayWidth = array.Orientation.Equals("Portrait") ? W_ENLIGHTEN_P * array.Columns :  W_ENLIGHTEN_L * array.Columns;
			string[] pos = Regex.Replace(array.Enlighten_Position, @"[\{\}a-zA-Z=]", "").Split(',');
			return new Rectangle(int.Parse(pos[0]) - (arrayWidth / 2), int.Parse(pos[1]) - (arrayHeight / 2), arrayWidth, arrayHeight);
		}

		private static bool ValidArraySize(int arrayId, bool showAlert)
		{
			var nodesCount = Configuration.Instance.JalnevelDatabase.GetNodesCountForAnArray(arrayId);
            if (showAlert){
                Alerts.ToolkitAlerts.DisplayAlertWithId("ArrayWouldExceedMaxNumberOfModulesPerEnvoy");
            }
            return nodesCount;
		}

		/// <summary>
		/// Hides the node and saves it, then deletes its inverter if it has one; the node row
		/// itself stays in the database.
		/// </summary>
		public static void ClearNodeInverter(int nodeId)
		{
			var TargetNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(nodeId);
			TargetNode.Ui_State = eUi_State_Invisible;
			Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(TargetNode);
			var Target = Configuration.Instance.JalnevelDatabase.GetInverterByNodeId(nodeId);
			if (Target != null)
			{
				Target.DeleteInverter();
			}
		}

		/// <summary>
		/// Takes in Jalnevel Array and converts it into a dictionary used for creating new array in enlighten web browser
		/// Only populated with the position based information for Enlighten
		/// </summary>
		/// <returns>The dictionary for new array.</returns>
		/// <param name="array">JalnevelArray</param>
		public static string SimpleDictionaryForNewArray(JalnevelArray array)
		{

			// The array's envoy lookup must return an object, since its Serial_Number is read
			// without a check.
			var envoyInJalnevelUnit = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(array.EnvoyId);
			SendNewArrayData sentData = new SendNewArrayData { 
				array_id = array.EnlightenArrayId.ToString(), 
				azimuth = array.Azimuth.ToString(), 
				label = array.Label, 
				provisioned_envoy = envoyInJalnevelUnit.Serial_Number,
				tilt = array.Tilt_float
			};
   			//x,y
            string[] pos = Regex.Replace(array.Enlighten_Position, @"[\{\}a-zA-Z=]", "").Split(',');
			// Enlighten_Position is parsed the same way as in enlightenRect; a position string
			// without two integers throws here.
			sentData.x = int.Parse(pos[0]);
			sentData.y = int.Parse(pos[1]);
			sentData.modules = DictionaryForEmptyNode();
			//each node as big as array with 0 rotation
			return JsonConvert.SerializeObject(sentData);
		}
		/// <summary>
		/// A one-entry module list with x, y and rotation all 0, so a new array is sent with a
		/// single placeholder module at its origin instead of its real nodes.
		/// </summary>
		private static List<Dictionary<string, int>> DictionaryForEmptyNode()
		{
			List<Dictionary<string, int>> moduleListOfSingleEmptyNode = new List<Dictionary<string, int>>();
			var emptyNode = new Dictionary<string, int>();
			emptyNode.Add("x", 0);
			emptyNode.Add("y", 0);
			emptyNode.Add("rotation", 0);

			moduleListOfSingleEmptyNode.Add(emptyNode);
			return moduleListOfSingleEmptyNode;
		}
		/// <summary>
		/// Builds the JSON body for updating an existing array on Enlighten, with one entry per
		/// available node holding its rotation, coordinates and, when it has a serial, its
		/// inverter. Serialized with JsonSerializerForArrayModules so zero ids and missing
		/// inverters are omitted.
		/// </summary>
		public static string DictionaryForArray(JalnevelArray array)
		{

   			SendArrayToEnlightenData dictionary = new SendArrayToEnlightenData();
			dictionary.azimuth = array.Azimuth.ToString();
			dictionary.label = array.Label;
			dictionary.tilt = array.Tilt_float;
			dictionary.array_id = array.ToString();

			var envoyInJalnevelUnit = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(array.EnvoyId);
			// An envoy without a serial sends provisioned_envoy as an empty string rather than
			// null.
			if (!String.IsNullOrEmpty(envoyInJalnevelUnit.Serial_Number)){
				dictionary.provisioned_envoy = envoyInJalnevelUnit.Serial_Number;
			}else{
				dictionary.provisioned_envoy = String.Empty;
			}

			//x,y
			string[] pos = Regex.Replace(array.Enlighten_Position, @"[\{\}a-zA-Z=]", "").Split(',');
			dictionary.x = int.Parse(pos[0]);
			dictionary.y = int.Parse(pos[1]);

			//modules
			List<ArrayModule> modulesArray = new List<ArrayModule>();

			var nodesInArray = Configuration.Instance.JalnevelDatabase.GetAvailableNodesForArray(array.ArrayId);
			int maxRows = Configuration.Instance.JalnevelDatabase.GetAvailableMaxRows(array.ArrayId);
            int maxCols = Configuration.Instance.JalnevelDatabase.GetAvailableMaxCols(array.ArrayId);
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "maxRows/colums::: " + maxRows + "/" + maxCols);
			// Cell size follows the array's orientation; only the exact string "Landscape"
			// switches to landscape sizes, whereas enlightenRect switches on anything other than
			// "Portrait".
			int EnlW = W_ENLIGHTEN_P;
			int EnlH = H_ENLIGHTEN_P;
			if (array.Orientation == "Landscape")
			{
				EnlW = W_ENLIGHTEN_L;
				EnlH = H_ENLIGHTEN_L;
			}

			//pos is the first node on the top left with known good coordinates. use that to extrapolate other EnlightenClient's coordinates
			//not all of the nodes will be filled, so we need to use the known node x/y and calculate anything 0 backwards to calculate those
			int posXBase = -1 * (EnlW * maxCols / 2);
			int posYBase = -1 * (EnlH * maxRows / 2);
			foreach (var enocde in nodesInArray)
			{
				if (enocde.EnlightenNodeId != 0)
				{
					// The first node with an Enlighten id fixes the origin from its real
					// coordinates: a synced node at column 1 with Enl_X 150 gives posXBase = 150 -
					// 1*100 = 50.
					posXBase = enocde.Enl_X - (enocde.Column_X * EnlW);
					posYBase = enocde.Enl_Y - (enocde.Row_Y * EnlH);
					break;
				}
			}

			foreach (var node in nodesInArray)
			{
				var nodeInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId(node.NodeId);
				ArrayModule arrayModule = new ArrayModule();
				arrayModule.rotation = node.Rotation;
				arrayModule.module_id = node.EnlightenNodeId;
				if (arrayModule.module_id != 0)
				{	//have real module coordinates, use them directly
					arrayModule.x = node.Enl_X;
					arrayModule.y = node.Enl_Y;
				}

				else
				{	//extrapolate
					// With posXBase 50 and portrait cells, a node at column 3 without an Enlighten
					// id gets x = 3*100 + 50 = 350, lining up with the synced node above.
					arrayModule.x = (node.Column_X * EnlW) + posXBase;
					arrayModule.y = (node.Row_Y * EnlH) + posYBase;
				}

				// An inverter with no serial number is left out, so that module goes out without
				// an inverter object.
				if (nodeInverter != null)
				{
					if (!String.IsNullOrEmpty(nodeInverter.Serial_Number))
					{
						ArrayInverter arrayInverter = new ArrayInverter();
						var inverterSerial = nodeInverter.Serial_Number;
						var enlInverterId = nodeInverter.EnlightenInverterId;
						arrayInverter.serial_num = inverterSerial;
						arrayInverter.inverter_id = enlInverterId;
						arrayModule.inverter = arrayInverter;
					}
				}
				modulesArray.Add(arrayModule);
			}
			dictionary.modules = modulesArray;
			// The converter instance applies only to ArrayModule values; the outer object and
			// other fields use default serialization.
			return JsonConvert.SerializeObject(dictionary, Formatting.None, new JsonSerializerForArrayModules(typeof(ArrayModule)));
		}

		/// <summary>
		/// Builds the JSON body for an AC battery array. Batteries that have neither an Enlighten
		/// id nor a position are given a free spot first, and that position is saved to the
		/// database while the body is being built.
		/// </summary>
		public static string EnlightenAcbArrayForJalnevelAcbArray(JalnevelAcbArray acbArray)
        {
			EnlightenAcbArrayForSending dictionary = new EnlightenAcbArrayForSending();

			dictionary.label = acbArray.Label;
            var envoyInJalnevelUnit = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(acbArray.EnvoyId);
			if (!String.IsNullOrEmpty(envoyInJalnevelUnit.Serial_Number))
			{
				dictionary.provisioned_envoy = envoyInJalnevelUnit.Serial_Number;
			}
			else
			{
				dictionary.provisioned_envoy = String.Empty;
			}
			dictionary.top = acbArray.Enl_Top;
			dictionary.left = acbArray.Enl_Left;
			dictionary.modules = new List<EnlightenAcbModule>();
            foreach (var acb in Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acbArray.ArrayId))
            {
				EnlightenAcbModule enlightenAcbModule = new EnlightenAcbModule();
				//if the ACB is not positioned do it here: top left
				if (acb.EnlightenModuleId == 0 && !acb.IsPositioned)
				{
					// A returned rectangle of height 0 means no free spot; the battery then keeps
					// its current top/left and is still sent.
					Rectangle newSpot = acbArray.ReturnFreeSpotForBattery();
					if (newSpot.Size.Height != 0)
					{
						acb.setEnlightenPositionFromRectangle(newSpot);
						Configuration.Instance.JalnevelDatabase.UpdateBatteryInDb(acb);
					}
				}
				// Empty serials become null; the converter leaves serial_num out in either case.
				if (String.IsNullOrEmpty(acb.Serial_Number))
                {
					enlightenAcbModule.serial_num = null;
                }
                else
                {
					enlightenAcbModule.serial_num = acb.Serial_Number;
				}
				enlightenAcbModule.top = acb.Enlighten_Top;
				enlightenAcbModule.left = acb.Enlighten_Left;
				enlightenAcbModule.module_id = acb.EnlightenModuleId;
				dictionary.modules.Add(enlightenAcbModule);
			}
			return JsonConvert.SerializeObject(dictionary, Formatting.None, new JsonSerializerForAcbArrayModules(typeof(EnlightenAcbModule)));
		}

		/// <summary>
		/// True when another array in the same system already has this label. The array being
		/// edited, identified by arrayId, is not its own duplicate: a single match with the same id
		/// gives false, a match with any other id gives true. A null or empty query result gives
		/// false.
		/// </summary>
		public static bool IsDuplicateArrayName(JalnevelSystem system, int arrayId, string arrayLabel)
		{
			var matchingArraysFound = Configuration.Instance.JalnevelDatabase.GetArrayByArrayNameWithSystemId(arrayLabel, system.SystemId);
			if (matchingArraysFound != null && matchingArraysFound.Count > 0)
			{
				foreach (var testArray in matchingArraysFound)
				{
					if (testArray.ArrayId != arrayId)
					{
						return true;
					}
				}
				return false;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Same rule as IsDuplicateArrayName, applied to battery array labels within the system.
		/// </summary>
		public static bool IsDuplicateAcbArrayName(JalnevelSystem system, int acbArrayId, string arrayLabel)
		{
			var matchingAcbArraysFound = Configuration.Instance.JalnevelDatabase.GetAcbArrayByArrayNameWithSystemId(arrayLabel, system.SystemId);
			if (matchingAcbArraysFound != null && matchingAcbArraysFound.Count > 0)
			{
				foreach (var testArray in matchingAcbArraysFound)
				{
					if (testArray.ArrayId != acbArrayId)
					{
						return true;
					}
				}
				return false;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Given the serialNum, still has to search throughout inverter+Envoy tables
		/// Envoy - only count when Comm_Envoy == true - it is a real envoy and NOT a placeholder envoy - the way to know is by whether comm_envoy is true
		/// </summary>
		/// <returns>The number count</returns>
		/// <param name="serialNum">Serial number.</param>
		public static int SerialNumberCount(string serialNum, JalnevelArray Array)
		{
			// Counts how many existing records use serialNum: inverters with that serial plus
			// matching envoys. When Array is given, inverters on nodes of that same array are not
			// counted; with Array null every matching inverter counts. Example: two inverters with
			// the serial, one on this array, plus one envoy linked to a system, gives 1 + 1 = 2.
			int count = 0;
            var invertersList = Configuration.Instance.JalnevelDatabase.GetInverterListFromDbBySerialNumber(serialNum);
            var envoysList = Configuration.Instance.JalnevelDatabase.GetEnvoysBasedSerialNumber(serialNum);
            //Exclude the serial numbers from the same array
            if (Array != null)
            {
                // Each inverter's node is looked up to read its ArrayId, so this costs one query
                // per matching inverter.
                foreach (var inverter in invertersList)
                {
                    var nodeFromDB = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(inverter.NodeId);

                    if (nodeFromDB.ArrayId != Array.ArrayId)
                        count += 1;
                }
            }
            else
            {
                count += invertersList.Count;
            }

            //remove any "non" commited envoys and auto generated default envoys
            List<JalnevelEnvoy> newEnvoyList = new List<JalnevelEnvoy>(envoysList);
			// Envoys with Comm_Envoy true and SystemId 0 are dropped; envoys linked to a system,
			// or without Comm_Envoy, still count. Removal works on a copy because the original
			// list is being enumerated.
			foreach (var envoy in envoysList)
			{
				if (envoy.Comm_Envoy == true && envoy.SystemId == 0) // we want to preserve assigned envoys.
				{
					newEnvoyList.Remove(envoy);
				}
			}
			envoysList = newEnvoyList;

            count += envoysList.Count;
			return count;
		}

		/// <summary>
		/// Returns label unchanged if no array in the system uses it, otherwise the first free
		/// label_NNNN, counting from 0001 with four zero-padded digits: if "Roof" and "Roof_0001"
		/// are taken the result is "Roof_0002". The stem is cut to 250 characters, so a suffixed
		/// result is at most 255. A null query result counts as taken.
		/// </summary>
		public static string GetUniqueArrayName(string label, int systemId)
		{
			var tempLabel = label;
			//trim the check to 250 since we append 4 characters to the end
			string firstPartLabel = label.Substring(0, Math.Min(250, label.Length));
			int appendixcounter = 1;
			bool labelFound = false;
			do
			{
				var matchingArraysFound = Configuration.Instance.JalnevelDatabase.GetArrayByArrayNameWithSystemId(tempLabel, systemId);
				if ((matchingArraysFound != null) && matchingArraysFound.Count == 0){
					labelFound = true;
				}else{

					// Counter values 1 to 999 are zero-padded; four-digit values are used whole,
					// since the guard stops the loop before a fifth digit.
					if (appendixcounter.ToString().Length < 4)
					{
						tempLabel = firstPartLabel + "_" + appendixcounter.ToString().PadLeft(4, '0');
					}
					else
					{
						tempLabel = firstPartLabel + "_" + appendixcounter.ToString().Substring(0,4);
					}
					appendixcounter++;
					// After label_9999 has been built the guard ends the loop and returns that
					// candidate without querying it.
					if (appendixcounter > 9999)
					{ //if we have have iterated  9999 we have a problem loop to never end guard.
						labelFound = true;
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ERROR Exceeded count trying to get a unique name!");
					}
				}
				} while (!labelFound);
			return tempLabel;
		}

		/// <summary>
		/// Same search as GetUniqueArrayName, checked against battery array labels.
		/// </summary>
		public static string GetUniqueAcbArrayName(string label, int systemId)
		{
			var tempLabel = label;
			//trim the check to 250 since we append 4 characters to the end
			string firstPartLabel = label.Substring(0, Math.Min(250, label.Length));
			int appendixcounter = 1;
			bool labelFound = false;
			do
			{
				var matchingAcbArraysFound = Configuration.Instance.JalnevelDatabase.GetAcbArrayByArrayNameWithSystemId(tempLabel, systemId);
				if ((matchingAcbArraysFound != null) && matchingAcbArraysFound.Count == 0)
				{
					labelFound = true;
				}
				else
				{

					if (appendixcounter.ToString().Length < 4)
					{
						tempLabel = firstPartLabel + "_" + appendixcounter.ToString().PadLeft(4, '0');
					}
					else
					{
						tempLabel = firstPartLabel + "_" + appendixcounter.ToString().Substring(0, 4);
					}
					appendixcounter++;
					if (appendixcounter > 9999)
					{ //if we have have iterated  9999 we have a problem loop to never end guard.
						labelFound = true;
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ERROR Exceeded count trying to get a unique name!");
					}
				}
			} while (!labelFound);
			return tempLabel;
		}

	/// <summary>
	/// Stores the server's updated_at as both Last_Enlighten_Update and Last_Push_to_Enlighten, so
	/// both equal the server's time. Updated_Locally is not changed here.
	/// </summary>
	public static void UpdateArrayTimestampsWithData(JalnevelArray array, String enlightenArrayJsonData){

			
			EnlightenArrayModules serverArray = JsonConvert.DeserializeObject<EnlightenArrayModules>(enlightenArrayJsonData);
			array.Last_Enlighten_Update = Configuration.Instance.FromUnixTime(serverArray.updated_at);
			array.Last_Push_to_Enlighten = array.Last_Enlighten_Update;
			Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateArrayTimestampsWithData: Array = " + array.Label);
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateArrayTimestampsWithData: Last_Enlighten_Update = " + array.Last_Enlighten_Update);
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateArrayTimestampsWithData: Last_Push_to_Enlighten = " + array.Last_Push_to_Enlighten);
		}

        /// <summary>
        /// Battery-array counterpart; only Last_Enlighten_Update is set from the server's
        /// updated_at before the save.
        /// </summary>
        public static void UpdateAcbArrayTimestampsWithData(JalnevelAcbArray acbArray, String enlightenAcbArrayJsonData)
        {

			EnlightenAcbArray enlightenAcbArray = JsonConvert.DeserializeObject<EnlightenAcbArray>(enlightenAcbArrayJsonData);
			acbArray.Last_Enlighten_Update = Configuration.Instance.FromUnixTime(enlightenAcbArray.updated_at);
			Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateArrayTimestampsWithData: Array = " + acbArray.Label);
			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "UpdateArrayTimestampsWithData: Last_Enlighten_Update = " + acbArray.Last_Enlighten_Update);
		}

		/// <summary>
		/// Builds a local array and its grid of nodes and inverters from an Enlighten array. A
		/// first pass measures the module spread and orientation to size the grid; a second pass
		/// snaps each module to a row/column cell and saves it; modules whose cell is already taken
		/// are placed by a third pass that searches for a free cell. Returns null if a dropped
		/// module finds no cell, by which point the array and the nodes placed so far are already
		/// saved.
		/// </summary>
		public static JalnevelArray CreateNewArrayForSystem(EnlightenArrayModules arrayDetails, int systemId)
		{
			//O for loop over modules X;Y. A as we got values save them, extrapolate for ones that we didn't get.
			List<ArrayModuleDetails> foundModules = new List<ArrayModuleDetails>();//from enlighten
   			List<ArrayModuleDetails> droppedModules = new List<ArrayModuleDetails>();//found and dropped when assigning locations

			// Occupied cells as "row-col" strings, for example row 1, column 2 is "1-2".
			HashSet<String> foundModulePositions = new HashSet<String>();
			//find minx/miny/maxx/maxy but don't use them. Store for later. rows/cols/left/top are oppositve
			int minx = 0;
			int maxx = 0;
			int miny = 0;
			int maxy = 0;
			int MODULE_WIDTH_P = 100;
			int MODULE_HEIGHT_P = 200;
			
			var jalnevelArray = new JalnevelArray();
			jalnevelArray.InitJalnevelArray();
			if (arrayDetails.modules != null)
			{
				foundModules = arrayDetails.modules;
			}
			int foundModulesCount = 0;
			int horizontalModulesCounter = 0;
			foreach (var module in foundModules)
			{
				foundModulesCount++;
				// Orientation vote: modules rotated 90 or 270 count +1, all others -1; a positive
				// total means landscape, so a tie is portrait. Example: 3 rotated and 2 unrotated
				// gives +1, landscape.
				if (module.rotation == 90 || module.rotation == 270)
				{
					horizontalModulesCounter++;
				}
				else
				{
					horizontalModulesCounter--;
				}
				if (module.x < minx)
				{
					minx = module.x;
				}
				if (module.x > maxx)
				{
					maxx = module.x;
				}

				if (module.y < miny)
				{
					miny = module.y;
				}
				if (module.y > maxy)
				{
					maxy = module.y;
				}
			}


			if (horizontalModulesCounter > 0)
			{
				jalnevelArray.Orientation = "Landscape";
				MODULE_WIDTH_P = 200;
				MODULE_HEIGHT_P = 100;
			}
			else
			{
				jalnevelArray.Orientation = "Portrait";
			}
			//got all the data, calculate rows/columns and pass it to the model. connect models to dictionary
			int columns = (int)((maxx - minx) / MODULE_WIDTH_P) + 1;
			int rows = (int)((maxy - miny) / MODULE_HEIGHT_P) + 1;
			bool isBigEnough = false;
			// Rows are then added until every found module could have its own cell: 3 columns by 1
			// row with 5 modules grows to 2 rows.
			do
			{
				if ((rows * columns) < foundModulesCount)
				{
					rows++;
				}
				else
				{
					isBigEnough = true;
				}
			} while (!isBigEnough);

			var envoyId = 0;
			// An Enlighten envoy serial is resolved to the local envoy id, which the array and all
			// its inverters share; no serial leaves them unassigned (0).
			if (!String.IsNullOrEmpty(arrayDetails.provisioned_envoy))
			{
                envoyId = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(arrayDetails.provisioned_envoy).EnvoyId;
			}


				if (arrayDetails.extents != null)
				{
					jalnevelArray.Enl_X_Min = arrayDetails.extents.x_min;
					jalnevelArray.Enl_X_Max = arrayDetails.extents.x_max;
					jalnevelArray.Enl_Y_Min = arrayDetails.extents.y_min;
					jalnevelArray.Enl_Y_Max = arrayDetails.extents.y_max;
				}

				jalnevelArray.Azimuth = arrayDetails.azimuth;
				jalnevelArray.Enl_Center_X = arrayDetails.x;
				jalnevelArray.Enl_Center_Y = arrayDetails.y;
				jalnevelArray.Columns = columns;
				jalnevelArray.Label = arrayDetails.label;
				jalnevelArray.Rows = rows;
				jalnevelArray.Tilt_float = arrayDetails.tilt;
				// Stored in Point.ToString form, "{X=..,Y=..}", which enlightenRect and the JSON
				// builders parse back.
				jalnevelArray.Enlighten_Position = new System.Drawing.Point(arrayDetails.x, arrayDetails.y).ToString();
				jalnevelArray.EnvoyId = envoyId;
				jalnevelArray.SystemId = systemId;
				jalnevelArray.EnlightenArrayId = arrayDetails.array_id;
				jalnevelArray.isProvisioned = false;

			var arrayId = Configuration.Instance.JalnevelDatabase.AddArrayToDb(jalnevelArray);
			foreach (var module in foundModules)
			{
				//This is creating the array of nodes.
				JalnevelNode node = new JalnevelNode();
				node.InitJalnevelNode();
				node.ArrayId = arrayId;
				node.Ui_State = 1;
				node.Enl_X = module.x;
				node.Enl_Y = module.y;
				node.Rotation = module.rotation;
				node.EnlightenNodeId = module.module_id;
				//move it to left + top, divide it by width +height to get col/row
				int lefty = module.x - minx;
				if (lefty < 0)
				{
					lefty = -1 * lefty;
				}
				int  top = module.y - miny;
				if (top < 0)
				{
					 top = -1 *  top;
				}


				// Offset from the minimum divided by cell size gives the cell: portrait minx -100
				// and x 200 give column (200 + 100)/100 = 3.
				node.Column_X = lefty / MODULE_WIDTH_P; //remove the - signs not resetting after the value is negated
				node.Row_Y =  top / MODULE_HEIGHT_P;


				// The first module to claim a cell keeps it; later ones go to droppedModules for
				// the search below.
				string tempHashForAddedModulePosition = node.Row_Y + "-" + node.Column_X;
				if (!foundModulePositions.Contains(tempHashForAddedModulePosition))
				{
					foundModulePositions.Add(tempHashForAddedModulePosition);
					if (module.inverter != null)
					{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Assigning " + module.inverter.serial_num + " to hash " + tempHashForAddedModulePosition);
					}else{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Assigning empty module to hash " + tempHashForAddedModulePosition);
					}
					var nodeId = Configuration.Instance.JalnevelDatabase.AddNodeToDb(node);
					// Every placed node gets an inverter object, but it is stored through
					// AddInverter only when Enlighten gave the module an inverter; an empty module
					// leaves just the node.
					var deviceInverter = new JalnevelInverter();
					deviceInverter.Part_Number = String.Empty;
					deviceInverter.EnvoyId = envoyId;
					deviceInverter.NodeId = nodeId;
					if (module.inverter != null)
					{
						deviceInverter.Serial_Number = module.inverter.serial_num;
						deviceInverter.EnlightenInverterId = module.inverter.inverter_id;
                        // A module that also carries an AC module serial is stored as an ACM,
                        // keeping the AC module serial and the module's own serial as the PV
                        // module serial; otherwise it is a plain inverter.
                        if(module.ac_module != null && !String.IsNullOrEmpty(module.ac_module.serial_num))
                        {
							//We have AC Module here.
							deviceInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.ACM;//Set deviceInverter = 2 just in case if it is a ACM
							deviceInverter.AcmSerial = module.ac_module.serial_num;
							deviceInverter.PvmSerial = module.serial_num;
						}else{
							deviceInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter;
						}
						deviceInverter.AddInverter(false);//silently
					}
				}
				else
				{
					// Dropped modules are handled only after all first-pass modules have claimed
					// their cells.
					droppedModules.Add(module);
					if (module.inverter != null)
					{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Conflict for " + module.inverter.serial_num + " at hash " + tempHashForAddedModulePosition);
					}else{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Conflict for empty module at hash " + tempHashForAddedModulePosition);
					}
				}
			}
			foreach (var module in droppedModules)
			{
				//This is creating the array of nodes.
				JalnevelNode node = new JalnevelNode();
				node.InitJalnevelNode();
				node.ArrayId = arrayId;
				node.Ui_State = 1;
				node.Enl_X = module.x;
				node.Enl_Y = module.y;
				node.Rotation = module.rotation;
				node.EnlightenNodeId = module.module_id;
                //move it to left + top, divide it by width +height to get col/row
                int lefty = module.x - minx;
				if (lefty < 0)
				{
					lefty = -1 * lefty;
				}
                int top = module.y - miny;
				if (top < 0)
				{
                    top = -1 * top;
				}


				node.Column_X = lefty /  MODULE_WIDTH_P;
				node.Row_Y = top / MODULE_HEIGHT_P;
				//so if the col or row is already used, move it to the right or below until you find somewhere to wedge it in. at last resort, put in empty node
				//add +1 to the col or row, recreate the hashbad for that, see if you're still a conflict
				int origCol = node.Column_X;
				int origRow = node.Row_Y;
				int tempCol = node.Column_X;
				int tempRow = node.Row_Y;
				bool positionFound = false;
				bool incrementColumns = true;
				bool tryRows = false;
				bool overEdge = false;
				do
				{
					string tempHashForAddedModulePosition = node.Row_Y + "-" + node.Column_X;
					DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Checking for hash " + tempHashForAddedModulePosition);
					if (foundModulePositions.Contains(tempHashForAddedModulePosition))
					{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "It was in use");
						if (incrementColumns){
							if (tempCol + 1 < columns){ 
								node.Column_X = ++tempCol;
							}
							else if  (tempRow + 1 < rows){
								node.Row_Y = ++tempRow;
								tempCol = 0;
								node.Column_X = tempCol;
							}
							else {
								tryRows = true;
							}
						} else {
							if (origCol - 1 >= 0){
								node.Column_X = --origCol;
							}
							else if (origRow - 1 >= 0){
								node.Row_Y = --origRow;
								origCol = columns - 1;
								node.Column_X = origCol;
							}
							else{
								overEdge = true;
							}
						}
						// With neither cursor exhausted this flips direction on each conflict;
						// once one is exhausted it stays on the cursor still in range.
						if (incrementColumns != tryRows){
							incrementColumns = overEdge;
						}
						else{
							incrementColumns = !tryRows;//we already failed trying to rows, so don't do it.
						}
						// Both cursors exhausted means no free cell was found, so creation stops
						// with null.
						if (overEdge && tryRows){
						DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "Failed to assign module!!!");
							return null;
						}
					}
					else
					{
						// Free cell: claimed and saved the same way as in the first pass.
						positionFound = true;
						foundModulePositions.Add(tempHashForAddedModulePosition);
						if (module.inverter != null)
						{
							DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Finally assigning " + module.inverter.serial_num + " to hash " + tempHashForAddedModulePosition);
						}
						else
						{
							DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Finally assigning empty module to hash " + tempHashForAddedModulePosition);
						}
						var nodeId = Configuration.Instance.JalnevelDatabase.AddNodeToDb(node);
						var deviceInverter = new JalnevelInverter();
						deviceInverter.Part_Number = String.Empty;
						deviceInverter.EnvoyId = envoyId;
						deviceInverter.NodeId = nodeId;
						if (module.inverter != null)
						{
							deviceInverter.Serial_Number = module.inverter.serial_num;
							deviceInverter.EnlightenInverterId = module.inverter.inverter_id;
                            if (module.ac_module != null && !String.IsNullOrEmpty(module.ac_module.serial_num))
                            {
								//We have AC Module here.
								deviceInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.ACM;//Set deviceInverter = 2 just in case if it is a ACM
								deviceInverter.AcmSerial = module.ac_module.serial_num;
								deviceInverter.PvmSerial = module.serial_num;
							}else{
								deviceInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter;
							}
							deviceInverter.AddInverter(false);//silently
						}
					}
				} while (!positionFound);
			}
			return jalnevelArray;
	}

		/// <summary>
		/// Lists the non-empty battery serials from an Enlighten battery-array JSON, in module
		/// order.
		/// </summary>
		public static List<String> GetAcBatterySNsInEnlightenAcbArrayJson(string jsonData)
		{
			List<String> snList = new List<string>();
			EnlightenAcbArray acbArrayData = JsonConvert.DeserializeObject<EnlightenAcbArray>(jsonData);
			foreach (EnlightenAcbModule module in acbArrayData.modules){
				if (!String.IsNullOrEmpty(module.serial_num))
				{
					snList.Add(module.serial_num);
				}
			}
			return snList;
		}

		/// <summary>
		/// Gets the inverter serial numbers that are assigned inside the JSON Data.
		/// Use this to verify the array doesn't have conflicting serial number assignments
		/// </summary>
		/// <returns>List of inverter SNs (if no SNs it returns an empty list not a null list)</returns>
		/// <param name="jsonData">Json data.</param>
		public static List<String> GetInverterSNsInJSONData(string jsonData)
		{
			// Every module with an inverter contributes its serial, even an empty or null one, and
			// duplicate serials are kept.
			List<String> snList = new List<string>();
			EnlightenArrayModules arrayData = JsonConvert.DeserializeObject<EnlightenArrayModules>(jsonData);
			foreach (ArrayModuleDetails module in arrayData.modules)
			{
				if (module.inverter != null)
				{
					snList.Add(module.inverter.serial_num);
				}
			}
			return snList;
		}

		/// <summary>
		/// Checks whether any inverter serial number in the JSON data carries a dually suffix.
		/// </summary>
		/// <returns><c>true</c>, if an inverter SN ends with a dually suffix, <c>false</c> otherwise.</returns>
		/// <param name="jsonData">Json data.</param>
		public static bool DuallySNsInJSONData(string jsonData)
		{
			// The loop keeps going after a match; a single serial ending in either suffix is
			// enough for true.
			bool isDually = false;
			EnlightenArrayModules arrayData = JsonConvert.DeserializeObject<EnlightenArrayModules>(jsonData);
			foreach (ArrayModuleDetails module in arrayData.modules)
			{
				if (module.inverter != null)
				{
					var serialNumber = module.inverter.serial_num;
					if (serialNumber.EndsWith(DUALLY_SUFFIX_A) || serialNumber.EndsWith(DUALLY_SUFFIX_B))
					{
						isDually = true;
					}
				}
			}
			return isDually;
		}

		/// <summary>
		/// Returns only the label of the parsed JSON, or null when the JSON has none.
		/// </summary>
		public static string GetAcbArrayLabelFromJSONData(string jsonData)
		{
			string label = string.Empty;
			EnlightenAcbArray acbData = JsonConvert.DeserializeObject<EnlightenAcbArray>(jsonData);
			label = acbData.label;
			return label;
		}

		public static string GetArrayLabelFromJSONData(string jsonData)
		{
            string label = string.Empty;
			EnlightenArrayModules arrayData = JsonConvert.DeserializeObject<EnlightenArrayModules>(jsonData);
            label = arrayData.label;
            return label;
        }





		/// <summary>
		/// Builds the create/update body for a system. Envoys with EnlightenEnvoyId -100 are
		/// skipped. owner is set to the owner's email only when the user row exists and has one,
		/// host likewise but only for third-party-owned systems; a field left null is cut out of
		/// the finished JSON text.
		/// </summary>
		public static string JsonDataFromSystem(JalnevelSystem system,List<JalnevelEnvoy> envoys)
		{
			SendSingleSystemData systemToSend = new SendSingleSystemData();
			systemToSend.reference = system.Ref_id;
			List<string> envoysToAdd = new List<string>();
			foreach (var envoy in envoys)
			{
                if (envoy.EnlightenEnvoyId != -100) // ignore CE fake
                {
					envoysToAdd.Add(envoy.Serial_Number);
				}
			}
			systemToSend.envoy_serial_numbers = envoysToAdd;
			systemToSend.expected_pcu_count = system.Expected_PCU_Count;
			systemToSend.is_lease = system.ThirdPartyOwned;
			systemToSend.owner = null;
			systemToSend.host = null;
			var ownerUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.OwnerUserId);
			if (ownerUser.UserId != 0)
			{
				if (!String.IsNullOrEmpty(ownerUser.Email))
				{
					systemToSend.owner = ownerUser.Email;
				}
			}
			if (system.ThirdPartyOwned)
			{
				var hostUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.HostUserId);
				if (hostUser.UserId != 0)
				{
					if (!String.IsNullOrEmpty(hostUser.Email))
					{
						systemToSend.host = hostUser.Email;
					}
				}
			}

			string state;
			SingleSystemAddress address = new SingleSystemAddress();
			address.city = system.City_Town; //optional
			address.country = system.Country;//mandatory

			// Local State is stored with a country prefix, as MergeSyncInfoForSystem writes it
			// (Country + "-" + state); only the text after the first hyphen is sent, so "US-CA"
			// becomes "CA", and a value without a hyphen is sent unchanged.
			if (String.IsNullOrEmpty (system.State)) {//optional
				state = "";
			} else if (!system.State.Contains("-")) {
				state = system.State;
			} else {
				try {
					int pos = system.State.IndexOf ("-");
					state = system.State.Substring (pos + 1, system.State.Length - (pos + 1));
				} catch (Exception e) {
					DebugWrite.WriteLine (DBG_LEVEL.VERBOSE, "Exception is:" + e.Message);
					state = String.Empty;
				}
			}
			address.state = state;

			address.street1 = system.Street_1;//optional
			address.street2 = system.Street_2;//optional
			// A null or empty second street line is sent as an empty string.
			if (String.IsNullOrEmpty (system.Street_2)) {//optional
				address.street2 = "";
			}
			address.postal_code = system.Postal_Code;//mandatory
			systemToSend.address = address; //mandatory


			systemToSend.system_name = system.SystemName; //mandatory
			// Each replacement only matches when the null property is followed by a comma, as the
			// serializer writes any property that is not last.
			return Newtonsoft.Json.JsonConvert.SerializeObject(systemToSend).Replace("\"owner\":null,", "").Replace("\"host\":null,","");
		}

		/// <summary>
		/// Builds the JSON for creating a CE system: address, name and reference from the system,
		/// TPM profile, settings and device states from the stored envoy report, and each array
		/// with scanned nodes. Any exception is logged and the fields set so far are still
		/// serialized, so a partial body can be returned.
		/// </summary>
		public static string JsonDataForCESystem(JalnevelSystem system)
        {
			SendCESystemData ceSystemToSend = new SendCESystemData();
			try
			{
				Dictionary<string, CETpmState> devices = new Dictionary<string, CETpmState>();
				//address (mandatory)
				CESystemAddress address = new CESystemAddress();
				address.city = system.City_Town;//optional
				address.country = system.Country; //mandatory
				if (String.IsNullOrEmpty(system.State))
				{
					address.state = string.Empty;
				}
				else if (!system.State.Contains("-"))
				{
					address.state = system.State;
				}
				else
				{
					try
					{
						int pos = system.State.IndexOf("-");
						address.state = system.State.Substring(pos + 1, system.State.Length - (pos + 1));
					}
					catch (Exception e)
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception is:" + e.Message);
						address.state = string.Empty;
					}
				}
				address.street1 = system.Street_1;//optional
				address.street2 = system.Street_2;//optional
				address.postal_code = system.Postal_Code; //mandatory
				ceSystemToSend.address = address;//mandatory

				ceSystemToSend.system_name = system.SystemName; //mandatory
				ceSystemToSend.installer_ref = system.Ref_id;

				// TPM config and device states are filled only when an envoy report is stored;
				// otherwise tpm_config stays unset and devices goes out empty.
				if (!string.IsNullOrEmpty(system.Envoy_Report_Data))
				{
					EnvoyWebJavaInterface.EnvoyReport surveyReport = Utility.MakeEnvoyReportClassFromJson(system.Envoy_Report_Data);

					//TPM Profile (optional)
					CEtpmConfig tpmConfig = new CEtpmConfig();
					// A missing profile sends an empty key and value rather than leaving them out.
					if (surveyReport.tpm_profile != null)
					{
						tpmConfig.selected_profile_key = surveyReport.tpm_profile.yaml_profile_name;
						tpmConfig.selected_profile_value = surveyReport.tpm_profile.translated_name;
					}
					else
					{
						tpmConfig.selected_profile_key = "";
						tpmConfig.selected_profile_value = "";
					}

					//List under Control - break out and put in a dictionary
					if (surveyReport.tpm_parameters != null)
					{
						// Settings are sorted by translated name before going into the dictionary;
						// a repeated name throws from Add, which ends the whole build through the
						// outer catch.
						var sortedSettingQuery = from setting in surveyReport.tpm_parameters //optional
												 orderby setting.translated_name ascending
												 select setting;
						List<EnvoyWebJavaInterface.Parameter> settingsList = sortedSettingQuery.ToList();

						var settings = new Dictionary<string, string>();
						foreach (var setting in settingsList)
						{
							settings.Add(setting.translated_name, setting.translated_value);
						}
						tpmConfig.settings = settings;
					}
					else
					{
						tpmConfig.settings = new Dictionary<string, string>();
					}


					ceSystemToSend.tpm_config = tpmConfig;

					//iterate through tpm group statuses
					if (surveyReport.tpm_status_groups != null)
					{
						// A group's index in tpm_status_groups becomes the tpm_state of each
						// device in it, so devices in the second group get 1. A serial listed
						// twice throws from Add.
						for (int position = 0; position < surveyReport.tpm_status_groups.Count; position++)
						{
							var pair = surveyReport.tpm_status_groups.ElementAt(position);
							foreach (var observed_device in pair.Value)
							{
								//create a state and set the state int
								CETpmState state = new CETpmState();
								state.tpm_state = position;
								devices.Add(observed_device.serial, state);
							}
						}
					}
				}

				List<CEarray> arrayToSend = new List<CEarray>();
				foreach (var origArray in Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(system.SystemId))
				{
					// Arrays with no scanned nodes are left out, and arrays whose node list turns
					// out empty are dropped below.
					if (Configuration.Instance.JalnevelDatabase.GetScannedNodes (origArray.ArrayId) != 0) {
						CEarray array = new CEarray ();

						array.azimuth = origArray.Azimuth.ToString ();
						array.label = origArray.Label;
						array.tilt = origArray.Tilt_float;
						//x,y
						string[] pos = Regex.Replace (origArray.Enlighten_Position, @"[\{\}a-zA-Z=]", "").Split (',');
						array.x = int.Parse (pos [0]);
						array.y = int.Parse (pos [1]);

						List<CEmodule> modulesArray = new List<CEmodule> ();

						var nodesInArray = Configuration.Instance.JalnevelDatabase.GetAvailableNodesForArray (origArray.ArrayId);
						int maxRows = Configuration.Instance.JalnevelDatabase.GetAvailableMaxRows (origArray.ArrayId);
						int maxCols = Configuration.Instance.JalnevelDatabase.GetAvailableMaxCols (origArray.ArrayId);
						DebugWrite.WriteLine (DBG_LEVEL.DEBUGGING, "maxCols/Rows::: " + maxCols + "/" + maxRows);
						int EnlW = W_ENLIGHTEN_P;
						int EnlH = H_ENLIGHTEN_P;
						if (origArray.Orientation == "Landscape") {
							EnlW = W_ENLIGHTEN_L;
							EnlH = H_ENLIGHTEN_L;
						}

						//not all of the nodes will be filled, so calculate the coordinates from the node's column/row
						int posXBase = -1 * (EnlW * maxCols / 2);
						int posYBase = -1 * (EnlH * maxRows / 2);
						foreach (var node in nodesInArray) {
							var nodeInverter = Configuration.Instance.JalnevelDatabase.GetInverterForNodeId (node.NodeId);
							CEmodule module = new CEmodule ();
							module.rotation = node.Rotation;
							module.x = (node.Column_X * EnlW) + posXBase;
							module.y = (node.Row_Y * EnlH) + posYBase;
							if (nodeInverter != null) {
								if (!String.IsNullOrEmpty (nodeInverter.Serial_Number)) {
									CEinverter inverter = new CEinverter ();
									var inverterSerial = nodeInverter.Serial_Number;
									inverter.serial_num = inverterSerial;
									module.inverter = inverter;
									module.rotation = node.Rotation;
								}
							}
							modulesArray.Add (module);
						}
						array.modules = modulesArray;
						if (array.modules.Count > 0) {
							arrayToSend.Add (array);
						}
					}
				}
				ceSystemToSend.arrays = arrayToSend; // not optional

				ceSystemToSend.devices = devices;

			} catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Failed to generate JSON for CE System: " + e.Message);
			}
			return JsonConvert.SerializeObject(ceSystemToSend);
		}


		/// <summary>
		/// Serializes a local user for creation on Enlighten; active is always sent as false.
		/// </summary>
		public static string JsonDataFromUser(JalnevelUser user)
		{
			SendUserData dataToCreateUser = new SendUserData();
			dataToCreateUser.email = user.Email;
			dataToCreateUser.first_name = user.FirstName;
			dataToCreateUser.last_name = user.LastName;
			dataToCreateUser.phone = user.Phone;
			dataToCreateUser.active = false;
			return Newtonsoft.Json.JsonConvert.SerializeObject(dataToCreateUser);
		}

		/// <summary>
		/// Looks up the local system by Enlighten id and aligns its sync times with the server's
		/// updated_at; an updated_at of 0 keeps the stored Last_Enlighten_Update, which is still
		/// copied into the pull and push times before saving.
		/// </summary>
		public static JalnevelSystem UpdateTimestampsForSystem(EnlightenSystem enlightenSystemData)
		{
			var jalnevelSystem = Configuration.Instance.JalnevelDatabase.GetSystemByEnlightenSystemId(enlightenSystemData.system_id);
			if (enlightenSystemData.updated_at != 0){
				jalnevelSystem.Last_Enlighten_Update = Configuration.Instance.FromUnixTime(enlightenSystemData.updated_at);
			}
			jalnevelSystem.Last_Pull_from_Enlighten = jalnevelSystem.Last_Enlighten_Update;
			jalnevelSystem.Last_Push_to_Enlighten = jalnevelSystem.Last_Enlighten_Update;
			Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(jalnevelSystem);
			return jalnevelSystem;
		}


		/// <summary>
		/// Envoys with EnlightenEnvoyId -99 are skipped; the other serials are returned in list
		/// order.
		/// </summary>
		public static List<string> GetEnvoySerialNumbersFromEnvoysList(List<JalnevelEnvoy> envoys)
		{
			List<string> envoySerialNumbers = new List<string>();
			foreach (var envoy in envoys)
			{
                if (envoy.EnlightenEnvoyId != -99) // ignore standalone fake
                {
					envoySerialNumbers.Add(envoy.Serial_Number);
				}
			}
			return envoySerialNumbers;
		}

		/// <summary>
		/// Gets the envoys that were known during the last full sync, as stored in the database for the system
		/// </summary>
		/// <returns>The envoy serial numbers known at the last sync.</returns>
		/// <param name="system">System.</param>
		public static List<string> GetEnvoysAtLastSync(JalnevelSystem system)
		{
			List<string> envoySerialNumbers = new List<string>();
			// Envoys_at_Last_Sync is a comma-separated list; null or empty gives an empty list,
			// and entries are not trimmed.
			if (!String.IsNullOrEmpty(system.Envoys_at_Last_Sync))
			{
                envoySerialNumbers = system.Envoys_at_Last_Sync.Split(',').ToList<string>();
            }
			return envoySerialNumbers;
		}

		/// <summary>
		/// Merges the sync information for system. This is called during FullSync.
		/// Uses the Last_Enlighten_Update time with the system timestamp
		/// </summary>
		/// <returns><c>true</c>, if sync information for system was merged, <c>false</c> otherwise.</returns>
		/// <param name="localSystem">Local system.</param>
		/// <param name="enlightenSystemData">Enlighten system data.</param>
		/// <param name="isFullSync">If set to <c>true</c> is full sync.</param>
		public static bool MergeSyncInfoForSystem(JalnevelSystem localSystem, EnlightenSystem enlightenSystemData, bool isFullSync)
		{
			bool mergeSuccessfull = true;

			// These flags are read before EnlightenSystemId is overwritten below;
			// isNewDeviceSystemData means the local system had no Enlighten id before this call.
			bool isEnlightenSystemDataNewer = false;
			bool isDeviceSystemDataNewer = false;
			bool isNewDeviceSystemData = false;

			long testTime = 0;
			if (enlightenSystemData != null)
			{
				if (Int64.TryParse(enlightenSystemData.updated_at.ToString(), out testTime))
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "enlightenSystemData unix time::" + Configuration.Instance.FromUnixTime(enlightenSystemData.updated_at));
					isEnlightenSystemDataNewer = localSystem.Last_Enlighten_Update < Configuration.Instance.FromUnixTime(enlightenSystemData.updated_at);
					isDeviceSystemDataNewer = localSystem.Updated_Locally;
					isNewDeviceSystemData = localSystem.EnlightenSystemId == 0;
				}
				else
				{
					return false;
				}

				//Always accept the system Id
				if (enlightenSystemData.system_id != 0)
				{
					localSystem.EnlightenSystemId = enlightenSystemData.system_id;
				}
				else
				{
					return false;
				}
                

				// A zero stage returns false, but the new EnlightenSystemId has already been set
				// on localSystem in memory without being saved.
				if (enlightenSystemData.stage != 0)
				{
					localSystem.Stage = enlightenSystemData.stage;
				}
				else
				{
					return false;
				}
				EnlightenSystemAddress address = enlightenSystemData.address;



				// Decision: a system new on the device takes Enlighten's fields; otherwise, if
				// neither side changed, the method returns true without saving; Enlighten newer
				// with no local change takes Enlighten's fields; any local change keeps the local
				// fields.
				bool useEnlightenData = false;

				//Address
				if (isNewDeviceSystemData)
				{
					useEnlightenData = true;
				}
				else
                {
					if (!isEnlightenSystemDataNewer && !isDeviceSystemDataNewer)
					{
						// Returns before the save at the end of this method.
						return mergeSuccessfull; //do not stomp
					}
					else
                    {
						if (isEnlightenSystemDataNewer && !isDeviceSystemDataNewer)
                        {
							useEnlightenData = true;
                        }
                    }
				}

				if (useEnlightenData)
                {
					if (address != null)
					{
						//city
						if (!String.IsNullOrEmpty(address.city))
						{
							localSystem.City_Town = address.city;
						}
						else
						{
							localSystem.City_Town = string.Empty;
						}

						if (!String.IsNullOrEmpty(address.country))
						{
							localSystem.Country = address.country;
						}
						else
						{
							localSystem.Country = string.Empty;
						}



						if (!String.IsNullOrEmpty(address.postal_code))
						{
							localSystem.Postal_Code = address.postal_code;
						}
						else
						{
							localSystem.Postal_Code = string.Empty;
						}

						if (!String.IsNullOrEmpty(address.street1))
						{
							localSystem.Street_1 = address.street1;
						}
						else
						{
							localSystem.Street_1 = string.Empty;
						}

						if (!String.IsNullOrEmpty(address.street2))
						{
							localSystem.Street_2 = address.street2;
						}
						else
						{
							localSystem.Street_2 = string.Empty;
						}

						if (!String.IsNullOrEmpty(address.state))
						{
							// State is stored with the country prefix, so country US and state CA
							// give "US-CA"; the JSON builders strip the prefix again.
							localSystem.State = localSystem.Country + "-" + address.state;
						}
						else
						{
							localSystem.State = string.Empty;
						}

						// A latitude or longitude of 0 is treated as missing and keeps the local
						// value.
						if (address.latitude != 0){
							localSystem.Latitude = Convert.ToSingle(address.latitude);
						}
						if (address.longitude != 0){
							localSystem.Longitude = (Convert.ToSingle(address.longitude));
						}
					}
					else
					{
						// With no address every location field is cleared, Stage included.
						localSystem.City_Town = string.Empty;
						localSystem.Country = string.Empty;
						localSystem.Latitude = 0;
						localSystem.Longitude = 0;
						localSystem.Postal_Code = string.Empty;
						localSystem.Street_1 = string.Empty;
						localSystem.Street_2 = string.Empty;
						localSystem.State = string.Empty;
						localSystem.Stage = 0;

					}
					//System Name
					if (!String.IsNullOrEmpty(enlightenSystemData.system_name))
					{
						localSystem.SystemName = enlightenSystemData.system_name;
					}
					else
					{
						localSystem.SystemName = string.Empty;
					}

					if (!String.IsNullOrEmpty(enlightenSystemData.reference))
					{
						localSystem.Ref_id = enlightenSystemData.reference;
					}
					else
					{
						localSystem.Ref_id = string.Empty;
					}

					// When Enlighten's data wins its expected PCU count replaces the local one
					// outright, even if lower.
					localSystem.Expected_PCU_Count = enlightenSystemData.expected_pcu_count;

					localSystem.Timezone = string.Empty;
				}
				else
				{
					//both sides changed: keep the local data, but take a higher expected pcu count from enlighten
					if (isEnlightenSystemDataNewer && isDeviceSystemDataNewer &&
						enlightenSystemData.expected_pcu_count > localSystem.Expected_PCU_Count)
					{
						localSystem.Expected_PCU_Count = enlightenSystemData.expected_pcu_count;
					}
				}

				// SystemNameId combines Enlighten's name with the local Ref_id, which may be the
				// local value kept above: name "Barn" and ref "R1" give "Barn (R1)"; an empty ref
				// gives just the name.
				string refId = localSystem.Ref_id;
				if (!string.IsNullOrEmpty(refId))
				{
					localSystem.SystemNameId = enlightenSystemData.system_name + " (" + refId + ")";
				}
				else
				{
					localSystem.SystemNameId = enlightenSystemData.system_name;
				}

				//List of Envoy Serial Numbers
				if (enlightenSystemData.envoy_serial_numbers.Count != 0)
				{
					localSystem.EnlightensListOfEnvoySerialNumbers = String.Join(",", enlightenSystemData.envoy_serial_numbers.ToArray());
				}
				else
				{
					localSystem.EnlightensListOfEnvoySerialNumbers = string.Empty;
				}

				Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(localSystem);
			}
			else
			{
				mergeSuccessfull = false;
			}
			return mergeSuccessfull;
		}

		/// <summary>
		/// Only call this during syncing! Specifically during an UpdateOwnerHostInfo: which happens during a full sync
		/// Creates the owner (or host for third-party owned systems) in enlighten if it is not known there yet.
		/// </summary>
		/// <returns><c>true</c>, if no user creation failed, <c>false</c> otherwise.</returns>
		/// <param name="system">System.</param>
		public static async Task<bool> CreateSystemUsersInEnlightenIfNecessary(JalnevelSystem system)
		{
			bool success = true;
			JsonSerializerSettings jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
			var owner = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.OwnerUserId);
			var host = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.HostUserId);
			// One user is handled per call: the host for third-party-owned systems, the owner
			// otherwise. A user is created only if it exists locally (UserId not 0) and has no
			// Enlighten id yet.
			if (system.ThirdPartyOwned)
			{
				//Create host if it doesn't exist on the Jalnevel Server
				if (host.UserId != 0 && host.EnlightenUserId == 0)
				{
                    string paramString;
                    string jsondata = JsonDataFromUser(host);
                    // The request body is form-style text: "user=" followed by the JSON from
                    // JsonDataFromUser.
                    paramString = "user=";
                    paramString += jsondata;
                    try
                    {
                        SendResult creatingHostOwnerResult = await EnlightenAPI.SendEnlightenUser(host.EnlightenUserId, paramString);
						if (creatingHostOwnerResult.success)
						{
							EnlightenUser serverUserResult = JsonConvert.DeserializeObject<EnlightenUser>(creatingHostOwnerResult.content, jsonSettings);
							//If an ID is retrieved  for the user, save the rest of the data on the database. This means the user has created succe on the server.
							if (serverUserResult.user_id != null)
							{
								// The server's copy replaces the local name, email and phone, and
								// the stored Enlighten id makes later calls skip this user.
								host.EnlightenUserId = (int)serverUserResult.user_id;
								host.LastName = serverUserResult.last_name;
								host.FirstName = serverUserResult.first_name;
								host.Email = serverUserResult.email;
								host.Phone = serverUserResult.phone;
								host.CompanyName = null;
								Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(host);
							}
						}
						else
						{ //failed
							ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(creatingHostOwnerResult.content, jsonSettings);
							// Error codes 12 and 13 each show their own alert and make the result
							// false; any other failure code leaves the result true.
							if (errorResponse.errorCode == 12)
							{
								success = false;
								Alerts.ToolkitAlerts.DisplayAlertWithId("HostInfoInvalid");
							}
							else if (errorResponse.errorCode == 13)
							{
								success = false;
								Dictionary<String, String> dictionary = new Dictionary<String, String>();
								dictionary.Add("%{email}", host.Email);
								Alerts.ToolkitAlerts.DisplayAlertWithId("HostEmailInvalid",dictionary);
							}
						}
					}
					catch (System.Net.WebException wex)
					{
						// A network failure makes the result false; details are logged only when
						// the exception carries a response.
						success = false;
                        if (wex.Response != null)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CreateSystemUsersInEnlightenIfNecessary - webexception: " + wex.ToString());
                        }
					}
				}
			}
			else
			{
				//Create owner if it doesn't exist on the Jalnevel Server
				if (owner.UserId != 0 && owner.EnlightenUserId == 0)
				{
                    string paramString;
                    string jsondata = JsonDataFromUser(owner);
                    paramString = "user=";
                    paramString += jsondata;
                    try
                    {
                        SendResult creatingOwnerResult = await EnlightenAPI.SendEnlightenUser(owner.EnlightenUserId, paramString);
						if (creatingOwnerResult.success)
						{
							EnlightenUser serverUserResult = JsonConvert.DeserializeObject<EnlightenUser>(creatingOwnerResult.content, jsonSettings);
							//If an ID is retrieved  for the user, save the rest of the data on the database. This means the user has created succe on the server.
							if (serverUserResult.user_id != null)
							{
								owner.EnlightenUserId = (int)serverUserResult.user_id;
								owner.LastName = serverUserResult.last_name;
								owner.FirstName = serverUserResult.first_name;
								owner.Email = serverUserResult.email;
								owner.Phone = serverUserResult.phone;
								// The owner's company name is taken from the server only when the
								// server sends one; otherwise the local value stays.
								if (serverUserResult.company != null)
								{
									owner.CompanyName = serverUserResult.company.company_name;
								}
								Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(owner);
							}
						}
						else
						{ //failed
							ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(creatingOwnerResult.content, jsonSettings);
							if (errorResponse.errorCode == 12)
							{
								success = false;
								Alerts.ToolkitAlerts.DisplayAlertWithId("OwnerInfoInvalid");
							}
							else if (errorResponse.errorCode == 13)
							{
								success = false;
								Dictionary<String, String> dictionary = new Dictionary<String, String>();
								dictionary.Add("%{email}", owner.Email);
								Alerts.ToolkitAlerts.DisplayAlertWithId("OwnerEmailInvalid", dictionary);
							}
						}
					}
					catch (System.Net.WebException wex)
					{
						success = false;
                        if (wex.Response != null)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CreateSystemUsersInEnlightenIfNecessary - webexception: " + wex.ToString());
                        }
					}
				}
			}
			return success;
		}

		/// <summary>
		/// Note: this call does NOT create users if they don't exist. call CreateSystemUsersInEnlightenIfNecessary first if you want
		/// the data in those users in enlighten to persist.  This behavior will change in the future for now call that API
		/// and then this API.
		/// </summary>
		/// <param name="enlSystem">Enl system.</param>
		/// <param name="ownerUserId">Local id of the owner user, 0 if none.</param>
		/// <param name="hostUserId">Local id of the host user, 0 if none.</param>
		public static void CreateOrUpdateSystemUsersFromEnlightenSystem(EnlightenSystem enlSystem, out int ownerUserId, out int hostUserId)
		{
			// Both outputs default to 0, meaning no user for that role; a role counts only when
			// Enlighten sends a non-zero user_id.
			ownerUserId = 0;
			hostUserId = 0;
			if (enlSystem.owner != null && enlSystem.owner.user_id != null && enlSystem.owner.user_id != 0)
			{
				//Found an owner
				var knownOwner = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(enlSystem.owner.email);
				// Users are matched by email. The lookup result is used even when its UserId is 0,
				// in which case the fields below are written into that object before
				// AddOrUpdateUserInDb.
				if (knownOwner.UserId != 0) //if there is a devSystem owner user we know..
				{
					//Compare the fields
					if (knownOwner.LastName != enlSystem.owner.last_name ||
					   knownOwner.FirstName != enlSystem.owner.first_name ||
					   knownOwner.Phone != enlSystem.owner.phone)
					{
						Dictionary<String, String> dictionary = new Dictionary<String, String>();
						dictionary.Add("%{first}", enlSystem.owner.first_name);
						dictionary.Add("%{last}", enlSystem.owner.last_name);
						dictionary.Add("%{email}", enlSystem.owner.email);
						dictionary.Add("%{phone}", enlSystem.owner.phone);
						// The alert is queued on the UI thread and not awaited, so this method
						// carries on at once.
						Device.BeginInvokeOnMainThread(() => {
							Alerts.ToolkitAlerts.DisplayAlertWithId("OwnerInfoUpdated", dictionary);
						});
					}
				}

				//Update all the fields locally
				knownOwner.EnlightenUserId = (int)enlSystem.owner.user_id;
				knownOwner.LastName = enlSystem.owner.last_name;
				knownOwner.FirstName = enlSystem.owner.first_name;
				knownOwner.Email = enlSystem.owner.email;
				knownOwner.Phone = enlSystem.owner.phone;
				// The third-party flag and company name are only touched for leased systems;
				// otherwise they keep their stored values.
				if (enlSystem.is_lease == true)
				{
					knownOwner.IsThirdParty = true;
					if (enlSystem.owner.company != null && enlSystem.owner.company.company_id != 0)
					{
						knownOwner.CompanyName = enlSystem.owner.company.company_name;
					}
					else
					{
						knownOwner.CompanyName = null;
					}
				}

				// The id returned by the save is what the caller uses to link the system to this
				// owner.
				ownerUserId = Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(knownOwner);
			}

			if (enlSystem.host != null && enlSystem.host.user_id != null && enlSystem.host.user_id != 0)
			{
				//Found a host
				var knownHost = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(enlSystem.host.email);
				if (knownHost.UserId != 0) //if we found a host, check to see if there is a diff
				{
					//Compare the fields
					if (knownHost.LastName != enlSystem.host.last_name ||
					   knownHost.FirstName != enlSystem.host.first_name ||
                       knownHost.Phone != enlSystem.host.phone)
                    {
						Dictionary<String, String> dictionary = new Dictionary<String, String>();
						dictionary.Add("%{first}", enlSystem.host.first_name);
						dictionary.Add("%{last}", enlSystem.host.last_name);
						dictionary.Add("%{email}", enlSystem.host.email);
						dictionary.Add("%{phone}", enlSystem.host.phone);
						Device.BeginInvokeOnMainThread(() => {
							Alerts.ToolkitAlerts.DisplayAlertWithId("HostInfoUpdated", dictionary);
						});
					}
				}
                   
				//Update with latest data
				knownHost.EnlightenUserId = (int)enlSystem.host.user_id;
				knownHost.LastName = enlSystem.host.last_name;
				knownHost.FirstName = enlSystem.host.first_name;
				knownHost.Email = enlSystem.host.email;
				knownHost.Phone = enlSystem.host.phone;
				// A host's CompanyName is always cleared.
				knownHost.CompanyName = null;
				hostUserId = Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(knownHost);
			}
		}

		public static async Task<bool> MergeSystemOwnerHostInfo(JalnevelSystem devSystem, EnlightenSystem enlSystem)
		{
			if (enlSystem == null)
			{
				return false;
			}
			bool mergeSuccessfull = true;

			bool isEnlightenSystemDataNewer = false;
			bool isDeviceSystemDataNewer = false;

			long testTime = 0;
			if (Int64.TryParse(enlSystem.updated_at.ToString(), out testTime))
			{
				isEnlightenSystemDataNewer = devSystem.Last_Enlighten_Update < Configuration.Instance.FromUnixTime(enlSystem.updated_at);
				isDeviceSystemDataNewer = devSystem.Updated_Locally;
			}
			else
			{
				return false;
			}

			bool stompOnDev;
			bool updateDevSystem = false;
			bool useEnlightenData;

			// Decision: if the device changed the system (Updated_Locally), useEnlightenData is
			// set and local users are first created on Enlighten; otherwise stompOnDev lets
			// Enlighten's owner, host and lease flag overwrite the local system. The timestamp
			// comparison does not change which branch runs.
			stompOnDev = false;
			useEnlightenData = false;
			if (isEnlightenSystemDataNewer)
			{
				if (isDeviceSystemDataNewer)
				{
					useEnlightenData = true;
				}
				else
				{
					stompOnDev = true;
				}
			}
			else
			{
				if (isDeviceSystemDataNewer)
				{
					useEnlightenData = true;
				}
				else
				{
					stompOnDev = true;
				}
			}
			updateDevSystem = stompOnDev;

			if (useEnlightenData)
			{
				// A failed user creation stops the merge before any local change.
				if (!await CreateSystemUsersInEnlightenIfNecessary(devSystem))
				{
					return false;
				}
			}
            int ownerUserId = 0;
            int hostUserId = 0;
			// Runs in both branches, so Enlighten's owner and host are always copied into local
			// user rows.
			CreateOrUpdateSystemUsersFromEnlightenSystem(enlSystem, out ownerUserId, out hostUserId);
			// Re-reads the system from the database and edits that copy; changes made to devSystem
			// itself are not saved by this method.
			var currentDevSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(devSystem.SystemId);
			if (ownerUserId != 0)
			{
				// A different user, or one not yet locked in, is assigned and locked, and the
				// system is then saved even when stompOnDev is false.
				if (currentDevSystem.OwnerUserId != ownerUserId || currentDevSystem.OwnerUserIdLockedIn == false)
				{
					updateDevSystem = true;
					currentDevSystem.OwnerUserId = ownerUserId;
					currentDevSystem.OwnerUserIdLockedIn = true;
				}
			}
			if (hostUserId != 0)
			{
				if (currentDevSystem.HostUserId != hostUserId || currentDevSystem.HostUserIdLockedIn == false)
				{
					updateDevSystem = true;
					currentDevSystem.HostUserId = hostUserId;
					currentDevSystem.HostUserIdLockedIn = true;
				}
			}

            if (stompOnDev)
            {
                // Overwrites from Enlighten even with a 0 id, locking in only when Enlighten's
                // user_id is non-zero; a host is taken only for leased systems.
                if (enlSystem.owner != null && enlSystem.owner.user_id != null)
                {
                    currentDevSystem.OwnerUserId = ownerUserId;
                    currentDevSystem.OwnerUserIdLockedIn = (enlSystem.owner.user_id != 0);
                }

                if (enlSystem.is_lease == true && enlSystem.host != null && enlSystem.host.user_id != null)
                {
                    currentDevSystem.HostUserId = hostUserId;
                    currentDevSystem.HostUserIdLockedIn = (enlSystem.host.user_id != 0);
                }
                currentDevSystem.ThirdPartyOwned = enlSystem.is_lease;
            }

			if (updateDevSystem)
			{
				  Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(currentDevSystem);
			}
			return mergeSuccessfull;
		}

		/// <summary>
		/// Gets the FILTERED systemId from enlighten.
		/// </summary>
		/// <returns>The all systems from enlighten.</returns>
		public static async Task<List<EnlightenSystem>> GetAllSystemsFromEnlightenFilteredBySystemId(string filter, bool activeSystems = false, int? limit = null)
        {
			var systems = await GetAllSystemsFromEnlightenFiltered(filter, "system_id", activeSystems, limit);
			return systems;
		}

		/// <summary>
		/// Gets the all systems from enlighten FILTERED by reference Id.
		/// </summary>
		/// <returns>The all systems from enlighten filtered by reference identifier.</returns>
		/// <param name="filter">Filter.</param>
		/// <param name="activeSystems">If set to <c>true</c> active systems.</param>
		/// <param name="limit">Limit.</param>
		public static async Task<List<EnlightenSystem>> GetAllSystemsFromEnlightenFilteredByReferenceId(string filter, bool activeSystems = false, int? limit = null)
		{
			var systems = await GetAllSystemsFromEnlightenFiltered(filter, "reference", activeSystems, limit);
			return systems;
		}

		/// <summary>
		/// Gets the FILTERED systems from enlighten by the system name.
		/// </summary>
		/// <returns>The all systems from enlighten.</returns>
		public static async Task<List<EnlightenSystem>> GetAllSystemsFromEnlightenFilteredByName(string filter, bool activeSystems = false, int? limit = null)
		{
			var systems = await GetAllSystemsFromEnlightenFiltered(filter, "system_name", activeSystems, limit);
			return systems;
		}


		/// <summary>
		/// Gets all systems from enlighten filtered.
		/// </summary>
		/// <returns>The all systems from enlighten filtered.</returns>
		/// <param name="filter">Filter.</param>
		/// <param name="queryType">Query type.</param>
		/// <param name="activeSystems">If set to <c>true</c> active systems.</param>
		/// <param name="limit">Limit.</param>
		public static async Task<List<EnlightenSystem>> GetAllSystemsFromEnlightenFiltered(string filter, string queryType, bool activeSystems = false, int? limit = null)
		{
			List<EnlightenSystem> systems = new List<EnlightenSystem>();
			bool nextPageAvailable = true;
			bool aborted = false;
			string next = null;
			// Pages through results with the next cursor from each batch until there is no next
			// cursor, the limit is reached or an error occurs. Errors show the
			// CannotConnectToEnlighten alert and return the systems collected so far. Each request
			// asks for 100 systems, or for limit when one is given.
			while (nextPageAvailable && !aborted)
			{
				string allSystemsList = string.Empty;
				try
				{
					if (limit == null)
					{ //no limit, use 100 as the default
						allSystemsList = await EnlightenAPI.GetAllEnlightenSystemsFiltered(filter, queryType, activeSystems, next, 100);
					}
					else
					{
						allSystemsList = await EnlightenAPI.GetAllEnlightenSystemsFiltered(filter, queryType, activeSystems, next, limit);
					}
				}
				catch (System.Net.WebException ex)
				{
					DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetAllSystems Exception:: " + ex.Message);
					Alerts.ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
					aborted = true;
				}
				if (!aborted)
				{
					try
					{
						EnlightenSystems systemsBatch = EnlightenAPI.EnlightenSystemsFromJson(allSystemsList);
						if (systemsBatch != null && systemsBatch.systems != null)
						{
							systems.AddRange(systemsBatch.systems);
						}
						// The limit is checked after adding a whole page, so the list can exceed
						// it: a limit of 5 with pages of 3 and then 5 returns 8.
						if (limit != null && systems.Count >= limit)
						{//we found as many as the limit, abort early
							aborted = true;
							// continue goes back to the loop test, which now fails because aborted
							// is set.
							continue;
						}
						if (systemsBatch != null && !string.IsNullOrEmpty(systemsBatch.next))
						{
							next = systemsBatch.next;
						}
						else
						{
							nextPageAvailable = false;
						}
					}
					catch (Exception ex)
					{
						DebugWrite.WriteLine(DBG_LEVEL.LOW, "GetAllSystems Exception:: " + ex.Message);
						Alerts.ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
						aborted = true;
					}
				}
			}
			return systems;
		}

		/// <summary>
		/// Get the list of RMA's from Enlighten.  Usually this is called in tandem with "GetSingleSystem" from EnlightenAPI
		/// </summary>
		/// <returns><c>true</c>, if rmas for system was gotten, <c>false</c> otherwise.</returns>
		/// <param name="enlightenSystemId">Enlighten system identifier.</param>
		public static async Task<bool> GetRmasForSystem(int enlightenSystemId)
		{
			bool getSuccessful = false;
			if (enlightenSystemId == 0)
			{
				return false;
			}
            // okToRemoveExtras is set only after a successful fetch, so a failed or 404 request
            // never deletes stored RMAs.
            bool okToRemoveExtras = false;
			List<int> matchingRmaIds = new List<int>();
            SendResult result = await ServiceManagerAPI.GetRmas(enlightenSystemId);
            if (result.success)
            {
                getSuccessful = true;
				okToRemoveExtras = true;
				var rmasList = JsonConvert.DeserializeObject<List<ServiceManagerRmaData>>(result.content);
				if (rmasList != null && rmasList.Count > 0)
				{
					foreach (var rma in rmasList)
					{
						DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "SMRMA case number: " + rma.case_number);
						if (rma.replacements != null && rma.replacements.Count > 0)
						{
							foreach (var replacement in rma.replacements)
							{
								DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Replacement: " + replacement.replacement_type);
								DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Replacement: " + replacement.serial_number);
								// Only ACM PCU and PV module replacements are stored, as types
								// "pcu" and "pvm"; any other type ends the loop over this RMA's
								// remaining replacements.
								string rmaType; 
								if (replacement.replacement_type.Equals("acm_pcu"))
								{
									rmaType = "pcu";
								}else if (replacement.replacement_type.Equals("acm_pv"))
								{
									rmaType = "pvm";
								}else{
									break;
								}
								// RMAs are keyed by the old serial. A record for this serial
								// already on the current system is kept as it is, without copying
								// the case number again.
								var jalnevelRma = Configuration.Instance.JalnevelDatabase.GetRmaFromDbBySerialNumber(replacement.serial_number);
                                if (jalnevelRma != null)
                                {
									if (jalnevelRma.EnlightenSystemId != enlightenSystemId)
                                    {
										//The Serial has been registered to some other RMA with some other EnlSystemId
										//Delete from DB and let the serial register into the right RMA
										Configuration.Instance.JalnevelDatabase.DeleteRmaFromDb(jalnevelRma.RmaId);
										jalnevelRma = null;
                                    }
								}
								if (jalnevelRma == null)
								{
									jalnevelRma = new JalnevelRma();
									jalnevelRma.EnlightenSystemId = enlightenSystemId;
									jalnevelRma.rmaCaseNumber = rma.case_number;
									jalnevelRma.rmaType = rmaType;
									jalnevelRma.oldSerial = replacement.serial_number;
									var RmaId = Configuration.Instance.JalnevelDatabase.AddOrUpdateRmaInDb(jalnevelRma);
									// Ids kept or created here are the ones spared by the cleanup
									// below.
									matchingRmaIds.Add(RmaId);
								}
								else
								{
									matchingRmaIds.Add(jalnevelRma.RmaId);
								}
							}
						}
					}
				}
            }else if (result.statusCode==System.Net.HttpStatusCode.NotFound)
            {
				//Enlighten returns a 404 if Service Manager doesn't know about a system
				getSuccessful = false;
				okToRemoveExtras = false;		
			}

			if (okToRemoveExtras)
            {
				//Remove any other RMAs that may have been stored as pending replacement if they are not tied to this system
				//This ensures we don't accidentally get into a stale state
                List<JalnevelRma> jalnevelRmas = Configuration.Instance.JalnevelDatabase.GetRmasForEnlightenSystemId(enlightenSystemId);
                if (jalnevelRmas != null && jalnevelRmas.Count>0)
                {
                    foreach (var jalnevelRma in jalnevelRmas)
                    {
                        if (!matchingRmaIds.Contains(jalnevelRma.RmaId))
						{
							Configuration.Instance.JalnevelDatabase.DeleteRmaFromDb(jalnevelRma.RmaId);
						}
					}
                }
            }
			return getSuccessful;
		}

		//returns true on okay to continue
		public static async Task<bool> SubmitDeviceReplacementsToEnlighten(JalnevelSystem system)
		{
			RmaList matchingRmas = new RmaList();
			matchingRmas.GetAcmRmasFromDbForEnlightenId(system.EnlightenSystemId);
			if (matchingRmas.readyAcmRmas != null)
		    {
                // Sends each ready ACM replacement one at a time, records Enlighten's answer on
                // the RMA and saves it; a rejected replacement is recorded on the RMA and the loop
                // carries on, and the method returns true.
                foreach (var acm in matchingRmas.readyAcmRmas)
			    {
					foreach (var rma in acm.rmas)
					{
						SendResult result;
						result = await EnlightenAPI.EnlightenReplaceDevice(system.EnlightenSystemId, rma.oldSerial, rma.newSerial);
						ProcessDeviceReplacementResult(result, rma);
						rma.UpdateRmaInDb();
					}
				}
			}
			return true;
		}

		public static void ProcessDeviceReplacementResult(SendResult sendResult, RmaDetails rma)
        {
			// The HTTP status code is always recorded, whatever the outcome.
			rma.enlStatusCode = (int)sendResult.statusCode;
            switch (sendResult.statusCode)
            {
                // 201 Created: the old serial is swapped for the new one on the local device,
                // looked up first among assigned inverters and then among the system's unassigned
                // devices. A PCU replacement changes the inverter serial, a PV module replacement
                // changes PvmSerial; a serial found in neither place changes nothing.
                case System.Net.HttpStatusCode.Created:
					//200:201 success
					//Update the serial number in the database (Jalnevel Inverter or Device Unassigned)
                    if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPcu)
                    {
						var inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbBySerialNumber(rma.oldSerial);
                        if (inverter != null)
                        {
							inverter.Serial_Number = rma.newSerial;
							Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(inverter);
                        }
                        else
                        {
							var systemId = Configuration.Instance.JalnevelDatabase.GetSystemIdByEnlightenSysId(rma.EnlightenSystemId);
							var unassigned = Configuration.Instance.JalnevelDatabase.GetUnassignedAcmForSystemIdOrEnvoyIdAndPcuSn(systemId, 0, rma.oldSerial);
                            if (unassigned != null)
                            {
								unassigned.Serial_Number = rma.newSerial;
								Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(unassigned);
                            }
                        }
                    }else if (rma.rmaDeviceType == RmaDetails.RmaDeviceType.AcmPvm)
                    {
						var inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbByPvmSerialNumber(rma.oldSerial);
						if (inverter != null)
						{
							inverter.PvmSerial = rma.newSerial;
							Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(inverter);
						}
						else
						{
							var systemId = Configuration.Instance.JalnevelDatabase.GetSystemIdByEnlightenSysId(rma.EnlightenSystemId);
							var unassigned = Configuration.Instance.JalnevelDatabase.GetUnassignedAcmForSystemIdOrEnvoyIdAndPvmSn(systemId, 0, rma.oldSerial);
							if (unassigned != null)
							{
								unassigned.PvmSerial = rma.newSerial;
								Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(unassigned);
							}
						}
					}
                    break;
                case System.Net.HttpStatusCode.NotFound:
                // 404 and 422 carry an error body whose code, serial and system name are copied
                // onto the RMA; an unreadable body is ignored and only the status code remains.
                // Other status codes record nothing further.
                case (System.Net.HttpStatusCode)422: //422
                    //404, 422 error
					//Parse out the relevant information from the result, and update RMA record
					try
					{
						var errorResponse = JsonConvert.DeserializeObject<EnlightenReplaceDeviceErrorResponse>(sendResult.content);
						rma.enlErrorCode = errorResponse.errorCode;
						rma.enlErrorSn = errorResponse.serial_num;
						if (errorResponse.system != null)
						{
							rma.enlErrorSystem = errorResponse.system.name;
						}
					}
					catch
					{
					}
					break;
            }
        }
	}
}
