using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// A forced update rule for envoy releases.
    /// </summary>
    public class EnvoyForcedUpdate
    {
        /// <summary>
        /// Region to apply envoy forced update.
        /// </summary>
        /// <value>The region.</value>
        public string region {
            // All four fields are plain strings with no checks here. An element missing from the
            // data leaves its property null, so readers must allow for null.
            get;
            set;
        }
        /// <summary>
        /// Start of the envoy release range the forced update applies to.
        /// </summary>
        /// <value>The starting release.</value>
        public string startingRelease {
            get;
            set;
        }
        /// <summary>
        /// End of the envoy release range the forced update applies to.
        /// </summary>
        /// <value>The ending release.</value>
        public string endingRelease {
            get;
            set;
        }
        /// <summary>
        /// The minimum release for the update.
        /// </summary>
        /// <value>The minimum update release.</value>
        public string minimumUpdateRelease {
            get;
            set;
        }
    }

    /// <summary>
    /// App version specific controls.
    /// </summary>
    public class AppVersionSpecificInfo
    {
        /// <summary>
        /// The version in this context will follow advised wildness rules.
        /// </summary>
        /// <value>The app version.</value>
        public string appVersion {
            // followsAdvisedWildness tests the rule named above: "2.*" passes and "*.3" fails.
            // Nothing here enforces it on assignment.
            get;
            set;
        }
        /// <summary>
        /// The upgrade force option.
        /// </summary>
        /// <value>The upgrade force option.</value>
        public string upgradeForceOption {
            get;
            set;
        }
        /// <summary>
        /// AcmRmaSupport enabled or not.
        /// </summary>
        /// <value><c>true</c> if acm rma support; otherwise, <c>false</c>.</value>
        public bool acmRmaSupport {
            // Booleans have no initializer, so a flag absent from the data keeps the default
            // false. Every feature here is off unless the data turns it on.
            get;
            set;
        }
        /// <summary>
        /// Part numbers for acm rma support.
        /// </summary>
        /// <value>The acm rma support list.</value>
        public List<string> acmRmaSupportList {
            // Lists have no initializer either, so a list absent from the data stays null rather
            // than empty. Check for null before iterating.
            get;
            set;
        }
        /// <value><c>true</c> if request replacement support; otherwise, <c>false</c>.</value>
        public bool requestReplacementSupport {
            get;
            set;
        }
        /// <value><c>true</c> if install replacement support; otherwise, <c>false</c>.</value>
        public bool installReplacementSupport {
            get;
            set;
        }
        /// <value><c>true</c> if en updates required; otherwise, <c>false</c>.</value>
        public bool enUpdatesRequired {
            get;
            set;
        }
        /// <value><c>true</c> if en updates allowed; otherwise, <c>false</c>.</value>
        public bool enUpdatesAllowed {
            get;
            set;
        }
        /// <value><c>true</c> if show battery builder after sync; otherwise, <c>false</c>.</value>
        public bool showBatteryBuilderAfterSync {
            get;
            set;
        }
        /// <value><c>true</c> if replace envoy; otherwise, <c>false</c>.</value>
        public bool replaceEnvoy {
            get;
            set;
        }
        /// <value><c>true</c> if prescan; otherwise, <c>false</c>.</value>
        public bool prescan {
            get;
            set;
        }
        /// <value><c>true</c> if fast data enabled; otherwise, <c>false</c>.</value>
        public bool fastDataEnabled {
            get;
            set;
        }
        /// <value><c>true</c> if new d la; otherwise, <c>false</c>.</value>
        public bool newDlA {
            get;
            set;
        }
        /// <value><c>true</c> if new d li; otherwise, <c>false</c>.</value>
        public bool newDlI {
            get;
            set;
        }
        /// <value>The length of the scan max.</value>
        public int scanMaxLength {
            // This defaults to 0 when absent. No range is enforced, so zero or negative values are
            // stored as given.
            get;
            set;
        }
        /// <value><c>true</c> if ac battery support; otherwise, <c>false</c>.</value>
        public bool acBatterySupport {
            get;
            set;
        }
        /// <value><c>true</c> if alt http; otherwise, <c>false</c>.</value>
        public bool altHttp {
            get;
            set;
        }
        /// <value>The ac battery access list.</value>
        public List<string> acBatteryAccessList {
            get;
            set;
        }
        /// <value><c>true</c> if grid profile support; otherwise, <c>false</c>.</value>
        public bool gridProfileSupport {
            get;
            set;
        }
        /// <value>The grid profile access list.</value>
        public List<string> gridProfileAccessList {
            get;
            set;
        }
        /// <value>The beta access list.</value>
        public List<string> betaAccessList {
            get;
            set;
        }
        /// <value>The oldest supported envoy release.</value>
        public string oldestSupportedEnvoyRelease {
            // Release bounds are raw strings. If one is given to the VersionWithWild string
            // constructor, text it cannot parse becomes *.*.*, which matches every release.
            get;
            set;
        }
        /// <value>The newest supported envoy release.</value>
        public string newestSupportedEnvoyRelease {
            get;
            set;
        }
        /// <value>The disabled envoy releases.</value>
        public List<string> disabledEnvoyReleases {
            get;
            set;
        }
        /// <value>The warn if envoy release newer than.</value>
        public string warnIfEnvoyReleaseNewerThan {
            get;
            set;
        }
        /// <value>The supported envoys.</value>
        public List<string> supportedEnvoys {
            get;
            set;
        }
    }

    /// <summary>
    /// Controls for a named app client.
    /// </summary>
    public class AppSpecificControls {
        /// <summary>
        /// Name of the client.
        /// </summary>
        /// <value>The name.</value>
        public string name {
            get;
            set;
        }
        /// <value>The app versions.</value>
        public List<AppVersionSpecificInfo> appVersions {
            // The list keeps the order the entries had in the data.
            get;
            set;
        }
        /// <value>The envoy forced updates.</value>
        public List<EnvoyForcedUpdate> envoyForcedUpdates {
            get;
            set;
        }
        /// <value>The pcu scans.</value>
        public List<string> pcuScans {
            get;
            set;
        }
        /// <value>The acb scans.</value>
        public List<string> acbScans {
            get;
            set;
        }
        /// <value>The envoy scans.</value>
        public List<string> envoyScans {
            get;
            set;
        }
        /// <value>The acm scans.</value>
        public List<string> acmScans {
            get;
            set;
        }
        /// <value>The pv scans.</value>
        public List<string> pvScans {
            get;
            set;
        }
        /// <value>The nsr scans.</value>
        public List<string> nsrScans {
            get;
            set;
        }
    }

    /// <summary>
    /// An envoy part number with its family and region.
    /// </summary>
    public class EnvoyDefinition
    {
        /// <summary>
        /// The family of the part.
        /// </summary>
        /// <value>The envoy family.</value>
        public string envoyFamily {
            // Nothing ties envoyPartNumber to the key this definition is stored under in
            // envoyDefinitions, so the two can differ.
            get;
            set;
        }
        /// <summary>
        /// The region it is designed for.
        /// </summary>
        /// <value>The envoy region.</value>
        public string envoyRegion {
            get;
            set;
        }
        /// <summary>
        /// The part number.
        /// </summary>
        /// <value>The envoy part number.</value>
        public string envoyPartNumber {
            get;
            set;
        }
    }
    /// <summary>
    /// Per application release management information.
    /// </summary>
    public class AppVersionDetails {
        /// <value>The name.</value>
        public string name {
            get;
            set;
        }
        /// <value>The latest version.</value>
        public string latestVersion {
            // Versions here are unchecked strings. Compared as text, "10.0" sorts before "9.0", so
            // ordering needs a numeric comparison such as compareWithVersion.
            get;
            set;
        }
        /// <value>The warn if older than version.</value>
        public string warnIfOlderThanVersion {
            get;
            set;
        }
        /// <value>The oldest supported version.</value>
        public string oldestSupportedVersion {
            get;
            set;
        }
        /// <value>The disabled versions.</value>
        public List<string> disabledVersions {
            get;
            set;
        }
    }

    /// <summary>
    /// A help url for a region and language.
    /// </summary>
    public class ToolkitHelpUrl {
        /// <value>The region.</value>
        public string region { get; set; }
        /// <value>The lang.</value>
        public string lang { get; set; }
        /// <value>The url.</value>
        public string url { get; set; }
    }

    /// <summary>
    /// Toolkit app version information.
    /// </summary>
    public class AppVersionInfo
    {
        /// <value>The mobile apps.</value>
        public List<AppVersionDetails> mobileApps {
            // When read with XmlSerializer, element names must equal the property names, case
            // included. After a rename, data using the old name is skipped without error and the
            // property stays at its default.
            get;
            set;
        }
        /// <value>The app specific controls.</value>
        public List<AppSpecificControls> appSpecificControls {
            get;
            set;
        }
        /// <summary>
        /// Envoy part numbers with their family and region.
        /// </summary>
        /// <value>The envoy definitions.</value>
        public SerializableDictionary<string, EnvoyDefinition> envoyDefinitions {
            // This uses SerializableDictionary because XmlSerializer cannot handle a plain
            // Dictionary. A repeated key in the data makes the read fail.
            get;
            set;
        }
        /// <value>The toolkit help urls.</value>
        public List<ToolkitHelpUrl> toolkitHelpUrls {
            get;
            set;
        }
    }
}
