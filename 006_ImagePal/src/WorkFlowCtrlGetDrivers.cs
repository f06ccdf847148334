/*
 * Drives the OS-compatible driver workflow. It binds the workflow and tab view models from Locator
 * and subscribes to analysis requests and general notifications. A DriverPackDoAnalysisMessage
 * hands over a list of reference requests. Analyze then runs the shared analysis for each request
 * that has both XML documents, and after each one copies the tab tables into an
 * ExtendedRecommendations snapshot added to the recommendations and updates lists. A
 * ClearCreateDriverPackAdvisories notification hides the results and clears the advisories until
 * the analysis is run again.
 */
namespace ImagePal
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Windows;

	using HPIAResources;

	using ImageInfo;
	using ImagePal.Common;
	using ImagePal.ViewModel;
	using GalaSoft.MvvmLight.Messaging;

	public class WorkFlowCtrlGetDrivers : WorkFlowCtrl
	{
		/// <summary>
		/// Requests from the latest DriverPackDoAnalysisMessage. Analyze iterates them, so
		/// OnDoAnalysis must set this field first; it starts as null.
		/// </summary>
		List<ReferenceFileRequest> selectedReferenceFiles = null;
		private MainWindow mainWindow;

		public WorkFlowCtrlGetDrivers(MainWindow mainWnd)
			: base(WorkFlow.GetOsCompatibleDrivers, mainWnd)
		{
			this.WorkflowViewModel = Locator.WfGetDriversViewModel;
			this.WorkflowViewModel.WorkflowControl = this;

			mainWindow = mainWnd;
			Messenger.Default.Register<DriverPackDoAnalysisMessage>(this, this.OnDoAnalysis);
			// Registered without a token, so this handler receives every NotificationMessage and
			// filters on its text.
			Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, this.OnReceivedNotification);

			// to make it easier to find specific viewmodels
			this.DriversViewModel = Locator.GetDriversDrivers;
			this.AdvisoriesViewModel = Locator.GetDriversAdvisories;
			this.SecurityViewModel = Locator.GetDriversSecurity;
			this.FirmwareViewModel = Locator.GetDriversFirmware;
			this.BiosSettingsViewModel = Locator.GetDriversBiosSettings;
			this.QfeViewModel = Locator.GetDriversQfes;
			this.SoftwareViewModel = Locator.GetDriversSoftware;
			this.RecommendationsViewModel = Locator.RecommendationsGetDrivers;
			this.SummaryViewModel = Locator.SummaryGetDrivers;

			_resultTabsViewModels.Add(AdvisoriesViewModel);
			_resultTabsViewModels.Add(RecommendationsViewModel);
			_resultTabsViewModels.Add(SummaryViewModel);
		}

		private void OnReceivedNotification(NotificationMessage obj)
		{
			var notificationArg = obj.Notification;
			if (notificationArg == "ClearCreateDriverPackAdvisories")
			{
				// Make the tabs invisible in the GetDriver workflow until the user reruns the analysis.
				SetTabsVisibility(Visibility.Collapsed);
				// Summary comes back only if a tab had been selected before and this workflow is
				// the one on screen.
				if((LastSelectedTab != null) && (mainWindow.CurrentWorkFlow == this))
				{
					SetTabsVisibility(Visibility.Visible, SummaryViewModel);
					SummaryViewModel.IsSelected = true;
				}
				if((AdvisoriesViewModel != null) && (AdvisoriesViewModel.Advisories != null))
				{
					AdvisoriesViewModel.Advisories.Reset();
					AdvisoriesViewModel.SetDisplayData();
				}
			}
		}

		public void Loaded(MainWindow mainWnd)
		{
		}

		public override void OnSelected(bool show = true)
		{
			WfGetDriversViewModel wf = (WfGetDriversViewModel)this.WorkflowViewModel;

			// Results show whenever the workflow is shown after a completed analysis. Otherwise
			// only Summary is offered, or the base class handles the hidden case.
			if (show && WorkflowViewModel.IsAnalysisCompleted)
			{
				SetTabsVisibility(Visibility.Collapsed);

				SetTabsVisibility(Visibility.Visible, RecommendationsViewModel, AdvisoriesViewModel);
			}
			else
			{
				SetTabsVisibility(Visibility.Collapsed);
				AdvisoriesViewModel.UiVisibility = Visibility.Collapsed;
				if (show)
				{
					SetTabsVisibility(show ? Visibility.Visible : Visibility.Collapsed, SummaryViewModel);
					SummaryViewModel.IsSelected = !WfBaseViewModel.IsSupportedPlatformsTabSelected;
				}
				else
				{
					base.OnSelected(false);
				}
			}
		}

		private void ConditionalReset(bool condition)
		{
			WfGetDriversViewModel wf = (WfGetDriversViewModel)this.WorkflowViewModel;
			// Does nothing when condition is false. Otherwise it reinitializes the workflow view
			// model and clears the advisories, if any exist.
			if (condition)
			{
				wf.Initialize();
				if (AdvisoriesViewModel.Advisories != null)
				{
					AdvisoriesViewModel.Advisories.Reset();
					AdvisoriesViewModel.SetDisplayData();
				}
			}
		}
		private void OnDoAnalysis(DriverPackDoAnalysisMessage msg)
		{
			// The requests are stored before Analyze because Analyze reads them from this field.
			// The run is bracketed by AnalysisBegin and AnalysisEnd.
			this.selectedReferenceFiles = msg.Requests;

			AnalysisBegin();

			Analyze();

			AnalysisEnd();
		}
		public override void Analyze()
		{
			// Stays empty, and is logged empty, if no source has the ImageRef id.
			string baseSourceText = string.Empty;
			SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
			SummaryViewModel.IsSelected = false;
			TRConfiguration.Source refDownloadId = TRConfiguration.Source.ImageRef;
			foreach (TRConfiguration.Info info in TRConfiguration.Sources)
			{
				if(info.Id == TRConfiguration.Source.ImageRef)
				{
					baseSourceText = info.Name;
					break;
				}
			}

			base.Analyze();

			Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, baseSourceText);

			WfGetDriversViewModel wf = (WfGetDriversViewModel)this.WorkflowViewModel;
			// Each run starts a fresh list. Requests missing either XML document are skipped and
			// produce no snapshot.
			wf.RecommendationsList = new List<ExtendedRecommendations>();
			using (new WaitCursor())
			{
				foreach (ReferenceFileRequest request in this.selectedReferenceFiles)
				{
					if ((request.XmlTarget != null) && (request.XmlReference != null))
					{
						// DoAnalysis refills the shared tab view models, so the snapshot must be
						// taken before the next request is analyzed.
						DoAnalysis(TRConfiguration.Source.ServerDisk, refDownloadId, request.XmlTarget, request.XmlReference, request.XmlReferenceCDS, baseSourceText, WorkFlow.DriverPackDownload);

						ExtendedRecommendations eRecommend = GetExtendedRecommendationsFromExistingTabs(request);
						wf.RecommendationsList.Add(eRecommend);
						wf.AddRecommendationsToUpdatesList(eRecommend);
					}
				}
				// Any earlier subscription is removed first, so the handler is attached only once.
				Solutions.Downloaded -= wf.Solutions_Downloaded;
				Solutions.Downloaded += wf.Solutions_Downloaded;
			}
			this.RecommendationsViewModel.IsSelected = true;
		}

		public override string DefaultReportName()
		{
			return Strings.CREATE_DRIVER_PACK + System.DateTime.Now.ToString(".yyyyMMdd.hhmmss");
		}

		private ExtendedRecommendations GetExtendedRecommendationsFromExistingTabs(ReferenceFileRequest item)
		{
			ExtendedRecommendations eRecommend = new ExtendedRecommendations();

			eRecommend.Recommendations = this.RecommendationsViewModel.Recommendations.Clone();
			eRecommend.ProductName = item.ProductName;
			eRecommend.SystemID = item.SystemId;
			// OS names X and Y give " [X]  [Y] ".
			System.Text.StringBuilder num = new System.Text.StringBuilder();
			foreach (OSInfo osInfo in item.SupportedOSList)
			{
				num.AppendFormat(" [{0}] ", osInfo.Name);
			}
			eRecommend.OSName = num.ToString();
			eRecommend.TRKey = item.ReferenceKey;
			// Each table is copied with Clone, which copies the columns only, followed by
			// ImportRow for each row. The snapshot therefore keeps this request's data after later
			// analyses change the tabs. A missing source table leaves the new object unfilled.
			eRecommend.TRAdvisory = new TRAdvisory();
			TRAdvisory tradvisories = Locator.GetDriversAdvisories.Advisories;
			if (tradvisories?.DT != null)
			{
				eRecommend.TRAdvisory.DT = tradvisories.DT.Clone();
				foreach (DataRow row in tradvisories.DT.Rows)
				{
					eRecommend.TRAdvisory.DT.ImportRow(row);
				}
			}

			// Besides recommendations and advisories, the snapshot also carries system info,
			// installed software, QFEs, BIOS settings, devices and firmware.
			eRecommend.TRSystemInfo = new TRSystemInfo();
			TRSystemInfo trSys = Locator.SummaryGetDrivers.SystemInfo;
			if (trSys != null && trSys.DT != null)
			{
				eRecommend.TRSystemInfo.DT = trSys.DT.Clone();
				foreach (DataRow row in trSys.DT.Rows)
				{
					eRecommend.TRSystemInfo.DT.ImportRow(row);
				}
			}

			eRecommend.TRSoftwareInstalled = new TRSoftwareInstalled();
			TRSoftwareInstalled trSoft = SoftwareViewModel.SoftwareInstalled;
			if (trSoft != null && trSoft.DT != null)
			{
				eRecommend.TRSoftwareInstalled.DT = trSoft.DT.Clone();
				foreach (DataRow row in trSoft.DT.Rows)
				{
					eRecommend.TRSoftwareInstalled.DT.ImportRow(row);
				}
			}

			eRecommend.TRQFEs = new TRQFEs();
			TRQFEs trQFEs = QfeViewModel.Qfes;
			if (trQFEs != null && trQFEs.DT != null)
			{
				eRecommend.TRQFEs.DT = trQFEs.DT.Clone();
				foreach (DataRow row in trQFEs.DT.Rows)
				{
					eRecommend.TRQFEs.DT.ImportRow(row);
				}
			}

			eRecommend.TRBIOSSettings = new TRBIOSSettings();
			TRBIOSSettings trBios = BiosSettingsViewModel.BiosSettings;
			if (trBios != null && trBios.DT != null)
			{
				eRecommend.TRBIOSSettings.DT = trBios.DT.Clone();
				foreach (DataRow row in trBios.DT.Rows)
				{
					eRecommend.TRBIOSSettings.DT.ImportRow(row);
				}
			}

			eRecommend.TRDevices = new TRDevices();
			TRDevices trDev = DriversViewModel.DevicesInfo;
			if (trDev != null && trDev.DT != null)
			{
				eRecommend.TRDevices.DT = trDev.DT.Clone();
				foreach(DataRow row in trDev.DT.Rows)
				{
					eRecommend.TRDevices.DT.ImportRow(row);
				}
			}

			eRecommend.TRFirmware = new TRFirmware();
			TRFirmware trFW = FirmwareViewModel.Firmware;
			if (trFW != null && trFW.DT != null)
			{
				eRecommend.TRFirmware.DT = trFW.DT.Clone();
				foreach(DataRow row in trFW.DT.Rows)
				{
					eRecommend.TRFirmware.DT.ImportRow(row);
				}
			}

			return eRecommend;
		}

		public override void SetTabsDisplaydata(bool showData = true)
		{
			// Recommendations is selected and Summary hidden whatever showData is. Recommended
			// items are checked, and advisories refreshed, only when data is shown.
			this.RecommendationsViewModel.SetDisplayData(showData);
			SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
			SummaryViewModel.IsSelected = false;
			RecommendationsViewModel.IsSelected = true;
			if (showData)
			{
				this.RecommendationsViewModel.Recommendations.CheckRecommendedItems(true);
				this.AdvisoriesViewModel.SetDisplayData();
			}
			base.SetTabsDisplaydata(showData);
		}

		protected override void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference)
		{
			// MergeDT is false only for the first reference (index 0) and true for each later one;
			// index 2, for example, gives true.
			TR.MergeDT = (base.MultiRefsCurrentIdx == 0) ? false : true;
		}
	}
}
