using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Controls;

namespace ImageInfo
{
    /// <summary>
    /// Work run on a background thread (a BackgroundWorker), with progress, cancellation and the
    /// error it ended with. A job shown in a ProgressWindow reports into the window's progress bar
    /// and text and closes it when done; without a window it just runs. The window and its
    /// controls are held untyped, so the job loads where WPF is missing.
    /// </summary>
    public abstract class BackgroundJob : IDisposable
    {
        public enum ErrorEnum
        {
            None = 0,
            NONE = None,
            ERROR_NO_ERROR = None,
            /// <summary>The file asked for is not on the server or in the offline folder.</summary>
            FileNotFound,
            FILE_NOT_FOUND = FileNotFound,
            NotFound1 = FileNotFound,
            SourceNotFound = FileNotFound,
            /// <summary>The server could not be reached or refused the request.</summary>
            ConnectionFailed,
            /// <summary>A download that must carry the maker's signature does not.</summary>
            SignatureCheckFailed,
            /// <summary>The downloaded data is not what was expected.</summary>
            EXCEPTION_BAD_CONFIGURATION,
            Exception
        }

        private readonly BackgroundWorker _worker;
        private AutoResetEvent _doneEvent;
        private object _window, _progressBar, _description;
        protected bool _Disposed;

        /// <summary>
        /// progWnd: the ProgressWindow that shows the job, or null for none. It is taken untyped
        /// (the callers give a ProgressWindow or null), as the job must load without WPF.
        /// </summary>
        protected BackgroundJob(object progWnd)
        {
            _window = progWnd;
            _worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _worker.DoWork += (s, e) => DoWork(s, e);
            _worker.ProgressChanged += (s, e) => ProgressChanged(s, e);
            _worker.RunWorkerCompleted += (s, e) => RunWorkerCompleted(s, e);
            LastError = string.Empty;
        }

        protected ProgressWindow _ProgressWindow
        {
            get { return (ProgressWindow)_window; }
            set { _window = value; }
        }

        protected ProgressBar _ProgressBar
        {
            get { return (ProgressBar)_progressBar; }
            set { _progressBar = value; }
        }

        protected TextBlock _TextBlockDescription
        {
            get { return (TextBlock)_description; }
            set { _description = value; }
        }

        public string LastError { get; set; }
        public ErrorEnum ErrorCode { get; set; }
        public bool IsBusy => _worker.IsBusy;
        public bool CancellationPending => _worker.CancellationPending;
        public bool Cancelled { get; private set; }
        protected DoWorkEventArgs WorkEventArgs { get; set; }

        /// <summary>
        /// Starts the work; doneEvent, if given, is set when it has ended.
        /// </summary>
        public void Start(AutoResetEvent doneEvent = null)
        {
            _doneEvent = doneEvent;
            Cancelled = false;
            _worker.RunWorkerAsync();
        }

        public void Cancel()
        {
            if (_worker.IsBusy) _worker.CancelAsync();
        }

        protected abstract void DoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Reports progress (0 to 100) and a text; outside a running worker the report is handled
        /// at once.
        /// </summary>
        protected void ReportProgress(int percent, object userState)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            if (_worker.IsBusy) _worker.ReportProgress(percent, userState);
            else ProgressChanged(this, new ProgressChangedEventArgs(percent, userState));
        }

        protected virtual void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (_window != null) ShowProgress(e.ProgressPercentage, e.UserState as string);
        }

        // The window's members stay in methods of their own, compiled only when there is a window.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowProgress(int percent, string text)
        {
            _ProgressWindow.Dispatcher.Invoke(new Action(() =>
            {
                if (_ProgressBar != null) _ProgressBar.Value = percent;
                if (_TextBlockDescription != null && text != null) _TextBlockDescription.Text = text;
            }));
        }

        protected virtual void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LastError = e.Error.Message;
                ErrorCode = ErrorEnum.Exception;
            }
            Cancelled = e.Cancelled;
            if (_window != null) CloseWindow();
            _doneEvent?.Set();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseWindow()
        {
            _ProgressWindow.Dispatcher.BeginInvoke(new Action(_ProgressWindow.JobCompleted));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing) _worker.Dispose();
                _Disposed = true;
            }
        }
    }
}
