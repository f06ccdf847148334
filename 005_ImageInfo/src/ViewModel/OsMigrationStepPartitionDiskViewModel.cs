using System.Collections.Generic;
using static ImageInfo.TROSMigration;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Migration step with no download; it reports whether the disk partition scheme changes.
    /// </summary>
    class OsMigrationStepPartitionDiskViewModel : OsMigrationStepViewModel
    {
        private bool _partitionSchemeIsChanging;

        public OsMigrationStepPartitionDiskViewModel() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_PARTITION_DISK;
            Package = HPIAResources.Strings.NOT_APPLICABLE;
            Notes = HPIAResources.Strings.USE_STANDARD_MICROSOFT_REC;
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
            _partitionSchemeIsChanging = true;
            
            if (!string.IsNullOrEmpty(OsMigrationSrv.FromTargetInfo.PartitionScheme))
            {
                // Unchanged only when the target's GPT or MBR type matches the current scheme
                // string; any other mix counts as a change.
                _partitionSchemeIsChanging =
                    (!OsMigrationSrv.ToOSPartitionInfo.IsGPT || OsMigrationSrv.FromTargetInfo.PartitionScheme != HPIAResources.Strings.PARTITION_SCHEME_GPT) &&
                    (!OsMigrationSrv.ToOSPartitionInfo.IsMBR || OsMigrationSrv.FromTargetInfo.PartitionScheme != HPIAResources.Strings.PARTITION_SCHEME_MBR);
            }

            if (_partitionSchemeIsChanging)
            {
                // Adds the reboot notice to the front of the notes each time this runs, so
                // repeated calls add it again.
                Notes = HPIAResources.Strings.INSTALL_STATUS_PASS_REBOOT_REQUIRED + "\n"+Notes;
            }

            return base.SetupPackage(recommendations);
        }

        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            rpt.StartCard(ReportTitleFormat(),  _partitionSchemeIsChanging ? HPIAResources.Strings.STEP_PARTITION_DISK_REPORT_NOTES2 : HPIAResources.Strings.STEP_PARTITION_DISK_REPORT_NOTES1);
            rpt.EndCard();
        }
    }
}
