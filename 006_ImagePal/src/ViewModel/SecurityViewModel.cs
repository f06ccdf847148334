/*
 * Drives a security tab with two grids, one for settings from SecurityCenter.DT and one for
 * certificates from SecurityCenter.DTCertificates. SetDisplayData(string) binds both tables'
 * default views but applies the row filter only to certificates. That filter combines the
 * comparison Filter, or a yellow-bang filter, with the search text. SetDisplayData() calls it
 * first, then shows each grid from its row count and hides both in the analysis workflow. CSV
 * export writes only the certificate columns from the filtered view.
 */
using GalaSoft.MvvmLight;
using HPIAResources;
using ImageInfo;
using System.Data;
using System.Windows;

namespace ImagePal.ViewModel
{
    public class SecurityViewModel : TRBaseViewModel
    {
        private TRSecurityCenter _securityCenter = new TRSecurityCenter();
        private DataView _dvSecuritySettings;
        private DataView _dvCertificates;
        private Visibility _securitySettingsVisibility = Visibility.Collapsed;
        private Visibility _certificatesVisibility = Visibility.Collapsed;

        public TRSecurityCenter SecurityCenter
        {
            get { return _securityCenter; }
            set { Set(() => SecurityCenter, ref _securityCenter, value); }
        }

        public DataView SecuritySettingsDataView
        {
            get { return _dvSecuritySettings; }
            private set { Set(() => SecuritySettingsDataView, ref _dvSecuritySettings, value); }
        }

        public DataView CertificatesDataView
        {
            get { return _dvCertificates; }
            private set { Set(() => CertificatesDataView, ref _dvCertificates, value); }
        }

        public Visibility SecuritySettingsVisibility
        {
            get { return _securitySettingsVisibility; }
            private set { Set(() => SecuritySettingsVisibility, ref _securitySettingsVisibility, value); }
        }

        public Visibility CertificatesVisibility
        {
            get { return _certificatesVisibility; }
            private set { Set(() => CertificatesVisibility, ref _certificatesVisibility, value); }
        }

        public SecurityViewModel() : base(true)
        {
            // A default filter is created only if the base constructor left Filter null, starting
            // with BothSame on and YellowBang off.
            if (Filter == null)
            {
                Filter = new CompareFilter { BothSame = true, YellowBang = false };
            }
        }

        protected override void OnFilterChanged()
        {
            if (Filter.YellowBang)
            {
                // CompareResultType is compared as its integer value, since the RowFilter
                // expression holds no enum names.
                var yfilter = $"CompareResultType = {((int)CompareResultType.YellowBang).ToString()}";
                // Here the search clause is always appended over seven certificate columns, and
                // the resulting string is passed in directly, so SetDisplayData(string) skips
                // Filter.Generate().
                var filter = $"({yfilter}) AND (Location like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Store like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Name like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Issuer like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Thumbprint like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR HasPrivateKey like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Comments like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%')";
                SetDisplayData(filter);
            }
            else
            {
                // Leaving yellow-bang mode forces BothSame back on before the filter is
                // regenerated.
                Filter.BothSame = true;
                SetDisplayData(null);
            }
        }

        public void SetDisplayData()
        {
            // In the analysis workflow both grids stay collapsed whatever their row counts.
            bool isOfflineImagepal = TRBase.WorkFlow == WorkFlow.Analysis;
            SetDisplayData(null);
            Logger.Default.WriteLine("Setting up Security Tab information");
            // Each grid is shown only when its own table has rows, and the tab counts as having
            // data if either grid is shown.
            CertificatesVisibility = SecurityCenter.DTCertificates.Rows.Count > 0 && !isOfflineImagepal ? Visibility.Visible : Visibility.Collapsed;
            SecuritySettingsVisibility = SecurityCenter.DT.Rows.Count > 0 && !isOfflineImagepal ? Visibility.Visible : Visibility.Collapsed;
            if (CertificatesVisibility == Visibility.Visible || SecuritySettingsVisibility == Visibility.Visible)
            {
                HasData = true;
                UiVisibility = Visibility.Visible;
                ContentVisibility = Visibility.Visible;
            }
            else
            {
                HasData = false;
                // With no visible grid, the whole tab UI is collapsed as well.
                UiVisibility = Visibility.Collapsed;
                ContentVisibility = Visibility.Collapsed;
            }
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Certificates grid filter");
            // Views are reassigned on every call so they follow the current SecurityCenter tables.
            SecuritySettingsDataView = SecurityCenter.DT.DefaultView;
            CertificatesDataView = SecurityCenter.DTCertificates.DefaultView;
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            var lstr = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(lstr))
            {
                filters = $"({filters}) AND (Location like '%{lstr}%' OR Store like '%{lstr}%' OR Name like '%{lstr}%' OR Issuer like '%{lstr}%' OR Thumbprint like '%{lstr}%' OR HasPrivateKey like '%{lstr}%' OR Comments like '%{lstr}%')";
            }

            // Only the certificate view gets the filter, and the settings view stays unfiltered.
            // The filter is set on the table's shared DefaultView, so other bindings to it see the
            // same rows.
            CertificatesDataView.RowFilter = filters;

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public override void OnExportToCsv()
        {
            // The column names select and order the exported certificate columns, and the second
            // row gives the localized header for each in the same position.
            string[][] headersMap = new string[][]
            {
                new string[] { "Location", "Store", "Name", "Issuer", "Thumbprint", "HasPrivateKey", "Comments"},
                new string[] {
                    Strings.LIST_HDR_LOCATION,
                    Strings.LIST_HDR_STORE,
                    Strings.LIST_HDR_NAME,
                    Strings.LIST_HDR_ISSUER,
                    Strings.LIST_HDR_THUMBPRINT,
                    Strings.LIST_HDR_HASPRIVATEKEY,
                    Strings.LIST_HDR_COMMENTS
                }
            };

            SecurityCenter.SaveToCSV(CertificatesDataView.ToTable(false, headersMap[0]), headersMap[1], Strings.CERTIFICATES);
        }
    }
}
