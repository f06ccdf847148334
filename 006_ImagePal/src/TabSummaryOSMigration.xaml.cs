using System.Windows.Controls;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// The OS migration summary tab: the overall instructions and the step plan of
    /// SummaryMigrateOsViewModel.
    /// </summary>
    public partial class TabSummaryOSMigration : UserControl
    {
        public TabSummaryOSMigration()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().SummaryMigrateOs;
        }
    }
}
