/*
 * Builds driver recommendations for the driver-pack workflow from the rows of InfoDevices.DT, then
 * appends every solution softpaq, current and superseded. SetInfo starts a fresh Items collection
 * and fills it through Drivers. Each kept row goes out through OnNewRecommendation, with an image
 * chosen from its recommendation type.
 */
using HPIAResources;
using KnowledgeBase;

namespace ImageInfo
{
    public class RecommendationsGetDrivers : RecommendationsAnalysis
    {
        public RecommendationsGetDrivers(bool useFTP, bool useAWS) : base(useFTP, useAWS, false)
        {
            Workflow = WorkFlow.DriverPack;
        }

        public override RecommendationComparer SetInfo()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();
            // Items is replaced before Drivers runs, so results from an earlier call are not mixed
            // in.
            Drivers();
            return new RecommendationComparer(false, true);
        }

        protected override void AdditionalRecommendations()
        {
            base.AdditionalRecommendations();
            // Runs after the base additions; superseded solutions are added with the same
            // OnlyInBase image as current ones.
            foreach (SolutionSoftpaq solution in Solutions.Items)
            {
                Add(solution, RecommendationCategory.None, CompareResultType.OnlyInBase);
            }

            foreach (SolutionSoftpaq solution in Solutions.ItemsSuperseded)
            {
                Add(solution, RecommendationCategory.None, CompareResultType.OnlyInBase);
            }
        }

        protected void Drivers()
        {
            RecommendationType recommendationType;

            foreach (System.Data.DataRow row in InfoDevices.DT.Rows)
            {
                string name = row["FriendlyName"].ToString();
                string version = row["DriverVersionBase"].ToString();
                var rec = new Recommendation(row, RecommendationCategory.Drivers, name, version, false);
                recommendationType = (RecommendationType)row["Recommendation"];
                rec.Comments = row["RecommendationComments"].ToString();
                rec.TargetVersion = row["DriverVersionTarget"].ToString();
                // When the base and target versions compare equal, the driver dates are added to
                // both versions.
                if (TRService.Default.CompareVersion(rec.ReferenceVersion, rec.TargetVersion, false) == 0)
                {
                    rec.AddDatesToVersions(row["DriverDateTarget"].ToString(), row["DriverDateBase"].ToString());
                }

                SetupSoftpaqInfo(row, rec, true);
                rec.SetIfCommentsCheckHPDotCom(recommendationType, row["DriverProviderBase"].ToString());

                // Add types show the target as not installed and use the critical image only for
                // AddCritical; e.g. AddRecommended gets OnlyInBase.
                if (recommendationType.IsAdd())
                {
                    rec.TargetVersion = Strings.NOT_INSTALLED;
                    rec.SetCheckBox(recommendationType);
                    rec.ImageId = recommendationType == RecommendationType.AddCritical
                        ? CompareResultType.UpdateCritical
                        : CompareResultType.OnlyInBase;
                    OnNewRecommendation(rec, recommendationType);
                }
                else if (recommendationType.IsUpdate())
                {
                    rec.SetCheckBox(recommendationType);
                    // UpdateCritical gets the critical image; UpdateRecommended gets
                    // UpdateRecommend.
                    rec.ImageId = recommendationType == RecommendationType.UpdateCritical
                        ? CompareResultType.UpdateCritical
                        : CompareResultType.UpdateRecommend;
                    OnNewRecommendation(rec, recommendationType);
                }
                else if (!string.IsNullOrEmpty(rec.SolutionText) || !string.IsNullOrEmpty(rec.SolutionUriText)) // There is a solution softpaq to report
                {
                    // The image here comes from the row's own compare result. A row that is not an
                    // add or update and has no solution text or URI is left out.
                    rec.ImageId = (CompareResultType) row["CompareResultType"];
                    OnNewRecommendation(rec, recommendationType);
                }
            }
        }
    }
}
