using Jalnevel.InstallerToolkit;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>Version comparison with wild parts (VersionWithWild), which the forced Envoy update rules rest on.</summary>
    public class VersionRulesTests
    {
        static int Compare(string a, string b) => new VersionWithWild(a).compareWithVersion(new VersionWithWild(b));

        [Fact]
        public void PartsCompareAsNumbersAndAWildPartMatchesAny()
        {
            Assert.Equal(1, Compare("4.10.0", "4.9.99"));
            Assert.Equal(-1, Compare("5.0.49", "5.0.62"));
            Assert.Equal(0, Compare("5.*", "5.0.49"));
            Assert.Equal(1, Compare("1.*.5", "1.3.4"));
            Assert.Equal(0, Compare("*", "8.2.1"));
        }

        [Fact]
        public void MatchingTakesWildPartsOnEitherSide()
        {
            Assert.True(new VersionWithWild("5.*").matchWithVersion(new VersionWithWild(new System.Version(5, 0, 49))));
            Assert.False(new VersionWithWild("5.*").matchWithVersion(new VersionWithWild("6.0.1")));
            Assert.True(new VersionWithWild("4.10.35").matchWithVersion(new VersionWithWild("4.*.35")));
            Assert.False(new VersionWithWild("1.*.3").followsAdvisedWildness());
        }
    }
}
