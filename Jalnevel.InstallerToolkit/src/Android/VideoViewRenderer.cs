/*
 * Shows a video's poster image and, on tap, opens a full-screen activity that plays the video from
 * its URL. Local videos always play; streaming ones play only when the availability check reports
 * Available. Before launching the player, it unlocks all orientations and records the video name
 * and a play event in analytics. Leaving the player with Back restores portrait only.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    public class VideoViewRenderer : ViewRenderer<VideoView, ImageView>
    {
        private ImageView imageView;

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<VideoView> e)
        {
            base.OnElementChanged(e);

            if (Element == null)
            {
                return;
            }

            var view = Element;            

            imageView = new ImageView(this.Context);
            imageView.SetImageURI(global::Android.Net.Uri.Parse(view.posterFilePath));

            imageView.Click += async delegate (object sender, EventArgs theEvent)
            {
                System.Console.WriteLine("Click");
                bool allowedToShowVideo = false;
                // Local files need no network check. Streaming videos await the availability check
                // on every tap of the poster.
                if (!view.isStreaming)
                {
                    allowedToShowVideo = true;
                }
                else if (await Utility.CheckAWSAvailable(true, EnlightenStatusType.StreamingVideo) == EnlightenStatus.Available)
                {
                    allowedToShowVideo = true;
                }

                if (allowedToShowVideo)
                {
                    DependencyService.Get<IOrientationService>().allowAllOrientation();

                    // Video_Name is a user-scope dimension, so it is attached to this event and to
                    // every later hit until changed.
                    DependencyService.Get<IAnalyticsService>().setVideoName(view.videoId);
                    string type = view.isStreaming ? "Streaming" : "Local";
                    DependencyService.Get<IAnalyticsService>().setEvent("Video_View", "Pressed_Play", type);
                    var intent = new global::Android.Content.Intent(this.Context, typeof(VideoActivity));
                    // The URL travels as an intent extra, which VideoActivity.OnCreate reads under
                    // the same key.
                    intent.PutExtra("fileURIString", view.videoUrl);
                    this.Context.StartActivity(intent);
                }
            };

            SetNativeControl(imageView);
        }
        /// <summary>
        /// Declaring orientation and screen size changes keeps the activity from being recreated on
        /// rotation, so playback continues while the device turns.
        /// </summary>
        [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
        public class VideoActivity : Activity
        {
            private global::Android.Widget.VideoView videoView;

            protected override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // The window feature has to be requested before SetContentView.
                RequestWindowFeature(WindowFeatures.NoTitle);
                Window.SetFlags(global::Android.Views.WindowManagerFlags.Fullscreen, global::Android.Views.WindowManagerFlags.Fullscreen);

                SetContentView(Resource.Layout.Video);

                if (videoView == null)
                  {
                    videoView = FindViewById<global::Android.Widget.VideoView>(Resource.Id.df_video);

                    // Tell it we'll be using a MediaController and the Video URI.
                    var fileURIString = Intent.GetStringExtra("fileURIString");
                    // Without the extra, the view and controller are still set up but nothing
                    // starts playing.
                    if (fileURIString != null)
                    {
                        videoView.SetVideoURI(global::Android.Net.Uri.Parse(fileURIString));
                        videoView.Start();
                    }
                    MediaController mediaController = new MediaController(this);
                    mediaController.SetMediaPlayer(videoView);
                    videoView.SetMediaController(mediaController);

                    videoView.RequestFocus();
                }
            }

            public override void OnBackPressed()
            {
                base.OnBackPressed();
                // Returns the app to portrait only, undoing the allowAllOrientation call made when
                // the poster was tapped.
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                videoView.StopPlayback();
                Finish();
            }
        }
    }
}
