/*
 * Code-behind for the driver-recommendation tab. The constructor points the
 * RecommendationsGetDrivers view model's callbacks at this control's methods, registers two
 * messenger tokens, and binds the DataContext to WfGetDriversViewModel. The order and widths of
 * DGUpdateAllSoftpaqs columns are restored from the ManageUpdate settings on load, and saved on
 * unload and after each reorder. A multi-select combo box selects update items by release type and
 * compliance flags. Grid checkbox handlers push the resulting state back into that box, and a
 * guard flag stops the two paths from re-triggering each other. Both SetDisplayData overloads
 * offer a CSV export callback only while the control has a parent and the view model has data.
 */
using ImagePal.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Expander = System.Windows.Controls.Expander;
using Keyboard = System.Windows.Input.Keyboard;
using TreeView = System.Windows.Controls.TreeView;

namespace ImagePal
{
    /// <summary>
    /// Recommendations UserControl is used to display driver information and associated actions
    /// </summary>
    public partial class TabRecommendationGetDrivers : TabRecommendation
    {
        /// <summary>
        /// The `new` modifier hides the base event of the same name, so handlers attached through a
        /// TabRecommendation reference go to the base event and are not raised by
        /// HandleSoftpaqFilterChange.
        /// </summary>
        public new event RoutedEventHandler CompareFilterChangeEventHandler;

        /// <summary>
        /// Positions of the All and None entries in cbSelectComponents, as passed to CheckItem.
        /// </summary>
        private static readonly int ComboBoxSelectionAllIndex = 0;
        private static readonly int ComboBoxSelectionNoneIndex = 1;
        /// <summary>
        /// Re-entrancy guard: it is set while this control changes item selections or the combo box
        /// itself, so SelectComponentsSelectionChanged ignores the selection events that result.
        /// </summary>
        private bool InSelectComponentsSelectionChanged = false;

        public TabRecommendationGetDrivers()
        {
            InitializeComponent();

            // locate tabs
            ViewModel = TabRecommendation.ViewModelLocator.RecommendationsGetDrivers;
            ViewModel.TabRecommendation = this;
            ViewModel.SetDisplayDataFunc = SetDisplayData;
            // The same method group fills both delegates, and the compiler picks the bool or the
            // CompareFilter overload to match each delegate's signature.
            ViewModel.SetDisplayDataCompareFilterFunc = SetDisplayData;
            ViewModel.SelectFirstItemInCategoryFunc = SelectFirstItemInCategory;
            ViewModel.SelectRecommendationFunc = SelectRecommendation;
            ((RecommendationsGetDriversViewModel)ViewModel).DgUpdateAllSoftpaqs = DGUpdateAllSoftpaqs;
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<NotificationMessage>(this, "DriverPackRbDPUpdateFilterChanged", OnRbDPUpdateFilterChanged);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<NotificationMessage>(this, "GetDriverClearSelectComponentMultiSelect", OnClearSelectComponentsMultiSelect);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The DataContext is WfGetDriversViewModel, not the ViewModel set above, and the
            // handlers below cast DataContext to that type.
            DataContext = TabRecommendation.ViewModelLocator.WfGetDriversViewModel;
        }

        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so a mismatch means the
            // message arrived off the UI thread, and the reset is queued on the application
            // dispatcher.
            if (Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    cbSelectComponents.Reset(false);
                }));
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Rebuilds the stored column list in the grid's column collection order, one display index
        /// and width per column, so that OnLoaded can map entry i back to column i.
        /// </summary>
        private void SaveColumnSettings()
        {
            if ((DGUpdateAllSoftpaqs != null))
            {
                ManageUpdateSettings manageUpdateSettings = ImagePal.Properties.Settings.Default.ManageUpdate;
                if (manageUpdateSettings != null)
                {
                    manageUpdateSettings.ColumnSettings.Clear();
                    foreach (DataGridColumn column in DGUpdateAllSoftpaqs.Columns)
                    {
                        // A column not attached to a grid reports DisplayIndex -1, so saving stops
                        // there and the stored list stays a prefix of the columns.
                        if (column.DisplayIndex == -1)
                        {
                            break;
                        }
                        // Widths at or below the minimum are stored as the minimum: width 20 with
                        // MinWidth 40 saves 40.
                        double columnWidth = (column.Width.Value <= column.MinWidth) ? column.MinWidth : column.Width.Value;
                        manageUpdateSettings.ColumnSettings.Add(new DataGridColumnSettings(column.DisplayIndex, columnWidth));
                    }
                    ImagePal.Properties.Settings.Default.ManageUpdate = manageUpdateSettings;

                    try
                    {
                        // A failed save is logged and swallowed so that unloading or reordering
                        // carries on.
                        CfgSettings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        ImageInfo.Logger.Default.WriteLine("Exception trying to save settings {0}", ex.Message);
                    }

                }
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if ((DGUpdateAllSoftpaqs != null) && (DGUpdateAllSoftpaqs.Columns != null))
            {
                {
                    ManageUpdateSettings manageUpdateSettings = ImagePal.Properties.Settings.Default.ManageUpdate;
                    // Saved entries are applied only when their count equals the current column
                    // count, so a changed column set ignores the stored layout.
                    if (manageUpdateSettings != null && manageUpdateSettings.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                    {
                        for (int index = 0; index < manageUpdateSettings.ColumnSettings.Count; index++)
                        {
                            if (manageUpdateSettings.ColumnSettings.ElementAt(index).DisplayIndex == -1)
                            {
                                break;
                            }
                            DGUpdateAllSoftpaqs.Columns.ElementAt(index).DisplayIndex = manageUpdateSettings.ColumnSettings.ElementAt(index).DisplayIndex;
                            double width = manageUpdateSettings.ColumnSettings.ElementAt(index).Width;
                            // A width at or below MinWidth becomes Auto. Since saving clamps to
                            // MinWidth, a column saved at its minimum (say 40 with MinWidth 40)
                            // comes back auto-sized.
                            if (width <= DGUpdateAllSoftpaqs.Columns.ElementAt(index).MinWidth)
                            {
                                DGUpdateAllSoftpaqs.Columns.ElementAt(index).Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
                            }
                            else
                            {
                                DGUpdateAllSoftpaqs.Columns.ElementAt(index).Width = width;
                            }
                        }
                    }
                }
            }
            // After the layout is restored, the combo box text is refreshed and rbAll is synced
            // with the view model's update-list tag.
            cbSelectComponents.SetDisplayText();
            rbAll.IsChecked = TabRecommendation.ViewModelLocator.WfGetDriversViewModel.IsUpdateListTagAll();
        }

        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }
        private void HandleSoftpaqFilterChange(object sender, RoutedEventArgs e)
        {
            var searchText = searchBox.Text;
            var vm = (WfGetDriversViewModel)this.DataContext;
            // The search text runs the filter command only when CanExecute allows it, but the
            // change event below is raised either way.
            if (vm.SearchUpdateListFilterCommand.CanExecute(searchText))
            {
                vm.SearchUpdateListFilterCommand.Execute(searchText);
            }
            // notify main window to update title bar
            CompareFilterChangeEventHandler?.Invoke(this, e);
        }
        private void DGUpdateAllSoftpaqs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        /// <summary>
        /// Recomputes each update item's IsSelected from the combo box. Entries with empty Text
        /// split the box into groups; within a group an item matches if any selected entry fits it,
        /// and across groups every group that has selections must match. Example: group one has
        /// Critical and Recommended selected, group two has DPB compliant selected; an item of type
        /// Recommended with DPBCompliant "False" passes group one, then fails group two and ends
        /// unselected.
        /// </summary>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (InSelectComponentsSelectionChanged) { return; }
            InSelectComponentsSelectionChanged = true;
            ComboBoxMultiSelectControl selectComponentsSelectControl = (ComboBoxMultiSelectControl)sender;
            var vmlocator = new ImagePal.ViewModel.ViewModelLocator();
            // The source collection is copied into a list so the set of items is fixed before any
            // IsSelected changes.
            var updatesList = new List<ExtendedUpdateInfo>(((IEnumerable<ExtendedUpdateInfo>)vmlocator.WfGetDriversViewModel.UpdatesListCollectionView.SourceCollection));
            foreach (ExtendedUpdateInfo item in updatesList)
            {
                System.Boolean result = false;
                int count = 0;
                // Each item starts unselected; an item with no selected entries anywhere in the
                // box stays unselected.
                item.IsSelected = false;
                foreach (ComboBoxMultiSelectControl.Item selectBoxItem in selectComponentsSelectControl.ItemsSource)
                {
                    // A separator closes the current group. If that group had any selections, its
                    // result is applied, and a failed group ends the check for this item. Counters
                    // then reset for the next group.
                    if (string.IsNullOrEmpty(selectBoxItem.Text))
                    {
                        if (count > 0)
                        {
                            item.IsSelected = result;
                            if (!result)
                                break;
                        }
                        count = 0;
                        result = false;
                        continue;
                    }
                    if (selectBoxItem.IsSelected)
                    {
                        count++;
                        // A selected All entry selects the item outright and skips every remaining
                        // group.
                        if (selectBoxItem.Text == HPIAResources.Strings.SELECT_COMPONENTS_ALL)
                        {
                            item.IsSelected = true;
                            count = 0;
                            break;
                        }
                        // A selected None entry stops the scan with count 0, so the final step
                        // leaves the item unselected.
                        if (selectBoxItem.Text == HPIAResources.Strings.SELECT_COMPONENTS_NONE)
                        {
                            count = 0;
                            break;
                        }

                        // Matching is case-insensitive by substring, so a ReleaseType of
                        // "Recommended" matches "recommend".
                        if (selectBoxItem.Text == HPIAResources.Strings.CRITICAL)
                        {
                            if (item.ReleaseType.ToLower().Contains("critical"))
                            {
                                result = true;
                            }
                        }
                        else if (selectBoxItem.Text == HPIAResources.Strings.RECOMMENDED)
                        {
                            if (item.ReleaseType.ToLower().Contains("recommend"))
                            {
                                result = true;
                            }
                        }
                        else if (selectBoxItem.Text == HPIAResources.Strings.RELEASE_TYPE_ROUTINE)
                        {
                            if (item.ReleaseType.ToLower().Contains("routine"))
                            {
                                result = true;
                            }
                        }
                        else if (selectBoxItem.Text == HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT)
                        {
                            if (item.DPBCompliant.ToLower().Contains("true"))
                            {
                                result = true;
                            }
                        }
                        else if (selectBoxItem.Text == HPIAResources.Strings.SELECT_COMPONENTS_UNATTENDED)
                        {
                            if (item.SSMCompliant.ToLower().Contains("true"))
                            {
                                result = true;
                            }
                        }
                    }
                }
                // Applies the last group, which has no separator after it.
                if (count > 0)
                {
                    item.IsSelected = result;
                }
            }
            cbSelectComponents.SetDisplayText();
            // The view model is told once, after all items are updated, and then the guard is
            // cleared.
            vmlocator.WfGetDriversViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();
            InSelectComponentsSelectionChanged = false;
        }

        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            string trace = string.Format("{0}", e.Column.DisplayIndex);
            // Each reorder saves the whole layout at once, not only on unload.
            SaveColumnSettings();
        }

        /// <summary>
        /// Mirrors the view model's all-selected state into the combo box: true checks All, false
        /// checks None, and null (a mixed selection) resets it. The guard keeps the resulting
        /// events from reapplying the box to the items.
        /// </summary>
        private void SetMultiSelectDropDown(WfGetDriversViewModel vm)
        {
            InSelectComponentsSelectionChanged = true;
            if (vm.AreAllSoftpaqsSelected.HasValue)
            {
                cbSelectComponents.CheckItem(vm.AreAllSoftpaqsSelected.Value ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
            InSelectComponentsSelectionChanged = false;
        }

        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            var vm = (WfGetDriversViewModel)this.DataContext;
            if (vm.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                vm.UpdateListItemSelectionChangeCommand.Execute(null);
            }
            // The combo box is synced after the command runs, so it reflects the item state the
            // command left behind.
            SetMultiSelectDropDown(vm);
        }
        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            var vm = (WfGetDriversViewModel)this.DataContext;
            if (vm.OnSelectAllToggleCommand.CanExecute(((CheckBox)sender).IsChecked))
            {
                vm.OnSelectAllToggleCommand.Execute(((CheckBox)sender).IsChecked);
            }
            SetMultiSelectDropDown(vm);
        }

        private void OnRbDPUpdateFilterChanged(NotificationMessage obj)
        {
            var updateList = new List<ExtendedUpdateInfo>(((IEnumerable<ExtendedUpdateInfo>)((WfGetDriversViewModel)this.DataContext).UpdatesListCollectionView.SourceCollection));
            IEnumerable<ExtendedUpdateInfo> selectedItems = (updateList == null ? null : updateList.Where(i => i.IsSelected));
            if ((selectedItems != null) && (updateList != null))
            {
                // With every item selected, All is checked; with none, None is checked; a mix
                // resets the box with true. An empty list matches both tests, and the ternary then
                // checks All, since 0 equals 0.
                if ((selectedItems.Count() == updateList.Count) || selectedItems.Count() == 0)
                {
                    cbSelectComponents.CheckItem(selectedItems.Count() == updateList.Count ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
                    return;
                }
            }
            cbSelectComponents.Reset(true);
        }
        private void CSVExport()
        {
            var VmLocator = new ImagePal.ViewModel.ViewModelLocator();
            // The grid itself is passed, so the export is built from what DGUpdateAllSoftpaqs
            // shows.
            VmLocator.WfGetDriversViewModel.ExecuteOnSaveAsCSVCommand(DGUpdateAllSoftpaqs);
        }
        protected override void SetDisplayData(bool showData = true)
        {
            // The callback is cleared first, so a control without a parent, or a view model
            // without data, leaves no CSV export available.
            TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = null;
            // Export CSV
            if ((this.Parent != null) && (TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.HasData))
            {
                TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = CSVExport;
            }
        }
        protected override void SetDisplayData(ImageInfo.CompareFilter compareFilter)
        {
            // Setting null before the new value forces the bindings to re-evaluate, even when the
            // same CompareFilter object is passed again.
            WrapFilter.DataContext = null;
            WrapFilter.DataContext = compareFilter;

            TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = null;
            // Export CSV
            if ((this.Parent != null) && (TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.HasData))
            {
                TabRecommendation.ViewModelLocator.RecommendationsGetDrivers.ExportToCSVMethod = CSVExport;
            }

        }

    }
}
