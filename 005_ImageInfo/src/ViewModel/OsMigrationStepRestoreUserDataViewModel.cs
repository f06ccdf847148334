/*
 * Defines the user-data restore step of the OS migration. It has no package: the constructor sets
 * the title, a not-applicable package label and the notes, and CreateReport writes a card holding
 * only the step's report notes.
 */
using HPIAResources;
using System.Collections.Generic;

namespace ImageInfo.ViewModel
{
    internal class OsMigrationStepRestoreUserDataViewModel : OsMigrationStepViewModel
    {
        public OsMigrationStepRestoreUserDataViewModel()
        {
            Title = Strings.STEP_TITLE_RESTORE_DATA;
            Package = Strings.NOT_APPLICABLE;
            Notes = Strings.STEP_NOTES_RESTORE_DATA;
        }

        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            rpt.StartCard(ReportTitleFormat(), Strings.STEP_RESTORE_DATA_REPORT_NOTES);
            rpt.EndCard();
        }
    }
}
