using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ImageInfo;
using ImagePal.Properties;
using Xunit;

namespace ImagePal.Tests
{
    /// <summary>
    /// The product catalog download job: started as the main window starts it, from a server on
    /// this machine that the HTTPURL setting points at, and run on the offline repository. The
    /// steps the solution download job takes after a download of an install choice.
    /// </summary>
    public class DownloadJobTests : AppState
    {
        private const string Catalog = "<NewDataSet><ProductCatalog CatalogVersion=\"3.4\"><CatalogUrl>https://example.test/catalog.cab</CatalogUrl></ProductCatalog></NewDataSet>";

        [Fact]
        public void TheCatalogIsDownloadedFromTheServerOfTheSettings()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(baseUrl);
                server.Start();
                string requested = null;
                new Thread(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    requested = context.Request.Url.AbsolutePath;
                    byte[] data = Encoding.UTF8.GetBytes(Catalog);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }) { IsBackground = true }.Start();

                // No AWS bucket is set, so the AWS default falls back to the HTTP server.
                Parse();
                Settings.Default.HTTPURL2 = baseUrl;
                using (var done = new ManualResetEvent(false))
                {
                    GetProductCatalogUpdateJob.Start(() => done.Set());
                    Assert.True(done.WaitOne(30000));
                }

                Assert.Equal("/" + GetProductCatalogUpdateJob.SUBDIR + GetProductCatalogUpdateJob.FILENAME, requested);
                Assert.Equal("3.4", ProductCatalog.Instance.CatalogVersion);
            }
        }

        private static GetProductCatalogUpdateJob RunOffline()
        {
            var job = new GetProductCatalogUpdateJob();
            job.SetConnectionInfo(Settings.Default);
            using (var done = new AutoResetEvent(false))
            {
                job.Start(done);
                Assert.True(done.WaitOne(30000));
            }
            return job;
        }

        [Fact]
        public void TheCatalogJobReadsTheOfflineRepository()
        {
            string folder = Path.Combine(Folder, Settings.Default.OfflinePlatformListRelativePath);
            Directory.CreateDirectory(folder);
            Parse("/OfflineMode:" + Folder);

            using (GetProductCatalogUpdateJob missing = RunOffline())
            {
                Assert.Equal(BackgroundJob.ErrorEnum.FILE_NOT_FOUND, missing.ErrorCode);
                Assert.NotEmpty(missing.LastError);
            }

            File.WriteAllText(Path.Combine(folder, GetProductCatalogUpdateJob.FILENAME), Catalog);
            using (GetProductCatalogUpdateJob found = RunOffline())
            {
                Assert.Equal(BackgroundJob.ErrorEnum.None, found.ErrorCode);
                Assert.Empty(found.LastError);
            }
        }

        [Fact]
        public void AnInstallRunUnpacksTheSoftpaqAndWritesTheInstallScriptThatItRuns()
        {
            // GetSolutionJob (its window does not load here) takes these steps for every run but a
            // download-only one: the CVA read (GetAdditionalSoftpaqInfoFromCva), the unpack and
            // install.cmd (SolutionDownloadCompleted); DoInstall then runs that install.cmd.
            string exe = Path.Combine(Folder, "sp1.exe");
            // The softpaq's self-extractor as a script: "-e -s -f <folder>" puts its files there.
            File.WriteAllText(exe, "#!/bin/sh\nmkdir -p \"$4\" && echo driver > \"$4/driver.inf\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            string cva = Path.Combine(Folder, "sp1.cva");
            File.WriteAllText(cva, "[Install Execution]\nSilentInstall=setup.exe /s\n");
            var sol = new SolutionSoftpaq("sp1", "Driver", "1.0", null, null, Solution.SolutionType.Softpaq) { DownloadedPath = exe };
            string unpack = CfgSettings.Default.UnpackFolder(sol, null, true, Folder);
            sol.SetInfoFromCVA(cva, Path.Combine(unpack, "sp1.cva"), true);

            var bin = new Softpaq(exe);
            Assert.True(bin.Extract(sol, unpack, true, false));
            Assert.True(File.Exists(Path.Combine(unpack, "driver.inf")));
            Assert.True(File.Exists(Path.Combine(unpack, "sp1.cva")));
            Assert.False(bin.InstallCmdExistsAndUnmodified(sol));
            bin.CreateInstallCmd(sol);

            // DoInstall's conditions and the script it runs.
            Assert.True(sol.SoftpaqExtracted);
            Assert.Equal(unpack, sol.UnpackFolderPath);
            Assert.True(bin.InstallCmdExistsAndUnmodified(sol));
            Assert.Contains("setup.exe /s", File.ReadAllText(Path.Combine(CfgSettings.Default.UnpackFolder(sol, null, true, Folder), "install.cmd")));
        }

        [Fact]
        public void TheInstallAllScriptUnpacksASoftpaqOfASubfolderWhereItWasDownloaded()
        {
            // As an OS migration step puts a softpaq in a folder of its own.
            var sol = new SolutionSoftpaq("sp1", "Driver", "1.0", null, null, Solution.SolutionType.Softpaq) { DownloadSubFolder = "03_Drivers", CVASilentInstall = "setup.exe /s" };
            sol.Info.SSMCompliant = "true";
            File.WriteAllText(Path.Combine(CfgSettings.Default.DownloadFolder(sol, Folder), "sp1.exe"), string.Empty);

            new DownloadSolutionServiceEx().DoCreateInstallAllScript(new[] { sol }, Solutions.JobOperation.DownloadAndExtract, Folder);

            string script = File.ReadAllText(CfgSettings.Default.InstallAllFilePath(Folder, out _));
            Assert.Contains("sp1.exe -s -e -f \"03_Drivers\"", script);
            Assert.Contains("pushd \"03_Drivers\"", script);
        }
    }
}
