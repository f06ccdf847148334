using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace ImageInfo
{
	/// <summary>
	/// Base class for a single step of an OS migration.
	/// </summary>
	public class OSMigrationStep : IDisposable
	{
		#region Private Members

		/// <summary>
		/// True once the object has been disposed.
		/// </summary>
		private bool _Disposed = false;

		/// <summary>
		/// True if the package is a link to a recommendation.
		/// </summary>
		private bool _IsPackageLink = false;

		#endregion Private Members

		#region Protected Members

		/// <summary>
		/// Number given to the next step that is created.
		/// </summary>
		protected static int NextStepNumber = 0;

		/// <summary>
		/// URLs requested for download and the items downloaded from them.
		/// </summary>
		protected Dictionary<string, DownloadItem> HttpUrlDownloads = null;

		/// <summary>
		/// Name of the property used to sort the steps.
		/// </summary>
		protected static string PROP_NAME_NUMBER = "Number";

		#endregion Protected Members

		#region Public Properties

		/// <summary>
		/// Number of the step.
		/// </summary>
		public int Number { get; protected set; }

		/// <summary>
		/// Title of the step.
		/// </summary>
		public string Title { get; protected set; }

		/// <summary>
		/// Package associated with the step.
		/// </summary>
		public string Package { get; protected set; }

		/// <summary>
		/// Tooltip of the package.
		/// </summary>
		public string PackageTooltip { get; protected set; }

		/// <summary>
		/// Notes on the step.
		/// </summary>
		public string Notes { get; protected set; }

		/// <summary>
		/// Visibility of the package as plain text.
		/// </summary>
		public Visibility PackageVisibility { get; private set; }

		/// <summary>
		/// Visibility of the package as a link.
		/// </summary>
		public Visibility PackageLinkVisibility { get; private set; }

		/// <summary>
		/// True if the package is a link to a recommendation, false otherwise.
		/// </summary>
		public bool IsPackageLink
		{
			get
			{
				return _IsPackageLink;
			}
			protected set
			{
				_IsPackageLink = value;
				// The two visibilities are always opposite, so the UI shows either the plain text
				// or the link, never both.
				if (_IsPackageLink == true)
				{
					PackageVisibility = Visibility.Collapsed;
					PackageLinkVisibility = Visibility.Visible;
				}
				else
				{
					PackageVisibility = Visibility.Visible;
					PackageLinkVisibility = Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// URLs that were requested for download.
		/// </summary>
		public string[] UrlDownloads
		{
			get
			{
				// The keys are copied into an array so callers get a snapshot and can't change the
				// dictionary.
				string[] urls = new string[HttpUrlDownloads.Keys.Count];
				HttpUrlDownloads.Keys.CopyTo(urls, 0);
				return urls;
			}
		}

		#endregion Public Properties

		#region Protected Properties

		/// <summary>
		/// Information about the system being migrated.
		/// </summary>
		protected static TargetInformation FromTargetInfo { get; private set; }

		/// <summary>
		/// Desired OS and partition.
		/// </summary>
		protected static TROSMigration.OSPartitionInfo ToOSPartitionInfo { get; private set; }

		/// <summary>
		/// Desired OS release.
		/// </summary>
		protected static TROSMigration.WinReleaseInfo ToOSReleaseInfo { get; private set; }

		/// <summary>
		/// Desired WinPE OS.
		/// </summary>
		protected static TROSMigration.WinPEOSInfo ToWinPEOSInfo { get; private set; }

		/// <summary>
		/// Desired TPM version.
		/// </summary>
		protected static TROSMigration.TPMVersionInfo ToTpmVersionInfo { get; private set; }

		/// <summary>
		/// Deployment tool in use.
		/// </summary>
		protected static TROSMigration.DeploymentToolInfo DeploymentTool { get; private set; }

		/// <summary>
		/// Current OS for display.
		/// </summary>
		protected static string CurrentCfgOSDisplay { get; private set; }

		/// <summary>
		/// Current partition type for display.
		/// </summary>
		protected static string CurrentCfgPartitionDisplay { get; private set; }

		/// <summary>
		/// Current TPM version for display.
		/// </summary>
		protected static string CurrentCfgTPMVerDisplay { get; private set; }

		#endregion Protected Properties

		#region Public Methods

		/// <summary>
		/// Initializes a new OSMigrationStep object.
		/// </summary>
		public OSMigrationStep()
		{
			// No downloads requested yet.
			HttpUrlDownloads = new Dictionary<string, DownloadItem>();

			// Give the step the next number.
			Number = ++NextStepNumber;

			// Package is plain text by default.
			IsPackageLink = false;
		}

		/// <summary>
		/// Releases the downloaded items.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Remembers an item downloaded for a requested URL.
		/// </summary>
		/// <param name="url">URL that was downloaded.</param>
		/// <param name="item">Item that was downloaded.</param>
		public virtual void OnUrlDownloadCompleted(string url, DownloadItem item)
		{
			if (HttpUrlDownloads.ContainsKey(url) == true)
			{
				// Only URLs already requested through RequestDownload are stored; downloads of
				// other URLs are ignored. A clone is kept, and Dispose releases it.
				HttpUrlDownloads[url] = item.Clone();
			}
		}

		/// <summary>
		/// Setup migration step to be displayed on the UI.
		/// </summary>
		/// <returns>True if successful, false otherwise.</returns>
		public virtual bool SetupPackage(RecommendationsOSMigration recommendations)
		{
			return true;
		}

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public virtual void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
		}

		/// <summary>
		/// Called when the user clicks the package link.
		/// </summary>
		/// <param name="recommendations">Recommendations list.</param>
		/// <returns>Recommendation that the caller should show to get to the link.</returns>
		public virtual Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
		{
			// The base step has no link target.
			selectFirstItemInCategory = false;
			return null;
		}

		/// <summary>
		/// Creates all the migration steps for the given configuration.
		/// </summary>
		/// <returns>Sorted view of the steps.</returns>
		public static ICollectionView GetSteps(TargetInformation fromTargetInfo, string currentCfgOSDisplay, string currentCfgPartitionDisplay, string currentcfgTPMVerDisplay, TROSMigration.OSPartitionInfo toOSPartitionInfo, TROSMigration.WinReleaseInfo toOSReleaseInfo, TROSMigration.WinPEOSInfo toWinPEOSInfo, TROSMigration.TPMVersionInfo toTpmVersionInfo, TROSMigration.DeploymentToolInfo deploymentTool)
		{
			// Restart the numbering.
			NextStepNumber = 0;

			// Remember the configuration for all the steps.
			FromTargetInfo = fromTargetInfo;
			ToOSPartitionInfo = toOSPartitionInfo;
			ToOSReleaseInfo = toOSReleaseInfo;
			ToWinPEOSInfo = toWinPEOSInfo;
			ToTpmVersionInfo = toTpmVersionInfo;
			DeploymentTool = deploymentTool;
			CurrentCfgOSDisplay = currentCfgOSDisplay;
			CurrentCfgPartitionDisplay = currentCfgPartitionDisplay;
			CurrentCfgTPMVerDisplay = currentcfgTPMVerDisplay;

			// Create the steps in their order.
			ObservableCollection<OSMigrationStep> steps = new ObservableCollection<OSMigrationStep>();
			// The steps are numbered in the order they are built here, because each constructor
			// takes ++NextStepNumber after it is reset to 0.
			OSMigrationStep[] allSteps = new OSMigrationStep[]
			{
				new OSMigrationStepBackupUserState(),
				new OSMigrationStepCreateWinPEImages(),
				new OSMigrationStepBIOSPassword(),
				new OSMigrationStepPrepareTPM(),
				new OSMigrationStepUpdateBIOS(),
				new OSMigrationStepUpdateBIOSSettings(),
				new OSMigrationStepPartitionDisk(),
				new OSMigrationStepApplyOS(),
				new OSMigrationStepUpdateTPM(),
				new OSMigrationStepInjectDrivers(),
				new OSMigrationStepInjectSoftware(),
				new OSMigrationStepUpdateFirmware(),
				new OSMigrationStepRestoreUserData()
			};
			foreach (OSMigrationStep step in allSteps)
			{
				steps.Add(step);
			}

			// Sort the view by number.
			ICollectionView view = CollectionViewSource.GetDefaultView(steps);
			SortSteps(view, false);
			return view;
		}

		/// <summary>
		/// Sorts the steps by number.
		/// </summary>
		/// <param name="steps">Steps to sort.</param>
		/// <param name="renumber">True to renumber the steps, false otherwise.</param>
		public static void SortSteps(ICollectionView steps, bool renumber = false)
		{
			// Each call adds another sort description, so calling this again on the same view
			// stacks duplicate sort keys.
			steps.SortDescriptions.Add(new SortDescription(PROP_NAME_NUMBER, ListSortDirection.Ascending));
			if (renumber == true)
			{
				// Renumbering follows the view's current order and starts at 1.
				int number = 0;
				foreach (OSMigrationStep step in steps)
				{
					step.Number = ++number;
				}
			}
		}

		/// <summary>
		/// Adds the platform and configuration summary to the report.
		/// </summary>
		/// <param name="report">Current report.</param>
		public static void AddSummaryToHTML(ReportHTML report)
		{
			// Platform.
			report.AddCardSubSectionLabel(HPIAResources.Strings.PLATFORM_DETAILS);
			report.StartPropertiesTable();
			report.AddPropertiesTableRow(HPIAResources.Strings.PRODUCT_NAME, FromTargetInfo.ProductName, string.Empty);
			report.AddPropertiesTableRow(HPIAResources.Strings.SYSTEM_ID, FromTargetInfo.SystemID, string.Empty);
			report.EndPropertiesTable();

			// Current configuration.
			report.AddCardSubSectionLabel(HPIAResources.Strings.CURRENT_CONFIGURATION);
			report.StartPropertiesTable();
			report.AddPropertiesTableRow(HPIAResources.Strings.CHOOSE_OS_AND_PARTITION, string.Format("{0} {1}", CurrentCfgOSDisplay, CurrentCfgPartitionDisplay), string.Empty);
			report.AddPropertiesTableRow(HPIAResources.Strings.CHOOSE_TPM_VERSION, (FromTargetInfo.SystemInfo.TPM == null) ? HPIAResources.Strings.UNKNOWN : FromTargetInfo.SystemInfo.TPM.Version, string.Empty);
			report.EndPropertiesTable();

			// Desired configuration.
			report.AddCardSubSectionLabel(HPIAResources.Strings.DESIRED_CONFIGURATION);
			report.StartPropertiesTable();
			// The release is added to the description only when one was chosen; the partition and
			// WinPE info are assumed not to be null.
			report.AddPropertiesTableRow(HPIAResources.Strings.CHOOSE_OS_AND_PARTITION, (ToOSReleaseInfo != null) ? ToOSPartitionInfo.DescriptionWithRelease(ToOSReleaseInfo.ReleaseId) : ToOSPartitionInfo.Description, string.Empty);
			report.AddPropertiesTableRow(HPIAResources.Strings.CHOOSE_WINPE_OS, ToWinPEOSInfo.Description, string.Empty);
			report.AddPropertiesTableRow(HPIAResources.Strings.CHOOSE_TPM_VERSION, ToTpmVersionInfo.Version, string.Empty);
			report.EndPropertiesTable();
		}

		/// <summary>
		/// Formats the title of the step for the report.
		/// </summary>
		/// <returns>Numbered title.</returns>
		public string ReportTitleFormat()
		{
			// e.g. step 3 titled "BIOS Password" gives "03 - BIOS Password".
			return string.Format("{0:00} - {1}", Number, Title);
		}

		/// <summary>
		/// Formats the name of the folder the step downloads to.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <returns>Numbered folder name.</returns>
		public string DownloadFolderFormat(string folderName)
		{
			return string.Format("{0:00}_{1}", Number, folderName);
		}

		#endregion Public Methods

		#region Protected Methods

		/// <summary>
		/// Releases the downloaded items.
		/// </summary>
		/// <param name="disposing">True if called from Dispose.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (_Disposed == false)
			{
				if (disposing == true)
				{
					// Items can be null when a requested URL has not finished downloading yet.
					foreach (DownloadItem item in HttpUrlDownloads.Values)
					{
						if (item != null)
						{
							item.Dispose();
						}
					}
					// After this, UrlDownloads and RequestDownload would throw, because they use
					// the dictionary.
					HttpUrlDownloads = null;
				}
				_Disposed = true;
			}
		}

		/// <summary>
		/// Requests a URL to be downloaded, once.
		/// </summary>
		/// <param name="url">URL to download.</param>
		protected void RequestDownload(string url)
		{
			// A second request for the same URL is a no-op, so an item that has already downloaded
			// is not reset to null.
			if (Array.Exists(UrlDownloads, x => x == url) == false)
			{
				HttpUrlDownloads[url] = null;
			}
		}

		#endregion Protected Methods

		#region Internal Methods

		/// <summary>
		/// Checks if the item applies to the desired partition type.
		/// </summary>
		/// <param name="condItem">Item to check.</param>
		/// <returns>True if applicable, false otherwise.</returns>
		internal static bool IsApplicable(KnowledgeBase.CondItemToPartitionType condItem)
		{
			// An item with no name applies to every partition type.
			if (string.IsNullOrEmpty(condItem.Name) == true)
			{
				return true;
			}
			// The desired partition is passed as "GPT" or "MBR", depending on IsGPT.
			return condItem.IsTrue(ToOSPartitionInfo.IsGPT ? "GPT" : "MBR", condItem.Name, true);
		}

		#endregion Internal Methods
	}
}
