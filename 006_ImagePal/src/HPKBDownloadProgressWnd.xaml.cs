/*
 * Runs an HPKBDownloadJob in a progress window and passes its two memory streams through to the
 * caller. Its ShowDialog skips the window entirely when only the common KB is wanted and an
 * earlier job already downloaded it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Web.Security;
using System.IO;
using System.Security.Cryptography;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for HPKBDownloadProgressWnd.xaml
    /// </summary>
    public partial class HPKBDownloadProgressWnd : ImageInfo.ProgressWindow
    {
        /// <summary>
        /// Kept on the window so ShowDialog can decide without reaching into the job.
        /// </summary>
        public bool DownloadPlatformSpecificKB { get; private set; }

        public HPKBDownloadProgressWnd(String title, ImageInfo.TRKey imageRefKey, bool downloadPlatformSpecificKB = false)
        {
            InitializeComponent();
            this.Title = $"{HPIAResources.Strings.APP_TITLE} - {title}";
            DownloadPlatformSpecificKB = downloadPlatformSpecificKB;

            _BGJob = new HPKBDownloadJob(this, imageRefKey, downloadPlatformSpecificKB);
            ((HPKBDownloadJob)_BGJob).SetConnectionInfo(ImagePal.Properties.Settings.Default);
        }

        protected override void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_BGJob.IsBusy)
            {
                this.Description.Text = HPIAResources.Strings.CANCELLING_OPERATION;
            }

            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// The new keyword hides the base method rather than overriding it, so calls made through a
        /// ProgressWindow reference bypass this check and always show the dialog.
        /// </summary>
        public new void ShowDialog()
        {
            if ((DownloadPlatformSpecificKB) || (!HPKBDownloadJob.IsCommonKBDownloaded))
            {
                base.ShowDialog();
            }
        }

        /// <summary>
        /// Both stream properties cast _BGJob to HPKBDownloadJob, which the constructor always
        /// assigns.
        /// </summary>
        public MemoryStream CommonKB
        {
            get
            {
                return ((HPKBDownloadJob)_BGJob).CommonKB;
            }
        }

        public MemoryStream PlatformSpecificKB
        {
            get
            {
                return ((HPKBDownloadJob)_BGJob).PlatformSpecificKB;
            }
        }
    }
}
