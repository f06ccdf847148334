/*
 * Adapts the analysis recommendations to moving an image to a new OS. The inherited classifiers
 * run, but each new item goes through an overridden OnNewRecommendation that rewrites its stored
 * comparison result, icon, type, comment and category by migration rules, and may drop it when no
 * usable softpaq is attached. After classification, SetInfo promotes optional items that share a
 * softpaq with a recommended one. AdditionalRecommendations appends driver packs,
 * CheckRecommendedItems adjusts driver and driver pack selection, and the HTML overrides write a
 * shorter row layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using HPIAResources;
using static ImageInfo.KnowledgeBase;
using static ImageInfo.Recommendation;
using static ImageInfo.Solution;
using static ImageInfo.TRService;

namespace ImageInfo
{
    /// <summary>
    /// This class manages the OS Migration recommendations
    /// </summary>
    public class RecommendationsOSMigration : RecommendationsAnalysis
    {
        /// <summary>
        /// This enum represents the available options to filter/select recommendations
        /// </summary>
        public enum SelectComponentsOption
        {
            /// <summary>
            /// An enum with the base class's name hides
            /// RecommendationsAnalysis.SelectComponentsOption inside this class, so code here sees
            /// only these values.
            /// </summary>
            SelectComponents = -1, //This option apply for filtering rcommended list selecton
            All,
            RecommendedWithDriverPack,
            RecommendedWithCustomDriverPack,
            None
        };

        /// <summary>
        /// This is the OS Migration types available in the knowledge base
        /// </summary>
        public KBOSMigrationTypes Type { get; private set; }

        /// <summary>
        /// Initializes the OS Migration recommendations
        /// </summary>
        public RecommendationsOSMigration() : base(false)
        {
            // Both constructors pass false to the base, so the BIOS admin password handling in
            // SystemInformation never applies to migration.
            Workflow = WorkFlow.OSMigration;
        }

        /// <summary>
        /// Initializes the OS Migraion reccommendations
        /// </summary>
        /// <param name="useFTP">True if FTP access is used</param>
        /// <param name="useAWS">True if AWS is used for HTTPS access</param>
        public RecommendationsOSMigration(bool useFTP, bool useAWS) : base(useFTP, useAWS, false)
        {
            Workflow = WorkFlow.OSMigration;
        }

        /// <summary>
        /// This function sets the sorting parameters in recommendations
        /// </summary>
        protected override void SetSorting()
        {
            // Items are grouped by category number and then category name, then ordered by icon,
            // component, and solution link text descending.
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_CATEGORY_INT, ListSortDirection.Ascending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_CATEGORY, ListSortDirection.Ascending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_IMAGE_ID, ListSortDirection.Descending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_COMPONENT, ListSortDirection.Ascending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_SOLUTION_URI_TEXT, ListSortDirection.Descending));
        }

        /// <summary>
        /// Initializes the OS Migration recommendations, actualizing recommended versions, comments, etc.
        /// </summary>
        /// <returns>The compatison results to use</returns>
        public override RecommendationComparer SetInfo()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();
            // Classification runs only when the knowledge base has at least one OS migration
            // entry; otherwise Items stays empty. Security settings are not classified for
            // migration.
            if (KnowledgeBase.Items.OSMigrations != null && KnowledgeBase.Items.OSMigrations.Length > 0)
            {
                SystemInformation();
                Firmware();
                Software();
                BIOS();
                Devices();

                // Two passes are needed because an optional item may come before the recommended
                // item that shares its softpaq; this first pass collects the distinct ids of
                // softpaqs behind OnlyInBase items.
                List<string> ids = new List<string>();
                foreach (Recommendation recommendation in Items)
                {
                    SolutionSoftpaq solution = Solutions.GetSolution(recommendation.DataContext);
                    if (solution != null && recommendation.ImageId == CompareResultType.OnlyInBase && !ids.Contains(solution.Info.Id))
                    {
                        ids.Add(solution.Info.Id);
                    }
                }

                // Each BothSame item using one of those softpaqs is raised to AddRecommended. For
                // example, if softpaq S backs both a recommended and an optional driver, both end
                // with OnlyInBase in DataContext and ImageId; the comment changes only if it was
                // the optional text.
                foreach (Recommendation recommendation in Items)
                {
                    SolutionSoftpaq solution = Solutions.GetSolution(recommendation.DataContext);
                    if (solution != null && recommendation.ImageId == CompareResultType.BothSame && ids.Contains(solution.Info.Id))
                    {
                        recommendation.RecommendationType = RecommendationType.AddRecommended;
                        if (recommendation.Comments == Strings.HP_INSTALL_OPTIONAL)
                        {
                            recommendation.Comments = Strings.HP_INSTALL_RECOMMENDED;
                        }
                        recommendation.DataContext["CompareResultType"] = CompareResultType.OnlyInBase;
                        recommendation.ImageId = CompareResultType.OnlyInBase;
                    }
                }
            }

            // Migration tells items apart by category but not by target version, the opposite
            // of the analysis comparer.
            return new RecommendationComparer(cmpTargetVersion: false, cmpCategory: true);
        }

        /// <summary>
        /// This method checks recommended items
        /// </summary>
        /// <param name="uncheckIfNot">Specifies if unchecking all other items</param>
        public override void CheckRecommendedItems(bool uncheckIfNot = false)
        {
            // The base selection runs first, and these two calls then override it for DPB drivers,
            // passed false, and driver packs, passed true.
            base.CheckRecommendedItems(uncheckIfNot);

            Check(RecommendationCategory.DPBDrivers, false);
            Check(RecommendationCategory.DriverPack, true);
        }

        //= Html reports ================================================================
        protected override void BuildHtmlResultsNewCategory(string category)
        {
            ResultsHtml.AppendFormat("<tr><td colspan='7' class='SolutionTableSeparator'>{0}</td></tr>\n", category);
        }

        protected override void BuildHtmlResultsNewRow(Recommendation r, string component, string comments, string targetVersion, string referenceVersion, string softpaqLinks, bool ssmCompliant, bool dpbCompliant, string installationType, string installationNotes)
        {
            // The release type is derived from the icon here, not read from the softpaq as in the
            // analysis report.
            string releaseType = GetReleaseTypeFromCompareResult(r.ImageId);

            // Five cells, with the links spanning two columns: component, release type, reference
            // version, links and comments; the target version is not shown.
            ResultsHtml.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td colspan=\"2\">{3}</td><td>{4}</td></tr>\n", component, releaseType, referenceVersion, softpaqLinks, comments);
        }

        protected override string BuildHtmlDependencies(Recommendation r, bool showCheckmarks = true)
        {
            // Always passes false for showCheckmarks, whatever the caller asks.
            return base.BuildHtmlDependencies(r, false);
        }
        #region Actual information classification

        /// <summary>
        /// This function determines if  a recommendation has to be included in the list of actions.
        /// </summary>
        /// <param name="item">The recommendation</param>
        /// <returns></returns>
        public override bool IncludeInRecommendations(Object item)
        {
            Recommendation recommendation = (Recommendation)item;
            if (recommendation == null || recommendation.DataContext == null)
            {
                return false;
            }

            // Extends the analysis rule with OnlyInBase and BothDifferent. OnNewRecommendation
            // here stores OutOfDate or OnlyInBase in every item it passes on, so each such item
            // counts as an action, and ImageId is what separates recommended from optional.
            int cotmpareResultType = (int)recommendation.DataContext["CompareResultType"];
            switch (cotmpareResultType)
            {
                default:
                    return false;
                case (int)CompareResultType.YellowBang:
                case (int)CompareResultType.OutOfDate:
                case (int)CompareResultType.Missing:
                case (int)CompareResultType.OnlyInBase:
                case (int)CompareResultType.BothDifferent:
                    return true;
            }
        }

        protected override void AdditionalRecommendations()
        {
            base.AdditionalRecommendations();
            // Driver packs are added after the base additions as DriverPack items with OnlyInBase;
            // a null array adds none.
            SolutionSoftpaq[] driverPacks = Solutions.DriverPacks(false);
            if (driverPacks != null)
            {
                foreach (var ssp in driverPacks)
                {
                    Add(ssp, RecommendationCategory.DriverPack, CompareResultType.OnlyInBase);
                }
            }
        }

        protected override void OnNewRecommendation(Recommendation newRecommendation, RecommendationType recommendationType)
        {
            // The original comparison result is captured before DataContext is overwritten below,
            // and the later firmware and software comment checks use this original value.
            CompareResultType compareResultType = (CompareResultType)newRecommendation.DataContext["CompareResultType"];
            SolutionSoftpaq solution = Solutions.GetSolution(newRecommendation.DataContext);
            bool include = false;
            bool reccomended = false;

            // Software is recommended only when its component name is listed in RecommendedFromKB;
            // every other category is recommended when its type is an add or update.
            if (newRecommendation.Category.IsEqualTo(RecommendationCategory.Software))
            {
                if (InfoInstalledSoftware.RecommendedFromKB != null && Array.IndexOf(InfoInstalledSoftware.RecommendedFromKB, newRecommendation.Component) >= 0)
                {
                    reccomended = true;
                }
            }
            else if (recommendationType.IsAddOrUpdate())
            {
                reccomended = true;
            }

            // Drivers present in the target are also recommended. Recommended items store
            // OutOfDate; critical ones show YellowBang, the rest show OnlyInBase with their type
            // reduced to AddRecommended or UpdateRecommended. Everything else becomes optional:
            // stored OnlyInBase, shown BothSame, type None.
            if (reccomended || (compareResultType.InTarget() && newRecommendation.Category.IsEqualTo(RecommendationCategory.Drivers)))
            {
                newRecommendation.Comments = Strings.HP_INSTALL_RECOMMENDED;
                newRecommendation.DataContext["CompareResultType"] = CompareResultType.OutOfDate;
                if (recommendationType.IsCritical())
                {
                    newRecommendation.ImageId = CompareResultType.YellowBang;
                }
                else
                {
                    newRecommendation.ImageId = CompareResultType.OnlyInBase;
                    recommendationType = recommendationType.IsAdd() ? RecommendationType.AddRecommended : RecommendationType.UpdateRecommended;
                }
            }
            else
            {
                newRecommendation.Comments = Strings.HP_INSTALL_OPTIONAL;
                newRecommendation.DataContext["CompareResultType"] = CompareResultType.OnlyInBase;
                newRecommendation.ImageId = CompareResultType.BothSame;
                recommendationType = RecommendationType.None;
            }

            if (newRecommendation.Category.IsEqualTo(RecommendationCategory.Drivers))
            {
                // Critical drivers are demoted: an UpdateCritical driver gets YellowBang above,
                // then here becomes UpdateRecommended with OnlyInBase, so no driver keeps the
                // critical icon.
                if (recommendationType.IsCritical())
                {
                    recommendationType = recommendationType.IsAdd() ? RecommendationType.AddRecommended : RecommendationType.UpdateRecommended;
                    newRecommendation.ImageId = CompareResultType.OnlyInBase;
                    newRecommendation.SetCheckBox(recommendationType);
                }
                if (recommendationType.IsRecommended())
                {
                    newRecommendation.Comments = Strings.DEVICE_EXISTS_COMMENT;
                }
                else
                {
                    newRecommendation.Comments = Strings.DEVICE_DOES_NOT_EXIST_COMMENT;
                }
                // A driver without a softpaq is never passed on; with one, it moves to the DPB or
                // non-DPB driver category and is kept only if SetNameVersion returns true.
                if (solution != null)
                {
                    newRecommendation.SetCategory(solution.IsDPBCompliant ? RecommendationCategory.DPBDrivers : RecommendationCategory.NonDPBDrivers);
                    newRecommendation.TargetVersion = Strings.NOT_APPLICABLE;
                    include = newRecommendation.SetNameVersion(solution);
                }
            }
            else if (newRecommendation.Category.IsEqualTo(RecommendationCategory.Software))
            {
                newRecommendation.TargetVersion = Strings.NOT_APPLICABLE;
                include = newRecommendation.SetNameVersion(solution);
                // These comments replace the recommended or optional text set above, checked in
                // order, so a driver softpaq takes precedence over presence in the target.
                if (solution != null && solution.IsDriver)
                {
                    newRecommendation.Comments = Strings.HP_HW_ENABLING_SOFTWARE;
                }
                else if (compareResultType.InTarget())
                {
                    newRecommendation.Comments = Strings.SOFTWARE_EXISTS_ON_TARGET;
                }
                else if (!recommendationType.IsAdd())
                {
                    newRecommendation.Comments = Strings.HP_VALUE_ADD_SOFTWARE;
                }
            }
            else if (newRecommendation.Category.IsEqualTo(RecommendationCategory.Firmware))
            {
                newRecommendation.TargetVersion = Strings.NOT_APPLICABLE;
                // Firmware is kept only when its softpaq has a non-empty name; its comment follows
                // the original comparison result.
                if (solution != null && solution.Info.Name.IsFilled())
                {
                    include = true;
                }
                if (compareResultType == CompareResultType.OutOfDate)
                {
                    newRecommendation.Comments = Strings.FIRMWARE_OUTOFDATE_COMMETNS;
                }
                else if (compareResultType == CompareResultType.BothSame)
                {
                    newRecommendation.Comments = Strings.FIRMWARE_UPTODATE_COMMENTS;
                }
                else
                {
                    newRecommendation.Comments = Strings.FIRMWARE_OPTIONAL;
                }
            }
            else if (newRecommendation.Category.IsEqualTo(RecommendationCategory.DriverPack))
            {
                newRecommendation.TargetVersion = Strings.NOT_APPLICABLE;
                // Driver packs are likewise kept only when their softpaq has a non-empty name.
                if (solution != null && solution.Info.Name.IsFilled())
                {
                    include = true;
                }
                newRecommendation.Comments = Strings.HPDRIVERPACK_COMMENTS;
            }
            else
            {
                // Any other category, such as the BIOS item from SystemInformation, is always
                // passed on.
                include = true;
            }

            if (include)
            {
                // The base receives the recommendationType as changed by the rules above.
                base.OnNewRecommendation(newRecommendation, recommendationType);
            }
        }

        #endregion
    }
}
