namespace ImageInfo
{
    /// <summary>
    /// The verdict of one area. Values grow with severity, so the worst of several verdicts is
    /// the greatest; Unknown is below them all. The summary names the same verdicts Pass, Fair
    /// and Poor.
    /// </summary>
    public enum CompareResultOverallType
    {
        Unknown = -1,
        Good = 0,
        Warning = 1,
        Error = 2,

        Pass = Good,
        Fair = Warning,
        Poor = Error
    }

    public static class CompareOverallResultTypeMethods
    {
        /// <summary>
        /// Raises the verdict to Warning; an Error stays.
        /// </summary>
        public static CompareResultOverallType Warning(this CompareResultOverallType current)
        {
            return current > CompareResultOverallType.Warning ? current : CompareResultOverallType.Warning;
        }

        public static CompareResultOverallType Error(this CompareResultOverallType current)
        {
            return CompareResultOverallType.Error;
        }

        /// <summary>
        /// A critical update raises the verdict to Error, any other to Warning.
        /// </summary>
        public static CompareResultOverallType Update(this CompareResultOverallType current, bool critical)
        {
            return critical ? Error(current) : Warning(current);
        }
    }
}
