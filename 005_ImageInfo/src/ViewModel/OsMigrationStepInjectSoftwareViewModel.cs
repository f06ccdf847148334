using System;
using System.Collections.Generic;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Migration step that sends Software downloads to their own sub-folder and reports them.
    /// </summary>
    class OsMigrationStepInjectSoftwareViewModel : OsMigrationStepViewModel
    {
        private const string SOFTWARE_SUBFOLDER = "Software";

        public Recommendation PackageLinkRecommendation { get; private set; }

        public OsMigrationStepInjectSoftwareViewModel() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_INJECT_SOFTWARE;
            Package = HPIAResources.Strings.STEP_PACKAGE_SOFTWARE;
            IsPackageLink = true;
            Notes = HPIAResources.Strings.STEP_NOTES_SOFTWARE;
        }

        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            // This method suppose to correct the names of all of the recommendations that we will apply and/or download as required
            //  it must update these recommendations and associated solutions with:
            //     any information that is to be displayed to the user
            //     the downloader sub-folder
            //     any special install script parameters or
            //     any special install script flags
            //     any other items suppose to be part of the report and the Solutions in this recommendation
            //
            // This method does not have to check to see if the recommendation is included and checked by the user.
            foreach (Recommendation r in recommendations.Items)
            {
                if (r.Category.IsEqualTo(RecommendationCategory.Software))
                {
                    if (PackageLinkRecommendation == null)
                    {
                        PackageLinkRecommendation = r;
                    }
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    if (solution != null)
                    {
                        // keep a sub-folder that was already assigned
                        if (String.IsNullOrEmpty(solution.DownloadSubFolder))
                        {
                            solution.DownloadSubFolder = DownloadFolderFormat(SOFTWARE_SUBFOLDER);
                        }
                    }
                }
            }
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
            // The link always opens the Software category with its first item selected.
            selectFirstItemInCategory = true;
            return PackageLinkRecommendation;
        }

        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // general check to see if we ran anything
            List<SolutionSoftpaq> nonDPSSoftware = successfulSoftpaqs[RecommendationCategory.Software];

            if (nonDPSSoftware == null || nonDPSSoftware.Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED);
                rpt.EndCard();
                return;
            }

            rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_SOFTWARE_REPORT_NOTES, fullWidthCard: true, card3D: true);
            rpt.SuccessfullyDownloadedSolutions(nonDPSSoftware, Solutions.JobOperation.DownloadAndExtract);
            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);
            rpt.EndCard();
        }

    }
}
