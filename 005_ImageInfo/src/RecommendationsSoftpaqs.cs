/*
 * Recommendation set for the softpaq download workflow. SetInfo only starts an empty Items
 * collection, so entries come from AdditionalRecommendations, which adds every current and
 * superseded solution softpaq after the base additions.
 */
using HPIAResources;
using KnowledgeBase;

namespace ImageInfo
{
    public class RecommendationsSoftpaqs : RecommendationsAnalysis
    {
        public RecommendationsSoftpaqs(bool useFTP, bool useAWS) : base(useFTP, useAWS, false)
        {
            Workflow = WorkFlow.DownloadSoftpaqs;
        }

        public override RecommendationComparer SetInfo()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();
            return new RecommendationComparer(false, true);
        }

        protected override void AdditionalRecommendations()
        {
            base.AdditionalRecommendations();
            foreach (SolutionSoftpaq solution in Solutions.Items)
            {
                Add(solution, RecommendationCategory.None, CompareResultType.OnlyInBase);
            }

            foreach (SolutionSoftpaq solution in Solutions.ItemsSuperseded)
            {
                Add(solution, RecommendationCategory.None, CompareResultType.OnlyInBase);
            }
        }
        public override bool IncludeInRecommendations(object item)
        {
            // A null item gives false; only recommendations with a DataContext are included.
            var itemRecommendation = (Recommendation)item;
            return itemRecommendation != null && itemRecommendation.DataContext != null;
        }
    }
}
