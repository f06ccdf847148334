/*
 * Each test parses a command line through the AppState base, which first restores the settings and
 * AppParam's static properties, and then checks what AppParam and Settings.Default hold. Parsing
 * only records the switches. VerifyParameters is a separate step that judges the whole set, so
 * tests about whether a run may start, or what it will do, call both. List switches take values
 * separated by commas: a leading minus removes a value, no sign or a plus adds one, and all stands
 * for every value the switch accepts.
 */
using System;
using System.IO;
using System.Linq;
using ImageInfo;
using ImagePal.Properties;
using Xunit;
using static ImageInfo.RecommendationsAnalysis;

namespace ImagePal.Tests
{
    /// <summary>
    /// The command line: AppParam puts the switches into the settings, and VerifyParameters
    /// decides whether an unattended run can start.
    /// </summary>
    public class AppParamTests : AppState
    {
        [Fact]
        public void SwitchesOfEachKindGoIntoTheSettings()
        {
            // The single-quoted switch is still recognised, and the unknown switch is ignored
            // without stopping the parse.
            Parse("/Silent", "'/Operation:Analyze'", "/Action:Download", "/Category:all,-Drivers", "/Selection:Critical,+Routine",
                  "/FTPURL:ftp://files.test:2121/ia", "/HTTPURL:downloads.test/ia", "/ProxyPort:8080", "/ReportFolder:reports",
                  "/ProxyPassword:secret", "/NoSuchSwitch");

            Assert.True(Settings.Default.Silent);
            Assert.Equal(WorkFlow.AnalyzeImage, AppParam.Operation);
            Assert.Equal(Solutions.JobOperation.DownloadOnly, AppParam.Action);
            Assert.Contains(RecommendationCategory.BIOS, AppParam.Categories);
            Assert.DoesNotContain(RecommendationCategory.Drivers, AppParam.Categories);
            // all covers only real categories: None and Total stay out, and -Drivers then removes
            // Drivers.
            Assert.DoesNotContain(RecommendationCategory.None, AppParam.Categories);
            Assert.DoesNotContain(RecommendationCategory.Total, AppParam.Categories);
            Assert.Equal(new[] { SelectComponentsOption.Critical, SelectComponentsOption.Routine }, AppParam.Selections.OrderBy(s => s).ToArray());
            // A trailing slash is added, and the scheme and port are kept.
            Assert.Equal("ftp://files.test:2121/ia/", Settings.Default.FTPURL);
            Assert.Equal("https://downloads.test/ia/", Settings.Default.HTTPURL2);
            // The last of /FTPURL: and /HTTPURL: decides the protocol.
            Assert.False(Settings.Default.UseFTP);
            Assert.Equal(8080u, Settings.Default.ProxyPort);
            // A relative report folder is resolved against the application's base directory.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports"), Settings.Default.ReportFolder);
            // The proxy password is kept encrypted, as the jobs that decrypt it expect.
            Assert.NotEqual("secret", Settings.Default.ProxyPassword);
            Assert.Equal("secret", ProtectedString.Decrypt(Settings.Default.ProxyPassword));
        }

        /// <summary>
        /// Cases in order: listing an analysis is valid; installing an analysis of a target file is
        /// not; an unknown category, an analysis without /Operation, installing a DownloadSoftpaqs
        /// run, and /SELECTLATEST with Analyze all fail. /SELECTUPDATE with UpdateCVA passes
        /// without /Silent or /Operation.
        /// </summary>
        [Theory]
        [InlineData(true, "/Silent", "/Operation:Analyze", "/Action:List")]
        [InlineData(false, "/Silent", "/Operation:Analyze", "/Action:Install", "/TargetFile:target.xml")]
        [InlineData(false, "/Silent", "/Operation:Analyze", "/Category:NoSuchCategory")]
        [InlineData(false, "/Silent", "/Action:List")]
        [InlineData(false, "/Operation:DownloadSoftpaqs", "/Action:Install")]
        [InlineData(false, "/SELECTLATEST", "/Operation:Analyze")]
        [InlineData(true, "/SELECTUPDATE", "/Action:UpdateCVA")]
        public void VerifyParametersAcceptsOnlyACompleteAndConsistentSet(bool valid, params string[] args)
        {
            Assert.Equal(valid, Parse(args).VerifyParameters());
        }

        [Fact]
        public void ADownloadSoftpaqsRunDefaultsToDownloadingTheLatest()
        {
            Assert.True(Parse("/Operation:DownloadSoftpaqs").VerifyParameters());
            Assert.Equal(Solutions.JobOperation.DownloadOnly, AppParam.Action);
            Assert.Equal(AppParam.DownloadSoftpaqMode.SelectLatest, AppParam.SoftpaqDownloadMode);
        }

        [Fact]
        public void OfflineModeNeedsTheRepositoryFoldersAndTheAnalyzeOperation()
        {
            // Offline mode checks for these four subfolders under the given folder.
            foreach (string sub in new[] { "ref", "platformList", "cds", "kb" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, sub));
            }

            Assert.True(Parse("/OfflineMode:" + Folder, "/Operation:Analyze").VerifyParameters());
            // Offline mode also switches on the repository and silent mode.
            Assert.True(Settings.Default.UseRepository && Settings.Default.Silent);
            // With the folders present, an operation other than Analyze is still refused.
            Assert.False(Parse("/OfflineMode:" + Folder, "/Operation:DownloadSoftpaqs").VerifyParameters());

            // Removing a single subfolder is enough to fail verification.
            Directory.Delete(Path.Combine(Folder, "kb"));
            Assert.False(Parse("/OfflineMode:" + Folder, "/Operation:Analyze").VerifyParameters());
        }

        [Fact]
        public void AnSPListRunKeepsTheConfiguredFolders()
        {
            string spList = Path.Combine(Folder, "splist.txt");
            File.WriteAllText(spList, "sp1");
            // With no list-specific folders set, the folders from the settings must survive
            // VerifyParameters unchanged.
            AppParam.DownloadFolderForSPList = AppParam.UnpackFolderForSPList = null;
            Settings.Default.DownloadFolder = "/data/softpaqs";
            Settings.Default.UnpackFolder = "/data/unpacked";

            Assert.True(Parse("/SPList:" + spList).VerifyParameters());
            Assert.Equal("/data/softpaqs", Settings.Default.DownloadFolder);
            Assert.Equal("/data/unpacked", Settings.Default.UnpackFolder);
        }

        [Fact]
        public void AllSelectsEveryRealValueAndMinusAllClears()
        {
            // all for /Selection leaves GetBiosSettings out, while all for /InstallType includes
            // the All value itself.
            Parse("/Selection:all", "/InstallType:all", "/Category:-all");

            Assert.DoesNotContain(SelectComponentsOption.GetBiosSettings, AppParam.Selections);
            Assert.Contains(SelectComponentsOption.SSM, AppParam.Selections);
            Assert.Equal(new[] { AppParam.InstallType.All, AppParam.InstallType.AutoInstallable, AppParam.InstallType.InfInstallable }, AppParam.InstallTypes.OrderBy(t => t).ToArray());
            Assert.Empty(AppParam.Categories);

            // /SELECTCRITICAL adds to what /Selection: then lists.
            ResetCommandLine();
            // /SELECTCRITICAL adds Critical first; the later -Critical removes it again, so the
            // order of the switches decides.
            Parse("/SELECTCRITICAL", "/Selection:-Critical,SSM");
            Assert.Equal(new[] { SelectComponentsOption.SSM }, AppParam.Selections);
        }
    }
}
