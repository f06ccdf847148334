using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ImageInfo
{
	/// <summary>
	/// Implements installing a BIOS password migration step.
	/// </summary>
	public class OSMigrationStepBIOSPassword : OSMigrationStep
	{
		#region Private Overrides

		/// <summary>
		/// Indicates that the step will be downloaded to a subfolder.
		/// </summary>
		private const string DOWNLOAD_SUBFOLDER = "BIOSSetupPassword";

		// BIOS Configuration Utility used to change or set the BIOS Admin password.
		private BIOSConfigUtility bcu = BIOSConfigUtility.Instance;

		#endregion Private Overrides

		#region Public Properties

		/// <summary>
		/// Name of the BIOS Configuration Utility (BCU) script that the downloader will create.
		/// </summary>
		public const string BCU_SCRIPT_FILENAME = "BCUPasswordScript.cmd";

		/// <summary>
		/// Last error that occured.
		/// </summary>
		private string LastError = null;

		/// <summary>
		/// Full path to the BCU script that this downloader will create.
		/// </summary>
		public string BCUScriptFullPath { get; private set; } = null;

		/// <summary>
		/// The characteristics of the recommendation to get to the package, when the package is just a link.
		/// </summary>
		public Recommendation PackageLinkRecommendation { get; private set; } = null;

		/// <summary>
		/// The current BIOS Admin password recommendation, when applicable.
		/// </summary>
		public Recommendation CurrentPasswordRecommendation { get; private set; } = null;

		/// <summary>
		/// The new BIOS password recommendation, when applicable.
		/// </summary>
		public Recommendation NewPasswordRecommendation { get; private set; } = null;

		/// <summary>
		/// BIOS Admin password(s) to be used with BIOSConfigUtility.
		/// </summary>
		public static PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; private set; }

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Initializes a new OSMigrationStepBIOSPassword object.
		/// </summary>
		public OSMigrationStepBIOSPassword()
		{
			// Init title and stock message.
			Title = HPIAResources.Strings.BIOS_PASSWORD;

			// Create the list of recommendations that will be associated with this step.
			Package = HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD;

			// Init title and stock message.
			Notes = HPIAResources.Strings.STEP_NOTES_BIOS_PASSWORD;

			// Indicate that the package is a link.
			IsPackageLink = true;

			// Don't use the BIOS Admin password by default.
			BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.None;
		}

		/// <summary>
		/// Setup migration step to be displayed on the UI.
		/// </summary>
		/// <returns>True if successfule, false otherwise.</returns>
		public override bool SetupPackage(RecommendationsOSMigration recommendations)
		{
			// Note success indicator.
			bool isBIOSPasswordSet =
				(OSMigrationStep.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordAvailable == true &&
				OSMigrationStep.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordSet == true);

			// Create a recommendation for the current password on the system.
			SolutionCustom sol = new SolutionCustom(
				HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD,
				HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NAME,
				HPIAResources.Strings.NOT_APPLICABLE,
				this.DownloadBIOSPassword,
				this.BIOSPWCreateReport);
			// If a password is already set, the current-password row shows as present only in the
			// image and the new-password row as only in the base; with no password set the two are
			// swapped.
			CurrentPasswordRecommendation = recommendations.Add(
				sol,
				RecommendationCategory.BIOSPassword,
				(isBIOSPasswordSet) ? CompareResultType.OnlyInImage : CompareResultType.OnlyInBase
				);

			// Create a recommendation for the new password.
			sol = new SolutionCustom(
				HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD,
				HPIAResources.Strings.SOLUTION_NEW_PASSWORD_NAME,
				HPIAResources.Strings.NOT_APPLICABLE,
				this.DownloadBIOSPassword,
				this.BIOSPWCreateReport);
			NewPasswordRecommendation = recommendations.Add(
				sol,
				RecommendationCategory.BIOSPassword,
				(isBIOSPasswordSet) ? CompareResultType.OnlyInBase : CompareResultType.OnlyInImage
				);

			// Create a delegate to handle the addCriticals checkbox.
			recommendations.CheckedUnchecked += RecommendationsCheckedUnchecked;
			// The package link points at whichever row the user must act on first: the current
			// password when one is set, otherwise the new one.
			if (isBIOSPasswordSet == true)
			{
				CurrentPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_SET_COMMENTS;
				NewPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CHANGE_PASSWORD_COMMENTS;
				// Both recommendations share one download and report callback, so which row is the
				// link changes only where the UI navigates, not what gets downloaded.
				PackageLinkRecommendation = CurrentPasswordRecommendation;
			}
			else
			{
				CurrentPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NOT_SET_COMMENTS;
				NewPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_NEW_PASSWORD_COMMENTS;
				PackageLinkRecommendation = NewPasswordRecommendation;
			}

			// Tell the caller that we are all set.
			return true;
		}
		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Handles the delegate for downloading the BIOS password and any dependent scripts.
		/// </summary>
		/// <remarks>
		/// When done, the caller will copy the downloaded files to the appropriate folders on the USB.
		/// </remarks>
		/// <param name="sol">Solution that was downloaded.</param>
		/// <param name="downloadFolder">Folder to download to or extract from.</param>
		/// <param name="isDownloadAndExtract">True if download to extract, false otherwise.</param>
		/// <param name="webDownloadJob">Cancel object.</param>
		private void DownloadBIOSPassword(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
		{
			// Create folder for BIOS Admin password on WinPE image.  Show the steps, in case they modify it to use the 
			// password on the Windows partition instead of WinPE - though more steps will be needed.
			// Also, this will have the desired effect of putting the password in the same
			// folder as BCU will be when it is copied from the 
			// HP_TOOLS partition.
			if (sol.BIOSAdminPassword != null)
			{
				// The subfolder is prefixed with the step number, e.g. step 3 gives
				// "03_BIOSSetupPassword", so the name changes if steps are reordered or
				// renumbered.
				string path = Path.Combine(downloadFolder, this.DownloadFolderFormat(OSMigrationStepBIOSPassword.DOWNLOAD_SUBFOLDER));
				sol.BIOSAdminPassword.MoveTo(path);

				// Only download and extract BCU if a new password is needed.
				if ((BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change) ||
					(BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set))
				{
					// Download and extract binaries.
					this.LastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);
					// An empty or null string means success; each later stage runs only if the one
					// before left no error, so the first failure stops the chain and stays in
					// LastError for the report.
					if (string.IsNullOrEmpty(this.LastError))
					{
						// Copy the binaries to the USB.
						this.LastError = bcu.CopyTo(path);
						// The script is written only after BCU has been copied, so it always sits
						// next to the binaries that it calls through the %~dp0 folder.
						if (string.IsNullOrEmpty(this.LastError))
						{
							// Script to change and set password.
							this.CreateBCUScript(path, sol.BIOSAdminPassword.CurrentPwdFileName, sol.BIOSAdminPassword.NewPwdFileName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles the delegate when the checkbox on the BIOS Password recommedation is checked/unchecked.
		/// </summary>
		/// <param name="recommendations">Recommendations list.</param>
		/// <param name="recommendation">Recommendation that was checked or unchecked.</param>
		/// <param name="isChecked">True if checked, false otherwise.</param>
		private void RecommendationsCheckedUnchecked(Recommendations recommendations, Recommendation recommendation, bool isChecked)
		{
			// Note success indicator.
			bool isBIOSPasswordSet =
				(OSMigrationStep.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordAvailable == true &&
				OSMigrationStep.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordSet == true);

			// Find out if any critical patches are checked.
			bool isCriticalChecked = recommendations.IsBIOSAdminPasswordRequired();

			// See if addCriticals is being processed.
			if (recommendation != CurrentPasswordRecommendation ||
				(recommendation != null && isChecked == true))
			{
				// Turns on the current-password checkbox by itself when a password is set and any
				// recommendation needs the admin password; the user cannot reach the new-password
				// step without supplying the current one.
				if (CurrentPasswordRecommendation.IsSelected == false &&
					isBIOSPasswordSet == true &&
					isCriticalChecked == true)
				{
					// Show BIOS set up password because of the addCriticals recommendation.
					CurrentPasswordRecommendation.SetCheckBox(RecommendationType.AddCritical);
				}
			}

			// Change the colors on the current password recommendation.
			if (isBIOSPasswordSet == true)
			{
				// When a password is set and it is either supplied or not needed, the row looks
				// satisfied; if it is needed but not checked, it is shown as out of date to warn
				// the user.
				if (CurrentPasswordRecommendation.IsSelected == true ||
					isCriticalChecked == false)
				{
					CurrentPasswordRecommendation.ImageId = CompareResultType.OnlyInBase;
					CurrentPasswordRecommendation.RecommendationType =
						Recommendations.RecommendationTypeFromCompareResultType(CurrentPasswordRecommendation.ImageId);
				}
				else
				{
					CurrentPasswordRecommendation.ImageId = CompareResultType.OutOfDate;
					CurrentPasswordRecommendation.RecommendationType =
						Recommendations.RecommendationTypeFromCompareResultType(CurrentPasswordRecommendation.ImageId);
				}
			}

			// The current and new checkboxes interact with each other, so we have to handle them all together.
			BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.None;
			// Usage is rebuilt from both checkboxes on every event: current only gives Use,
			// current and new gives Change, new only gives Set, and neither gives None.
			if (CurrentPasswordRecommendation.IsSelected == true)
			{
				BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Use;
				if (NewPasswordRecommendation.IsSelected == true)
				{
					BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Change;
				}
			}
			else if (NewPasswordRecommendation.IsSelected == true)
			{
				BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Set;
			}
		}

		/// <summary>
		/// Called when the user clicks the package link.
		/// </summary>
		/// <param name="recommendations">Recommendations list.</param>
		/// <returns>Recommendation that the caller should show to get to the link.</returns>
		public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
		{
			// Go to the password recommendation itself.
			selectFirstItemInCategory = false;
			// This can be null if SetupPackage has not run yet.
			return PackageLinkRecommendation;
		}

		/// <summary>
		/// Creates the remediation report for BIOSPW.
		/// </summary>
		/// <param name="sol">Solution that was downloaded.</param>
		/// <param name="rpt">Current report.</param>
		private void BIOSPWCreateReport(Solution sol, SolutionsHTMLReport rpt)
		{
		}

		/// <summary>
		/// utility script for BIOSPW.
		/// </summary>
		/// <param name="sFolderPath">Folder to write the script to.</param>
		/// <param name="sCurrentPwdFile">Current password file.</param>
		/// <param name="sNewPwdFile">New password file.</param>
		private void CreateBCUScript(string sFolderPath, string sCurrentPwdFile, string sNewPwdFile)
		{
			// Any I/O failure is caught here and only recorded in LastError; BCUScriptFullPath
			// then stays unset, and the report shows the error instead of a link.
			try
			{
				// Create the file name.
				string scriptPath = Path.Combine(sFolderPath, OSMigrationStepBIOSPassword.BCU_SCRIPT_FILENAME);

				// Write the script file.
				using (StreamWriter sw = new StreamWriter(scriptPath))
				{
					sw.WriteLine("@echo OFF");
					sw.WriteLine(":: ---------------------------------------------------------------------------");
					sw.WriteLine("@echo   (C) Copyright 2012-2018 IXVEVO Development Company, L.P.");
					sw.WriteLine(":: ---------------------------------------------------------------------------");
					sw.WriteLine("");
					sw.WriteLine("set _errorCode=0");
					sw.WriteLine("");
					sw.WriteLine("REM Change into the BCU package folder.");
					// %~dp0 expands to the script's own folder with a trailing backslash, so the
					// script works from whatever drive letter the USB gets.
					sw.WriteLine("set _curPath=%~dp0");
					sw.WriteLine("set _bcu={0}", "BIOSConfigUtility.exe");
					sw.WriteLine("");
					sw.WriteLine("REM Call the appropriate utility binary per the current environment.");
					// The 64-bit binary is chosen only on an AMD64 environment; every other
					// architecture keeps the default executable.
					sw.WriteLine("if /I \"%PROCESSOR_ARCHITECTURE%\" EQU \"AMD64\" set _bcu={0}", "BIOSConfigUtility64.exe");
					sw.WriteLine("");
					sw.WriteLine("@echo Calling %_bcu% . . .");
					sw.WriteLine("");
					sw.WriteLine("pushd \"%_curPath%\"");
					sw.WriteLine("");
					// With usage Use or None no BCU command line is written, but
					// DownloadBIOSPassword only calls this method for Set or Change.
					if (BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
					{
						sw.WriteLine("\"%_bcu%\" /npwdfile:\"{0}\"", sNewPwdFile);
					}
					else if (BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change)
					{
						sw.WriteLine("\"%_bcu%\" /cpwdfile:\"{0}\" /npwdfile:\"{1}\"", sCurrentPwdFile, sNewPwdFile);
					}
					sw.WriteLine("");
					// The BCU exit code is saved before popd runs, so the script passes BCU's
					// result on to its caller.
					sw.WriteLine("set _errorCode=%ERRORLEVEL%");
					sw.WriteLine("");
					sw.WriteLine("@echo BCU return code=%_errorCode%");
					sw.WriteLine("");
					sw.WriteLine("popd");
					sw.WriteLine("");
					sw.WriteLine("exit /b %_errorCode%");
				}

				// Tell the caller.
				this.BCUScriptFullPath = scriptPath;
			}
			catch (Exception ex)
			{
				// Log the exception.
				this.LastError = ex.Message;
				Logger.Default.Error(this.LastError, false);
			}
		}

		#endregion Private Methods

		#region Public Overrides

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// Display if we have some recommendations.
			List<SolutionSoftpaq> packages = successfulSoftpaqs[RecommendationCategory.BIOSPassword];
			// The dictionary indexer throws if the BIOSPassword key is missing, so the caller must
			// add every category, even with an empty list.
			if (packages != null && packages.Count != 0)
			{
				// Determine the status of the step.
				bool isError = !string.IsNullOrEmpty(LastError);

				// Start the step card.
				rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P1, true, true, (isError) ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

				// Write out the folder descriptions.
				rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P2);
				rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P3);
				rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P4);

				// Start the table.
				rpt.StartTable(new string[] { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NAME, HPIAResources.Strings.SOLUTION_NEW_PASSWORD_NAME, HPIAResources.Strings.LIST_HDR_COMMENTS }, false);

				// Show recommendations that were installed, with a link to the release notes.
				int count = 0;
				// Only the first package is reported, because both password recommendations share
				// one solution.
				Solution package = packages[0];
				if (package != null && package.BIOSAdminPassword != null)
				{
					rpt.TableRowStart(ref count);
					if (isError)
					{
						// Error;
						rpt.TableCell(string.Empty, false, true, 0, 0);
						rpt.TableCell(string.Empty, false, true, 0, 0);
						rpt.TableCell(string.Empty, false, true, 0, 0);
						// On error, the three data cells stay blank and the message goes in the
						// comments column, so the row keeps four cells to match the header.
						rpt.TableCell(LastError, false, true, 0, 1);
					}
					else
					{
						// Link to BCU script.			
						if (File.Exists(this.BCUScriptFullPath) == true)
						{
							// Link to BCU script.
							rpt.TableCellStart(string.Empty, false, false, 0, 0);
							rpt.WriteLink(HPIAResources.Strings.BCU_SCRIPT, this.BCUScriptFullPath);
							rpt.TableCellEnd(false);
						}
						else
						{
							// Blank column.
							rpt.TableCell(string.Empty, false, true, 0, 0);
						}

						// Current password file name.
						rpt.TableCell((package.BIOSAdminPassword.CurrentPwdFileName != null) ? "currentbiossetuppwd.bin" : string.Empty, false, true, 0, 0);

						// New password file name.
						rpt.TableCell((package.BIOSAdminPassword.NewPwdFileName != null) ? "newbiossetuppwd.bin" : string.Empty, false, true, 0, 0);

						// Blank comments.
						rpt.TableCell(string.Empty, false, true, 0, 0);
					}

					// End table row.
					rpt.TableRowEnd();
				}

				// End the table.
				rpt.EndTable();

				// End the step card.
				rpt.EndCard();
			}
			else
			{
				// Nothing downloaded.
				rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
				rpt.EndCard();
			}

		}
		#endregion Public Overrides
	}
}
