/*
 * Code-behind for the QFE tab. It listens for SelectItem messages carrying the QFE view model,
 * resets and refreshes the main window workflow's compare filter, then selects the matching row in
 * the grid, scrolls to it and brings its tab to the front. Filter check boxes broadcast a
 * token-keyed notification.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabQFE.xaml
    /// </summary>
    public partial class TabQFE : UserControl
    {
        public TabQFE()
        {
            InitializeComponent();
            // This control is the recipient, and only messages sent under the SelectItem token
            // reach OnSelectItem.
            Messenger.Default.Register<ViewModel.QfeViewModel>(this, ViewModel.TRBaseViewModel.MessageType.SelectItem, OnSelectItem);
        }

        private void OnSelectItem(ViewModel.QfeViewModel vm)
        {
            MainWindow mw = ((MainWindow)Application.Current.MainWindow);
            DataRow dr = vm.SelectItemTarget;
            // A null target first clears every filter selection; the InBase flag and the refresh
            // below run in both cases.
            if (dr == null)
            {
                mw.CurrentWorkFlow.CmpFilter.UnselectAll();
            }
            mw.CurrentWorkFlow.CmpFilter.InBase = true;
            mw.CurrentWorkFlow.SetCompareFilterDataContext();
            mw.CurrentWorkFlow.UpdateCompareFilterViews(this);

            DataRowView drv = null;
            if (dr?.Table != null)
            {
                // The grid holds row views rather than rows, so the view wrapping dr is found by
                // scanning the table's default view. If that view has filtered dr out, nothing is
                // selected.
                foreach (DataRowView v in dr.Table.DefaultView)
                {
                    if (v.Row == dr)
                    {
                        drv = v;
                        break;
                    }
                }
            }
            if (drv != null)
            {
                dataGrid.SelectedItem = drv;
                // Layout is brought up to date after the selection change and before scrolling, so
                // ScrollIntoView works on current layout.
                dataGrid.UpdateLayout();
                dataGrid.ScrollIntoView(drv);
            }
            ((TabItem)Parent).IsSelected = true;
        }

        /// <summary>
        /// A filter check box has set its flag; the workflow refilters its grids with it.
        /// </summary>
        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            // The message text is empty; receivers react to the token alone.
            Messenger.Default.Send(new NotificationMessage(this, string.Empty), ViewModel.TRBaseViewModel.FilterChangeNotificationToken);
        }
    }
}
