/*
 * Carries one download's progress: its request, state and byte counts, starting as Pending with
 * zero bytes and an empty request, so no member starts null.
 */
using Xamarin.Forms;

public class DownloadStatus
{
    public DownloadRequest dnldRequest { get; set; }
    public DownloadState dnldState { get; set; }
    public long bytesSoFar { get; set; }
    public long totalBytes { get; set; }

    public DownloadStatus()
    {
        dnldRequest = new DownloadRequest();
        dnldState = DownloadState.Pending;
        bytesSoFar = (long) 0;
        totalBytes = (long) 0;
    }
}
