/*
 * Flattens a system, one envoy and one array into a single row type for the SQLite library. One
 * record thus carries the system's address, stage and sync timestamps, the envoy's identity and
 * the array's layout.
 */
using System;
using Jalnevel.InstallerToolkit.Models;
using SQLite;

namespace Jalnevel.InstallerToolkit
{
	public class SystemTotalDetails
	{
		/// <summary>
		/// PrimaryKey and AutoIncrement make SystemId the table key, which SQLite fills in on
		/// insert. The other public properties become columns under their own names.
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public int SystemId { get; set; }
		public string City_Town { get; set; }
		public DateTime Created { get; set; }
		public string Envoy_Report_Data { get; set; }
		public string Envoys_at_Last_Sync { get; set; }
		public int Expected_PCU_Count { get; set; }
		public int Have_envoy_Report_Data { get; set; }
		public bool Is_a_CE_System { get; set; }
		public DateTime Last_Enlighten_Update { get; set; }
		public DateTime Last_Pull_from_Enlighten { get; set; }
		public DateTime Last_Push_to_Enlighten { get; set; }
		public float Latitude { get; set; }
		public float Longitude { get; set; }
		public string SystemName { get; set; }
		public string Postal_Code { get; set; }
		public int Stage { get; set; }
		public string State { get; set; }
		public string Street_1 { get; set; }
		public string System_Id_CE { get; set; }
		public string Timezone { get; set; }
		public int Tpm_Profile_Id { get; set; }
		public int Updated_Locally { get; set; }

		/// <summary>
		/// EnvoyId and ArrayId are stored next to EnlightenEnvoyId and EnlightenArrayId, so each
		/// envoy and array keeps two separate ids.
		/// </summary>
		public int EnvoyId { get; set; }
		public int EnlightenEnvoyId { get; set; }
		public int Admin_State { get; set; }
		public int Comm_Envoy { get; set; }
		public string IP_Address { get; set; }
		public string Label { get; set; }
		public int Lcf { get; set; }
		public string Part_Number { get; set; }
		public string Serial_Number { get; set; }
		public string Software_Vesrion { get; set; }

		public int ArrayId { get; set; }
		public int EnlightenArrayId { get; set; }
		public int Azimuth { get; set; }
		public string ArrayName { get; set; }
		public int Columns { get; set; }
		public string Enlighten_Position { get; set; }
		public string Enlighten_Rect { get; set; }
		public bool Flagged_for_Deletion { get; set; }
		public int Orientation { get; set; }
		public int Pattern { get; set; }
		public int Rows { get; set; }
		public int Tilt { get; set; }

	}
}
