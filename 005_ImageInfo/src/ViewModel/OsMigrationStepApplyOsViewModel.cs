using System.Collections.Generic;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Step with no package. It only contributes a note card to the report.
    /// </summary>
    internal class OsMigrationStepApplyOsViewModel : OsMigrationStepViewModel
    {
        public OsMigrationStepApplyOsViewModel()
        {
            Title = HPIAResources.Strings.STEP_TITLE_APPLY_OS;
            Package = HPIAResources.Strings.NOT_APPLICABLE;
            Notes = HPIAResources.Strings.USE_STANDARD_MICROSOFT_REC;
        }
 
        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The card is always written, whatever was downloaded.
            rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_APPLY_OS_REPORT_NOTES, false, true);
            rpt.EndCard();
        }
    }
}
