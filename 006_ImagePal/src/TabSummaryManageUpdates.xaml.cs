/*
 * Shows and saves the summary for the softpaq-download workflow. SetDisplayData logs and casts the
 * current workflow when showData is true. It then shows or collapses the summary grid to match
 * showData. SaveResults only begins an HTML report titled with the downloaded-softpaqs string.
 */
using HPIAResources;
using ImageInfo;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabSummaryManageUpdates.xaml
    /// </summary>
    public partial class TabSummaryManageUpdates : TabSummary
    {
        public TabSummaryManageUpdates()
        {
            InitializeComponent();
        }

        override public void SetDisplayData(bool showData = true)
        {
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Summary Tab information");
                // This cast throws InvalidCastException unless the current workflow is a
                // WorkFlowCtrlDownloadSoftpaqs.
                WorkFlowCtrlDownloadSoftpaqs workFlowCtrl = (WorkFlowCtrlDownloadSoftpaqs)((MainWindow)Application.Current.MainWindow).CurrentWorkFlow;

            }
            // With showData false the grid is collapsed, not hidden, so it takes no layout space.
            gridSummary.Visibility = showData ? Visibility.Visible : Visibility.Collapsed;
            // theContent is made visible in both cases; only gridSummary depends on showData.
            theContent.Visibility = Visibility.Visible;
        }

        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            // No card or table follows, so the report holds only what BeginHTML writes.
            s.BeginHTML(Strings.DOWNLOADED_SOFTPAQS);
        }

       
    }
}
