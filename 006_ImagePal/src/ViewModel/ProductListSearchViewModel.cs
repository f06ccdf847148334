/*
 * Filters a supported-product list by free-text search and an optional operating-system filter for
 * a bound view. When a SupportedPlatformListReady message arrives, a background task turns
 * SupportedPlatforms.Items into one ProductInfo per product, builds the distinct sorted OS list,
 * and publishes both. Until that build finishes, SupportedProductList reads as empty.
 * SearchResultsList is recomputed on every read, under the same lock that guards assignment of the
 * product list, from ProductSearchString, SelectedOSFilter and the DPB flag. OS filter state comes
 * in through TryToSelectOS and the index setter, or through OSFilterSelectionMessage. Initialize
 * clears the filter and sets the search string to empty, which SetSearchString needs before it
 * accepts input.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using ImageInfo;
using ImagePal.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ImagePal.ViewModel
{
    public class ProductListSearchViewModel : WfBaseViewModel
    {
        /// <summary>
        /// Null until first assigned. Initialize and a negative SelectedOSFilterIndex set it to
        /// empty, and SetSearchString ignores calls while it is null.
        /// </summary>
        protected string productSearchString;

        protected System.Collections.ObjectModel.ObservableCollection<OSInfo> osFilterList;

        protected OSInfo selectedOSFilter;
        /// <summary>
        /// -1 means no OS filter, and both SearchResultsList and SupportedOSFilterFunction treat -1
        /// that way.
        /// </summary>
        protected int selectedOSFilterIndex = -1;
        /// <summary>
        /// Set only after the background build in OnSupportedPlatformListReady finishes. It gates
        /// SupportedProductList, SupportedProductListHasItems and OnOSFilterSectionChanged.
        /// </summary>
        protected bool isInitialized;
        protected ProductInfoCollection supportedProductList = new ProductInfoCollection();

        protected bool NameContainsSearchString(ProductInfo item)
        {
            // Only a single space separates words, so tabs and punctuation stay inside a word:
            // "840," does not equal "840".
            char[] delimiterChars = { ' ' };

            // Search words are matched case-insensitively as whole words. "elite 840" matches a
            // name only if both words appear in it, in any order. A single word equal to a system
            // ID also matches, and system IDs are compared ignoring case.
            string[] searchWords = ProductSearchString.ToLower().Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
            string[] prodnameWords = item.Name.ToLower().Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);

            // If the search string holds only spaces, searchWords is empty and All returns true,
            // so every name matches.
            return (searchWords.All(w => prodnameWords.Contains(w)) || searchWords.Any(w => item.SystemIdList.Any(id => string.Equals(id, w, StringComparison.OrdinalIgnoreCase))));
        }
        /// <summary>
        /// With no OS filter every item passes, even one with a null OSList. With a filter set, a
        /// null item or a null OSList fails; otherwise the item passes when any of its OSes equals
        /// the filter under OSInfoComparer.
        /// </summary>
        protected bool OSListContainsSelectedOSFilter(ProductInfo item)
        {
            bool result = SelectedOSFilter == null;
            if (item != null && item.OSList != null)
            {
                if (SelectedOSFilter != null)
                {
                    var comparer = new OSInfoComparer();
                    result = item.OSList.Contains(SelectedOSFilter, comparer);
                }
            }
            return result;
        }
        /// <summary>
        /// Used only when the search string is non-empty, so an item must pass both the word match
        /// and the OS filter.
        /// </summary>
        protected bool NameContainsSearchStringAndOSFilter(ProductInfo item)
        {
            return NameContainsSearchString(item) && OSListContainsSelectedOSFilter(item);
        }

        /// <summary>
        /// Static, so subscribers hear search-string changes from every instance. It is raised
        /// after each ProductSearchString assignment, even when the value is unchanged.
        /// </summary>
        public static event SearchResultsChangedEventHandler SearchResultsChanged;
        public delegate void SearchResultsChangedEventHandler();

        private string selectedOSFilterName;
        private int _selectedProductIndex = -1;
        /// <summary>
        /// Guards replacement of supportedProductList against the LINQ enumeration in
        /// SearchResultsList, which runs under the same lock.
        /// </summary>
        private object supportedProductsListLock = new object();
        public GalaSoft.MvvmLight.Command.RelayCommand<string> SearchTextCommand { get; }

        public virtual ProductInfoCollection SupportedProductList
        {
            get
            {
                // Until isInitialized is set, each read returns a new empty collection rather than
                // the field.
                if (!isInitialized)
                {
                    return new ProductInfoCollection();
                }
                return supportedProductList;
            }
            set
            {
                lock (supportedProductsListLock)
                {
                    supportedProductList = value;
                    // Search results depend on this list, so SearchResultsList is announced along
                    // with it.
                    RaisePropertyChanged(nameof(SupportedProductList));
                    RaisePropertyChanged(nameof(SearchResultsList));
                }
            }
        }
        /// <summary>
        /// While true, DPB compliance is not checked. OnOSFilterSectionChanged is the only place
        /// that changes it.
        /// </summary>
        private bool ShowNonDPBCompliantPlatforms = true;

        public System.Collections.ObjectModel.ObservableCollection<OSInfo> SupportedOSList
        {
            // Lazily creates an empty collection, so Contains and ToList in the build loop never
            // see null.
            get => osFilterList ?? (osFilterList = new ObservableCollection<OSInfo>());
            set
            {
                osFilterList = value;
                RaisePropertyChanged(nameof(SupportedOSList));
                // Also notifies a SortedSupportedOSList property by string name.
                RaisePropertyChanged("SortedSupportedOSList");
            }
        }

        public OSInfo SelectedOSFilter
        {
            get => selectedOSFilter;
            // Raises no change notification, so callers that need one raise it themselves, as
            // ExecuteOnClearOSFilterCommand does when asked.
            set
            {
                selectedOSFilter = value;
            }
        }
        public string SelectedOSFilterName
        {
            get => selectedOSFilterName;
            set
            {
                selectedOSFilterName = value;
                RaisePropertyChanged(nameof(SelectedOSFilterName));
            }
        }
        public int SelectedOSFilterIndex
        {
            get => selectedOSFilterIndex;
            set
            {
                selectedOSFilterIndex = value;
                // _selectedOsFilterChanging is true only while the notification runs. An
                // OSFilterSelectionMessage handled during it updates state without also raising
                // SearchResultsList.
                _selectedOsFilterChanging = true;
                RaisePropertyChanged(nameof(SelectedOSFilterIndex));
                _selectedOsFilterChanging = false;

                // Clearing the OS filter also clears the product selection and the search text.
                // The search text setter then raises SearchResultsList and SearchResultsChanged.
                if (selectedOSFilterIndex < 0)
                {
                    SelectedProductIndex = -1;
                    ProductSearchString = string.Empty;
                }
            }
        }

        public string ProductSearchString
        {
            get => productSearchString;

            set
            {
                // There is no equality check, so every assignment notifies and fires the static
                // event.
                productSearchString = value;
                RaisePropertyChanged(nameof(ProductSearchString));
                RaisePropertyChanged(nameof(SearchResultsList));

                SearchResultsChanged?.Invoke();
            }
        }
        private bool _selectedOsFilterChanging;

        public int SelectedProductIndex
        {
            get => _selectedProductIndex;
            set
            {
                // Set raises PropertyChanged only when the value actually changes.
                Set(() => SelectedProductIndex, ref _selectedProductIndex, value );
            }
        }

        public ProductInfoCollection SearchResultsList
        {
            get
            {
                lock (supportedProductsListLock)
                {
                    // With an empty search and no OS filter, the result is an empty collection.
                    // With an OS filter, it lists every product that passes the DPB and OS checks.
                    if (string.IsNullOrEmpty(ProductSearchString))
                    {
                        if (SelectedOSFilterIndex == -1 || SupportedProductList == null)
                        {
                            // Only the product-selected command is passed here; the filtered cases
                            // also pass the OS-selected command.
                            return new ProductInfoCollection(OnSearchListItemSelectedCommand);
                        }
                        return new ProductInfoCollection(
                            from i in SupportedProductList
                            where (this.ShowNonDPBCompliantPlatforms || i.DPBCompliant) && this.OSListContainsSelectedOSFilter(i)
                            select i,
                            OnSearchListItemSelectedCommand, 
                            OnSearchListItemOSSelectedCommand);
                    }
                    // With a non-empty search, each product must match the words and the OS
                    // filter. Example: search "840" keeps a product named "Model 840 G5" only if
                    // its OSList contains SelectedOSFilter.
                    try
                    {
                        return new ProductInfoCollection(
                            from i in SupportedProductList
                            where (this.ShowNonDPBCompliantPlatforms || i.DPBCompliant) && this.NameContainsSearchStringAndOSFilter(i)
                            select i,
                            OnSearchListItemSelectedCommand, 
                            OnSearchListItemOSSelectedCommand);
                    }
                    catch (System.OutOfMemoryException oex)
                    {
                        // On out-of-memory, the whole unfiltered supported list is returned in
                        // place of the results.
                        var results = SupportedProductList;
                        
                        Logger.Default.WriteLine("Search Results List out of memory: using supported list : {0}", oex.Message);

                        return results;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure yields an empty result and is only logged.
                        var results = new ProductInfoCollection(OnSearchListItemSelectedCommand);

                        Logger.Default.WriteLine("Search Results List exception : {0}", ex.Message);

                        return results;
                    }
                }
            }
        }
        public bool SupportedProductListHasItems
        {
            get
            {
                // Reads the field directly, so unlike SupportedProductList it does not create a
                // new collection.
                return isInitialized && supportedProductList != null && supportedProductList.Any();
            }
        }

        #region MVVM Commands
        public GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo> OnSearchListItemSelectedCommand
        {
            get
            {
                // Each command is created on first read and cached, so bindings and
                // ProductInfoCollection receive the same instance every time.
                return onSearchListItemSelectedCommand ?? (onSearchListItemSelectedCommand = new GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo>(
                    (data) =>
                    {
                        ExecuteOnSearchListItemSelectedCommand(data);
                    }));
            }
        }
        public GalaSoft.MvvmLight.Command.RelayCommand<OSInfo> OnSearchListItemOSSelectedCommand
        {
            get
            {
                return onSearchListOSItemSelectedCommand ?? (onSearchListOSItemSelectedCommand = new GalaSoft.MvvmLight.Command.RelayCommand<OSInfo>(
                    (data) =>
                    {
                        // Dispatches to the OSInfo overload of
                        // ExecuteOnSearchListItemSelectedCommand.
                        ExecuteOnSearchListItemSelectedCommand(data);
                    }));
            }
        }

        public GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo> OnSupportListItemSelectedCommand
        {
            get
            {
                return this.onSupportListItemSelectedCommand ?? (this.onSupportListItemSelectedCommand = new GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo>(
                    (data) =>
                    {
                        ExecuteOnSupportListItemSelectedCommand(data);
                    }));
            }
        }

        public GalaSoft.MvvmLight.Command.RelayCommand OnClearOSFilterCommand
        {
            get
            {
                return this.onClearOSFilterCommand ?? (this.onClearOSFilterCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                    () =>
                    {
                        // Clears the filter without raising SelectedOSFilter's change
                        // notification.
                        ExecuteOnClearOSFilterCommand(false);
                    }));
            }
        }
        #endregion

        #region onSearchListItemSelectedCommand
        private GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo> onSupportListItemSelectedCommand;
        private GalaSoft.MvvmLight.Command.RelayCommand<ProductInfo> onSearchListItemSelectedCommand;
        private GalaSoft.MvvmLight.Command.RelayCommand<OSInfo> onSearchListOSItemSelectedCommand;
        private GalaSoft.MvvmLight.Command.RelayCommand onClearOSFilterCommand;

        #endregion

        private bool isHandlingSupportedPlatformListReady = false;
        public ProductListSearchViewModel()
        {
            Logger.Default.WriteLine("ProductListSearchViewModel {0}",this.GetHashCode());
            // Listens only for messages sent with this token.
            Messenger.Default.Register<NotificationMessage>(this, "SupportedPlatformListReady", OnSupportedPlatformListReady);

            Messenger.Default.Register<OSFilterSelectionMessage>(this, OnOSFilterSectionChanged);

            SearchTextCommand = new RelayCommand<String>(OnSearchTextCommand);
        }

        protected virtual void OnSearchTextCommand(string s)
        {
            SelectedProductIndex = -1;
            ProductSearchString = s;
        }

        public void Initialize()
        {
            // Sets the index to -1, and that setter clears the product index and sets the search
            // string to empty.
            ExecuteOnClearOSFilterCommand();
        }

        private void OnSupportedPlatformListReady(NotificationMessage obj)
        {
            // A second message that arrives while a build is running is dropped, not queued.
            if (isHandlingSupportedPlatformListReady)
            {
                return;
            }

            // With no source data yet, this returns without marking a build as running, so a later
            // message can still start one.
            if (SupportedPlatforms.Items == null)
            {
                return;
            }
            isHandlingSupportedPlatformListReady = true;
            // Runs on a thread-pool thread, so SupportedOSList and SupportedProductList are
            // assigned and notified from that thread.
            Task.Run(() =>
            {
                // Built locally and published only at the end, so readers never see it growing.
                ProductInfoCollection newList = new ProductInfoCollection(OnSupportListItemSelectedCommand);
                foreach (var item in SupportedPlatforms.Items)
                {
                    // An exception skips the rest of this platform's products. Products already
                    // added are kept, and the loop continues with the next platform.
                    try
                    {
                        var platform = item;

                        foreach (var product in item.ProductNames)
                        {
                            var newProduct = new ProductInfo
                            {
                                Name = product.Name,
                                SystemFamily = platform.SystemFamily,
                            };
                            newProduct.SystemIdList.Add(platform.SystemID);
                            newProduct.ProductID = product.ID;
                            // Any casing of "true" counts as compliant; every other value,
                            // including null, does not.
                            newProduct.DPBCompliant = string.Equals(product.DPBCompliant, "true", StringComparison.OrdinalIgnoreCase);
                            newProduct.OSList = new List<OSInfo>();

                            foreach (var os in platform.OSes)
                            {
                                var comparer = new OSInfoComparer();
                                var newOSInfo = new OSInfo(
                                    OSFriendlyName: ImagePal.Common.Utilities.CreateOSFriendlyName(os.OSReleaseId, os.OSDescription, os.OSArchitecture, os.ID),
                                    OSVersion: os.OSReleaseId,
                                    SupportedOSID: os.ID,
                                    Version: os.OSVersion,
                                    Architecture: os.OSArchitecture,
                                    OS: os.OSDescription,
                                    ParentProduct: ref newProduct);
                                // Duplicate OSes under one platform are dropped per product using
                                // OSInfoComparer.
                                if (!newProduct.OSList.Contains(newOSInfo, comparer))
                                {
                                    newProduct.OSList.Add(newOSInfo);
                                }
                                // A new OS rebuilds SupportedOSList as a fresh sorted collection
                                // instead of inserting, so each addition raises the setter's
                                // notifications. Example: with A and C present, finding B yields
                                // A, B, C under the comparer's ordering.
                                if (!SupportedOSList.Contains(newOSInfo, comparer))
                                {
                                    var list = SupportedOSList.ToList();
                                    list.Add(newOSInfo);
                                    list.Sort(comparer);
                                    SupportedOSList = new ObservableCollection<OSInfo>(list);
                                }
                            }

                            var check = new ProductInfo();
                            // Products with the same ID and name from several platforms merge into
                            // one entry. The first keeps its OS list and filter function; later
                            // ones only add their system ID. Example: one product under platforms
                            // X and Y ends with SystemIdList X, Y.
                            if (!newList.FindItemWithProductIdAndName(newProduct.ProductID, newProduct.Name, out check))
                            {
                                newProduct.FilterFunc = SupportedOSFilterFunction;
                                newList.Add(newProduct);
                            }
                            else
                            {
                                check.SystemIdList.Add(platform.SystemID);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.WriteLine("Exception Initializing Supported Product List : {0}", ex.Message);
                    }
                }

                // The setter notifies while isInitialized is still false, so its getter still
                // returns empty. The notifications raised after isInitialized is set are what
                // expose the new list.
                SupportedProductList = new ProductInfoCollection(from product in newList orderby product.Name select product, OnSupportListItemSelectedCommand, OnSearchListItemOSSelectedCommand);
                isHandlingSupportedPlatformListReady = false;
                isInitialized = true;
                RaisePropertyChanged(nameof(SupportedProductList));
                RaisePropertyChanged(nameof(SearchResultsList));
                RaisePropertyChanged(nameof(SupportedProductListHasItems));
                // Other listeners learn from this message, sent with a matching token, that the
                // build is done.
                Messenger.Default.Send(new NotificationMessage("InitSupportedProductListDone"), "InitSupportedProductListDone");
            });
        }

        public virtual void ExecuteOnClearOSFilterCommand(bool raiseSelectedOsFilterPropertyChanged = false)
        {
            SelectedOSFilterIndex = -1;
            SelectedOSFilterName = string.Empty;
            SelectedOSFilter = null;
            if (raiseSelectedOsFilterPropertyChanged)
            {
                // SelectedOSFilter's setter never notifies, so the notification is raised here
                // only on request.
                RaisePropertyChanged(nameof(SelectedOSFilter));
            }
        }

        public bool TryToSelectOS(int index, OSInfo os)
        {
            if (os != null)
            {
                // The filter is set before the index, so listeners reacting to the index
                // notification already see the new OS. A non-negative index leaves the search text
                // as it is.
                SelectedOSFilter = os;
                SelectedOSFilterIndex = index;
                SelectedOSFilterName = SelectedOSFilter.Name;
                RaisePropertyChanged(nameof(SearchResultsList));
                return true;
            }
            else
            {
                // A null OS clears all filter state, including the search string.
                ExecuteOnClearOSFilterCommand();
                return false;
            }
        }

        /// <summary>
        /// Empty hooks for subclasses, reached through the search-list commands.
        /// </summary>
        protected virtual void ExecuteOnSearchListItemSelectedCommand(ProductInfo data)
        {
        }
        protected virtual void ExecuteOnSearchListItemSelectedCommand(OSInfo data)
        {
        }
        private void ExecuteOnSupportListItemSelectedCommand(ProductInfo data)
        {
            foreach (var osInfo in data.OSList)
            {
                // Each OS of the product becomes selected when the product's IsSelected is true,
                // and unselected otherwise.
                osInfo.IsSelected = data != null ? data.IsSelected == true : false;
            }
        }

        public void SetSearchString(string searchTerm)
        {
            // Ignored until the search string has been set once, for example by Initialize,
            // because the field starts out null.
            if (ProductSearchString != null)
            {
                ProductSearchString = searchTerm;
            }
        }

        /// <summary>
        /// Attached to each product as FilterFunc. It returns null when no OS filter is active.
        /// Otherwise it returns true when the OS has the same SupportedOSID as the entry at
        /// SelectedOSFilterIndex in SupportedOSList.
        /// </summary>
        private bool? SupportedOSFilterFunction(OSInfo arg)
        {
            bool? result = null;
            if (SelectedOSFilterIndex == -1)
            {
                return result;
            }
            var tmp = SupportedOSList.ElementAt(SelectedOSFilterIndex);
            result = arg.SupportedOSID == tmp.SupportedOSID;
            return result;
        }

        protected void OnOSFilterSectionChanged(OSFilterSelectionMessage obj)
        {
            // Ignores messages addressed to other instances and any that arrive before the product
            // list is built.
            if (obj.Target == this)
            {
                if (isInitialized)
                {
                    // Writes the backing fields directly, so the index setter's clearing of search
                    // text and product selection does not run.
                    selectedOSFilterIndex = obj.SelectedIndex;
                    selectedOSFilter = obj.SelectedOS;
                    // SelectedOSFilter here is the OS just taken from the message.
                    SelectedOSFilterName = SelectedOSFilter.Name;
                    ShowNonDPBCompliantPlatforms = obj.ShowDPBCompliantPlatforms;
                    if (!_selectedOsFilterChanging)
                    {
                        RaisePropertyChanged(nameof(SearchResultsList));
                    }
                }
            }
        }
    }
}
