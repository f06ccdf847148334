using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using System.Diagnostics;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvmlocator</strong> snippet to add ViewModel properties to this
    /// ViewModel class and automatically comment them for better documentation.
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Used to notify about changing current view model.
        /// </summary>
        public static readonly object ChangeWorkFlowToken = new object();

        /// <summary>
        /// Used to notify that analysis of a system is completed.
        /// </summary>
        public static readonly object AnalysisEndToken = new object();

        #region OnOpenClientManagement
        /// <summary>
        /// Created on first access and then cached, so every binding gets the same command
        /// instance.
        /// </summary>
        private RelayCommand _onOpenClientManagementCommand;
        private const string _clientManagementUrl = "https://www.vendor.example/go/clientmanagement";

        public RelayCommand OnOpenClientManagementCommand
        {
            get
            {
                return _onOpenClientManagementCommand ?? (_onOpenClientManagementCommand = new RelayCommand(() =>
                {
                    try
                    {
                        // On .NET Framework a ProcessStartInfo built from a URL goes through the
                        // shell, which opens it with the default handler. Any exception is
                        // swallowed, so a missing handler makes the click do nothing.
                        Process.Start(new ProcessStartInfo(_clientManagementUrl));
                    }
                    catch { }
                }
                                                  ));
            }
        }
        #endregion

        #region IsExportToCsvEnabled
        private bool _isExportToCsvEnabled = false;
        /// <summary>
        /// This is a plain field, so replacing it raises no PropertyChanged. Navigation resets it
        /// to null together with IsExportToCsvEnabled.
        /// </summary>
        public RelayCommand ExportToCsvCommand = null;
        public bool IsExportToCsvEnabled
        {
            get
            {
                return _isExportToCsvEnabled;
            }
            set
            {
                // MVVM Light's Set raises PropertyChanged only when the new value differs from the
                // stored one.
                Set(() => IsExportToCsvEnabled, ref _isExportToCsvEnabled, value);
            }
        }
        #endregion

        #region CurrentViewModel

        private WfBaseViewModel _currentViewModel;

        /// <summary>
        /// Gets or sets the Current View Model.
        /// </summary>
        public WfBaseViewModel CurrentViewModel
        {
            get
            {
                return _currentViewModel;
            }
            set
            {
                Set(() => CurrentViewModel, ref _currentViewModel, value);
            }
        }
        #endregion

        #region AnalyzeImageVisibility
        private Visibility _analyzeImageVisibility;

        /// <summary>
        /// Gets or sets the visibility of the Analyze Image input control.
        /// </summary>
        public Visibility AnalyzeImageVisibility
        {
            get
            {
                return _analyzeImageVisibility;
            }
            set
            {
                Set(() => AnalyzeImageVisibility, ref _analyzeImageVisibility, value);
            }
        }
        #endregion

        #region MigrateOsVisibility
        private Visibility _migrateOsVisibility;

        /// <summary>
        /// Gets or sets the visibility of the OS Migration input control.
        /// </summary>
        public Visibility MigrateOsVisibility
        {
            get
            {
                return _migrateOsVisibility;
            }
            set
            {
                Set(() => MigrateOsVisibility, ref _migrateOsVisibility, value);
            }
        }
        #endregion

        #region DownloadSoftpaqsVisibility
        private Visibility _downloadSoftpaqsVisibility;

        /// <summary>
        /// Gets or sets the visibility of the Download SoftPaqs input control.
        /// </summary>
        public Visibility DownloadSoftpaqsVisibility
        {
            get
            {
                return _downloadSoftpaqsVisibility;
            }
            set
            {
                Set(() => DownloadSoftpaqsVisibility, ref _downloadSoftpaqsVisibility, value);
            }
        }
        #endregion

        #region GetDriversVisibility
        private Visibility _getDriversVisibility;

        /// <summary>
        /// Gets or sets the visibility of the Get Drivers input control.
        /// </summary>
        public Visibility GetDriversVisibility
        {
            get
            {
                return _getDriversVisibility;
            }
            set
            {
                Set(() => GetDriversVisibility, ref _getDriversVisibility, value);
            }
        }
        #endregion


        #region Navigation
        private RelayCommand<string> _onNavigateCommand;

        /// <summary>
        /// Gets or sets the navigation command used to switch between steps of the workflow.
        /// </summary>
        public RelayCommand<string> NavigationCommand
        {
            get
            {
                // Built once and cached. Each run first collapses all four input controls, so
                // exactly one of them is visible when the switch has finished.
                return _onNavigateCommand ?? (_onNavigateCommand = new RelayCommand<string>((string s) =>
                {
                    // Need to reset these in case the summary was displayed.
                    IsExportToCsvEnabled = false;
                    ExportToCsvCommand = null;

                    AnalyzeImageVisibility = Visibility.Collapsed;
                    MigrateOsVisibility = Visibility.Collapsed;
                    DownloadSoftpaqsVisibility = Visibility.Collapsed;
                    GetDriversVisibility = Visibility.Collapsed;

                    var locator = new ViewModelLocator();
                    // An unrecognised or null step name falls through to the default branch, which
                    // shows Analyze Image, the same state the constructor sets up.
                    switch(s)
                    {
                        case "AnalyzeImage":
                            {
                                CurrentViewModel = locator.WfAnalyzeImageViewModel;
                                AnalyzeImageVisibility = Visibility.Visible;
                                break;
                            }
                        case "MigrateOs":
                            {
                                CurrentViewModel = locator.WfMigrateOsViewModel;
                                MigrateOsVisibility = Visibility.Visible;
                                break;
                            }
                        case "DownloadSoftpaqs":
                            {
                                CurrentViewModel = locator.WfDownloadSoftpaqsViewModel;
                                DownloadSoftpaqsVisibility = Visibility.Visible;
                                break;
                            }
                        case "GetDrivers":
                            {
                                CurrentViewModel = locator.WfGetDriversViewModel;
                                GetDriversVisibility = Visibility.Visible;
                                break;
                            }
                        default:
                            {
                                CurrentViewModel = locator.WfAnalyzeImageViewModel;
                                AnalyzeImageVisibility = Visibility.Visible;
                                break;
                            }

                    }

                    // This is a temporary hack to notify all controls that the view model is changed.
                    // The proper way would be to make all view models Singleton and let each control directly subscribe to messages.
                    // However, doing so leads to multiple subscriptions when controls become visible/invisible for more than once.

                    Messenger.Default.Send(this, ChangeWorkFlowToken);
                }));
            }
        }
        #endregion

        /// <summary>
        /// Sets up the same starting state as the default navigation branch but sends no
        /// ChangeWorkFlowToken message.
        /// </summary>
        public MainViewModel()
        {
            var locator = new ViewModelLocator();

            CurrentViewModel = locator.WfAnalyzeImageViewModel;
            AnalyzeImageVisibility = Visibility.Visible;
            MigrateOsVisibility = Visibility.Collapsed;
            DownloadSoftpaqsVisibility = Visibility.Collapsed;
            GetDriversVisibility = Visibility.Collapsed;
        }
    }
}
