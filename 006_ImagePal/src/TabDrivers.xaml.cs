using System.Data;
using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;

using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for TabDrivers.xaml
    /// </summary>
    public partial class TabDrivers : UserControl
    {
        public TabDrivers()
        {
            InitializeComponent();
            // Same message pattern as the BIOS tab, keyed on DriversViewModel.
            Messenger.Default.Register<DriversViewModel>(this, TRBaseViewModel.MessageType.SelectItem, OnSelectItem);
        }

        private void OnSelectItem(DriversViewModel vm)
        {
            MainWindow mw = (MainWindow)Application.Current.MainWindow;

            // Set the filters appropriately for this command
            DataRow dr = vm.SelectItemTarget;
            if (dr == null)
            {
                mw.CurrentWorkFlow.CmpFilter.UnselectAll();
            }
            // Both flags are always turned on, added to whatever filters remain.
            mw.CurrentWorkFlow.CmpFilter.YellowBang = true;
            mw.CurrentWorkFlow.CmpFilter.OutOfDate = true;
            mw.CurrentWorkFlow.SetCompareFilterDataContext();
            mw.CurrentWorkFlow.UpdateCompareFilterViews(this);

            DataRowView drvToSelect = null;
            if (dr != null && dr.Table != null)
            {
                // The matching view row is sought in the table's DefaultView; if the filters hide
                // it, selecting it in the grid may have no visible effect.
                foreach (DataRowView drv in dr.Table.DefaultView)
                {
                    if (drv.Row == dr)
                    {
                        drvToSelect = drv;
                        break;
                    }
                }
            }
            if (drvToSelect != null)
            {
                // Select it (which will scroll the row into view.)
                this.dataGrid.SelectedItem = drvToSelect;

                // Layout is updated first so the freshly filtered rows exist before scrolling.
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
