using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    // Objects used just to hold the data of the current local manifest.xml file in Help.
    // Everything is string except when obviously JSON/XML numbers.
    //
    // This manifest contains a list of help files zips; for each of them we also have the following information:
    //   - envoy release that supports this zip file (ie. "3.3")
    //   - list of zip filenames available for this help (one per locale)
    //       - some contextual help metadata (actually an array of id+URL which maps a Screen identifier such as
    //          "Home" with a HTML document - we can have a single zip archive with many HTML pages)
    //
    // XML Format (approximately, indentation not shown):
    //
    //        <!-- 
    //        Envoy help downloads contents manifest
    //          The <HelpFile> tag must contain only filenames - not full paths.
    //         -->
    //
    //        <Manifest>
    //            <HelpSet HelpFile="envoy_help_2_7.zip">
    //                <!—The actual filename in the server has a locale prefix that is
    //                either 'en_US', 'pt_BR', 'fr_CA' or 'es_MX' -->
    //                <EnvoyRelease Version="2"/>
    //                <EnvoyRelease Version="3.1"/>
    //                <EnvoyRelease Version="3.2"/>
    //
    //
    //                <!– contextual help metadata -->
    //                <ContextualHelp>
    //                    <Help Id="Splash" URI="index.html" />
    //                    <Help Id="Home" URI=" gettingstarted /setup_network.html" />
    //                    <Help Id="MN" URI="m_n/System-Design.html" />
    //                </ContextualHelp>
    //            </HelpSet>
    //
    //
    //            <HelpSet HelpFile="envoy_help_3_6.zip”>
    //                <EnvoyRelease Version="3.5.1"/>
    //                <EnvoyRelease Version="3.6"/>
    //
    //
    //                <!– contextual help metadata -->
    //                <ContextualHelp>
    //                <Help Id="Splash" URI="index.html" />
    //                </ContextualHelp>
    //            </HelpSet>
    //
    //        </Manifest>
    //
    //

    public class EnvoyHelpManifest
    {
        /// <summary>
        /// the xml file contents retrieved from local storage
        /// </summary>
        public string xmlFileContents { get; set; }

        /// <summary>
        /// the current help downloads list
        /// </summary>
        public List<EnvoyHelpSet> helpSets { get; set; }
    }

    /// <summary>
    /// A set of zip files that are compatible with at least one Envoy version
    /// </summary>
    public class EnvoyHelpSet
    {
        /// <summary>
        /// the envoy versions supported by this help set
        /// </summary>
        public List<string> envoyReleases { get; set; }

        /// <summary>
        /// the help download per locale ( one zip per locale of the same help )
        /// </summary>
        public List<EnvoyHelpLocaleSet> localeSets { get; set; }
    }

    /// <summary>
    /// helper object that contains the query parameters for downloading a given zip file
    /// </summary>
    public class EnvoyHelpLocaleSet
    {
        /// <summary>
        /// the locale xx_XX, being xx the locale name and XX
        /// the county code i.e. fr_CA, that indicates which
        /// zip file is to be downloaded from the server
        /// </summary>
        public string locale { get; set; }

        /// <summary>
        /// the _actual_ filename (with a locale prefix) to
        /// be downloaded from the server
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// the version number of the help files
        /// </summary>
        public string version { get; set; }

        /// <summary>
        /// the file size in the content server in bytes
        /// </summary>
        public long zipSizeInBytes { get; set; }

        /// <summary>
        /// the storage usage once the zip file has been decompressed
        /// </summary>
        public long contentSizeInBytes { get; set; }

        // Contextual help data follows... 
        //
        //
        // One zip file can have multiple metadata
        // related to contextual help, by specifying
        // many Help items (Id, URL) pairs

        /// <summary>
        /// A single, default help page.
        /// </summary>
        public string defaultUrl { get; set; }

        /// <summary>
        /// unordered list of contextual help objects representing:
        /// a page to be shown, identified by an ID, with a URL relative to the help root
        /// </summary>
        public List<EnvoyContextualHelp> contextualHelp { get; set; }
    }

    /// <summary>
    /// specifies one contextual help object
    /// </summary>
    public class EnvoyContextualHelp
    {
        /// <summary>
        /// the control identifier i.e. "Home"
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// the HTML path relative to the content root, i.e. "gettingstarted/installation.html"
        /// </summary>
        public string url { get; set; }
    }

    /// <summary>
    /// Specifies one Envoy release compatible with the api identified by the parent object
    /// </summary>
    /// <remarks>It can be either x or x.x</remarks>
    public class EnvoyHelpRelease
    {
        /// <summary>
        /// the major Envoy release
        /// </summary>
        public string major { get; set; }
        /// <summary>
        /// the planned minor Envoy release, if any
        /// </summary>
        public string minor { get; set; }
    }


}
