/*
 * Compares system information from two captured XML reports, a target system and a base system,
 * and builds a results table with one row per property. Each row holds both values and a
 * comparison result. Compare loads the SystemInfo/System section of each report, then adds rows in
 * a fixed order, converting BIOS version strings and deriving missing release IDs as it goes.
 * GetRecommendations is meant to run after Compare: it reconciles BIOS Version 2 and solution
 * softpaqs with the BIOS Version row, then applies knowledge-base BIOS entries to raise update or
 * critical recommendations. GetSummary and BIOSVersions read the finished table, and two static
 * properties query WMI on the local machine.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Data;
using System.Windows;
using System.Windows.Media;
using HPIAResources;
using Microsoft.Win32;
using System.IO;

namespace ImageInfo
{
    /// <summary>
    /// Result holder for the system section: DT holds one row per property, OverallResult collects
    /// the worst status, and SecureBoot, TPM and DotNetFramework carry extra target-only details.
    /// </summary>
    public class TRSystemInfo : TRBase
    {
        /// <summary>
        /// Column names of the results table: the property label, the target (customer) value and
        /// the base (reference) value.
        /// </summary>
        public const string COL_PROPERTY = "Property";
        public const string COL_TARGET_SYSTEM = "CustomerSystem";
        public const string COL_BASE_SYSTEM = "BaseSystem";

        /// <summary>
        /// Row labels written into the Property column. ResultRow also uses them inside a quoted
        /// filter expression, so a label must not contain a single quote.
        /// </summary>
        public const string PROP_NAME_COMPUTER_NAME = "Computer Name", PROP_NAME_PRODUCT_NAME = "Product Name",
                            PROP_NAME_SYSTEM_ID = "System ID", PROP_NAME_SERIAL_NUMBER = "SerialNumber",
                            PROP_NAME_SYSTEM_FAMILY = "System Family",
                            PROP_NAME_SKU_NUMBER = "SKU Number",PROP_NAME_BIOS_VERSION = "BIOS Version",
                            PROP_NAME_BIOS_VERSION2 = "BIOS Version 2",
                            PROP_NAME_BIOS_DATE = "BIOS Date",
                            PROP_NAME_TOTAL_MEMORY = "Total Memory (RAM)",
                            PROP_NAME_OS_DESCRIPTION = "OS Description",
                            PROP_NAME_OS_VERSION = "OS Version",PROP_NAME_OS_BUILD_NUMBER = "OS Build Number",
                            PROP_NAME_OS_ARCHITECTURE = "OS Architecture",PROP_NAME_SERVICE_PACK = "Service Pack",
                            PROP_NAME_EDITION_ID = "Edition ID", PROP_NAME_RELEASE_ID = "Release ID",
                            PROP_NAME_OS_UI_LANGUAGE = "OS UI Language",
                            PROP_NAME_UEFI = "UEFI",
                            PROP_NAME_CONNECTED_STANDBY = "Connected Standby",
                            PROP_NAME_FEATURES = "Features"
                            ;
        /// <summary>
        /// Filled by LoadMiscTargetInfo from the target report only, after the property rows are
        /// built.
        /// </summary>
        public InfoSystemSecureBoot SecureBoot { get; private set; }
        public InfoTPM TPM { get; private set; }
        public InfoDotNet DotNetFramework { get; private set; }
        /// <summary>
        /// Marker that separates a free-form BIOS string from its version number.
        /// AdjustedBiosVersion2 rewrites other spellings to it, and VersionFromFreeFormBIOSString
        /// cuts the string just after it.
        /// </summary>
        const string VER = "Ver.";
        /// <summary>
        /// Target BIOS Version 2 string after AdjustedBiosVersion2, before the version part is cut
        /// out. Compare clears it before the rows are rebuilt.
        /// </summary>
        public string BIOSVersion2Raw { get; private set; }

        /// <summary>
        /// Target-side values and display states for the summary view, filled by GetSummary.
        /// Visibility members that are never assigned keep the enum default, Visible.
        /// </summary>
        public struct SummaryDisplay
        {
            public string SummaryTitle { get; set; }
            public string ComputerName { get; set; }
            public string ProductName { get; set; }
            public string SystemId { get; set; }
            public string SerialNumber { get; set; }
            public string BiosVersion { get; set; }
            public Brush BiosVersionColor { get; set; }
            public int CompareResultType { get; set; }
            public Visibility OutOfDateBiosIconVisibility { get; set; }
            public string BiosDate { get; set; }
            public string Ram { get; set; }
            public string OsDescription { get; set; }
            public string OsVersion { get; set; }
            public string OsBits { get; set; }
            public string OsServicePack { get; set; }
            public Visibility OsServicePackVisibility { get; set; }
        }

        /// <summary>
        /// Loads both reports, then adds one row per property to DT, building a new table unless
        /// merging. On failure it returns false, sets error, and uses errorInTarget to show which
        /// report caused it.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget,StreamReader xmlReference,out string error,out bool errorInTarget,object param = null,TRBase.CompareCallbacks callbacks = null)
        {
            error = string.Empty;

            Logger.Default.WriteLine("Analyzing System information");
            // Starts as true so that a failure while loading the target report, including an
            // exception, is blamed on the target.
            errorInTarget = true;
            DataSet dsTarget, dsReference;

            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, "/ImagePal/SystemInfo/System");
                if (dsTarget == null || dsTarget.Tables.Count <= 0)
                {
                    error = Strings.ERROR_NOT_ENOUGH_DATA;
                    return false;
                }

                // The target loaded, so any failure from here on concerns the reference report.
                errorInTarget = false;

                dsReference = XmlHelper.LoadConfig(xmlReference, "/ImagePal/SystemInfo/System");
                if (dsReference == null || dsReference.Tables.Count <= 0)
                {
                    error = Strings.ERROR_NOT_ENOUGH_DATA;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception from either load ends the comparison with its message.
                // errorInTarget still tells which report was being read when it happened.
                error = ex.Message;
                return false;
            }

            // Both views sort by SystemID and then BiosVersion. AddToSystemInfoTable reads only
            // the first row of each view, so with several systems the lowest SystemID wins.
            DataView dvTarget = ImageInfo.InfoSystem.GetDataView(dsTarget, "SystemID ASC, BiosVersion ASC");
            DataView dvReference = ImageInfo.InfoSystem.GetDataView(dsReference, "SystemID ASC, BiosVersion ASC");

            // Callbacks are notified before the null checks, so they can also receive null views.
            this.NotifyGetDataView(callbacks, dvTarget, dvReference);

            if (dvTarget == null)
            {
                errorInTarget = true;
                error = Strings.ERROR_NOT_ENOUGH_DATA;
                return false;
            }

            if (dvReference == null)
            {
                errorInTarget = false;
                error = Strings.ERROR_NOT_ENOUGH_DATA;
                return false;
            }

            // With MergeDT set and a table already present, new rows are appended to it and
            // OverallResult keeps its earlier value. Otherwise the table and the result both start
            // fresh.
            if (DT == null || !this.MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // Pairs of row label and report column. The order matters: BIOS Version 2 comes before
            // BIOS Version because DisplayBIOSVersionInHex scans DT for the BIOS Version 2 row
            // while the BIOS Version row is being built, and HandleMultiBIOSes reads the rows in
            // insertion order. For serial number, UEFI and features the label doubles as the
            // column name.
            string[][] propsAndCols = new string[][] {
                                      new string[] {PROP_NAME_COMPUTER_NAME, "ComputerName"},
                                      new string[] {PROP_NAME_PRODUCT_NAME, "ProductName"},
                                      new string[] {PROP_NAME_SYSTEM_ID, "SystemID" },
                                      new string[] {PROP_NAME_SERIAL_NUMBER, PROP_NAME_SERIAL_NUMBER },
                                      new string[] {PROP_NAME_SYSTEM_FAMILY, "SystemFamily" }, 
                                      new string[] {PROP_NAME_SKU_NUMBER, "SKUNumber" },
                                      new string[] {PROP_NAME_BIOS_VERSION2, "BiosVersion2" },
                                      new string[] {PROP_NAME_BIOS_VERSION, "BiosVersion" },
                                      new string[] {PROP_NAME_BIOS_DATE, "BiosDate" },
                                      new string[] {PROP_NAME_TOTAL_MEMORY, "TotalMemory" },
                                      new string[] {PROP_NAME_OS_DESCRIPTION, "OSDescription" },
                                      new string[] {PROP_NAME_OS_VERSION, "OSVersion" },
                                      new string[] {PROP_NAME_OS_BUILD_NUMBER, "OSBuildNumber" },
                                      new string[] {PROP_NAME_OS_ARCHITECTURE, "OSArchitecture" },
                                      new string[] {PROP_NAME_SERVICE_PACK, "ServicePack" },
                                      new string[] {PROP_NAME_EDITION_ID, "EditionId" },
                                      new string[] {PROP_NAME_RELEASE_ID, "ReleaseId" },
                                      new string[] {PROP_NAME_OS_UI_LANGUAGE, "UserUILanguage" },
                                      new string[] {PROP_NAME_UEFI, PROP_NAME_UEFI},
                                      new string[] {PROP_NAME_CONNECTED_STANDBY, "ConnectedStandby" },
                                      new string[] {PROP_NAME_FEATURES, PROP_NAME_FEATURES}
                                      };

            BIOSVersion2Raw = null;
            foreach (string[] propCol in propsAndCols)
            {
                AddToSystemInfoTable(propCol[0], propCol[1], dvTarget, dvReference);
            }

            // Secure boot, TPM and .NET details come from the target report only, read through the
            // same reader that loaded the target data above.
            LoadMiscTargetInfo(xmlTarget);

            return true;
        }

        /// <summary>
        /// Each Serialize call gets the same reader, one after another.
        /// </summary>
        void LoadMiscTargetInfo(StreamReader xmlTarget)
        {
            SecureBoot = InfoSystemSecureBoot.Serialize(xmlTarget);
            TPM = InfoTPM.Serialize(xmlTarget);
            DotNetFramework = InfoDotNet.Serialize(xmlTarget);
        }

        /// <summary>
        /// Applies a knowledge-base update entry to every BIOS Version row. A row is marked only
        /// when its target BIOS is older than the entry's version and its base BIOS is either empty
        /// or equal to that version. Non-regular entries mark the row out of date and raise
        /// OverallResult. Comments are attached even for regular entries.
        /// </summary>
        void SetUpdateRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo) 
        {
            // For update, we need first to make sure that the machine's current BIOS version falls
            // within the range that is outdated
            foreach (DataRow rw in DT.Rows)
            {
                string property = rw[COL_PROPERTY].ToString();

                if (string.IsNullOrEmpty(property) || property != PROP_NAME_BIOS_VERSION)
                {
                    continue;
                }

                // With no entry version, no version filter applies and every BIOS Version row is
                // affected.
                if (!string.IsNullOrEmpty(kbBIOSVersion))
                {
                    string rowTargetBIOS = rw[COL_TARGET_SYSTEM].ToString();

                    // Ignore if the machine's current BIOS is newer than the outdated version
                    if (!string.IsNullOrEmpty(rowTargetBIOS) && TRSrv.CompareVersion(rowTargetBIOS, kbBIOSVersion, false) >= 0)
                    {
                        continue;
                    }

                    string rowBaseBIOS = rw[COL_BASE_SYSTEM].ToString();

                    // Example: target 1.10, entry 1.20 and base 1.20 pass both checks. The same
                    // target with base 1.30 is skipped, as is any target of 1.20 or newer.
                    if (!string.IsNullOrEmpty(rowBaseBIOS) && TRSrv.CompareVersion(rowBaseBIOS, kbBIOSVersion, false) != 0)
                    {
                        continue;
                    }
                }

                // Regular entries change neither the recommendation nor the overall result; they
                // can only add comments below.
                if (kbInfo.Type != KnowledgeBase.KnowledgeType.Regular)
                {
                    bool critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;

                    RecommendationRowMethods.RecommendationOutOfDate(rw, critical, null);

                    // A critical entry raises the overall result to error, any other non-regular
                    // type raises it to warning.
                    OverallResult = critical ? CompareOverallResultTypeMethods.Error(OverallResult) : CompareOverallResultTypeMethods.Warning(OverallResult);
                }

                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    rw["RecommendationComments"] = kbInfo.Comments;
                }
            }
        }

        /// <summary>
        /// Applies a knowledge-base remove entry, which only Recommended and Critical types do. A
        /// BIOS Version row counts only if its target BIOS equals the entry's version and it is
        /// already marked OutOfDate or CriticalOutOfDate. Such a row then raises OverallResult, and
        /// critical entries also mark it as a critical update.
        /// </summary>
        void SetRemoveRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo) 
        {
            if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended && kbInfo.Type != KnowledgeBase.KnowledgeType.Critical)
                return;

            // For remove, we need first to make sure that the machine's current BIOS version equals the 
            // deprecated version
            foreach (DataRow rw in DT.Rows)
            {
                string property = rw[COL_PROPERTY].ToString();

                if (string.IsNullOrEmpty(property) || property != PROP_NAME_BIOS_VERSION)
                {
                    continue;
                }

                string rowBaseBIOS = rw[COL_BASE_SYSTEM].ToString();
                string rowTargetBIOS = rw[COL_TARGET_SYSTEM].ToString();

                // The comparison runs entry version first, against the target value only.
                if (TRSrv.CompareVersion(kbBIOSVersion, rowTargetBIOS, false) == 0)
                {
                    // Rows that were not already flagged out of date by the solution comparison
                    // are left untouched.
                    int cmpResult = (int)rw["Recommendation"];
                    if (cmpResult == (int)RecommendationType.OutOfDate || cmpResult == (int)RecommendationType.CriticalOutOfDate)
                    {
                        bool critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;

                        OverallResult = critical ? CompareOverallResultTypeMethods.Error(OverallResult) : CompareOverallResultTypeMethods.Warning(OverallResult);
                        if (critical)
                        {
                            RecommendationRowMethods.RecommendationCriticalUpdate(rw);
                        }
                        if (!string.IsNullOrEmpty(kbInfo.Comments))
                        {
                            rw["RecommendationComments"] = kbInfo.Comments;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Routes an entry by its action to the remove or update handler. Any other action is
        /// ignored.
        /// </summary>
        void SetRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo)
        {
            switch (kbInfo.Action)
            {
                case KnowledgeBase.Action.Remove:
                {
                    SetRemoveRecommendation(kbBIOSVersion, kbInfo);
                    break;
                }
                case KnowledgeBase.Action.Update:
                {
                    SetUpdateRecommendation(kbBIOSVersion, kbInfo);
                    break;
                }
                default :
                {
                    break;
                }
            }            
        }

        /// <summary>
        /// Reconciles the BIOS Version row with the BIOS Version 2 row and the row's solution
        /// softpaqs. For the first softpaq that applies to this platform, it extracts that
        /// softpaq's version into the base column and moves the softpaq to the front of the list.
        /// It compares versions only when both sides yield the same OEM value; otherwise it marks
        /// the row as not comparable. Finally it shows the raw BIOS Version 2 text as the target.
        /// </summary>
        void HandleMultiBIOSes()
        {
            string firstOfMultiVersions = null;
            foreach (DataRow rw in DT.Rows)
            {
                string property = rw[COL_PROPERTY].ToString();

                if (string.IsNullOrEmpty(property))
                {
                    continue;
                }

                // This works only because Compare adds the BIOS Version 2 row before the BIOS
                // Version row, so its value is known by the time the BIOS Version row is reached.
                if (property == PROP_NAME_BIOS_VERSION2)
                {
                    firstOfMultiVersions = rw[COL_TARGET_SYSTEM].ToString();
                }
                else if (property == PROP_NAME_BIOS_VERSION)
                {
                    // An empty Solutions cell holds DBNull, which is treated as no solutions.
                    var solutions = rw["Solutions"] is DBNull ? null : (List<SolutionSoftpaq>)rw["Solutions"];

                    if (solutions != null)
                    {
                        // The loop walks a snapshot because the list itself is reordered inside
                        // it.
                        foreach (SolutionSoftpaq sp in solutions.ToArray())
                        {
                            bool allowedForThisPlatform = true;

                            if (sp.Info.IsApplicable != null)
                            {
                                // Applicability is checked by wrapping the softpaq's rule in a
                                // temporary node and asking the knowledge base about it.
                                KnowledgeBase.KBNode parent = new KnowledgeBase.KBNode();
                                parent.IsApplicable = sp.Info.IsApplicable;

                                allowedForThisPlatform = KnowledgeBase.Instance.IsApplicable(parent);
                            }

                            if (allowedForThisPlatform)
                            {
                                string valueTarget = rw[COL_TARGET_SYSTEM].ToString();
                                // Example: a softpaq version of "S71 Ver. 01.02.03" becomes
                                // "01.02.03" before it is split into major.minor and an OEM value.
                                string valueBaseFreeFormBIOSString = VersionFromFreeFormBIOSString(sp.Info.Version);
                                // oemTarget stays -1 when there is no BIOS Version 2 value, so a
                                // comparison then needs oemBase to come back as -1 as well.
                                int oemTarget = -1, oemBase;
                                string valueTargetReady = TRBIOSSettings.MajorMinorFromCVA(valueBaseFreeFormBIOSString, out oemBase);

                                if (!string.IsNullOrEmpty(firstOfMultiVersions))
                                {
                                    valueTarget = TRBIOSSettings.MajorMinorFromCVA(firstOfMultiVersions, out oemTarget);
                                }

                                // The base column shows the softpaq version text, replacing the
                                // value taken from the reference report.
                                rw[COL_BASE_SYSTEM] = valueBaseFreeFormBIOSString;

                                // The matched softpaq is moved to index 0 so that later readers of
                                // the list see it first.
                                solutions.Remove(sp);
                                solutions.Insert(0, sp);

                                if (oemTarget == oemBase)
                                {
                                    CompareBIOSVersion(rw, valueTarget, valueTargetReady, sp.IsReleaseTypeCritical);
                                    // Only the first applicable softpaq is used; the loop ends
                                    // here or just below.
                                    break;
                                }

                                rw["CompareResultType"] = (int)CompareResultType.TargetAndBaseNotComparable;
                                break;
                            }
                        }
                    }

                    // When a BIOS Version 2 value exists, it replaces the target text shown, after
                    // the comparison has used its major.minor form.
                    if (!string.IsNullOrEmpty(firstOfMultiVersions))
                    {
                        rw[COL_TARGET_SYSTEM] = firstOfMultiVersions;
                    }
                }
            }
        }

        /// <summary>
        /// Runs HandleMultiBIOSes, then the base class recommendations, then every knowledge-base
        /// BIOS entry that has a version. The entries are applied in array order, so several
        /// entries can each change the same BIOS row.
        /// </summary>
        public override void GetRecommendations()
        {            
            // This must come first so that base values and comparison results already reflect the
            // chosen softpaq before any recommendation is applied.
            HandleMultiBIOSes();

            KnowledgeBase.KBBIOS[] biosArr = KnowledgeBase.Items.BIOS;

            Logger.Default.WriteLine("Setting up recommendations for System Information/BIOS");
            base.GetRecommendations();

            foreach (KnowledgeBase.KBBIOS entry in biosArr)
            {
                // Entries without a version are skipped, so SetUpdateRecommendation never receives
                // an empty version from here.
                if (string.IsNullOrEmpty(entry.Version))
                {
                    continue;
                }

                // Entries whose info the knowledge base turns into null are ignored.
                KnowledgeBase.KBInfo kbData = KnowledgeBase.Instance.ProcessKBInfos(entry.Info, KnowledgeBase.Action.Undefined);
                if (kbData != null)
                {
                    // We've found a version to work with
                    SetRecommendation(entry.Version, kbData);
                }
            }
        }

        /// <summary>
        /// The base class gets null; all data arrives later through Compare.
        /// </summary>
        public TRSystemInfo() : base(null)
        {
        }

       /// <summary>
       /// Finds the first row whose Property equals propName and returns it along with its target
       /// value. If no row matches, it returns null and targetValue stays null.
       /// </summary>
       DataRow ResultRow(string propName, out string targetValue)
        {
            targetValue = null;
            DataRow[] rows = DT.Select(string.Format("{0} = '{1}'", COL_PROPERTY, propName));
            if (rows.Length == 0)
            {
                return null;
            }

            targetValue = rows[0][COL_TARGET_SYSTEM].ToString();
           
            return rows[0];
        }

        /// <summary>
        /// Appends one HTML property row with an empty middle cell. resultRow is not used here.
        /// </summary>
        void AppendHtmlResult(string propName, string propValue, ref int resultRow)
        {
            this.ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, propName, string.Empty, propValue);
        }

        /// <summary>
        /// Appends one HTML row that holds two name/value pairs side by side.
        /// </summary>
        void AppendDoubleHtmlResult(string propName1, string propValue1, string propName2, string propValue2)
        {
            this.ResultsHtml.AppendFormat(ReportHTML.PROPERTY_DOUBLE_ROW_FMT.ToString(), propName1, propValue1, propName2, propValue2);
        }

        /// <summary>
        /// Reads the BIOS Version row. Without that row, targetBIOS and referenceBIOS are null and
        /// cmpResult is NotCompared.
        /// </summary>
        public void BIOSVersions(out string targetBIOS, out string referenceBIOS, out CompareResultType cmpResult)
        {
            referenceBIOS = null;
            cmpResult = CompareResultType.NotCompared;

            DataRow row = ResultRow(PROP_NAME_BIOS_VERSION, out targetBIOS);
            if (row != null)
            {
                referenceBIOS = row[COL_BASE_SYSTEM].ToString();
                cmpResult = (CompareResultType)row["CompareResultType"];
            }
        }

        /// <summary>
        /// Fills the summary from target values, rebuilds ResultsHtml from scratch, and may raise
        /// OverallResult for an out-of-date BIOS. Fields whose rows are absent stay null in the
        /// struct and still appear as empty cells in the HTML.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow, TRBIOSSettings biosSettings)
        {
            SummaryDisplay sum = new SummaryDisplay();

            // Any HTML from an earlier call is discarded.
            this.ResultsHtml = new StringBuilder();

            string targetValue;
            DataRow row = ResultRow(PROP_NAME_COMPUTER_NAME, out targetValue);
            if (row != null)
            {
                sum.ComputerName = targetValue;
                sum.SummaryTitle = string.Format(Strings.SUMMARY_ANALYSIS_FOR_FMT, sum.ComputerName);
            }

            row = ResultRow(PROP_NAME_PRODUCT_NAME, out targetValue);
            if (row != null)
            {
                sum.ProductName = targetValue;
            }

            row = ResultRow(PROP_NAME_SYSTEM_ID, out targetValue);
            if (row != null)
            {
                sum.SystemId = targetValue;
            }

            row = ResultRow(PROP_NAME_SERIAL_NUMBER, out targetValue);
            if (row != null)
            {
                sum.SerialNumber = targetValue;
            }

            // Fall back to the serial number known from the BIOS settings
            if (string.IsNullOrEmpty(sum.SerialNumber))
            {
                sum.SerialNumber = biosSettings.TargetSerialNumber;
            }

            row = ResultRow(PROP_NAME_BIOS_VERSION, out targetValue);
            if (row != null)
            {
                // Only rows already marked RecommendedSoftPaqsAvailable count as out of date; a
                // row marked CriticalSoftPaqsAvailable does not pass this test.
                bool hasOutOfDateBios = (int)row["CompareResultType"] == (int)CompareResultType.RecommendedSoftPaqsAvailable;
                RecommendationType rec = (RecommendationType)row["Recommendation"];

                sum.BiosVersion = targetValue;
                sum.BiosVersionColor = OkColor;
                sum.CompareResultType = (int)CompareResultType.TargetAndBaseMatch;
                sum.OutOfDateBiosIconVisibility = Visibility.Collapsed;

                // The warning state also needs at least one solution softpaq. Without one, the
                // BIOS shows as OK even when it is flagged.
                if (hasOutOfDateBios && SomeSoftpaqsExist(row) == true)
                {
                    OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);

                    sum.BiosVersionColor = FairStatusColor;
                    sum.CompareResultType = (int)CompareResultType.RecommendedSoftPaqsAvailable;
                    sum.OutOfDateBiosIconVisibility = Visibility.Visible;

                    // A critical recommendation then raises the warning to error and switches to
                    // the error color.
                    if (RecommendationTypeMethods.IsCritical(rec))
                    {
                        OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);

                        sum.BiosVersionColor = ErrorColor;
                        sum.CompareResultType = (int)CompareResultType.CriticalSoftPaqsAvailable;
                    }
                }
            }

            row = ResultRow(PROP_NAME_BIOS_DATE, out targetValue);
            if (row != null)
            {
                sum.BiosDate = targetValue;
            }

            row = ResultRow(PROP_NAME_TOTAL_MEMORY, out targetValue);
            if (row != null)
            {
                sum.Ram = targetValue;
            }

            // We need to get OS Release ID first in order to combine Windows description to latest
            // format e.g. if OS Desc Win10 and Release ID is 1903 then OS Desc is "Windows 10 version 1903"
            string releaseID = string.Empty;
            // The release ID is read first because AddVersionReleaseToDescription needs it. If the
            // row is missing, releaseID stays empty.
            row = ResultRow(PROP_NAME_RELEASE_ID, out targetValue);
            if (row != null)
            {
                releaseID = targetValue;
            }

            row = ResultRow(PROP_NAME_OS_DESCRIPTION, out targetValue);
            if (row != null)
            {
                sum.OsDescription = targetValue;
                sum.OsDescription = OSWin10.AddVersionReleaseToDescription(sum.OsDescription, releaseID);
            }

            row = ResultRow(PROP_NAME_OS_VERSION, out targetValue);
            if (row != null)
            {
                sum.OsVersion = targetValue;
            }

            row = ResultRow(PROP_NAME_OS_ARCHITECTURE, out targetValue);
            if (row != null)
            {
                sum.OsBits = targetValue;
            }

            // Five fixed rows, each pairing a left column item with a right column item in the
            // order shown.
            AppendDoubleHtmlResult(Strings.COMPUTER_NAME, sum.ComputerName, Strings.BIOS_DATE, sum.BiosDate);
            AppendDoubleHtmlResult(Strings.PRODUCT_NAME, sum.ProductName, Strings.MEMORY_RAM, sum.Ram);
            AppendDoubleHtmlResult(Strings.SYSTEM_ID, sum.SystemId, Strings.OS_DESCRIPTION, sum.OsDescription);
            AppendDoubleHtmlResult(Strings.SERIAL_NUMBER, sum.SerialNumber, Strings.OS_VERSION, sum.OsVersion);
            AppendDoubleHtmlResult(Strings.BIOS_VERSION, sum.BiosVersion, Strings.OS_ARCHITECTURE, sum.OsBits);
           
            // The service pack gets its own HTML row only when it is non-empty. With no Service
            // Pack row at all, the visibility keeps its default.
            row = ResultRow(PROP_NAME_SERVICE_PACK, out targetValue);
            if (row != null)
            {
                sum.OsServicePack = targetValue;
                sum.OsServicePackVisibility = Visibility.Visible;

                if (string.IsNullOrEmpty(sum.OsServicePack))
                {
                    sum.OsServicePackVisibility = Visibility.Collapsed;
                }
                else
                {
                    AppendDoubleHtmlResult(Strings.SERVICE_PACK, sum.OsServicePack, null, null);
                }
            }

            return sum;
        }

        /// <summary>
        /// True only when the Solutions cell holds a non-empty list. DBNull and an empty list both
        /// give false.
        /// </summary>
        static bool SomeSoftpaqsExist(DataRow result)
        {
            List<SolutionSoftpaq> solutions = (result["Solutions"].GetType() == typeof(DBNull)) ?
                null : 
                (List<SolutionSoftpaq>)result["Solutions"];

            if (solutions == null)
            {
                return false;
            }

            return solutions.Count > 0;
        }

        /// <summary>
        /// Decides whether a major.minor BIOS version shown in decimal should be displayed in hex.
        /// It does so by looking for its hex form inside a free-form BIOS string, either the one
        /// passed in or the BIOS Version 2 row of DT.
        /// </summary>
        bool DisplayBIOSVersionInHex(string biosVerInDec, bool isTarget, string hintFreeFormBIOSVersion = null)
        {
            bool hint = false;

            // Without a passed hint, the first BIOS Version 2 row supplies it, from the target or
            // base column as isTarget selects. If no such row exists yet, the hint stays null.
            if (hintFreeFormBIOSVersion == null)
            {
                // We try Target if isTarget is true; otherwise we try Base
                foreach (DataRow rw in DT.Rows)
                {
                    if (rw[COL_PROPERTY].ToString() == TRSystemInfo.PROP_NAME_BIOS_VERSION2)
                    {
                        hintFreeFormBIOSVersion = isTarget ? rw[COL_TARGET_SYSTEM].ToString() : rw[COL_BASE_SYSTEM].ToString();
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(hintFreeFormBIOSVersion))
            {
                // Only two-part versions such as "15.10" can be checked; any other number of parts
                // gives false.
                string[] majMinVerParts = biosVerInDec.Split(new char[] { '.' });
                if (majMinVerParts.Length != 2)
                {
                    // We cannot handle this format
                    return false;
                }

                int majVerDec = -1, minVerDec = -1;
                try
                {
                    majVerDec = Convert.ToInt32(majMinVerParts[0]);
                    minVerDec = Convert.ToInt32(majMinVerParts[1]);
                }
                catch
                {
                    // A non-numeric part sets both values to -1, which fails the test below and
                    // gives false.
                    majVerDec = minVerDec = -1;
                }

                // Example: "15.10" gives the patterns "0F.0A", "F.0A" and "F.A", and a hint of
                // "Ver. 0F.0A" contains the first one, so the result is true. When both parts are
                // 9 or less, the result is false.
                if (majVerDec >= 0 && minVerDec >= 0 && (majVerDec > 9 || minVerDec > 9))
                {
                    // Hex digits in decimal are never ten or above
                    string[] hintPatterns = { majVerDec.ToString("X2") + "." + minVerDec.ToString("X2"), // 0A.0D in CVA/inf
                                              majVerDec.ToString("X")  + "." + minVerDec.ToString("X2"), // A.0D
                                              majVerDec.ToString("X")  + "." + minVerDec.ToString("X")  // A.D
                                            };

                    foreach (string hintPattern in hintPatterns)
                    {
                        if (hintFreeFormBIOSVersion.Contains(hintPattern))
                        {
                            hint = true;
                            break;
                        }
                    }
                }
            }
            else if (string.IsNullOrEmpty(biosVerInDec) == false && biosVerInDec.StartsWith("15."))
            {
                // Without any hint text, only a version that starts with "15." is treated as hex.
                hint = true;
            }

            return hint;
        }

        /// <summary>
        /// Compares the target and base BIOS versions, which are major.minor decimal strings. A
        /// negative result marks the row out of date (critical if requested), equality marks it
        /// installed, and a positive result marks it not comparable. If the target is judged to be
        /// hex, both cells are then rewritten in hex.
        /// </summary>
        void CompareBIOSVersion(DataRow row, string valueTarget, string valueBase, bool isCritical)
        {
            int cmpResult = TRSrv.CompareVersion(valueTarget, valueBase, false);
            if (cmpResult < 0)
            {
                RecommendationRowMethods.RecommendationOutOfDate(row, isCritical, null);
            }
            else if (cmpResult == 0)
            {
                row["CompareResultType"] = (int)CompareResultType.TargetAndBaseMatch;
                row["RecommendationComments"] = Strings.INSTALLED;
            }
            else // > 0
            {
                row["CompareResultType"] = (int)CompareResultType.TargetAndBaseNotComparable;
            }

            // The hex rewrite happens after the comparison, so the comparison always sees the
            // decimal values; only the cells shown change.
            if (DisplayBIOSVersionInHex(valueTarget, isTarget: true))
            {
                valueBase = TRBIOSSettings.MajorMinorVersionToHex(valueBase);
                row[COL_BASE_SYSTEM] = valueBase;

                valueTarget = TRBIOSSettings.MajorMinorVersionToHex(valueTarget);
                row[COL_TARGET_SYSTEM] = valueTarget;
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first "Ver." (case-insensitive), e.g. "S71 Ver.
        /// 01.02" gives "01.02". The input comes back unchanged when the marker is missing, at
        /// position 0, or has nothing after it; null and empty also come back unchanged.
        /// </summary>
        string VersionFromFreeFormBIOSString(string ver)
        {
            if (string.IsNullOrEmpty(ver) == false)
            {
                int index = ver.IndexOf(VER, 0, StringComparison.CurrentCultureIgnoreCase);
                // index > 0 excludes a marker at the very start of the string.
                if (index > 0 && ver.Length > (index + VER.Length))
                {
                    ver = ver.Substring(index + VER.Length).Trim();
                }
            }

            return ver;
        }

        /// <summary>
        /// Builds and adds one row from the first row of each view. A column missing from a report
        /// leaves that side null, which is stored as an empty cell but still decides the result.
        /// Example: base "A" with no target gives NoMatchForTarget. Both present give a match or
        /// not-comparable result; both missing stays NotCompared.
        /// </summary>
        void AddToSystemInfoTable(string propName, string colName, DataView dvTarget, DataView dvBase, bool compare = true)
        {
            DataRow rw = NewRow(DT);
            rw["CompareResultType"] = (int)CompareResultType.NotCompared; // The default

            string valueBase = null, valueTarget = null;

            // A view with no rows would fail on [0]; Compare only passes views it has checked for
            // null.
            if (dvTarget != null && dvTarget.Table.Columns.Contains(colName))
            {
                valueTarget = dvTarget[0][colName].ToString();
            }

            if (dvBase != null && dvBase.Table.Columns.Contains(colName))
            {
                valueBase = dvBase[0][colName].ToString();
            }

            // BIOS versions are converted to decimal major.minor before the comparison, so both
            // sides are compared in the same form.
            if (propName == PROP_NAME_BIOS_VERSION)
            {
                valueBase = TRBIOSSettings.MajorMinorVersionToDecimal(valueBase);
                valueTarget = TRBIOSSettings.MajorMinorVersionToDecimal(valueTarget);
            }
            else if (propName == PROP_NAME_RELEASE_ID)
            {
                // A missing release ID is derived from that side's OSVersion column, if present.
                if (string.IsNullOrEmpty(valueTarget) && dvTarget != null && dvTarget.Table.Columns.Contains("OSVersion"))
                {
                    valueTarget = OSWin10.ToVersionRelease(dvTarget[0]["OSVersion"].ToString());
                }

                if (string.IsNullOrEmpty(valueBase) && dvBase != null && dvBase.Table.Columns.Contains("OSVersion"))
                {
                    valueBase = OSWin10.ToVersionRelease(dvBase[0]["OSVersion"].ToString());
                }
            }
            else if (propName == PROP_NAME_BIOS_VERSION2)
            {
                // Only the target string is normalized and kept raw; the base side just has its
                // version cut out.
                BIOSVersion2Raw = AdjustedBiosVersion2(valueTarget);
                valueTarget = VersionFromFreeFormBIOSString(BIOSVersion2Raw);
                
                valueBase = VersionFromFreeFormBIOSString(valueBase);
            }

            rw[COL_PROPERTY] = propName;
            // Null values are stored as empty strings, but the null test below still uses the
            // original values.
            rw[COL_BASE_SYSTEM] = (valueBase == null) ? string.Empty : valueBase;
            rw[COL_TARGET_SYSTEM] = (valueTarget == null) ? string.Empty : valueTarget;

            if (valueBase != null && valueTarget == null)
            {
                rw["CompareResultType"] = (int)CompareResultType.NoMatchForTarget;
            }
            else if (valueBase == null && valueTarget != null)
            {
                rw["CompareResultType"] = (int)CompareResultType.NoMatchForBase;
            }
            else if (compare && valueBase != null && valueTarget != null)
            {
                // An exact string comparison; for BIOS Version the result is set again below.
                rw["CompareResultType"] = (valueBase == valueTarget) ?
                                                           (int)CompareResultType.TargetAndBaseMatch :
                                                           (int)CompareResultType.TargetAndBaseNotComparable;

                if (propName == PROP_NAME_BIOS_VERSION)
                {
                    bool isCritical;
                    // Solutions are taken from the base report's first row and report whether any
                    // is critical, which CompareBIOSVersion passes on.
                    Solutions.SetSolutions(rw, dvBase[0], out isCritical);

                    this.CompareBIOSVersion(rw, valueTarget, valueBase, isCritical);
                }
            }

            DT.Rows.Add(rw);
        }

        /// <summary>
        /// Rewrites a version marker to "Ver." unless the exact "Ver." is already there. It tries
        /// "ver." first, then "ver" in any case, then a single "v" in any case. Each step replaces
        /// every occurrence of the matched text. Example: "BIOS Ver 01.02" becomes "BIOS Ver.
        /// 01.02", and "F.12 v01.02" becomes "F.12 Ver.01.02". Null and strings without any marker
        /// come back unchanged.
        /// </summary>
        public static string AdjustedBiosVersion2(string value)
        {
            if (value != null && value.Contains(VER) == false)
            {
                if (value.Contains("ver."))
                {
                    return value.Replace("ver.", VER);
                }

                // The text actually found, such as "VER", is what gets replaced, so its original
                // case is matched.
                int index = value.IndexOf("ver", StringComparison.OrdinalIgnoreCase);
                if (index >= 0) // i.e. even if at end of string
                {
                    return value.Replace(value.Substring(index, "ver".Length), VER);
                }

                index = value.IndexOf("v", StringComparison.OrdinalIgnoreCase);
                if (index >= 0) // i.e. even if at end of string
                {
                    return value.Replace(value.Substring(index, 1), VER);
                }
            }

            return value;
        }

        /// <summary>
        /// Three string columns: property, target and base. The base class overload adds its own
        /// columns, such as CompareResultType, Recommendation and Solutions, which other methods
        /// read.
        /// </summary>
        DataTable CreateResultsTable()
        {
            DataColumn cmnPropName = new DataColumn(COL_PROPERTY, typeof(string));
            DataColumn cmnTargetValue = new DataColumn(COL_TARGET_SYSTEM, typeof(string));
            DataColumn cmnReferenceValue = new DataColumn(COL_BASE_SYSTEM, typeof(string));

            DataColumn[] columns = new DataColumn[] { cmnPropName, cmnTargetValue, cmnReferenceValue };

            return CreateResultsTable(columns, true, true);
        }

        /// <summary>
        /// Reads SystemProductName of the first MS_SystemInformation instance in root\wmi on this
        /// machine. If WMI returns no instance, the result is empty.
        /// </summary>
        public static string ProductName
        {
            get
            {
                // Determine the proper query object
                string productName = string.Empty;
                SelectQuery sq = new SelectQuery("MS_SystemInformation");

                // Execute the query
                using (ManagementObjectSearcher moSystemInfo = new ManagementObjectSearcher(new ManagementScope("root\\wmi"), sq))
                {
                    // Output the SystemProductName
                    foreach (ManagementObject mo in moSystemInfo.Get())
                    {
                        productName = mo.GetPropertyValue("SystemProductName").ToString();
                        break; // Find only one instance!
                    }
                }

                return productName;
            }
        }

        /// <summary>
        /// Builds a default capture file name from the local machine: baseboard product in upper
        /// case, then "_" plus the architecture before the hyphen, "_" plus the OS version without
        /// its last part, "." plus the registry release ID and "." plus a branch. Example: "abc1",
        /// "64-bit", "10.0.17134" and release ID "1903" give "ABC1_64_10.0.1903", followed by a
        /// branch if one is found.
        /// </summary>
        public static string CaptureDefaultFilename
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                // Determine the proper query object
                SelectQuery sq;


                // Baseboard product
                sq = new SelectQuery("MS_SystemInformation");

                // Execute the query
                using (ManagementObjectSearcher moSystemInfo = new ManagementObjectSearcher(new ManagementScope("root\\wmi"), sq))
                {
                    // Output the baseboard product string
                    foreach (ManagementObject mo in moSystemInfo.Get())
                    {
                        // Only the first instance is used.
                        sb.Append(mo.GetPropertyValue("BaseBoardProduct").ToString().ToUpper());
                        break; // Find only one instance!
                    }
                }

                //OS
                sq = new SelectQuery("CIM_OperatingSystem");

                // Execute the query
                string osDescription = null;
                using (ManagementObjectSearcher moOSInfo = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), sq))
                {
                    foreach (ManagementObject mo in moOSInfo.Get())
                    {
                        osDescription = mo.GetPropertyValue("Caption").ToString();

                        // Sample WMI values:
                        // Version "10.0.17134", "Microsoft Windows 10 Enterprise", "OSArchitecture": "64-bit"
                        // Version "6.1.7601", "Microsoft Windows 7 Ult", OSArchitecture: "64-bit"
                        // Version "6.1.7601", "Workstation", OSArchitecture: "64-bit"
                        string osVersion = mo.GetPropertyValue("Version").ToString();
                        string osArchitecture = mo.GetPropertyValue("OSArchitecture").ToString();

                        // "64-bit" becomes "64". Without a hyphen past the first character,
                        // nothing is appended.
                        int hyphen = osArchitecture.IndexOf('-');
                        if (hyphen > 0)
                        {
                            osArchitecture = osArchitecture.Substring(0, hyphen);

                            sb.Append('_');
                            sb.Append(osArchitecture);
                        }

                        // "10.0.17134" becomes "10.0". A version with no dot past the first
                        // character adds nothing.
                        int dot = osVersion.LastIndexOf('.');
                        if (dot > 0)
                        {
                            osVersion = osVersion.Substring(0, dot);

                            sb.Append('_');
                            sb.Append(osVersion);
                        }

                        break;
                    }
                }

                try
                {
                    // Registry.GetValue returns null when the key is absent, and calling ToString
                    // on that throws into the catch below. A missing value name returns the empty
                    // default, so nothing is appended.
                    string releaseId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", string.Empty).ToString();

                    releaseId = releaseId.Trim();

                    if (!string.IsNullOrEmpty(releaseId))
                    {
                        sb.AppendFormat(".{0}", releaseId);
                    }
                }
                catch
                {
                    // Let release id be blank for Windows 7
                }

                // Branch
                string branch = OSWindows.BranchFromDescription(osDescription);
                // The branch is derived from the OS caption read above, which is null if WMI
                // returned no instance.
                if (!string.IsNullOrEmpty(branch))
                {
                    sb.AppendFormat(".{0}", branch);
                }

                return sb.ToString();
            }
        }
    }
}
