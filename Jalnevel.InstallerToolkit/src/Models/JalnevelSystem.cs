using System;
using SQLite;
using System.Collections.Generic;


namespace Jalnevel.InstallerToolkit.Models
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    // Class that handles details about a Jalnevel system
    public class JalnevelSystem : INotifyPropertyChanged
    {

        /// <summary>
        /// Length limits are compared with trimmed values.
        /// </summary>
        private const int MAX_ARRAY_NAME_LENGTH = 255;
        private const int MAX_SYSTEM_NAME_LENGTH = 255;
        private const int MAX_SYSTEM_REFID_LENGTH = 255;
        private const int MAX_STREET_NAME_LENGTH = 255;
        private const int MAX_CITY_NAME_LENGTH = 255;
        private const int MAX_STATE_NAME_LENGTH = 25;
        private const int MAX_OWNER_FIELD_NAME = 255;
        private int systemId;
        private int enlightenSystemId;
        private string cityTown;
        private string country;
        private string envoyReportData;
        private string envoysAtLastSync;
        private int expectedPcuCount;
        private bool haveEnvoyReportData;
        private bool isACeSystem;
        private DateTime lastEnlightenUpdate;
        private DateTime lastPullFromEnlighten;
        private DateTime lastPushToEnlighten;
        private DateTime createDateTime;
        private float latitude;
        private float longitude;
        private string name;
        private string systemNameId;
        private string refId;
        private string postalCode;
        private int stage;
        private string state;
        private string street1;
        private string street2;
        private string systemIdCE;
        private string timezone;
        private int tpmProfileId;
        private bool updatedLocally;
        private bool nsrUpdatedLocally;
        private bool isEnlightenSystem;
        private bool haveScannedSerialNumbers;
        private string enlightensListOfEnvoySerialNumbers;
        private bool thirdPartyOwned;
        private int ownerUserId;
        private int hostUserId;
        private bool ownerUserIdLockedIn;
        private bool hostUserIdLockedIn;
        private bool selected;
        private int expected_acb_count;


        // Database columns
        [PrimaryKey, AutoIncrement]
        public int SystemId {
            // SystemId changes raise NeedsSyncing as well, since the sync check looks up arrays
            // and ACB arrays by this id.
            get{ return systemId; }
            set {
                if (systemId == value)
                    return;
                systemId = value;
                OnPropertyChanged("NeedsSyncing");
                OnPropertyChanged("SystemId");
            }
        }

        /// <summary>
        /// An EnlightenSystemId of 0, together with an empty CE id, marks the system as never
        /// synced in NeedsSyncing.
        /// </summary>
        public int EnlightenSystemId
        {
            get { return enlightenSystemId; }
            set {
                if (enlightenSystemId == value)
                    return;
                enlightenSystemId = value;
                OnPropertyChanged("NeedsSyncing");
                OnPropertyChanged("EnlightenSystemId");
            }
        }

        public string City_Town {
            get { return cityTown; }
            set
            {
                if (string.Equals(cityTown, value))
                    return;
                cityTown = value;
                // Both computed address properties read this field, so their bindings must be told
                // as well.
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("SystemAddressLastLine");
                OnPropertyChanged("City_Town");
            }
        }

        public string Country {
            get { return country; }
            set
            {
                if (string.Equals(country, value))
                    return;
                country = value;
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("SystemAddressLastLine");
                OnPropertyChanged("Country");
            }
        }

        public string Envoy_Report_Data {
            get { return envoyReportData; }
            set {
                if (string.Equals(envoyReportData, value))
                    return;
                envoyReportData = value;
                OnPropertyChanged("Envoy_Report_Data");
            }
        }

        public string Envoys_at_Last_Sync {
            get { return envoysAtLastSync; }
            set
            {
                if (string.Equals(envoysAtLastSync, value))
                    return;
                envoysAtLastSync = value;
                OnPropertyChanged("Envoys_at_Last_Sync");
            }
        }

        public int Expected_PCU_Count {
            get { return expectedPcuCount; }
            set {
                if (this.expectedPcuCount == value)
                    return;
                this.expectedPcuCount = value;
                OnPropertyChanged("Expected_PCU_Count");
            }
        }

        public bool Have_envoy_Report_Data {
            get { return haveEnvoyReportData; }
            set
            {
                if (this.haveEnvoyReportData == value)
                    return;
                this.haveEnvoyReportData = value;
                OnPropertyChanged("Have_envoy_Report_Data");
            }
        }

        public bool Is_a_CE_System {
            get { return isACeSystem; }
            set
            {
                if (this.isACeSystem == value)
                    return;
                this.isACeSystem = value;
                OnPropertyChanged("Is_a_CE_System");
            }
        }

        public DateTime Last_Enlighten_Update {
            get { return lastEnlightenUpdate; }
            set
            {
                if (this.lastEnlightenUpdate.Equals(value))
                    return;
                lastEnlightenUpdate = value;
                OnPropertyChanged("Last_Enlighten_Update");
            }
        }

        public DateTime Last_Pull_from_Enlighten {
            get { return lastPullFromEnlighten; }
            set
            {
                if (this.lastPullFromEnlighten.Equals(value))
                    return;
                lastPullFromEnlighten = value;
                OnPropertyChanged("Last_Pull_from_Enlighten");
            }
        }

        public DateTime Last_Push_to_Enlighten {
            get { return lastPushToEnlighten; }
            set
            {
                if (this.lastPushToEnlighten.Equals(value))
                    return;
                lastPushToEnlighten = value;
                OnPropertyChanged("Last_Push_to_Enlighten");
            }
        }

        public DateTime Create_DateTime
        {
            get { return createDateTime; }
            set
            {
                if (this.createDateTime.Equals(value))
                    return;
                createDateTime = value;
                OnPropertyChanged("Create_DateTime");
            }
        }

        public float Latitude {
            get { return latitude; }
            set
            {
                if (this.latitude == value)
                    return;
                this.latitude = value;
                OnPropertyChanged("Latitude");
            }
        }

        public float Longitude {
            get { return longitude; }
            set
            {
                if (this.longitude == value)
                    return;
                this.longitude = value;
                OnPropertyChanged("Longitude");
            }
        }

        public string SystemName
        {
            get { return name; }
            set
            {
                if (string.Equals(this.name, value))
                    return;
                this.name = value;
                OnPropertyChanged("SystemName");
            }
        }

        public string SystemNameId
        {
            get { return this.systemNameId; }
            set
            {
                if (string.Equals(this.systemNameId, value))
                    return;
                systemNameId = value;
                OnPropertyChanged("SystemNameId");
            }
        }

        public string Ref_id
        {
            get { return this.refId; }
            set
            {
                if (string.Equals(this.refId, value))
                    return;
                refId = value;
                OnPropertyChanged("Ref_id");
            }
        }

        public string Postal_Code
        {
            get { return this.postalCode; }
            set
            {
                if (string.Equals(this.postalCode, value))
                    return;
                postalCode = value;
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("SystemAddressLastLine");
                OnPropertyChanged("Postal_Code");
            }
        }

        public int Stage
        {
            get { return this.stage; }
            set
            {
                if (this.stage == value)
                    return;
                stage = value;
                OnPropertyChanged("Stage");
            }
        }

        public string State
        {
            get { return state; }
            set
            {
                if (string.Equals(this.state, value))
                    return;
                state = value;
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("SystemAddressLastLine");
                OnPropertyChanged("State");
            }
        }

        public string Street_1
        {
            get { return this.street1; }
            set
            {
                if (string.Equals(street1, value))
                    return;
                // Street lines feed only SystemAddress, not SystemAddressLastLine.
                street1 = value;
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("Street_1");
            }
        }

        public string Street_2
        {
            get { return this.street2; }
            set
            {
                if (string.Equals(street2, value))
                    return;
                street2 = value;
                OnPropertyChanged("SystemAddress");
                OnPropertyChanged("Street_2");
            }
        }

        public string System_Id_CE
        {
            get { return systemIdCE; }
            set
            {
                if (string.Equals(systemIdCE, value))
                    return;
                systemIdCE = value;
                // A CE id clears the new-system condition in NeedsSyncing.
                OnPropertyChanged("NeedsSyncing");
                OnPropertyChanged("System_Id_CE");
                OnPropertyChanged("SystemIdCE");
            }
        }

        public string Timezone
        {
            get { return this.timezone; }
            set
            {
                if (string.Equals(this.timezone, value))
                    return;
                timezone = value;
                OnPropertyChanged("Timezone");
            }
        }

        public int Tpm_Profile_Id
        {
            get { return this.tpmProfileId; }
            set
            {
                if (this.tpmProfileId == value)
                    return;
                tpmProfileId = value;
                OnPropertyChanged("Tpm_Profile_Id");
            }
        }

        public bool Updated_Locally
        {
            get { return updatedLocally; }
            set
            {
                if (updatedLocally == value)
                    return;
                updatedLocally = value;
                OnPropertyChanged("NeedsSyncing");
                OnPropertyChanged("Updated_Locally");
            }
        }

        // Method to set UI update flag
        public bool NSR_Updated_Locally {
            get { return nsrUpdatedLocally; }
            set {
                if (nsrUpdatedLocally == value)
                    return;
                nsrUpdatedLocally = value;
                OnPropertyChanged("NSR_Updated_Locally");
            }
        }

        // Properties for UI
        public string SystemAddress
        {
            get
            {
                string sysAddress = string.Empty;
                // For US, IT, CA and AU the State value must be at least three characters long,
                // because the first three are dropped before display: a State of "XX-YY" shows as
                // "YY". State must not be null for any country, since its length is read before
                // the country is checked.
                int len = this.State.Length;
                string street = this.Street_1;
                if (!string.IsNullOrEmpty(this.Street_2))
                    street = this.Street_1 + ", " + this.Street_2;
                // Layouts by country code, with S street, C city, R region and P postal code: GB
                // and unlisted countries "S, C P"; US, CA and AU "S, C, R P"; IT "S, P C, R"; FR
                // "S, P C". When Street_2 is present it follows Street_1 after a comma.
                if (this.Country == "GB")
                    sysAddress = street + ", " + this.City_Town + " " + this.Postal_Code;
                else if (this.Country == "US")
                    sysAddress = street + ", " + this.City_Town + ", " + this.State.Substring(3, (len - 3)) + " " + this.Postal_Code;
                else if (this.Country == "IT")
                    sysAddress = street + ", " + this.Postal_Code + " " + this.City_Town + ", " + this.State.Substring(3, (len - 3));
                else if (this.Country == "FR")
                    sysAddress = street + ", " + this.Postal_Code + " " + this.City_Town;
                else if (this.Country == "CA" || this.Country == "AU")
                    sysAddress = street + ", " + this.City_Town + ", " + this.State.Substring(3, (len-3)) + " " + this.Postal_Code;
                else
                    sysAddress = street + ", " + this.City_Town + " " + this.Postal_Code;
                return sysAddress;
            }
        }

        public string SystemAddressLastLine
        {
            get
            {
                string sysAddress = string.Empty;
                // Same State rule as SystemAddress. Streets are left out here, so the street
                // setters do not notify this property.
                int len = this.State.Length;
                if (this.Country == "GB")
                    sysAddress = this.City_Town + " " + this.Postal_Code;
                else if (this.Country == "US")
                    sysAddress = this.City_Town + ", " + this.State.Substring(3, (len - 3)) + " " + this.Postal_Code;
                else if (this.Country == "IT")
                    sysAddress = this.Postal_Code + " " + this.City_Town + ", " + this.State.Substring(3, (len - 3));
                else if (this.Country == "FR")
                    sysAddress = this.Postal_Code + " " + this.City_Town;
                else if (this.Country == "CA" || this.Country == "AU")
                    sysAddress = this.City_Town + ", " + this.State.Substring(3, (len - 3)) + " " + this.Postal_Code;
    
                else
                    sysAddress = this.City_Town + " " + this.Postal_Code;
                return sysAddress;
            }
        }

        public bool IsEnlightenSystem {
            get { return isEnlightenSystem; }
            set
            {
                if (this.isEnlightenSystem == value)
                    return;
                isEnlightenSystem = value;
                OnPropertyChanged("IsEnlightenSystem");
            }
        }


        public bool HaveScannedSerialNumbers
        {
            get { return haveScannedSerialNumbers; }
            set
            {
                if (this.haveScannedSerialNumbers == value)
                    return;
                haveScannedSerialNumbers = value;
                OnPropertyChanged("HaveScannedSerialNumbers");
            }
        }

        public string EnlightensListOfEnvoySerialNumbers
        {
            get { return enlightensListOfEnvoySerialNumbers; }
            set
            {
                if (string.Equals(this.enlightensListOfEnvoySerialNumbers, value))
                    return;
                enlightensListOfEnvoySerialNumbers = value;
                OnPropertyChanged("EnlightensListOfEnvoySerialNumbers");
            }
        }

        public bool ThirdPartyOwned
        {
            get { return thirdPartyOwned; }
            set
            {
                if (this.thirdPartyOwned == value)
                    return;
                thirdPartyOwned = value;
                OnPropertyChanged("ThirdPartyOwned");
            }
        }

        public int OwnerUserId
        {
            get { return ownerUserId; }
            set
            {
                if (this.ownerUserId == value)
                    return;
                ownerUserId = value;
                OnPropertyChanged("OwnerUserId");
            }
        }

        public int HostUserId
        {
            get { return hostUserId; }
            set
            {
                if (this.hostUserId == value)
                    return;
                hostUserId = value;
                OnPropertyChanged("HostUserId");
            }
        }

        public bool OwnerUserIdLockedIn
        {
            get { return ownerUserIdLockedIn; }
            set
            {
                if (this.ownerUserIdLockedIn == value)
                    return;
                ownerUserIdLockedIn = value;
                OnPropertyChanged("OwnerUserIdLockedIn");
            }
        }

        public bool HostUserIdLockedIn
        {
            get { return hostUserIdLockedIn; }
            set
            {
                if (this.hostUserIdLockedIn == value)
                    return;
                hostUserIdLockedIn = value;
                OnPropertyChanged("HostUserIdLockedIn");
            }
        }

        public bool isSelected
        {
            get { return selected; }
            set
            {
                if (selected == value)
                    return;
                selected = value;
                OnPropertyChanged("isSelected");
            }
        }

        public bool NeedsSyncing
        {
            // Each read runs several database queries through systemNeedsSyncing, so every
            // NeedsSyncing notification that a binding re-reads goes to the database again.
            get
            {
                return systemNeedsSyncing();
            }
            // The setter writes the same field as Updated_Locally but raises only NeedsSyncing, so
            // anything bound to Updated_Locally is not told. Setting it false does not make the
            // getter false while arrays, ACB arrays or ready ACM RMAs still count, or while the
            // system has neither an Enlighten id nor a CE id.
            set
            {
                if (updatedLocally == value)
                    return;
                updatedLocally = value;
                OnPropertyChanged("NeedsSyncing");
            }
        }

        public int Expected_ACB_Count
        {
            get { return expected_acb_count; }
            set
            {
                if (expected_acb_count == value)
                    return;
                expected_acb_count = value;
                OnPropertyChanged("Expected_ACB_Count");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        //  Constructor
        public JalnevelSystem()
        {
            
        }

        // Method to reset properties
        public void InitJalnevelSystem()
        {
            // Each setter raises change events only for a field that differs, and the id setters
            // also raise NeedsSyncing, which queries the database when read. NSR_Updated_Locally
            // and isSelected are not reset. Equals treats SystemId 0 as unsaved.
            this.SystemId = 0;
            this.EnlightenSystemId = 0;
            this.City_Town = string.Empty;
            this.Country = string.Empty;
            this.Envoy_Report_Data = string.Empty;
            this.Envoys_at_Last_Sync = string.Empty;
            this.Expected_PCU_Count = 0;
            this.Expected_ACB_Count = 0;
            this.Have_envoy_Report_Data = false;
            this.Is_a_CE_System = false;
            // 1970-01-01 stands for never synced; any real Enlighten update time compares later,
            // which IsEnlightenNewer reads as Enlighten being newer.
            this.Last_Enlighten_Update = new DateTime(1970, 1, 1);
            this.Last_Pull_from_Enlighten = new DateTime(1970, 1, 1);
            this.Last_Push_to_Enlighten = new DateTime(1970, 1, 1);
            // The three-month check for never-synced systems measures age from this value.
            this.Create_DateTime = DateTime.Now;
            this.Latitude = 0.0f;
            this.Longitude = 0.0f;
            this.SystemName = "";
            this.SystemNameId = string.Empty;
            this.Ref_id = string.Empty;
            this.Postal_Code = string.Empty;
            this.Stage = 0;
            this.State = string.Empty;
            this.Street_1 = string.Empty;
            this.Street_2 = string.Empty;
            this.System_Id_CE = string.Empty;
            this.Timezone = string.Empty;
            this.Tpm_Profile_Id = 0;
            this.Updated_Locally = false;
            this.IsEnlightenSystem = false;
            this.HaveScannedSerialNumbers = false;
            this.EnlightensListOfEnvoySerialNumbers = string.Empty;
            this.ThirdPartyOwned = false;
            this.OwnerUserId = 0;
            this.HostUserId = 0;
            this.OwnerUserIdLockedIn = false;
            this.HostUserIdLockedIn = false; 
        }

        // Method to determine if system is newer (than the last pull or push of system)
        public bool IsNewerThanEnlighten()
        {
            try
            {
                // True when a push or pull happened after the last Enlighten update, or when there
                // are local edits. Example: update at 10:00 and pull at 10:05 gives true.
                int pushResult = System.DateTime.Compare(this.Last_Push_to_Enlighten, this.Last_Enlighten_Update);
                int pullResult = System.DateTime.Compare(this.Last_Pull_from_Enlighten, this.Last_Enlighten_Update);
                return (pushResult > 0 || pullResult > 0 || this.Updated_Locally == true);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel IsNewerThanLastSyncOfSystem exception::" + ex.Message);
                return false;
            }
        }

        // Method to check jalnevel is newer to jalnevel system
        public bool IsEnlightenNewer()
        {
            try
            {
                // True when the Enlighten update is later than either the last push or the last
                // pull, so only the older of the two must precede it. Example: pull 09:00, push
                // 11:00, update 10:00 gives true.
                int pushResult = System.DateTime.Compare(this.Last_Enlighten_Update, this.Last_Push_to_Enlighten);
                int pullResult = System.DateTime.Compare(this.Last_Enlighten_Update, this.Last_Pull_from_Enlighten);
                bool enlightenNewer = (pushResult > 0 || pullResult > 0);
                return enlightenNewer;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel IsNewerThanLastSyncOfSystem exception::" + ex.Message);
                return false;
            }
        }
        

        // Method to check age to system is mora than 3 months
        public bool systemNeverSyncedAndOlderThanThreeMonths(){
            bool shouldDelete = false;
            // First check to see if system has never been synced with Enlighten
            if (this.EnlightenSystemId == 0 && string.IsNullOrEmpty(this.System_Id_CE))
            {
                // Only systems with neither an Enlighten id nor a CE id reach this. Both times are
                // local when Create_DateTime came from InitJalnevelSystem, which uses
                // DateTime.Now.
                TimeSpan timepass = DateTime.Now - this.Create_DateTime;

                if (timepass.TotalSeconds > Configuration.Instance.threeMonthsInSeconds)
                {
                    shouldDelete = true;
                }
            }
            return shouldDelete;
        }

        // TPM is shown for every system except those in mainland US
        public bool userCanViewTPMForSystem()
        {
            bool showTPMButton = true;
            // Don't show TPM History button for US systems outside HI and AK; a US system with no
            // state keeps it
            if (this.Country.Equals("US") && this.State.Length >= 5 && (!this.State.Substring(3, 2).Equals("HI") && !this.State.Substring(3, 2).Equals("AK")))
            {
                showTPMButton = false;
            }
            return showTPMButton;
        }
        
        // Check if current system needs synching
        public bool systemNeedsSyncing()
        {
            // Every query below runs even once the result is true, because the OR skips only
            // reading the flags, not fetching the rows. A system with no Enlighten id and no CE id
            // always needs syncing.
            bool syncGetsClicked = false;
            // Return true if any of the local system updates are set to true.
            syncGetsClicked = syncGetsClicked || this.Updated_Locally;

            // Return true too if it is a new system with no store or customer ID associated.
            syncGetsClicked = syncGetsClicked || (this.EnlightenSystemId == 0 && string.IsNullOrEmpty(this.System_Id_CE));

            // If any of the system's arrays are updated locally or need updating, set sync to true
            List<JalnevelArray> arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(this.SystemId);
            foreach (JalnevelArray array in arrays)
            {
                syncGetsClicked = syncGetsClicked || array.Updated_Locally;
            }

            // If any of the system's ACB arrays are updated locally or need updating, set sync to true
            List<JalnevelAcbArray> acbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId(this.SystemId);
            foreach (JalnevelAcbArray acbArray in acbArrays)
            {
                syncGetsClicked = syncGetsClicked || acbArray.Updated_Locally;
            }

            // Pending ACM RMAs count only when that feature is enabled; any ready entry holding at
            // least one RMA forces a sync.
            if (Configuration.Instance.GetAcmRmaEnabled())
            {
                RmaList myRmaList = new RmaList();
                myRmaList.GetAcmRmasFromDbForEnlightenId(this.EnlightenSystemId);
                if (myRmaList.readyAcmRmas != null)
                {
                    foreach (AcmRma aRma in myRmaList.readyAcmRmas)
                    {
                        if (aRma.rmas != null && aRma.rmas.Count > 0)
                        {
                            syncGetsClicked = true;
                            break;
                        }
                    }
                }
            }
            return syncGetsClicked;
        }

        // Method to add envoys
        public void DetermineIfOkToAddAnEnvoy(ref bool okToAddCE, ref bool okToAddNonCE)
        {
            // For a CE system a CE Envoy is allowed only while there are no Envoys, and a non-CE
            // one also needs CanSwitchCEState. For a non-CE system a non-CE Envoy is always
            // allowed unless an ACB target is set, which limits it to the first Envoy. A CE Envoy
            // needs no Envoys, no ACB target and CanSwitchCEState.
            int numEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this.SystemId).Count;

            okToAddCE = false;
            okToAddNonCE = false;

            // CE system
            if (this.Is_a_CE_System == true)
            {
                // A CE Envoy can be added while the system has no envoys.
                okToAddCE = ((numEnvoys == 0)) ? true : false;
                if (this.CanSwitchCEState() == true)
                    okToAddNonCE = ((numEnvoys == 0)) ? true : false;
                else
                    okToAddNonCE = false;
            }
            else // non CE
            {
                okToAddNonCE = true;
                if (Expected_ACB_Count > 0)
                    okToAddNonCE = ((numEnvoys == 0)) ? true : false;
 
                if (CanSwitchCEState() == true && Expected_ACB_Count == 0) // Can only add one CE Envoy if we can switch CE states.
                {
                    okToAddCE = ((numEnvoys == 0)) ? true : false;
                }
                else
                {
                    okToAddCE = false;
                }
            }
        }

        // Method to check if system can switch to CE from non CE
        public bool CanSwitchCEState()
        {
            // System_Id_CE must not be null here, because ToString is called on it;
            // InitJalnevelSystem sets it to an empty string. Switching needs a system never linked
            // to Enlighten or CE and with no Envoy report data.
            bool canSwitch = (this.EnlightenSystemId == 0) && (string.IsNullOrEmpty(this.System_Id_CE.ToString()));
            bool noXIQ = (string.IsNullOrEmpty(this.Envoy_Report_Data));
            return (canSwitch && noXIQ);
        }

        // Method to unassociate unassigned devices from system
        private void UnassociateUnassignedDevicesFromSystem()
        {
            List<JalnevelDeviceUnassigned> myAssignedDevices = Configuration.Instance.JalnevelDatabase.GetUnassignedDevicesForSystemId(this.SystemId);
            if (myAssignedDevices != null)
            {
                foreach (JalnevelDeviceUnassigned myDevice in myAssignedDevices)
                {
                    if (myDevice.EnvoyId == 0)
                    {
                        // If EnvoyId == 0, then remove device from system device table.
                        Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(myDevice.DeviceId);
                    }
                    else
                    {
                        // Assign it to 0, preserving envoy id for possible later reassignment
                        myDevice.SystemId = 0;
                        Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(myDevice);
                    }
                }
            }

        }

        // Method to View system has contains unsent rmas
        public bool SystemContainsUnsentRmas()
        {
            // RMAs are looked up by Enlighten id, so a system without one reports none.
            if (this.EnlightenSystemId == 0)
                return false;

            RmaList myRmaList = new RmaList();
            myRmaList.GetAcmRmasFromDbForEnlightenId(this.EnlightenSystemId);
            if (myRmaList.readyAcmRmas != null && myRmaList.readyAcmRmas.Count > 0) {
                foreach (AcmRma aRma in myRmaList.readyAcmRmas) {
                    if (aRma.rmas != null && aRma.rmas.Count > 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        // Method to delete system
        public int DeleteSystem()
        {
            // When the caller already holds a transaction, this method neither commits nor rolls
            // back, and the caller owns the outcome. Exceptions are logged and not rethrown, so
            // callers learn of failure only through the return value.
            bool passedInTransaction = Configuration.Instance.JalnevelDatabase.IsInTransaction();
            // Until DeleteSystemFromDb returns, this holds 0, so an exception raised before that
            // point returns 0 rows deleted.
            int numRowsDeleted = 0;
            // Start transaction here
            try
            {
                // Start transaction if not already in a transaction
                // That way we can roll back if we don't get all the necessary db table cleanup done correctly
                if (passedInTransaction == false)
                    Configuration.Instance.JalnevelDatabase.BeginTransaction();

                // If any unassigned devices are associated with this system, set system id to 0.
                UnassociateUnassignedDevicesFromSystem();
                
                // Remove system from system table
                numRowsDeleted = Configuration.Instance.JalnevelDatabase.DeleteSystemFromDb(this.SystemId);

                // Remove all envoys from db
                List<JalnevelEnvoy> envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this.SystemId);
                // Child rows are looked up by this.SystemId after the system row has gone; the
                // in-memory id is still set, so the queries still find them.
                foreach (JalnevelEnvoy myEnvoy in envoys)
                {
                    // DeleteEnvoy also deletes PCUs connected to that envoy
                    myEnvoy.DeleteEnvoy();
                }

                // Remove all Jalnevel Arrays pointed to this system from db
                List<JalnevelArray> arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(this.SystemId);
                foreach (JalnevelArray myarray in arrays)
                {
                    myarray.EnvoyId = 0;
                    myarray.SystemId = 0;
                    myarray.DeleteArray(true);
                }

                // Remove all Jalnevel ACB Arrasy pointed to this system from db
                List<JalnevelAcbArray> acbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId(this.SystemId);
                if (acbArrays != null)
                {
                    foreach (JalnevelAcbArray myArray in acbArrays)
                    {
                        myArray.DeleteAcbArray(true);
                    }
                }

                // Remove all RMAs associated with this system
                if (this.EnlightenSystemId != 0)
                {
                    // RMAs are keyed by the Enlighten id, so a system that never received one has
                    // none to remove.
                    List<JalnevelRma> rmasToDelete = Configuration.Instance.JalnevelDatabase.GetRmasForEnlightenSystemId(this.EnlightenSystemId);
                    foreach (JalnevelRma myRma in rmasToDelete)
                        Configuration.Instance.JalnevelDatabase.DeleteRmaFromDb(myRma.RmaId);
                }

                // We're done if we started with no Transaction, so commit now.  Otherwise, leave it to the caller
                // to eventually do a commit.
                if (passedInTransaction == false)
                    Configuration.Instance.JalnevelDatabase.Commit();

                // Check if user only has one alert (call alert ) and it belongs to the
                // currently deleted system.  If so, remove the user as well.
                JalnevelUser.CleanupUserDb();

            }
            catch (Exception ex)
            {
                // Rollback runs only for a transaction this method began; a caller's transaction
                // is left for the caller.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DeleteSystem exception::" + ex.Message);
                if (passedInTransaction == false)
                    Configuration.Instance.JalnevelDatabase.Rollback();
            }

            return numRowsDeleted;
        }

        // Method to delete static
        public static int DeleteSystem(int systemId)
        {
            // Returns 0 when no system has this id, the same value as a delete that removed no
            // rows.
            JalnevelSystem aSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
            if (aSystem != null)
                return(aSystem.DeleteSystem());
            return 0;
        }


        // Method to view sytem has acm or not.
        public bool SystemHasAcms(bool unassignedOk)
        {
            // Should be slightly faster if we check for unassigned ACMS first.
            if (unassignedOk && Configuration.Instance.JalnevelDatabase.GetUnassignedAcmsForSystemIdOrEnvoyId(this.SystemId, 0) != null) // Return true since there are unassigned ACMs
            {
                return true;
            }
            else // See if there are assigned ACMS
            {
                // Reached when unassignedOk is false or the unassigned lookup returns null; any
                // array with at least one ACM inverter counts.
                List<JalnevelArray> theArrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(this.SystemId);
                if (theArrays != null) {
                    foreach (JalnevelArray array in theArrays) {
                        List<JalnevelInverter> arrayAcms = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbByArrayIdAndType(array.ArrayId, JalnevelInverter.InvDeviceType.ACM);

                        if (arrayAcms != null && arrayAcms.Count > 0) {
                            return true;
                        }
                    }
                }
            }
            return false;   // We didn't find any unassigned or assigned ACMs, so must not be any.
        }

        // Method to view system has acm or not
        public static bool SystemHasAcms(int systemId, bool unassignedOk)
        {
            JalnevelSystem aSystem = Configuration.Instance.JalnevelDatabase.GetSystemById(systemId);
            if (aSystem == null)
                return false;

            return aSystem.SystemHasAcms(unassignedOk);
        }

        // Method to get scandi pcu count for system
        public static int ScannedPcuCountForSystem(int systemId)
            {
            int totalCount = 0;

            List<JalnevelArray> arrays = Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(systemId);
            if (arrays != null && arrays.Count > 0)
            {
                foreach (JalnevelArray array in arrays)
                {
                    // A system with no arrays gives 0.
                    totalCount += Configuration.Instance.JalnevelDatabase.GetScannedNodes(array.ArrayId);
                }
            }

            return totalCount;
        }

        // Method to get scandi acb count
        public static int ScannedACBatteriesCountForSystem(int systemId)
        {
            int totalCount = 0;

            // Only ACB arrays fetched with the deletion flag false are counted, and only batteries
            // that have a serial number.
            List<JalnevelAcbArray> acbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(systemId, false);
            if (acbArrays != null)
            {
                foreach (JalnevelAcbArray array in acbArrays)
                {
                    List<JalnevelAcBattery> batteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(array.ArrayId);
                    if (batteries != null)
                    {
                        foreach (JalnevelAcBattery battery in batteries)
                        {
                            if (!string.IsNullOrEmpty(battery.Serial_Number))
                                totalCount++;
                        }
                    }
                }
            }

            return totalCount;
        }

        // Method to check name of system
        public string ValidateSystemName()
        {
            string errorMessage = string.Empty;
            // A name made only of spaces is not blank here, and length is measured after trimming,
            // so surrounding spaces do not count toward the limit.
            if (string.IsNullOrEmpty(this.SystemName))     // is name NULL?
            {
                errorMessage = "SystemIsBlank";
            }
            else if (this.SystemName.Trim().Length > MAX_SYSTEM_NAME_LENGTH) // Is Name too long?
            {
                errorMessage = "SystemTooLong";
            }
            else
                errorMessage = string.Empty; // Success

            return errorMessage;
        }

        // Method to verify system name not deplication
        public string ValidateSystemNameNotDuplicate()
        {
            string errorMessage = string.Empty;
            // Check if the system name is already in the database as part of a different existing system
            JalnevelSystem existingSystem = Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb().Find(e1 => e1.SystemName.Equals(this.SystemName));
            if (existingSystem != null && existingSystem.systemId != this.systemId)
            {
                errorMessage = "DuplicateSystem";
            }
            return errorMessage;
        }

        // Method to validate system reference id
        public string ValidateSystemReferenceId()
        {
            string errorMessage = string.Empty;
            // An empty or null reference id is allowed.
            if (!string.IsNullOrEmpty(this.Ref_id) && this.Ref_id.Trim().Length > MAX_SYSTEM_REFID_LENGTH) // Is Name too long?
            {
                errorMessage = "RefIdTooLong";
            }
            return errorMessage;
        }

        // Method to check target pcs....
        public string ValidateTargetModules(ref int numScannedPcus){
            string errorMessage = string.Empty;
            numScannedPcus = 0;

            int numTargetModules = this.Expected_PCU_Count;
            numScannedPcus = JalnevelSystem.ScannedPcuCountForSystem(this.systemId);
            // Example: Expected_PCU_Count of 10 with 12 scanned nodes gives the plural message;
            // equal counts pass. The singular message applies only when one node is scanned and
            // the target is 0 or below.
            if (numScannedPcus > numTargetModules) {
                if (numScannedPcus == 1)
                    errorMessage = "TargetModulesMustBeGEScannedModulesSingular";
                else
                    errorMessage = "TargetModulesMustBeGEScannedModulesPlural";
            }
            return errorMessage;
        }

        // Method to check target batteries and if target battereis less than scan battereis and have multi envoys , it doesn't

        public string ValidateTargetACBatteries(ref int numScannedACBatteries){
            string errorMessage = string.Empty;
            numScannedACBatteries = 0;
            // Checks run in this order and return early, leaving numScannedACBatteries at 0: an
            // ACB target on a saved system with more than one Envoy, then a target above 39, then
            // the scanned count. Example: a target of 2 with 3 scanned batteries gives the plural
            // message; equal counts pass.
            if (systemId > 0 && Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemId).Count > 1 && this.Expected_ACB_Count > 0)
            {
                errorMessage = "TargetACBatteriesIncompatibleWithMultipleEnvoys";
                return errorMessage;
            }else if (this.Expected_ACB_Count > 39){
                errorMessage = "TargetACBatteriesGreaterThanMax";
                return errorMessage;
            }
            
            int numTargetACBatteries = this.Expected_ACB_Count;
            numScannedACBatteries = JalnevelSystem.ScannedACBatteriesCountForSystem(this.systemId);
            if (numScannedACBatteries > numTargetACBatteries) {
                // The singular message applies only when one battery is scanned and the target is
                // 0 or below.
                if (numScannedACBatteries == 1)
                    errorMessage = "TargetACBatteriesMustBeGEScannedACBsSingular";
                else
                    errorMessage = "TargetACBatteriesMustBeGEScannedACBsPlural";
            }

            return errorMessage;
        }

        // Method to check system address street name
        public string ValidateSystemAddressStreetName()
        {
            string errorMessage = string.Empty;
            if (string.IsNullOrEmpty(this.Street_1))     // is line 1  NULL?
            {
                errorMessage = "StreetIsBlank";
            }
            else if (this.Street_1.Trim().Length > MAX_STREET_NAME_LENGTH) // Is Name too long?
            {
                errorMessage = "StreetTooLong";
            }
            else
                errorMessage = string.Empty; // Success

            return errorMessage;
        }

        // Method to check system address city and town name 
        public string ValidateSystemAddressCityTownName()
        {
            // create a copy of the string to allow us to remove offensive punctuations
            string validationString = this.City_Town;
            // The stripped copy is used only for validation, and City_Town keeps its punctuation.
            // Example: "A.B-C's" is checked as "ABCs". A value made only of these marks becomes
            // empty and reports CityTownIsBlank.
            if (!string.IsNullOrEmpty(this.City_Town))
            {
                // when users search for postcodes in the UK using the Ordnance Survey APIif there are any special punctuations in the address name, 
                // the address search fails, even though no errors are received from the API. There is a need to remove highlighted punctuations. 
                // This behaviour even though is specific to cities in the UK they can apply across the board to other countries
                // hence their removal from the city names.
                validationString = validationString.Replace("'", "");
                validationString = validationString.Replace(".", "");
                validationString = validationString.Replace("-", "");
            }
            string errorMessage = string.Empty;
            // Apostrophes, dots and hyphens are also in HasSpecialCharacters, so they must be
            // stripped before that check or names using them would be rejected.
            if (string.IsNullOrEmpty(validationString))                               // is city name NULL or white space?
            {
                errorMessage = "CityTownIsBlank";
            }
            else if (validationString.Trim().Length > MAX_CITY_NAME_LENGTH) // Is LineCity too long?
            {
                errorMessage = "CityTownTooLong";
            }
            else if (HasSpecialCharacters(validationString.Trim()))                 // Is the city name valid?
            {
                errorMessage = "CityTownHasNonLetters";
            }
            else 
                errorMessage = string.Empty; // Success

            return errorMessage;
        }

        // Method to validate system address state name
        public string ValidateSystemAddressStateName()
        {
            string errorMessage = string.Empty;
            // Only these countries require a state, matching the address layouts that display one.
            if (this.Country == "IT" || this.Country == "US" || this.Country == "AU" || this.Country == "CA")
            {
                if (string.IsNullOrEmpty(this.State))     // is state NULL?
                {
                    errorMessage = "StateProvinceIsBlank";
                }
                else
                    errorMessage = string.Empty; // Success
            }
            return errorMessage;
        }

        // Method to validate system address postal code
        public string ValidateSystemAddressPostalCode()
        {
            string errorMessage = string.Empty;
            // Check the postal code/ zip code
            JalnevelCountry myCountry = Configuration.Instance.JalnevelDatabase.GetCountryDetails(this.Country);
            // GetCountryDetails must return a row for this.Country, since its fields are read
            // without a null check. Any ziporpost value other than "postal" produces the zip-code
            // wording.
            string ziporpost = myCountry.ziporpost;

            bool codePassed = true;
            // Countries not marked "YES" skip postal-code validation and always pass.
            if (myCountry.supported.Equals("YES"))
            {
                if (string.IsNullOrEmpty(this.Postal_Code))     // is Postal Code NULL?
                {
                    codePassed = false;
                    if (ziporpost.Equals("postal"))
                    {
                        errorMessage = "PostalCodeIsReqd";
                    }
                    else
                    {
                        errorMessage = "ZipCodeIsReqd";
                    }
                }
                else
                {
                    
                    // With no server regex, any non-empty code passes. IsMatch succeeds on a match
                    // anywhere in the code unless the pattern itself is anchored.
                    if (!string.IsNullOrEmpty(myCountry.regex))
                    {
                        // Also validate against regex that was given by server
                        Regex regEx = new Regex(myCountry.regex);
                        if (regEx.IsMatch(Postal_Code) == false)
                            codePassed = false;
                            //We are not setting an error message here because we have a common for any invalid postal code in the resource file.
                    }
                }

                // A blank code already carries its own message; this sets the generic invalid
                // message only after a regex failure.
                if (codePassed == false && string.IsNullOrEmpty(errorMessage))
                {
                    if (ziporpost.Equals("postal"))
                    {
                        errorMessage = "InvalidPostalCode";
                    }
                    else
                    {
                        errorMessage = "InvalidZipCode";
                    }
                }
            }

            return errorMessage;       
        }

        // Checks if given string contains any special characters
        private bool HasSpecialCharacters(string str)
        {
            // Apostrophe, dot and hyphen are in this set; ValidateSystemAddressCityTownName
            // removes them before calling.
            char[] specialCharacters = "%!@#$%^&*()?/>.<,:;'\\|}]{[_~`+=-\"".ToCharArray();

            if (str.IndexOfAny(specialCharacters) == -1)
            {
                return false;
            }
            return true;
        }

        // Equals (needed for uniqueness so that a system won't appear twice in the systemlist)
        public override bool Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                if (this == obj)
                {
                    return true;
                }
                if (obj == null)
                {
                    return false;
                }
                else if (this.SystemId == ((JalnevelSystem)obj).SystemId && this.SystemId != 0)
                {
                    return true;
                }
                else if (this.SystemId == 0 || ((JalnevelSystem)obj).SystemId == 0)
                {
                    // If either is new, compare without using SystemId
                    if (this.SystemName == ((JalnevelSystem)obj).SystemName && this.SystemAddress == ((JalnevelSystem)obj).SystemAddress)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // GetHashCode (getting a warning on equals if no gethashcode)
        public override int GetHashCode()
        {
            // Built from name and address only; SystemName must not be null.
            return (string.IsNullOrEmpty(this.SystemAddress)) ? this.SystemName.GetHashCode() : this.SystemName.GetHashCode() + this.SystemAddress.GetHashCode();
        }

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied first so a subscriber removed between the check and the call
            // cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
