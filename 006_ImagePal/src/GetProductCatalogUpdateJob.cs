/*
 * Fetches a single catalog update XML file, parses it into a ProductCatalog and hands the result
 * to ProductCatalog's static DownloadStarted and DownloadCompleted calls. Start runs the job only
 * when an internet connection is found and the offline repository is off. The job then runs on a
 * background thread: it is created, given connection info and started with an AutoResetEvent, and
 * the thread blocks on that event before reporting the parsed catalog and calling the optional
 * callback. Otherwise DownloadCompleted gets null at once. DoWork raises progress, fetches
 * FILENAME and parses its text.
 */
using ImageInfo;
using ImagePal.Common;
using ImagePal.Properties;
using HPIAResources;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;

namespace ImagePal
{
    class GetProductCatalogUpdateJob : WebDownloadJob
    {
        /// <summary>
        /// Appended to both the FTP and HTTP base URLs and also passed as the subdirectory for the
        /// local copy.
        /// </summary>
        public static readonly string SUBDIR = "productcatalog/";
        public static readonly string FILENAME = "ProductCatalogUpdate.xml";
        private const double NONINTERACTIVE_STEP = 2;

        public delegate void DownloadCompletedDelegate();

        private ProductCatalog _ProductCatalog;

        /// <summary>
        /// The onCompleted callback runs only on the thread path; when there is no connection or
        /// the repository is in use, only DownloadCompleted(null) is called.
        /// </summary>
        public static void Start(DownloadCompletedDelegate onCompleted = null)
        {
            if (WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort, Settings.Default.ProxyUser,
                                          Settings.Default.ProxyPassword, Settings.Default.ProxyDomain) == true && 
                Settings.Default.UseRepository == false)
            {
                // A background thread does not keep the process alive. The using block disposes
                // the job after the callback returns.
                new Thread(() =>
                {
                    using (GetProductCatalogUpdateJob job = new GetProductCatalogUpdateJob())
                    {
                        AutoResetEvent autoResetEvent = new AutoResetEvent(false);

                        job.SetConnectionInfo(Settings.Default);
                        job.Start(autoResetEvent);
                        ProductCatalog.DownloadStarted(job);

                        autoResetEvent.WaitOne();

                        // The field stays null when DoWork threw before parsing, so listeners
                        // receive null on failure too.
                        ProductCatalog.DownloadCompleted(job._ProductCatalog);

                        if (onCompleted != null)
                            onCompleted();
                    }
                }) { IsBackground = true }.Start();
            }
            else
            {
                ProductCatalog.DownloadCompleted(null);
            }
        }

        public GetProductCatalogUpdateJob() : base(null)
        {
        }

        public void SetConnectionInfo(Settings settings)
        {
            _UseAWS = true;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // The local folder is the offline repository path combined with the platform-list
            // relative path from settings.
            string localDir = Path.Combine(settings.OfflineRepositoryPath, settings.OfflinePlatformListRelativePath);
            SetConnectionInfo(localDir, SUBDIR,
                              settings.FTPURL + SUBDIR, settings.HTTPURL2 + SUBDIR,
                              settings.FTPUser, settings.FTPPassword, true);

            SetProxyInfo(settings.ProxyURL, settings.ProxyPort,
                settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.WorkEventArgs = e;

            try
            {
                // It reads 10 while connecting, becomes 20 once the response is obtained, and is
                // then advanced by DownloadText through the ref argument.
                int maxProgress = 10;

                Logger.Default.WriteLine(_UseAWS ? "Connecting to AWS..." : "Connecting to downloads.example...");
                base.ReportProgress(maxProgress, Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                base.GetAndSetWebResponse(FILENAME);

                maxProgress += 10;

                using (Stream stream = base.Job.GetResponseStream())
                {
                    StringBuilder text = new StringBuilder();
                    base.DownloadText(stream, text, ref maxProgress, false);
                    _ProductCatalog = ProductCatalogUpdate.Parse(text);
                }

                Logger.Default.WriteLine("Download completed");
                base.ReportProgress(100, Strings.COMPLETED);
            }
            catch (Exception ex)
            {
                // Errors are logged and kept in LastError instead of being thrown, so the waiting
                // thread still reaches DownloadCompleted.
                Logger.Default.HandledException(ex);
                base.LastError = ex.Message;
            }
        }
    }
}
