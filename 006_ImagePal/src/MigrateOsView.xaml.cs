/*
 * Hosts the OS-migration workflow view. The constructor takes the view model from Locator before
 * InitializeComponent, hands the tab control to the base, hooks Loaded and opens the expander. On
 * load the view model fills its selection lists. Collapsing the expander swaps the selection grid
 * for a summary grid and builds two comma-joined summary strings from the view model; expanding
 * swaps the grids back.
 */
using ImageInfo;
using static ImageInfo.TROSMigration;
using ImagePal.ViewModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using HPIAResources;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for MigrateOsView.xaml
    /// </summary>
    public partial class MigrateOsView : BaseFeatureView
    {
        /// <summary>
        /// MigrateOsView constructor
        /// </summary>
        public MigrateOsView()
        {
            WorkflowViewModel = Locator.WfMigrateOsViewModel;
            InitializeComponent();

            BaseTcWrkflowTabs = TcWrkflowTabs; 
            Loaded += OSMigrationView_Loaded;
            // The view starts expanded, and Loaded hides the summary grid, so the selections are
            // what the user sees first.
            ExpanderMigrateOs.IsExpanded = true;
        }

        /// <summary>
        /// Run when the view is loaded; initializes all the ComboBox's
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OSMigrationView_Loaded(object sender, RoutedEventArgs e)
        {
            // Hidden on every load whatever the expander state; only a collapse shows it.
            gdSelctionsOSMigrationSummary.Visibility = Visibility.Hidden;
            // The pattern match skips all list setup when the view model is some other type.
            if (WorkflowViewModel is WfMigrateOsViewModel vm) //pattern matching
            {
                vm.SetOsPartitionSelections();
                vm.SetWinReleasesSelections();
                vm.SetWinpeOsSelections();
                vm.SetTpmSelections();
                vm.SetDeploymentToolSelections();
            }
        }

        /// <summary>
        /// Acts only when the sender is an Expander. The grid null checks let it run without effect
        /// if the named elements are not created yet, and the summary text is rebuilt on each
        /// collapse.
        /// </summary>
        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                if (gdSelctionsOSMigration != null)
                    gdSelctionsOSMigration.Visibility = Visibility.Hidden;
                if (gdSelctionsOSMigrationSummary != null)
                    gdSelctionsOSMigrationSummary.Visibility = Visibility.Visible;

                OnCollapsed();
            }
        }

        /// <summary>
        /// Mirrors the collapse handler but does not rebuild the summary strings.
        /// </summary>
        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                if (gdSelctionsOSMigration != null)
                    gdSelctionsOSMigration.Visibility = Visibility.Visible;
                if (gdSelctionsOSMigrationSummary != null)
                    gdSelctionsOSMigrationSummary.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Called when the Expander is collapsed; prepares variables for the collapsed Expander
        /// </summary>
        public void OnCollapsed()
        {
            // One list is reused for both summaries and cleared between them.
            List<string> insertList = new List<string>();

            // A direct cast, unlike the pattern match in Loaded, so another view model type throws
            // InvalidCastException here.
            WfMigrateOsViewModel vm = (WfMigrateOsViewModel) WorkflowViewModel;

            //Setup "Desired Configuration" string
            if (vm.OsPartitionSelectedItem != null)
            {
                OSPartitionInfo item = vm.OsPartitionSelectedItem;
                string description = item.Description;

                // When a Windows release is chosen, DescriptionWithRelease(ReleaseId) replaces the
                // plain partition description.
                if (vm.WinReleaseSelectedItem != null)
                    description = item.DescriptionWithRelease(vm.WinReleaseSelectedItem.ReleaseId);
                insertList.Add(description);
            }

            if (vm.WinpeOsSelectedItem != null)
            {
                insertList.Add(vm.WinpeOsSelectedItem.Description);
            }

            if (vm.TpmVersionSelectedItem != null)
            {
                insertList.Add(Strings.CHOOSE_TPM_VERSION + " " + vm.TpmVersionSelectedItem.Version);
            }                                 

            // Unselected items are skipped, so with a partition and TPM chosen but no WinPE OS the
            // result is two parts, for example "partition text, TPM label 2.0", with no empty
            // slot.
            vm.SummaryDesiredConfiguration = string.Join(", ", insertList.ToArray());
            insertList.Clear();

            //Setup "Current Configuration" string
            insertList.Add(vm.CurrentCfgOs);
            insertList.Add(vm.CurrentCfgPartition);
            insertList.Add(Strings.CHOOSE_TPM_VERSION + " " + vm.CurrentCfgTpmVersion);
            
            vm.SummaryCurrentConfiguration = string.Join(", ", insertList.ToArray());


        }       
    }

}
