/*
 * Keeps RMA records for ACM devices in step with the local database. RmaDetails turns a stored
 * JalnevelRma into its own fields and back, mapping its device enum to the "pcu" or "pvm" type
 * string, and saves itself through Configuration.Instance.JalnevelDatabase. AcmRma groups an ACM's
 * serials with a list of RmaDetails. Its static performReplacement loads the stored record by the
 * old device serial, puts in the newly scanned serial, clears the status codes and saves the
 * record again.
 */
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.OAuth;
using Newtonsoft.Json;
using RestSharp;
using Xamarin.Forms;
using SQLite;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using System.Net.Sockets;

#pragma warning disable CS0251, CS0108, CS0168

namespace Jalnevel.InstallerToolkit
{
    public class RmaDetails
    {
        /// <summary>
        /// UpdateRmaInDb treats 0, the int default, as nothing to save and returns without writing.
        /// </summary>
        public int RmaId { get; set; }
        public int EnlightenSystemId { get; set; }
        public string rmaCaseNumber { get; set; }
        public enum RmaDeviceType
        {
            AcmPcu,
            AcmPvm,
        }
        /// <summary>
        /// Reads as AcmPcu, the enum's first member, when never set, so makeJalnevelRma then writes
        /// "pcu".
        /// </summary>
        public RmaDeviceType rmaDeviceType { get; set; }
        public string oldSerial { get; set; }
        public string newSerial { get; set; }
        public int enlStatusCode { get; set; }
        public int enlErrorCode { get; set; }
        public string enlErrorSn { get; set; }
        public string enlErrorSystem { get; set; }

        /// <summary>
        /// The record's rmaType string is not read back, so rmaDeviceType keeps whatever value it
        /// already held; enlErrorSn is not set here either.
        /// </summary>
        public void populateFromJalnevelRma(JalnevelRma jalnevelRma)
        {
            EnlightenSystemId = jalnevelRma.EnlightenSystemId;
            RmaId = jalnevelRma.RmaId;
            rmaCaseNumber = jalnevelRma.rmaCaseNumber;
            oldSerial = jalnevelRma.oldSerial;
            newSerial = jalnevelRma.newSerial;
            enlStatusCode = jalnevelRma.enlStatusCode;
            enlErrorCode = jalnevelRma.enlErrorCode;
            enlErrorSystem = jalnevelRma.enlErrorSystem;
        }

        public JalnevelRma makeJalnevelRma()
        {
            JalnevelRma jalnevelRma = new JalnevelRma();
            jalnevelRma.RmaId = RmaId;
            jalnevelRma.rmaCaseNumber = rmaCaseNumber;
            // Any value outside the two members, which only a cast from int can produce, also
            // becomes "pcu".
            if (rmaDeviceType == RmaDeviceType.AcmPcu)
            {
                jalnevelRma.rmaType = "pcu";
            }
            else if (rmaDeviceType == RmaDeviceType.AcmPvm)
            {
                jalnevelRma.rmaType = "pvm";
            }
            else
            {
                jalnevelRma.rmaType = "pcu";
            }
            jalnevelRma.EnlightenSystemId = EnlightenSystemId;
            jalnevelRma.oldSerial = oldSerial;
            jalnevelRma.newSerial = newSerial;
            jalnevelRma.enlStatusCode = enlStatusCode;
            jalnevelRma.enlErrorCode = enlErrorCode;
            jalnevelRma.enlErrorSystem = enlErrorSystem;
            return jalnevelRma;
        }

        public void UpdateRmaInDb()
        {
            if (RmaId == 0)
            {
                return;
            }
            JalnevelRma jalnevelRma = this.makeJalnevelRma();
            Configuration.Instance.JalnevelDatabase.UpdateRmaInDb(jalnevelRma);
        }
    }

    public class AcmRma
    {
        public AcmRma()
        {
            enlightenSystemId = 0;
            acmSerial = null;
            pvmSerial = null;
            pcuSerial = null;
            // rmas starts as an empty list, so callers can add RmaDetails without a null check.
            rmas = new List<RmaDetails>();
        }

        public int enlightenSystemId { get; set; }
        public string acmSerial { get; set; }
        public string pcuSerial { get; set; }
        public string pvmSerial { get; set; }
        public List<RmaDetails> rmas { get;set; }

        /// <summary>
        /// isModule decides which serials are used: for a module the record is found by PvmSerial
        /// and gets scan.PvSerialNumber, otherwise it is found by Serial_Number and gets
        /// scan.PcuSerialNumber.
        /// </summary>
        public static void performReplacement(bool isModule, ScannedData scan, JalnevelDeviceBase inverter)
        {
            JalnevelRma jalnevelRma = null;
            if (isModule)
            {
                jalnevelRma = Configuration.Instance.JalnevelDatabase.GetRmaFromDbBySerialNumber(inverter.PvmSerial);
                jalnevelRma.newSerial = scan.PvSerialNumber;
            }
            else
            {
                jalnevelRma = Configuration.Instance.JalnevelDatabase.GetRmaFromDbBySerialNumber(inverter.Serial_Number);
                jalnevelRma.newSerial = scan.PcuSerialNumber;
            }

            // Clearing the status and error codes marks the record as ready to be submitted again
            // with the newly scanned serial.
            jalnevelRma.enlStatusCode = 0;
            jalnevelRma.enlErrorCode = 0;
            // Saves through the same database call that RmaDetails.UpdateRmaInDb uses.
            Configuration.Instance.JalnevelDatabase.UpdateRmaInDb(jalnevelRma);
        }

    }
}
