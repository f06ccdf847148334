/*
 * Defines the OS Migration step that supplies the WinPE driver pack. The constructor looks up the
 * driver-pack URL in the knowledge base and queues it through the base class's download list.
 * SetupPackage registers the step's softpaq as a recommendation and keeps it as the link that
 * OnPackageClick returns, so OnPackageClick yields null until SetupPackage has run. DownloadWinPE
 * fetches the package and its CVA into the step's numbered subfolder and records any failure in
 * LastError. CreateReport then writes one card listing the softpaqs that downloaded successfully.
 */
using System.Collections.Generic;
using System.IO;

using ImageInfo;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// OS Migration step (Create WinPE Images)
    /// </summary>
    internal class OsMigrationStepCreateWinPeImagesViewModel : OsMigrationStepViewModel
    {
        /// <summary>
        /// Base name of the download subfolder; DownloadFolderFormat prefixes it with the step
        /// number, e.g. step 3 gives "03_WinPE".
        /// </summary>
        const string DOWNLOAD_SUBFOLDER = "WinPE";

        /// <summary>
        /// 'Generic' error reported by other mechanisms.  From
        /// i.e. download error.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Save recommendations from packages loop to apply in download loop.
        /// </summary>
        public RecommendationsOSMigration OSMigrationRecommendations { get; private set; }

        /// <summary>
        /// Saved recommendation link for the report.
        /// </summary>
        public Recommendation PERecommendationLink { get; private set; }

        /// <summary>
        /// WinPE DriverPacks path found in the knowledge base.
        /// </summary>
        public string WinPEDriverPackURL { get; }


        public OsMigrationStepCreateWinPeImagesViewModel()
        {
            Title = HPIAResources.Strings.STEP_TITLE_CREATE_WINPE_IMAGES;
            Package = HPIAResources.Strings.WINPE_DRIVER_PACK;
            IsPackageLink = true;
            Notes = HPIAResources.Strings.STEP_WINPE_NOTES;

            string url;
            // TryGetValue leaves url null when the key is missing, so one emptiness check below
            // covers both a missing and an empty entry.
            KnowledgeBase.DownloadPathURLMap.TryGetValue("WinPEDriverPacks", out url);
            if(!string.IsNullOrEmpty(url))
            {
                WinPEDriverPackURL = url;
                // RequestDownload adds the URL to HttpUrlDownloads with a null item, and skips it
                // if already queued.
                RequestDownload(WinPEDriverPackURL);
            }
            else
            {
                // Kept non-null so readers of the property don't need a null check when the
                // knowledge base has no entry.
                WinPEDriverPackURL = string.Empty;
                LastError = "No path for 'WinPEDriverPacks' found in KB";
                Logger.Default.Error(LastError);
            }
        }

        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            OSMigrationRecommendations = recommendations;
            PERecommendationLink = null;

            string name = OsMigrationSrv.ToWinPEOSInfo.Name;
            // Strips at most one leading '<' and one trailing '>', e.g. "<WinPE 10>" becomes
            // "WinPE 10"; inner brackets stay.
            if (name.StartsWith("<")) name = name.Substring(1);
            if (name.EndsWith(">")) name = name.Substring(0, name.Length - 1);

            SolutionSoftpaq sol = new SolutionSoftpaq(OsMigrationSrv.ToWinPEOSInfo.Softpaq.ToUpper(),
                                                      name, OsMigrationSrv.ToWinPEOSInfo.Version,
                                                      null,
                                                      null,
                                                      Solution.SolutionType.Softpaq);
            string url = OsMigrationSrv.ToWinPEOSInfo.Url;
            sol.Info.Url = url;
            // The CVA and release-notes URLs are taken to sit beside the package under the same
            // base name, e.g. ".../sp12345.exe" gives ".../sp12345.cva" and ".../sp12345.html".
            sol.Info.CvaUrl = Path.ChangeExtension(url, "cva");
            sol.Info.ReleaseNotesUrl = Path.ChangeExtension(url, "html");
            // The driver pack is only downloaded into its numbered subfolder, so no install script
            // is generated for it.
            sol.CreateInstallScript = false;
            sol.DownloadSubFolder = DownloadFolderFormat(DOWNLOAD_SUBFOLDER);

            // OnlyInBase is the compare result this step passes when adding its driver pack to the
            // WinPEDriverPack category.
            Recommendation rsol = recommendations.Add(sol,
                                                      RecommendationCategory.WinPEDriverPack,
                                                      CompareResultType.OnlyInBase);
            rsol.Comments = HPIAResources.Strings.WINPE_DRIVER_PACK;

            if (PERecommendationLink == null)
            {
                PERecommendationLink = rsol;
            }

            return true;
        }

        /// <summary>
        /// Returns the recommendation which triggers the package/solution download.
        /// </summary>
        /// <param name="recommendations"></param>
        /// <param name="selectFirstItemInCategory">Ignored for this recommendation.</param>
        /// <returns>Package recommendation.</returns>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            // Tells the caller to select the first item in the WinPE category along with the
            // returned link.
            selectFirstItemInCategory = true;
            return PERecommendationLink;
        }

        /// <summary>
        /// Downloads the WinPE DriverPack, as a singular target.
        /// </summary>
        /// <param name="sol">This solution class supplies URLs.</param>
        /// <param name="downloadFolder">ISO root folder will be passed.</param>
        /// <param name="isDownloadAndExtract">Whether to extract the package.</param>
        /// <param name="webDownloadJob">Download references.</param>
        private void DownloadWinPE(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            // Cleared per run so the report reflects only this download attempt.
            LastError = string.Empty;

            // CreateDirectory does nothing if the folder already exists, and it runs even when the
            // URL is empty.
            DirectoryInfo di = Directory.CreateDirectory(
                                            Path.Combine(downloadFolder,
                                                         DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));

            // Just download the URL, and CVA for Softpaq
            string url = sol.Info.Url;
            if(!string.IsNullOrEmpty(url))
            {
                // The local file takes the last path segment of the URL as its name.
                string filePath = Path.Combine(di.FullName, Path.GetFileName(url));

                // FileMode.Create overwrites any earlier copy of the file.
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    if (!webDownloadJob.Download(url, fs, 100))
                    {
                        LastError = string.Format("Failed to download WinPE DriverPack '{0}'.", url);
                        Logger.Default.Error(LastError);
                    }
                }

                // The CVA download is attempted even if the package download failed; a CVA failure
                // replaces the earlier message in LastError.
                url = Path.ChangeExtension(url, "cva");
                filePath = Path.ChangeExtension(filePath, "cva");

                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    if (!webDownloadJob.Download(url, fs, 100))
                    {
                        LastError = string.Format("Failed to download CVA for WinPE DriverPack '{0}'.", url);
                        Logger.Default.Error(LastError);
                    }
                }
            }
        }

        private void CreateReportWinPE(Solution sol, SolutionsHTMLReport rpt)
        {
        }

        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The dictionary must hold a WinPEDriverPack key, because the indexer throws
            // KeyNotFoundException if it is absent.
            List<SolutionSoftpaq> softpaqs = successfulSoftpaqs[RecommendationCategory.WinPEDriverPack];
            // A null or empty list falls through to the "no recommendations downloaded" card.
            if (softpaqs != null && softpaqs.Count != 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_WINPE_REPORT_NOTES, true, true);
                rpt.SuccessfullyDownloadedSolutions(softpaqs, Solutions.JobOperation.DownloadAndExtract);
                rpt.EndCard();
            }
            else
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
                rpt.EndCard();
            }
        }

    }
}
