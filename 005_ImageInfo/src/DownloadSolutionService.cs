/*
 * Declares the download service that recommendation view models call, plus a base class that does
 * the checks before a download. CanDownload and CreateFolder each either succeed or show the user
 * a popup and return false, so callers can stop on false without reporting anything more.
 * Downloading the solutions and writing the install-all script are left to a subclass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ImageInfo
{
    /// <summary>
    /// Downloads the solutions of checked recommendations for the recommendation view models; the
    /// app's subclass shows the download's progress window and writes the install-all script.
    /// </summary>
    public interface IDownloadSolutionService
    {
        PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; set; }
        bool CreateInstallAllScript { get; set; }
        bool CanDownload();
        bool CreateFolder(string folder);
        /// <summary>
        /// The two lists are passed by ref, so an implementation may replace the caller's lists as
        /// well as add to them.
        /// </summary>
        bool DownloadSolutions(Recommendations downloadList, string downloadFilepath, Solutions.JobOperation jobOperation, ref List<SolutionSoftpaq> successfullyDownloaded, ref List<SolutionSoftpaq> failedToDownload, bool cvaHtmlOnly = false, PasswordBIOSAdmin biosAdminPassword = null);
        void DoCreateInstallAllScript(SolutionSoftpaq[] sols, Solutions.JobOperation jobOperation, string downloadFolder);
    }

    public abstract class DownloadSolutionService : IDownloadSolutionService
    {
        public PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; set; }
        public bool CreateInstallAllScript { get; set; }

        /// <summary>False, after telling the user, when there is no internet connection.</summary>
        public virtual bool CanDownload()
        {
            if (WebDownloadJob.HasInternetConnection()) return true;
            // The popup is given ExitCode.InternetConnectionDown_Error, which has the same value
            // (0x1008) as EXIT_CODE_USR_ERR_CONNECTION_MISSING.
            PopupMsg.Show(HPIAResources.Strings.ERR_INTERNET_CONNECTION_REQUIRED, HPIAResources.Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.InternetConnectionDown_Error);
            return false;
        }

        /// <summary>Creates the folder; false, after telling the user, when it cannot be.</summary>
        public virtual bool CreateFolder(string folder)
        {
            try
            {
                // Directory.CreateDirectory also succeeds when the folder already exists, so an
                // existing download folder returns true.
                Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                // The message is built from the folder and the exception's text and carries
                // ExitCode.FileIOError (0x2006).
                PopupMsg.Show(string.Format(HPIAResources.Strings.ERR_FAILEDTOOPEN_FMT, folder, ex.Message), HPIAResources.Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCode.FileIOError);
                return false;
            }
        }

        public abstract bool DownloadSolutions(Recommendations downloadList, string downloadFilepath, Solutions.JobOperation jobOperation, ref List<SolutionSoftpaq> successfullyDownloaded, ref List<SolutionSoftpaq> failedToDownload, bool cvaHtmlOnly = false, PasswordBIOSAdmin biosAdminPassword = null);

        public abstract void DoCreateInstallAllScript(SolutionSoftpaq[] sols, Solutions.JobOperation jobOperation, string downloadFolder);
    }
}
