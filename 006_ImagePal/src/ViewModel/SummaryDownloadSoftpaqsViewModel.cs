using System.Windows;
using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Summary for package downloads. It has no summary content of its own.
    /// </summary>
    public class SummaryDownloadSoftpaqsViewModel : SummaryBaseViewModel
    { 
        #region Reports Save
        /// <summary>
        /// Used to save the results, implemented on each viewmodel
        /// </summary>
        /// <param name="s"></param>
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            // The report holds only its opening, titled with the download label. No cards are
            // written.
            s.BeginHTML(Strings.DOWNLOAD_SOFTPAQS);            
        }
        #endregion

        #region setDisplayData 

        /// <summary>
        /// Show or hide data
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            base.UiVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            // Content is always collapsed; only the tab follows showData.
            base.ContentVisibility = Visibility.Collapsed;
        }

        #endregion
    }
}
