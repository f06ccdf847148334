/*
 * Summary tab for the get-drivers workflow: SetDisplayData only logs when asked to show data, and
 * SaveResults writes an HTML report section describing the selected product.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// tab summary info for Getting drivers
    /// </summary>
    public partial class TabSummaryGetDrivers : TabSummary
    {
        public TabSummaryGetDrivers()
        {
            InitializeComponent();
        }
        
        public override void SetDisplayData(bool showData = true)
        {
            if (showData == true)
            {
                ImageInfo.Logger.Default.WriteLine("Setting up Summary Tab information");
                // The cast assumes the main window's current workflow is a WorkFlowCtrlGetDrivers;
                // any other type throws InvalidCastException.
                var wfc = (WorkFlowCtrlGetDrivers)((MainWindow)Application.Current.MainWindow).CurrentWorkFlow;

            }
        }

        public override void SaveResults(ImageInfo.ResultsHTML s, string targetConfig, string baseConfig)
        {
            var mainWindow = ((MainWindow)Application.Current.MainWindow);

            s.BeginHTML(HPIAResources.Strings.GET_DRIVERS);


            ViewModel.ViewModelLocator vml = new ViewModel.ViewModelLocator();
            ViewModel.GetDriversViewModel gdvm = vml.GetDriversViewModel;

            // The card and table are opened here and closed in reverse order below, so the product
            // rows from the view model land inside a table with two headers, product name and OS
            // version.
            s.StartCard(HPIAResources.Strings.LIST_HDR_PRODUCT);

            s.StartTable(new string[] { HPIAResources.Strings.HP_PRODUCT_NAME_LABEL, HPIAResources.Strings.OS_VERSION });

            // add content here
            s.WriteLine(gdvm.GetSelectedProductInfoHTML());

            s.EndTable();

            s.EndCard();

        } // SaveResults
    }
}
