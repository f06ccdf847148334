using System;
using System.ComponentModel;
using System.Windows;

namespace ImageInfo
{
    /// <summary>
    /// The base of the app's progress dialogs: it starts its BackgroundJob (_BGJob) once shown,
    /// shows the job's progress, closes when the job ends, and cancels the job when closed
    /// before that.
    /// </summary>
    public class ProgressWindow : Window, IDisposable
    {
        protected BackgroundJob _BGJob;
        private bool _jobDone;

        /// <summary>True when the job was cancelled (the window closed before it ended).</summary>
        public bool Cancelled { get; private set; }
        public string LastError => _BGJob?.LastError ?? string.Empty;
        public BackgroundJob.ErrorEnum ErrorCode => _BGJob?.ErrorCode ?? BackgroundJob.ErrorEnum.None;

        protected virtual void Window_ContentRendered(object sender, EventArgs e)
        {
            if (_BGJob != null && !_BGJob.IsBusy && !_jobDone)
            {
                _BGJob.Start();
            }
            else if (_BGJob == null)
            {
                JobCompleted();
            }
        }

        /// <summary>
        /// Closing while the job runs asks it to cancel; the window closes when it has stopped.
        /// </summary>
        protected virtual void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_BGJob != null && _BGJob.IsBusy)
            {
                Cancelled = true;
                _BGJob.Cancel();
                e.Cancel = true;
            }
        }

        internal void JobCompleted()
        {
            _jobDone = true;
            Cancelled |= _BGJob != null && _BGJob.Cancelled;
            Close();
        }

        public void Dispose()
        {
            _BGJob?.Dispose();
        }
    }
}
