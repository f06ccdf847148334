/*
 * Maps each KnowledgeBase comparison operator to the symbol used to print it, such as ">=" for
 * GreaterThanOrEqualTo and "<>" for NotEqualTo.
 */
namespace ImageInfo
{
    public static class ComparisonOpExtension
    {
        public static string ToSymbol(this KnowledgeBase.ComparisonOp op)
        {
            switch (op)
            {
                case KnowledgeBase.ComparisonOp.EqualTo:
                    return "=";
                case KnowledgeBase.ComparisonOp.GreaterThan:
                    return ">";
                case KnowledgeBase.ComparisonOp.GreaterThanOrEqualTo:
                    return ">=";
                case KnowledgeBase.ComparisonOp.LessThan:
                    return "<";
                case KnowledgeBase.ComparisonOp.LessThanOrEqualTo:
                    return "<=";
                case KnowledgeBase.ComparisonOp.NotEqualTo:
                    return "<>";
            }
            // Any operator value without a case above ends here, so callers get an empty string
            // rather than an exception.
            return string.Empty;
        }

    }
}
