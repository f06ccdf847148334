/*
 * Extension methods that write recommendation values straight into a DataRow, using the column
 * names from Recommendation and a CompareResultType column the row must also have.
 */
using System.Data;

namespace ImageInfo
{
  public static class RecommendationRowMethods
  {
    public static void RecommendationOutOfDate(this DataRow row, bool isCritical, string toolTip=null)
    {
      // Marks the row as having a newer version available, with critical or normal update type and
      // matching comment.
      row["CompareResultType"] = (int)CompareResultType.Newer;
      row[Recommendation.COL_RECOMMENDATION] = isCritical ? (int)RecommendationType.UpdateCritical : (int)RecommendationType.Update;

      row[Recommendation.COL_RECOMMENDATION_COMMENTS] = isCritical ? HPIAResources.Strings.HP_UPDATE_CRITICAL
        : HPIAResources.Strings.HP_UPDATE_RECOMMENDED;
      // An empty tooltip leaves the existing tooltip column value untouched.
      if (!string.IsNullOrEmpty(toolTip)) { row[Recommendation.COL_RECOMMENDATION_TOOLTIP] = toolTip; }
    }

    public static void RecommedationAdd(this DataRow row, bool isCritical, string comments=null)
    {
      row[Recommendation.COL_RECOMMENDATION] = (int)RecommendationType.AddOrUpdate;
      row[Recommendation.COL_RECOMMENDATION_COMMENTS] = HPIAResources.Strings.HP_INSTALL_RECOMMENDED;
      // The critical values overwrite the defaults just written, and a non-empty comments argument
      // then overwrites either comment.
      if (isCritical)
      {
        row[Recommendation.COL_RECOMMENDATION] = (int)RecommendationType.AddOrUpdateCritical;
        row[Recommendation.COL_RECOMMENDATION_COMMENTS] = HPIAResources.Strings.HP_INSTALL_CRITICAL;
      }
      if (!string.IsNullOrEmpty(comments))
      {
        row[Recommendation.COL_RECOMMENDATION_COMMENTS] = comments;
      }
    }

    public static void RecommendationClear(this DataRow row)
    {
      // Resets all four recommendation columns.
      row[Recommendation.COL_RECOMMENDATION] = RecommendationType.None;
      row[Recommendation.COL_RECOMMENDATION_COMMENTS] = string.Empty;
      row[Recommendation.COL_RECOMMENDATION_TOOLTIP] = string.Empty;
      row[Recommendation.COL_RECOMMENDATION_LINK] = string.Empty;
    }

    public static void RecommendationCriticalUpdate(this DataRow row)
    {
      // Sets type and comment only; the comparison result and tooltip are left as they are.
      row[Recommendation.COL_RECOMMENDATION] = (int) RecommendationType.UpdateCritical;
      row[Recommendation.COL_RECOMMENDATION_COMMENTS] = HPIAResources.Strings.HP_UPDATE_CRITICAL;
    }

  }
}
