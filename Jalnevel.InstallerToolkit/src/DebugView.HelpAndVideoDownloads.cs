/*
 * Builds two collapsible debug panels for DebugView, one for downloaded Envoy help files and one
 * for downloaded videos, and returns each as a StackLayout for the page to place. At first each
 * panel shows only a toggle button. Pressing it reveals a hidden inner layout with buttons that
 * list or delete the downloaded files, a row that runs a one-off lookup from typed input, and an
 * entry bound to a settings property. The help panel calls EnvoyHelpDownload, the video panel
 * calls VideoHelpDownload, and results are reported through DisplayAlert dialogs and DebugWrite
 * logging. The two methods share no state, and every control and handler is created fresh on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit
{
    public partial class DebugView : BaseContentPage
    {
        /// <summary>
        /// Builds the help-file debug panel. Controls are created first and handlers capture them
        /// as local variables. The tree is assembled only at the end, so each handler acts on the
        /// same instance that ends up on screen.
        /// </summary>
        private StackLayout GetEnvoyHelpDownloadDebuggingLayout()
        {
            // Outer container that always stays visible. It holds the toggle button followed by
            // the collapsible section.
            var envoyHelpDownloadDebugSectionLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
            };

            // Starts hidden so the panel opens collapsed. Only the toggle button's handler changes
            // its visibility.
            var envoyHelpTestingSectionLayout = new StackLayout
            {
                IsVisible = false
            };

            var envoyHelpTestingSectionButton = new Button
            {
                Text = "Show Envoy Help Section",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyHelpTestingSectionButton",
            };

            envoyHelpTestingSectionButton.Clicked += (sender, e) =>
            {
                // Visibility is flipped first and the button is relabelled from the new state.
                // This way the text always names what the next press will do: hidden becomes shown
                // and reads "Hide…", shown becomes hidden and reads "Show…".
                envoyHelpTestingSectionLayout.IsVisible = !envoyHelpTestingSectionLayout.IsVisible;
                if (envoyHelpTestingSectionLayout.IsVisible)
                {
                    envoyHelpTestingSectionButton.Text = "Hide Envoy Help Section";
                }
                else
                {
                    envoyHelpTestingSectionButton.Text = "Show Envoy Help Section";
                }
            };

            // delete Envoy Help Files button
            var envoyDeleteHelpFilesButton = new Button
            {
                Text = "Delete Help Files",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyDeleteHelpFilesButton",
            };

            envoyDeleteHelpFilesButton.Clicked += async (sender, e) =>
            {
                // DisplayAlert with accept and cancel texts returns true only when the user picks
                // "Yes". Choosing "No" leaves the files untouched.
                var response = await DisplayAlert("Delete Help Files", "\nDo you really want to delete all the help files?", "Yes", "No");

                if (response)
                {
                    // Called without await through the singleton. Nothing in this handler
                    // refreshes a listing afterwards, so the directory contents must be requested
                    // again to see the effect.
                    EnvoyHelpDownload.Instance.DeleteAllHelpFiles();
                }
            };

            // show all Envoy help file names button
            var envoyShowHelpFilesButton = new Button
            {
                Text = "Show Help Directory Contents",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyShowHelpFilesButton",
            };

            envoyShowHelpFilesButton.Clicked += async (sender, e) =>
            {
                List<string> contents = EnvoyHelpDownload.Instance.GetAllHelpDirectoryContents();

                string msg = "";

                // A null list and an empty list are handled alike, so the alert never opens with a
                // blank body.
                if((contents == null) || (contents.Count == 0))
                {
                    msg = "No files found.";
                }
                else
                {
                    // Each entry is followed by a newline, so a list of "x" and "y" becomes
                    // "x\ny\n", with one trailing newline.
                    foreach (var item in contents)
                    {
                        msg += item + "\n";
                    }
                }

                await DisplayAlert("Help files:", msg, "Ok");
            };

            // Row pairing a label with an entry for the server manifest filename. It has no
            // button, so its text only reaches anything through the binding below.
            var envoyServerManifestFilenameLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };

            var envoyServerFilenameLabel = new Label
            {
                Text = "Server Manifest Filename",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 110,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            envoyServerManifestFilenameLayout.Children.Add(envoyServerFilenameLabel);

            var envoyServerManifestFilenameEntry = new CustomEntry
            {
                Text = string.Empty,
                TextKey = "EditSystemEmail",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "envoyServerManifestFilenameEntry",
            };

            // The path is resolved against the entry's inherited BindingContext. Entry.Text binds
            // two-way by default, so the text mirrors and writes back an
            // EnvoyServerManifestFilename property on that context if one exists.
            envoyServerManifestFilenameEntry.SetBinding(Entry.TextProperty, "EnvoyServerManifestFilename");
            envoyServerManifestFilenameLayout.Children.Add(envoyServerManifestFilenameEntry);

            // Add a test for a Help files
            var envoyVersionLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };

            // The label hints at the expected version format, but nothing here checks it. The
            // typed text is passed unchanged to the lookup.
            var envoyVersionLabel = new Label
            {
                Text = "Help Test (n.n or n.n.n)",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 130,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            envoyVersionLayout.Children.Add(envoyVersionLabel);

            var envoyReleaseVersionEntry = new CustomEntry
            {
                Text = string.Empty,
                TextKey = "EditSystemEmail",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 80,
                MinimumHeightRequest = 40,
                StyleId = "envoyReleaseTestEntry",
            };

            // Bound to EnvoyHelpTestVersion on the inherited BindingContext. The Go handler reads
            // the entry's Text directly rather than the bound property.
            envoyReleaseVersionEntry.SetBinding(Entry.TextProperty, "EnvoyHelpTestVersion");
            envoyVersionLayout.Children.Add(envoyReleaseVersionEntry);

            // GO button to check release for help file version
            var envoyReleaseTestGoButton = new Button
            {
                Text = "Go",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 30,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyReleaseTestGoButton",
            };

            // Runs one help lookup for the typed release and reports every output value in a
            // single alert.
            envoyReleaseTestGoButton.Clicked += async (sender, e) =>
            {
                // Read at click time, so whatever the entry currently holds is used, including an
                // empty string.
                string envoyRelease = envoyReleaseVersionEntry.Text;
                string pathToHelp;
                string url;
                List<EnvoyContextualHelp> listOfAllDefinitions;

                // Called on the type rather than through Instance. It returns a status and fills
                // the help path, the default URL and the list of definitions through out
                // parameters.
                var status = EnvoyHelpDownload.GetHelpForEnvoyRelease(envoyRelease, out pathToHelp, out url, out listOfAllDefinitions);

                // Substitutes a visible placeholder so both the alert and the log line read "path
                // = None" or "… None" instead of showing an empty gap.
                if (pathToHelp == null)
                {
                    pathToHelp = "None";
                }

                // String concatenation turns a null url into an empty string, so the message keeps
                // its shape. For example, release "1.2" with no path yields lines "Release = 1.2",
                // "status = …", "path = None" and "default URL = " with nothing after it.
                string msg = "Release = " + envoyRelease + "\nstatus = " + status.ToString() + "\npath = " + pathToHelp + "\ndefault URL = " + url;

                // Each definition appends an id line and a url line, each prefixed with a space,
                // plus a trailing newline that separates it from the next entry.
                if (listOfAllDefinitions.Count > 0)
                {
                    foreach (var help in listOfAllDefinitions)
                    {
                        msg += "\n help(id) = " + help.id + "\n help(url) = " + help.url + "\n";
                    }
                }

                // Awaited before logging, so the log line is written only after the user dismisses
                // the alert.
                await DisplayAlert("Results", msg, "Ok");

                // Logs the status as its integer cast, while the alert above shows its ToString
                // text, so the two outputs present the same status differently.
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "> " + envoyRelease + " status = " + ((int)status).ToString() +
                                      " " + pathToHelp);
            };
            envoyVersionLayout.Children.Add(envoyReleaseTestGoButton);

            // final layout assemble
            envoyHelpTestingSectionLayout.Children.Add(envoyShowHelpFilesButton);
            // Children order sets display order from top to bottom: directory listing, delete, the
            // release test row, then the manifest filename row.
            envoyHelpTestingSectionLayout.Children.Add(envoyDeleteHelpFilesButton);
            envoyHelpTestingSectionLayout.Children.Add(envoyVersionLayout);
            envoyHelpTestingSectionLayout.Children.Add(envoyServerManifestFilenameLayout);

            // The toggle is added above the collapsible section, so it stays in place while the
            // section appears and disappears beneath it.
            envoyHelpDownloadDebugSectionLayout.Children.Add(envoyHelpTestingSectionButton);
            envoyHelpDownloadDebugSectionLayout.Children.Add(envoyHelpTestingSectionLayout);

            return envoyHelpDownloadDebugSectionLayout;
        }

        /// <summary>
        /// Builds the video debug panel. It uses the same toggle and layout pattern as the help
        /// panel but is wired to VideoHelpDownload.
        /// </summary>
        private StackLayout GetVideoDownloadDebuggingLayout()
        {
            var downloadableVideoDebugSectionLayout = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
            };

            // Starts hidden so the video panel also opens collapsed until its toggle is pressed.
            var downloadableVideoSectionLayout = new StackLayout
            {
                IsVisible = false
            };

            var downloadableVideoSectionButton = new Button
            {
                Text = "Show Video Download Section",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "showOAuth2TestingSectionButton",
            };

            downloadableVideoSectionButton.Clicked += (sender, e) =>
            {
                // Same flip-then-relabel order as the help toggle, so the label always describes
                // the next action.
                downloadableVideoSectionLayout.IsVisible = !downloadableVideoSectionLayout.IsVisible;
                if (downloadableVideoSectionLayout.IsVisible)
                {
                    downloadableVideoSectionButton.Text = "Hide Video Download Section";
                }
                else
                {
                    downloadableVideoSectionButton.Text = "Show Video Download Section";
                }
            };

            // delete Video Files button
            var deleteVideoHelpFilesButton = new Button
            {
                Text = "Delete Video Files",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "eleteVideoHelpFilesButton",
            };

            deleteVideoHelpFilesButton.Clicked += async (sender, e) =>
            {
                // Deletion proceeds only when the dialog returns true, which happens when the user
                // picks "Yes".
                var response = await DisplayAlert("Delete Video Files", "\nDo you really want to delete all of the video files?", "Yes", "No");

                if (response)
                {
                    // Called without await through the singleton. Use the listing button again to
                    // see the result.
                    VideoHelpDownload.Instance.DeleteAllVideoFiles();
                }
            };

            // show all Video Files names button
            var showVideoHelpFilesButton = new Button
            {
                Text = "Show Video Directory Contents",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "showVideoHelpFilesButton",
            };

            showVideoHelpFilesButton.Clicked += async (sender, e) =>
            {
                 List<string> contents = VideoHelpDownload.Instance.GetAllVideoDirectoryContents();

                 string msg = "";

                 // Null and empty lists both produce the fixed "No files found." message.
                 if ((contents == null) || (contents.Count == 0))
                 {
                     msg = "No files found.";
                 }
                 else
                 {
                     // Each file name is followed by a newline, building one multi-line alert
                     // body.
                     foreach (var item in contents)
                     {
                         msg += item + "\n";
                     }
                 }

                 // Unlike the help listing, the video listing is also written to the debug log
                 // before the alert. This includes the "No files found." text.
                 DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, msg);
                 await DisplayAlert("Video files:", msg, "Ok");
            };

            // Row pairing a label with the subdirectory entry. Like the manifest row, it has no
            // button and acts only through its binding.
            var awsSubdirNameLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };

            var awsSubdirNameLabel = new Label
            {
                Text = "Private AWS subdir",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 110,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            awsSubdirNameLayout.Children.Add(awsSubdirNameLabel);

            var videoAwsServerSubdirNameEntry = new CustomEntry
            {
                Text = string.Empty,
                TextKey = "EditSystemEmail",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "videoAwsServerSubdirNameEntry",
            };

            // Binds Entry.Text two-way to VideoAwsSubdirName on the inherited BindingContext, if
            // that property exists there.
            videoAwsServerSubdirNameEntry.SetBinding(Entry.TextProperty, "VideoAwsSubdirName");
            awsSubdirNameLayout.Children.Add(videoAwsServerSubdirNameEntry);

            // Add a test for a video
            var videoIdLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };

            var videoTestIdLabel = new Label
            {
                Text = "Video Test ID",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 130,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            videoIdLayout.Children.Add(videoTestIdLabel);

            var videoTestIdEntry = new CustomEntry
            {
                Text = string.Empty,
                TextKey = "EditSystemEmail",
                Keyboard = Keyboard.Create(KeyboardFlags.None),
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 80,
                MinimumHeightRequest = 40,
                StyleId = "videoTestIdEntry",
            };

            // Bound to VideoTestId, but the Go handler reads the entry's Text directly when
            // clicked.
            videoTestIdEntry.SetBinding(Entry.TextProperty, "VideoTestId");
            videoIdLayout.Children.Add(videoTestIdEntry);

            // GO button to check requested video
            var videoTestIdGoButton = new Button
            {
                Text = "Go",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 30,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "videoTestIdGoButton",
            };

            videoTestIdGoButton.Clicked += async (sender, e) =>
            {
                // Passes the entry text as the id, together with three false flags and a null
                // final argument. Only requestSuccessful and videoUrl of the returned object are
                // used.
                VideoRequestInfo vri = VideoHelpDownload.VideoGetSpecificVideoById(videoTestIdEntry.Text, false, false, false, null);
                string msg;

                // On failure only a fixed message is shown, with no detail about why the request
                // was unsuccessful.
                if (vri.requestSuccessful)
                {
                    msg = "url = " + vri.videoUrl;
                }
                else
                {
                    msg = "No video found for request";
                }

                await DisplayAlert("Results", msg, "Ok");
            };
            // Appended after the label and entry so the Go button sits at the end of the row.
            videoIdLayout.Children.Add(videoTestIdGoButton);

            // final layout assemble
            downloadableVideoSectionLayout.Children.Add(showVideoHelpFilesButton);
            // Same display order as the help panel: listing, delete, the video test row, then the
            // subdirectory row.
            downloadableVideoSectionLayout.Children.Add(deleteVideoHelpFilesButton);
            downloadableVideoSectionLayout.Children.Add(videoIdLayout);
            downloadableVideoSectionLayout.Children.Add(awsSubdirNameLayout);

            // The toggle is added first so it stays above the collapsible video section.
            downloadableVideoDebugSectionLayout.Children.Add(downloadableVideoSectionButton);
            downloadableVideoDebugSectionLayout.Children.Add(downloadableVideoSectionLayout);

            // The caller is responsible for placing this layout on the page. The method itself
            // adds it nowhere.
            return downloadableVideoDebugSectionLayout;
        }
    }
}
