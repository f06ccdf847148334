using System.Data;
using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;

using ImageInfo;

using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabBIOSSettings.xaml
    /// </summary>
    public partial class TabBIOSSettings : UserControl
    {
        public TabBIOSSettings()
        {
            InitializeComponent();
            // Reacts only to SelectItem messages carrying a BiosSettingsViewModel; the
            // registration holds this control as recipient.
            Messenger.Default.Register<BiosSettingsViewModel>(this, TRBaseViewModel.MessageType.SelectItem, OnSelectItem);
        }

        private void OnSelectItem(BiosSettingsViewModel vm)
        {
            MainWindow mw = (MainWindow)Application.Current.MainWindow;

            // Set the filters appropriately for this command
            DataRow dr = vm.SelectItemTarget;
            if (dr == null)
            {
                // No target row means all filters are cleared first; with a target the current
                // filters are kept and only widened below.
                mw.CurrentWorkFlow.CmpFilter.UnselectAll();
            }
            if (vm.SelectItemInTarget)
            {
                mw.CurrentWorkFlow.CmpFilter.InTarget = true;
            }
            if (vm.SelectItemInBase)
            {
                mw.CurrentWorkFlow.CmpFilter.InBase = true;
            }
            if (vm.SelectItemBothDiff)
            {
                mw.CurrentWorkFlow.CmpFilter.BothDiff = true;
            }
            // The filter data context must be reset before the views refresh, or the grid shows
            // rows under the old filters.
            mw.CurrentWorkFlow.SetCompareFilterDataContext();
            mw.CurrentWorkFlow.UpdateCompareFilterViews(this);

            DataRowView drvToSelect = null;
            // Only the BIOS version row can ever be chosen, because the grid's items are searched
            // for that row alone, not for the target row.
            foreach (DataRowView drv in this.dataGrid.Items)
            {
                if (TRBIOSSettings.IsBIOSVersion(drv.Row))
                {
                    drvToSelect = drv;
                    break;
                }
            }
            if (dr != null)
            {
                // A target that is not the "BIOS Version" property cancels selection, though the
                // filters and tab switch still apply.
                if (!dr.Table.Columns.Contains("Property") || dr["Property"] == null ||
                    dr["Property"].ToString() != "BIOS Version")
                {
                    // Hm, the item to select is not a BIOS item.  And since we can't access it
                    // anyway, scrape this call
                    drvToSelect = null;
                }
            }
            if (drvToSelect != null)
            {
                // Select it (which will scroll the row into view.)
                this.dataGrid.SelectedItem = drvToSelect;

                // Forces layout so ScrollIntoView finds rows produced by the filter change made
                // above.
                this.dataGrid.UpdateLayout();

                // Scroll the row into view
                this.dataGrid.ScrollIntoView(drvToSelect);
            }
            
            // Switch to this tabItem
            ((TabItem)this.Parent).IsSelected = true;
        }

        /// <summary>
        /// A filter check box has set its flag; the workflow refilters its grids with it.
        /// </summary>
        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Send(new NotificationMessage(this, string.Empty), TRBaseViewModel.FilterChangeNotificationToken);
        }
    }
}
