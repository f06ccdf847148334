/*
 * Progress window that runs a GetHttpFilesJob over the given URLs, using connection settings from
 * the application settings. Downloads exposes the job's result dictionary.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ImageInfo;
using HPIAResources;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetHttpFilesProgressWnd.xaml
    /// </summary>
    public partial class GetHttpFilesProgressWnd : ProgressWindow
    {
        public GetHttpFilesProgressWnd(string title, string[] urls)
        {
            InitializeComponent();
            Title = Strings.APP_TITLE + " - " + title;
            _BGJob = new GetHttpFilesJob(this, urls);
            ((GetHttpFilesJob)_BGJob).SetConnectionInfo(Properties.Settings.Default);
        }

        protected override void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing while the job is busy only changes the text to a cancelling message here;
            // the base Window_Closing handles the rest.
            if (_BGJob.IsBusy)
            {
                Description.Text = Strings.CANCELLING_OPERATION;
            }
            base.Window_Closing(sender, e);
        }

        public Dictionary<string, DownloadJobHttp.Info> Downloads
        {
            get
            {
                // Null only when no job was created.
                if (_BGJob != null)
                {
                    return ((GetHttpFilesJob)_BGJob).Items;
                }
                return null;
            }
        }
    }
}
