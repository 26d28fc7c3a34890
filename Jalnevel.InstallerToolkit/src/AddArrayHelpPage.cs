/*
 * Shows a help page built around a single help video, looked up by id. When the lookup succeeds,
 * the constructor builds a VideoView sized for phone or tablet and adds it to the inherited
 * videoView collection. When it fails, it restores portrait orientation and the navigation bar and
 * pops the page. Either way, it then stacks a header, a description, the video area and a close
 * button inside a ScrollView. Closing goes through the same orientation, navigation bar and pop
 * steps as the failure path.
 */
using System;
using System.IO;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class AddArrayHelpPage : VideoViewPage
    {
        public AddArrayHelpPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            VideoRequestInfo videoQuery = VideoHelpDownload.VideoGetSpecificVideoById("assigning_microinverters", false, false, false, null);

            // Only a successful lookup supplies the poster path, URL and text used below.
            if (videoQuery.requestSuccessful)
            {
                //load the video
                VideoView videoView1 = new VideoView
                {
                    videoId = videoQuery.id,
                    videoUrl = videoQuery.videoUrl,
                    posterFilePath = Path.Combine(videoQuery.pathToPoster, videoQuery.posterFilename),
                    isStreaming = !videoQuery.isLocalVideo,
                    title = videoQuery.title,
                    shortDescription = videoQuery.shortDescription,
                    longDescription = videoQuery.longDescription
                };
                // Joins the poster name and the video URL's last segment, each without extension:
                // a poster of a.png and a URL ending b.mp4 give "a-b".
                videoView1.StyleId = Path.GetFileNameWithoutExtension(videoQuery.posterFilename) + "-" + Path.GetFileNameWithoutExtension(videoView1.videoUrl);
                // Both branches keep width to height near 1.78 (16:9). A tablet with screenWidth
                // 800 gets width 780 and height about 438.8. A phone with screenHeight 640 gets
                // height 160 and width about 284.4.
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    videoView1.WidthRequest = Configuration.Instance.screenWidth - 20;
                    videoView1.HeightRequest = (videoView1.WidthRequest) / 1.777777f;
                }
                else
                {
                    videoView1.HeightRequest = Configuration.Instance.screenHeight * 0.25f;
                    videoView1.WidthRequest = videoView1.HeightRequest * 1.7777778f;
                }
                videoView.Add(videoView1);
            }
            else
            {
                // Puts back the portrait lock and the navigation bar that this page turns off,
                // before leaving.
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                NavigationPage.SetHasNavigationBar(this, true);
                // The pop is not awaited, so the constructor goes on to build the rest of the
                // layout.
                Navigation.PopAsync();
            }

            var headerTitle = new Label
            {
                Text = Localization.JalnevelLocalization.GetLocalizedString("AddArrayHelpPageTitle"),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            // Top padding is a tenth of the screen height, so 64 on a 640-high screen.
            var viewHeadertitlecontent = new ContentView
            {
                Padding = new Thickness(0, Configuration.Instance.screenHeight*0.1f, 0, 10),
                Content = headerTitle
            };

            // The description uses the Small size on phones and Medium on tablets; tablets also
            // get a fixed header size of 60.
            var maximumHeaderTextSizEnforced = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            if(Device.Idiom == TargetIdiom.Tablet)
            {
                headerTitle.FontSize = 60;
                maximumHeaderTextSizEnforced= Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            }
            var viewheaderTextcontent = new Label
            {
                FontSize = maximumHeaderTextSizEnforced,
                Text = Localization.JalnevelLocalization.GetLocalizedString("AddArrayHelpPageDescription"),
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var videoArea = new ContentView
            {
                HorizontalOptions = LayoutOptions.Center,
            };

            // Each pass replaces the area's content, so only the last view in the collection stays
            // on screen.
            foreach (var videoViewArray in videoView)
            {
                videoArea.Content = videoViewArray;
            }

            var closeButton = new Button
            {
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                TextColor = Color.White,
                BorderRadius = 0,
                Text = Localization.JalnevelLocalization.GetLocalizedString("Close"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            // Restores portrait orientation and the navigation bar before popping, as the failure
            // path does.
            closeButton.Clicked += async (object sender, EventArgs e) =>
            {
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                NavigationPage.SetHasNavigationBar(this, true);
                await Navigation.PopAsync();
            };

            var contentHolder = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                Padding = new Thickness(20,20,20,10),
                Spacing = 15,
                Children = {
                    viewHeadertitlecontent,
                    viewheaderTextcontent,
                    videoArea,
                }
            };

            var contentHolder2 = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Fill,
                Padding = new Thickness(10,20,10,10),
                Spacing = 0,
                Children = {
                    contentHolder,
                    closeButton
                }
            };
            // The ScrollView keeps the close button reachable when the content is taller than the
            // screen.
            Content =new ScrollView
            {
                Content = contentHolder2
            };
        }
        /// <summary>
        /// Runs the same steps as the close button's handler.
        /// </summary>
        async void crl(object sender, EventArgs e)
        {
            DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
            NavigationPage.SetHasNavigationBar(this, true);
            await Navigation.PopAsync();
        }
    }
}
