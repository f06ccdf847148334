/*
 * Prepares the BIOS settings grid. Assigning BiosSettings points DataView at its table's default
 * view. SetDisplayData combines the compare filter with a search over Name, Path and Value into
 * that view's row filter, then sets HasData and content visibility from the row count. SelectItem
 * stores a row and which comparison groups to select, then notifies listeners through the
 * messenger. CSV export writes the view's Name, Path and Value columns with localized headers.
 */
using System.Data;
using System.Windows;

using GalaSoft.MvvmLight.Messaging;

using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
  /// <summary>
  /// Captures and format BIOS settings data for display.
  /// </summary>
  public class BiosSettingsViewModel : TRBaseViewModel
  {
    private TRBIOSSettings _biosSettings;
    /// <summary>
    /// BiosSettings property.
    /// </summary>
    public TRBIOSSettings BiosSettings
    {
      get { return _biosSettings; }
      set
      {
        Set(() => BiosSettings, ref _biosSettings, value);
        // A null table leaves the previous DataView in place.
        if (_biosSettings?.DT != null)
          DataView = _biosSettings.DT.DefaultView;
      }
    }

    public bool SelectItemBothDiff { get; private set; } = false;
    public bool SelectItemInTarget { get; private set; } = false;
    public bool SelectItemInBase { get; private set; } = false;

    public BiosSettingsViewModel() : base(true)
    {
      BiosSettings = new TRBIOSSettings();
      // The UI stays hidden until SetDisplayData(string) makes it visible.
      UiVisibility = Visibility.Collapsed;
    }

    /// <summary>
    /// DataView.
    /// </summary>
    private DataView _dv;
    /// <summary>
    /// DataView access method for BIOS settings
    /// </summary>
    public DataView DataView
    {
      get { return _dv; }
      private set { Set(() => DataView, ref _dv, value); }
    }

    public override void OnExportToCsv()
    {
      string[][] headers =
      {
          new string[] { "Name", "Path", "Value" },
          new string[] { Strings.LIST_HDR_NAME, Strings.LIST_HDR_PATH, Strings.LIST_HDR_VALUE }
      };

      BiosSettings.SaveToCSV(DataView.ToTable(false, headers[0]), headers[1], Strings.TAB_BIOS_SETTINGS);
    }

    /// <summary>
    /// Initializes DataView on demand
    /// </summary>
    public void SetDisplayData()
    {
      // Passing null makes the override build the filter from Filter.Generate().
      SetDisplayData(null);

      Logger.Default.WriteLine("Setting up BIOS Settings Tab information");

      if (BiosSettings?.DT?.Rows != null && BiosSettings.DT.Rows.Count > 0)
      {
        HasData = true;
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
      Logger.Default.WriteLine("Setting up BIOS Settings grid filter");

      UiVisibility = Visibility.Visible;
      // A null or empty filter is replaced by the generated compare filter.
      filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;

      string search = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
      if (!string.IsNullOrEmpty(search))
        filters = string.Format("({0}) AND ({1} like '%{4}%' OR {2} like '%{4}%' OR {3} like '%{4}%')", filters, "Name", "Path", "Value", search);

      if (BiosSettings?.DT != null)
      {
        DataView = BiosSettings.DT.DefaultView;
        DataView.RowFilter = filters;
      }
      else
        DataView = null;

      Logger.Default.WriteLine("Grid filters update completed");
    }

    public void SelectItem(DataRow dataRow)
    {
      SelectItemTarget = dataRow;
      // The message carries this view model, so receivers can read SelectItemTarget.
      Messenger.Default.Send(this, MessageType.SelectItem);
    }

    public void SelectItem(DataRow dataRow, bool selectBothDiff, bool selectInTarget = false, bool selectInBase = false)
    {
      // The flags are set before the message is sent, so receivers of the select message see the
      // current values.
      SelectItemBothDiff = selectBothDiff;
      SelectItemInTarget = selectInTarget;
      SelectItemInBase = selectInBase;

      SelectItem(dataRow);

      // The filter-change notice follows the select message, so listeners can reapply filters
      // after the row is chosen.
      Messenger.Default.Send(new NotificationMessage(this, string.Empty), FilterChangeNotificationToken);
    }
  }
}
