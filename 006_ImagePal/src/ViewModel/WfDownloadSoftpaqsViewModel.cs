/*
 * Builds one reference request for each ticked product, selected OS and system ID, fetches the
 * references under a wait cursor, and turns them into a name-ordered, deduplicated update list.
 * After the list is set, it sends one DownloadCompletedMsg per request over the MVVM Light
 * messenger. AddRecommendationsToUpdatesList and Solutions_Downloaded later merge results into
 * that list and mark what is on disk. Every view of the list passes through
 * GetFilteredUpdatesList, so the filter type, search string and grouping name jointly decide what
 * is shown, selected, exported and downloaded. CSV and HTML export reuse WfGetDriversViewModel's
 * column helpers through the static Locator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.Properties;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// The download softpaqs workflow. The ticked products of My Products are analyzed against
    /// their references, one request per product, OS and system ID; the softpaqs found fill the
    /// update list, where they are filtered, searched, grouped, selected, exported and downloaded.
    /// It follows WfGetDriversViewModel, which does the same for one product's drivers.
    /// </summary>
    public class WfDownloadSoftpaqsViewModel : WfBaseViewModel
    {
        /// <summary>
        /// Latest keeps only entries whose IsLatest is set; All keeps every entry, superseded ones
        /// included.
        /// </summary>
        public enum UpdatesListCollectionViewFilterType
        {
            Latest,
            All
        }

        /// <summary>
        /// Sent for each request of an analysis once the references are fetched; IsFirst and IsLast
        /// mark the first and the last request.
        /// </summary>
        public class DownloadCompletedMsg
        {
            public ReferenceFileRequest Request { get; set; }
            /// <summary>
            /// With three requests the flags run (true, false), (false, false), (false, true); with
            /// a single request both are true.
            /// </summary>
            public bool IsFirst { get; set; }
            public bool IsLast { get; set; }
        }

        public List<ExtendedRecommendations> RecommendationsList;

        private ProductInfoCollection _userSavedProductList;
        private ObservableCollection<ExtendedUpdateInfo> _updatesList;
        /// <summary>
        /// Starts at Latest, so the first view after an analysis shows only the latest softpaqs.
        /// </summary>
        private UpdatesListCollectionViewFilterType _updatesListFilter = UpdatesListCollectionViewFilterType.Latest;
        private string _softpaqSearchString = string.Empty;
        private string _softpaqGroupName = string.Empty;
        /// <summary>
        /// Null is the third state: some, but not all, of the filtered softpaqs are selected.
        /// </summary>
        private bool? _areAllSoftpaqsSelected = false;
        private bool _isMyProductListEditMode;
        /// <summary>
        /// Held so the previous analysis's requests can be disposed when the next one starts.
        /// </summary>
        private ReferenceFileRequestList _referenceFileRequests;

        public WfDownloadSoftpaqsViewModel()
        {
            // Unlike the base AnalyzeCommand, this one has no CanExecute predicate and runs this
            // view model's own analysis without a WorkflowControl.
            OnAnalyzeCommand = new RelayCommand(ExecuteOnAnalyzeCommand);
            UpdateListItemSelectionChangeCommand = new RelayCommand(ExecuteOnUpdateListItemSelectionChangeCommand);
            OnSelectAllToggleCommand = new RelayCommand<bool>(ExecuteOnSelectAllToggleCommand);
            SearchUpdateFilterCommand = new RelayCommand<string>(ExecuteSearchSoftpaqListCommand);
            RadioButtonUpdateFilterCommand = new RelayCommand<string>(ExecuteOnRadioButtonUpdateFilterCommand);

            // The handler ignores its message, so passing null for the initial load is fine.
            LoadUserSavedProductList(null);
            // My Products is reloaded each time the editor saves it.
            Messenger.Default.Register<NotificationMessage>(this, Constants.UserSavedProductListHasChanged, LoadUserSavedProductList);
        }

        /// <summary>
        /// Where softpaqs are downloaded when the download folder setting is empty.
        /// </summary>
        public static string DefaultDownloadFolder => FileDialog.ShellDownloadFolder;

        public RelayCommand OnAnalyzeCommand { get; }
        public RelayCommand UpdateListItemSelectionChangeCommand { get; }
        public RelayCommand<bool> OnSelectAllToggleCommand { get; }
        public RelayCommand<string> SearchUpdateFilterCommand { get; }
        public RelayCommand<string> RadioButtonUpdateFilterCommand { get; }

        /// <summary>
        /// A copy of My Products, so that ticking products here leaves the saved list as it is.
        /// </summary>
        public ProductInfoCollection UserSavedProductList
        {
            get { return _userSavedProductList; }
            private set { Set(() => UserSavedProductList, ref _userSavedProductList, value); }
        }

        /// <summary>
        /// IsSelected must be exactly true, and a product with an empty OSList is dropped. A new
        /// collection is built on each read, so HasSelectedItems is always recomputed.
        /// </summary>
        public ProductInfoCollection SelectedOnlyUserSavedProductList =>
            new ProductInfoCollection(UserSavedProductList.Where(p => p.IsSelected == true && p.OSList.Count > 0), null, null);

        public bool UserSavedProductListHasSelectedItems => SelectedOnlyUserSavedProductList.Count > 0;

        /// <summary>
        /// True while My Products is being edited.
        /// </summary>
        public bool IsMyProductListEditMode
        {
            get { return _isMyProductListEditMode; }
            set { Set(() => IsMyProductListEditMode, ref _isMyProductListEditMode, value); }
        }

        public ObservableCollection<ExtendedUpdateInfo> UpdatesList
        {
            // Created lazily, so readers never see null; assigning null just yields a fresh empty
            // list on the next read.
            get { return _updatesList ?? (_updatesList = new ObservableCollection<ExtendedUpdateInfo>()); }
            set
            {
                _updatesList = value;
                RaiseUpdatesListChanged();
            }
        }

        /// <summary>
        /// A new view of the filtered list on each read, grouped by SoftpaqGroupName when one is set.
        /// </summary>
        public ListCollectionView UpdatesListCollectionView
        {
            get
            {
                // ToList makes a snapshot, so adding to or removing from UpdatesList does not
                // reach an existing view. That is why callers raise UpdatesListCollectionView
                // after changing the list.
                var view = new ListCollectionView(GetFilteredUpdatesList().ToList());
                if (!string.IsNullOrEmpty(SoftpaqGroupName))
                {
                    view.GroupDescriptions.Add(new PropertyGroupDescription(SoftpaqGroupName));
                }
                return view;
            }
        }

        /// <summary>
        /// Only selected entries that pass the current filter and search are downloaded. A
        /// superseded softpaq selected under All drops out once the filter goes back to Latest.
        /// </summary>
        public List<ExtendedUpdateInfo> DownloadRequestList => GetFilteredUpdatesList().Where(i => i.IsSelected).ToList();

        public string SoftpaqSearchString
        {
            get { return _softpaqSearchString; }
            // Null becomes empty, so GetFilteredUpdatesList then skips the search.
            set { Set(() => SoftpaqSearchString, ref _softpaqSearchString, value ?? string.Empty); }
        }

        /// <summary>
        /// The ExtendedUpdateInfo property the update list is grouped by; empty for none.
        /// </summary>
        public string SoftpaqGroupName
        {
            get { return _softpaqGroupName; }
            set
            {
                Set(() => SoftpaqGroupName, ref _softpaqGroupName, value ?? string.Empty);
                // Grouping is applied only when a view is built, so the view must be rebuilt for a
                // new group name to show.
                RaisePropertyChanged(nameof(UpdatesListCollectionView));
            }
        }

        public bool? AreAllSoftpaqsSelected
        {
            get { return _areAllSoftpaqsSelected; }
            set { Set(() => AreAllSoftpaqsSelected, ref _areAllSoftpaqsSelected, value); }
        }

        /// <summary>
        /// Rows show unless the setting is explicitly false; a null ManageUpdate leaves them
        /// visible.
        /// </summary>
        public Visibility RowAdvisoriesVisibility => Settings.Default.ManageUpdate?.IsRowAdvisoriesVisible == false ? Visibility.Collapsed : Visibility.Visible;

        public Visibility RowPrerequisitesVisibility => Settings.Default.ManageUpdate?.IsRowPrerequisitesVisible == false ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Puts the grid's columns and detail rows back as the settings hold them.
        /// </summary>
        public void SetColumnsFromSettings(ManageUpdateSettings settings)
        {
            Settings.Default.ManageUpdate = settings;
            // The visibilities are computed from Settings on each read, so raising them makes the
            // bindings pick up the new object.
            RaisePropertyChanged(nameof(RowAdvisoriesVisibility));
            RaisePropertyChanged(nameof(RowPrerequisitesVisibility));
        }

        public void SelectAllUserSavedProductList(bool isChecked)
        {
            foreach (ProductInfo product in UserSavedProductList)
            {
                product.IsSelected = isChecked;
            }
            // Ticks change only this copy's items; the derived flag must be raised because nothing
            // else notifies it.
            RaisePropertyChanged(nameof(UserSavedProductListHasSelectedItems));
        }

        public bool IsUpdateListTagAll()
        {
            return _updatesListFilter == UpdatesListCollectionViewFilterType.All;
        }

        /// <summary>
        /// The Latest filter keeps the latest softpaqs, All keeps the superseded ones too; the search
        /// is a case-insensitive substring of a listed field or a supported product name.
        /// </summary>
        public IEnumerable<ExtendedUpdateInfo> GetFilteredUpdatesList()
        {
            // The filter is applied first and the search narrows its result; both are lazy and
            // re-run on each enumeration.
            IEnumerable<ExtendedUpdateInfo> list = _updatesListFilter == UpdatesListCollectionViewFilterType.Latest ? UpdatesList.Where(i => i.IsLatest) : UpdatesList;
            string s = SoftpaqSearchString;
            if (!string.IsNullOrEmpty(s))
            {
                // Null fields never match. For example, "audio" matches a Category of "Audio" or a
                // Name of "High Definition Audio Driver", and it also matches when any supported
                // product name contains it.
                Func<string, bool> has = f => f != null && f.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0;
                list = list.Where(x => has(x.Name) || has(x.Category) || has(x.ReleaseType) || has(x.Vendor) || has(x.Version) || has(x.Id) ||
                                       (x.SupportedProducts != null && x.SupportedProducts.Any(has)));
            }
            return list;
        }

        /// <summary>
        /// True when the update supersedes a softpaq that is in the download folder, so that
        /// /SelectUpdate takes the newer versions of what was downloaded before.
        /// </summary>
        public bool IsSupersede(ExtendedUpdateInfo info)
        {
            // Each superseded recommendation is checked through IsDownloaded, which hashes the
            // file on disk, so this call reads files.
            return info.SupersedesRecommendationList != null && info.SupersedesRecommendationList.Any(r => IsDownloaded(Solutions.GetSolution(r)));
        }

        public string GetSelectedProductsHTML()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ProductInfo product in SelectedOnlyUserSavedProductList)
            {
                // One table row per ticked product; the second cell lists its selected OS names
                // separated by line breaks, inserted as they are.
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", product.Name, string.Join("<br/>", product.SelectedOSList.Select(os => os.Name)));
            }
            return sb.ToString();
        }

        public string[] GetReportHeadersArray(DataGrid dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, bool combineSoftpaqInfo = false, bool cvsMode = false)
        {
            // Delegates to the drivers workflow, so both workflows build headers, column order and
            // sort column the same way.
            return Locator.WfGetDriversViewModel.GetReportHeadersArray(dg, out orderedColumns, out sortColumn, combineSoftpaqInfo, cvsMode);
        }

        public string ResultsInHtml(List<DataGridColumn> orderedColumns, DataGridColumn sortColumn)
        {
            StringBuilder sb = new StringBuilder();
            // Rows follow the grid's current sort column and the current filter and search.
            foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
            {
                Locator.WfGetDriversViewModel.AddHtmlDataToStringBuildInColOrder(sb, orderedColumns, info);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the filtered list, in the grid's column and sort order, to a CSV file the user
        /// names.
        /// </summary>
        public void ExecuteOnSaveAsCSVCommand(DataGrid dg)
        {
            string filename = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, "softpaqs");
            // An empty name, as from a cancelled dialog, ends the export without writing.
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                // cvsMode is true for CSV headers; the out values give the column order and sort
                // column reused for every row.
                List<string> fields = new List<string>(GetReportHeadersArray(dg, out List<DataGridColumn> orderedColumns, out DataGridColumn sortColumn, false, true));
                sb.AppendLine(string.Join(",", fields));
                // The headers are already written, so the list is emptied before being handed to
                // the row writer.
                fields.Clear();
                foreach (ExtendedUpdateInfo info in SortUpdatesListPerUI(sortColumn))
                {
                    WfGetDriversViewModel.AddDataToCSVStringBuilderInColumnDisplayOrder(sb, fields, orderedColumns, info);
                }
                ReportCSV.WriteAllText(filename, sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure, whether in building rows or writing the file, is logged and then
                // reported to the user with a file-creation exit code.
                Logger.Default.WriteLine("Exporting softpaqs to CSV failed: {0}", ex.Message);
                PopupMsg.Show(string.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message),
                    Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.ERROR_COULD_NOT_CREATE_FILE);
            }
        }

        public void ExecuteOnUpdateListItemSelectionChangeCommand()
        {
            int selected = DownloadRequestList.Count;
            // Counted over the filtered list only: with 10 shown softpaqs, 0 selected gives false,
            // 10 gives true, and 4 gives null.
            AreAllSoftpaqsSelected = selected == 0 ? false : selected == GetFilteredUpdatesList().Count() ? (bool?)true : null;
            RaisePropertyChanged(nameof(UpdatesList));
        }

        /// <summary>
        /// Adds an analyzed request's recommendations to the updates of its system ID: the
        /// recommendations, advisories, prerequisites and superseded softpaqs, and whether the
        /// softpaq is already downloaded. Softpaqs the knowledge base says to ignore are removed.
        /// </summary>
        public void AddRecommendationsToUpdatesList(ExtendedRecommendations extendedRecommendations)
        {
            // A request with no recommendations leaves the list untouched.
            if (extendedRecommendations.Recommendations?.Items == null)
            {
                Logger.Default.WriteLine("No recommendations found for {0} {1}", extendedRecommendations.ProductName, extendedRecommendations.OSName);
                return;
            }
            List<ExtendedUpdateInfo> ignoreList = new List<ExtendedUpdateInfo>();
            // One comparer serves both to deduplicate and to order the superseded recommendations.
            RecommendationComparer comparer = new RecommendationComparer(false, false);
            // Only entries listing the request's system ID, case-insensitively; a softpaq shared
            // by several system IDs collects recommendations from each of their requests.
            foreach (ExtendedUpdateInfo info in UpdatesList.Where(i => i.SupportedSystemIds.Any(s => s.Equals(extendedRecommendations.SystemID, StringComparison.CurrentCultureIgnoreCase))))
            {
                foreach (Recommendation recommendation in extendedRecommendations.Recommendations.Items)
                {
                    // An entry and a recommendation are matched by softpaq ID against
                    // SolutionUriText.
                    if (!string.Equals(recommendation.SolutionUriText, info.Id, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }
                    // Recomputed for each matching recommendation, so the last match decides.
                    info.IsDownloaded = IsDownloaded(Solutions.GetSolution(recommendation));
                    if (recommendation.IsIgnoreFromKB)
                    {
                        // Ignored entries are only collected here; removing them inside the loop
                        // would change UpdatesList while its Where query is being enumerated and
                        // throw.
                        ignoreList.Add(info);
                    }
                    info.RecommendationList.Add(recommendation);
                    if (recommendation.Advisories != null)
                    {
                        // Union keeps the existing advisories first and adds only those the
                        // comparer sees as new, so repeated requests add no duplicates.
                        info.Advisories = (info.Advisories ?? new CDSPlusDoc[0]).Union(recommendation.Advisories, new CDSPlusDocComparer()).ToArray();
                    }
                    if (recommendation.Dependencies != null)
                    {
                        info.Dependencies = (info.Dependencies ?? new IComponentDependency[0]).Union(recommendation.Dependencies, new IComponentDependenciesComparer()).ToArray();
                    }
                    if (recommendation.Supersedes != null)
                    {
                        // Superseded softpaqs the knowledge base ignores are left out before
                        // merging.
                        List<Recommendation> supersedes = (info.SupersedesRecommendationList ?? new Recommendation[0])
                            .Union(recommendation.Supersedes.Where(r => !r.IsIgnoreFromKB), comparer).ToList();
                        // Negating the comparer reverses its order, so the largest item per the
                        // comparer comes first.
                        supersedes.Sort((x, y) => -1 * comparer.Compare(x, y));
                        info.SupersedesRecommendationList = supersedes.ToArray();
                    }
                }
            }
            foreach (ExtendedUpdateInfo info in ignoreList)
            {
                // Remove does nothing for an entry already removed, so an entry collected twice is
                // harmless.
                UpdatesList.Remove(info);
            }
            RaisePropertyChanged(nameof(UpdatesListCollectionView));
        }

        /// <summary>
        /// Marks the updates whose softpaqs were downloaded.
        /// </summary>
        public void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            foreach (Recommendation recommendation in downloadedRecommendations)
            {
                SolutionSoftpaq sol = Solutions.GetSolution(recommendation);
                foreach (ExtendedUpdateInfo info in UpdatesList.Where(i => string.Equals(i.Id, recommendation.SolutionUriText, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // The OR keeps an entry marked once it has been; a null solution or an empty
                    // path changes nothing. Matching is by ID across all system IDs.
                    info.IsDownloaded |= !string.IsNullOrEmpty(sol?.DownloadedPath);
                }
            }
            RaisePropertyChanged(nameof(UpdatesListCollectionView));
        }

        /// <summary>
        /// Fetches the references of the ticked products, fills the update list from them and hands
        /// each request to the workflow (DownloadCompletedMsg), which analyzes it.
        /// </summary>
        private void ExecuteOnAnalyzeCommand()
        {
            // Clears the search left over from the previous analysis in the recommendations view.
            Locator.RecommendationsDownloadSoftpaqs.LastSearchText = string.Empty;
            AreAllSoftpaqsSelected = false;
            // The previous requests are disposed before being replaced.
            _referenceFileRequests?.Dispose();
            _referenceFileRequests = new ReferenceFileRequestList();
            // For example, two ticked products, each with two selected OSes and three system IDs,
            // give twelve requests; a product with no system IDs gives none.
            foreach (ProductInfo product in SelectedOnlyUserSavedProductList)
            {
                foreach (OSInfo os in product.SelectedOSList)
                {
                    foreach (string systemId in product.SystemIdList)
                    {
                        ReferenceFileRequest request = new ReferenceFileRequest(systemId, product.SystemFamily, os.OSVersion, os.OSArchitecture, os.OSDescription,
                            string.Empty, os.ReleaseID, os.OSBranch, product.ProductID, product.Name, new List<OSInfo> { os });
                        request.CreateTargetXml(systemId, product.Name, product.SystemFamily, os.OSDescription, os.OSVersion, string.Empty,
                            os.OSArchitecture, string.Empty, string.Empty, os.ReleaseID);
                        _referenceFileRequests.Add(request);
                    }
                }
            }

            List<ExtendedUpdateInfo> updates = new List<ExtendedUpdateInfo>();
            // The wait cursor covers the whole enumeration, which fetches the references before
            // the list is built.
            using (new WaitCursor())
            {
                foreach (KeyValuePair<ReferenceFileRequest, System.Xml.XmlDocument> kvp in _referenceFileRequests.GetReferenceFiles(WorkFlow.DriverPackDownload))
                {
                    // A request whose reference was not fetched adds no updates, but it still gets
                    // its DownloadCompletedMsg below.
                    if (kvp.Value != null)
                    {
                        updates.AddRange(kvp.Key.CreateUpdatesList(kvp.Value));
                    }
                }
            }
            // The other view's multi-selection is cleared before its items are replaced.
            Messenger.Default.Send(new NotificationMessage(Constants.SdmClearSelectComponentMultiSelect), Constants.SdmClearSelectComponentMultiSelect);
            // Entries are sorted by name before deduplication; an empty result is used as is.
            UpdatesList = new ObservableCollection<ExtendedUpdateInfo>(updates.Count > 0 ? Utilities.DedupExtendedUpdateInfoList(updates.OrderBy(u => u.Name).ToList()) : updates);
            // Collapses the selection area so the results take the space.
            IsExpanderExpanded = false;

            // Sent only after UpdatesList holds the new entries, so a receiver adding
            // recommendations finds the entries to merge into.
            for (int i = 0; i < _referenceFileRequests.Count; i++)
            {
                Messenger.Default.Send(new DownloadCompletedMsg { Request = _referenceFileRequests[i], IsFirst = i == 0, IsLast = i == _referenceFileRequests.Count - 1 });
            }
        }

        private void ExecuteSearchSoftpaqListCommand(string str)
        {
            SoftpaqSearchString = str;
            // The setter raises only its own property, so the list, view and download list are
            // raised here.
            RaiseUpdatesListChanged();
        }

        /// <summary>
        /// Only the tag "Latest" selects the latest softpaqs; any other shows all.
        /// </summary>
        private void ExecuteOnRadioButtonUpdateFilterCommand(string tag)
        {
            // The tag is compared exactly and case-sensitively; "latest" would select All.
            _updatesListFilter = tag == "Latest" ? UpdatesListCollectionViewFilterType.Latest : UpdatesListCollectionViewFilterType.All;
            // Listeners registered under this token are told the filter changed; the message
            // carries no content.
            Messenger.Default.Send(new NotificationMessage(string.Empty), Constants.SdmRbUpdateFilterChanged);
            RaiseUpdatesListChanged();
        }

        private void ExecuteOnSelectAllToggleCommand(bool isChecked)
        {
            // Every entry of UpdatesList is set, including those the filter or search hides.
            foreach (ExtendedUpdateInfo update in UpdatesList)
            {
                update.IsSelected = isChecked;
            }
            AreAllSoftpaqsSelected = isChecked;
            RaisePropertyChanged(nameof(UpdatesList));
        }

        /// <summary>
        /// The view and the download list derive from UpdatesList, so all three are raised
        /// together.
        /// </summary>
        private void RaiseUpdatesListChanged()
        {
            RaisePropertyChanged(nameof(UpdatesList));
            RaisePropertyChanged(nameof(UpdatesListCollectionView));
            RaisePropertyChanged(nameof(DownloadRequestList));
        }

        private void LoadUserSavedProductList(NotificationMessage msg)
        {
            ProductInfoCollection list = new ProductInfoCollection();
            list.DeserializeItems(null, true);
            // A freshly deserialized list replaces the copy, so ticks made here are reset on each
            // reload.
            UserSavedProductList = list;
            RaisePropertyChanged(nameof(UserSavedProductListHasSelectedItems));
        }

        /// <summary>
        /// The filtered list in the order of the grid's sort column, compared on the column's sort
        /// member (as text when its values can't be compared).
        /// </summary>
        private List<ExtendedUpdateInfo> SortUpdatesListPerUI(DataGridColumn sortColumn)
        {
            List<ExtendedUpdateInfo> list = GetFilteredUpdatesList().ToList();
            // The sort member is looked up by name on ExtendedUpdateInfo; an unknown name or an
            // unsorted column leaves the filtered order.
            PropertyInfo property = string.IsNullOrEmpty(sortColumn?.SortMemberPath) ? null : typeof(ExtendedUpdateInfo).GetProperty(sortColumn.SortMemberPath);
            if (property != null && sortColumn.SortDirection != null)
            {
                int sortFactor = sortColumn.SortDirection == ListSortDirection.Ascending ? 1 : -1;
                // Comparable values are compared directly, and others by their text. A null value
                // stays null and sorts before any value in ascending order.
                Func<ExtendedUpdateInfo, object> key = i => property.GetValue(i) is IComparable c ? c : property.GetValue(i)?.ToString();
                // For a descending sort the factor is -1, which flips each comparison result.
                list.Sort((x, y) => Comparer<object>.Default.Compare(key(x), key(y)) * sortFactor);
            }
            return list;
        }

        /// <summary>
        /// True when the softpaq is in its download folder with the hash the reference gives
        /// (SHA-256, else MD5).
        /// </summary>
        private static bool IsDownloaded(SolutionSoftpaq sol)
        {
            if (sol == null)
            {
                return false;
            }
            try
            {
                // Refreshes DownloadedPath from the download and unpack folders before the file is
                // checked.
                sol.UpdateDownloadedState(CfgSettings.Default.DownloadFolder(sol, null, false), CfgSettings.Default.UnpackFolder(sol, null, false, null));
                if (string.IsNullOrEmpty(sol.DownloadedPath) || !File.Exists(sol.DownloadedPath))
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(sol.Info.Sha256))
                {
                    // When a SHA-256 is given, only it decides; MD5 is not consulted.
                    return sol.Info.Sha256.Equals(GetSolutionJob.GetSha256Hash(sol.DownloadedPath), StringComparison.InvariantCultureIgnoreCase);
                }
                // With neither hash given, the softpaq counts as not downloaded even if the file
                // exists.
                return !string.IsNullOrEmpty(sol.Info.MD5) && sol.Info.MD5.Equals(GetSolutionJob.GetMd5Hash(sol.DownloadedPath), StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any error while checking or hashing is logged and treated as not downloaded.
                Logger.Default.WriteLine("Download check of {0} failed: {1}", sol.Info?.Id, ex.Message);
                return false;
            }
        }
    }
}
