using System.ComponentModel;

namespace ImageInfo.Interfaces
{
    /// <summary>
    /// One OS migration plan: the system it starts from, the configuration it migrates to, and
    /// its ordered steps.
    /// </summary>
    public interface IOsMigrationService
    {
        TargetInformation FromTargetInfo { get; }
        TROSMigration.OSPartitionInfo ToOSPartitionInfo { get; }
        TROSMigration.WinReleaseInfo ToOSReleaseInfo { get; }
        TROSMigration.WinPEOSInfo ToWinPEOSInfo { get; }
        TROSMigration.TPMVersionInfo ToTpmVersionInfo { get; }
        int NextStepNumber { get; }
        ICollectionView GetSteps();
        void SortSteps(ICollectionView steps, bool renumber = false);
        bool IsApplicable(KnowledgeBase.CondItemToPartitionType condItem);
        void AddSummaryToHTML(ReportHTML report);
    }
}
