/*
 * Declares enumerations used across the toolkit, several with explicit numeric values, plus a
 * static Enums class whose nested enums take their values from an HTTP status code and from the
 * inverter model's device type.
 */
namespace Jalnevel.InstallerToolkit
{
    public enum SyncMergeAction {
        SyncMergeNoOp = 0,
        SyncMergeStart = 1,
        SyncMergeGet = 2,
        SyncMergeGetRessurect = 3,
        SyncMergePut = 4,
        SyncMergePutIfUpdated = 5,
        SyncMergeDelete = 6,
        SyncMergeMakeAsNew = 7,
        SyncMergePost = 8,
        SyncMergeDeleteLocal = 9,
        SyncMergeAskUserBothChanged = 10,
        SyncMergeAskUserOkToDelete = 11,
        SyncMergeAddUnassignedDevs = 12,
        SyncMergeFinish = 13,
    };

    /// <summary>
    /// Separate from SyncMergeAction and numbered differently: the same name such as SyncMergePut
    /// is 4 there and 5 here, so values cannot be converted between the two by number.
    /// </summary>
    public enum AcbSyncMergeAction {
        SyncMergeNoOp = 0,
        SyncMergeStart = 1,
        SyncMergeGet = 2,
        SyncMergeReplace = 3,
        SyncMergeGetRessurect = 4,
        SyncMergePut = 5,
        SyncMergeEnlDeleteThenPost = 6,
        SyncMergeDelete = 7,
        SyncMergeMakeAsNew = 8,
        SyncMergePost = 9,
        SyncMergeDeleteLocal = 10,
        SyncMergeDeleteLocalThenGet = 11,
        SyncMergeAskUserBothChanged = 12,
        SyncMergeAskUserOkToDelete = 13,
        SyncMergeAskUserKeepEnlOrOurs = 14,
        SyncMergeAddUnassignedAcbs = 15,
        SyncMergeFinish = 16,
    };

    public enum Orientation {
        All,
        Portrait
    };

    /// <summary>
    /// Starts at CRITICAL = 0 and counts up by one to DEBUGGING = 5; the Android downloader logs at
    /// VERBOSE and DEBUGGING.
    /// </summary>
    public enum DBG_LEVEL
    {
        CRITICAL = 0,
        LOW,
        MEDIUM,
        HIGH,
        VERBOSE,
        DEBUGGING,
    };

    public enum ScanType
    {
        ENVOY,
        PCU,
        ACB,
        ACM,
        PV,
        ACM_RMA,
        NSR
    };

    /// <summary>
    /// Numbering starts at 1, so default(Stages), which is 0, matches no named member.
    /// </summary>
    public enum Stages {
        Started = 1,
        Connecting = 2,
        Verifying = 3,
        Ready = 4,
        Final = 5
    };

    public enum EnlightenStatus {
        Unavailable,
        Available,
        Continue
    };

    public enum EnlightenStatusType {
        Generic,
        SearchEnlighten,
        AutoSync,
        Download,
        StreamingVideo
    };

    /// <summary>
    /// Explicit values put In_Progress at 3, after both failure states.
    /// </summary>
    public enum UpgradeState {
        Success               = 0,
        Failed_With_Response  = 1,
        Failed_With_No_Response = 2,
        In_Progress           = 3
    };

    public enum UploadState {
        Success               = 0,
        Canceled              = 1,
        Failed                = 2
    };

    public enum ValidateResult {
        IgnoreScan = 0,
        OkKeepScanning = 1,
        OkStopScanning = 2,
        DuplicateScan = 3,
        MatchStopScanning = 4,
        NoMatchScan = 5
    };

    public static class Enums
    {
        /// <summary>
        /// RmaDetails.enlStatusCode holds the HTTP status of the replacement call: 201 is a
        /// completed replacement, 422 one the cloud service refused with an error code.
        /// </summary>
        public enum EnlightenDeviceStatus
        {
            /// <summary>
            /// HttpStatusCode.Created is 201, the value the summary describes.
            /// </summary>
            Complete = (int)System.Net.HttpStatusCode.Created,
            Failed = 422
        }

        /// <summary>
        /// Values of JalnevelInverter.DeviceType. A replaced PCU is the inverter of an AC module,
        /// the only kind that holds AcmSerial and PvmSerial.
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Takes its value from the inverter model's nested InvDeviceType.ACM, so the two stay
            /// equal if that value changes.
            /// </summary>
            PCU = (int)Models.JalnevelInverter.InvDeviceType.ACM
        }
    }
}
