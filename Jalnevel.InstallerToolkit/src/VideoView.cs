/*
 * A view that only carries video details in public fields and has no behavior of its own.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class VideoView : View
    {
        public string videoId;
        public bool isStreaming;
        public string videoUrl;
        public string posterFilePath;
        public string title;
        public string shortDescription;
        public string longDescription;

    }
}
