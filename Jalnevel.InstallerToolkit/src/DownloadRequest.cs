using System;
using Xamarin.Forms;

/**
 * subclass to represent one request for downloading one file
 */
public class DownloadRequest
{
    /// <summary>
    /// Either callback may stay null; the constructor leaves both unset.
    /// </summary>
    public System.Action<DownloadStatus> downloadCompleteAction;
    public System.Action<DownloadStatus> downloadProgressAction;
    public SubsystemId subsystemId { get; set; }
    public string sourcePath { get; set; }
    public string destinationPath { get; set; }
    public string filename { get; set; }
    public bool cellularOk { get; set; }            // true if big downloads OK over metered connection

    /**
     * constructor
     */
    public DownloadRequest()
    {
        // Strings start empty rather than null, and a new request is not allowed big downloads
        // over a metered connection.
        subsystemId = SubsystemId.NotSet;
        sourcePath = string.Empty;
        destinationPath = string.Empty;
        filename = string.Empty;
        cellularOk = false;
        downloadCompleteAction = null;
        downloadProgressAction = null;
    }

}
