/*
 * Builds the advisories grid for display. SetDisplayData() turns the compare filter into a row
 * filter and applies it, with any search text, to the advisory table's default view. It then
 * copies the filtered rows into a list grouped by type, and sets HasData and visibility from the
 * row count. DataView and Collection are exposed through change-notifying properties. CSV export
 * writes three columns of the current view with localized headers. A double click opens a
 * document's web link.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Data;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
  public class AdvisoriesViewModel : TRBaseViewModel
  {
    /// <summary>
    /// Advisories property.
    /// </summary>
    public TRAdvisory Advisories { get; set; }

    /// <summary>
    /// DataView.
    /// </summary>
    private DataView _dv;
    /// <summary>
    /// DataView access method for Advisories
    /// </summary>
    public DataView DataView
    {
      get { return _dv; }
      // MvvmLight's Set raises PropertyChanged only when the value changes, so bound controls
      // refresh on each new view.
      private set { Set(() => DataView, ref _dv, value); }
    }

    private ListCollectionView _collection;
    public ListCollectionView Collection
    {
      get { return _collection; }
      private set { Set(() => Collection, ref _collection, value); }
    }

    public override void OnExportToCsv()
    {
      // The first row names the DataView columns to keep, in this order. The second row gives the
      // localized header written for each of them.
      string[][] headers =
      {
          new string[] { "Type", "LastUpdatedFormatted", "Title" },
          new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE }
      };

      Advisories.SaveToCSV(DataView.ToTable(false, headers[0]), headers[1], Strings.ADVISORIES);
    }

    /// <summary>
    /// Opens the web link of a CDS document
    /// </summary>
    private RelayCommand<CDSPlusDoc> _onMouseDoubleClick;
    public RelayCommand<CDSPlusDoc> MouseDoubleClickCommand
    {
      get
      {
        // The command is created on first access and the same instance is returned afterwards.
        return _onMouseDoubleClick ?? (_onMouseDoubleClick = new RelayCommand<CDSPlusDoc>((doc) =>
          {
            // A double click does nothing when no document is passed or no advisories are loaded.
            if (doc != null && HasData)
            {
              try
              {
                string weblink = doc.WebLink();
                if (!string.IsNullOrEmpty(weblink))
                {
                  Logger.Default.WriteLine("Launching CDS doc link '{0}'", weblink);
                  System.Diagnostics.Process.Start(weblink);
                }
              }
              catch (Exception ex)
              {
                // A failure getting or launching the link is logged and swallowed, so the view
                // stays usable.
                Logger.Default.HandledException(ex);
              }
            }
          }));
      }
    }

    public AdvisoriesViewModel() : base(true)
    {
      Advisories = new TRAdvisory();
      // The default filter is created only if the base constructor left none, and it shows all
      // three comparison groups.
      if (Filter == null)
      {
        Filter = new CompareFilter()
        {
          InTarget = true,
          BothDiff = true,
          InBase = true
        };
      }
    }

    public void SetDisplayData()
    {
      SetDisplayData(Filter.Generate());

      // A missing table or missing rows counts the same as zero rows, which collapses the UI.
      if (Advisories?.DT?.Rows != null && Advisories.DT.Rows.Count > 0)
      {
        HasData = true;
        UiVisibility = Visibility.Visible;
        ContentVisibility = Visibility.Visible;
      }
      else
      {
        HasData = false;
        UiVisibility = Visibility.Collapsed;
        ContentVisibility = Visibility.Collapsed;
      }
    }

    public override void SetDisplayData(string filters)
    {
      Logger.Default.WriteLine("Setting up advisories grid filter");

      DataView dv = null;
      ListCollectionView collection = null;
      if (Advisories?.DT != null)
      {
        dv = Advisories.DT.DefaultView;
        dv.RowFilter = filters;

        // With search text present, the title search is added to the type filter, so a
        // search stays within the filtered types.
        if (!string.IsNullOrEmpty(LastSearchText))
        {
          // For example, the search "USB" gives "Title like '%USB%'". With the filter "Type='A'"
          // the row filter becomes "(Type='A') AND (Title like '%USB%')".
          string search = string.Concat("Title like '%", TRService.Default.EscSqlLikeValue(LastSearchText), "%'");
          dv.RowFilter = string.IsNullOrWhiteSpace(filters) ? search : string.Concat("(", filters, ") AND (", search, ")");
        }
        dv.Sort = TRAdvisory.DEFAULT_DATA_SORT;

        List<TRAdvisory.AdvisoryData> data = new List<TRAdvisory.AdvisoryData>();
        // This is filled only after RowFilter and Sort are set on the table's default view.
        Advisories.GetDataFromCurrentDT(data);

        collection = new ListCollectionView(data);
        collection.GroupDescriptions.Add(new PropertyGroupDescription("type", new AdvisoryTypeConverter()));

        // The list is also filtered on title, case-insensitively in the current culture.
        if (!string.IsNullOrEmpty(LastSearchText))
          collection.Filter = (a) =>
          {
            var ad = a as TRAdvisory.AdvisoryData;
            return ad != null && ad.title.IndexOf(LastSearchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
          };
      }

      // Both properties become null when there is no table, which clears the bound grid.
      DataView = dv;
      Collection = collection;

      Logger.Default.WriteLine("Grid filters update completed");
    }

    /// <summary>
    /// Passes the type string through unchanged as the group key. ConvertBack throws, so the
    /// converter works one way only.
    /// </summary>
    class AdvisoryTypeConverter : IValueConverter
    {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
        return (string)value;
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
        throw new NotSupportedException();
      }
    }
  }
}
