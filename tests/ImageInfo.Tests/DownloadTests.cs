/*
 * Runs WebDownloadJob subclasses end to end against a LoopbackServer, with a temporary folder
 * acting as the offline repository, and checks the text, progress, error codes and signature
 * results. Each test instance gets its own server and its own uniquely named folder. The
 * constructor creates the folder and Dispose deletes it with its contents, so xUnit's per-test
 * instances never share files. TextJob wraps one download: its constructor sets the connection and
 * repository fields, and Run starts the job and blocks on an AutoResetEvent. DoWork reads the
 * response stream into a StringBuilder, while ProgressChanged collects the reported percentages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ImageInfo.Tests
{
    /// <summary>
    /// Downloads through WebDownloadJob from an HTTP server on the loopback address, and from the
    /// offline repository.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        private readonly LoopbackServer _server = new LoopbackServer();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance's folder name is
        /// unique and is a valid path segment.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImageInfoTests" + Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _server.Dispose();
            // The recursive flag is needed because tests create a ref subfolder and files inside
            // the folder.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A job as the app's download jobs are made: it connects to one name and reads it as text.
        /// </summary>
        private class TextJob : WebDownloadJob
        {
            private readonly string _name;
            private readonly bool _signed;
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<int> Progress = new List<int>();

            public TextJob(string name, string baseUrl, string repository = null, bool signed = false) : base(null)
            {
                _name = name;
                _signed = signed;
                // A null repository means online only. Any path turns on the offline lookup: the
                // offline test puts its file in folder\ref, which matches the "ref" relative path
                // set below.
                _useRepository = repository != null;
                OfflineRepositoryPath = repository;
                OfflineReferenceRelativePath = "ref";
                // Only the base URL differs between jobs; GetAndSetWebResponse later resolves each
                // job's name against it.
                SetConnectionInfo(string.Empty, string.Empty, string.Empty, baseUrl, null, null, true);
            }

            protected override void DoWork(object sender, DoWorkEventArgs e)
            {
                // Set first so the download calls below run with this worker's event args already
                // on the job.
                WorkEventArgs = e;
                try
                {
                    GetAndSetWebResponse(_name);
                    // Progress starts at 10 and is passed by ref, so DownloadText advances it
                    // while reading; the first test expects it to reach 100.
                    int percent = 10;
                    using (Stream s = Job.GetResponseStream())
                    {
                        // When _signed is true, an unsigned body is refused: the cab test expects
                        // empty text and SignatureCheckFailed.
                        DownloadText(s, Text, ref percent, _signed);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is kept in LastError instead of escaping the worker, so tests
                    // read the outcome from LastError and ErrorCode.
                    LastError = ex.Message;
                }
            }

            protected override void ProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                // Progress events may arrive on a thread other than the test's, so the list is
                // locked while adding.
                lock (Progress) Progress.Add(e.ProgressPercentage);
            }

            public void Run()
            {
                using (var done = new AutoResetEvent(false))
                {
                    Start(done);
                    // Waits at most 30 seconds, so a hung job fails the test with this message
                    // instead of blocking the run.
                    Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "the job did not end");
                }
            }
        }

        [Fact]
        public void WebDownloadJob_DownloadsAFileFromTheServerInTheBackground()
        {
            // A long body, so the download reports progress along the way and the text must be
            // reassembled exactly.
            string xml = "<Platforms>" + new string('x', 200000) + "</Platforms>";
            // The server keys files by absolute URL path, so this key is BaseUrl's path plus
            // imagepal/ref/ plus the file name.
            _server.Files["/imagepal/ref/platformList.xml"] = Encoding.UTF8.GetBytes(xml);

            using (var job = new TextJob("platformList.xml", _server.BaseUrl + "imagepal/ref/"))
            {
                job.Run();

                Assert.Equal(string.Empty, job.LastError);
                Assert.Equal(BackgroundJob.ErrorEnum.None, job.ErrorCode);
                Assert.Equal(xml, job.Text.ToString());
                Assert.True(job.Job.HasWebResponse());
                Assert.Contains(100, job.Progress);
            }
        }

        [Fact]
        public void WebDownloadJob_ReportsWhatIsMissing_AndRefusesUnsignedDataWhereTheMakersSignatureIsRequired()
        {
            _server.Files["/ref/HPIAMsg.cab"] = Encoding.UTF8.GetBytes("<Messages/>");
            Directory.CreateDirectory(Path.Combine(_folder, "ref"));
            File.WriteAllText(Path.Combine(_folder, "ref", "offline.xml"), "<Offline/>");

            using (var notOnServer = new TextJob("missing.xml", _server.BaseUrl + "ref/"))
            using (var notOffline = new TextJob("missing.xml", _server.BaseUrl + "ref/", _folder))
            using (var offline = new TextJob("offline.xml", _server.BaseUrl + "ref/", _folder))
            using (var unsigned = new TextJob("HPIAMsg.cab", _server.BaseUrl + "ref/", signed: true))
            {
                // The jobs run one after another; each Run waits for its own job to end.
                foreach (var job in new[] { notOnServer, notOffline, offline, unsigned }) job.Run();

                Assert.Equal(BackgroundJob.ErrorEnum.FILE_NOT_FOUND, notOnServer.ErrorCode);
                Assert.NotEmpty(notOnServer.LastError);
                // A 404 leaves no web response on the job, unlike the successful download in the
                // first test.
                Assert.False(notOnServer.Job.HasWebResponse());
                Assert.Equal(BackgroundJob.ErrorEnum.FILE_NOT_FOUND, notOffline.ErrorCode);
                Assert.Equal("<Offline/>", offline.Text.ToString());
                Assert.Equal(BackgroundJob.ErrorEnum.SignatureCheckFailed, unsigned.ErrorCode);
                Assert.Equal(string.Empty, unsigned.Text.ToString());

                // A solution's files are fetched by their URLs; a failed one gives false.
                _server.Files["/sp/sp100.cva"] = Encoding.UTF8.GetBytes("[General]");
                using (var cva = new MemoryStream())
                {
                    // Download can be called on a job whose own run failed; it returns true and
                    // copies the body into the given stream.
                    Assert.True(notOnServer.Download(_server.BaseUrl + "sp/sp100.cva", cva, 25));
                    Assert.Equal("[General]", Encoding.UTF8.GetString(cva.ToArray()));
                    // The same stream is passed again; the false result and FILE_NOT_FOUND show
                    // that the 404 is reported through the job's error code.
                    Assert.False(notOnServer.Download(_server.BaseUrl + "sp/sp200.cva", cva, 25));
                    Assert.Equal(BackgroundJob.ErrorEnum.FILE_NOT_FOUND, notOnServer.ErrorCode);
                }
            }
        }

        [Fact]
        public void Softpaq_AFileWithoutTheMakersSignatureIsNotTakenAsSigned()
        {
            string file = Path.Combine(_folder, "sp100.exe");
            // The file starts with MZ but carries no signature, and the side file with the
            // signature extension holds plain text, so neither check can pass.
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("MZ not a signed program"));
            File.WriteAllBytes(file + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT, Encoding.ASCII.GetBytes("not a signature"));

            var softpaq = new Softpaq(file);

            Assert.False(softpaq.IsSignedByHP);
            Assert.Equal(Softpaq.IntegrityResults.NOT_SIGNED_BY_HP, softpaq.IsSignedByHPResult);
            // A path that does not exist gives the bad-file result instead of the not-signed one,
            // which tells a missing file apart from an unsigned one.
            Assert.Equal(Softpaq.IntegrityResults.HPIA_BAD_FILE, new Softpaq(file + ".missing").IsSignedByHPResult);
            Assert.False(WebDownloadJob.VerifyWithHPExternalSignature(file));
        }
    }
}
