/*
 * Builds two debug-page sections as Xamarin.Forms layouts, each returned by its own method for the
 * rest of the partial DebugView class to place. The first section lists and deletes grid profile
 * files through the EnvoyProfileDownload singleton. The second is a collapsible OAuth2 panel whose
 * controls read and overwrite the login name, password, tokens and token expiry held by the
 * Configuration singleton. Handlers are attached while the views are built, and every later action
 * happens in those handlers. Nothing is cached on the page, so each click reads the current stored
 * values.
 */
#region

using System;
using System.Collections.Generic;
using Xamarin.Forms;

#endregion

namespace Jalnevel.InstallerToolkit {
    public partial class DebugView : BaseContentPage {

        #region Envoy Profile Download
        /// <summary>
        /// Returns a vertical stack holding the title, then the show button, then the delete
        /// button. The delete button is created first, but the order of the Children.Add calls sets
        /// the on-screen order, so the show button appears above it.
        /// </summary>
        private StackLayout GetEnvoyProfileDownloadDebuggingLayout() {
            // A row to contain the buttons
            StackLayout envoyProfileRowLayout = new StackLayout {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            // Title label
            Label envoyProfileTitle = new Label {
                Text = "Envoy Grid Profile Download Section",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                StyleId = "envoyProfileDownloadTitleLabel"
            };

            // Button to delete info of available profiles
            Button envoyDeleteProfileFilesButton = new Button {
                Text = "Delete All Grid Profile Info",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyDeleteProfileFilesButton"
            };

            // The two-button DisplayAlert overload resolves to true only when "Yes" is tapped.
            // Dismissing or choosing "No" leaves the profile data untouched.
            envoyDeleteProfileFilesButton.Clicked += async (sender, e) => {
                var confirmation = await DisplayAlert("Delete All Grid Profile Info", "\nDo you really want to delete all the grid profile files & info?", "Yes", "No");

                if(confirmation) {
                    // No alert follows the deletion, so pressing the show button again is the only
                    // way to see the result here.
                    EnvoyProfileDownload.Instance.RemoveAllProfileInfo();
                }
            };

            // Button to show files available in each profile directory
            Button envoyShowProfileFilesButton = new Button {
                Text = "Show Grid Profile Directory Info",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "envoyShowProfileFilesButton"
            };

            envoyShowProfileFilesButton.Clicked += async (sender, e) =>  {
                // A null list and an empty list are handled the same way: both produce the "No
                // files found." line instead of a listing.
                List<string> profilesFilenames = EnvoyProfileDownload.Instance.GetAllProfileDirectoryContents();
                string filesConcatenated = "";

                if (profilesFilenames == null || profilesFilenames.Count == 0) {
                    filesConcatenated = "No files found.\n";
                } else {
                    // Each name is placed on its own line. For example, the entries "a" and "b"
                    // become "a\nb\n".
                    foreach (string profileFilename in profilesFilenames) {
                        filesConcatenated += profileFilename + "\n";
                    }
                }

                // The current profile path is appended after the listing even when no files were
                // found. The alert can then read "No files found." followed by that path on the
                // next line.
                string envoyProfileFilepath = EnvoyProfileDownload.Instance.GetCurrentProfileFilepath();

                // The path is skipped only when it is null or empty, so the alert body never ends
                // with a blank extra line from this step.
                if(!string.IsNullOrEmpty(envoyProfileFilepath)) {
                    filesConcatenated += envoyProfileFilepath + "\n";
                }

                await DisplayAlert("Profile Info:", filesConcatenated, "Ok");
            };

            envoyProfileRowLayout.Children.Add(envoyProfileTitle);
            envoyProfileRowLayout.Children.Add(envoyShowProfileFilesButton);
            envoyProfileRowLayout.Children.Add(envoyDeleteProfileFilesButton);

            return envoyProfileRowLayout;
        }
        #endregion

        #region OAuth2 & Fast Expiry Token Auth
        /// <summary>
        /// Returns a parent stack holding a toggle button followed by the OAuth2 section. The
        /// section is created with IsVisible false, so all of its controls stay hidden until the
        /// toggle is first pressed.
        /// </summary>
        private StackLayout GetAuthTestingDebuggingLayout() {
            // Overall parent layout
            StackLayout authTestingDebuggingParent = new StackLayout {
                Padding = 10,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            // OAuth2 Testing section content
            StackLayout oauth2TestingSectionLayout = new StackLayout { IsVisible = false };

            // This button will show the OAuth2 testing section
            Button showOAuth2TestingSectionButton = new Button {
                Text = "Show OAuth2 Testing Section",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "showOAuth2TestingSectionButton"
            };

            showOAuth2TestingSectionButton.Clicked += (sender, e) => {
                // Visibility is flipped first, and the button caption is then chosen from the new
                // state. This keeps the caption describing what the next press will do.
                oauth2TestingSectionLayout.IsVisible = !oauth2TestingSectionLayout.IsVisible;

                if(oauth2TestingSectionLayout.IsVisible) {
                    showOAuth2TestingSectionButton.Text = "Hide OAuth2 Testing Section";
                } else {
                    showOAuth2TestingSectionButton.Text = "Show OAuth2 Testing Section";
                }
            };

            // Use Fast Expiry Client for QA2 toggle
            StackLayout useFastExpiryClientOnQA2Layout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };

            // The fixed width of 150 keeps the label from taking the whole row, which leaves room
            // for the switch placed at the end of the horizontal layout.
            Label useFastExpiryClientOnQA2ToggleLabel = new Label {
                Text = "Use Fast Expiry Client on QA2",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White,
                WidthRequest = 150,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            useFastExpiryClientOnQA2Layout.Children.Add(useFastExpiryClientOnQA2ToggleLabel);

            // The starting position is read from Configuration once, when the layout is built. A
            // change made elsewhere afterward is not reflected until the layout is rebuilt.
            Switch useFastExpiryClientOnQA2Switch = new Switch {
                IsToggled = Configuration.Instance.GetOAuth2UseFastExpiryClient(),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "useFastExpiryClientOnQA2Switch"
            };

            useFastExpiryClientOnQA2Switch.Toggled += (object sender, ToggledEventArgs e) => {
                // The new switch state is stored before the tokens are cleared. Tokens and expiry
                // held under the previous setting therefore do not carry over to the next sign-in.
                Configuration.Instance.SetOAuth2UseFastExpiryClient(useFastExpiryClientOnQA2Switch.IsToggled);

                // Clear out OAuth2 tokens
                Configuration.Instance.DeleteOAuth2AccessToken();
                Configuration.Instance.DeleteOAuth2RefreshToken();
                // Setting the expiry to 1 January 1970 puts it before DateTime.Now. The
                // comparisons in the show-info and expire handlers then take their "expired"
                // branch.
                Configuration.Instance.SetOAuth2AccessTokenExpiry(new DateTime(1970, 1, 1));
            };

            useFastExpiryClientOnQA2Layout.Children.Add(useFastExpiryClientOnQA2Switch);

            // Button to show whether or not OAuth2 info is stored as well as expiry date
            Button showAuthInfoButton = new Button {
                Text = "Show OAuth2 Info",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "showAuthInfoButton"
            };

            // Builds a multi-line message, starting each entry with "\n". User and token details
            // appear only when DoLoginCredentialsExist is true; otherwise a single "no
            // credentials" line is shown.
            showAuthInfoButton.Clicked += async (sender, e) => {
                string message = string.Empty;

                if(Configuration.Instance.DoLoginCredentialsExist()) {
                    message += "\nUsername: " + Configuration.Instance.GetLoginUserName();

                    // Get the access token.
                    string accessToken = Configuration.Instance.GetOAuth2AccessToken();

                    if(string.IsNullOrEmpty(accessToken)) {
                        accessToken = "not present";
                    } else {
                        // Tokens longer than 10 characters are cut to their first 9 characters
                        // plus "...". A 40-character token shows 9 characters and the ellipsis,
                        // while a token of exactly 10 characters is shown whole.
                        if(accessToken.Length > 10) {
                            accessToken = accessToken.Substring(0, 9) + "...";
                        }
                    }

                    message += "\nAccessToken: " + accessToken;

                    // Time
                    message += "\nAccessTokenExpiry: ";
                    // The current time is read once, so the comparison and the subtraction below
                    // both use the same instant.
                    DateTime dtNow = DateTime.Now;

                    // Check and report OAuth2 expiry time
                    if(DateTime.Compare(dtNow, Configuration.Instance.GetOAuth2AccessTokenExpiry()) < 0) {
                        double seconds = 0;
                        // Each side is divided by TicksPerSecond in long arithmetic, which
                        // truncates to whole seconds before subtracting. An expiry 100.9 s after a
                        // reference point and a current time 40.2 s after it give 100 − 40 = 60,
                        // shown as "60 seconds".
                        seconds = (Configuration.Instance.GetOAuth2AccessTokenExpiry().Ticks / TimeSpan.TicksPerSecond) - (dtNow.Ticks / TimeSpan.TicksPerSecond);

                        message += string.Format("{0} seconds", seconds);
                    } else {
                        // Reached when the current time is equal to or later than the stored
                        // expiry. This includes the 1970 value written by the switch and expire
                        // handlers.
                        message += "Token is expired";
                    }

                    // Get the refresh token.
                    string refreshToken = Configuration.Instance.GetOAuth2RefreshToken();

                    // The refresh token is masked by the same rule as the access token: "not
                    // present" when null or empty, and truncated to 9 characters plus "..." when
                    // longer than 10.
                    if(string.IsNullOrEmpty(refreshToken)) {
                        refreshToken = "not present";
                    } else {
                        if(refreshToken.Length > 10) {
                            refreshToken = refreshToken.Substring(0, 9) + "...";
                        }
                    }

                    message += "\nRefreshToken: " + refreshToken;
                } else {
                    message += "\nNo credentials information is stored.";
                }

                await DisplayAlert("Credential Info:", message, "OK");
            };

            // Button to invalidate username
            Button invalidateUsernameButton = new Button {
                Text = "Invalidate Login Username",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "invalidateUsernameButton"
            };

            // SetLoginCredentials takes both values, so the stored password is read back and
            // passed through unchanged. Only the username is replaced, with "dummyuser".
            invalidateUsernameButton.Clicked += async (sender, e) => {
                if(!Configuration.Instance.DoLoginCredentialsExist()) {
                    await DisplayAlert("Credentials Not Present", "\nThere are no stored OAuth2 credentials, so can't invalidate username.", "OK");
                } else {
                    Configuration.Instance.SetLoginCredentials("dummyuser", Configuration.Instance.GetLoginPassword());
                    
                    await DisplayAlert("Username Invalidated", "Done.", "OK");
                }
            };

            // Button to invalidate password
            Button invalidatePasswordButton = new Button {
                Text = "Invalidate Login Password",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "invalidatePasswordButton"
            };

            // This mirrors the username handler: the stored username is passed through, and only
            // the password becomes "dummypassword". Nothing changes when no credentials exist.
            invalidatePasswordButton.Clicked += async (sender, e) => {
                if(!Configuration.Instance.DoLoginCredentialsExist()) {
                    await DisplayAlert("Credentials Not Present", "\nThere are no stored login credentials, so can't invalidate password.", "OK");
                } else {
                    Configuration.Instance.SetLoginCredentials(Configuration.Instance.GetLoginUserName(), "dummypassword");

                    await DisplayAlert("Password Invalidated", "Done.", "OK");
                }
            };

            // Button to invalidate OAuth2 access token
            Button invalidateAccessTokenButton = new Button {
                Text = "Invalidate Access Token",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "invalidateAccessTokenButton"
            };

            // Only the token text is replaced. The stored expiry is left alone, so "Show OAuth2
            // Info" can still report remaining seconds for a token that is no longer valid.
            invalidateAccessTokenButton.Clicked += async (sender, e) => {
                if(!Configuration.Instance.DoLoginCredentialsExist()) {
                    await DisplayAlert("Credentials Not Present", "\nThere are no stored OAuth2 credentials, so can't really invalidate token.", "OK");
                } else {
                    Configuration.Instance.SetOAuth2AccessToken("invalidated by user");

                    await DisplayAlert("Access Token Invalidated", "Done.", "OK");
                }
            };

            // Button to invalidate OAuth2 refresh token
            Button invalidateRefreshTokenButton = new Button {
                Text = "Invalidate Refresh Token",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "invalidateRefreshTokenButton"
            };

            // The refresh token is overwritten with fixed text. The access token and its expiry
            // are not touched, so only refresh attempts see the replaced value.
            invalidateRefreshTokenButton.Clicked += async (sender, e) => {
                if(!Configuration.Instance.DoLoginCredentialsExist()) {
                    await DisplayAlert("Credentials Not Present", "\nThere are no stored OAuth2 credentials, so can't really invalidate token.", "OK");
                } else {
                    Configuration.Instance.SetOAuth2RefreshToken("invalidated by debug");
                    
                    await DisplayAlert("Refresh Token Invalidated", "Done.", "OK");
                }
            };

            // Button to expire OAuth2 access token
            Button expireTokenButton = new Button {
                Text = "Expire Token",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "expireTokenButton"
            };

            expireTokenButton.Clicked += async (sender, e) => {
                string message = string.Empty;

                // The message is chosen before the expiry is overwritten, so it describes the
                // state before this click. The expiry is then reset whether or not credentials
                // exist.
                if(DateTime.Compare(DateTime.Now, Configuration.Instance.GetOAuth2AccessTokenExpiry()) < 0) {
                    message += "Token is now expired.";
                } else {
                    message += "Token is already expired.";
                }

                // Expire token
                Configuration.Instance.SetOAuth2AccessTokenExpiry(new DateTime(1970, 1, 1));

                // The alert title is "Token Expired" in both cases; only the body tells whether
                // the token had already expired.
                await DisplayAlert("Token Expired", message, "OK");
            };

            // Button to discard all authentication credentials (incl token & refresh token)
            Button discardCredentialsButton = new Button {
                Text = "Discard Credentials",
                BackgroundColor = Color.FromHex(ColorCodes.SETTINGSPAGE_CHECKDATABASE),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                WidthRequest = 320,
                MinimumHeightRequest = 40,
                BorderRadius = 0,
                StyleId = "discardCredentialsButton"
            };

            // Confirmation is asked only when credentials exist. Logout runs only on "Yes", and
            // without credentials only an informational alert is shown.
            discardCredentialsButton.Clicked += async (sender, e) => {
                if(Configuration.Instance.DoLoginCredentialsExist()) {
                    bool confirmation = await DisplayAlert("Discard Credentials?", "\nDo you really want to delete login Credentials? This will also log you out.", "Yes", "No");

                    if(confirmation) {
                        Configuration.Instance.Logout();
                    }
                } else {
                    await DisplayAlert("Credentials Not Present", "\nThere are no stored OAuth2 credentials to delete.", "OK");
                }
            };

            // Add all items to oauth2TestingSectionLayout stacklayout
            oauth2TestingSectionLayout.Children.Add(useFastExpiryClientOnQA2Layout);
            // The order of these Add calls is the order the controls appear inside the hidden
            // section, beginning with the fast-expiry switch row.
            oauth2TestingSectionLayout.Children.Add(showAuthInfoButton);
            oauth2TestingSectionLayout.Children.Add(invalidateUsernameButton);
            oauth2TestingSectionLayout.Children.Add(invalidatePasswordButton);
            oauth2TestingSectionLayout.Children.Add(invalidateAccessTokenButton);
            oauth2TestingSectionLayout.Children.Add(invalidateRefreshTokenButton);
            oauth2TestingSectionLayout.Children.Add(expireTokenButton);
            oauth2TestingSectionLayout.Children.Add(discardCredentialsButton);

            // Finalize!
            authTestingDebuggingParent.Children.Add(showOAuth2TestingSectionButton);
            // The section is added after the toggle button, so when it is revealed it expands
            // directly below that button.
            authTestingDebuggingParent.Children.Add(oauth2TestingSectionLayout);

            // The returned parent holds exactly two children: the toggle button and the section it
            // shows and hides.
            return authTestingDebuggingParent;
        }
        #endregion
    }
}
