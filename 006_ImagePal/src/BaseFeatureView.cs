/*
 * Base control for workflow views that keeps the main window's Export-to-CSV command and its
 * enabled flag in step with whichever tab of the workflow TabControl is showing. Tabs whose
 * DataContext is a TRBaseViewModel lend their ExportToCsvCommand, and the supported-platforms tab
 * clears it. The static WfBaseViewModel.IsSupportedPlatformsTabSelected flag and the workflow view
 * model's LastSelectedTabIndex carry the remembered selection between the selection handler, the
 * close handler and the messenger callback. WorkflowViewModel and BaseTcWrkflowTabs are left for a
 * derived view to assign.
 */
using GalaSoft.MvvmLight.Messaging;
using ImagePal.ViewModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
   public class BaseFeatureView : UserControl {
        #region Properties
        /// <summary>
        /// Taken from the locator at construction and used as the target for every export command
        /// and flag written below.
        /// </summary>
        protected MainViewModel                 MainViewModel;
        protected readonly ViewModelLocator     Locator = new ViewModelLocator();
        protected WfBaseViewModel               WorkflowViewModel;
        protected TabControl                    BaseTcWrkflowTabs;
        #endregion

        #region Constructor
        protected BaseFeatureView() {
            MainViewModel = Locator.Main;
            // Both messages carry the MainViewModel and run the same refresh, so the export menu
            // is re-evaluated after a workflow switch and after an analysis finishes.
            Messenger.Default.Register<MainViewModel>( this, MainViewModel.ChangeWorkFlowToken, UpdateMainWindowMenuExportCsv);
            Messenger.Default.Register<MainViewModel>( this, MainViewModel.AnalysisEndToken, UpdateMainWindowMenuExportCsv);
        }
        #endregion

        #region Events
        /// <summary>
        /// Closing the supported-platforms tab returns the selection either to that tab or to the
        /// remembered workflow tab, as SetTabToLastSelected decides.
        /// </summary>
        public void OnCloseSupportedPlatformTab(object sender, RoutedEventArgs e) {
            SetTabToLastSelected();
        }

        private void SetTabToLastSelected() {
            // The platforms tab wins only while it is visible and flagged as selected; it has no
            // export, so the command is cleared rather than left pointing at the previous tab.
            if (Locator.SupportedPlatforms.UiVisibility == Visibility.Visible && WfBaseViewModel.IsSupportedPlatformsTabSelected) {
                Locator.SupportedPlatforms.IsSelected = true;
                MainViewModel.ExportToCsvCommand = null;
                MainViewModel.IsExportToCsvEnabled = false;
                return;
            }

            // Index -1 means no tab has been remembered yet, so the current selection is left
            // alone. Example: LastSelectedTabIndex 2 reselects the third tab and unflags the
            // platforms tab.
            if (WorkflowViewModel != null && WorkflowViewModel.LastSelectedTabIndex > -1) {
                BaseTcWrkflowTabs.SelectedIndex = WorkflowViewModel.LastSelectedTabIndex;
                Locator.SupportedPlatforms.IsSelected = false;
            }
        }

        /// <summary>
        /// Derived views must override both expander handlers; the base versions throw if they are
        /// wired without an override.
        /// </summary>
        public virtual void ExpanderCollapsed(object sender, RoutedEventArgs e) {
            throw new System.NotImplementedException("This function must be overridden!");
        }

        public virtual void ExpanderExpanded(object sender, RoutedEventArgs e) {
            throw new System.NotImplementedException("This function must be overridden!");
        }

        protected virtual void TcWrkflowTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectionChanged bubbles up from nested selectors such as list boxes and combo boxes
            // inside the tabs, so only events raised by a TabControl itself are handled.
            var tabControl = e.OriginalSource as TabControl;
            if (tabControl != null)
                if (e.AddedItems != null && e.AddedItems.Count == 1) {  // Tab switched
                    // Selected TabBase tab was clicked
                    var tabBase = e.AddedItems[0] as TabBase;
                    if (tabBase != null) {
                        // Selecting the platforms tab sets the shared flag and disables export; no
                        // index is recorded, so the previous workflow tab can still be restored.
                        if ( tabBase.DataContext is SupportedPlatformsViewModel) {
                            WfBaseViewModel.IsSupportedPlatformsTabSelected = true;
                            MainViewModel.ExportToCsvCommand   = null;
                            MainViewModel.IsExportToCsvEnabled = false;
                            return; // Supported platforms tab has no Export button
                        }

                        var radioBtnVm = tabBase.DataContext as TRBaseViewModel;
                        if (radioBtnVm != null) {
                            // Export is enabled only when the tab has a command that can execute
                            // at this moment; the flag is not re-evaluated later if CanExecute
                            // changes.
                            MainViewModel.IsExportToCsvEnabled = 
                                radioBtnVm.ExportToCsvCommand != null && radioBtnVm.ExportToCsvCommand.CanExecute(null);
                            MainViewModel.ExportToCsvCommand = radioBtnVm.ExportToCsvCommand;
                            // Recording is skipped before the TabControl has loaded, so selections
                            // made while it initialises do not overwrite the remembered index.
                            if (BaseTcWrkflowTabs != null && WorkflowViewModel != null && tabControl.IsLoaded) {
                                WorkflowViewModel.LastSelectedTabIndex = BaseTcWrkflowTabs.Items.IndexOf(tabBase);
                                WfBaseViewModel.IsSupportedPlatformsTabSelected = false;
                            }
                        }
                    }
                } else if (e.RemovedItems != null && e.RemovedItems.Count == 1) {
                    // Reselected TabBase tab was clicked (the same tab regardless if the user clicked an unselected tab first)
                    var tabBase = e.RemovedItems[0] as TabBase;
                    if (tabBase != null) {
                        // Leaving the platforms tab clears the flag and jumps back to the
                        // remembered workflow tab; leaving a TRBaseViewModel tab clears export
                        // until the next selection supplies a new command.
                        if (tabBase.DataContext is SupportedPlatformsViewModel ) {
                            WfBaseViewModel.IsSupportedPlatformsTabSelected = false;
                            SetTabToLastSelected();
                        } else {
                            if (tabBase.DataContext is TRBaseViewModel) {
                                MainViewModel.ExportToCsvCommand = null;
                                MainViewModel.IsExportToCsvEnabled = false;
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Messenger callback that acts only when the view model now current in the main view model
        /// is this view's workflow, and only for an index inside the tab list. Example: index 3
        /// with three items fails the bounds check and leaves the export state unchanged.
        /// </summary>
        private void UpdateMainWindowMenuExportCsv( MainViewModel obj) {
            // when we're on our workflow, restore the export button/command of the previously selected tab
            if (obj.CurrentViewModel == WorkflowViewModel) {
                if (WorkflowViewModel.LastSelectedTabIndex > -1 && WorkflowViewModel.LastSelectedTabIndex < BaseTcWrkflowTabs.Items.Count) {
                    object o = BaseTcWrkflowTabs.Items[WorkflowViewModel.LastSelectedTabIndex];
                    if (WfBaseViewModel.IsSupportedPlatformsTabSelected) { // Supported platforms tab has no Export button
                        MainViewModel.ExportToCsvCommand   = null;
                        MainViewModel.IsExportToCsvEnabled = false;
                        return;
                    }
                    var tabBase = o as TabBase;
                    if (tabBase != null)  {
                        var radioBtnVm = tabBase.DataContext as TRBaseViewModel;
                        if (radioBtnVm != null) {
                            MainViewModel.IsExportToCsvEnabled =
                                radioBtnVm.ExportToCsvCommand != null && radioBtnVm.ExportToCsvCommand.CanExecute(null);
                            MainViewModel.ExportToCsvCommand = radioBtnVm.ExportToCsvCommand;
                        }
                    }
                }
            }
        }

        #endregion

    }
}
