/*
 * Shows the supported-platforms table in a filterable grid. Show downloads through the injected
 * service, builds a DataTable from SupportedPlatforms and applies the current filter.
 * OnFilterChanged turns the compare filter and the search text into a DataView RowFilter, and
 * SetDisplayData applies it to the table's default view.
 */
using ImageInfo;
using ImageInfo.Interfaces;
using System.Data;
using System.Windows;

namespace ImagePal.ViewModel
{
    public class SupportedPlatformsViewModel : TRBaseViewModel
    {
        public ISupportedPlatformsService Service { get; }

        public SupportedPlatformsViewModel(ISupportedPlatformsService service) : base(false)
        {
            Service = service;
            // default to compare filter state with everything enabled.
            Filter = new CompareFilter()
            {
                InTarget = true,
                InBase = true,
                BothDiff = true,
                BothSame = true,
            };
            this.UseFilterChangedOnSearch = true;
        }

        public void Show()
        {
            Service.Download(false);
            // When no platform items are loaded, nothing is built and the view state stays as it
            // was.
            if (SupportedPlatforms.Items != null)
            {
                _dt = SupportedPlatforms.CreateTable(null);
                this.OnFilterChanged();

                // HasData reflects the unfiltered row count.
                HasData = _dt.Rows.Count > 0;
                IsSelected = true;
                UiVisibility = Visibility.Visible;
            }
        }

        protected override void OnFilterChanged()
        {
            Logger.Default.WriteLine("Updating supported platforms grid filters");
            Logger.Default.Indent(true);
            var searchText = TRService.Default.EscSqlLikeValue(this.LastSearchText);
            // Example: search text abc gives (compare filter) AND ((product-name column like
            // '%abc%') OR (OS column like '%abc%')), with CompareResultType in the compare filter
            // replaced by the family column. The text is escaped first because it goes inside the
            // quoted like pattern.
            var newFilter = string.Format("({0}) AND (({1} like '%{2}%') OR ({3} like '%{4}%'))", Filter.Generate(null).Replace("CompareResultType", SupportedPlatforms.ColFamily), ImageInfo.SupportedPlatforms.ColProductName, searchText, ImageInfo.SupportedPlatforms.ColOs, searchText);
            this.SetDisplayData(newFilter);
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Grid filters update completed");
        }

        DataTable _dt;

        System.Data.DataView _dv;
        public System.Data.DataView DataView
        {
            get => _dv;
            private set => Set(() => DataView, ref _dv, value);
        }

        public override void OnExportToCsv()
        {
        }

        public override void SetDisplayData(string filters)
        {
            // Rebuilds the table when it is missing or empty, so a filter change before Show still
            // has a table to filter.
            if (_dt == null || _dt.Rows.Count == 0)
            {
                _dt = SupportedPlatforms.CreateTable(null);
            }
            DataView = _dt.DefaultView;
            // RowFilter only hides rows in the default view; the table itself is unchanged.
            DataView.RowFilter = filters;
        }
    }
}
