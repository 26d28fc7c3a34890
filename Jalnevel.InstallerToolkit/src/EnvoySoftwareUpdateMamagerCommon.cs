/*
 * Reads two XML catalogues into memory and joins them with lists of supported part numbers to work
 * out which package files apply and how large they are. EnvoyPackageVersions turns each pkg
 * element into an EnvoyPackageVersion. EnvoyFullPartNumberPackageInfoCollection then keeps the
 * packages whose platform part numbers contain a supported base number, keyed by full part number
 * and type. EnvoyUpgradeFiles turns image entries into a dictionary keyed by EnvoyFullPnAndType,
 * and EnvoyPackageFilesInPackage looks a list of such keys up in it to gather deduplicated
 * EnvoyPackageInfo records and a byte total. Every builder runs inside its constructor, logs and
 * swallows exceptions, and leaves an empty or partly filled object. The remaining types hold
 * per-file download state, a completion message sent through MessagingCenter, and a progress
 * counter tied to EnvoySoftwareUpdate.Instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using RestSharp;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Plain settable holder describing one file to fetch. It carries no logic, so the values are
    /// only as valid as whatever sets them.
    /// </summary>
    public class FileToDownload
    {
        public string filename { get; set; }
        /// <summary>
        /// When true, the file's absence is acceptable rather than a failure.
        /// </summary>
        public bool okIfNotPresent { get; set; }
        public Int64  expectedFileSize { get; set; }
    }

    //======================================================================================================
    #region EnvoySoftwareVersionMgmt classes
    public class EnvoyPackageVersions
    {
        // Note: this class holds the Software bundle (zip file)/package (eepkg) version info
        //       On the upgradeServer, this info came from envoyPackageVersions.xml

        #region private constants
        const string XML_TAG_BUILD_TIME = "buildTimeGMT";
        /// <summary>
        /// Each tag is compared with XmlNode.Name by ordinal string equality, so matching is
        /// case-sensitive and a prefixed name such as x:pkg would not match.
        /// </summary>
        const string XML_TAG_PKG        = "pkg";
        const string XML_TAG_PLAT       = "plat";
        const string XML_TAG_TYPE       = "type";
        const string XML_TAG_VER        = "ver";
        const string XML_TAG_TRANS      = "trans";
        const string XML_TAG_PLAT_PN    = "platPn";
        const string XML_TAG_PKG_PN     = "pkgPn";
        #endregion
        #region public properties
        /// <summary>
        /// Raw text of the buildTimeGMT element. It stays an empty string when the file is missing,
        /// has no such element, or fails to load.
        /// </summary>
        public string build_time_gmt           { get; private set; }        
        /// <summary>
        /// Built from the UTC value with the current culture's short date and short time patterns.
        /// No conversion to local time is made.
        /// </summary>
        public string build_time_gmt_formatted { get; private set; }
        /// <summary>
        /// Packages appear in document order, and repeated pkg elements with identical content are
        /// all kept.
        /// </summary>
        public List<EnvoyPackageVersion> EnvoyPackageVersionList { get; private set; }
        #endregion
        #region constructor(s)
        /// <summary>
        /// Defaults are set before parsing so that a missing or broken file still leaves non-null
        /// properties. Parsing runs synchronously in the constructor, so the object is complete
        /// when construction returns.
        /// </summary>
        public EnvoyPackageVersions(string packageVersionsFilePath)
        {
            build_time_gmt = "";
            build_time_gmt_formatted = "";
            EnvoyPackageVersionList = new List<EnvoyPackageVersion>();
            BuildEnvoyPackageVersions(packageVersionsFilePath);
        }
        #endregion

        #region private methods - BuildEnvoyPackageVersions()
        /// <summary>
        /// Walks only the direct children of the root element. A buildTimeGMT element sets both
        /// time properties, each pkg element adds one EnvoyPackageVersion, and anything else is
        /// logged and skipped.
        /// </summary>
        private void BuildEnvoyPackageVersions(string packageVersionsFilePath)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.BuildEnvoyPackageVersions() called");

            try
            {
                // A missing file is not an error here: the object keeps an empty build time and an
                // empty package list.
                if (File.Exists(packageVersionsFilePath))
                {
                    // Load throws on XML that is not well formed, and the catch below then leaves
                    // the defaults in place.
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, external entities and DTD references in the file are not
                    // fetched.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(packageVersionsFilePath);

                    // Comment nodes under the root are named #comment, so they fall to the else
                    // branch and are only logged.
                    foreach (XmlNode firstLevelNode in xmlDoc.DocumentElement.ChildNodes)
                    {
                        // If buildTimeGMT appears more than once, the last occurrence sets both
                        // time properties.
                        if (firstLevelNode.Name == XML_TAG_BUILD_TIME)
                        {
                            build_time_gmt = firstLevelNode.InnerText;

                            // Convert UTC 1970 seconds to a UTC DateTime
                            // (see: http://stackoverflow.com/questions/1153704/how-can-i-convert-a-datetime-to-the-number-of-seconds-since-1970)
                            //
                            DateTime dtUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            // The element text is whole seconds since 1970-01-01 UTC; for example
                            // 1500000000 gives 14 July 2017 02:40 UTC. Convert.ToInt32 throws on a
                            // non-numeric or out-of-range value, and the outer catch then ends the
                            // whole parse, keeping only the packages read before it.
                            dtUTC = dtUTC.AddSeconds(Convert.ToInt32(build_time_gmt));
                            // For example, 1500000000 seconds formats under an en-US culture as
                            // "7/14/2017 2:40 AM".
                            build_time_gmt_formatted = dtUTC.ToShortDateString() + " " + dtUTC.ToShortTimeString();
                        }
                        else if (firstLevelNode.Name == XML_TAG_PKG)
                        {
                            // These locals are recreated for every pkg element, so one package
                            // never inherits values from the previous one.
                            string  version_Platform         = "";
                            string  version_Type             = "";
                            Version version_Version          = new Version("0.0.0");
                            string  version_Trans            = "";
                            List<string> version_PlatPns     = new List<string>();
                            List<string> version_PkgPns      = new List<string>();

                            // Should be at first level in "<pkg> element containing other elements
                            //  <pkg>
                            //      <plat>envoy</plat>
                            //      <type>bundle</type>
                            //      <ver>7.9.2</ver>
                            //      <trans>e1beffd67349d870c3551f3b79c52e732dcd9df6</trans>
                            //      <platPn>1007G001</platPn>
                            //      <platPn>1018G007-env2</platPn>
                            //      <pkgPn>1004G001</pkgPn>
                            //      <pkgPn>1004G002</pkgPn>
                            //      <pkgPn>1004G003</pkgPn>
                            //      <pkgPn>1004G004</pkgPn>
                            //      <pkgPn>1004G007</pkgPn>
                            //      <pkgPn>1005G002</pkgPn>
                            //      <pkgPn>1005G004-1012G008</pkgPn>
                            //      <pkgPn>1005G005-1008G006-1012G010</pkgPn>
                            //      <pkgPn>1005G005-1012G009</pkgPn>
                            //      <pkgPn>1006G001</pkgPn>
                            //      <pkgPn>1016G001-env2</pkgPn>
                            //      <pkgPn>1019G001-1012G011-env2</pkgPn>
                            //  </pkg>
                            foreach (XmlNode pkgNode in firstLevelNode.ChildNodes)
                            {
                                // A repeated plat, type, ver or trans element overwrites the
                                // earlier value. Repeated platPn and pkgPn elements accumulate in
                                // document order.
                                switch (pkgNode.Name)
                                {
                                    case XML_TAG_PLAT:    version_Platform = pkgNode.InnerText; break;
                                    case XML_TAG_TYPE:    version_Type     = pkgNode.InnerText; break;
                                    // new Version needs at least two numeric parts, such as
                                    // "7.9.2"; a malformed value throws, and the outer catch
                                    // abandons the rest of the file. A package with no ver element
                                    // keeps 0.0.0.
                                    case XML_TAG_VER:     version_Version  = new Version(pkgNode.InnerText); break;
                                    case XML_TAG_TRANS:   version_Trans    = pkgNode.InnerText; break;
                                    case XML_TAG_PLAT_PN: version_PlatPns.Add (pkgNode.InnerText); break;
                                    case XML_TAG_PKG_PN:  version_PkgPns.Add  (pkgNode.InnerText); break;
                                    // Comment nodes inside a pkg also arrive here, as #comment,
                                    // and are only logged.
                                    default:              DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.BuildEnvoyPackageVersions(): Unexpected element under <pkg> element ignored: element tag: " + pkgNode.Name + " element value: " + pkgNode.InnerText); break;
                                }
                            }

                            // Create object and add to our list
                            EnvoyPackageVersion packageVersions = new EnvoyPackageVersion(version_Platform, version_Type, version_Version, version_Trans, version_PlatPns, version_PkgPns);
                            // A package is added even when some elements were absent, so Platform,
                            // Type and Trans may be empty strings and the part number lists may be
                            // empty.
                            EnvoyPackageVersionList.Add(packageVersions);
                        }
                        else
                        {
                            // The loop continues after logging, so an unknown element does not
                            // stop later packages from being read.
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "***** EnvoyPackageVersions.BuildEnvoyPackageVersions(): Found unexpected firstLevelNode.Name: " + firstLevelNode.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the object keeps whatever was parsed before the
                // failure.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.BuildEnvoyPackageVersions(): EXCEPTION: " + ex.Message);
            }
            return;
        }
        #endregion

        #region public methods - ToString()
        /// <summary>
        /// Builds a multi-line diagnostic dump made of a header, the build time with its formatted
        /// form in parentheses, and then each package's own text. On an exception it returns
        /// "ERROR" followed by a newline.
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "\n\nEnvoyPackageVersions:\n\n";
                returnString = returnString + "  buildTimeGMT: " + build_time_gmt + " (" + build_time_gmt_formatted + ")\n";
                                    
                foreach (EnvoyPackageVersion pv in EnvoyPackageVersionList)
                {
                    returnString += pv.ToString();
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString + "\n";
        }
        #endregion
    }

    /// <summary>
    /// One parsed pkg element. The setters are private, but the constructor stores the list
    /// references it is given, so later changes to those lists by the caller show through here.
    /// </summary>
    public class EnvoyPackageVersion
    {
        #region constructor
        public EnvoyPackageVersion(string platform, 
                                   string type, 
                                   Version version,
                                   string trans, 
                                   List<string> platformPns, 
                                   List<string> packagePns)
        {
            Platform = platform;
            Type = type;
            Version = version;
            Trans = trans;
            PlatformPns = platformPns;
            PackagePns = packagePns;
        }
        #endregion

        #region public properties
        public string Platform          { get; private set;  }
        public string Type              { get; private set;  }
        /// <summary>
        /// Defaults to 0.0.0 when the pkg had no ver element.
        /// </summary>
        public Version Version          { get; private set;  }
        public string Trans             { get; private set;  }
        public List<string> PlatformPns { get; private set;  }
        public List<string> PackagePns  { get; private set;  }
        #endregion
        
        #region public methods - ToString()
        /// <summary>
        /// Part numbers are written space-separated, with a trailing space after the last one. A
        /// null list makes the foreach throw, and the result becomes "ERROR".
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "\n  EnvoyPackageVersion:" +
                               "\n    Platform :   " + Platform +
                               "\n    Type :       " + Type +
                               "\n    Version :    " + Version +
                               "\n    Trans :      " + Trans + "\n";
                returnString += "    " + "PlatformPns: ";
                foreach (var pn in this.PlatformPns)
                {
                    returnString += pn + " ";
                }
                returnString += "\n";
                returnString += "    " + "PackagePns:  ";
                foreach (var pn in this.PackagePns)
                {
                    returnString += pn + " ";
                }
                returnString += "\n";
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersion.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            
            return returnString;            
        }
        #endregion
   }

    /// <summary>
    /// Expects the root's children to carry a devPartNum attribute and their children to carry a
    /// name attribute with image detail elements inside. Elements at the first two levels are taken
    /// by position, whatever their element names are.
    /// </summary>
    public class EnvoyUpgradeFiles
    {
        // Note: this class holds the Upgrade file Versions 
        //       On the upgradeServer, this info came from envoyUpgradeImageInfo-0.xml

        #region private constants
        const string XML_TAG_DEV_INFO     = "devInfo";
        const string XML_ATTR_DEV_PART_NUM= "devPartNum";
        const string XML_TAG_IMG_INFO_ENTRY="imgInfoEntry";
        const string XML_ATTR_NAME        = "name";    
        const string XML_TAG_IMG_TYPE     = "imgType";
        const string XML_TAG_IMG_SHA      = "imgTransaction";
        const string XML_TAG_IMG_Checksum = "fileMD5Digest";
        const string XML_TAG_IMG_SIZE     = "imgSize";
        #endregion

        #region public member variables
        /// <summary>
        /// One entry per distinct devPartNum and imgType pair. It stays empty when the file is
        /// missing or any part of the parse throws.
        /// </summary>
        public Dictionary<EnvoyFullPnAndType, EnvoyUpgradeFile> EnvoyUpgradeFileDict { get; private set; }
        #endregion
      
        #region constructors
        /// <summary>
        /// Parsing happens synchronously in the constructor, and the dictionary is created first so
        /// it is never null.
        /// </summary>
        public EnvoyUpgradeFiles(string upgradeFilesFilePath)
        {
            EnvoyUpgradeFileDict = new Dictionary<EnvoyFullPnAndType, EnvoyUpgradeFile>();
            BuildEnvoyUpgradeFiles(upgradeFilesFilePath);
        }
        #endregion

        #region private methods - BuildEnvoyUpgradeFiles()
        /// <summary>
        /// Walks three levels: device element, image entry, detail elements. For each image entry
        /// it creates one EnvoyUpgradeFile and stores it under its part number and image type.
        /// </summary>
        private void BuildEnvoyUpgradeFiles(string upgradeFilesFilePath)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyUpgradeFiles.BuildEnvoyUpgradeFiles() called");

            try
            {
                if (File.Exists(upgradeFilesFilePath))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    // Malformed XML throws here and reaches the catch, which leaves the dictionary
                    // empty.
                    xmlDoc.Load(upgradeFilesFilePath);

                    // These values are declared outside the loops and never reset, so an entry
                    // that omits imgType, imgTransaction, fileMD5Digest or imgSize inherits the
                    // value from the previous entry.
                    string pn      = "";
                    string type    = "";
                    string name    = "";
                    string sha     = "";
                    string md5     = "";
                    string size    = "";

                    // pn is reassigned for each first-level element, so every image entry beneath
                    // it is filed under that device's part number.
                    foreach (XmlNode firstLevelNode in xmlDoc.DocumentElement.ChildNodes)
                    {
                        // Every first-level element must carry a devPartNum attribute; if one does
                        // not, GetNamedItem returns null, the InnerText call throws, and the catch
                        // clears the whole dictionary.
                        pn   = firstLevelNode.Attributes.GetNamedItem(XML_ATTR_DEV_PART_NUM).InnerText;
                        // Every child must carry a name attribute, which excludes comments and
                        // whitespace nodes as well, since their Attributes is null.
                        foreach (XmlNode secondLevelNode in firstLevelNode.ChildNodes)    // should be imgInfoEntry nodes
                        {
                            // name is taken fresh for each entry, unlike the detail values, which
                            // carry over.
                            name = secondLevelNode.Attributes.GetNamedItem(XML_ATTR_NAME).InnerText;
                            foreach (XmlNode innerNode in secondLevelNode.ChildNodes)
                            {                                
                                // Unrecognised detail elements, including comment nodes, are
                                // ignored without logging.
                                switch (innerNode.Name)
                                {
                                    case XML_TAG_IMG_TYPE     : type   = innerNode.InnerText; break;
                                    case XML_TAG_IMG_SHA      : sha    = innerNode.InnerText; break;
                                    case XML_TAG_IMG_Checksum : md5    = innerNode.InnerText; break;
                                    case XML_TAG_IMG_SIZE     : size   = innerNode.InnerText; break;
                                    default                   : break;
                                }
                            }
                            // The key is built after all detail elements are read, so it uses this
                            // entry's imgType if present, or the one carried over from an earlier
                            // entry.
                            EnvoyFullPnAndType               envoyFullPnAndType = new EnvoyFullPnAndType(pn, type);
                            // Size stays as text here. EnvoyPackageFilesInPackage converts it to a
                            // number later.
                            EnvoyUpgradeFile envoyUpgradeFile   = new EnvoyUpgradeFile(pn, type, name, sha, md5, size);
                            // The key is part number plus image type; a later entry with the same
                            // pair overwrites the earlier one rather than throwing.
                            EnvoyUpgradeFileDict[envoyFullPnAndType] = envoyUpgradeFile;
                        }
                    }
                }
                else
                {
                    // A missing file leaves the dictionary empty and is logged, not thrown.
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyUpgradeFiles.BuildEnvoyPackageVersions(): ERROR - File does not exist: " + upgradeFilesFilePath);
                    return;
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyUpgradeFiles.BuildEnvoyPackageVersions(): EXCEPTION: " + ex.Message);
                // On any parse failure the result is all or nothing: the dictionary is emptied
                // rather than left half built.
                EnvoyUpgradeFileDict.Clear();
            }       
        }
        #endregion
    

        #region public methods - ToString()
        /// <summary>
        /// Writes the member count and then each key and value pair in dictionary enumeration
        /// order. On an exception the whole text is replaced by "ERROR".
        /// </summary>
        public override string ToString()
        {
            string returnString = "";

            try
            {
                returnString = "\n\nEnvoyUpgradeFiles (" + EnvoyUpgradeFileDict.Count.ToString() + " members):\n\n";

                foreach (KeyValuePair<EnvoyFullPnAndType, EnvoyUpgradeFile> pair in EnvoyUpgradeFileDict)
                {
                    returnString = returnString + "  Key:\n" + pair.Key.ToString() + "  Value:\n" + pair.Value.ToString() + "\n";
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyUpgradeFiles.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString + "\n";
        }
        #endregion
        
    }

    /// <summary>
    /// One image entry exactly as read from XML. Every field is text, including the size.
    /// </summary>
    public class EnvoyUpgradeFile
    {

        #region constructor
        public EnvoyUpgradeFile(string devPartNumber, string imgType, string imgName, string imgSha, string imgCheckSum, string imgSize)
        {
            DevPartNumber = devPartNumber;
            ImgType       = imgType;
            ImgName       = imgName;
            ImgSha        = imgSha;
            ImgCheckSum   = imgCheckSum;
            ImgSize       = imgSize;
        }
        #endregion
        #region public Properties
        public string DevPartNumber     { get; private set;  }
        public string ImgType           { get; private set;  }
        public string ImgName           { get; private set;  }
        public string ImgSha            { get; private set;  }
        public string ImgCheckSum       { get; private set;  }
        public string ImgSize           { get; private set;  }
        #endregion

        #region public methods - ToString()
        /// <summary>
        /// ImgCheckSum is not included in this text.
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "\n    EnvoyUpgradeFile: " +
                               "\n      DevPartNumber: " + DevPartNumber +
                               "\n      ImgType:       " + ImgType +
                               "\n      ImgName:       " + ImgName +
                               "\n      ImgSha:        " + ImgSha +
                               "\n      ImgSize:       " + ImgSize + "\n";
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyUpgradeFile.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString;
        }
        #endregion
    }

   /// <summary>
   /// Key type for the upgrade-file and package-info dictionaries. Two keys match only when both
   /// strings are equal, and null parts hash as 0.
   /// </summary>
   public class EnvoyFullPnAndType : IEquatable<EnvoyFullPnAndType>
   {
        #region constructor
        /// <summary>
        /// Either part may be null. Equals and GetHashCode both handle null parts.
        /// </summary>
        public EnvoyFullPnAndType (string fullPn, string type)
        {
            FullPartNumber = fullPn;
            Type = type;
        }
        #endregion
        #region public Properties
        public string FullPartNumber     { get; private set;  }
        public string Type               { get; private set;  }
        #endregion

        #region Equals & GetHashCode
        /// <summary>
        /// Dictionary and HashSet with the default comparer call this typed Equals because the
        /// class implements IEquatable. String == compares ordinally, so case differences make keys
        /// distinct.
        /// </summary>
        public bool Equals(EnvoyFullPnAndType other)
        {
            if (other == null)
                return false;

            if (FullPartNumber == other.FullPartNumber && 
                Type           == other.Type)
                return true;
            else
                return false;
        }
        
        /// <summary>
        /// Equal keys always produce equal hashes because both are derived from the same two
        /// strings. Int multiplication overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode()         
        {
            // Multiplying the first hash by 397 before the XOR keeps swapped values, such as
            // ("a","b") and ("b","a"), from always colliding.
            return 
                (FullPartNumber != null ? FullPartNumber.GetHashCode() : 0) * 397 ^
                (Type          != null ? Type         .GetHashCode() : 0);
        }
        #endregion

        #region public methods - ToString()
        /// <summary>
        /// Unlike the other ToString methods here, a failure returns the empty string rather than
        /// "ERROR".
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "\n    EnvoyFullPnAndType:" +
                               "\n      FullPartNumber : " + FullPartNumber +
                               "\n      Type :           " + Type  + "\n";
                returnString = returnString + "\n";
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyFullPnAndType.ToString(): EXCEPTION: " + ex.Message);
            }
            return returnString;
        }
        #endregion
   }

    /// <summary>
    /// The set of package files needed for a given list of supported part number and type pairs,
    /// resolved against an upgrade catalogue.
    /// </summary>
    public class EnvoyPackageFilesInPackage
    {
        #region public Properties
        public HashSet<EnvoyPackageInfo> EnvoyPackageInfoSet    { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Both arguments are used inside the builder's try block, so a null list or catalogue is
        /// caught there and leaves the set empty rather than throwing from the constructor.
        /// </summary>
        public EnvoyPackageFilesInPackage(List<EnvoyFullPnAndType>  allSupportedFullPnAndType, EnvoyUpgradeFiles upgradeFilesNew)
        {
            EnvoyPackageInfoSet    = new HashSet<EnvoyPackageInfo>();
            
            BuildEnvoyPackageFilesInPackage(allSupportedFullPnAndType, upgradeFilesNew);
        }
        #endregion

        #region private methods - BuildEnvoyPackageFilesInPackage
        /// <summary>
        /// Looks each supported pair up in the catalogue dictionary and turns each hit into an
        /// EnvoyPackageInfo. Any failure discards everything gathered so far.
        /// </summary>
        private void BuildEnvoyPackageFilesInPackage(List<EnvoyFullPnAndType> allSupportedFullPnAndType, EnvoyUpgradeFiles upgradeFilesNew)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageFilesOnUpgradeServer.BuildEnvoyPackageFilesInPackage() called");

            try
            {
                // Supported pairs with no entry in the upgrade catalogue are skipped silently.
                foreach (var fullPnAndType in allSupportedFullPnAndType)
                {
                    // Start with the supported files in the upgradeFilesNew (the thing from the upgradeServer - get filename
                    if (upgradeFilesNew.EnvoyUpgradeFileDict.ContainsKey(fullPnAndType))
                    {
                        // The size text goes through Convert.ToInt32, so "1048576" gives a Size of
                        // 1048576. Text such as "12.5" or an empty string throws, and the catch
                        // then empties the whole set, not just this file.
                        EnvoyUpgradeFile envoyUpgradeFile = upgradeFilesNew.EnvoyUpgradeFileDict[fullPnAndType];
                        // The catalogue name has no extension, so ".eepkg" is appended to form the
                        // download filename.
                        EnvoyPackageInfo envoyPackageInfo = new EnvoyPackageInfo(envoyUpgradeFile.ImgName + ".eepkg",
                                                                                 envoyUpgradeFile.ImgSha, 
                                                                                 envoyUpgradeFile.ImgCheckSum,
                                                                                 Convert.ToInt32(envoyUpgradeFile.ImgSize));
                        // The set drops duplicates, so two supported pairs that map to identical
                        // file info count only once in the total size.
                        EnvoyPackageInfoSet.Add(envoyPackageInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // All-or-nothing result: after any exception the set is emptied, so callers see
                // either every matched file or none.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageFilesOnUpgradeServer.BuildEnvoyPackageFilesInPackage(): EXCEPTION: " + ex.Message);
                EnvoyPackageInfoSet.Clear();
            }
        }
        #endregion

        #region public methods GetTotalSizeInBytes(), GetTotalSizeInMB(), Clear(), ToString()
        /// <summary>
        /// The sum is an int, so a total beyond about 2 GB overflows and wraps without any error
        /// being raised.
        /// </summary>
        public int GetTotalSizeInBytes()
        {
            // Sums Size over the set, so an empty set gives 0.
            int totalSize = 0;
            foreach (var pi in EnvoyPackageInfoSet)
            {
                totalSize += pi.Size;
            }
            return totalSize; 
        }
        /// <summary>
        /// Private and called only by ToString. It divides by 1024 twice, so one MB here is
        /// 1,048,576 bytes.
        /// </summary>
        private int GetTotalSizeInMB()
        {
            // Integer division rounds down, so 1,572,864 bytes reports as 1 MB and anything under
            // 1 MB reports as 0.
            return (this.GetTotalSizeInBytes() / 1024 / 1024);
        }
        /// <summary>
        /// After this, GetTotalSizeInBytes returns 0 and ToString reports 0 files.
        /// </summary>
        public void Clear()
        {
            EnvoyPackageInfoSet.Clear();
        }

        /// <summary>
        /// Files are listed in HashSet enumeration order, which is not guaranteed to match the
        /// order they were added.
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "EnvoyPackageFilesOnUpgradeServer (" + EnvoyPackageInfoSet.Count.ToString() + " files, " + GetTotalSizeInMB().ToString() + " MB):\n\n";
                foreach (var pi in EnvoyPackageInfoSet)
                {
                    returnString = returnString + pi.ToString() + "\n";
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageFilesOnUpgradeServer.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString + "\n";
        }
        #endregion
    }

    /// <summary>
    /// Value-like description of one downloadable package file. Two instances count as the same
    /// file only when name, SHA, checksum and size all match.
    /// </summary>
    public class EnvoyPackageInfo : IEquatable<EnvoyPackageInfo>
    {
        #region public Properties
        public string Filename   { get; private set;  }
        public string Sha        { get; private set;  }
        public string CheckSum   { get; private set;  }
        public Int32  Size       { get; private set; }
        #endregion

        #region constructors
        public EnvoyPackageInfo(string filename, string sha, string checkSum, Int32  size)
        {
            Filename = filename;
            Sha      = sha;
            CheckSum = checkSum;
            Size     = size;
        }
        #endregion

        #region Equals & GetHashCode
        /// <summary>
        /// Ordinal comparison of the three strings plus the size. HashSet uses this through
        /// IEquatable with the default comparer.
        /// </summary>
        public bool Equals(EnvoyPackageInfo other)
        {
            if (other == null)
                return false;

            if (Filename   == other.Filename && 
                Sha        == other.Sha && 
                CheckSum   == other.CheckSum && 
                Size       == other.Size)
                return true;
            else
                return false;
        }
        
        /// <summary>
        /// Summing is order-independent and uses only the fields Equals compares, so equal objects
        /// always hash equal. Int addition wraps on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()         
        {
            // All four fields are dereferenced, so a null Filename, Sha or CheckSum throws when
            // the object is added to a HashSet.
            return (Filename.GetHashCode() + Sha.GetHashCode() + CheckSum.GetHashCode() + Size.GetHashCode());
        }
        #endregion 

        #region public methods - ToString()
        /// <summary>
        /// Only the filename and size are shown. The SHA and checksum are left out.
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "  EnvoyPackageInfo: " +
                               "\n    Filename: " + Filename +
                               "\n    Size:     " + Size.ToString() + "\n";
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageInfo.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString;
        }
        #endregion
    }

    #endregion

    #region download classes
    /// <summary>
    /// Status flags for one download task, all false after construction.
    /// </summary>
    public class DownloadTaskInfo
    {
        public bool   DidFinishDownloading    { get; set; }
        public bool   DidComplete             { get; set; }
        public bool   Successful              { get; set; }
        public string Error                   { get; set; }
        public bool   OkIfNotPresent          { get; set; }
        
        public DownloadTaskInfo()
        {
            DidFinishDownloading = false;
            DidComplete = false;
            Successful = false;
            // "-" marks that no error text has been recorded yet, and ToString prints it as is.
            Error = "-";
        }

        /// <summary>
        /// OkIfNotPresent is not part of this text.
        /// </summary>
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "    DownloadTaskInfo: " +
                               "\n      DidFinishDownloading: " + DidFinishDownloading.ToString()+
                               "\n      DidComplete:          " + DidComplete.ToString() +
                               "\n      Successful:           " + Successful.ToString() +
                               "\n      Error:                " + Error + "\n";                              
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DownloadTaskInfo.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString;
        }
    }

    /// <summary>
    /// Per-file tracking record. It starts in the Pending state with a fresh request object, and
    /// bytesSoFar starts at the Int64 default of 0.
    /// </summary>
    public class FileDownloadTracking
    {
        public DownloadRequest request { get; set; }
        public DownloadState dnldState { get; set; }
        public bool okIfFileNotPresent { get; set; }
        public Int64 bytesSoFar { get; set; }
        public Int64 expectedFileSize { get; set; }

        public FileDownloadTracking()
        {
            request = new DownloadRequest();
            dnldState = DownloadState.Pending;
            okIfFileNotPresent = false;
            expectedFileSize = 0;
        }
    }

    /// <summary>
    /// Wraps the notification that a download set has finished, sent through the Xamarin.Forms
    /// MessagingCenter.
    /// </summary>
    public class EnvoySoftwareUpdateMessage
    {
        public void sendDownloadFinished()
        {
            // Subscribers must listen for this message with sender type EnvoySoftwareUpdateMessage
            // to receive it.
            MessagingCenter.Send(this, EnvoySoftwareUpdateMessage.DOWNLOAD_FINISHED);
        }
        /// <summary>
        /// Subscribers must use this exact string as the message name. MessagingCenter matches
        /// names by string.
        /// </summary>
        public const string DOWNLOAD_FINISHED = "EnvoySoftwareUpdateDownloadFinished";
    }
    #endregion

    /// <summary>
    /// Groups package versions under one part number for display.
    /// </summary>
    public class EnvoyBundle
    {
        public String pn { get; private set; }
        /// <summary>
        /// Keyed by string; a second package under the same key needs the indexer, since Add would
        /// throw.
        /// </summary>
        public Dictionary<string, EnvoyPackageVersion> packages { get; private set; }

        public EnvoyBundle(String pn)
        {
            this.pn = pn;
            packages = new Dictionary<string, EnvoyPackageVersion>();
        }

        /// <summary>
        /// Produces one line of the form pn: Type: t Ver: v Trans: x, with the Type, Ver and Trans
        /// part repeated for each package in dictionary enumeration order. A bundle with no
        /// packages gives just pn followed by a colon.
        /// </summary>
        override public String ToString()
        {
            String rv = pn + ":";
            foreach (KeyValuePair<String, EnvoyPackageVersion> kvp in packages)
            {
                rv = rv + " Type: " + kvp.Value.Type + " Ver: " + kvp.Value.Version + " Trans: " + kvp.Value.Trans;
            }
            return rv;
        }
    }

    //======================================================================================================
    //
    // these classes to the bundles from all the various part numbers supported. For each part number
    // there may zero or more upgrade bundles:
    //      - both:         direct to a new stack
    //      - stack2:       from a stack-2 stack
    //      - replacement1: from a 0.0.0 someday stack
    //
    //======================================================================================================
    public class EnvoyFullPartNumberPackageInfoCollection
    {
        #region public Properties
        /// <summary>
        /// Keyed by full platform part number and package type. Each value is a flattened copy of
        /// the package fields for that pair.
        /// </summary>
        public Dictionary<EnvoyFullPnAndType, EnvoyFullPartNumberPackageInfo> EnvoyFullPartNumberPackageInfoDict { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// envoyPartNumbersSupported holds base part numbers. Each is matched against every
        /// package's platform part numbers during construction.
        /// </summary>
        public EnvoyFullPartNumberPackageInfoCollection(List<String> envoyPartNumbersSupported, EnvoyPackageVersions envoyPackageVersions)
        {
            EnvoyFullPartNumberPackageInfoDict = new Dictionary<EnvoyFullPnAndType, EnvoyFullPartNumberPackageInfo>();

            BuildEnvoyFullPartNumberPackageInfoCollection(envoyPartNumbersSupported, envoyPackageVersions);
        }
        #endregion

        #region private methods - BuildEnvoyFullPartNumberPackageInfoCollection
        /// <summary>
        /// Triple loop over base numbers, packages and each package's platform part numbers. The
        /// work grows with the product of their sizes, and every substring hit writes one
        /// dictionary entry.
        /// </summary>
        private void BuildEnvoyFullPartNumberPackageInfoCollection(List<String> envoyPartNumbersSupported, EnvoyPackageVersions envoyPackageVersions)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyFullPartNumberPackageInfoCollection.BuildEnvoyFullPartNumberPackageInfoCollection() called");

            try
            {
                // Matching uses a substring test, so base number "1007" matches full numbers such
                // as "1007G001". Any platform number that contains the base number anywhere
                // matches as well.
                foreach (string baseEnvoyPn in envoyPartNumbersSupported)  // list of 4-digit pns
                {
                    foreach (var envoyPackageVersion in envoyPackageVersions.EnvoyPackageVersionList)  // This is all fullPns on upgradeServer.
                    {
                        foreach (var pn in envoyPackageVersion.PlatformPns)
                        {
                            // For example, base "1018" matches "1018G007-env2", giving the key
                            // ("1018G007-env2", the package's type).
                            if (pn.Contains(baseEnvoyPn))   // this full pn on PLAT_PN is a match. We'll use this in the envoyFullPartNumberPackageInfoCollection
                            {
                                // Keys use the full platform part number from the catalogue, not
                                // the base number, so several full numbers under one base give
                                // separate entries.
                                EnvoyFullPnAndType                  envoyFullPnAndType           = new EnvoyFullPnAndType(pn, envoyPackageVersion.Type);
                                EnvoyFullPartNumberPackageInfo      envoyFullPartNumberPackageInfo = new EnvoyFullPartNumberPackageInfo(pn, envoyPackageVersion.Platform, envoyPackageVersion.Type, envoyPackageVersion.Version, envoyPackageVersion.Trans);
                                // The last package seen for a full part number and type wins; a
                                // later entry with the same key replaces an earlier version.
                                EnvoyFullPartNumberPackageInfoDict[envoyFullPnAndType] = envoyFullPartNumberPackageInfo;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries written before the exception are kept; the dictionary is not cleared
                // here.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyPackageVersions.BuildEnvoyPackageVersions(): EXCEPTION: " + ex.Message);
            }
        }
        #endregion

        #region public methods - ToString()
        /// <summary>
        /// Key and value texts are joined in dictionary enumeration order, and a failure replaces
        /// the whole text with "ERROR".
        /// </summary>
        public override string ToString()
        {
            string returnString = "";

            try
            {
                returnString = "\n\nEnvoyFullPartNumberPackageInfoCollection (" + EnvoyFullPartNumberPackageInfoDict.Count.ToString() + " members):\n\n";

                foreach (KeyValuePair<EnvoyFullPnAndType, EnvoyFullPartNumberPackageInfo> pair in EnvoyFullPartNumberPackageInfoDict)
                {
                    returnString = returnString + "  Key:\n" + pair.Key.ToString() + "  Value:\n" + pair.Value.ToString();
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyFullPartNumberPackageInfoCollection.ToString(): EXCEPTION: " + ex.Message);
                returnString = "ERROR";
            }
            return returnString + "\n";
        }
        #endregion
    }

    /// <summary>
    /// One package as seen from one full platform part number. The package's part number lists are
    /// not carried over.
    /// </summary>
    public class EnvoyFullPartNumberPackageInfo
    {
        #region public Properties
        public string FullPartNumber    { get; private set; }
        public string Platform          { get; private set;  }
        public string Type              { get; private set; }
        public Version Version          { get; private set; }
        public string Trans             { get; private set;  }
        #endregion

        #region constructor
        public EnvoyFullPartNumberPackageInfo(string fullPartNumber, string platform, string type, Version version, string trans)
        {
            FullPartNumber = fullPartNumber;
            Platform = platform;
            Type = type;
            Version = version;
            Trans = trans;
        }
        #endregion

        #region public methods - ToString()
        public override string ToString()
        {
            string returnString = "";
            try
            {
                returnString = "\n    EnvoyFullPartNumberPackageInfo:" +
                               "\n      FullPartNumber : " + FullPartNumber +
                               "\n      Platform :       " + Platform +
                               "\n      Type :           " + Type +
                               "\n      Version :        " + Version +
                               "\n      Trans :          " + Trans + "\n\n";
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyFullPartNumberPackageInfo.ToString(): EXCEPTION: " + ex.Message);
            }
            return returnString;
        }
        #endregion
    }

    public class DownloadProgress
    {
        /// <summary>
        /// Setting the total does not touch the shared update counter; only FilesDownloadedSoFar
        /// does.
        /// </summary>
        private int totalFilesInSetBeingDownloaded;
        public int TotalFilesInSetBeingDownloaded
        {
            get { return totalFilesInSetBeingDownloaded; }
            set { totalFilesInSetBeingDownloaded = value; }
        }

        private int filesDownloadedSoFar;
        public int FilesDownloadedSoFar
        {
            get { return filesDownloadedSoFar; }
            set
            {
                // Every assignment bumps the shared update counter, including assigning an
                // unchanged value and the zero set in the constructor.
                filesDownloadedSoFar = value;
                // Skipping the bump when Instance is null lets a DownloadProgress be created
                // before EnvoySoftwareUpdate.Instance exists, without throwing.
                if (EnvoySoftwareUpdate.Instance != null)
                {
                    ++EnvoySoftwareUpdate.Instance.SoftwareDownloadStateUpdated;
                }
            }
        }

        /// <summary>
        /// Both counters start at zero. Going through the property setter also bumps the shared
        /// counter when an instance exists.
        /// </summary>
        public DownloadProgress()
        {
            this.TotalFilesInSetBeingDownloaded = 0;
            this.FilesDownloadedSoFar = 0;
        }
    }
}
