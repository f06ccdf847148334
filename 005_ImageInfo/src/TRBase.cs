using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using ImageInfo.Interfaces;

namespace ImageInfo
{
    /// <summary>
    /// Base of the comparison areas (TR*): each compares one section of the target with the
    /// reference into its result table DT, then applies the knowledge base to it.
    /// </summary>
    public abstract class TRBase
    {
        private readonly ITRService _trSrv;

        /// <summary>
        /// trService null means TRService.Default.
        /// </summary>
        protected TRBase(ITRService trService)
        {
            _trSrv = trService;
        }

        /// <summary>
        /// The service the rules use; Default is read at each use, so the app's own service counts
        /// once it has replaced the default.
        /// </summary>
        protected ITRService TRSrv => _trSrv ?? TRService.Default;

        /// <summary>
        /// The result table: one row per compared item.
        /// </summary>
        public DataTable DT { get; set; }

        /// <summary>
        /// When set, Compare adds to the rows of the previous comparison instead of starting over.
        /// </summary>
        public bool MergeDT { get; set; }

        public CompareResultOverallType OverallResult { get; protected set; }

        /// <summary>
        /// The rows of the HTML report the area's summary writes.
        /// </summary>
        public StringBuilder ResultsHtml { get; protected set; }

        /// <summary>
        /// The workflow the analysis runs in; the knowledge base's ignore rules depend on it.
        /// </summary>
        public static WorkFlow WorkFlow { get; set; }

        /// <summary>
        /// A second part of the HTML report rows, for the areas whose summary writes two.
        /// </summary>
        public StringBuilder ResultsHtml2 { get; protected set; }

        /// <summary>
        /// The report rows of the last summary; empty before one.
        /// </summary>
        public string ResultsInHtml => ResultsHtml?.ToString() ?? string.Empty;
        public string ResultsInHtml2 => ResultsHtml2?.ToString() ?? string.Empty;

        /// <summary>Writes table, under headers, to a CSV file the user chooses (named name).</summary>
        public void SaveToCSV(DataTable table, string[] headers, string name)
        {
            string path = FileDialog.GetSaveFilename(HPIAResources.Strings.FILEDIALOG_CSV_FILTER, null, name);
            if (string.IsNullOrEmpty(path)) return;
            using (var csv = new ReportCSV(path))
            {
                csv.WriteLine(string.Join(",", headers.Select(ReportCSV.Sanitize)));
                foreach (DataRow row in table.Rows)
                {
                    csv.WriteLine(string.Join(",", row.ItemArray.Select(v => ReportCSV.Sanitize(v?.ToString() ?? string.Empty))));
                }
            }
        }

        /// <summary>
        /// The recommendation a rule of an area writes into a row's "Recommendation" column, in
        /// the words of the areas; each stands for the RecommendationType of the same value.
        /// </summary>
        public enum Recommendation
        {
            None = RecommendationType.None,
            SetBIOS = RecommendationType.UpdateRecommended,
            Add = RecommendationType.AddRecommended,
            RecommendedAdd = RecommendationType.AddRecommended,
            Critical = RecommendationType.AddCritical,
            RecommendedAddCritical = RecommendationType.AddCritical,
            OutOfDateCritical = RecommendationType.UpdateCritical,
            RemovalSuggested = RecommendationType.RemoveRecommended,
            RemovalSuggestedCritical = RecommendationType.RemoveCritical
        }

        /// <summary>
        /// A new row of a result table, its compare result and recommendation columns at their
        /// defaults; the caller adds it.
        /// </summary>
        protected DataRow NewRow(DataTable dt)
        {
            return dt.NewRow();
        }

        /// <summary>
        /// Shows the target's version as the reference's too (colBase and the shown colVersion),
        /// for a row whose reference version is not one to install.
        /// </summary>
        protected void ReplaceBaseVersionWithTarget(DataRow row, string colBase, string colTarget, string colVersion)
        {
            row[colBase] = row[colTarget];
            row[colVersion] = row[colTarget];
        }

        public abstract bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null);

        /// <summary>
        /// Applies the knowledge base to DT. The areas add their rules and call this first.
        /// </summary>
        public virtual void GetRecommendations()
        {
        }

        /// <summary>
        /// Hands the views Compare works on to whoever asked for them.
        /// </summary>
        protected void NotifyGetDataView(CompareCallbacks callbacks, DataView dvTarget, DataView dvReference)
        {
            callbacks?.OnGetDataView?.Invoke(this, dvTarget, dvReference);
        }

        /// <summary>
        /// A result table of the area's columns plus the ones every area has: CompareResultType,
        /// the recommendation columns (withRecommendation) and the solutions found for a row
        /// (withSolutions).
        /// </summary>
        protected DataTable CreateResultsTable(DataColumn[] columns, bool withRecommendation = true, bool withSolutions = true)
        {
            var dt = new DataTable();
            dt.Columns.AddRange(columns);
            dt.Columns.Add(new DataColumn("CompareResultType", typeof(int)) { DefaultValue = (int)CompareResultType.Unknown });
            if (withRecommendation)
            {
                dt.Columns.Add(new DataColumn("Recommendation", typeof(int)) { DefaultValue = (int)RecommendationType.None });
                dt.Columns.Add(new DataColumn("RecommendationComments", typeof(string)) { DefaultValue = string.Empty });
                dt.Columns.Add(new DataColumn("RecommendationsTooltip", typeof(string)) { DefaultValue = string.Empty });
                dt.Columns.Add(new DataColumn("RecommendationLink", typeof(string)) { DefaultValue = string.Empty });
            }
            if (withSolutions)
            {
                dt.Columns.Add(new DataColumn("Solutions", typeof(object)));
            }
            return dt;
        }

        public class CompareCallbacks
        {
            /// <summary>
            /// Called by Compare with the area and its target and reference views.
            /// </summary>
            public Action<TRBase, DataView, DataView> OnGetDataView;
        }

        public static class CompareResult
        {
            /// <summary>
            /// The text shown for an item whose target and reference values differ.
            /// </summary>
            public static string JoinTargetAndReference(string target, string reference)
            {
                return target + " / " + reference;
            }
        }

        #region Status brushes (WPF; they live in StatusBrushes, so that the areas load without WPF)

        public static Brush OkColor => StatusBrushes.Ok;
        public static Brush InfoColor => StatusBrushes.Info;
        public static Brush FairStatusColor => StatusBrushes.Fair;
        public static Brush ErrorColor => StatusBrushes.Error;

        /// <summary>
        /// Creates the status brushes on the calling (UI) thread.
        /// </summary>
        public static void InitTRBaseColorBrushes()
        {
            StatusBrushes.Init();
        }

        #endregion
    }
}
