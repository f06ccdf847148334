/*
 * Drives the download-softpaqs dialog. It remembers the extract choice across dialog openings and
 * forwards preview text from the download and unpack settings view models.
 */
namespace ImagePal.ViewModel
{
    public class GetSolutionDownloadSoftpaqsViewModel : GetSolutionBaseViewModel
    {
        /// <summary>
        /// Static, so the choice survives between instances for the process lifetime; it starts as
        /// true and OnOk updates it.
        /// </summary>
        private static bool _lastExtractFiles = true;
        private readonly CfgSettingsDownloadViewModel _cfgSettingsDownloadViewModel;
        private readonly CfgSettingsUnpackViewModel _cfgSettingsUnpackViewModel;

        public GetSolutionDownloadSoftpaqsViewModel()
        {
            // A fresh locator supplies the settings view models whose PreviewText the two
            // properties below forward.
            var vmLocator = new ViewModelLocator();
            _cfgSettingsDownloadViewModel = vmLocator.CfgSettingsDownload;
            _cfgSettingsUnpackViewModel = vmLocator.CfgSettingsUnpack;

        }

        public void  Initialize(string downloadPath)
        {
            Initialize(false, ImageInfo.PasswordBIOSAdmin.Usage.None);

            IsDownloadOnly = true;
            IsDownloadAndExtract = _lastExtractFiles;
            DownloadFolder = downloadPath;
        }

        protected override void OnOk()
        {
            _lastExtractFiles = IsDownloadAndExtract;
            base.OnOk();
        }

        public string DownloadPreviewText
        { get { return _cfgSettingsDownloadViewModel.PreviewText; } }

        public string UnpackPreviewText
        { get { return _cfgSettingsUnpackViewModel.PreviewText; } }
    }
}
