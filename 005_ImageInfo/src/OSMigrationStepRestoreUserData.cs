/*
 * Describes the restore-user-data migration step, which has no package; its report is a single
 * card with the restore notes, regardless of what was downloaded.
 */
using System.Collections.Generic;

namespace ImageInfo
{
    class OSMigrationStepRestoreUserData : OSMigrationStep
    {
        public OSMigrationStepRestoreUserData() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_RESTORE_DATA;
            Package = HPIAResources.Strings.NOT_APPLICABLE;
            Notes = HPIAResources.Strings.STEP_NOTES_RESTORE_DATA;
        }
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_RESTORE_DATA_REPORT_NOTES, false, true);
            rpt.EndCard();
        }
    }
}
