/*
 * Compares the BIOS settings section of a target configuration XML against a reference XML and
 * builds one result row per setting. Compare loads both documents, turns each into a sorted view
 * with GetDataView, and then makes two passes: each target setting is paired with a reference row
 * of the same Name and Path, and each reference setting not yet in the results is added on its
 * own. AddRowToTable merges the paired rows and assigns the compare state, including the rules
 * that mark settings as not compared. GetSummary and GetStatistics then count those states for
 * display and the HTML report. Find, IsPossibleValue and TargetSerialNumber query the finished
 * table, so they need Compare to have run first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

using HPIAResources;

namespace ImageInfo
{
    public class TRBIOSSettings : TRBase
    {
        #region Constants

        /// <summary>
        /// XPath of the section that XmlHelper.LoadConfig extracts from both the target and the
        /// reference document.
        /// </summary>
        public const string XPATH = "/ImagePal/BIOSSettings";
        /// <summary>
        /// Sort order used by Compare for both views: Path, then Name, then Value, so results are
        /// added to the table grouped by path.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "Path ASC, Name ASC, Value ASC";

        // Xml names
        public const string COL_NAME = "Name";
        /// <summary>
        /// These optional input columns are only copied when GetDataView reports them present in
        /// the source table.
        /// </summary>
        public const string COL_CLASS = "Class";
        public const string COL_PATH = "Path";
        public const string COL_VALUE = "Value";
        public const string COL_DISPLAYINUI = "DisplayInUI";
        public const string COL_ISREADONLY = "IsReadOnly";
        public const string COL_REQUIRESPHYSICALPRESENCE = "RequiresPhysicalPresence";

        // Result columns
        public const string COL_VALUE_TARGET = "ValueTarget";
        public const string COL_VALUE_BASE = "ValueBase";
        public const string COL_POSSIBLE_VALUES_TARGET = "PossibleValuesTarget";
        public const string COL_POSSIBLE_VALUES_BASE = "PossibleValuesBase";
        
        /// <summary>
        /// Class value that marks a password setting; AddRowToTable sets such rows to NotCompared.
        /// </summary>
        public const string CLASS_HPBIOS_PASSWORD = "HPBIOS_BIOSPassword";

        #endregion

        public static readonly string SecurePlatformManagement = "HP Secure Platform Management";
        public static readonly string EnhancedBiosAuthenticationMode = "Enhanced BIOS Authentication Mode";
        public static readonly string SecurePlatformManagementCurrentState = "Secure Platform Management Current State";

        public static readonly string ValueEnable = "Enable";
        public static readonly string ValueDisable = "Disable";
        public static readonly string ValueProvisioned = "Provisioned";
        public static readonly string ValueNotProvisioned = "Not provisioned";


        /// <summary>
        /// Names matched exactly and case-sensitively by IsSetupPassword.
        /// </summary>
        public static readonly string[] SetupPasswordNames = new string[] {"Setup Password"};


        #region Target data for display
        /// <summary>
        /// IsBIOSVersion only tests a name against the first entry of this array.
        /// </summary>
        private static string[] BIOSVersionNames = new string[] { "System BIOS Version", "BIOS Version & Date" };
        /// <summary>
        /// Either name identifies the row whose target value TargetSerialNumber returns.
        /// </summary>
        private static string[] SerialNumberNames = new string[] { "Serial Number", "Chassis Serial Number" };

        #endregion

        bool _BaseHasBIOSSettings = false;    // true if there are any base BIOS Settings

        public TRBIOSSettings() : base(null)
        {
        }

        /// <summary>
        /// Compares reference and target xml for a particular section.  Compares BIOS settings.
        /// </summary>
        /// <param name="xmlTarget">Target Xml document</param>
        /// <param name="xmlReference">Reference Xml document</param>
        /// <param name="error">error string describing the error</param>
        /// <param name="errorInTarget">true if the error occurred while opening the target xml</param>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference
            , out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            // The out parameters must be assigned on every path, so they get defaults before the
            // try block.
            Logger.Default.WriteLine("Analyzing BIOS Settings information");

            error = string.Empty;
            // Starts as true so a failure while loading the target is reported as a target error;
            // it becomes false once the target has loaded, so a later failure is attributed to the
            // reference.
            errorInTarget = true;
            DataSet dsTarget;
            DataSet dsRef;
            AdditionalColumns additionalColsTarget; // for UI use only
            AdditionalColumns additionalColsBase; // for UI use only

            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;

                dsRef = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // Either view is null when its document has no table with Name, Path and Value
            // columns; the matching flags then stay false.
            DataView dvTarget = GetDataView(dsTarget, out additionalColsTarget, DEFAULT_DATA_SORT);
            DataView dvRef = GetDataView(dsRef, out additionalColsBase, DEFAULT_DATA_SORT);

            NotifyGetDataView(callbacks, dvTarget, dvRef);

            // When MergeDT is set and a table already exists, rows from this comparison are
            // appended to it, and the second pass below also sees those earlier rows when it
            // checks for duplicates.
            if (DT == null ||
                !MergeDT)
            {
                DT = CreateResultsTable();
            }

            // Reset so a reference without settings reports not applicable in GetSummary, even
            // when the object is reused.
            _BaseHasBIOSSettings = false;

            if (dvTarget != null)
            {
                // First pass: every target row produces one result row, paired with a reference
                // row when one has the same Name and Path.
                for (int i = 0; i < dvTarget.Count; ++i)
                {
                    if (dsRef != null &&
                        dsRef.Tables.Count > 0)
                    {
                        // Name and Path pass through TRSrv.EscSqlValue before being quoted inside
                        // the DataTable filter expression.
                        string filter =
                            "Name = '" + TRSrv.EscSqlValue(dvTarget[i][COL_NAME].ToString()) + "' AND " +
                            "Path = '" + TRSrv.EscSqlValue(dvTarget[i][COL_PATH].ToString()) + "'";

                        // Every match has the same Path, so the sort does not change which path is
                        // chosen; if the reference has duplicate Name and Path rows, only the
                        // first is paired.
                        DataRow[] refDataRows = dsRef.Tables[0].Select(filter, "Path DESC");

                        if (!refDataRows.Any())
                        {
                            AddRowToTable(dvTarget[i].Row, additionalColsTarget
                                , null, additionalColsBase);
                        }
                        else
                        {
                            AddRowToTable(dvTarget[i].Row, additionalColsTarget
                                , refDataRows[0], additionalColsBase);
                        }
                    }
                    else
                    {
                        // With no reference table loaded, every target row becomes OnlyInTarget.
                        AddRowToTable(dvTarget[i].Row, additionalColsTarget, null, additionalColsBase);
                    }
                }
            }

            if (dvRef != null)
            {
                // Any reference row at all enables the counts in GetSummary; an empty reference
                // view shows not applicable.
                _BaseHasBIOSSettings = dvRef.Count > 0;

                for (int i = 0; i < dvRef.Count; ++i)
                {
                    // Second pass: reference rows are matched against the result table rather than
                    // the target view, so a setting already added in the first pass is not added
                    // twice.
                    string filter =
                        "Name = '" + TRSrv.EscSqlValue(dvRef[i][COL_NAME].ToString()) + "' AND " +
                        "Path = '" + TRSrv.EscSqlValue(dvRef[i][COL_PATH].ToString()) + "'";

                    if (!DT.Select(filter, "Path DESC").Any())
                    {
                        // A null target row makes AddRowToTable mark the row OnlyInBase.
                        AddRowToTable(null, additionalColsTarget, dvRef[i].Row, additionalColsBase);
                    }
                }
            }

            return true;
        }

        public override void GetRecommendations()
        {
            Logger.Default.WriteLine("Setting up recommendations for BIOS Settings");
            base.GetRecommendations();
        }

        /// <summary>
        /// Returns the list of allowed values for a setting, or null when there is none. It looks
        /// for the BIOSSetting_ValueList child relation of the row's table, takes only the first
        /// child row, and then follows its ValueList_Value relation. The first column of each value
        /// row becomes one entry. The result is null when either relation is absent or has no child
        /// rows.
        /// </summary>
        string[] SetPossibleValues(DataRow row)
        {
            // If the value list data relation exists
            string valueListRelation = "BIOSSetting_ValueList";

            // There is only 1 child rows for BIOSSetting_ValueList
            foreach (DataRelation dataRelation in row.Table.ChildRelations)
            {
                if (dataRelation.RelationName == valueListRelation)
                {
                    DataRow[] rowsList = row.GetChildRows(dataRelation);

                    // No value list for this setting; break leaves the outer loop and falls
                    // through to return null.
                    if (rowsList.Length == 0)
                        break;

                    string possibleValuesRelation = "ValueList_Value";
                    foreach (DataRelation dataRelation1 in rowsList[0].Table.ChildRelations)
                    {
                        if (dataRelation1.RelationName == possibleValuesRelation)
                        {
                            DataRow[] rowsValue = rowsList[0].GetChildRows(dataRelation1);

                            if (rowsValue.Length == 0)
                                break;

                            List<string> possibleValues = new List<string>();
                            foreach (DataRow valRow in rowsValue)
                            {
                                possibleValues.Add(valRow[0].ToString());
                            }

                            return possibleValues.ToArray();
                        }
                    }

                    // The value-list relation was found but had no ValueList_Value relation with
                    // rows, so the search stops instead of checking other relations.
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one result row from a target row, a base row, or both; at least one must be
        /// non-null. The base side is copied first and the target side second, so when both exist
        /// the target's Name, Path, Value, Class and flags win. Flags that cannot be read keep -1,
        /// which the rules at the end treat as hidden for DisplayInUI.
        /// </summary>
        void AddRowToTable(DataRow drTarget, AdditionalColumns additionalColumnsTarget, DataRow drBase, AdditionalColumns additionalColumnsBase)
        {
            DataRow dr = DT.NewRow();
            // BothSame is only a starting point. It stays BothSame only when both rows exist and
            // their values match; otherwise it becomes OnlyInBase, OnlyInTarget or BothDiff below.
            dr["CompareResultType"] = CompareResultType.BothSame;

            dr[COL_VALUE_TARGET] = string.Empty;
            dr[COL_VALUE_BASE] = string.Empty;
            dr[COL_POSSIBLE_VALUES_TARGET] = null;
            dr[COL_POSSIBLE_VALUES_BASE] = null;
            dr[COL_CLASS] = string.Empty;
            // -1 means the flag is unknown because the column is absent or empty. For DisplayInUI
            // it counts as hidden in the test further down, so such rows end as NotCompared.
            dr[COL_DISPLAYINUI] = -1;
            dr[COL_ISREADONLY] = -1;
            dr[COL_REQUIRESPHYSICALPRESENCE] = -1;

            if (drBase != null)
            {
                dr[COL_NAME] = drBase[COL_NAME];
                dr[COL_PATH] = drBase[COL_PATH];
                dr[COL_VALUE] = drBase[COL_VALUE];

                dr[COL_VALUE_BASE] = drBase[COL_VALUE];
                dr[COL_POSSIBLE_VALUES_BASE] = SetPossibleValues(drBase);

                // The Has flags come from GetDataView and prevent reading columns that the source
                // table does not contain.
                if (additionalColumnsBase.HasClass)
                {
                    dr[COL_CLASS] = drBase[COL_CLASS];
                }
                if (additionalColumnsBase.HasDisplayInUI && 
                    drBase[COL_DISPLAYINUI] != DBNull.Value)
                {
                    dr[COL_DISPLAYINUI] = drBase[COL_DISPLAYINUI];
                }
                if (additionalColumnsBase.HasIsReadOnly && 
                    drBase[COL_ISREADONLY] != DBNull.Value)
                {
                    dr[COL_ISREADONLY] = drBase[COL_ISREADONLY];
                }
                if (additionalColumnsBase.HasRequiresPhysicalPresence && 
                    drBase[COL_REQUIRESPHYSICALPRESENCE] != DBNull.Value)
                {
                    dr[COL_REQUIRESPHYSICALPRESENCE] = drBase[COL_REQUIRESPHYSICALPRESENCE];
                }

                if (drTarget == null)
                {
                    dr["CompareResultType"] = CompareResultType.OnlyInBase;
                }
            }

            if (drTarget != null)
            {
                dr[COL_NAME] = drTarget[COL_NAME];
                dr[COL_PATH] = drTarget[COL_PATH];
                dr[COL_VALUE] = drTarget[COL_VALUE];

                dr[COL_VALUE_TARGET] = drTarget[COL_VALUE];
                dr[COL_POSSIBLE_VALUES_TARGET] = SetPossibleValues(drTarget);

                if (additionalColumnsTarget.HasClass)
                {
                    dr[COL_CLASS] = drTarget[COL_CLASS];
                }
                if (additionalColumnsTarget.HasDisplayInUI && 
                    drTarget[COL_DISPLAYINUI] != DBNull.Value)
                {
                    dr[COL_DISPLAYINUI] = drTarget[COL_DISPLAYINUI];
                }
                if (additionalColumnsTarget.HasIsReadOnly && 
                    drTarget[COL_ISREADONLY] != DBNull.Value)
                {
                    dr[COL_ISREADONLY] = drTarget[COL_ISREADONLY];
                }
                if (additionalColumnsTarget.HasRequiresPhysicalPresence && 
                    drTarget[COL_REQUIRESPHYSICALPRESENCE] != DBNull.Value)
                {
                    dr[COL_REQUIRESPHYSICALPRESENCE] = drTarget[COL_REQUIRESPHYSICALPRESENCE];
                }

                if (drBase == null)
                {
                    dr["CompareResultType"] = CompareResultType.OnlyInTarget;
                }
            }

            // Reaching here with BothSame means both rows exist, so both are dereferenced.
            // Example: target "Enable" and base "Disable" give a joined display value from
            // CompareResult.JoinTargetAndReference and BothDiff.
            if ((CompareResultType)dr["CompareResultType"] == CompareResultType.BothSame)
            {
                if ((string)drBase[COL_VALUE] != (string)drTarget[COL_VALUE])
                {
                    dr[COL_VALUE] = CompareResult.JoinTargetAndReference(
                        drTarget[COL_VALUE].ToString(), drBase[COL_VALUE].ToString());

                    dr["CompareResultType"] = CompareResultType.BothDiff;
                }
            }

            // Don't compare hidden, read-only and password BIOSSettings
            string[] notRequiredSettings = { "system bios version", "bios version & date",
                "bios date", "product name", "asset tracking number", "ownership tag" };

            // A setting is excluded when it is hidden (DisplayInUI 0 or the -1 default), read-only
            // (IsReadOnly 1), or of the password class. If the reference is from HP, the exclusion
            // always applies. Otherwise, names in the list above keep their result. Example: a
            // read-only "Product Name" with a non-HP reference stays BothDiff or BothSame.
            if ((int)dr[COL_DISPLAYINUI] <= 0 || (int)dr[COL_ISREADONLY] > 0 
                || dr[COL_CLASS].ToString().CompareTo(CLASS_HPBIOS_PASSWORD) == 0)
            {
                if (TRSrv.ReferenceGeneralInfo.FromHP ||
                !notRequiredSettings.Contains(dr[COL_NAME].ToString().ToLower()))
                    dr["CompareResultType"] = CompareResultType.NotCompared;
            }

            // Don't show system-read only BIOSSettings
            string[] nameContain1 = { "file\\system information", "main\\system information", "security\\system ids" };
            // Path matching is a lowercase substring test, so any path containing one of these
            // segments is caught, with the same exception as above.
            foreach (string s in nameContain1)
            {
                if (dr[COL_PATH].ToString().ToLower().Contains(s))
                {
                    if (TRSrv.ReferenceGeneralInfo.FromHP ||
                    !notRequiredSettings.Contains(dr[COL_NAME].ToString().ToLower()))
                        dr["CompareResultType"] = CompareResultType.NotCompared;
                }
            }
            // Names containing any of these lowercase fragments are excluded in the same way; the
            // test is a substring match, so for instance "clear manufacturing error log" is
            // already matched by "manufacturing error log".
            string[] nameContain2 = {
                "mpm counter",  "mpm lock readiness",  "manufacturing programming mode",  "manufacturing error log",  "clear manufacturing error log",  "apply custom defaults and exit" , "apply factory defaults and exit", "save custom defaults", "save factory defaults", "restore security settings to factory defaults", "fingerprint reset on reboot", "update to test uuid"
            };
            foreach (string s in nameContain2)
            {
                if (dr[COL_NAME].ToString().ToLower().Contains(s))
                {
                    if (TRSrv.ReferenceGeneralInfo.FromHP ||
                    !notRequiredSettings.Contains(dr[COL_NAME].ToString().ToLower()))
                        dr["CompareResultType"] = CompareResultType.NotCompared;
                }
            }


            // The row is added only after all rules have run, so the second pass of Compare sees
            // its final Name and Path.
            DT.Rows.Add(dr);
        }

        /// <summary>
        /// Summary display for each category
        /// </summary>
        public struct SummaryDisplay
        {
            // Mismatched
            public string MismatchedCount { get; set; }
            /// <summary>
            /// Brushes and visibilities are set by GetSummary for the summary display.
            /// </summary>
            public Brush MismatchedColor { get; set; }
            public string MismatchedTooltip { get; set; }
            public Visibility MismatchedTooltipVisibility { get; set; }

            // Added setting
            public string AddedSettingCount { get; set; }
            public string AddedSettingTooltip { get; set; }
            public Visibility AddedSettingTooltipVisibility { get; set; }

            // Missing setting
            public string MissingSettingCount { get; set; }
            public string MissingSettingTooltip { get; set; }
            public Visibility MissingSettingTooltipVisibility { get; set; }

            // Required alignment
            public Brush AddedMissingColor { get; set; }
        }

        /// <summary>
        /// Records which optional columns a loaded table has; it is filled by GetDataView and read
        /// by AddRowToTable before touching those columns.
        /// </summary>
        public struct AdditionalColumns
        {
            #region Members

            public bool HasDisplayInUI;
            public bool HasIsReadOnly;
            public bool HasRequiresPhysicalPresence;
            public bool HasClass;

            #endregion
        }

        /// <summary>
        /// Get summary Display struct
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow)
        {
            // Counts come back as empty strings when zero; they are turned back into "0" below
            // unless the reference had no settings, in which case all three show NOT_APPLICABLE.
            TRBIOSSettings.Statistic statistic = GetStatistics();
            // The HTML fragment is rebuilt on every call, so it always reflects the current table.
            this.ResultsHtml = new StringBuilder();

            SummaryDisplay summaryDisplay = new SummaryDisplay()
            {
                MismatchedCount = _BaseHasBIOSSettings ? statistic.Mismatch == "" ? "0" : statistic.Mismatch : Strings.NOT_APPLICABLE,
                AddedSettingCount = _BaseHasBIOSSettings ? statistic.Added == "" ? "0" : statistic.Added : Strings.NOT_APPLICABLE,
                MissingSettingCount = _BaseHasBIOSSettings ? statistic.Missing == "" ? "0" : statistic.Missing : Strings.NOT_APPLICABLE,
                AddedMissingColor = TRBase.InfoColor
            };

            // Mismatches default to OK with no tooltip and switch to the info color and a visible
            // tooltip only for a real non-zero count; added and missing always use the info color.
            summaryDisplay.MismatchedColor = TRBase.OkColor;
            summaryDisplay.MismatchedTooltip = null;
            summaryDisplay.MismatchedTooltipVisibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(summaryDisplay.MismatchedCount)
                && summaryDisplay.MismatchedCount != Strings.NOT_APPLICABLE && summaryDisplay.MismatchedCount != "0")
            {
                summaryDisplay.MismatchedColor = TRBase.InfoColor;
                summaryDisplay.MismatchedTooltip = Strings.BIOS_SETTINGS_MISMATCHED_TOOLTIP;
                summaryDisplay.MismatchedTooltipVisibility = Visibility.Visible;
            }

            summaryDisplay.AddedSettingTooltip = null;
            summaryDisplay.AddedSettingTooltipVisibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(summaryDisplay.AddedSettingCount)
                && summaryDisplay.AddedSettingCount != Strings.NOT_APPLICABLE && summaryDisplay.AddedSettingCount != "0")
            {
                summaryDisplay.AddedSettingTooltip = Strings.BIOS_SETTINGS_ADDED_TOOLTIP;
                summaryDisplay.AddedSettingTooltipVisibility = Visibility.Visible;
            }

            summaryDisplay.MissingSettingTooltip = null;
            summaryDisplay.MissingSettingTooltipVisibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(summaryDisplay.MissingSettingCount)
                && summaryDisplay.MissingSettingCount != Strings.NOT_APPLICABLE && summaryDisplay.MissingSettingCount != "0")
            {
                summaryDisplay.MissingSettingTooltip = Strings.BIOS_SETTINGS_MISSING_TOOLTIP;
                summaryDisplay.MissingSettingTooltipVisibility = Visibility.Visible;
            }

            // Appends three report rows in a fixed order: mismatched, added, missing, each with
            // its color and the same count strings shown in the UI.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.MISMATCHED, ReportHTML.ItemColor(summaryDisplay.MismatchedColor),
                summaryDisplay.MismatchedCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.ADDED, ReportHTML.ItemColor(summaryDisplay.AddedMissingColor),
                summaryDisplay.AddedSettingCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.MISSING, ReportHTML.ItemColor(summaryDisplay.AddedMissingColor),
                summaryDisplay.MissingSettingCount);

            return summaryDisplay;
        }

        /// <summary>
        /// Create Target results table
        /// </summary>
        DataTable CreateResultsTable()
        {
            // Column types matter elsewhere: the possible-values columns hold string arrays for
            // IsPossibleValue, and the three flags are ints so AddRowToTable can compare them with
            // 0.
            DataColumn[] dtCols = new DataColumn[] {
                new DataColumn(COL_NAME, typeof (string)),
                new DataColumn(COL_PATH, typeof (string)),
                new DataColumn(COL_CLASS, typeof (string)),
                new DataColumn(COL_VALUE, typeof (string)),
                new DataColumn(COL_VALUE_TARGET, typeof (string)),
                new DataColumn(COL_VALUE_BASE, typeof (string)),
                new DataColumn(COL_POSSIBLE_VALUES_TARGET, typeof (string[])),
                new DataColumn(COL_POSSIBLE_VALUES_BASE, typeof (string[])),
                new DataColumn(COL_DISPLAYINUI, typeof (int)),
                new DataColumn(COL_ISREADONLY, typeof (int)),
                new DataColumn(COL_REQUIRESPHYSICALPRESENCE, typeof (int))
                
            };

            return CreateResultsTable(dtCols, false, false);
        }

        /// <summary>
        /// Counts stored as strings, where an empty string means zero.
        /// </summary>
        public struct Statistic
        {
            /// <summary>
            /// ValueTarget != ValueBase
            /// </summary>
            public string Mismatch;
            public string Missing; // highlight
            public string Added; // highlight
        }

        /// <summary>
        /// Get compare statistic of whole image
        /// </summary>
        Statistic GetStatistics()
        {
            // Missing counts rows present only in the target and Added counts rows present only in
            // the base. BothDiff rows are mismatches, and NotCompared rows are in none of the
            // counts.
            int missingCount = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInTarget).Length;
            int addedCount = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase).Length;
            int mismatchCount = DT.Select("CompareResultType = " + (int)CompareResultType.BothDiff).Length;

            Statistic statistic = new Statistic()
            {
                Mismatch = (mismatchCount == 0 ? string.Empty : mismatchCount.ToString()),
                Added = (addedCount == 0 ? string.Empty : addedCount.ToString()),
                Missing = (missingCount == 0 ? string.Empty : missingCount.ToString()),
            };

            // The overall result is set to Good whatever the counts are.
            this.OverallResult = CompareResultOverallType.Good;

            return statistic;
        }

        #region Static Methods


        /// <summary>
        /// Returns a view over the first table only when it has Name, Path and Value columns;
        /// otherwise it returns null. The out flags are cleared first so they are always assigned,
        /// and they are set only for a usable table.
        /// </summary>
        public static DataView GetDataView(DataSet ds, out AdditionalColumns additionalCols, string sort = DEFAULT_DATA_SORT)
        {
            DataView retVal = null;

            additionalCols.HasDisplayInUI = false;
            additionalCols.HasIsReadOnly = false;
            additionalCols.HasClass = false;
            additionalCols.HasRequiresPhysicalPresence = false;

            if (ds != null &&
                ds.Tables != null &&
                ds.Tables.Count > 0 &&
                ds.Tables[0].Columns.Contains(COL_NAME) &&
                 ds.Tables[0].Columns.Contains(COL_PATH) &&
                 ds.Tables[0].Columns.Contains(COL_VALUE)
               )
            {
                // An empty filter with CurrentRows keeps every current row and orders them by the
                // requested sort.
                retVal = new DataView(ds.Tables[0], string.Empty, sort, DataViewRowState.CurrentRows);
                additionalCols.HasDisplayInUI = ds.Tables[0].Columns.Contains(COL_DISPLAYINUI);
                additionalCols.HasIsReadOnly = ds.Tables[0].Columns.Contains(COL_ISREADONLY);
                additionalCols.HasClass = ds.Tables[0].Columns.Contains(COL_CLASS);
                additionalCols.HasRequiresPhysicalPresence = ds.Tables[0].Columns.Contains(COL_REQUIRESPHYSICALPRESENCE);
            }

            return retVal;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get Target Product.SerialNumber
        /// </summary>
        public string TargetSerialNumber
        {
            // Scans in table order and returns the target value of the first row whose name
            // exactly matches a serial-number name. That value is an empty string when the row
            // exists only in the base. Returns null when no row matches.
            get
            {
                foreach (DataRow dr in DT.Rows)
                {
                    if (SerialNumberNames.Contains(dr[COL_NAME].ToString()))
                        return dr[COL_VALUE_TARGET].ToString();
                }

                return null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Find setting based on setting name and value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public DataRow Find(string name, string value, string path)
        {
            // Name, value and path are compared case-insensitively. A null value or path matches
            // anything, and a null or empty name returns null. The value is compared with the
            // target side only.
            if (!string.IsNullOrEmpty(name))
            {
                foreach (DataRow dr in DT.Rows)
                {
                    if (string.Compare(dr[COL_NAME].ToString(), name, true) == 0)
                    {
                        if (value == null ||
                            string.Compare(dr[COL_VALUE_TARGET].ToString(), value, true) == 0)
                        {
                            if (path == null ||
                                string.Compare(dr[COL_PATH].ToString(), path, true) == 0)
                            {
                                return dr;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Check if setting's possible value meet target
        /// </summary>
        /// <param name="name"></param>
        /// <param name="possibleValue"></param>
        public bool IsPossibleValue(string name, string possibleValue, string path)
        {
            // Looks at every row with the given name and, if supplied, path, and returns true as
            // soon as one lists possibleValue among its target's allowed values. A null
            // possibleValue only checks that such a row exists, and the match on the value itself
            // is case-sensitive.
            if (!string.IsNullOrEmpty(name))
            {
                foreach (DataRow dr in DT.Rows)
                {
                    if (string.Compare(dr[COL_NAME].ToString(), name, true) == 0)
                    {
                        if (path == null ||
                            string.Compare(dr[COL_PATH].ToString(), path, true) == 0)
                        {
                            if (possibleValue == null)
                                return true;

                            // A cell that was never filled reads as DBNull, which cannot be cast
                            // to a string array.
                            string[] possibleValues = dr[COL_POSSIBLE_VALUES_TARGET] is DBNull ? 
                                null : (string[])dr[COL_POSSIBLE_VALUES_TARGET];
                            if (possibleValues != null && possibleValues.Contains<string>(possibleValue))
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check if data row is for BIOSVersion
        /// </summary>
        /// <param name="row"></param>
        public static bool IsBIOSVersion(DataRow row)
        {
            // Name must equal BIOSVersionNames[0]
            if (row == null ||
                !row.Table.Columns.Contains(COL_NAME) ||
                row[COL_NAME] == null)
                return false;

            // The check is exact and case-sensitive after the null and empty guards.
            string value = row[COL_NAME].ToString();

            if (string.IsNullOrEmpty(value))
                return false;

            foreach (string s in BIOSVersionNames)
            {
                if (value == BIOSVersionNames[0])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Check if setting name is one of the setup password names
        /// </summary>
        /// <param name="name"></param>
        public static bool IsSetupPassword(string name)
        {
            // Null or empty names are never setup passwords.
            if (string.IsNullOrEmpty(name))
                return false;

            return SetupPasswordNames.Any<string>(n => name == n);
        }

        /// <summary>
        /// Input pattern: Feature.Major version.Minor version, optionally followed by text after a space.
        /// When all three parts are numeric, the feature part is returned in verFeature
        /// and removed from the result.
        /// F.08 => F.08
        /// </summary>
        /// <param name="cvaVer"></param>
        public static string MajorMinorFromCVA(string cvaVer, out int verFeature)
        {
            // -1 signals that no numeric feature part was found.
            verFeature = -1;

            // Only the text before the first space is used, so "1.08.00 extra" becomes "1.08.00".
            string[] cvaVer1 = cvaVer.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (cvaVer1.Length > 0) cvaVer = cvaVer1[0];
            //some cva string can be as follows: CVA033.4B.2200-1.6.1.014    
            
            string[] parts = cvaVer.Split('.');
            
            if (parts != null && parts.Length >= 3)
            {
                int i = 0;
                int j = 0;
                int k = 0;
                if (int.TryParse(parts[0], out i) &&
                    int.TryParse(parts[1], out j) &&
                    int.TryParse(parts[2], out k))
                {
                    // Only the first segment is removed; any parts after the third remain in the
                    // result.
                    int ind = cvaVer.IndexOf('.');
                    verFeature = i;
                    cvaVer = cvaVer.Substring(ind + 1);
                }
            }

            return cvaVer;
        }

        /// <summary>
        /// Convert major_minor version from hexidecimal to decimal
        /// </summary>
        /// <param name="majorMinorVer"></param>
        public static string MajorMinorVersionToDecimal(string majorMinorVer)
        {
            // Null or empty input yields an empty string; any input without exactly two
            // dot-separated parts is returned as is.
            if (string.IsNullOrEmpty(majorMinorVer))
                return string.Empty;

            string[] tokens = majorMinorVer.Split('.');

            if (tokens.Length != 2)
                return majorMinorVer;

            int major = -1;
            int minor = -1;
            try
            {
                // Each part is parsed as base 16. Any parse failure resets both numbers to -1, so
                // the input is returned unchanged.
                major = Convert.ToInt32(tokens[0], 16);
                minor = Convert.ToInt32(tokens[1], 16);
            }
            catch
            {
                major = minor = -1;
            }

            if (major >= 0 && minor >= 0)
            {
                // Example: "0A.1F" gives 10 and 31, which are formatted as "10.31". D2 pads to at
                // least two digits, so "A.5" becomes "10.05".
                return major.ToString("D2") + "." + minor.ToString("D2");
            }

            return majorMinorVer;
        }

        /// <summary>
        /// Convert major_minor version from decimal to hexidecimal
        /// </summary>
        /// <param name="majorMinorVer"></param>
        public static string MajorMinorVersionToHex(string majorMinorVer)
        {
            // The same guards as the hexadecimal-to-decimal conversion; input without exactly two
            // dot-separated parts is returned as is.
            if (string.IsNullOrEmpty(majorMinorVer))
                return string.Empty;

            string[] tokens = majorMinorVer.Split('.');

            if (tokens.Length != 2)
                return majorMinorVer;

            int major = -1;
            int minor = -1;
            try
            {
                // Parts are parsed as decimal. A parse failure gives -1 for both, and a negative
                // part such as "-1.2" also fails the check below, so the original string is
                // returned.
                major = Convert.ToInt32(tokens[0]);
                minor = Convert.ToInt32(tokens[1]);
            }
            catch
            {
                major = minor = -1;
            }

            if (major >= 0 && minor >= 0)
            {
                // Example: "10.31" becomes "0A.1F". X2 uses uppercase and pads to two digits, and
                // larger numbers simply use more digits.
                return major.ToString("X2") + "." + minor.ToString("X2");
            }

            return majorMinorVer;
        }

        #endregion
    }
}
