/*
 * Exercises the OS-migration code without a UI. Each test instance builds a fresh TRService, a
 * TargetInformation around its own TRSystemInfo, a knowledge base initialised with null sources,
 * its own LoopbackServer and its own temp folder. LoadTarget feeds target and reference XML
 * through TRService.Default and then runs TRSystemInfo.Compare, and the plan and target tests call
 * it before reading system facts. Plan builds an OsMigrationService, and the summary test checks
 * that OsMigrationService.Instance is the plan just built. Tests call KnowledgeBase.Init again to
 * swap in rules or download paths taken from KB fragments.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static ImageInfo.Tests.AnalysisXml;
using static ImageInfo.TROSMigration;

namespace ImageInfo.Tests
{
    /// <summary>
    /// The OS-migration plan where it runs without WPF: the plan with the knowledge base's rules
    /// for the partition chosen and its summary, the BIOS configuration tool its scripts need,
    /// and the driver pack build through the builder stand-in.
    /// </summary>
    public class OsMigrationTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "OsMigrationTests" + Guid.NewGuid().ToString("N"));
        private readonly LoopbackServer _server = new LoopbackServer();
        private readonly TRSystemInfo _system = new TRSystemInfo();
        private readonly TargetInformation _target;

        public OsMigrationTests()
        {
            Directory.CreateDirectory(_folder);
            // TRService.Default is a static shared by all tests, so it is replaced per instance to
            // drop anything an earlier test loaded.
            TRService.Default = new TRService();
            _target = new TargetInformation(_system, new TRSecurityCenter(), new TRSoftwareInstalled(), new TRQFEs(), new TRBIOSSettings(), new TRFirmware(), new TRDevices());
            // Passing null for the sources starts each test with an empty knowledge base; tests
            // that need entries call Init again with a KB fragment.
            KnowledgeBase.Init(false, null, null, null, _target);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private class Job : WebDownloadJob
        {
            public Job(string baseUrl) : base(null)
            {
                // Only the base URL is set; the BIOS tool test sets a bare sp700.exe download path
                // and the server's /sp700.exe is then reached.
                SetConnectionInfo(string.Empty, string.Empty, string.Empty, baseUrl, null, null, true);
            }

            /// <summary>
            /// Empty because the job is never started; it is only handed to DownloadAndExtractBCU
            /// for the download.
            /// </summary>
            protected override void DoWork(object sender, DoWorkEventArgs e)
            {
            }
        }

        private void LoadTarget(string system)
        {
            // The reference always carries BIOS N01 Ver. 02.10, so targets compare against a fixed
            // platform reference.
            var target = Config(SystemInfo(system));
            var reference = Config(SystemInfo(SystemPart("REF", "N01 Ver. 02.10")));
            // The flag is true for the target and false for the reference; both loads must succeed
            // before Compare can match them.
            Assert.True(TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.FILE, target, out _, out _));
            Assert.True(TRService.Default.XmlGeneralInfo(false, TRConfiguration.Source.HP, reference, out _, out _));
            // Compare's error text becomes the assertion message, so a failed comparison shows
            // why.
            Assert.True(_system.Compare(target, reference, out string error, out _), error);
        }

        private static OSPartitionInfo Partition(OSPartition id)
        {
            // Single throws if OSPartitionSelections lacks the id or holds it more than once.
            return OSPartitionSelections.Single(p => p.Id == id);
        }

        private static OsMigrationService Plan(TargetInformation target, OSPartition to, WinReleaseInfo release)
        {
            // The current OS text, the MBR scheme and version 1.2 are fixed here; the summary test
            // finds them in the HTML. The first entry of each WinPE, TPM and deployment-tool list
            // is taken.
            return new OsMigrationService(target, "Microsoft Windows 7 Professional 64-bit", "MBR", "1.2", Partition(to), release,
                                          WinPEOSSelections[0], TPMVersionSelections[0], DeploymentToolSelections[0]);
        }

        [Theory]
        [InlineData(true, "Windows 10 version 1809 64-bit (UEFI, GPT)")]
        [InlineData(false, "Windows 10 64-bit (UEFI, GPT)")]
        public void Plan_SummaryShowsThePlatformAndTheCurrentAndChosenConfigurations(bool withRelease, string desired)
        {
            LoadTarget(SystemPart("PC-01", "N01 Ver. 02.05"));
            // With a release the RS5 entry is chosen and the desired text includes 1809; with null
            // the summary shows no version, as the second InlineData shows.
            var plan = Plan(_target, OSPartition.UEFI, withRelease ? WindowsReleases.Single(r => r.ReleaseId == OSWin10.ReleaseId.RS5) : null);
            string path = Path.Combine(_folder, "summary.html");
            // The report is disposed before the file is read, so its stream is flushed and closed.
            using (var report = new ReportHTML(new FileStream(path, FileMode.Create)))
            {
                OsMigrationService.Instance.AddSummaryToHTML(report);
            }

            string html = File.ReadAllText(path);
            Assert.Same(plan, OsMigrationService.Instance);
            Assert.Contains("Desktop 800", html);
            Assert.Contains("8470", html);
            Assert.Contains("Microsoft Windows 7 Professional 64-bit MBR", html);
            Assert.Contains(desired, html);
            Assert.Contains("WinPE 10", html);
            Assert.Contains("\">2.0</td>", html);
            Assert.Contains("\">1.2</td>", html);
        }

        [Fact]
        public void Plan_ThePartitionChosenSelectsTheKnowledgeBaseMigrationRulesForIt()
        {
            // Four rules: GPT only, MBR only, not GPT, and one with no IsApplicable block that
            // holds for any partition.
            KnowledgeBase.Init(false, null, KB("<OSMigration>" +
                "<Item><IsApplicable><PartitionType Name=\"GPT\"/></IsApplicable><BIOSSetting><BCUScript>UEFI</BCUScript></BIOSSetting></Item>" +
                "<Item><IsApplicable><PartitionType Name=\"MBR\"/></IsApplicable><BIOSSetting><BCUScript>Legacy</BCUScript></BIOSSetting></Item>" +
                "<Item><IsApplicable><PartitionType Op=\"NotEqualTo\" Name=\"GPT\"/></IsApplicable><BIOSSetting><BCUScript>NotGPT</BCUScript></BIOSSetting></Item>" +
                "<Item><BIOSSetting><BCUScript>Any</BCUScript></BIOSSetting></Item></OSMigration>"), null, _target);
            // The lambda is evaluated after each Plan call, so it reflects the partition of the
            // plan just built. Each applicable rule is named by its first BIOS setting's
            // BCUScript.
            Func<string[]> applicable = () => KnowledgeBase.Items.OSMigrations.SelectMany(m => m.Items)
                .Where(KnowledgeBase.Instance.IsApplicable).Select(i => i.BIOSSettings[0].BCUScript).ToArray();

            Plan(_target, OSPartition.Win10_64_GPT, null);
            // For a GPT partition the GPT rule and the unconditional rule apply, and NotEqualTo
            // GPT excludes NotGPT.
            Assert.Equal(new[] { "UEFI", "Any" }, applicable());
            Plan(_target, OSPartition.Win7_64_MBR, null);
            // For MBR the MBR, NotGPT and unconditional rules apply, in the knowledge base's
            // order.
            Assert.Equal(new[] { "Legacy", "NotGPT", "Any" }, applicable());
        }

        [Theory]
        [InlineData("N01 Ver. 02.05", "<UEFI>True</UEFI>", true, "GPT")]
        [InlineData("68ICF Ver. F.52", "<UEFI>False</UEFI>", false, "MBR")]
        [InlineData("", "", null, "")]
        public void Target_BiosGenerationAndPartitionSchemeComeFromItsSystemInformation(string bios, string uefi, bool? gondor, string scheme)
        {
            // The uefi element is spliced in just before the closing System tag; the last row adds
            // nothing and leaves the BIOS version empty.
            LoadTarget(SystemPart("PC-01", bios).Replace("</System>", uefi + "</System>"));

            // Nullable result: true for N01 Ver. 02.05, false for 68ICF Ver. F.52, and null when
            // the BIOS version is empty.
            Assert.Equal(gondor, _target.IsGondorBIOS());
            // The scheme follows the UEFI element: True gives GPT, False gives MBR, and no element
            // gives an empty string.
            Assert.Equal(scheme, _target.PartitionScheme);
        }

        [Fact]
        public void WinPE_DriverPacksListedOnTheWebReplaceThePlaceholders()
        {
            // The Win7 entry has no Url attribute; the end of the test checks that Win7's name
            // keeps its earlier value and its Url is empty.
            _server.Files["/winpe.xml"] = Encoding.UTF8.GetBytes("<WinPEDriverPacks>" +
                "<WinPEDriverPack OS=\"win10\" Name=\"WinPE 10 Driver Pack\" Softpaq=\"sp900\" Version=\"1.10\" Url=\"" + _server.BaseUrl + "sp900.exe\"/>" +
                "<WinPEDriverPack OS=\"Win7\" Name=\"WinPE 3 Driver Pack\" Softpaq=\"sp800\" Version=\"1.0\"/></WinPEDriverPacks>");
            WinPEOSInfo win7 = WinPEOSSelections.Single(pe => pe.Id == WinPEOS.Win7);
            // Captured before any download so the later check can show the Win7 entry was not
            // renamed.
            string win7Name = win7.Name;

            KnowledgeBase.Init(false, null, KB("<DownloadPath Name=\"WinPEDriverPacks\">" + _server.BaseUrl + "missing.xml</DownloadPath>"), null, _target);
            // A full URL that the server answers with 404 gives false.
            Assert.False(GetWinPEVersionsFromWeb());
            KnowledgeBase.Init(false, null, KB("<DownloadPath Name=\"WinPEDriverPacks\">winpe.xml</DownloadPath>"), null, _target);
            // A bare file name with no server part also gives false.
            Assert.False(GetWinPEVersionsFromWeb());
            KnowledgeBase.Init(false, null, KB("<DownloadPath Name=\"WinPEDriverPacks\">" + _server.BaseUrl + "winpe.xml</DownloadPath>"), null, _target);
            // Only the full URL of the list succeeds.
            Assert.True(GetWinPEVersionsFromWeb());

            WinPEOSInfo win10 = WinPEOSSelections.Single(pe => pe.Id == WinPEOS.Win10);
            // The Win10 selection takes all four values from its list entry.
            Assert.Equal(new[] { "WinPE 10 Driver Pack", "sp900", "1.10", _server.BaseUrl + "sp900.exe" }, new[] { win10.Name, win10.Softpaq, win10.Version, win10.Url });
            Assert.Equal(win7Name, win7.Name);
            Assert.Equal(string.Empty, win7.Url);
        }

        [Fact]
        public void BiosConfigurationTool_IsRefusedWhenItCannotBeHadOrIsNotSigned()
        {
            var bcu = BIOSConfigUtility.Instance;
            using (var job = new Job(_server.BaseUrl))
            {
                // With no BCU download path in the knowledge base, the call returns an error
                // message naming the missing key instead of throwing.
                Assert.Contains("No path for 'BCU'", bcu.DownloadAndExtractBCU(_folder, job));
                // CopyTo gives a non-null result even with nothing downloaded; the last check
                // shows it leaves no step folder.
                Assert.NotNull(bcu.CopyTo(Path.Combine(_folder, "step")));

                KnowledgeBase.Init(false, null, KB("<DownloadPath Name=\"BCU\">sp700.exe</DownloadPath>"), null, _target);
                // The path is set, but the server has no sp700.exe yet, so the download fails.
                Assert.Contains("Failed to download", bcu.DownloadAndExtractBCU(_folder, job));

                // Now the file is served, but it carries no valid signature.
                _server.Files["/sp700.exe"] = Encoding.ASCII.GetBytes("MZ not a signed softpaq");
                Assert.Contains("signature verification failed", bcu.DownloadAndExtractBCU(_folder, job));
                // The refused download is removed from the folder, and the step folder still does
                // not exist.
                Assert.False(File.Exists(Path.Combine(_folder, "sp700.exe")));
                Assert.False(Directory.Exists(Path.Combine(_folder, "step")));
            }
        }

        /// <summary>
        /// Writes each file under extracted/name/bin. Files ending in .inf get a minimal INF with
        /// Class, Provider and DriverVer, and other files get plain text. Returns the name so the
        /// call can sit inside the softpaq array.
        /// </summary>
        private string ExtractedSoftpaq(string name, params string[] files)
        {
            foreach (string file in files)
            {
                string path = Path.Combine(_folder, "extracted", name, "bin", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.EndsWith(".inf") ? "[Version]\nClass=Net\nProvider=Acme\nDriverVer=01/02/2020,1.2.3\n" : "driver");
            }
            return name;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DriverPack_IsBuiltFromTheExtractedDriversAndTheSourceIsRestored(bool isCreateDriverPack)
        {
            string extracted = Path.Combine(_folder, "extracted"), output = Path.Combine(_folder, "pack");
            // sp1 holds a net INF and its .sys, sp2 an INF in nested folders, and sp3 has no
            // extracted folder at all; the build still succeeds with it.
            string[] softpaqs = { ExtractedSoftpaq("sp1", "net/net.inf", "net/net.sys"), ExtractedSoftpaq("sp2", "audio/x64/audio.inf"), "sp3" };
            Directory.CreateDirectory(output);

            // The pack goes to output/platform/OS folder, here Desktop 800 then wt64_1809; the
            // last argument decides whether the CSV contents list and the manifest are written.
            Assert.True(DPBJob.BuildDriverPack(extracted, softpaqs, output, "wt64_1809", "Desktop 800", isCreateDriverPack));

            string pack = Path.Combine(output, "Desktop 800", "wt64_1809");
            // The bin level is dropped: files land under the softpaq id with the folders that were
            // below bin.
            Assert.True(File.Exists(Path.Combine(pack, "sp1", "net", "net.sys")));
            Assert.True(File.Exists(Path.Combine(pack, "sp2", "audio", "x64", "audio.inf")));
            Assert.Equal(isCreateDriverPack, File.Exists(Path.Combine(pack, "Driver_Pack_Contents.csv")));
            Assert.Equal(isCreateDriverPack, File.Exists(Path.Combine(pack, "HPDriverPackManifest.xml")));
            // After the build the extracted source is back in place, so the INF is still under
            // sp1/bin, and no softpaq folder is left in the output root.
            Assert.True(File.Exists(Path.Combine(extracted, "sp1", "bin", "net", "net.inf")));
            Assert.False(Directory.Exists(Path.Combine(output, "sp1")));
        }

        [Fact]
        public void DriverPack_FailsWhenTheSoftpaqsHoldNoDriver()
        {
            string[] softpaqs = { ExtractedSoftpaq("sp4", "readme.txt") };
            Directory.CreateDirectory(Path.Combine(_folder, "pack"));

            // A softpaq holding only a readme has no INF, so the build returns false and creates
            // no platform folder.
            Assert.False(DPBJob.BuildDriverPack(Path.Combine(_folder, "extracted"), softpaqs, Path.Combine(_folder, "pack"), "w764", "Desktop 800"));
            Assert.False(Directory.Exists(Path.Combine(_folder, "pack", "Desktop 800")));
        }

        [Fact]
        public void DriverPack_WhenTheBuildFailsTheSourceIsRestored()
        {
            string[] softpaqs = { ExtractedSoftpaq("sp4", "readme.txt") };
            Directory.CreateDirectory(Path.Combine(_folder, "pack"));

            Assert.False(DPBJob.BuildDriverPack(Path.Combine(_folder, "extracted"), softpaqs, Path.Combine(_folder, "pack"), "w764", "Desktop 800"));
            // Even on failure the source file is back under bin, and no softpaq folder remains in
            // the output.
            Assert.True(File.Exists(Path.Combine(_folder, "extracted", "sp4", "bin", "readme.txt")));
            Assert.False(Directory.Exists(Path.Combine(_folder, "pack", "sp4")));
        }
    }
}
