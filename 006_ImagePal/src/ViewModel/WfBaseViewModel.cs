using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using HPIAResources;
using ImagePal.Interfaces;
using ImagePal.Properties;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Base of the four workflows' view models: the target the workflow analyzes, the Analyze
    /// command that hands it to the workflow's controller, and the state of the selection area and
    /// result tabs that the views and the controller share.
    /// </summary>
    public abstract class WfBaseViewModel : ViewModelBase
    {
        public static readonly ViewModelLocator Locator = new ViewModelLocator();

        /// <summary>
        /// True while the supported platforms tab, which every workflow view shows, is the
        /// selected one.
        /// </summary>
        public static bool IsSupportedPlatformsTabSelected { get; set; }

        private string _targetText;
        private int _targetSelectedIndex;
        private bool _canAnalyze = true;
        private bool _isAnalysisCompleted;
        private bool _isExpanderExpanded = true;
        private Visibility _collapsedSummaryVisibility = Visibility.Collapsed;
        private Visibility _expandedSelectionVisibility = Visibility.Visible;

        /// <summary>
        /// The target starts as the /TargetFile: of the command line, else this computer.
        /// </summary>
        protected WfBaseViewModel()
        {
            _targetText = string.IsNullOrEmpty(Settings.Default.TargetFile) ? Strings.CONFIGURATION_SOURCE_THIS_COMPUTER : Settings.Default.TargetFile;
            AnalyzeCommand = new RelayCommand(() => WorkflowControl?.Analyze(), () => CanAnalyze && WorkflowControl != null);
        }

        /// <summary>
        /// The controller of this workflow; it sets itself here when it is created.
        /// </summary>
        public IWorkflowCtrl WorkflowControl { get; set; }

        public ICommand AnalyzeCommand { get; }

        public string TargetText
        {
            get { return _targetText; }
            set { Set(() => TargetText, ref _targetText, value); }
        }

        /// <summary>
        /// The index of the target in the view's list; -1 when none is selected.
        /// </summary>
        public int TargetSelectedIndex
        {
            get { return _targetSelectedIndex; }
            set { Set(() => TargetSelectedIndex, ref _targetSelectedIndex, value); }
        }

        public bool CanAnalyze
        {
            get { return _canAnalyze; }
            set { Set(() => CanAnalyze, ref _canAnalyze, value); }
        }

        public bool IsAnalysisCompleted
        {
            get { return _isAnalysisCompleted; }
            set { Set(() => IsAnalysisCompleted, ref _isAnalysisCompleted, value); }
        }

        public bool IsExpanderExpanded
        {
            get { return _isExpanderExpanded; }
            set { Set(() => IsExpanderExpanded, ref _isExpanderExpanded, value); }
        }

        /// <summary>
        /// The result tab last selected in this workflow's view; -1 when none has been.
        /// </summary>
        public int LastSelectedTabIndex { get; set; } = -1;

        public Visibility CollapsedSummaryVisibility
        {
            get { return _collapsedSummaryVisibility; }
            set { Set(() => CollapsedSummaryVisibility, ref _collapsedSummaryVisibility, value); }
        }

        public Visibility ExpandedSelectionVisibility
        {
            get { return _expandedSelectionVisibility; }
            set { Set(() => ExpandedSelectionVisibility, ref _expandedSelectionVisibility, value); }
        }
    }
}
