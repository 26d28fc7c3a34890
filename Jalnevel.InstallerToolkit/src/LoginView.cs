using System;
using System.Threading.Tasks;
using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.ViewModels;
using System.Diagnostics;

namespace Jalnevel.InstallerToolkit
{
    public class LoginView : BaseContentPage
    {
        private LoginViewModel loginViewModel;
        CustomEntry username;
        CustomEntry password;
        bool allowedToShowSecondButton = true;

        public LoginView(bool restrictToCurrentUsername, TaskCompletionSource<bool> tcs = null) : base()
        {
            try
            {
                NavigationPage.SetHasNavigationBar(this, true);
                loginViewModel = new LoginViewModel(Navigation, tcs);
                Title = loginViewModel.TitleText;
                BindingContext = loginViewModel;

                //Grid background image
                BackgroundImage = Configuration.Instance.backgroundimage;

                var indicator = new ActivityIndicator { Color = Color.White, IsEnabled = true };
                // The indicator is shown and spins only while the view model's IsBusy is true.
                indicator.SetBinding(IsVisibleProperty, "IsBusy");
                indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");


                var label = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("LoginTitle"),
                    TextColor = Color.White,
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 40,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 20,
                    StyleId = "LogInToENL_Text"
                };

                //Main page
                var stackLayout = new StackLayout
                {
                    Spacing = 15,
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 20,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                //Layouts
                stackLayout.Children.Add(label);

                //Login Form
                username = new CustomEntry()
                {
                    HeightRequest = 45,
                    Keyboard = Keyboard.Email,
                    StyleId = "EnlightenLoginEmail",
                };
                username.Placeholder = JalnevelLocalization.GetLocalizedString("UsenamePlaceHolder");

                username.SetBinding(Entry.TextProperty, "Username");

                username.TextKey = "username";
                // The same action is also hooked to Completed, so both routes into completion run
                // the same trim and check.
                username.OnCompleteAction = UsernameCompleteAction;
                stackLayout.Children.Add(username);

                username.Completed += (sender, e) =>
                {
                    UsernameCompleteAction();
                };

                // Only when a stored login name exists is the field locked to it; with none, the
                // field stays editable even when restriction was requested.
                if (restrictToCurrentUsername && Configuration.Instance.GetLoginUserName() != null)
                {
                    loginViewModel.Username = Configuration.Instance.GetLoginUserName();
                    username.IsEnabled = false;
                }

                password = new CustomEntry()
                {
                    HeightRequest = 45,
                    StyleId = "EnlightenPasswordTextField"

                };

                password.Placeholder = JalnevelLocalization.GetLocalizedString("PasswordPlaceHolder");
                password.IsPassword = true;
                password.TextKey = "password";
                password.SetBinding(Entry.TextProperty, "Password");


                // Moving to the password field trims the e-mail and checks it; an invalid
                // non-empty address is cleared after the alert, while an empty one passes without
                // a warning.
                password.Focused += (sender, e) =>
                {
                    if (username.Text != null)
                    {
                        username.Text = username.Text.Trim();
                    }
                    // The empty check keeps a user who focuses the password first from seeing an
                    // invalid-email alert.
                    if (!String.IsNullOrEmpty(username.Text) && !loginViewModel.emailValidated(username.Text))
                    {
                        ToolkitAlerts.DisplayAlertWithId("InvalidEmail");
                        username.Text = string.Empty;
                    }
                };
                password.OnCompleteAction = passwordOnCompleteAction;
                password.Completed += (sender, e) =>
                {
                    passwordOnCompleteAction();
                };
                stackLayout.Children.Add(password);

                var loginButton = new Label
                {
                    TextColor = Color.White,
                    BackgroundColor = Color.FromHex(ColorCodes.LOGINVIEW_LOGINBUTTON),
                    HeightRequest = 45,
                    FontSize = 18,
                    StyleId = "LoginButton",
                    WidthRequest = Configuration.Instance.screenWidth - 40,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                var tapGESture = new TapGestureRecognizer();
                // Both fields lose focus before login starts, so the keyboard closes and the bound
                // Username and Password values are final.
                tapGESture.Tapped += (object s, EventArgs e) =>
                {
                    username.Unfocus();
                    password.Unfocus();
                    loginViewModel.ExecuteLogin();
                };
                loginButton.GestureRecognizers.Add(tapGESture);

                loginButton.SetBinding(Label.TextProperty, "LoginButtonText");

                Label secondButton = null;
                if (Configuration.Instance.IsFirstLaunch())
                {
                    // On first launch the skip button is never built, so secondButton stays null;
                    // every later use of it is guarded by allowedToShowSecondButton for that
                    // reason.
                    allowedToShowSecondButton = false;
                }
                if (allowedToShowSecondButton)
                {
                    // No Thanks Button
                    secondButton = new Label
                    {
                        TextColor = Color.Black,
                        BackgroundColor = Color.FromHex(ColorCodes.LOGINVIEW_SECONDBUTTON),
                        HeightRequest = 45,
                        FontSize = 18,
                        StyleId = "NoThanksButtons",
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        WidthRequest = Configuration.Instance.screenWidth - 40
                    };

                    var secondButtonGesture = new TapGestureRecognizer();
                    secondButtonGesture.Tapped += (object s, EventArgs e) =>
                    {

                        loginViewModel.ExecuteSecondCommand();
                    };
                    secondButton.GestureRecognizers.Add(secondButtonGesture);

                    secondButton.SetBinding(Label.TextProperty, "SecondButtonText");
                }
                var forgotPassGesture = new TapGestureRecognizer();
                // Only one warning is chosen: AP mode is checked before general network loss, and
                // each has a variant for devices that can or cannot open Wi-Fi settings. The reset
                // page opens only when neither warning applies.
                forgotPassGesture.Tapped += async (s, e) =>
                {
                    string id = null;
                    //If connected via AP mode
                    if (Configuration.Instance.IsConnectedViaAPMode())
                    {
                        if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                        {
                            id = "ConnectionToAPPreventsAccess";
                        }
                        else
                        {
                            id = "ConnectionToAPPreventsAccessNoSettings";
                        }
                    }
                    else
                            // If connected to network that does not have internet connectivity
                            if (!Configuration.Instance.IsNetworkAvailable())
                    {
                        if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                        {
                            id = "NoInternetPreventsAccess";
                        }
                        else
                        {
                            id = "NoInternetPreventsAccessNoSettings";
                        }
                    }

                    if (!string.IsNullOrEmpty(id))
                    {
                        var result = await ToolkitAlerts.DisplayAlertWithIdAsync(id);
                        // The Wi-Fi settings screen opens only when the positive button was
                        // pressed; any other result just closes the alert.
                        if (result == (int)CustomAlertButton.POSITIVE_BUTTON)
                        {
                            DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                        }
                    }
                    else
                    {
                        Device.OpenUri(new System.Uri("http://support.example/forgot_password?locale=" + Configuration.Instance.deviceLocaleCode));
                    }
                };
                var label2 = new UnderLineText
                {

                    TextColor = Color.White,
                    HeightRequest = 30,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.Center,
                    Text = JalnevelLocalization.GetLocalizedString("ForgotPasswordButtonText"),
                    TextKey = "WhiteUnderline",
                    StyleId = "Forgot your password?"
                };
                label2.GestureRecognizers.Add(forgotPassGesture);
                var hintLabel = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("LoginHintText"),
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 18
                };

                // Height values depend on the platform: 30 on iOS and 40 on Android for the text
                // fields and link, overriding the 45 set earlier for the entries.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    loginButton.HeightRequest = 45;
                    // secondButton is null whenever skipping is not allowed, so this guard is
                    // required before touching it.
                    if (allowedToShowSecondButton)
                    {
                        secondButton.HeightRequest = 45;
                    }
                    username.HeightRequest = 30;
                    password.HeightRequest = 30;
                    label2.HeightRequest = 30;

                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    loginButton.HeightRequest = 45;
                    if (allowedToShowSecondButton)
                    {
                        secondButton.HeightRequest = 45;
                    }
                    username.HeightRequest = 40;
                    password.HeightRequest = 40;
                    label2.HeightRequest = 40;
                }

                stackLayout.Children.Add(loginButton);

                // The title and hint are shown only on first launch; later launches show just the
                // form and buttons.
                if (!Configuration.Instance.IsFirstLaunch())
                {
                    hintLabel.IsVisible = false;
                    label.IsVisible = false;
                }

                if (allowedToShowSecondButton)
                {
                    stackLayout.Children.Add(secondButton);
                }
                stackLayout.Children.Add(label2);
                stackLayout.Children.Add(indicator);
                stackLayout.Children.Add(hintLabel);

                var mainContent = new ScrollView()
                {

                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = stackLayout
                };

                Content = mainContent;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginView Exception message = " + e.Message);
            }
        }

        ///Password complte action
        public void passwordOnCompleteAction()
        {
            // The password field loses focus first so the keyboard closes before the login begins.
            password.Unfocus();
            loginViewModel.Login();

        }
        ////Username complete action
        void UsernameCompleteAction()
        {
            if (username.Text != null)
            {
                username.Text = username.Text.Trim();
            }
            // Unlike the focus handler, an empty or null address is passed straight to validation
            // here, and focus returns to the e-mail field instead of clearing it.
            if (!loginViewModel.emailValidated(username.Text))
            {
                ToolkitAlerts.DisplayAlertWithId("InvalidEmail");
                username.Focus();
            }
        }

        ////On Appearing
        protected override void OnAppearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginView.OnAppearing() called");
            base.OnAppearing();

        }
        ////Disappearing
        protected override void OnDisappearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginView.OnDisappearing() called");
            // Leaving the page while the view model still reports an unfinished login clears the
            // session and the pending login command, so no half-signed-in state survives the page.
            if (loginViewModel.loginIncomplete)
            {
                Configuration.Instance.Logout();
                Configuration.Instance.loginCommand = false;
            }
            base.OnDisappearing();
        }
        ///Login View
        public static Task<bool> ShowLogin()
        {
     
            DependencyService.Get<IAnalyticsService>().setEvent("Systems_List", "SearchEnlighten");
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var loginPage = new LoginView(false, tcs);
            NavigationPage navigationPage = new NavigationPage(loginPage)
            {
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            // The push is not awaited, so the caller gets the task back at once and waits on the
            // login result, not on the page animation.
            Configuration.Instance.masterPage.Detail.Navigation.PushModalAsync(navigationPage);
            return tcs.Task;
        }
        
        // on Backpressed 
        protected override bool OnBackButtonPressed()
        {
            // Back acts like the skip button when skipping is allowed, and returning true stops
            // the default back navigation in both cases.
            if (allowedToShowSecondButton)
            {
                loginViewModel.ExecuteSecondCommand();
            }
            else
            {
                // Back on first launch has no skip path, so back ends the whole process rather
                // than leaving the user on a page with no way forward.
#if MONOANDROID
                global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
#endif
            }
            return true;
        }
    }
}
