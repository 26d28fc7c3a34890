using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{	
    // This class is used to send a message from the Video library about when all of the video downloading has completed
    public class VideoHelpDownloadMessage
    {
        /// <summary>
        /// Subscribers must listen for this exact string with this class as the sender type, or
        /// they won't receive the message.
        /// </summary>
        public const String VIDEO_DOWNLOAD_FINISHED = "VideoHelpDownloadFinished";

        public void sendDownloadFinished()
        {
            // The message carries no arguments, so subscribers learn only that downloading
            // finished, not which videos or whether any failed.
            MessagingCenter.Send(this, VIDEO_DOWNLOAD_FINISHED);
        }
    }
}
