using System.Windows;

namespace ImagePal
{
    /// <summary>
    /// The analyze image workflow: the target and reference choice, and the result tabs of
    /// WorkFlowCtrlAnalyzeImage.
    /// </summary>
    public partial class AnalyzeImageView : BaseFeatureView
    {
        public AnalyzeImageView()
        {
            WorkflowViewModel = Locator.WfAnalyzeImageViewModel;
            InitializeComponent();

            BaseTcWrkflowTabs = TcWrkflowTabs;
        }

        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            WorkflowViewModel.WorkflowControl?.OnCollapsed();
        }

        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            WorkflowViewModel.WorkflowControl?.OnExpanded();
        }
    }
}
