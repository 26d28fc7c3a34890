/*
 * Builds a scrollable page from the videos returned by VideoHelpDownload.VideoLibraryVideos, with
 * one VideoView set up from each entry's request info. Each view is added to the videoView
 * collection. A second pass over that collection lays out each video with its title and any short
 * description. When the collection is empty, the page shows a localized message instead. The
 * finished layout becomes the page content inside a ScrollView.
 */
using System;
using System.IO;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class VideoLibraryPage : VideoViewPage
    {
        public VideoLibraryPage()
        {
            NavigationPage.SetHasNavigationBar(this, true);
            Title = JalnevelLocalization.GetLocalizedString("VideoLibrary");
            BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);

            foreach (VideoRequestInfo info in VideoHelpDownload.VideoLibraryVideos())
            {
                var video = new VideoView();
                video.videoId = info.id;
                video.WidthRequest = Configuration.Instance.screenWidth * 0.9f;
                // Keeps a 16:9 frame. At screenWidth 400 the width is 360 and the height is 360 /
                // 1.777..., or 202.5.
                video.HeightRequest = video.WidthRequest / (16f / 9f);
                video.posterFilePath = Path.Combine(info.pathToPoster, info.posterFilename);
                video.videoUrl = info.videoUrl;
                // Videos not stored on the device are marked for streaming from videoUrl.
                video.isStreaming = !info.isLocalVideo;
                video.title = info.title;
                video.shortDescription = info.shortDescription;
                video.longDescription = info.longDescription;
                // StyleId joins the bare poster and video file names. For example, poster
                // intro.png and a URL ending in intro.mp4 give intro-intro.
                video.StyleId = Path.GetFileNameWithoutExtension(info.posterFilename) + "-" + Path.GetFileNameWithoutExtension(info.videoUrl);
                videoView.Add(video);
            }

            var clickLabel = new Label { Text = "Link to Some more Videos", TextColor = Color.Blue, HorizontalTextAlignment = TextAlignment.Center };
            var tapGestureRec = new TapGestureRecognizer();
            tapGestureRec.Tapped += (sender, e) =>
            {
                Device.OpenUri(new Uri("http://videos.example/more"));
            };
            clickLabel.GestureRecognizers.Add(tapGestureRec);
            // Padding and spacing are each 5% of the screen width. Together with the 90% video
            // width, this fills the screen: 5 + 90 + 5 = 100.
            var displayLayout = new StackLayout { Padding = new Thickness(Configuration.Instance.screenWidth * 0.05f), Spacing = Configuration.Instance.screenWidth * 0.05f };
            if (videoView.Count > 0)
            {
                foreach (VideoView v in videoView)
                {
                    var videoStack = new StackLayout { Spacing = 10 };
                    videoStack.HorizontalOptions = LayoutOptions.Center;
                    var contentView = new ContentView();
                    contentView.HorizontalOptions = LayoutOptions.Center;
                    contentView.Content = v;
                    videoStack.Children.Add(contentView);
                    videoStack.Children.Add(new Label { Text = v.title, TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) });
                    // The short description is added only when present. The long description is
                    // stored on the view but is not laid out on this page.
                    if (!string.IsNullOrEmpty(v.shortDescription))
                    {
                        videoStack.Children.Add(new Label { Text = v.shortDescription, TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) });
                    }
                    displayLayout.Children.Add(videoStack);
                }
            }
            else
            {
                // This empty message is shown only when the loop above added no videos, and it
                // takes the place of the list.
                var emptyLabel = new Label { Text = JalnevelLocalization.GetLocalizedString("VideoLibraryEmpty"), TextColor = Color.White, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                displayLayout.Children.Add(emptyLabel);
            }
     

            Content = new ScrollView() { Content = displayLayout};
        }
    }
}
