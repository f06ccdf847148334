/*
 * Code-behind for the get-drivers workflow view. It binds to the get-drivers workflow view model.
 * When the expander closes or opens, it flips that view model's step area and collapsed message so
 * that only one of them is visible.
 */
using System.Windows;
using System.Windows.Controls;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetDriversView.xaml
    /// </summary>
    public partial class GetDriversView : BaseFeatureView
    {
        public GetDriversView()
        {
            WorkflowViewModel = Locator.WfGetDriversViewModel;
            InitializeComponent();

            BaseTcWrkflowTabs = TcWrkflowTabs;
        }

        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                // Visibility is set on the view model through a new ViewModelLocator, not on named
                // elements as the softpaq view does.
                ViewModelLocator locator = new ViewModelLocator();
                locator.WfGetDriversViewModel.CollapsedMessageVisibility = Visibility.Visible;
                locator.WfGetDriversViewModel.StepVisibility = Visibility.Collapsed;
            }
        }

        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                ViewModelLocator locator = new ViewModelLocator();
                locator.WfGetDriversViewModel.CollapsedMessageVisibility = Visibility.Collapsed;
                locator.WfGetDriversViewModel.StepVisibility = Visibility.Visible;
            }
        }
    }
}
