/*
 * Shows and saves the summary for the driver-retrieval workflow. SetDisplayData logs and casts the
 * main window's current workflow only when showData is true. SaveResults starts an HTML report
 * titled with the get-drivers string and adds one product card. The card's rows come from the
 * workflow's view model.
 */
using HPIAResources;
using ImagePal.ViewModel;
using ImageInfo;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
	/// DriverPack Summary Screen
	/// </summary>
    public partial class TabSummaryDriverPack : TabSummary
    {
        public TabSummaryDriverPack()
        {
            InitializeComponent();
        }

        override public void SetDisplayData(bool showData = true)
        {
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Summary Tab information");
                // This cast throws InvalidCastException unless the main window's current workflow
                // is a WorkFlowCtrlGetDrivers.
                WorkFlowCtrlGetDrivers CtrlCreateDriverPack = (WorkFlowCtrlGetDrivers)((MainWindow)Application.Current.MainWindow).CurrentWorkFlow;
            }
        }

        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            s.BeginHTML(Strings.GET_DRIVERS);

            // Add Product Information:
            var viewModelLocator = new ViewModelLocator();
            // A new ViewModelLocator is built on each save, and the product rows are read from its
            // WfGetDriversViewModel.
            var viewModel = viewModelLocator.WfGetDriversViewModel;
            s.StartCard(Strings.LIST_HDR_PRODUCT);
            // The header has two columns, product name and OS version; the row HTML from the view
            // model is written as-is under it.
            s.StartTable(new string[] { Strings.HP_PRODUCT_NAME_LABEL, Strings.OS_VERSION });
            s.WriteLine(viewModel.GetSelectedProductInfoHTML());
            // The table closes before the card, so it stays nested inside the card.
            s.EndTable();
            s.EndCard();
        }
    }
}
