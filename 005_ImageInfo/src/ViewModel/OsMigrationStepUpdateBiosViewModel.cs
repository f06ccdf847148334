/*
 * Prepares and reports the BIOS-update step of an OS migration. The constructor reads how the
 * source system's BIOS compares, and SetupPackage uses that to set the comment on the first BIOS
 * recommendation and to prepare its softpaq. OnPackageClick returns the recommendation that
 * SetupPackage stored, so SetupPackage must run first. CreateReport writes a card that lists the
 * downloaded BIOS softpaqs, or a nothing-downloaded note.
 */
using System.Collections.Generic;

namespace ImageInfo.ViewModel
{
    class OsMigrationStepUpdateBiosViewModel : OsMigrationStepViewModel
    {
        private const string BIOS_SUBFOLDER = "BIOS";
        /// <summary>
        /// Set once in the constructor from the source system info; it picks the out-of-date or
        /// up-to-date comment in SetupPackage.
        /// </summary>
        private CompareResultType BIOSComparison;

        public Recommendation PackageLinkRecommendation { get; private set; }

        public OsMigrationStepUpdateBiosViewModel() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_UPDATE_BIOS;
            Package = HPIAResources.Strings.STEP_PACKAGE_BIOS_UPDATE;
            Notes = HPIAResources.Strings.STEP_NOTES_UPDATE_BIOS;
            IsPackageLink = true;

            string biosVersion;
            string productVersion;
            OsMigrationSrv.FromTargetInfo.SystemInfo.BIOSVersions(out biosVersion, out productVersion, out BIOSComparison);

            if (string.IsNullOrEmpty(biosVersion))
            {
                biosVersion = HPIAResources.Strings.UNKNOWN;
            }
            if (string.IsNullOrEmpty(productVersion))
            {
                productVersion = HPIAResources.Strings.UNKNOWN;
            }
        }

        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            foreach (Recommendation r in recommendations.Items)
            {
                if (r.Category.IsEqualTo(RecommendationCategory.BIOS))
                {
                    PackageLinkRecommendation = r;
                    // Any other comparison result gets the up-to-date comment.
                    if (BIOSComparison == CompareResultType.OutOfDate)
                    {
                        r.Comments = HPIAResources.Strings.BIOS_OUTOFDATE_COMMENTS;
                    }
                    else
                    {
                        r.Comments = HPIAResources.Strings.BIOS_UPTODATE_COMMENTS;
                    }
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    if (solution != null)
                    {
                        solution.BIOSAdminPasswordRequired = true;
                        // The += adds the BIOS parameters to the ones the solution already carries
                        // instead of replacing them.
                        solution.InstallScriptParams += Solution.SetInstallScriptBIOSParams;
                        solution.DownloadSubFolder = DownloadFolderFormat(BIOS_SUBFOLDER);
                    }
                    // Only the first BIOS recommendation is linked and prepared; later ones keep
                    // their defaults.
                    break;
                }
            }
            // With no BIOS recommendation, the step shows not applicable, clears its notes and
            // drops the package link.
            if (PackageLinkRecommendation == null)
            {
                IsPackageLink = false;
                Package = HPIAResources.Strings.NOT_APPLICABLE;
                Notes = string.Empty;
            }
            return true;
        }

        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = false;
            // This is null when SetupPackage found no BIOS recommendation.
            return PackageLinkRecommendation;
        }

        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The dictionary must hold a BIOS entry, because the indexer throws on a missing key.
            List<SolutionSoftpaq> bios = successfulSoftpaqs[RecommendationCategory.BIOS];

            if (bios.Count > 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_UPDATE_BIOS_REPORT_NOTES, true);
                rpt.SuccessfullyDownloadedSolutions(bios, Solutions.JobOperation.DownloadAndExtract);
                rpt.EndCard();
            }
            else
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED);
                rpt.EndCard();
            }
        }
    }
}
