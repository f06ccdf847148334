/*
 * Compares the installed-software inventory of a target system with that of a reference system and
 * records each program in one shared results table, DT. Both inventories are read from XML
 * streams, as classic software entries and as UWP app entries. Compare loads the four sections and
 * normalizes names through knowledge-base find/replace rules. It then pairs rows through
 * CompareLegacy and CompareUwp, which call AddRowToTable and AddRowToTableUwp. GetRecommendations
 * must run after Compare, because it edits DT and reads Files to apply knowledge-base add, remove,
 * update, file and manual-check rules. GetSummary, FindSolution and Find then read the finished
 * table, and several of these steps raise OverallResult along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Text;
using System.Data;
using System.Windows.Media;

using HPIAResources;

namespace ImageInfo
{
    /// <summary>
    /// Each result row holds three views of a program: the plain columns are what is displayed, the
    /// ...Target columns hold the target's values, and the ...Base columns hold the reference's
    /// values. When one side is absent, its columns are set to empty strings.
    /// </summary>
    public class TRSoftwareInstalled : TRBase
    {
        /// <summary>
        /// Both XPath constants are applied to the target stream and to the reference stream. Each
        /// section becomes its own DataSet.
        /// </summary>
        private const string XPATH = "/ImagePal/SystemInfo/SoftwareInstalled";
        private const string XPATH_UWP = "/ImagePal/SystemInfo/UWPApps";
        /// <summary>
        /// These sort strings are the same as the default sort arguments of GetDataView and
        /// GetDataViewUwp.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "Name ASC, Version ASC, Vendor ASC, InstalledDate ASC";
        private const string DEFAULT_DATA_SORT_UWP = "Name ASC, Version ASC, PublisherId ASC";
        /// <summary>
        /// These are the DataTable names looked up inside the loaded DataSets. A section whose
        /// table has another name yields no view and is skipped.
        /// </summary>
        private const string COL_SOFTWARE = "Software";
        private const string COL_UWPAPP = "UWPApp";

        /// <summary>
        /// Set to false by AddRowToTable and to true by AddRowToTableUwp, so both kinds of rows can
        /// share DT and still be told apart.
        /// </summary>
        public const string COL_ISUWP = "IsUwp";

        public const string COL_NAME = "Name";
        public const string COL_VENDOR = "Vendor";
        public const string COL_VERSION = "Version";
        public const string COL_INSTALLED_DATE = "InstalledDate";
        public const string COL_REG_KEY = "RegKey";
        public const string COL_UPGRADE_CODE = "UpgradeCode";
        public const string COL_IS64 = "Is64";
        public const string COL_NAME_TARGET = "NameTarget";
        public const string COL_VENDOR_TARGET = "VendorTarget";
        public const string COL_VERSION_TARGET = "VersionTarget";
        public const string COL_INSTALLED_DATE_TARGET = "InstalledDateTarget";
        public const string COL_REG_KEY_TARGET = "RegKeyTarget";
        public const string COL_UPGRADE_CODE_TARGET = "UpgradeCodeTarget";
        public const string COL_IS64_TARGET = "Is64Target";
        public const string COL_NAME_BASE = "NameBase";
        public const string COL_VENDOR_BASE = "VendorBase";
        public const string COL_VERSION_BASE = "VersionBase";
        public const string COL_INSTALLED_DATE_BASE = "InstalledDateBase";
        public const string COL_REG_KEY_BASE = "RegKeyBase";
        public const string COL_UPGRADE_CODE_BASE = "UpgradeCodeBase";
        public const string COL_IS64_BASE = "Is64Base";

        /// <summary>
        /// These are UWP-only source columns. FullName is stored in the UpgradeCode slot of UWP
        /// result rows. DisplayName and PublisherDisplayName are preferred for display when they
        /// are usable.
        /// </summary>
        public const string COL_FULLNAME = "FullName";
        public const string COL_PUBLISHERID = "PublisherId";
        public const string COL_DISPLAYNAME = "DisplayName";
        public const string COL_PUBLISHER_DISPLAYNAME = "PublisherDisplayName";

        /// <summary>
        /// Names of knowledge-base software entries whose action is Add or AddIfInReference,
        /// collected in the first pass of GetRecommendations. The array is replaced on every call.
        /// </summary>
        public string[] RecommendedFromKB { get; private set; }
        /// <summary>
        /// Parsed from the target stream at the end of a successful Compare. HandleInstalledFiles
        /// searches it for on-disk file versions. While it is null, every installed-file entry is
        /// treated as not found.
        /// </summary>
        public InfoFiles Files { get; private set; }
        public DataTable DTUwpApps { get; set; }

        /// <summary>
        /// While this is false, reference-only rows get the AVAILABLE comment. GetStatistics also
        /// replaces the missing count with the NotInTarget count instead of adding the two.
        /// SetAddRecommendation retypes matched reference rows to NotInTarget rather than
        /// recommending them directly.
        /// </summary>
        private bool _AlwaysRecommendSoftwareInBaseIfNotInTarget = false;

        public TRSoftwareInstalled() : base(null)
        {
        }

        /// <summary>
        /// Returns false with error set only when loading one of the four sections throws. A
        /// missing or malformed section otherwise yields a null view, its comparison is skipped,
        /// and the method still returns true.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
            object param = null, TRBase.CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Installed Software information");
            error = string.Empty;
            // errorInTarget starts as true so that an exception from either target load is blamed
            // on the target. It turns false once both target sections are loaded, so a later
            // exception is blamed on the reference.
            errorInTarget = true;
            System.Data.DataSet dsTarget, dsReference;
            DataSet dsTargetUwp, dsReferenceUwp;
            DataView dv;
            DataView dvReference;
            DataView dvTargetUwp;
            DataView dvReferenceUwp;
            try
            {
                //load target document
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                // The same reader feeds both target loads, and the reference reader is used the
                // same way below.
                dsTargetUwp = XmlHelper.LoadConfig(xmlTarget, XPATH_UWP);
                errorInTarget = false;
                //load reference document
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
                dsReferenceUwp = XmlHelper.LoadConfig(xmlReference, XPATH_UWP);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // GetDataView and GetDataViewUwp return null when their table or required columns are
            // absent. CompareLegacy and CompareUwp check each view for null before using it.
            dv = GetDataView(dsTarget);
            dvReference = GetDataView(dsReference);
            dvTargetUwp = GetDataViewUwp(dsTargetUwp);
            dvReferenceUwp = GetDataViewUwp(dsReferenceUwp);

            // Callbacks are notified twice, once for the classic pair and once for the UWP pair,
            // in that order.
            NotifyGetDataView(callbacks, dv, dvReference);
            NotifyGetDataView(callbacks, dvTargetUwp, dvReferenceUwp);

            // With MergeDT set and a table already present, new rows are appended to the existing
            // DT and OverallResult keeps its current value. Otherwise a fresh table is built and
            // the status is reset to Good.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // Name rewriting only happens when both classic views exist. It is applied before any
            // matching, so names that differ only by a knowledge-base pattern compare equal. UWP
            // names are not rewritten.
            if (KnowledgeBase.Instance != null && dv != null && dvReference != null)
            {
                // Each knowledge base with at least one find/replace item contributes one entry.
                // These are applied one after another in AllKBs order, so a later rule sees the
                // output of an earlier one.
                var FindReplaceItems = KnowledgeBase.Instance.AllKBs.Select(q => q.KB).Select(q => q.FindReplaceItems).Where(q => q.Count > 0);
                foreach (var br in FindReplaceItems)
                {
                    foreach (DataRowView drv in dv)
                    {
                        // The assignment writes through the DataRowView into the loaded table row,
                        // so the new name is what the Select filters in CompareLegacy see.
                        drv[COL_NAME] = br.FindReplace(drv[COL_NAME].ToString());
                    }
                    foreach (DataRowView drv in dvReference)
                    {
                        drv[COL_NAME] = br.FindReplace(drv[COL_NAME].ToString());
                    }
                }
            }

            // Classic rows go into DT first and UWP rows second. Each comparison's reference-only
            // check searches all of DT, so it also sees rows added by the other comparison.
            CompareLegacy(dv, dvReference, dsReference);
            CompareUwp(dvTargetUwp, dvReferenceUwp, dsReferenceUwp);

            // Files is filled only after the comparisons, and only on the success path.
            this.Files = InfoFiles.Serialize(xmlTarget);

            return true;
        }

        /// <summary>
        /// Pairs each target row with at most one reference row through a cascade of filters,
        /// stopping at the first filter with a hit. The filters are: upgrade code with version,
        /// upgrade code alone, name with vendor and version, name with vendor, and name alone. The
        /// first row of the sorted result is used. A target row with no hit becomes target-only.
        /// Afterwards, reference rows that never landed in the Base columns are added as
        /// reference-only.
        /// </summary>
        private void CompareLegacy(DataView dvTarget, DataView dvReference, DataSet dsReference)
        {
            DataRow[] foundRows;
            string filter;
            string vendor;
            string name;
            int p;

            bool find64bitUC, findIs64;

            //loop through the software packages in the target document
            if (dvTarget != null)
            {
                // Rows are visited in the view's sort order (Name, Version, Vendor,
                // InstalledDate). For duplicates detected in AddRowToTable, the first row visited
                // is the one kept.
                for (int i = 0; i < dvTarget.Count; i++)
                {
                    // With no reference table, every target row is added without a partner and
                    // ends up OnlyInTarget.
                    if (dsReference != null && dsReference.Tables.Count > 0)
                    {
                        foundRows = null;
                        // Upgrade-code matching is tried only when both tables carry the column.
                        // The Is64 condition is added only when both tables carry that column too.
                        find64bitUC = dvTarget.Table.Columns.Contains(COL_UPGRADE_CODE) && dsReference.Tables[0].Columns.Contains(COL_UPGRADE_CODE);
                        findIs64 = dvTarget.Table.Columns.Contains(COL_IS64) && dsReference.Tables[0].Columns.Contains(COL_IS64);
                        if (find64bitUC)
                        {
                            // The UpgradeCode <> '' condition keeps rows with empty codes from
                            // matching each other. A target row with an empty code therefore finds
                            // nothing here and falls through to name matching.
                            filter = "UpgradeCode = '" + TRSrv.EscSqlValue(dvTarget[i][COL_UPGRADE_CODE].ToString()) +
                                     "' AND UpgradeCode <> '' AND Version = '" + TRSrv.EscSqlValue(dvTarget[i][COL_VERSION].ToString()) + "'";
                            if (findIs64)
                            {
                                filter += " AND Is64 = '" + TRSrv.EscSqlValue(dvTarget[i][COL_IS64].ToString()) + "' AND Is64 <> ''";
                            }
                            foundRows = dsReference.Tables[0].Select(filter, "Version DESC");
                        }
                        // Entered when upgrade-code matching is unavailable, or when it found no
                        // row with the same version.
                        if (!find64bitUC || foundRows.Length == 0)
                        {
                            // The second upgrade-code attempt ignores the version, so a reference
                            // entry with a different version still pairs with the target. If it
                            // finds a row, the name cascade below is skipped.
                            if (find64bitUC)
                            {
                                filter = "UpgradeCode = '" + TRSrv.EscSqlValue(dvTarget[i][COL_UPGRADE_CODE].ToString()) +
                                         "' AND UpgradeCode <> ''";
                                if (findIs64)
                                {
                                    filter += " AND Is64 = '" + TRSrv.EscSqlValue(dvTarget[i][COL_IS64].ToString()) + "' AND Is64 <> ''";
                                }
                                foundRows = dsReference.Tables[0].Select(filter, "Version DESC");
                            }
                            name = dvTarget[i][COL_NAME].ToString();
                            // Everything from the "(patch version " marker onward is cut off
                            // before the name is matched. For example, "Tool (patch version 2)"
                            // becomes "Tool ", keeping the space before the parenthesis. A marker
                            // at index 0 is left in place because p must be positive.
                            p = name.IndexOf("(patch version ", StringComparison.Ordinal);
                            if (p > 0)
                            {
                                name = name.Substring(0, p);
                            }
                            // Name and vendor are escaped because they are embedded inside
                            // single-quoted literals in DataTable.Select filter expressions.
                            name = TRSrv.EscSqlValue(name);
                            vendor = TRSrv.EscSqlValue(dvTarget[i][COL_VENDOR].ToString());
                            //first just try to see if the software in the target document is 
                            //equal to one or more packages in this document.  Vendor and Version of the
                            //package may greatly limit the number of matches in the reference document
                            if (!find64bitUC || foundRows.Length == 0)
                            {
                                // Same condition as the enclosing block, tested again because the
                                // version-free upgrade-code attempt above may have filled
                                // foundRows.
                                filter = "Name = '" + name + "' AND Vendor = '" + vendor + "' AND Version = '" +
                                         TRSrv.EscSqlValue(dvTarget[i][COL_VERSION].ToString()) + "'";
                                foundRows = dsReference.Tables[0].Select(filter, "Version DESC");

                                if (foundRows.Length == 0)
                                {
                                    filter = "Name = '" + name + "' AND Vendor = '" + vendor + "'";
                                    foundRows = dsReference.Tables[0].Select(filter, "Version DESC");

                                    if (foundRows.Length == 0)
                                    {
                                        filter = "Name = '" + name + "'";
                                        // Only the name is matched at this last step. The vendor
                                        // and version of the chosen reference row may differ from
                                        // the target's, and AddRowToTable then reports the version
                                        // difference.
                                        foundRows = dsReference.Tables[0].Select(filter, "Name DESC");

                                        //nothing was found in the reference document to match this software
                                        if (foundRows.Length == 0)
                                        {
                                            // The continue skips the pairing below, because
                                            // foundRows is empty here.
                                            AddRowToTable(dvTarget[i].Row, null);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                        // foundRows is non-empty here: every path that reaches this line either
                        // found rows or was diverted by the continue above.
                        AddRowToTable(dvTarget[i].Row, foundRows[0]);
                    }
                    else
                    {
                        AddRowToTable(dvTarget[i].Row, null);
                    }
                }
            }

            // A reference row counts as present only if some DT row has exactly its name, vendor
            // and version in the Base columns. A reference row that was never chosen as a partner,
            // or was matched under a different version, is therefore added as OnlyInBase. With
            // MergeDT, rows from earlier comparisons also count.
            if (dvReference != null)
            {
                //now check for software in the reference file that is not in our target document
                for (int i = 0; i < dvReference.Count; i++)
                {
                    filter = "NameBase = '" + TRSrv.EscSqlValue(dvReference[i][COL_NAME].ToString()) + "' AND VendorBase = '" +
                             TRSrv.EscSqlValue(dvReference[i][COL_VENDOR].ToString()) + "' AND VersionBase = '" +
                             TRSrv.EscSqlValue(dvReference[i][COL_VERSION].ToString()) + "'";
                    // The reference name used in this filter is the one already rewritten by the
                    // knowledge-base rules in Compare.
                    DataRow[] foundRowsRef = DT.Select(filter, "VersionBase DESC");
                    if (foundRowsRef.Length == 0)
                    {
                        AddRowToTable(null, dvReference[i].Row);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same cascade as the classic comparison, keyed on PublisherId instead of Vendor
        /// and without the upgrade-code steps: name with publisher and version, then name with
        /// publisher, then name alone. The reference table must be named UWPApp, or every target
        /// app becomes target-only.
        /// </summary>
        private void CompareUwp(DataView dvTarget, DataView dvReference, DataSet dsReference)
        {
            DataRow[] foundRows = null;
            string filter;
            string pubId;
            string name;

            //loop through the software packages in the target document
            if (dvTarget != null)
            {
                for (int i = 0; i < dvTarget.Count; i++)
                {
                    // Tables.Contains is required because the reference table is read by name, not
                    // by index.
                    if (dsReference != null && dsReference.Tables.Count > 0 && dsReference.Tables.Contains(COL_UWPAPP))
                    {
                        name = dvTarget[i][COL_NAME].ToString();
                        name = TRSrv.EscSqlValue(name);
                        pubId = TRSrv.EscSqlValue(dvTarget[i][COL_PUBLISHERID].ToString());
                        //first just try to see if the software in the target document is 
                        //equal to one or more packages in this document.
                        filter = "Name = '" + name + "' AND PublisherId = '" + pubId + "' AND Version = '" +
                                 TRSrv.EscSqlValue(dvTarget[i][COL_VERSION].ToString()) + "'";
                        // Rows are sorted by Version descending, and the first one is used as the
                        // partner.
                        foundRows = dsReference.Tables[COL_UWPAPP].Select(filter, "Version DESC");

                        if (foundRows.Length == 0)
                        {
                            filter = "Name = '" + name + "' AND PublisherId = '" + pubId + "'";
                            foundRows = dsReference.Tables[COL_UWPAPP].Select(filter, "Version DESC");

                            if (foundRows.Length == 0)
                            {
                                filter = "Name = '" + name + "'";
                                foundRows = dsReference.Tables[COL_UWPAPP].Select(filter, "Name DESC");

                                //nothing was found in the reference document to match this software
                                if (foundRows.Length == 0)
                                {
                                    AddRowToTableUwp(dvTarget[i].Row, null);
                                    continue;
                                }
                            }
                        }
                        AddRowToTableUwp(dvTarget[i].Row, foundRows[0]);
                    }
                    else
                    {
                        AddRowToTableUwp(dvTarget[i].Row, null);
                    }
                }
            }

            if (dvReference != null)
            {
                //now check for software in the reference file that is not in our target document
                for (int i = 0; i < dvReference.Count; i++)
                {
                    // The reference-only check uses DisplayName and PublisherDisplayName because
                    // those are the values AddRowToTableUwp writes into NameBase and VendorBase.
                    // Filtering on the raw Name would miss apps that have a usable display name.
                    filter = "NameBase = '" + TRSrv.EscSqlValue(DisplayName(dvReference[i].Row)) + "' AND VendorBase = '" +
                             TRSrv.EscSqlValue(PublisherDisplayName(dvReference[i].Row)) + "' AND VersionBase = '" +
                             TRSrv.EscSqlValue(dvReference[i][COL_VERSION].ToString()) + "'";
                    DataRow[] foundRowsRef = DT.Select(filter, "VersionBase DESC");
                    if (foundRowsRef.Length == 0)
                    {
                        AddRowToTableUwp(null, dvReference[i].Row);
                    }
                }
            }
        }

        /// <summary>
        /// Marks matching installed rows for removal. Only Recommended and Critical knowledge
        /// entries take effect. Name and upgrade code, when given, must match case-insensitively.
        /// Version and vendor, when not null, must equal the target values exactly,
        /// case-sensitively. A given version stops after the first marked row; without one, every
        /// match is marked.
        /// </summary>
        private void SetRemoveRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            if ((kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended) && (kbInfo.Type != KnowledgeBase.KnowledgeType.Critical))
                return;

            // Every filter below uses continue, so a row has to pass all of them before it is
            // marked.
            foreach (DataRow dr in DT.Rows)
            {
                string entry, version, vendor;
                if (!string.IsNullOrEmpty(kbName))
                {
                    entry = dr[COL_NAME].ToString();
                    // A row with an empty name never matches once the knowledge entry supplies a
                    // name.
                    if (((entry == null)) || (entry.Length == 0) || (string.Compare(entry, kbName, StringComparison.OrdinalIgnoreCase) != 0))
                        continue;
                }

                if (!string.IsNullOrEmpty(kbUpgradeCode))
                {
                    entry = string.Empty;
                    // When the table has no UpgradeCode column, entry stays empty and the row is
                    // skipped whenever an upgrade code is required.
                    if (dr.Table.Columns.Contains(COL_UPGRADE_CODE))
                        entry = dr[COL_UPGRADE_CODE].ToString();

                    if (((entry == null)) || (entry.Length == 0) || (string.Compare(entry, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) != 0))
                        continue;
                }

                // Rows present only in the reference are never marked for removal, because there
                // is nothing installed to remove.
                if ((CompareResultType)dr["CompareResultType"] == CompareResultType.OnlyInBase)
                    continue;

                version = dr[COL_VERSION_TARGET].ToString();
                vendor = dr[COL_VENDOR_TARGET].ToString();

                // Null means any version. An empty string is not null, so an empty knowledge-base
                // version only matches rows whose target version is also empty.
                if ((kbVersion != null) && (kbVersion != version))
                    continue;
                if ((kbVendor != null) && (kbVendor != vendor))
                    continue;

                // Warning is applied first and Error is then also applied for Critical entries.
                // The default comment is replaced by the knowledge entry's own comments when it
                // has any.
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                dr["Recommendation"] = (int)Recommendation.RemovalSuggested;
                dr["RecommendationComments"] = Strings.REMOVAL_RECOMMENDED;
                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                    dr["Recommendation"] = (int)Recommendation.RemovalSuggestedCritical;
                    dr["RecommendationComments"] = Strings.REMOVAL_CRITICAL;
                }
                if (!string.IsNullOrEmpty(kbInfo.Comments))
                    dr["RecommendationComments"] = kbInfo.Comments;

                // With a specific version, only the first matching row is marked.
                if (kbVersion != null)
                    break;
            }
        }

        /// <summary>
        /// Flags installed rows as out of date according to a knowledge entry. Rows are matched by
        /// case-insensitive name and upgrade code. The break statements inside the switch leave
        /// only the switch, so the loop moves on to the next row, and every matching row is
        /// examined. kbVendor plays no part in the matching.
        /// </summary>
        private void SetUpdateRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            foreach (DataRow dr in DT.Rows)
            {
                // The name test applies only when the entry supplies a name, and the upgrade-code
                // test below only when it supplies a code, so an entry with both must match on
                // both.
                if (!string.IsNullOrEmpty(kbName))
                {
                    var entry = dr[COL_NAME].ToString();
                    if (((entry == null)) || (entry.Length == 0) || (string.Compare(entry, kbName, StringComparison.OrdinalIgnoreCase) != 0))
                        continue;
                }

                if (!string.IsNullOrEmpty(kbUpgradeCode))
                {
                    var entry = string.Empty;
                    if (dr.Table.Columns.Contains(COL_UPGRADE_CODE))
                        entry = dr[COL_UPGRADE_CODE].ToString();

                    if (((entry == null)) || (entry.Length == 0) || (string.Compare(entry, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) != 0))
                        continue;
                }

                // CompareResultType is stored as an int and cast back to the enum for the switch.
                switch ((CompareResultType)dr["CompareResultType"])
                {
                    //Entries that are not installed on the target or come
                    //from the knowledge base are not updated
                    case CompareResultType.OnlyInBase:
                    case CompareResultType.FromKnowledgeBase:
                        continue;

                    default:
                        // With a version, the row is flagged only when its target version is lower
                        // than the knowledge-base version and its base version is empty or equal
                        // to it. Example: target 1.0 against knowledge-base 2.0 is flagged when
                        // the base is 2.0 or empty, but not when the base is 1.5. A target at 2.0
                        // or above is never flagged.
                        if (!string.IsNullOrEmpty(kbVersion))
                        {
                            var entry = dr[COL_VERSION_TARGET].ToString();
                            if (!string.IsNullOrEmpty(entry) && (TRSrv.CompareVersion(entry, kbVersion, false) >= 0))
                                break;

                            entry = dr[COL_VERSION_BASE].ToString();
                            if (!string.IsNullOrEmpty(entry) && (TRSrv.CompareVersion(entry, kbVersion, false) != 0))
                                break;
                        }

                        // A Recommended entry leaves the row's status and OverallResult unchanged
                        // and only sets comments. Any other type marks the row out of date, with
                        // the critical flag set only for Critical.
                        if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended)
                        {
                            var critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                            RecommendationRowMethods.RecommendationOutOfDate(dr, critical);
                            OverallResult = CompareOverallResultTypeMethods.Update(OverallResult, critical);
                        }
                        if (!string.IsNullOrEmpty(kbInfo.Comments))
                            dr["RecommendationComments"] = kbInfo.Comments;

                        break;
                }
            }
        }

        /// <summary>
        /// Decides whether a knowledge-base program must be recommended for install. Rows whose
        /// name or upgrade code matches are scanned: a matching installed version cancels the add,
        /// and under AddIfInReference a matching reference row gets the add recommendation. If no
        /// row settles the case, a new NotInTarget row is appended, and only when the entry has a
        /// version. Only Recommended and Critical entries take effect.
        /// </summary>
        private void SetAddRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            if ((kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended) && (kbInfo.Type != KnowledgeBase.KnowledgeType.Critical))
                return;

            var add = true;
            var hasMatchedByName = false;
            var hasMatchedByVersion = false;
            // The scan stops at the first row that settles the outcome, so the order of rows in DT
            // decides which of several matches counts.
            foreach (DataRow dr in DT.Rows)
            {
                var name = dr[COL_NAME].ToString();

                string entry = string.Empty;
                if (dr.Table.Columns.Contains(COL_UPGRADE_CODE))
                    entry = dr[COL_UPGRADE_CODE].ToString();

                // A row matches on a case-insensitive name, or on a non-empty upgrade code equal
                // to the entry's code. Either one is enough.
                if (!string.IsNullOrEmpty(name) && ((string.Compare(name, kbName, StringComparison.OrdinalIgnoreCase) == 0)
                    || ((!string.IsNullOrEmpty(entry)) && !string.IsNullOrEmpty(kbUpgradeCode) && (string.Compare(entry, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) == 0))))
                {
                    if (CompareResultTypeMethods.InTarget((CompareResultType)dr["CompareResultType"]))
                    {
                        // An installed copy cancels the add when the entry has no version or the
                        // target version compares equal. An installed copy of another version does
                        // not cancel it by itself.
                        if (string.IsNullOrEmpty(kbVersion) ||
                            (TRSrv.CompareVersion(dr[COL_VERSION_TARGET].ToString(), kbVersion, false) == 0))
                        {
                            add = false;
                            break;
                        }
                    }

                    // Under AddIfInReference, the first matching row that is absent from the
                    // reference cancels the add and stops the scan. A reference row with a fitting
                    // base version is marked as the match instead.
                    if (kbInfo.Action == KnowledgeBase.Action.AddIfInReference)
                    {
                        if (!CompareResultTypeMethods.InBase((CompareResultType)dr["CompareResultType"]))
                        {
                            add = false;
                            break;
                        }
                        else if (string.IsNullOrEmpty(kbVersion) ||
                            (TRSrv.CompareVersion(dr[COL_VERSION_BASE].ToString(), kbVersion, false) == 0))
                        {
                            // A reference row with a fitting base version sets both flags. With
                            // the flag field false, the row is retyped from its earlier status to
                            // NotInTarget so it is counted as missing.
                            hasMatchedByVersion = true;
                            hasMatchedByName = true;
                            if (!_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                            {
                                dr["CompareResultType"] = (int)CompareResultType.NotInTarget;
                            }
                        }
                    }

                    if (_AlwaysRecommendSoftwareInBaseIfNotInTarget && (CompareResultType)dr["CompareResultType"] == CompareResultType.OnlyInBase)
                    {
                        // This branch is taken only when
                        // _AlwaysRecommendSoftwareInBaseIfNotInTarget is true. A reference-only
                        // row whose version fits receives the recommendation and cancels the
                        // separate add.
                        if (string.IsNullOrEmpty(kbVersion) ||
                            (TRSrv.CompareVersion(dr[COL_VERSION_BASE].ToString(), kbVersion, false) == 0))
                        {
                            hasMatchedByVersion = true;
                            add = false;
                        }
                    }

                    // Once a row is matched by version, the recommendation is written on that
                    // existing row and OverallResult becomes a warning, or an error for Critical
                    // entries.
                    if (hasMatchedByVersion)
                    {
                        var critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                        OverallResult = critical ? CompareOverallResultTypeMethods.Error(OverallResult) : CompareOverallResultTypeMethods.Warning(OverallResult);
                        RecommendationRowMethods.RecommedationAdd(dr, critical, kbInfo.Comments);
                        break;
                    }
                    else if ((CompareResultType)dr["CompareResultType"] == CompareResultType.OutOfDate)
                    {
                        // A row already reported as OutOfDate, whose base version fits the entry,
                        // cancels the add so the same program is not listed twice.
                        if (string.IsNullOrEmpty(kbVersion) ||
                            (TRSrv.CompareVersion(dr[COL_VERSION_BASE].ToString(), kbVersion, false) == 0))
                        {
                            add = false;
                            break;
                        }
                    }
                }
            }

            //Only add it if it is in the reference system or family also
            if (add && ((kbInfo.Action == KnowledgeBase.Action.AddIfInReference) && !hasMatchedByName))
            {
                // Under AddIfInReference, a new row is never created unless some reference row
                // matched by name during the scan.
                add = false;
            }

            // A new row is only created when the entry names a version. Without one, a program
            // that is absent from the table produces no row.
            if (add && (!string.IsNullOrEmpty(kbVersion)))
            {
                // The detached row acts as the base side of AddRowToTable. Its index in DT.Rows is
                // -1, so no solutions are attached. The OnlyInBase status set there is replaced
                // with NotInTarget right afterwards.
                DataRow dr = DT.NewRow();
                dr[COL_NAME] = kbName;
                dr[COL_VERSION] = kbVersion;
                dr[COL_UPGRADE_CODE] = kbUpgradeCode;
                dr[COL_VENDOR] = (kbVendor == null) ? string.Empty : kbVendor;
                dr[COL_INSTALLED_DATE] = string.Empty;
                dr[COL_IS64] = string.Empty;

                dr = AddRowToTable(null, dr);

                dr["CompareResultType"] = (int)CompareResultType.NotInTarget;
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                dr["Recommendation"] = (int)Recommendation.RecommendedAdd;
                dr["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                    dr["Recommendation"] = (int)Recommendation.RecommendedAddCritical;
                    dr["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
                }
                if (!string.IsNullOrEmpty(kbInfo.Comments))
                    dr["RecommendationComments"] = kbInfo.Comments;
            }
        }

        /// <summary>
        /// Routes an entry by its action. Actions not listed here, such as Undefined, change
        /// nothing.
        /// </summary>
        private void SetRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            switch (kbInfo.Action)
            {
                case KnowledgeBase.Action.AddIfInReference:
                case KnowledgeBase.Action.Add:
                    SetAddRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;
                case KnowledgeBase.Action.Remove:
                    SetRemoveRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;

                case KnowledgeBase.Action.Update:
                    SetUpdateRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;
            }
        }

        /// <summary>
        /// Builds rows for knowledge-base file checks. An entry needs Name, Path, SubPath and a
        /// Softpaq that Solutions can resolve. The file is looked up in Files by folder path and
        /// sub-path, case-insensitively. A found file is compared with the softpaq version. A
        /// missing file produces a row only when an Add rule applies.
        /// </summary>
        private void HandleInstalledFiles()
        {
            var files = KnowledgeBase.Items.InstalledFiles;
            foreach (var entry in files)
            {
                var add = false;
                if (!string.IsNullOrEmpty(entry.Name) && !string.IsNullOrEmpty(entry.Path) && !string.IsNullOrEmpty(entry.SubPath) && (entry.Softpaq != null))
                {
                    var sp = Solutions.FindSoftpaq(entry.Softpaq);
                    if (sp != null)
                    {
                        // The row starts as NotInTarget, with the softpaq's version as both the
                        // shown and the base version. It is added to DT only when add becomes true
                        // below.
                        var dr = NewRow(DT);
                        dr[COL_NAME] = entry.Name;
                        dr[COL_VENDOR] = sp.Info.Vendor;
                        dr[COL_VERSION] = dr[COL_VERSION_BASE] = sp.Info.Version;
                        dr["CompareResultType"] = (int)CompareResultType.NotInTarget;

                        InfoFiles.File file = null;
                        // The null-conditional calls make a missing Files, or a missing folder
                        // list, count the same as a file that was not found.
                        InfoFiles.Folder folder = Files?.Items?.FirstOrDefault(f => string.Compare(f.Path, entry.Path, StringComparison.OrdinalIgnoreCase) == 0);
                        if ((folder != null) && (folder.Files != null))
                        {
                            file = folder.Files.FirstOrDefault(f => string.Compare(f.SubPath, entry.SubPath, StringComparison.OrdinalIgnoreCase) == 0);
                        }

                        if (file != null)
                        {
                            // A file that is present but reports no version is skipped entirely,
                            // and no row is added for it.
                            if (string.IsNullOrEmpty(file.Version))
                                continue;

                            add = true;
                            dr[COL_VERSION] = dr[COL_VERSION_TARGET] = file.Version;
                            // Equal versions mark the row as installed. Any difference shows the
                            // joined versions as NotMatching. Only a negative result, the file
                            // older than the softpaq, adds an out-of-date recommendation, whose
                            // criticality comes from the entry's Update rule.
                            var comp = TRSrv.CompareVersion(file.Version, sp.Info.Version, true);
                            if (comp == 0)
                            {
                                dr["CompareResultType"] = (int)CompareResultType.InTargetAndInReference;
                                dr["RecommendationComments"] = Strings.INSTALLED;
                            }
                            else
                            {
                                dr[COL_VERSION] = CompareResult.JoinTargetAndReference(file.Version, sp.Info.Version);
                                dr["CompareResultType"] = (int)CompareResultType.NotMatching;
                                if (comp < 0)
                                {
                                    var knowledge = KnowledgeBase.Instance.ProcessKBInfos(entry.Info, KnowledgeBase.Action.Update);
                                    var critical = ((knowledge != null) && (knowledge.Type == KnowledgeBase.KnowledgeType.Critical));
                                    OverallResult = critical ? CompareOverallResultTypeMethods.Error(OverallResult) : CompareOverallResultTypeMethods.Warning(OverallResult);
                                    RecommendationRowMethods.RecommendationOutOfDate(dr, critical);
                                }
                            }
                        }
                        else
                        {
                            // For a file that is not found, the row is kept only when an Add rule
                            // exists. That rule's type decides critical and its comments go onto
                            // the row.
                            var knowledge = KnowledgeBase.Instance.ProcessKBInfos(entry.Info, KnowledgeBase.Action.Add);
                            if (knowledge != null)
                            {
                                var critical = (knowledge.Type == KnowledgeBase.KnowledgeType.Critical);
                                OverallResult = critical ? CompareOverallResultTypeMethods.Error(OverallResult) : CompareOverallResultTypeMethods.Warning(OverallResult);
                                RecommendationRowMethods.RecommedationAdd(dr, critical, knowledge.Comments);
                                add = true;
                            }
                        }

                        if (add)
                        {
                            // The softpaq is attached to the row before the row is added, so later
                            // lookups through Solutions.GetSolution can find it.
                            Solutions.SetSolution(dr, sp);
                            DT.Rows.Add(dr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first DT row whose attached solution has the same Id as sol, compared
        /// case-insensitively, and stops there. Only an OnlyInBase row is changed: it is retyped to
        /// NotInTarget, shown as not available with a manual-check comment, and OverallResult
        /// becomes a warning. A matching row of any other status ends the search unchanged.
        /// </summary>
        private void HandleManualCheckSoftpaqs(SolutionSoftpaq sol)
        {
            if ((sol != null) && (sol.Info != null) && !string.IsNullOrEmpty(sol.Info.Id))
            {
                foreach (DataRow dr in DT.Rows)
                {
                    var drsol = Solutions.GetSolution(dr);
                    if ((drsol != null) && (drsol.Info != null) && !string.IsNullOrEmpty(drsol.Info.Id) && (string.Compare(sol.Info.Id, drsol.Info.Id, StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        if ((CompareResultType)dr["CompareResultType"] != CompareResultType.OnlyInBase)
                            break;

                        dr["CompareResultType"] = (int)CompareResultType.NotInTarget;
                        dr[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                        dr["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                        OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each knowledge-base softpaq with a name, info and an applicable Add rule is resolved and
        /// passed to the overload above. An unresolved softpaq yields null there and is ignored.
        /// </summary>
        private void HandleManualCheckSoftpaqs()
        {
            var softpaqs = KnowledgeBase.Items.Softpaqs;
            foreach (var sp in softpaqs)
            {
                if ((sp.Info != null) && !string.IsNullOrEmpty(sp.Name))
                {
                    if (KnowledgeBase.Instance.ProcessKBInfos(sp.Info, KnowledgeBase.Action.Add) != null)
                        HandleManualCheckSoftpaqs(Solutions.FindSoftpaq(sp));
                }
            }
        }

        /// <summary>
        /// The order matters. The base recommendations and installed files come first. Then every
        /// non-Update knowledge rule runs over the whole list, and only then the Update rules, so
        /// updates see rows that add and remove rules created or retyped. Manual-check softpaqs run
        /// last and touch only rows still OnlyInBase.
        /// </summary>
        public override void GetRecommendations()
        {
            var software = KnowledgeBase.Items.Software;
            Logger.Default.WriteLine("Setting up recommendations for Installed Software");
            // store the software names of added entries to apply them also to the uwp apps
            System.Collections.Generic.List<string> swSetForUwp = new System.Collections.Generic.List<string>();

            base.GetRecommendations();

            HandleInstalledFiles();

            // Two passes over the same list: w == 0 handles every action except Update, and w == 1
            // handles Update only.
            for (int w = 0; w < 2; w++)
            {
                foreach (var sw in software)
                {
                    // An entry needs a name or an upgrade code. Entries without either could not
                    // match any row.
                    if (!string.IsNullOrEmpty(sw.Name) || !string.IsNullOrEmpty(sw.UpgradeCode))
                    {
                        var kbInfo = KnowledgeBase.Instance.ProcessKBInfos(sw.Info, KnowledgeBase.Action.Undefined);
                        if (kbInfo != null)
                        {
                            if (w == 0)
                            {
                                if (kbInfo.Action != KnowledgeBase.Action.Update)
                                {
                                    SetRecommendation(sw.Name, sw.UpgradeCode, sw.Version, sw.Vendor, kbInfo);
                                    // The name is collected whether or not a row was actually
                                    // added. It is null when the entry only has an upgrade code.
                                    if ((kbInfo.Action == KnowledgeBase.Action.Add) || (kbInfo.Action == KnowledgeBase.Action.AddIfInReference))
                                        swSetForUwp.Add(sw.Name);
                                }
                            }
                            else
                            {
                                if (kbInfo.Action == KnowledgeBase.Action.Update)
                                    SetRecommendation(sw.Name, sw.UpgradeCode, sw.Version, sw.Vendor, kbInfo);
                            }
                        }
                    }
                }
            }

            HandleManualCheckSoftpaqs();

            // Published after both passes, so RecommendedFromKB reflects only the latest call.
            this.RecommendedFromKB = swSetForUwp.ToArray();
        }

        /// <summary>
        /// Display values for the two summary lines: missing software and out-of-date software.
        /// </summary>
        public struct SummaryDisplay
        {
            public string MissingLabel { get; set; }
            public string MissingCount { get; set; }
            public Brush MissingFontColor { get; set; }
            public Visibility MissingIconVisibility { get; set; }
            public string OutOfDateLabel { get; set; }
            public string OutOfDateCount { get; set; }
            public Brush OutOfDateFontColor { get; set; }
            public Visibility OutOfDateIconVisibility { get; set; }
            public Visibility OutOfDateCriticalIconVisibility { get; set; }
        }

        /// <summary>
        /// Counts kept as strings. An empty string stands for zero, and GetSummary turns it back
        /// into "0".
        /// </summary>
        public struct Statistic
        {
            public string OnlyInBase;
            public string OnlyInTarget;
            public string OutOfDate;
            public string OutOfDateCritical;
        }

        /// <summary>
        /// Fills the summary from GetStatistics. That call can also raise OverallResult, so each
        /// call may change the overall status. Under OSMigration both counts use the OK colour, the
        /// icons are collapsed and the labels change. Otherwise the out-of-date colour is OK for
        /// none, Fair for some and Error for any critical, and the missing colour is Fair for any
        /// missing.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow)
        {
            //Gather our statistics
            var stat = GetStatistics(workFlow);

            // ResultsHtml is rebuilt on every call, holding the missing row without a colour and
            // the out-of-date row with its colour.
            ResultsHtml = new StringBuilder();
            var summaryData = new SummaryDisplay
            {
                OutOfDateLabel = workFlow == WorkFlow.OSMigration ? Strings.OPTIONAL : Strings.OUT_OF_DATE,
                OutOfDateCount = (stat.OutOfDate == string.Empty) ? "0" : stat.OutOfDate,
                OutOfDateFontColor = (stat.OutOfDate == string.Empty || workFlow == WorkFlow.OSMigration) ? OkColor : (stat.OutOfDateCritical == string.Empty) ? FairStatusColor : ErrorColor,
                OutOfDateIconVisibility = (stat.OutOfDate != string.Empty && stat.OutOfDateCritical == string.Empty && workFlow != WorkFlow.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
                OutOfDateCriticalIconVisibility = (stat.OutOfDateCritical != string.Empty && workFlow != WorkFlow.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
                MissingLabel = TRSrv.ReferenceGeneralInfo.FromHP ? (workFlow == WorkFlow.OSMigration) ? Strings.RECOMMENDED : Strings.HP_RECOMMENDED : Strings.NOT_INSTALLED,
                MissingCount = (stat.OnlyInBase == string.Empty) ? "0" : stat.OnlyInBase,
                MissingFontColor = (stat.OnlyInBase == string.Empty || workFlow == WorkFlow.OSMigration) ? OkColor : FairStatusColor,
                MissingIconVisibility = (stat.OnlyInBase != string.Empty && workFlow != WorkFlow.OSMigration) ? Visibility.Visible : Visibility.Collapsed,
            };

            //Do the HTML
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summaryData.MissingLabel, "", summaryData.MissingCount);
            // ReportHTML.ItemColor turns the chosen Brush into the colour argument of the row
            // format.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summaryData.OutOfDateLabel, ReportHTML.ItemColor(summaryData.OutOfDateFontColor), summaryData.OutOfDateCount);

            return summaryData;
        }

        /// <summary>
        /// Merges a target row and/or a base row into one new DT row and returns it. Base values
        /// fill the plain columns first and target values overwrite them, so the shown values come
        /// from the target when both exist. Optional source columns that are absent become empty
        /// strings. A target row whose name, version and vendor already sit in DT returns the
        /// existing row instead, and nothing is added.
        /// </summary>
        private DataRow AddRowToTable(DataRow drTarget, DataRow drBase, bool compare = true)
        {
            var addRow = NewRow(DT);
            var uninstall = false;
            addRow[COL_ISUWP] = false;

            if (drBase != null)
            {
                addRow[COL_NAME] = drBase[COL_NAME];
                addRow[COL_VERSION] = drBase[COL_VERSION];
                addRow[COL_VENDOR] = drBase[COL_VENDOR];
                addRow[COL_INSTALLED_DATE] = drBase[COL_INSTALLED_DATE];
                addRow[COL_REG_KEY] = drBase.Table.Columns.Contains(COL_REG_KEY) ? drBase[COL_REG_KEY] : string.Empty;
                addRow[COL_UPGRADE_CODE] = drBase.Table.Columns.Contains(COL_UPGRADE_CODE) ? drBase[COL_UPGRADE_CODE] : string.Empty;
                addRow[COL_IS64] = drBase.Table.Columns.Contains(COL_IS64) ? drBase[COL_IS64] : string.Empty;

                addRow[COL_NAME_BASE] = drBase[COL_NAME];
                addRow[COL_VERSION_BASE] = drBase[COL_VERSION];
                addRow[COL_VENDOR_BASE] = drBase[COL_VENDOR];
                addRow[COL_INSTALLED_DATE_BASE] = drBase[COL_INSTALLED_DATE];
                addRow[COL_REG_KEY_BASE] = drBase.Table.Columns.Contains(COL_REG_KEY) ? drBase[COL_REG_KEY] : string.Empty;
                addRow[COL_UPGRADE_CODE_BASE] = drBase.Table.Columns.Contains(COL_UPGRADE_CODE) ? drBase[COL_UPGRADE_CODE] : string.Empty;
                addRow[COL_IS64_BASE] = drBase.Table.Columns.Contains(COL_IS64) ? drBase[COL_IS64] : string.Empty;

                // SetSolutions gets the DefaultView entry at the row's index in Rows, which relies
                // on the view listing rows in Rows order. A detached row has index -1 and gets no
                // solutions, so uninstall stays false.
                var idx = drBase.Table.Rows.IndexOf(drBase);
                if (idx >= 0)
                    Solutions.SetSolutions(addRow, drBase.Table.DefaultView[idx], out uninstall);

                if (drTarget == null)
                {
                    addRow[COL_NAME_TARGET] = string.Empty;
                    addRow[COL_VERSION_TARGET] = string.Empty;
                    addRow[COL_VENDOR_TARGET] = string.Empty;
                    addRow[COL_INSTALLED_DATE_TARGET] = string.Empty;
                    addRow[COL_REG_KEY_TARGET] = string.Empty;
                    addRow[COL_UPGRADE_CODE_TARGET] = string.Empty;
                    addRow[COL_IS64_TARGET] = string.Empty;
                }
            }

            if (drTarget != null)
            {
                addRow[COL_NAME] = drTarget[COL_NAME];
                addRow[COL_VERSION] = drTarget[COL_VERSION];
                addRow[COL_VENDOR] = drTarget[COL_VENDOR];
                addRow[COL_INSTALLED_DATE] = drTarget[COL_INSTALLED_DATE];
                addRow[COL_REG_KEY] = drTarget.Table.Columns.Contains(COL_REG_KEY) ? drTarget[COL_REG_KEY] : string.Empty;
                addRow[COL_UPGRADE_CODE] = drTarget.Table.Columns.Contains(COL_UPGRADE_CODE) ? drTarget[COL_UPGRADE_CODE] : string.Empty;
                addRow[COL_IS64] = drTarget.Table.Columns.Contains(COL_IS64) ? drTarget[COL_IS64] : string.Empty;

                addRow[COL_NAME_TARGET] = drTarget[COL_NAME];
                addRow[COL_VERSION_TARGET] = drTarget[COL_VERSION];
                addRow[COL_VENDOR_TARGET] = drTarget[COL_VENDOR];
                addRow[COL_INSTALLED_DATE_TARGET] = drTarget[COL_INSTALLED_DATE];
                addRow[COL_REG_KEY_TARGET] = drTarget.Table.Columns.Contains(COL_REG_KEY) ? drTarget[COL_REG_KEY] : string.Empty;
                addRow[COL_UPGRADE_CODE_TARGET] = drTarget.Table.Columns.Contains(COL_UPGRADE_CODE) ? drTarget[COL_UPGRADE_CODE] : string.Empty;
                addRow[COL_IS64_TARGET] = drTarget.Table.Columns.Contains(COL_IS64) ? drTarget[COL_IS64] : string.Empty;

                if (drBase == null)
                {
                    addRow[COL_NAME_BASE] = string.Empty;
                    addRow[COL_VERSION_BASE] = string.Empty;
                    addRow[COL_VENDOR_BASE] = string.Empty;
                    addRow[COL_INSTALLED_DATE_BASE] = string.Empty;
                    addRow[COL_REG_KEY_BASE] = string.Empty;
                    addRow[COL_UPGRADE_CODE_BASE] = string.Empty;
                    addRow[COL_IS64_BASE] = string.Empty;
                }

                //Check duplicates before adding the row to the result table
                //Fix for #132836
                //Some software may be installed once at user el but again at local machine level
                string filter = "NameTarget = '" + TRSrv.EscSqlValue(drTarget[COL_NAME].ToString()) + "' AND VersionTarget = '" + TRSrv.EscSqlValue(drTarget[COL_VERSION].ToString()) + "' AND VendorTarget = '" + TRSrv.EscSqlValue(drTarget[COL_VENDOR].ToString()) + "'";
                // The sort puts a duplicate whose InstalledDateTarget is not empty first, if there
                // is one. If even that one is empty, it takes the date of the row being merged.
                // The new row, and any base pairing it carried, is dropped.
                DataRow[] foundRows = DT.Select(filter, "InstalledDateTarget DESC");
                if (foundRows.Length > 0) //Check if addRow will be added also or if a duplicate has been found
                {
                    //sorted by InstalledDate DESC. A warning grouped software (e.g. Infineon TPM) needs InstalledDate from one of the duplicates
                    //but this infos are sometimes not filled with every duplicate so search for the duplicate with an InstalledDate or otherwise take default value
                    if (string.IsNullOrEmpty(foundRows[0][COL_INSTALLED_DATE_TARGET].ToString()))
                        foundRows[0][COL_INSTALLED_DATE_TARGET] = drTarget[COL_INSTALLED_DATE];

                    return foundRows[0]; //Don't add the duplicate and return the already added row
                }
            }

            if ((drTarget != null) && (drBase != null) && compare)
            {
                // A zero result means installed and matching. Any other result shows the joined
                // versions as NotMatching. A negative result also adds the out-of-date
                // recommendation, with the uninstall flag from SetSolutions as its second
                // argument.
                var res = TRSrv.CompareVersion(addRow[COL_VERSION_TARGET].ToString(), addRow[COL_VERSION_BASE].ToString(), false);
                if (res == 0)
                {
                    addRow["CompareResultType"] = (int)CompareResultType.InTargetAndInReference;
                    addRow["RecommendationComments"] = Strings.INSTALLED;
                }
                else
                {
                    addRow[COL_VERSION] = CompareResult.JoinTargetAndReference(addRow[COL_VERSION_TARGET].ToString(), addRow[COL_VERSION_BASE].ToString());
                    addRow["CompareResultType"] = (int)CompareResultType.NotMatching;
                    if (res < 0)
                    {
                        RecommendationRowMethods.RecommendationOutOfDate(addRow, uninstall);
                        // When the target has no version, the row shows not available and asks for
                        // a manual check instead of the out-of-date comment.
                        if (string.IsNullOrEmpty(addRow[COL_VERSION_TARGET].ToString()))
                        {
                            addRow[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                            addRow["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                        }

                        var vendorTarget = addRow[COL_VENDOR_TARGET].ToString();
                        var vendorBase = addRow[COL_VENDOR_BASE].ToString();
                        if (!string.IsNullOrEmpty(vendorTarget) && !string.IsNullOrEmpty(vendorBase))
                        {
                            // When IsProviderMicrosoft accepts both vendors,
                            // ReplaceBaseVersionWithTarget is applied to the base, target and
                            // shown version columns.
                            var msTarget = TRSrv.IsProviderMicrosoft(vendorTarget);
                            if (TRSrv.IsProviderMicrosoft(vendorBase) && msTarget)
                                ReplaceBaseVersionWithTarget(addRow, COL_VERSION_BASE, COL_VERSION_TARGET, COL_VERSION);
                        }
                    }
                }
            }

            // These checks run after the comparison and overwrite its status: no target gives
            // OnlyInBase, and no base gives OnlyInTarget.
            if (drTarget == null)
            {
                addRow["CompareResultType"] = (int)CompareResultType.OnlyInBase;
                if (_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                {
                    addRow["Recommendation"] = (int)Recommendation.RecommendedAdd;
                    addRow["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                }
                else
                {
                    addRow["RecommendationComments"] = Strings.AVAILABLE;
                }
            }

            if (drBase == null)
                addRow["CompareResultType"] = (int)CompareResultType.OnlyInTarget;

            DT.Rows.Add(addRow);

            return addRow;
        }

        /// <summary>
        /// Falls back to PublisherId when the display name is empty. The row's table must have both
        /// columns, or the DataRow indexer throws.
        /// </summary>
        private string PublisherDisplayName(DataRow row)
        {
            var name = row[COL_PUBLISHER_DISPLAYNAME].ToString();
            if (string.IsNullOrEmpty(name))
                return row[COL_PUBLISHERID].ToString();

            return name;
        }

        /// <summary>
        /// A display name containing "resource:" in any case is treated as unusable, and Name is
        /// returned instead. For example, "resource:Title" gives the app's Name, while "Photos" is
        /// returned as is.
        /// </summary>
        private string DisplayName(DataRow row)
        {
            var name = row[COL_DISPLAYNAME].ToString();
            if (!string.IsNullOrEmpty(name) && (name.IndexOf("resource:", StringComparison.OrdinalIgnoreCase) < 0))
                return name;

            return row[COL_NAME].ToString();
        }

        /// <summary>
        /// Same merge, duplicate check and comparison as AddRowToTable, for UWP apps. The name and
        /// vendor come from DisplayName and PublisherDisplayName. FullName fills the UpgradeCode
        /// slots. InstalledDate, RegKey and Is64 are always empty, and the row is marked IsUwp.
        /// </summary>
        private DataRow AddRowToTableUwp(DataRow drTarget, DataRow drBase, bool compare = true)
        {
            var addRow = NewRow(DT);

            var uninstall = false;
            addRow[COL_ISUWP] = true;

            if (drBase != null)
            {
                addRow[COL_NAME] = DisplayName(drBase);
                addRow[COL_VERSION] = drBase[COL_VERSION];
                addRow[COL_VENDOR] = PublisherDisplayName(drBase);
                addRow[COL_INSTALLED_DATE] = string.Empty;
                addRow[COL_REG_KEY] = string.Empty;
                addRow[COL_UPGRADE_CODE] = drBase[COL_FULLNAME];
                addRow[COL_IS64] = string.Empty;

                addRow[COL_NAME_BASE] = DisplayName(drBase);
                addRow[COL_VERSION_BASE] = drBase[COL_VERSION];
                addRow[COL_VENDOR_BASE] = PublisherDisplayName(drBase);
                addRow[COL_INSTALLED_DATE_BASE] = string.Empty;
                addRow[COL_REG_KEY_BASE] = string.Empty;
                addRow[COL_UPGRADE_CODE_BASE] = drBase[COL_FULLNAME];
                addRow[COL_IS64_BASE] = string.Empty;

                var idx = drBase.Table.Rows.IndexOf(drBase);
                if (idx >= 0)
                    Solutions.SetSolutions(addRow, drBase.Table.DefaultView[idx], out uninstall);

                if (drTarget == null)
                {
                    addRow[COL_NAME_TARGET] = string.Empty;
                    addRow[COL_VERSION_TARGET] = string.Empty;
                    addRow[COL_VENDOR_TARGET] = string.Empty;
                    addRow[COL_INSTALLED_DATE_TARGET] = string.Empty;
                    addRow[COL_REG_KEY_TARGET] = string.Empty;
                    addRow[COL_UPGRADE_CODE_TARGET] = string.Empty;
                    addRow[COL_IS64_TARGET] = string.Empty;
                }
            }

            if (drTarget != null)
            {
                addRow[COL_NAME] = DisplayName(drTarget);
                addRow[COL_VERSION] = drTarget[COL_VERSION];
                addRow[COL_VENDOR] = PublisherDisplayName(drTarget);
                addRow[COL_INSTALLED_DATE] = string.Empty;
                addRow[COL_REG_KEY] = string.Empty;
                addRow[COL_UPGRADE_CODE] = drTarget[COL_FULLNAME];
                addRow[COL_IS64] = string.Empty;

                addRow[COL_NAME_TARGET] = DisplayName(drTarget);
                addRow[COL_VERSION_TARGET] = drTarget[COL_VERSION];
                addRow[COL_VENDOR_TARGET] = PublisherDisplayName(drTarget);
                addRow[COL_INSTALLED_DATE_TARGET] = string.Empty;
                addRow[COL_REG_KEY_TARGET] = string.Empty;
                addRow[COL_UPGRADE_CODE_TARGET] = drTarget[COL_FULLNAME];
                addRow[COL_IS64_TARGET] = string.Empty;

                if (drBase == null)
                {
                    addRow[COL_NAME_BASE] = string.Empty;
                    addRow[COL_VERSION_BASE] = string.Empty;
                    addRow[COL_VENDOR_BASE] = string.Empty;
                    addRow[COL_INSTALLED_DATE_BASE] = string.Empty;
                    addRow[COL_REG_KEY_BASE] = string.Empty;
                    addRow[COL_UPGRADE_CODE_BASE] = string.Empty;
                    addRow[COL_IS64_BASE] = string.Empty;
                }

                //Check duplicates before adding the row to the result table
                //Fix for #132836
                //Some software may be installed once at user el but again at local machine level
                string filter = "NameTarget = '" + TRSrv.EscSqlValue(drTarget[COL_NAME].ToString()) + "' AND VersionTarget = '" + TRSrv.EscSqlValue(drTarget[COL_VERSION].ToString()) + "' AND VendorTarget = '" + TRSrv.EscSqlValue(PublisherDisplayName(drTarget)) + "'";
                // The duplicate search covers all of DT, classic rows included, so a classic entry
                // with the same target name, version and vendor also counts as a duplicate.
                DataRow[] foundRows = DT.Select(filter, "InstalledDateTarget DESC");
                if (foundRows.Length > 0) //Check if addRow will be added also or if a duplicate has been found
                {
                    if (string.IsNullOrEmpty(foundRows[0][COL_INSTALLED_DATE_TARGET].ToString()))
                        foundRows[0][COL_INSTALLED_DATE_TARGET] = string.Empty;

                    return foundRows[0]; //Don't add the duplicate and return the already added row
                }
            }

            if ((drTarget != null) && (drBase != null) && compare)
            {
                // The same outcomes as in AddRowToTable: equal versions are installed, any
                // difference is NotMatching, and a negative result is out of date with the
                // uninstall flag.
                var res = TRSrv.CompareVersion(addRow[COL_VERSION_TARGET].ToString(), addRow[COL_VERSION_BASE].ToString(), false);
                if (res == 0)
                {
                    addRow["CompareResultType"] = (int)CompareResultType.InTargetAndInReference;
                    addRow["RecommendationComments"] = Strings.INSTALLED;
                }
                else
                {
                    addRow[COL_VERSION] = CompareResult.JoinTargetAndReference(addRow[COL_VERSION_TARGET].ToString(), addRow[COL_VERSION_BASE].ToString());
                    addRow["CompareResultType"] = (int)CompareResultType.NotMatching;
                    if (res < 0)
                    {
                        RecommendationRowMethods.RecommendationOutOfDate(addRow, uninstall);
                        if (string.IsNullOrEmpty(addRow[COL_VERSION_TARGET].ToString()))
                        {
                            addRow[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                            addRow["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                        }

                        var vendorTarget = addRow[COL_VENDOR_TARGET].ToString();
                        var vendorBase = addRow[COL_VENDOR_BASE].ToString();
                        if (!string.IsNullOrEmpty(vendorTarget) && !string.IsNullOrEmpty(vendorBase))
                        {
                            var msTarget = TRSrv.IsProviderMicrosoft(vendorTarget);
                            if (TRSrv.IsProviderMicrosoft(vendorBase) && msTarget)
                                ReplaceBaseVersionWithTarget(addRow, COL_VERSION_BASE, COL_VERSION_TARGET, COL_VERSION);
                        }
                    }
                }
            }

            // As in AddRowToTable, a missing side overrides the comparison status, with OnlyInBase
            // checked first and OnlyInTarget second.
            if (drTarget == null)
            {
                addRow["CompareResultType"] = (int)CompareResultType.OnlyInBase;
                if (_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                {
                    addRow["Recommendation"] = (int)Recommendation.RecommendedAdd;
                    addRow["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                }
                else
                {
                    addRow["RecommendationComments"] = Strings.AVAILABLE;
                }
            }

            if (drBase == null)
                addRow["CompareResultType"] = (int)CompareResultType.OnlyInTarget;

            DT.Rows.Add(addRow);

            return addRow;
        }

        /// <summary>
        /// Defines the source, Target and Base columns. The base overload receives them, and the
        /// table it returns must also hold CompareResultType, Recommendation,
        /// RecommendationComments and Solutions, which the rest of this class reads and writes.
        /// </summary>
        private DataTable CreateResultsTable()
        {
            var cols = new System.Data.DataColumn[]
            {
                new System.Data.DataColumn(COL_ISUWP, typeof(bool)),
                new System.Data.DataColumn(COL_NAME, typeof(string)),
                new System.Data.DataColumn(COL_VERSION, typeof(string)),
                new System.Data.DataColumn(COL_VENDOR, typeof(string)),
                new System.Data.DataColumn(COL_INSTALLED_DATE, typeof(string)),
                new System.Data.DataColumn(COL_REG_KEY, typeof(string)),
                new System.Data.DataColumn(COL_UPGRADE_CODE, typeof(string)),
                new System.Data.DataColumn(COL_IS64, typeof(string)),
                new System.Data.DataColumn(COL_NAME_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_VERSION_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_VENDOR_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_INSTALLED_DATE_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_REG_KEY_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_UPGRADE_CODE_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_IS64_TARGET, typeof(string)),
                new System.Data.DataColumn(COL_NAME_BASE, typeof(string)),
                new System.Data.DataColumn(COL_VERSION_BASE, typeof(string)),
                new System.Data.DataColumn(COL_VENDOR_BASE, typeof(string)),
                new System.Data.DataColumn(COL_INSTALLED_DATE_BASE, typeof(string)),
                new System.Data.DataColumn(COL_REG_KEY_BASE, typeof(string)),
                new System.Data.DataColumn(COL_UPGRADE_CODE_BASE, typeof(string)),
                new System.Data.DataColumn(COL_IS64_BASE, typeof(string))
            };

            return CreateResultsTable(cols);
        }

        /// <summary>
        /// Counts the rows for the summary. Under OSMigration, OnlyInBase carries the number of
        /// distinct softpaq Ids on rows present in both systems, and OutOfDate the number on
        /// OnlyInBase rows. Otherwise rows are counted by type. Any updatable count raises
        /// OverallResult to a warning, and any critical count to an error.
        /// </summary>
        private Statistic GetStatistics(WorkFlow workFlow)
        {
            int numUpdatableSoftware;
            int numCritical = 0;
            int numMissing;
            int numOnlyInTarget = 0;
            int numMissingSoftpaqs;
            List<string> spSet;

            if (workFlow == WorkFlow.OSMigration)
            {
                //In OS Migration, the "top" row shows the number of distinct softpaqs
                //of the items found in both systems
                spSet = new List<string>();
                // The Solutions column must hold a List<SolutionSoftpaq> or DBNull. Any other
                // value makes the cast throw.
                foreach (var dataRow in DT.Select("CompareResultType = " + (int)CompareResultType.InTargetAndInReference))
                {
                    var entry = dataRow["Solutions"];
                    if (!(entry is DBNull))
                    {
                        foreach (SolutionSoftpaq i in (List<SolutionSoftpaq>)entry)
                            spSet.Add(i.Info.Id);
                    }
                }
                numMissing = spSet.Distinct().Count();

                //In OS Migration "bottom" represents what we recommend installing.
                spSet.Clear();
                foreach (var dataRow in DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase))
                {
                    var entry = dataRow["Solutions"];
                    if (!(entry is DBNull))
                    {
                        foreach (SolutionSoftpaq i in (List<SolutionSoftpaq>)entry)
                            spSet.Add(i.Info.Id);
                    }
                }
                numUpdatableSoftware = spSet.Distinct().Count();
            }
            else
            {
                //The "default" behavior is to treat
                //the left column as the target system
                //and the right column as a reference system
                numMissing = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase).Length;
                // numCritical counts rows recommended as OutOfDateCritical, whatever their
                // CompareResultType.
                numOnlyInTarget = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInTarget).Length;
                numUpdatableSoftware = DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate).Length;
                numCritical = DT.Select("Recommendation = " + (int)Recommendation.OutOfDateCritical).Length;
                numMissingSoftpaqs = DT.Select("CompareResultType = " + (int)CompareResultType.NotInTarget).Length;

                // For a reference flagged FromHP, the missing count becomes the NotInTarget count.
                // Example: 3 OnlyInBase rows and 2 NotInTarget rows give 2, or 5 when
                // _AlwaysRecommendSoftwareInBaseIfNotInTarget is true.
                if (TRSrv.ReferenceGeneralInfo.FromHP)
                {
                    if (_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                    {
                        numMissing += numMissingSoftpaqs;
                    }
                    else
                    {
                        numMissing = numMissingSoftpaqs;
                    }
                }
            }

            // Zero counts become empty strings, which GetSummary tests when it picks colours and
            // icons.
            Statistic ret = new Statistic
            {

                OnlyInBase = ((numMissing == 0 ? string.Empty : numMissing.ToString())),
                OnlyInTarget = (numOnlyInTarget == 0 ? string.Empty : numOnlyInTarget.ToString()),
                OutOfDate = ((numUpdatableSoftware == 0 ? string.Empty : numUpdatableSoftware.ToString())),
                OutOfDateCritical = ((numCritical == 0 ? string.Empty : numCritical.ToString()))
            };

            if (numUpdatableSoftware > 0)
            {
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                if (numCritical > 0)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null unless the set has a "Software" table with Name, Version, Vendor and
        /// InstalledDate columns. CurrentRows leaves out deleted rows.
        /// </summary>
        private DataView GetDataView(DataSet ds, string sort = "Name ASC, Version ASC, Vendor ASC, InstalledDate ASC")
        {
            DataView dv = null;
            if ((ds != null && ds.Tables != null) && ds.Tables.Count > 0 && ds.Tables.Contains(COL_SOFTWARE))
            {
                var table = ds.Tables[COL_SOFTWARE];
                if (table.Columns.Contains(COL_NAME) && table.Columns.Contains(COL_VERSION) &&
                    table.Columns.Contains(COL_VENDOR) && table.Columns.Contains(COL_INSTALLED_DATE))
                {
                    dv = new DataView(table, string.Empty, sort, DataViewRowState.CurrentRows);
                }
            }

            return dv;
        }

        /// <summary>
        /// Returns null unless the set has a "UWPApp" table with Name, Version and PublisherId
        /// columns. DisplayName, PublisherDisplayName and FullName are read later without being
        /// checked here.
        /// </summary>
        private DataView GetDataViewUwp(DataSet ds, string sort = "Name ASC, Version ASC, PublisherId ASC")
        {
            DataView dv = null;
            if (ds != null && ds.Tables.Count > 0 && ds.Tables.Contains(COL_UWPAPP))
            {
                var table = ds.Tables[COL_UWPAPP];
                if (table.Columns.Contains(COL_NAME) && table.Columns.Contains(COL_VERSION) && table.Columns.Contains(COL_PUBLISHERID))
                {
                    dv = new DataView(table, string.Empty, sort, DataViewRowState.CurrentRows);
                }
            }
            return dv;
        }

        /// <summary>
        /// Combines the non-empty criteria with AND, so the name "A" and the code "X" give "Name=
        /// 'A' AND UpgradeCode= 'X'". With all three empty it returns null, not an empty array.
        /// Only the plain columns are searched, and these hold the target value when both sides
        /// exist.
        /// </summary>
        private DataRow[] Find(string name, string regKey, string upgradeCode)
        {
            DataRow[] foundRows = null;
            if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(regKey) || !string.IsNullOrEmpty(upgradeCode))
            {
                var sb = new StringBuilder();

                if (!string.IsNullOrEmpty(name))
                    sb.Append("Name= '" + TRSrv.EscSqlValue(name) + "'");

                if (!string.IsNullOrEmpty(regKey))
                {
                    if (sb.Length > 0)
                        sb.Append(" AND ");
                    sb.Append("RegKey= '" + TRSrv.EscSqlValue(regKey) + "'");
                }

                if (!string.IsNullOrEmpty(upgradeCode))
                {
                    if (sb.Length > 0)
                        sb.Append(" AND ");
                    sb.Append("UpgradeCode= '" + TRSrv.EscSqlValue(upgradeCode) + "'");
                }

                foundRows = DT.Select(sb.ToString());
            }

            return foundRows;
        }

        /// <summary>
        /// Returns the solution of the first found row that has one, in the order Select returns
        /// rows, or null.
        /// </summary>
        public SolutionSoftpaq FindSolution(string name, string regKey, string upgradeCode)
        {
            var foundRows = Find(name, regKey, upgradeCode);
            if (foundRows != null)
            {
                foreach (var row in foundRows)
                {
                    var sp = Solutions.GetSolution(row);
                    if (sp != null)
                        return sp;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns Undefined when no criteria are given and NotExist when nothing eligible is
        /// found. Only the first eligible row decides the rest: Exist when no version is given,
        /// otherwise EqualTo, LessThan or GreaterThan from comparing that row's target version with
        /// version. With targetOnly, rows not present on the target are skipped.
        /// </summary>
        public KnowledgeBase.ComparisonOp Find(string name, string regKey, string upgradeCode, string version, bool targetOnly)
        {
            var comp = KnowledgeBase.ComparisonOp.Undefined;
            var foundRows = Find(name, regKey, upgradeCode);

            if (foundRows != null)
            {
                comp = KnowledgeBase.ComparisonOp.NotExist;
                foreach (var row in foundRows)
                {
                    if (targetOnly && !CompareResultTypeMethods.InTarget((CompareResultType)row["CompareResultType"]))
                        continue;

                    comp = KnowledgeBase.ComparisonOp.Exist;
                    if (string.IsNullOrEmpty(version))
                        break;

                    // A zero result gives EqualTo, a negative one LessThan and a positive one
                    // GreaterThan. Every branch breaks, so later rows are never examined.
                    var res = TRSrv.CompareVersion(row[COL_VERSION_TARGET].ToString(), version, false);
                    if (res == 0)
                    {
                        comp = KnowledgeBase.ComparisonOp.EqualTo;
                        break;
                    }

                    if (res < 0)
                    {
                        comp = KnowledgeBase.ComparisonOp.LessThan;
                        break;
                    }

                    if (res > 0)
                    {
                        comp = KnowledgeBase.ComparisonOp.GreaterThan;
                        break;
                    }
                }
            }

            return comp;
        }
    }
}
