/*
 * Code-behind for the softpaq download workflow view. It binds the view to the download-softpaqs
 * workflow view model, swaps between the full update selection grid and its summary as the
 * expander opens and closes, and passes a select-all checkbox to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for DownloadSoftpaqsView.xaml
    /// </summary>
    public partial class DownloadSoftpaqsView : BaseFeatureView
    {
        public DownloadSoftpaqsView()
        {
            WorkflowViewModel = Locator.WfDownloadSoftpaqsViewModel;
            InitializeComponent();
      
            // The tab control named in the XAML exists only after InitializeComponent, so the base
            // class gets its reference here.
            BaseTcWrkflowTabs = TcWrkflowTabs;
        }

        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                if (gdSelectionsUpdates != null)
                {
                    gdSelectionsUpdates.Visibility = Visibility.Collapsed;
                }
                if (gdSelectionsManageUpdateSummary != null)
                {
                    gdSelectionsManageUpdateSummary.Visibility = Visibility.Visible;
                }
            }
        }

        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                if (gdSelectionsUpdates != null)
                {
                    gdSelectionsUpdates.Visibility = Visibility.Visible;
                }
                if (gdSelectionsManageUpdateSummary != null)
                {
                    gdSelectionsManageUpdateSummary.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void tvProductList2CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsLoaded filters out Checked events raised before the checkbox is loaded. An
            // indeterminate (null) state counts as unchecked.
            if (sender is CheckBox c && c.IsLoaded && c.DataContext is WfDownloadSoftpaqsViewModel vm)
            {
                vm.SelectAllUserSavedProductList(c.IsChecked == true);
            }
        }
    }
}
