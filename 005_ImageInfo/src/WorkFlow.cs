namespace ImageInfo
{
    /// <summary>
    /// The job the app runs; comparisons, knowledge-base rules and reports depend on it.
    /// </summary>
    public enum WorkFlow
    {
        Unknown = 0,
        None = Unknown,
        Undefined = Unknown,
        Standard,
        Analysis,
        Analyze,
        AnalyzeImage,
        ReportOnly,
        DriverPack,
        DriverPackDownload,
        DriverPackOffline,
        CreateDriverPack,
        CreateDriverPackAnalysis,
        GetOsCompatibleDrivers,
        DownloadSoftpaqs,
        Manageability,
        OSMigration,
        Remote,
        SCAN,
        REPORT
    }
}
