/*
 * Backs a grid of installed QFE rows by exposing the Qfes table's DefaultView as DataView. That
 * view is narrowed by a row filter built from Filter plus the search text, and it is exported to
 * CSV under localized headers. SetDisplayData() refreshes the filter and then decides whether the
 * tab shows content.
 */
using GalaSoft.MvvmLight;
using HPIAResources;
using ImageInfo;
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace ImagePal.ViewModel
{
    public class QfeViewModel : TRBaseViewModel
    {
        private TRQFEs _qfeInstalled = new TRQFEs();
        private DataView _dv;

        public TRQFEs Qfes
        {
            get { return _qfeInstalled; }
            set
            {
                // Change notification for Qfes is raised before the view swap; a null table leaves
                // the previous DataView in place.
                Set(() => Qfes, ref _qfeInstalled, value);
                if (_qfeInstalled?.DT != null)
                {
                    DataView = _qfeInstalled.DT.DefaultView;
                }
            }
        }

        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        public QfeViewModel() : base(true) { }

        public override void OnExportToCsv()
        {
            // Row 0 names the table columns to project for export, and row 1 gives the matching
            // localized headers in the same order. The first header is recased to a capital
            // followed by lowercase, so "ID" would become "Id".
            string[][] headersMap = new string[][]
            {
                new string[] { "ID", "Description", "FixComments", "InstallDate" },
                new string[] {
                    Strings.LIST_HDR_ID.First().ToString().ToUpper() + string.Join("", Strings.LIST_HDR_ID.ToLower().Skip(1)),
                    Strings.LIST_HDR_DESCRIPTION,
                    Strings.LIST_HDR_FIX_COMMENTS,
                    Strings.LIST_HDR_INSTALLED_DATE
                }
            };

            Qfes.SaveToCSV(DataView.ToTable(false, headersMap[0]), headersMap[1], Strings.QFES);
        }

        public void SetDisplayData()
        {
            SetDisplayData(null);
            Logger.Default.WriteLine("Setting up QFE Tab information");
            // Content shows only when the reference info is not FromHP and the table has at least
            // one row; a null table or zero rows takes the else branch.
            if (!TRService.Default.ReferenceGeneralInfo.FromHP && Qfes?.DT?.Rows != null && Qfes.DT.Rows.Count > 0)
            {
                HasData = true;
                UiVisibility = Visibility.Visible;
                ContentVisibility = Visibility.Visible;
            }
            else
            {
                HasData = false;
                ContentVisibility = Visibility.Collapsed;
            }
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up QFE grid filter");

            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            var lstr = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(lstr))
            {
                // The search clause is ANDed with the base filter across four columns; base X with
                // search KB5 gives (X) AND (ID like '%KB5%' OR ...).
                filters = $"({filters}) AND (ID like '%{lstr}%' OR Description like '%{lstr}%' OR FixComments like '%{lstr}%' OR InstallDate like '%{lstr}%')";
            }

            if (Qfes?.DT != null)
            {
                DataView = Qfes.DT.DefaultView;
                DataView.RowFilter = filters;
            }
            else
            {
                DataView = null;
            }

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            // The target is stored before sending, so recipients registered for QfeViewModel with
            // the SelectItem token can read it from the instance they receive.
            SelectItemTarget = dataRow;
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<QfeViewModel>(this, TRBaseViewModel.MessageType.SelectItem);
        }
    }
}
