/*
 * Holds app-wide settings and session state in one shared instance, reached through Instance. Most
 * getters and setters read or write a key in UserSettings, and each write is followed by Save.
 * Credentials and OAuth tokens go through the ICredentialsService from DependencyService instead,
 * stored under App.AppName plus a storage id. The stored environment picks each endpoint URL and
 * client credential, and in Production the in-memory IsReviewUser flag sends several of them to
 * the QA2 values, so setting login credentials or the environment changes what later calls return.
 * Feature flags combine values from AppVersionChecker with local settings, InitializeDatabase sets
 * up the database file and DataAccess, and setters behind bindable properties raise
 * PropertyChanged so bound views refresh.
 */
using Xamarin.Forms;
using StoreCredentials;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using Jalnevel.InstallerToolkit.OAuth;
using System.Xml.Serialization;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Data;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Jalnevel.InstallerToolkit
{
  /// <summary>
  /// The private constructor and the static readonly instance make this one object shared by every
  /// caller. Its fields, including the cached login account, IsReviewUser and the database access
  /// object, are therefore process-wide state that any caller can change.
  /// </summary>
  public sealed class Configuration : INotifyPropertyChanged
  {

    /// <summary>
    /// Storage ids for client credential pairs kept through ICredentialsService. Every lookup
    /// prefixes them with App.AppName, so the real key is AppName plus this id.
    /// PopulateAuthDataIfNecessary checks the five public ids together and refills them from
    /// bundled data when any one is missing.
    /// </summary>
    public const string OAuth1ProductionStorageId = "oauth1-production";
    public const string OAuth1QA2StorageId = "oauth1-qa2";
    /// <summary>
    /// Key for the signed-in user's OAuth1 token and secret, stored as one credential pair.
    /// GetOAuth1AuthInfo reads it, SetOAuth1Info writes it and DeleteOAuth1Info removes it during
    /// Logout.
    /// </summary>
    const string OAuth1UserAuthInfoStorageId = "OAuth1UserAuthInfo";
    public const string OAuth2ProductionStorageId = "oauth2-production";
    public const string OAuth2QA2StorageId = "oauth2-qa2";
    public const string OAuth2QA2FastTestStorageId = "oauth2-qa2-fast";
    /// <summary>
    /// OAuth2 tokens are stored as credential pairs whose first element is the placeholder id
    /// "n/a". The getters discard that element and return only the second one.
    /// </summary>
    const string OAuth2AccessTokenStorageId = "OAuth2AccessTokenKey";
    const string OAuth2RefreshTokenStorageId = "OAuth2RefreshTokenKey";

    /// <summary>
    /// GetOAuth2TokenUrl chooses among these token endpoints. A review user in Production gets the
    /// QA2 one, so the token request goes to the same server as the QA2 client id.
    /// </summary>
    const string OAuth2QA2TokenURL = "https://api-qa2.solarportal.example/oauth/token";
    const string OAuth2ProductionTokenURL = "https://api.solarportal.example/oauth/token";
    const string OAuth2BogusTokenURL = "https://bogus.solarportal.example/oauth/token";

    /// <summary>
    /// Fixed client values for the Bogus environment. They are returned directly rather than read
    /// from credential storage, so Bogus works without any stored pairs.
    /// </summary>
    const string OAuth2BogusClientId = "installer-toolkit-bogus";
    const string OAuth2BogusSecret = "arewedoneyet";

    /// <summary>
    /// OAuth1 access-token endpoints. GetOAuthSettings pairs each one with the consumer key and
    /// secret of the same environment.
    /// </summary>
    const string ProductionAuthURL = "https://api.solarportal.example/oauth/access_token";
    const string QAAuthURL = "https://api-qa2.solarportal.example/oauth/access_token";
    const string BogusAuthURL = "https://bogus.solarportal.example/oauth/access_token";

    const string OAuth1BogusConsumerKey = "notavalidconsomerkey";
    const string OAuth1BogusConsumerSecret = "Oauth1arewedoneyet";

    /// <summary>
    /// Base URLs for the API, the web site and the service manager, one per environment. The
    /// matching getters choose by environment and give Production review users the QA2 value.
    /// </summary>
    const string ProductionENLAPIURL = "https://api.solarportal.example";
    const string QAENLAPIURL = "https://api-qa2.solarportal.example";
    const string BogusENLAPIURL = "http://bogus.solarportal.example";

    const string ProductionEnlWebURL = "https://web.solarportal.example";
    const string QA2EnlWebURL = "https://qa2.solarportal.example"; 
    const string BogusEnlWebURL = "http://bogus.solarportal.example";

    const string ProductionServiceManagerApiUrl = "https://service.solarportal.example";
    const string QA2ServiceManagerApiUrl = "https://service-qa.solarportal.example";
    const string BogusServiceManagerApiUrl = "http://bogus.solarportal.example";
    
    public const string TrackingIdProduction = "UA-XXXXXXXX-1";
    public const string TrackingIdQA2 = "UA-XXXXXXXX-2";

    /// <summary>
    /// Manifest locations for app-version info, help and videos. Their getters ignore the
    /// review-user flag and fall back to the production value after the switch.
    /// </summary>
    const string APP_VERSION_INFO_URL_PROD = "https://s3.amazonaws.com/mobile-versions.solarportal.example";
    const string APP_VERSION_INFO_URL_QA2 = "https://s3.amazonaws.com/solarportal-devtest-qa2-mobile-versions";
    const string APP_VERSION_INFO_URL_BOGUS = "https://bogus-never-never.com";

    const string ENVOY_HELP_URL_PROD = "https://s3.amazonaws.com/solarportal-envoy-mobile-help";
    const string ENVOY_HELP_URL_QA2 = "https://s3.amazonaws.com/solarportal-devtest-qa2-envoy-help";
    const string ENVOY_HELP_URL_BOGUS = "https://bogus-never-never.com";

    const string ENVOY_VIDEO_URL_PROD = "https://s3.amazonaws.com/mobile-videos.solarportal.example";
    const string ENVOY_VIDEO_URL_QA2 = "https://s3.amazonaws.com/solarportal-devtest-qa2-mobile-videos";
    const string ENVOY_VIDEO_URL_BOGUS = "https://bogus-never-never.com";

    /// <summary>
    /// Names under which UserSettings stores each preference. Changing one of these strings leaves
    /// values already saved under the old name unread, so the getter returns its default.
    /// </summary>
    const string CONFIG_ENVOY_HELP_KEY = "ConfigEnvoyHelp";
    const string AP_MODE_HELP_KEY = "APModeHelp";
    const string ACKNOWLEDGED_CE_KEY = "AckCE";
    const string SCANNING_INPUT_KEY = "ScanningInput";
    const string JALNEVEL_ENVIRONMENT_KEY = "CurrentEnvironment";
    const string FIRST_LAUNCH_KEY = "FirstLaunchKey";
    const string WORK_WITH_ENLIGHTEN = "WorkWithEnlightenKey";
    const string LAST_PULL_FROM_ENLIGHTEN_KEY = "LastPullFromEnlightenKey";
    const string LOGIN_FROM_SETTINGS = "LOGINFROMSETTINGS";
    const string THIRD_PARTY_OWNED_KEY = "ThirdPartyOwnedKey";
    const string LAST_THIRD_PARTY_OWNER_KEY = "LastThirdPartyOwnerKey";
    const string COMPANY_ID_KEY = "CompanyIdKey";
    const string COMPANY_COUNTRY_KEY = "CompanyCountryKey";
    const string LAST_PROFILE_DOWNLOAD_WARNING_KEY = "LastProfDnWarningKey";
    const string LAST_ENVOY_DOWNLOAD_WARNING_KEY = "LastEnvDnWarningKey";
    const string OAUTH2_ACCESS_TOKEN_EXPIRY_KEY = "OAuth2AccessTokenExpiryKey";
    /// <summary>
    /// Key for the fast-expiry client flag. GetOAuth2UseFastExpiryClient reads it only outside
    /// Production.
    /// </summary>
    const string OAUTH2_USE_FAST_EXPIRY_CLIENT_ON_QA2 = "OAuth2FastExpiryTokenKey";
    const string WEBVIEW_DEBUG = "WebviewDebug";
    const string ACB_SUPPORTED_KEY = "AcbBatterySyncEnable";
    const string BETA_ALLOWED_LOCALLY_KEY = "BetaAllowedLocallyKey";
    const string USE_BETA_KEY = "UseBetaKey";
    const string USE_ALT_PATH_KEY = "UseAltPathKey";
    const string ALT_PATH_KEY = "AltPathKey";
    const string PRESCAN_SUPPORTED_KEY = "PrescanSupportEnable";
    /// <summary>
    /// Defaults that FakeEnvoyIP, FakeEnvoyPort and FakeEnvoyQueryParms return when nothing is
    /// stored under their keys.
    /// </summary>
    public const string FAKE_ENVOY_DEFAULT_IP = "toolkit-test-mini";
    public const string FAKE_ENVOY_DEFAULT_PORT = "3007";
    public const string FAKE_ENVOY_DEFAULT_QUERY_PARMS = "toolkit=1&profiles=1&inverter_count=6&acb_count=1&polling_frequency=60&locale=en&country=US&region=CA&max_timeouts=12&max_errors=12";

    // Configurable properties - things that can be chosen by the user in the settings

    LoginAccount _loginAccount = null;

    public SystemListMasterPage masterPage;
    public int screenWidth;
    public int screenHeight;
    public int screenWidthNative;
    public int screenHeightNative;  // Height not including top and bottom bars
    public int serialEntryWidthValue;

    // Remembering states
    public bool editArrayViewFromGrid = false;
    public bool addEnvoyCommand = false;
    public bool closeArrayGridCommand = false;
    public bool closeNodeViewCommand = false;
    public bool settingsDoneCommand = false;
    public bool editArrayGridCommand = false;
    public bool backEnvoyDetailCommand = false;
    public bool addArrayViewCommand = false;
    public bool loginCommand = false;
    public bool secondCommand = false;
    public bool forgotCommand = false;

    /// <summary>
    /// Cache for getToolkitVersion. It is null until the first call parses the device software
    /// version, and every later call reuses the parsed value.
    /// </summary>
    public System.Version toolkitVersion = null;

    public bool asleep = false;

    // Admin states
    public const int ADMIN_STATE_NONE = 0;      // Neither admin nor cache
    public const int ADMIN_STATE_DISCOVERED = 1; // Discovered and possibly in cache
    public const int ADMIN_STATE_VERIFIED = 2;   // Verified to be in cache
    public const int PROV_ADMIN_STATE_DELETED = 3; // Matches DB values for history

    // UI status states - Used for displaying status of Array assignment to user.
    public const int UI_STATE_NONE = 0;            // We don't know which array this serial is in
    public const int UI_STATE_PREDEFINED = 1;      // We know which array the serial is in.
    public const int UI_STATE_ERROR = 2;
    public const int UI_STATE_HAVEINVERTER = 3;    // we've scanned
    public const int UI_STATE_INVISIBLE = 4;


    // These are references to the "current" things, i.e. the onces currently being viewed.
    public SystemOverview currentListViewContext;
    public NodeView currentNodeViewContext;
    public SystemsListModel systemListModelContext;
    public bool FromQuikConnectView = false;

    /// <summary>
    /// Set by InitializeDatabase and cleared by DeleteDatabase. JalnevelDatabase exposes it, so
    /// that property returns null until InitializeDatabase has run.
    /// </summary>
    private DataAccess _dataAccess;

    public bool IsSelectionInProgress = false;
    public bool isSyncCompleted = false;
    /// <summary>
    /// Kept only in memory. After a restart it is false until SetIfReviewUserFromStoredUserInfo or
    /// SetLoginCredentials re-evaluates it, and meanwhile the Production getters return production
    /// endpoints and credentials.
    /// </summary>
    bool IsReviewUser = false;

    /// <summary>
    /// Created during type initialization. The constructor is empty, so no setting or credential is
    /// read until a method is called.
    /// </summary>
    private static readonly Configuration instance = new Configuration();

    public const int APPID = 0;
    public const int ITK3_APPID = 0;
    public static string ITK3_PACKAGE_NAME = "com.jalnevel.installer";

    const string LAST_SHOWN_BANNER_DATE_KEY = "LastShownBannerDate";

    public ScanPage currentScanView;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// UserSettings key names held as public instance fields rather than constants. The getters and
    /// setters below read them, so assigning a new string to one redirects both reads and writes
    /// for that preference.
    /// </summary>
    public string LAST_APPSTORE_VERSION_USER_TOLD_ABOUT_KEY = "LastUpdateVersion";
    public string CURRENT_APPSTORE_VERSION_KEY = "CurrentAppstoreVersionKey";
    public string WARN_IF_OLDER_THAN_VERSION_KEY = "WarningIfOlderThanVersionKey";
    public string TOOLKIT_DISABLED_VERSION_KEY = "ToolkitDisabledVersionKey";
    public string AUTO_DOWNLOAD_ENVOY_SW = "AutoDownloadEnvoySw";
    public string AUTO_DOWNLOAD_ENVOY_HELP = "AutoDownloadEnvoyHelp";
    public string AUTO_DOWNLOAD_ENVOY_PROFILES = "AutoDownloadEnvoyProfiles";
    public string AUTO_DOWNLOAD_CELLULAR = "AutoDownloadCellular";
    public string ENVOY_HELP_MANIFEST_FILENAME_FOR_TESTING = "EnvoyHelpManifestFilenameForTesting";
    public string VIDEO_AWS_SUBDIR_NAME_FOR_TESTING = "VideoAwsSubdirNameForTesting";
    public string VERSION_MANIFEST_FILENAME_FOR_TESTING = "VersionManifestFilenameForTesting";
    public string USE_FAKE_ENVOY = "UseFakeEnvoy";
    public string USE_NEW_ARRAY_VIEW = "UseNewArrayView";
    public string FAKE_ENVOY_IP = "FakeEnvoyIp";
    public string FAKE_ENVOY_PORT = "FakeEnvoyPort";
    public string FAKE_ENVOY_QUERY_PARMS = "FakeEnvoyQueryParms";
    public string USE_FAKE_ENVOY_QUERY_PARMS = "UseFakeEnvoyQueryParms";
    public string DELETE_SESSIONS_ON_CONNECT = "DelSessOnConn";
    public string ALLOWED_TO_SLEEP = "ALLOWEDTOSLEEP";
    public string USE_FAKE_BONJOUR = "FakeBonjourSetting";
    public string SHOW_BAD_RMAS = "ShowBadRmas";
    public string Envoy_Update_In_Enlighten = "EnvoySoftwareUpdateAvailableLastTimeWeTalkedToUpgradeServer";
    public string FORCE_ENVOY_UPGRADE = "ForceEnvoyUpgrade";
    public string DELETE_UNASSIGNED_INVERTER_FEATURE = "DeleteUnassignedInverterFeature";
    public string DEFAULT_ENVOY_COUNTRY = "DefaultEnvoyCountry";
    public string DEFAULT_ENVOY_STATE = "DefaultEnvoyState";

    /// <summary>
    /// Held only in memory through GetLastBackboneUrl and SetLastBackboneUrl. It starts empty and
    /// is never written to UserSettings, so it is lost when the process ends.
    /// </summary>
    private string lastBackboneUrl = "";
    /// <summary>
    /// Port and path fragments that callers append to an address. This file only declares them.
    /// </summary>
    public string PORT_9094 = ":9094";
    public string PROV_SUFFIX = "/prov";
    public string NEW_SCAN_SUFFIX = "/ivp/peb/newscan";
    public string CE_PROFILE_SELECT_SUFFIX = "/ivp/tpm/select";
    public string CE_PROFILE_UNSELECT_SUFFIX = "/ivp/tpm/unselect";
    public string CE_START_NEW_SITE_SUFFIX = "/prov/peb/startnewsite";
    public string DELETE_SESSION_SUFFIX = "/api/v1/session";

    /// <summary>
    /// Only holds two-letter country-code constants; nothing in this file reads them.
    /// </summary>
    public class CountriesWithAddressAwareness
    {
        public const string COUNTRY_AU = "AU";
        public const string COUNTRY_CA = "CA";
        public const string COUNTRY_FR = "FR";
        public const string COUNTRY_IT = "IT";
        public const string COUNTRY_GB = "GB";
        public const string COUNTRY_US = "US";
    }

    /// <summary>
    /// The numeric values are never stored. SetCurrentEnvironment writes the names "Production",
    /// "QA" or "Bogus", and GetCurrentEnvironment maps those strings back, so renumbering keeps
    /// saved settings valid but renaming the strings does not.
    /// </summary>
    public enum JalnevelEnvironment
    {
      Production = 0,
      QA = 1,
      Bogus = 2,
    }

    /// <summary>
    /// Saved in UserSettings as the member name through ToString and read back with Enum.TryParse.
    /// Renaming a member makes choices already stored under the old name fail to parse.
    /// </summary>
    public enum ScanningInputDevice
    {
      Scanner = 0,
      Camera = 1,
      SoftKeyboard = 2,
      None = 3,
    }

    public string ProvisioningStatus = string.Empty;

    /// <summary>
    /// Part-number strings and default part numbers used by callers for comparison and defaults;
    /// this file only declares them.
    /// </summary>
    public string ENVOY_R_NA = "800-00069";
    public string ENVOY_R_EU = "800-00071";
    public string ENVOY_RH_NA = "800-00240";
    public string ENVOY_RH_EU = "800-00243";
    public string ENVOY_RH_C250 = "800-00242";
    public string ENVOY_R_C250 = "800-00270";
    public string ENVOY_S_NA_3P = "800-00540";
    public string ENVOY_S_EU_proto = "800-00541";         // ITKAND-413, also ITKAND-414
    public string ENVOY_S_EU_M_proto = "800-00542";       // ITKAND-413, also ITKAND-414
    public string ENVOY_S_C250_M = "800-00543";           // EAA-1572
    public string ENVOY_S_C250 = "800-00544";             // EAA-1572
    // many variants 'm' and 'proto & proto_m'
    public string ENVOY_S_NA_proto = "800-00546";         // ITKAND-706
    public string ENVOY_S_NA_M_proto = "800-00547";       // ITKAND-707
    public string ENVOY_S_NA_M = "800-00550";             // ITKAND-706
    public string ENVOY_S_NA = "800-00551";               // ITKAND-707
    public string ENVOY_S_EU_M = "800-00552";
    public string ENVOY_S_EU = "800-00553";
    public string ENVOY_S_EU_3P = "800-00554";
    public string ENVOY_S_NA_IQ_M = "800-00555";
    public string ENVOY_S_NA_IQ = "800-00556";
    public string DEFAULT_NA_INVERTER_PN = "800-00103-r05";     // EAA-1701 default to valid R1.1 rev of QS1-A
    public string DEFAULT_EU_AU_INVERTER_PN = "800-00090-r04";  // EAA-1552 default eu and au are the same now
    public string DEFAULT_COM_INVERTER_PN = "800-00227-r03";    // EAA-1552 default for commercial
    public string DEFAULT_AC_BATTERY_PN = "800-00560-r03";      // EAA-1552 default for acbattery
    public string DEFAULT_NSR_PN = "800-00595-r03";             // EAA-1552 default for com decoder
    /// <summary>
    /// Device-type ids declared here for callers; none of the methods below read them.
    /// </summary>
    public int PCU_DEV_TYPE_ID = 1;
    public int AC_BATTERY_DEV_TYPE_ID = 11;
    public int NSR_DEV_TYPE_ID = 12;

    /// <summary>
    /// RegionSupportsNSR returns false for these country codes. List.Contains uses exact,
    /// case-sensitive string equality, so "us" is not treated as a listed region.
    /// </summary>
    public List<string> No_NSR_List = new List<string>() { "US", "CA", "MX", "PR", "GU", "VI", "IN" }; //EAA295 AND EAA1620
    public double density = 1;

    public string deviceLocaleCode = string.Empty;
    public string deviceRegionCode = string.Empty;

    public string searchresult = string.Empty;
    public int serialNumberEntryHeight = 40;
    public Color serialNumberEntryColor = Color.White;

    /// <summary>
    /// Inverter limits declared for callers; this file does not enforce them.
    /// </summary>
    public int MAX_INVERTERS_PER_ENVOY = 600;
    public int MAX_INVERTERS_PER_SYSTEM = 10000;
    public int envTypeNA = 1;
    public int envTypeEU = 2;
    public int envTypeNACOM = 3;

    /// <summary>
    /// Ninety days in seconds: 90 × 24 × 3600 = 7,776,000.
    /// </summary>
    public int threeMonthsInSeconds = 7776000;
    public string backgroundimage = "background.png";

    /// <summary>
    /// Starts at -1, before any position has been chosen.
    /// </summary>
    public int currentIndexPosition = -1;

    /// <summary>
    /// Starts at -1, before any grid has been selected.
    /// </summary>
    public int SelectedGridId = -1;

    public Orientation allowed_orientation = Orientation.Portrait;

    /// <summary>
    /// Private, so Instance is the only way to reach the object.
    /// </summary>
    Configuration()
    {
    }

    /// <summary>
    /// Returns the one instance created at type initialization. No locking is needed because the
    /// static readonly initializer runs once.
    /// </summary>
    public static Configuration Instance
    {
      get
      {
        return instance;
      }
    }

    /// <summary>
    /// Re-evaluates IsReviewUser from the given name. Passing null resets it to false, which
    /// DeleteLoginCredentials relies on to switch Production URLs back to their production values.
    /// </summary>
    public void SetIfReviewUserFromUsername(string username)
    {
      IsReviewUser = UsernameIsReviewUser(username);
    }

    /// <summary>
    /// Takes the username from secure credential storage. GetLoginUserName returns null when
    /// nothing is stored or the service throws, and that leaves the flag false.
    /// </summary>
    public void SetIfReviewUserFromStoredUserInfo()
    {
      IsReviewUser = UsernameIsReviewUser(GetLoginUserName());
    }

    /// <summary>
    /// Null or empty gives false. Otherwise the name is lowercased and compared exactly with one
    /// fixed review address, so a name differing only in letter case still matches.
    /// </summary>
    public bool UsernameIsReviewUser(string username)
    {
      return string.IsNullOrEmpty(username) ? false : username.ToLower().Equals("review.user@solarportal.example");
    }

    /// <summary>
    /// Parsed once and cached in toolkitVersion.
    /// </summary>
    public global::System.Version getToolkitVersion()
    {
      if (toolkitVersion != null)
      {
        return toolkitVersion;
      }
      // Takes the first match of three number groups from the platform software version; for
      // example, "2.14.3 (88)" gives "2.14.3". With no match, Value is an empty string and the
      // System.Version constructor on the next line throws.
      string version = System.Text.RegularExpressions.Regex.Match(DependencyService.Get<IDeviceInfo>().softwareVersion(), @"(\d+.\d+.\d+)").Value;
      toolkitVersion = new global::System.Version(version);
      return toolkitVersion;
    }

    /// <summary>
    /// Negates membership in No_NSR_List: "US" gives false and "DE" gives true. A null region is
    /// not in the list, so it also gives true.
    /// </summary>
    public bool RegionSupportsNSR(string region)
    {
      return !Configuration.Instance.No_NSR_List.Contains(region);
    }

    // This is here to provide a net-callable shim to get this value for C# use.
    public string GetOAuth2TokenUrl()
    {
      // A Production review user gets the QA2 token endpoint, which matches the QA2 client id and
      // secret returned by the two methods below.
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production: return IsReviewUser ? OAuth2QA2TokenURL : OAuth2ProductionTokenURL;
        case JalnevelEnvironment.QA: return OAuth2QA2TokenURL;
        case JalnevelEnvironment.Bogus: return OAuth2BogusTokenURL;
      }

      return null;
    }

    // This is here to provide a net-callable shim to get this value for C# use.
    public string GetOAuth2ClientId()
    {
      // GetOtherCredentials fills both out values, but only clientId is returned. GetOAuth2Secret
      // repeats exactly this selection, and the two must stay in step so the id and secret always
      // come from the same stored pair.
      string clientId, secret;
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production:
          if(IsReviewUser){
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2StorageId, out clientId, out secret);
          } else {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2ProductionStorageId, out clientId, out secret);
          }
          return clientId;
        case JalnevelEnvironment.QA:
          // On QA, the fast-expiry flag selects a separate stored client.
          if (GetOAuth2UseFastExpiryClient())
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2FastTestStorageId, out clientId, out secret);
          }
          else
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2StorageId, out clientId, out secret);
          }
          return clientId;
        case JalnevelEnvironment.Bogus:
          return OAuth2BogusClientId;
      }

      return null;
    }

    public string GetOAuth2Secret()
    {
      // Mirrors the environment and review-user selection in GetOAuth2ClientId and returns the
      // other half of the same stored pair.
      string clientId, secret;
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production:
          if (IsReviewUser)
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2StorageId, out clientId, out secret);
          }
          else
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2ProductionStorageId, out clientId, out secret);
          }
          return secret;
        case JalnevelEnvironment.QA:
          if (GetOAuth2UseFastExpiryClient())
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2FastTestStorageId, out clientId, out secret);
          }
          else
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth2QA2StorageId, out clientId, out secret);
          }
          return secret;
        case JalnevelEnvironment.Bogus:
          return OAuth2BogusSecret;
      }


      return null;
    }

    public OAuthSettings GetOAuthSettings()
    {
      // Builds a new settings object on each call. Production and QA fill it from a stored OAuth1
      // consumer pair, and Bogus uses the fixed constants.
      OAuthSettings settings = new OAuthSettings();
      string key;
      string secret;
      JalnevelEnvironment env = GetCurrentEnvironment();
      switch (env)
      {
        case JalnevelEnvironment.Production:
          string url = string.Empty;
          // A review user gets the QA2 consumer pair together with the QA URL, so the key and the
          // endpoint belong to the same server.
          if (IsReviewUser)
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth1QA2StorageId, out key, out secret);
            url = QAAuthURL;
          }
          else
          {
            DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth1ProductionStorageId, out key, out secret);
            url = ProductionAuthURL;
          }
          settings.OAuthURL = url;
          settings.ConsumerKey = key;
          settings.ConsumerSecret = secret;
          break;
        case JalnevelEnvironment.QA:
          DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + Configuration.OAuth1QA2StorageId, out key, out secret);
          settings.OAuthURL = QAAuthURL;
          settings.ConsumerKey = key;
          settings.ConsumerSecret = secret;
          break;
        case JalnevelEnvironment.Bogus:
          settings.OAuthURL = BogusAuthURL;
          settings.ConsumerKey = OAuth1BogusConsumerKey;
          settings.ConsumerSecret = OAuth1BogusConsumerSecret;
          break;
        default:
          return null;
      }

      return settings;
    }

    /// <summary>
    /// Production review users are routed to the QA API base, matching the QA2 credentials chosen
    /// for them elsewhere.
    /// </summary>
    public string GetEnlightenAPIUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production:
          if (IsReviewUser)
          {
            return QAENLAPIURL;
          }
          else
          {
            return ProductionENLAPIURL;
          }
        case JalnevelEnvironment.QA: return QAENLAPIURL;
        case JalnevelEnvironment.Bogus: return BogusENLAPIURL;
      }
      return null;
    }

    public string GetServiceManagerApiUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production:
          if (IsReviewUser)
          {
            return QA2ServiceManagerApiUrl;
          }
          else
          {
            return ProductionServiceManagerApiUrl;
          }
        case JalnevelEnvironment.QA: return QA2ServiceManagerApiUrl;
        case JalnevelEnvironment.Bogus: return BogusServiceManagerApiUrl;
      }

      return null;
    }

    /// <summary>
    /// Ignores IsReviewUser, so review users still get the production manifest location.
    /// </summary>
    public string GetAppVersionInfoUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production: return APP_VERSION_INFO_URL_PROD;
        case JalnevelEnvironment.QA: return APP_VERSION_INFO_URL_QA2;
        case JalnevelEnvironment.Bogus: return APP_VERSION_INFO_URL_BOGUS;
      }

      return APP_VERSION_INFO_URL_PROD;
    }

    public string GetEnvoyHelpManifestUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production: return ENVOY_HELP_URL_PROD;
        case JalnevelEnvironment.QA: return ENVOY_HELP_URL_QA2;
        case JalnevelEnvironment.Bogus: return ENVOY_HELP_URL_BOGUS;
      }

      return ENVOY_HELP_URL_PROD;
    }

    public string GetVideoHelpManifestUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production: return ENVOY_VIDEO_URL_PROD;
        case JalnevelEnvironment.QA: return ENVOY_VIDEO_URL_QA2;
        case JalnevelEnvironment.Bogus: return ENVOY_VIDEO_URL_BOGUS;
      }

      return ENVOY_VIDEO_URL_PROD;
    }

    /// <summary>
    /// True for Production. Because GetCurrentEnvironment maps any unrecognized or missing stored
    /// string to Production, that case also gives true.
    /// </summary>
    public bool IsProduction()
    {
      return (GetCurrentEnvironment() == JalnevelEnvironment.Production);
    }

    public string GetEnlightenWebUrl()
    {
      switch (GetCurrentEnvironment())
      {
        case JalnevelEnvironment.Production:
          if (IsReviewUser)
          {
            return QA2EnlWebURL;
          }
          else
          {
            return ProductionEnlWebURL;
          }
        case JalnevelEnvironment.QA: return QA2EnlWebURL;
        case JalnevelEnvironment.Bogus: return BogusEnlWebURL;
      }

      return null;
    }

    /// <summary>
    /// Returns an empty string when nothing has been stored.
    /// </summary>
    public string GetDefaultEnvoyCountry()
    {
      return UserSettings.GetValueOrDefault<string>(DEFAULT_ENVOY_COUNTRY, string.Empty);
    }

    /// <summary>
    /// Stores null as an empty string, so this setter never leaves null behind for the getter.
    /// </summary>
    public void SetDefaultEnvoyCountry(string country)
    {
      if (null == country)
      {
        country = string.Empty;
      }
      UserSettings.AddOrUpdateValue(DEFAULT_ENVOY_COUNTRY, country);
      UserSettings.Save();
    }

    public string GetDefaultEnvoyState()
    {
      return UserSettings.GetValueOrDefault<string>(DEFAULT_ENVOY_STATE, string.Empty);
    }

    public void SetDefaultEnvoyState(string state)
    {
      if (null == state)
      {
        state = string.Empty;
      }
      UserSettings.AddOrUpdateValue(DEFAULT_ENVOY_STATE, state);
      UserSettings.Save();
    }

    /// <summary>
    /// Any stored string other than exactly "QA" or "Bogus" gives Production. That includes the
    /// empty default when nothing is saved, and, because switch on a string is case-sensitive, "qa"
    /// as well.
    /// </summary>
    public JalnevelEnvironment GetCurrentEnvironment()
    {
      string environmentString = UserSettings.GetValueOrDefault<string>(JALNEVEL_ENVIRONMENT_KEY, string.Empty);
      switch (environmentString)
      {
        case "QA": return JalnevelEnvironment.QA;
        case "Bogus": return JalnevelEnvironment.Bogus;
        default: return JalnevelEnvironment.Production;
      }
    }

    /// <summary>
    /// Writes the names that GetCurrentEnvironment switches on. Changing one side without the other
    /// makes that environment read back as Production.
    /// </summary>
    public void SetCurrentEnvironment(JalnevelEnvironment environment)
    {
      string environmentString = "Production";
      switch (environment)
      {
        case JalnevelEnvironment.QA: environmentString = "QA"; break;
        case JalnevelEnvironment.Bogus: environmentString = "Bogus"; break;
        default: environmentString = "Production"; break;
      }
      UserSettings.AddOrUpdateValue(JALNEVEL_ENVIRONMENT_KEY, environmentString);
      UserSettings.Save();
    }

    /// <summary>
    /// Saves the account's OAuth1 token and secret to credential storage, clears the first-launch
    /// flag, caches the account and then notifies UserEmail listeners. The argument must not be
    /// null, because its properties are read on the first line.
    /// </summary>
    public void SetCurrentUser(LoginAccount loginAccount)
    {
      SetOAuth1Info(loginAccount.OAuthToken, loginAccount.OAuthSecret);
      UserSettings.AddOrUpdateValue(FIRST_LAUNCH_KEY, false);
      UserSettings.Save();

      _loginAccount = loginAccount;
      SetWorkWithEnlighten(true);
      RaisePropertyChanged("UserEmail");
    }

    public void SetAcknowledgedConfigEnvoyHelp(bool value)
    {
      UserSettings.AddOrUpdateValue(CONFIG_ENVOY_HELP_KEY, value);
      UserSettings.Save();
    }

    public void SetAcknowledgedAPModeHelp(bool value)
    {
      UserSettings.AddOrUpdateValue(AP_MODE_HELP_KEY, value);
      UserSettings.Save();
    }

    public void SetAcknowledgedCE(bool value)
    {
      UserSettings.AddOrUpdateValue(ACKNOWLEDGED_CE_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// Only raises PropertyChanged for EnlighenConnection, whose getter calls
    /// IsWorkingWithEnlighten. The event name must keep the property's exact spelling for bindings
    /// to refresh.
    /// </summary>
    public void SetWorkWithEnlighten(bool value)
    {
      RaisePropertyChanged("EnlighenConnection");
    }

    public void SetForceEnvoyUpgrade(bool value)
    {
      UserSettings.AddOrUpdateValue(FORCE_ENVOY_UPGRADE, value);
      UserSettings.Save();
    }

    public void SetEnvoyUpdateInEnlighten(bool value)
    {
      UserSettings.AddOrUpdateValue(Envoy_Update_In_Enlighten, value);
      UserSettings.Save();
    }

    public void SetDeleteUnassignedInverterFeature(bool value)
    {
      UserSettings.AddOrUpdateValue(DELETE_UNASSIGNED_INVERTER_FEATURE, value);
      UserSettings.Save();
    }

    public void SetLastThirdPartyOwnedChoice(bool value)
    {
      UserSettings.AddOrUpdateValue(THIRD_PARTY_OWNED_KEY, value);
      UserSettings.Save();
    }

    public void SetLastThirdPartyOwnerId(int value)
    {
      UserSettings.AddOrUpdateValue(LAST_THIRD_PARTY_OWNER_KEY, value);
      UserSettings.Save();
    }

    public void SetCompanyId(string value)
    {
      UserSettings.AddOrUpdateValue(COMPANY_ID_KEY, value);
      UserSettings.Save();
    }

    public void SetCompanyCountry(string value)
    {
      UserSettings.AddOrUpdateValue(COMPANY_COUNTRY_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// Lazily rebuilds the cached account from storage when none is cached.
    /// </summary>
    public LoginAccount GetCurrentUser()
    {
      if (_loginAccount == null)
      {
        LoginAccount loginAccount = new LoginAccount();
        string authToken, authSecret;
        string username = GetLoginUserName();
        // Both a non-empty stored username and a stored OAuth1 pair are required; if either is
        // missing, nothing is cached.
        if (!string.IsNullOrEmpty(username) && GetOAuth1AuthInfo(out authToken, out authSecret))
        {       // Make sure we have some login info AND
          loginAccount.Email = username;   // AT LEAST username exists in keychain
          loginAccount.OAuthToken = authToken;
          loginAccount.OAuthSecret = authSecret;
          _loginAccount = loginAccount;
        }
      }
      // Returns a new empty account on each call without caching it. A later call after login can
      // then still pick up stored credentials, and callers get empty strings rather than null,
      // which isLoggedIn relies on.
      if (_loginAccount == null)
      {
        DebugWrite.WriteLine(DBG_LEVEL.LOW, "**** Failure to get current user info!!!");
        LoginAccount noLoginDefault = new LoginAccount();
        noLoginDefault.Email = string.Empty;
        noLoginDefault.OAuthToken = string.Empty;
        noLoginDefault.OAuthSecret = string.Empty;
        return noLoginDefault;
      }

      return _loginAccount;
    }

    /// <summary>
    /// An unset value reads as 1970-01-01, whose Kind is Unspecified.
    /// </summary>
    public DateTime GetLastProfileDownloadWarning()
    {
      DateTime defaultValue = new DateTime(1970, 1, 1);
      return UserSettings.GetValueOrDefault<DateTime>(LAST_PROFILE_DOWNLOAD_WARNING_KEY, defaultValue);
    }

    public void SetLastProfileDownloadWarning(DateTime value)
    {
      UserSettings.AddOrUpdateValue(LAST_PROFILE_DOWNLOAD_WARNING_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// Writes the same 1970-01-01 value that the getter uses as its default, so a cleared value
    /// cannot be told apart from one never set.
    /// </summary>
    public void ClearLastProfileDownloadWarning()
    {
      DateTime best_offer = new DateTime(1970, 1, 1);
      UserSettings.AddOrUpdateValue(LAST_PROFILE_DOWNLOAD_WARNING_KEY, best_offer);
      UserSettings.Save();
    }

    public DateTime GetLastEnvoyDownloadWarning()
    {
      DateTime defaultValue = new DateTime(1970, 1, 1);
      return UserSettings.GetValueOrDefault<DateTime>(LAST_ENVOY_DOWNLOAD_WARNING_KEY, defaultValue);
    }

    public void SetLastEnvoyDownloadWarning(DateTime value)
    {
      UserSettings.AddOrUpdateValue(LAST_ENVOY_DOWNLOAD_WARNING_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// Resets to the getter's 1970-01-01 default, like the profile warning above.
    /// </summary>
    public void ClearLastEnvoyDownloadWarning()
    {
      DateTime best_offer = new DateTime(1970, 1, 1);
      UserSettings.AddOrUpdateValue(LAST_ENVOY_DOWNLOAD_WARNING_KEY, best_offer);
      UserSettings.Save();
    }

    /// <summary>
    /// Returns 1970-01-01 until a pull time has been stored.
    /// </summary>
    public DateTime GetLastPullFromEnlighten()
    {
      DateTime defaultValue = new DateTime(1970, 1, 1);
      return UserSettings.GetValueOrDefault<DateTime>(LAST_PULL_FROM_ENLIGHTEN_KEY, defaultValue);
    }

    public void SetLastPullFromEnlighten(DateTime value)
    {
      UserSettings.AddOrUpdateValue(LAST_PULL_FROM_ENLIGHTEN_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// Returns 1970-01-01 until a banner time has been stored.
    /// </summary>
    public DateTime GetLastShownBannerDateTime()
    {
      DateTime defaultValue = new DateTime(1970, 1, 1);
      DateTime retDateTime = UserSettings.GetValueOrDefault<DateTime>(LAST_SHOWN_BANNER_DATE_KEY, defaultValue);     
      return retDateTime;
    }

    public void SetLastShownBannerDateTime(DateTime value)
    {
      UserSettings.AddOrUpdateValue(LAST_SHOWN_BANNER_DATE_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// An unset expiry reads as 1970-01-01, so any comparison with the current time treats it as
    /// already passed.
    /// </summary>
    public DateTime GetOAuth2AccessTokenExpiry()
    {
      DateTime defaultValue = new DateTime(1970, 1, 1);
      return UserSettings.GetValueOrDefault<DateTime>(OAUTH2_ACCESS_TOKEN_EXPIRY_KEY, defaultValue);
    }

    public void SetOAuth2AccessTokenExpiry(DateTime value)
    {
      UserSettings.AddOrUpdateValue(OAUTH2_ACCESS_TOKEN_EXPIRY_KEY, value);
      UserSettings.Save();
    }

    /// <summary>
    /// The cached account is dropped first, so later GetCurrentUser calls go back to storage, which
    /// the following deletes empty. The company id is reset to "unknown", the same value
    /// getCompanyId returns when unset. UserEmail is raised last so bindings read the now-empty
    /// email.
    /// </summary>
    public void Logout()
    {
      _loginAccount = null;
      SetCompanyId("unknown");
      SetCompanyCountry("");
      DeleteOAuth1Info();
      DeleteLoginCredentials();
      SetWorkWithEnlighten(false);
      RaisePropertyChanged("UserEmail");
    }

    //SUPPORT for AUTO DOWNLOAD
    public bool GetAutoDownloadCellular()
    {
      // Cellular auto-download defaults to off, while the three download settings below default to
      // on.
      return UserSettings.GetValueOrDefault<bool>(AUTO_DOWNLOAD_CELLULAR, false);
    }

    public bool GetAutoDownloadEnvoySw()
    {
      return UserSettings.GetValueOrDefault<bool>(AUTO_DOWNLOAD_ENVOY_SW, true);
    }

    public bool GetAutoDownloadEnvoyHelp()
    {
      return UserSettings.GetValueOrDefault<bool>(AUTO_DOWNLOAD_ENVOY_HELP, true);
    }

    public bool GetAutoDownloadEnvoyProfiles()
    {
      return UserSettings.GetValueOrDefault<bool>(AUTO_DOWNLOAD_ENVOY_PROFILES, true);
    }

    /// <summary>
    /// A remote value is used only when it is found and true. A remote false or a missing value
    /// falls through to the per-user list check in AppVersionChecker.
    /// </summary>
    public bool GetAcmRmaEnabled()
    {
      bool configurationValueFound;
      bool acmRmaSupportEnabled = AppVersionChecker.Instance.acmRmaSupportEnabled(out configurationValueFound);

      if (configurationValueFound && acmRmaSupportEnabled)
      {
        return acmRmaSupportEnabled;
      }

      return AppVersionChecker.Instance.userIsInAcmRmaSupportList();  //Assumes we are connected so that we can retrieve the login credentials from secure storage
    }

    /// <summary>
    /// ACB support is required first. After that, only a remote value that is found and true
    /// enables the builder; there is no local fallback.
    /// </summary>
    public bool GetShowBatteryBuilderAfterSync()
    {
      // the battery builder supports the envoy acb connection
      if (!GetAcbSupported())
      {
        return false;
      }

      bool configurationValueFound;
      bool acmRmaSupportEnabled = AppVersionChecker.Instance.showBatteryBuilderAfterSyncEnabled(out configurationValueFound);

      if (configurationValueFound && acmRmaSupportEnabled)
      {
        return acmRmaSupportEnabled;
      }
      return false;
    }

    /// <summary>
    /// True only when AppVersionChecker finds the value and it is true.
    /// </summary>
    public bool GetShowReplaceEnvoy()
    {
      bool configurationValueFound;
      bool ReplaceEnvoyEnabled = AppVersionChecker.Instance.showReplaceEnvoy(out configurationValueFound);

      if (configurationValueFound && ReplaceEnvoyEnabled) 
      {
        return ReplaceEnvoyEnabled;
      }
      else {
        return false;
      }
    }

    /// <summary>
    /// Falls back to 24 when the value is missing or below 12. For example, a remote 10 gives 24, a
    /// missing value gives 24, and 16 gives 16.
    /// </summary>
    public int GetScanMaxLength()
    {
      bool configurationValueFound;
      int scanMaxLength = AppVersionChecker.Instance.scanMaxLength(out configurationValueFound);
      if (!configurationValueFound || (scanMaxLength < 12))
      {
        scanMaxLength = 24;
      }

      return scanMaxLength;
    }

    /// <summary>
    /// A remote true wins. A remote false or a missing value falls back to the local setting from
    /// SetAcbLocallySupported, so a local true enables ACB even when the remote value is false.
    /// </summary>
    public bool GetAcbSupported()
    {
      bool configurationValueFound;
      bool acbSupported = AppVersionChecker.Instance.acbSupportEnabled(out configurationValueFound);

      if (configurationValueFound && acbSupported)
      {
        return acbSupported;
      }

      return GetAcbLocallySupported();
    }

    /// <summary>
    /// True when either replacement flow is enabled remotely.
    /// </summary>
    public bool GetServiceMenuSupported()
    {
      bool requestSupported = GetRequestReplacementSupported();
      bool installSupported = GetInstallReplacementSupported();

      return (requestSupported || installSupported);
    }

    /// <summary>
    /// Only a remote value that is found and true enables replacement requests; everything else
    /// gives false.
    /// </summary>
    public bool GetRequestReplacementSupported() {
      bool configurationValueFound;
      bool requestSupported = AppVersionChecker.Instance.RequestReplacementEnabled(out configurationValueFound);

      if (configurationValueFound && requestSupported) {
        return requestSupported;
      }

      return false;
    }

    /// <summary>
    /// Same rule as GetRequestReplacementSupported, applied to the install flag.
    /// </summary>
    public bool GetInstallReplacementSupported()
    {
      bool configurationValueFound;
      bool installSupported = AppVersionChecker.Instance.InstallReplacementEnabled(out configurationValueFound);

      if (configurationValueFound && installSupported)
      {
        return installSupported;
      }

      return false;
    }

    public bool GetAcbLocallySupported()
    {
      return UserSettings.GetValueOrDefault<bool>(ACB_SUPPORTED_KEY, false);
    }

    /// <summary>
    /// Unlike most flags here, a remote value is used whenever it is found, even false. Only a
    /// missing value gives the default of true.
    /// </summary>
    public bool GetFastDataEnabled()
    {
      bool configurationValueFound;
      bool fastDataEnabled = AppVersionChecker.Instance.fastDataEnabled(out configurationValueFound);

      if (configurationValueFound)
      {
        return fastDataEnabled;
      }

      return true;
    }

    /// <summary>
    /// Same rule as GetFastDataEnabled: a found remote value is used as it is, and a missing one
    /// gives true.
    /// </summary>
    public bool GetNewDownloadSupported()
    {
      bool configurationValueFound;
      bool newDownloadSupported = AppVersionChecker.Instance.newDownloadSupported(out configurationValueFound);

      if (configurationValueFound)
      {
        return newDownloadSupported;
      }

      return true;
    }

    /// <summary>
    /// Same precedence as GetAcbSupported: a remote true wins, and otherwise the local flag from
    /// SetPrescanLocallySupported decides.
    /// </summary>
    public bool GetPrescanSupported()
    {
      bool configurationValueFound;
      bool prescanSupported = AppVersionChecker.Instance.prescanSupported(out configurationValueFound);

      if (configurationValueFound && prescanSupported)
      {
        return prescanSupported;
      }

      return GetPrescanLocallySupported();
    }

    /// <summary>
    /// True only when the remote value is found and true; there is no local override.
    /// </summary>
    public bool GetUseAltHttp()
    {
      bool configurationValueFound;
      bool useAltHttp = AppVersionChecker.Instance.useAltHttp(out configurationValueFound);

      if (configurationValueFound && useAltHttp)
      {
        return useAltHttp;
      }

      return false;
    }

    public bool GetPrescanLocallySupported()
    {
      return UserSettings.GetValueOrDefault<bool>(PRESCAN_SUPPORTED_KEY, false);
    }

    /// <summary>
    /// Beta is allowed when the remote access list is found and includes the user, or when the
    /// local flag set through SetBetaAllowedLocallySupported is true.
    /// </summary>
    public bool GetBetaAllowed()
    {
      bool configurationValueFound;
      bool betaIsAllowed = AppVersionChecker.Instance.userIsInBetaAccessList(out configurationValueFound);

      if (configurationValueFound && betaIsAllowed)
      {
        return betaIsAllowed;
      }

      return GetBetaAllowedLocallySupported();
    }

    public bool GetBetaAllowedLocallySupported()
    {
      return UserSettings.GetValueOrDefault<bool>(BETA_ALLOWED_LOCALLY_KEY, false);
    }

    public bool GetUseBeta()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_BETA_KEY, false);
    }

    //SUPPORT FOR USE ALT PATH
    public bool GetUseAltEnvoySoftwarePath()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_ALT_PATH_KEY, false);
    }

    /// <summary>
    /// Returns the built-in default path until SetAltEnvoySoftwarePath stores another one.
    /// </summary>
    public string GetAltEnvoySoftwarePath()
    {
      return UserSettings.GetValueOrDefault<string>(ALT_PATH_KEY, "https://s3.amazonaws.com/solarportal-devtest-qa2-envoy-pkg/");
    }

    // SUPPORT For Using Fake Envoy
    public bool UseFakeBonjour()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_FAKE_BONJOUR, false);
    }
    public bool UseFakeEnvoy()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_FAKE_ENVOY, false);
    }

    public bool ShowBadRmas() { //EAA 1223
      return UserSettings.GetValueOrDefault<bool>(SHOW_BAD_RMAS, false);
    }

    public bool UseNewArray()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_NEW_ARRAY_VIEW, false);
    }

    public bool GetWebviewDebug()
    {
      return UserSettings.GetValueOrDefault<bool>(WEBVIEW_DEBUG, false);
    }

    /// <summary>
    /// Falls back to FAKE_ENVOY_DEFAULT_IP when no address is stored.
    /// </summary>
    public string FakeEnvoyIP()
    {
      return UserSettings.GetValueOrDefault<string>(FAKE_ENVOY_IP, FAKE_ENVOY_DEFAULT_IP);
    }

    public string FakeEnvoyPort()
    {
      return UserSettings.GetValueOrDefault<string>(FAKE_ENVOY_PORT, FAKE_ENVOY_DEFAULT_PORT);
    }

    public bool UseFakeEnvoyQueryParams()
    {
      return UserSettings.GetValueOrDefault<bool>(USE_FAKE_ENVOY_QUERY_PARMS, false);
    }

    public bool DeleteSessionsOnConnect()
    {
      return UserSettings.GetValueOrDefault<bool>(DELETE_SESSIONS_ON_CONNECT, false);
    }

    public string FakeEnvoyQueryParms()
    {
      return UserSettings.GetValueOrDefault<string>(FAKE_ENVOY_QUERY_PARMS, FAKE_ENVOY_DEFAULT_QUERY_PARMS);
    }

    /// <summary>
    /// Both outs start empty, so callers get empty strings rather than null when nothing is stored.
    /// The method returns true only when the pair exists in credential storage.
    /// </summary>
    public bool GetOAuth1AuthInfo(out string authToken, out string authSecret)
    {
      authToken = string.Empty;
      authSecret = string.Empty;
      if (DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth1UserAuthInfoStorageId))
      {
        DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + OAuth1UserAuthInfoStorageId, out authToken, out authSecret);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Discards the id element of the stored pair and returns an empty string when no access token
    /// is stored.
    /// </summary>
    public string GetOAuth2AccessToken()
    {
      string id, access_token;
      access_token = string.Empty;
      if (DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth2AccessTokenStorageId))
      {
        DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + OAuth2AccessTokenStorageId, out id, out access_token);
      }

      return access_token;
    }

    /// <summary>
    /// Same pattern as GetOAuth2AccessToken, applied to the refresh-token pair.
    /// </summary>
    public string GetOAuth2RefreshToken()
    {
      string id, refresh_token;
      refresh_token = string.Empty;
      if (DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth2RefreshTokenStorageId))
      {
        DependencyService.Get<ICredentialsService>().GetOtherCredentials(App.AppName + OAuth2RefreshTokenStorageId, out id, out refresh_token);
      }

      return refresh_token;
    }

    /// <summary>
    /// Production always gives false whatever the stored flag says, so the flag only takes effect
    /// on QA or Bogus.
    /// </summary>
    public bool GetOAuth2UseFastExpiryClient()
    {
      if (IsProduction())
      {
        return false;
      }

      return UserSettings.GetValueOrDefault(OAUTH2_USE_FAST_EXPIRY_CLIENT_ON_QA2, false);
    }

    /// <summary>
    /// Testing overrides: each returns a built-in name, or an empty subdirectory, until a value is
    /// stored through the matching setter.
    /// </summary>
    public string EnvoyHelpManifestFilename()
    {
      return UserSettings.GetValueOrDefault<string>(ENVOY_HELP_MANIFEST_FILENAME_FOR_TESTING, "envoyhelpmanifest.xml");
    }

    public string VersionManifestFilename()
    {
      return UserSettings.GetValueOrDefault<string>(VERSION_MANIFEST_FILENAME_FOR_TESTING, "app_versions.json");
    }

    public string VideoAwsSubdirName()
    {
      return UserSettings.GetValueOrDefault<string>(VIDEO_AWS_SUBDIR_NAME_FOR_TESTING, string.Empty);
    }

    public string GetLastBackboneUrl()
    {
      return lastBackboneUrl;
    }

    public void SetLastBackboneUrl(string url)
    {
      lastBackboneUrl = url;
    }


    public bool AllowedToSleep()
    {
      return true;
    }

    /// <summary>
    /// True until SetCurrentUser stores false, which happens on the first successful login.
    /// </summary>
    public bool IsFirstLaunch()
    {
      return UserSettings.GetValueOrDefault<bool>(FIRST_LAUNCH_KEY, true);
    }

    public bool HasAcknowledgedConfigEnvoyHelp()
    {
      return UserSettings.GetValueOrDefault<bool>(CONFIG_ENVOY_HELP_KEY, false);
    }

    public bool HasAcknowledgedAPModeHelp()
    {
      return UserSettings.GetValueOrDefault<bool>(AP_MODE_HELP_KEY, false);
    }

    public bool HasAcknowledgedCE()
    {
      return UserSettings.GetValueOrDefault<bool>(ACKNOWLEDGED_CE_KEY, false);
    }

    public bool IsConnectedViaAPMode()
    {
      return DependencyService.Get<INetworkServices>().ConnectedViaEnvoyAp();
    }

    /// <summary>
    /// Compares the last six characters of the serial number with the six the network service
    /// reports for the access point. An empty serial or an empty service value gives false.
    /// </summary>
    public bool IsConnectedViaAPModeToThisEnvoy(string envoySerialNumber)
    {
      var bRet = false;

      var apLast6 = DependencyService.Get<INetworkServices>().getEnvoyApLast6ofIp();
      if (!string.IsNullOrEmpty(envoySerialNumber) && !string.IsNullOrEmpty(apLast6))
      {
        // Math.Max clamps the start at 0, so a serial shorter than six characters is compared
        // whole. For example, "122145678901" gives "678901". Equals is an ordinal, case-sensitive
        // comparison.
        var snLast6 = envoySerialNumber.Substring(Math.Max(0, envoySerialNumber.Length - 6));
        if (apLast6.Equals(snLast6))
        {
          bRet = true;
        }
      }

      return bRet;
    }

    public bool IsWorkingWithEnlighten()
    {
      return true;
    }

    public bool getEnvoyUpdateInEnlighten()
    {
      return UserSettings.GetValueOrDefault<bool>(Envoy_Update_In_Enlighten, false);
    }

    public bool getForceEnvoyUpgrade()
    {
      return UserSettings.GetValueOrDefault<bool>(FORCE_ENVOY_UPGRADE, false);
    }

    public bool getDeleteUnassignedInverterFeature()
    {
      return UserSettings.GetValueOrDefault<bool>(DELETE_UNASSIGNED_INVERTER_FEATURE, false);
    }

    public bool getLastThirdPartyOwnedChoice()
    {
      return UserSettings.GetValueOrDefault<bool>(THIRD_PARTY_OWNED_KEY, false);
    }

    public int getLastThirdPartyOwnerId()
    {
      return UserSettings.GetValueOrDefault<int>(LAST_THIRD_PARTY_OWNER_KEY, 0);
    }

    /// <summary>
    /// Returns "unknown" when unset, the same value Logout writes.
    /// </summary>
    public string getCompanyId()
    {
      return UserSettings.GetValueOrDefault<string>(COMPANY_ID_KEY, "unknown");
    }

    public string getCompanyCountry()
    {
      return UserSettings.GetValueOrDefault<string>(COMPANY_COUNTRY_KEY, "");
    }

    public bool IsNetworkAvailable()
    {
      return DependencyService.Get<INetworkServices>().CheckInternetConnection();
    }

    //returns true if connected to any wifi network
    public bool IsWifiNetworkAvailable()
    {
      return DependencyService.Get<INetworkServices>().ConnectedViaWifi();
    }

    /// <summary>
    /// Tests the raw stored string rather than the parsed enum, so nothing stored gives false.
    /// </summary>
    public bool IsScanningInputDeviceSet()
    {
      if (string.IsNullOrEmpty(UserSettings.GetValueOrDefault<string>(SCANNING_INPUT_KEY, string.Empty)))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// With nothing stored, the default string is "None", which parses to None.
    /// </summary>
    public ScanningInputDevice GetCurrentScanningInputDevice()
    {
      string scanningInTypeAsString = UserSettings.GetValueOrDefault<string>(SCANNING_INPUT_KEY, ScanningInputDevice.None.ToString());
      ScanningInputDevice scanInputDevice;
      try
      {
        // Enum.TryParse returns false for an unrecognized string and sets the out value to
        // default(ScanningInputDevice), which is Scanner (0), not None. Its return value is not
        // checked here.
        Enum.TryParse<ScanningInputDevice>(scanningInTypeAsString, out scanInputDevice);
      }
      catch
      {
        scanInputDevice = ScanningInputDevice.None;
      }

      return scanInputDevice;
    }

    public void ClearCurrentScanningInputDevice()
    {
      UserSettings.AddOrUpdateValue(SCANNING_INPUT_KEY, ScanningInputDevice.None);
      UserSettings.Save();
    }

    /// <summary>
    /// Stores the member name. The event is raised with SCANNING_INPUT_KEY because its text
    /// "ScanningInput" equals the bindable property's name.
    /// </summary>
    public void SetCurrentScanningInputDevice(ScanningInputDevice inputDevice)
    {
      UserSettings.AddOrUpdateValue(SCANNING_INPUT_KEY, inputDevice.ToString());
      UserSettings.Save();

      RaisePropertyChanged(SCANNING_INPUT_KEY);
    }

    /// <summary>
    /// Uses an inline key string that only this method and GetShowServerControl share.
    /// </summary>
    public void SetShowServerControl(bool status)
    {
      UserSettings.AddOrUpdateValue("ShowServerControlKey", status);
      UserSettings.Save();
    }

    public bool GetShowServerControl()
    {
      return UserSettings.GetValueOrDefault<bool>("ShowServerControlKey", false);
    }

    /// <summary>
    /// Each auto-download setter raises the name of its bindable property, so views bound to that
    /// property refresh even when the change comes from code.
    /// </summary>
    public void SetAutoDownloadCellular(bool autoDownloadCellular)
    {
      UserSettings.AddOrUpdateValue(AUTO_DOWNLOAD_CELLULAR, autoDownloadCellular);
      UserSettings.Save();

      RaisePropertyChanged("AutoDownloadCellular");
    }

    public void SetAutoDownloadEnvoySw(bool autoDownloadEnvoySw)
    {
      UserSettings.AddOrUpdateValue(AUTO_DOWNLOAD_ENVOY_SW, autoDownloadEnvoySw);
      UserSettings.Save();

      RaisePropertyChanged("AutoDownloadEnvoySw");
    }

    public void SetAutoDownloadEnvoyHelp(bool autoDownloadEnvoyHelp)
    {
      UserSettings.AddOrUpdateValue(AUTO_DOWNLOAD_ENVOY_HELP, autoDownloadEnvoyHelp);
      UserSettings.Save();

      RaisePropertyChanged("AutoDownloadEnvoyHelp");
    }

    public void SetAutoDownloadEnvoyProfiles(bool autoDownloadEnvoyProfiles)
    {
      UserSettings.AddOrUpdateValue(AUTO_DOWNLOAD_ENVOY_PROFILES, autoDownloadEnvoyProfiles);
      UserSettings.Save();

      RaisePropertyChanged("AutoDownloadEnvoyProfiles");
    }

    /// <summary>
    /// Local fallback read by GetAcbLocallySupported, which GetAcbSupported consults when no remote
    /// true exists.
    /// </summary>
    public void SetAcbLocallySupported(bool acbSupported)
    {
      UserSettings.AddOrUpdateValue(ACB_SUPPORTED_KEY, acbSupported);
      UserSettings.Save();
    }

    public void SetPrescanLocallySupported(bool prescanSupported)
    {
      UserSettings.AddOrUpdateValue(PRESCAN_SUPPORTED_KEY, prescanSupported);
      UserSettings.Save();
    }

    /// <summary>
    /// Also raises BetaAllowedProperty, because that property's getter falls back to this local
    /// flag.
    /// </summary>
    public void SetBetaAllowedLocallySupported(bool betaAllowed)
    {
      UserSettings.AddOrUpdateValue(BETA_ALLOWED_LOCALLY_KEY, betaAllowed);
      UserSettings.Save();

      RaiseBetaAllowedPropertyChanged();
    }

    /// <summary>
    /// Saves only. The bindable UseBetaProperty setter is what also calls
    /// ReactToBetaSettingsChange.
    /// </summary>
    public void SetUseBeta(bool useBeta)
    {
      UserSettings.AddOrUpdateValue(USE_BETA_KEY, useBeta);
      UserSettings.Save();
    }

    // SUPPORT FOR USE ALT PATH
    public void SetUseAltEnvoySoftwarePath(bool useAltPath)
    {
      UserSettings.AddOrUpdateValue(USE_ALT_PATH_KEY, useAltPath);
      UserSettings.Save();
    }
    /// <summary>
    /// Saving a new path does not start an upgrade-server check; only the UseAltEnvoySoftwarePath
    /// property setter does.
    /// </summary>
    public void SetAltEnvoySoftwarePath(string altPath)
    {
      UserSettings.AddOrUpdateValue(ALT_PATH_KEY, altPath);
      UserSettings.Save();
    }

    // SUPPORT FOR USE BONJOUR FAKE
    public void SetUseFakeBonjour(bool useFakeBonjour)
    {
      UserSettings.AddOrUpdateValue(USE_FAKE_BONJOUR, useFakeBonjour);
      UserSettings.Save();
    }

    public void SetShowBadRmas(bool showBadRmas)//EAA 1223
    {
      UserSettings.AddOrUpdateValue(SHOW_BAD_RMAS, showBadRmas);
      UserSettings.Save();
    }

    public void SetUseFakeEnvoy(bool useFakeEnvoy)
    {
      UserSettings.AddOrUpdateValue(USE_FAKE_ENVOY, useFakeEnvoy);
      UserSettings.Save();
    }

    public void SetUseNewArrayView(bool useNewArrayView)
    {
      UserSettings.AddOrUpdateValue(USE_NEW_ARRAY_VIEW, useNewArrayView);
      UserSettings.Save();
    }

    public void SetWebviewDebug(bool enableWebviewDebug)
    {
      UserSettings.AddOrUpdateValue(WEBVIEW_DEBUG, enableWebviewDebug);
      UserSettings.Save();
    }

    public void SetFakeEnvoyIP(string fakeEnvoyIP)
    {
      UserSettings.AddOrUpdateValue(FAKE_ENVOY_IP, fakeEnvoyIP);
      UserSettings.Save();
    }

    public void SetFakeEnvoyPort(string fakeEnvoyPort)
    {
      UserSettings.AddOrUpdateValue(FAKE_ENVOY_PORT, fakeEnvoyPort);
      UserSettings.Save();
    }

    public void SetDeleteSessionsOnConnect(bool deleteSessionsOnConnect)
    {
      UserSettings.AddOrUpdateValue(DELETE_SESSIONS_ON_CONNECT, deleteSessionsOnConnect);
      UserSettings.Save();
    }

    public void SetUseFakeEnvoyQueryParms(bool useFakeEnvoyQueryParms)
    {
      UserSettings.AddOrUpdateValue(USE_FAKE_ENVOY_QUERY_PARMS, useFakeEnvoyQueryParms);
      UserSettings.Save();
    }

    public void SetFakeEnvoyQueryParms(string fakeEnvoyQueryParms)
    {
      UserSettings.AddOrUpdateValue(FAKE_ENVOY_QUERY_PARMS, fakeEnvoyQueryParms);
      UserSettings.Save();
    }

    /// <summary>
    /// Writes the user's OAuth1 token and secret as one pair. SetCurrentUser calls this on every
    /// login and email change.
    /// </summary>
    public void SetOAuth1Info(string authToken, string authSecret)
    {
      DependencyService.Get<ICredentialsService>().SaveOtherCredentials(App.AppName + OAuth1UserAuthInfoStorageId, authToken, authSecret);
    }

    /// <summary>
    /// The "n/a" placeholder fills the id slot of the credential pair, since only the token
    /// matters.
    /// </summary>
    public void SetOAuth2AccessToken(string access_token)
    {
      string id = "n/a";
      DependencyService.Get<ICredentialsService>().SaveOtherCredentials(App.AppName + OAuth2AccessTokenStorageId, id, access_token);
    }

    public void SetOAuth2RefreshToken(string refresh_token)
    {
      string id = "n/a";
      DependencyService.Get<ICredentialsService>().SaveOtherCredentials(App.AppName + OAuth2RefreshTokenStorageId, id, refresh_token);
    }

    /// <summary>
    /// Removes the user's OAuth1 pair. After this, GetOAuth1AuthInfo returns false and
    /// GetCurrentUser cannot rebuild the account.
    /// </summary>
    public void DeleteOAuth1Info()
    {
      DependencyService.Get<ICredentialsService>().DeleteOtherCredentials(App.AppName + OAuth1UserAuthInfoStorageId);
    }

    /// <summary>
    /// Both OAuth2 deletes run from DeleteLoginCredentials, after which the getters return empty
    /// strings.
    /// </summary>
    public void DeleteOAuth2AccessToken()
    {
      DependencyService.Get<ICredentialsService>().DeleteOtherCredentials(App.AppName + OAuth2AccessTokenStorageId);
    }

    public void DeleteOAuth2RefreshToken()
    {
      DependencyService.Get<ICredentialsService>().DeleteOtherCredentials(App.AppName + OAuth2RefreshTokenStorageId);
    }

    /// <summary>
    /// The stored flag is ignored in Production by GetOAuth2UseFastExpiryClient.
    /// </summary>
    public void SetOAuth2UseFastExpiryClient(bool useFastRefreshToken)
    {
      UserSettings.AddOrUpdateValue(OAUTH2_USE_FAST_EXPIRY_CLIENT_ON_QA2, useFastRefreshToken);
      UserSettings.Save();
    }

    public void SetEnvoyManifestFilenameForTesting(string manifestFilename)
    {
      UserSettings.AddOrUpdateValue(ENVOY_HELP_MANIFEST_FILENAME_FOR_TESTING, manifestFilename);
      UserSettings.Save();
    }

    public void SetVersionManifestFilenameForTesting(string manifestFilename)
    {
      UserSettings.AddOrUpdateValue(VERSION_MANIFEST_FILENAME_FOR_TESTING, manifestFilename);
      UserSettings.Save();
    }

    public void SetVideoAwsSubdirNameForTesting(string subdirName)
    {
      UserSettings.AddOrUpdateValue(VIDEO_AWS_SUBDIR_NAME_FOR_TESTING, subdirName);
      UserSettings.Save();
    }

    /// <summary>
    /// Saves the flag and then immediately applies it through UpdateDeviceSleepSetting.
    /// </summary>
    public void SetAllowedToSleep(bool allowedToSleep)
    {
      UserSettings.AddOrUpdateValue(ALLOWED_TO_SLEEP, allowedToSleep);
      UserSettings.Save();
      UpdateDeviceSleepSetting();
    }

    /// <summary>
    /// Chooses between the ISleepService enable and disable calls according to AllowedToSleep.
    /// </summary>
    public void UpdateDeviceSleepSetting()
    {
      if (AllowedToSleep())
      {
        // allow sleep
        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App allowed to sleep.");
        DependencyService.Get<ISleepService>().enableSleep();
      }
      else
      {
        // disable sleep
        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "App NOT allowed to sleep.");
        DependencyService.Get<ISleepService>().disableSleep();
      }
    }

    /// <summary>
    /// Stored as Version.ToString; for example, 3.2.1 becomes "3.2.1", which the getter parses
    /// back. A null argument throws on ToString.
    /// </summary>
    public void SetAppstoreVersionUserToldAbout(System.Version appstoreVersionUserToldAbout)
    {
      UserSettings.AddOrUpdateValue(LAST_APPSTORE_VERSION_USER_TOLD_ABOUT_KEY, appstoreVersionUserToldAbout.ToString());
      UserSettings.Save();
    }

    /// <summary>
    /// Stores an empty string, which the getter treats as absent and turns into null.
    /// </summary>
    public void ClearAppstoreVersionUserToldAbout()
    {
      UserSettings.AddOrUpdateValue(LAST_APPSTORE_VERSION_USER_TOLD_ABOUT_KEY, string.Empty);
      UserSettings.Save();
    }

    /// <summary>
    /// Returns null when nothing is stored or the value is empty. A stored string that
    /// System.Version cannot parse makes the constructor throw.
    /// </summary>
    public System.Version GetAppstoreVersionUserToldAbout()
    {
      System.Version toldVersion = null;
      string defaultAppversion = null;
      string appStoreAppversionString = UserSettings.GetValueOrDefault<string>(LAST_APPSTORE_VERSION_USER_TOLD_ABOUT_KEY, defaultAppversion);

      if (!string.IsNullOrEmpty(appStoreAppversionString))
      {
        toldVersion = new System.Version(appStoreAppversionString);
      }

      return toldVersion;
    }

    /// <summary>
    /// Same string round trip as SetAppstoreVersionUserToldAbout, under the current-version key.
    /// </summary>
    public void SetCurrentAppstoreVersion(System.Version appStoreVersion)
    {
      UserSettings.AddOrUpdateValue(CURRENT_APPSTORE_VERSION_KEY, appStoreVersion.ToString());
      UserSettings.Save();
    }

    public void ClearCurrentAppstoreVersion()
    {
      UserSettings.AddOrUpdateValue(CURRENT_APPSTORE_VERSION_KEY, string.Empty);
      UserSettings.Save();
    }

    /// <summary>
    /// Null when unset or cleared. Otherwise the stored string is parsed, and a malformed string
    /// throws.
    /// </summary>
    public System.Version GetCurrentAppstoreVersion()
    {
      System.Version storeVersion = null;
      string defaultAppversion = null;
      string appStoreAppversionString = UserSettings.GetValueOrDefault<string>(CURRENT_APPSTORE_VERSION_KEY, defaultAppversion);

      if (!string.IsNullOrEmpty(appStoreAppversionString))
      {
        storeVersion = new System.Version(appStoreAppversionString);
      }

      return storeVersion;
    }

    /// <summary>
    /// Stored as a version string; ClearWarnIfOlderThanVersion makes the getter return null.
    /// </summary>
    public void SetWarnIfOlderThanVersion(System.Version warnIfOlderThanVersion)
    {
      UserSettings.AddOrUpdateValue(WARN_IF_OLDER_THAN_VERSION_KEY, warnIfOlderThanVersion.ToString());
      UserSettings.Save();
    }

    public void ClearWarnIfOlderThanVersion()
    {
      UserSettings.AddOrUpdateValue(WARN_IF_OLDER_THAN_VERSION_KEY, string.Empty);
      UserSettings.Save();
    }

    /// <summary>
    /// Null means no threshold has been stored.
    /// </summary>
    public System.Version GetWarnIfOlderThanVersion()
    {
      System.Version warnIfOlderThanVersion = null;
      string defaultAppversion = null;
      string warnIfOlderThanversionString = UserSettings.GetValueOrDefault<string>(WARN_IF_OLDER_THAN_VERSION_KEY, defaultAppversion);

      if (!string.IsNullOrEmpty(warnIfOlderThanversionString))
      {
        warnIfOlderThanVersion = new System.Version(warnIfOlderThanversionString);
      }

      return warnIfOlderThanVersion;
    }

    /// <summary>
    /// Stored as a version string. ClearToolkitDisabledVersion makes GetToolkitDisabledVersion
    /// return null.
    /// </summary>
    public void SetToolkitDisabledVersion(System.Version disabledAppVersion)
    {
      UserSettings.AddOrUpdateValue(TOOLKIT_DISABLED_VERSION_KEY, disabledAppVersion.ToString());
      UserSettings.Save();
    }

    public void ClearToolkitDisabledVersion()
    {
      UserSettings.AddOrUpdateValue(TOOLKIT_DISABLED_VERSION_KEY, string.Empty);
      UserSettings.Save();
    }


    /// <summary>
    /// Null when nothing is stored or the value is cleared. A malformed stored string throws in the
    /// Version constructor.
    /// </summary>
    public System.Version GetToolkitDisabledVersion()
    {
      System.Version disabledAppVersion = null;
      string defaultAppversion = null;
      string disabledAppversionString = UserSettings.GetValueOrDefault<string>(TOOLKIT_DISABLED_VERSION_KEY, defaultAppversion);

      if (!string.IsNullOrEmpty(disabledAppversionString))
      {
        disabledAppVersion = new System.Version(disabledAppversionString);
      }

      return disabledAppVersion;
    }

    /// <summary>
    /// The database lives in a Library folder beside the documents folder. For example, a documents
    /// path of /data/files gives /data/Library/JalnevelDB.db3. The folder is created if it is
    /// missing.
    /// </summary>
    public string GetDatabasePath()
    {
      var realDatabaseFilePath = string.Empty;

      // Use system library path
      string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
      string libraryPath = System.IO.Path.Combine(documentsPath, "../Library/");
      libraryPath = System.IO.Path.GetFullPath(libraryPath);
      // The folder must exist before a database file can be moved into it or opened there.
      if (!System.IO.Directory.Exists(libraryPath))
      {
        System.IO.Directory.CreateDirectory(libraryPath);
      }
      realDatabaseFilePath = System.IO.Path.Combine(libraryPath, "JalnevelDB.db3");

      // Check for database in previous location
      if (Xamarin.Forms.Device.RuntimePlatform == "Android")
      {
        // On Android with storage authorization, an older database in external storage replaces
        // the one in the library folder. The existing file is deleted first because File.Move
        // throws when the destination already exists.
        if (DependencyService.Get<IDeviceInfo>().HaveStorageAuthorization())
        {
          string JALNEVEL_DB_FOLDER = "/mnt/sdcard/Jalnevel"; 
          string oldDatabaseFilePath = JALNEVEL_DB_FOLDER + "/JalnevelDB.db3";
          if (System.IO.File.Exists(oldDatabaseFilePath))
          {
            if (System.IO.File.Exists(realDatabaseFilePath))
            {                                                         // Last Chance to save the Real DB,
              System.IO.File.Delete(realDatabaseFilePath);            // Remove it, if it exists,
            }
            System.IO.File.Move(oldDatabaseFilePath, realDatabaseFilePath); // Move the old to the new
          }
        }
      }

      CopyDatabaseFromOldLocationToNew(realDatabaseFilePath);

      // Check for new database from CE
      CopyCorrectedDatabaseIntoReal(documentsPath, realDatabaseFilePath);

      // Every call repeats these moves. InitializeDatabase and DeleteDatabase both call this
      // method, so each can take in a replacement file that is present at that moment.
      return realDatabaseFilePath;
    }

    /// <summary>
    /// Android only, and only with storage authorization. The old external file is moved over the
    /// real path, deleting any file already there so File.Move can succeed.
    /// </summary>
    public void CopyDatabaseFromOldLocationToNew(string realDatabaseFilePath)
    {
      // Check for database in previous location
      if (Xamarin.Forms.Device.RuntimePlatform == "Android")
      {
        if (DependencyService.Get<IDeviceInfo>().HaveStorageAuthorization())
        {
          string oldDatabaseFilePath = "/mnt/sdcard/Jalnevel/JalnevelDB.db3";
          if (System.IO.File.Exists(oldDatabaseFilePath))
          {
            if (System.IO.File.Exists(realDatabaseFilePath))
            {                                                         // Last Chance to save the Real DB,
              System.IO.File.Delete(realDatabaseFilePath);            // Remove it, if it exists,
            }
            System.IO.File.Move(oldDatabaseFilePath, realDatabaseFilePath); // Move the old to the new
          }
        }
      }
    }

    /// <summary>
    /// Looks for a corrected database file: on Android at a fixed external path, elsewhere in the
    /// documents folder. When found, it replaces the real database and is moved rather than copied,
    /// so it is applied once.
    /// </summary>
    public void CopyCorrectedDatabaseIntoReal(string documentsPath, string realDatabaseFilePath)
    {
      // Check for new database from CE
      if (DependencyService.Get<IDeviceInfo>().HaveStorageAuthorization())
      {
        var ceDatabasePath = string.Empty;

        if (Xamarin.Forms.Device.RuntimePlatform == "Android")
        {
          ceDatabasePath = "/mnt/sdcard/Jalnevel/JalnevelDB_fixed.db3";
        }
        else
        {
          ceDatabasePath = System.IO.Path.Combine(documentsPath, "JalnevelDB_fixed.db3");
        }

        if (System.IO.File.Exists(ceDatabasePath))
        {
          if (System.IO.File.Exists(realDatabaseFilePath))
          {                                                         // Last Chance to save the Real DB,
            System.IO.File.Delete(realDatabaseFilePath);            // Remove it, if it exists,
          }
          System.IO.File.Move(ceDatabasePath, realDatabaseFilePath); // Move the old to the new
        }
      }
    }

    /// <summary>
    /// Existence is checked before any delete. A forced rebuild or a first run therefore both lead
    /// to seeding the country and state codes.
    /// </summary>
    public void InitializeDatabase(bool forceCreateNewDatabase)
    {

      bool databaseFileExists;

      string databaseFile = GetDatabasePath();

      databaseFileExists = System.IO.File.Exists(databaseFile);

      if (forceCreateNewDatabase && databaseFileExists)
      {
        DeleteDatabase();
      }

      // A cached DataAccess is reused. DeleteDatabase clears it, so a forced rebuild always
      // creates a new one for the fresh file.
      if (this._dataAccess == null)
      {
        _dataAccess = new DataAccess(databaseFile);
      }

      if (forceCreateNewDatabase || !databaseFileExists)
      {
        Jalnevel.InstallerToolkit.Utility.addCountryAndStateCodes();
      }
    }

    /// <summary>
    /// Calls GetDatabasePath again, so the pending moves run before the delete. Clearing
    /// _dataAccess makes InitializeDatabase create a new one.
    /// </summary>
    private void DeleteDatabase()
    {
      System.IO.File.Delete(GetDatabasePath());
      _dataAccess = null;
    }

    public DataAccess JalnevelDatabase
    {
      get { return _dataAccess; }
    }

    /// <summary>
    /// Adds the seconds to midnight UTC on 1970-01-01; for example, 86400 gives 1970-01-02 00:00
    /// UTC. Negative values give earlier times, and an int reaches no later than 2038-01-19.
    /// </summary>
    public DateTime FromUnixTime(int unixTime)
    {
      DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return epoch.AddSeconds(unixTime);
    }

    #region Observable Wrappers

    /// <summary>
    /// The getter goes through GetCurrentUser, so it reads storage lazily and returns an empty
    /// string when no user is stored.
    /// </summary>
    public string UserEmail
    {
      get { return GetCurrentUser().Email; }
      set
      {
        // A value differing only in letter case returns early, so a pure case change is neither
        // stored nor announced.
        if (String.Equals(this.UserEmail, value, StringComparison.OrdinalIgnoreCase))
        {
          return;
        }
        LoginAccount currUser = GetCurrentUser();
        // On a real change, SetCurrentUser rewrites the OAuth1 pair and raises UserEmail, and it
        // is raised again below. With no stored user, currUser is the empty default account, so
        // this caches it with an empty token and secret.
        if (value != currUser.Email)
        {
          currUser.Email = value;
          SetCurrentUser(currUser);
        }
        RaisePropertyChanged("UserEmail");
      }
    }

    public bool EnlighenConnection
    {
      get { return IsWorkingWithEnlighten(); }
      set
      {
        if (value != IsWorkingWithEnlighten())
        {
          SetWorkWithEnlighten(value);
        }
        RaisePropertyChanged("EnlighenConnection");
      }
    }

    /// <summary>
    /// Logged in only when the email, token and secret are all non-empty. GetCurrentUser never
    /// returns null, so no null check is needed.
    /// </summary>
    public bool isLoggedIn()
    {
      var currUser = GetCurrentUser();

      if (string.IsNullOrEmpty(currUser.Email) ||
        string.IsNullOrEmpty(currUser.OAuthToken) ||
        string.IsNullOrEmpty(currUser.OAuthSecret))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// These bindable setters write only when the value differs, but always raise PropertyChanged,
    /// so a binding that sets the same value is still notified.
    /// </summary>
    public ScanningInputDevice ScanningInput
    {
      get { return GetCurrentScanningInputDevice(); }
      set
      {
        if (value != GetCurrentScanningInputDevice())
        {
          SetCurrentScanningInputDevice(value);
        }
        RaisePropertyChanged(SCANNING_INPUT_KEY);
      }
    }

    public bool AutoDownloadEnvoySw
    {
      get { return GetAutoDownloadEnvoySw(); }
      set
      {
        if (value != GetAutoDownloadEnvoySw())
        {
          SetAutoDownloadEnvoySw(value);
        }
        RaisePropertyChanged("AutoDownloadEnvoySw");
      }
    }

    public bool AutoDownloadEnvoyHelp
    {
      get { return GetAutoDownloadEnvoyHelp(); }
      set
      {
        if (value != GetAutoDownloadEnvoyHelp())
        {
          SetAutoDownloadEnvoyHelp(value);
        }
        RaisePropertyChanged("AutoDownloadEnvoyHelp");
      }
    }

    public bool AutoDownloadEnvoyProfiles
    {
      get { return GetAutoDownloadEnvoyProfiles(); }
      set
      {
        if (value != GetAutoDownloadEnvoyProfiles())
        {
          SetAutoDownloadEnvoyProfiles(value);
        }
        RaisePropertyChanged("AutoDownloadEnvoyProfiles");
      }
    }

    public bool AutoDownloadCellular
    {
      get { return GetAutoDownloadCellular(); }
      set
      {
        if (value != GetAutoDownloadCellular())
        {
          SetAutoDownloadCellular(value);
        }
        RaisePropertyChanged("AutoDownloadCellular");
      }
    }

    /// <summary>
    /// ReactToBetaSettingsChange runs only on a real change, after the new value has been saved.
    /// </summary>
    public bool UseBetaProperty
    {
      get { return GetUseBeta(); }
      set
      {
        if (value != GetUseBeta())
        {
          SetUseBeta(value);
          EnvoySoftwareUpdate.Instance.ReactToBetaSettingsChange();
        }

        RaisePropertyChanged("UseBetaProperty");
      }
    }

    /// <summary>
    /// Read-only. SetBetaAllowedLocallySupported raises its change through
    /// RaiseBetaAllowedPropertyChanged.
    /// </summary>
    public bool BetaAllowedProperty
    {
      get { return GetBetaAllowed(); }
    }

    public void RaiseBetaAllowedPropertyChanged()
    {
      RaisePropertyChanged("BetaAllowedProperty");
    }


    // SUPPORT FOR USE ALT PATH
    public const string UseAltEnvoySoftwarePathPropertyName = "UseAltEnvoySoftwarePath";
    /// <summary>
    /// On a real change it saves the flag and starts an asynchronous upgrade-server check with a
    /// false argument, ignoring the result. PropertyChanged is raised without waiting for that
    /// check.
    /// </summary>
    public bool UseAltEnvoySoftwarePath
    {
      get { return GetUseAltEnvoySoftwarePath(); }
      set
      {
        if (value != GetUseAltEnvoySoftwarePath())
        {
          SetUseAltEnvoySoftwarePath(value);

          EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync(false).IgnoreResult();
        }

        RaisePropertyChanged(UseAltEnvoySoftwarePathPropertyName);
      }
    }
    public const string AltEnvoySoftwarePathPropertyName = "AltEnvoySoftwarePath";
    /// <summary>
    /// Saves on change and notifies, but starts no upgrade check.
    /// </summary>
    public string AltEnvoySoftwarePath
    {
      get { return GetAltEnvoySoftwarePath(); }
      set
      {
        if (value != GetAltEnvoySoftwarePath())
        {
          SetAltEnvoySoftwarePath(value);
        }

        RaisePropertyChanged(AltEnvoySoftwarePathPropertyName);
      }
    }
    #endregion

    #region LoginAccountCredentialsWrappers

    /// <summary>
    /// Passes straight through to the credentials service.
    /// </summary>
    public bool DoLoginCredentialsExist()
    {
      return DependencyService.Get<ICredentialsService>().DoLoginCredentialsExist();
    }

    /// <summary>
    /// A null or empty username or password is only logged. Nothing is stored and the review flag
    /// stays as it was.
    /// </summary>
    public void SetLoginCredentials(string username, string password)
    {
      if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
      {
        DebugWrite.WriteLine(DBG_LEVEL.LOW, "Attempt to store bad credentials!");
        return;
      }

      DependencyService.Get<ICredentialsService>().SaveLoginCredentials(username, password);
      // Re-evaluates the review flag at once, so the endpoint getters switch immediately for a
      // review account.
      SetIfReviewUserFromUsername(username);
    }

    /// <summary>
    /// The review flag is cleared first so the Production getters return production values. The
    /// OAuth2 tokens are removed and the expiry reset to 1970-01-01, so the expiry reads as passed.
    /// </summary>
    public void DeleteLoginCredentials()
    {
      SetIfReviewUserFromUsername(null);
      DependencyService.Get<ICredentialsService>().DeleteLoginCredentials();
      DeleteOAuth2AccessToken();
      DeleteOAuth2RefreshToken();
      SetOAuth2AccessTokenExpiry(new DateTime(1970, 1, 1));
    }

    // These return null if the respective credentials don't exist.
    // Return what's in secure storage.
    // Call these from the UI only (for now), because it COULD pop up a dialog asking for credentials to the store.
    public string GetLoginUserName()
    {
      // Any exception from the credentials service is turned into null, the same as missing
      // credentials.
      try
      {
        if (DependencyService.Get<ICredentialsService>().DoLoginCredentialsExist())
        {
          return DependencyService.Get<ICredentialsService>().LoginUserName;
        }
        else
        {
          return null;
        }
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Has no try block, so exceptions from the credentials service reach the caller.
    /// </summary>
    public string GetLoginPassword()
    {
      if (DependencyService.Get<ICredentialsService>().DoLoginCredentialsExist())
      {
        return DependencyService.Get<ICredentialsService>().LoginPassword;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Returns true only when the bundled client data was decrypted and stored; otherwise false.
    /// </summary>
    public bool PopulateAuthDataIfNecessary()
    {
      // A non-empty legacy "LoginAccount" setting is blanked and triggers Logout, which clears
      // cached and stored login state.
      string fromOldLogin = UserSettings.GetValueOrDefault<string>("LoginAccount", string.Empty);
      if (!string.IsNullOrEmpty(fromOldLogin))
      {
        UserSettings.AddOrUpdateValue("LoginAccount", string.Empty);
        Logout();
      }

      // When all five client pairs are present there is nothing to do, so false is returned. A
      // single missing pair causes every pair in the bundled table to be written again.
      if (DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth2ProductionStorageId) &&
          DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth2QA2StorageId) && 
          DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth2QA2FastTestStorageId) &&
          DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth1ProductionStorageId) &&
          DependencyService.Get<ICredentialsService>().DoOtherCredentialsExist(App.AppName + OAuth1QA2StorageId))
      {
        return false;
      }
      try
      {
        // The encrypted data from IFileService is decrypted with Crypto.Decrypt and parsed as JSON
        // into an AuthTable.
        string openData = Crypto.Decrypt(DependencyService.Get<IFileService>().GetAuthKeyEncryptedData(), "AUTH_DATA_KEY_PLACEHOLDER");
        AuthTable authTable = JsonConvert.DeserializeObject<AuthTable>(openData);

        foreach (KeyValuePair<string, AuthClientInfo> value in authTable.ids)
        {
          // Each entry is saved under App.AppName plus its key, replacing any pair already there.
          // A failure in decryption, parsing or a null table jumps to the catch, and pairs saved
          // before the failure remain.
          DependencyService.Get<ICredentialsService>().SaveOtherCredentials(App.AppName + value.Key, value.Value.clientIdOrConsumerKey, value.Value.secret);
        }
      }
      catch
      {
        return false;
      }

      return true;
    }


    #endregion

    /// <summary>
    /// Raises the PropertyChanged event for the given property.
    /// </summary>
    /// <param name="propertyName">Property name.</param>
    private void RaisePropertyChanged(string propertyName)
    {
      // Copied to a local first, so a handler removed between the null check and the call does not
      // cause a null invocation.
      var handler = PropertyChanged;
      if (null != handler)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }


  }
}
