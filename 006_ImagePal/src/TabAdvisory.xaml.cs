/*
 * Shows advisories in a data grid and lets category expanders hide or show rows. Collapsing or
 * expanding an expander sets the visibility of every generated row whose item type equals the
 * expander's Tag text. Filter changes are passed to the view model held in DataContext.
 */
using static ImageInfo.TRAdvisory;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    public partial class TabAdvisory : UserControl
    {
        public TabAdvisory()
        {
            InitializeComponent();
        }
        protected void Expander_CategoryCollapsed(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, Visibility.Collapsed);
        }
        protected void Expander_CategoryExpanded(object sender, RoutedEventArgs e)
        {
            SetCategoryVisibility(sender, e, Visibility.Visible);
        }
        private void SetCategoryVisibility(object sender, RoutedEventArgs e, Visibility desiredVisibility)
        {
            Expander expander = sender as Expander;
            // An expander without a Tag changes no rows.
            if (expander?.Tag == null) return;
            string tagValue = expander.Tag.ToString();
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                // ContainerFromIndex returns null for rows whose container has not been generated
                // yet, so those rows keep their earlier visibility.
                DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(i);
                if (row != null)
                {
                    // The match is an exact string comparison, so a Tag of "Security" affects only
                    // items whose type is "Security".
                    if (dataGrid.Items[i] is AdvisoryData item && item.type == tagValue)
                    {
                        row.Visibility = desiredVisibility;
                    }
                }
            }
        }

        /// <summary>
        /// The advisories are refiltered by their own view model, with its filter, in every
        /// workflow.
        /// </summary>
        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            ((ViewModel.AdvisoriesViewModel)DataContext).SetDisplayData();
        }
    }
}
