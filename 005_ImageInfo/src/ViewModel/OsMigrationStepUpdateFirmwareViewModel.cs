using System.Collections.Generic;
using System.Windows;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Firmware step. It gives every firmware recommendation a shared numbered download subfolder
    /// and links the first one.
    /// </summary>
    internal class OsMigrationStepUpdateFirmwareViewModel : OsMigrationStepViewModel
    {
        const string FIRMWARE_SUBFOLDER = "Firmware";

        /// <summary>
        /// Current Firmware package link in effect at run-time.
        /// </summary>
        public Recommendation PackageLinkRecommendation { get; private set; }


        public OsMigrationStepUpdateFirmwareViewModel()
        {
            Title = HPIAResources.Strings.STEP_TITLE_UPDATE_FIRMWARE;
            Package = HPIAResources.Strings.FIRMWARE;
            IsPackageLink = true;
            Notes = HPIAResources.Strings.STEP_NOTES_FIRMWARE;
        }


        /// <summary>
        /// Requests recommendation as part of OS Migration package.
        /// </summary>
        /// <param name="recommendations">Global recommendations context.</param>
        /// <returns>True when applicable, false to skip this step.</returns>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            // This must run after firmware recommendations are already in the list, since it only
            // inspects existing items.
            foreach (Recommendation recommendation in recommendations.Items)
            {
                if (recommendation.Category.IsEqualTo(RecommendationCategory.Firmware))
                {
                    // Just use the first Firmware recommendation for package link.
                    if (PackageLinkRecommendation == null)
                    {
                        PackageLinkRecommendation = recommendation;
                    }

                    // A subfolder already assigned elsewhere is kept. Only empty ones get this
                    // step's folder.
                    SolutionSoftpaq softpaq = Solutions.GetSolution(recommendation);
                    if (softpaq != null &&
                        string.IsNullOrEmpty(softpaq.DownloadSubFolder))
                    {
                        softpaq.DownloadSubFolder = DownloadFolderFormat(FIRMWARE_SUBFOLDER);
                    }
                }
            }

            // With no firmware recommendations, the step turns into a plain "not applicable" label
            // with no notes.
            if (PackageLinkRecommendation == null)
            {
                IsPackageLink = false;
                Package = HPIAResources.Strings.NOT_APPLICABLE;
                Notes = string.Empty;
            }

            return true; // always
        }

        /// <summary>
        /// Returns the recommendation which triggers the package/solution download
        /// as part of the context OS Migration recommendations.
        /// </summary>
        /// <param name="recommendations"></param>
        /// <param name="selectFirstItemInCategory">Whether to check all same-category recommendations</param>
        /// <returns>Package recommendation.</returns>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            // Clicking the link selects every firmware recommendation, not only the linked one.
            selectFirstItemInCategory = true;
            return PackageLinkRecommendation;
        }


        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The indexer throws if there is no Firmware key, and a null list would throw on
            // Count.
            List<SolutionSoftpaq> softpaqs = successfulSoftpaqs[RecommendationCategory.Firmware];
            if (softpaqs.Count != 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_FIRMWARE_REPORT_NOTES, true, true);
                rpt.SuccessfullyDownloadedSolutions(softpaqs, Solutions.JobOperation.DownloadAndExtract);
                rpt.EndCard();
            }
            else
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
                rpt.EndCard();
            }
        }
    }
}
