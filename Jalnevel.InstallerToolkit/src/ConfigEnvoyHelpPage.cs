/*
 * Builds a modal help page that plays one video with its title and description, an acknowledgment
 * checkbox and a Continue button. When the video request succeeded, the constructor copies the
 * request fields onto a VideoView and sizes it to a 16:9 box, wider on tablets. When it did not,
 * it limits rotation to portrait and pops the modal. Ticking the checkbox, or tapping its label,
 * stores the acknowledgment in Configuration. Continue limits rotation to portrait and closes the
 * modal.
 */
using System;
using System.IO;
using Jalnevel.InstallerToolkit.Localization;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ConfigEnvoyHelpPage : VideoViewPage
    {
        private VideoView myVideo;

        public ConfigEnvoyHelpPage(VideoRequestInfo videoInfo)
        {
            myVideo = new VideoView();

            if (videoInfo.requestSuccessful)
            {
                myVideo.videoId = videoInfo.id;
                myVideo.videoUrl = videoInfo.videoUrl;
                myVideo.posterFilePath = System.IO.Path.Combine(videoInfo.pathToPoster, videoInfo.posterFilename);
                // A video that is not stored locally is played as a stream.
                myVideo.isStreaming = !videoInfo.isLocalVideo;
                myVideo.title = videoInfo.title;
                myVideo.shortDescription = videoInfo.shortDescription;
                myVideo.longDescription = videoInfo.longDescription;

                // The id joins the two file names without extensions, e.g. poster "intro.png" and
                // URL ".../clip.mp4" give "intro-clip".
                myVideo.StyleId = Path.GetFileNameWithoutExtension(videoInfo.posterFilename) + "-" + Path.GetFileNameWithoutExtension(myVideo.videoUrl);

                // Tablets fill the width minus 20 and derive a 16:9 height, e.g. width 800 gives
                // 780 by about 438.8. Phones take a quarter of the screen height and derive the
                // width, e.g. height 640 gives 160 by about 284.4.
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    myVideo.WidthRequest = Configuration.Instance.screenWidth - 20;
                    myVideo.HeightRequest = myVideo.WidthRequest / 1.7777769565582275;

                }
                else
                {
                    myVideo.HeightRequest = Configuration.Instance.screenHeight * 0.25f;
                    myVideo.WidthRequest = myVideo.HeightRequest * 1.7777777910232544;
                }

                videoView.Add(myVideo);
            }
            else
            {
                // Portrait-only rotation is applied before leaving, the same as the Continue
                // button does.
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                Navigation.PopModalAsync();
            }

            var titleLabel = new Label
            {
                Text = myVideo.title,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            double descriptionTextSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Tablets get a fixed 60-point title and a larger description size than phones.
                titleLabel.FontSize = 60;
                descriptionTextSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            }


            CheckBoxView checkBox = new CheckBoxView(true);
            checkBox.StyleId = "ackCheckbox";
            // Every change writes the current checked state to Configuration, so unticking clears
            // the stored acknowledgment.
            checkBox.checkChanged += (sender, e) =>
            {
                Configuration.Instance.SetAcknowledgedConfigEnvoyHelp(checkBox.isChecked());
            };

            var labelTapGestureRecognizer = new TapGestureRecognizer();
            // Tapping the label toggles the checkbox, which raises checkChanged and saves the
            // state the same way as a direct tap.
            labelTapGestureRecognizer.Tapped += (s, e) => {
                checkBox.toggle();
            };

            var checkBoxLabel = new Label()
            {
                FontSize = descriptionTextSize,
                Text = JalnevelLocalization.GetLocalizedString("CheckBoxText"),
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            checkBoxLabel.GestureRecognizers.Add(labelTapGestureRecognizer);

            Button continueButton = new Button()  
            {
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                TextColor = Color.White,
                BorderRadius = 0,
                VerticalOptions = LayoutOptions.End,
                Text = JalnevelLocalization.GetLocalizedString("Continue")
            };

            continueButton.Clicked += async (object sender, EventArgs e) =>
            {
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                // Portrait-only rotation is set before the pop so the page underneath reappears in
                // portrait.
                await Navigation.PopModalAsync();
            };

            var sl = new StackLayout() 
            { 
                BackgroundColor = Color.White, 
                Padding = new Thickness(10, 20, 10, 10), 
                Spacing = 10 
            };
            sl.Children.Add(titleLabel);
            sl.Children.Add(new Label{ Text = myVideo.longDescription, TextColor = Color.Black, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.End, FontSize = descriptionTextSize});
            // Wrapping the video in a centered ContentView keeps it at its requested size instead
            // of stretching to the layout width.
            sl.Children.Add(new ContentView() {HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.StartAndExpand, Content = myVideo});
            sl.Children.Add(new StackLayout() {HorizontalOptions = LayoutOptions.Center, Orientation=StackOrientation.Horizontal, VerticalOptions = LayoutOptions.End, Padding = new Thickness(0, 5), Children = { checkBox, checkBoxLabel}});
            sl.Children.Add(continueButton);


            // The ScrollView lets the whole column scroll when the video, text and controls are
            // taller than the screen.
            Content = new ScrollView 
            { 
                Content = sl
            };
        }           
    }
}
