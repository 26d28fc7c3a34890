using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnevel.InstallerToolkit;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// The rules the downloads rest on: the help manifest, the video manifests chosen by region and
    /// locale, the Envoy software's file lists. They log through the host's settings, hence "App".
    /// </summary>
    [Collection("App")]
    public class DownloadRulesTests
    {
        readonly AppSession app;

        public DownloadRulesTests(AppSession app) => this.app = app;

        const string HelpManifest = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<envoyHelpInfo>
  <helpSet>
    <envoyReleases><value>5.0</value></envoyReleases>
    <languages>
      <language locale=""en"">
        <bundleFile><filename>envoyhelp_en_1.zip</filename><version>1</version></bundleFile>
        <zipSizeInBytes>10</zipSizeInBytes><contentSizeInBytes>20</contentSizeInBytes>
        <contextualHelp id=""connect""><url>connect.htm</url></contextualHelp>
        <contextualHelp id=""arrays""><url>array help.htm</url></contextualHelp>
      </language>
    </languages>
  </helpSet>
  <helpSet>
    <envoyReleases><value>X.X</value></envoyReleases>
    <languages>
      <language locale=""en"">
        <bundleFile><filename>envoyhelp_en_9.zip</filename><version>9</version></bundleFile>
        <zipSizeInBytes>10</zipSizeInBytes><contentSizeInBytes>20</contentSizeInBytes>
      </language>
    </languages>
  </helpSet>
  <helpSet>
    <envoyReleases><value>3.X</value></envoyReleases>
    <languages>
      <language locale=""en"">
        <bundleFile><filename>envoyhelp_en_3.zip</filename><version>3</version></bundleFile>
        <zipSizeInBytes>big</zipSizeInBytes><contentSizeInBytes>20</contentSizeInBytes>
      </language>
    </languages>
  </helpSet>
</envoyHelpInfo>";

        [Fact]
        public void HelpManifestGivesEachReleaseItsSetLocaleAndPages()
        {
            var help = EnvoyHelpDownload.Instance;
            string kept = help.currentHelpManifest?.xmlFileContents;
            string folder = Path.Combine(app.DataFolder, "Library", "help", "envoyhelp_en_1");
            Directory.CreateDirectory(folder);
            try
            {
                help.ProcessManifestFile(HelpManifest);
                Assert.Equal(EnvoyHelpDownload.EnvoyHelpGetRequestStatus.Success,
                    EnvoyHelpDownload.GetHelpForEnvoyRelease("5.0.62", out string path, out string defaultUrl, out _));
                Assert.Equal(folder, Path.GetFullPath(path));
                Assert.EndsWith("envoyhelp_en_1/Default.htm", defaultUrl);
                // Another release falls to the X.X set, not downloaded here.
                Assert.Equal(EnvoyHelpDownload.EnvoyHelpGetRequestStatus.HelpExistsButIsNotDownloaded,
                    EnvoyHelpDownload.GetHelpForEnvoyRelease("7.1", out _, out _, out _));
                // A language whose sizes are no numbers is left out of its set.
                Assert.Equal(EnvoyHelpDownload.EnvoyHelpGetRequestStatus.HelpDoesNotExistForYourLanguage,
                    EnvoyHelpDownload.GetHelpForEnvoyRelease("3.1", out _, out _, out _));
                Assert.Equal(EnvoyHelpDownload.EnvoyHelpGetRequestStatus.HelpDoesNotExistForThisEnvoyRelease,
                    EnvoyHelpDownload.GetHelpForEnvoyRelease("D5.0", out _, out _, out _));

                Assert.True(help.GetEnvoyHelpForContextualId("CONNECT", "5.0.1", out _, out _, out string page));
                Assert.EndsWith("envoyhelp_en_1/connect.htm", page);
                // A page address with a space is dropped.
                Assert.False(help.GetEnvoyHelpForContextualId("arrays", "5.0.1", out _, out _, out _));
            }
            finally
            {
                if (kept != null)
                    help.ProcessManifestFile(kept);
            }
        }

        [Fact]
        public void DownloadedHelpManifestIsFoundAgainAfterARestart()
        {
            var help = EnvoyHelpDownload.Instance;
            string kept = help.currentHelpManifest?.xmlFileContents;
            Directory.CreateDirectory(Path.Combine(app.DataFolder, "Library", "help", "envoyhelp_en_1"));
            try
            {
                SendResult served = EnlightenAPI.GetEnvoyHelpManifest().GetAwaiter().GetResult();
                Assert.True(served.success);
                help.ProcessManifestFile(served.content);
                // A new start reads the manifest saved on the phone, without the network.
                help.currentHelpManifest = null;
                help.ReadInCurrentManifestFromDevice();
                Assert.Equal(EnvoyHelpDownload.EnvoyHelpGetRequestStatus.Success,
                    EnvoyHelpDownload.GetHelpForEnvoyRelease("5.0", out string path, out _, out _));
                Assert.EndsWith("envoyhelp_en_1", path);
            }
            finally
            {
                if (kept != null)
                    help.ProcessManifestFile(kept);
            }
        }

        [Theory]
        [InlineData("US", "en", "Installing an Envoy", "envoy_intro/all/world/en")]
        [InlineData("DE", "en", "Installing an Envoy in Germany", "envoy_intro/all/de/all")]
        [InlineData("de", "fr", "Installing an Envoy in Germany", "envoy_intro/all/de/all")]
        [InlineData("FR", "fr", null, null)]
        public void VideoManifestIsChosenByRegionThenLocale(string region, string locale, string title, string folder)
        {
            string keptRegion = Configuration.Instance.deviceRegionCode, keptLocale = Configuration.Instance.deviceLocaleCode;
            Configuration.Instance.deviceRegionCode = region;
            Configuration.Instance.deviceLocaleCode = locale;
            MyPersonalVideoManfest manifest;
            try
            {
                manifest = VideoHelpDownload.Instance.DownloadAndProcessVideoInfoFromServer().GetAwaiter().GetResult();
            }
            finally
            {
                Configuration.Instance.deviceRegionCode = keptRegion;
                Configuration.Instance.deviceLocaleCode = keptLocale;
            }
            var intro = manifest?.videos.FirstOrDefault(v => v.VideoId == "envoy_intro")?.VideoDefinition.Video.Single();
            Assert.Equal(title, intro?.LocalizedInfo.Title);
            Assert.Equal(folder, intro?.DirectoryPath);
        }

        [Fact]
        public void UpgradeFilesAreListedByPartNumberAndType()
        {
            string file = Path.Combine(app.DataFolder, "upgrade_files_test.xml");
            File.WriteAllText(file, @"<upgradeFiles>
  <devInfo devPartNum=""800-00550-r03"">
    <imgInfoEntry name=""old.tgz""><imgType>app</imgType><imgSize>1</imgSize></imgInfoEntry>
    <imgInfoEntry name=""app.tgz""><imgType>app</imgType><imgSize>2</imgSize></imgInfoEntry>
    <imgInfoEntry name=""sec.tgz""><imgType>security</imgType><imgSize>3</imgSize></imgInfoEntry>
  </devInfo>
  <devInfo devPartNum=""800-00551-r03"">
    <imgInfoEntry name=""app.tgz""><imgType>app</imgType><imgSize>2</imgSize></imgInfoEntry>
  </devInfo>
</upgradeFiles>");
            var files = new EnvoyUpgradeFiles(file).EnvoyUpgradeFileDict;
            Assert.Equal(3, files.Count);
            Assert.Equal("app.tgz", files[new EnvoyFullPnAndType("800-00550-r03", "app")].ImgName);
            Assert.Equal("3", files[new EnvoyFullPnAndType("800-00550-r03", "security")].ImgSize);
            Assert.True(files.ContainsKey(new EnvoyFullPnAndType("800-00551-r03", "app")));

            // A part without its number spoils the whole list.
            File.WriteAllText(file, @"<upgradeFiles><devInfo devPartNum=""800-00550-r03""><imgInfoEntry name=""a""><imgType>app</imgType></imgInfoEntry></devInfo>
  <devInfo><imgInfoEntry name=""b""><imgType>app</imgType></imgInfoEntry></devInfo></upgradeFiles>");
            Assert.Empty(new EnvoyUpgradeFiles(file).EnvoyUpgradeFileDict);
        }
    }
}
