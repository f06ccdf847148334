/*
 * Writes a seven-column table of downloaded solutions, with no sequence column and no install
 * columns of its own. SuccessfullyDownloadedSolutions orders solutions by install sequence and
 * writes at most one row per upper-cased id. It skips solutions with no components or no
 * recommendation, and returns the solutions it wrote. For download-and-install jobs it first calls
 * the base SuccessfullyDownloadedAndInstalledSolutions and discards its two counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace ImageInfo
{
    public class SolutionsHTMLReportOSMigration : SolutionsHTMLReport
    {
        private static readonly string[] DownloadedSolutionsCols = new string[]
        {
            HPIAResources.Strings.SOLUTION,
            HPIAResources.Strings.COMPONENT,
            HPIAResources.Strings.LIST_HDR_VERSION,
            HPIAResources.Strings.LIST_HDR_RELEASE_TYPE,
            HPIAResources.Strings.LIST_HDR_SSM_COMPLIANT,
            HPIAResources.Strings.LIST_HDR_SILENT_INSTALL,
            HPIAResources.Strings.LIST_HDR_COMMENTS
        };

        /// <summary>
        /// Passes null for the install-table columns.
        /// </summary>
        public SolutionsHTMLReportOSMigration(FileStream fs) : base(fs, DownloadedSolutionsCols, null) { }

        /// <summary>
        /// Writes seven cells matching DownloadedSolutionsCols; SSM compliance is shown as the raw
        /// Info.SSMCompliant text rather than a checkmark.
        /// </summary>
        protected override void DownloadedSolutionTableRowEntry(int row, SolutionSoftpaq sol, string solId, string compsHtml, Solutions.JobOperation jobOperation)
        {
            var version = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(version))
            {
                version = sol.Info.Version;
            }
            var url = SolutionNameLink(sol, jobOperation);

            if (url == null)
            {
                TableCellStart(sol.Info.Name, false, true);
            }
            else
            {
                TableCellStart(string.Empty, false, true);
                WriteLink(sol.Info.Name, url);
            }
            WriteNewLine();
            WriteLink(solId, LocalReleaseNotesLink(sol));
            TableCellEnd();
            TableCell(compsHtml);
            TableCell(version, false, true);
            TableCell(sol.Info.ReleaseType, false, true);
            TableCell(sol.Info.SSMCompliant, false, true);
            TableCell(sol.CVASilentInstallOverride ?? sol.CVASilentInstall ?? string.Empty, false, true);
            TableCell(Comments(sol, jobOperation));
        }

        public override SolutionSoftpaq[] SuccessfullyDownloadedSolutions(List<SolutionSoftpaq> solutions, Solutions.JobOperation jobOperation)
        {
            // Returns null rather than an empty array, both here for an empty list and at the end
            // when no row was written, so callers must check for null.
            if (solutions.Count <= 0 || DownloadedSolutionsCols == null)
            {
                return null;
            }

            if (jobOperation == Solutions.JobOperation.DownloadAndInstall)
            {
                SuccessfullyDownloadedAndInstalledSolutions(solutions, out int _, out int _);
            }

            StartTable(DownloadedSolutionsCols);

            var ids = new List<string>();
            var Updates = new List<SolutionSoftpaq>();
            int row = 0; // sequentially running number to put in HTML row end attribute

            // Sorting descending puts the highest sequence first; a null recommendation gives a
            // null key, which sorts after every number, and such solutions are skipped below
            // anyway.
            foreach (var sol in solutions.OrderByDescending(i => i.TheRecommendation?.InstallSequence))
            {
                if (!string.IsNullOrEmpty(sol.Info.Id))
                {
                    // An id is recorded only after its row is written, so a later solution with
                    // the same id can still be written if an earlier one was skipped for lacking
                    // components.
                    if (!ids.Contains(sol.Info.Id.ToUpper()))
                    {
                        var comps = ComponentsFromSolution(sol, solutions);

                        var compsHtml = new StringBuilder();
                        foreach (var comp in comps)
                        {
                            if (compsHtml.Length > 0)
                                compsHtml.Append(NEW_LINE);

                            // Component names are HTML-encoded and joined with NEW_LINE.
                            compsHtml.Append(HttpUtility.HtmlEncode(comp));
                        }

                        if ((compsHtml.Length > 0) && (sol.TheRecommendation != null))
                        {
                            var solId = sol.Info.Id.ToUpper();
                            // row is passed by reference so TableRowStart can advance it before
                            // the entry uses it.
                            TableRowStart(ref row);
                            DownloadedSolutionTableRowEntry(row, sol, solId, compsHtml.ToString(), jobOperation);
                            TableRowEnd();

                            ids.Add(solId);
                            Updates.Add(sol);
                        }
                    }
                }
            }
            EndTable();
            return Updates.Count > 0 ? Updates.ToArray() : null;
        }
    }
}
