/*
 * Base WPF control for recommendation tabs that keeps three levels of checkboxes in step: the
 * per-item boxes inside realized ListBoxRecommendation containers, the per-category boxes found by
 * their string Tag, and the overall select-all state stored on ViewModel along with the
 * ComboBoxSelectComponents selection. An item change goes through OnCheckUnCheckItem. It copies
 * the check to items sharing the same solution, may notify ViewModel.Recommendations, then
 * recomputes the category box, the overall state and the download button, in that order.
 * ListBoxRecommendation, ComboBoxSelectComponents and ViewModel are never assigned here and must
 * be set before any handler runs. Two flags guard against reentrancy and repeated view-model
 * notifications.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Data;
using ImageInfo;
using ImagePal.Properties;
using ImagePal.ViewModel;
using HPIAResources;
using static ImagePal.ViewModel.RecommendationsBaseViewModel;

namespace ImagePal
{
    public abstract class TabRecommendation : UserControl
    {
        /// <summary>
        /// Root of every visual-tree lookup below; only item containers the list has realized can
        /// be found or changed.
        /// </summary>
        protected ListBox ListBoxRecommendation;
        protected ComboBox ComboBoxSelectComponents;

        /// <summary>
        /// Set at the end of the first OnLoaded pass that finds items, so later Loaded events skip
        /// the full resync.
        /// </summary>
        protected bool IsUpdated;
        /// <summary>
        /// While true, the combo-box handler returns at once; UpdateOverallCheckBox raises it
        /// around its own SelectedIndex changes.
        /// </summary>
        private bool _inSelectComponentsSelectionChanged;
        /// <summary>
        /// False until OnLoaded or the end of a string-category bulk check; while false, item
        /// handlers do not call Recommendations.OnCheckedUnchecked.
        /// </summary>
        private bool _isTriggerCheckUncheckEvent;

        /// <summary>
        /// Shared across all tabs; HandleItemDoubleClick builds its own separate locator instead of
        /// using this one.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = new ViewModelLocator();

        protected abstract void SetDisplayData(bool showData = true);
        public RecommendationsBaseViewModel ViewModel { get; protected set; }
        protected virtual void SetDisplayData(CompareFilter filter) { }


        /// <summary>
        /// Depth-first search that tests each child before descending into it, returning the first
        /// ScrollViewer met or null if the subtree has none.
        /// </summary>
        protected ScrollViewer GetScrollViewer(DependencyObject dep)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(dep); i++)
            {
                var child = VisualTreeHelper.GetChild(dep, i);
                if (child != null && child is ScrollViewer)
                    return (ScrollViewer)child;
                var scrollViewer = GetScrollViewer(child);
                if (scrollViewer != null)
                    return scrollViewer;
            }
            return null;
        }

        /// <summary>
        /// Forwards the double-clicked item's DataRow to the analyze-image view model matching its
        /// category; categories other than the four tested are ignored.
        /// </summary>
        protected void HandleItemDoubleClick(object sender, RoutedEventArgs e)
        {
            if (((ListBoxItem)sender)?.Content == null)
            {
                return;
            }
            var recObj = (Recommendation)((ListBoxItem) sender).Content;
            DataRow curDataRow = recObj.DataContext;
            var viewModelLocator = new ViewModelLocator();
            if (RecommendationCategoryMethods.IsEqualTo(recObj.Category, RecommendationCategory.Software))
            {
                viewModelLocator.AnalyzeImageSoftware.SelectItem(curDataRow);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recObj.Category, RecommendationCategory.Drivers))
            {
                viewModelLocator.AnalyzeImageDrivers.SelectItem(curDataRow);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recObj.Category, RecommendationCategory.QFEs))
            {
                viewModelLocator.AnalyzeImageQfes.SelectItem(curDataRow);
            }
            else if (RecommendationCategoryMethods.IsEqualTo(recObj.Category, RecommendationCategory.Firmware))
            {
                viewModelLocator.AnalyzeImageFirmware.SelectItem(curDataRow);
            }
        }

        internal virtual void OnGetSolutions(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the link through the shell after AddProtocolToURI applies the UseFTP setting; if
        /// anything throws, Handled stays false so the event keeps routing.
        /// </summary>
        protected void RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            bool handled = true;
            try
            {
                string addProt = Recommendations.AddProtocolToURI(e.Uri.ToString(),
                    Settings.Default.UseFTP);
                Process.Start(new ProcessStartInfo(addProt));
            }
            catch
            {
                handled = false;
            }

            e.Handled = handled;
        }

        /// <summary>
        /// Depth-first search for the first T whose Tag equals tag (a null tag matches any T); the
        /// cast requires Tag to be a string or null, and a T that fails the tag test is still
        /// searched inside.
        /// </summary>
        protected T GetControl<T>(DependencyObject obj, string tag = null) where T : FrameworkElement
        {
            T targetChild = null;
            if (obj == null)
                return targetChild;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                {
                    if (tag == null || (string)((T)child).Tag == tag)
                    {
                        targetChild = (T)child;
                        break;
                    }
                }

                // A null result from the subtree leaves the loop going on to the next sibling.
                targetChild = GetControl<T>(child, tag);
                if (targetChild != null)
                    break;
            }
            return targetChild;
        }

        /// <summary>
        /// Counts only enabled category boxes: indeterminate adds to overallNull, checked to
        /// overallChecked, unchecked only to overallCount.
        /// </summary>
        protected void UpdateOverallCheckBox(CheckBox cbCategory, ref int overallCount, ref int overallChecked, ref int overallNull)
        {
            if (cbCategory != null && cbCategory.IsEnabled)
            {
                overallCount++;
                if (cbCategory.IsChecked == null)
                {
                    overallNull++;
                }
                else if (cbCategory.IsChecked.Value)
                {
                    overallChecked++;
                }
            }
        }
        // we need an override for each tab in which we take influence of display settings to determine correct OverallCheckBox state
        protected virtual void UpdateOverallCheckBox()
        {
            // Example: three enabled category boxes all checked give true and combo index 0; one
            // checked or one indeterminate gives null; none checked gives false; no enabled boxes
            // disables select-all.
            var overallCount = 0;
            var overallChecked = 0;
            var overallNull = 0;
            var catStrings = RecommendationCategoryList.ToArray();
            var catBoxes = new CheckBox[catStrings.Length];
            for (var i = 0; i < catStrings.Length; i++)
                catBoxes[i] = GetControl<CheckBox>(ListBoxRecommendation, catStrings[i]);
            foreach (var cbCategory in catBoxes)
            {
                UpdateOverallCheckBox(cbCategory, ref overallCount, ref overallChecked, ref overallNull);
            }

            // The previous flag value is saved and restored, so setting SelectedIndex below cannot
            // run SelectComponentsSelectionChanged, even when called from inside that handler.
            var inSelectComponentsSelectionChanged = _inSelectComponentsSelectionChanged;
            _inSelectComponentsSelectionChanged = true;
            bool? selectAllState = false;
            bool selectAllEnabled;
            // The combo is reset to no selection first; only the fully checked case selects index
            // 0.
            if (ComboBoxSelectComponents != null)
                ComboBoxSelectComponents.SelectedIndex = -1;
            if (overallCount > 0)
            {
                selectAllEnabled = true;
                if (overallCount > 0 && overallCount == overallChecked)
                {
                    selectAllState = true;
                    if (ComboBoxSelectComponents != null)
                        ComboBoxSelectComponents.SelectedIndex = 0;
                }
                else if (overallCount > 0 && (overallNull > 0 || overallChecked != 0))
                {
                    selectAllState = null;
                    if (ComboBoxSelectComponents != null)
                        ComboBoxSelectComponents.SelectedIndex = -1;
                }
            }
            else
                selectAllEnabled = false;

            ViewModel.SelectAllState = selectAllState;
            ViewModel.SelectAllEnabled = selectAllEnabled;
            _inSelectComponentsSelectionChanged = inSelectComponentsSelectionChanged;
        }

        /// <summary>
        /// Each UpdateGroupCheckBox call also recomputes the overall state and the button, so they
        /// are refreshed once per category.
        /// </summary>
        public void UpdateGroupCheckBoxes()
        {
            var catStrings = RecommendationCategoryList.ToArray();
            foreach (var cat in catStrings)
                UpdateGroupCheckBox(cat);
        }

        /// <summary>
        /// Tri-state rule, for example 5 items: 5 checked gives true, 2 checked gives null, 0
        /// checked gives false; a count of 0 disables and collapses the category box.
        /// </summary>
        protected void UpdateGroupCheckBox(string category, int totalItemCount, int totalItemChecked)
        {
            var cb = GetControl<CheckBox>(ListBoxRecommendation, category);
            if (cb != null)
            {
                cb.IsChecked = false;
                if (totalItemCount <= 0)
                {
                    cb.IsEnabled = false;
                    cb.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (totalItemCount > 0 && totalItemCount == totalItemChecked)
                    {
                        cb.IsChecked = true;
                    }
                    else if (totalItemCount > 0 && totalItemChecked != 0)
                    {
                        cb.IsChecked = null;
                    }
                }
            }
        }

        /// <summary>
        /// The button is enabled when select-all is full or partial or any item is checked, and its
        /// text then shows the checked count.
        /// </summary>
        protected void UpdateGetSolutionsButton()
        {
            ViewModel.GetSolutionsText = Strings.DOWNLOAD;
            ViewModel.CanGetSolutions = ViewModel.SelectAllState == null || ViewModel.SelectAllState == true || ViewModel.Recommendations.TotalItemsChecked > 0;
            if (ViewModel.CanGetSolutions)
                ViewModel.GetSolutionsText = String.Format(Strings.DOWNLOAD_WITH_COUNT_FMT, ViewModel.Recommendations.TotalItemsChecked);
        }

        /// <summary>
        /// Items in the category whose container is not realized count toward the total but never
        /// as checked, so the group box shows a partial state.
        /// </summary>
        protected void UpdateGroupCheckBox(string category)
        {
            var totalItemCount = 0;
            var totalItemChecked = 0;
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                var r = (Recommendation)ListBoxRecommendation.Items[i];
                if (r.Category != category)
                    continue;
                totalItemCount++;
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                    continue;
                var cb = GetControl<CheckBox>(item);
                if (cb == null)
                {
                    continue;
                }

                // A checkbox set to Hidden, or set to Auto with no visible solution, is forced
                // unchecked, disabled and collapsed, and removed from the total.
                if (r.CheckBoxVisibility != Recommendation.CheckBoxVisibilityMode.Visible)
                {
                    if ((r.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Auto && r.SolutionVisibility != Visibility.Visible) ||
                        r.CheckBoxVisibility == Recommendation.CheckBoxVisibilityMode.Hidden)
                    {
                        cb.IsChecked = false;
                        cb.IsEnabled = false;
                        cb.Visibility = Visibility.Collapsed;
                        totalItemCount--;
                        continue;
                    }
                }
                if (cb.IsChecked == true)
                    totalItemChecked++;
            }
            // The order matters: the overall state reads the category boxes just set, and the
            // button reads the SelectAllState that UpdateOverallCheckBox writes.
            UpdateGroupCheckBox(category, totalItemCount, totalItemChecked);
            UpdateOverallCheckBox();
            UpdateGetSolutionsButton();
        }

        /// <summary>
        /// Re-reads each realized item's checkbox from Recommendation.IsSelected, then refreshes
        /// every group, the overall state and the button.
        /// </summary>
        protected void UpdateAll()
        {
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null || item?.DataContext == null || !(item.DataContext is Recommendation))
                    continue;
                var cb = GetControl<CheckBox>(item);
                if (cb == null)
                    continue;
                cb.IsChecked = ((Recommendation)item.DataContext).IsSelected;
                var rImg = GetControl<Image>(item);
                if (rImg == null) continue;
                // Setting DataContext to null and back makes the image's bindings evaluate again
                // against the same object.
                var dataContext = rImg.DataContext;
                rImg.DataContext = null;
                rImg.DataContext = dataContext;
            }
            UpdateGroupCheckBoxes();
        }
        
        /// <summary>
        /// Gives the same check state to every item whose SolutionText or SolutionUriText equals
        /// solId; an empty solId does nothing.
        /// </summary>
        protected virtual void CheckUncheckAllSolutions(string solId, bool isChecked)
        {
            if (string.IsNullOrEmpty(solId))
            {
                return;
            }
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                var item = (Recommendation) ListBoxRecommendation.Items[i];
                if (item.SolutionText == solId || item.SolutionUriText == solId)
                {
                    // An unrealized container comes back null, and GetControl returns null for it,
                    // so such items are skipped.
                    var cb = GetControl<CheckBox>((ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i));
                    if (cb != null)
                    {
                        cb.IsChecked = isChecked;
                    }
                }
            }
            UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Climbs the visual tree from the clicked checkbox to its ListBoxItem to reach the
        /// Recommendation behind it.
        /// </summary>
        protected virtual void OnCheckUnCheckItem(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;
            var parent = VisualTreeHelper.GetParent(cb);
            while (!(parent is ListBoxItem))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null && parent is ListBoxItem && ((ListBoxItem)parent).DataContext != null && ((ListBoxItem)parent).DataContext is Recommendation)
            {
                var item = (Recommendation) ((ListBoxItem) parent).DataContext;
                // An item's solution key is its SolutionText, or SolutionUriText when the text is
                // empty.
                var solutionString = item.SolutionText;
                if (string.IsNullOrEmpty(solutionString))
                {
                    solutionString = item.SolutionUriText;
                }
                // Reads IsChecked.Value, so the item checkbox must hold true or false here.
                var isSelected = cb.IsChecked.Value;
                CheckUncheckAllSolutions(solutionString, isSelected);
                // A true return means the view model changed selections itself, so UpdateAll pulls
                // IsSelected back into the checkboxes.
                if (_isTriggerCheckUncheckEvent && ViewModel.Recommendations.OnCheckedUnchecked(item, isSelected))
                {
                    UpdateAll();
                }
            }
            // The item checkbox's Tag holds its category name, which picks the group box to
            // recompute.
            UpdateGroupCheckBox((string)cb.Tag);
        }

        /// <summary>
        /// Checks every realized item that is recommended or critical; with uncheckIfNot, all other
        /// realized items are cleared instead of left as they are.
        /// </summary>
        protected void CheckRecommendedItems(bool updateGroupCheckboxes = true, bool uncheckIfNot = false)
        {
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                    continue;
                var cb = GetControl<CheckBox>(item);
                if (cb == null)
                    continue;
                if (RecommendationTypeMethods.IsRecommendedOrCritical(((Recommendation)ListBoxRecommendation.Items[i]).RecommendationType))
                {
                    cb.IsChecked = true;
                }
                else if (uncheckIfNot)
                {
                    cb.IsChecked = false;
                }
            }
            if (updateGroupCheckboxes)
                UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Sets realized items of one category to check, or only its recommended or critical items
        /// when checkOnlyRecommendedItems is set; the rest are left unchanged.
        /// </summary>
        protected void CheckAllCategoryItems(RecommendationCategory cat, bool checkOnlyRecommendedItems, bool check = true, bool updateGroupCheckboxes = true)
        {
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                    continue;
                var cb = GetControl<CheckBox>(item);
                if (cb == null)
                    continue;
                var rec = (Recommendation) ListBoxRecommendation.Items[i];
                if (!RecommendationCategoryMethods.IsEqualTo(rec.Category, cat))
                    continue;
                if (!checkOnlyRecommendedItems || (checkOnlyRecommendedItems && RecommendationTypeMethods.IsRecommendedOrCritical(rec.RecommendationType)))
                    cb.IsChecked = check;
            }
            if (updateGroupCheckboxes)
                UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// Notification is off during the loop, so each OnCheckUnCheckItem call only copies the
        /// check to matching solutions and refreshes groups. The last box handled is then sent once
        /// more with notification on, so the view model hears about it once.
        /// </summary>
        public void CheckAllCategoryItems(string category, bool check = true, bool notifyCheckbox = true)
        {
            CheckBox cb = null;
            _isTriggerCheckUncheckEvent = false;

            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                if (((Recommendation)ListBoxRecommendation.Items[i]).Category != category)
                    continue;
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                    continue;
                var itemCb = GetControl<CheckBox>(item);
                // Disabled item boxes, such as those collapsed for hidden solutions, keep their
                // state.
                if (itemCb == null || !itemCb.IsEnabled)
                    continue;
                cb = itemCb;
                cb.IsChecked = check;
                if (notifyCheckbox)
                    OnCheckUnCheckItem(cb, null);
            }
            _isTriggerCheckUncheckEvent = true;
            if (cb != null & notifyCheckbox)
                OnCheckUnCheckItem(cb, null);
        }

        /// <summary>
        /// An indeterminate category box is set to false before the state is applied to its items.
        /// </summary>
        protected void OnCheckUnCheckCategory(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;
            var category = (string)cb.Tag;
            if (cb.IsChecked == null)
            {
                cb.IsChecked = false;
            }
            CheckAllCategoryItems(category, cb.IsChecked.Value);
            // Runs again after the bulk change so select-all and the combo reflect the final
            // category states.
            UpdateOverallCheckBox();
        }

        /// <summary>
        /// Recommended items are checked and all others cleared, then every DPBDrivers item is
        /// cleared, then only recommended DriverPack items are checked; only the last call
        /// refreshes groups.
        /// </summary>
        protected void CheckAllRecommendedAndDriverPack()
        {
            CheckRecommendedItems(false, true);
            CheckAllCategoryItems(RecommendationCategory.DPBDrivers, false, false, false);
            CheckAllCategoryItems(RecommendationCategory.DriverPack, true, true, true);
        }

        /// <summary>
        /// Same sequence with the two driver-pack categories swapped.
        /// </summary>
        protected void CheckAllRecommendedAndCustomDriverPack()
        {
            CheckRecommendedItems(false, true);
            CheckAllCategoryItems(RecommendationCategory.DriverPack, false, false, false);
            CheckAllCategoryItems(RecommendationCategory.DPBDrivers, true, true, true);
        }

        /// <summary>
        /// The All and None entries set SelectAllState and let the view model apply it; any other
        /// entry goes to the overridable overload, whose returned index is re-selected at the end.
        /// </summary>
        public virtual void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_inSelectComponentsSelectionChanged)
                return;
            _inSelectComponentsSelectionChanged = true;
            var selectComponentItem = (SelectComponentItem)((ComboBox) sender).SelectedItem;
            var selectedIndex = -1;
            if (selectComponentItem != null)
            {
                if (selectComponentItem.Label == Strings.SELECT_COMPONENTS_ALL)
                {
                    ViewModel.SelectAllState = true;
                    ViewModel.OnSelectUnselectAll();
                }
                else if (selectComponentItem.Label == Strings.SELECT_COMPONENTS_NONE)
                {
                    ViewModel.SelectAllState = false;
                    ViewModel.OnSelectUnselectAll();
                }
                else
                {
                    selectedIndex = SelectComponentsSelectionChanged(selectComponentItem);
                }
            }
            
            if (_isTriggerCheckUncheckEvent && ViewModel.Recommendations.OnCheckedUnchecked(null, false))
            {
                UpdateAll();
            }

            // Re-applied last because UpdateOverallCheckBox, which can run during the updates
            // above, resets SelectedIndex.
            if (selectedIndex != -1)
                ComboBoxSelectComponents.SelectedIndex = selectedIndex;
            _inSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// Returning -1 leaves the combo selection as the updates left it.
        /// </summary>
        protected virtual int SelectComponentsSelectionChanged(SelectComponentItem sci)
        {
            return -1;
        }

        /// <summary>
        /// Brings the owning TabItem forward, selects and scrolls to the item, then focuses its
        /// container; Parent must be a TabItem. Any exception is logged and breaks into an attached
        /// debugger.
        /// </summary>
        private void SelectRecommendation(int index)
        {
            try
            {
                ((TabItem)Parent).IsSelected = true;
                ListBoxRecommendation.SelectedIndex = index;
                // The layout pass comes before scrolling, and the container is fetched after
                // ScrollIntoView because it may only be realized by then.
                ListBoxRecommendation.UpdateLayout();
                ListBoxRecommendation.ScrollIntoView(ListBoxRecommendation.Items[index]);
                ((ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(index))?.Focus();
            }
            catch
            {
                Logger.Default.WriteLine("Exception in SelectRecommendation");
                Debugger.Break();
            }
        }

        /// <summary>
        /// Finds the item by reference equality and selects its first occurrence; a null
        /// recommendation or missing list does nothing.
        /// </summary>
        public void SelectRecommendation(Recommendation recommendation)
        {
            if (recommendation != null)
                if (ListBoxRecommendation?.Items != null)
                    for(var i = 0; i < ListBoxRecommendation.Items.Count; i++) 
                        if (ListBoxRecommendation.Items[i] == recommendation)
                        {
                            SelectRecommendation(i);
                            return;
                        }
        }

        /// <summary>
        /// Category strings on items are compared with the localized name of the enum value, so the
        /// first item whose category matches that text is selected.
        /// </summary>
        public void SelectFirstItemInCategory(RecommendationCategory category)
        {
            if (ListBoxRecommendation?.Items == null)
                return;
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
                if (((Recommendation)ListBoxRecommendation.Items[i]).Category == RecommendationCategoryMethods.ToLocalizedString(category))
                {
                    SelectRecommendation(i);
                    return;
                }
        }

        /// <summary>
        /// Runs only on the first load with items: it syncs the checkboxes, enables view-model
        /// notifications, lets the view model adjust selections once, and clears the combo.
        /// </summary>
        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsUpdated || ListBoxRecommendation.Items.Count < 1)
                return;
            UpdateAll();
            _isTriggerCheckUncheckEvent = true;
            if (ViewModel.Recommendations.OnCheckedUnchecked(null, false))
            {
                UpdateAll();
            }
            if (ComboBoxSelectComponents != null)
                ComboBoxSelectComponents.SelectedIndex = -1;
            IsUpdated = true;
        }

        /// <summary>
        /// Marking the request handled stops the control from scrolling itself into view.
        /// </summary>
        protected void DependencyTreeViewRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        protected void Expander_CategoryCollapsed(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, Visibility.Collapsed);
        }

        protected void Expander_CategoryExpanded(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, Visibility.Visible);
        }

        /// <summary>
        /// Shows or hides the realized item containers whose category equals the expander's Tag; an
        /// expander without a Tag does nothing.
        /// </summary>
        private void SetCategoryVisibility(object sender, RoutedEventArgs e, Visibility desiredVisibility)
        {
            if (((Expander)sender)?.Tag == null)
                return;
            var category = ((Expander)sender)?.Tag.ToString();
            for (var i = 0; i < ListBoxRecommendation.Items.Count; i++)
            {
                if (((Recommendation)ListBoxRecommendation.Items[i]).Category != category)
                    continue;
                var item = (ListBoxItem)ListBoxRecommendation.ItemContainerGenerator.ContainerFromIndex(i);
                if (item != null)
                    item.Visibility = desiredVisibility;
            }
        }
    }
}
