/*
 * Shared base for the recommendation view models, which exposes bindable properties, commands and
 * callbacks to a WPF view. Selection commands go to TabRecommendation, link buttons open URLs
 * through the shell, and silent runs preselect categories from AppParam. After a download,
 * ProcessDownloadedSolutions writes an HTML report of downloaded and failed softpaqs plus visible
 * advisories, can write an install-all script, and opens the report. Derived classes implement
 * OnGetSolutions, SaveResults and SetDisplayData, and assign SolutionHtmlReportType, which
 * HtmlReportWriter reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Command;
using ImageInfo;
using ImageInfo.Interfaces;
using static ImageInfo.RecommendationsAnalysis;
using static ImageInfo.Solutions;
using HPIAResources;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Base class for Recommendation oriented ViewModels
    /// </summary>
    public abstract class RecommendationsBaseViewModel : TRBaseViewModel
    {
        /// <summary>
        /// One locator instance, created once and shared by every instance of every derived view
        /// model.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = new ViewModelLocator();
        /// <summary>
        /// When this names a subclass of SolutionsHTMLReport, HtmlReportWriter creates it with the
        /// FileStream as the only constructor argument.
        /// </summary>
        protected Type SolutionHtmlReportType;
        protected bool IsUpdated;
        private Visibility _noDataLabelVisibility = Visibility.Collapsed;
        private bool _canGetSolutions;
        private string _getSolutionsText = Strings.DOWNLOAD;
        /// <summary>
        /// Null is turned into false by OnSelectUnselectAll before any items are checked.
        /// </summary>
        private bool? _selectAllState;
        private bool _selectAllEnabled;
        private ICollectionView _recommendationsCollectionView;

        public TabRecommendation TabRecommendation { get; set; }
        public Recommendations Recommendations { get; protected set; }
        public delegate void SelectFirstItemInCategoryDelegate(RecommendationCategory category);
        public SelectFirstItemInCategoryDelegate SelectFirstItemInCategoryFunc { get; set; }
        public delegate void SelectRecommendationDelegate(Recommendation recommendation);
        public SelectRecommendationDelegate SelectRecommendationFunc { get; set; }
        public delegate void SelectRecommendationIndexDelegate(int index);
        public SelectRecommendationIndexDelegate SelectRecommendationIndexFunc { get; set; }
        public delegate void SetDisplayDataDelegate(bool showdata);
        public SetDisplayDataDelegate SetDisplayDataFunc { get; set; }
        public delegate void SetDisplayDataCompareFilterDelegate(CompareFilter filter);
        public SetDisplayDataCompareFilterDelegate SetDisplayDataCompareFilterFunc { get; set; }
        public ICommand GetSolutionsCommand { get; }
        public ICommand SelectUnselectAllCommand { get; }
        public ICommand SelectComponentChangedCommand { get; }
        public ICommand RecommendationUrlNavigateCommand { get; }

        public IDownloadSolutionService DownloadSolutionSrv { get; }
        public class SelectComponentItem
        {
            public string Label { get; set; }
            public string Image { get; set; }
        }

        /// <summary>
        /// Called by OnExportToCsv, so it must be assigned before that export runs.
        /// </summary>
        public delegate void ExportToCSV();
        public ExportToCSV ExportToCSVMethod { get; set; }

        public abstract void SaveResults(ResultsHTML sw);

        public abstract void OnGetSolutions();

        public abstract void SetDisplayData(bool showData = true);

        /// <summary>
        /// Each command is bound to a virtual or abstract member, so derived classes change
        /// behaviour without rebinding commands.
        /// </summary>
        protected RecommendationsBaseViewModel(IDownloadSolutionService downloadSolutionService) : base(true)
        {
            DownloadSolutionSrv = downloadSolutionService;
            GetSolutionsCommand = new RelayCommand(OnGetSolutions);
            SelectUnselectAllCommand = new RelayCommand(OnSelectUnselectAll);
            SelectComponentChangedCommand = new RelayCommand<object>(OnSelectComponentChanged);
            RecommendationUrlNavigateCommand = new RelayCommand<object>(OnRecommendationUrlNavigateCommand);
        }

        /// <summary>
        /// By the time this runs, the bound checkbox has already set SelectAllState. Every category
        /// is then checked or unchecked to match it, so true checks every item and false clears
        /// every item. The group checkboxes are refreshed last so that they reflect the new item
        /// states.
        /// </summary>
        public void OnSelectUnselectAll()
        {
            if (!SelectAllState.HasValue)
                SelectAllState = false;

            // ToArray snapshots the categories, so checking items cannot disturb the enumeration.
            foreach (string category in RecommendationCategoryList.ToArray()) // for each category
                TabRecommendation.CheckAllCategoryItems(category, SelectAllState.Value);

            TabRecommendation.UpdateGroupCheckBoxes();
        }

        protected virtual void OnSelectComponentChanged(object sender)
        {
            // Forwards the sender as the selection source, with no event arguments.
            TabRecommendation.SelectComponentsSelectionChanged(sender, null);
        }

        /// <summary>
        /// Senders that are not Buttons, and empty links, are ignored. The Tag is either a
        /// CDSPlusDoc, whose WebLink is used, or a raw link string.
        /// </summary>
        protected virtual void OnRecommendationUrlNavigateCommand(object sender)
        {
            if (!(sender is Button button))
                return;

            if (button.Tag is CDSPlusDoc doc)
            {
                string uri = doc.WebLink();
                if (!string.IsNullOrEmpty(uri))
                    RequestNavigate(sender, new RequestNavigateEventArgs(new Uri(uri), null));
            }
            else
            {
                if (button.Tag is string documentWebLink && !string.IsNullOrEmpty(documentWebLink))
                {
                    if (WebDownloadJob.IsUriRelative(documentWebLink))
                    {
	                    documentWebLink = "https://" + documentWebLink;
                    }
                    RequestNavigate(sender, new RequestNavigateEventArgs(new Uri(documentWebLink), null));
                }
            }
        }

        protected void RequestNavigate(Object sender, RequestNavigateEventArgs e)
        {
            bool launchedSuccessfully = true;

            try
            {
                // AddProtocolToURI may adjust the scheme depending on the UseFTP setting.
                // Process.Start then hands the URL to the default handler.
                Process.Start(new ProcessStartInfo(Recommendations.AddProtocolToURI(e.Uri.ToString(), Properties.Settings.Default.UseFTP))); // start browser displaying url
            }
            catch
            {
                // Any launch failure is swallowed; the only trace is e.Handled staying false.
                launchedSuccessfully = false;
            }
            e.Handled = launchedSuccessfully;
        }

        public Visibility NoDataLabelVisibility
        {
            get => _noDataLabelVisibility;
            // MvvmLight Set stores the value and raises PropertyChanged only when it differs from
            // the current one; the other properties below work the same way.
            set => Set(() => NoDataLabelVisibility, ref _noDataLabelVisibility, value);
        }

        public bool CanGetSolutions
        {
            get => _canGetSolutions;
            set => Set(() => CanGetSolutions, ref _canGetSolutions, value);
        }

        public string GetSolutionsText
        {
            get => _getSolutionsText;
            set => Set(() => GetSolutionsText, ref _getSolutionsText, value);
        }

        public bool? SelectAllState
        {
            get => _selectAllState;
            set
            {
                Set(() => SelectAllState, ref _selectAllState, value);
            }
        }

        public bool SelectAllEnabled
        {
            get => _selectAllEnabled;
            set => Set(() => SelectAllEnabled, ref _selectAllEnabled, value);
        }

        public ICollectionView RecommendationsSource
        {
            get => _recommendationsCollectionView;
            set => Set(() => RecommendationsSource, ref _recommendationsCollectionView, value);
        }

        protected virtual SolutionsHTMLReport HtmlReportWriter(FileStream fs)
        {
            // A type that is SolutionsHTMLReport itself fails IsSubclassOf and falls through to
            // the plain report.
            if (SolutionHtmlReportType.IsSubclassOf(typeof(SolutionsHTMLReport)))
            {
                object[] param = { fs };
                return (SolutionsHTMLReport)Activator.CreateInstance(SolutionHtmlReportType, param);
            }

            // Fallback report with the base constructor and a null second argument.
            return new SolutionsHTMLReport(fs, null);
        }

        /// <summary>
        /// The string-filter overload does nothing here; the bool overload is abstract.
        /// </summary>
        public override void SetDisplayData(string filters)
        {
        }

        public override void OnExportToCsv()
        {
            ExportToCSVMethod();
        }

        /// <summary>
        /// Used for silent runs. It returns false after requesting exit with EMPTY_RECOMMENDATIONS
        /// when there is nothing to recommend. Otherwise it returns true with the selection
        /// rebuilt.
        /// </summary>
        internal virtual bool HandleSilentOperations(object sender)
        {
            bool rtnVal = false;
            IsSelected = true;
            // ItemsView is cast to ListCollectionView to read Count; a null view and a zero count
            // are treated alike.
            if (Recommendations.ItemsView == null || ((ListCollectionView)Recommendations.ItemsView).Count < 1)
            {
                PopupMsg.ExitApp(ExitCode.EMPTY_RECOMMENDATIONS);
            }
            else
            {
                // Everything is unchecked first, so only categories named in AppParam end up
                // checked, and only when the selections include All.
                Recommendations.CheckAll(false);
                if (AppParam.Selections.Contains(SelectComponentsOption.All) && AppParam.Categories != null)
                    foreach (var item in AppParam.Categories)
                        Recommendations.Check(item, true);
                rtnVal = true;
            }

            return rtnVal;
        }

        protected virtual void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            try
            {
                // Resolves the report path from the download folder and gives back the file name,
                // which is passed to BeginHTML.
                string htmlReportFilePath = CfgSettings.Default.ResultFilePath(downloadFolder, out string htmlReportFileName, true, useDefaultDownloadFolder);

                using (FileStream fs = new FileStream(htmlReportFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // OpenOrCreate keeps existing bytes, so truncating prevents a shorter report
                    // from leaving the tail of an older one in the file.
                    fs.SetLength(0); // remove old results
                    using (SolutionsHTMLReport sw = HtmlReportWriter(fs))
                    {
                        sw.BeginHTML(reportTitle, true, htmlReportFileName);

                        // write out system name if platfrom listing information (support download)
                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            sw.StartCard(Strings.PLATFORM_DETAILS, "");
                            sw.StartPropertiesTableAnalyze();
                            sw.WriteLine(systemInfoSummaryHtml);
                            sw.EndPropertiesTable();
                            sw.EndCard();
                        }

                        sw.DownloadedCustomSolutions(successfullyDownloaded);
                        // The array returned here is what the install-all script later receives.
                        SolutionSoftpaq[] deployableSoftpaQ = sw.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                        sw.FailedDownloadedSolutions(failedToDownload);

                        // Return codes are reported only when the operation went beyond
                        // downloading.
                        if (jobOperation != JobOperation.DownloadOnly)
                            sw.DownloadedSolutionsReturnCodes(successfullyDownloaded);

                        // The advisories card and header row are always written; rows are added
                        // only when advisory data exists and its UI is visible.
                        sw.StartCard(Strings.ADVISORIES, "",true);

                        // set up active advisories table
                        sw.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE });

                        // Display Active Advisories
                        ViewModelLocator locator = new ViewModelLocator();
                        TRAdvisory dt = locator.AnalyzeImageAdvisories.Advisories;
                        if (dt != null && dt.DT != null && (locator.AnalyzeImageAdvisories.UiVisibility) == Visibility.Visible)
                        {
                            foreach (DataRow row in dt.DT.Rows)
                            {
                                sw.TableRowStart();
                                sw.TableCellStart((string)row["Type"]);
                                sw.TableCellEnd();
                                sw.TableCellStart((string)row["LastUpdatedFormatted"]);
                                sw.TableCellEnd();

                                // Each row must hold Type, LastUpdatedFormatted and Title strings
                                // and a CDSPlusDoc in CDSDoc; the casts throw otherwise and land
                                // in the catch below.
                                CDSPlusDoc cdsDoc = (CDSPlusDoc)row["CDSDoc"];
                                string webLink = cdsDoc.WebLink();
                                sw.TableCellLink((string)row["Title"], webLink);
                                sw.TableCellEnd();
                                sw.TableRowEnd();
                            }
                        }

                        sw.EndTable();
                        sw.EndCard();

                        sw.EndHTML();

                        // create install-all script for the downloaded softpaqs
                        if (DownloadSolutionSrv.CreateInstallAllScript)
                            DownloadSolutionSrv.DoCreateInstallAllScript(deployableSoftpaQ, jobOperation, downloadFolder);

                        // In silent mode the report is written but not opened.
                        if (!Properties.Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            Process.Start(htmlReportFilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing the report, the script or launching the viewer is
                // logged and shown with the UNHANDLED_EXCEPTION exit code.
                Logger.Default.HandledException(ex);
                PopupMsg.Show(ex.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCode.UNHANDLED_EXCEPTION);
            }
        }

        /// <summary>
        /// Prompt text for the component selector, read from the shared string resources.
        /// </summary>
        public string SelectComponentPrompt => Strings.SELECT_COMPONENTS_TO_DOWNLOAD_APPLY;
    }
}
