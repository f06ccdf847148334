/*
 * Extension predicates that group RecommendationType values along two axes: the action (Add,
 * Update, Remove) and the severity (Recommended, Critical). Each method tests membership in a
 * fixed subset of the six action-and-severity values, so any other value returns false from every
 * method.
 */
namespace ImageInfo
{
    public static class RecommendationTypeMethods
    {
        /// <summary>
        /// True for the two Add and the two Update values; both Remove values return false.
        /// </summary>
        public static bool IsAddOrUpdate(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.UpdateRecommended ||
                   recommendationType == RecommendationType.AddRecommended ||
                   recommendationType == RecommendationType.UpdateCritical ||
                   recommendationType == RecommendationType.AddCritical;
        }

        public static bool IsRecommended(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.UpdateRecommended ||
                   recommendationType == RecommendationType.AddRecommended ||
                   recommendationType == RecommendationType.RemoveRecommended;
        }

        public static bool IsCritical(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.UpdateCritical ||
                   recommendationType == RecommendationType.AddCritical ||
                   recommendationType == RecommendationType.RemoveCritical;
        }

        /// <summary>
        /// True for all six action values, so it equals IsRecommended or IsCritical.
        /// </summary>
        public static bool IsRecommendedOrCritical(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.UpdateRecommended ||
                   recommendationType == RecommendationType.AddRecommended ||
                   recommendationType == RecommendationType.UpdateCritical ||
                   recommendationType == RecommendationType.AddCritical ||
                   recommendationType == RecommendationType.RemoveRecommended ||
                   recommendationType == RecommendationType.RemoveCritical;
        }

        /// <summary>
        /// Severity is ignored here and in IsAdd and IsRemove; e.g. UpdateCritical and
        /// UpdateRecommended both count as updates.
        /// </summary>
        public static bool IsUpdate(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.UpdateRecommended ||
                   recommendationType == RecommendationType.UpdateCritical;
        }
        public static bool IsAdd(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.AddRecommended ||
                   recommendationType == RecommendationType.AddCritical;
        }

        public static bool IsRemove(this RecommendationType recommendationType)
        {
            return recommendationType == RecommendationType.RemoveRecommended ||
                   recommendationType == RecommendationType.RemoveCritical;
        }
    }
}
