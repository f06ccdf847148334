/*
 * Compares recommendations for de-duplication and ordering, with switches that decide whether
 * target version and category take part in equality. Equality trims every compared string;
 * ordering is by solution link text.
 */
using System.Collections.Generic;

namespace ImageInfo
{
  public class RecommendationComparer : IEqualityComparer<Recommendation>, IComparer<Recommendation>
  {
    public bool CmpCategory { get; }

    public bool CmpTargetVersion { get; }

    public RecommendationComparer( bool cmpTargetVersion, bool cmpCategory )
    {
      CmpTargetVersion = cmpTargetVersion;
      CmpCategory = cmpCategory;
    }

    /// <summary>
    /// Items equal under Equals give 0; a null x or null link text sorts first, a null y sorts
    /// after x, else ordinal order of link text.
    /// </summary>
    public int Compare(Recommendation x, Recommendation y)
    {
      if (Equals(x, y)) { return 0; }
      if (x?.SolutionUriText == null) { return -1; }
      if (y != null) { return string.Compare(x.SolutionUriText, y.SolutionUriText, System.StringComparison.Ordinal); }
      return 1;
    }

    public bool Equals(Recommendation x, Recommendation y)
    {
      if (x == null && y == null) { return true; }
      if (x == null || y == null) { return false; }

      if (x.Component.Trim() == y.Component.Trim())
      {
        // With CmpTargetVersion off, target versions may differ and still be equal.
        if (!CmpTargetVersion || x.TargetVersion.Trim() == y.TargetVersion.Trim())
        {
          if (x.ReferenceVersion.Trim() == y.ReferenceVersion.Trim()
            && x.SolutionUriText.Trim() == y.SolutionUriText.Trim())
          {
            return !CmpCategory || x.Category.Trim() == y.Category.Trim();
          }
        }
      }

      return false;
    }

    public int GetHashCode(Recommendation r)
    {
      int componentHash = r.Component.Trim().GetHashCode();
      // The constant -1 keeps the hash independent of target version when it is not compared;
      // category is left out entirely, so items equal under Equals always hash alike.
      int targetHash = CmpTargetVersion ? r.TargetVersion.Trim().GetHashCode() : -1;
      int referenceHash = r.ReferenceVersion.Trim().GetHashCode();
      int solutionUriTextHash = r.SolutionUriText.Trim().GetHashCode();

      return componentHash ^ targetHash ^ referenceHash ^ solutionUriTextHash;
    }

  }
}
