using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
	public class JalnevelInverter : JalnevelDeviceBase
	{
		[PrimaryKey, AutoIncrement]
		public int InverterId { get; set; }
		public int EnlightenInverterId { get; set; }
		public string Part_Number { get; set; }
		public int NodeId { get; set; }
		public int EnvoyId { get; set; }
		public int Admin_State { get; set; }
		public int DeviceType { get; set; }


		/// <summary>
		/// Two inverters are equal when their serial numbers match, whatever their database keys;
		/// the exact-type check keeps subclasses from ever comparing equal to this class.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || this.GetType() != obj.GetType())
			{
				return false;
			}

			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			JalnevelInverter ei = obj as JalnevelInverter;
			if (ei == null)
			{
				return false;
			}

			return (this.Serial_Number == ei.Serial_Number);
		}

		/// <summary>
		/// Hashes on the serial number to agree with Equals; a null serial number throws here.
		/// </summary>
		public override int GetHashCode()
		{
			return Serial_Number.GetHashCode();
		}

		/// <summary>
		/// Used for putting inverters in the Database
		/// </summary>
		/// <returns>DB Primary Key or some kind of error code (0 or negative number)</returns>
		public int AddInverter(bool okToUseUnassignedData = true)
		{
			//check unassigned devices to see if this Serial Number is in there
			JalnevelDeviceUnassigned foundUnassigned = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceFromDbBySerialNumber(this.Serial_Number);
			// An unassigned record for the same serial number is always deleted once found, even
			// when its data is not copied over.
			if (foundUnassigned != null && foundUnassigned.DeviceId > 0)
			{
				//copy any useful data we can get from unassigned device and use for this one
				if (okToUseUnassignedData && foundUnassigned.DeviceType > 0)
				{
					this.DeviceType = foundUnassigned.DeviceType;
					if (foundUnassigned.DeviceType == (int)JalnevelInverter.InvDeviceType.ACM)
					{
						if (string.IsNullOrEmpty(this.AcmSerial))
						{
							this.AcmSerial = foundUnassigned.AcmSerial;
						}

						if (string.IsNullOrEmpty(this.PvmSerial))
						{
							this.PvmSerial = foundUnassigned.PvmSerial;
						}
					}
				}

				//and then delete the unassigned one
				Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(foundUnassigned.DeviceId);
			}

			//now first check for existing inverter by Serial Number
			List<JalnevelInverter> foundList = Configuration.Instance.JalnevelDatabase.GetInverterListFromDbBySerialNumber(this.Serial_Number);
			// Every stored inverter with this serial number is deleted before the insert, so the
			// table ends with a single row for it and that row gets a new key.
			if (foundList != null)
			{
				//Found one!
				//remove them from Db - we will be either replacing them or just returning their IDs
				foreach (JalnevelInverter found in foundList)
				{
					Configuration.Instance.JalnevelDatabase.DeleteInverterFromDb(found.InverterId);
				}
			}

			return Configuration.Instance.JalnevelDatabase.AddInverterToDb(this);
		}

		/// <summary>
		/// Used for removing inverters from the db -  seems to be a nuclear delete 
		/// </summary>
		/// <returns>DB Primary Key or some kind of error code (0 or negative number)</returns>
		public int DeleteInverter()
		{
			//Add it to the unassigned devices first  - IF we know who owns it
			if (!string.IsNullOrEmpty(this.Serial_Number))
			{
				// Stays 0 unless the node leads to an array that belongs to a system; that result
				// decides whether the device is kept as unassigned below.
				int systemId = 0;
				if (this.NodeId != 0)
				{
					JalnevelNode usingNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(this.NodeId);
					if (usingNode != null && usingNode.ArrayId > 0)
					{
						//now get the array
						JalnevelArray usingArray = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(usingNode.ArrayId);
						if (usingArray != null && usingArray.SystemId > 0)
						{
							//we found and array using this inverter
							//so update the array to indicate changed Serial Number List
							usingArray.Updated_Locally = true;
							Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(usingArray);
							systemId = usingArray.SystemId;
						}
					}
				}

				if (systemId != 0)
				{
					//since the serial numbers are not going to match the envoy when we sync (since we are deleting this inverter) we want to verify remote envoy
					JalnevelSystem system = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
					// Assumes the system row exists; a null result here throws before the inverter
					// itself is deleted.
					system.HaveScannedSerialNumbers = true;
					Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
				}

				// A device with neither an envoy nor a system is dropped outright instead of being
				// kept as unassigned.
				if (this.EnvoyId != 0 || systemId != 0)
				{
					//add it to the unassigned now
					JalnevelDeviceUnassigned deviceUnassigned = new JalnevelDeviceUnassigned();
					deviceUnassigned.Serial_Number = this.Serial_Number;

					deviceUnassigned.EnvoyId = this.EnvoyId;
					deviceUnassigned.SystemId = systemId;
					deviceUnassigned.DeviceType = this.DeviceType;
					deviceUnassigned.AcmSerial = this.AcmSerial;
					deviceUnassigned.PvmSerial = this.PvmSerial;
					deviceUnassigned.ProvWithoutSystem = false;

					deviceUnassigned.AddUnassignedDevice();
				}
			}

			// Runs even when the serial number is empty, so the row is always removed.
			return Configuration.Instance.JalnevelDatabase.DeleteInverterFromDb(this.InverterId);
		}

		/// <summary>
		/// Is this inverter associated with the OK'd system?
		/// </summary>
		/// <param name="systemId"></param>
		/// <returns></returns>
		public bool isInverterInSystem(int systemId)
		{
			// 0 is treated as no system, so it never matches even if an array has SystemId 0.
			if (systemId == 0)
			{
				return false;
			}

			//first find the node
			JalnevelNode foundNode = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(this.NodeId);
			// The id checks guard against a lookup that returns some other row.
			if (foundNode != null && foundNode.NodeId == this.NodeId && foundNode.ArrayId != 0)
			{
				JalnevelArray foundArray = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(foundNode.ArrayId);
				if (foundArray != null && foundArray.ArrayId == foundNode.ArrayId)
				{
					return (foundArray.SystemId == systemId);
				}
			}

			return false;
		}

		/// <summary>
		/// ACBattery and ACM take the implicit values 1 and 2, and DeviceType stores those numbers.
		/// </summary>
		public enum InvDeviceType
		{
			Inverter = 0,
			ACBattery,
			ACM
		}
	}
}
