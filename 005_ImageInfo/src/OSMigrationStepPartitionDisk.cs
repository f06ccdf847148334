using System.Windows;
using HPIAResources;
using System.Collections.Generic;

namespace ImageInfo
{
	/// <summary>
	/// Wizard step that only flags whether repartitioning, and so a reboot, is needed. It downloads
	/// nothing.
	/// </summary>
	class OSMigrationStepPartitionDisk : OSMigrationStep
	{
		bool PartitionSchemeIsChanging;

		public OSMigrationStepPartitionDisk()
        {
			// Define this step's properties.
			this.Title = Strings.STEP_TITLE_PARTITION_DISK;
			this.Package = Strings.NOT_APPLICABLE;
			this.Notes = Strings.USE_STANDARD_MICROSOFT_REC;
		}

		public override bool SetupPackage(RecommendationsOSMigration recommendations)
		{
			// An unknown current partition scheme is assumed to change, so a reboot is noted.
			PartitionSchemeIsChanging = true;

			// Figure out if partition scheme is going to change. If so, a reboot is required. 
			if (!string.IsNullOrEmpty(FromTargetInfo.PartitionScheme))
			{
				// Unchanged only when the target partition type matches the current scheme; any
				// other combination counts as a change.
				PartitionSchemeIsChanging = !(
					( ToOSPartitionInfo.IsGPT && FromTargetInfo.PartitionScheme == Strings.PARTITION_SCHEME_GPT ) || 
					( ToOSPartitionInfo.IsMBR && FromTargetInfo.PartitionScheme == Strings.PARTITION_SCHEME_MBR ));
			}

			// Require a reboot if the partition scheme is changing
			if (PartitionSchemeIsChanging)
			{
				// Prepends to Notes, so calling this more than once repeats the reboot line.
				this.Notes = string.Format("{0}\n{1}", Strings.INSTALL_STATUS_PASS_REBOOT_REQUIRED, this.Notes);
			}
			return base.SetupPackage(recommendations);
		}
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			rpt.StartCard(ReportTitleFormat(), PartitionSchemeIsChanging ?
				Strings.STEP_PARTITION_DISK_REPORT_NOTES2 :
				Strings.STEP_PARTITION_DISK_REPORT_NOTES1);

			rpt.EndCard();
		}
	}
}
