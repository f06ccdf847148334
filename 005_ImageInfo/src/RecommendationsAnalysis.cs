/*
 * Turns the comparison tables of an analysed image into a list of recommendations for the image
 * analysis workflow. SetInfo replaces Items and runs the classifiers in a fixed order. Each
 * non-empty classifier walks one data table, builds a Recommendation per row, attaches softpaq
 * solution data, picks a RecommendationType and ImageId, and passes the rows it keeps to
 * OnNewRecommendation. IncludeInRecommendations decides from the CompareResultType stored in an
 * item's DataContext whether it counts as an action. The bulk check and uncheck helpers combine
 * that test with ImageId or SSM/DPB visibility to set IsSelected, and BuildHtmlResultsNewRow
 * writes one HTML table row per item for the report.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using HPIAResources;
using static ImageInfo.Recommendation;
using static ImageInfo.Solution;
using static ImageInfo.TRService;
using static ImageInfo.Utility;

namespace ImageInfo
{
    /// <summary>
    /// This class manages the analysis recommendations
    /// </summary>
    public class RecommendationsAnalysis : Recommendations
    {
        /// <summary>
        /// This enum represents the available options to filter/select recommendations
        /// </summary>
        public enum SelectComponentsOption
        {
            SelectComponents = -1, //This option apply for filtering rcommended list selecton
            All,
            Critical,
            Recommended,
            Routine,
            SSM,
            None,
            GetBiosSettings
        };

        /// <summary>
        /// Initializes the analysis recommendations
        /// </summary>
        /// <param name="setBIOSAdminPasswordRequiredInSolution">True if the BIOS Admin password is required. HPCMSL connects directly with the system using a non well known BIOS password, so it requieres the BIOS Admin password as an input, as the well known one. This flag causes the creation of additinal scripts to manage the BIOS Admin password.</param>
        public RecommendationsAnalysis(bool setBIOSAdminPasswordRequiredInSolution = false)
        {
            // Both constructors fix the workflow to image analysis; the BIOS flag is read later by
            // SystemInformation when it builds the BIOS item.
            Workflow = WorkFlow.AnalyzeImage;
            SetBIOSAdminPasswordRequiredInSolution = setBIOSAdminPasswordRequiredInSolution;
        }

        /// <summary>
        /// Initializes the analysis recommendations
        /// </summary>
        /// <param name="useFTP">True if FTP access is used</param>
        /// <param name="useAWS">True if AWS is used for HTTPS access</param>
        /// <param name="requireBIOSAdminPasswordInSolution">True if the BIOS Admin password is required. HPCMSL connects directly with the system using a non well known BIOS password, so it requieres the BIOS Admin password as an input, as the well known one. This flag causes the creation of additinal scripts to manage the BIOS Admin password.</param>
        public RecommendationsAnalysis(bool useFTP, bool useAWS, bool requireBIOSAdminPasswordInSolution = false) : base(useFTP, useAWS)
        {
            Workflow = WorkFlow.AnalyzeImage;
            SetBIOSAdminPasswordRequiredInSolution = requireBIOSAdminPasswordInSolution;
        }

        /// <summary>
        /// This function sets the sorting parameters in recommendations
        /// </summary>
        protected override void SetSorting()
        {
            // Sort keys apply in the order added, each only breaking ties of the earlier ones:
            // category number, then softpaq id as an integer descending, then ImageId descending,
            // then component name.
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_CATEGORY_INT, ListSortDirection.Ascending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_SOFTPAQ_ID_AS_INT, ListSortDirection.Descending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_IMAGE_ID, ListSortDirection.Descending));
            ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_COMPONENT, ListSortDirection.Ascending));
        }

        /// <summary>
        /// Initializes the analysis recommendations, actualizing recommended versions, comments, etc.
        /// </summary>
        /// <returns>The compatison results to use</returns>
        public override RecommendationComparer SetInfo()
        {
            // A fresh collection on each call, so calling SetInfo again rebuilds the list instead
            // of appending to earlier results.
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();

            // Nothing is classified unless the reference image came from IXVEVO, so a non-IXVEVO
            // reference leaves Items empty.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                // This call order is the order items enter Items; the order shown comes from the
                // sort descriptions set in SetSorting.
                SystemInformation();
                Security();
                Firmware();
                Software();
                BIOS();
                Devices();
            }

            // Analysis tells items apart by their target version but not by category; OS
            // migration uses the opposite pair.
            return new RecommendationComparer(cmpTargetVersion: true, cmpCategory: false);
        }

        /// <summary>
        /// This function determines if  a recommendation has to be included in the list of actions.
        /// </summary>
        /// <param name="item">The recommendation</param>
        /// <returns></returns>
        public override bool IncludeInRecommendations(Object item)
        {
            // A null item or one without a DataContext is never counted as an action.
            Recommendation recommendation = (Recommendation)item;
            if (recommendation == null || recommendation.DataContext == null)
            {
                return false;
            }

            // Decides by the comparison result stored in the DataContext row, not by ImageId; only
            // YellowBang, OutOfDate and Missing count, so BothSame, OnlyInBase, OnlyInTarget and
            // any other value fall to the default and return false.
            int cotmpareResultType = (int)recommendation.DataContext["CompareResultType"];
            switch (cotmpareResultType)
            {
                default:
                    return false;
                case (int)CompareResultType.YellowBang:
                case (int)CompareResultType.OutOfDate:
                case (int)CompareResultType.Missing:
                    return true;
            }
        }

        //= Actual information classification ======================================================================================
        #region Actual information classification

        /// <summary>
        /// This method classifies information related to system names and versions
        /// </summary>
        protected void SystemInformation()
        {
            RecommendationType recommendationType;
            string systemName = string.Empty;
            string biosVersion = string.Empty;

            // Expects the Product Name row to come before the BIOS Version row: the name is held
            // in systemName until a BIOS Version row uses it, so a BIOS row with no earlier
            // Product Name row gets an empty name.
            foreach (DataRow row in InfoSystem.DT.Rows)
            {
                if (row["Property"].ToString() == "Product Name")
                {
                    systemName = row["CustomerSystem"].ToString();
                    continue;
                }

                if (row["Property"].ToString() == "BIOS Version")
                {
                    // The base system's BIOS version is given to the constructor as the reference
                    // version, while the customer system's value becomes the target version below.
                    biosVersion = row["BaseSystem"].ToString();

                    Recommendation recommendation = new Recommendation(row, RecommendationCategory.BIOS, systemName, biosVersion);
                    recommendationType = (RecommendationType)row["Recommendation"];
                    recommendation.Comments = row["RecommendationComments"].ToString();
                    recommendation.TargetVersion = row["CustomerSystem"].ToString();

                    SetupSoftpaqInfo(row, recommendation, true);

                    // Applies only when BIOS admin password handling was requested and security
                    // data exists; with a setup password set, the solution is marked as needing it
                    // and gets the BIOS install parameters, and with Beam enabled it is marked for
                    // a Beam check.
                    if (SetBIOSAdminPasswordRequiredInSolution && InfoSecurity != null)
                    {
                        SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

                        if (solution != null)
                        {
                            if (InfoSecurity.IsBIOSSetupPasswordSet)
                            {
                                solution.BIOSAdminPasswordRequired = true;
                                // Appends to any install parameters already on the solution
                                // instead of replacing them.
                                solution.InstallScriptParams += Solution.SetInstallScriptBIOSParams;
                            }
                            if (InfoSecurity.IsBeamEnabled == true)
                            {
                                solution.BeamCheckRequired = true;
                            }
                        }
                    }

                    // The type is passed by ref, so this call may change it, and the changed value
                    // drives SetCheckBox and the branch below.
                    recommendation.SetReferenceVersionToTargetIfNoSoftpaq(ref recommendationType);
                    recommendation.SetCheckBox(recommendationType);

                    // Update types become actions: UpdateCritical shows YellowBang, any other
                    // update OutOfDate. A non-update row is kept only when it has solution text or
                    // a link, shown as BothSame; otherwise it adds nothing.
                    if (recommendationType.IsUpdate())
                    {
                        recommendation.ImageId = recommendationType == RecommendationType.UpdateCritical ? CompareResultType.YellowBang : CompareResultType.OutOfDate;
                        OnNewRecommendation(recommendation, recommendationType);
                    }
                    else if (recommendation.SolutionText.IsFilled() || recommendation.SolutionUriText.IsFilled())
                    {
                        recommendation.ImageId = CompareResultType.BothSame;
                        OnNewRecommendation(recommendation, recommendationType);
                    }

                    // Clearing the name means each Product Name row pairs with at most one BIOS
                    // Version row.
                    systemName = string.Empty;
                }
            }
        }

        /// <summary>
        /// This method classifies information related to firmware
        /// </summary>
        protected void Firmware()
        {
            RecommendationType recommendationType;

            // Same scheme as the BIOS item, except that a non-update row with a solution keeps the
            // row's own CompareResultType as its icon.
            foreach (DataRow row in InfoFirmware.DT.Rows)
            {
                recommendationType = (RecommendationType)row["Recommendation"];
                string firmwareName = row["Name"].ToString();
                string firmwareVersion = row["VersionBase"].ToString();

                Recommendation recommendation = new Recommendation(row, RecommendationCategory.Firmware, firmwareName, firmwareVersion);
                recommendation.Comments = row["RecommendationComments"].ToString();
                recommendation.TargetVersion = row["VersionTarget"].ToString();

                SolutionSoftpaq ssp;
                SetupSoftpaqInfo(row, recommendation, out ssp, true);

                // The softpaq may move the item into the accessories category; the comment and
                // reference-version helpers then adjust the text and may change recommendationType
                // through ref.
                recommendation.SetToIfAccessoriesCategory(ssp);
                recommendation.SetIfCommentsCheckHPDotCom(recommendationType);
                recommendation.SetReferenceVersionToTargetIfNoSoftpaq(ref recommendationType);

                recommendation.SetCheckBox(recommendationType);

                if (recommendationType.IsUpdate())
                {
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.UpdateCritical ? CompareResultType.YellowBang : CompareResultType.OutOfDate;
                    OnNewRecommendation(recommendation, recommendationType);
                }
                else if (recommendation.SolutionText.IsFilled() || recommendation.SolutionUriText.IsFilled())
                {
                    recommendation.ImageId = (CompareResultType)row["CompareResultType"];
                    OnNewRecommendation(recommendation, recommendationType);
                }
            }
        }

        /// <summary>
        /// This method classifies information related to security
        /// </summary>
        protected void Security()
        {
            RecommendationType recommendationType;

            // Every security setting row whose type is not None is added, and rows typed None are
            // dropped even if a solution exists. The icon is YellowBang for UpdateCritical and
            // OutOfDate for every other type, adds and removes included.
            foreach (DataRow row in InfoSecurity.DTBIOSSecurity.Rows)
            {
                string name = row["Name"].ToString();
                string state = row["StateBase"].ToString();

                Recommendation recommendation = new Recommendation(row, RecommendationCategory.BIOSSettings, name, state);
                SetupSoftpaqInfo(row, recommendation, true);

                recommendationType = (RecommendationType)row["Recommendation"];
                recommendation.Comments = row["RecommendationComments"].ToString();
                // The setting's State column becomes the target value; StateBase was given to the
                // constructor as the reference value.
                recommendation.TargetVersion = row["State"].ToString();

                if (recommendationType != RecommendationType.None)
                {
                    recommendation.ImageId = recommendationType == RecommendationType.UpdateCritical ? CompareResultType.YellowBang : CompareResultType.OutOfDate;
                    OnNewRecommendation(recommendation, recommendationType);
                }
            }
        }

        /// <summary>
        /// This method classifies information related to software
        /// </summary>
        protected void Software()
        {
            RecommendationType recommendationType;

            foreach (DataRow row in InfoInstalledSoftware.DT.Rows)
            {
                string softwareName = row["Name"].ToString();
                string softwareVersion = row["VersionBase"].ToString();
                // A DBNull IsUwp value counts as false.
                bool isUWP = row["IsUwp"] != DBNull.Value && (bool)row["IsUwp"];

                Recommendation recommendation = new Recommendation(row, RecommendationCategory.Software, softwareName, softwareVersion, isUWP);
                recommendationType = (RecommendationType)row["Recommendation"];
                recommendation.Comments = row["RecommendationComments"].ToString();
                recommendation.TargetVersion = row["VersionTarget"].ToString();

                SolutionSoftpaq ssp;
                SetupSoftpaqInfo(row, recommendation, out ssp, true);

                // The softpaq found may re-categorise a software row as firmware or accessories
                // before the comments are set.
                recommendation.SetToIfFirmwareCategory(ssp);
                recommendation.SetToIfAccessoriesCategory(ssp);
                recommendation.SetIfCommentsCheckHPDotCom(recommendationType, row["VendorBase"].ToString());

                // Unlike the other classifiers, every software row is added whatever its type,
                // unless it has become firmware and Contains(ssp) reports true; a row with no
                // action and no solution keeps its default ImageId.
                bool include = true;
                if (recommendation.Category.IsEqualTo(RecommendationCategory.Firmware) && Contains(ssp))
                {
                    include = false;
                }
                else if (recommendationType.IsAdd())
                {
                    // An add marks the target version as not installed; a non-critical add shows
                    // OnlyInBase.
                    recommendation.TargetVersion = Strings.NOT_INSTALLED;
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.AddCritical ? CompareResultType.YellowBang : CompareResultType.OnlyInBase;
                }
                else if (recommendationType.IsUpdate())
                {
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.UpdateCritical ? CompareResultType.YellowBang : CompareResultType.OutOfDate;
                }
                else if (recommendationType.IsRemove())
                {
                    // A remove shows no reference version; a non-critical remove shows
                    // OnlyInTarget.
                    recommendation.ReferenceVersion = Strings.NOT_APPLICABLE;
                    recommendation.ImageId = recommendationType == RecommendationType.RemoveCritical ? CompareResultType.YellowBang : CompareResultType.OnlyInTarget;
                }
                else if (recommendation.SolutionText.IsFilled() || recommendation.SolutionUriText.IsFilled())
                {
                    recommendation.ImageId = (CompareResultType)row["CompareResultType"];
                }

                if (include)
                {
                    OnNewRecommendation(recommendation, recommendationType);
                }
            }
        }

        /// <summary>
        /// This method classifies information related to QFEs
        /// </summary>
        protected void QFEs()
        {
            RecommendationType recommendationType;

            foreach (DataRow row in InfoInstalledQFEs.DT.Rows)
            {
                string fixComments = row["FixComments"].ToString();
                string recommendationLink = row["RecommendationLink"].ToString();
                string software;
                // software starts as the QFE ID, and the display name adds the fix comments; for
                // example ID "A1" with comments "fix" gives "A1: fix".
                string softwareNameVersion = software = row["ID"].ToString();
                if (!string.IsNullOrEmpty(fixComments))
                {
                    softwareNameVersion = string.Format("{0}: {1}", softwareNameVersion, fixComments);
                }

                string targetVersion = string.Empty;
                // Without a link, the ID becomes the version given to the constructor and software
                // is emptied, so it is not used as link text below.
                if (string.IsNullOrEmpty(recommendationLink))
                {
                    targetVersion = software;
                    software = string.Empty;
                }

                Recommendation recommendation = new Recommendation(row, RecommendationCategory.QFEs, softwareNameVersion, targetVersion);
                recommendationType = (RecommendationType)row["Recommendation"];
                recommendation.Comments = row["RecommendationComments"].ToString();

                SetupSoftpaqInfo(row, recommendation, true);

                // Only add and remove rows are added. An add puts the recommendation link and the
                // ID on the reference version; a remove puts them on the target version and clears
                // the reference version.
                if (recommendationType.IsAdd())
                {
                    recommendation.TargetVersion = Strings.NOT_INSTALLED;
                    recommendation.ReferenceVersionUri = new Uri(recommendationLink);
                    recommendation.ReferenceVersionUriText = software;
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.AddCritical ? CompareResultType.YellowBang : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(recommendation, recommendationType);
                }
                else if (recommendationType.IsRemove())
                {
                    recommendation.TargetVersionUri = new Uri(recommendationLink);
                    recommendation.TargetVersionUriText = software;
                    recommendation.ReferenceVersion = Strings.NOT_APPLICABLE;
                    recommendation.ImageId = recommendationType == RecommendationType.RemoveCritical ? CompareResultType.YellowBang : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(recommendation, recommendationType);
                }
            }
        }

        /// <summary>
        /// This method classifies information related to BIOS
        /// </summary>
        protected void BIOS()
        {
        }

        /// <summary>
        /// This method classifies information related to devices
        /// </summary>
        protected void Devices()
        {
            RecommendationType recommendationType;

            foreach (DataRow row in InfoDevices.DT.Rows)
            {
                string friendlyName = row["FriendlyName"].ToString();
                string driverVersion = row["DriverVersionBase"].ToString();

                Recommendation recommendation = new Recommendation(row, RecommendationCategory.Drivers, friendlyName, driverVersion);
                recommendationType = (RecommendationType)row["Recommendation"];
                recommendation.Comments = row["RecommendationComments"].ToString();
                recommendation.TargetVersion = row["DriverVersionTarget"].ToString();

                // When base and target driver versions compare equal, the driver dates are added
                // to both versions, the target date passed first.
                if (TRService.Default.CompareVersion(recommendation.ReferenceVersion, recommendation.TargetVersion) == 0)
                {
                    recommendation.AddDatesToVersions(row["DriverDateTarget"].ToString(), row["DriverDateBase"].ToString());
                }

                SolutionSoftpaq ssp;
                SetupSoftpaqInfo(row, recommendation, out ssp, true);

                recommendation.SetToIfAccessoriesCategory(ssp);
                recommendation.SetIfCommentsCheckHPDotCom(recommendationType, row["DriverProviderBase"].ToString());

                // A non-critical driver add shows Unknown, unlike a software add, which shows
                // OnlyInBase.
                if (recommendationType.IsAdd())
                {
                    recommendation.TargetVersion = Strings.NOT_INSTALLED;
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.AddCritical ? CompareResultType.YellowBang : CompareResultType.Unknown;
                    OnNewRecommendation(recommendation, recommendationType);
                }
                else if (recommendationType.IsUpdate())
                {
                    recommendation.SetCheckBox(recommendationType);
                    recommendation.ImageId = recommendationType == RecommendationType.UpdateCritical ? CompareResultType.YellowBang : CompareResultType.OutOfDate;
                    OnNewRecommendation(recommendation, recommendationType);
                }
                else if (recommendation.SolutionText.IsFilled() || recommendation.SolutionUriText.IsFilled())
                {
                    // Drivers with no action but with a solution keep the row's own
                    // CompareResultType as their icon.
                    recommendation.ImageId = (CompareResultType)row["CompareResultType"];
                    OnNewRecommendation(recommendation, recommendationType);
                }
            }
        }

        /// <summary>
        /// This method checks/unchecks all critical recommendations
        /// </summary>
        /// <param name="check">indicates the new value</param>
        /// <param name="categories">the categories to check</param>
        public void CheckCritical(bool? check, RecommendationCategory[] categories = null)
        {
            // A null check makes the new state depend on the current one: if any matching item is
            // already selected, all are selected; if none is, all stay unselected. For example,
            // three matching items with one selected and a null check end with all three selected.
            bool isChecked = check.HasValue ? (bool)check : false;
            if (check == null)
            {
                // An item matches when IncludeInRecommendations accepts it, it shows the
                // YellowBang icon and, when categories is given, its category is in that array.
                Items.Where(r => IncludeInRecommendations(r) && r.ImageId == CompareResultType.YellowBang && (categories == null || categories.Contains(r.CategoryInt))).ToList().ForEach(r => { if (r.IsSelected == true) { isChecked = true; } });
            }
            Items.Where(r => IncludeInRecommendations(r) && r.ImageId == CompareResultType.YellowBang && (categories == null || categories.Contains(r.CategoryInt))).ToList().ForEach(r => r.IsSelected = isChecked);
        }

        /// <summary>
        /// This method checks/unchecks all recommendations based on SSMs
        /// </summary>
        /// <param name="check">indicates the new value</param>
        /// <param name="categories">the categories to check</param>
        public void CheckSSM(bool? check, RecommendationCategory[] categories = null)
        {
            // Same rule for a null check as CheckCritical, but matching items are those whose
            // SSM-compliant marker is visible.
            bool isChecked = check.HasValue ? (bool)check : false;
            if (check == null)
            {
                Items.Where(r => IncludeInRecommendations(r) && r.SoftpaqSSMCompliantVisibility == Visibility.Visible && (categories == null || categories.Contains(r.CategoryInt))).ToList().ForEach(r => { if (r.IsSelected == true) { isChecked = true; } });
            }
            Items.Where(r => IncludeInRecommendations(r) && r.SoftpaqSSMCompliantVisibility == Visibility.Visible && (categories == null || categories.Contains(r.CategoryInt))).ToList().ForEach(r => r.IsSelected = isChecked);
        }

        /// <summary>
        /// This method removes recommendations that are not SSM
        /// </summary>
        public void UnselectNonSSM()
        {
            // Included items without a visible SSM marker are deselected; selected SSM items keep
            // their selection.
            Items.Where(r => IncludeInRecommendations(r) && r.SoftpaqSSMCompliantVisibility != Visibility.Visible).ToList().ForEach(r => r.IsSelected = false);
            // ItemsView is set to the default WPF view of Items, the view shared by bindings to
            // that collection.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
        }

        /// <summary>
        /// This method removes recommendations that are not eligible for DPB
        /// </summary>
        public void UnselectNonInf()
        {
            // Same as UnselectNonSSM, using the DPB-compliant marker instead.
            Items.Where(r => IncludeInRecommendations(r) && r.SoftpaqDPBCompliantVisibility != Visibility.Visible).ToList().ForEach(r => r.IsSelected = false);
            ItemsView = CollectionViewSource.GetDefaultView(Items);
        }

        #endregion

        //= Html reports ================================================================
        protected override void BuildHtmlResultsNewRow(Recommendation r, string component, string comments, string targetVersion, string referenceVersion, string softpaqLinks, bool ssmCompliant, bool dpbCompliant, string installationType, string installationNotes)
        {
            // The release type comes from the item's softpaq and is empty when no solution is
            // found.
            SolutionSoftpaq solution = Solutions.GetSolution(r);
            string releaseType = solution != null ? solution.Info.ReleaseType : string.Empty;

            // Eight cells, with the softpaq links spanning two columns: component, comments,
            // target version, reference version, links, release type, installation type and
            // installation notes.
            ResultsHtml.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td colspan=\"2\">{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>\n", component, comments, targetVersion, referenceVersion, softpaqLinks, releaseType, installationType, installationNotes);
        }

    }
}
