/*
 * Drives the SoftPaq download workflow. It binds the workflow view model and tab view models from
 * Locator, then subscribes to download-completed and saved-product-list messages. Results arrive
 * as a batch of DownloadCompletedMsg messages, flagged first and last. OnDoAnalysis begins the
 * analysis on the first message and analyzes each request that has both XML documents. After each
 * one it stores a snapshot of the recommendations and of the advisory rows that request added. On
 * the last message it pushes all snapshots into the updates list, shows the results and ends the
 * analysis. A change to the saved product list clears the tabs on the UI thread.
 */
namespace ImagePal
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows;

	using HPIAResources;

	using ImageInfo;
	using ImagePal.Properties;
	using ImagePal.ViewModel;
	using Log = System.Diagnostics.Debug;

	using GalaSoft.MvvmLight.Messaging;

	public class WorkFlowCtrlDownloadSoftpaqs : WorkFlowCtrl
	{
		/// <summary>
		/// Display name of the ImageRef source. It is looked up on the first message of each batch
		/// and reused for the later messages. If no source has that id, it keeps its earlier value,
		/// which is null at first.
		/// </summary>
		string _baseSourceText = null;

		public WorkFlowCtrlDownloadSoftpaqs(MainWindow mainWnd) : base(WorkFlow.DriverPackDownload, mainWnd)
		{
			this.WorkflowViewModel = Locator.WfDownloadSoftpaqsViewModel;
			this.WorkflowViewModel.WorkflowControl = this;

			Messenger.Default.Register<WfDownloadSoftpaqsViewModel.DownloadCompletedMsg>(this, this.OnDoAnalysis);
			// Only notifications sent with the UserSavedProductListHasChanged token reach this
			// handler.
			Messenger.Default.Register<NotificationMessage>(this, Constants.UserSavedProductListHasChanged, this.OnUserSavedProductListHasChanged);

			// to make it easier to find specific viewmodels
			this.DriversViewModel = Locator.DownloadSoftPaqsDrivers;
			this.AdvisoriesViewModel = Locator.DownloadSoftPaqsAdvisories;
			this.SecurityViewModel = Locator.DownloadSoftPaqsSecurity;
			this.FirmwareViewModel = Locator.DownloadSoftPaqsFirmware;
			this.BiosSettingsViewModel = Locator.DownloadSoftPaqsBiosSettings;
			this.QfeViewModel = Locator.DownloadSoftPaqsQfes;
			this.SoftwareViewModel = Locator.DownloadSoftPaqsSoftware;
			this.RecommendationsViewModel = Locator.RecommendationsDownloadSoftpaqs;
			this.SummaryViewModel = Locator.SummaryDownloadSoftPaqs;

			_resultTabsViewModels.Add(AdvisoriesViewModel);
			_resultTabsViewModels.Add(RecommendationsViewModel);
			_resultTabsViewModels.Add(SummaryViewModel);
		}
		public override void OnSelected(bool show = true)
		{
			// Results are shown only when the saved list has a selection, the workflow is being
			// shown and an analysis has completed. All tabs are collapsed first, so that only
			// Recommendations and Advisories end up visible.
			if (((WfDownloadSoftpaqsViewModel)this.WorkflowViewModel).UserSavedProductListHasSelectedItems && show && AnalysisCompleted)
			{
				SetTabsVisibility(Visibility.Collapsed);
				SetTabsVisibility(Visibility.Visible, RecommendationsViewModel, AdvisoriesViewModel);
				AdvisoriesViewModel.UiVisibility = Visibility.Visible;
			}
			else
			{
				// Otherwise the advisories panel is hidden too. A shown workflow offers only the
				// Summary tab, selected unless the supported-platforms tab is; a hidden workflow
				// defers to the base class.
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

		protected override void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle)
		{
			// This workflow reports errors with DownloadCompletedMsg (see OnDoAnalysis)
		}

		public override void SetTabsDisplaydata(bool showData = true)
		{
			// Recommendations and Summary get opposite flags, so showing data hides the summary
			// content and hiding data shows it.
			this.RecommendationsViewModel.SetDisplayData(showData);
			SummaryViewModel.SetDisplayData(!showData);
			if (showData)
			{
				this.RecommendationsViewModel.Recommendations.CheckRecommendedItems(true);
			}
			base.SetTabsDisplaydata(showData);
		}

		protected override void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference)
		{
			if ((dvReference != null) 
				&& !(TR is TRSystemInfo)
				)
			{
				// false.ToString() gives "False", a filter that no row satisfies. Every table
				// except system info therefore shows no reference rows here.
				dvReference.RowFilter = false.ToString();
			}
		}

		internal override void TargetReferenceKey(TRKey targetRefKey)
		{
		}

		/// <summary>
		/// Do analysis and update related tabs with new data
		/// </summary>
		private void OnDoAnalysis(WfDownloadSoftpaqsViewModel.DownloadCompletedMsg dlMsg)
		{
			// A request without both XML documents is not analyzed; the connection popup is shown
			// at most once, on the first message. The first and last messages still begin and end
			// the analysis.
			bool hasDocuments = (dlMsg.Request.XmlReference != null) && (dlMsg.Request.XmlTarget != null);
			if (!hasDocuments)
			{
				// The popup needs all of these: no connection through the configured proxy, no
				// repository in use, and not both the local reference and local KB settings on.
				if (!WebDownloadJob.HasInternetConnection(
					Settings.Default.ProxyURL, Settings.Default.ProxyPort, Settings.Default.ProxyUser, Settings.Default.ProxyPassword, Settings.Default.ProxyDomain))
				{
					if (!Settings.Default.UseRepository)
					{
						if (!Settings.Default.UseLocalRef || !Settings.Default.UseLocalKB)
						{
							// One cannot have a complete working environment with Local Config and Local SoftPaqs but no Internet connection, because the Local Config
							// access is weak and does not support patch/softpaq lookups
							if (dlMsg.IsFirst)
							{
								PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.InternetConnectionDown_Error);
							}
						}
					}
				}
				if (!dlMsg.IsFirst && !dlMsg.IsLast)
				{
					return;
				}
			}

			if (dlMsg.IsFirst)
			{
				foreach (TRConfiguration.Info info in TRConfiguration.Sources)
				{
					if (info.Id == TRConfiguration.Source.ImageRef)
					{
						_baseSourceText = info.Name;
						break;
					}
				}
				Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, _baseSourceText);
				AnalysisBegin();
			}

			// base.Analyze runs for every message that gets this far, including a first or last
			// message without documents.
			base.Analyze();

			WfDownloadSoftpaqsViewModel wf = (WfDownloadSoftpaqsViewModel)this.WorkflowViewModel;
			if (dlMsg.IsFirst)
			{
				// A new list on the first message drops the snapshots of the previous batch.
				wf.RecommendationsList = new List<ExtendedRecommendations>();
			}
			// Advisories merge into the existing table once an earlier request of this batch has
			// been analyzed; the first analyzed one starts it afresh.
			AdvisoriesViewModel.Advisories.MergeDT = wf.RecommendationsList.Count > 0;

			SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
			SummaryViewModel.IsSelected = false;

			if (hasDocuments)
			{
				// DoAnalysis refills the shared tab view models, so the snapshot below must be
				// taken before the next request is analyzed.
				DoAnalysis(TRConfiguration.Source.ServerDisk, TRConfiguration.Source.ImageRef, dlMsg.Request.XmlTarget, dlMsg.Request.XmlReference, dlMsg.Request.XmlReferenceCDS, _baseSourceText, WorkFlow.DriverPackDownload);

				// Peek inside RecommendationsViewModel, since analysis will not have run if user has not
				// selected anything in the product list
				ExtendedRecommendations eRecommend = GetExtendedRecommendationsFromExistingTabs(dlMsg.Request);
				wf.RecommendationsList.Add(eRecommend);
			}

			if (dlMsg.IsLast)
			{
				// Snapshots reach the updates list only after the whole batch has arrived, in
				// arrival order.
				foreach (ExtendedRecommendations item in wf.RecommendationsList)
				{
					wf.AddRecommendationsToUpdatesList(item);
				}
				((RecommendationsDownloadSoftpaqsViewModel)RecommendationsViewModel).SetDisplayDataOnSelectedOrReset();
				AdvisoriesViewModel.SetDisplayData();
				// Any earlier subscription is removed first, so the handler is attached only once.
				Solutions.Downloaded -= wf.Solutions_Downloaded;
				Solutions.Downloaded += wf.Solutions_Downloaded;

				SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
				SummaryViewModel.IsSelected = false;
				RecommendationsViewModel.IsSelected = true;
				OnCollapsed();
				AnalysisEnd();
			}
		}

		public override string DefaultReportName()
		{
			return Strings.DOWNLOAD_SOFTPAQS + System.DateTime.Now.ToString(".yyyyMMdd.hhmmss");
		}

		private ExtendedRecommendations GetExtendedRecommendationsFromExistingTabs(ReferenceFileRequest item)
		{
			ExtendedRecommendations eRecommend = new ExtendedRecommendations();

			eRecommend.Recommendations = this.RecommendationsViewModel.Recommendations.Clone();
			eRecommend.ProductName = item.ProductName;
			eRecommend.SystemID = item.SystemId;
			// Each OS name is wrapped as " [name] ". Names X and Y give " [X]  [Y] ", and an empty
			// list gives an empty string.
			System.Text.StringBuilder num = new System.Text.StringBuilder();
			foreach (OSInfo osInfo in item.SupportedOSList)
			{
				num.AppendFormat(" [{0}] ", osInfo.Name);
			}
			eRecommend.OSName = num.ToString();
			eRecommend.TRKey = item.ReferenceKey;
			eRecommend.TRAdvisory = new TRAdvisory();
			TRAdvisory tradvisories = Locator.DownloadSoftPaqsAdvisories.Advisories;
			if (tradvisories?.DT != null)
			{
				// After the first message the table is merged, so the earlier requests' rows come
				// first and are skipped.
				int earlierRequestsRows = ((WfDownloadSoftpaqsViewModel)this.WorkflowViewModel).RecommendationsList.Sum(r => r.TRAdvisory.DT?.Rows.Count ?? 0);
				// Clone copies only the columns, and the loop imports just this request's rows.
				// Example: earlier snapshots holding 3 and 5 rows and a merged table of 10 rows
				// skip 8 rows and copy the last 2.
				eRecommend.TRAdvisory.DT = tradvisories.DT.Clone();
				foreach (DataRow row in tradvisories.DT.Rows.Cast<DataRow>().Skip(earlierRequestsRows))
				{
					eRecommend.TRAdvisory.DT.ImportRow(row);
				}
			}

			return eRecommend;
		}

		protected override StreamReader GetConfigFromHP(StreamReader otherXML, out TRKey imageRefKey, out StreamReader cdsRef)
		{
			// The image reference key is read from the given XML first; the overload then fetches
			// the configuration for that key and hands back its CDS reader.
			TRKey.Get(otherXML, out imageRefKey, WorkFlow.DriverPackDownload);
			return GetConfigFromHP(imageRefKey, out cdsRef);
		}

		private void ResetTabs()
		{
			if (RecommendationsViewModel != null)
			{
				((RecommendationsDownloadSoftpaqsViewModel)RecommendationsViewModel).SetDisplayData(false);
			}
			SetTabsVisibility(Visibility.Collapsed);
			if (AdvisoriesViewModel != null)
			{
				// Dropping the table before SetDisplayData leaves the Advisories tab empty until
				// the next analysis.
				AdvisoriesViewModel.Advisories.DT = null;
				AdvisoriesViewModel.SetDisplayData();
			}
		}

		private void OnUserSavedProductListHasChanged(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
		{
			// CurrentDispatcher is the calling thread's dispatcher. A message sent from another
			// thread is therefore posted asynchronously to the UI thread instead of resetting the
			// tabs there.
			if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
			{
				System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { ResetTabs(); }));
			}
			else
			{
				ResetTabs();
			}
		}
	}
}
