/*
 * Backs the firmware tab. It exposes a TRFirmware object whose DT table is shown through a
 * DataView filtered by the base filter plus the last search text. It also exports the filtered
 * Name and Version columns to CSV and broadcasts row selection through the MvvmLight messenger.
 * SetDisplayData() applies the filter first, then sets HasData and ContentVisibility from the
 * table's row count.
 */
using System;
using System.Windows;
using System.Data;
using ImageInfo;
using GalaSoft.MvvmLight.Messaging;
using TRService = ImageInfo.TRService;
using GalaSoft.MvvmLight.Command;
using HPIAResources;

namespace ImagePal.ViewModel
{
    public class FirmwareViewModel : TRBaseViewModel
    {
        private TRFirmware _firmware;
        private DataView _dv;

        public TRFirmware Firmware
        {
            get { return this._firmware; }
            set
            {
                // When the new source carries a table, DataView is pointed at its DefaultView; a
                // null table leaves the old view in place.
                Set(() => this.Firmware, ref this._firmware, value);
                if (this._firmware?.DT != null)
                    this.DataView = this._firmware.DT.DefaultView;
            }
        }

        public DataView DataView
        {
            get { return this._dv; }
            set { Set(() => this.DataView, ref this._dv, value); }
        }


        public override void OnExportToCsv()
        {
            // Column names and localized headers are paired by position. The export holds only the
            // rows the current RowFilter lets through.
            var exportHdrs = new[]
            {
                new[] {"Name", "Version"},
                new[] {Strings.LIST_HDR_NAME, Strings.LIST_HDR_VERSION}
            };
            this._firmware.SaveToCSV(this.DataView.ToTable(false, exportHdrs[0]), exportHdrs[1], Strings.FIRMWARE);
        }

        public FirmwareViewModel()
            : base(true)
        {
            this.Firmware = new TRFirmware();
        }

        public void SetDisplayData()
        {
            this.SetDisplayData(null);

            Logger.Default.WriteLine("Setting up Firmware Tab information");

            if (this.Firmware?.DT?.Rows != null && this.Firmware.DT.Rows.Count > 0)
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
            Logger.Default.WriteLine("Setting up Firmware grid filter");

            this.UiVisibility = Visibility.Visible;

            // An empty or null argument means no caller filter, so the generated base filter is
            // used instead.
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            string search = string.IsNullOrEmpty(this.LastSearchText) ? null : TRService.Default.EscSqlLikeValue(this.LastSearchText);
            if (!string.IsNullOrEmpty(search))
            {
                // Example: filters "A" and search 1.2 give "(A) AND (Name like '%1.2%' OR Version
                // like '%1.2%')".
                filters = string.Format("({0}) AND ({1} like '%{3}%' OR {2} like '%{3}%')"
                                        , filters, "Name", "Version", search);
            }

            if (this.Firmware?.DT != null)
            {
                this.DataView = this.Firmware.DT.DefaultView;
                // Setting RowFilter on the table's DefaultView changes what every binding to that
                // view shows.
                this.DataView.RowFilter = filters;
            }
            else
                this.DataView = null;

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            this.SelectItemTarget = dataRow;
            // Subscribers registered for FirmwareViewModel with the SelectItem token receive this
            // instance.
            Messenger.Default.Send<FirmwareViewModel>(this, MessageType.SelectItem);
        }

    }
}
