using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Asynchronous message to inform it's safe to refresh UI after help download attempt
    /// </summary>
    /// <remarks>
    /// Using MessageCenter to send this message to avoid coupling help with the ui components/pages;
    /// only the case of needing to refresh the DownloadsView from help.
    /// </remarks>
    public class EnvoyHelpDownloadMessage
    {
        /// <summary>
        /// Message name that subscribers must pass to MessagingCenter.Subscribe with the same
        /// sender type to receive this notification.
        /// </summary>
        public const string DOWNLOAD_FINISHED = "EnvoyHelpDownloadFinished";

        public void sendDownloadFinished()
        {
            // Sent with this instance as sender, so subscribers filtering on a specific sender
            // only get messages from that instance.
            MessagingCenter.Send<EnvoyHelpDownloadMessage>(this, DOWNLOAD_FINISHED);
        }
    }
}
