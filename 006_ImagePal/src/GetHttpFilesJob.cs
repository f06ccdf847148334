/*
 * Downloads a list of URLs one after another as a background job and stores each outcome in Items,
 * keyed by URL. The constructor takes the progress bar and description from the progress window
 * when one is given. SetConnectionInfo loads the proxy and offline settings onto the base job
 * before the job runs. DoWork calls Connect for each URL, then either records the error or streams
 * the body into that URL's DownloadItem, with one progress counter shared across all files.
 * Dispose releases every stored Info.
 */
using ImageInfo;
using ImagePal.Common;
using HPIAResources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using ImagePal.Properties;

namespace ImagePal
{
    class GetHttpFilesJob : WebDownloadJob
    {
        private const double NONINTERACTIVE_STEP = 2;
        string[] Urls;
        /// <summary>
        /// Filled by DoWork with one entry per URL, failed ones included (their LastError is set);
        /// a repeated URL overwrites its earlier entry. It is null before DoWork runs and after
        /// Dispose.
        /// </summary>
        public Dictionary<string, DownloadJobHttp.Info> Items { get; private set; }
        public bool isValid { get; private set; }

        public GetHttpFilesJob(ProgressWindow progressWindow, string[] urls) : base(progressWindow)
        {
            isValid = false;

            // A null window is allowed and leaves the bar and description unset; a non-null window
            // must be a GetHttpFilesProgressWnd or the cast throws.
            if (_ProgressWindow != null)
            {
                _ProgressBar = ((GetHttpFilesProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((GetHttpFilesProgressWnd)_ProgressWindow).Description;
            }

            this.Urls = urls;
        }

        /// <summary>
        /// Turns off both the AWS and FTP flags and passes empty strings for the four location
        /// arguments, so no base paths are set from settings here.
        /// </summary>
        public void SetConnectionInfo(Settings settings)
        {
            _UseAWS = false;
            _UseFTP = false;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            base.SetConnectionInfo(string.Empty, string.Empty, string.Empty, string.Empty,
                      settings.FTPUser, settings.FTPPassword, true);

            // The proxy password is stored encrypted in settings and is decrypted before it is
            // handed to the base job.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort,
                settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Returns true only when GetAndSetWebResponse does not throw; exceptions are swallowed and
        /// logged only when the base ErrorCode is FileNotFound. DoWork ignores this result and
        /// checks Job.HasWebResponse instead.
        /// </summary>
        private bool Connect(string filename)
        {
            bool result = false;

            try
            {
                base.GetAndSetWebResponse(filename);
                result = true;
            }
            catch (Exception e)
            {
                if (base.ErrorCode == ErrorEnum.FileNotFound)
                    Logger.Default.HandledException(e);
            }

            return result;
        }

        /// <summary>
        /// Each Info is disposed before the base runs, and only on the first call with disposing
        /// true, so a repeat or finalizer call skips the loop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_Disposed && disposing)
            {
                if (Items != null)
                {
                    foreach (DownloadJobHttp.Info info in Items.Values)
                        info.Dispose();
                }

                Items = null;
            }

            base.Dispose(disposing);
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.WorkEventArgs = e;

            try
            {
                // Starts at 10 for the connecting report; DownloadBin advances it by ref through
                // all files, and the divisor below uses 100 minus it as the range still left.
                int maxProgress = 10;

                Logger.Default.WriteLine("Connecting to downloads.example...");
                base.ReportProgress(maxProgress, Strings.CONNECTING);
                Utilities.SendNoninteractiveProgressMessage(Strings.CONNECTING, NONINTERACTIVE_STEP);

                // Counts down by one each time a file's divisor is computed, so later files split
                // a smaller remaining range.
                int remainingItems = Urls.Length;
                Items = new Dictionary<string, DownloadJobHttp.Info>();
                foreach (string url in Urls)
                {
                    Connect(url);
                    DownloadJobHttp.Info info = new DownloadJobHttp.Info();
                    info.Content = new DownloadItem();
                    // The entry is stored before the outcome is known, so unreachable URLs also
                    // appear in Items with only an error set.
                    Items[url] = info;

                    if (!base.Job.HasWebResponse())
                    {
                        info.Content.LastError = base.LastError;

                        if (base.ErrorCode == BackgroundJob.ErrorEnum.FileNotFound)
                            Logger.Default.WriteLine(string.Format("'{0}' not found", url));
                    }
                    else
                    {
                        // Cancellation is checked before and after each file. The break skips the
                        // remaining URLs, which then get no entry, and still falls through to the
                        // completed report.
                        if (base.CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling downloads.example download");
                            e.Cancel = true;
                            break;
                        }

                        base.ReportProgress(maxProgress, url);
                        Utilities.SendNoninteractiveProgressMessage(Strings.CONNECTING, NONINTERACTIVE_STEP);

                        // The divisor spreads the remaining progress range (100 minus the current
                        // value) across the files. Example: ContentLength 900000, remainingItems
                        // 3, maxProgress 10 gives 900000 * 3 / 90 = 30000. The long length keeps
                        // the product from overflowing int before the division.
                        using (Stream stream = base.Job.GetResponseStream())
                            base.DownloadBin(stream,
                                             info.Content,
                                             (int)(base.Job.ContentLength() * remainingItems-- / (100 - maxProgress)),
                                             ref maxProgress, false);

                        if (base.CancellationPending)
                        {
                            Logger.Default.WriteLine("Cancelling downloads.example download");
                            e.Cancel = true;
                            break;
                        }
                    }
                }

                Logger.Default.WriteLine("Download completed");
                base.ReportProgress(100, Strings.COMPLETED);
            }
            catch (Exception ex)
            {
                // Any exception ends the loop; its message goes to LastError, and Items keeps the
                // entries added so far.
                Logger.Default.HandledException(ex);
                base.LastError = ex.Message;
            }
        }
    }
}
