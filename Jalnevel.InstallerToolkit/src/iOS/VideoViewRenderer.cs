using System;
using AVFoundation;
using AVKit;
using Foundation;
using MediaPlayer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using UIKit;
using ObjCRuntime;
using AudioToolbox;

namespace Jalnevel.InstallerToolkit.iOS
{
    /// <summary>
    /// Shows a thumbnail that starts the video when tapped, and keeps the screen awake while it
    /// plays.
    /// </summary>
    public class VideoViewRenderer : ViewRenderer<VideoView, UIView>
    {

        VideoView videoView;
        UIView myView;
        UIImageView imageView;
        MPMoviePlayerController controller;
        bool playing = false;

        protected override void OnElementChanged(ElementChangedEventArgs<VideoView> e)
        {
            base.OnElementChanged(e);

            // If we don't have all the required info, do nothing.
            if (e.NewElement == null || e.OldElement != null) return;

            // Save the views to work with them.
            videoView = (VideoView)e.NewElement;

            // Creates the views. Called just once at the beginning.
            this.createVideoView();

            // Sets the initial video source.
            if (videoView.Source != null)
            {
                playVideo();
            }
        }

        private void createVideoView()
        {
            controller = new MPMoviePlayerController();
            controller.AllowsAirPlay = false;
            controller.ScalingMode = MPMovieScalingMode.AspectFit;
            controller.View.Frame = Bounds;

            // On exit of the full screen player, the phone may sleep again.
            MPMoviePlayerController.Notifications.ObserveDidExitFullscreen(fullScreenExitHandler);

            // Creation of the thumbnail imageView.
            var image = UIImage.FromBundle(videoView.Thumbnail);
            imageView = new UIImageView(image);
            imageView.ContentMode = UIViewContentMode.ScaleAspectFit;
            imageView.Frame = Bounds;

            // addition of an image tap-gesture.
            imageView.AddGestureRecognizer(new UITapGestureRecognizer(() => handler(imageView, EventArgs.Empty))
            {
                NumberOfTapsRequired = 1,
                NumberOfTouchesRequired = 1
            });
            imageView.UserInteractionEnabled = true;

            myView = new UIView(Bounds);
            myView.AddSubview(imageView);

            // Scale bigger when on top of phone.
            myView.Frame = new CoreGraphics.CGRect(myView.Frame.X, myView.Frame.Y, UIScreen.MainScreen.Bounds.Width, myView.Frame.Height);

            SetNativeControl(myView);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // On Source text change source actions.
            if (e.PropertyName == VideoView.SourceProperty.PropertyName)
            {
                // If we have a source we can play a video.
                if (videoView.Source != null)
                {
                    // Disable globalsleep while playing videos.
                    UIApplication.SharedApplication.IdleTimerDisabled = true;
                    // The thumbnail is put back over the player when the source changes.
                    myView.AddSubview(imageView);
                    this.playVideo();
                }
            }
        }

        public void fullScreenExitHandler(object sender, EventArgs e)
        {
            // Enable globalsleep again after playing videos.
            UIApplication.SharedApplication.IdleTimerDisabled = false;
        }

        public void handler(object sender, EventArgs e)
        {
            // Disable globalsleep while playing videos.
            UIApplication.SharedApplication.IdleTimerDisabled = true;

            imageView.RemoveFromSuperview();
            this.playVideo();
        }

        /// <summary>
        /// The playing flag is set while a call is in progress, so overlapping calls return at once.
        /// </summary>
        private async void playVideo()
        {
            // Avoid double video playing during backtrack.
            if (playing == true) return;
            controller.View.RemoveFromSuperview();
            
            // Start playing.
            playing = true;

            // Forces the device into landscape before the video loads.
            UIDevice.CurrentDevice.SetValueForKey(new NSNumber((int)UIInterfaceOrientation.LandscapeRight), new NSString("orientation"));

            // Attempt to retrieve the file path with tokens (if offline, it returns the cached one).
            EnlightenStatus attemptFetchMaterialResp = await (App.Current as App).provideAuthedMediaUrl(Constants.installationBaseUrl + videoView.Source, videoView.Thumbnail);

            // If we failed to retrieve the file path, then an error message is shown on screen.
            if (!attemptFetchMaterialResp.Success())
            {
                (App.Current as App).openPopup(attemptFetchMaterialResp.errMsg);
                // On failure the popup is shown and playing is cleared, so a later playback can be
                // tried.
                playing = false;
                return;
            }

            // Initialization and play of the video with access to context.
            var url = NSUrl.FromFilename(attemptFetchMaterialResp.mediaUrl);
            controller.ContentUrl = url;

            controller.View.Frame = this.myView.Frame;

            myView.AddSubview(controller.View);
            controller.View.Center = myView.Center;

            controller.Play();
            playing = false;
        }
    }
}
