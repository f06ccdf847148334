/*
 * Shows the installed software table in a grid through a DataView over the table's DefaultView,
 * narrowed by the compare filter and the search text. Setting SoftwareInstalled points the view at
 * the new table, and SetDisplayData() refilters it and then sets HasData and ContentVisibility,
 * which also turns the CSV export on or off. SelectItem asks the view, by message, to select a
 * row.
 */
using System.Data;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// View model for the Software tab: the installed software table and the filtered view of it
    /// that the grid binds to, the same flow as the Drivers tab.
    /// </summary>
    public class SoftwareViewModel : TRBaseViewModel
    {
        private TRSoftwareInstalled _softwareInstalled;
        private DataView _dv;

        public TRSoftwareInstalled SoftwareInstalled
        {
            get { return _softwareInstalled; }
            set
            {
                // When the new value has no table, DataView keeps its previous view rather than
                // becoming null.
                Set(() => SoftwareInstalled, ref _softwareInstalled, value);
                if (_softwareInstalled?.DT != null)
                    DataView = _softwareInstalled.DT.DefaultView;
            }
        }

        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        /// <summary>
        /// Passing true gives this view model an ExportToCsvCommand, which is enabled only while
        /// HasData is true.
        /// </summary>
        public SoftwareViewModel() : base(true)
        {
            SoftwareInstalled = new TRSoftwareInstalled();
        }

        public override void OnExportToCsv()
        {
            string[][] exportHdrs =
            {
                new[] { TRSoftwareInstalled.COL_NAME, TRSoftwareInstalled.COL_VENDOR, TRSoftwareInstalled.COL_VERSION, TRSoftwareInstalled.COL_INSTALLED_DATE },
                new[] { Strings.LIST_HDR_NAME, Strings.LIST_HDR_VENDOR, Strings.LIST_HDR_VERSION, Strings.LIST_HDR_INSTALLED_DATE }
            };
            // ToTable copies only the rows the RowFilter lets through, in view order, and only the
            // four named columns; the second array gives their CSV headers in the same order.
            SoftwareInstalled.SaveToCSV(DataView.ToTable(false, exportHdrs[0]), exportHdrs[1], Strings.SOFTWARE);
        }

        public void SetDisplayData()
        {
            SetDisplayData(null);
            Logger.Default.WriteLine("Setting up Software Tab information");

            // HasData is computed after the refilter and counts the whole table's rows, not the
            // rows the filter shows.
            HasData = SoftwareInstalled?.DT?.Rows != null && SoftwareInstalled.DT.Rows.Count > 0;
            ContentVisibility = HasData ? Visibility.Visible : Visibility.Collapsed;
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Software grid filter");
            UiVisibility = Visibility.Visible;

            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            string search = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(search))
            {
                // With filter F and search text abc, the result is (F) AND (any of the four
                // columns like '%abc%'), so a row must pass the filter and contain the escaped
                // text in at least one column.
                filters = string.Format("({0}) AND ({1} like '%{5}%' OR {2} like '%{5}%' OR {3} like '%{5}%' OR {4} like '%{5}%')",
                                        filters, TRSoftwareInstalled.COL_NAME, TRSoftwareInstalled.COL_VENDOR, TRSoftwareInstalled.COL_VERSION, TRSoftwareInstalled.COL_INSTALLED_DATE, search);
            }

            if (SoftwareInstalled?.DT != null)
            {
                DataView = SoftwareInstalled.DT.DefaultView;
                DataView.RowFilter = filters;
            }
            else
                DataView = null;

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            SelectItemTarget = dataRow;
            Messenger.Default.Send(this, MessageType.SelectItem);
        }
    }
}
