/*
 * Drives the create-driver-pack workflow: the user picks a product and an OS from lists kept in
 * step with each other, analysis builds one reference-file request per system ID of that product,
 * and the returned XML becomes the rows of UpdatesList. Later recommendation messages enrich those
 * rows with driver flags, download state, advisories and prerequisites. The grid shows a snapshot
 * of UpdatesList filtered by the Latest/All choice and the search text, and that same snapshot
 * feeds the download count, the CSV export and the HTML report. After a download, a driver pack is
 * built and compressed. A finished callback on a worker thread then moves the archive and deletes
 * the build folder, using the path fields that Solutions_Downloaded set and sharing one lock with
 * Compress.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Properties;
using ImagePal.Common;
using IXVEVO.Library;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Data;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Members such as SupportedOSList, SupportedProductList, ProductSearchString,
    /// IsExpanderExpanded and LastSelectedTabIndex are used here but declared in the
    /// ProductListSearchViewModel base, whose search and OS-filter commands this class overrides.
    /// </summary>
    public class WfGetDriversViewModel : ProductListSearchViewModel
    {
        private const string DATE_FORMAT = "yyyy-mm-dd_hh-mm-ss";
        /// <summary>
        /// Backing fields for the selection. ExecuteOnClearOSFilterCommand writes them directly so
        /// that it can clear both without running the setters' messaging and tab resets twice.
        /// </summary>
        private ProductInfo selectedProduct;
        private OSInfo selectedOS;
        /// <summary>
        /// Every row produced by the last analysis, drivers and non-drivers alike. The views, the
        /// download list and the button label are all worked out from it on demand rather than
        /// stored.
        /// </summary>
        private ObservableCollection<ExtendedUpdateInfo> updatesList;
        private Visibility stepVisibility;
        /// <summary>
        /// Rebuilt on every analysis by GenerateReferenceRequestsFromSelectedItems, which disposes
        /// the previous instance first. The same object is handed to other view models in the
        /// DriverPackDoAnalysisMessage.
        /// </summary>
        private ReferenceFileRequestList referenceFileRequests;

        private RelayCommand onAnalyzeCommand;
        private RelayCommand onSelectColumnHeaderCommand;
        private RelayCommand onUpdateListItemSelectionChangeCommand;
        private RelayCommand<bool> onSelectAllToggleCommand;
        private RelayCommand<string> onSearchUpdateFilterCommand;
        private RelayCommand<string> onRadioButtonUpdateFilterCommand;
        private RelayCommand<DataGrid> onSaveAsCSVCommand;
        /// <summary>
        /// Tri-state header check box: true when every visible row is selected, false when none is,
        /// and null for a partial selection, as set in
        /// ExecuteOnUpdateListItemSelectionChangeCommand.
        /// </summary>
        private Nullable<bool> areAllSoftpaqsSelected = false;
        private System.Windows.Visibility collapsedMessageVisibility = Visibility.Collapsed;
        protected string softpaqSearchString = string.Empty;
        /// <summary>
        /// Chooses between showing only latest driver rows and showing all driver rows. Any radio
        /// tag other than "Latest" switches it to All.
        /// </summary>
        private WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;

        private RelayCommand onOsDropDownOpenedCommand;

        /// <summary>
        /// These three paths are written by Solutions_Downloaded and read later by
        /// Compressor_finishedCallback on a thread-pool thread, so they describe only the most
        /// recent pack being built.
        /// </summary>
        private string driverPackDir;
        private string driverPackInitArchive;
        private string driverPackArchive;

        private ListCollectionView contextualOSList;

        /// <summary>
        /// A value of -1 means no OS entry is selected. ExecuteOnClearOSFilterCommand puts it back
        /// to -1 without raising a change.
        /// </summary>
        private int _selectedOsIndex = -1;
        private Visibility _latestLegendVisibility = Visibility.Hidden;
        /// <summary>
        /// Serialises Compress, which changes and restores the process current directory, with the
        /// finished callback that moves the archive and deletes the build folder.
        /// </summary>
        private readonly object _driverPackDirLock = new object();

        private SummaryBaseViewModel _summaryViewModel;
        private RecommendationsGetDriversViewModel _recommendationsViewModel;
        private AdvisoriesViewModel _advisoriesViewModel;

        /// <summary>
        /// Joins the driver pack folder resource string and the given name with an underscore. For
        /// example, a folderName of "X" gives "&lt;SDM_DRIVER_PACK_FOLDER&gt;_X".
        /// </summary>
        public string DownloadFolderFormat (string folderName)
        {
            return string.Format("{0}_{1}", Strings.SDM_DRIVER_PACK_FOLDER, folderName);
        }

        public List<ImageInfo.ExtendedRecommendations> RecommendationsList;
        
        /// <summary>
        /// Passed to DPBJob.BuildDriverPack and used as the last folder level under driverPackDir,
        /// where the compressor looks for the built pack.
        /// </summary>
        public string ActiveOSBitness
        {
            get;
            set;
        }

        /// <summary>
        /// Used together with ActiveOSBitness to form driverPackDir\ActiveSystemID\ActiveOSBitness,
        /// the folder that gets compressed.
        /// </summary>
        public string ActiveSystemID
        {
            get;
            set;
        }

        /// <summary>
        /// Every assignment in this class sets it to false: on a product or OS change, on
        /// Initialize and after analysis.
        /// </summary>
        public bool ResetOnTabSwitch
        {
            get;
            set;
        }

        public ProductInfo SelectedProduct
        {
            get
            {
                return this.selectedProduct;
            }

            // The order matters. The field is stored first because SyncSelectedProductAndOS and
            // the filter lambda read the property. Reassigning the OS filter makes the view
            // re-evaluate which OSes the new product supports. The old rows are then dropped and
            // the result tabs reset, so nothing from the previous product survives.
            set
            {
                this.selectedProduct = value;
                SyncSelectedProductAndOS();
                // Assigning a new Filter forces the ListCollectionView to refresh. Without this
                // step, the OS drop-down would keep showing the previous product's OSes.
                ChangeContextualFilter();
                ResetOnTabSwitch = false;
                Messenger.Default.Send(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"), "GetDriverClearSelectComponentMultiSelect");
                UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                RaisePropertyChanged("ContextualOSList");
                RaisePropertyChanged("SelectedProduct");
                ResetTabs();
            }
        }

        public OSInfo SelectedOS
        {
            get
            {
                return this.selectedOS;
            }
            set
            {
                // Unlike the product setter, this one does not rebuild the OS filter, because that
                // filter depends only on the selected product.
                this.selectedOS = value;
                SyncSelectedProductAndOS();
                ResetOnTabSwitch = false;
                RaisePropertyChanged("SelectedOS");
                Messenger.Default.Send(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"), "GetDriverClearSelectComponentMultiSelect");
                UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                ResetTabs();
            }
        }


        public int SelectedOSIndex
        {
            get
            {
                return _selectedOsIndex;
            }
            set
            {
                // MvvmLight Set raises PropertyChanged only when the new index differs from the
                // stored one.
                Set(() => this.SelectedOSIndex, ref _selectedOsIndex, value);
            }
        }
        public string ArchiveBaseName { get; set; }

        public ListCollectionView ContextualOSList
        {
            get
            {
                // The view is created the first time it is read, so bindings never get null.
                // OnTMDSupportedProductListInitialized rebuilds it when the supported product data
                // finishes loading.
                if (contextualOSList == null)
                {
                    InitializeContextualOSList();
                }

                return contextualOSList;
            }

            set
            {
                contextualOSList = value;
                RaisePropertyChanged("ContextualOSList");
            }
        }

        public string SoftpaqSearchString
        {
            get { return softpaqSearchString; }
            set
            {
                softpaqSearchString = value;
                RaisePropertyChanged("SoftpaqSearchString");
            }
        }

        public ObservableCollection<ExtendedUpdateInfo> UpdatesList
        {
            get
            {
                // Created the first time it is read. ResetUpdateListAndAdvisories sets the
                // property to null, and the next read returns a fresh empty collection instead of
                // null.
                return updatesList ?? (updatesList = new ObservableCollection<ExtendedUpdateInfo>());
            }

            set
            {
                // Every property listed below is worked out from this collection, so each one is
                // re-announced whenever the collection object is replaced.
                updatesList = value;
                RaisePropertyChanged("UpdatesList");
                RaisePropertyChanged("LatestUpdatesList");
                RaisePropertyChanged("DriverUpdatesList");
                RaisePropertyChanged("UpdatesListCollectionView");
                RaisePropertyChanged("DownloadRequestList");
                RaisePropertyChanged("DownloadButtonLabel");
            }
        }

        public ListCollectionView UpdatesListCollectionView
        {
            get
            {
                // Each read builds a new view over a copied list of the filtered rows, so the view
                // does not track later changes to updatesList. Callers must raise
                // "UpdatesListCollectionView" to make a binding fetch a fresh copy.
                return new ListCollectionView(new List<ExtendedUpdateInfo>(GetFilteredUpdatesList()));
            }

            set
            {
                // The setter replaces the contents of the existing collection instead of swapping
                // the object. Items that are not ExtendedUpdateInfo are skipped. When updatesList
                // has never been created, the setter does nothing at all.
                if (updatesList != null)
                {
                    updatesList.Clear();

                    foreach (object o in value)
                    {
                        ExtendedUpdateInfo info = o as ExtendedUpdateInfo;
                        if (info != null)
                        {
                            updatesList.Add(info);
                        }
                    }

                    // We need to raise a property changed on the ObservableCollection in case the
                    // caller binds directly with it rather than calling UpdatesListCollectionView
                    RaisePropertyChanged("UpdatesList");
                    RaisePropertyChanged("UpdatesListCollectionView");
                    RaisePropertyChanged("DownloadRequestList");
                    RaisePropertyChanged("DownloadButtonLabel");
                }
            }
        }

        public List<ExtendedUpdateInfo> DownloadRequestList
        {
            get
            {
                // Only rows that are selected and also pass the current filter and search are
                // returned. For example, with 10 rows selected and a search that hides 4 of them,
                // the list holds 6, and hidden selections are not downloaded.
                return new List<ExtendedUpdateInfo>(GetFilteredUpdatesList().Where(i => i.IsSelected));
            }
        }

        private IEnumerable<ExtendedUpdateInfo> GetFilteredUpdatesList()
        {
            // The query is deferred, so every enumeration re-reads UpdatesList and
            // SoftpaqSearchString. Rows with IsDriver false never appear under either filter.
            IEnumerable<ExtendedUpdateInfo> seedList;

            switch (updatesListCollectionViewFilter)
            {
                case WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest:
                    seedList = UpdatesList.Where(i => i.IsDriver && i.IsLatest);
                    break;
                default:
                    seedList = UpdatesList.Where(i => i.IsDriver);
                    break;
            }

            if (seedList != null && !string.IsNullOrEmpty(SoftpaqSearchString))
            {
                // Case-insensitive substring match on name, category, release type, vendor,
                // version, ID, or any supported product. A row with a null SupportedProducts list
                // can still match on the other fields. For example, a search for "audio" keeps a
                // row whose Category contains "Audio".
                seedList = seedList.Where(x => x.Name.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               x.Category.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               x.ReleaseType.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               x.Vendor.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               x.Version.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               x.Id.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                                               (x.SupportedProducts != null && x.SupportedProducts.Find(y => y.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) != null));
            }

            return seedList;
        }

        public string DownloadButtonLabel
        {
            get
            {
                int count = DownloadRequestList.Count();

                // With no selected visible rows, the label is the plain download text. With three,
                // it becomes "<DOWNLOAD> (3)".
                return count == 0 ? Strings.DOWNLOAD : string.Format("{0} ({1})", Strings.DOWNLOAD, count);
            }
        }

        public bool IsReadyToAnalyze
        {
            get
            {
                // Analysis needs both a product and an OS. SyncSelectedProductAndOS raises this
                // property after either one changes.
                return selectedOS != null && SelectedProduct != null;
            }
        }

        public Nullable<bool> AreAllSoftpaqsSelected
        {
            get
            {
                return areAllSoftpaqsSelected;
            }
            set
            {
                areAllSoftpaqsSelected = value;
                RaisePropertyChanged("AreAllSoftpaqsSelected");
            }
        }

        public Visibility CollapsedMessageVisibility
        {
            get
            {
                return collapsedMessageVisibility;
            }
            set
            {
                collapsedMessageVisibility = value;
                RaisePropertyChanged("CollapsedMessageVisibility");
            }
        }

        public Visibility StepVisibility
        {
            get
            {
                return this.stepVisibility;
            }

            set
            {
                stepVisibility = value;
                RaisePropertyChanged("StepVisibility");
            }
        }

        public Visibility LatestLegendVisibility
        {
            get
            {
                return _latestLegendVisibility;
            }

            set
            {
                Set(() => this.LatestLegendVisibility, ref _latestLegendVisibility, value);
            }
        }

        public RelayCommand OnAnalyzeCommand
        {
            get
            {
                // Each command is created on first access and cached in its field, so the same
                // instance is handed to every binding.
                return onAnalyzeCommand ?? (onAnalyzeCommand = new RelayCommand(() =>
                {
                    ExecuteOnAnalyzeCommand();
                }));
            }

        }

        public RelayCommand SelectColumnHeadersCommand
        {
            get
            {
                return onSelectColumnHeaderCommand ?? (onSelectColumnHeaderCommand = new RelayCommand(() =>
                {
                    Utilities.ExecuteOnSelectColumnHeadersCommand();
                }));
            }

        }

        public RelayCommand UpdateListItemSelectionChangeCommand
        {
            get
            {
                return onUpdateListItemSelectionChangeCommand ?? (onUpdateListItemSelectionChangeCommand = new RelayCommand(() =>
                {
                    ExecuteOnUpdateListItemSelectionChangeCommand();
                }));
            }

        }

        public RelayCommand<bool> OnSelectAllToggleCommand
        {
            get
            {
                return onSelectAllToggleCommand ?? (onSelectAllToggleCommand = new RelayCommand<bool>((bool isChecked) =>
                {
                    ExecuteOnSelectAllToggleCommand(isChecked);
                }));
            }
        }
        public RelayCommand<string> SearchUpdateListFilterCommand
        {
            get
            {
                return onSearchUpdateFilterCommand ?? (onSearchUpdateFilterCommand = new RelayCommand<string>((string str) =>
                {
                    ExecuteSearchSoftpaqListCommand(str);
                }));
            }
        }
        public RelayCommand<string> RadioButtonUpdateFilterCommand
        {
            get
            {
                return onRadioButtonUpdateFilterCommand ?? (onRadioButtonUpdateFilterCommand = new RelayCommand<string>((string tag) =>
                {
                    ExecuteOnRadioButtonUpdateFilterCommand(tag);
                }));
            }
        }
        public RelayCommand<DataGrid> SaveAsCSVCommand
        {
            get
            {
                return onSaveAsCSVCommand ?? (onSaveAsCSVCommand = new RelayCommand<DataGrid>((DataGrid dg) =>
                {
                    ExecuteOnSaveAsCSVCommand(dg);
                }));
            }
        }

        public RelayCommand OsDropDownOpenedCommand
        {
            get
            {
                return onOsDropDownOpenedCommand ?? (onOsDropDownOpenedCommand = new RelayCommand(() =>
                {
                    CheckSupportedPlatformList();
                }));
            }
        }

        private void CheckSupportedPlatformList()
        {
            // A download is started only when the supported product list is missing or empty, and
            // only when a repository is configured or the recommendations download service reports
            // that it can download. In all other cases the call does nothing.
            if (SupportedProductList == null || SupportedProductList.Count < 1)
            {
                // only in live mode do we auto download when dropdown is selected vs. search field is changed (the search field is hidden in these cases)
                if (Settings.Default.UseRepository || Locator.RecommendationsGetDrivers.DownloadSolutionSrv.CanDownload())
                {
                    Locator.SupportedPlatforms.Service.Download(false);
                }
            }
        }

        public WfGetDriversViewModel()
        {
            // This is used to determine if selecting a product or OS should reload the supported product or OS lists
            SupportedOSList.CollectionChanged += SupportedOSList_CollectionChanged;

            // Used to detect when a search query results in a reload of SupportedProductList
            ProductListSearchViewModel.SearchResultsChanged += TabMainDriverPackViewModel_SearchResultsChanged;

            _summaryViewModel = Locator.SummaryGetDrivers;
            _recommendationsViewModel = Locator.RecommendationsGetDrivers;
            _advisoriesViewModel = Locator.GetDriversAdvisories;

            // If SupportedProductListDownLoader starts downloading after we've initialized, we want
            // to know, so we can update OSList when done
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnTMDSupportedProductListInitialized, false);

            // Makes sure later code can read ManageUpdate without a null check.
            if (Settings.Default.ManageUpdate == null)
            {
                Settings.Default.ManageUpdate = new ManageUpdateSettings();
            }
        }

        protected override void OnSearchTextCommand(string s)
        {
            // The platform list is checked before the search is applied, so an empty list triggers
            // a download first.
            CheckSupportedPlatformList();
            // Don't reset combo box on expand/collapse
            if (ProductSearchString != s)
            {

                base.OnSearchTextCommand(s);
                SelectedProduct = null;
            }
        }

        private void OnTMDSupportedProductListInitialized(NotificationMessage obj)
        {
            // download complete
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        InitializeContextualOSList();
                    }));

                return;
            }

            InitializeContextualOSList();
        }

        private void TabMainDriverPackViewModel_SearchResultsChanged()
        {
            RaisePropertyChanged("ContextualOSList");
        }

        /// <summary>
        /// Removes both event subscriptions if the instance is ever collected. No other cleanup
        /// happens here.
        /// </summary>
        ~WfGetDriversViewModel()
        {
            // Do manual disposal if viewmodel gets garbage collected
            SupportedOSList.CollectionChanged -= SupportedOSList_CollectionChanged;
            ProductListSearchViewModel.SearchResultsChanged -= TabMainDriverPackViewModel_SearchResultsChanged;
        }

        private void SupportedOSList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("ContextualOSList");
        }

        /// <summary>
        /// Hides the base Initialize with "new", so this version runs only when it is called
        /// through this type. After base setup, it clears the product, the OS and the results.
        /// </summary>
        public new void Initialize()
        {
            base.Initialize(); 
            ResetOnTabSwitch = false;
            ExecuteOnClearOSFilterCommand(false);
        }

        private void ResetUpdateListAndAdvisories()
        {
            UpdatesList = null;
            // Other view models listening for "ClearCreateDriverPackAdvisories" empty their
            // advisory lists. Setting UpdatesList to null raises all of the list's dependent
            // properties.
            Messenger.Default.Send(new NotificationMessage("ClearCreateDriverPackAdvisories"));
        }

        private void InitializeContextualOSList()
        {
            // Wraps SupportedOSList itself, so changes to that collection show up in the view.
            // Entries are ordered by SupportedOSID, highest first, and the product filter is then
            // applied.
            ContextualOSList = new ListCollectionView(SupportedOSList);
            ContextualOSList.SortDescriptions.Add(new SortDescription("SupportedOSID", ListSortDirection.Descending));
            ChangeContextualFilter();
        }

        private void ChangeContextualFilter()
        {
            // If no product is selected, no problem filtering on OS as there are no children to filter
            ContextualOSList.Filter = (o =>
            {
                OSInfo osInfo = o as OSInfo;

                if (SelectedProduct == null)
                {
                    return true;
                }

                if (osInfo == null)
                {
                    return false;
                }

                foreach (OSInfo supported in SelectedProduct.OSList)
                {
                    if (osInfo.SupportedOSID == supported.SupportedOSID)
                    {
                        return true;
                    }
                }

                return false;
            });
        }

        public override void ExecuteOnClearOSFilterCommand(bool raiseSelectedOsFilterPropertyChanged = false)
        {
            // The base is called with true whatever argument this method receives. The fields are
            // then cleared directly, and the sync and reset steps run once instead of once per
            // setter.
            base.ExecuteOnClearOSFilterCommand(true);
            _selectedOsIndex = -1;
            selectedOS = null;
            selectedProduct = null;
            SyncSelectedProductAndOS();
            ChangeContextualFilter();

            ResetUpdateListAndAdvisories();
            ResetTabs();
        }

        /// <summary>
        /// True only while the All radio button is in effect. The default and "Latest" both give
        /// false.
        /// </summary>
        public bool IsUpdateListTagAll()
        {
            return updatesListCollectionViewFilter == WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All;
        }

        private void SyncSelectedProductAndOS()
        {
            // Marks exactly one OS in the product's own OSList as selected. For example, with
            // OSList IDs A, B and C and OS B selected, only B ends up with IsSelected true. When
            // either selection is missing, the old results are cleared instead.
            if (SelectedProduct != null && SelectedOS != null)
            {
                // Update OS instances in selected product list to the ones selected by user
                // This allows us to iterate over a product's OSList, rather than iterating over the 
                // domain separately
                foreach (OSInfo info in SelectedProduct.OSList)
                {
                    info.IsSelected = info.SupportedOSID == SelectedOS.SupportedOSID;
                }
            }
            else
            {
                ResetUpdateListAndAdvisories();
            }

            RaisePropertyChanged("SelectedProduct");
            RaisePropertyChanged("IsReadyToAnalyze");
        }

        private void ExecuteOnAnalyzeCommand()
        {
            // Clearing the search text on the recommendations tab and the header check box means a
            // new analysis starts with no leftover filter or selection state.
            Locator.RecommendationsGetDrivers.LastSearchText = string.Empty;
            AreAllSoftpaqsSelected = false;
            // Without internet access and without a repository, analysis can go on only when both
            // the local reference option and the local KB option are on. If either one is off, the
            // user sees the connection error and nothing is analysed.
            if (!WebDownloadJob.HasInternetConnection(Settings.Default.ProxyURL, Settings.Default.ProxyPort,
                    Settings.Default.ProxyUser, Settings.Default.ProxyPassword, Settings.Default.ProxyDomain)
                && !Settings.Default.UseRepository    )
            {
                if (!Settings.Default.UseLocalRef || !Settings.Default.UseLocalKB)
                {
                    PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED,
                        Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Information, ExitCode.ERROR_BAD_ENVIRONMENT);
                    return;
                }
            }

            // WaitCursor is disposed at the end of the block, which restores the cursor even if
            // loading the reference files throws.
            using (new WaitCursor())
            {
                GenerateReferenceRequestsFromSelectedItems();

                List<ExtendedUpdateInfo> recommendationList = new List<ExtendedUpdateInfo>();

                // Returns one XML document per request. Entries whose document is null are
                // skipped, so one system ID that fails does not block the others.
                Dictionary<ReferenceFileRequest, XmlDocument> referenceFileList = referenceFileRequests.GetReferenceFiles(WorkFlow.DriverPack);

                if (referenceFileList != null)
                {
                    foreach (KeyValuePair<ReferenceFileRequest, XmlDocument> kvp in referenceFileList)
                    {
                        if (kvp.Value != null)
                        {
                            recommendationList.AddRange(kvp.Key.CreateUpdatesList(kvp.Value));
                        }
                    }
                }

                // When nothing comes back, UpdatesList is left as it was. Selecting the product or
                // OS has already replaced it with an empty collection.
                if (recommendationList.Count > 0)
                {
                    // Sort packages by name
                    recommendationList = new List<ExtendedUpdateInfo>(recommendationList.OrderBy(f => f.Name));
                    UpdatesList = new ObservableCollection<ExtendedUpdateInfo>(Utilities.DedupExtendedUpdateInfoList(recommendationList));
                    RaisePropertyChanged("UpdatesList");
                }
            }

            // These steps run even when no rows came back. They collapse the selection panel, hide
            // the step guidance and show the collapsed-state message.
            CollapsedMessageVisibility = Visibility.Visible;
            IsExpanderExpanded = false;
            StepVisibility = Visibility.Collapsed;
            ResetOnTabSwitch = false;

            // Hands the product and the request list to the listeners that carry out the analysis.
            // AddRecommendationsToUpdatesList is what later merges the results into the rows.
            Messenger.Default.Send(new DriverPackDoAnalysisMessage()
            {
                SelectedProduct = SelectedProduct,
                Requests = referenceFileRequests
            });
        }

        private void ExecuteSearchSoftpaqListCommand(string str)
        {
            // Setting the string alone refreshes only the search box. The snapshot view and the
            // button label also have to be raised, because they are computed on read.
            SoftpaqSearchString = str;
            RaisePropertyChanged("UpdatesListCollectionView");
            RaisePropertyChanged("DownloadButtonLabel");
            RaisePropertyChanged("UpdatesList");
        }

        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            if (tag == "Latest")
            {
                updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;
                // The legend is hidden in Latest mode and shown in All mode, where latest and
                // older rows appear together.
                LatestLegendVisibility = Visibility.Hidden;
            }
            else
            {
                updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All;
                LatestLegendVisibility = Visibility.Visible;
            }

            // The listener for "DriverPackRbDPUpdateFilterChanged" is told that the filter mode
            // changed. The message body is empty.
            Messenger.Default.Send(new NotificationMessage(string.Empty), "DriverPackRbDPUpdateFilterChanged");

            RaisePropertyChanged("UpdatesListCollectionView");
            RaisePropertyChanged("DownloadButtonLabel");
            RaisePropertyChanged("UpdatesList");
        }

        private void GenerateReferenceRequestsFromSelectedItems()
        {
            // Any previous request list is disposed before a new one replaces it. When the product
            // or OS is missing, the method returns an empty list, so the analysis that follows
            // finds no reference files.
            if (referenceFileRequests == null)
            {
                referenceFileRequests = new ReferenceFileRequestList();
            }
            else
            {
                referenceFileRequests.Dispose();
                referenceFileRequests = new ReferenceFileRequestList();
            }

            if (SelectedProduct == null || SelectedOS == null)
            {
                return;
            }

            OSInfo selectedOs = SelectedOS;

            // One request is made per system ID of the product, all sharing the selected OS. For
            // example, a product with two system IDs gives two requests.
            foreach (string systemID in SelectedProduct.SystemIdList)
            {
                // The platform ID, BIOS and OS bitness are passed as empty strings to both the
                // constructor and the target XML.
                string platFormID = string.Empty;
                string bios = string.Empty;
                string osBitness = string.Empty;

                ReferenceFileRequest referenceRequest = new ReferenceFileRequest(systemID, SelectedProduct.SystemFamily, selectedOs.OSVersion, selectedOs.OSArchitecture, selectedOs.OSDescription,
                    platFormID, selectedOs.ReleaseID, selectedOs.OSBranch, SelectedProduct.ProductID, SelectedProduct.Name, SelectedProduct.SelectedOSList);

                referenceRequest.CreateTargetXml(systemID, SelectedProduct.Name, SelectedProduct.SystemFamily, selectedOs.OSDescription, selectedOs.OSVersion, bios,
                    selectedOs.OSArchitecture, platFormID, osBitness, selectedOs.ReleaseID);

                referenceFileRequests.Add(referenceRequest);
            }

            RaisePropertyChanged("ReferenceFilesList");

        }

        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            // Compares selected visible rows with all visible rows. For example, with 5 visible
            // rows, 5 selected gives true, 0 gives false and 2 gives null. Selections hidden by
            // the filter are not counted.
            IEnumerable<ExtendedUpdateInfo> filteredUpdatesList = GetFilteredUpdatesList();

            if (DownloadRequestList.Count == 0)
            {
                AreAllSoftpaqsSelected = false;
            }
            else if (DownloadRequestList.Count == filteredUpdatesList.Count())
            {
                AreAllSoftpaqsSelected = true;
            }
            else
            {
                AreAllSoftpaqsSelected = null;
            }

            RaisePropertyChanged("DownloadButtonLabel");
            RaisePropertyChanged("UpdatesList");
        }

        /// <summary>
        /// Command for export to CSV button on download highlights page
        /// </summary>
        public void ExecuteOnSaveAsCSVCommand(DataGrid dg)
        {
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV started");
            // An empty or null file name, such as from a cancelled dialog, skips the export. The
            // "completed" log line is still written after cancel, success or failure.
            string filename = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, "driverpack");

            if (!string.IsNullOrEmpty(filename))
            {
                StringBuilder sb = new StringBuilder();

                try
                {
                    // Headers
                    List<string> fields = new List<string>(GetReportHeadersArray(dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, false, true));
                    sb.AppendLine(string.Join(",", fields));
                    fields.Clear();

                    // Data
                    foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
                    {
                        if (info != null)
                        {
                            AddDataToCSVStringBuilderInColumnDisplayOrder(sb, fields, orderedColumns, info);
                        }
                    }

                    ReportCSV.WriteAllText(filename, sb.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV failed: {0}", ex.Message);
                    ImageInfo.PopupMsg.Show(string.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message),
                        Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.ERROR_COULD_NOT_CREATE_FILE);
                }
            }

            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV completed");
        }

        /// <summary>
        /// orderedColumns receives the visible headed columns in display order, and the row writers
        /// walk it so that cells match headers. sortColumn is the last such column with a sort
        /// direction. Any exception stops the walk and returns the headers gathered so far.
        /// </summary>
        public string[] GetReportHeadersArray(DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool cvsMode = false)
        {
            List<string> headers = new List<string>();
            orderedColumns = new List<DataGridColumn>();
            sortColumn = null;
            try
            {
                // Columns are walked in display order, not declaration order, so the export
                // follows how the user rearranged the grid. Hidden columns, and columns with no
                // header (the select check box), are skipped.
                for (int i = 0; i < dg.Columns.Count; i++)
                {
                    DataGridColumn column = dg.ColumnFromDisplayIndex(i);

                    if (column.Visibility == Visibility.Visible && column.Header != null)
                    {
                        // A header element with a non-empty string Tag is reported by its Tag,
                        // such as the downloaded column. Any other header is reported by its
                        // ToString text.
                        if (column.Header is FrameworkElement && (column.Header as FrameworkElement).Tag is string && !string.IsNullOrEmpty((string)(column.Header as FrameworkElement).Tag))
                        {
                            headers.Add((column.Header as FrameworkElement).Tag.ToString());
                        }
                        else
                        {
                            headers.Add(column.Header.ToString());

                            if (column.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                            {
                                // When SoftPaq info is not combined into one cell, four extra
                                // headers follow it, for the link, the release notes, the CVA link
                                // and the UWP flag.
                                if (!combineSoftpaqInfo)
                                {
                                    headers.Add(Strings.LIST_HDR_SOFTPAQ_LINK);
                                    headers.Add(Strings.RELEASE_NOTES);
                                    headers.Add(Strings.LIST_HDR_CVA_LINK);
                                    headers.Add(Strings.APP_TYPE_UWP);
                                }

                                // In HTML mode, a header cell of non-breaking space entities
                                // follows SoftPaq. It lines up with the colspan="2" cell that
                                // AddHtmlDataToStringBuildInColOrder writes for that column.
                                if (!cvsMode)
                                {
                                    headers.Add(
                                        "&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                                }
                            }
                            else if (!cvsMode)
                            {
                                // Name, platforms, OS version and category also span two cells in
                                // the HTML rows, so each gets the same padding cell in HTML mode.
                                if (column.Header.ToString() == Strings.LIST_HDR_NAME ||
                                    column.Header.ToString() == Strings.SUPPORTED_PLATFORMS ||
                                    column.Header.ToString() == Strings.OS_VERSION ||
                                    column.Header.ToString() == Strings.CATEGORY)
                                {
                                    headers.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp");
                                }
                            }
                        }

                        orderedColumns.Add(column);

                        if (column.SortDirection.HasValue)
                        {
                            sortColumn = column;
                        }

                    }
                }
            }
            catch
            {
                // Eat the exception, just return headers as is
            }

            return headers.ToArray();
        }

        private List<ExtendedUpdateInfo> SortUpdatesListPerUI(DataGridColumn sortColumn)
        {
            // Sorts a copy of the filtered snapshot, so neither UpdatesList nor the grid's own
            // order is changed. When no sort column is known, or its header matches no branch
            // below, the filtered order is returned.
            List<ExtendedUpdateInfo> ExtendedUpdateInfoList = new List<ExtendedUpdateInfo>((IEnumerable<ExtendedUpdateInfo>)(UpdatesListCollectionView.SourceCollection));

            if (sortColumn != null && sortColumn.SortDirection != null)
            {
                // A factor of 1 keeps ascending order, and -1 reverses each comparison for
                // descending order.
                int sortFactor = sortColumn.SortDirection == ListSortDirection.Ascending ? 1 : -1;

                if (sortColumn.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        // Null names sort first when ascending and last when descending. For
                        // example, ascending with x.Name null and y.Name "A" returns -1, while
                        // descending returns 1.
                        return ((x.Name == null && y.Name == null) ? 0 : ((x.Name == null) ? -1 * sortFactor : ((y.Name == null) ? sortFactor : x.Name.CompareTo(y.Name) * sortFactor)));
                    });
                }
                else if (sortColumn.Header is FrameworkElement && (sortColumn.Header as FrameworkElement).Tag is string &&
                    (string)(sortColumn.Header as FrameworkElement).Tag == Strings.DOWNLOADED)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        // Booleans compare false before true, so rows not yet downloaded come
                        // first in ascending order.
                        return x.IsDownloaded.CompareTo(y.IsDownloaded) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.CATEGORY)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.Category == null && y.Category == null) ? 0 : (x.Category == null) ? -1 * sortFactor : (y.Category == null) ? sortFactor : x.Category.CompareTo(y.Category) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.ReleaseType == null && y.ReleaseType == null) ? 0 : (x.ReleaseType == null) ? -1 * sortFactor : (y.ReleaseType == null) ? sortFactor : x.ReleaseType.CompareTo(y.ReleaseType) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.Version == null && y.Version == null) ? 0 : (x.Version == null) ? -1 * sortFactor : (y.Version == null) ? sortFactor : x.Version.CompareTo(y.Version) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        // The null check uses the Id text, but the ordering uses IdAsInt, so IDs
                        // sort by their number value rather than letter by letter.
                        return (x.Id == null && y.Id == null) ? 0 : (x.Id == null) ? -1 * sortFactor : (y.Id == null) ? sortFactor : x.IdAsInt.CompareTo(y.IdAsInt) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.Vendor == null && y.Vendor == null) ? 0 : (x.Vendor == null) ? -1 * sortFactor : (y.Vendor == null) ? sortFactor : x.Vendor.CompareTo(y.Vendor) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.MD5 == null && y.MD5 == null) ? 0 : (x.MD5 == null) ? -1 * sortFactor : (y.MD5 == null) ? sortFactor : x.MD5.CompareTo(y.MD5) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        // Smaller sizes come first when ascending. Equal sizes compare as equal.
                        return (x.SizeAsInt == null && y.SizeAsInt == null) ? 0 : (x.SizeAsInt == null) ? -1 * sortFactor : (y.SizeAsInt == null) ? sortFactor : x.SizeAsInt.Value.CompareTo(y.SizeAsInt.Value) * sortFactor;
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        if (x.DateReleased == null && y.DateReleased == null) return 0;
                        else if (x.DateReleased == null) return -1 * sortFactor;
                        else if (y.DateReleased == null) return sortFactor;
                        else
                        {
                            // Dates are parsed with the current culture. If either one fails to
                            // parse, the pair counts as equal instead of stopping the sort.
                            try
                            {
                                var dtx = DateTime.Parse(x.DateReleased);
                                var dty = DateTime.Parse(y.DateReleased);
                                return dtx.CompareTo(dty) * sortFactor;
                            }
                            catch
                            {
                                return 0;
                            }
                        }
                    });
                }
                else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    ExtendedUpdateInfoList.Sort(delegate (ExtendedUpdateInfo x, ExtendedUpdateInfo y)
                    {
                        return (x.SilentInstall == null && y.SilentInstall == null) ? 0 : (x.SilentInstall == null) ? -1 * sortFactor : (y.SilentInstall == null) ? sortFactor : x.SilentInstall.CompareTo(y.SilentInstall) * sortFactor;
                    });
                }
            }

            return ExtendedUpdateInfoList;
        }


        public string GetSelectedProductInfoHTML()
        {
            StringBuilder sb = new StringBuilder();

            // Produces one table row with the product name and the OS name, or an empty string
            // when either is missing.
            if (SelectedProduct != null && SelectedOS != null)
            {
                sb.AppendFormat("<tr><td>{0}</td>", SelectedProduct.Name);
                sb.AppendFormat("<td>{0}</td></tr>", SelectedOS.Name);
            }

            return sb.ToString();
        }

        public string ResultsInHtml(List<DataGridColumn> orderedColumns, DataGridColumn sortColumn)
        {
            StringBuilder sb = new StringBuilder();
            // The rows follow the same sort and filter as the grid and the CSV export.
            List<ExtendedUpdateInfo> ExtendedUpdateInfoList = SortUpdatesListPerUI(sortColumn);

            // With no product or no OS selected, the report body is just the
            // empty-create-driver-pack message.
            if (ExtendedUpdateInfoList != null && sb != null && orderedColumns != null && SelectedProduct != null && SelectedOS != null)
            {
                foreach (ExtendedUpdateInfo info in ExtendedUpdateInfoList)
                {
                    if (info != null)
                    {
                        AddHtmlDataToStringBuildInColOrder(sb, orderedColumns, info);
                    }
                }
            }
            else
            {
                sb.AppendFormat("{0}", Strings.ERR_EMPTY_CREATE_DRIVER_PACK);
            }
            return sb.ToString();
        }

        internal void AddHtmlDataToStringBuildInColOrder(StringBuilder sb, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            // Build a list, and concatenate later in a single operation, due to many reports showing performance issue because StringBuilder.Append operations showed up excessively as a CPU hotspot
            List<string> fields = new List<string>();
            // Every column opens its own cell and a closing tag is added after it. The row text is
            // joined once at the end.
            fields.Add("<tr valign=top>");
            foreach (DataGridColumn column in orderedColumns)
            {
                // Columns are matched by header text, with the downloaded column matched by its
                // Tag. The colspan="2" cells match the padding header cells added in HTML mode.
                if (column.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    fields.Add("<td colspan=\"2\">");
                    fields.Add(info.Name);
                }
                else if (column.Header is FrameworkElement && (column.Header as FrameworkElement).Tag is string &&
                    (string)(column.Header as FrameworkElement).Tag == Strings.DOWNLOADED)
                {
                    fields.Add("<td>");
                    fields.Add((info.IsDownloaded) ? ReportHTML.CHECKMARK : string.Empty);
                }
                else if (column.Header.ToString() == Strings.CATEGORY)
                {
                    fields.Add("<td colspan=\"2\" >");
                    fields.Add(info.Category);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add("<td>");
                    fields.Add(info.ReleaseType);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    fields.Add("<td>");
                    fields.Add(info.Version);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    fields.Add("<td colspan=\"2\">");
                    fields.Add(string.Format("<span class=\"softpaqId\"><a href=https://{0}>{1}</a></span>", info.Url, info.Id));
                    fields.Add(string.Format("[<span class=\"releaseNotes\"><a href=\"https://{0}\" Target=\"_blank\">{1}</a></span>]", info.ReleaseNotesUrl, Strings.NOTES));
                    fields.Add(string.Format("[<span class=\"cvaField\"><a href=\"https://{0}\" Target=\"_blank\">{1}</a></span>]", info.CvaUrl, Strings.CVA));

                    // Only UWP-type content gets the extra store link. Every other row gets an
                    // empty placeholder field.
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add(string.Format("[<span class=\"uwpField\"><a href=\"{0}\" Target=\"_blank\">{1}</a></span>]", Solution.UpdateInfo.UwpUrl, Strings.APP_TYPE_UWP));
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }

                    fields.Add("</td>");
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    string textValue = GetInstallTypeText(info);
                    fields.Add("<td style=\"text-align:center\">" + textValue);
                    fields.Add("</td>");
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    fields.Add("<td>");
                    fields.Add(info.Vendor);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    fields.Add("<td>");
                    fields.Add(info.MD5);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    fields.Add("<td>");

                    if (info.SizeAsInt != null)
                    {
                        // The byte count is turned into megabyte text by
                        // Utilities.IntBytesToMBString. A null size gives an empty cell.
                        fields.Add(string.Format(Utilities.IntBytesToMBString((int)info.SizeAsInt)));
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add("<td>");
                    fields.Add(info.DateReleased);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    fields.Add("<td>");
                    fields.Add(info.SilentInstall);
                }
                else if (column.Header.ToString() == Strings.SYSTEM_ID)
                {
                    fields.Add("<td>");
                    string systemIdValue = Utilities.StringListToString(info.SupportedSystemIds, false);
                    fields.Add(systemIdValue);
                }
                else if (column.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    fields.Add("<td colspan=\"2\" >");

                    // A null SupportedProducts list gives an empty cell, as in the search filter.
                    foreach (string product in info.SupportedProducts ?? Enumerable.Empty<string>())
                    {
                        fields.Add(string.Format("{0}<br/>", product));
                    }
                }
                else if (column.Header.ToString() == Strings.OS_VERSION)
                {
                    fields.Add("<td colspan=\"2\">");

                    foreach (OSInfo os in info.SupportedOSList)
                    {
                        fields.Add(string.Format("{0}<br/>", os.Name));
                    }
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                {
                    if (info.ContentTypes.HasFlag(Solution.ContentType.Uwp))
                    {
                        fields.Add(string.Format("<td><a href={0}>{1}</a>", Solution.UpdateInfo.UwpUrl, Strings.INSTALL_NOTES_UWP));
                    }
                    else
                    {
                        fields.Add("<td>");
                        fields.Add(string.Empty);
                    }
                }

                fields.Add("</td>");
            }

            fields.Add("</tr>");

            // Prerequisite and advisory rows are added only when the download view shows those
            // rows. They span all columns plus six; for example, 8 ordered columns give colspan
            // 14.
            if (info.Dependencies != null && info.Dependencies.Length != 0 && Locator.WfDownloadSoftpaqsViewModel.RowPrerequisitesVisibility == Visibility.Visible)
            {
                fields.Add(string.Format("<tr><td colspan=\"{0}\">", orderedColumns.Count() + 6));
                fields.Add(string.Format("<strong>{0}</strong><br/>", Strings.LIST_HDR_PREREQUISITES));

                foreach (IComponentDependency d in info.Dependencies)
                {
                    fields.Add(string.Format("{0}<br/>", d.DisplayName));
                }

                fields.Add("</td></tr>");
            }

            if (info.Advisories != null && info.Advisories.Length != 0 && Locator.WfDownloadSoftpaqsViewModel.RowAdvisoriesVisibility == Visibility.Visible)
            {
                fields.Add(string.Format("<tr><td colspan=\"{0}\">", orderedColumns.Count() + 6));
                fields.Add(string.Format("<strong>{0}</strong><br/>", Strings.ADVISORIES));

                foreach (CDSPlusDoc doc in info.Advisories)
                {
                    fields.Add(string.Format("{0}<br/>", doc.FullTitle));
                }

                fields.Add("</td></tr>");
            }
            // We avoid using sb.Clear, because StringBuilder.Clear is another expensive operating we wish to avoid
            sb.AppendLine(string.Join("", fields));
        }

        /// <summary>
        /// Wraps each advisory title in an https link when the document has a web link, and lists
        /// the titles without bullets. A null array writes nothing.
        /// </summary>
        private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs, int numCols)
        {
            if (docs == null)
            {
                return;
            }

            sb.AppendFormat("<tr colspan=\"{0}\"><ul style='margin:0; list-style-type:none; padding-left:30px'>", numCols);

            foreach (CDSPlusDoc doc in docs)
            {
                string str = doc.FullTitle;
                string webLink = doc.WebLink();

                if (!string.IsNullOrEmpty(webLink))
                {
                    str = string.Format("<a href=\"https://{0}\" target=\"_blank\">{1}</a>", webLink, str);
                }

                sb.AppendFormat("<li>{0}</li>", str);
            }

            sb.Append("</ul></tr>");
        }

        /// <summary>
        /// Returns an empty string when there are no dependencies. Otherwise it returns a
        /// "prerequisites" heading followed by the nested list. Derived classes may override it.
        /// </summary>
        protected virtual string BuildHtmlDependencies(ExtendedUpdateInfo info, bool showCheckmarks = true)
        {
            if (info.Dependencies == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", Strings.LIST_HDR_PREREQUISITES);
            BuildHtmlDependencies(sb, info.Dependencies, showCheckmarks);
            return sb.ToString();
        }

        private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
        {
            // A met dependency gets a green check mark and an unmet one gets a red X. When IsMet
            // is null, or showCheckmarks is false at the top level, no mark is drawn.
            string green = "<span class=\"Good\">" + ReportHTML.CHECKMARK + "</span>";
            string red = "<span class=\"Error\">" + ReportHTML.XMARK + "</span>";

            if (deps == null)
            {
                return;
            }

            sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");

            foreach (IComponentDependency dep in deps)
            {
                string str = dep.DisplayName;

                if (!string.IsNullOrEmpty(dep.DisplayNameLink))
                {
                    str = string.Format("<a href=\"https://{0}\">{1}</a>", dep.DisplayNameLink, str);
                }

                sb.AppendFormat("<li>{0} {1}</li>", str,
                    (dep.IsMet != null && showCheckmarks) ? (((bool)dep.IsMet) ? green : red) : string.Empty);

                // Nested dependencies recurse into an inner list and always pass true for
                // showCheckmarks, so inner levels show marks even when the top level does not.
                if (dep.Dependencies != null)
                {
                    BuildHtmlDependencies(sb, dep.Dependencies.ToArray(), true);
                }
            }

            sb.Append("</ul>");
        }

        public void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            Logger.Default.WriteLine("Create Driver Pack Solutions Downloaded");
            GetSolutionGetDriversViewModel thisUserControl = Locator.GetSolutionGetDrivers;
            // The archive name is "<DriverPackName>(yyyyMMdd HHmmss)". It is set before the
            // extract check, so it is updated even when no pack is built.
            ArchiveBaseName = string.Format("{0}({1})", thisUserControl.DriverPackName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
            if (!isDownloadAndExtract)
                return;

            List<string> updateInfoFileNameList = new List<string>();
            string archiveBasename ;
            string driverpackType ;
            string initialBaseName ;
            CompressFormat archiveFormat;
            // Only recommendations that resolve to a known solution are passed to the pack
            // builder. With none, the method returns before any folder is created.
            foreach (var item in downloadedRecommendations)
            {
                if (Solutions.GetSolution(item) != null)
                    updateInfoFileNameList.Add(item.SolutionUriText);
            }

            if (updateInfoFileNameList.Count == 0)
                return;

            driverpackType = thisUserControl.DriverPackType;
            initialBaseName = "dp";
            driverPackDir = Path.Combine(downloadFolder, Strings.SDM_DRIVER_PACK_FOLDER);
            if (!Directory.Exists(driverPackDir))
            {
                Directory.CreateDirectory(driverPackDir);
            }

            // Compression starts only if the driver pack build succeeds and a pack type was
            // chosen. A build failure leaves the folder as it is and creates no archive.
            if (DPBJob.BuildDriverPack(downloadFolder, updateInfoFileNameList.ToArray(), driverPackDir, ActiveOSBitness, ActiveSystemID, true))
            {
                if (!string.IsNullOrEmpty(driverpackType))
                {
                    // The cab and iso checks ignore case. The wim check uses the default
                    // comparison, so only an exact-case match selects it. Any other type becomes
                    // zip.
                    if (driverpackType.Equals(Strings.SDM_DRIVER_PACK_CAB, StringComparison.CurrentCultureIgnoreCase))
                    {
                        archiveFormat = CompressFormat.cab;
                        // Two names are made: "dp.<ext>" is created inside the build subfolder,
                        // and "<ArchiveBaseName>.<ext>" is its final name in downloadFolder once
                        // the finished callback moves it.
                        archiveBasename = string.Format("{0}.{1}", this.ArchiveBaseName, "cab");
                        initialBaseName = string.Format("{0}.{1}", initialBaseName, "cab");
                    }
                    else if (driverpackType.Equals(Strings.SDM_DRIVER_PACK_ISO, StringComparison.CurrentCultureIgnoreCase))
                    {
                        archiveFormat = CompressFormat.iso;
                        archiveBasename = string.Format("{0}.{1}", this.ArchiveBaseName, "iso");
                        initialBaseName = string.Format("{0}.{1}", initialBaseName, "iso");
                    }
                    else if (driverpackType.Equals(Strings.SDM_DRIVER_PACK_WIM))
                    {
                        archiveFormat = CompressFormat.wim;
                        archiveBasename = string.Format("{0}.{1}", this.ArchiveBaseName, "wim");
                        initialBaseName = string.Format("{0}.{1}", initialBaseName, "wim");
                    }
                    else
                    {
                        archiveFormat = CompressFormat.zip;
                        archiveBasename = string.Format("{0}.{1}", this.ArchiveBaseName, "zip");
                        initialBaseName = string.Format("{0}.{1}", initialBaseName, "zip");
                    }
                    try
                    {
                        // The pack is expected under driverPackDir\ActiveSystemID\ActiveOSBitness.
                        // Compression errors are logged and not shown to the user.
                        string driverPackSubFolder = Path.Combine(driverPackDir, ActiveSystemID, ActiveOSBitness);
                        driverPackInitArchive = Path.Combine(driverPackSubFolder, initialBaseName);
                        driverPackArchive = Path.Combine(downloadFolder, archiveBasename);
                        Compress(initialBaseName, archiveFormat, driverPackSubFolder);
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.WriteLine("Solutions_Downloaded: Exception in compression {0} ", ex.Message);
                    }
                }
            }


        }

        private void Compress(string shortname, CompressFormat format, string driverPackSubFolder)
        {
            Logger.Default.WriteLine("Compressing file {0} {1} {2}", driverPackSubFolder, shortname, format.ToString());
            Compress compressor = new Compress();
            compressor.progressCallback += Compressor_progressCallback;
            compressor.finishedCallback += Compressor_finishedCallback;
            // The current directory is saved before Pack and restored after it under the lock.
            // Whatever working directory the compressor leaves behind therefore does not carry
            // over to the rest of the process or to the finished callback.
            lock(_driverPackDirLock)
            {
                string currentDir = Directory.GetCurrentDirectory();

                // WIM packing gets the full output path. The other formats get the short name,
                // which the compressor resolves relative to the folder.
                if (format == CompressFormat.wim)
                {
                    compressor.Pack(format, driverPackSubFolder, Path.Combine(driverPackSubFolder, shortname), true, Microsoft.Deployment.Compression.CompressionLevel.Normal);
                }
                else
                {
                    compressor.Pack(format, driverPackSubFolder, shortname, true, Microsoft.Deployment.Compression.CompressionLevel.Normal);
                }

                Directory.SetCurrentDirectory(currentDir);
            }
        }

        private void Compressor_finishedCallback(string message)
        {
                // The move and cleanup run on a thread-pool task that waits on the same lock as
                // Compress. If the callback fires while Pack is still running, the task waits
                // until Compress has restored the directory.
                Task.Run(() =>
                {
                    lock (_driverPackDirLock)
                    {
                        try
                        {
                            // If the initial archive is missing, nothing is moved or deleted. If
                            // the move fails, the build folder is kept and the failure is logged.
                            if (File.Exists(driverPackInitArchive))
                            {
                                if (DPBJob.TryFileMove(driverPackInitArchive, driverPackArchive))
                                {
                                    Logger.Default.WriteLine("Driverpack compression complete.  Moving {0} to {1}",
                                        driverPackInitArchive, driverPackArchive);
                                }
                                else
                                {
                                    Logger.Default.WriteLine(
                                        "Driverpack compressor callback error moving file.  Moving {0} to {1}",
                                        driverPackInitArchive, driverPackArchive);
                                    return;
                                }

                                // A successful move is followed by deleting the whole
                                // driverPackDir tree, which includes the built pack files that
                                // were compressed.
                                if (DPBJob.TryDeleteDirectory(driverPackDir))
                                {
                                    Logger.Default.WriteLine("Driverpack Compressor callback temp directory deleted {0}",
                                        driverPackDir);
                                }
                                else
                                {
                                    Logger.Default.WriteLine(
                                        "Driverpack Compressor callback error deleting temp directory {0}", driverPackDir);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Default.WriteLine("DriverPack Compressor callback {0}", ex.Message);
                        }
                    }
                });
        }

        /// <summary>
        /// Compression progress is received but ignored.
        /// </summary>
        private void Compressor_progressCallback(int currentbytes, int totalbytes, string message)
        {

        }

        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            // Every row in UpdatesList is changed, including rows hidden by the filter or search.
            // DownloadRequestList still counts only the visible ones.
            if (UpdatesList != null)
            {
                foreach (ExtendedUpdateInfo theUpdate in UpdatesList)
                {
                    theUpdate.IsSelected = isChecked;
                }
                RaisePropertyChanged("DownloadButtonLabel");
                RaisePropertyChanged("UpdatesList");
            }
            AreAllSoftpaqsSelected = isChecked;
        }

        /// <summary>
        /// Writes one CSV line in the column order from GetReportHeadersArray. Commas inside values
        /// become spaces so fields do not split. The fields list is cleared afterwards, so the
        /// caller can reuse one list for every row.
        /// </summary>
        internal static void AddDataToCSVStringBuilderInColumnDisplayOrder(StringBuilder sb, List<string> fields, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            foreach (DataGridColumn column in orderedColumns)
            {
                if (column.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    fields.Add(info.Name.Replace(',', ' '));
                }
                else if (column.Header is FrameworkElement && (column.Header as FrameworkElement).Tag is string &&
                    (string)(column.Header as FrameworkElement).Tag == Strings.DOWNLOADED)
                {
                    fields.Add(info.IsDownloaded.ToString().Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.CATEGORY)
                {
                    fields.Add(info.Category.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add(info.ReleaseType.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    fields.Add(info.Version.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    // Writes five fields: the ID, three https links and a TRUE/FALSE UWP flag.
                    // These match the four extra headers added after SoftPaq when info is not
                    // combined.
                    fields.Add(info.Id.Replace(',', ' '));
                    fields.Add(string.Format("https://{0}", info.Url));
                    fields.Add(string.Format("https://{0}", info.ReleaseNotesUrl));
                    fields.Add(string.Format("https://{0}", info.CvaUrl));

                    ContentTypeToVisibilityConverter convert = new ContentTypeToVisibilityConverter();

                    // The converter is asked for the Uwp content type, and a Visible result is
                    // written as TRUE.
                    if ((Visibility)convert.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        fields.Add(Strings.TRUE);
                    }
                    else
                    {
                        fields.Add(Strings.FALSE);
                    }
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED)
                {
                    // The install-type text comes from the same converter the grid uses, so the
                    // CSV matches what is on screen.
                    RecommendationToInstallTypeConverter convert = new RecommendationToInstallTypeConverter();
                    string textValue = (string)convert.Convert(info, null, null, null);
                    fields.Add(textValue.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    fields.Add(info.Vendor.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    fields.Add(info.MD5.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    if (info.SizeAsInt != null)
                    {
                        fields.Add(string.Format(Utilities.IntBytesToMBString((int)info.SizeAsInt)));
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add(info.DateReleased.Replace(',', ' '));
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    // The silent install command goes through ReportCSV.Sanitize rather than
                    // simple comma replacement.
                    fields.Add(ReportCSV.Sanitize(info.SilentInstall));
                }
                else if (column.Header.ToString() == Strings.SYSTEM_ID)
                {
                    string systemIdValue = Utilities.StringListToString(info.SupportedSystemIds, true);
                    fields.Add(systemIdValue);
                }
                else if (column.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    string productsValue = Utilities.StringListToString(info.SupportedProducts, true);
                    fields.Add(productsValue);
                }
                else if (column.Header.ToString() == Strings.OS_VERSION)
                {
                    fields.Add(info.SupportedOSString);
                }
                else if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                {
                    ContentTypeToVisibilityConverter convert = new ContentTypeToVisibilityConverter();

                    if ((Visibility)convert.Convert(info.ContentTypes, null, Solution.ContentType.Uwp.ToString(), null) == Visibility.Visible)
                    {
                        fields.Add(Solution.UpdateInfo.UwpUrl);
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
            }

            sb.AppendLine(string.Join(",", fields));
            fields.Clear();
        }

        public void ResetTabs()
        {
            // Returns the page to its pre-analysis state. The display-data part must run on the UI
            // thread, so it is queued there when this is called from a worker thread.
            IsExpanderExpanded = true;
            IsAnalysisCompleted = false;
            Locator.GetDriversAdvisories.Advisories.Reset();
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(ResetTabsSetDisplayData));
            }
            else
            {
                ResetTabsSetDisplayData();
            }
        }
        private void ResetTabsSetDisplayData()
        {
            // The summary tab is selected again, CSV export is turned off until the next results,
            // and the recommendations search text is cleared.
            Locator.SummaryGetDrivers.SetDisplayData(true);
            Locator.RecommendationsGetDrivers.SetDisplayData(false);
            Locator.GetDriversAdvisories.SetDisplayData();
            LastSelectedTabIndex = 0;
            Locator.SummaryGetDrivers.IsSelected = true;
            Locator.Main.ExportToCsvCommand = null;
            Locator.Main.IsExportToCsvEnabled = false;
            Locator.RecommendationsGetDrivers.LastSearchText = string.Empty;
        }

        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            // Merges the recommendations for one system ID into the existing rows. Each row is
            // matched when it lists that system ID and its Id equals a recommendation's
            // SolutionUriText, ignoring case.
            string releventSystemID = extendedRecommendations.SystemID;
            List<ExtendedUpdateInfo> ignoreList = new List<ExtendedUpdateInfo>();
            // When there are no recommendations at all, the rows that support only this system ID are removed.
            if (extendedRecommendations.Recommendations == null)
            {
                // When there are no recommendations, rows whose system IDs are all this ID are
                // removed. All() is true for an empty list, so rows with no system IDs are removed
                // as well. The ToList copy allows removal during the loop.
                foreach (ExtendedUpdateInfo item in UpdatesList.Where(u => u.SupportedSystemIds.All(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase))).ToList())
                    UpdatesList.Remove(item);
                RaisePropertyChanged("UpdatesListCollectionView");
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }
            foreach (ExtendedUpdateInfo info in UpdatesList)
            {
                if (info.SupportedSystemIds.Any(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase))
                    && extendedRecommendations.Recommendations.Items != null)
                {
                    foreach (Recommendation recommendation in extendedRecommendations.Recommendations.Items)
                    {
                        if (recommendation.SolutionUriText.Equals(info.Id, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // A matched row counts as a non-driver unless a solution is found, in
                            // which case it takes the solution's IsDriver value.
                            info.IsDriver = false;

                            SolutionSoftpaq sol = Solutions.GetSolution(recommendation);

                            if (sol != null)
                            {
                                info.IsDriver = sol.IsDriver;
                                // Downloads are looked for in "<product name>-Drivers" under the
                                // chosen download folder, or under the configured default when
                                // none is chosen.
                                string DpbDownloadFolder = string.IsNullOrEmpty(Locator.GetSolutionGetDrivers.DownloadFolder)
                                    ? CfgSettings.Default.DownloadFolder(sol, null, false)
                                    : Locator.GetSolutionGetDrivers.DownloadFolder;
                                DpbDownloadFolder = Path.Combine(DpbDownloadFolder,
                                    string.Format("{0}-{1}", SelectedProduct.Name, "Drivers"));

                                // Check if download hash matches KB - meaning downloaded
                                sol.UpdateDownloadedState(DpbDownloadFolder, CfgSettings.Default.UnpackFolder(sol, null, false, null));
                                // A row counts as downloaded only if the file exists and its hash
                                // matches. SHA-256 is used when present and MD5 otherwise. With
                                // neither hash, or if hashing throws, the row stays not
                                // downloaded.
                                info.IsDownloaded = false;
                                if (!string.IsNullOrEmpty(sol.DownloadedPath) && File.Exists(sol.DownloadedPath))
                                {
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(sol.Info.Sha256))
                                        {
                                            string dloadHash = GetSolutionJob.GetSha256Hash(sol.DownloadedPath);

                                            info.IsDownloaded = sol.Info.Sha256.Equals(dloadHash, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                        else if (!string.IsNullOrEmpty(sol.Info.MD5))
                                        {
                                            string dloadHash = GetSolutionJob.GetMd5Hash(sol.DownloadedPath);

                                            info.IsDownloaded = sol.Info.MD5.Equals(dloadHash, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                    }
                                    catch
                                    {
                                        Logger.Default.WriteLine("AddRecommendationsToList" + info.Name + " download check failed");
                                    }
                                }
                            }
                            // Ignored rows are collected and removed after the loop, because
                            // removing them while enumerating UpdatesList would end the
                            // enumeration.
                            if (recommendation.IsIgnoreFromKB)
                            {
                                ignoreList.Add(info);
                            }

                            info.RecommendationList.Add(recommendation);

                            // Add advisories
                            if (recommendation.Advisories != null)
                            {
                                // Advisories and dependencies from several recommendations are
                                // merged into the row without duplicates, using the matching
                                // comparer.
                                List<CDSPlusDoc> tmpAdvisories1 = info.Advisories == null ? new List<CDSPlusDoc>() : info.Advisories.ToList();

                                foreach (CDSPlusDoc doc in recommendation.Advisories)
                                {
                                    if (!tmpAdvisories1.Contains(doc, new CDSPlusDocComparer()))
                                    {
                                        tmpAdvisories1.Add(doc);
                                    }
                                }

                                info.Advisories = tmpAdvisories1.ToArray();
                            }

                            // Add dependencies
                            if (recommendation.Dependencies != null)
                            {
                                List<IComponentDependency> tmpDependencies = info.Dependencies == null ? new List<IComponentDependency>() : info.Dependencies.ToList();

                                foreach (IComponentDependency dep in recommendation.Dependencies)
                                {
                                    if (!tmpDependencies.Contains(dep, new IComponentDependenciesComparer()))
                                    {
                                        tmpDependencies.Add(dep);
                                    }
                                }

                                info.Dependencies = tmpDependencies.ToArray();
                            }
                            if (recommendation.Supersedes != null)
                            {
                                List<Recommendation> tmpSupersedes = info.SupersedesRecommendationList == null ? new List<Recommendation>() : info.SupersedesRecommendationList.ToList();

                                // Ignored superseded items are skipped. The rest are kept without
                                // duplicates and sorted in reverse comparer order.
                                RecommendationComparer comparer = new RecommendationComparer(false, false);

                                foreach (Recommendation item in recommendation.Supersedes)
                                {
                                    if (!item.IsIgnoreFromKB)
                                    {
                                        if (!tmpSupersedes.Contains(item, comparer))
                                        {
                                            tmpSupersedes.Add(item);
                                        }
                                    }
                                }

                                tmpSupersedes.Sort(delegate (Recommendation x, Recommendation y)
                                {
                                    return -1 * comparer.Compare(x, y);
                                });

                                info.SupersedesRecommendationList = tmpSupersedes.ToArray();
                            }
                        }
                    }
                }
            }

            // Take out softpaqs that are marked as IgnoreFromKB because of a bad flow definition
            if (ignoreList.Count > 0)
            {
                // Removes rows found in the loop whose recommendation is flagged IsIgnoreFromKB.
                foreach (ExtendedUpdateInfo info in ignoreList)
                {
                    UpdatesList.Remove(info);
                }
            }

            RaisePropertyChanged("UpdatesListCollectionView");
        }

        /// <summary>
        /// Turns two "true"/"false" text flags into the install-type label: both true gives BOTH,
        /// only DPB gives INF, only SSM gives SILENT and neither gives NONE. A row with no Url or
        /// Id gets an empty label.
        /// </summary>
        private static string GetInstallTypeText(ExtendedUpdateInfo info)
        {
            string textValue = string.Empty;

            if (!string.IsNullOrEmpty(info.Url) && !string.IsNullOrEmpty(info.Id))
            {
                if (info.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    textValue = info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase)
                            ? Strings.INSTALL_TYPE_BOTH
                            : Strings.INSTALL_TYPE_INF;
                }
                else
                {
                    textValue = info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase)
                            ? Strings.INSTALL_TYPE_SILENT
                            : Strings.INSTALL_TYPE_NONE;
                }
            }
            return textValue;
        }
    }
}
