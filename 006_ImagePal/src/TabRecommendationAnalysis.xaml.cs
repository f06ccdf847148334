/*
 * Drives the recommendation list of an analysis tab, setting each row's check box from filter
 * choices in the cbSelectComponents multi-select combo box. The constructor takes the shared
 * analysis view model and hands it delegates, so the view model calls back into SetDisplayData,
 * SelectFirstItemInCategory and SelectRecommendation here. Selection handlers walk
 * ListBoxRecommendation and test each Recommendation with the static Is* predicates, then refresh
 * group check boxes. Two flags, InSelectComponentsSelectionChanged and InCheckUncheckItem, stop
 * the combo box handler from re-entering itself and from undoing a category click.
 */
using ImagePal.ViewModel;
using ImageInfo;
using System.Windows.Controls;
using System.Windows;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabRecommendationAnalysis.xaml
    /// </summary>
    public partial class TabRecommendationAnalysis : TabRecommendation
    {
        /// <summary>
        /// Index of the combo box item that SetDisplayData checks each time data is displayed.
        /// </summary>
        private const int ComboBoxSelectionCriticalIndex = 3;
        /// <summary>
        /// Re-entry guard: set while SelectComponentsSelectionChanged rewrites check boxes, so
        /// nested selection events raised meanwhile return at once.
        /// </summary>
        private bool InSelectComponentsSelectionChanged = false;
        /// <summary>
        /// One-shot flag set by OnCheckUnCheckCategory; the next combo box selection handler call
        /// clears it and does nothing else.
        /// </summary>
        private bool InCheckUncheckItem = false;
        public TabRecommendationAnalysis()
        {
            InitializeComponent();
            
            // The view model comes from the locator, so this tab works on the shared
            // RecommendationsAnalyzeImage instance. Its back-reference and delegates are set
            // before it calls this tab.
            ViewModel = ViewModelLocator.RecommendationsAnalyzeImage;
            ViewModel.TabRecommendation = this;
            ViewModel.SetDisplayDataFunc = new RecommendationsBaseViewModel.SetDisplayDataDelegate(SetDisplayData);
            // Both display delegates bind to the one SetDisplayData override, through the plain
            // and the compare-filter delegate types.
            ViewModel.SetDisplayDataCompareFilterFunc = new RecommendationsBaseViewModel.SetDisplayDataCompareFilterDelegate(SetDisplayData);
            ViewModel.SelectFirstItemInCategoryFunc = new RecommendationsBaseViewModel.SelectFirstItemInCategoryDelegate(SelectFirstItemInCategory);
            ViewModel.SelectRecommendationFunc = new RecommendationsBaseViewModel.SelectRecommendationDelegate(SelectRecommendation);
            // The base-class loops all read ListBoxRecommendation, so it must point at the XAML
            // list before any handler runs.
            ListBoxRecommendation = listBoxRecommendation;

            ViewModel.DownloadSolutionSrv.CreateInstallAllScript = true;
        }

        /// <summary>
        /// Checks each row whose Recommendation shows the SSM-compliant marker (visibility Visible)
        /// and unchecks every other row. It does this only for rows whose containers exist.
        /// </summary>
        private void CheckAllWithSSM()
        {
            for (int i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                // ContainerFromIndex returns null for rows WPF has not generated (for example
                // virtualized ones off screen). Such rows are skipped and keep their state.
                ListBoxItem item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
    
                if (item != null)
                {
                    CheckBox chkBox = GetControl<CheckBox>(item);

                    if (chkBox != null)
                    {
                        chkBox.IsChecked = ((Recommendation)ListBoxRecommendation.Items[i]).SoftpaqSSMCompliantVisibility == Visibility.Visible;
                    }
                }
            }
            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Same pattern as CheckAllWithSSM, but a row is checked only when its ImageId is
        /// CR_SP_OLDER, the test IsCritical uses.
        /// </summary>
        private void CheckAllWithCritical()
        {
            for (int i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                ListBoxItem item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);

                if (item != null)
                {
                    CheckBox chkBox = GetControl<CheckBox>(item);

                    if (chkBox != null)
                    {
                        chkBox.IsChecked = ((Recommendation)ListBoxRecommendation.Items[i]).ImageId == CompareResultType.CR_SP_OLDER;
                    }
                }
            }
            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Rebuilds every row's check box from the combo box selections. Separator items with empty
        /// text split the items into groups. Within a group a row passes if any selected item's
        /// test matches (OR). Across groups, a group that has selections and fails stops the walk
        /// with the box unchecked (AND). Groups with nothing selected are ignored. Example:
        /// Critical is selected in one group and Unattended in the next. A critical row that is not
        /// SSM-compliant gets check true at the separator, then false for the last group, so it
        /// ends unchecked.
        /// </summary>
        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // In silent mode the handler changes nothing.
            if (ImagePal.Properties.Settings.Default.Silent)
            {
                return;
            }

            if (InSelectComponentsSelectionChanged == true)
            {
                return;
            }
            if (InCheckUncheckItem == true)
            {
                InCheckUncheckItem = false;
                return;
            }

            InSelectComponentsSelectionChanged = true;

            ComboBoxMultiSelectControl ctrl = (ComboBoxMultiSelectControl)sender;
            if (ctrl == null)
            {
                return;
            }

            for (int i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                ListBoxItem item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);

                if (item != null)
                {
                    CheckBox chkBox = GetControl<CheckBox>(item);

                    if (chkBox != null)
                    {
                        bool check = false;
                        int TotalSelected = 0;
                        // Each row starts unchecked, so a row with no matching selections ends
                        // unchecked.
                        chkBox.IsChecked = false;
                        Recommendation thisRecommendation = (Recommendation)ListBoxRecommendation.Items[i];
                        foreach (ComboBoxMultiSelectControl.Item item2 in ctrl.ItemsSource)
                        {
                            if (string.IsNullOrEmpty(item2.Text)) // hit an empty line
                            {
                                // At a separator the finished group is applied only if it had
                                // selections. A failed group ends the walk, because later groups
                                // can no longer make the row pass.
                                if (TotalSelected > 0)
                                {
                                    chkBox.IsChecked = check;
                                    if (check == false)
                                    {
                                        break;
                                    }
                                }
                                TotalSelected = 0;
                                check = false;
                                continue;
                            }
                            if (item2.IsSelected == true)
                            {
                                TotalSelected++;
                                // All checks the row and ends the walk. TotalSelected is zeroed so
                                // the final assignment after the loop does not override it.
                                if (item2.Text == HPIAResources.Strings.SELECT_COMPONENTS_ALL)
                                {
                                    check = true;
                                    chkBox.IsChecked = check;
                                    TotalSelected = 0;
                                    break;
                                }
                                else if (item2.Text == HPIAResources.Strings.SELECT_COMPONENTS_NONE)
                                {
	                                // None ends the walk with the box still unchecked from the
	                                // reset above.
	                                TotalSelected = 0;
                                    break;
                                }
                                else if (item2.Text == HPIAResources.Strings.CRITICAL)
                                {
                                    if (IsCritical(thisRecommendation))
                                    {
                                        check = true;
                                    }
                                }
                                else if (item2.Text == HPIAResources.Strings.UPDATE_RECOMMENDED)
                                {
                                    if (IsUpdateRecommended(thisRecommendation))
                                    {
                                        check = true;
                                    }
                                }
                                else if (item2.Text == HPIAResources.Strings.INSTALL_RECOMMENDED)
                                {
                                    if (IsInstallRecommended(thisRecommendation))
                                    {
                                        check = true;
                                    }
                                }
                                else if (item2.Text == HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT)
                                {
                                    if (IsDPBCompliant(thisRecommendation))
                                    {
                                        check = true;
                                    }
                                }
                                else if (item2.Text == HPIAResources.Strings.SELECT_COMPONENTS_UNATTENDED)
                                {
                                    if (IsSSMCompliant(thisRecommendation))
                                    {
                                        check = true;
                                    }
                                }
                                else if (item2.Text == HPIAResources.Strings.SELECT_COMPONENTS_UWP)
                                {
                                    if (thisRecommendation.IsUwp)
                                    {
                                        check = true;
                                    }
                                }
                            }
                        }
                        // Applies the last group, which has no separator after it.
                        if (TotalSelected > 0)
                        {
                            chkBox.IsChecked = check;
                        }
                        ctrl.SetDisplayText();
                    }
                }
            }
            UpdateGroupCheckBoxes();
            InSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// These predicates are public and static, so each filter test can be reused without a tab
        /// instance. Each tests a single field of the Recommendation.
        /// </summary>
        public static bool IsDPBCompliant(Recommendation r)
        {
            return r.SoftpaqDPBCompliantVisibility == Visibility.Visible;
        }
        public static bool IsSSMCompliant(Recommendation r)
        {
            return r.SoftpaqSSMCompliantVisibility == Visibility.Visible;
        }
        public static bool IsUpdateRecommended(Recommendation r)
        {
            return r.ImageId == CompareResultType.CR_SP_NEWER;
        }
        public static bool IsInstallRecommended(Recommendation r)
        {
            return r.ImageId == CompareResultType.CR_SP_NEW;
        }
        public static bool IsCritical(Recommendation r)
        {
            return r.ImageId == CompareResultType.CR_SP_OLDER;
        }

        /// <summary>
        /// Handles the Critical and auto-installable labels here and returns the fixed values 1 and
        /// 4 to the caller. Every other label goes to the base implementation.
        /// </summary>
        protected override int SelectComponentsSelectionChanged(RecommendationsBaseViewModel.SelectComponentItem sci)
        {
            if (sci.Label == HPIAResources.Strings.CRITICAL)
            {
                CheckAllWithCritical();
                return 1;
            }
            if (sci.Label == HPIAResources.Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE)
            {
                CheckAllWithSSM();
                return 4;
            }
            return (base.SelectComponentsSelectionChanged(sci));
        }

        /// <summary>
        /// Keeps the column header's horizontal scroll position in step with the data grid's.
        /// </summary>
        private void sb_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            gridHeaderScrollviewer.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        #region UX Event Handlers
        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModel.OnGetSolutions();
        }

        /// <summary>
        /// The scroll handler is attached only if a ScrollViewer is found inside gridData; without
        /// one the header does not follow horizontal scrolling. The combo text and group boxes are
        /// refreshed before the base handler runs.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            ScrollViewer childScrollViewer = GetScrollViewer(gridData);
            if (childScrollViewer != null)
            {
                childScrollViewer.ScrollChanged += new ScrollChangedEventHandler(this.sb_ScrollChanged);
            }
            cbSelectComponents.SetDisplayText();
            UpdateGroupCheckBoxes();
            base.OnLoaded(sender, e);
        }

        /// <summary>
        /// After the base handler toggles one row, the combo box is put into custom mode, since the
        /// rows no longer match a preset selection.
        /// </summary>
        void OnCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            base.OnCheckUnCheckItem(sender, e);
            if (sender is CheckBox)
            {
                if (cbSelectComponents != null)
                {
                    cbSelectComponents.PutInCustomMode();
                }
            }
        }

        /// <summary>
        /// Sets InCheckUncheckItem before Reset and CheckAllOrNone change the combo box. The next
        /// selection event is then swallowed once, so those changes cannot recompute rows and undo
        /// the category just checked.
        /// </summary>
        void OnCheckUnCheckCategory(object sender, RoutedEventArgs e)
        {
            base.OnCheckUnCheckCategory(sender, e);
            // we don't want to return to the none checked since they checked a category to check
            if (sender is CheckBox)
            {
                if (cbSelectComponents != null)
                {
                    InCheckUncheckItem = true;
                    cbSelectComponents.Reset(false);
                    CheckAllOrNone();
                }
            }
        }

        /// <summary>
        /// Syncs the combo box with the rows. Selected counts Recommendation objects with
        /// IsSelected true. Hidden counts generated rows whose check box is missing or not visible.
        /// Example: 10 rows, 2 hidden, 8 selected gives 8 == 10 - 2, so item 0 is checked. Zero
        /// selected checks item 1, and any other count leaves the combo box unchanged.
        /// </summary>
        private void CheckAllOrNone()
        {
            int selectedCount = 0;
            int hiddenCount = 0;
            for (int i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                Recommendation item1 = ListBoxRecommendation.Items.GetItemAt(i) as Recommendation;
                if ((item1 != null) && (item1.IsSelected == true))
                {
                    selectedCount++;
                }
                ListBoxItem item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item != null)
                {
                    CheckBox chkBox = GetControl<CheckBox>(item);
                    if (chkBox == null || chkBox.Visibility != Visibility.Visible)
                    {
                        hiddenCount++;
                    }
                }
            }

            if (selectedCount == 0)
            {
                cbSelectComponents.CheckItem(1, true);
            }
            else if (selectedCount == ListBoxRecommendation.Items.Count - hiddenCount)
            {
                cbSelectComponents.CheckItem(0, true);
            }
        }

        #endregion

        /// <summary>
        /// Checks the item at ComboBoxSelectionCriticalIndex. It then shows the recommendation grid
        /// when the list has items, or the no-recommendation grid when it is empty; exactly one of
        /// the two is visible afterwards.
        /// </summary>
        protected override void SetDisplayData(bool showData = true)
        {
            cbSelectComponents.CheckItem(ComboBoxSelectionCriticalIndex, true);
            if (listBoxRecommendation.Items.Count > 0)
            {
                gridNoRecommendation.Visibility = Visibility.Collapsed;
                gridRecommendation.Visibility = Visibility.Visible;
            }
            else
            {
                gridNoRecommendation.Visibility = Visibility.Visible;
                gridRecommendation.Visibility = Visibility.Collapsed;
            }
            cbSelectComponents.CheckItem(ComboBoxSelectionCriticalIndex, true);
            if (listBoxRecommendation.Items.Count > 0)
            {
                gridNoRecommendation.Visibility = Visibility.Collapsed;
                gridRecommendation.Visibility = Visibility.Visible;
            }
            else
            {
                gridNoRecommendation.Visibility = Visibility.Visible;
                gridRecommendation.Visibility = Visibility.Collapsed;
            }
        }
    }
}
