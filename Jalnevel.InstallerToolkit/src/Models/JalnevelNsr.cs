/*
 * Models an NSR as a row keyed by its serial number and as a bindable object that raises
 * PropertyChanged only when a property's value actually changes. The Added and Removed flags,
 * together with UpdatedLocally, mark changes to a system's membership made on this device.
 * AddToSystem and RemoveFromSystem set these flags, DeleteFromSystem clears them, and all three
 * end with Save, which writes the row through the shared database. Equality and hashing use only
 * the serial number.
 */
using SQLite;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelNsr : INotifyPropertyChanged
    {

        #region Constructors
        /// <summary>
        /// Fields are set directly, so construction raises no events; partNo stays null, and
        /// envoyId and adminState stay zero.
        /// </summary>
        public JalnevelNsr() : base()
        {
            this.serialNo = "";
            this.systemId = 0;
            this.removed = false;
            this.added = false;
        }
        /// <summary>
        /// removed and added keep their default false, so this differs from the parameterless
        /// constructor only in the serial.
        /// </summary>
        public JalnevelNsr(string serialNum) : base()
        {
            this.serialNo = serialNum;
            this.systemId = 0;
        }
        #endregion

        #region Properties
        private string serialNo;

        [PrimaryKey]
        public string SerialNumber
        {
            get { return serialNo; }
            set
            {
                // string.Equals treats two nulls as equal, so setting null over null raises
                // nothing.
                if (string.Equals(serialNo, value)) { return; }
                serialNo = value;
                OnPropertyChanged();
            }
        }

        private string partNo;

        public string PartNumber
        {
            get { return partNo; }
            set
            {
                if (string.Equals(partNo, value)) { return; }
                partNo = value;
                OnPropertyChanged();
            }
        }

        private int systemId;

        public int SystemId
        {
            get { return systemId; }
            set
            {
                if (systemId == value) { return; }
                systemId = value;
                OnPropertyChanged();
            }
        }

        private int envoyId;

        public int EnvoyId
        {
            get { return envoyId; }
            set
            {
                if (envoyId == value) { return; }
                envoyId = value;
                OnPropertyChanged();
            }
        }

        private int adminState;

        public int AdminState
        {
            get { return adminState; }
            set
            {
                if (adminState == value) { return; }
                adminState = value;
                OnPropertyChanged();
            }
        }

        private bool updatedLocally;

        public bool UpdatedLocally
        {
            get { return updatedLocally; }
            set
            {
                if (updatedLocally == value) { return; }
                updatedLocally = value;
                OnPropertyChanged();
            }
        }

        private bool removed;

        public bool Removed
        {
            get { return removed; }
            set
            {
                if (removed == value) { return; }
                removed = value;
                OnPropertyChanged();
            }
        }

        private bool added;

        public bool Added
        {
            get { return added; }
            set
            {
                if (added == value) { return; }
                added = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Methods
        public void RemoveFromSystem(int systemId)
        {
            // An NSR that was only added locally is reset through DeleteFromSystem, which clears
            // both flags; any other NSR keeps its SystemId and is marked Removed and
            // UpdatedLocally, so the removal is stored as a flag.
            if (Added)
            {
                DeleteFromSystem();
            }
            else
            {
                Removed = true;
                UpdatedLocally = true;
                Save();
            }
        }

        /// <summary>
        /// Clearing Removed lets a flagged NSR be added again; each changed property raises its own
        /// event before the single Save.
        /// </summary>
        public void AddToSystem(int newSystemId)
        {
            SystemId = newSystemId;
            Removed = false;
            Added = true;
            UpdatedLocally = true;
            Save();
        }

        /// <summary>
        /// Unlinks the system by setting SystemId to 0 and leaves UpdatedLocally as it was.
        /// </summary>
        public void DeleteFromSystem()
        {
            SystemId = 0;
            Removed = false;
            Added = false;
            Save();
        }

        public void Save()
        {
            // A null serial is skipped because it is the primary key; an empty serial is still
            // written.
            if (SerialNumber != null)
            {
                Configuration.Instance.JalnevelDatabase.UpdateNsrInDb(this);
            }
        }

        #endregion

        #region Events
        //If you override Equals, you should also override GetHashCode so that it is not possible to assign two different 
        //objects with equal content to the same hash value.
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
                return false;

            if (this == obj)
                return true;

            // Two NSR objects with the same serial are equal, which is consistent with
            // GetHashCode.
            JalnevelNsr rhs = (JalnevelNsr)obj;

            // Return true if the fields match:
            return string.Equals(SerialNumber, rhs.SerialNumber);
        }

        public override int GetHashCode()
        {
            return SerialNumber.GetHashCode();
        }
        //Used to notify/call event handler call when a property changes
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the SystemId setter raises
        /// "SystemId"; when there are no subscribers, nothing is invoked.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
