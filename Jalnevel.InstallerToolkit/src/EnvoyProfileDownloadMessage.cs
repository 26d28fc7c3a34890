using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Asynchronous message to inform it's safe to refresh UI after profile download attempt
    /// </summary>
    /// <remarks>
    /// Using MessageCenter to send this message to avoid coupling profiles with the ui components/pages;
    /// only the case of needing to refresh the DownloadsView from profiles.
    /// </remarks>
    public class EnvoyProfileDownloadMessage
    {
        /// <summary>
        /// Message name that subscribers must use together with the EnvoyProfileDownloadMessage
        /// sender type.
        /// </summary>
        public const string DOWNLOAD_FINISHED = "EnvoyProfileDownloadFinished";

        public void sendDownloadFinished()
        {
            // The sender is this instance, the one the profile controller creates and keeps.
            MessagingCenter.Send<EnvoyProfileDownloadMessage>(this, DOWNLOAD_FINISHED);
        }
    }
}
