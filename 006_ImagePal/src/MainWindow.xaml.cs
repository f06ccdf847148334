using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Properties;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// The main window. It hosts the four workflow views that MainViewModel's navigation switches,
    /// keeps CurrentWorkFlow on the matching workflow controller, opens the tools of its menu,
    /// starts the product catalog and update downloads, and runs the unattended operation that the
    /// command line asks for.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ViewModelLocator Locator = new ViewModelLocator();
        private readonly List<WorkFlowCtrl> _workFlows = new List<WorkFlowCtrl>();

        public WorkFlowCtrl CurrentWorkFlow { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            // Image captures of this computer made through TRService show their progress over
            // this window.
            TRServiceEx.Set(this);

            _workFlows.Add(new WorkFlowCtrlAnalyzeImage(this));
            _workFlows.Add(new WorkFlowCtrlGetDrivers(this));
            _workFlows.Add(new WorkFlowCtrlDownloadSoftpaqs(this));
            _workFlows.Add(new WorkFlowCtrlOSMigration(this));
            // Each controller hands its compare filter to its result grids before any analysis.
            _workFlows.ForEach(w => w.SetCompareFilterDataContext());
            Messenger.Default.Register<MainViewModel>(this, MainViewModel.ChangeWorkFlowToken, OnChangeWorkFlow);
            OnChangeWorkFlow(Locator.Main);

            UpdateAppTitle();
            // The language App.OnStartup has applied is the checked one.
            foreach (System.Windows.Controls.MenuItem item in menuLanguage.Items)
            {
                item.IsChecked = UILanguages.IsCurrentLanguage((string)item.Header, CultureInfo.CurrentUICulture.Name);
            }
            // An unattended run keeps the window out of the way; /Noninteractive shows its own
            // progress window instead.
            if (Settings.Default.Silent)
            {
                ShowInTaskbar = false;
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>Names the settings file in the title when it is not the default one.</summary>
        public void UpdateAppTitle()
        {
            Title = CfgSettings.Default.IsCustomConfigFile ? $"{Strings.APP_TITLE} - {CfgSettings.Default.ConfigFile}" : Strings.APP_TITLE;
        }

        private void OnChangeWorkFlow(MainViewModel main)
        {
            CurrentWorkFlow?.OnSelected(false);
            CurrentWorkFlow = _workFlows.Find(w => w.WorkflowViewModel == main.CurrentViewModel);
            CurrentWorkFlow.OnSelected();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetProductCatalogUpdateJob.Start();
            if (Settings.Default.Silent)
            {
                Dispatcher.BeginInvoke(new Action(RunUnattended), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            foreach (WorkFlowCtrl workFlow in _workFlows)
            {
                workFlow.ContentRendered();
            }
            if (!Settings.Default.Silent)
            {
                CheckForUpdates(false);
            }
        }

        #region Unattended run
        /// <summary>
        /// Runs the operation of the command line: a /SPList download, or the analysis of the
        /// Analyze or DownloadSoftpaqs workflow, whose recommendations are then selected and
        /// downloaded as the command line asks (FinishUnattended). The app then ends with the exit
        /// code the run has set.
        /// </summary>
        private void RunUnattended()
        {
            if (Settings.Default.Noninteractive)
            {
                new NoninteractiveProgressWindow().Show();
            }
            if (!string.IsNullOrEmpty(AppParam.SPListFile))
            {
                CfgSettings.Default.SPListFolders(out string downloadFolder, out string unpackFolder);
                Locator.RecommendationsDownloadSoftpaqs.DownloadSPList(downloadFolder, unpackFolder);
                PopupMsg.ExitApp((ExitCode)Environment.ExitCode);
                return;
            }
            bool downloadSoftpaqs = AppParam.Operation == WorkFlow.DownloadSoftpaqs;
            Locator.Main.NavigationCommand.Execute(downloadSoftpaqs ? "DownloadSoftpaqs" : "AnalyzeImage");
            if (downloadSoftpaqs)
            {
                Locator.WfDownloadSoftpaqsViewModel.OnAnalyzeCommand.Execute(null);
            }
            else
            {
                CurrentWorkFlow.Analyze();
            }
            // The result tabs apply the command line's selections when they load, so the rest
            // runs once the window is idle again.
            Dispatcher.BeginInvoke(new Action(FinishUnattended), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void FinishUnattended()
        {
            RecommendationsBaseViewModel recommendations = CurrentWorkFlow.RecommendationsViewModel;
            if (CurrentWorkFlow.AnalysisCompleted && recommendations.HandleSilentOperations(this)
                && recommendations is RecommendationsDownloadSoftpaqsViewModel softpaqs)
            {
                if (AppParam.Action == Solutions.JobOperation.UpdateCVA)
                {
                    softpaqs.OnGetCVAs();
                }
                else
                {
                    softpaqs.OnGetSolutions();
                }
            }
            PopupMsg.ExitApp((ExitCode)Environment.ExitCode);
        }
        #endregion

        #region Menu
        private void OnExportToCsv(object sender, RoutedEventArgs e)
        {
            Locator.Main.ExportToCsvCommand?.Execute(null);
        }

        /// <summary>
        /// Saves the current workflow's results to an HTML file the user picks: the summary begins
        /// the page, the recommendations add their cards.
        /// </summary>
        private void OnSaveResults(object sender, RoutedEventArgs e)
        {
            string fileName = FileDialog.GetSaveFilename("HTML files (*.html)|*.html", null, CurrentWorkFlow.DefaultReportName() + CfgSettings.REPORT_HTML_FILENAME_EXT);
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            using (var html = new ResultsHTML(new FileStream(fileName, FileMode.Create)))
            {
                CurrentWorkFlow.SummaryViewModel.SaveResults(html, CurrentWorkFlow.WorkflowViewModel.TargetText, (CurrentWorkFlow.WorkflowViewModel as WfAnalyzeImageViewModel)?.ReferenceText);
                CurrentWorkFlow.RecommendationsViewModel.SaveResults(html);
                html.EndHTML();
            }
        }

        /// <summary>
        /// Stores the chosen language's culture in Settings.Lang, which App.OnStartup applies, and
        /// starts the app again in it.
        /// </summary>
        private void OnLanguage(object sender, RoutedEventArgs e)
        {
            string culture = UILanguages.ToCulture((string)((System.Windows.Controls.MenuItem)sender).Header);
            Settings.Default.Lang = culture;
            CfgSettings.Default.Save();
            App.Relaunch(culture);
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnSupportedPlatforms(object sender, RoutedEventArgs e)
        {
            Locator.SupportedPlatforms.Show();
        }

        private void OnMyProducts(object sender, RoutedEventArgs e)
        {
            new MyProductsListWindow { Owner = this }.ShowDialog();
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            new CfgSettingsMainWindow { Owner = this }.ShowDialog();
        }

        private void OnProxy(object sender, RoutedEventArgs e)
        {
            new ProxyConfigWindow { Owner = this }.ShowDialog();
        }

        private void OnCheckForUpdates(object sender, RoutedEventArgs e)
        {
            CheckForUpdates(true);
        }
        #endregion

        /// <summary>
        /// Downloads the app message and update information; when it is in, each workflow is told
        /// (the OS migration one then reads the WinPE versions from the web).
        /// </summary>
        private void CheckForUpdates(bool userAsked)
        {
            var job = new CheckForUpdates(Assembly.GetExecutingAssembly().GetName().Version.ToString(), new WebRequestParam(WorkFlow.None, false));
            job.SetConnectionInfo(Settings.Default, false);
            job.OnCompleted = (s, e) =>
            {
                foreach (WorkFlowCtrl workFlow in _workFlows)
                {
                    workFlow.AppUpdateDownloadCompleted();
                }
                if (!string.IsNullOrEmpty(job.LastError))
                {
                    if (userAsked) PopupMsg.Show(job.LastError, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    if (!string.IsNullOrEmpty(CustomAppMsg.Message))
                    {
                        PopupMsg.Show(CustomAppMsg.Message, Strings.APP_TITLE);
                    }
                    if (CustomAppMsg.IsUpdateAvailable)
                    {
                        PopupMsg.Show($"{CustomAppMsg.LatestVersion}: {Strings.CHECK_HPDOTCOM_FOR_UPDATE}\n{CustomAppMsg.UpdateUrl}", Strings.APP_TITLE);
                    }
                }
                job.Dispose();
            };
            job.Start();
        }
    }
}
