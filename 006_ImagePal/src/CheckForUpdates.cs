/*
 * Runs as a background web download job that fetches a cab of custom application messages, reads
 * it into a StringBuilder, parses it for the given application version, and then fetches any extra
 * URLs the parsed messages list. Callers construct it with a version and request parameters and
 * call SetConnectionInfo before running it. The run reaches DoWork, which calls DownloadTextFile;
 * that method uses Connect and DownloadText, then CustomAppMsg.Parse and ProcessDownloadURLs.
 * Failures are logged and kept in LastError rather than thrown. After the base completion handler
 * runs, the optional OnCompleted callback is invoked.
 */
#region Using directives
using ImageInfo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
#endregion

namespace ImagePal
{
    class CheckForUpdates : WebDownloadJob
    {
        public String AppVersion { get; private set; }
        public Dictionary<string, DownloadJobHttp.Info> Items { get; private set; }
        public delegate void DownloadCompletedDelegate(object sender, EventArgs e);
        public DownloadCompletedDelegate OnCompleted { get; set; }
        /// <summary>
        /// Stays null until DoWork passes it as the out argument, then holds the downloaded or
        /// locally read text.
        /// </summary>
        private System.Text.StringBuilder _CustomAppMsgXml = null;

        //
        // Constructor
        //
        public CheckForUpdates(string appVersion, WebRequestParam requestParam) : base((ProgressWindow)null)
        {
            AppVersion = appVersion;
            RequestParam = requestParam;
        }

        //
        // Use settings to set the connection variables, including the proxy settings
        //
        public void SetConnectionInfo(Properties.Settings settings, bool CheckAWSConnection)
        {
            // The AWS path is used whenever the caller asks to check that connection, even if the
            // saved setting is off.
            _UseAWS = settings.UseAWS || CheckAWSConnection;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;
            OfflineRepositoryPath = settings.OfflineRepositoryPath;
            OfflineCDSRelativePath = settings.OfflineCDSRelativePath;
            OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            OfflineKBRelativePath = settings.OfflineKBRelativePath;
            OfflineProductCatalogRelativePath = settings.OfflinePlatformListRelativePath;

            // A non-empty instance becomes a path segment with a trailing slash, so instance "x"
            // turns FTPURL into FTPURL + "x/"; an empty instance leaves both URLs unchanged.
            string instance = string.Empty;
            if (!string.IsNullOrEmpty(settings.Instance))
                instance = settings.Instance + "/";
            SetConnectionInfo(settings.OfflineRepositoryPath,
                instance, settings.FTPURL + instance, settings.HTTPURL2 + instance,
                settings.FTPUser, settings.FTPPassword, true);
            // The proxy password is kept encrypted in settings and is decrypted only at this
            // point.
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// Returns true only when GetAndSetWebResponse completes without throwing; an exception is
        /// logged only when ErrorCode is Exception, and otherwise it is swallowed.
        /// </summary>
        private bool Connect(string filename)
        {
            bool connected = false;
            try
            {
                GetAndSetWebResponse(filename);
                connected = true;
            }
            catch (Exception ex)
            {
                if (ErrorCode == BackgroundJob.ErrorEnum.Exception)
                    Logger.Default.HandledException(ex, true);
            }
            return connected;
        }

        //
        // Do the work: Download the cab containing the custom app msg xml, unpack the cab into a stringbuilder
        //
        private void DownloadTextFile(string filename, out System.Text.StringBuilder outText, object sender, bool hpSign = false)
        {
            // The builder is created before anything can throw, so the caller always gets a
            // non-null builder, empty when nothing was read.
            outText = new System.Text.StringBuilder();

            try
            {
                //
                // Read file from local disk
                //
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HPIAMsg.xml");
                // The local file replaces the download only when the Debug and UseLocalRef
                // settings are both true and the file exists.
                if (Properties.Settings.Default.Debug && Properties.Settings.Default.UseLocalRef && File.Exists(file))
                {
                    outText.Append(File.ReadAllText(file));
                }
                else
                {
                    //
                    // Read file from the web server
                    //
                    int progress = 10;
                    Logger.Default.WriteLine("Connecting to vendor.example...");
                    ReportProgress(progress, HPIAResources.Strings.CONNECTING);
                    Connect(filename);
                    // A missing response sets LastError and a cancel request sets Cancel; the
                    // stream is read only when neither case applies.
                    if (!Job.HasWebResponse())
                    {
                        Logger.Default.WriteLine("Update file not found on vendor.example");
                        LastError = HPIAResources.Strings.APP_MSG_HPDOTCOM_UPDATEFILE_NOTFOUND;
                    }
                    else if (CancellationPending)
                    {
                        Logger.Default.WriteLine("Cancelling vendor.example download");
                        WorkEventArgs.Cancel = true;
                    }
                    else
                    {
                        progress += 10;
                        ReportProgress(progress, null);
                        using (Stream inStream = Job.GetResponseStream())
                        {
                            DownloadText(inStream, outText, ref progress, hpSign, 100);
                            Logger.Default.WriteLine("Download completed");
                            ReportProgress(100, HPIAResources.Strings.COMPLETED);
                        }
                    }
                }
                // Parsing runs for both the local and the downloaded text, but is skipped when
                // nothing was read, such as when no response arrived or the job was cancelled.
                if (outText.Length > 0)
                {
                    CustomAppMsg.Parse(outText.ToString(), AppVersion);
                    // Without URL download entries the URL downloads are skipped.
                    if (CustomAppMsg.UrlDownloads == null)
                        return;
                    ProcessDownloadURLs(CustomAppMsg.UrlDownloads);
                    Logger.Default.WriteLine("XML parsing and download processing completed.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions stop here, so the worker finishes normally and callers read the
                // message from LastError.
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
                // do not call CheckConnectionResult(); we want to return error information in the CheckConnectionAgain method.
            }
        }

        private void ProcessDownloadURLs(string[] URLs)
        {
            if (URLs == null || URLs.Length == 0)
                return;

            Logger.Default.WriteLine("Application updates additional downloads");
            // The extra downloads reuse the saved settings; WaitOne blocks this worker thread
            // until the job signals the event, and only then are its items handed to CustomAppMsg.
            using (GetHttpFilesJob job = new GetHttpFilesJob(null, URLs))
            {
                job.SetConnectionInfo(Properties.Settings.Default);
                using (AutoResetEvent doneEvent = new AutoResetEvent(false))
                {
                    job.Start(doneEvent);
                    doneEvent.WaitOne();
                }
                CustomAppMsg.OnCompletedUrlDownloads(job.Items);
            }
        }

        //
        // Invoked by BackGroundjob.Run()
        // All variables until OnCompleted are local to this method
        //
        override protected void DoWork(object sender, DoWorkEventArgs e)
        {
            // Stored first so DownloadTextFile can set Cancel on these arguments when cancellation
            // is pending.
            WorkEventArgs = e;
            DownloadTextFile(@"HPIAMsg.cab", out _CustomAppMsgXml, sender, true);
        }

        override protected void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // OnCompleted runs after the base handler, and only when a callback has been assigned.
            base.RunWorkerCompleted(sender, e);
            (OnCompleted)?.Invoke(sender, e);
        }

        public System.Text.StringBuilder CustomAppMsgXml => _CustomAppMsgXml;
    }
}
