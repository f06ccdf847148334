/*
 * Replaces the download step with a modal progress window and writes a batch script that installs
 * the downloaded softpaqs. DownloadSolutions shows GetSolutionProgressWnd under a wait cursor and
 * copies its success and failure lists back to the caller. DoCreateInstallAllScript walks the
 * softpaqs and writes install commands for those whose files are present. It deletes the script
 * again if none qualified. EscapeForBatch prepares softpaq names for the echo lines.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using ImageInfo;
using ImagePal;
using HPIAResources;

namespace ImagePal
{
    class DownloadSolutionServiceEx : DownloadSolutionService
    {
        public override bool DownloadSolutions(Recommendations downloadList, string downloadFilepath, ImageInfo.Solutions.JobOperation jobOperation, ref List<SolutionSoftpaq> successfullyDownloaded, ref List<SolutionSoftpaq> failedToDownload, bool cvaHtmlOnly = false, PasswordBIOSAdmin biosAdminPassword = null)
        {
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            WebRequestParam wrp = new WebRequestParam(mainWindow.CurrentWorkFlow.WorkFlow, true);

            bool cancelled;
            using (new WaitCursor())
            {
                using (var progressWnd = new GetSolutionProgressWnd(Strings.GETTING_SOLUTIONS, downloadList, downloadFilepath, biosAdminPassword, jobOperation, wrp, cvaHtmlOnly))
                {
                    progressWnd.Owner = mainWindow;
                    progressWnd.ShowDialog();
                    // The caller's lists are replaced by the window's lists, not appended to. The
                    // values are read before the using block disposes the window.
                    successfullyDownloaded = progressWnd.SuccessfullyDownloaded;
                    failedToDownload = progressWnd.FailedToDownload;
                    cancelled = progressWnd.Cancelled;
                }
            }
            // Only a cancelled dialog yields false; failed downloads alone still return true.
            return !cancelled;
        }

        public override void DoCreateInstallAllScript(SolutionSoftpaq[] sols, ImageInfo.Solutions.JobOperation jobOperation, string downloadFolder)
        {
            // Nothing is written for a driver pack job or a null list.
            if (sols == null || jobOperation == ImageInfo.Solutions.JobOperation.CreateDriverPack) return;

            string batPath = CfgSettings.Default.InstallAllFilePath(downloadFolder, out string installAllFolder);

            int nGood = 0;
            using (StreamWriter sw = new StreamWriter(batPath))
            {
                sw.WriteLine("@echo off");
                sw.WriteLine();
                sw.WriteLine("rem Switch to batch file directory");
                // pushd "%~dp0" makes the script's relative folder paths resolve from its own
                // location, whatever the current directory was. The popd at the end undoes it.
                sw.WriteLine("pushd \"%~dp0\"");

                foreach (SolutionSoftpaq sol in sols)
                {
                    if (sol.IsSSMCompliant)
                    {
                        string softpaqId = sol.Info.Id.ToLower();

                        // The working folder path should be as short as possible, so a relative path is used here.
                        string relFolderIS = ReportHTML.RelativePath(installAllFolder, jobOperation == ImageInfo.Solutions.JobOperation.DownloadAndExtract
                            ? CfgSettings.Default.DownloadFolder(sol, downloadFolder)
                            : CfgSettings.Default.UnpackFolder(sol, customUserDownloadFolder: downloadFolder));

                        // Both folders already hold the softpaq's DownloadSubFolder, if it has one.
                        string downloadFolderSS = CfgSettings.Default.DownloadFolder(sol, downloadFolder);

                        // A softpaq gets install lines only when it is SSM compliant. For Sync,
                        // install.cmd must exist in its unpack folder. For DownloadAndExtract,
                        // <id>.exe must exist in its download folder, a silent install command
                        // must be set and CreateInstallScript must be true. Other job operations
                        // add nothing.
                        if ((jobOperation == ImageInfo.Solutions.JobOperation.Sync
                            && File.Exists(Path.Combine(sol.UnpackFolderPath, "install.cmd")))
                            || (jobOperation == ImageInfo.Solutions.JobOperation.DownloadAndExtract
                            && File.Exists(Path.Combine(downloadFolderSS, softpaqId + ".exe"))
                            && !string.IsNullOrEmpty(sol.CVASilentInstall)
                            && sol.CreateInstallScript))
                        {
                            nGood++;
                            sw.WriteLine();
                            sw.WriteLine("echo " + string.Format(Strings.INSTALLING_SOLUTION_FMT, EscapeForBatch(sol.Info.Name)));
                            if (jobOperation == ImageInfo.Solutions.JobOperation.DownloadAndExtract)
                            {
                                // An empty relative path falls back to a folder under
                                // %SystemDrive%\SWSetup. For example, id SP12345 gives
                                // %SystemDrive%\SWSetup\sp12345, since the id was lowercased.
                                string targetFolder = string.IsNullOrEmpty(relFolderIS) ? @"%SystemDrive%\SWSetup\" + softpaqId : relFolderIS;
                                sw.WriteLine(softpaqId + ".exe -s -e -f \"" + targetFolder + "\"");
                                sw.WriteLine("pushd \"" + targetFolder + "\"");
                                // The override command wins over the CVA silent install command.
                                // An empty line is written if both are null.
                                sw.WriteLine(sol.CVASilentInstallOverride ?? sol.CVASilentInstall ?? string.Empty);
                                sw.WriteLine("popd");
                            }
                            else if (jobOperation == ImageInfo.Solutions.JobOperation.Sync)
                            {
                                sw.WriteLine("pushd \"" + relFolderIS + "\"");
                                sw.WriteLine(@"call install.cmd");
                                sw.WriteLine("popd");
                            }
                        }
                    }
                }

                sw.WriteLine();
                sw.WriteLine(":done");
                sw.WriteLine("popd");
            }

            // A script with no install entries is removed. A failed delete is ignored and leaves
            // the file in place.
            if (nGood == 0)
            {
                try
                {
                    File.Delete(batPath);
                }
                catch { }
            }
        }

        private static string EscapeForBatch(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Carets are escaped first, so the carets added for &, |, < and > are not doubled
            // again; % is doubled. For example, "A&B 50%" becomes "A^&B 50%%". Null and empty text
            // come back unchanged.
            return text.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|")
                .Replace("<", "^<").Replace(">", "^>").Replace("%", "%%");
        }
    }
}
