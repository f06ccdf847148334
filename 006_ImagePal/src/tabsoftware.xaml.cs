/*
 * Shows the software comparison grid and jumps to a row when a SoftwareViewModel sends a
 * select-item message. The handler turns on every compare filter, refreshes the workflow's
 * filtered views, then finds the row in its table's default view, selects it, scrolls to it and
 * brings this tab forward. Filter check boxes only broadcast a notification; the workflow does the
 * refiltering.
 */
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImageInfo.Interfaces;
using ImagePal.ViewModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabSoftware.xaml
    /// </summary>
    public partial class TabSoftware : UserControl
    {
        public TabSoftware()
        {
            InitializeComponent();

            Messenger.Default.Register<SoftwareViewModel>(this, TRBaseViewModel.MessageType.SelectItem, OnSelectItem);
        }

        private void OnSelectItem(SoftwareViewModel vm)
        {
            MainWindow mainWnd = (MainWindow)Application.Current.MainWindow;

            DataRow myRow = vm.SelectItemTarget;
            if (myRow == null)
            {
                // A null target clears all selections; the tab is still brought forward with every
                // filter on.
                mainWnd.CurrentWorkFlow.CmpFilter.UnselectAll();
            }

            // Every comparison category is turned on before the views are refreshed, so the search
            // below runs against the widest filter.
            mainWnd.CurrentWorkFlow.CmpFilter.InTarget = true;
            mainWnd.CurrentWorkFlow.CmpFilter.InBase = true;
            mainWnd.CurrentWorkFlow.CmpFilter.OutOfDate = true;
            mainWnd.CurrentWorkFlow.CmpFilter.BothDiff = true;

            mainWnd.CurrentWorkFlow.SetCompareFilterDataContext();

            mainWnd.CurrentWorkFlow.UpdateCompareFilterViews(this);

            System.Data.DataRowView myRowView = null;
            if (myRow != null && myRow.Table != null)
            {
                // SelectedItem takes the DataRowView wrapper, so the row is found by reference in
                // DefaultView; a row missing from the view leaves nothing selected.
                foreach (System.Data.DataRowView rowView in myRow.Table.DefaultView)
                {
                    if (rowView.Row ==  myRow)
                    {
                        myRowView = rowView;
                        break;
                    }
                }
            }

            if (myRowView != null)
            {
                dataGrid.SelectedItem = myRowView;
                // Layout is updated before ScrollIntoView so the new selection can be scrolled
                // into view.
                dataGrid.UpdateLayout();
                dataGrid.ScrollIntoView(myRowView);
            }

            ((TabItem)Parent).IsSelected = true;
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
