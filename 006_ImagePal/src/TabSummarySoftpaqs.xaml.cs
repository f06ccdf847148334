/*
 * Summary tab for the SoftPaq download workflow; it toggles the summary grid on showData and
 * starts an HTML report with the downloaded-SoftPaqs title.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// tab summary info for downloading softpaqs
    /// </summary>
    public partial class TabSummarySoftpaqs : TabSummary
    {
        public TabSummarySoftpaqs()
        {
            InitializeComponent();
        }
        
        public override void SetDisplayData(bool showData = true)
        {
            if (showData == true)
            {
                ImageInfo.Logger.Default.WriteLine("Setting up Summary Tab information");
                var wfc = (WorkFlowCtrlDownloadSoftpaqs)((MainWindow)Application.Current.MainWindow).CurrentWorkFlow;
            }

            // The summary grid follows showData, while theContent is made visible in both cases,
            // so passing false hides only the grid.
            gridSummary.Visibility = showData ? Visibility.Visible : Visibility.Collapsed;
            theContent.Visibility = Visibility.Visible;

        }

        public override void SaveResults(ImageInfo.ResultsHTML s, string targetConfig, string baseConfig)
        {

            var mainWindow = ((MainWindow)Application.Current.MainWindow);
            // Only the report heading is written; no card or table follows.
            s.BeginHTML(HPIAResources.Strings.DOWNLOADED_SOFTPAQS);
        } // SaveResults
    }
}
