/*
 * Backs the driver-pack tab. The user picks a product and an OS from a list that narrows to the
 * OSes that product supports. The analyze command then fetches reference files for each of the
 * product's system IDs and turns them into one deduplicated list of update rows, and later
 * recommendation sets add data to those rows or remove them. The rows are shown through a filtered
 * view that keeps driver rows only, optionally only the latest ones, matching a case-insensitive
 * search; the same filtered set drives the selection count, the select-all checkbox and the CSV
 * and HTML exports, which follow the grid's column order and sort. After downloads, chosen
 * solutions are built into a temporary folder and compressed in the chosen format, and a
 * completion callback moves the archive into the download folder. Changing the product or OS
 * clears the update list, the multi-select state and the advisories tab, so TabAdvisory must be
 * set before any selection changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.Library;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Inherits the product search, SupportedOSList and SearchResultsChanged from
    /// ProductListSearchViewModel, and adds OS narrowing, the update list with its filters, report
    /// exports and driver-pack archiving on top of them.
    /// </summary>
    public class TabMainDriverPackViewModel : ProductListSearchViewModel
    {
        private const string DATE_FORMAT = "yyyy-mm-dd_hh-mm-ss";

        protected string softpaqSearchString = String.Empty;
        /// <summary>
        /// Tri-state value for the select-all checkbox: false when no visible row is selected, true
        /// when every visible row is, and null for a partial selection, which the checkbox shows as
        /// indeterminate.
        /// </summary>
        private bool? areAllSoftpaqsSelected = false;
        private Visibility collapsedMessageVisibility = Visibility.Collapsed;

        /// <summary>
        /// Starts on Latest, so a fresh tab shows only rows that are both drivers and latest until
        /// RadioButtonUpdateFilterCommand switches the mode.
        /// </summary>
        private TabSoftpaqDownloadViewModel.UpdatesListCollectionViewFilterType updatesListCollectionViewFilter =
            TabSoftpaqDownloadViewModel.UpdatesListCollectionViewFilterType.Latest;

        private TabAdvisory tabAdvisory;

        /// <summary>
        /// Static, so every instance of this view model shares one locator; it is used to reach the
        /// download tab's row visibility settings and the window view model that holds the
        /// driver-pack name and type.
        /// </summary>
        private static ViewModelLocator locator = new ViewModelLocator();

        public List<ExtendedRecommendations> RecommendationsList;

        /// <summary>
        /// Any change to the base OS list or to the search results re-raises ContextualOSList, so a
        /// bound combo box reads the filtered view again.
        /// </summary>
        public TabMainDriverPackViewModel()
        {
            SupportedOSList.CollectionChanged += SupportedOSList_CollectionChanged;
            SearchResultsChanged += TabMainDriverPackViewModel_SearchResultsChanged;
            // Listens under the InitSupportedProductListDone token; the notification may arrive on
            // a worker thread, which is why the handler compares dispatchers.
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnTMDSupportedProductListInitialized);
        }

        /// <summary>
        /// Rebuilds the contextual OS view once the supported product list is ready. A WPF
        /// collection view belongs to the thread that created it, so the rebuild is posted to the
        /// application dispatcher when the message arrives on another thread.
        /// </summary>
        void OnTMDSupportedProductListInitialized(NotificationMessage obj)
        {
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                // Calling on non-UI thread, post the operation to UI thread
                Application.Current.Dispatcher.BeginInvoke(new Action(() => InitializeContextualOSList()));
            }
            else
            {
                // Called on UI thread
                InitializeContextualOSList();
            }
        }

        void TabMainDriverPackViewModel_SearchResultsChanged()
        {
            this.RaisePropertyChanged(() => ContextualOSList);
        }

        /// <summary>
        /// Detaches the two event handlers attached in the constructor when the garbage collector
        /// finalizes the instance.
        /// </summary>
        ~TabMainDriverPackViewModel()
        {
            SupportedOSList.CollectionChanged -= SupportedOSList_CollectionChanged;
            SearchResultsChanged -= TabMainDriverPackViewModel_SearchResultsChanged;
        }

        void SupportedOSList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged(() => ContextualOSList);
        }

        public TabAdvisory TabAdvisory
        {
            get { return tabAdvisory; }
            set { tabAdvisory = value; }
        }

        /// <summary>
        /// Joins the driver-pack folder resource text and the given name with an underscore; for a
        /// name X the result is that resource text followed by _X.
        /// </summary>
        public string DownloadFolderFormat(string folderName)
        {
            return string.Format("{0}_{1}",
                HPIAResources.Strings.SDM_DRIVER_PACK_FOLDER,
                folderName);
        }

        /// <summary>
        /// Both values are passed to DPBJob.BuildDriverPack and also form the subfolder path
        /// driverPackDir, system ID, bitness that gets compressed, so they must be set before
        /// Solutions_Downloaded runs.
        /// </summary>
        public string ActiveOSBitness { get; set; }
        public string ActiveSystemID { get; set; }

        /// <summary>
        /// Set true whenever the product or OS changes and false after an analysis completes,
        /// marking whether the shown results still match the current selection.
        /// </summary>
        public bool ResetOnTabSwitch { get; set; }

        private ProductInfo selectedProduct;

        public ProductInfo SelectedProduct
        {
            get { return selectedProduct; }
            set
            {
                // The field is written first because SyncSelectedProductAndOS and
                // ChangeContextualFilter both read SelectedProduct. Sync either marks the matching
                // OSInfo in the new product or, when product or OS is missing, clears the update
                // list and advisories.
                selectedProduct = value;
                SyncSelectedProductAndOS();
                ChangeContextualFilter();
                ResetOnTabSwitch = true;
                
                // Tells the view, through this token, to drop any multi-select state in the
                // component grid, since those selections refer to rows of the previous product.
                Messenger.Default.Send(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"),
                        "GetDriverClearSelectComponentMultiSelect");
                // Assigning through the setter rather than the field raises notifications for
                // every list-derived property, including the filtered view and the download button
                // label.
                UpdatesList = new ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();
                RaisePropertyChanged(() => ContextualOSList);
                RaisePropertyChanged(() => SelectedProduct);
                // Dereferences TabAdvisory without a null check, so TabAdvisory must be assigned
                // before the first product or OS assignment, including the one made by Initialize.
                ResetAdvisoriesTab();
            }
        }

        private OSInfo selectedOS;

        public OSInfo SelectedOS
        {
            get { return selectedOS; }
            set
            {
                // Same reset sequence as SelectedProduct, except the contextual OS filter is left
                // alone because it depends only on the product.
                selectedOS = value;
                SyncSelectedProductAndOS();
                ResetOnTabSwitch = true;
                RaisePropertyChanged(() => SelectedOS);
                Messenger.Default.Send(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"),
                        "GetDriverClearSelectComponentMultiSelect");
                UpdatesList = new ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();

                ResetAdvisoriesTab();
            }
        }
        public int SelectedOSIndex { get; set; }
        public string ArchiveBaseName { get; set; }

        private ListCollectionView contextualOSList;

        public ListCollectionView ContextualOSList
        {
            get
            {
                // Lazy creation: the first read builds the view over SupportedOSList with its sort
                // order and product filter.
                if (contextualOSList == null)
                    InitializeContextualOSList();

                return contextualOSList;
            }
            set
            {
                contextualOSList = value;
                RaisePropertyChanged(() => ContextualOSList);
            }
        }

        public string SoftpaqSearchString
        {
            get { return softpaqSearchString; }
            set
            {
                softpaqSearchString = value;
                RaisePropertyChanged(() => SoftpaqSearchString);
            }
        }

        private ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> updatesList;

        public ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> UpdatesList
        {
            // Never returns null; a null field, as left by ResetUpdateListAndAdvisories, is
            // replaced with an empty collection on the next read.
            get
            {
                if (updatesList == null)
                    updatesList = new ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();
                return updatesList;
            }
            // Accepts null, in which case the getter supplies an empty collection afterwards. None
            // of the derived properties cache a value, so raising their names is enough for
            // bindings to recompute them.
            set
            {
                updatesList = value;
                this.RaisePropertyChanged(() => UpdatesList);
                this.RaisePropertyChanged(() => LatestUpdatesList);
                this.RaisePropertyChanged(() => DriverUpdatesList);
                this.RaisePropertyChanged(() => UpdatesListCollectionView);
                this.RaisePropertyChanged(() => DownloadRequestList);
                this.RaisePropertyChanged(() => DownloadButtonLabel);
            }
        }



        public ListCollectionView UpdatesListCollectionView
        {
            get
            {
                // The view on the updates list supports filtering for display purposes.
                // This property construction returns a filtered list each time it is invoked.
                // Since programmatically setting UpdatesList will clobber all of the view
                // implementing this filter, an exception is made in the setter
                // for such just-filtered updates lists.
                return new ListCollectionView(new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(GetFilteredUpdatesList()));
            }
            set
            {
                // Get around clobbering the ListCollectionFilter by taking the view's
                // inner list, which is the actual content of the updates list.
                if (updatesList != null)
                {
                    // Items are copied into the existing collection instead of replacing it, and
                    // nothing happens while the field is still null. A value obtained from the
                    // getter wraps its own List copy, so clearing updatesList first does not
                    // disturb the enumeration of value; entries that are not ExtendedUpdateInfo
                    // are dropped.
                    updatesList.Clear();
                    foreach (var info in value)
                    {
                        var extInfo = info as TabSoftpaqDownloadViewModel.ExtendedUpdateInfo;
                        if (extInfo != null)
                        {
                            updatesList.Add(extInfo);
                        }
                    }
                    this.RaisePropertyChanged(() => UpdatesList);
                    this.RaisePropertyChanged(() => UpdatesListCollectionView);
                    this.RaisePropertyChanged(() => DownloadRequestList);
                    this.RaisePropertyChanged(() => DownloadButtonLabel);
                }

            }
        }

        public List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> DownloadRequestList
        {
            get
            {
                // Holds only the selected rows among the visible ones; rows hidden by the Latest
                // filter or the search string are neither counted nor downloaded even when
                // IsSelected is true. A fresh list is built on every read.
                return new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(from i in GetFilteredUpdatesList() where i.IsSelected select i);
            }
        }

        /// <summary>
        /// Returns a deferred LINQ query over UpdatesList, so the filters run again each time the
        /// result is enumerated and always see the current search string and filter mode.
        /// </summary>
        private IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> GetFilteredUpdatesList()
        {
            IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> filteredUpdatesList;
            // Latest keeps rows with both IsDriver and IsLatest; any other mode, including All,
            // keeps every driver row. Rows with IsDriver false are never returned.
            switch (updatesListCollectionViewFilter)
            {
                case TabSoftpaqDownloadViewModel.UpdatesListCollectionViewFilterType.Latest:
                    filteredUpdatesList = from i in UpdatesList where i.IsDriver && i.IsLatest select i;
                    break;
                default:
                    filteredUpdatesList = from i in UpdatesList where i.IsDriver select i;
                    break;
            }
            // The search is a case-insensitive substring match using the current culture. A row
            // passes when the text occurs in Name, Category, ReleaseType, Vendor, Version or Id,
            // or in any SupportedProducts entry; searching for abc keeps a row whose Vendor
            // contains ABC.
            if (filteredUpdatesList != null && !String.IsNullOrEmpty(SoftpaqSearchString))
            {
                filteredUpdatesList =
                    from x in filteredUpdatesList
                    where
                        x.Name.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        x.Category.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        x.ReleaseType.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        x.Vendor.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        x.Version.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        x.Id.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        (x.SupportedProducts != null &&
                         x.SupportedProducts.Find(
                            delegate(string y) { return y.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0; }) !=
                         null)
                    select x;
            }
            return filteredUpdatesList;
        }


        public string DownloadButtonLabel
        {
            get
            {
                // Counts the selected visible rows. With none the label is the plain download
                // text; with 3 it becomes the download text followed by (3).
                int cnt = DownloadRequestList.Count();
                if (cnt == 0)
                {
                    return Strings.DOWNLOAD;
                }
                else
                {
                    return string.Format("{0} ({1})",
                        Strings.DOWNLOAD,
                        cnt);
                }
            }
        }

        /// <summary>
        /// True only when both an OS and a product are chosen; SyncSelectedProductAndOS raises its
        /// change notification after either selection changes.
        /// </summary>
        public bool IsReadyToAnalyze
        {
            get
            {
                return
                    selectedOS != null &&
                    SelectedProduct != null;
            }
        }

        public bool? AreAllSoftpaqsSelected
        {
            get
            {
                return areAllSoftpaqsSelected;
            }
            set
            {
                areAllSoftpaqsSelected = value;
                this.RaisePropertyChanged(() => AreAllSoftpaqsSelected);
            }
        }

        /// <summary>
        /// Set to Visible after an analysis runs; the reset paths in this class do not set it back.
        /// </summary>
        public Visibility CollapsedMessageVisibility
        {
            get
            {
                return collapsedMessageVisibility;
            }
            set
            {
                collapsedMessageVisibility = value;
                this.RaisePropertyChanged(() => CollapsedMessageVisibility);
            }
        }

        #region Misc Visibility Setters

        private Visibility stepVisibility = Visibility.Visible;

        /// <summary>
        /// Collapsed after an analysis runs; no method in this class sets it back to Visible.
        /// </summary>
        public Visibility StepVisibility
        {
            get
            {
                return stepVisibility;
            }
            set
            {
                stepVisibility = value;
                this.RaisePropertyChanged(() => StepVisibility);
            }
        }
        #endregion


        #region Commands

        private RelayCommand onAnalyzeCommand;
        private RelayCommand onSelectColumnHeaderCommand;
        private RelayCommand onUpdateListItemSelectionChangeCommand;
        private RelayCommand<bool> onSelectAllToggleCommand;
        private RelayCommand<string> onSearchUpdateFilterCommand;
        private RelayCommand<string> onRadioButtonUpdateFilterCommand;
        private RelayCommand<DataGrid> onSaveAsCSVCommand;

        public RelayCommand OnAnalyzeCommand
        {
            get
            {
                // Each command is created on first read and cached in its field, so bindings
                // always receive the same instance.
                return
                    onAnalyzeCommand ??
                    (onAnalyzeCommand = new RelayCommand(
                        () => ExecuteOnAnalyzeCommand()
                        ));
            }
        }
        /// <summary>
        /// Delegates to a shared utility in ImagePal.Common and uses no state of this view model.
        /// </summary>
        public RelayCommand SelectColumnHeadersCommand
        {
            get
            {
                return
                    onSelectColumnHeaderCommand ??
                    (onSelectColumnHeaderCommand = new RelayCommand(
                        () => ImagePal.Common.Utilities.ExecuteOnSelectColumnHeadersCommand()
                        ));
            }
        }

        public RelayCommand UpdateListItemSelectionChangeCommand
        {
            get
            {
                return onUpdateListItemSelectionChangeCommand ??
                       (onUpdateListItemSelectionChangeCommand = new RelayCommand(ExecuteOnUpdateListItemSelectionChangeCommand));
            }
        }

        /// <summary>
        /// Receives the checkbox state from the view as its bool parameter.
        /// </summary>
        public RelayCommand<bool> OnSelectAllToggleCommand
        {
            get
            {
                return onSelectAllToggleCommand ??
                       (onSelectAllToggleCommand = new RelayCommand<bool>(
                           (bool isChecked) => ExecuteOnSelectAllToggleCommand(isChecked)
                           ));
            }
        }

        public RelayCommand<string> SearchUpdateListFilterCommand
        {
            get
            {
                return onSearchUpdateFilterCommand ??
                       (onSearchUpdateFilterCommand = new RelayCommand<string>(
                           (str) => ExecuteSearchSoftpaqListCommand(str)
                           ));
            }
        }

        /// <summary>
        /// The parameter is the radio button's tag; only the exact text Latest selects the Latest
        /// filter.
        /// </summary>
        public RelayCommand<string> RadioButtonUpdateFilterCommand
        {
            get
            {
                return onRadioButtonUpdateFilterCommand ??
                       (onRadioButtonUpdateFilterCommand = new RelayCommand<string>(
                           (tag) => ExecuteOnRadioButtonUpdateFilterCommand(tag)
                           ));
            }
        }
        #endregion

        public RelayCommand<DataGrid> SaveAsCSVCommand
        {
            get
            {
                return onSaveAsCSVCommand ??
                    (onSaveAsCSVCommand = new RelayCommand<DataGrid>(
                        (dataGrid) => ExecuteOnSaveAsCSVCommand(dataGrid)
                        ));
            }
        }

        /// <summary>
        /// Clears the base OS filter first, then both selections. Each setter already runs the
        /// reset sequence; the explicit ChangeContextualFilter call, made with a null product, lets
        /// every OS pass the filter again.
        /// </summary>
        public override void ExecuteOnClearOSFilterCommand()
        {
            base.ExecuteOnClearOSFilterCommand();
            SelectedOS = null;
            SelectedProduct = null;
            ChangeContextualFilter();
            ResetUpdateListAndAdvisories();
        }

        public void Initialize()
        {
            base.Initialize();
            ResetOnTabSwitch = true;
            // Clearing the filter resets both selections, so Initialize carries the same
            // TabAdvisory precondition as the selection setters.
            ExecuteOnClearOSFilterCommand();
        }

        #region Private Methods

        private void ResetUpdateListAndAdvisories()
        {
            // Setting null goes through the setter, which raises all list notifications; readers
            // then get an empty collection from the getter.
            UpdatesList = null;
            // Asks other view models to clear the driver-pack advisories; unlike the other
            // messages in this class it carries no token.
            Messenger.Default.Send(new NotificationMessage("ClearCreateDriverPackAdvisories"));
        }

        private void InitializeContextualOSList()
        {
            ContextualOSList = new ListCollectionView(SupportedOSList);
            // Sorted by SupportedOSID in descending order, so higher IDs come first. The filter is
            // applied after the sort description is added.
            ContextualOSList.SortDescriptions.Add(new SortDescription("SupportedOSID", ListSortDirection.Descending));
            ChangeContextualFilter();
        }

        private void ChangeContextualFilter()
        {
            // Assigning Filter makes the view refresh at once. The lambda reads SelectedProduct
            // each time it runs, so it stays correct for later products but runs again only when
            // Filter is reassigned or the view refreshes.
            ContextualOSList.Filter = o =>
            {
                var seachedOSInfo = o as OSInfo;

                // With no product every item passes, including items that are not OSInfo; with a
                // product, anything that is not OSInfo is hidden. Example: a product whose OSList
                // holds IDs A and B shows only the OS entries with ID A or B.
                if (SelectedProduct == null)
                    return true;
                else if (seachedOSInfo == null)
                    return false;

                // Include only OSes that have a matching OSInfo with the currently selected product
                foreach (OSInfo supportedOSItem in SelectedProduct.OSList)
                {
                    if (seachedOSInfo.SupportedOSID == supportedOSItem.SupportedOSID)
                        return true;
                }

                return false;
            };
        }

        private void SyncSelectedProductAndOS()
        {
            if (SelectedProduct != null && SelectedOS != null)
            {
                // Mark the OSInfo in the selected product that matches the selected OS as being selected.
                foreach (OSInfo osInfoItem in SelectedProduct.OSList)
                {
                    // Entries with a different ID are set false, so an earlier OS choice does not
                    // stay marked in the product's list.
                    osInfoItem.IsSelected = osInfoItem.SupportedOSID == SelectedOS.SupportedOSID;
                }
            }
            else
            {
                // A missing product or OS leaves nothing to analyze, so the previous results and
                // advisories are cleared.
                ResetUpdateListAndAdvisories();
            }

            this.RaisePropertyChanged(() => SelectedProduct);
            this.RaisePropertyChanged(() => IsReadyToAnalyze);
        }

        private void ExecuteOnAnalyzeCommand()
        {
            // Without an internet connection the analysis goes ahead only when both the local
            // reference and local KB settings are on; otherwise a popup names the reference
            // configuration entry and the command returns with nothing changed.
            if (!ImageInfo.WebDownloadJob.HasInternetConnection())
            {
                if (!(Properties.Settings.Default.UseLocalRef && Properties.Settings.Default.UseLocalKB))
                {
                    var cfgEditor = HPIAResources.Strings.LIST_HDR_REFERENCE_CONFIG2;
                    PopupMsg.Show(string.Format(Strings.ERR_NEED_INTERNET_CONNECTION,cfgEditor),
                                  Strings.APP_TITLE,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information,
                                  ExitCode.NO_INTERNET_CONNECTION);

                    return;
                }
            }

            // The wait cursor is disposed at the end of the using block, even if fetching throws.
            using (new ImageInfo.WaitCursor())
            {
                // Must run before GetReferenceFiles, because it replaces referenceFileRequests
                // with a new list built for the current selection.
                GenerateReferenceRequestsFromSelectedItems();

                List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> infos =
                    new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();

                // Maps each request to its reference XML; the null checks cover both a null map
                // and requests whose XML could not be obtained, which are skipped.
                Dictionary<ReferenceFileRequest, XmlDocument> referenceFiles =
                    referenceFileRequests.GetReferenceFiles(WorkFlow.DriverPack);
                if (referenceFiles != null)
                {
                    foreach (var current in referenceFiles)
                    {
                        if (current.Value != null)
                            infos.AddRange(current.Key.CreateUpdatesList(current.Value));
                    }
                }

                // An empty result leaves UpdatesList as it was; selection changes already replaced
                // it with an empty collection, so the grid normally shows nothing.
                if (infos.Count > 0)
                {
                    // Several system IDs can yield the same update, so the combined rows are
                    // deduplicated before display.
                    UpdatesList = new ObservableCollection<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(infos.DedupExtendedUpdateInfoList());
                    this.RaisePropertyChanged(() => UpdatesList);
                }
            }

            // These steps run even when no rows were found or no reference files came back.
            CollapsedMessageVisibility = Visibility.Visible;
            StepVisibility = Visibility.Collapsed;
            ResetOnTabSwitch = false;
            // The message carries the selected product and the same request list used above, so
            // receivers work from an identical set of reference requests.
            DriverPackDoAnalysisMessage msg = new DriverPackDoAnalysisMessage()
            {
                SelectedProduct = SelectedProduct,
                Requests = referenceFileRequests
            };
            Messenger.Default.Send(msg);
        }

        private void ExecuteSearchSoftpaqListCommand(string str)
        {
            SoftpaqSearchString = str;
            // SoftpaqSearchString notifies only about itself, so the derived view and label are
            // raised here for the new search to take effect on screen.
            this.RaisePropertyChanged(() => UpdatesListCollectionView);
            this.RaisePropertyChanged(() => DownloadButtonLabel);
            this.RaisePropertyChanged(() => UpdatesList);
        }

        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            // Exact, case-sensitive comparison; null or any other tag selects All.
            if (tag == ("Latest"))
            {
                updatesListCollectionViewFilter = TabSoftpaqDownloadViewModel.UpdatesListCollectionViewFilterType.Latest;
            }
            else
            {
                updatesListCollectionViewFilter = TabSoftpaqDownloadViewModel.UpdatesListCollectionViewFilterType.All;
            }

            // Broadcasts under the DriverPackRbDPUpdateFilterChanged token with empty text so
            // listeners can react to the mode change.
            Messenger.Default.Send(new NotificationMessage(""),
                        "DriverPackRbDPUpdateFilterChanged");

            this.RaisePropertyChanged(() => UpdatesListCollectionView);
            this.RaisePropertyChanged(() => DownloadButtonLabel);
            this.RaisePropertyChanged(() => UpdatesList);
        }

        /// <summary>
        /// Owned by this instance: the previous list is disposed before a new one is created, and
        /// the latest list is also handed to receivers of DriverPackDoAnalysisMessage.
        /// </summary>
        private ReferenceFileRequestList referenceFileRequests = null;

        private void GenerateReferenceRequestsFromSelectedItems()
        {
            // A fresh list is created on every call, so requests never accumulate across analyses.
            if (referenceFileRequests == null)
            {
                referenceFileRequests = new ReferenceFileRequestList();
            }
            else
            {
                referenceFileRequests.Dispose();
                referenceFileRequests = new ReferenceFileRequestList();
            }

            // When either selection is missing the new list stays empty, and GetReferenceFiles is
            // then called on an empty list.
            if (SelectedProduct == null || SelectedOS == null)
            {
                // guard against early use of settings
                return;
            }
            // One request per system ID of the product; a product with three system IDs yields
            // three requests that share the selected OS values.
            foreach (string systemId in SelectedProduct.SystemIdList)
            {
                // Platform ID, SKU and version are passed as empty strings to both the constructor
                // and CreateTargetXml.
                string platformId = string.Empty;
                string sku = string.Empty;
                string version = string.Empty;

                ReferenceFileRequest rfr = new ReferenceFileRequest(systemId,
                    SelectedProduct.SystemFamily,
                    SelectedOS.OSVersion, SelectedOS.OSArchitecture,
                    SelectedOS.OSDescription, platformId,
                    SelectedOS.ReleaseID, SelectedOS.OSBranch,
                    SelectedProduct.ProductID,
                    SelectedProduct.Name,
                    SelectedProduct.SelectedOSList);
                rfr.CreateTargetXml(systemId, SelectedProduct.Name, SelectedProduct.SystemFamily, SelectedOS.OSDescription,
                                    SelectedOS.OSVersion, sku, SelectedOS.OSArchitecture, platformId, version, SelectedOS.ReleaseID);

                referenceFileRequests.Add(rfr);
            }
            // Raises the change notification for ReferenceFilesList once the request list has been
            // rebuilt.
            this.RaisePropertyChanged(() => ReferenceFilesList);
        }

        /// <summary>
        /// Compares counts within the visible rows: with 5 visible rows, 0 selected gives false, 5
        /// gives true and 2 gives null. Selected rows hidden by the filter do not count toward
        /// either number.
        /// </summary>
        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            var filteredUpdatesList = GetFilteredUpdatesList();

            // Decide how to display the all checkbox.
            // if none, make it false.
            // if all, make it true.
            // otherwise, make it indeterminate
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

            this.RaisePropertyChanged(() => DownloadButtonLabel);
            this.RaisePropertyChanged(() => UpdatesList);
        }

        private void ExecuteOnSaveAsCSVCommand(DataGrid dg)
        {
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV started");

            // An empty or null path means the dialog was cancelled, and no file is written.
            var csvPath = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, "driverpack");
            if (!string.IsNullOrEmpty(csvPath))
            {
                StringBuilder sb = new StringBuilder();
                // Column order based on the DataGrid display
                List<DataGridColumn> orderedCols;
                DataGridColumn sortCol;
                try
                {
                    // Add headers, use the DataGrid UI order
                    var headers = new List<string>(GetReportHeadersArray(dg, out orderedCols, out sortCol, false, true));
                    sb.AppendLine(String.Join(",", headers));
                    // The header list is reused as the per-row field buffer, so it must be empty
                    // before the first data row.
                    headers.Clear();
                    // Add table data, not display specific
                    var sortedUpdatesList = SortUpdatesListPerUI(sortCol);
                    foreach (TabSoftpaqDownloadViewModel.ExtendedUpdateInfo currInfo in sortedUpdatesList)
                    {
                        if (currInfo == null)
                            continue;
                        // Add report data in column display order
                        AddDataToCSVStringBuilderInColumnDisplayOrder(sb, headers, orderedCols, currInfo);
                    }
                    // The whole file is written in one call at the end, so a failure while
                    // building rows leaves no partial file behind.
                    File.WriteAllText(csvPath, sb.ToString());
                }
                catch (Exception ex)
                {
                    // Any exception, whether from building rows or writing the file, is logged and
                    // shown to the user instead of propagating.
                    Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV failed: {0}", ex.Message);
                    PopupMsg.Show(string.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message),
                                  Strings.APP_TITLE,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error,
                                  ExitCode.EXPORT_FAILED);
                }
            }

            // Logged after success, after failure and after a cancelled dialog alike.
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV completed");

        }

        /// <summary>
        /// Walks the grid columns in display order and returns the header texts of the visible
        /// ones. Through out parameters it also returns those columns in the same order and the
        /// column carrying a sort direction, which the export routines use to lay out and sort
        /// rows. combineSoftpaqInfo keeps SoftPaq as one header; cvsMode suppresses HTML spacer
        /// headers.
        /// </summary>
        public string[] GetReportHeadersArray(DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool cvsMode = false)
        {
            List<string> retHeaders = new List<string>();
            // Out parameters are assigned before the try, so callers get valid, possibly partial,
            // results even when the loop throws.
            orderedColumns = new List<DataGridColumn>();
            sortColumn = null;

            try
            {
                for (int col = 0; col < dg.Columns.Count; col++)
                {
                    // ColumnFromDisplayIndex maps a screen position to its column, so a column the
                    // user dragged to the front is reported first.
                    var currColumn = dg.ColumnFromDisplayIndex(col);
                    if (currColumn.Visibility == Visibility.Visible)
                    {
                        // A non-empty string Tag on a FrameworkElement header takes precedence
                        // over the header text, and such columns skip the SoftPaq and spacer
                        // handling below.
                        if (currColumn.Header is FrameworkElement && ((FrameworkElement)currColumn.Header).Tag is string &&
                            !string.IsNullOrEmpty((string)((FrameworkElement)currColumn.Header).Tag))
                        {
                            retHeaders.Add(((FrameworkElement)currColumn.Header).Tag.ToString());
                        }
                        else
                        {
                            retHeaders.Add(currColumn.Header.ToString());
                            // Columns are identified by comparing their header text with localized
                            // resource strings.
                            if (currColumn.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                            {
                                if (!combineSoftpaqInfo)
                                {
                                    // expanded columns in csv, single column for html page
                                    retHeaders.Add(Strings.LIST_HDR_SOFTPAQ_LINK);
                                    retHeaders.Add(Strings.RELEASE_NOTES);
                                    retHeaders.Add(Strings.LIST_HDR_CVA_LINK);
                                }
                            }
                            else if (!cvsMode)
                            {
                                // set padded spacing between padded text
                                if (currColumn.Header.ToString() == Strings.LIST_HDR_NAME ||
                                    currColumn.Header.ToString() == Strings.SUPPORTED_PLATFORMS ||
                                    currColumn.Header.ToString() == Strings.OS_VERSION ||
                                    currColumn.Header.ToString() == Strings.CATEGORY)
                                {
                                    // HTML wants some spacing around the columns 
                                    retHeaders.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp");
                                }
                            }
                        }

                        // Hidden columns are left out of both lists, so row data is produced only
                        // for visible columns.
                        orderedColumns.Add(currColumn);
                        // When several columns carry a sort direction, the last one in display
                        // order wins.
                        if (currColumn.SortDirection != null)
                        {
                            sortColumn = currColumn;
                        }
                    }
                }
            }
            catch
            {
                //do nothing
            }

            // If an exception occurred, the headers gathered up to that point are returned.
            return retHeaders.ToArray();
        }

        // Returns the packages in the display order after sorting
        // since UI sorting is not in the same order as iterating over
        // UpdatesListCollectionView
        private List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> SortUpdatesListPerUI(DataGridColumn sortColumn)
        {
            // SourceCollection of the freshly built view is its private List copy of the filtered
            // rows, so sorting it reorders a new list without touching UpdatesList.
            List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> sortedUpdatesList =
                    new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>((IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>)UpdatesListCollectionView.SourceCollection);

            // see if we have to sort.
            if (sortColumn != null)
            {
                var direction = sortColumn.SortDirection;
                if (direction != null)
                {
                    // Ascending gives +1 and descending -1. Nulls are placed with the same factor.
                    int sortFactor = direction == ListSortDirection.Ascending ? +1 : -1;
                    // dig down and find the col that the sort is for. do an array sort on the sortedUpdatesList.

                    if (sortColumn.Header.ToString() == Strings.LIST_HDR_NAME)
                    {
                        // Only one comparer is applied, chosen by the sort column's header text or
                        // Tag; a column matching none of them leaves the filtered order unchanged.
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            // string.CompareTo compares using the current culture. Null names sort
                            // before non-null ones when ascending, since a null x returns -1, and
                            // after them when descending, where the same branch returns +1.
                            if (x.Name == null && y.Name == null) return 0;
                            else if (x.Name == null) return -1 * sortFactor;
                            else if (y.Name == null) return sortFactor;
                            else return x.Name.CompareTo(y.Name) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header is FrameworkElement && ((FrameworkElement)sortColumn.Header).Tag is string &&
                        (string)((FrameworkElement)sortColumn.Header).Tag == Strings.DOWNLOADED)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            // bool.CompareTo orders false before true, so an ascending sort lists
                            // rows not yet downloaded first.
                            return x.IsDownloaded.CompareTo(y.IsDownloaded) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.CATEGORY)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.Category == null && y.Category == null) return 0;
                            else if (x.Category == null) return -1 * sortFactor;
                            else if (y.Category == null) return sortFactor;
                            else return x.Category.CompareTo(y.Category) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.ReleaseType == null && y.ReleaseType == null) return 0;
                            else if (x.ReleaseType == null) return -1 * sortFactor;
                            else if (y.ReleaseType == null) return sortFactor;
                            else return x.ReleaseType.CompareTo(y.ReleaseType) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VERSION)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.Version == null && y.Version == null) return 0;
                            else if (x.Version == null) return -1 * sortFactor;
                            else if (y.Version == null) return sortFactor;
                            else return x.Version.CompareTo(y.Version) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.Id == null && y.Id == null) return 0;
                            else if (x.Id == null) return -1 * sortFactor;
                            else if (y.Id == null) return sortFactor;
                            else return x.Id.CompareTo(y.Id) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_VENDOR)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.Vendor == null && y.Vendor == null) return 0;
                            else if (x.Vendor == null) return -1 * sortFactor;
                            else if (y.Vendor == null) return sortFactor;
                            else return x.Vendor.CompareTo(y.Vendor) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_MD5)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.MD5 == null && y.MD5 == null) return 0;
                            else if (x.MD5 == null) return -1 * sortFactor;
                            else if (y.MD5 == null) return sortFactor;
                            else return x.MD5.CompareTo(y.MD5) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SIZE)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            // Equal sizes return 0; their relative order is unspecified.
                            if (x.SizeAsInt == null && y.SizeAsInt == null) return 0;
                            else if (x.SizeAsInt == null) return -1 * sortFactor;
                            else if (y.SizeAsInt == null) return sortFactor;
                            else return x.SizeAsInt.Value.CompareTo(y.SizeAsInt.Value) * sortFactor;
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                    {
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            // Release dates are compared as parsed DateTime values rather than as
                            // text.
                            if (x.DateReleased == null && y.DateReleased == null) return 0;
                            else if (x.DateReleased == null) return -1 * sortFactor;
                            else if (y.DateReleased == null) return sortFactor;
                            else
                            {
                                try
                                {
                                    DateTime xD = DateTime.Parse(x.DateReleased);
                                    DateTime yD = DateTime.Parse((y.DateReleased));
                                    return (xD.CompareTo(yD)) * sortFactor;
                                }
                                catch
                                {
                                    // If either value fails to parse, the pair counts as equal, so
                                    // rows with unparsable dates get no defined position.
                                    return 0;
                                }
                            }
                        });
                    }
                    else if (sortColumn.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                    {
                        // SilentInstall is compared as a string, so its values sort
                        // alphabetically.
                        sortedUpdatesList.Sort(delegate(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo x,
                                                        TabSoftpaqDownloadViewModel.ExtendedUpdateInfo y)
                        {
                            if (x.SilentInstall == null && y.SilentInstall == null) return 0;
                            else if (x.SilentInstall == null) return -1 * sortFactor;
                            else if (y.SilentInstall == null) return sortFactor;
                            else return x.SilentInstall.CompareTo(y.SilentInstall) * sortFactor;
                        });
                    }
                }
            }
            // With no sort column or no direction, the list keeps the filtered order of
            // UpdatesList.
            return sortedUpdatesList;
        }

        /// <summary>
        /// Produces one table row with the product name and the OS name, or an empty string when
        /// either is not chosen.
        /// </summary>
        public string GetSelectedProductInfoHTML()
        {
            StringBuilder retStr = new StringBuilder();
            if (SelectedProduct != null && SelectedOS != null)
            {
                retStr.AppendFormat("<tr><td>{0}</td>", SelectedProduct.Name);
                retStr.AppendFormat("<td>{0}</td></tr>", SelectedOS.Name);
            }
            return retStr.ToString();
        }

        /// <summary>
        /// Builds the HTML table rows in the grid's sort order and the given column order;
        /// orderedColumns is expected to come from GetReportHeadersArray so the cells line up with
        /// the headers.
        /// </summary>
        public string ResultsInHtml(List<DataGridColumn> orderedColumns, DataGridColumn sortColumn)
        {
            StringBuilder sb = new StringBuilder();

            // order the driver packages based on the current data grid sorting.
            var sortedUpdatesList = SortUpdatesListPerUI(sortColumn);

            // With no product or OS selected, the report body is the empty-driver-pack message
            // instead of rows.
            if (sortedUpdatesList != null && sb != null && orderedColumns != null && 
                SelectedProduct != null && SelectedOS != null)
            {
                foreach (TabSoftpaqDownloadViewModel.ExtendedUpdateInfo currInfo in sortedUpdatesList)
                {
                    if (currInfo == null)
                        continue;

                    AddHtmlDataToStringBuildInColOrder(sb, orderedColumns, currInfo);
                }
            }
            else
            {
                sb.AppendFormat("{0}", HPIAResources.Strings.ERR_EMPTY_CREATE_DRIVER_PACK);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one table row per update: each column's branch opens its cell and adds the value,
        /// and the shared closing tag after the branches ends it. Optional prerequisite and
        /// advisory rows follow the main row, and everything is appended as one line.
        /// </summary>
        private void AddHtmlDataToStringBuildInColOrder(StringBuilder sb, List<DataGridColumn> orderedColumns, TabSoftpaqDownloadViewModel.ExtendedUpdateInfo info)
        {
            List<string> items = new List<string>();
            items.Add("<tr valign=top>");

            foreach (DataGridColumn item in orderedColumns)
            {
                if (item.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    // Name, Category, supported-platform and OS-version cells span two columns,
                    // matching the spacer header GetReportHeadersArray adds after those columns
                    // outside CSV mode.
                    items.Add("<td colspan=\"2\">");
                    items.Add(info.Name);
                }
                else if (item.Header is FrameworkElement && ((FrameworkElement)item.Header).Tag is string &&
                          (string)((FrameworkElement)item.Header).Tag == Strings.DOWNLOADED)
                {
                    // The Downloaded column is recognized by its header Tag, because that header
                    // is an element rather than plain text.
                    items.Add("<td>");
                    items.Add(info.IsDownloaded ? ReportHTML.CHECKMARK : string.Empty);
                }
                else if (item.Header.ToString() == Strings.CATEGORY)
                {
                    items.Add("<td colspan=\"2\" >");
                    items.Add(info.Category);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    items.Add("<td>");
                    items.Add(info.ReleaseType);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    items.Add("<td>");
                    items.Add(info.Version);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    // The SoftPaq column yields three cells: the ID link with notes and CVA links,
                    // then two centered cells that hold a checkmark when SSMCompliant or
                    // DPBCompliant equals true in any letter case. The last of them is closed by
                    // the shared closing tag below.
                    items.Add("<td>");
                    items.Add(string.Format("<a href=https://{0}>{1}</a>", info.Url, info.Id));

                    items.Add(string.Format("&nbsp;&nbsp;&nbsp;[<a href=\"https://{0}\" Target=\"_blank\">{1}</a>]", info.ReleaseNotesUrl, Strings.NOTES));
                    items.Add(string.Format("&nbsp;&nbsp;&nbsp;[<a href=\"https://{0}\" Target=\"_blank\">{1}</a>]</td>", info.CvaUrl, Strings.CVA));
                    items.Add(string.Format("<td style=\"text-align:center\">{0}</td>",
                        info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? ReportHTML.CHECKMARK : string.Empty
                        ));
                    items.Add(string.Format("<td style=\"text-align:center\">{0}",
                        info.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? ReportHTML.CHECKMARK : string.Empty
                        ));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    items.Add("<td>");
                    items.Add(info.Vendor);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    items.Add("<td>");
                    items.Add(info.MD5);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    items.Add("<td>");
                    // A missing size gives an empty cell; otherwise the byte count is shown as MB
                    // text through IntBytesToMBString.
                    if (info.SizeAsInt != null)
                    {
                        items.Add(((int)info.SizeAsInt).IntBytesToMBString());
                    }
                    else
                    {
                        items.Add(string.Empty);
                    }
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    items.Add("<td>");
                    items.Add(info.DateReleased);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    items.Add("<td>");
                    items.Add(info.SilentInstall);
                }
                else if (item.Header.ToString() == Strings.SYSTEM_ID)
                {
                    items.Add("<td>");
                    string systemIDsHTML = Utilities.StringListToString(info.SupportedSystemIds, false);
                    items.Add(systemIDsHTML);
                }
                else if (item.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    items.Add("<td colspan=\"2\" >");
                    // A null SupportedProducts list gives an empty cell instead of throwing, and
                    // each platform ends with a line break.
                    foreach (string item2 in info.SupportedProducts ?? Enumerable.Empty<string>())
                    {
                        items.Add(string.Format("{0}<br/>", item2));
                    }
                }
                else if (item.Header.ToString() == Strings.OS_VERSION)
                {
                    items.Add("<td colspan=\"2\">");
                    // OS names are listed one per line inside the cell.
                    foreach (OSInfo os in info.SupportedOSList)
                    {
                        items.Add(string.Format("{0}<br/>", os.Name));
                    }
                }
                items.Add("</td>");
            }
            items.Add("</tr>");

            // Build the prereqs, if they are wanted
            if (info.Dependencies != null && info.Dependencies.Length > 0 &&
                locator.TabSoftPaqDownloadViewModel.RowPrerequisitesVisibility == Visibility.Visible)
            {
                // Whether this row is written follows the prerequisites visibility on the download
                // tab's view model. The colspan is the column count plus 6 so the row stretches
                // across the table; with 8 ordered columns it is 14.
                items.Add(string.Format("<tr><td colspan=\"{0}\">",
                    orderedColumns.Count() + 6 // 6 spaces for pad
                    ));
                items.Add(string.Format("<strong>{0}</strong><br/>", HPIAResources.Strings.LIST_HDR_PREREQUISITES));
                foreach (var depends in info.Dependencies)
                {
                    items.Add(string.Format("{0}<br/>", depends.DisplayName));
                }
                items.Add("</td></tr>");
            }

            // Build the advisories, if they are wanted
            if (info.Advisories != null && info.Advisories.Length > 0 &&
                locator.TabSoftPaqDownloadViewModel.RowAdvisoriesVisibility == Visibility.Visible)
            {
                items.Add(string.Format("<tr><td colspan=\"{0}\">",
                    orderedColumns.Count() + 6 // 6 spaces for pad
                    ));
                items.Add(string.Format("<strong>{0}</strong><br/>", HPIAResources.Strings.ADVISORIES));
                foreach (var advisory in info.Advisories)
                {
                    items.Add(string.Format("{0}<br/>", advisory.FullTitle));
                }
                items.Add("</td></tr>");
            }

            // Items are joined without a separator, so the row and its optional extra rows end up
            // on one output line.
            sb.AppendLine(string.Join("", items));
        }

        /// <summary>
        /// Writes the advisory documents as an unstyled list inside a row spanning numCols, linking
        /// each title when the document has a web link; a null array writes nothing.
        /// </summary>
        private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs, int numCols)
        {
            if (docs == null)
                return;
            sb.AppendFormat("<tr colspan=\"{0}\"><ul style='margin:0; list-style-type:none; padding-left:30px'>", numCols);
            foreach (CDSPlusDoc doc in docs)
            {
                string title = doc.FullTitle;
                string link = doc.WebLink();
                if (!String.IsNullOrEmpty(link))
                {
                    title = String.Format("<a href=\"https://{0}\" target=\"_blank\">{1}</a>", link, title);
                }
                sb.AppendFormat("<li>{0}</li>", title);
            }
            sb.Append("</ul></tr>");
        }

        /// <summary>
        /// Returns an empty string when the update has no dependencies, otherwise a Prerequisites
        /// caption followed by the nested list; being virtual, derived view models can replace the
        /// markup.
        /// </summary>
        protected virtual string BuildHtmlDependencies(TabSoftpaqDownloadViewModel.ExtendedUpdateInfo info, bool showCheckmarks = true)
        {
            if (info.Dependencies == null)
                return String.Empty;
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", HPIAResources.Strings.LIST_HDR_PREREQUISITES);
                BuildHtmlDependencies(sb, info.Dependencies, showCheckmarks);
                return sb.ToString();
            }
        }

        private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
        {
            // Met dependencies get a checkmark span of class Good and unmet ones an X span of
            // class Error; a null IsMet shows neither.
            string check = "<span class=\"Good\">" + ImageInfo.ReportHTML.CHECKMARK + "</span>";
            string bad = "<span class=\"Error\">" + ImageInfo.ReportHTML.XMARK + "</span>";

            if (deps == null)
            {
                return;
            }

            sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
            foreach (IComponentDependency dep in deps)
            {
                string name = dep.DisplayName;
                if (!String.IsNullOrEmpty(dep.DisplayNameLink))
                {
                    name = string.Format("<a href=\"https://{0}\">{1}</a>", dep.DisplayNameLink, name);
                }
                // When showCheckmarks is false, no mark is written at this level.
                sb.AppendFormat("<li>{0} {1}</li>", name, (showCheckmarks && dep.IsMet != null) ? ((bool)dep.IsMet ? check : bad) : string.Empty);
                if (dep.Dependencies != null)
                {
                    // Recurses into nested dependencies with marks switched on whatever the caller
                    // passed, so only the top level can hide them; the lists nest as deep as the
                    // dependency tree.
                    BuildHtmlDependencies(sb, dep.Dependencies.ToArray(), true);
                }
            }

            sb.Append("</ul>");
        }

        /// <summary>
        /// Called after downloads finish. It always sets ArchiveBaseName; for download-and-extract
        /// runs it then builds a driver pack from the downloaded solutions in a fresh temporary
        /// folder and starts compressing it, leaving the move into downloadFolder and the cleanup
        /// to the finished callback.
        /// </summary>
        public void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            Logger.Default.WriteLine("Create Driver Pack Solutions Downloaded");
            GetDriverWndViewModel getDrivervm = locator.GetDriverWndViewModel;
            // The base name is the driver-pack name followed by a yyyyMMdd HHmmss timestamp in
            // parentheses, so builds started in different seconds get distinct archive names.
            ArchiveBaseName = string.Format("{0}({1})", getDrivervm.DriverPackName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
            // Without extraction only ArchiveBaseName is updated and nothing is built.
            if (!isDownloadAndExtract)
                return;

            List<string> solFilenames = new List<string>();
            // Only recommendations that resolve to a solution contribute their SolutionUriText to
            // the build; if none do, the method returns before any temporary folder is created.
            foreach (Recommendation rec in downloadedRecommendations)
            {
                if (rec.GetSolution() != null)
                {
                    solFilenames.Add(rec.SolutionUriText);
                }
            }
            if (solFilenames.Count == 0)
            {
                return;
            }

            var format = getDrivervm.DriverPackType;
            string extension = "dp";
            string archiveName;
            // A random name under the temp path gives each build its own folder; the field keeps
            // it for the completion callback, which deletes it.
            driverPackDir = System.IO.Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (!Directory.Exists(driverPackDir))
                Directory.CreateDirectory(driverPackDir);
            // Compression starts only when the build reports success and a pack type is set.
            if (DPBJob.BuildDriverPack(downloadFolder, solFilenames.ToArray(), driverPackDir, ActiveOSBitness, ActiveSystemID, true))
            {
                if (!String.IsNullOrEmpty(format))
                {
                    CompressFormat compressFormat;

                    // CAB and ISO match ignoring case, WIM uses the default comparison, and any
                    // other non-empty type falls back to ZIP. For CAB, extension becomes dp.cab
                    // and the final archive is ArchiveBaseName.cab.
                    if (format.Equals(Strings.SDM_DRIVER_PACK_CAB, StringComparison.CurrentCultureIgnoreCase))
                    {
                        compressFormat = CompressFormat.CAB;
                        archiveName = string.Format("{0}.{1}", ArchiveBaseName, "cab");
                        extension = string.Format("{0}.{1}", extension, "cab");
                    }
                    else if (format.Equals(Strings.SDM_DRIVER_PACK_ISO, StringComparison.CurrentCultureIgnoreCase))
                    {
                        compressFormat = CompressFormat.ISO;
                        archiveName = string.Format("{0}.{1}", ArchiveBaseName, "iso");
                        extension = string.Format("{0}.{1}", extension, "iso");
                    }
                    else if (format.Equals(Strings.SDM_DRIVER_PACK_WIM))
                    {
                        compressFormat = CompressFormat.WIM;
                        archiveName = string.Format("{0}.{1}", ArchiveBaseName, "wim");
                        extension = string.Format("{0}.{1}", extension, "wim");
                    }
                    else // Must be a zip file
                    {
                        compressFormat = CompressFormat.ZIP;
                        archiveName = string.Format("{0}.{1}", ArchiveBaseName, "zip");
                        extension = string.Format("{0}.{1}", extension, "zip");
                    }

                    try
                    {
                        // The archive is created inside the system ID and bitness subfolder of the
                        // build output, under the short name held in extension, for example
                        // dp.zip.
                        string dpSubFolder = Path.Combine(driverPackDir, ActiveSystemID, ActiveOSBitness);
                        driverPackInitArchive = Path.Combine(dpSubFolder, extension);
                        // Both archive paths are stored in fields before Compress runs because the
                        // finished callback reads them to move the result; the fields hold one job
                        // at a time.
                        driverPackArchive = Path.Combine(downloadFolder, archiveName);
                        Compress(extension, compressFormat, dpSubFolder);
                    }
                    catch (Exception ex)
                    {
                        // A compression failure is only logged, and the method returns normally.
                        Logger.Default.WriteLine("Solutions_Downloaded: Exception in compression {0} ", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Paths shared between Solutions_Downloaded and Compressor_finishedCallback: the temporary
        /// build folder, the archive as first created inside it, and its destination in the
        /// download folder.
        /// </summary>
        private string driverPackDir = null;
        private string driverPackInitArchive = null;
        private string driverPackArchive = null;

        private void Compress(string shortname, CompressFormat format, string driverPackSubFolder)
        {
            Logger.Default.WriteLine("Compressing file {0} {1} {2}", driverPackSubFolder, shortname, format.ToString());

            // A new compressor is created per call, with both callbacks attached before Pack
            // starts so its notifications reach this view model.
            Compress comp = new Compress();
            comp.progressCallback += Compressor_progressCallback;
            comp.finishedCallback += Compressor_finishedCallback;
            // Packs driverPackSubFolder into an archive named shortname in the given format at
            // normal compression level.
            comp.Pack(format, driverPackSubFolder, shortname, true, Microsoft.Deployment.Compression.CompressionLevel.Normal);
        }

        private void Compressor_finishedCallback(string message)
        {
            // The move and delete run on a thread-pool task, off the thread that raised the
            // callback; exceptions inside are logged, not rethrown.
            Task.Run(() =>
            {
                try
                {
                    // If the archive was never created, nothing is moved or deleted.
                    if (File.Exists(driverPackInitArchive))
                    {
                        if (DPBJob.TryFileMove(driverPackInitArchive, driverPackArchive))
                        {
							Logger.Default.WriteLine("Driverpack compression complete.  Moving {0} to {1}", driverPackInitArchive, driverPackArchive);
                        }
                        else
                        {
							Logger.Default.WriteLine("Driverpack compressor callback error moving file.  Moving {0} to {1}", driverPackInitArchive, driverPackArchive);
                        }

                        // The temp folder is removed only when the move succeeded, so a failed
                        // move keeps the built archive.
                        if (File.Exists(driverPackInitArchive))
                            return;
                        if (DPBJob.TryDeleteDirectory(driverPackDir))
                        {
                            Logger.Default.WriteLine("Driverpack Compressor callback temp directory deleted {0}",
                                driverPackDir);
                        }
                        else
                        {
                            Logger.Default.WriteLine("Driverpack Compressor callback error deleting temp directory {0}", driverPackDir);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("DriverPack Compressor callback {0}", ex.Message);
                }
            });
        }

        /// <summary>
        /// Progress reports are received and ignored.
        /// </summary>
        private void Compressor_progressCallback(int currentbytes, int totalbytes, string message) { }

        /// <summary>
        /// Sets IsSelected on every row of UpdatesList, including rows hidden by the filter, then
        /// sets the checkbox state straight to the requested value.
        /// </summary>
        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            if (UpdatesList != null)
            {
                foreach (var update in UpdatesList)
                {
                    update.IsSelected = isChecked;
                }

                this.RaisePropertyChanged(() => DownloadButtonLabel);
                this.RaisePropertyChanged(() => UpdatesList);
            }

            AreAllSoftpaqsSelected = isChecked;
        }

        /// <summary>
        /// Appends one CSV line for an update, with one or more fields per ordered column, then
        /// clears the shared buffer for the next row. Fields are joined by commas without quoting,
        /// so commas inside most text values are replaced by spaces to keep the column count
        /// stable.
        /// </summary>
        private static void AddDataToCSVStringBuilderInColumnDisplayOrder(StringBuilder sb, List<string> fields, List<DataGridColumn> orderedColumns,
                                                                      TabSoftpaqDownloadViewModel.ExtendedUpdateInfo info)
        {
            foreach (DataGridColumn item in orderedColumns)
            {
                if (item.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    // Example: a name of Audio, Video driver is written as Audio  Video driver,
                    // with two spaces.
                    fields.Add(info.Name.Replace(',', ' '));
                }
                else if (item.Header is FrameworkElement && ((FrameworkElement)item.Header).Tag is string &&
                          (string)((FrameworkElement)item.Header).Tag == Strings.DOWNLOADED)
                {
                    // Written through bool.ToString, so the field reads True or False.
                    fields.Add(info.IsDownloaded.ToString().Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.CATEGORY)
                {
                    fields.Add(info.Category.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                {
                    fields.Add(info.ReleaseType.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_VERSION)
                {
                    fields.Add(info.Version.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                {
                    fields.Add(info.Id.Replace(',', ' '));
                    fields.Add(string.Format("https://{0}", info.Url));
                    fields.Add(string.Format("https://{0}", info.ReleaseNotesUrl));
                    fields.Add(string.Format("https://{0}", info.CvaUrl));
                    fields.Add(info.SSMCompliant);
                    fields.Add(info.DPBCompliant);
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_VENDOR)
                {
                    fields.Add(info.Vendor.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_MD5)
                {
                    fields.Add(info.MD5.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SIZE)
                {
                    // Size uses the same MB text as the HTML report, or an empty field when
                    // unknown.
                    if (info.SizeAsInt != null)
                    {
                        fields.Add(((int)info.SizeAsInt).IntBytesToMBString());
                    }
                    else
                    {
                        fields.Add(string.Empty);
                    }
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                {
                    fields.Add(info.DateReleased.Replace(',', ' '));
                }
                else if (item.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                {
                    fields.Add(info.SilentInstall);
                }
                else if (item.Header.ToString() == Strings.SYSTEM_ID)
                {
                    // StringListToString is called with true here and with false in the HTML
                    // report, selecting its CSV form.
                    string systemIDsCSV = Utilities.StringListToString(info.SupportedSystemIds, true);
                    fields.Add(systemIDsCSV);
                }
                else if (item.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                {
                    string platsCSV = Utilities.StringListToString(info.SupportedProducts, true);
                    fields.Add(platsCSV);
                }
                else if (item.Header.ToString() == Strings.OS_VERSION)
                {
                    fields.Add(info.SupportedOSString);
                }
            }

            // Joining and then clearing leaves the buffer empty for the caller's next row.
            sb.AppendLine(string.Join(",", fields));
            fields.Clear();
        }

        /// <summary>
        /// Resets the advisories model at once on the calling thread, then refreshes the display on
        /// the UI thread, posting asynchronously when called from another thread.
        /// </summary>
        private void ResetAdvisoriesTab()
        {
            this.TabAdvisory.Advisories.Reset();
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                // Calling on non-UI thread, post the operation to UI thread
                Application.Current.Dispatcher.BeginInvoke(new Action(() => this.TabAdvisory.SetDisplayData()));
            }
            else
            {
                // Called on UI thread
                this.TabAdvisory.SetDisplayData();
            }
        }

        /// <summary>
        /// Merges one recommendation set for a single system ID into the existing rows. A null set
        /// removes rows tied only to that system ID; otherwise each row supporting the ID takes in
        /// matching recommendations with their advisories, dependencies and superseded entries, and
        /// rows whose recommendation is marked ignored by the KB are removed at the end.
        /// </summary>
        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            string releventSystemID = extendedRecommendations.SystemID;

            IList<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> rejectedUpdates = new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();

            // A null recommendation set removes the rows that support only this system ID.
            if (extendedRecommendations.Recommendations == null)
            {
                // ToList snapshots the matches so removal does not change the collection during
                // enumeration. All returns true for an empty list, so rows with no supported
                // system IDs are removed too, while a row supporting this ID and another one
                // stays.
                foreach (var item in UpdatesList.Where(u => u.SupportedSystemIds.All(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase))).ToList())
                    UpdatesList.Remove(item);
                this.RaisePropertyChanged(() => UpdatesListCollectionView);
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }

            // Rows are matched by containing the system ID, ignoring case, so a row shared by
            // several system IDs is updated by each of their recommendation sets.
            foreach (var updatesItem in UpdatesList)
            {
                if (updatesItem.SupportedSystemIds.Any(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase)))
                {
                    if (extendedRecommendations.Recommendations.Items != null)
                        foreach (Recommendation recommendation in extendedRecommendations.Recommendations.Items)
                        {
                            // A recommendation applies to a row when its SolutionUriText equals
                            // the row's Id, ignoring case.
                            if (recommendation.SolutionUriText.Equals(updatesItem.Id, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // IsDriver is cleared first and set back only from the resolved
                                // solution, so a recommendation without a solution hides the row
                                // from the driver-only views.
                                updatesItem.IsDriver = false;
                                var solInfo = recommendation.GetSolution();
                                if (solInfo != null)
                                {
                                    updatesItem.IsDriver = solInfo.IsDriver;
                                    // Refreshes the solution's downloaded state from the
                                    // configured download and unpack folders; the row counts as
                                    // downloaded when a downloaded path was found.
                                    solInfo.UpdateDownloadedState(CfgSettings.Default.DownloadFolder(solInfo, null, false),
                                        CfgSettings.Default.UnpackFolder(solInfo, null, false, null));
                                    updatesItem.IsDownloaded = !String.IsNullOrEmpty(solInfo.DownloadedPath);
                                }

                                // Ignored rows are collected and removed after the loop, because
                                // removing from UpdatesList inside the foreach would break the
                                // enumeration.
                                if (recommendation.IsIgnoreFromKB)
                                {
                                    rejectedUpdates.Add(updatesItem);
                                }

                                // Every matching recommendation is appended, so a row can gather
                                // several across system IDs.
                                updatesItem.RecommendationList.Add(recommendation);
                                if (recommendation.Advisories != null)
                                {
                                    // Add new non-dup advisories
                                    List<CDSPlusDoc> advisories = updatesItem.Advisories == null ? new List<CDSPlusDoc>() : updatesItem.Advisories.ToList<CDSPlusDoc>();
                                    foreach (CDSPlusDoc advisory in recommendation.Advisories)
                                    {
                                        // Duplicates are found with CDSPlusDocComparer rather than
                                        // reference equality, so an advisory repeated by another
                                        // system ID is kept once.
                                        if (!advisories.Contains(advisory, new CDSPlusDocComparer()))
                                            advisories.Add(advisory);
                                    }

                                    updatesItem.Advisories = advisories.ToArray();
                                }

                                if (recommendation.Dependencies != null)
                                {
                                    List<IComponentDependency> dependencies = updatesItem.Dependencies == null ? new List<IComponentDependency>() : updatesItem.Dependencies.ToList<IComponentDependency>();
                                    foreach (var depend in recommendation.Dependencies)
                                    {
                                        // Dependencies are deduplicated the same way, using
                                        // IComponentDependenciesComparer.
                                        if (!dependencies.Contains(depend, new IComponentDependenciesComparer()))
                                            dependencies.Add(depend);
                                    }

                                    updatesItem.Dependencies = dependencies.ToArray();
                                }

                                if (recommendation.Supersedes != null)
                                {
                                    List<Recommendation> supersedes = updatesItem.SupersedesRecommendationList == null ? new List<Recommendation>() : updatesItem.SupersedesRecommendationList.ToList<Recommendation>();

                                    RecommendationComparer recComparer = new RecommendationComparer(false, false);
                                    foreach (Recommendation recomendet in recommendation.Supersedes)
                                    {
                                        // Superseded recommendations marked ignored by the KB are
                                        // skipped, and duplicates are found with
                                        // RecommendationComparer.
                                        if (!recomendet.IsIgnoreFromKB && !supersedes.Contains(recomendet, recComparer))
                                            supersedes.Add(recomendet);
                                    }
                                    // Negating the comparer's result sorts in the reverse of its
                                    // own order.
                                    supersedes.Sort((x, y) => -1 * recComparer.Compare(x, y));
                                    updatesItem.SupersedesRecommendationList = supersedes.ToArray();
                                }
                            }

                        }
                }
            }

            if (rejectedUpdates.Count > 0)
            {
                foreach (var rejectedUpdate in rejectedUpdates)
                {
                    UpdatesList.Remove(rejectedUpdate);
                }
            }

            // Raises only the filtered view's notification once the merge and removals are done.
            this.RaisePropertyChanged(() => UpdatesListCollectionView);

        }


        #endregion
    }
}
