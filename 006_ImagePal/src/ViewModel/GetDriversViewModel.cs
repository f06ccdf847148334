/*
 * Backs a WPF screen where a user picks a product and an operating system, fetches driver
 * reference data for them, filters and selects the resulting update rows, exports them as CSV or
 * HTML report rows, and builds a compressed driver pack from downloaded solutions. Changing either
 * selection clears the rows and the advisories tab, and the product choice also narrows the OS
 * list to the systems that product supports. ExecuteOnAnalyzeCommand builds one reference request
 * per system ID, turns the returned XML into deduplicated rows and broadcasts a
 * DriverPackDoAnalysisMessage; AddRecommendationsToUpdatesList merges recommendations per system
 * ID into those rows. GetFilteredUpdatesList applies the Latest/All choice and the search string,
 * and the grid view, download list, button label, select-all state and both exports read through
 * it. Solutions_Downloaded stores temp and target paths in fields that the compressor's finished
 * callback later uses to move the archive and delete the temp folder.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.Library;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.Properties;
using Microsoft.Deployment.Compression;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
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
    /// Builds on ProductListSearchViewModel, whose SupportedOSList and SearchResultsChanged event
    /// drive the contextual OS list here; everything else in the class works on the UpdatesList
    /// collection and the two current selections.
    /// </summary>
    public class GetDriversViewModel : ProductListSearchViewModel
    {
        private const string DATE_FORMAT = "yyyy-mm-dd_hh-mm-ss";

        /// <summary>
        /// One locator shared by every instance of this class, used to reach the driver-pack window
        /// view model, the softpaq download view model (for row visibility flags) and the
        /// advisories view model.
        /// </summary>
        static ViewModelLocator locator = new ViewModelLocator();

        /// <summary>
        /// Tri-state value for the header check box: true when every filtered row is selected,
        /// false when none is, null when only some are.
        /// </summary>
        private bool? areAllSoftpaqsSelected = false;
        private Visibility collapsedMessageVisibility = Visibility.Collapsed;

        /// <summary>
        /// Empty means no text filter; any other value is matched case-insensitively as a substring
        /// by GetFilteredUpdatesList.
        /// </summary>
        protected string softpaqSearchString = string.Empty;
        private TabAdvisory tabAdvisory;
        private ProductInfo selectedProduct;
        private OSInfo selectedOS;
        private ObservableCollection<ExtendedUpdateInfo> updatesList;
        private Visibility stepVisibility;
        /// <summary>
        /// Rebuilt on every analysis, with the previous list disposed first; the instance current
        /// at that moment is the one sent out in the analysis message.
        /// </summary>
        private ReferenceFileRequestList referenceFileRequests;
        /// <summary>
        /// Created lazily on first read of ContextualOSList or when the supported-product list
        /// reports it is initialized.
        /// </summary>
        private ListCollectionView contextualOSList;


        private RelayCommand onAnalyzeCommand;
        private RelayCommand onSelectColumnHeaderCommand;
        private RelayCommand onUpdateListItemSelectionChangeCommand;
        private RelayCommand<bool> onSelectAllToggleCommand;
        private RelayCommand<string> onSearchUpdateFilterCommand;
        private RelayCommand<string> onRadioButtonUpdateFilterCommand;
        private RelayCommand<DataGrid> onSaveAsCSVCommand;

        /// <summary>
        /// Starts at Latest, so before any radio button is used only rows flagged both as drivers
        /// and as latest are shown.
        /// </summary>
        private WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;

        /// <summary>
        /// These three paths are written by Solutions_Downloaded and read later by the compressor's
        /// finished callback on a worker task, so that callback uses whatever the most recent call
        /// stored.
        /// </summary>
        private string driverPackDir, driverPackInitArchive, driverPackArchive;

        /// <summary>
        /// Prefixes the given name with the driver-pack folder string and an underscore, e.g. "X"
        /// becomes "&lt;SDM_DRIVER_PACK_FOLDER&gt;_X".
        /// </summary>
        public string DownloadFolderFormat(string folderName)
        {
            return String.Format("{0}_{1}", Strings.SDM_DRIVER_PACK_FOLDER, folderName);
        }

        public TabAdvisory TabAdvisory
        {
            get
            {
                return tabAdvisory;
            }
            set
            {
                tabAdvisory = value;
            }
        }

        /// <summary>
        /// Used as the second subfolder name under the temp pack directory and passed to
        /// DPBJob.BuildDriverPack, so it must be set before Solutions_Downloaded runs.
        /// </summary>
        public string ActiveOSBitness { get; set; }

        /// <summary>
        /// Used as the first subfolder name under the temp pack directory and passed to
        /// DPBJob.BuildDriverPack; a null value makes Path.Combine throw inside the guarded
        /// compression block, which is then only logged.
        /// </summary>
        public string ActiveSystemID { get; set; }

        /// <summary>
        /// Set to true whenever the product or OS selection changes or the view is initialized, and
        /// to false only after a completed analysis.
        /// </summary>
        public bool ResetOnTabSwitch { get; set; }

        public ProductInfo SelectedProduct
        {
            get
            {
                return selectedProduct;
            }
            set
            {
                selectedProduct = value;
                // Runs before the rest so that product OS flags are synced or, when the OS is
                // still unset, the rows and create-driver-pack advisories are cleared through
                // ResetUpdateListAndAdvisories.
                SyncSelectedProductAndOS();

                // Reapplies the OS filter against the new product, so ContextualOSList shows only
                // operating systems that product lists.
                ChangeContextualFilter();
                ResetOnTabSwitch = true;
                // Tells the component multi-select control to drop its choices; the same token is
                // used as both message text and recipient token.
                Messenger.Default.Send<NotificationMessage>(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"), "GetDriverClearSelectComponentMultiSelect");
                // A fresh empty collection replaces the rows, so results from the previous product
                // never remain next to a new selection.
                this.UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                RaisePropertyChanged("ContextualOSList");
                RaisePropertyChanged("SelectedProduct");
                ResetAdvisoriesTab();
            }
        }

        public OSInfo SelectedOS
        {
            get
            {
                return selectedOS;
            }
            set
            {
                selectedOS = value;
                // Unlike the product setter, no filter change is needed here because the OS list
                // filter depends only on the selected product.
                SyncSelectedProductAndOS();
                ResetOnTabSwitch = true;
                RaisePropertyChanged("SelectedOS");
                Messenger.Default.Send<NotificationMessage>(new NotificationMessage("GetDriverClearSelectComponentMultiSelect"), "GetDriverClearSelectComponentMultiSelect");
                this.UpdatesList = new ObservableCollection<ExtendedUpdateInfo>();
                ResetAdvisoriesTab();
            }
        }

        public int SelectedOSIndex { get; set; }

        /// <summary>
        /// Filled by Solutions_Downloaded with the driver pack name plus a timestamp, and used as
        /// the stem of the final archive file name.
        /// </summary>
        public string ArchiveBaseName { get; set; }

        public ListCollectionView ContextualOSList
        {
            get
            {
                // Lazy creation means the view is built on whichever thread first reads it;
                // InitializeContextualOSList also applies the product filter.
                if (contextualOSList == null)
                    InitializeContextualOSList();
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
            get
            {
                return softpaqSearchString;
            }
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
                // Never returns null: after the setter stores null (as
                // ResetUpdateListAndAdvisories does) the next read creates an empty collection.
                return updatesList ?? (updatesList = new ObservableCollection<ExtendedUpdateInfo>());
            }
            set
            {
                // Every derived view, the selected download list and the button label are
                // recomputed from this collection, so all of them are re-raised together.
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
                // Each read returns a new view over a snapshot list of the currently filtered
                // rows, so UI sorting set on an earlier view is not carried over;
                // SortUpdatesListPerUI relies on this source being a List.
                List<ExtendedUpdateInfo> tempList = new List<ExtendedUpdateInfo>(GetFilteredUpdatesList());
                return new ListCollectionView(tempList);
            }
            set
            {
                // Copies the items of the given view into the existing collection instead of
                // replacing it, and does nothing if the backing field is still null; items that
                // are not ExtendedUpdateInfo are skipped.
                if (updatesList != null)
                {
                    updatesList.Clear();
                    // When the value came from the getter it wraps its own snapshot list, so
                    // clearing the backing collection first does not disturb this enumeration.
                    foreach (var item in value)
                    {
                        if (item is ExtendedUpdateInfo info)
                            updatesList.Add(info);
                    }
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
                // Recomputed on every read, and only counts selected rows that pass the current
                // filter and search; selected rows hidden by the filter are not included.
                return GetFilteredUpdatesList().Where(i => i.IsSelected).ToList();
            }
        } 

        /// <summary>
        /// Returns a deferred query over UpdatesList, so each enumeration reevaluates the filter
        /// against current row flags and the current search string.
        /// </summary>
        private IEnumerable<ExtendedUpdateInfo> GetFilteredUpdatesList()
        {
            IEnumerable<ExtendedUpdateInfo> collection = null;
            // Both filters require IsDriver, so rows marked as non-drivers by
            // AddRecommendationsToUpdatesList drop out of every view; Latest additionally requires
            // IsLatest, and All or any unknown value keeps every driver.
            switch (updatesListCollectionViewFilter)
            {
                case WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest:
                    collection = UpdatesList.Where(i => i.IsDriver && i.IsLatest);
                    break;
                case WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All:
                default:
                    collection = UpdatesList.Where(i => i.IsDriver);
                    break;
            }
            // An empty or null search string leaves the filter result untouched.
            if (collection != null && !string.IsNullOrEmpty(SoftpaqSearchString))
            {
                // A row matches when the search text appears, ignoring case under the current
                // culture, in its name, category, release type, vendor, version or ID, or in any
                // one of its supported product names; e.g. searching "audio" keeps a row whose
                // category contains "Audio".
                collection = collection.Where(x => x.Name.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || x.Category.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || x.ReleaseType.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || x.Vendor.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || x.Version.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || x.Id.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.SupportedProducts != null && x.SupportedProducts.Find(y => y.IndexOf(SoftpaqSearchString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) != null)
                );
            }
            return collection;
        }

        public string DownloadButtonLabel
        {
            get
            {
                // For example, with four selected filtered rows the label becomes "<DOWNLOAD>
                // (4)"; with none it is just the download string.
                int numItems = DownloadRequestList.Count();
                return (numItems == 0) ? Strings.DOWNLOAD : $"{Strings.DOWNLOAD} ({numItems})";
            }
        }

        public bool IsReadyToAnalyze
        {
            get
            {
                // Both selections must be set; SyncSelectedProductAndOS raises this property
                // whenever either one changes.
                return (SelectedOS != null) && (SelectedProduct != null);
            }
        }

        public bool? AreAllSoftpaqsSelected
        {
            get { return areAllSoftpaqsSelected; }
            set {
                areAllSoftpaqsSelected = value;
                RaisePropertyChanged("AreAllSoftpaqsSelected");
            }
        }

        public Visibility CollapsedMessageVisibility
        {
            get { return collapsedMessageVisibility; }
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
                return stepVisibility;
            }
            set
            {
                stepVisibility = value;
                RaisePropertyChanged("StepVisibility");
            }
        }

        public List<ExtendedRecommendations> RecommendationsList;


        public RelayCommand OnAnalyzeCommand
        {
            get
            {
                // Each command is created on first access and cached in its field, so bindings
                // always get the same instance; these commands have no can-execute check.
                return onAnalyzeCommand ?? (onAnalyzeCommand = new RelayCommand(() => { ExecuteOnAnalyzeCommand(); }));
            }
        }
        public RelayCommand SelectColumnHeadersCommand
        {
            get
            {
                return onSelectColumnHeaderCommand ?? (onSelectColumnHeaderCommand = new RelayCommand(() =>
                {
                    // Column header selection is handled entirely by the shared Utilities helper,
                    // not by this view model.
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
                return onSelectAllToggleCommand ?? (onSelectAllToggleCommand = new RelayCommand<bool>((isChecked) => { ExecuteOnSelectAllToggleCommand(isChecked); }));
            }
        }

        public RelayCommand<string> SearchUpdateListFilterCommand
        {
            get
            {
                return onSearchUpdateFilterCommand ?? (onSearchUpdateFilterCommand = new RelayCommand<string>((str) => { ExecuteSearchSoftpaqListCommand(str); }));
            }
        }
        public RelayCommand<string> RadioButtonUpdateFilterCommand
        {
            get
            {
                return onRadioButtonUpdateFilterCommand ?? (onRadioButtonUpdateFilterCommand = new RelayCommand<string>((string tag) => { ExecuteOnRadioButtonUpdateFilterCommand(tag); }));
            }
        }

        public RelayCommand<DataGrid> SaveAsCSVCommand
        {
            get
            {
                return onSaveAsCSVCommand ?? (onSaveAsCSVCommand = new RelayCommand<DataGrid>((dg) => { ExecuteOnSaveAsCSVCommand(dg); }));
            }
        }

        public GetDriversViewModel()
        {
            // Any change in the base OS list or base search results re-raises ContextualOSList so
            // the filtered view refreshes.
            base.SupportedOSList.CollectionChanged += SupportedOSList_CollectionChanged;
            SearchResultsChanged += TabMainDriverPackViewModel_SearchResultsChanged;
            // The contextual OS list is rebuilt once the supported product list reports it is
            // ready.
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnTMDSupportedProductListInitialized);
        }

        private void OnTMDSupportedProductListInitialized(NotificationMessage obj)
        {
            // Dispatcher.CurrentDispatcher is the calling thread's dispatcher, so a call from a
            // background thread is queued onto the application's UI dispatcher, where the
            // collection view is created.
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { InitializeContextualOSList(); }));
            }
            else
            {
                InitializeContextualOSList();
            }
        }

        private void TabMainDriverPackViewModel_SearchResultsChanged()
        {
            RaisePropertyChanged("ContextualOSList");
        }

        ~GetDriversViewModel()
        {
            // Detaches the two handlers attached in the constructor.
            SupportedOSList.CollectionChanged -= SupportedOSList_CollectionChanged;
            SearchResultsChanged -= TabMainDriverPackViewModel_SearchResultsChanged;
        }

        private void SupportedOSList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("ContextualOSList");
        }

        public void Initialize()
        {
            // After base setup, the flag is raised and the selection, filter, rows and advisories
            // are cleared through ExecuteOnClearOSFilterCommand.
            base.Initialize();
            ResetOnTabSwitch = true;
            ExecuteOnClearOSFilterCommand();
        }

        private void ResetUpdateListAndAdvisories()
        {
            // Storing null lets the UpdatesList getter create a new empty collection on next read;
            // the message tells listeners to clear create-driver-pack advisories.
            UpdatesList = null;
            Messenger.Default.Send(new NotificationMessage("ClearCreateDriverPackAdvisories"));
        }
        private void InitializeContextualOSList()
        {
            // Wraps the base SupportedOSList, so items added or removed there appear in this view,
            // sorted with the highest SupportedOSID first.
            ContextualOSList = new ListCollectionView(SupportedOSList);
            ContextualOSList.SortDescriptions.Add(new SortDescription("SupportedOSID", ListSortDirection.Descending));
            ChangeContextualFilter();
        }

        private void ChangeContextualFilter()
        {
            // Assigning a new filter refreshes the view; the delegate reads SelectedProduct at
            // evaluation time.
            this.ContextualOSList.Filter = delegate (object o)
            {
                OSInfo os = o as OSInfo;
                // With no product chosen every OS is shown; with one chosen, an item is shown only
                // if its SupportedOSID appears in the product's OSList, and items that are not
                // OSInfo are hidden. E.g. a product listing IDs 1 and 3 shows only those two
                // entries.
                if (SelectedProduct == null)
                    return true;
                if (os == null)
                    return false;
                foreach (OSInfo osInfo in SelectedProduct.OSList)
                {
                    if (os.SupportedOSID == osInfo.SupportedOSID)
                        return true;
                }
                return false;
            };
        }

        public override void ExecuteOnClearOSFilterCommand(bool raiseSelectedOsFilterPropertyChanged = false)
        {
            // The base is called with its default argument, so the caller's flag is not passed on.
            base.ExecuteOnClearOSFilterCommand();
            // OS is cleared before product; each setter resets rows and advisories, and clearing
            // the product leaves the filter showing every OS.
            SelectedOS = null;
            SelectedProduct = null;
            ChangeContextualFilter();
            ResetUpdateListAndAdvisories();
        }

        private void SyncSelectedProductAndOS()
        {
            // With both selected, only the product OS entry whose SupportedOSID equals the
            // selected OS is marked IsSelected, and all other entries are unmarked.
            if (SelectedProduct != null && SelectedOS != null)
            {
                foreach (OSInfo info in SelectedProduct.OSList)
                    info.IsSelected = info.SupportedOSID == SelectedOS.SupportedOSID;
            }
            else
            {
                // With either side missing, the rows and create-driver-pack advisories are
                // cleared, which is why setting the first of the two selections also empties the
                // results.
                ResetUpdateListAndAdvisories();
            }

            RaisePropertyChanged("SelectedProduct");
            RaisePropertyChanged("IsReadyToAnalyze");
        }

        private void ExecuteOnAnalyzeCommand()
        {
            // Without an internet connection the analysis only continues when both the local
            // reference and local knowledge-base settings are enabled; otherwise the user is told
            // a connection is required.
            if (!WebDownloadJob.HasInternetConnection())
            {
                if (!Settings.Default.UseLocalRef || !Settings.Default.UseLocalKB)
                {
                    PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Information, ExitCode.NoInternetAccess);
                    return;
                }
            }

            // The wait cursor is shown only while the requests are built and reference files are
            // fetched and parsed; it is removed when the using block disposes it.
            using (new WaitCursor())
            {
                GenerateReferenceRequestsFromSelectedItems();
                List<ExtendedUpdateInfo> extendedUpdateInfoList = new List<ExtendedUpdateInfo>();
                // Fetches one reference XML document per request for the driver pack workflow; a
                // null result or null documents yield no rows.
                Dictionary<ReferenceFileRequest, XmlDocument> _refDocs = referenceFileRequests.GetReferenceFiles(WorkFlow.DriverPack);
                if (_refDocs != null)
                {
                    foreach (KeyValuePair<ReferenceFileRequest, XmlDocument> _xmlRefPair in _refDocs)
                    {
                        if (_xmlRefPair.Value != null)
                        {
                            // Each request converts its own document into rows, so rows from
                            // several system IDs are gathered before deduplication.
                            extendedUpdateInfoList.AddRange(_xmlRefPair.Key.CreateUpdatesList(_xmlRefPair.Value));
                        }
                    }
                }
                // When no rows were produced the previous collection is left in place; the
                // selection setters have normally emptied it already.
                if (extendedUpdateInfoList.Count > 0)
                {
                    this.UpdatesList = new ObservableCollection<ExtendedUpdateInfo>(Utilities.DedupExtendedUpdateInfoList(extendedUpdateInfoList));
                    RaisePropertyChanged("UpdatesList");
                }
            }
            // The results message is shown and the step area hidden even when no rows were found.
            CollapsedMessageVisibility = Visibility.Visible;
            StepVisibility = Visibility.Collapsed;
            ResetOnTabSwitch = false; // now we can switch back and forth without loosing results.
            // The message carries the product and the request list just built, so listeners work
            // from the same requests used to fill the rows.
            DriverPackDoAnalysisMessage message = new DriverPackDoAnalysisMessage();
            message.SelectedProduct = this.SelectedProduct;
            message.Requests = this.referenceFileRequests;
            Messenger.Default.Send<DriverPackDoAnalysisMessage>(message);
        }

        private void ExecuteSearchSoftpaqListCommand(string str)
        {
            // Setting the search string and raising the view, label and list makes every binding
            // re-query GetFilteredUpdatesList with the new text.
            SoftpaqSearchString = str;
            RaisePropertyChanged("UpdatesListCollectionView");
            RaisePropertyChanged("DownloadButtonLabel");
            RaisePropertyChanged("UpdatesList");
        }

        /// <summary>
        /// Radio button behavior for Updates List
        /// </summary>
        /// <param name="tag"></param>
        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            // Only the exact tag "Latest" selects the latest-only filter; any other tag, including
            // null, selects All.
            if (tag == "Latest")
                this.updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.Latest;
            else
                this.updatesListCollectionViewFilter = WfDownloadSoftpaqsViewModel.UpdatesListCollectionViewFilterType.All;

            // Broadcasts the change with empty content under its token so other listeners can
            // follow the filter switch.
            Messenger.Default.Send(new NotificationMessage(""), "DriverPackRbDPUpdateFilterChanged");
            RaisePropertyChanged("UpdatesListCollectionView");
            RaisePropertyChanged("DownloadButtonLabel");
            RaisePropertyChanged("UpdatesList");
        }

        private void GenerateReferenceRequestsFromSelectedItems()
        {
            if (referenceFileRequests == null)
            {
                referenceFileRequests = new ReferenceFileRequestList();
            }
            else
            {
                // The previous list is disposed before it is replaced, so a request list already
                // sent in an earlier analysis message is disposed at this point.
                referenceFileRequests.Dispose();
                referenceFileRequests = new ReferenceFileRequestList();
            }
            // With no product or OS the new list stays empty, so the later fetch returns no rows.
            if (SelectedProduct==null || SelectedOS == null)
            {
                return;
            }
            // One request per system ID of the product, each built from the selected OS fields;
            // the override and default OS version values are passed as empty strings.
            foreach (string ids in SelectedProduct.SystemIdList)
            {
                string overridenReleaseID = string.Empty;
                string defaultOsVersion = string.Empty;
                string osVersionOverride = string.Empty;
                ReferenceFileRequest referenceFileRequest = new ReferenceFileRequest(ids, SelectedProduct.SystemFamily, SelectedOS.OSVersion, SelectedOS.OSArchitecture, SelectedOS.OSDescription, defaultOsVersion, SelectedOS.ReleaseID, SelectedOS.OSBranch, SelectedProduct.ProductID, SelectedProduct.Name, SelectedProduct.SelectedOSList);
                referenceFileRequest.CreateTargetXml(ids, SelectedProduct.Name, SelectedProduct.SystemFamily, SelectedOS.OSDescription, SelectedOS.OSVersion, overridenReleaseID, SelectedOS.OSArchitecture, defaultOsVersion, osVersionOverride, SelectedOS.ReleaseID);
                referenceFileRequests.Add(referenceFileRequest);
            }
            // Raised so any binding to the request list refreshes after it is rebuilt.
            RaisePropertyChanged("ReferenceFilesList");
        }

        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            // DownloadRequestList is recomputed on each access here; e.g. with 5 filtered rows, 0
            // selected gives false, 5 gives true and 2 gives null for the partial state.
            var filteredList = GetFilteredUpdatesList();
            if (DownloadRequestList.Count==0)
            {
                AreAllSoftpaqsSelected = false;
            } else if (DownloadRequestList.Count == filteredList.Count())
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

        public void ExecuteOnSaveAsCSVCommand(DataGrid dg)
        {
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV started");
            // An empty or null path, as returned when the dialog is cancelled, skips the export
            // while the completion line is still logged.
            string path = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, "driverpack");
            if (!string.IsNullOrEmpty(path))
            {
                StringBuilder csvContent = new StringBuilder();
                List<DataGridColumn> orderedColumns = new List<DataGridColumn>();
                DataGridColumn sortColumn = null;
                try
                {
                    //build csv headers
                    List<string> csvHeaders = new List<string>(GetReportHeadersArray(dg, out orderedColumns, out sortColumn, combineSoftpaqInfo: false, cvsMode: true));
                    csvContent.AppendLine(string.Join(",", csvHeaders));
                    //build cvs data
                    csvHeaders.Clear();
                    // Rows follow the filter, search and grid sort currently shown, not the raw
                    // UpdatesList order.
                    var updateListView = SortUpdatesListPerUI(sortColumn);
                    foreach (ExtendedUpdateInfo info in updateListView)
                    {
                        if (info != null)
                            AddDataToCSVStringBuilderInColumnDisplayOrder(csvContent, csvHeaders, orderedColumns, info);
                    }

                    // The file is written only after every row is built, so an exception while
                    // building leaves no file at the path.
                    File.WriteAllText(path, csvContent.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // Any failure while building or writing is logged and shown in an error popup,
                    // and the export ends there.
                    Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV failed: {0}", ex.Message);
                    PopupMsg.Show($"{String.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message)}", Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.FileIOError);
                }
            }
            Logger.Default.WriteLine("Exporting Create Driver Pack data to CSV completed");
        }

        /// <summary>
        /// Builds a List of string that represents the report headers of the selected datagrid.
        /// </summary>
        /// <param name="dg">dataGrid</param>
        /// <param name="orderedColumns">column headers of the datagrid sorted by display order</param>
        /// <param name="combineSoftpaqInfo">put software info in its own column</param>
        /// <param name="cvsMode">if true does not include any data base to support html view</param>
        /// <returns></returns>
        public string[] GetReportHeadersArray(DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool cvsMode = false)
        {
            List<string> tempHeaders = new List<string>();
            orderedColumns = new List<DataGridColumn>();
            sortColumn = null;
            // Any exception while reading columns is swallowed, so callers receive the headers and
            // columns gathered up to that point.
            try
            {
                // Walking display indexes 0..Count-1 follows the order the user sees, even after
                // columns were reordered by dragging.
                for (int i = 0; i < dg.Columns.Count; i++)
                {
                    DataGridColumn dgc = dg.ColumnFromDisplayIndex(i);
                    // Hidden columns are left out of both the headers and orderedColumns, so the
                    // data writers skip them as well.
                    if (dgc.Visibility == Visibility.Visible)
                    {
                        // A header element with a non-empty string Tag supplies the Tag text;
                        // otherwise the header's ToString text is used and compared against the
                        // known column names.
                        if (dgc.Header is FrameworkElement && ((FrameworkElement)dgc.Header).Tag is string && !string.IsNullOrEmpty((string)((FrameworkElement)dgc.Header).Tag))
                        {
                            tempHeaders.Add(((FrameworkElement)dgc.Header).Tag.ToString());
                        }
                        else
                        {
                            tempHeaders.Add(dgc.Header.ToString());
                            if (dgc.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                            {
                                // When softpaq info is not combined, four more headers follow the
                                // softpaq header for the link, notes, CVA link and UWP app type.
                                if (!combineSoftpaqInfo)
                                {
                                    tempHeaders.Add(Strings.LIST_HDR_SOFTPAQ_LINK);
                                    tempHeaders.Add(Strings.RELEASE_NOTES);
                                    tempHeaders.Add(Strings.LIST_HDR_CVA_LINK);
                                    tempHeaders.Add(Strings.APP_TYPE_UWP);
                                }
                            }
                            else
                            {
                                // In HTML mode the name, supported platforms, OS version and
                                // category headers each get an extra spacer entry, matching the
                                // colspan 2 cells that AddHtmlDataToStringBuildInColOrder writes
                                // for those columns.
                                if (!cvsMode)
                                {
                                    // add border info between columns
                                    if (dgc.Header.ToString() == Strings.LIST_HDR_NAME || dgc.Header.ToString() == Strings.SUPPORTED_PLATFORMS
                                    || dgc.Header.ToString() == Strings.OS_VERSION || dgc.Header.ToString() == Strings.CATEGORY)
                                    {
                                        tempHeaders.Add("&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp");
                                    }
                                }
                            }
                        }
                        orderedColumns.Add(dgc);
                        // The last visible column that has a sort direction becomes sortColumn;
                        // null means the grid is unsorted.
                        if (dgc.SortDirection != null)
                        {
                            sortColumn = dgc;
                        }
                    }
                }
            }
            catch
            { }
            return tempHeaders.ToArray();
        }

        /// <summary>
        /// Since UpgradeReport UpdatesListCollectionView is not updated to the UI sort order, any direct use of the collection is not
        /// presented to the user in the same order expectation they selected. For the purpose of html report, csv export, and any 
        /// other purpose that this data may be used. I made the decision that it would be better UI to conform to the users 
        /// expectations by sorting the list this method uses in the same manner it is sorted in the UI. This creates a work around
        /// over needing to change stable type locked product basic code
        /// </summary>
        /// <param name="sortColumn"></param>
        /// <returns></returns>
        private List<ExtendedUpdateInfo> SortUpdatesListPerUI(DataGridColumn sortColumn)
        {
            // The cast holds because UpdatesListCollectionView builds its view over a List; the
            // copy contains only rows passing the current filter and search.
            List<ExtendedUpdateInfo> tempUpdateList = new List<ExtendedUpdateInfo>((List<ExtendedUpdateInfo>)UpdatesListCollectionView.SourceCollection);
            if (sortColumn != null)
            {
                // Without a sort column or direction the list keeps the filtered order.
                if (sortColumn.SortDirection != null)
                {
                    // The factor is 1 when the column shows Ascending, so each comparer below
                    // returns the natural order, and its negation for Descending. Every comparer
                    // keeps this same sign rule so that the lists stay consistent with one another.
                    int sortFactor = (sortColumn.SortDirection == ListSortDirection.Ascending) ? 1 : -1;
                    if (sortColumn.Header.ToString() == Strings.LIST_HDR_NAME)
                    {
                        tempUpdateList.Sort((x, y) =>
                        {
                            // Null names sort first when ascending and last when descending, and
                            // two nulls compare equal; e.g. ascending with x null and y "A"
                            // returns -1.
                            return (x.Name != null || y.Name != null)
                                ? x.Name == null
                                    ? -1 * sortFactor : y.Name == null
                                    ? sortFactor
                                    : x.Name.CompareTo(y.Name) * sortFactor
                                : 0;
                        });
                    }
                    else
                    if (sortColumn.Header is FrameworkElement && ((FrameworkElement)sortColumn.Header).Tag is string && (string)((FrameworkElement)sortColumn.Header).Tag == Strings.DOWNLOADED)
                    {
                        // Compares the bool download flags, so false sorts before true when
                        // ascending.
                        tempUpdateList.Sort((x, y) =>
                        {
                            return x.IsDownloaded.CompareTo(y.IsDownloaded) * sortFactor;
                        });
                    }
                    else
                    {
                        if (sortColumn.Header.ToString() == Strings.CATEGORY)
                        {
                            // Category, release type, version, softpaq ID, vendor, MD5 and silent
                            // install all use the same null-first, sign-flipped string comparison
                            // as the name column, each choosing its column by header text.
                            tempUpdateList.Sort((x, y) =>
                            {
                                return (x.Category != null || y.Category != null)
                                ? x.Category == null
                                    ? -1 * sortFactor : y.Category == null
                                    ? sortFactor
                                    : x.Category.CompareTo(y.Category) * sortFactor
                                : 0;
                            });
                        }
                        else
                        {
                            if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                            {
                                tempUpdateList.Sort((x, y) =>
                                {
                                    return (x.ReleaseType != null || y.ReleaseType != null)
                                    ? x.ReleaseType == null
                                    ? -1 * sortFactor : y.ReleaseType == null
                                    ? sortFactor
                                    : x.ReleaseType.CompareTo(y.ReleaseType) * sortFactor
                                : 0;
                                });
                            }
                            else
                            {
                                if (sortColumn.Header.ToString() == Strings.LIST_HDR_VERSION)
                                {
                                    tempUpdateList.Sort((x, y) =>
                                    {
                                        return (x.Version != null || y.Version != null)
                                        ? x.Version == null
                                        ? -1 * sortFactor : y.Version == null
                                        ? sortFactor
                                        : x.Version.CompareTo(y.Version) * sortFactor
                                        : 0;
                                    });
                                }
                                else
                                {
                                    if (sortColumn.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                                    {
                                        tempUpdateList.Sort((x, y) =>
                                        {
                                            return (x.Id != null || y.Id != null)
                                            ? x.Id == null
                                                ? -1 * sortFactor : y.Id == null
                                                ? sortFactor
                                                : x.Id.CompareTo(y.Id) * sortFactor
                                            : 0;
                                        });
                                    }
                                    else
                                    {
                                        if (sortColumn.Header.ToString() == Strings.LIST_HDR_VENDOR)
                                        {
                                            tempUpdateList.Sort((x, y) =>
                                            {
                                                return (x.Vendor != null || y.Vendor != null)
                                                ? x.Vendor == null
                                                ? -1 * sortFactor : y.Vendor == null
                                                ? sortFactor
                                                : x.Vendor.CompareTo(y.Vendor) * sortFactor
                                                : 0;
                                            });
                                        }
                                        else
                                        {
                                            if (sortColumn.Header.ToString() == Strings.LIST_HDR_MD5)
                                            {
                                                tempUpdateList.Sort((x, y) =>
                                                {
                                                    return (x.MD5 != null || y.MD5 != null)
                                                    ? x.MD5 == null
                                                    ? -1 * sortFactor : y.MD5 == null
                                                    ? sortFactor
                                                    : x.MD5.CompareTo(y.MD5) * sortFactor
                                                    : 0;
                                                });
                                            }
                                            else
                                            {
                                                if (sortColumn.Header.ToString() == Strings.LIST_HDR_SIZE)
                                                {
                                                    tempUpdateList.Sort((x, y) =>
                                                    {
                                                        // Two equal sizes compare as equal.
                                                        return (x.SizeAsInt == null && y.SizeAsInt == null)
                                                        ? 0
                                                        : x.SizeAsInt == null
                                                        ? -1 * sortFactor
                                                        : y.SizeAsInt == null
                                                        ? sortFactor
                                                        : x.SizeAsInt.Value.CompareTo(y.SizeAsInt.Value) * sortFactor;
                                                    });
                                                }
                                                else
                                                {
                                                    if (sortColumn.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                                                    {
                                                        tempUpdateList.Sort((x, y) =>
                                                        {
                                                            // Dates are parsed as text; if either value fails to
                                                            // parse the pair compares equal, so those rows keep
                                                            // no defined order relative to each other.
                                                            return (x.DateReleased == null && y.DateReleased == null)
                                                            ? 0
                                                            : x.DateReleased == null
                                                            ? -1 * sortFactor
                                                            : y.DateReleased == null
                                                            ? sortFactor
                                                            : ((DateTime.TryParse(x.DateReleased, out DateTime xd)
                                                            && DateTime.TryParse(y.DateReleased, out DateTime yd))
                                                            ? xd.CompareTo(yd) * sortFactor
                                                            : 0);
                                                        });
                                                    }
                                                    else
                                                    {
                                                        if (sortColumn.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                                                        {
                                                            // Any header not matched here leaves the list in
                                                            // filtered order.
                                                            tempUpdateList.Sort((x, y) =>
                                                            {
                                                                return (x.SilentInstall != null || y.SilentInstall != null)
                                                                ? x.SilentInstall == null
                                                                ? -1 * sortFactor : y.SilentInstall == null
                                                                ? sortFactor
                                                                : x.SilentInstall.CompareTo(y.SilentInstall) * sortFactor
                                                                : 0;
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return tempUpdateList;
        }

        public string GetSelectedProductInfoHTML()
        {
            StringBuilder sb = new StringBuilder();
            // Returns one table row with the product name and OS name, or an empty string when
            // either is not selected.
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
            // Rows are sorted exactly as the grid shows them before being rendered.
            List<ExtendedUpdateInfo> tempUpdateList = SortUpdatesListPerUI(sortColumn);
            // When product or OS is missing the result is the empty-results error text instead of
            // rows.
            if (tempUpdateList != null && sb != null && orderedColumns != null && (SelectedProduct != null && SelectedOS != null))
            {
                foreach (ExtendedUpdateInfo info in tempUpdateList)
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
        
        private void AddHtmlDataToStringBuildInColOrder(StringBuilder sb, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            // Fields are joined with no separator at the end, so each entry carries its own
            // markup; each column adds its opening cell and content, and the shared closing tag is
            // added after the branch.
            List<string> fields = new List<string>();
            fields.Add("<tr valign=top>");
            foreach (DataGridColumn column in orderedColumns)
            {
                // Name, category, supported platforms and OS version cells span two columns,
                // matching the spacer headers GetReportHeadersArray adds for them in HTML mode.
                if (column.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    fields.Add("<td colspan=\"2\">");
                    fields.Add(info.Name);
                }
                else
                {
                    // The downloaded column is recognised by its header Tag rather than its text,
                    // like the sort and CSV code.
                    if (column.Header is FrameworkElement && ((FrameworkElement)column.Header).Tag is string && (string)((FrameworkElement)column.Header).Tag == Strings.DOWNLOADED)
                    {
                        // displaying the downloaded state
                        fields.Add("<td>");
                        fields.Add(info.IsDownloaded ? ReportHTML.CHECKMARK : string.Empty);
                    }
                    else
                    {
                        if (column.Header.ToString() == Strings.CATEGORY)
                        {
                            fields.Add("<td colspan=\"2\" >");
                            fields.Add(info.Category);
                        }
                        else
                        {
                            if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                            {
                                fields.Add("<td>");
                                fields.Add(info.ReleaseType);
                            }
                            else
                            {
                                if (column.Header.ToString() == Strings.LIST_HDR_VERSION)
                                {
                                    fields.Add("<td>");
                                    fields.Add(info.Version);
                                }
                                else
                                {
                                    if (column.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                                    {
                                        fields.Add("<td>");
                                        fields.Add(String.Format("<a href=https://{0}>{1}</a>", info.Url, info.Id));
                                        fields.Add(String.Format("&nbsp;&nbsp;&nbsp;[<a href=\"https://{0}\" Target=\"_blank\">{1}</a>]", info.ReleaseNotesUrl, Strings.NOTES));
                                        fields.Add(String.Format("&nbsp;&nbsp;&nbsp;[<a href=\"https://{0}\" Target=\"_blank\">{1}</a>]", info.CvaUrl, Strings.CVA));
                                        if (info.ContentTypes.HasFlag(ImageInfo.Solution.ContentType.Uwp))
                                        {
                                            fields.Add(String.Format("&nbsp;&nbsp;&nbsp;[<a href=\"{0}\" Target=\"_blank\">{1}</a>]", ImageInfo.Solution.UpdateInfo.UwpUrl, Strings.APP_TYPE_UWP));
                                        }
                                        else
                                        {
                                            fields.Add(string.Empty);
                                        }
                                        // The softpaq cell is closed here and two more cells
                                        // follow for the SSM and DPB flags, the last one closed by
                                        // the shared closing tag below; a flag shows the check
                                        // mark only when its text equals "true", ignoring case.
                                        fields.Add("</td>");
                                        fields.Add(String.Format("<td style=\"text-align:center\">{0}</td>", info.SSMCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? ReportHTML.CHECKMARK : string.Empty));
                                        fields.Add(String.Format("<td style=\"text-align:center\">{0}", info.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? ReportHTML.CHECKMARK : string.Empty));
                                    }
                                    else
                                    {
                                        if (column.Header.ToString() == Strings.LIST_HDR_VENDOR)
                                        {
                                            fields.Add("<td>");
                                            fields.Add(info.Vendor);
                                        }
                                        else
                                        {
                                            if (column.Header.ToString() == Strings.LIST_HDR_MD5)
                                            {
                                                fields.Add("<td>");
                                                fields.Add(info.MD5);
                                            }
                                            else
                                            {
                                                if (column.Header.ToString() == Strings.LIST_HDR_SIZE)
                                                {
                                                    fields.Add("<td>");
                                                    // A missing size leaves the cell empty; otherwise
                                                    // the byte count is formatted as megabytes by
                                                    // Utilities.IntBytesToMBString.
                                                    if (info.SizeAsInt != null)
                                                    {
                                                        fields.Add($"{Utilities.IntBytesToMBString((int)info.SizeAsInt)}");
                                                    }
                                                    else
                                                    {
                                                        fields.Add(string.Empty);
                                                    }
                                                }
                                                else
                                                {
                                                    if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                                                    {
                                                        fields.Add("<td>");
                                                        fields.Add(info.DateReleased);
                                                    }
                                                    else
                                                    {
                                                        if (column.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                                                        {
                                                            fields.Add("<td>");
                                                            fields.Add(info.SilentInstall);
                                                        }
                                                        else
                                                        {
                                                            if (column.Header.ToString() == Strings.SYSTEM_ID)
                                                            {
                                                                fields.Add("<td>");
                                                                string result = Utilities.StringListToString(info.SupportedSystemIds, false);
                                                                fields.Add(result);
                                                            }
                                                            else
                                                            {
                                                                if (column.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                                                                {
                                                                    fields.Add("<td colspan=\"2\" >");
                                                                    // A null product list renders an empty cell rather
                                                                    // than failing; each product name ends with a line
                                                                    // break.
                                                                    foreach (string str in info.SupportedProducts ?? Enumerable.Empty<string>())
                                                                    {
                                                                        fields.Add(String.Format("{0}<br/>", str));
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    if (column.Header.ToString() == Strings.OS_VERSION)
                                                                    {
                                                                        fields.Add("<td colspan=\"2\">");
                                                                        foreach (OSInfo os in info.SupportedOSList)
                                                                        {
                                                                            fields.Add(String.Format("{0}<br/>", os.Name));
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                                                                        {
                                                                            // UWP rows get a link to the recommendation UWP
                                                                            // notes inside the opening cell; other rows get an
                                                                            // empty cell.
                                                                            if (info.ContentTypes.HasFlag(ImageInfo.Solution.ContentType.Uwp))
                                                                            {
                                                                                fields.Add(String.Format("<td>[<a href={0}>{1}</a>]", Recommendation.UwpUrl, Strings.INSTALL_NOTES_UWP));
                                                                            }
                                                                            else
                                                                            {
                                                                                fields.Add("<td>");
                                                                                fields.Add(string.Empty);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                fields.Add("</td>");
            }
            fields.Add("</tr>");
            // Prerequisites and advisories each get an extra full-width row only when the row has
            // items and the matching row visibility in the download view model is Visible; e.g.
            // with 8 ordered columns the colspan is 14.
            if (info.Dependencies != null && info.Dependencies.Length > 0 && locator.WfDownloadSoftpaqsViewModel.RowPrerequisitesVisibility == Visibility.Visible)
            {
                fields.Add(String.Format("<tr><td colspan=\"{0}\">", orderedColumns.Count() + 6));
                fields.Add(String.Format("<strong>{0}</strong><br/>", Strings.LIST_HDR_PREREQUISITES));
                foreach (IComponentDependency dependency in info.Dependencies)
                {
                    fields.Add(String.Format("{0}<br/>", dependency.DisplayName));
                }
                fields.Add("</td></tr>");
            }
            if (info.Advisories != null && info.Advisories.Length > 0 && locator.WfDownloadSoftpaqsViewModel.RowAdvisoriesVisibility == Visibility.Visible)
            {
                fields.Add(String.Format("<tr><td colspan=\"{0}\">", orderedColumns.Count() + 6));
                fields.Add(String.Format("<strong>{0}</strong><br/>", Strings.ADVISORIES));
                foreach (CDSPlusDoc cp in info.Advisories)
                {
                    fields.Add(String.Format("{0}<br/>", cp.FullTitle));
                }
                fields.Add("</td></tr>");
            }
            // Each update, with any extra rows, is written as one line of markup.
            sb.AppendLine(string.Join("", fields));
        }

        private void BuildHtmlAdvisories(StringBuilder sb, CDSPlusDoc[] docs, int numCols)
        {
            // Null input adds nothing; otherwise each advisory title becomes a list item, wrapped
            // in a link when WebLink returns a non-empty value.
            if (docs == null) return;

            sb.AppendFormat("<tr colspan=\"{0}\"><ul style='margin:0; list-style-type:none; padding-left:30px'>", numCols);
            foreach (var doc in docs)
            {
                string title = doc.FullTitle;
                string link = doc.WebLink();

                if (!string.IsNullOrEmpty(link))
                {
                    title = $"<a href=\"https://{link}\" target=\"_blank\">{title}</a>";
                }

                sb.AppendFormat("<li>{0}</li>", title);
            }
            sb.Append("</ul></tr>");
        }

        protected virtual string BuildHtmlDependencies(ExtendedUpdateInfo info, bool showCheckmarks = true)
        {
            // Rows without dependencies produce an empty string; otherwise a prerequisites label
            // precedes a nested list built by the private overload.
            if (info.Dependencies == null)
                return String.Empty;

            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendFormat("<div style=\"margin-left:20px\">{0}</div>", HPIAResources.Strings.LIST_HDR_PREREQUISITES);
            BuildHtmlDependencies(strBuilder, info.Dependencies, showCheckmarks);
            return strBuilder.ToString();
        }

        private void BuildHtmlDependencies(StringBuilder sb, IComponentDependency[] deps, bool showCheckmarks = true)
        {
            string checkmark = "<span class=\"Good\">" + ReportHTML.CHECKMARK + "</span>";
            string xmark = "<span class=\"Error\">" + ReportHTML.XMARK + "</span>";

            if (deps == null)
                return;

            sb.Append("<ul style='margin:0; list-style-type:none; padding-left:30px'>");
            foreach (var dep in deps)
            {
                string name = dep.DisplayName;

                if (!string.IsNullOrEmpty(dep.DisplayNameLink))
                {
                    name = $"<a href=\"https://{dep.DisplayNameLink}\">{name}</a>";
                }

                // A mark is shown only when showCheckmarks is set and IsMet has a value: a check
                // mark for met, an X mark for unmet.
                sb.AppendFormat("<li>{0} {1}</li>", name, dep.IsMet != null && showCheckmarks ? (bool)dep.IsMet ? checkmark : xmark : string.Empty);

                if (dep.Dependencies != null)
                {
                    // Nested dependencies are rendered recursively as an inner list, using the
                    // default of showing marks.
                    BuildHtmlDependencies(sb, dep.Dependencies.ToArray());
                }
            }
            sb.Append("</ul>");
        }

        public void Solutions_Downloaded(ImageInfo.Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            Logger.Default.WriteLine("Create Driver Pack Solutions Downloaded");
            GetDriverWndViewModel gdw = locator.GetDriverWndViewModel;
            // The base name is the driver pack name followed by a parenthesized local timestamp in
            // year, month, day, space, then 24-hour hour, minute and second form.
            ArchiveBaseName = String.Format("{0}({1})", gdw.DriverPackName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
            // Plain downloads stop here with only the base name set; a pack is built only for
            // download-and-extract.
            if (!isDownloadAndExtract)
                return;
            List<string> _driverRecommendations = new List<string>();
            // Only recommendations that resolve to a known solution contribute their solution IDs
            // to the pack.
            foreach (Recommendation item in downloadedRecommendations)
            {
                SolutionSoftpaq sp = ImageInfo.Solutions.GetSolution(item);
                if (sp != null)
                {
                    _driverRecommendations.Add(item.SolutionUriText);
                }
            }
            if (_driverRecommendations.Count == 0)
                return;

            string driverPackType = gdw.DriverPackType;
            string fileName = "dp";

            // Each build uses a new randomly named folder under the system temp path, removed by
            // the finished callback after a successful move.
            driverPackDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (!Directory.Exists(driverPackDir))
                Directory.CreateDirectory(driverPackDir);

            // Compression starts only if the pack build succeeds and a pack type is set; otherwise
            // the temp folder is left as is.
            if (DPBJob.BuildDriverPack(downloadFolder, _driverRecommendations.ToArray(), driverPackDir, ActiveOSBitness, this.ActiveSystemID, true) && !string.IsNullOrEmpty(driverPackType))
            {
                CompressFormat format;
                string archiveName;

                // CAB and ISO types are matched ignoring case under the current culture and WIM
                // with a plain Equals; any other type falls back to ZIP. E.g. the CAB type gives
                // an inner file "dp.cab" and an archive "<ArchiveBaseName>.cab".
                if (driverPackType.Equals(Strings.SDM_DRIVER_PACK_CAB, StringComparison.CurrentCultureIgnoreCase))
                {
                    format = CompressFormat.Cab;
                    archiveName = $"{ArchiveBaseName}.cab";
                    fileName = $"{fileName}.cab";
                }
                else if (driverPackType.Equals(Strings.SDM_DRIVER_PACK_ISO, StringComparison.CurrentCultureIgnoreCase))
                {
                    format = CompressFormat.Iso;
                    archiveName = $"{ArchiveBaseName}.iso";
                    fileName = $"{fileName}.iso";
                }
                else if (driverPackType.Equals(Strings.SDM_DRIVER_PACK_WIM))
                {
                    format = CompressFormat.Wim;
                    archiveName = $"{ArchiveBaseName}.wim";
                    fileName = $"{fileName}.wim";
                }
                else
                {
                    format = CompressFormat.Zip;
                    archiveName = $"{ArchiveBaseName}.zip";
                    fileName = $"{fileName}.zip";
                }

                try
                {
                    // The packed file is created inside the system ID and OS bitness subfolder of
                    // the temp folder, then moved to the download folder under the dated archive
                    // name.
                    string driverPackSubFolder = Path.Combine(driverPackDir, ActiveSystemID, ActiveOSBitness);
                    driverPackInitArchive = Path.Combine(driverPackSubFolder, fileName);

                    driverPackArchive = Path.Combine(downloadFolder, archiveName);
                    // Packing reports completion through the finished callback, which performs the
                    // move and cleanup.
                    Compress(fileName, format, driverPackSubFolder);
                }
                catch (Exception e)
                {
                    Logger.Default.WriteLine("Solutions_Downloaded: Exception in compression {0} ", e.Message);
                }
            }
        }

        private void Compress(string shortname, CompressFormat format, string driverPackSubFolder)
        {
            Logger.Default.WriteLine("Compressing file {0} {1} {2}", driverPackSubFolder, shortname, format.ToString());
            IXVEVO.Library.Compress compressor = new IXVEVO.Library.Compress();
            // Both callbacks are attached before Pack is called so the finished notification is
            // not missed.
            compressor.progressCallback += Compressor_progressCallback;
            compressor.finishedCallback += Compressor_finishedCallback;
            compressor.Pack(format, driverPackSubFolder, shortname, true, CompressionLevel.Normal);
        }

        private void Compressor_finishedCallback(string message)
        {
            // The move and cleanup run on a thread-pool task, and every failure there is logged
            // rather than rethrown.
            Task.Run(() =>
            {
                try
                {
                    // If the packed file is missing nothing is moved and the temp folder stays.
                    if (File.Exists(driverPackInitArchive))
                    {
                        // The temp folder is deleted only after the move succeeds; a failed move
                        // leaves both the file and the folder in temp.
                        if (DPBJob.TryFileMove(driverPackInitArchive, driverPackArchive))
                        {
                            Logger.Default.WriteLine("Driverpack compression complete.  Moving {0} to {1}", driverPackInitArchive, driverPackArchive);
                        }
                        else
                        {
                            Logger.Default.WriteLine("Driverpack compressor callback error moving file.  Moving {0} to {1}", driverPackInitArchive, driverPackArchive);
                            return;
                        }
                        if (DPBJob.TryDeleteDirectory(driverPackDir))
                        {
                            Logger.Default.WriteLine("Driverpack Compressor callback temp directory deleted {0}", driverPackDir);
                        }
                        else
                        {
                            Logger.Default.WriteLine("Driverpack Compressor callback error deleting temp directory {0}", driverPackDir);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.WriteLine("DriverPack Compressor callback {0}", e.Message);
                }
            });
        }

        private void Compressor_progressCallback(int currentbytes, int totalbytes, string message)
        {
        }

        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            if (this.UpdatesList != null)
            {
                // Every row in UpdatesList is set, including rows hidden by the filter or search,
                // though the label and DownloadRequestList count only filtered rows.
                foreach (var updateInfo in this.UpdatesList)
                {
                    updateInfo.IsSelected = isChecked;
                }
                RaisePropertyChanged("DownloadButtonLabel");
                RaisePropertyChanged("UpdatesList");
            }
            // The header state is set to the toggle value directly rather than recomputed from the
            // filtered rows.
            AreAllSoftpaqsSelected = isChecked;
        }

        /// <summary>
        /// Writes one CSV line per row by adding fields to the shared buffer in column display
        /// order, then joining them with commas and clearing the buffer for the next row.
        /// </summary>
        private static void AddDataToCSVStringBuilderInColumnDisplayOrder(StringBuilder sb, List<string> fields, List<DataGridColumn> orderedColumns, ExtendedUpdateInfo info)
        {
            foreach (DataGridColumn column in orderedColumns)
            {
                if (column.Header.ToString() == Strings.LIST_HDR_NAME)
                {
                    // Commas inside text values are replaced with spaces because fields are joined
                    // with bare commas and are not quoted.
                    fields.Add(info.Name.Replace(',', ' '));
                }
                else
                {
                    if (column.Header is FrameworkElement && ((FrameworkElement)column.Header).Tag is string && (string)((FrameworkElement)column.Header).Tag == Strings.DOWNLOADED)
                    {
                        // displaying the downloaded state
                        fields.Add(info.IsDownloaded.ToString().Replace(',', ' '));
                    }
                    else
                    {
                        if (column.Header.ToString() == Strings.CATEGORY)
                        {
                            fields.Add(info.Category.Replace(',', ' '));
                        }
                        else
                        {
                            if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_TYPE)
                            {
                                fields.Add(info.ReleaseType.Replace(',', ' '));
                            }
                            else
                            {
                                if (column.Header.ToString() == Strings.LIST_HDR_VERSION)
                                {
                                    fields.Add(info.Version.Replace(',', ' '));
                                }
                                else
                                {
                                    if (column.Header.ToString() == Strings.LIST_HDR_SOFTPAQ)
                                    {
                                        fields.Add(info.Id.Replace(',', ' '));
                                        fields.Add(String.Format("https://{0}", info.Url));
                                        fields.Add(String.Format("https://{0}", info.ReleaseNotesUrl));
                                        fields.Add(String.Format("https://{0}", info.CvaUrl));
                                        ContentTypeToVisibilityConverter converter = new ContentTypeToVisibilityConverter();
                                        // The UWP flag is decided by the same converter the grid
                                        // uses, passing the UWP content type name as the
                                        // parameter, so the CSV matches what the grid displays.
                                        var converterResult = (Visibility)converter.Convert(info.ContentTypes, null, ImageInfo.Solution.ContentType.Uwp.ToString(), null);
                                        if (converterResult == Visibility.Visible)
                                        {
                                            fields.Add(Strings.TRUE);
                                        }
                                        else
                                        {
                                            fields.Add(Strings.FALSE);
                                        }
                                        fields.Add(info.SSMCompliant);
                                        fields.Add(info.DPBCompliant);
                                    }
                                    else
                                    {
                                        if (column.Header.ToString() == Strings.LIST_HDR_VENDOR)
                                        {
                                            fields.Add(info.Vendor.Replace(',', ' '));
                                        }
                                        else
                                        {
                                            if (column.Header.ToString() == Strings.LIST_HDR_MD5)
                                            {
                                                fields.Add(info.MD5.Replace(',', ' '));
                                            }
                                            else
                                            {
                                                if (column.Header.ToString() == Strings.LIST_HDR_SIZE)
                                                {
                                                    // A missing size writes an empty field; otherwise
                                                    // the byte count is written as megabytes.
                                                    if (info.SizeAsInt != null)
                                                    {
                                                        fields.Add($"{Utilities.IntBytesToMBString((int)info.SizeAsInt)}");
                                                    }
                                                    else
                                                    {
                                                        fields.Add(string.Empty);
                                                    }
                                                }
                                                else
                                                {
                                                    if (column.Header.ToString() == Strings.LIST_HDR_RELEASE_DATE)
                                                    {
                                                        fields.Add(info.DateReleased.Replace(',', ' '));
                                                    }
                                                    else
                                                    {
                                                        if (column.Header.ToString() == Strings.LIST_HDR_SILENT_INSTALL)
                                                        {
                                                            fields.Add(info.SilentInstall);
                                                        }
                                                        else
                                                        {
                                                            if (column.Header.ToString() == Strings.SYSTEM_ID)
                                                            {
                                                                // System IDs and supported products are combined
                                                                // into one field by Utilities.StringListToString.
                                                                string result = Utilities.StringListToString(info.SupportedSystemIds, true);
                                                                fields.Add(result);
                                                            }
                                                            else
                                                            {
                                                                if (column.Header.ToString() == Strings.SUPPORTED_PLATFORMS)
                                                                {
                                                                    string result = Utilities.StringListToString(info.SupportedProducts, true);
                                                                    fields.Add(result);
                                                                }
                                                                else
                                                                {
                                                                    if (column.Header.ToString() == Strings.OS_VERSION)
                                                                    {
                                                                        fields.Add(info.SupportedOSString);
                                                                    }
                                                                    else
                                                                    {
                                                                        // The install notes column holds the UWP notes
                                                                        // address for UWP rows and an empty field otherwise.
                                                                        if (column.Header.ToString() == Strings.LIST_HDR_INSTALL_NOTES)
                                                                        {
                                                                            ContentTypeToVisibilityConverter converter = new ContentTypeToVisibilityConverter();
                                                                            var converterResult = (Visibility)converter.Convert(info.ContentTypes, null, ImageInfo.Solution.ContentType.Uwp.ToString(), null);
                                                                            if (converterResult == Visibility.Visible)
                                                                            {
                                                                                fields.Add(ImageInfo.Solution.UpdateInfo.UwpUrl);
                                                                            }
                                                                            else
                                                                            {
                                                                                fields.Add(string.Empty);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            sb.AppendLine(string.Join(",", fields));
            fields.Clear();
        }

        private void ResetAdvisoriesTab()
        {
            // The advisory data is reset immediately, while the display refresh is marshalled to
            // the UI dispatcher when this runs on another thread.
            locator.GetDriversAdvisories.Advisories.Reset();
            if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                {
                    locator.GetDriversAdvisories.SetDisplayData();
                }));
            }
            else
            {
                locator.GetDriversAdvisories.SetDisplayData();
            }            
        }

        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            // Recommendations arrive per system ID; only rows whose supported system IDs include
            // that ID, compared ignoring case, are updated.
            string releventSystemID = extendedRecommendations.SystemID;
            List<ExtendedUpdateInfo> infoToRemove = new List<ExtendedUpdateInfo>();

            // A null recommendation set removes the rows that support only this system ID.
            if (extendedRecommendations.Recommendations == null)
            {
                // The matches are copied with ToList before removal because the collection cannot
                // change while being enumerated; a row with no supported system IDs also satisfies
                // All and is removed.
                foreach (ExtendedUpdateInfo item in this.UpdatesList.Where(u => u.SupportedSystemIds.All(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase))).ToList())
                    this.UpdatesList.Remove(item);
                RaisePropertyChanged("UpdatesListCollectionView");
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }
            foreach (ExtendedUpdateInfo updateInfo in this.UpdatesList)
            {
                if (updateInfo.SupportedSystemIds.Any(s => s.Equals(releventSystemID, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // A recommendation set without items leaves the matching rows unchanged.
                    if (extendedRecommendations.Recommendations.Items == null) continue;

                    foreach (Recommendation uriInfo in extendedRecommendations.Recommendations.Items)
                    {
                        if (uriInfo.SolutionUriText.Equals(updateInfo.Id, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // A matched row is first marked as not a driver and becomes a driver
                            // only if its solution resolves and says so; unresolved rows therefore
                            // drop out of both filters.
                            updateInfo.IsDriver = false;
                            SolutionSoftpaq s = ImageInfo.Solutions.GetSolution(uriInfo);
                            if (s != null)
                            {
                                updateInfo.IsDriver = s.IsDriver;
                                // Download state comes from the solution's download and unpack
                                // folders; the row counts as downloaded when a downloaded path is
                                // set.
                                s.UpdateDownloadedState(CfgSettings.Default.DownloadFolder(s), CfgSettings.Default.UnpackFolder(s));
                                updateInfo.IsDownloaded = !string.IsNullOrEmpty(s.DownloadedPath);
                            }

                            // Rows flagged as ignored from the knowledge base are collected and
                            // removed after the loops, since the collection is being enumerated
                            // here.
                            if (uriInfo.IsIgnoreFromKB)
                            {
                                infoToRemove.Add(updateInfo);
                            }

                            updateInfo.RecommendationList.Add(uriInfo);
                            if (uriInfo.Advisories != null)
                            {
                                // Advisories and dependencies are merged into any already on the
                                // row, skipping duplicates by their comparers, so calls for
                                // several system IDs accumulate on shared rows.
                                var advissories = updateInfo.Advisories == null ? new List<CDSPlusDoc>() : updateInfo.Advisories.ToList();
                                foreach (var a in uriInfo.Advisories)
                                {
                                    if (!advissories.Contains(a, new CDSPlusDocComparer()))
                                        advissories.Add(a);
                                }
                                updateInfo.Advisories = advissories.ToArray();
                            }
                            if (uriInfo.Dependencies != null)
                            {
                                var dependencies = updateInfo.Dependencies == null ? new List<IComponentDependency>() : updateInfo.Dependencies.ToList();
                                foreach (var d in uriInfo.Dependencies)
                                {
                                    if (!dependencies.Contains(d, new IComponentDependenciesComparer()))
                                        dependencies.Add(d);
                                }
                                updateInfo.Dependencies = dependencies.ToArray();
                            }
                            if (uriInfo.Supersedes != null)
                            {
                                // Superseded items not ignored from the knowledge base are merged
                                // without duplicates and then sorted in the reverse of the
                                // recommendation comparer's order.
                                var supers = updateInfo.SupersedesRecommendationList == null ? new List<Recommendation>() : updateInfo.SupersedesRecommendationList.ToList();
                                var supComparer = new RecommendationComparer(false, false);
                                foreach (var x in uriInfo.Supersedes)
                                {
                                    if (!x.IsIgnoreFromKB && !supers.Contains(x, supComparer))
                                        supers.Add(x);
                                }
                                supers.Sort((x, y) => -1 * supComparer.Compare(x, y));
                                updateInfo.SupersedesRecommendationList = supers.ToArray();
                            }
                        }
                    }
                }
            }
            if (infoToRemove.Count > 0)
            {
                foreach (ExtendedUpdateInfo info in infoToRemove)
                {
                    this.UpdatesList.Remove(info);
                }
            }
            // Raised once after all merges and removals so the grid rebuilds its view from the
            // updated rows.
            RaisePropertyChanged("UpdatesListCollectionView");
        }
    }
}
