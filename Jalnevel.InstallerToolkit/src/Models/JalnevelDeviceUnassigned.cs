/*
 * Records a device serial that belongs to an envoy or system but is not assigned, and keeps one
 * database row per serial. Every add goes through AddUnassignedDevice, which deletes any row with
 * the same serial and then inserts this one, returning the insert's result, which callers treat as
 * failure when it is zero. The static helpers build a record for one device with a fixed type code
 * or handle a whole inverter list, and SystemHasEnvoyWithUnassignedInverters reads the rows back
 * envoy by envoy. All storage goes through Configuration.Instance.JalnevelDatabase.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    /// <summary>
    /// Serial_Number, AcmSerial and PvmSerial come from the base class, and the constructor sets
    /// all three to empty strings.
    /// </summary>
    public class JalnevelDeviceUnassigned : JalnevelDeviceBase
    {
        [PrimaryKey, AutoIncrement]
        public int DeviceId { get; set; }
        public int DeviceType { get; set; }
        public int EnvoyId { get; set; }
        public int SystemId { get; set; }
        public bool ProvWithoutSystem { get; set; }
        public bool FromEnlighten { get; set; }

        public JalnevelDeviceUnassigned()
        {
            DeviceId = 0;
            DeviceType = 0;
            Serial_Number = string.Empty;
            EnvoyId = 0;
            SystemId = 0;
            ProvWithoutSystem = false;
            FromEnlighten = false;
            AcmSerial = string.Empty;
            PvmSerial = string.Empty;
        }
        /// <summary>
        /// Replacing rather than updating gives the new row a fresh DeviceId and drops the old
        /// row's flags, such as FromEnlighten.
        /// </summary>
        public int AddUnassignedDevice()
        {
            JalnevelDeviceUnassigned existingUnassignDevice = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceFromDbBySerialNumber(Serial_Number);
            // A null lookup means no row exists yet for this serial, so the insert happens
            // directly.
            if (existingUnassignDevice != null)
            {
                Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(existingUnassignDevice.DeviceId);
            }
            return Configuration.Instance.JalnevelDatabase.AddUnassignedDeviceToDb(this);
        }
        /// <summary>
        /// Stores type code 1 with the given serial; ProvWithoutSystem and FromEnlighten end up
        /// false.
        /// </summary>
        public static int AddUnassignedACBatterySerialNumber(String serialNumber, int envoyId, int systemId)
        {

            // Nothing is stored only when both ids are zero; one non-zero id is enough, and 0 is
            // returned as the failure value.
            if (envoyId == 0 && systemId == 0)
            {
                return 0;
            }

            JalnevelDeviceUnassigned unassignedDevice = new JalnevelDeviceUnassigned
            {
                Serial_Number = serialNumber,
                EnvoyId = envoyId,
                SystemId = systemId,
                DeviceType = 1,
                ProvWithoutSystem = false
            };
            return unassignedDevice.AddUnassignedDevice();
        }

        /// <summary>
        /// Stores type code 0; AcmSerial and PvmSerial stay empty from the constructor.
        /// </summary>
        public static int AddUnassignedInverterSerialNumber(String serialNumber, int envoyId, int systemId, bool fromEnlighten)
        {
            if(envoyId == 0 && systemId == 0)
            {
                return 0;
            }

            JalnevelDeviceUnassigned unassignedDevice = new JalnevelDeviceUnassigned
            {
                Serial_Number = serialNumber,
                EnvoyId = envoyId,
                SystemId = systemId,
                DeviceType = 0,
                FromEnlighten = fromEnlighten
            };
            return unassignedDevice.AddUnassignedDevice();
        }
        /// <summary>
        /// Keeps the unit serial as Serial_Number plus both part serials, with type code 2.
        /// </summary>
        public static int AddUnassignedAcmSerialNumber(String pcuSerial, String acmSerial, String pvmSerial, int envoyId, int systemId, bool fromEnlighten)
        {
            if (envoyId == 0 && systemId == 0)
            {
                return 0;
            }

            JalnevelDeviceUnassigned unassignedDevice = new JalnevelDeviceUnassigned
            {
                Serial_Number = pcuSerial,
                AcmSerial = acmSerial,
                PvmSerial = pvmSerial,
                EnvoyId = envoyId,
                SystemId = systemId,
                DeviceType = 2,
                FromEnlighten = fromEnlighten
            };
            return unassignedDevice.AddUnassignedDevice();
        }

        /// <summary>
        /// Unlike the single-device helpers, this requires a non-zero envoyId, and systemId may be
        /// zero. It carries on after a failed insert and returns false if any insert failed or the
        /// envoy id was zero; an empty list returns true.
        /// </summary>
        public static bool AddUnassignedInverterSerialNumbers(List<JalnevelInverter> jalnevelInverters, int envoyId, int systemId)
        {
            bool success = true;
            if (envoyId != 0)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(): Adding " + jalnevelInverters.Count.ToString() + " inverters to unassigned list. envoyId: " +envoyId.ToString() + " , systemId:" + systemId.ToString());

                foreach (JalnevelInverter jalnevelInverter in jalnevelInverters)
                {
                    JalnevelDeviceUnassigned alreadyExisting = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceFromDbBySerialNumber(jalnevelInverter.Serial_Number);
                    // A new serial is inserted with its full details. An existing one is moved to
                    // the new gateway and system and takes the incoming device type.
                    if (alreadyExisting == null)
                    {
                        //In some cases partial info is passed from GUI, so we need to deal with that and only update if we have the envoyId and serial number
                        //GUI is expecting this function to always pass a list of the inverter info!
                        JalnevelDeviceUnassigned newUnassignedDevice = new JalnevelDeviceUnassigned();
                        // SystemId and EnvoyId come from the arguments, not from the inverter, so
                        // every row written in one call shares the same envoy and system.
                        newUnassignedDevice.Serial_Number = jalnevelInverter.Serial_Number;
                        newUnassignedDevice.EnvoyId = envoyId;
                        newUnassignedDevice.SystemId = systemId;
                        newUnassignedDevice.DeviceType = jalnevelInverter.DeviceType;
                        newUnassignedDevice.AcmSerial = jalnevelInverter.AcmSerial;
                        newUnassignedDevice.PvmSerial = jalnevelInverter.PvmSerial;
                        if (newUnassignedDevice.AddUnassignedDevice() == 0)
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(): Failed to add unassigned inverter to DB:");
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(): Serial Number: " + jalnevelInverter.Serial_Number + " , envoyId:" + envoyId.ToString() + " , systemId:" + systemId.ToString());
                            success = false;
                        }
                        else
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(): Added inverter to unassigned list: " + jalnevelInverter.Serial_Number);
                        }
                    }
                    else
                    {
                        // An existing row keeps its own AcmSerial, PvmSerial and FromEnlighten;
                        // the update's result is not checked, so this branch never sets success to
                        // false.
                        alreadyExisting.EnvoyId = envoyId;
                        alreadyExisting.SystemId = systemId;
                        // An existing row takes the type of the incoming device.
                        alreadyExisting.DeviceType = jalnevelInverter.DeviceType;
                        Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(alreadyExisting);
                    }
                }
            }
            else
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(): ERROR: envoyId and systemId must be non-zero. envoyId" + envoyId.ToString() + " , systemId:" + systemId.ToString());
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns false for systemId 0 without a lookup, and false when the system has no envoys.
        /// Otherwise it checks each envoy in turn and stops at the first one with at least one
        /// unassigned inverter; for example, three envoys where only the second has rows give true
        /// after two queries.
        /// </summary>
        public static bool SystemHasEnvoyWithUnassignedInverters(int systemId)
        {
            bool hasUnassigned = false;
            if (systemId == 0)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.SystemHasEnvoyWithUnassignedInverters(): ERROR: systemId must be non-zero.");
                hasUnassigned = false;
            }
            else
            {
                // Each envoy costs one query, so the cost grows with the number of envoys checked
                // before a match.
                List<JalnevelEnvoy> userEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemId);
                foreach (JalnevelEnvoy userEnvoy in userEnvoys)
                {
                    List<JalnevelDeviceUnassigned> unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(userEnvoy.EnvoyId, false);
                    if (unassignedInverters.Count > 0)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.SystemHasEnvoyWithUnassignedInverters(): Found Envoy with unassigned inverters: SystemId: " + systemId.ToString() + ", Envoy Serial Number: " + userEnvoy.Serial_Number);
                        hasUnassigned = true;
                        break;
                    }
                }
            }

            // The result is logged once on every path, including the zero-id one.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelDeviceUnassigned.SystemHasEnvoyWithUnassignedInverters() returning: " + hasUnassigned.ToString());
            return hasUnassigned;
        }
    }
}
