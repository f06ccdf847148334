using ImageInfo;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// This class contains the logic and properties for the GetSolutionAnalyzeImageWindow dialog.
    /// </summary>
    public class GetSolutionAnalyzeImageViewModel : GetSolutionBaseViewModel
    {
        /// <summary>
        /// Static, so the extract choice is remembered across dialog instances for the rest of the
        /// process.
        /// </summary>
        private static bool _lastExtractFiles = false;

        #region Public Methods

        /// <summary>
        /// Initialize this VM.
        /// </summary>
        /// <param name="allowInstall">If true, install options are allowed.</param>
        /// <param name="biosAdminPasswordUsage">The current platform's BIOS Admin password usage.</param>
        public void Initialize(bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage, string downloadPath)
        {
            Initialize(allowInstall, biosAdminPasswordUsage);

            this.IsDownloadOnly = true;
            this.IsDownloadAndExtract = _lastExtractFiles;
            // A path passed in by the caller is used only when the download folder came from the
            // command line. Otherwise the default folder replaces it.
            if (!CfgSettings.Default.IsDownloadFolderFromCmdLine)
            {
                downloadPath = this.DownloadFolderDefault();
            }
            this.DownloadFolder = downloadPath;
        }

        protected override void OnOk()
        {
            // Stored only on OK, so cancelling keeps the choice made the last time.
            _lastExtractFiles = this.IsDownloadAndExtract;
            base.OnOk();
        }
        #endregion
    }
}
