/*
 * Plays short sounds for success, failure and auto-off. Each method first calls
 * Util.Application_CheckMute and then makes a new AVAudioPlayer for a file path inside the app
 * bundle and starts it. The player exists only as a local variable of that call.
 */
using AVFoundation;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Constants;
using UIKit;
using Jalnevel.InstallerToolkit.iOS;

[assembly: Xamarin.Forms.Dependency(typeof(AudioService_iOS))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class AudioService_iOS : IAudioService
    {
        public AudioService_iOS()
        {
            
        }

        #region Implimentation of IAudioService interface    
        public void playSuccessAudio()
        {
            Util.Application_CheckMute();
            // Each method uses the same steps with a different file, so adding a sound means
            // repeating these three lines with another path.
            AVAudioPlayer player = AVAudioPlayer.FromUrl(Foundation.NSUrl.FromFilename("Jalnevel.InstallerToolkit.iOS/TriumpAVFile.m4a"));
            player.Play();
        }

        public void playFailureAudio()
        {
            Util.Application_CheckMute();
            AVAudioPlayer player = AVAudioPlayer.FromUrl(Foundation.NSUrl.FromFilename("Jalnevel.InstallerToolkit.iOS/ChimeTone.aif"));
            player.Play();
        }

        public void playAutoOffAudio()
        {
            Util.Application_CheckMute();
            AVAudioPlayer player = AVAudioPlayer.FromUrl(Foundation.NSUrl.FromFilename("Jalnevel.InstallerToolkit.iOS/Dring.mp3"));
            player.Play();
        }

        #endregion
    }
}
