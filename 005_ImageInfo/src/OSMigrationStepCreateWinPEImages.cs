using System.Collections.Generic;
using System.IO;

namespace ImageInfo
{
	/// <summary>
	/// Implements migration step for creating the WinPE images.
	/// </summary>
	class OSMigrationStepCreateWinPEImages : OSMigrationStep
	{
		#region Private Overrides

		/// <summary>
		/// Indicates that the step will be downloaded to a subfolder.
		/// </summary>
		private const string DOWNLOAD_SUBFOLDER = "WinPE";
		#endregion Private Overrides

		#region Public Properties

		/// <summary>
		/// Last error that occured.
		/// </summary>
		public string LastError { get; private set; }

		/// <summary>
		/// Recommendations of the OS migration.
		/// </summary>
		public RecommendationsOSMigration OSMigrationRecommendations { get; private set; }

		/// <summary>
		/// The WinPE driver pack recommendation to display when the package link is clicked.
		/// </summary>
		public Recommendation PERecommendationLink { get; private set; }

		/// <summary>
		/// URL of the WinPE driver packs.
		/// </summary>
		public string WinPEDriverPackURL { get; private set; }

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Initializes a new OSMigrationStep object.
		/// </summary>
		public OSMigrationStepCreateWinPEImages()
		{
			// Init title and stock message.
			Title = HPIAResources.Strings.STEP_TITLE_CREATE_WINPE_IMAGES;

			// The package is the WinPE driver pack.
			Package = HPIAResources.Strings.WINPE_DRIVER_PACK;

			// Indicate that the package is a link.
			IsPackageLink = true;

			// Init stock message.
			Notes = HPIAResources.Strings.STEP_WINPE_NOTES;

			// Look up where the WinPE driver packs are.
			string url;
			// TryGetValue leaves url null when the key is missing, and the empty check below
			// covers that case.
			KnowledgeBase.DownloadPathURLMap.TryGetValue("WinPEDriverPacks", out url);
			if (string.IsNullOrEmpty(url) == false)
			{
				WinPEDriverPackURL = url;
				// This runs in the constructor, so the download is requested before SetupPackage
				// runs.
				RequestDownload(WinPEDriverPackURL);
			}
			else
			{
				WinPEDriverPackURL = string.Empty;
				// The step is still built when the URL is missing; the error is only logged and
				// kept in LastError.
				LastError = "No path for 'WinPEDriverPacks' found in KB";
				Logger.Default.Error(LastError, false);
			}
		}

		/// <summary>
		/// Setup migration step to be displayed on the UI.
		/// </summary>
		/// <returns>True if successful, false otherwise.</returns>
		public override bool SetupPackage(RecommendationsOSMigration recommendations)
		{
			OSMigrationRecommendations = recommendations;
			PERecommendationLink = null;

			// Strip the brackets around the name.
			string name = OSMigrationStep.ToWinPEOSInfo.Name;
			// This strips at most one leading "<" and one trailing ">", e.g. "<WinPE 10>" becomes
			// "WinPE 10".
			if (name.StartsWith("<"))
			{
				name = name.Substring(1);
			}
			if (name.EndsWith(">"))
			{
				name = name.Substring(0, name.Length - 1);
			}

			// Create the softpaq for the driver pack.
			SolutionSoftpaq sol = new SolutionSoftpaq(OSMigrationStep.ToWinPEOSInfo.Softpaq.ToUpper(), name, OSMigrationStep.ToWinPEOSInfo.Version, null, null, Solution.SolutionType.Softpaq);
			string url = OSMigrationStep.ToWinPEOSInfo.Url;
			sol.Info.Url = url;
			// The CVA and release-notes URLs are derived by swapping the extension, e.g.
			// "x/sp1.exe" becomes "x/sp1.cva" and "x/sp1.html".
			sol.Info.CvaUrl = Path.ChangeExtension(url, "cva");
			sol.Info.ReleaseNotesUrl = Path.ChangeExtension(url, "html");
			sol.CreateInstallScript = false;
			sol.DownloadSubFolder = DownloadFolderFormat(DOWNLOAD_SUBFOLDER);

			// Add it to the recommendations.
			Recommendation recommendation = recommendations.Add(sol, RecommendationCategory.WinPEDriverPack, CompareResultType.OnlyInBase);
			recommendation.Comments = HPIAResources.Strings.WINPE_DRIVER_PACK;
			// This is always true, since the link was cleared above, so each SetupPackage call
			// points the link at the recommendation it just added.
			if (PERecommendationLink == null)
			{
				PERecommendationLink = recommendation;
			}

			// Tell the caller.
			return true;
		}

		/// <summary>
		/// Called when the user clicks the package link.
		/// </summary>
		/// <param name="recommendations">Recommendations list.</param>
		/// <returns>Recommendation that the caller should show to get to the link.</returns>
		public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
		{
			// Start at the first recommendation in the category.
			selectFirstItemInCategory = true;
			return PERecommendationLink;
		}
		#endregion Public Methods

		#region Public Overrides

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// Display if we have some recommendations.
			List<SolutionSoftpaq> packages = successfulSoftpaqs[RecommendationCategory.WinPEDriverPack];
			// Only packages that downloaded successfully are listed; if there are none, the card
			// says nothing was downloaded.
			if (packages != null && packages.Count != 0)
			{
				// Start the step card.
				rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.STEP_WINPE_REPORT_NOTES, true, true);

				// Show the package softpaqs downloaded successfully.
				rpt.SuccessfullyDownloadedSolutions(packages, Solutions.JobOperation.DownloadAndExtract);

				// End the step card.
				rpt.EndCard();
			}
			else
			{
				// Nothing downloaded.
				rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
				rpt.EndCard();
			}
		}
		#endregion Public Overrides
	}
}
