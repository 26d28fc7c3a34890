using System.Collections.Generic;

/// <summary>
/// Pending through Successful and Failed mirror OS download states. NotFound, Canceled and Timeout
/// are only produced by this app.
/// </summary>
public enum DownloadState
{
    Pending = 0,
    Paused = 1,
    Running = 2,
    Successful = 3,
    Failed = 4,
    NotFound = 5,
    Canceled = 6,
    Timeout = 7,
};

/// <summary>
/// NotSet is rejected by DownloadFiles; every request must name one of the other subsystems.
/// </summary>
public enum SubsystemId
{
    NotSet = 0,
    EnvoySoftware = 1,
    HelpFiles = 2,
    VideoFiles = 3,
};

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// File download task interface.
    /// </summary>
    public interface FileDownload
	{
        bool DownloadFiles  (List<DownloadRequest> filePaths);

        DownloadStatus GetDownloadState     (DownloadRequest dnldRequestToCheck);
        bool CancelDownload        (DownloadRequest dnldRequestToCancel);

        void ClearAllToolkitDownloads       ();                                         // Clears downloads of all subsystems
        /// <summary>
        /// Returns before the jobs are removed, and callers get no completion callback.
        /// </summary>
        void ClearSubsystemDownloads        (SubsystemId subsystemId);                  // Clears downlaods for a specific subsystem - NO CALLBACKS
        /// <summary>
        /// Callers receive Canceled with zero byte counts; it also runs asynchronously.
        /// </summary>
        void CancelSubsystemDownloads       (SubsystemId subsystemId);                  // Cancels downloads for a specific subsytem - WITH CALLBACKS
    }
}
