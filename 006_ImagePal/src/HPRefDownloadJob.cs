/*
 * Fetches reference XML into StringBuilders. HPRefDownloadJob resolves a file name from a TRKey
 * under "ref/" and falls back from the primary name to a legacy one when the file is missing. It
 * then tries an optional CDS file and ignores its failure. HPRefMultiDownloadJob runs that same
 * DoWork once per key on one worker, giving each key an equal slice of the bar through ProgressMax
 * and ProgressPercent. After each key it either collects the results into lists or hands them to a
 * callback through ProgressChanged, pausing the worker until the callback has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImagePal.Common;
using System.ComponentModel;
using ImageInfo;
using System.Text;
using HPIAResources;

namespace ImagePal
{
    class HPRefDownloadJob : WebDownloadJob
    {
        /// <summary>
        /// With 0 as the limit the service-pack step never advances: a blank ServicePack leaves
        /// iServicePack at 0, and 0 &gt;= 0 ends the loop.
        /// </summary>
        private const int MAX_SERVICE_PACK_NUMBER = 0;
        private const double NONINTERACTIVE_STEP = 1; // seconds, including the first report immediately upon start

        public StringBuilder OutXML;
        public StringBuilder OutXMLCDS;
        protected TRKey ReferenceKey;
        /// <summary>
        /// Carries the bar position across downloads and keys; DownloadText receives it by ref.
        /// </summary>
        protected int ProgressPercent;
        /// <summary>
        /// Upper bound on a scale from 0 to int.MaxValue; 0 means unset, and DoWork then uses the
        /// full range.
        /// </summary>
        protected int ProgressMax;

        public HPRefDownloadJob(ProgressWindow progWnd, TRKey trKey, WebRequestParam requestParam) : base(progWnd)
        {
            ReferenceKey = trKey;
            RequestParam = requestParam;

            if (progWnd != null)
            {
                _ProgressBar = ((HPRefDownloadProgressWnd)_ProgressWindow).progressBar;
                _TextBlockDescription = ((HPRefDownloadProgressWnd)_ProgressWindow).Description;
            }
        }

        public void SetConnectionInfo(Properties.Settings settings)
        {
            _UseAWS = settings.UseAWS;
            _UseFTP = settings.UseFTP;
            _useRepository = settings.UseRepository;

            this.OfflineRepositoryPath = settings.OfflineRepositoryPath;
            this.OfflineReferenceRelativePath = settings.OfflineReferenceRelativePath;
            this.OfflineCDSRelativePath = settings.OfflineCDSRelativePath;

            string instance = string.Empty;

            if (!string.IsNullOrEmpty(settings.Instance))
            {
                instance = settings.Instance + "/";
            }

            instance += "ref/";

            // No local repository path is passed, unlike the KB job; the remote URLs end in the
            // instance prefix plus "ref/", or just "ref/".
            base.SetConnectionInfo(string.Empty, instance, settings.FTPURL + instance, settings.HTTPURL2 + instance, settings.FTPUser, settings.FTPPassword, true);
            SetProxyInfo(settings.ProxyURL, settings.ProxyPort, settings.ProxyUser, ProtectedString.Decrypt(settings.ProxyPassword), settings.ProxyDomain);
        }

        /// <summary>
        /// When legacyFilename is empty, the name comes from ReferenceKey.Filenames (.cab when
        /// HPSign is on, else .xml) together with the legacy and CDS names. Otherwise
        /// legacyFilename is used as given, and fileCDS stays null.
        /// </summary>
        private bool Connect(out bool tryOtherFilename, ref string legacyFilename, out string fileCDS)
        {
            string legacyFilenameCDS = string.Empty;
            string filename = string.Empty;
            bool rc = false;

            tryOtherFilename = false;
            LastError = string.Empty;
            fileCDS = null;

            try
            {
                if (string.IsNullOrEmpty(legacyFilename))
                {
                    filename = ReferenceKey.Filenames(Properties.Settings.Default.HPSign ? ".cab" : ".xml", out legacyFilenameCDS, out fileCDS);
                }
                else
                {
                    filename = legacyFilename;
                }

                this.GetAndSetWebResponse(filename);  // For a remote file om IXVEVO.com, or a file on network share
                rc = true;
            }
            catch (Exception ex)
            {
                if (this.ErrorCode == ErrorEnum.FILE_NOT_FOUND)
                {
                    Logger.Default.HandledException(ex, true);
                    tryOtherFilename = true;

                    // When legacyFilename was passed in, legacyFilenameCDS is still empty, so this
                    // resets legacyFilename to empty and the next call rebuilds the names from the
                    // key.
                    if (string.Compare(filename, legacyFilenameCDS, true) != 0) // Started out trying to connect to signed file; fall back to legacy, that is to say unsigned, file
                    {
                        legacyFilename = legacyFilenameCDS;
                    }
                }

                LastError = ex.Message;
            }

            return rc;
        }

        protected virtual void OnDownloadCompleted(int percent)
        {
            ReportProgress(percent, HPIAResources.Strings.COMPLETED);
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            WorkEventArgs = e;
            OutXML = null;
            OutXMLCDS = null;

            try
            {
                string legacyFilename = null;
                string fileCDS = null;
                bool tryOtherFilename;
                int iServicePack = 0;

                if (ProgressMax == 0)
                {
                    ProgressMax = int.MaxValue;
                }

                Logger.Default.WriteLine(this._UseAWS ? "Connecting to AWS..." : "Connecting to IXVEVO.com...");
                ReportProgress(ProgressPercent, HPIAResources.Strings.RETRIEVING_HP_DATA);
                Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.RETRIEVING_HP_DATA, NONINTERACTIVE_STEP);

                // Trace with HPSign on: the primary X.cab is missing, so legacyFilename becomes
                // the legacy name L; if L is also missing, legacyFilename is reset to empty and
                // the service-pack check ends the loop. Any error other than a missing file ends
                // it at once.
                while (!Connect(out tryOtherFilename, ref legacyFilename, out fileCDS))
                {
                    if (!tryOtherFilename)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(legacyFilename))
                    {
                        // A non-numeric ServicePack ends the search, while a blank one leaves
                        // iServicePack at 0.
                        if (!string.IsNullOrEmpty(ReferenceKey.ServicePack) && !int.TryParse(ReferenceKey.ServicePack, out iServicePack))
                        {
                            break;
                        }
                        else if (iServicePack >= MAX_SERVICE_PACK_NUMBER)
                        {
                            break;
                        }

                        ReferenceKey.SetServicePack(iServicePack + 1);
                    }
                }
                
                // When nothing connected, a missing file gets the config-not-found message, and
                // any other failure keeps the message Connect stored.
                if (!Job.HasWebResponse())
                {
                    if (ErrorCode == ErrorEnum.FILE_NOT_FOUND)
                    {
                        Logger.Default.WriteLine("No matching configuration found on IXVEVO.com");
                        LastError = HPIAResources.Strings.APP_MSG_HPDOTCOM_CONFIGNOTFOUND;
                    }
                    else
                    {
                        Logger.Default.WriteLine("Failed to download a reference file on IXVEVO.com");
                    }
                }
                else if (this.CancellationPending)
                {
                    Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                    e.Cancel = true;
                }
                else
                {
                    OutXML = new StringBuilder();

                    ReportProgress(ProgressPercent, HPIAResources.Strings.DOWNLOADING_CONFIG_INFO);
                    Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.DOWNLOADING_CONFIG_INFO, NONINTERACTIVE_STEP);
                    // Converts ProgressMax to a percentage, rounding up: int.MaxValue gives 100,
                    // and the first of four keys gives 24.99..., which rounds up to 25.
                    int nMaxPercent = (int)Math.Ceiling(((ProgressMax * 100.0) / (1.0 * int.MaxValue)));

                    using (Stream respStream = Job.GetResponseStream())
                    {
                        // The main file fills half of the remaining span: from 0 toward 100 it
                        // stops at 50, and from 25 toward 50 it stops at (25 / 2) + 25 = 37 with
                        // integer division.
                        base.DownloadText(respStream, OutXML, ref ProgressPercent, Properties.Settings.Default.HPSign, ((nMaxPercent - ProgressPercent) / 2) + ProgressPercent);
                    }

                    // And a "probable" filename, which should be download after the default config

                    try
                    {
                        // Failures on this second file are caught and LastError is cleared, so a
                        // missing CDS file is not an error and XMLOutCDS then stays null.
                        this.GetAndSetWebResponse(fileCDS);

                        OutXMLCDS = new StringBuilder();

                        ReportProgress(ProgressPercent, HPIAResources.Strings.DOWNLOADING_CONFIG_INFO);
                        Utilities.SendNoninteractiveProgressMessage(HPIAResources.Strings.DOWNLOADING_CONFIG_INFO, NONINTERACTIVE_STEP);

                        using (Stream respStream = Job.GetResponseStream())
                        {
                            base.DownloadText(respStream, OutXMLCDS, ref ProgressPercent, Properties.Settings.Default.HPSign, nMaxPercent);
                        }
                    }
                    catch
                    {
                        LastError = string.Empty;
                    }

                    // Virtual so the multi-key job can hold back the COMPLETED report until its
                    // last key.
                    OnDownloadCompleted(nMaxPercent);
                    Logger.Default.WriteLine("Download completed");
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
                LastError = ex.Message;
            }
        }

        public StringBuilder XMLOut => OutXML;
        public StringBuilder XMLOutCDS => OutXMLCDS;
    }

    class HPRefMultiDownloadJob : HPRefDownloadJob
    {
        private TRKey[] ReferenceKeys;
        /// <summary>
        /// When set, results go to this handler one key at a time and the lists stay empty.
        /// </summary>
        private readonly DownloadCompletedHandler _downloadCompletedHandler;
        private int _currentIndex;
        private List<StringBuilder> OutXMLs = new List<StringBuilder>();
        private List<StringBuilder> OutXMLCDSs = new List<StringBuilder>();
        /// <summary>
        /// Paired with ReportProgress(0, this) so the worker waits until ProgressChanged has run
        /// the handler.
        /// </summary>
        private System.Threading.AutoResetEvent DownloadCompletedEvent = new System.Threading.AutoResetEvent(false);

        internal delegate void DownloadCompletedHandler(ref StringBuilder xmlOut, ref StringBuilder xmlOutCDS, int index, bool isLast);

        /// <summary>
        /// Indexing trKeys[0] means the array needs at least one key here, before DoWork's own
        /// empty check.
        /// </summary>
        public HPRefMultiDownloadJob(ProgressWindow progWnd, TRKey[] trKeys, WebRequestParam requestParam, DownloadCompletedHandler downloadCompletedHandler = null) : base(progWnd, trKeys[0], requestParam)
        {
            ReferenceKeys = trKeys;
            _downloadCompletedHandler = downloadCompletedHandler;
        }

        protected override void OnDownloadCompleted(int percent)
        {
            if (_currentIndex + 1 >= ReferenceKeys.Length)
            {
                base.OnDownloadCompleted(percent);
            }
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            if (ReferenceKeys.Length == 0)
            {
                return;
            }

            // Each key gets an equal share; with 4 keys that share is 536,870,911, added to
            // ProgressMax before each download.
            int progressMax = int.MaxValue / ReferenceKeys.Length;

            _currentIndex = 0;

            while (_currentIndex < ReferenceKeys.Length)
            {
                ReferenceKey = ReferenceKeys[_currentIndex];
                ProgressMax += progressMax;

                base.DoWork(sender, e);

                // The base DoWork logs when it sets e.Cancel itself; this logs only for a
                // cancellation the base did not act on.
                if (this.CancellationPending)
                {
                    if (!e.Cancel)
                    {
                        Logger.Default.WriteLine("Cancelling IXVEVO.com download");
                    }

                    e.Cancel = true;
                    return;
                }

                if (_downloadCompletedHandler != null)
                {
                    // Passing this as UserState marks the report for ProgressChanged. Blocking
                    // stops the next base DoWork, which resets OutXML and OutXMLCDS, from running
                    // before the handler has read them.
                    ReportProgress(0, this);
                    DownloadCompletedEvent.WaitOne();
                }
                else
                {
                    // Without a handler the builders are kept per key, with null entries for keys
                    // whose download failed.
                    OutXMLs.Add(this.XMLOut);
                    OutXMLCDSs.Add(this.XMLOutCDS);
                }

                _currentIndex++;
            }
        }

        protected override void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is HPRefMultiDownloadJob)
            {
                // The handler gets the fields by ref, so it can take or replace the builders;
                // isLast is true only for the final key.
                _downloadCompletedHandler(ref OutXML, ref OutXMLCDS, _currentIndex, (_currentIndex + 1 >= ReferenceKeys.Length));
                DownloadCompletedEvent.Set();
            }
            else
            {
                base.ProgressChanged(sender, e);
            }
        }
               
        /// <summary>
        /// ToArray builds a new array on each call.
        /// </summary>
        public StringBuilder[] XMLOutList => OutXMLs.ToArray();
        public StringBuilder[] XMLOutCDSList => OutXMLCDSs.ToArray();
    }
}
