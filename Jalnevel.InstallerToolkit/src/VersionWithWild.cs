using System;
using System.Text.RegularExpressions;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// A version class that can use the wildcard symbol '*' to build the version.
    /// </summary>
    public class VersionWithWild
    {
        /// <summary>
        /// Each part holds either digits or "*". The string constructor only stores those, but the
        /// setters accept any string, and compareWithVersion runs Int32.Parse on every part that is
        /// not "*".
        /// </summary>
        public string major {
            get;
            set;
        }
        public string minor {
            get;
            set;
        }
        public string build {
            get;
            set;
        }
        /// <summary>
        /// Build a version with all wild cards by default.
        /// </summary>
        public VersionWithWild ()
        {
            this.major = "*";
            this.minor = "*";
            this.build = "*";
        }
        /// <summary>
        /// Cretae a version object from a version.  No wild cards will be used.
        /// </summary>
        /// <param name="fromVersion">From version.</param>
        public VersionWithWild(Version fromVersion) {
            // System.Version reports Build as -1 when it was created without one, so new
            // Version(1, 2) gives build "-1" here rather than "*".
            this.major = fromVersion.Major.ToString();
            this.minor = fromVersion.Minor.ToString();
            this.build = fromVersion.Build.ToString();
        }
        /// <summary>
        /// Create a version by parsing a string with a version.
        /// Eg, "1", "1.2", or "1.2.3"
        /// </summary>
        /// <param name="release">Release.</param>
        public VersionWithWild (string release)
        {
            this.major = "*";
            this.minor = "*";
            this.build = "*";

            // Null or empty input gives the all-wild version.
            if (string.IsNullOrEmpty(release)) {
                return;
            }
            // The group indexes start at 1 with the whole match being 0.

            Match healthOk = Regex.Match (release, @"^(\d+|\*)$");
            if (healthOk.Success) {
                this.major = healthOk.Groups [1].Value.ToString().ToUpper();
                return;
            }

            healthOk = Regex.Match (release, @"^(\d+|\*).(\d+|\*)$");
            if (healthOk.Success) {
                this.major = healthOk.Groups [1].Value.ToString().ToUpper();
                this.minor = healthOk.Groups [2].Value.ToString().ToUpper();
                return;
            }

            healthOk = Regex.Match (release, @"^(\d+|\*).(\d+|\*).(\d+|\*)$");
            if (healthOk.Success) {
                this.major = healthOk.Groups [1].Value.ToString().ToUpper();
                this.minor = healthOk.Groups [2].Value.ToString().ToUpper();
                this.build = healthOk.Groups [3].Value.ToString().ToUpper();
            }

        }
        /// <summary>
        /// Check to see if this version follows the advised wildness rules:
        /// a number may not follow a wild card.
        /// </summary>
        /// <returns><c>true</c>, if advised wildness was followed, <c>false</c> otherwise.</returns>
        public bool followsAdvisedWildness()
        {
            // Only adjacent pairs need checking. "1.*.3" and "*.*.3" fail here, "*.2" fails below,
            // and "1.2.*" passes.
            if (!this.build.Equals ("*")) {
                if (this.minor.Equals ("*")) {
                    return false;
                }
            }
            if (!this.minor.Equals("*")) {
                if (this.major.Equals ("*")) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the version with another compare version.
        /// </summary>
        /// <returns>The with version.</returns>
        /// <param name="otherVersion">Other version. CANNOT BE NULL.</param>
        public int compareWithVersion(VersionWithWild otherVersion) {
            // A null argument is logged at critical level and returns -99 instead of throwing.
            if (otherVersion == null) {
                DebugWrite.WriteLine (DBG_LEVEL.CRITICAL, "Don't call this with a null you dummy!");
                return -99;
            }
            
            int thisNum;
            int otherNum;
            // A part is compared only when both sides are numeric; a "*" on either side skips that
            // part. For example, "1.*.5" against "1.3.4" skips minor and returns 1 on build.
            if (!this.major.Equals ("*") && !otherVersion.major.Equals ("*")) {
                // The constructor's \d+ accepts digit strings above 2147483647, and Int32.Parse
                // throws OverflowException on them.
                thisNum = Int32.Parse (this.major);
                otherNum = Int32.Parse (otherVersion.major);
                if (thisNum > otherNum) {
                    return 1;
                }
                if (thisNum < otherNum) {
                    return -1;
                }
            }
            if (!this.minor.Equals ("*") && !otherVersion.minor.Equals ("*")) {
                thisNum = Int32.Parse (this.minor);
                otherNum = Int32.Parse (otherVersion.minor);
                if (thisNum > otherNum) {
                    return 1;
                }
                if (thisNum < otherNum) {
                    return -1;
                }
            }
            if (!this.build.Equals ("*") && !otherVersion.build.Equals ("*")) {
                int thisBuildNum = Int32.Parse (this.build);
                int otherBuildNum = Int32.Parse (otherVersion.build);
                if (thisBuildNum > otherBuildNum) {
                    return 1;
                }
                if (thisBuildNum < otherBuildNum) {
                    return -1;
                }
            }
            // Zero means every part compared was equal, so two versions that differ only where one
            // side is wild compare as 0.
            return 0;
        }
        /// <summary>
        /// Matches with a version. Where this object is "isEqualTo" with wildness support
        /// on the version passed in.
        /// </summary>
        /// <returns><c>true</c>, if with version was matchesed accounting for wildcards, <c>false</c> otherwise.</returns>
        /// <param name="matchVersion">Match version.</param>
        public bool matchWithVersion (VersionWithWild matchVersion)
        {
            if (matchVersion == null) {
                DebugWrite.WriteLine (DBG_LEVEL.CRITICAL, "Don't call this with a null you dummy!");
                return false;
            }
            // Parts are compared as strings, not numbers. "1.02" compares as 0 against "1.2" in
            // compareWithVersion but does not match here. A "*" on either side matches any value.
            if (this.major.Equals ("*") || matchVersion.major.Equals ("*") || this.major.Equals (matchVersion.major)) {
                if (this.minor.Equals ("*") || matchVersion.minor.Equals ("*") || this.minor.Equals (matchVersion.minor)) {
                    if (this.build.Equals ("*") || matchVersion.build.Equals ("*") || this.build.Equals (matchVersion.build)) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns a version string in the underlying "X.X.X" form.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString() {
            // The result always has three parts, with wild ones shown as "*", so "1" prints as
            // "1.*.*".
            return this.major + "." + this.minor + "." + this.build;
        }
    }
}
