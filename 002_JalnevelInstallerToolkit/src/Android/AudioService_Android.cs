using Android.Media;

namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Each call creates a new MediaPlayer from the application context and starts it. The player
    /// is not released here.
    /// </summary>
    public class AudioService_Android : IAudioService
    {
        public void playSuccessAudio()
        {
            MediaPlayer.Create(global::Android.App.Application.Context, Resource.Raw.fineAudio).Start();
        }

        public void playFailureAudio()
        {
            MediaPlayer.Create(global::Android.App.Application.Context, Resource.Raw.tryAgainAudio).Start();
        }

        public void playAutoOffAudio()
        {
            MediaPlayer.Create(global::Android.App.Application.Context, Resource.Raw.autoOffAudio).Start();
        }
    }
}
