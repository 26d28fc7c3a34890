/*
 * Builds a help page about AP mode in one scroll view: a title, three numbered steps, a help
 * video, an acknowledgement checkbox, and Wi-Fi and close buttons. The video details come from
 * VideoHelpDownload by id. On success they fill a VideoView that is handed to the inherited
 * videoView. On failure the page restores portrait-only orientation and the navigation bar and
 * pops itself when it first appears. Tablets get larger fonts, padding, step images and a wider
 * video, only Android shows the Wi-Fi settings button, and the checkbox stores the user's
 * acknowledgement in Configuration whenever it changes.
 */
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ApModeHelpPage : VideoViewPage
    {
        VideoView myVideo;

        public ApModeHelpPage()
        {
            myVideo = new VideoView();

            NavigationPage.SetHasNavigationBar(this, false);

            VideoRequestInfo requestInfo = VideoHelpDownload.VideoGetSpecificVideoById("envoy_ap_mode", false, false, false);
            // Only requestSuccessful is checked before the returned fields are copied into the
            // video view.
            if (requestInfo.requestSuccessful == true)
            {
                myVideo.videoId = requestInfo.id;
                myVideo.videoUrl = requestInfo.videoUrl;
                myVideo.posterFilePath = System.IO.Path.Combine(requestInfo.pathToPoster, requestInfo.posterFilename);
                myVideo.isStreaming = !requestInfo.isLocalVideo;
                myVideo.title = requestInfo.title;
                myVideo.shortDescription = requestInfo.shortDescription;
                myVideo.longDescription = requestInfo.longDescription;
                // StyleId joins the poster and video file names without extensions, so poster
                // "a.png" and URL ".../b.mp4" give "a-b".
                myVideo.StyleId = string.Concat(System.IO.Path.GetFileNameWithoutExtension(requestInfo.posterFilename), "-" , System.IO.Path.GetFileNameWithoutExtension(myVideo.videoUrl));

                // Tablets size the video from the screen width and phones from the screen height,
                // keeping the same ratio. A 1024-wide tablet screen gives 1004 by about 564.8, and
                // a 640-high phone screen gives 160 high by about 284.4 wide.
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    myVideo.WidthRequest = (double)(Configuration.Instance.screenWidth - 20);
                    myVideo.HeightRequest = myVideo.WidthRequest / (double)1.7777769565582275;
                }
                else
                {
                    myVideo.HeightRequest = (double)((float)Configuration.Instance.screenHeight * 0.25f);
                    myVideo.WidthRequest = myVideo.HeightRequest * (double)1.7777777910232544;
                }

                // Only a video that was found is added to the inherited videoView; the failure
                // branch never adds it.
                videoView.Add(myVideo);
            }
            else
            {
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                NavigationPage.SetHasNavigationBar(this, true);
                // The pop waits until this page first appears, so it removes this page and not
                // whatever page is on top while the constructor runs.
                System.EventHandler popOnAppearing = null;
                popOnAppearing = async (sender, e) =>
                {
                    Appearing -= popOnAppearing;
                    await Navigation.PopAsync();
                };
                Appearing += popOnAppearing;
            }


            Label modeTitle = new Label
            {
                Text = Localization.JalnevelLocalization.GetLocalizedString("ConfigAPModeTitle"),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // x is the spacing between step rows and padding is their horizontal inset. These
            // values, the fonts and the step images are phone defaults that the tablet branch
            // replaces.
            var x = 5;
            double buttonFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            double instructionsFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            int padding = 10;

            ImageSource one = ImageSource.FromFile("li_one.png");
            ImageSource two = ImageSource.FromFile("li_two.png");
            ImageSource three = ImageSource.FromFile("li_three.png");

            // On tablets the title becomes 60, the row spacing 15 and the inset 60. The step and
            // checkbox labels become Large, the video caption becomes Medium, and the step images
            // switch to their _lg files.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                modeTitle.FontSize = 60;
                x = 15;
                buttonFontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
                instructionsFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                padding = 60;

                one = ImageSource.FromFile("li_one_lg.png");
                two = ImageSource.FromFile("li_two_lg.png");
                three = ImageSource.FromFile("li_three_lg.png");
            }

            var checkBox = new CheckBoxView(true) { StyleId = "ackCheckbox" };
            // Each change is written straight to Configuration, so the acknowledgement is stored
            // without waiting for the page to close.
            checkBox.checkChanged += (sender, e) =>
            {
                Configuration.Instance.SetAcknowledgedAPModeHelp(checkBox.isChecked());
            };
            // Tapping the label toggles the checkbox, so the label text is a second way to change
            // it.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                checkBox.toggle();
            };
            //checkbox label
            var ackLabel = new Label
            {
                FontSize = buttonFontSize,
                Text = Localization.JalnevelLocalization.GetLocalizedString("CheckBoxText"),
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            ackLabel.GestureRecognizers.Add(tapGestureRecognizer);

            // The Wi-Fi button starts hidden and disabled. Only the Android check below turns it
            // on, and then it opens the system Wi-Fi settings.
            Button wifi_button = null;
            wifi_button = new Button
            {
                BackgroundColor = Color.Gray,
                TextColor = Color.White,
                BorderRadius = 0,
                Text = Localization.JalnevelLocalization.GetLocalizedString("WiFiSettings"),
                IsVisible = false,
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            wifi_button.Clicked += (sender, e) =>
            {
                DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
            };

            Button close_button = new Button
            {
                BackgroundColor = Color.FromHex(ColorCodes.BTN_PRIMARY2),
                TextColor = Color.White,
                BorderRadius = 0,
                Text = Localization.JalnevelLocalization.GetLocalizedString("Close"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            // Portrait-only orientation and the navigation bar are restored before the pop, the
            // same steps that closePage and the failed-video branch take.
            close_button.Clicked += async (sender, e) =>
            {
                DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
                NavigationPage.SetHasNavigationBar(this, true);

                await Navigation.PopAsync();
            };

            // Step two uses the iOS text by default. On Android it switches to the Android text
            // and the Wi-Fi button becomes usable, while any other platform keeps the iOS text and
            // the hidden button.
            var wifiText = Localization.JalnevelLocalization.GetLocalizedString("Step2iOS");
            if (Device.RuntimePlatform == "Android")
            {
                wifi_button.IsVisible = true;
                wifi_button.IsEnabled = true;
                wifiText = Localization.JalnevelLocalization.GetLocalizedString("Step2Android");
            }

            // Each step row pairs a top-aligned numbered image with its label; only the first row
            // sets its own inner spacing of 5.
            var stepsStackView = new StackLayout
            {
                Spacing = x,
                Padding = new Thickness(padding, 0),
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    new StackLayout{
                        Orientation=StackOrientation.Horizontal,
                        Spacing=5,
                        Children={
                            new Image{
                                Source=one,
                                VerticalOptions=LayoutOptions.Start,
                            },
                            new Label{
                                FontSize=buttonFontSize,
                                VerticalTextAlignment=TextAlignment.Start,
                                TextColor=Color.Black,
                                Text=Localization.JalnevelLocalization.GetLocalizedString("Step1")
                            },
                        },
                    },
                    new StackLayout{
                        Orientation=StackOrientation.Horizontal,
                        Children={
                            new Image{
                                Source=two,
                                VerticalOptions=LayoutOptions.Start,
                            },
                            new Label{
                                FontSize=buttonFontSize,
                                VerticalTextAlignment=TextAlignment.Start,
                                TextColor=Color.Black,
                                Text=wifiText,
                            },
                        },
                    },
                    new StackLayout{
                        Orientation=StackOrientation.Horizontal,
                        Children={
                             new Image{
                                Source=three,
                                VerticalOptions=LayoutOptions.Start,
                            },
                            new Label{
                                FontSize=buttonFontSize,
                                VerticalTextAlignment=TextAlignment.Start,
                                TextColor=Color.Black,
                                Text=Localization.JalnevelLocalization.GetLocalizedString("Step3"),
                            },
                        },
                    },
                },
            };

            // The white page body holds the title at the top, then the steps, the caption and
            // video, the checkbox row, and the Wi-Fi and close buttons side by side at the bottom.
            var stackLayout = new StackLayout
            {

                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Fill,
                Padding = new Thickness(10, 20, 10, 10),
                Spacing = 10,
                Children = {
                    modeTitle,
                    stepsStackView,
                    new StackLayout{
                        VerticalOptions=LayoutOptions.CenterAndExpand,
                        Children={
                            new Label{
                                // This caption uses instructionsFontSize, the smaller of the two
                                // sizes, while the step labels and the checkbox label use
                                // buttonFontSize.
                                FontSize=instructionsFontSize,
                                Text=Localization.JalnevelLocalization.GetLocalizedString("WatchVideo"),
                                TextColor=Color.Black,
                                HorizontalTextAlignment=TextAlignment.Center,
                                VerticalTextAlignment=TextAlignment.End,
                            },
                            new ContentView{
                                HorizontalOptions=LayoutOptions.Center,
                                Content=myVideo,
                            }
                        },
                    },
                    new StackLayout{
                        HorizontalOptions=LayoutOptions.Center,
                        VerticalOptions=LayoutOptions.End,
                        Orientation=StackOrientation.Horizontal,
                        Padding=new Thickness(0,5),
                        Children={
                            checkBox,
                            ackLabel
                        },
                    },
                    new StackLayout{
                        Orientation=StackOrientation.Horizontal,
                        VerticalOptions=LayoutOptions.End,
                        Children={
                            wifi_button,
                            close_button,
                        }
                    },
                },
            };



            // The scroll view lets the whole layout be reached when it is taller than the screen.
            var parent = new ScrollView
            {
                Content = stackLayout,
            };
            this.Content = parent;
        }

        /// <summary>
        /// Repeats the close button's steps: portrait-only orientation and the navigation bar are
        /// set before the page is popped.
        /// </summary>
        async void closePage(object sender, System.EventArgs e)
        {
            DependencyService.Get<IOrientationService>().allowOnlyPortraintOrientation();
            NavigationPage.SetHasNavigationBar(this, true);
            await Navigation.PopAsync();
        }
    }
}
