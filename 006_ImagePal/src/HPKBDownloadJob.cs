/*
 * Downloads knowledge-base archives into memory streams on a background worker. It first fetches
 * an optional platform-specific file under "sysids/", named from the TRKey, and then the common
 * file under "common/", trying "latest" before "previous". Progress runs up to 50 for the platform
 * file and from 50 to 100 for the common one. Failures end up in LastError rather than being
 * thrown. The static IsCommonKBDownloaded flag stops later jobs from fetching the common file
 * again, and HPKBDownloadProgressWnd reads that flag to decide whether to show itself.
 */
using ImageInfo;
using System;
using System.IO;
using ImagePal.Common;
using System.ComponentModel;
using HPIAResources;

namespace ImagePal
{
    class HPKBDownloadJob : WebDownloadJob
    {
        /// <summary>
        /// Starting capacity for both streams; a MemoryStream grows past it when a file is larger.
        /// </summary>
        private const int INITIAL_MEMORY_STREAM_SIZE = 1024 * 1024;

        private const int MAX_KB_FILENUMBER = 3;
        private const string FILE_EXT = ".zip";
        private const string FILE_EXT_SIGNED = ".cab";
        private const string KB_SUBDIR = "kb";
        private const string FILENAME_COMMON_LATEST = "latest";
        private const string FILENAME_COMMON_PREVIOUS = "previous";

        private const double NONINTERACTIVE_STEP = 1; // seconds, including the first report immediately upon start

        public MemoryStream CommonKB { get; private set; }
        public MemoryStream PlatformSpecificKB { get; private set; }
        public bool DownloadPlatformSpecificKB { get; private set; }
        /// <summary>
        /// Set only after a common download finishes without cancellation; being static, it holds
        /// for every later instance.
        /// </summary>
        public static bool IsCommonKBDownloaded { get; private set; }

        private TRKey _ImageRefKey;

        public HPKBDownloadJob(ProgressWindow progWnd, TRKey imageRefKey, bool downloadPlatformSpecificKB = false) : base(progWnd)
        {
            DownloadPlatformSpecificKB = downloadPlatformSpecificKB;
            _ImageRefKey = imageRefKey;

            // Without a window the job has no bound progress bar or description; with one, the
            // window must be an HPKBDownloadProgressWnd or the casts throw.
            if (progWnd != null)
            {
                _ProgressBar = ((HPKBDownloadProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((HPKBDownloadProgressWnd)_ProgressWindow).Description;
            }
        }

        public void SetConnectionInfo(Properties.Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            this.OfflineRepositoryPath = settings.OfflineRepositoryPath;
            this.OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            this.OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            this.OfflineKBRelativePath = settings.OfflineKBRelativePath;
            this.OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // Remote folder prefix: with Instance "test" it becomes "test/kb/", and with no
            // Instance just "kb/".
            string instance = string.Empty;

            if (!string.IsNullOrEmpty(settings.Instance))
            {
                instance = settings.Instance + "/";
            }

            instance += KB_SUBDIR + "/";

            // The local path joins the repository root with the KB relative path, while the prefix
            // is appended to the FTP and HTTP URLs; the stored proxy password is decrypted just
            // before use.
            base.SetConnectionInfo(System.IO.Path.Combine(settings.OfflineRepositoryPath, settings.OfflineKBRelativePath), instance, settings.FTPURL + instance, settings.HTTPURL2 + instance, settings.FTPUser, settings.FTPPassword, true);
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Returns true once a response for filename is set on the job. On failure it returns false
        /// and records the message in LastError. It sets fileNotFound only for FILE_NOT_FOUND,
        /// which lets callers tell a missing file from a broken connection.
        /// </summary>
        private bool Connect(string filename, out bool fileNotFound)
        {
            bool rc = false;
            fileNotFound = false;

            try
            {
                this.GetAndSetWebResponse(filename);  // For a remote file om IXVEVO.com, or a file on network share
                rc = true;
            }
            catch (Exception ex)
            {
                if (this.ErrorCode == ErrorEnum.FILE_NOT_FOUND)
                {
                    Logger.Default.HandledException(ex, true);
                    fileNotFound = true;
                }

                LastError = ex.Message;
            }

            return rc;
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            WorkEventArgs = e;

            try
            {
                bool fileNotFound;
                int percent = 0;

                Logger.Default.WriteLine(_UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com...");
                Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                string uri = "sysids/";
                string platformSpecificRootKBName = string.Empty;
                string platformSpecificRootKBNameSigned = string.Empty;
                // The extension is .cab when HPSign is on, otherwise .zip; Filenames also yields a
                // root name that serves as a fallback. With no key the name stays null, and the
                // platform-specific step below is skipped.
                string platformSpecificKBFilename = _ImageRefKey?.Filenames((Properties.Settings.Default.HPSign ? FILE_EXT_SIGNED : FILE_EXT), out platformSpecificRootKBName, out platformSpecificRootKBNameSigned);
                bool gotResponseKBFile = false;

                if (DownloadPlatformSpecificKB && _ImageRefKey != null)
                {
                    gotResponseKBFile = Connect(uri + platformSpecificKBFilename, out fileNotFound);

                    // Retries only for a missing file, and only when the root name differs
                    // case-insensitively from the name already tried, so the same file is not
                    // requested twice.
                    if ((!gotResponseKBFile) && (fileNotFound) && (string.Compare(platformSpecificKBFilename, platformSpecificRootKBName, true) != 0))
                    {
                        gotResponseKBFile = Connect(uri + platformSpecificRootKBName, out fileNotFound);
                    }
                }

                if (gotResponseKBFile)
                {
                    percent += 10; // Base percentage for connecting
                    ReportProgress(percent, HPIAResources.Strings.DOWNLOADING_KB);
                    Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.DOWNLOADING_KB, NONINTERACTIVE_STEP);

                    PlatformSpecificKB = new MemoryStream(INITIAL_MEMORY_STREAM_SIZE);
                    
                    using (Stream respStreamKB = Job.GetResponseStream())
                    {
                        // The third argument is the content length divided by the points left
                        // before 50; a 4,000,000-byte file gives 4,000,000 / 40 = 100,000.
                        base.DownloadBin(respStreamKB, PlatformSpecificKB, (int)(Job.ContentLength() / (50 - percent)), ref percent, Properties.Settings.Default.HPSign);
                    }
                }

                if (!IsCommonKBDownloaded)
                {
                    string filenamePart = FILENAME_COMMON_LATEST;
                    // Reset to 50 whether or not the platform file was fetched, so the common
                    // download covers 50 to 100.
                    percent = 50; // Base percentage for the second download

                    LastError = string.Empty;

                    // With HPSign on, this tries "common/latest.cab" and then
                    // "common/previous.cab". The loop ends on success, on any error other than a
                    // missing file, after the second miss, or when cancellation is pending between
                    // the attempts.
                    while (!Connect("common/" + filenamePart + (Properties.Settings.Default.HPSign ? FILE_EXT_SIGNED : FILE_EXT), out fileNotFound))
                    {
                        if ((!fileNotFound) || (filenamePart == FILENAME_COMMON_PREVIOUS))
                            break;

                        filenamePart = FILENAME_COMMON_PREVIOUS;

                        if (this.CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                            e.Cancel = true;
                            break;
                        }
                    }

                    // DB_NOT_FOUND replaces the connection message only if no platform-specific KB
                    // was downloaded either; otherwise LastError keeps the last message from
                    // Connect.
                    if (!Job.HasWebResponse())
                    {
                        if (PlatformSpecificKB == null)
                        {
                            LastError = HPIAResources.Strings.DB_NOT_FOUND;
                        }
                    }
                    else if (this.CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                        e.Cancel = true;
                    }
                    else
                    {
                        ReportProgress(percent, HPIAResources.Strings.DOWNLOADING_KB);
                        Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.DOWNLOADING_KB, NONINTERACTIVE_STEP);

                        CommonKB = new MemoryStream(INITIAL_MEMORY_STREAM_SIZE);

                        using (Stream respStreamKBCommon = Job.GetResponseStream())
                        {
                            base.DownloadBin(respStreamKBCommon, CommonKB, (int)(Job.ContentLength() / (100 - percent)), ref percent, Properties.Settings.Default.HPSign);
                        }

                        // A cancellation seen after the download leaves the flag unset, so the
                        // next job fetches the common file again.
                        if (this.CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                            e.Cancel = true;
                        }
                        else
                        {
                            IsCommonKBDownloaded = true;
                        }
                    }
                }
                else
                {
                    // The common file was fetched by an earlier job, so any error left by the
                    // platform-specific attempt is cleared and not reported.
                    LastError = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }

            // Runs after success, cancellation and failure alike, so the outcome must be read from
            // LastError, e.Cancel and the streams, not from the 100 percent.
            Logger.Default.WriteLine("Download completed");
            this.ReportProgress(100, HPIAResources.Strings.COMPLETED);
            Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.DOWNLOADED, NONINTERACTIVE_STEP);
        }
    }
}
