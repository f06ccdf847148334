namespace ImageInfo
{
    /// <summary>
    /// The knowledge base: the maker's rules that turn differences into recommendations.
    /// </summary>
    public class KnowledgeBase
    {
        /// <summary>
        /// How a rule compares a value of the configuration with its own.
        /// </summary>
        public enum ComparisonOp
        {
            Undefined,
            EqualTo,
            NotEqualTo,
            GreaterThan,
            GreaterThanOrEqualTo,
            LessThan,
            LessThanOrEqualTo,
            Exist,
            NotExist
        }
    }
}

namespace KnowledgeBase
{
    /// <summary>
    /// How a find/replace rule of the knowledge base matches the text.
    /// </summary>
    public enum FindReplaceType
    {
        FullMatch,
        FullMatchIgnoreCase,
        PartialMatch,
        PartialMatchIgnoreCase,
        RegexMatch
    }

    /// <summary>
    /// One find/replace rule of the knowledge base (see ImageInfo.KBFindReplaceItems).
    /// </summary>
    public class KBFindReplace
    {
        public string Find { get; set; }
        public string Replace { get; set; }
        public FindReplaceType FindReplaceType { get; set; }
    }
}
