/*
 * Dialog that collects a download folder and a download-only or download-and-extract choice for a
 * driver pack, then closes and exposes that choice through JobOperation and GoDownload. The
 * constructor binds the view model and seeds it with the driver count. GoGetSolutions is the
 * single exit that records results, reached from the Go button or called directly by ShowDialog
 * when the Silent setting is on.
 */
using System;
using System.Windows;

namespace ImagePal
{
    /// <summary>
    /// wrapper class for dialog
    /// </summary>
    public partial class GetDriverWnd : Window
    {
        public ImageInfo.Solutions.JobOperation JobOperation { get; private set; }
        /// <summary>
        /// Stays false until GoGetSolutions runs, so a caller can tell a confirmed dialog from one
        /// closed any other way.
        /// </summary>
        public bool GoDownload { get; private set; }
        public delegate void EnableDisableControlsDelegate(GetDriverWnd solWnd);
        public EnableDisableControlsDelegate EnableDisableControlsCallback { get; private set; }

        ViewModel.ViewModelLocator locator = new ViewModel.ViewModelLocator();

        public GetDriverWnd(int dpbDriverCount)
        {
            this.InitializeComponent();

            ViewModel.ViewModelLocator vml = new ViewModel.ViewModelLocator();
            this.DataContext = vml.GetDriverWndViewModel;
            
            vml.GetDriverWndViewModel.InitializeForDriverPack(dpbDriverCount);
           
            GoDownload = false;

            // cleanup on close
            this.Closed += GetSoftPaqWnd_Closed;
        }

        /// <summary>
        /// Clearing DataContext on close detaches the bound view model from the window.
        /// </summary>
        private void GetSoftPaqWnd_Closed(object sender, EventArgs e)
        {
            // remove context 
            this.DataContext = null;
        }

        ~GetDriverWnd() { }


        public Nullable<bool> ShowDialog()
        {
            // In silent mode the window is never displayed; results come from whatever the
            // controls hold after construction, and true is returned.
            if (ImagePal.Properties.Settings.Default.Silent)
            {
                GoGetSolutions(null, null);
                return true;
            }
            else
            {
                return base.ShowDialog();
            }
        }

        // Update GoDownload button to enable/disable depending on data selection
        private void EnableDisableControls()
        {
            // Re-evaluate download Go button
            btGo.IsEnabled = !String.IsNullOrWhiteSpace(tbDownloadFolder.Text);

            if (EnableDisableControlsCallback != null)
            {
                // additional control dispositions
                EnableDisableControlsCallback(this);
            }
        } // EnableDisableControls

        private void GoGetSolutions(object sender, RoutedEventArgs e)
        {
            if ((bool)(rbDownloadOnly.IsChecked))
            {
                JobOperation = ImageInfo.Solutions.JobOperation.DownloadOnly;
            }
            else
            {
                JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndExtract;
            }
            // Whitespace is trimmed, so "  D:\Drivers " is stored as "D:\Drivers". The silent path
            // reaches here without passing the Go-button check for a blank folder.
            locator.GetDriverWndViewModel.DownloadFolder = tbDownloadFolder.Text.Trim();
            GoDownload = true;
            this.Close();
        }

        // respond to text changed in the download folder, re-evaluate download button state
        private void DownloadFolderTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            EnableDisableControls();
        }
    }

}
