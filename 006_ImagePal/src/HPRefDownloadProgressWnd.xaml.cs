/*
 * Progress window for reference downloads with two constructors: a single key runs an
 * HPRefDownloadJob and an array of keys runs an HPRefMultiDownloadJob. Its properties forward that
 * job's XML builders to the caller. Closing during a run shows a cancelling message before the
 * base close handling.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Web;

namespace ImagePal
{
    public partial class HPRefDownloadProgressWnd : ImageInfo.ProgressWindow
    {
        public HPRefDownloadProgressWnd(String title, ImageInfo.TRKey imageRefKey, ImageInfo.WebRequestParam requestParam)
        {
            InitializeComponent();
            this.Title = $"{HPIAResources.Strings.APP_TITLE} - {title}";

            // A null key creates no job; the multi-key constructor relies on this when it chains
            // here and then assigns its own job.
            if (imageRefKey != null)
            {
                _BGJob = new HPRefDownloadJob(this, imageRefKey, requestParam);
                ((HPRefDownloadJob)_BGJob).SetConnectionInfo(ImagePal.Properties.Settings.Default);
            }
        }

        internal HPRefDownloadProgressWnd(String title, ImageInfo.TRKey[] imageRefKeys, ImageInfo.WebRequestParam requestParam, HPRefMultiDownloadJob.DownloadCompletedHandler downloadCompletedHandler = null) : this(title, (ImageInfo.TRKey)null, requestParam)
        {
            _BGJob = new HPRefMultiDownloadJob(this, imageRefKeys, requestParam, downloadCompletedHandler);
            ((HPRefMultiDownloadJob)_BGJob).SetConnectionInfo(ImagePal.Properties.Settings.Default);
        }

        /// <summary>
        /// Unlike the result properties, this reads _BGJob.IsBusy with no null check, so a window
        /// built with a null key and no job cannot be closed this way without an exception.
        /// </summary>
        protected override void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_BGJob.IsBusy)
            {
                this.Description.Text = HPIAResources.Strings.CANCELLING_OPERATION;
            }

            base.Window_Closing(sender, e);
        }

        /// <summary>
        /// Works for both jobs, since the multi-key job derives from HPRefDownloadJob; for a
        /// multi-key run it returns the builder left by the last key.
        /// </summary>
        public StringBuilder XMLOut
        {
            get
            {
                return ((HPRefDownloadJob)_BGJob).XMLOut;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the window was built with a single key, and the
        /// array is empty when a completion handler was given.
        /// </summary>
        public StringBuilder[] XMLOutList
        {
            get
            {
                return ((HPRefMultiDownloadJob)_BGJob).XMLOutList;
            }
        }

        public StringBuilder XMLOutCDS
        {
            get
            {
                return ((HPRefDownloadJob)_BGJob).XMLOutCDS;
            }
        }

        public StringBuilder[] XMLOutCDSList
        {
            get
            {
                return ((HPRefMultiDownloadJob)_BGJob).XMLOutCDSList;
            }
        }
    }
}
