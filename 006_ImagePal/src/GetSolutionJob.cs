/*
 * Downloads the solutions picked in a recommendation list on worker threads and can then extract
 * and install them. For softpaqs this means the binary, its CVA file and its HTML release notes.
 * DoWork makes up to three passes over the selected items in category order. Each pass starts one
 * thread per item not yet downloaded, and waits on an AutoResetEvent whenever the number of
 * distinct softpaq IDs in flight reaches the configured maximum. Each thread calls GetSolution,
 * which uses GetSolutionSoftpaq for the file checks and downloads and records the result in
 * SuccessfullyDownloaded or FailedToDownload; on success SolutionDownloadCompleted extracts the
 * softpaq and writes its install script. The downloaded and pending sets and both result lists are
 * shared between threads and guarded by _downloadSync. After all threads finish, install order is
 * set, Solutions.OnDownloaded runs, and DoInstall runs in descending install sequence when the
 * operation is DownloadAndInstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.ViewModel;
using CFG = ImagePal.Properties;

namespace ImagePal
{
    /// <summary>
    /// Results are exposed through SuccessfullyDownloaded and FailedToDownload once DoWork has run;
    /// both stay null until then.
    /// </summary>
    class GetSolutionJob : WebDownloadJob
    {
        /// <summary>
        /// A softpaq is saved as its Id plus ".iso" when its URL ends in .iso, and as its Id plus
        /// ".exe" otherwise.
        /// </summary>
        private const string SOFTPAQ_BIN_FILEEXT = ".exe";
        /// <summary>
        /// The CVA file is saved as its Id plus this extension, in the download folder.
        /// </summary>
        private const string SOFTPAQ_CVA_FILEEXT = ".cva";
        private const string SOFTPAQ_ISO_FILEEXT = ".iso";
        /// <summary>
        /// Number of passes DoWork makes. On the last pass a missing CVA or HTML file no longer
        /// fails the softpaq.
        /// </summary>
        private const int NUM_RETRIES = 3;
        /// <summary>
        /// Progress units for each selected item's install. They are added to the total up front
        /// for DownloadAndInstall and added again per item in DoInstall.
        /// </summary>
        private const int INSTALL_PROGRESS_COUNT = 5;
        /// <summary>
        /// Split evenly over the selected items to get the noninteractive step size, e.g. 40 / 8
        /// items = 5 per message.
        /// </summary>
        private const double ESTIMATED_PROGRESS_PERCENTAGE = 40d;

        public string DownloadFolder { get; }
        public PasswordBIOSAdmin BiosAdminPassword { get; private set; }
        /// <summary>
        /// A solution is added here after each successful GetSolution. Entries with the same Id are
        /// also moved here from FailedToDownload, so one Id can appear more than once.
        /// </summary>
        public List<SolutionSoftpaq> SuccessfullyDownloaded { get; private set; }
        /// <summary>
        /// A solution is added after each failed attempt, so an item that fails on several passes
        /// appears several times until a later success moves those entries out.
        /// </summary>
        public List<SolutionSoftpaq> FailedToDownload { get; private set; }
        public bool CvaHtmlOnly { get; }
        /// <summary>
        /// Only a placeholder; DoWork replaces it before any progress message is sent.
        /// </summary>
        private double _noninteractiveProgressStepSize = 2d;

        private readonly Recommendations _recommendations;
        /// <summary>
        /// Created fresh in DoWork; it guards both recommendation sets and both result lists across
        /// the download threads.
        /// </summary>
        private object _downloadSync;
        private readonly Solutions.JobOperation _jobOperation;
        /// <summary>
        /// Holds only the most recent job created in GetDownloadJob, so that Dispose can release
        /// it.
        /// </summary>
        private DownloadJob _awsDownloadJob;

        /// <summary>
        /// The progress window must be a GetSolutionProgressWnd, or the casts below throw.
        /// requestParam must not be null, because the job operation is written into it.
        /// </summary>
        public GetSolutionJob(ProgressWindow progWnd, Recommendations recommendations, string downloadFolder,
           PasswordBIOSAdmin biosAdminPassword, Solutions.JobOperation jobOperation, WebRequestParam requestParam, bool cvaHtmlOnly = false)
           : base(progWnd)
        {
            _recommendations = recommendations;
            DownloadFolder = downloadFolder;
            BiosAdminPassword = biosAdminPassword;
            CvaHtmlOnly = cvaHtmlOnly;
            RequestParam = requestParam;
            requestParam.DownloadOperation = jobOperation;
            _jobOperation = jobOperation;
            _ProgressBar = ((GetSolutionProgressWnd)_ProgressWindow).progressBar;
            _TextBlockDescription = ((GetSolutionProgressWnd)_ProgressWindow).Description;
        }

        #region Dispose Area
        /// <summary>
        /// Releases the download job and the BIOS admin password only on an explicit dispose and
        /// only once, then always lets the base class clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                // Free other state (managed objects).
                if (disposing)
                {
                    _awsDownloadJob?.Dispose();
                    _awsDownloadJob = null;

                    BiosAdminPassword?.Dispose();
                    BiosAdminPassword = null;
                }
            }

            // Call Dispose in the base class.
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Turns the _UseAWS flag off, copies the FTP and offline repository settings, and passes
        /// empty strings for the first two connection arguments. The proxy password is stored
        /// encrypted and is decrypted before use.
        /// </summary>
        public void SetConnectionInfo(CFG.Settings settings)
        {
            _UseAWS = false;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;
            SetConnectionInfo(string.Empty, string.Empty, settings.FTPURL, settings.HTTPURL2, settings.FTPUser, settings.FTPPassword, true);
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Relative URIs go to a DownloadJobAWS unless DownloadJobAWS.FallbackToHPDotCom is set;
        /// everything else goes to the base class.
        /// </summary>
        protected override DownloadJob GetDownloadJob(ref string uri)
        {
            if (IsUriRelative(uri) && !DownloadJobAWS.FallbackToHPDotCom)
            {
                _awsDownloadJob = new DownloadJobAWS(uri, null);
                return _awsDownloadJob;
            }
            return base.GetDownloadJob(ref uri);
        }

        /// <summary>
        /// Runs on the download thread after GetSolution succeeds. It reports progress and marks
        /// the recommendation as downloaded, so later passes skip it. Unless the run is
        /// download-only without CvaHtmlOnly, it then extracts the softpaq and writes its install
        /// script.
        /// </summary>
        private void SolutionDownloadCompleted(Recommendation recommendation, HashSet<Recommendation> downloadedRecommendation, string curMsg)
        {
            ReportProgress(OverallProgressSoFar*100/OverallProgressTotal, curMsg);
            Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
            lock (_downloadSync)
            {
                downloadedRecommendation.Add(recommendation);
            }
            var sol = Solutions.GetSolution(recommendation);
            if (sol != null)
            {
                var valParams = sol.CVASilentInstall;
                // An unpack folder is passed only when this run unpacks; a download-only run passes
                // null.
                sol.OnInstallScriptParams(ref valParams, _jobOperation != Solutions.JobOperation.DownloadOnly ? CfgSettings.Default.UnpackFolder(sol, null, true, DownloadFolder) : null);
            }
            if (_jobOperation != Solutions.JobOperation.DownloadOnly || CvaHtmlOnly)
            {
                //Check if a different model has common softpaq that had been downloaded
                if (sol != null && string.IsNullOrEmpty(sol.DownloadedPath) && !string.IsNullOrEmpty(sol.Info.Id) && IsDownloaded(sol))
                {
                    // Another recommendation may share this softpaq Id and already hold its
                    // download. Its paths are copied in so the file is reused rather than fetched
                    // again.
                    lock (_downloadSync)
                    {
                        var calledRec = Solutions.GetDownloadedSolution(sol.Info.Id, downloadedRecommendation);
                        if (calledRec != null)
                        {
                            sol.CopyDownloaded(calledRec);
                        }
                    }
                }
                if (sol != null && !string.IsNullOrEmpty(sol.DownloadedPath))
                {
                    var bin = new Softpaq(sol.DownloadedPath);
                    // ISO softpaqs skip both extraction and install script creation.
                    if (!sol.DownloadedPath.EndsWith(SOFTPAQ_ISO_FILEEXT, StringComparison.OrdinalIgnoreCase))
                    {
                        // DoWork clears SoftpaqExtracted for every selected solution, so each run
                        // extracts again.
                        if (!sol.SoftpaqExtracted)
                        {
                            curMsg = string.Format(Strings.EXTRACTING_SOFTPAQ, sol.Info.Id);
                            ReportProgress(OverallProgressSoFar*100/OverallProgressTotal, curMsg);
                            Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
                            // When CvaHtmlOnly is set, the third argument to UnpackFolder is
                            // passed as false and Extract is told to handle only the CVA and HTML.
                            bin.Extract(sol, CfgSettings.Default.UnpackFolder(sol, null, !CvaHtmlOnly, DownloadFolder), true, CvaHtmlOnly);
                        }
                        // An install command that already exists and is unmodified is kept;
                        // otherwise it is written again.
                        if (sol.CreateInstallScript && !bin.InstallCmdExistsAndUnmodified(sol))
                        {
                            bin.CreateInstallCmd(sol);
                        }
                    }
                }
            }
        }
        //Keep track of the Solutions downloading for showing in the progress label.
        private string[] NumSoftpaqsDownloading(HashSet<Recommendation> pendingDownloadRecommendations)
        {
            // Counts distinct softpaq IDs, not threads. Pending items that are not softpaqs or
            // have no Id never count toward the limit, and two recommendations with the same Id
            // count once.
            lock (_downloadSync)
            {
                var carray = new HashSet<string>();
                foreach (var pdr in pendingDownloadRecommendations)
                {
                    var c = Solutions.GetSolution(pdr);
                    if (c != null && c.Type == Solution.SolutionType.Softpaq && c.Info != null && !string.IsNullOrEmpty(c.Info.Id))
                    {
                        carray.Add(c.Info.Id);
                    }
                }
                return carray.ToArray();
            }
        }
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Each selected item is worth 100 units of download progress. For example, 4 items
            // give 400, and DownloadAndInstall adds 4 × 5 = 20 for 420 in total.
            OverallProgressTotal = _recommendations.TotalItemsChecked * 100;
            OverallProgressSoFar = 0;
            if (_jobOperation == Solutions.JobOperation.DownloadAndInstall)
                OverallProgressTotal += _recommendations.TotalItemsChecked * INSTALL_PROGRESS_COUNT;
            _noninteractiveProgressStepSize = ESTIMATED_PROGRESS_PERCENTAGE /_recommendations.TotalItemsChecked;

            WorkEventArgs = e;

            // A new lock object is created per run; every method that locks it must run after this
            // point.
            _downloadSync = new object();
            SuccessfullyDownloaded = new List<SolutionSoftpaq>();
            FailedToDownload = new List<SolutionSoftpaq>();
            // Clears the extracted flag so that SolutionDownloadCompleted extracts each selected
            // softpaq during this run.
            foreach (var rec in _recommendations.Items)
            {
                if (rec.IsSelected)
                {
                    var sol = Solutions.GetSolution(rec);
                    if (sol != null)
                    {
                        sol.SoftpaqExtracted = false;
                    }
                }
            }
            var downloadedRecommendations = new HashSet<Recommendation>();
            var pendingDownloadRecommendations = new HashSet<Recommendation>();
            var threads = new List<Thread>();
            string[] numArrays;
            // Each download thread signals this event when it finishes. An AutoResetEvent keeps a
            // signal that arrives before WaitOne, and several signals collapse into one, so the
            // loops below always recount after waking.
            using (var eventDownloadCompleted = new AutoResetEvent(false))
            {
                // Each pass retries only items that are not yet in downloadedRecommendations, so
                // failures from earlier passes get another attempt.
                for (var count = 0; count < NUM_RETRIES; ++count)
                {
                    // Items are started in CategoryInt order.
                    foreach (var r in _recommendations.Items.OrderBy(i => i.CategoryInt))
                    {
                        if (!r.IsSelected)
                            continue;

                        if (CancellationPending)
                        {
                            WorkEventArgs.Cancel = true;
                            // Pushes count past the limit so the outer retry loop ends as well as
                            // this one.
                            count += NUM_RETRIES;
                            break;
                        }
                        lock (_downloadSync)
                        {
                            // The continue inside the lock leaves the lock before moving to the
                            // next item.
                            if (downloadedRecommendations.Contains(r))
                                continue;
                        }
                        numArrays = NumSoftpaqsDownloading(pendingDownloadRecommendations);

                        // Throttle: with MaxDownloadNum set to 3 and three distinct IDs pending,
                        // the main thread sleeps until a thread finishes, then recounts.
                        while (!CancellationPending && numArrays.Length >= (int)CFG.Settings.Default.MaxDownloadNum)
                        {
                            eventDownloadCompleted.WaitOne();
                            numArrays = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                        }
                        if (!CancellationPending)
                            CreateDownloadThread(downloadedRecommendations, pendingDownloadRecommendations, threads, eventDownloadCompleted, count, r);
                    }
                    // Waits for the whole pass to finish, so the next pass sees the final
                    // downloaded set before deciding what to retry.
                    numArrays = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                    while (!CancellationPending && numArrays.Length > 0)
                    {
                        // waitForAllDownloadComplete until all download completed   
                        eventDownloadCompleted.WaitOne();
                        numArrays = NumSoftpaqsDownloading(pendingDownloadRecommendations);
                    }
                }
                // Joins every thread started in every pass, including those still running after a
                // cancel.
                foreach (var t in threads)
                    t.Join();
            }
            // A CvaHtmlOnly run skips install sequencing, the OnDownloaded step and installation.
            if (!CvaHtmlOnly)
            {
                _recommendations.SetupInstallSequencePerKB();
                Solutions.OnDownloaded(downloadedRecommendations.ToArray(), CfgSettings.Default.DownloadFolder(null, DownloadFolder, false), _jobOperation != Solutions.JobOperation.DownloadOnly);
                if (_jobOperation == Solutions.JobOperation.DownloadAndInstall)
                    DoInstall();
            }

            // A cancelled run does not report the completed message.
            if (!CancellationPending)
            {
                ReportProgress(100, Strings.COMPLETED);
                Utilities.SendNoninteractiveProgressMessage(Strings.COMPLETED);
            }
        }

        /// <summary>
        /// Adds the recommendation to the pending set before the thread starts, so the throttle and
        /// the drain loop in DoWork count it at once.
        /// </summary>
        private void CreateDownloadThread(HashSet<Recommendation> downloadedRecommendations, HashSet<Recommendation> pendingDownloadRecommendations, List<Thread> threads, 
                                          AutoResetEvent eventDownloadCompleted, int currentRetry, Recommendation recommendation)
        {
            var t = new Thread(() =>
            {
                // Everything in this lambda runs on the new thread, not on the thread that called
                // CreateDownloadThread.
                var curMsg = string.Format(Strings.DOWNLOADING_SOLUTION_FMT, recommendation.Component);
                ReportProgress(OverallProgressSoFar*100/OverallProgressTotal, curMsg);
                Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
                var sol = Solutions.GetSolution(recommendation);
                if (sol != null)
                {
                    if (sol.Info != null && !string.IsNullOrEmpty(sol.Info.Id))
                    {
                        // The lock is taken on the Id string object.
                        lock (sol.Info.Id)      // each solution ID locked individually
                        {
                            // The last-retry flag is true only on the final pass (currentRetry 2
                            // of 0..2). Download-and-extract is requested for every operation
                            // except DownloadOnly.
                            if (GetSolution(recommendation, sol, 100, currentRetry, (currentRetry + 1 >= NUM_RETRIES), false, _jobOperation != Solutions.JobOperation.DownloadOnly))
                            {
                                SolutionDownloadCompleted(recommendation, downloadedRecommendations, curMsg);
                            }
                        }
                    }
                    else if (GetSolution(recommendation, sol, 100, currentRetry, (currentRetry + 1 >= NUM_RETRIES), false, _jobOperation != Solutions.JobOperation.DownloadOnly))
                    {
                        SolutionDownloadCompleted(recommendation, downloadedRecommendations, curMsg);
                    }
                }
                // Also runs when the solution is null or the download failed, so the main thread's
                // count goes down and its wait ends.
                lock (_downloadSync)
                {
                    pendingDownloadRecommendations.Remove(recommendation);  // wake up main thread
                    eventDownloadCompleted.Set();
                }
            });
            lock (_downloadSync)
            {
                pendingDownloadRecommendations.Add(recommendation);
            }
            threads.Add(t);
            // A background thread does not keep the process alive.
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Installs the selected items in descending InstallSequence. Each softpaq Id is installed
        /// at most once, even when several recommendations point to it.
        /// </summary>
        protected void DoInstall()
        {
            var sols = new List<string>();
            ViewModelLocator vml = new ViewModelLocator();
            // The beam setting is read once, and every solution is checked against that value.
            var beamEnabled = vml.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled;

            foreach (var r in _recommendations.Items.OrderByDescending(i => i.InstallSequence))
            {
                if (!r.IsSelected)
                    continue;

                if (CancellationPending)
                {
                    WorkEventArgs.Cancel = true;
                    break;
                }
                var sol = Solutions.GetSolution(r);
                var curMsg = string.Format(Strings.INSTALLING_SOLUTION_FMT, r.Component);
                // Needs a downloaded file, an unpack folder and an Id that has not been installed
                // yet. Otherwise the item is skipped but still gets its install progress.
                if (sol != null && !string.IsNullOrEmpty(sol.DownloadedPath) && !string.IsNullOrEmpty(sol.UnpackFolderPath) && !sols.Contains(sol.Info.Id.ToLower()))
                {
                    // Skipping here with continue also skips the install progress step for this
                    // item.
                    if (!sol.PreInstall(true) || !sol.Check_Beam_Status(beamEnabled))
                        continue;
                    ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                    Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
                    try
                    {
                        // The script run is install.cmd in the unpack folder. Its stored MD5 is
                        // passed along to Install.
                        var path = Path.Combine(CfgSettings.Default.UnpackFolder(sol, null, true, DownloadFolder), "install.cmd");
                        // A false result skips the item without recording its Id and without
                        // adding progress.
                        if (!sol.Install(path, sol.InstallCmdMD5, 45))
                            continue;
                    }
                    catch { }
                    // Reached on success and also when Install throws, because the exception is
                    // swallowed; in both cases the Id is recorded and progress is added.
                    sols.Add(sol.Info.Id.ToLower());
                }
                // Every item that reaches this point adds 5 units, whether or not it was
                // installed.
                OverallProgressSoFar += INSTALL_PROGRESS_COUNT;
                ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, curMsg);
                Utilities.SendNoninteractiveProgressMessage(curMsg, _noninteractiveProgressStepSize);
            }
        }
        /// <summary>
        /// Checks whether any entry in SuccessfullyDownloaded has the same Id, i.e. whether another
        /// thread or pass already fetched this softpaq.
        /// </summary>
        private bool IsDownloaded(SolutionSoftpaq sol)
        {
            lock (_downloadSync)
            {
                var rval = false;
                foreach (var curSol in SuccessfullyDownloaded)
                {
                    if (curSol.Info.Id == sol.Info.Id)
                    {
                        rval = true;
                        break;
                    }
                }
                return rval;
            }
        }

        /// <summary>
        /// Moves every entry whose Id matches. The loop stops after one move because the list
        /// changed under the enumerator, and the recursive call starts a new scan. For example,
        /// with [A, B, A] and Id A, the first call moves the first A, the recursion moves the
        /// second, and a third scan finds nothing.
        /// </summary>
        private void RemoveFromAndAddTo(SolutionSoftpaq sol, List<SolutionSoftpaq> removeFrom, List<SolutionSoftpaq> addTo)
        {
            foreach (var curSol in removeFrom)
            {
                if (curSol.Info.Id == sol.Info.Id)
                {
                    addTo.Add(curSol);
                    removeFrom.Remove(curSol);
                    RemoveFromAndAddTo(sol, removeFrom, addTo);
                    break;
                }
            }
        }
        /// <summary>
        /// Download a softpaq
        /// </summary>
        /// <param name="sol">SolutionSoftpaq</param>
        /// <param name="forceRedownload">Download again even if an existing file matches its hash</param>
        private bool GetSolutionSoftpaq(Recommendation r, SolutionSoftpaq sol, int totalProgressChunk, bool lastRetry, bool forceRedownload = false, bool isDownloadAndExtract = false)
        {
            // Splits the chunk into binary, CVA and HTML shares, with the remainder going to HTML.
            // For example, 100 becomes 50/25/25 and 99 becomes 49/24/26.
            var rval = false;
            var weight1 = totalProgressChunk/2;
            var weight2 = totalProgressChunk/4;
            var weight3 = totalProgressChunk - weight1 - weight2;
            try
            {
                // The signature flag is cleared first, so a failed attempt never keeps an earlier
                // true value.
                sol.HPSign = false;
                // FailedURI always holds the URL currently being fetched, so after a failure it
                // names the file that failed.
                sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.Url, _UseFTP);
                var isIso = sol.FailedURI.EndsWith(SOFTPAQ_ISO_FILEEXT, StringComparison.OrdinalIgnoreCase);
                var outputFilename = Path.Combine(CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true), sol.Info.Id + (isIso ? SOFTPAQ_ISO_FILEEXT : SOFTPAQ_BIN_FILEEXT));
                // An existing file is reused only if it matches the SHA-256 hash, or the MD5 hash
                // when there is no SHA-256. With neither hash, the file is kept unchecked, and any
                // hashing error forces a download.
                rval = File.Exists(outputFilename);
                if (rval)
                {
                    try
                    {
                        var currentHash = string.Empty;
                        if (!string.IsNullOrEmpty(sol.Info.Sha256))
                        {
                            currentHash = GetSha256Hash(outputFilename);
                            forceRedownload = forceRedownload || !sol.Info.Sha256.Equals(currentHash, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else if (!string.IsNullOrEmpty(sol.Info.MD5))
                        {
                            currentHash = GetMd5Hash(outputFilename);
                            forceRedownload = forceRedownload || !sol.Info.MD5.Equals(currentHash, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                    catch { forceRedownload = true; }
                }
                // FileMode.Create truncates any old file. A failed download deletes the partial
                // file so that later passes don't find it.
                if (forceRedownload || !rval)
                {
                    //Download first.  Haven't downloaded cva yet, so don't know when the file changes
                    using (var fs = new FileStream(outputFilename, FileMode.Create))
                    {
                        rval = Download(sol.FailedURI, fs, weight1, r.Component);
                        fs.Close();
                        //No internet connection or bad URL
                        if (!rval && File.Exists(outputFilename))
                        {
                            File.Delete(outputFilename);
                        }
                    }
                }
                else
                    OverallProgressSoFar += weight1;
                // CvaHtmlOnly forces the CVA and HTML to download again and skips the signature
                // and hash checks.
                if (CvaHtmlOnly)
                {
                    forceRedownload = true;
                    sol.CVADownloaded = false;
                    sol.HTMLDownloaded = false;
                }
                else if (rval && !isIso)
                {
                    //Check certificate & Update Sol Info
                    var bin = new Softpaq(outputFilename);
                    // An unsigned binary leaves hashOk false and is rejected. A signed one with no
                    // known hash passes.
                    sol.HPSign = bin.IsSignedByHP;
                    string currentHash;
                    var hashOk = false;
                    if (sol.HPSign)
                    {
                        if (!string.IsNullOrEmpty(sol.Info.Sha256))
                        {
                            currentHash = GetSha256Hash(outputFilename);
                            hashOk = sol.Info.Sha256.Equals(currentHash, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else if (!string.IsNullOrEmpty(sol.Info.MD5))
                        {
                            currentHash = GetMd5Hash(outputFilename);
                            hashOk = sol.Info.MD5.Equals(currentHash, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                            hashOk = true;
                    }
                    if (!sol.HPSign || !hashOk)
                    {
                        rval = false;
                        sol.CVADownloaded = false;
                        sol.HTMLDownloaded = false;
                        // Takes back the binary's share, whether it was earned by downloading or
                        // by reusing the file, because the file is discarded.
                        OverallProgressSoFar -= weight1;    //Reset the overall progress bar
                        try
                        {
                            File.Delete(outputFilename);    //Remove if not signed or hash mismatch
                        }
                        catch { }
                    }
                }
                if (rval)
                {
                    // Only a valid binary gets a DownloadedPath and goes on to fetch its CVA and
                    // HTML.
                    sol.DownloadedPath = outputFilename;
                    #region Download CVA
                    sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.CvaUrl, _UseFTP);
                    var isISOCVA = sol.FailedURI.EndsWith(SOFTPAQ_ISO_FILEEXT, StringComparison.OrdinalIgnoreCase);
                    string unpackFolder;
                    // The unpack folder only decides whether a CVA or HTML copy already exists.
                    // New files are always written to the download folder.
                    if (isDownloadAndExtract)
                    {
                        unpackFolder = CfgSettings.Default.UnpackFolder(sol, null, true, DownloadFolder);
                    }
                    else
                    {
                        unpackFolder = CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true);
                    }

                    var cvaFilename = Path.Combine(CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true), sol.Info.Id + SOFTPAQ_CVA_FILEEXT);
                    var unpackedCvaFilename = Path.Combine(unpackFolder, sol.Info.Id + SOFTPAQ_CVA_FILEEXT);

                    // CvaHtmlOnly-style skips aside, a CVA is expected only when its URL is not an
                    // ISO.
                    sol.CVADownloaded = !isISOCVA;
                    if (!isISOCVA)
                    {
                        // A fetch happens when forced, or when the CVA is missing from the folder
                        // that matches the mode.
                        if (forceRedownload ||
                            (!isDownloadAndExtract      && !File.Exists(cvaFilename)) ||
                            (isDownloadAndExtract       && !File.Exists(unpackedCvaFilename)))
                        {
                            using (var fs = new FileStream(cvaFilename, FileMode.Create))
                            {
                                rval = Download(Recommendations.AddProtocolToURI(sol.FailedURI, _UseFTP), fs, weight2);
                                fs.Close();
                                if (!rval)
                                {
                                    if (File.Exists(cvaFilename))
                                    {
                                        File.Delete(cvaFilename);
                                    }
                                    sol.CVADownloaded = false;
                                    // On the final pass a missing CVA no longer fails the softpaq;
                                    // CVADownloaded stays false.
                                    if(lastRetry)       //Let the download complete although cva was not there
                                    {
                                        rval = true;
                                        sol.CVADownloaded = false;
                                    }
                                }
                            }
                        }
                        else
                            OverallProgressSoFar += weight2;
                    }
                    else 
                        OverallProgressSoFar += weight2;    //Cva does not come with .iso softpaqs
                    #endregion
                    #region		Download HTML
                    sol.FailedURI = Recommendations.AddProtocolToURI(sol.Info.ReleaseNotesUrl, _UseFTP);
                    var htmlFilename = Path.Combine(CfgSettings.Default.DownloadFolder(sol, DownloadFolder, true), sol.Info.Id + ".html");
                    var unpackedHtmlFilename = Path.Combine(unpackFolder, sol.Info.Id + ".html");

                    var cvaOk = rval;
                    sol.HTMLDownloaded = true;
                    if (forceRedownload ||
                        (!isDownloadAndExtract      && !File.Exists(htmlFilename)) ||
                        (isDownloadAndExtract       && !File.Exists(unpackedHtmlFilename)))
                    {
                        using (var fs = new FileStream(htmlFilename, FileMode.Create))
                        {
                            rval = Download(Recommendations.AddProtocolToURI(sol.FailedURI, _UseFTP), fs, weight3);
                            fs.Close();
                            if (!rval)
                            {
                                if (File.Exists(htmlFilename))
                                {
                                    File.Delete(htmlFilename);
                                }
                                // On the final pass a missing HTML file no longer fails the
                                // softpaq; HTMLDownloaded is set to false.
                                if (lastRetry)       //Let the download complete although html was not there
                                {
                                    rval = true;
                                    sol.HTMLDownloaded = false;
                                }
                            }
                        }
                    }
                    else
                        OverallProgressSoFar += weight3;
                    // A failed CVA still fails the softpaq here, even if the HTML download
                    // succeeded.
                    rval = rval && cvaOk;
                    #endregion
                }
                // Runs even when the binary failed. The callee does nothing unless DownloadedPath
                // names a file that exists.
                GetAdditionalSoftpaqInfoFromCva(sol, isDownloadAndExtract);
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
                rval = false;
            }
            return rval;
        }

        /// <summary>
        /// Returns the digest as lowercase hex, two characters per byte (32 for MD5). Callers
        /// compare it case-insensitively.
        /// </summary>
        public static string GetMd5Hash(string binFilePath)
        {
            string rval;
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(binFilePath))
            {
                var hash = md5.ComputeHash(stream);
                var sb = new StringBuilder();
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                rval = sb.ToString();
            }
            return rval;
        }

        /// <summary>
        /// Same encoding as GetMd5Hash, giving 64 hex characters. The file is read as a stream
        /// rather than loaded whole.
        /// </summary>
        public static string GetSha256Hash(string binFilePath)
        {
            string rval = string.Empty;
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(binFilePath))
            {
                var hash = sha256.ComputeHash(stream);
                var sb = new StringBuilder();
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                rval = sb.ToString();
            }
            return rval;
        }

        /// <summary>
        /// Non-softpaq solutions and those with a download delegate are downloaded only on the
        /// first pass. Later passes return true at once and are not added to either list.
        /// </summary>
        private bool GetSolution(Recommendation r, SolutionSoftpaq sol, int totalProgressChunk, int retry, bool lastRetry, bool forceRedownload = false, bool isDownloadAndExtract = false)
        {
            var rval = true;
            LastError = string.Empty;
            ErrorCode = ErrorEnum.None;
            if (sol.Type != Solution.SolutionType.Softpaq || sol.HasDownloadDelegate)
            {
                if (retry == 0)
                {
                    try
                    {
                        sol.Download(DownloadFolder, BiosAdminPassword, isDownloadAndExtract, this);
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.HandledException(ex, true);
                        LastError = ex.Message;
                        rval = false;
                    }
                    finally
                    {
                        // The full chunk is credited even when the delegate download throws.
                        OverallProgressSoFar += totalProgressChunk;
                    }
                }
                else return true;
            }
            else if (!IsDownloaded(sol))//This solution Id is not downloaded yet
            {
                rval = GetSolutionSoftpaq(r, sol, totalProgressChunk, lastRetry, forceRedownload, isDownloadAndExtract);
                if (rval)
                {
                    var path = DownloadFolder;
                    // OnDownloaded gets the download folder plus the solution's subfolder when it
                    // has one.
                    if (sol.DownloadSubFolder != null)
                    {
                        path = Path.Combine(path, sol.DownloadSubFolder);
                    }
                    sol.OnDownloaded(path, BiosAdminPassword, isDownloadAndExtract);
                }
            }
            else//Completed this download.  Give back the progress for download
            {
                OverallProgressSoFar += totalProgressChunk; //Solution already in download directory
            }
            // On success the failure fields are cleared and earlier failure entries with this Id
            // move to the success list.
            if (rval)
            {
                sol.FailedURI = string.Empty;
                sol.FailedURIErrMessage = string.Empty;
                sol.FailedURIErrCode = ErrorEnum.None;
                lock (_downloadSync)
                {
                    SuccessfullyDownloaded.Add(sol);
                    RemoveFromAndAddTo(sol, FailedToDownload, SuccessfullyDownloaded);
                }
            }
            else
            {
                // The error is taken from LastError and ErrorCode, which the download path sets on
                // this object.
                sol.FailedURIErrMessage = LastError;
                sol.FailedURIErrCode = ErrorCode;
                lock (_downloadSync)
                {
                    FailedToDownload.Add(sol);
                }
            }

            return rval;
        }

        /// <summary>
        /// Reads the CVA from beside the downloaded binary. When extracting, it also passes the
        /// copy in the unpack folder, found with UnpackFolder called with false.
        /// </summary>
        private void GetAdditionalSoftpaqInfoFromCva(SolutionSoftpaq sol, bool isDownloadAndExtract = false)
        {
            if (File.Exists(sol.DownloadedPath))
            {
                var fi = new FileInfo(sol.DownloadedPath);
                var cvaFile = Path.Combine(fi.DirectoryName, sol.Info.Id + SOFTPAQ_CVA_FILEEXT);
                var cvaFileInUnpackFolder = isDownloadAndExtract
                    ? Path.Combine(CfgSettings.Default.UnpackFolder(sol, null, false, DownloadFolder), sol.Info.Id + SOFTPAQ_CVA_FILEEXT)
                    : cvaFile;
                sol.SetInfoFromCVA(cvaFile, cvaFileInUnpackFolder, isDownloadAndExtract);
            }
        }
    }
}
