/*
 * Drives the tab that lists downloadable updates and the multi-select drop-down that filters them.
 * The constructor hands delegates back to the view model and subscribes to two messenger tokens.
 * Load restores the saved column layout and, on the first load in the process, preselects
 * drop-down items from command-line parameters before filtering. SelectComponentsSelectionChanged
 * recomputes IsSelected on every update from the checked drop-down items, while
 * SetMultiSelectDropDown and OnRbUpdateFilterChanged push the grid's selection state back into the
 * drop-down. TRServiceEx replaces the TRService singleton so this computer's configuration is
 * captured through a modal progress window.
 */
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using static ImageInfo.RecommendationsAnalysis;
using static ImageInfo.Solution;
using ImagePal.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static ImagePal.AppParam;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabRecommendationSoftpaqs.xaml
    /// </summary>
    public partial class TabRecommendationSofpaqs : TabRecommendation
    {
        /// <summary>
        /// Positions of the All and None entries among the drop-down items, used with CheckItem to
        /// mirror an all-or-nothing selection.
        /// </summary>
        private static int ComboBoxSelectionAllIndex = 0;
        private static int ComboBoxSelectionNoneIndex = 1;
        private bool InSelectComponentsSelectionChanged = false;     // True while SelectComponentsSelectionChanged is executing
        /// <summary>
        /// The view model calls back into this tab through these delegates, so they are assigned
        /// before anything else uses the view model; both display delegates point at the same
        /// SetDisplayData.
        /// </summary>
        public TabRecommendationSofpaqs()
        {
            InitializeComponent();
            ViewModel = ViewModelLocator.RecommendationsDownloadSoftpaqs;
            ViewModel.TabRecommendation = this;
            ViewModel.SetDisplayDataFunc = SetDisplayData;
            ViewModel.SetDisplayDataCompareFilterFunc = SetDisplayData;
            ViewModel.SelectFirstItemInCategoryFunc = SelectFirstItemInCategory;
            ViewModel.SelectRecommendationFunc = SelectRecommendation;
            ((RecommendationsDownloadSoftpaqsViewModel)ViewModel).DgUpdateAllSoftpaqs = DGUpdateAllSoftpaqs;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // Other view models reach this tab only through these two tokens; the clear handler
            // checks the calling thread itself, since a message can arrive off the UI thread.
            Messenger.Default.Register<NotificationMessage>(this, "SdmRbUpdateFilterChanged", OnRbUpdateFilterChanged);
            Messenger.Default.Register<NotificationMessage>(this, "SdmClearSelectionComponentMultiSelect", OnClearSelectComponentsMultiSelect);
        }

        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            // Clear the component multiselect drop box selections when commanded to
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                // Off the UI thread the reset is queued asynchronously, so it has not yet happened
                // when this handler returns.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    cbSelectComponents.Reset(false);
                    return;
                }), new object[0]);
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
        /// Persists each column's display position and width, in collection order, into the
        /// ManageUpdate settings and writes them out; a failed write is only logged.
        /// </summary>
        private void SaveColumnSettings()
        {
            // Save the column widths when unloading
            if (DGUpdateAllSoftpaqs != null)
            {
                ManageUpdateSettings muSettings = Properties.Settings.Default.ManageUpdate;

                muSettings.ColumnSettings.Clear();
                foreach (var c in DGUpdateAllSoftpaqs.Columns)
                {
                    // Collection order, not display order, decides where the walk stops, so
                    // columns after the first hidden one are not recorded.
                    if (c.DisplayIndex == -1) // Index is -1 in the xaml, so is not visible; break out of for loop
                        break;
                    // Widths are raised to MinWidth, e.g. a 20-pixel column with MinWidth 40 is
                    // stored as 40.
                    double w = (c.Width.Value > c.MinWidth) ? c.Width.Value : c.MinWidth;
                    muSettings.ColumnSettings.Add(new DataGridColumnSettings(c.DisplayIndex, w));
                }
                Properties.Settings.Default.ManageUpdate = muSettings;
                try
                {
                    // This runs from both unload and column reorder, so a failing write must not
                    // escape into the UI event.
                    CfgSettings.Default.Save();
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exception trying to save settings {0}", ex.Message);
                }
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Load Column settings
            if (DGUpdateAllSoftpaqs != null && DGUpdateAllSoftpaqs.Columns != null)
            {
                ManageUpdateSettings muSettings = Properties.Settings.Default.ManageUpdate;

                // Saved entries are applied by position only when their count equals the current
                // column count; any other count leaves the xaml layout untouched.
                if (muSettings != null && muSettings.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                {
                    for (int i = 0; i < muSettings.ColumnSettings.Count; i++)
                    {
                        if (muSettings.ColumnSettings.ElementAt(i).DisplayIndex == -1) // Index is -1 in the xaml, so is not visible; break out of for loop
                            break;
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).DisplayIndex = muSettings.ColumnSettings.ElementAt(i).DisplayIndex;
                        double w = muSettings.ColumnSettings.ElementAt(i).Width;
                        // A stored width equal to MinWidth falls back to Auto: with MinWidth 40, a
                        // stored 40 gives Auto and a stored 120 gives 120.
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).Width = (w > DGUpdateAllSoftpaqs.Columns.ElementAt(i).MinWidth) ? w : new DataGridLength(1.0, DataGridLengthUnitType.Auto);
                    }
                }
            }

            // isFirstLoad is static, so preselection and the first filter pass run once per
            // process even if the tab is created again; later loads only refresh the drop-down
            // text and the radio button.
            if (isFirstLoad)
            {
                PreSelectCheckboxesBasedOnCommandLine();
                // The drop-down is passed as sender because the filter casts sender to
                // ComboBoxMultiSelectControl.
                SelectComponentsSelectionChanged(cbSelectComponents, null);
                ViewModel.SetDisplayDataFunc?.Invoke(true);
                isFirstLoad = false;
            }

            cbSelectComponents.SetDisplayText();
            rbAll.IsChecked = ViewModelLocator.WfDownloadSoftpaqsViewModel.IsUpdateListTagAll();
        }

        private static bool isFirstLoad = true;

        /// <summary>
        /// Maps command-line selections onto drop-down items. All is checked only for a silent run
        /// with no install types, no selections and a mode other than SelectUpdate, and the method
        /// then returns at once, so no later item is examined.
        /// </summary>
        public void PreSelectCheckboxesBasedOnCommandLine() 
        {
            foreach (var i in cbSelectComponents.ItemsSource)
            {
                if (i.Text == Strings.SELECT_COMPONENTS_ALL)
                {
                    // Any of these conditions means a narrower set was asked for, so All is
                    // skipped and the remaining items are matched one by one.
                    if (( AppParam.InstallTypes != null && AppParam.InstallTypes.Count() != 0 ) || 
                        ( AppParam.Selections != null && AppParam.Selections.Count() !=0 ) || 
                        ( AppParam.SoftpaqDownloadMode == DownloadSoftpaqMode.SelectUpdate || !ImagePal.Properties.Settings.Default.Silent))
                    {
                        continue;
                    }
                    i.IsSelected = true;
                    return;
                }
                else if (i.Text == Strings.SOFTPAQ_SUPERSEDE) 
                {
                    // Supersede is checked for SelectUpdate mode whatever Selections holds.
                    if (AppParam.SoftpaqDownloadMode == DownloadSoftpaqMode.SelectUpdate)
                    {
                        i.IsSelected = true;
                    }
                }
                else if (i.Text == Strings.CRITICAL)
                {
                    if (Selections.Contains(SelectComponentsOption.Critical))
                    {
                        i.IsSelected = true;
                    }
                }
                else if (i.Text == Strings.RECOMMENDED)
                {
                    if (Selections.Contains(SelectComponentsOption.Recommended))
                    {
                        i.IsSelected = true;
                    }
                }
                else if (i.Text == Strings.RELEASE_TYPE_ROUTINE)
                {
                    if (Selections.Contains(SelectComponentsOption.Routine))
                    {
                        i.IsSelected = true;
                    }
                }
                else if (i.Text == Strings.SELECT_COMPONENTS_UNATTENDED)
                {
                    if (InstallTypes.Contains(InstallType.AutoInstallable))
                    {
                        i.IsSelected = true;
                    }
                }
                else if (i.Text == Strings.LIST_HDR_DPB_COMPLIANT)
                {
                    if (InstallTypes.Contains(InstallType.InfInstallable))
                    {
                        i.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Enables CSV export only while the tab has a parent, the view model has data and at least
        /// one update exists; otherwise the export method stays null. With showData the current
        /// drop-down filter is applied again.
        /// </summary>
        protected override void SetDisplayData(bool showData = true)
        {
            // Create list of filtered data to display
            ViewModelLocator.RecommendationsDownloadSoftpaqs.ExportToCSVMethod = null;
            if (Parent != null && ViewModelLocator.RecommendationsDownloadSoftpaqs.HasData && ViewModelLocator.WfDownloadSoftpaqsViewModel.UpdatesList != null && ViewModelLocator.WfDownloadSoftpaqsViewModel.UpdatesList.Count > 0)
            {
                ViewModelLocator.RecommendationsDownloadSoftpaqs.ExportToCSVMethod = CSVExport;
            }
            if (showData)
                SelectComponentsSelectionChanged(cbSelectComponents, null);
        }

        private void HandleFilterChange(object sender, RoutedEventArgs e)
        {
            string filter = searchBox.Text.ToString();
            WfDownloadSoftpaqsViewModel vm = (WfDownloadSoftpaqsViewModel)DataContext;
            // When the command refuses the text, the search filter is left as it was.
            if (vm.SearchUpdateFilterCommand.CanExecute(filter))
            {
                vm.SearchUpdateFilterCommand.Execute(filter);
            }
        }

        private void CSVExport()
        {
            ViewModelLocator vm = new ViewModelLocator();
            vm.WfDownloadSoftpaqsViewModel.ExecuteOnSaveAsCSVCommand(DGUpdateAllSoftpaqs);
        }

        private void DGUpdateAllSoftpaqs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }

        public void OnGetCVAs(object sender, RoutedEventArgs e)
        {
            if (ViewModel is RecommendationsDownloadSoftpaqsViewModel rr)
            {
                rr.OnGetCVAs();
            }
        }

        /// <summary>
        /// Recomputes IsSelected for every update. Drop-down items form groups separated by items
        /// with empty text: within a group an update passes if it matches any checked item, it must
        /// pass every group that has a checked item, and groups with nothing checked are ignored.
        /// Example: Critical and Recommended checked in one group and Unattended checked in a later
        /// group; an update with release type "Critical" and SSMCompliant "False" passes the first
        /// group, fails the second, and ends unselected.
        /// </summary>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // A nested call while the flag is set returns at once; SetMultiSelectDropDown sets the
            // same flag while it changes drop-down checks.
            if (InSelectComponentsSelectionChanged) return;
            InSelectComponentsSelectionChanged = true;
            ComboBoxMultiSelectControl cb = (ComboBoxMultiSelectControl)sender;     // Get the sender object
            ViewModelLocator vmLocator = new ViewModelLocator();
            WfDownloadSoftpaqsViewModel vm = vmLocator.WfDownloadSoftpaqsViewModel;

            // Working from SourceCollection means updates hidden by the view's current search
            // filter are reselected as well.
            List<ExtendedUpdateInfo> list = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)vm.UpdatesListCollectionView.SourceCollection);

            foreach (ExtendedUpdateInfo l in list)
            {
                bool isSelected = false;
                int selectedCount = 0;
                // Reset first so an update that matches nothing, or meets None, ends unselected.
                l.IsSelected = false;
                // Run through each item in the list
                foreach (var i in cb.ItemsSource)
                {
                    // A separator closes a group: if anything in it was checked the result is
                    // applied, and a miss ends the scan for this update since no later group can
                    // select it again.
                    if (string.IsNullOrEmpty(i.Text)) // End of selections for one category
                    {
                        if (selectedCount > 0)
                        {
                            l.IsSelected = isSelected;
                            if (!isSelected) break;
                        }
                        selectedCount = 0;
                        isSelected = false;
                    }
                    else
                    if (i.IsSelected)
                    {
                        selectedCount++;
                        // Specific selection types

                        if (i.Text == Strings.SELECT_COMPONENTS_ALL)
                        {
                            // All selects the update whatever else is checked; zeroing the count
                            // keeps the step after the loop from overwriting that.
                            l.IsSelected = true;
                            selectedCount = 0;
                            break;
                        }
                        else
                        if (i.Text == Strings.SELECT_COMPONENTS_NONE)
                        {
                            // None leaves the update at the false set above; the zero count again
                            // skips the step after the loop.
                            selectedCount = 0;
                            break;
                        }
                        else
                        if (i.Text == Strings.SOFTPAQ_SUPERSEDE)
                        {
                            // Downloaded updates never match Supersede; for the others the view
                            // model decides.
                            if (!l.IsDownloaded)
                                isSelected = vm.IsSupersede(l);
                        }
                        else
                        if (i.Text == Strings.CRITICAL)
                        {
                            // Release types are matched by a case-insensitive substring test, so
                            // "recommend" also matches "Recommended".
                            if (l.ReleaseType.ToLower().Contains("critical"))
                            {
                                isSelected = true;
                            }
                        }
                        else
                        if (i.Text == Strings.RECOMMENDED)
                        {
                            if (l.ReleaseType.ToLower().Contains("recommend"))
                            {
                                isSelected = true;
                            }
                        }
                        else
                        if (i.Text == Strings.RELEASE_TYPE_ROUTINE)
                        {
                            if (l.ReleaseType.ToLower().Contains("routine"))
                            {
                                isSelected = true;
                            }
                        }
                        else
                        if (i.Text == Strings.LIST_HDR_DPB_COMPLIANT)
                        {
                            // DPB and unattended flags are strings, tested the same way against
                            // "true".
                            if (l.DPBCompliant.ToLower().Contains("true"))
                            {
                                isSelected = true;
                            }
                        }
                        else
                        if (i.Text == Strings.SELECT_COMPONENTS_UNATTENDED)
                        {
                            if (l.SSMCompliant.ToLower().Contains("true"))
                            {
                                isSelected = true;
                            }
                        }
                        else
                        if (i.Text == Strings.SELECT_COMPONENTS_UWP && (l.ContentTypes & ContentType.Uwp) == ContentType.Uwp)
                        {
                            // UWP is a flag test on ContentTypes, so an update carrying several
                            // content types still matches.
                            isSelected = true;
                        }


                    }
                }
                // Applies the last group, which has no trailing separator.
                if (selectedCount > 0)
                {
                    l.IsSelected = isSelected;
                }
            }

            cbSelectComponents.SetDisplayText();
            // The view model is told once, after all updates have been reselected, rather than
            // once per update.
            vmLocator.WfDownloadSoftpaqsViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();

                InSelectComponentsSelectionChanged = false;
        }

        // Save the column settings when the column order is changed by dragging a header
        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            // Save the width user setting
            SaveColumnSettings();
        }

        /// <summary>
        /// Mirrors the grid's selection into the drop-down: true checks All, false checks None,
        /// null clears every check. The flag makes any SelectComponentsSelectionChanged call during
        /// these changes return at once, so the grid selection just made is not recomputed from the
        /// drop-down.
        /// </summary>
        private void SetMultiSelectDropDown(WfDownloadSoftpaqsViewModel vm)
        {
            InSelectComponentsSelectionChanged = true;
            if (vm.AreAllSoftpaqsSelected != null)
            {
                cbSelectComponents.CheckItem((bool)vm.AreAllSoftpaqsSelected ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.Reset(false);
            }
            InSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// The command runs before the drop-down is synced, so the sync reads
        /// AreAllSoftpaqsSelected after the command has acted.
        /// </summary>
        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            WfDownloadSoftpaqsViewModel vm = (WfDownloadSoftpaqsViewModel)DataContext;
            if (vm.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                vm.UpdateListItemSelectionChangeCommand.Execute(null);
            }
            SetMultiSelectDropDown(vm);
        }

        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            WfDownloadSoftpaqsViewModel vm = (WfDownloadSoftpaqsViewModel)DataContext;
            // The header check box's IsChecked value is passed as the parameter to both CanExecute
            // and Execute.
            if (vm.OnSelectAllToggleCommand.CanExecute(((CheckBox)sender).IsChecked))
            {
                vm.OnSelectAllToggleCommand.Execute(((CheckBox)sender).IsChecked);
            }
            SetMultiSelectDropDown(vm);
        }

        /// <summary>
        /// Syncs the drop-down after the update filter radio button changes, from the selection
        /// across the whole source collection.
        /// </summary>
        private void OnRbUpdateFilterChanged(NotificationMessage obj)
        {
            List<ExtendedUpdateInfo> list = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)((WfDownloadSoftpaqsViewModel)DataContext).UpdatesListCollectionView.SourceCollection);

            IEnumerable<ExtendedUpdateInfo> selected = list == null ? null : list.Where(i => i.IsSelected == true);

            if (selected != null && list != null)
            {
                // With 5 updates, 5 selected checks All, 0 selected checks None and 2 selected
                // falls through to the reset; an empty list checks All, because 0 equals the count
                // and that test comes first.
                if (selected.Count() == list.Count || selected.Count() == 0)
                {
                    cbSelectComponents.CheckItem(selected.Count() == list.Count ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
                    return;
                }
            }
            // Otherwise, no selection, clear all checkboxes
            cbSelectComponents.Reset(true);
        }
    }


    /// <summary>
    /// Subclass whose overrides take over from TRService once Init installs it as Default.
    /// </summary>
    public class TRServiceEx : TRService
    {
        /// <summary>
        /// Code that reads TRService.Default before this runs still gets the previous instance.
        /// </summary>
        public static void Init()
        {
            // Override the TRService singleton object to read platform list and configs from our processes, not the default service's
            Default = new TRServiceEx();
        }

        public static System.Windows.Window MainWnd
        {
            get;
            private set;
        }

        public static void Set(System.Windows.Window mainWnd)
        {
            // Only the first window passed is kept; once set, later calls change nothing.
            if (MainWnd == null)
                MainWnd = mainWnd;
        }

        // Methods to override the default methods in TRService

        // Methods to capture the 'This Computers' BIOS and driver information
        public override StreamReader GetThisComputerConfig()
        {
            // Captures this computer's configuration as XML through a modal progress window and
            // returns it as a UTF-16 reader; it returns null when the user cancels or the capture
            // fails, after showing a popup for failures.
            Logger.Default.WriteLine("Capturing of 'This Computer' configuration started");

            // We need GUI progress indicator for this, since it takes a long time
            String caption = Strings.CAPTURING_IMAGE_CONFIG;
            StringBuilder sbOut = null;

            int langId = UILanguages.GetCurrentLangId();

            using (new WaitCursor())
            {
                try
                {
                    // ShowDialog blocks until the capture window closes, and setting Owner ties
                    // that window to the main window.
                    using (ImageCaptureProgressWnd pw = new ImageCaptureProgressWnd(caption, langId, Properties.Settings.Default.SkipBIOSSettings, null))
                    {
                        pw.Owner = MainWnd;
                        pw.ShowDialog();
                        if (!pw.Cancelled)
                        {
                            sbOut = pw.XMLOut;
                        }
                        else
                        {
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration cancelled");
                        }
                        // A reported error wins over any output: the XML is discarded and the
                        // exception goes to the catch below.
                        if (!string.IsNullOrEmpty(pw.LastError))
                        {
                            throw new Exception(pw.LastError);
                        }
                        if (sbOut != null)
                        {
                            String s = ImageInfo.XmlHelper.RemoveInvalidChars(sbOut.ToString());
                            // The text is encoded as UTF-16 and read back with the same encoding;
                            // byte order mark detection is on, but GetBytes writes no mark.
                            byte[] byteArray = Encoding.Unicode.GetBytes(s);
                            Logger.Default.WriteLine("Capturing of 'This Computer' configuration completed");
                            return new StreamReader(new MemoryStream(byteArray), Encoding.Unicode, true);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    ImageInfo.Logger.Default.HandledException(e, true);
                    // An unsupported platform is recognised by its message text and shown as a
                    // warning with its own exit code; every other failure is shown as an error.
                    if (e.Message.Contains(Strings.APP_MSG_UNSUPPORTED_PLATFORM))
                        PopupMsg.Show(e.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning, ExitCode.UnsupportedPlatform);
                    else
                        PopupMsg.Show("Image capture failed (ImageCapture.exe): " + e.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.ImageCaptureFailed);
                }
            }

            // Reached on cancel, on failure, and when the window produced no output.
            return null;
        }
    }
}
