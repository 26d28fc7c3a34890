/*
 * Plain property holders for report and status data of the web interface, with no logic of their
 * own. EnvoyReport is the outer shape: it nests profiles, parameter lists, device groups, meter
 * readings and tariff text, while EnvoyReportPre3_11 is a smaller shape whose status groups hold
 * strings instead of DeviceInfo objects. The remaining small classes hold error counts, request
 * timeouts and errors, and readiness replies. Under name-based serialization each property name,
 * spelled as it stands, is the key it binds to, so renaming one changes the data it receives.
 */
using System;
using System.Collections.Generic;

namespace EnvoyWebJavaInterface
{
    // Note: generated via https://app.quicktype.io/
    // Then modified to suit this application
    public class TpmProfileOldLocation
    {
        /// <summary>
        /// Held as a string here, whereas TpmProfile.profile_id is an int, so values cannot pass
        /// between the two without conversion.
        /// </summary>
        public string profile_id { get; set; }

        public string map_id { get; set; }
        public string translated_name { get; set; }

        public string yaml_profile_name { get; set; }

        public string clear_text_profile_name { get; set; }

        /// <summary>
        /// An int rather than a bool, so it reads 0 when unset, and nothing here limits it to 0 and
        /// 1.
        /// </summary>
        public int is_default { get; set; }

        public string translated_spec_name { get; set; }

        public string profile_type { get; set; }

        public string default_profile_set { get; set; }
    }

    public class TpmProfile
    {
        public int profile_id { get; set; }

        public string translated_name { get; set; }

        public string version { get; set; }
    }

    public class Parameter
    {
        public string translated_name { get; set; }

        public string translated_value { get; set; }
    }

    // Note: generated via https://app.quicktype.io/
    // Then modified to suit this application
    public class EnvoyReportPre3_11
    {
        public string report_date { get; set; }

        public string serial { get; set; }

        public string sw_version { get; set; }

        public TpmProfileOldLocation tpm_profile { get; set; }

        public string envoy_type { get; set; }

        /// <summary>
        /// Each key maps to a list of plain strings, unlike EnvoyReport, whose property of the same
        /// name maps keys to DeviceInfo lists.
        /// </summary>
        public Dictionary<string, List<String>> tpm_status_groups { get; set; }

        public Dictionary<string, string> tpm_status_names { get; set; }

        public List<Parameter> tpm_parameters { get; set; }
    }

    // Note: generated via https://app.quicktype.io/
    // Then modified to suit this project
    public class DeviceInfo
    {
        public string serial { get; set; }

        public double lr_date { get; set; }             // report date in milliseconds

        public int lr_watts { get; set; }

        public string part_number { get; set; }

        public int profile_status { get; set; }

        public string device_record_type { get; set; }

        /// <summary>
        /// Nullable, so a device with no charge value stays null instead of reading as 0 percent.
        /// </summary>
        public int? percent_charge { get; set; }

        public string relay { get; set; }

        public bool has_lr_data { get; set; }

        public DeviceType local_type { get; set; }
    }

    public class MeterProduction
    {
        public string eid { get; set; }

        public string state { get; set; }

        public string metering_status { get; set; }

        public string phase_mode { get; set; }

        /// <summary>
        /// Counts and energy, such as phase_count and lifetime_energy, are kept as strings, so
        /// callers must parse them before doing arithmetic.
        /// </summary>
        public string phase_count { get; set; }

        public List<string> status_flags { get; set; }

        public string lifetime_energy { get; set; }
    }

    /// <summary>
    /// Same fields as MeterProduction plus consumption_type, with no shared base class, so a field
    /// added to one must be added to the other by hand.
    /// </summary>
    public class MeterConsumption
    {
        public string eid { get; set; }

        public string state { get; set; }

        public string metering_status { get; set; }

        public string phase_mode { get; set; }

        public string phase_count { get; set; }

        public List<string> status_flags { get; set; }

        public string lifetime_energy { get; set; }

        public string consumption_type { get; set; }
    }

    public class Meters
    {
        // from IQ combiner only
        public MeterProduction production { get; set; }

        /// <summary>
        /// Both members are reference types and stay null until set, so callers check each one
        /// before reading it.
        /// </summary>
        public MeterConsumption consumption { get; set; }
    }

    public class AgfProfileParameter
    {
        public string parameter_type { get; set; }

        public string label { get; set; }


        public string display_value { get; set; }

        public string units { get; set; }

        public string table { get; set; }

        public string row { get; set; }

        public string column { get; set; }
    }

    public class AgfProfileGroup
    {
        public Dictionary<string, AgfProfileParameter> parameters { get; set; }

        public string label { get; set; }
    }

    public class AgfProfileData
    {
        /// <summary>
        /// Two-level lookup: groups by key, then parameters by key within a group, as in
        /// groups[g].parameters[p].display_value.
        /// </summary>
        public Dictionary<string, AgfProfileGroup> groups { get; set; }
    }

    public class AgfReports
    {
        public string profile_id { get; set; }

        public string profile_name { get; set; }

        public AgfProfileData profile_data { get; set; }
    }

    public class MeterInfoPre4_4
    {
        public bool has_meter { get; set; }

        public bool meter_enabled { get; set; }

        public string metering_status { get; set; }

        public string lifetime_energy { get; set; }
    }

    // Note: generated via https://app.quicktype.io/
    // Then modified to suit this application
    public class EnvoyReport
    {
        public string report_date { get; set; }

        public string serial { get; set; }

        public string sw_version { get; set; }

        public string envoy_type { get; set; }

        public string connection_type { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays null rather than reading as 0, while report_date is
        /// kept as text.
        /// </summary>
        public double? last_report_date { get; set; }

        public Dictionary<string, List<DeviceInfo>> tpm_status_groups { get; set; }

        public Dictionary<string, string> tpm_status_names { get; set; }

        public TpmProfileOldLocation tpm_profile { get; set; }

        public List<Parameter> tpm_parameters { get; set; }

        /// <summary>
        /// map_profile, agf_profiles, meter_info and agf_reports sit beside the top-level
        /// tpm_profile and tpm_parameters, so similar data can be filled in at more than one place
        /// in one report.
        /// </summary>
        public MapProfilePre4_4 map_profile { get; set; }

        public List<AGFProfilePre4_4> agf_profiles { get; set; }

        public Dictionary<string, string> agf_status_names { get; set; }

        public MeterInfoPre4_4 meter_info { get; set; }

        // part of TPN tariff with new controller
        // in 4.4, only the Agg controller reports it as used
        public AgfReports agf_reports { get; set; }

        // 4.1+
        public List<DeviceInfo> microinverters { get; set; }

        // 4.3+
        public List<DeviceInfo> ac_batteries { get; set; }
        public List<DeviceInfo> nsrs { get; set; }

        // 3.15+
        public Meters meters { get; set; }

        public String tariff_rate_structure { get; set; }
        public String peak_start_time { get; set; }
    };

    public class MapProfilePre4_4
    {
        public TpmProfile tpm_profile { get; set; }

        public Dictionary<string, List<DeviceInfo>> tpm_status_groups { get; set; }

        public Dictionary<string, string> tpm_status_names { get; set; }

        public List<Parameter> tpm_parameters { get; set; }
    }

    public class AGFProfilePre4_4
    {
        public string agf_profile { get; set; }

        public string translated_name { get; set; }

        public List<ReportGroup> report_details { get; set; }

        public Dictionary<string, List<DeviceInfo>> agf_status_groups { get; set; }
    }

    public class ReportGroup
    {
        public string translated_group_name { get; set; }

        public List<Parameter> parameters { get; set; }
    }

    // interface object
    public class EnvoyWebErrorCounts
    {
        /// <summary>
        /// Plain counters that start at 0; nothing here keeps them in step with the entry lists of
        /// EnvoyAjaxTimeouts or EnvoyAjaxErrors.
        /// </summary>
        public int timeout_count { get; set; }
        public int error_count { get; set; }
    }

    public class EnvoyAjaxTimeout
    {
        public string url { get; set; }
        /// <summary>
        /// time is text, not a DateTime, so ordering or comparing entries needs parsing first.
        /// </summary>
        public string time { get; set; }
    }

    public class EnvoyAjaxTimeouts
    {
        public List<EnvoyAjaxTimeout> entries { get; set; }
    }

    public class EnvoyAjaxError
    {
        public string url { get; set; }
        public string statusText { get; set; }
        public string time { get; set; }
        /// <summary>
        /// Nullable, so an error with no status code is kept apart from one that has a code.
        /// </summary>
        public int? statusCode { get; set; }
    }

    public class EnvoyAjaxErrors
    {
        public List<EnvoyAjaxError> entries { get; set; }
    }

    public class EnvoyUIReadyReply
    {
        /// <summary>
        /// Two independent flags, so callers must check both rather than infer one from the other.
        /// </summary>
        public bool ready { get; set; }
        public bool interfaceNotAvailable { get; set; }
    }

    /// <summary>
    /// Same two fields as EnvoyUIReadyReply but a distinct type, so one reply cannot stand in for
    /// the other without mapping.
    /// </summary>
    public class EnvoyUIGotAllResponsesReply
    {
        public bool ready { get; set; }
        public bool interfaceNotAvailable { get; set; }
    }
}
