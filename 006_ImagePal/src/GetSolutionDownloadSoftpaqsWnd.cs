/*
 * Shows the download-softpaqs script window: it builds its XAML, takes the shared view model from
 * Locator, binds it as DataContext and then initializes it with the download path.
 */
using ImagePal.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    ///     GetSolutionDownloadSoftpaqsWnd.xaml : Download Softpaqs tip script
    /// </summary>
    internal partial class GetSolutionDownloadSoftpaqsWnd : GetSolutionBaseWnd
    {
        public GetSolutionDownloadSoftpaqsViewModel ViewModel { get; }

        /// <summary>
        ///     Download Softpaqs constructor
        /// </summary>
        public GetSolutionDownloadSoftpaqsWnd(string downloadPath)
        {
            InitializeComponent();
            // The view model is supplied by Locator rather than created by the window.
            DataContext = ViewModel = Locator.GetSolutionDownloadSoftpaqs;
            ViewModel.Initialize(downloadPath);
        }
    }
}
