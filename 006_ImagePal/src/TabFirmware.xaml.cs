/*
 * Brings the firmware tab forward with a requested row in view. A SelectItem message carrying a
 * FirmwareViewModel turns on three compare-filter flags of the main window's workflow and
 * refreshes its filter views. It then looks for the target row's wrapper in its table's default
 * view, selects it in the grid, scrolls to it, and selects the tab that contains this control.
 */
using ImagePal.ViewModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabFirmware.xaml
    /// </summary>
    public partial class TabFirmware : UserControl
    {
        public TabFirmware ()
        {
            InitializeComponent();
            // Only FirmwareViewModel messages sent with the SelectItem token reach OnSelectItem.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<FirmwareViewModel>(this, TRBaseViewModel.MessageType.SelectItem,
                OnSelectItem);

        }

        private void OnSelectItem(FirmwareViewModel vm)
        {
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;

            // set_filters to show the item
            var selectedItem = vm.SelectItemTarget;
            // With no target, the filter is reset through UnselectAll before the three flags below
            // are turned on. With a target, those flags are added to whatever the filter already
            // has set.
            if (selectedItem == null) {
                mainWindow.CurrentWorkFlow.CmpFilter.UnselectAll();
            }
            mainWindow.CurrentWorkFlow.CmpFilter.InTarget = true;
            mainWindow.CurrentWorkFlow.CmpFilter.InBase = true;
            mainWindow.CurrentWorkFlow.CmpFilter.OutOfDate = true;
            mainWindow.CurrentWorkFlow.SetCompareFilterDataContext();
            mainWindow.CurrentWorkFlow.UpdateCompareFilterViews( this );

            DataRowView dataRowView = null;
            if (selectedItem?.Table != null)
            {
                // The grid holds DataRowView wrappers, not DataRow objects, so the wrapper is
                // found by comparing each view's Row reference. A row that the default view
                // filters out is not found, and nothing gets selected.
                foreach (DataRowView view in selectedItem.Table.DefaultView)
                {
                    if (view.Row == selectedItem)
                    {
                        dataRowView = view;
                        break;
                    }
                }
            }
            if (dataRowView != null)
            {
                dataGrid.SelectedItem = dataRowView;
                // Layout is refreshed first so the grid reflects the refiltered rows before it
                // scrolls to the selection.
                dataGrid.UpdateLayout();
                dataGrid.ScrollIntoView(dataRowView);
            }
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
