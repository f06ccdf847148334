/*
 * Shows progress while a GetSupportedPlatformsJob fetches the supported platform list using the
 * application's connection settings, and exposes that job's result through Platforms. Closing
 * during the run shows a cancelling message before the base close handling.
 */
using System;
using System.Windows;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetSupportedPlatformsProgressWnd.xaml
    /// </summary>
    public partial class GetSupportedPlatformsProgressWnd : ImageInfo.ProgressWindow
    {
        public GetSupportedPlatformsProgressWnd(String title) : base()
        {
            InitializeComponent();
            this.Title = $"{HPIAResources.Strings.APP_TITLE} - {title}";

            _BGJob = new GetSupportedPlatformsJob(this);
            ((GetSupportedPlatformsJob)_BGJob).SetConnectionInfo(ImagePal.Properties.Settings.Default);
        }

        protected override void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_BGJob.IsBusy)
            {
                this.Description.Text = HPIAResources.Strings.CANCELLING_OPERATION;
            }

            base.Window_Closing(sender, e);
        }

        public ImageInfo.SupportedPlatforms.Platform[] Platforms {
            get
            {
                // No null check on _BGJob here: the constructor always creates the job, so the
                // cast only needs it to still be a GetSupportedPlatformsJob.
                return ((GetSupportedPlatformsJob)_BGJob).Platforms;
            }
        }
    }
}
