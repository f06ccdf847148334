using System.Collections.Generic;

namespace ImageInfo
{
    /// <summary>
    /// Which compare results the result grids show (all of them until a flag is cleared);
    /// Generate makes the row filter over their CompareResultType column.
    /// </summary>
    public class CompareFilter
    {
        public bool InTarget { get; set; } = true;
        public bool InBase { get; set; } = true;
        public bool BothDiff { get; set; } = true;
        public bool BothSame { get; set; } = true;
        public bool OutOfDate { get; set; } = true;
        public bool YellowBang { get; set; } = true;

        public void UnselectAll()
        {
            InTarget = InBase = BothDiff = BothSame = OutOfDate = YellowBang = false;
        }

        /// <summary>
        /// For example "CompareResultType IN (3,10)" for InTarget and InBase; "False" (no row) when
        /// nothing is selected.
        /// </summary>
        public string Generate(object sender = null)
        {
            var types = new List<string>();
            if (BothSame) types.Add(((int)CompareResultType.BothSame).ToString());
            if (BothDiff) types.Add(((int)CompareResultType.BothDiff).ToString());
            if (InTarget) types.Add(((int)CompareResultType.OnlyInTarget).ToString());
            if (OutOfDate) types.Add(((int)CompareResultType.OutOfDate).ToString());
            if (YellowBang) types.Add(((int)CompareResultType.YellowBang).ToString());
            if (InBase) types.Add(((int)CompareResultType.OnlyInBase).ToString());
            return types.Count == 0 ? false.ToString() : "CompareResultType IN (" + string.Join(",", types) + ")";
        }
    }
}
