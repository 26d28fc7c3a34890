using Android.Media;

namespace Jalnevel.InstallerToolkit.Android
{
    /// <summary>
    /// Each call creates a new MediaPlayer from the application context and starts it. The player
    /// is released once playback completes.
    /// </summary>
    public class AudioService_Android : IAudioService
    {
        public void playSuccessAudio()
        {
            play(Resource.Raw.fineAudio);
        }

        public void playFailureAudio()
        {
            play(Resource.Raw.tryAgainAudio);
        }

        public void playAutoOffAudio()
        {
            play(Resource.Raw.autoOffAudio);
        }

        private void play(int resId)
        {
            var player = MediaPlayer.Create(global::Android.App.Application.Context, resId);
            player.Completion += (sender, e) => player.Release();
            player.Start();
        }
    }
}
