namespace ImagePal
{
    /// <summary>
    /// The status an item of the result grids shows as its icon and colour (the Status*Converter
    /// classes). A compare result has the number of its CompareResultType (TheSame = BothSame,
    /// Different = BothDiff, OnlyInTargetImage = OnlyInTarget, Old = OutOfDate, NotApplicable =
    /// NotCompared, OnlyInReferenceImage = OnlyInBase). The warnings follow them, Unsupported
    /// to WarningPoor being the critical ones.
    /// </summary>
    public enum ItemStatus
    {
        TheSame = 1,
        Different = 2,
        OnlyInTargetImage = 3,
        Old = 4,
        NotApplicable = 7,
        OnlyInReferenceImage = 10,
        WarningFair = 20,
        Unsupported = 21,
        ActionRequired = 22,
        WarningPoor = 23
    }
}
