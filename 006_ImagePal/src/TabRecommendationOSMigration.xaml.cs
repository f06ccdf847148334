/*
 * Code-behind for the OS-migration recommendations tab. The constructor binds it to the shared
 * migrate-OS view model and hands that model callbacks for display, first-item selection and
 * recommendation selection. The component combo box drives bulk checking: All and None go through
 * the view model, the two driver pack entries are handled here, and other entries fall to the base
 * class. The chosen index is then stored on the view model. A reentrancy flag stops the combo
 * changes made during that handling from rerunning it, and checking a single item clears the
 * combo.
 */
using GalaSoft.MvvmLight;
using HPIAResources;
using ImageInfo;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabRecommendationOSMigration.xaml
    /// </summary>
    public partial class TabRecommendationOSMigration : TabRecommendation
    {
        #region variables
        /// <summary>
        /// Set while the combo handler runs. The handler changes the combo's selection itself,
        /// which raises the same event again.
        /// </summary>
        Boolean _inSelectComponentsSelectionChanged = false;
        #endregion

        public TabRecommendationOSMigration()
        {
            InitializeComponent();

            ViewModel = ViewModelLocator.RecommendationsMigrateOs;
            ViewModel.TabRecommendation = this;
            ViewModel.SetDisplayDataFunc = this.SetDisplayData;
            // Both display callbacks point to the same method, so a compare-filter refresh only
            // reruns the empty-or-not toggle.
            ViewModel.SetDisplayDataCompareFilterFunc = this.SetDisplayData;
            ViewModel.SelectFirstItemInCategoryFunc = this.SelectFirstItemInCategory;
            ViewModel.SelectRecommendationFunc = this.SelectRecommendation;
            ListBoxRecommendation = listBoxRecommendation;
            ComboBoxSelectComponents = cbSelectComponents;
        }

        /// <summary>
        /// Returns the index to store on the view model, or -1 to store none: 1 or 2 for the two
        /// driver pack entries, otherwise the base result.
        /// </summary>
        protected override int SelectComponentsSelectionChanged(ImagePal.ViewModel.RecommendationsBaseViewModel.SelectComponentItem sci)
        {
            if (sci.Label == Strings.SELECT_COMPONENTS_RECOMMENDED_DRIVERPACK)
            {
                CheckAllRecommendedAndDriverPack();
                return 1;
            }
            else if (sci.Label == Strings.SELECT_COMPONENTS_RECOMMENDED_CUSTOM_DRIVERPACK)
            {
                CheckAllRecommendedAndCustomDriverPack();
                return 2;
            }
            int result = base.SelectComponentsSelectionChanged(sci);
            // A selection at combo index 3 is not kept: it is cleared and reported as -1, so the
            // stored index stays as it was.
            if (ComboBoxSelectComponents.SelectedIndex == 3)
            {
                ComboBoxSelectComponents.SelectedItem = null;
                result = -1;
            }
            return result;
        }

        public override void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            // A nested call raised by the combo changes below returns here without work.
            if (_inSelectComponentsSelectionChanged)
            {
                return;
            }
            _inSelectComponentsSelectionChanged = true;
            // SelectedItem is null after the combo is cleared, and then only the check refresh
            // below runs.
            ImagePal.ViewModel.RecommendationsBaseViewModel.SelectComponentItem sci = (ImagePal.ViewModel.RecommendationsBaseViewModel.SelectComponentItem)((ComboBox)sender).SelectedItem;
            int index = -1;
            if (sci != null)
            {
                if (sci.Label == Strings.SELECT_COMPONENTS_ALL)
                {
                    ViewModel.SelectAllState = true;
                    ViewModel.OnSelectUnselectAll();
                }
                else if (sci.Label == Strings.SELECT_COMPONENTS_NONE)
                {
                    ViewModel.SelectAllState = false;
                    ViewModel.OnSelectUnselectAll();
                    // Clearing the combo raises this handler again, and the flag turns that call
                    // away.
                    cbSelectComponents.SelectedItem = (object) null;
                }
                else
                {
                    index = SelectComponentsSelectionChanged(sci);
                }
            }
            // UpdateAll runs only when OnCheckedUnchecked(null, false) returns true.
            if (ViewModel.Recommendations.OnCheckedUnchecked(null, false) == true)
            {
                UpdateAll();
            }
            // All and None leave index at -1, so only other entries store an index. The as-cast
            // skips view models of any other type.
            if(index != -1) {
                ImagePal.ViewModel.RecommendationsMigrateOsViewModel cvm = this.ViewModel as ImagePal.ViewModel.RecommendationsMigrateOsViewModel;
                if (cvm != null)
                {
                   cvm.SelectComponentsIndex = index;
                }
            }
            // Cleared only after every combo change above has raised its event.
            _inSelectComponentsSelectionChanged = false;
        }

        private void sb_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the separate header scrolled horizontally in line with the data grid.
            gridHeaderScrollviewer.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        private void WrapPanelLegendsSizeChanged(object sender, SizeChangedEventArgs e)
        {
            WrapPanel wrapPanel = (WrapPanel)sender;
            // Width left for the Get Solution area is the panel width minus both neighbouring
            // grids and their side margins. For example, 900 - (300+10+10) - (200+5+5) gives 370.
            // It never drops below the button's own width.
            double w = wrapPanel.ActualWidth - gdIconsLegends.ActualWidth - gdIconsLegends.Margin.Left - gdIconsLegends.Margin.Right - gdComponentsSelection.ActualWidth - gdComponentsSelection.Margin.Left - gdComponentsSelection.Margin.Right;
            gdGetSolution.Width = Math.Max(w, buttonGetSolution.ActualWidth);
        }

        protected override void SetDisplayData(bool showData = true)
        {
            // Which grid shows depends only on whether the list box holds any items.
            if (listBoxRecommendation.Items.Count < 1)
            {
                gridNoRecommendation.Visibility = Visibility.Visible;
                gridRecommendation.Visibility = Visibility.Collapsed;
            }
            else
            {
                gridNoRecommendation.Visibility = Visibility.Collapsed;
                gridRecommendation.Visibility = Visibility.Visible;
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If no scroll viewer is found, the header is simply not kept in sync.
            ScrollViewer sv = GetScrollViewer(gridData);
            if (sv != null)
            {
                sv.ScrollChanged += sb_ScrollChanged;
            }
            UpdateGroupCheckBoxes();
            this.IsUpdated = false;
            base.OnLoaded(sender, e);
        }

        protected override void CheckUncheckAllSolutions(string solId, bool isChecked)
        {
        }

        /// <summary>
        /// The three counters are passed by ref for every category, so their totals build up across
        /// the whole loop.
        /// </summary>
        protected override void UpdateOverallCheckBox()
        {
            int count = 0;
            int selCount = 0;
            int partCount = 0;

            String[] names = RecommendationCategoryList.ToArray();

            CheckBox[] overallCheckBoxes = new CheckBox[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Each category's overall check box is looked up in the list box by the category
                // name.
                overallCheckBoxes[i] = GetControl<CheckBox>(ListBoxRecommendation, names[i]);
            }

            foreach (CheckBox cb in overallCheckBoxes)
            {
                UpdateOverallCheckBox(cb, ref count, ref selCount, ref partCount);
            }
        }

        protected override void OnCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            // After the base handles the single check, the combo is cleared so it no longer shows
            // a preset selection.
            base.OnCheckUnCheckItem(sender, e);
            if (ComboBoxSelectComponents != null)
            {
                ComboBoxSelectComponents.SelectedItem = null;
            }
        }
    }
}
