/*
 * Checks the parts of the download-run report that load without WPF: the custom solutions'
 * sections, the file links, and the rules for comments and statuses. Solutions is cleared before
 * each test. Report subclasses SolutionsHTMLReportAnalysis only so the tests can call
 * InstallationStatus. Installed subclasses SolutionSoftpaq to preset its InstallationStatus in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ImageInfo.Tests
{
    /// <summary>
    /// The report of a download run. Its solution tables list each softpaq under the components
    /// of its Recommendation, a WPF-typed class that does not load here, so the tests go through
    /// the custom solutions' sections, the links and the status rules the rows are made of.
    /// </summary>
    public class SolutionsReportTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImageInfoTests" + Guid.NewGuid().ToString("N"));

        public SolutionsReportTests()
        {
            Directory.CreateDirectory(_folder);
            // Cleared so that solutions from earlier tests are not carried into this one.
            Solutions.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private class Report : SolutionsHTMLReportAnalysis
        {
            public Report(FileStream fs) : base(fs) { }
            public string Status(SolutionSoftpaq sol, string codes, bool ok, bool reboot) => InstallationStatus(sol, codes, ok, reboot);
        }

        private class Installed : SolutionSoftpaq
        {
            /// <summary>
            /// The name is the id upper-cased plus "package", the version is 1.0 and the type is
            /// Softpaq.
            /// </summary>
            public Installed(string id, InstallStatus status) : base(id, id.ToUpper() + " package", "1.0", null, null, SolutionType.Softpaq)
            {
                InstallationStatus = status;
            }
        }

        [Fact]
        public void Report_WritesTheCustomSolutionsSections_AndLinksTheDownloadedFilesRelatively()
        {
            string path = Path.Combine(_folder, "solutions.html");
            string exe = Path.Combine(_folder, "sp100.exe");
            File.WriteAllText(exe, "MZ");
            // The callback writes this solution's section; sol.Info.Id is bcu here.
            var custom = new SolutionCustom("bcu", "BIOS settings", "1.0", null, (sol, html) => html.WriteParagraph("Package " + sol.Info.Id + " ready"));
            var softpaq = new SolutionSoftpaq("sp100", "System BIOS", "02.10", null, null, Solution.SolutionType.Softpaq) { DownloadedPath = exe };
            var downloaded = new List<SolutionSoftpaq> { custom, softpaq };

            using (var fs = new FileStream(path, FileMode.Create))
            using (var report = new SolutionsHTMLReportAnalysis(fs))
            {
                report.BeginHTML("Solutions");
                // Writes the custom solution's section and removes it from the list, leaving only
                // the softpaq, as checked after the report closes.
                report.DownloadedCustomSolutions(downloaded);
                report.EndHTML();

                // DownloadOnly links the downloaded file by its path relative to the report, here
                // sp100.exe.
                Assert.Equal("sp100.exe", report.SolutionNameLink(softpaq, Solutions.JobOperation.DownloadOnly));
                // DownloadAndExtract links the unpack folder, so the result is null until that
                // folder is set and then the folder's full path.
                Assert.Null(report.SolutionNameLink(softpaq, Solutions.JobOperation.DownloadAndExtract));
                softpaq.UnpackFolderPath = Path.Combine(_folder, "sp100");
                Assert.Equal(softpaq.UnpackFolderPath, report.SolutionNameLink(softpaq, Solutions.JobOperation.DownloadAndExtract));
                // The release-notes link is the softpaq id plus .html.
                Assert.Equal("sp100.html", report.LocalReleaseNotesLink(softpaq));
            }

            Assert.Equal(new[] { softpaq }, downloaded);
            Assert.Contains("Package bcu ready", File.ReadAllText(path));
        }

        [Fact]
        public void Report_CommentsAndStatusesFollowTheDownloadAndTheInstallersExitCode()
        {
            using (var fs = new FileStream(Path.Combine(_folder, "status.html"), FileMode.Create))
            using (var report = new Report(fs))
            {
                var sol = new SolutionSoftpaq("sp1", "Driver", "1.0", null, null, Solution.SolutionType.Softpaq);
                // Without a downloaded CVA, the comment says it is not available.
                Assert.Contains(HPIAResources.Strings.CVA_NOT_AVAILABLE, report.Comments(sol, Solutions.JobOperation.DownloadOnly));
                sol.CVADownloaded = true;
                // With the CVA but nothing extracted, an extract run reports that the files could
                // not be had from the softpaq.
                Assert.Contains(HPIAResources.Strings.FAILED_TO_FILES_FROM_SOFTPAQ, report.Comments(sol, Solutions.JobOperation.DownloadAndExtract));
                sol.SoftpaqExtracted = true;
                // Extracted, but with InstallCmdMD5 unset an install run gives an Error-class
                // comment.
                Assert.Contains("class=\"Error\"", report.Comments(sol, Solutions.JobOperation.DownloadAndInstall));
                sol.InstallCmdMD5 = "0cc175b9c0f1b6a831c399e269772661";
                sol.CVASoftwareDependencies = "Needs <.NET 4.8>";
                // Once InstallCmdMD5 is set, the comment is the CVA's software dependencies,
                // HTML-escaped.
                Assert.Equal("Needs &lt;.NET 4.8&gt;", report.Comments(sol, Solutions.JobOperation.DownloadAndInstall));

                // Each entry is the exit code, the result and an optional REBOOT flag, separated
                // by colons.
                string[] codes = { "0:SUCCESS", "3010:SUCCESS:REBOOT", "1603:FAILURE" };
                var completed = new Installed("sp2", Solution.InstallStatus.INSTALL_COMPLETED);
                bool ok, reboot;
                // 3010 matches its entry, which is returned whole, with ok and reboot both true.
                Assert.Equal("3010:SUCCESS:REBOOT", Softpaq.InstallReturnCodeString(3010, codes, out ok, out reboot));
                Assert.True(ok && reboot);
                Assert.Equal(HPIAResources.Strings.INSTALL_STATUS_PASS_REBOOT_REQUIRED, report.Status(completed, "3010:SUCCESS:REBOOT", ok, reboot));
                // 1603 matches a FAILURE entry, so both flags come back false and Status returns
                // the code string itself.
                string failure = Softpaq.InstallReturnCodeString(1603, codes, out ok, out reboot);
                Assert.False(ok || reboot);
                Assert.Equal("1603:FAILURE", report.Status(completed, failure, ok, reboot));
                // With no list, a non-zero code comes back as its number with ok false; zero gives
                // an empty string with ok true and reboot false.
                Assert.Equal("5", Softpaq.InstallReturnCodeString(5, null, out ok, out reboot));
                Assert.False(ok);
                Assert.Equal(string.Empty, Softpaq.InstallReturnCodeString(0, null, out ok, out reboot));
                Assert.True(ok && !reboot);
                // A timed-out install reports the timeout text, whatever the code string and
                // flags.
                Assert.Equal(HPIAResources.Strings.ERR_SOFTPAQ_INSTALLATION_TIMED_OUT,
                             report.Status(new Installed("sp3", Solution.InstallStatus.INSTALL_TIMED_OUT), "", false, false));
                // An unknown install status gives an empty string even with a code present.
                Assert.Equal(string.Empty, report.Status(new Installed("sp4", Solution.InstallStatus.INSTALL_UNKNOWN), "5", false, false));
            }
        }
    }
}
