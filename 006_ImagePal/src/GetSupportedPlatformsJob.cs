/*
 * Downloads the supported-platforms list and parses it into platform records. SetConnectionInfo
 * must run first: it copies source flags, offline paths, FTP and HTTP base URLs and proxy settings
 * from application settings into the base download job. Start then runs DoWork, which opens a
 * response for either the signed cab or the plain XML file, depending on the HPSign setting. It
 * streams the text into a StringBuilder while reporting progress and hands the result to
 * SupportedPlatforms. Valid, XMLOut and Platforms expose the outcome, and Valid becomes true only
 * after parsing succeeds.
 */
using System;
using System.IO;
using System.Text;

using HPIAResources;

using ImageInfo;

using ImagePal.Common;

namespace ImagePal
{
    internal class GetSupportedPlatformsJob : WebDownloadJob
    {
        // Constants
        private const string UPDATES_SUBDIR = "ref";
        /// <summary>
        /// DoWork picks the cab when the HPSign setting is on and this plain XML otherwise; the
        /// same flag is also passed on to DownloadText.
        /// </summary>
        private const string PLATFORM_LIST_FILE = "platformList.xml";
        private const string PLATFORM_LIST_FILE_SIGNED = "platformList.cab";
        /// <summary>
        /// Step value sent with every non-interactive progress message this job posts.
        /// </summary>
        private const double NONINTERACTIVE_STEP = 2.0;

        // Accumulator
        private StringBuilder _outXml = null;

        /// <summary>
        /// Null until Parse runs, so Platforms returns null before a successful download.
        /// </summary>
        private SupportedPlatforms _SupportedPlatforms = null;
        public bool Valid { get; private set; }

        #region Construction

        /// <param name="progressWindow"></param>
        public GetSupportedPlatformsJob(ImageInfo.ProgressWindow progressWindow)
            : base(progressWindow)
        {
            Valid = false;

            // set up progress display
            if (_ProgressWindow != null)
            {
                // The cast assumes a GetSupportedPlatformsProgressWnd; any other ProgressWindow
                // type throws InvalidCastException here, while a null window skips progress setup.
                _ProgressBar = ((GetSupportedPlatformsProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((GetSupportedPlatformsProgressWnd)_ProgressWindow).Description;
            }
        }

        public void SetConnectionInfo(ImagePal.Properties.Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // Local path handed to the base job, built from the offline repository root and the
            // platform list's relative path.
            string filePath = Path.Combine(settings.OfflineRepositoryPath, settings.OfflinePlatformListRelativePath);

            // Prepare the url
            string appendURL = string.Empty;
            // Example: Instance "east" gives "east/ref/", while an empty or null Instance gives
            // just "ref/". The result is appended to both the FTP and HTTP base URLs.
            if (!string.IsNullOrEmpty(settings.Instance))
            {
                appendURL = settings.Instance + "/";
            }
            appendURL += UPDATES_SUBDIR + "/";

            // Set the base info
            SetConnectionInfo(filePath, appendURL,
                settings.FTPURL + appendURL, settings.HTTPURL2 + appendURL,
                settings.FTPUser, settings.FTPPassword, true);

            // Set the proxy info
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort,
                settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <param name="filename"></param>
        /// <returns></returns>
        private bool Connect(string filename)
        {
            // Returns whether a response was obtained, but DoWork ignores this value and checks
            // Job.HasWebResponse() instead.
            bool success = false;

            try
            {
                // Get the response
                GetAndSetWebResponse(filename);
                success = true;
            }
            catch (Exception ex)
            {
                // Every exception is swallowed here; only a FILE_NOT_FOUND error code leads to it
                // being logged.
                if (ErrorCode == ErrorEnum.FILE_NOT_FOUND)
                {
                    ImageInfo.Logger.Default.HandledException(ex, true);
                }
            }

            return success;
        }

        #endregion

        #region Methods

        public void Start()
        {
            // Runs DoWork synchronously on the calling thread with fresh event args, so the caller
            // reads the results through Valid, LastError and the accessors.
            this.DoWork(null, new System.ComponentModel.DoWorkEventArgs(null));
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Initialize the progress variable.
            int progress = 0;

            try
            {
                // Progress is 10 while connecting and 20 once the response is open; DownloadText
                // then advances it before it is forced to 100.
                progress = 10;
                if (_useRepository)
                {
                    Logger.Default.WriteLine("Connecting to Offline Repository...");
                }
                else
                {
                    Logger.Default.WriteLine(_UseAWS ? "Connecting to AWS..." : "Connecting to HP.com...");
                }

                ReportProgress(progress, Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                // Find and get the response from the Platform file
                Connect(ImagePal.Properties.Settings.Default.HPSign ? PLATFORM_LIST_FILE_SIGNED : PLATFORM_LIST_FILE);
                if (!Job.HasWebResponse())
                {
                    if (ErrorCode == ErrorEnum.FILE_NOT_FOUND)
                    {
                        Logger.Default.WriteLine("Supported platforms file not found on HP.com");
                        // Only the not-found case sets a user-facing LastError; other failures
                        // just log and leave LastError unchanged.
                        LastError = Strings.APP_MSG_HPDOTCOM_PLATFORMLIST_NOTFOUND;
                    }
                    else
                    {
                        Logger.Default.WriteLine("Failed to download supported platforms file on HP.com");
                    }
                }
                else if (this.CancellationPending)
                {
                    Logger.Default.WriteLine("Cancelling HP.com download");
                    // No download or parsing happens, and the flag lands on the args object the
                    // caller supplied.
                    e.Cancel = true;
                }
                else
                {
                    progress += 10;
                    ReportProgress(progress, Strings.DOWNLOADING_PLATFORMLIST);
                    Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADING_PLATFORMLIST, NONINTERACTIVE_STEP);

                    // Get the response stream
                    using (Stream s = Job.GetResponseStream())
                    {
                        // A new builder per run means XMLOut holds only the latest download; it
                        // stays null if no download started.
                        _outXml = new StringBuilder();
                        // progress is passed by reference so DownloadText can advance the shared
                        // counter.
                        DownloadText(s, _outXml, ref progress, ImagePal.Properties.Settings.Default.HPSign, 100);
                    }

                    // Parse the data
                    Parse();

                    Logger.Default.WriteLine("Download completed");
                    ReportProgress(100, Strings.COMPLETED); // force the progress to 100% in case we didn't download the signature file
                    Utilities.SendNoninteractiveProgressMessage(Strings.DOWNLOADED, NONINTERACTIVE_STEP);
                }
            }
            catch (Exception ex)
            {
                // Download and parse failures are logged and surface through LastError; if parsing
                // threw, Valid stays false.
                ImageInfo.Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        private void Parse()
        {
            // Parsing happens in the SupportedPlatforms constructor, so Valid is set only if it
            // returns without throwing.
            _SupportedPlatforms = new SupportedPlatforms(_outXml);
            Valid = true;
        }

        /// <summary>Accessor for the file retrieved from the web</summary>
        public StringBuilder XMLOut { get { return _outXml; } }

        /// <summary>Access to a list of platform data</summary>
        public SupportedPlatforms.Platform[] Platforms { get { return _SupportedPlatforms?.Platforms; } }

        #endregion
    }
}
