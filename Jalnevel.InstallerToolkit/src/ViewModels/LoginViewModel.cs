/*
 * Backs a modal login page. It supplies labels that depend on whether this is the first launch,
 * checks the entered credentials, signs in through one or two token requests, and confirms the
 * account holds an installer role. It then stores the user, company and credentials in
 * Configuration.Instance. ExecuteLogin and ExecuteSecondCommand are the entry points, and each is
 * guarded by a flag on Configuration.Instance (loginCommand, secondCommand) that is set before
 * work starts and cleared when the run ends, so repeated taps are ignored meanwhile. The page
 * closes through the injected INavigation, and the caller learns the outcome through the
 * TaskCompletionSource: true after a successful login, false when the second button dismisses the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using Jalnevel.InstallerToolkit.OAuth;
using Jalnevel.InstallerToolkit.Localization;
using System.Text.RegularExpressions;

namespace Jalnevel.InstallerToolkit.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {

        /// <summary>
        /// tcs may be null; both places that complete it check for null before calling SetResult.
        /// </summary>
        public LoginViewModel(INavigation navigation, TaskCompletionSource<bool> tcs)
        {
            this.navigation = navigation;
            this.tcs = tcs;
        }


        public const string TitleTextPropertyName = "TitleText";
        /// <summary>
        /// Computed on the first read from IsFirstLaunch at that moment, then cached, so later
        /// changes to the launch state don't alter it; only an empty localized result causes a new
        /// lookup on the next read.
        /// </summary>
        private string titleText = string.Empty;
        public string TitleText
        {
            get {
                if(string.IsNullOrEmpty(titleText)) {
                    if(Configuration.Instance.IsFirstLaunch()) {
                        titleText = JalnevelLocalization.GetLocalizedString("LoginHeaderLabel");
                    }
                    else {
                        titleText = JalnevelLocalization.GetLocalizedString("EnlightenLoginHeaderLabel");
                    }
                }
                return titleText;
            }
        }


        public const string UsernamePropertyName = "Username";
        private string username = string.Empty;
        public string Username
        {
            get => username;
            set
            {
                // An identical value returns early, so no change notification is raised; otherwise
                // SetProperty stores and notifies.
                if (string.Equals(username, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref username, value, propertyName: UsernamePropertyName);
            }
        }

        public const string PasswordPropertyName = "Password";
        private string password = string.Empty;
        public string Password
        {
            get => password;
            set
            {
                // Same early return as Username, so rebinding an unchanged password raises no
                // notification.
                if (string.Equals(password, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref password, value, propertyName: PasswordPropertyName);
            }
        }

        public const string SecondButtonPropertyName = "SecondButtonText";
        private string secondButtonText = string.Empty;
        public string SecondButtonText
        {
            get {
                // The cached text also picks the branch in ExecuteSecondCommand, which compares it
                // with the localized new-user label.
                if (string.IsNullOrEmpty(secondButtonText)) {
                    if (Configuration.Instance.IsFirstLaunch()) {
                        secondButtonText = JalnevelLocalization.GetLocalizedString("NewUserButtonText");
                    } else {
                        secondButtonText = JalnevelLocalization.GetLocalizedString("WorkOfflineButtonText");
                    }
                }

                return secondButtonText;
            }
        }

        public const string LoginTextPropertyName = "LoginButtonText";
        private string loginButtonText = string.Empty;
        public string LoginButtonText 
        {
            get {
                if (string.IsNullOrEmpty(loginButtonText)) {
                    if (Configuration.Instance.IsFirstLaunch()) {
                        
                        // LoginTextPropertyName doubles as the localization key here, so renaming
                        // the constant changes which string is looked up.
                        loginButtonText = JalnevelLocalization.GetLocalizedString(LoginTextPropertyName);
                    } else {
                        loginButtonText = JalnevelLocalization.GetLocalizedString("LoginToEnlightenButtonText");
                    }
                }

                return loginButtonText;
            }
        }

        public void ExecuteLogin()
        {
            try
            {
                // loginCommand is cleared inside Login when a run ends, so taps made while a login
                // is running do nothing; Login catches its own exceptions, so this handler only
                // logs ones raised here.
                if (!Configuration.Instance.loginCommand)
                {
                    Configuration.Instance.loginCommand = true;
                    Login();
                }
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteLoginCommand Exception message = " + e.Message);
            }
        }
        /// <summary>
        /// Accepts any string with at least one non-whitespace character; no address format is
        /// checked.
        /// </summary>
        public bool emailValidated(string username)
        {
            if (username == null || string.IsNullOrWhiteSpace(username))
            {
                return false;
            }
            return true;
        }

        public async void ExecuteSecondCommand()
        {
            try
            {
                if (!Configuration.Instance.secondCommand)
                {
                    Configuration.Instance.secondCommand = true;
                    // Chooses the branch from the displayed button text rather than calling
                    // IsFirstLaunch again, so both branches depend on the label cached on first
                    // read.
                    if (SecondButtonText.Equals(JalnevelLocalization.GetLocalizedString("NewUserButtonText")))
                    {

                        // The flag is cleared before the alert or the browser call, so the button
                        // responds again at once; opening the new-user page leaves this login page
                        // open.
                        if(!Configuration.Instance.IsNetworkAvailable())
                        {
                            Configuration.Instance.secondCommand = false;
                            await Utility.showAndHandleNotConnectedToInternetAlert();
                            return;
                        }
                        Configuration.Instance.secondCommand = false;
                        Device.OpenUri(new Uri("http://accounts.example/users/new"));
                    }
                    else
                    {                       
                        try
                        {
                           
                            // Work-offline path: the flag is cleared first, then the modal is
                            // popped and the waiting caller receives false.
                            Configuration.Instance.secondCommand = false;
                            await navigation.PopModalAsync();
                            if (null != tcs)
                            {
                                // SetResult throws if the task was already completed, and the
                                // inner catch logs that instead of letting it reach the outer
                                // handler.
                                tcs.SetResult(false);
                            }
                        }
                        catch(Exception e)
                        {
                            String msg = "Excepting attemping to pop/set result on LoginViewModel. Probably called twice";
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, msg);
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoginViewModel.ExecuteSecondCommand Exception:: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Configuration.Instance.secondCommand = false;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteSecondCommand Exception message = " + e.Message);
            }
        }


        /// <summary>
        /// Set to true once the user is stored during a login and cleared only on the success path,
        /// just before the page is popped.
        /// </summary>
        public bool loginIncomplete = false;
        public async void Login()
        {
            // Becomes true only after SetCurrentUser has stored the new user, so the catch logs
            // out only when a partial login exists.
            bool logoutOnException = false;
            try
            {
                // IsBusy also gates the rest of Login: the AP-mode and no-network checks set it
                // back to false, and the IsBusy test below then skips everything else. For
                // example, with no network the alert is shown and IsBusy is false, so no token
                // request is made.
                IsBusy = true;
                if (Configuration.Instance.IsConnectedViaAPMode())
                {
                    Configuration.Instance.loginCommand = false;
                    await Utility.showAndHandleConnectedViaAPModeAlert();
                    IsBusy = false;
                }
                else
                {
                    if (!Configuration.Instance.IsNetworkAvailable())
                    {
                        Configuration.Instance.loginCommand = false;
                        await Utility.showAndHandleNotConnectedToInternetAlert();
                        IsBusy = false;
                    }
                }

                if (IsBusy)
                {
                    if(username != null)
                    {
                        // Trimming writes the backing field, not the property, so no change
                        // notification is raised; the trimmed value is what the checks and
                        // requests below use.
                        username = username.Trim();
                    }
                    // An empty username with a non-empty password is a control entry: three fixed
                    // password values switch the server environment instead of signing in, and any
                    // other value leads to the required-fields alert.
                    if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        Configuration.Instance.loginCommand = false;
                        bool showAlert = false;

                        switch (password) {
                            case "<qa2>" : {
                                    // Acts only when QA isn't already current: it shows the server
                                    // control, refreshes app info for the new environment and
                                    // rebuilds the slide-out menu; in both cases the password box
                                    // is cleared.
                                    if (Configuration.Instance.GetCurrentEnvironment() != Configuration.JalnevelEnvironment.QA) {
                                        Configuration.Instance.SetCurrentEnvironment(Configuration.JalnevelEnvironment.QA);
                                        Configuration.Instance.SetShowServerControl(true);
                                        await AppVersionChecker.Instance.UpdateAppInfoFromEnlighten(true);
                                        SlideoutMenuPage.RefreshSlideoutMenu();
                                    }

                                    Password = string.Empty;
                                    IsBusy = false;
                                    break;
                                }
                            case "<production>" : {
                                    // Mirrors the QA case but hides the server control.
                                    if (Configuration.Instance.GetCurrentEnvironment() != Configuration.JalnevelEnvironment.Production) {
                                        Configuration.Instance.SetCurrentEnvironment(Configuration.JalnevelEnvironment.Production);
                                        await AppVersionChecker.Instance.UpdateAppInfoFromEnlighten(true);
                                        Configuration.Instance.SetShowServerControl(false);
                                        SlideoutMenuPage.RefreshSlideoutMenu();
                                    }

                                    Password = string.Empty;
                                    IsBusy = false;
                                    break;
                                }
                            case "<bogus>" : {
                                    // Unlike the other two cases, this one sets the environment
                                    // unconditionally and refreshes nothing else.
                                    Configuration.Instance.SetCurrentEnvironment(Configuration.JalnevelEnvironment.Bogus);
                                    IsBusy = false;
                                    Password = string.Empty;
                                    break;
                                }
                            default : {
                                    // Any other password also hides the server control before the
                                    // required-fields alert below.
                                    Configuration.Instance.SetShowServerControl(false);
                                    showAlert = true;
                                    break;
                            }
                        }   // end Switch(password)

                        if (showAlert)
                        {
                            Configuration.Instance.loginCommand = false;
                            ToolkitAlerts.DisplayAlertWithId("UserNameAndPasswordRequired");
                            IsBusy = false;
                        }
                    }
                    else if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        Configuration.Instance.loginCommand = false;
                        ToolkitAlerts.DisplayAlertWithId("UserNameAndPasswordRequired"); 
                        IsBusy = false;
                    }
                    else if (!emailValidated(username))
                    {
                        Configuration.Instance.loginCommand = false;
                        ToolkitAlerts.DisplayAlertWithId("InvalidEmail"); 
                        IsBusy = false;
                    }
                    else
                    {
                        Configuration.Instance.SetIfReviewUserFromUsername(username);
                        bool showAlert = false;
                        // In this branch showAlert means the OAuth2 step passed. With ACB support,
                        // that needs a successful token request whose content
                        // ProcessAuth2TokenDataString accepts when passed false. Without ACB
                        // support the step counts as passed and result.success is forced to true.
                        SendResult result = new SendResult();
                        if (Configuration.Instance.GetAcbSupported()) {
                            result = await EnlightenAPI.GetOAuth2Token(username, password);
                            if(result.success && EnlightenAPI.ProcessAuth2TokenDataString(result.content,false))
                                showAlert = true;
                        } else {
                            showAlert = true;
                            result.success = true;
                        }
                        IsBusy = true;
                        // LoginToJalnevel runs whatever the OAuth2 outcome was, and its status
                        // alone chooses the failure alert further down.
                        OauthResponse loginresult = await OAuthRequest.LoginToJalnevel(username, password);
                        LoginAccount enlightenLogin = loginresult.account;
                        // Both the OAuth token and the secret must be present. If the OAuth2 step
                        // failed, this falls through to the timeout or invalid-credentials alert
                        // even when LoginToJalnevel succeeded.
                        if (showAlert && enlightenLogin != null && !string.IsNullOrEmpty(enlightenLogin.OAuthToken) && !string.IsNullOrEmpty(enlightenLogin.OAuthSecret))
                        {
                            // From here on, the user is stored in Configuration.Instance, so any
                            // exception causes a Logout in the catch.
                            logoutOnException = true;
                            loginIncomplete = true;
                            enlightenLogin.Email = username;
                            Configuration.Instance.SetCurrentUser(enlightenLogin);
                            // An empty response is handled like a missing role: the stored user is
                            // logged out and UnAuthorized is shown.
                            string userSearchRes = await EnlightenAPI.GetSelfUserInfo();
                            if (!string.IsNullOrEmpty(userSearchRes))
                            {
                                var info = Newtonsoft.Json.JsonConvert.DeserializeObject<EnlightenUserInfo>(userSearchRes);

                                // company_roles is checked first, and company.roles only when
                                // company_roles is null; user_roles with self_installer grants
                                // access if neither did. For example, company_roles ["admin"] with
                                // user_roles ["self_installer"] gives true.
                                bool isInstaller = false;
                                if (info.company_roles != null) {
                                    isInstaller = info.company_roles.Contains("installer");
                                } else if (info.company != null && info.company.roles != null) {
                                    isInstaller = info.company.roles.Contains("installer");
                                }
                                
                                if (!isInstaller && info.user_roles != null) {
                                    isInstaller = info.user_roles.Contains("self_installer");
                                }

                                if (isInstaller)
                                {
                                    if (Configuration.Instance.GetAcbSupported()) {
                                        // The token content is processed again, this time with
                                        // true, only after the role check has passed; the earlier
                                        // call passed false.
                                        EnlightenAPI.ProcessAuth2TokenDataString(result.content, true);
                                    }

                                    // Save the username and password need for Enlighten here so that it doesn't get overwritten
                                    // In any sections after this, use the SetLoginCredentials method

                                    Configuration.Instance.SetLoginCredentials(username, password);

                                    // When info.company is null, neither the company id nor the
                                    // country is stored.
                                    if (info.company != null) {
                                        if(info.user_roles != null && info.user_roles.Contains("self_installer")){
                                            // Self-installers get a fixed company id and an empty
                                            // country even when company data is present.
                                            Configuration.Instance.SetCompanyId("self_installer");
                                            Configuration.Instance.SetCompanyCountry("");
                                        }
                                        else {

                                            if (info.company.company_id != null) {
                                                Configuration.Instance.SetCompanyId(info.company.company_id);
                                            }
                                            string countryCode = "";
                                            if (!string.IsNullOrEmpty(info.company.location)) {
                                                // Takes the two characters after the final " - " as
                                                // the country: "Springfield - us" gives "US", while
                                                // "Springfield, US" doesn't match and gives an empty
                                                // country.
                                                var pattern = @".* - (.{2})$";
                                                Match match = Regex.Match(info.company.location, pattern);
                                                if (match.Success) {
                                                    countryCode = match.Groups[1].Value.ToUpper();
                                                }
                                            }
                                            Configuration.Instance.SetCompanyCountry(countryCode);
                                        }
                                    }

                                    // Cleared through the properties so the bound entry fields are
                                    // emptied too.
                                    Username = string.Empty;
                                    Password = string.Empty;

                                    Configuration.Instance.loginCommand = false;
                                    Configuration.Instance.GetCurrentUser();

                                    Dictionary<string, string> eventData = new Dictionary<string, string>();
                                    eventData.Add("database", Configuration.Instance.GetCurrentEnvironment().ToString());
                                    eventData.Add("offline", (!Configuration.Instance.isLoggedIn()).ToString());

                                    // Runs after SetCompanyId above, so the analytics service
                                    // reads the company id just stored.
                                    DependencyService.Get<IAnalyticsService>().setTracker(Configuration.Instance.GetCurrentEnvironment());
                                    DependencyService.Get<IAnalyticsService>().setCompanyId(Configuration.Instance.getCompanyId());
                                    // loginIncomplete is cleared before the modal is popped, and
                                    // the awaiting caller then receives true.
                                    loginIncomplete = false;
                                    await navigation.PopModalAsync();
                                    
                                    if (null != tcs)
                                    {
                                        tcs.SetResult(true);
                                    }
                                }
                                else
                                {
                                    // A signed-in account without an installer role is logged out
                                    // again, so no user stays stored.
                                    Configuration.Instance.Logout();
                                    Configuration.Instance.loginCommand = false;
                                    ToolkitAlerts.DisplayAlertWithId("UnAuthorized");
                                    IsBusy = false;
                                }
                            }
                            else
                            {
                                Configuration.Instance.Logout();
                                Configuration.Instance.loginCommand = false;
                                ToolkitAlerts.DisplayAlertWithId("UnAuthorized");
                                IsBusy = false;
                            }
                        }
                        else
                        {
                            Configuration.Instance.loginCommand = false;
                            // Only a Timeout status gives the connection alert; any other failure,
                            // including a failed OAuth2 step with a successful LoginToJalnevel, is
                            // reported as wrong credentials.
                            if (loginresult.status == OauthResponsStatus.Timeout)
                            {
                                ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnlighten");
                            }
                            else
                            {
                                ToolkitAlerts.DisplayAlertWithId("InvalidUserNameOrPassword");
                            }

                        }
                        // Runs after every branch of the credential check, including success after
                        // the page has already been popped.
                        IsBusy = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Logout runs only when a user was already stored, so earlier failures leave the
                // previous session alone.
                if(logoutOnException) {
                    Configuration.Instance.Logout();
                }
                Configuration.Instance.loginCommand = false;
                IsBusy = false;
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Login Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Used to pop the modal login page, both after a successful login and for the work-offline
        /// choice.
        /// </summary>
        private INavigation navigation;
        /// <summary>
        /// Completed once per page: true on successful login, false on work offline; may be null.
        /// </summary>
        private TaskCompletionSource<bool> tcs;
    }
}
