/*
 * Sorts a system's RMA records into four status lists of AcmRma groups keyed by ACM serial, plus
 * badRmas for RMAs that could not be matched to a device. GetAcmRmasFromDbForEnlightenId loads the
 * RMAs for an Enlighten system id and resolves each one's ACM, PCU and PVM serials from a system
 * inverter or an unassigned Enlighten device. It then files the RMA by status. The insert methods
 * upsert by old serial, so reloading into the same instance updates entries instead of duplicating
 * them.
 */
using System;
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    public class RmaList
    {
        public List<AcmRma> waitingAcmRmas { get; set; }
        public List<AcmRma> readyAcmRmas { get; set; }
        public List<AcmRma> completedAcmRmas { get; set; }
        public List<AcmRma> failedAcmRmas { get; set; }
        public List<RmaDetails> badRmas { get; set; }

        public RmaList()
        {
            waitingAcmRmas  = new List<AcmRma>();
            readyAcmRmas    = new List<AcmRma>();
            completedAcmRmas= new List<AcmRma>();
            failedAcmRmas   = new List<AcmRma>();
            badRmas         = new List<RmaDetails>();
        }

        /// <summary>
        /// One value per list held by this class.
        /// </summary>
        public enum RmaListType
        {
            WaitingAcmRmas,
            ReadyAcmRmas,
            CompletedAcmRmas,
            FailedAcmRmas,
            BadRmas
        }

        

        /// <summary>
        /// Finds or adds the AcmRma whose acmSerial equals acmSn and overwrites its three serials,
        /// then finds or adds the RmaDetails matching incomingRma.oldSerial inside it and copies
        /// the RMA fields across. Two RMAs for the same ACM, e.g. one pcu and one pvm, therefore
        /// end up as two RmaDetails under one AcmRma.
        /// </summary>
        public void InsertOrUpdateAcmRma(List<AcmRma> acmRmaList,string acmSn, string pcuSn, string pvmSn, RmaDetails.RmaDeviceType rmaDeviceType, Models.JalnevelRma incomingRma)
        {
            if (acmRmaList == null)
            {
                acmRmaList = new List<AcmRma>();
            }
            // Equals is called on each stored acmSerial, so every entry in the list needs a
            // non-null acmSerial.
            AcmRma acmRma = acmRmaList.Find(a1 => a1.acmSerial.Equals(acmSn));

            if (acmRma == null)
            {
                acmRma = new AcmRma();
                acmRmaList.Add(acmRma);
            }

            acmRma.acmSerial = acmSn;
            acmRma.pcuSerial = pcuSn;
            acmRma.pvmSerial = pvmSn;

            RmaDetails rmaDetails = acmRma.rmas.Find(a1 => a1.oldSerial.Equals(incomingRma.oldSerial));

            if(rmaDetails == null)
            {
                rmaDetails = new RmaDetails();
                acmRma.rmas.Add(rmaDetails);
            }
            rmaDetails.EnlightenSystemId    = incomingRma.EnlightenSystemId;
            rmaDetails.RmaId                = incomingRma.RmaId;
            rmaDetails.rmaCaseNumber        = incomingRma.rmaCaseNumber;
            rmaDetails.rmaDeviceType        = rmaDeviceType;
            rmaDetails.oldSerial            = incomingRma.oldSerial;
            rmaDetails.newSerial            = incomingRma.newSerial;
            rmaDetails.enlStatusCode        = incomingRma.enlStatusCode;
            rmaDetails.enlErrorCode         = incomingRma.enlErrorCode;
            rmaDetails.enlErrorSystem       = incomingRma.enlErrorSystem;
        }

        /// <summary>
        /// Same upsert as the RMA part of InsertOrUpdateAcmRma, but keyed by oldSerial directly in
        /// badRmas with no ACM grouping.
        /// </summary>
        public void InsertOrUpdateBadRma(RmaDetails.RmaDeviceType rmaDeviceType, Models.JalnevelRma incomingRma)
        {
            RmaDetails rmaDetails;

            if(badRmas == null)
            {
                badRmas = new List<RmaDetails>();
            }
            rmaDetails = badRmas.Find(a1 => a1.oldSerial.Equals(incomingRma.oldSerial));

            if(rmaDetails == null)
            {
                rmaDetails = new RmaDetails();
                badRmas.Add(rmaDetails);
            }
            rmaDetails.EnlightenSystemId    = incomingRma.EnlightenSystemId;
            rmaDetails.RmaId                = incomingRma.RmaId;
            rmaDetails.rmaCaseNumber        = incomingRma.rmaCaseNumber;
            rmaDetails.rmaDeviceType        = rmaDeviceType;
            rmaDetails.oldSerial            = incomingRma.oldSerial;
            rmaDetails.newSerial            = incomingRma.newSerial;
            rmaDetails.enlStatusCode        = incomingRma.enlStatusCode;
            rmaDetails.enlErrorSystem       = incomingRma.enlErrorSystem;
        }

        /// <summary>
        /// Appends to or updates the current lists without clearing them first.
        /// </summary>
        public void GetAcmRmasFromDbForEnlightenId(int enlightenId)
        {
            if(enlightenId == 0)
            {
                return; // No data.
            }
            // A system id of 0 from this lookup means there is no local system, and the method
            // returns with the lists unchanged.
            int systemId = Configuration.Instance.JalnevelDatabase.GetSystemIdByEnlightenSysId(enlightenId);

            if(systemId == 0)
            {
                return; // No data.
            }
            List<Models.JalnevelRma> rmasForSystem = Configuration.Instance.JalnevelDatabase.GetRmasForEnlightenSystemId(enlightenId);

            if(rmasForSystem != null && rmasForSystem.Count > 0)
            { 
                foreach(Models.JalnevelRma internalRma in rmasForSystem)
                {
                    // Serials start empty and stay empty unless a matching device is found, which
                    // decides between the status lists and badRmas below.
                    string acmSerialToAdd   = string.Empty;
                    string pcuSerialToAdd   = string.Empty;
                    string pvmSerialToAdd   = string.Empty;
                    // An rmaType other than "pcu" or "pvm" leaves the serials empty and the type
                    // at AcmPcu, so such an RMA can only land in badRmas.
                    RmaDetails.RmaDeviceType rmaDeviceType = RmaDetails.RmaDeviceType.AcmPcu;
                    string pcuSn = string.Empty;

                    if (internalRma.rmaType.Equals("pcu"))
                    {
                        pcuSn = internalRma.oldSerial;

                        // A Complete RMA with a non-empty newSerial is looked up by the new
                        // serial; any other status, or an empty newSerial, uses oldSerial.
                        if (internalRma.enlStatusCode == (int)Enums.EnlightenDeviceStatus.Complete
                            && !string.IsNullOrEmpty(internalRma.newSerial))
                        { 
                            pcuSn = internalRma.newSerial;
                        }
                        Models.JalnevelInverter inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbBySerialNumber(pcuSn);

                        if (inverter != null)
                        {
                            // The inverter counts only if it is a PCU, has a non-zero Enlighten id
                            // and belongs to this system; otherwise the serials stay empty.
                            if ((inverter.DeviceType == (int)Enums.DeviceType.PCU) 
                                && inverter.EnlightenInverterId != 0
                                && inverter.isInverterInSystem(systemId))
                            { 
                                acmSerialToAdd = inverter.AcmSerial;
                                pcuSerialToAdd = inverter.Serial_Number;
                                pvmSerialToAdd = inverter.PvmSerial;
                            }
                        }
                        else
                        {
                            // With no inverter found, an unassigned device for this system and PCU
                            // serial is used instead, but only one that came from Enlighten.
                            Models.JalnevelDeviceUnassigned unassigned = Configuration.Instance.JalnevelDatabase.GetUnassignedAcmForSystemIdOrEnvoyIdAndPcuSn(systemId, 0, pcuSn);

                            if (unassigned != null && unassigned.FromEnlighten)
                            { 
                                acmSerialToAdd = unassigned.AcmSerial;
                                pcuSerialToAdd = unassigned.Serial_Number;
                                pvmSerialToAdd = unassigned.PvmSerial;
                            }
                        }
                        rmaDeviceType = RmaDetails.RmaDeviceType.AcmPcu;
                    }
                    else if (internalRma.rmaType.Equals("pvm"))
                    {
                        string pvmSn = internalRma.oldSerial;

                        if (internalRma.enlStatusCode == (int)Enums.EnlightenDeviceStatus.Complete
                            && !string.IsNullOrEmpty(internalRma.newSerial))
                        {
                            pvmSn = internalRma.newSerial;
                        }
                        // Same resolution as the pcu branch, but matched on the PVM serial.
                        Models.JalnevelInverter inverter = Configuration.Instance.JalnevelDatabase.GetInverterFromDbByPvmSerialNumber(pvmSn);

                        if (inverter != null)
                        {
                            if ((inverter.DeviceType == (int)Enums.DeviceType.PCU)
                                && inverter.EnlightenInverterId != 0
                                && inverter.isInverterInSystem(systemId))
                            {
                                acmSerialToAdd = inverter.AcmSerial;
                                pcuSerialToAdd = inverter.Serial_Number;
                                pvmSerialToAdd = inverter.PvmSerial;
                            }
                        }
                        else
                        {
                            Models.JalnevelDeviceUnassigned unassigned = Configuration.Instance.JalnevelDatabase.GetUnassignedAcmForSystemIdOrEnvoyIdAndPvmSn(systemId, 0, pvmSn);

                            if (unassigned != null && unassigned.FromEnlighten)
                            { 
                                acmSerialToAdd = unassigned.AcmSerial;
                                pcuSerialToAdd = unassigned.Serial_Number;
                                pvmSerialToAdd = unassigned.PvmSerial;
                            }
                        }
                        rmaDeviceType = RmaDetails.RmaDeviceType.AcmPvm;
                    }

                    // All three serials must be non-empty for the RMA to go into one of the ACM
                    // lists.
                    if(!string.IsNullOrEmpty(acmSerialToAdd)
                        && !string.IsNullOrEmpty(pcuSerialToAdd)
                        && !string.IsNullOrEmpty(pvmSerialToAdd))
                    {
                        // Status picks the list: Complete goes to completed, Failed to failed, any
                        // other status with a newSerial to ready, and one without to waiting; e.g.
                        // a pending RMA whose newSerial is already set lands in ready.
                        if (internalRma.enlStatusCode == (int)Enums.EnlightenDeviceStatus.Complete)
                        {
                            InsertOrUpdateAcmRma(this.completedAcmRmas, acmSerialToAdd, pcuSerialToAdd, pvmSerialToAdd, rmaDeviceType, internalRma);
                        }
                        else if (internalRma.enlStatusCode == (int)Enums.EnlightenDeviceStatus.Failed)
                        {
                            InsertOrUpdateAcmRma(this.failedAcmRmas, acmSerialToAdd, pcuSerialToAdd, pvmSerialToAdd, rmaDeviceType, internalRma);
                        }
                        else if (!string.IsNullOrEmpty(internalRma.newSerial))
                        {
                            InsertOrUpdateAcmRma(this.readyAcmRmas, acmSerialToAdd, pcuSerialToAdd, pvmSerialToAdd, rmaDeviceType, internalRma);
                        }
                        else
                        {
                            InsertOrUpdateAcmRma(this.waitingAcmRmas, acmSerialToAdd, pcuSerialToAdd, pvmSerialToAdd, rmaDeviceType, internalRma);
                        }
                    }
                    else
                    {
                        // Unmatched RMAs go to badRmas unless they are already Complete, in which
                        // case they are dropped.
                        if (internalRma.enlStatusCode != (int)Enums.EnlightenDeviceStatus.Complete)
                        {
                            InsertOrUpdateBadRma(rmaDeviceType, internalRma);
                        }
                    }
                }
            }
        }
    }
}
