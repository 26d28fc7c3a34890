/*
 * Holds one array's stored fields, and each setter skips a value equal to the current one, so
 * PropertyChanged fires only on a real change. Rows are keyed by the auto-incremented SQLite key
 * ArrayId. Deletion goes through the shared Configuration.Instance.JalnevelDatabase: the array's
 * inverters are removed along with their nodes, and those with serials are re-queued as unassigned
 * devices when the array has an envoy or system. Any nodes still tied to the array are then
 * removed, and the array row is either deleted or flagged and saved. ArrayContainsPendingRma
 * matches the array's inverter serials against the ready and waiting ACM RMAs stored for an
 * Enlighten system.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelArray : ArrayInterface, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// The database assigns this key on insert. InitJalnevelArray resets it to 0, and both
        /// DeleteArray overloads find inverters, nodes and the row itself by this value.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int ArrayId { get { return _arrayId; } set { if (_arrayId == value) return; _arrayId = value; OnPropertyChanged(nameof(ArrayId)); } }

        public int EnlightenArrayId { get { return _enlightenArrayId; } set { if (_enlightenArrayId == value) return; _enlightenArrayId = value; OnPropertyChanged(nameof(EnlightenArrayId)); } }

        public int Azimuth { get { return _azimuth; } set { if (_azimuth == value) return; _azimuth = value; OnPropertyChanged(nameof(Azimuth)); } }

        public int Columns { get { return _columns; } set { if (_columns == value) return; _columns = value; OnPropertyChanged(nameof(Columns)); } }

        /// <summary>
        /// String setters compare ordinally, so a change of case alone, such as "a" to "A", counts
        /// as a change and raises PropertyChanged; null and empty string also count as different
        /// values.
        /// </summary>
        public string Enlighten_Position { get { return _enlightenPosition; } set { if (string.Equals(_enlightenPosition, value, StringComparison.Ordinal)) return; _enlightenPosition = value; OnPropertyChanged(nameof(Enlighten_Position)); } }

        public string Enlighten_Rect { get { return _enlightenRect; } set { if (string.Equals(_enlightenRect, value, StringComparison.Ordinal)) return; _enlightenRect = value; OnPropertyChanged(nameof(Enlighten_Rect)); } }

        public bool Flagged_for_Deletion { get { return _flaggedForDeletion; } set { if (_flaggedForDeletion == value) return; _flaggedForDeletion = value; OnPropertyChanged(nameof(Flagged_for_Deletion)); } }

        public string Label { get { return _label; } set { if (string.Equals(_label, value, StringComparison.Ordinal)) return; _label = value; OnPropertyChanged(nameof(Label)); } }

        /// <summary>
        /// DateTime equality compares ticks only and ignores Kind, so assigning the same instant
        /// with a different Kind raises no event and keeps the old value.
        /// </summary>
        public DateTime Last_Enlighten_Update { get { return _lastEnlightenUpdate; } set { if (EqualityComparer<DateTime>.Default.Equals(_lastEnlightenUpdate, value)) return; _lastEnlightenUpdate = value; OnPropertyChanged(nameof(Last_Enlighten_Update)); } }

        public DateTime Last_Push_to_Enlighten { get { return _lastPushToEnlighten; } set { if (EqualityComparer<DateTime>.Default.Equals(_lastPushToEnlighten, value)) return; _lastPushToEnlighten = value; OnPropertyChanged(nameof(Last_Push_to_Enlighten)); } }

        public string Orientation { get { return _orientation; } set { if (string.Equals(_orientation, value, StringComparison.Ordinal)) return; _orientation = value; OnPropertyChanged(nameof(Orientation)); } }

        public int Rows { get { return _rows; } set { if (_rows == value) return; _rows = value; OnPropertyChanged(nameof(Rows)); } }

        public int Tilt { get { return _tilt; } set { if (_tilt == value) return; _tilt = value; OnPropertyChanged(nameof(Tilt)); } }

        /// <summary>
        /// This float is compared with ==, and NaN never equals itself, so assigning NaN again
        /// stores it and raises the event again each time.
        /// </summary>
        public float Tilt_float { get { return _tiltFloat; } set { if (_tiltFloat == value) return; _tiltFloat = value; OnPropertyChanged(nameof(Tilt_float)); } }

        public bool Updated_Locally { get { return _updatedLocally; } set { if (_updatedLocally == value) return; _updatedLocally = value; OnPropertyChanged(nameof(Updated_Locally)); } }

        public int EnvoyId { get { return _envoyId; } set { if (_envoyId == value) return; _envoyId = value; OnPropertyChanged(nameof(EnvoyId)); } }

        public int SystemId { get { return _systemId; } set { if (_systemId == value) return; _systemId = value; OnPropertyChanged(nameof(SystemId)); } }

        public bool isProvisioned { get { return _isProvisioned; } set { if (_isProvisioned == value) return; _isProvisioned = value; OnPropertyChanged(nameof(isProvisioned)); } }

        public int Enl_Center_X { get { return _enlCenterX; } set { if (_enlCenterX == value) return; _enlCenterX = value; OnPropertyChanged(nameof(Enl_Center_X)); } }

        public int Enl_Center_Y { get { return _enlCenterY; } set { if (_enlCenterY == value) return; _enlCenterY = value; OnPropertyChanged(nameof(Enl_Center_Y)); } }

        public int Enl_X_Min { get { return _enlXMin; } set { if (_enlXMin == value) return; _enlXMin = value; OnPropertyChanged(nameof(Enl_X_Min)); } }

        public int Enl_X_Max { get { return _enlXMax; } set { if (_enlXMax == value) return; _enlXMax = value; OnPropertyChanged(nameof(Enl_X_Max)); } }

        public int Enl_Y_Min { get { return _enlYMin; } set { if (_enlYMin == value) return; _enlYMin = value; OnPropertyChanged(nameof(Enl_Y_Min)); } }

        public int Enl_Y_Max { get { return _enlYMax; } set { if (_enlYMax == value) return; _enlYMax = value; OnPropertyChanged(nameof(Enl_Y_Max)); } }


        private int _arrayId;
        private int _enlightenArrayId;
        private int _azimuth;
        private int _columns;
        private string _enlightenPosition;
        private string _enlightenRect;
        private bool _flaggedForDeletion;
        private string _label;
        private DateTime _lastEnlightenUpdate;
        private DateTime _lastPushToEnlighten;
        private string _orientation;
        private int _rows;
        private int _tilt;
        private float _tiltFloat;
        private bool _updatedLocally;
        private int _envoyId;
        private int _systemId;
        private bool _isProvisioned;
        private int _enlCenterX;
        private int _enlCenterY;
        private int _enlXMin;
        private int _enlXMax;
        private int _enlYMin;
        private int _enlYMax;




        /// <summary>
        /// Keeps attached handlers out of the object's binary serialization, so subscribers are not
        /// written along with the data.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is attached. Every property setter above
        /// routes through this method, and because it is virtual a subclass can intercept each
        /// notification.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Properties


        #region ArrayInterface Methods

        /// <summary>
        /// GetId, GetSystemId and GetName satisfy ArrayInterface by returning ArrayId, SystemId and
        /// Label unchanged.
        /// </summary>
        public int GetId()
        {
            return ArrayId;
        }

        public int GetSystemId()
        {
            return SystemId;
        }

        public string GetName()
        {
            return Label;
        }

        #endregion ArrayInterface Methods



        /// <summary>
        /// Resets the fields through their setters, so a property raises PropertyChanged only if
        /// its value actually differs. Both timestamps go to the same fixed date rather than
        /// DateTime.MinValue. Tilt and the six Enl_ geometry fields are not assigned and keep their
        /// current values.
        /// </summary>
        public void InitJalnevelArray()
        {
            ArrayId = 0;
            EnlightenArrayId = 0;
            Azimuth = 0;
            Columns = 0;
            Enlighten_Position = string.Empty;
            Enlighten_Rect = string.Empty;
            Flagged_for_Deletion = false;
            Label = string.Empty;
            Last_Enlighten_Update = new DateTime(1970, 1, 1);
            Last_Push_to_Enlighten = new DateTime(1970, 1, 1);
            Orientation = string.Empty;
            Rows = 0;
            Tilt_float = 0;
            Updated_Locally = false;
            EnvoyId = 0;
            SystemId = 0;
            isProvisioned = false;
        }

        /// <summary>
        /// Inverters are handled first so that each one's node is removed along with it. Leftover
        /// nodes are handled next, and the array row itself comes last, so no child row refers to
        /// an array that is already gone.
        /// </summary>
        public void DeleteArray(bool forceDelete)
        {
            //use database method to get list of inverters for array
            var tempInverterList = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbByArrayId(this.ArrayId);
            // A null or empty inverter list skips this step, and deletion continues with the
            // nodes.
            if (tempInverterList != null && tempInverterList.Count > 0)
            {
                foreach (var tempInv in tempInverterList)
                {
                    // Devices of an array assigned to an envoy or system go back into the installable devices list
                    if (this.EnvoyId > 0 || this.SystemId > 0)
                    {
                        // Inverters without a serial are deleted but never re-queued, because
                        // there is nothing to identify the device by.
                        if (!string.IsNullOrEmpty(tempInv.Serial_Number))
                        {
                            // The device takes the array's EnvoyId and SystemId, so it returns to
                            // the same envoy or system as an installable device rather than to a
                            // global pool.
                            JalnevelDeviceUnassigned tempInstallableDevice = new JalnevelDeviceUnassigned()
                            {
                                Serial_Number = tempInv.Serial_Number,
                                EnvoyId = this.EnvoyId,
                                SystemId = this.SystemId,
                                DeviceType = tempInv.DeviceType,
                                AcmSerial = tempInv.AcmSerial,
                                PvmSerial = tempInv.PvmSerial
                            };

                            tempInstallableDevice.AddUnassignedDevice();
                        }
                    }

                    // A NodeId of 0 means the inverter has no node, so only positive ids are
                    // deleted.
                    if (tempInv.NodeId > 0)
                        Configuration.Instance.JalnevelDatabase.DeleteNodeFromDb(tempInv.NodeId);
                    Configuration.Instance.JalnevelDatabase.DeleteInverterFromDb(tempInv.InverterId);
                }
            }
            //use database method to get list of nodes
            var tempNodeList = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.ArrayId);
            // This catches nodes linked to the array directly rather than through an inverter
            // still in the list.
            if (tempNodeList != null && tempNodeList.Count > 0)
            {
                foreach (var tempNode in tempNodeList)
                {
                    Configuration.Instance.JalnevelDatabase.DeleteNodeFromDb(tempNode.NodeId);
                }
            }
            // An EnlightenArrayId of 0 means the array was never linked. For example, forceDelete
            // false with EnlightenArrayId 12 takes the else branch, while forceDelete false with 0
            // deletes the row.
            bool isLinkedToEnlighten = this.EnlightenArrayId != 0;
            if(forceDelete || !isLinkedToEnlighten)
            {
                //delete array
                Configuration.Instance.JalnevelDatabase.DeleteArrayFromDb(this.ArrayId);
            }
            else
            {
                // The row is kept and marked instead of deleted. Its inverters and nodes are
                // already gone at this point either way.
                this.Flagged_for_Deletion = true;
                // Zero out envoy ID as it might be a different envoy next time
                this.EnvoyId = 0;
                // Set updated locally to true so that the array will be pushed to Enlighten
                this.Updated_Locally = true;
                // Saves the flag, the cleared EnvoyId and Updated_Locally in one update, so the
                // three changes are stored together.
                Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(this);
            }
        }

        /// <summary>
        /// Loads the record by id and delegates to the instance method, which reads its envoy,
        /// system and Enlighten link from the stored row.
        /// </summary>
        public static void DeleteArray(int arrayId, bool forceDelete)
        {
            //use database method to get array
            var tempArray = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(arrayId);
            // If the lookup returns a record whose ArrayId differs from the one requested, nothing
            // is deleted.
            if (tempArray.ArrayId == arrayId)
            {
                tempArray.DeleteArray(forceDelete);
            }
        }

        /// <summary>
        /// The argument is an Enlighten system id, not this array's SystemId; passing 0 returns
        /// false without reading the database.
        /// </summary>
        public bool ArrayContainsPendingRma(int EnlightenSystemId)
        {
            if (EnlightenSystemId == 0)
                return false;

            var rmaSerialList = new List<string>();

            // The load fills readyAcmRmas and waitingAcmRmas, and serials from both lists are
            // pooled, so an RMA in either state counts as pending.
            RmaList tempRmaList = new RmaList();
            tempRmaList.GetAcmRmasFromDbForEnlightenId(EnlightenSystemId);

            if (tempRmaList.readyAcmRmas != null && tempRmaList.readyAcmRmas.Count > 0)
            {
                foreach (var tempRma in tempRmaList.readyAcmRmas)
                {
                    rmaSerialList.Add(tempRma.pcuSerial);
                }
            }
            if (tempRmaList.waitingAcmRmas != null && tempRmaList.waitingAcmRmas.Count > 0)
            {
                foreach (var tempRma in tempRmaList.waitingAcmRmas)
                {
                    rmaSerialList.Add(tempRma.pcuSerial);
                }
            }
            // Inverters are loaded only when at least one RMA serial exists.
            if (rmaSerialList.Count > 0)
            {
                var workingInverterList = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbByArrayId(ArrayId);

                if (workingInverterList != null && workingInverterList.Count > 0)
                {
                    foreach (var tempInv in workingInverterList)
                    {
                        if (!string.IsNullOrEmpty(tempInv.Serial_Number))
                        {
                            // The check is an exact, case-sensitive match against the pooled
                            // serials, and the method returns true on the first inverter that
                            // matches.
                            if (rmaSerialList.Contains(tempInv.Serial_Number))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached when there are no RMAs, no inverters, or no serial in common between them.
            return false;
        }
    }
}
