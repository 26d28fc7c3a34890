using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    [Serializable()]
    public class EnvoyHelpManifest
    {
        [XmlIgnore()]
        public string xmlFileContents;

        /// <summary>
        /// Accepts a "helpSets" element on read and only makes sure the list exists. The getter's
        /// placeholder text is what a serializer writes out, so the manifest is saved as downloaded
        /// (EnvoyHelpDownload.ProcessManifestFile).
        /// </summary>
        [XmlElement("helpSets")]
        public string helpSetsListContainer
        {
            get
            {
                return "not used";
            }
            set
            {
                if (helpSets == null)
                {
                    helpSets = new List<EnvoyHelpSet>();
                }
            }
        }

        [XmlElement("helpSet")]
        public List<EnvoyHelpSet> helpSets { get; set; }
    }

    public class EnvoyHelpSet : IEquatable<EnvoyHelpSet>
    {
        [XmlElement("envoyReleases")]
        public string envoyReleaseListContainer
        {
            get
            {
                return "not used";
            }
            set
            {
                // Each "envoyReleases" element read replaces the list with just its text. Writes
                // always emit the placeholder text.
                envoyReleases = new List<string>();
                envoyReleases.Add(value);
            }
        }

        [XmlArray("value")]
        [XmlArrayItem("value", typeof(string))]
        public List<string> envoyReleases { get; set; }

        [XmlElement("languages")]
        public string localeSetsListContainer
        {
            get
            {
                return "not used";
            }
            set
            {
                // Reading a "languages" element discards any language entries already collected in
                // this set.
                localeSets = new List<EnvoyHelpLocaleSet>();
            }
        }

        [XmlElement("language")]
        public List<EnvoyHelpLocaleSet> localeSets { get; set; }


        public bool Equals(EnvoyHelpSet other)
        {
            if (other == null)
                return false;

            // Release lists are compared element by element. Each locale set must match one
            // locale set in the other, and both must hold the same number of locale sets.
            if (envoyReleases.SequenceEqual(other.envoyReleases) && localeSets.Count == other.localeSets.Count)
            {
                foreach (EnvoyHelpLocaleSet localeSet in localeSets)
                {
                    if (!other.localeSets.Contains(localeSet))
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            EnvoyHelpSet objAsEnvoyHelpSet = obj as EnvoyHelpSet;
            if (objAsEnvoyHelpSet == null)
                return false;
            else
                return Equals(objAsEnvoyHelpSet);
        }

        public override int GetHashCode()
        {
            return 0; // We override filenames when changes are present so hash code does not matter
        }
    }

    [XmlRoot("language")]
    public class EnvoyHelpLocaleSet : IEquatable<EnvoyHelpLocaleSet>
    {
        [XmlAttribute("locale")]
        public string locale { get; set; }

        /// <summary>
        /// Reading a bundleFile element fills filename and version, which are not serialized
        /// themselves. Because the getter returns null, a serialized manifest never contains them.
        /// </summary>
        [XmlElement("bundleFile")]
        public BundleFile fileContainer
        {
            get
            {
                return null;
            }
            set
            {
                BundleFile tempBF = (BundleFile)value;
                if (tempBF != null)
                {
                    if (!string.IsNullOrEmpty(tempBF.filename))
                    {
                        filename = tempBF.filename;
                    }
                    if (!string.IsNullOrEmpty(tempBF.version))
                    {
                        version = tempBF.version;
                    }
                }

            }
        }

        [XmlIgnore()]
        public string filename { get; set; }

        [XmlIgnore()]
        public string version { get; set; }

        [XmlElement("defaultUrl")]
        public string defaultUrl { get; set; }

        [XmlIgnore()]
        public string serverPath { get; set; }

        [XmlElement("zipSizeInBytes")]
        public long zipSizeInBytes { get; set; }

        [XmlElement("contentSizeInBytes")]
        public long contentSizeInBytes { get; set; }

        [XmlElement("helpFileList")]
        public List<string> helpFileList { get; set; }

        [XmlElement("contextualHelp")]
        public List<EnvoyContextualHelp> contextualHelp { get; set; }


        public bool Equals(EnvoyHelpLocaleSet other)
        {
            if (other == null)
                return false;

            // Two locale sets are equal when locale, filename, version and both sizes match.
            // defaultUrl and contextual help are ignored.
            if  (string.Compare(locale, other.locale) == 0 && 
                string.Compare(filename, other.filename) == 0 &&
                string.Compare(version, other.version) == 0 &&
                (zipSizeInBytes == other.zipSizeInBytes) &&
                (contentSizeInBytes == other.contentSizeInBytes))
                return true;
            else
                return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            EnvoyHelpLocaleSet objAsEnvoyHelpLocaleSet = obj as EnvoyHelpLocaleSet;
            if (objAsEnvoyHelpLocaleSet == null)
                return false;
            else
                return Equals(objAsEnvoyHelpLocaleSet);
        }

        public override int GetHashCode()
        {
            return 0; // We override filenames when changes are present so hash code does not matter
        }
    }

    public class EnvoyContextualHelp
    {
        [XmlAttribute("id")]
        public string id;
        
        [XmlElement("url")]
        public string url;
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
