namespace ImageInfo
{
    /// <summary>
    /// The result of comparing one item of the target with the reference. Result rows store it
    /// as an int in their "CompareResultType" column and the filters select on that number, so
    /// every value is fixed here. Each area names the same results in its own words (devices say
    /// Install for an item found only in the target, software says NotInTarget for one found only
    /// in the reference); those names are given the value of the result they stand for.
    /// </summary>
    public enum CompareResultType
    {
        Unknown = 0,

        /// <summary>Target and reference hold the item with the same value.</summary>
        BothSame = 1,
        Good = BothSame,
        InTargetAndInReference = BothSame,
        TargetAndBaseMatch = BothSame,

        /// <summary>Target and reference hold the item with different values.</summary>
        BothDiff = 2,
        BothDifferent = BothDiff,
        Differences = BothDiff,
        NotMatching = BothDiff,
        TargetAndBaseNotComparable = BothDiff,

        /// <summary>Only the target (the image) holds the item.</summary>
        OnlyInTarget = 3,
        OnlyInImage = OnlyInTarget,
        Install = OnlyInTarget,
        NoMatchForBase = OnlyInTarget,
        EqualSecPriority1 = OnlyInTarget,

        /// <summary>The reference holds a newer version than the target.</summary>
        OutOfDate = 4,
        Newer = OutOfDate,
        UpdateRecommend = OutOfDate,
        CR_SP_NEWER = OutOfDate,
        RecommendedSoftPaqsAvailable = OutOfDate,

        /// <summary>A critical problem: a device without a working driver or a critical update.</summary>
        YellowBang = 5,
        Diff = YellowBang,
        UpdateCritical = YellowBang,
        CR_SP_OLDER = YellowBang,
        CriticalSoftPaqsAvailable = YellowBang,

        /// <summary>Something the target lacks: a driver, or the BIOS setup password (FromKnowledgeBase).</summary>
        Missing = 6,
        FromKnowledgeBase = Missing,

        /// <summary>The item is shown but left out of the comparison.</summary>
        NotCompared = 7,

        /// <summary>Only the reference holds the item, so it is to be added to the target.</summary>
        OnlyInBase = 10,
        NotInTarget = OnlyInBase,
        Remove = OnlyInBase,
        NoMatchForTarget = OnlyInBase,
        NotInBaseline = OnlyInBase,
        NotAvailableSecPriority3 = OnlyInBase,
        CR_SP_NEW = OnlyInBase
    }

    public static class CompareResultTypeMethods
    {
        /// <summary>
        /// True when the target holds the item.
        /// </summary>
        public static bool InTarget(this CompareResultType type)
        {
            return type == CompareResultType.BothSame || type == CompareResultType.BothDiff ||
                   type == CompareResultType.OnlyInTarget || type == CompareResultType.OutOfDate ||
                   type == CompareResultType.YellowBang || type == CompareResultType.Missing;
        }

        /// <summary>
        /// True when the reference holds the item.
        /// </summary>
        public static bool InBase(this CompareResultType type)
        {
            return type == CompareResultType.BothSame || type == CompareResultType.BothDiff ||
                   type == CompareResultType.OnlyInBase || type == CompareResultType.OutOfDate;
        }

        /// <summary>
        /// The recommendation a result asks for; None when it asks for nothing.
        /// </summary>
        public static RecommendationType ToRecommendationType(this CompareResultType type)
        {
            switch (type)
            {
                case CompareResultType.OnlyInBase: return RecommendationType.AddRecommended;
                case CompareResultType.OutOfDate: return RecommendationType.UpdateRecommended;
                case CompareResultType.YellowBang: return RecommendationType.UpdateCritical;
                default: return RecommendationType.None;
            }
        }
    }
}
