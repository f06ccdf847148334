using System.Collections.Generic;

namespace ImageInfo
{
    /// <summary>
    /// Both flags are fixed at construction, so equality and hashing cannot change while a set or
    /// dictionary uses this comparer.
    /// </summary>
    public class RecommendationsComparer : IEqualityComparer<Recommendation>
    {
        public bool CmpCategory { get; private set; }
        public bool CmpTargetVersion { get; private set; }

        public RecommendationsComparer(bool cmpTargetVersion, bool cmpCategory)
        {
            CmpTargetVersion = cmpTargetVersion;
            CmpCategory = cmpCategory;
        }

        /// <summary>
        /// Test 2 recommendations for equality:
        ///     Component
        ///     Reference Version
        ///     Category (optional)
        ///     Target Version (optional)
        ///     Solution Uri
        /// </summary>
        /// <param name="r1"></param>
        /// <param name="r2"></param>
        /// <returns></returns>
        public bool Equals(Recommendation r1, Recommendation r2)
        {
            // Fields are trimmed, so values differing only by surrounding whitespace compare
            // equal; GetHashCode trims the same way to stay consistent.
            if (r1.Component.Trim() == r2.Component.Trim() &&
                (!CmpTargetVersion || r1.TargetVersion.Trim() == r2.TargetVersion.Trim()) &&
                r1.ReferenceVersion.Trim() == r2.ReferenceVersion.Trim() &&
                r1.SolutionUriText.Trim() == r2.SolutionUriText.Trim() &&
                (!CmpCategory || r1.Category.Trim() == r2.Category.Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Obtain hash code based on conditional parameters:
        ///     Component
        ///     Reference Version
        ///     Target Version (optional)
        ///     Solution Uri
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public int GetHashCode(Recommendation r)
        {
            // A null recommendation hashes to 0 rather than throwing.
            if (r == null)
                return 0;

            int hComponent = r.Component.Trim().GetHashCode();
            // Using a constant -1 when target version is ignored keeps the hash equal for
            // recommendations that differ only there, as Equals requires.
            int hTargetVersion = CmpTargetVersion ? r.TargetVersion.Trim().GetHashCode() : -1;
            int hReferenceVersion = r.ReferenceVersion.Trim().GetHashCode();
            int hSolutionUriText = r.SolutionUriText.Trim().GetHashCode();

            // Category is left out of the hash, so items differing only by category share a hash;
            // Equals still tells them apart when CmpCategory is set.
            return hComponent ^ hTargetVersion ^ hReferenceVersion ^ hSolutionUriText;
        }
    }
}
