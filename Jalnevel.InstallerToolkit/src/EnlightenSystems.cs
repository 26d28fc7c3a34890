/*
 * Models an Enlighten system in two shapes and converts between them and the local JalnevelSystem
 * record. EnlightenSystemUnexpanded holds owner and host as plain email strings, while
 * EnlightenSystem holds them as EnlightenUser objects. The static methods on the unexpanded class
 * copy the common fields across by assignment, one system at a time or for a whole list.
 * EnlightenSystem then decides whether its cloud data is newer than a local system's last sync,
 * and builds a new JalnevelSystem from its own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalnevel.InstallerToolkit
{
    public class EnlightenSystemAddress
    {
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postal_code { get; set; }
        public string country { get; set; }
        public float latitude { get; set; }
        public float longitude { get; set; }
    }

    public class EnlightenSystemUnexpanded
    {
        public bool allow_public_access { get; set; }
        public string attachment_type { get; set; }
        public List<string> envoy_serial_numbers { get; set; }
        public int expected_pcu_count { get; set; }
        public string grid_profile { get; set; }
        public int? installer { get; set; }
        public string interconnect_date { get; set; }
        public string internet_connection { get; set; }
        public bool operational { get; set; }
        public string pv_model { get; set; }
        public int stage { get; set; }
        public int system_id { get; set; }
        public string system_name { get; set; }
        public string system_type { get; set; }
        public int updated_at { get; set; }
        public string reference { get; set; }
        public EnlightenSystemAddress address { get; set; }
        public bool is_lease { get; set; }
        public string owner { get; set; }           // this is an email
        public string host { get; set; }            // this is an email
        public string uri { get; set; }

        /// <summary>
        /// This call converts an EnlightenSystem class into an EnlightenUnexpanded class.
        /// </summary>
        public static EnlightenSystemUnexpanded makeUnexpandedFromEnlightenSystem(EnlightenSystem enlightenSystem)
        {
            // Value fields are copied. envoy_serial_numbers and address are assigned by reference,
            // so the new object shares that list and address object with the source, and a change
            // made through either shows in both. A null enlightenSystem throws
            // NullReferenceException at the first read.
            var newSystem = new EnlightenSystemUnexpanded();

            newSystem.allow_public_access = enlightenSystem.allow_public_access;
            newSystem.attachment_type = enlightenSystem.attachment_type;
            newSystem.envoy_serial_numbers = enlightenSystem.envoy_serial_numbers;
            newSystem.expected_pcu_count = enlightenSystem.expected_pcu_count;
            newSystem.grid_profile = enlightenSystem.grid_profile;
            newSystem.installer = enlightenSystem.installer;
            newSystem.interconnect_date = enlightenSystem.interconnect_date;
            newSystem.internet_connection = enlightenSystem.internet_connection;
            newSystem.operational = enlightenSystem.operational;
            newSystem.pv_model = enlightenSystem.pv_model;
            newSystem.stage = enlightenSystem.stage;
            newSystem.system_id = enlightenSystem.system_id;
            newSystem.system_name = enlightenSystem.system_name;
            newSystem.system_type = enlightenSystem.system_type;
            newSystem.updated_at = enlightenSystem.updated_at;
            newSystem.reference = enlightenSystem.reference;
            newSystem.address = enlightenSystem.address;
            newSystem.is_lease = enlightenSystem.is_lease;
            // Only the user's email is kept. A null owner or host becomes an empty string rather
            // than null, which makeEnlightenSystemFromUnexpanded turns back into a null user.
            if (enlightenSystem.owner != null)
            {
                newSystem.owner = enlightenSystem.owner.email;
            }
            else
            {
                newSystem.owner = string.Empty;
            }

            if (enlightenSystem.host != null)
            {
                newSystem.host = enlightenSystem.host.email;
            }
            else
            {
                newSystem.host = string.Empty;
            }

            return newSystem;
        }

        /// <summary>
        /// Converts an Unexpanded EnlightenSystem into an EnlightenSystem.
        /// </summary>
        public static EnlightenSystem makeEnlightenSystemFromUnexpanded(EnlightenSystemUnexpanded enlightenSystemUnexpanded)
        {
            var newSystem = new EnlightenSystem();

            newSystem.allow_public_access = enlightenSystemUnexpanded.allow_public_access;
            newSystem.attachment_type = enlightenSystemUnexpanded.attachment_type;
            newSystem.envoy_serial_numbers = enlightenSystemUnexpanded.envoy_serial_numbers;
            newSystem.expected_pcu_count = enlightenSystemUnexpanded.expected_pcu_count;
            newSystem.grid_profile = enlightenSystemUnexpanded.grid_profile;
            newSystem.installer = enlightenSystemUnexpanded.installer;
            newSystem.interconnect_date = enlightenSystemUnexpanded.interconnect_date;
            newSystem.internet_connection = enlightenSystemUnexpanded.internet_connection;
            newSystem.operational = enlightenSystemUnexpanded.operational;
            newSystem.pv_model = enlightenSystemUnexpanded.pv_model;
            newSystem.stage = enlightenSystemUnexpanded.stage;
            newSystem.system_id = enlightenSystemUnexpanded.system_id;
            newSystem.system_name = enlightenSystemUnexpanded.system_name;
            newSystem.system_type = enlightenSystemUnexpanded.system_type;
            newSystem.updated_at = enlightenSystemUnexpanded.updated_at;
            newSystem.reference = enlightenSystemUnexpanded.reference;
            newSystem.address = enlightenSystemUnexpanded.address;
            newSystem.is_lease = enlightenSystemUnexpanded.is_lease;

            // Reverses the mapping above: a non-empty email becomes a new EnlightenUser with only
            // email set, and a null or empty string becomes a null user. A round trip therefore
            // keeps only the email.
            if (!string.IsNullOrEmpty(enlightenSystemUnexpanded.owner))
            {
                newSystem.owner = new EnlightenUser();
                newSystem.owner.email = enlightenSystemUnexpanded.owner;
            }
            else
            {
                newSystem.owner = null;
            }

            if (!string.IsNullOrEmpty(enlightenSystemUnexpanded.host))
            {
                newSystem.host = new EnlightenUser();
                newSystem.host.email = enlightenSystemUnexpanded.host;
            }
            else
            {
                newSystem.host = null;
            }

            return newSystem;
        }

        /// <summary>
        /// Takes an Unexpanded lists of EnlightenSystems and converts it to a normal list.
        /// </summary>
        public static EnlightenSystems makeEnlightenSystemsFromUnexpandedSystems(EnlightenUnexpandedSystems unexpandedSystems)
        {
            // next is carried over as is and the order of systems is kept. unexpandedSystems, its
            // systems list and each element must be non-null, or NullReferenceException is thrown.
            EnlightenSystems expandedSystems = new EnlightenSystems();

            expandedSystems.systems = new List<EnlightenSystem>();

            expandedSystems.next = unexpandedSystems.next;
            foreach (var unexp in unexpandedSystems.systems)
            {
                expandedSystems.systems.Add(makeEnlightenSystemFromUnexpanded(unexp));
            }

            return expandedSystems;
        }

    }

    public class EnlightenSystem
    {
        public bool allow_public_access { get; set; }
        public string attachment_type { get; set; }
        public List<string> envoy_serial_numbers { get; set; }
        public int expected_pcu_count { get; set; }
        public string grid_profile { get; set; }
        public int? installer { get; set; }
        public string interconnect_date { get; set; }
        public string internet_connection { get; set; }
        public bool operational { get; set; }
        public string pv_model { get; set; }
        public int stage { get; set; }
        public int system_id { get; set; }
        public string system_name { get; set; }
        public string system_type { get; set; }
        public int updated_at { get; set; }
        public string reference { get; set; }
        public EnlightenSystemAddress address { get; set; }
        public bool is_lease { get; set; }
        public EnlightenUser owner { get; set; }
        public EnlightenUser host { get; set; }
        public string uri { get; set; }

        /// <summary>
        /// makeEnlightenSystemFromUnexpanded does not set this, so converted systems start with it
        /// false.
        /// </summary>
        public bool isSelected { get; set; }

        /// <summary>
        /// Returns true if this EnlightenSystem data is newer than what we have in our DB.
        /// </summary>
        public bool IsEnlSystemNewerThanLastSyncOfSystem(JalnevelSystem System)
        {
            try
            {
                // Returns true when Enlighten's update time is later than either the last push or
                // the last pull. For example, an update at 10:00 with a push at 09:00 and a pull
                // at 11:00 gives true because of the push. An updated_at of 0 means no time is
                // known and gives false.
                bool returnVal = false;
                if (updated_at != 0)
                {
                    DateTime EnlightenSystemDateTime = Configuration.Instance.FromUnixTime(updated_at);
                    int val1 = DateTime.Compare(EnlightenSystemDateTime, System.Last_Push_to_Enlighten);
                    int val2 = DateTime.Compare(EnlightenSystemDateTime, System.Last_Pull_from_Enlighten);
                    returnVal = ((val1 > 0) || (val2 > 0));
                }
                return returnVal;
            }
            catch (Exception e)
            {
                // Any exception, including one from a null System argument, is logged at VERBOSE
                // and treated as not newer.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemOverviewModel IsNewerThanLastSyncOfSystem exception::" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// InitJalnevelSystem runs first so the fields set below override its defaults; the address
        /// fields stay at those defaults when address is null.
        /// </summary>
        public JalnevelSystem ToJalnevelSystem()
        {
            JalnevelSystem jalnevelSystem = new JalnevelSystem();

            jalnevelSystem.InitJalnevelSystem();

            jalnevelSystem.EnlightenSystemId = this.system_id;
            jalnevelSystem.Stage = this.stage;

            jalnevelSystem.SystemName = this.system_name;
            if (!string.IsNullOrEmpty(this.reference))
            {
                jalnevelSystem.Ref_id = this.reference;
            }
            // Defaults to 1970-01-01 when updated_at is 0; otherwise it is the Unix time converted
            // by Configuration.Instance.FromUnixTime.
            jalnevelSystem.Last_Enlighten_Update = new DateTime(1970, 1, 1);
            if (this.updated_at != 0)
            {
                jalnevelSystem.Last_Enlighten_Update = Configuration.Instance.FromUnixTime(this.updated_at); // when Enlighten says this system was last updated
            }
            // Set to 1970-01-01 on every new record, so IsEnlSystemNewerThanLastSyncOfSystem
            // reports true for it whenever updated_at converts to a later time.
            jalnevelSystem.Last_Pull_from_Enlighten = new DateTime(1970, 1, 1);
            if (this.address != null)
            {
                jalnevelSystem.City_Town = this.address.city;
                jalnevelSystem.Country = this.address.country;
                jalnevelSystem.Latitude = Convert.ToSingle(this.address.latitude);
                jalnevelSystem.Longitude = Convert.ToSingle(this.address.longitude);
                jalnevelSystem.Postal_Code = this.address.postal_code;
                jalnevelSystem.Street_1 = this.address.street1;
                if (!string.IsNullOrEmpty(this.address.street2))
                {
                    jalnevelSystem.Street_2 = this.address.street2;
                }
                else
                {
                    jalnevelSystem.Street_2 = string.Empty;
                }
                // Stores country and state joined by a dash, so country "US" and state "CA" give
                // "US-CA", and a null state gives "US-".
                jalnevelSystem.State = jalnevelSystem.Country + "-" + this.address.state;
            }

            jalnevelSystem.ThirdPartyOwned = is_lease;
            jalnevelSystem.Expected_PCU_Count = expected_pcu_count;

            // Reads the local Ref_id, so a default set by InitJalnevelSystem is used when the
            // cloud reference is empty.
            if (!string.IsNullOrEmpty(jalnevelSystem.Ref_id))
            {
                // For example, system_name "Roof A" with Ref_id "R12" gives "Roof A (R12)".
                jalnevelSystem.SystemNameId = this.system_name + " (" + jalnevelSystem.Ref_id + ")";
            }
            else
            {
                jalnevelSystem.SystemNameId = this.system_name;
            }

            // Envoy SNs as comma-separated list in a string
            if ((this.envoy_serial_numbers != null) && (this.envoy_serial_numbers.Count != 0))
            {
                // For example, ["111", "222"] becomes "111,222". A null or empty list becomes an
                // empty string rather than null.
                jalnevelSystem.EnlightensListOfEnvoySerialNumbers = string.Join(",", this.envoy_serial_numbers.ToArray());
            }
            else
            {
                jalnevelSystem.EnlightensListOfEnvoySerialNumbers = string.Empty;
            }

            return jalnevelSystem;
        }
    }

    /// <summary>
    /// List shape with a next value, which makeEnlightenSystemsFromUnexpandedSystems fills from
    /// EnlightenUnexpandedSystems one system at a time.
    /// </summary>
    public class EnlightenSystems
    {
        public List<EnlightenSystem> systems { get; set; }
        public string next { get; set; }
    }

    public class EnlightenUnexpandedSystems
    {
        public List<EnlightenSystemUnexpanded> systems { get; set; }
        public string next { get; set; }
    }
}
