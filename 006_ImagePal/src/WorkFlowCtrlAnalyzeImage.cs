/*
 * Runs the analyze-image workflow and keeps its result tabs in step. The constructor takes its
 * view models from Locator, adds all nine to _resultTabsViewModels and subscribes to filter-change
 * messages. Analyze empties the grids, runs the base step, loads the target and reference configs,
 * checks that they can be compared, calls DoAnalysis and then selects the summary tab. A filter
 * change builds one display set from CmpFilter and hands it to the filtered tabs, but only once
 * every grid table exists. Config-lookup errors for Windows 10 targets are handled here before the
 * base handler sees them.
 */
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static ImageInfo.PopupMsg;

namespace ImagePal
{
    public class WorkFlowCtrlAnalyzeImage : WorkFlowCtrl
    {
        /// <summary>
        /// Release id that TargetReferenceKey copies onto a valid key. It is reset to null on every
        /// call, so a value can reach at most one key.
        /// </summary>
        private string _nextWin10Release = null;

        public WorkFlowCtrlAnalyzeImage(MainWindow mainWnd)
            : base(WorkFlow.Analyze, mainWnd)
        {

            WorkflowViewModel = Locator.WfAnalyzeImageViewModel;
            WorkflowViewModel.WorkflowControl = this;


            AdvisoriesViewModel = Locator.AnalyzeImageAdvisories;
            BiosSettingsViewModel = Locator.AnalyzeImageBiosSettings;
            DriversViewModel = Locator.AnalyzeImageDrivers;
            FirmwareViewModel = Locator.AnalyzeImageFirmware;
            QfeViewModel = Locator.AnalyzeImageQfes;
            RecommendationsViewModel = Locator.RecommendationsAnalyzeImage;
            SecurityViewModel = Locator.AnalyzeImageSecurity;
            SoftwareViewModel = Locator.AnalyzeImageSoftware;
            SummaryViewModel = Locator.SummaryAnalyzeImage;

            // Recommendations, security and summary are added here too, although the filter
            // methods below never touch them.
            _resultTabsViewModels.Add(AdvisoriesViewModel);
            _resultTabsViewModels.Add(BiosSettingsViewModel);
            _resultTabsViewModels.Add(DriversViewModel);
            _resultTabsViewModels.Add(FirmwareViewModel);
            _resultTabsViewModels.Add(QfeViewModel);
            _resultTabsViewModels.Add(RecommendationsViewModel);
            _resultTabsViewModels.Add(SecurityViewModel);
            _resultTabsViewModels.Add(SoftwareViewModel);
            _resultTabsViewModels.Add(SummaryViewModel);

            // Because the registration uses FilterChangeNotificationToken, only messages sent with
            // that token reach HandleCompareFilterChange; messages without it are ignored.
            Messenger.Default.Register<NotificationMessage>(this, ViewModel.TRBaseViewModel.FilterChangeNotificationToken, HandleCompareFilterChange);
        }

        /// <summary>
        /// The three tab arguments are not used; the call only assigns the compare filter to the
        /// filterable view models.
        /// </summary>
        public void SetTabs(TabSummary tabSummary, TabRecommendation tabRecommendations, TabAdvisory tabAdvisory)
        {
            SetCompareFilterDataContext();
        }

        public override void OnSelected(bool show = true)
        {
            // Both conditions must hold. Selecting the workflow before the analysis has completed
            // takes the else branch, which collapses the three tabs and calls the base method. The
            // first branch never calls base.OnSelected.
            if (show && AnalysisCompleted)
            {
                SetTabsVisibility(Visibility.Visible);

                // First all tabs are shown, then only the QFE tab is hidden when the reference
                // comes from IXVEVO. If the reference does not come from IXVEVO, null is passed
                // and nothing extra is hidden.
                SetTabsVisibility(Visibility.Collapsed,
                    ImageInfo.TRService.Default.ReferenceGeneralInfo.FromHP ? QfeViewModel : null);

                AdvisoriesViewModel.UiVisibility = Visibility.Visible;
                DriversViewModel.UiVisibility = Visibility.Visible;
                SoftwareViewModel.UiVisibility = Visibility.Visible;
            }
            else
            {
                AdvisoriesViewModel.UiVisibility = Visibility.Collapsed;
                DriversViewModel.UiVisibility = Visibility.Collapsed;
                SoftwareViewModel.UiVisibility = Visibility.Collapsed;

                base.OnSelected(show);
            }
        }

        protected override void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle)
        {
            // This branch is taken only when the reference comes from IXVEVO itself (no local
            // reference, no repository) and IXVEVO has no matching config for a Windows 10 target
            // that reports a release id. Any other error, or any other OS, falls through to the
            // base handler.
            if (!Properties.Settings.Default.UseLocalRef && !Properties.Settings.Default.UseRepository && errorCode == ImageInfo.BackgroundJob.ErrorEnum.SourceNotFound
                && TRKey.Current.OSVersion.StartsWith("10.0") && !String.IsNullOrEmpty(TRKey.Current.ReleaseId))
            {
                // Allow windows 10
                if (SupportedPlatforms.IsSupported(TRKey.Current, ImageInfo.WorkFlow.Analyze, true))
                {
                    // IsSupported is called with true. When it returns true, only an informational
                    // popup is shown and the method returns without reaching the base handler.
                    PopupMsg.Show(String.Format(Strings.OS_SUPPORT_COMING, TRKey.Current.ReleaseId),
                        errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Information, ExitCode.HPIANotSupported);
                    return;
                }
                else
                {
                    // For a target that is not supported, a Yes answer raises ClickEvent on
                    // menuSupportedPlatforms, as if the user had clicked that menu item; No just
                    // returns.
                    if (PopupMsg.Show(String.Format(Strings.ERR_CANT_FIND_IMAGE_HP_SHOW_PLATFORMS_FMT4, TRKey.Current.ReleaseId),
                        errMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCode.HPIANotSupported) == MessageBoxResult.Yes)
                    {
                        MainWnd.menuSupportedPlatforms.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    }
                    return;
                }
            }

            // Reached for any error that fails the combined condition above, for example when
            // UseLocalRef is set or the error code is not SourceNotFound.
            base.HandleGetConfigFromHPError(e, errorCode, errMsgTitle);


        }

        private void HandleCompareFilterChange(NotificationMessage obj)
        {
            // If any of the seven filtered tables has not been created yet, for example before the
            // first analysis, the change is dropped and the views stay as they are.
            if (DriversViewModel.DevicesInfo.DT == null || SoftwareViewModel.SoftwareInstalled.DT == null || SummaryViewModel.SystemInfo.DT == null ||
                QfeViewModel.Qfes.DT == null || FirmwareViewModel.Firmware.DT == null ||
                BiosSettingsViewModel.BiosSettings.DT == null || AdvisoriesViewModel.Advisories.DT == null)
            {
                return;
            }

            UpdateCompareFilterViews(obj.Sender);
        }

        /// <summary>
        /// Five view models receive CmpFilter here. Advisories gets no filter, yet
        /// UpdateCompareFilterViews still gives it the generated display.
        /// </summary>
        public override void SetCompareFilterDataContext()
        {
			DriversViewModel.Filter = CmpFilter;
			SoftwareViewModel.Filter = CmpFilter;
			QfeViewModel.Filter = CmpFilter;
			FirmwareViewModel.Filter = CmpFilter;
			BiosSettingsViewModel.Filter = CmpFilter;
        }

		public override void UpdateCompareFilterViews(object sender = null)
		{
			Logger.Default.WriteLine("Updating grid filters");
			Logger.Default.Indent(true);
			// Generate is called once per update, and the same display object is handed to all six
			// view models, so they all show one filter state.
			var display = CmpFilter.Generate(sender);

			DriversViewModel.SetDisplayData(display);
			SoftwareViewModel.SetDisplayData(display);
			QfeViewModel.SetDisplayData(display);
			FirmwareViewModel.SetDisplayData(display);
			BiosSettingsViewModel.SetDisplayData(display);
			AdvisoriesViewModel.SetDisplayData(display);
			Logger.Default.Indent(false);
			Logger.Default.WriteLine("Grid filters update completed");
		}

        /// <summary>
        /// With showData false, only the summary view model and the base class are told to clear;
        /// the other tabs keep what they show. Recommendations is always passed true on this path.
        /// </summary>
        public override void SetTabsDisplaydata(bool showData = true)
        {
            if (showData)
            {
                RecommendationsViewModel.SetDisplayData(true);
                DriversViewModel.SetDisplayData();
                SoftwareViewModel.SetDisplayData();
                QfeViewModel.SetDisplayData();
                SecurityViewModel.SetDisplayData();
                FirmwareViewModel.SetDisplayData();
                BiosSettingsViewModel.SetDisplayData();
                AdvisoriesViewModel.SetDisplayData();
            }
            SummaryViewModel.SetDisplayData(showData);
            base.SetTabsDisplaydata(showData);
        }

        internal override void TargetReferenceKey(TRKey targetRefKey)
        {
            // The override needs all three conditions: a stored release id, a non-null key and
            // IsValid; otherwise the key is left as it is.
            if (!String.IsNullOrEmpty(_nextWin10Release) && targetRefKey != null && targetRefKey.IsValid)
            {
                targetRefKey.ReleaseId = _nextWin10Release;
            }
            _nextWin10Release = null;
        }

        public override void Analyze()
        {
            // Runs before base.Analyze so that the old rows are dropped before the new analysis
            // loads data.
            ClearDisplayData();          // Allow grid to free memory

            base.Analyze();


            ViewModel.WfAnalyzeImageViewModel wfVm = (ViewModel.WfAnalyzeImageViewModel)WorkflowViewModel;
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_TARGET_CONFIG2, wfVm.TargetText);
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, wfVm.ReferenceText);

            StreamReader targetReportConfig;
            StreamReader refReportConfig;
            StreamReader refCva;
            TRConfiguration.Source refSource;
            TRConfiguration.Source targetSource;
            // When loading fails, the method returns without running any comparison. The reference
            // text is trimmed for loading, but DoAnalysis below receives the untrimmed text.
            if (!base.LoadTargetBaseConfigs(out targetReportConfig, out refReportConfig, out refCva, out refSource, out targetSource,
                    wfVm.ReferenceText.Trim()))
            {
                return;
            }

            // Check that we can compare configs
            string errmsg;
            // CanCompare fills errmsg from the ERR_CANCOMPARE_FMT2 format. That message is shown
            // in an error popup with ExitCode.Failed, and the analysis stops.
            if (!ImageInfo.TRService.Default.CanCompare(targetReportConfig, refReportConfig, Strings.ERR_CANCOMPARE_FMT2, out errmsg  ))
            {
                PopupMsg.Show(errmsg, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.Failed);
                return;
            }

            DoAnalysis(refSource, targetSource, targetReportConfig, refReportConfig, refCva, wfVm.ReferenceText, WorkFlow.Analyze);

            // The summary tab is selected only after DoAnalysis returns, and only on the path
            // where loading and the compare check both passed.
            SummaryViewModel.IsSelected = true;

        }

        private void ClearDisplayData()
        {
            // Force clear of og uiy state items
            RecommendationsViewModel?.Recommendations?.DT?.Rows?.Clear();
            // Each null-conditional chain skips quietly when a view model, its data object or its
            // table is still null, such as before the first analysis.
            RecommendationsViewModel?.Recommendations?.Items?.Clear();
            DriversViewModel?.DevicesInfo?.DT?.Rows?.Clear();
            SoftwareViewModel?.SoftwareInstalled?.DT?.Rows?.Clear();
            QfeViewModel?.Qfes?.DT?.Rows?.Clear();
            SecurityViewModel?.SecurityCenter?.DT?.Rows?.Clear();
            FirmwareViewModel?.Firmware?.DT?.Rows?.Clear();
            BiosSettingsViewModel?.BiosSettings?.DT?.Rows?.Clear();
            AdvisoriesViewModel?.Advisories?.DT?.Rows?.Clear();
            AdvisoriesViewModel?.SetDisplayData();   // Clear filterred list

            // Forces a collection right after the rows are cleared, so that the memory of the old
            // grids can be reclaimed before the new analysis loads.
            GC.Collect();
        }
    }
}
