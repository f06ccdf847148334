/*
 * Hosts a GetSolutionJob in a progress window. The constructor builds the job from the caller's
 * recommendations, download folder, password, job operation and request settings, then loads the
 * application's connection settings into it. The two list properties read the job's download
 * results back. Closing while the job is busy first shows a cancelling message, and the close
 * itself is left to ProgressWindow's handler.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;

using ImagePal.Properties;
using ImageInfo;
using HPIAResources;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetSolutionProgressWnd.xaml
    /// </summary>
    internal partial class GetSolutionProgressWnd : ImageInfo.ProgressWindow
    {
        public GetSolutionProgressWnd(string title, Recommendations recommendations, string downloadFolder, PasswordBIOSAdmin biosAdminPassword, ImageInfo.Solutions.JobOperation jobOperation, WebRequestParam requestParam, bool cvaHTMLOnly = false)
        {
            InitializeComponent();
            this.Title = $"{Strings.APP_TITLE} - {title}";

            // The cast relies on _BGJob holding the GetSolutionJob created on the line above.
            _BGJob = new GetSolutionJob(this, recommendations, downloadFolder, biosAdminPassword, jobOperation, requestParam, cvaHTMLOnly);
            ((GetSolutionJob)_BGJob).SetConnectionInfo(ImagePal.Properties.Settings.Default);
        }

        protected override void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // IsBusy is checked so the cancelling message appears only when there is work to stop.
            if (_BGJob.IsBusy)
            {
                this.Description.Text = HPIAResources.Strings.CANCELLING_OPERATION;
            }

            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// Yields null when _BGJob is null, so callers must check before enumerating;
        /// FailedToDownload follows the same rule.
        /// </summary>
        public List<SolutionSoftpaq> SuccessfullyDownloaded
        {
            get
            {
                if (_BGJob != null)
                {
                    return ((GetSolutionJob)_BGJob).SuccessfullyDownloaded;
                }
                else
                {
                    return null;
                }
            }
        }

        public List<SolutionSoftpaq> FailedToDownload
        {
            get
            {
                if (_BGJob != null)
                {
                    return ((GetSolutionJob)_BGJob).FailedToDownload;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
