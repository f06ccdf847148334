/*
 * Backs the drivers tab. It exposes a TRDevices object whose DT table feeds a bindable DataView,
 * and narrows that view with a row filter built from the base filter and the last search text. It
 * also exports the visible rows to CSV and broadcasts row selection through the MvvmLight
 * messenger. Call SetDisplayData() after DevicesInfo is loaded: it applies the filter, then sets
 * HasData and ContentVisibility from the row count.
 */
using ImageInfo;
using System.Data;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using TRService = ImageInfo.TRService;
using GalaSoft.MvvmLight.Command;
using HPIAResources;

namespace ImagePal.ViewModel
{
    public class DriversViewModel : TRBaseViewModel
    {
        private TRDevices _devicesInfo;
        private DataView _dv;

        public TRDevices DevicesInfo
        {
            get { return this._devicesInfo; }
            set
            {
                // Assigning a source with a table rebinds DataView to that table's DefaultView;
                // when DT is null the previous view stays.
                Set(() => this.DevicesInfo, ref this._devicesInfo, value);
                if (this._devicesInfo?.DT != null)
                    this.DataView = this._devicesInfo.DT.DefaultView;
            }
        }

        public DataView DataView
        {
            get { return this._dv; }
            private set { this.Set(() => this.DataView, ref this._dv, value); }
        }

        public DriversViewModel()
            : base(true)
        {
            this.DevicesInfo = new TRDevices();
        }

        public override void OnExportToCsv()
        {
            // Row 0 holds DT column names and row 1 the localized headers in the same order.
            // ToTable(false, ...) copies only rows passing the current RowFilter, so the export
            // matches the grid.
            string[][] exportHdrs = new[]
            {
                new[] {"ClassDesc", "FriendlyName", "DeviceId", "Manufacturer", "DriverProvider", "DriverDate", "DriverVersion"},
                new[] {Strings.LIST_HDR_CLASS_DESCRIPTION,Strings.LIST_HDR_DRIVER_NAME_DESC,Strings.LIST_HDR_DEVICE_ID,Strings.LIST_HDR_DEVICE_MANUFACTURER,Strings.LIST_HDR_DRIVER_PROVIDER,Strings.LIST_HDR_DRIVER_DATE,Strings.LIST_HDR_DRIVER_VERSION}
            };
            this.DevicesInfo.SaveToCSV(this.DataView.ToTable(false, exportHdrs[0]), exportHdrs[1], Strings.TAB_DRIVERS);
        }

        public void SetDisplayData()
        {
            // Null makes the overload fall back to Filter.Generate(). HasData is then judged on
            // the whole table, not on the filtered rows.
            this.SetDisplayData(null);
            Logger.Default.WriteLine("Setting up Drivers Tab information");

            if (this.DevicesInfo?.DT?.Rows != null && this.DevicesInfo.DT.Rows.Count > 0)
            {
                this.HasData = true;
                this.ContentVisibility = Visibility.Visible;
            }
            else
            {
                this.HasData = false;
                this.ContentVisibility = Visibility.Collapsed;
            }

        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Drivers grid filter");
            this.UiVisibility = Visibility.Visible;

            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            string search = string.IsNullOrEmpty(this.LastSearchText) ? null : TRService.Default.EscSqlLikeValue(this.LastSearchText);
            if (!string.IsNullOrEmpty(search))
            {
                // Example: filters "A" and search abc give "(A) AND (ClassDesc like '%abc%' OR ...
                // DriverVersion like '%abc%')", so the search narrows the base filter across all
                // seven columns.
                filters = string.Format("({0}) AND ({1} like '%{8}%' OR {2} like '%{8}%' OR {3} like '%{8}%'OR {4} like '%{8}%' OR {5} like '%{8}%' OR {6} like '%{8}%' OR {7} like '%{8}%')"
                                        , filters, "ClassDesc", "FriendlyName", "DeviceId", "Manufacturer", "DriverProvider", "DriverDate", "DriverVersion", search);
            }

            if (this.DevicesInfo?.DT != null)
            {
                this.DataView = this.DevicesInfo.DT.DefaultView;
                this.DataView.RowFilter = filters;
            }
            else
                this.DataView = null;

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            this.SelectItemTarget = dataRow;
            // Receivers registered for DriversViewModel with the SelectItem token get this
            // instance and read SelectItemTarget from it.
            Messenger.Default.Send<DriversViewModel>(this, MessageType.SelectItem);
        }

    }
}
