/*
 * Writes the report's table of downloaded solutions and its table of downloaded-and-installed
 * solutions through the SolutionsHTMLReport base. The two column arrays go to the base constructor
 * as headers, and each row method writes its cells in exactly that order. Adding or moving a
 * column therefore means changing both the array and the matching TableCell call. Version falls
 * back from the recommendation's reference version to the solution's own, and the solution name is
 * linked when SolutionNameLink returns a URL.
 */
using System;
using System.IO;
using System.Web;

namespace ImageInfo
{
    public class SolutionsHTMLReportAnalysis : SolutionsHTMLReport
    {
        /// <summary>
        /// Eleven headers, matched one-to-one by the eleven cells DownloadedSolutionTableRowEntry
        /// writes.
        /// </summary>
        private static readonly string[] DownloadedSolutionsCols = new string[]
        {
            HPIAResources.Strings.SEQUENCE,
            HPIAResources.Strings.SOLUTION,
            HPIAResources.Strings.COMPONENT,
            HPIAResources.Strings.LIST_HDR_VERSION,
            HPIAResources.Strings.LIST_HDR_RELEASE_TYPE,
            HPIAResources.Strings.LIST_HDR_SSM_COMPLIANT,
            HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT,
            HPIAResources.Strings.APP_TYPE_UWP,
            HPIAResources.Strings.LIST_HDR_SILENT_INSTALL,
            HPIAResources.Strings.LIST_HDR_COMMENTS,
            HPIAResources.Strings.LIST_HDR_INSTALL_NOTES
        };

        /// <summary>
        /// Seven headers, matched in order by the seven cells the install row method writes.
        /// </summary>
        private static readonly string[] DownloadedAndInstalledSolutionsCols = new string[]
        {
            HPIAResources.Strings.SEQUENCE,
            HPIAResources.Strings.SOLUTION,
            HPIAResources.Strings.COMPONENT,
            HPIAResources.Strings.LIST_HDR_VERSION,
            HPIAResources.Strings.LIST_HDR_INSTALLATION_STATUS,
            HPIAResources.Strings.LIST_HDR_COMMENTS,
            HPIAResources.Strings.LIST_HDR_INSTALL_NOTES
        };

        public SolutionsHTMLReportAnalysis(FileStream fs) :
            base(fs, DownloadedSolutionsCols, DownloadedAndInstalledSolutionsCols) { }

        /// <summary>
        /// The name cell holds the name (linked when a URL exists), a line break, and solId linked
        /// to the local release notes. It is opened with TableCellStart and must be closed with
        /// TableCellEnd before the next cell. sol.TheRecommendation must be non-null, since its
        /// reference version is read first.
        /// </summary>
        protected override void DownloadedSolutionTableRowEntry(int row, SolutionSoftpaq sol, string solId, string compsHtml, Solutions.JobOperation jobOperation)
        {
            var version = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(version))
            {
                version = sol.Info.Version;
            }
            var url = SolutionNameLink(sol, jobOperation);

            TableCell(row.ToString(), false, true);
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
            TableCell(sol.IsSSMCompliant ? CHECKMARK : string.Empty, true, false);
            TableCell(sol.IsDPBCompliant ? CHECKMARK : string.Empty, true, false);
            // The UWP flag in the content types also decides whether the last cell gets the
            // install-notes link.
            TableCell(sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp) ? CHECKMARK : string.Empty, false, false);
            // Silent-install text prefers the override, then the CVA value, then an empty string.
            TableCell(sol.CVASilentInstallOverride ?? sol.CVASilentInstall ?? string.Empty, false, true);
            TableCell(Comments(sol, jobOperation));
            if (sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
            {
                TableCellLink(HPIAResources.Strings.INSTALL_NOTES_UWP, Solution.UpdateInfo.UwpUrl);
            }
            else
            {
                TableCell(string.Empty, false, true);
            }
        }

        /// <summary>
        /// Writes the status cell before the comments cell, in the header order. The out flags come
        /// from the exit code checked against the CVA return codes.
        /// </summary>
        protected override void DownloadedAndInstalledSolutionsTableRowEntry(int row, SolutionSoftpaq sol, string compsHtml, out bool successful, out bool rebootRequired)
        {
            var version = sol.TheRecommendation.ReferenceVersion;
            if (string.IsNullOrEmpty(version))
            {
                version = sol.Info.Version;
            }
            var url = SolutionNameLink(sol, Solutions.JobOperation.DownloadAndInstall);

            TableCell(row.ToString(), false, true);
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
            // This table upper-cases the id here, while the download table receives solId as a
            // parameter.
            WriteLink(sol.Info.Id.ToUpper(), LocalReleaseNotesLink(sol));
            TableCellEnd();
            TableCell(compsHtml);
            TableCell(version, false, true);

            // This call sets both out flags, and the status and comment cells read them, so it
            // must run first.
            string errors = Softpaq.InstallReturnCodeString(sol.InstallExitCode, sol.CVAReturnCodes, out successful, out rebootRequired);
            TableCell(InstallationStatus(sol, errors, successful, rebootRequired));
            TableCell(Comments(sol, successful, rebootRequired), true, false);
            if (sol.Info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
            {
                TableCellLink(HPIAResources.Strings.INSTALL_NOTES_UWP, Solution.UpdateInfo.UwpUrl);
            }
            else
            {
                TableCell(string.Empty, false, true);
            }
        }
    }
}
