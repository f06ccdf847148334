namespace ImageInfo
{
    /// <summary>
    /// What a recommendation asks for; result rows store it as an int in the "Recommendation"
    /// column. The second names are the ones the row helpers and the BIOS rules use for the same
    /// values: a row written as Update is read back as OutOfDate.
    /// </summary>
    public enum RecommendationType
    {
        None = 0,
        UpdateRecommended = 1,
        AddRecommended = 2,
        RemoveRecommended = 3,
        UpdateCritical = 4,
        AddCritical = 5,
        RemoveCritical = 6,

        Unknown = None,
        Update = UpdateRecommended,
        OutOfDate = UpdateRecommended,
        CriticalOutOfDate = UpdateCritical,
        AddOrUpdate = AddRecommended,
        AddOrUpdateCritical = AddCritical
    }
}
