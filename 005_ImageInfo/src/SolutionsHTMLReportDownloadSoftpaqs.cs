/*
 * Writes the HTML table of downloaded softpaq solutions. SuccessfullyDownloadedSolutions orders
 * the solutions by install sequence, drops duplicates and unusable entries, and calls
 * DownloadedSolutionTableRowEntry for each row. That method fills eight cells in the order of
 * DownloadedSolutionsCols, so the header array and the cell calls must change together.
 */
using HPIAResources;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace ImageInfo
{
    public class SolutionsHTMLReportDownloadSoftpaqs : SolutionsHTMLReport
    {
        private static string[] DownloadedSolutionsCols =
        {
            Strings.SOLUTION,
            Strings.COMPONENT,
            Strings.LIST_HDR_VERSION,
            Strings.LIST_HDR_RELEASE_TYPE,
            Strings.LIST_HDR_SSM_COMPLIANT,
            Strings.APP_TYPE_UWP,
            Strings.LIST_HDR_SILENT_INSTALL,
            Strings.LIST_HDR_INSTALL_NOTES
        };

        public SolutionsHTMLReportDownloadSoftpaqs(System.IO.FileStream fs) : base(fs, DownloadedSolutionsCols) {}

        protected override void DownloadedSolutionTableRowEntry(int row, SolutionSoftpaq sol, string solId, string compsHTML, Solutions.JobOperation jobOperation)
        {
            // The version shown is the recommendation's reference version, falling back to the
            // softpaq's own version when that is empty.
            var tgtVersion = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(tgtVersion))
            {
                tgtVersion = sol.Info.Version;
            }

            // The first cell holds the name, linked when release notes exist, then on a new line
            // the ID, linked to local release notes when available.
            var notesHREF = SolutionNameLink(sol, jobOperation);
            if (notesHREF == null)
            {
                TableCellStart(sol.Info.Name);
            }
            else
            {
                TableCellStart(string.Empty);
                WriteLink(sol.Info.Name, notesHREF);
            }
            WriteNewLine();
            var notesHREFLocal = LocalReleaseNotesLink(sol);
            if (notesHREFLocal == null)
            {
                WriteLine(solId);
            }
            else
            {
                WriteLink(solId, notesHREFLocal);
            }

            TableCellEnd();

            TableCell(compsHTML, false, false);
            TableCell(tgtVersion);
            TableCell(sol.Info.ReleaseType);
            TableCell(sol.Info.SSMCompliant);
            var isUwp = sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp);
            TableCell(isUwp ? CHECKMARK : string.Empty, false, false);
            // The silent-install override wins over CVASilentInstall; with neither, the cell is
            // empty.
            TableCell(sol.CVASilentInstallOverride == null ? sol.CVASilentInstall == null ? string.Empty : sol.CVASilentInstall : sol.CVASilentInstallOverride);
            // Only UWP solutions get an install-notes link; all others get an empty last cell.
            if (isUwp)
            {
                TableCellStart(string.Empty);
                WriteLink(Strings.INSTALL_NOTES_UWP, Recommendation.UwpUrl);
                TableCellEnd();

            }
            else
            {
                TableCell(string.Empty);
            }
        }

        public override SolutionSoftpaq[] SuccessfullyDownloadedSolutions(List<SolutionSoftpaq> solutions, Solutions.JobOperation jobOperation)
        {
            // Returns null for an empty list, and also when no row ends up written.
            if (solutions.Count <= 0 || DownloadedSolutionsCols == null)
            {
                return null;
            }

            if (jobOperation == Solutions.JobOperation.DownloadAndInstall)
            {
                SuccessfullyDownloadedAndInstalledSolutions(solutions, out int downloadedAndInstalled, out int failed);
            }
            StartTable(DownloadedSolutionsCols);

            var downloadedIdsLower = new List<string>();
            var downloadedSolutions = new List<SolutionSoftpaq>();
            var rowIndex = 0;
            // The highest InstallSequence comes first; a solution without a recommendation sorts
            // as 0.
            foreach (var solution in solutions.OrderByDescending(i => i.TheRecommendation?.InstallSequence ?? 0))
            {
                // IDs are compared upper-cased, so a later solution whose ID differs only in case
                // is skipped.
                if (string.IsNullOrEmpty(solution.Info.Id) ||
                    downloadedIdsLower.Contains(solution.Info.Id.ToUpper())) continue;
                var solComponents = ComponentsFromSolution(solution, solutions);
                var list = new StringBuilder();
                foreach (var component in solComponents)
                {
                    if (list.Length != 0)
                        list.Append(NEW_LINE);
                    list.Append(HttpUtility.HtmlEncode(component));
                }

                // Solutions with no components or no recommendation produce no row, and their ID
                // is not recorded, so a later solution with the same ID can still be written.
                if (list.Length <= 0 || solution.TheRecommendation == null) continue;

                var solId = solution.Info.Id.ToUpper();
                TableRowStart(ref rowIndex);
                DownloadedSolutionTableRowEntry(rowIndex,solution, solId, list.ToString(), jobOperation);
                TableRowEnd();

                downloadedIdsLower.Add(solId);
                downloadedSolutions.Add(solution);
            }

            EndTable();
            return downloadedSolutions.Count > 0 ? downloadedSolutions.ToArray() : null;
        }
    }
}
