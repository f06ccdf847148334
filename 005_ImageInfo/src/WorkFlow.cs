namespace ImageInfo
{
    /// <summary>
    /// The job the app runs; comparisons, knowledge-base rules and reports depend on it. The
    /// names one workflow goes by have its one value.
    /// </summary>
    public enum WorkFlow
    {
        Unknown = 0,
        None = Unknown,
        Undefined = Unknown,
        Standard,
        /// <summary>Analyze image.</summary>
        Analysis,
        Analyze = Analysis,
        AnalyzeImage = Analysis,
        ReportOnly,
        /// <summary>Get drivers.</summary>
        DriverPack,
        GetOsCompatibleDrivers = DriverPack,
        DriverPackOffline,
        CreateDriverPack,
        CreateDriverPackAnalysis,
        /// <summary>Download softpaqs.</summary>
        DownloadSoftpaqs,
        DriverPackDownload = DownloadSoftpaqs,
        Manageability,
        OSMigration,
        Remote,
        SCAN,
        REPORT
    }
}
