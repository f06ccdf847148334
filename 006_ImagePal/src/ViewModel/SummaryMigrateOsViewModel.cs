/*
 * Builds and presents the OS migration summary. AddSteps gets a collection view of migration steps
 * from an OsMigrationService, disposing any earlier steps first. RemoveSteps then hides steps
 * whose package setup fails and re-sorts the rest. The same Steps view drives download collection,
 * hands downloaded content back to the steps that listed it, and feeds the HTML reports.
 * SetDisplayData switches the visibility properties the view binds to.
 */
using HPIAResources;
using ImageInfo;
using ImageInfo.Interfaces;
using static ImageInfo.TROSMigration;
using ImageInfo.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ImagePal.ViewModel
{
    public class SummaryMigrateOsViewModel : SummaryBaseViewModel
    {
        private string _overallInstructions;
        private Visibility _overallInstructionsVisibility;
        private Visibility _gridSummaryVisibility;
        /// <summary>
        /// View over the migration steps; RemoveSteps hides entries through its Filter instead of
        /// deleting them from the underlying collection.
        /// </summary>
        private ICollectionView _steps;

        public SummaryMigrateOsViewModel()
        {
            // The setter is private, so these notes are fixed once at construction.
            OverallInstructions = Strings.STEP_DEPLOYMENT_NOTES;
        }

        public string OverallInstructions
        {
            get { return _overallInstructions; }
            private set { Set(() => OverallInstructions, ref _overallInstructions, value); }
        }

        public Visibility OverallInstructionsVisibility
        {
            get { return _overallInstructionsVisibility; }
            set { Set(() => OverallInstructionsVisibility, ref _overallInstructionsVisibility, value); }
        }

        public Visibility GridSummaryVisibility
        {
            get { return _gridSummaryVisibility; }
            set { Set(() => GridSummaryVisibility, ref _gridSummaryVisibility, value); }
        }

        public ICollectionView Steps
        {
            get { return _steps; }
            private set { Set(() => Steps, ref _steps, value); }
        }

        /// <summary>
        /// Existing steps are disposed before Steps is replaced, because the service returns a new
        /// collection and the old step objects would otherwise be dropped without disposal.
        /// </summary>
        public void AddSteps(DeploymentToolInfo deploymentTool, TargetInformation targetInfo, string currentCfgOs, string currentCfgPartition, string currentTpmVersion, OSPartitionInfo targetOsPartition, WinReleaseInfo targetWinRelease, WinPEOSInfo targetWinPeOs, TPMVersionInfo targetTpmVersion)
        {
            if (Steps != null)
            {
                foreach (OsMigrationStepViewModel step in Steps)
                {
                    step.Dispose();
                }
            }

            IOsMigrationService osMigrationService = new OsMigrationService(targetInfo, currentCfgOs, currentCfgPartition, currentTpmVersion, targetOsPartition, targetWinRelease, targetWinPeOs, targetTpmVersion, deploymentTool);
            Steps = osMigrationService.GetSteps();
        }

        /// <summary>
        /// Nothing happens unless showData is true and steps exist. Every step gets SetupPackage
        /// with the recommendations, and those returning false are filtered out. For example, with
        /// steps A, B and C where only B fails, the view shows A and C. The filter and re-sort
        /// happen only when at least one step failed.
        /// </summary>
        public void RemoveSteps(bool showData, RecommendationsOSMigration recommendations)
        {
            if (showData && Steps != null)
            {
                List<OsMigrationStepViewModel> stepsToRemove = new List<OsMigrationStepViewModel>();
                foreach (OsMigrationStepViewModel step in Steps)
                {
                    if (!step.SetupPackage(recommendations))
                    {
                        stepsToRemove.Add(step);
                    }
                }

                if (stepsToRemove.Count > 0)
                {
                    Steps.Filter = s => !stepsToRemove.Contains<object>(s);
                    OsMigrationService.Instance.SortSteps(Steps, true);
                }
            }
        }

        /// <summary>
        /// AddSteps must have run first, since Steps is enumerated without a null check. URLs from
        /// all visible steps are merged without duplicates in first-seen order: steps listing
        /// [u1,u2] and [u2,u3] yield [u1,u2,u3].
        /// </summary>
        public void GetAdditionalDownloads(out List<string> toDownload)
        {
            toDownload = new List<string>();
            foreach (OsMigrationStepViewModel step in Steps)
            {
                foreach (string download in step.UrlDownloads)
                {
                    if (!toDownload.Contains(download))
                    {
                        toDownload.Add(download);
                    }
                }
            }
        }

        /// <summary>
        /// One download can reach several steps, since every step listing that URL is called; a
        /// result with null Content is passed to none.
        /// </summary>
        public void OnAdditionalDownloadCompleted(KeyValuePair<string, DownloadJobHttp.Info> downloaded)
        {
            foreach (OsMigrationStepViewModel step in Steps)
            {
                foreach (string download in step.UrlDownloads)
                {
                    if (downloaded.Key == download && null != downloaded.Value.Content)
                    {
                        step.OnUrlDownloadCompleted(download, downloaded.Value.Content);
                    }
                }
            }
        }

        public void CreateDownloadReport(SolutionsHTMLReport sw, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> solutions)
        {
            if (Steps != null)
            {
                foreach (OsMigrationStepViewModel step in Steps)
                {
                    step.CreateReport(sw, solutions);
                }
            }
        }

        /// <summary>
        /// Writes the document start and a system-information card, then reuses the single-argument
        /// overload for the summary card.
        /// </summary>
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            s.BeginHTML(Strings.MIGRATION_DETAILS, true);

            s.StartCard(Strings.SYSTEM_INFORMATION);
            OsMigrationService.Instance.AddSummaryToHTML(s);
            s.EndCard();

            SaveResults(s);
        }

        public void SaveResults(ResultsHTML html)
        {
            // Overall instructions go into the card only when they are visible and non-empty;
            // otherwise an empty string is passed.
            html.StartCard(Strings.TAB_SUMMARY, OverallInstructionsVisibility == Visibility.Visible && !string.IsNullOrEmpty(OverallInstructions) ? OverallInstructions : string.Empty);

            if (Steps != null)
            {
                // The counter is passed by ref, so TableRowStart sees the value left by the
                // previous row.
                int row = 0;
                html.StartTable(new[] { Strings.TASKS, Strings.PACKAGES, Strings.NOTES });
                foreach (OsMigrationStepViewModel step in Steps)
                {
                    html.TableRowStart(ref row);
                    // Number and Title are joined with a space, for example 3 and "Update BIOS"
                    // give "3 Update BIOS".
                    html.TableCell(string.Format("{0} {1}", step.Number, step.Title));
                    html.TableCell(step.Package);
                    html.TableCell(step.Notes, false);
                    html.TableRowEnd();
                }
                html.EndTable();
            }

            html.EndCard();
        }

        /// <summary>
        /// Passing false collapses only the grid and leaves OverallInstructionsVisibility as it
        /// was; content and UI stay visible and the tab is still selected.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Summary Tab information");
                OverallInstructionsVisibility = Visibility.Visible;
            }

            GridSummaryVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = Visibility.Visible;
            UiVisibility = Visibility.Visible;
            IsSelected = true;
        }
    }
}
