/*
 * Compares the installed OS updates listed in a target configuration with those in a reference
 * configuration, matching them by ID, and builds a results table in which each update is marked as
 * in both, only in the target or only in the reference. Compare loads both XML sections, turns
 * each into an ID-sorted view, passes the views to the callbacks, then fills DT from the target
 * and appends the reference's leftovers. An update found only in the reference lowers the overall
 * result to a warning. GetSummary counts those reference-only rows in DT, so it reports nothing
 * until Compare has run.
 */
using System;
using System.Data;
using System.IO;
using HPIAResources;
using System.Windows.Media;
using System.Text;

namespace ImageInfo
{
    /// <summary>
    /// The installed OS updates (QFEs, /ImagePal/SystemInfo/QFEs/QFE: ID, Description,
    /// FixComments, InstallDate) of the target against the reference's, matched by ID.
    /// </summary>
    public class TRQFEs : TRBase
    {
        /// <summary>
        /// GetDataView reads only the first table of the DataSet loaded from this section.
        /// </summary>
        private const string XPATH = "/ImagePal/SystemInfo/QFEs";
        /// <summary>
        /// These column names are shared by the source tables and the results table, and AddRow
        /// copies exactly these four by name.
        /// </summary>
        public const string COL_ID = "ID";
        public const string COL_DESCRIPTION = "Description";
        public const string COL_FIX_COMMENTS = "FixComments";
        public const string COL_INSTALL_DATE = "InstallDate";

        public TRQFEs() : base(null)
        {
        }

        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing QFE information");
            error = string.Empty;
            // errorInTarget starts true and turns false only after the target has loaded, so on an
            // exception it tells the caller which of the two streams failed.
            errorInTarget = true;
            DataSet dsTarget, dsReference;
            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // A view is null when its section has no table with an ID column, and the loops below
            // then skip that side: with no reference view, every target update becomes
            // OnlyInTarget.
            DataView dvTarget = GetDataView(dsTarget);
            DataView dvReference = GetDataView(dsReference);
            NotifyGetDataView(callbacks, dvTarget, dvReference);

            // A fresh table is made when none exists or merging is off; with MergeDT set and DT
            // present, rows are appended to the earlier table and OverallResult keeps its earlier
            // value.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable(new[]
                {
                    new DataColumn(COL_ID), new DataColumn(COL_DESCRIPTION), new DataColumn(COL_FIX_COMMENTS), new DataColumn(COL_INSTALL_DATE)
                });
            }

            // Target first: each QFE is in both or only in the target; then the reference's
            // QFEs not yet listed are missing from the target.
            for (int i = 0; dvTarget != null && i < dvTarget.Count; i++)
            {
                // The ID is looked up in the reference's underlying table, and the value is quoted
                // through Filter.
                bool inReference = dvReference != null && dvReference.Table.Select(Filter(dvTarget[i][COL_ID])).Length > 0;
                AddRow(dvTarget[i], inReference ? CompareResultType.BothSame : CompareResultType.OnlyInTarget);
            }
            for (int i = 0; dvReference != null && i < dvReference.Count; i++)
            {
                // This checks DT rather than the target view, so an ID already written as
                // BothSame, or an earlier duplicate in the reference, is skipped; target {1,2} and
                // reference {2,3} give 1 OnlyInTarget, 2 BothSame, 3 OnlyInBase.
                if (DT.Select(Filter(dvReference[i][COL_ID])).Length == 0)
                {
                    AddRow(dvReference[i], CompareResultType.OnlyInBase);
                    OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                }
            }
            return true;
        }

        private string Filter(object id)
        {
            // This builds a filter of the form ID = 'value', with the value passed through
            // TRSrv.EscSqlValue first.
            return COL_ID + " = '" + TRSrv.EscSqlValue(id.ToString()) + "'";
        }

        private void AddRow(DataRowView qfe, CompareResultType result)
        {
            DataRow row = NewRow(DT);
            foreach (string col in new[] { COL_ID, COL_DESCRIPTION, COL_FIX_COMMENTS, COL_INSTALL_DATE })
            {
                // When a source table lacks a column, for example no QFE carries InstallDate, the
                // cell gets an empty string instead of throwing.
                row[col] = qfe.Row.Table.Columns.Contains(col) ? qfe[col].ToString() : string.Empty;
            }
            // The result kind is stored as its integer, which is what GetSummary's filter
            // CompareResultType = n matches.
            row["CompareResultType"] = (int)result;
            DT.Rows.Add(row);
        }

        /// <summary>
        /// Null unless the section has a table with an ID column.
        /// </summary>
        private static DataView GetDataView(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0 || !ds.Tables[0].Columns.Contains(COL_ID)) return null;
            return new DataView(ds.Tables[0], string.Empty, COL_ID + " ASC", DataViewRowState.CurrentRows);
        }

        public struct SummaryDisplay
        {
            public string MissingLabel { get; set; }
            public string MissingCount { get; set; }
            public Brush MissingFontColor { get; set; }
        }

        /// <summary>
        /// The number of the reference's QFEs missing from the target, also written as the
        /// report's row.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow)
        {
            // Only OnlyInBase rows are counted, and the count is 0 before Compare has built DT;
            // with three missing updates MissingCount is "3" and the colour is FairStatusColor.
            int missing = DT == null ? 0 : DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase).Length;
            var summary = new SummaryDisplay
            {
                MissingLabel = Strings.MISSING,
                MissingCount = missing.ToString(),
                MissingFontColor = missing > 0 ? FairStatusColor : OkColor
            };
            // ResultsHtml is replaced rather than appended to, so repeated calls leave a single
            // row.
            ResultsHtml = new StringBuilder();
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.MissingLabel, ReportHTML.ItemColor(summary.MissingFontColor), summary.MissingCount);
            return summary;
        }
    }
}
