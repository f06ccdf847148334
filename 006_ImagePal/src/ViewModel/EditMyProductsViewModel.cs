/*
 * Edits the user's product list, a ProductInfoCollection of chosen products and their selected
 * OSes, and keeps its check marks in step with the supported product list used for searching.
 * RegisterMessages must run first: when "InitSupportedProductListDone" arrives, the saved list is
 * deserialized, assigned and synced against supported product and OS data. OnLoaded fills
 * editableMyProductsListCopy, and OnClose hands that copy back to the editable list unless a save
 * is running. Check-box changes in the search results flow through the two
 * ExecuteOnSearchListItemSelectedCommand overloads into add and remove routines, which rebuild
 * editable entries as clones. A static lock object guards the editable list against access from
 * other threads, and WPF binding is synchronized on the same lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using ImageInfo;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Data;
using System.Collections.Specialized;


namespace ImagePal.ViewModel
{
    /// <summary>
    /// Adds the editable list, its has-items flag and the save and close flow to the search
    /// behaviour of ProductListSearchViewModel.
    /// </summary>
    public class EditMyProductsViewModel : ProductListSearchViewModel
    {
        /// <summary>
        /// Set directly in the constructor and afterwards through EditableMyProductsList, whose
        /// setter hooks CollectionChanged and registers binding synchronization.
        /// </summary>
        ProductInfoCollection editableMyProductsList = null;
        /// <summary>
        /// Backing value of EditableMyProductListHasItems, false until the property setter or the
        /// CollectionChanged handler recomputes it.
        /// </summary>
        bool editableProductListHasItems = false;

        /// <summary>
        /// The list made here goes straight into the field and not through the setter, so no
        /// CollectionChanged handler is attached to it and EditableMyProductListHasItems does not
        /// follow its changes.
        /// </summary>
        public EditMyProductsViewModel() : base()
        {
            editableMyProductsList = new ProductInfoCollection();
            
            // enable cross-thread access to editableMyProductsList
            BindingOperations.EnableCollectionSynchronization(editableMyProductsList, EditableProductListLock);
        }

        public ProductInfoCollection EditableMyProductsList
        {
            get
            {
                return editableMyProductsList;
            }
            set
            {
                // Unhooks the outgoing list so that its later changes stop updating
                // EditableMyProductListHasItems.
                if(editableMyProductsList != null)
                {
                    // Remove collection changed callback
                    editableMyProductsList.CollectionChanged -= EditableMyProductsList_CollectionChanged;
                }

                // The swap happens under the same lock that
                // SyncEditableMyProductListAndSupportedProductList takes before it copies the
                // list, so that copy sees either the old or the new list.
                lock (EditableProductListLock)
                {
                    editableMyProductsList = value;
                    if (editableMyProductsList != null)
                    {
                        // Add collection changed callback
                        editableMyProductsList.CollectionChanged += EditableMyProductsList_CollectionChanged;
                    }
                }

                // enable cross-thread access to the assigned list; the registration must be made on
                // the UI thread, and the list loader assigns from a background thread
                if (value != null)
                {
                    // Invoke runs on the application dispatcher and waits for it to finish. When
                    // Application.Current is null, the registration is skipped.
                    Application.Current?.Dispatcher.Invoke(() => BindingOperations.EnableCollectionSynchronization(value, EditableProductListLock));
                }

                // A null list and an empty list both give false. A list with one or more items
                // gives true, and only a change of value sends a message.
                EditableMyProductListHasItems = (editableMyProductsList == null || editableMyProductsList.Count <= 0) ? false : true;
                RaisePropertyChanged("EditableMyProductsList");
            }
        }

        public bool EditableMyProductListHasItems
        {
            get
            {
                return editableProductListHasItems;
            }
            set
            {
                // Because the message and the change notification are sent only on a real
                // transition, adding a second item to a non-empty list sends nothing.
                if (editableProductListHasItems != value)
                {
                    editableProductListHasItems = value;
                    if (editableProductListHasItems)
                    {
                        // Listeners registered on the "EditableProductListHasChanged" token get
                        // the new state as the text "true" or "false".
                        Messenger.Default.Send(new NotificationMessage("true"), "EditableProductListHasChanged");
                    }
                    else
                    {
                        Messenger.Default.Send(new NotificationMessage("false"), "EditableProductListHasChanged");
                    }
                    RaisePropertyChanged("EditableMyProductListHasItems");
                }
            }
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old supported list to the new one and
        /// raises SearchResultsList as well, so that bindings on the search results re-read after
        /// the list is replaced.
        /// </summary>
        public override ProductInfoCollection SupportedProductList
        {
            get
            {
                return supportedProductList;
            }
            set
            {
                if (supportedProductList != null)
                {
                    // Remove collection changed callback
                    supportedProductList.CollectionChanged -= SupportedProductList_CollectionChanged;
                }

                supportedProductList = value;

                if (supportedProductList != null)
                {
                    // Add collection changed callback
                    supportedProductList.CollectionChanged += SupportedProductList_CollectionChanged;
                }

                RaisePropertyChanged("SupportedProductList");
                RaisePropertyChanged("SearchResultsList");
            }
        }

        /// <summary>
        /// Prepares the edit view. It starts the platform download, fills the snapshot that OnClose
        /// may restore, clears the OS filter and turns on edit mode in the download view model.
        /// </summary>
        public void OnLoaded()
        {
            WfBaseViewModel.Locator.SupportedPlatforms.Service.Download(false);

            // editableMyProductsListCopy is the field that OnClose passes back to DeserializeItems
            // when the user leaves without saving.
            editableMyProductsListCopy.DeserializeItems(null, true);

            ExecuteOnClearOSFilterCommand(false);

            WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = true;
        }

        RelayCommand<ProductInfo> onMyProductListItemSelectedCommand = null;
        public RelayCommand<ProductInfo> OnMyProductListItemSelectedCommand
        {
            get
            {
                if (onMyProductListItemSelectedCommand == null)
                {
                    // Created once and reused, so bindings and every ProductInfoCollection built
                    // with this command share one instance.
                    onMyProductListItemSelectedCommand = new RelayCommand<ProductInfo>((data) => ExecuteOnMyProductListItemSelectedCommand(data));
                }
                return onMyProductListItemSelectedCommand;
            }
        }

        void ExecuteOnMyProductListItemSelectedCommand(ProductInfo data)
        {
            // Each OS of the product takes the product's check state. A partial (null) state
            // counts as not checked, so all of its OSes are cleared.
            foreach (OSInfo os in data.OSList)
            {
                os.IsSelected = data != null && data.IsSelected == true;
            }
        }


        /// <summary>
        /// Reacts to a product's check box in the search results. Without an OS filter, the branch
        /// depends on whether the product was partly selected. With a filter, the flattened check
        /// state decides between adding, removing the whole product and removing only its unchecked
        /// OSes.
        /// </summary>
        protected override void ExecuteOnSearchListItemSelectedCommand(ProductInfo selectedProduct)
        {
            if (selectedProduct == null)
                return;

            // No OS filter is active, so the product row shows all of its OSes.
            if ((SelectedOSFilter == null) || (selectedOSFilterIndex == -1))
            {
                // Fewer selected OSes than OSes means the product was partly checked before this
                // click.
                if (selectedProduct.OSList.Count > selectedProduct.SelectedOSList.Count)
                {
                    if (selectedProduct.IsSelected == false)
                    {
                        // Leaving the partial state to unchecked removes the product from the
                        // editable list and then clears the OS flags that were still set.
                        ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                        foreach (OSInfo selectedOsItem in selectedProduct.SelectedOSList)
                        {
                            selectedOsItem.IsSelected = false;
                        }
                    }
                    else
                    {
                        // Any state other than false is forced to fully checked before it is
                        // merged into the editable list.
                        selectedProduct.IsSelected = true;
                        ExecuteOnAddToMyProductListCommand();
                    }
                }
                else /// when search list is not sorted by OS filter, such as whe intially brought to this
                     /// view from the Find Products window.
                {
                    // Every OS mirrors the product, so checking a product with three OSes selects
                    // all three before the add.
                    foreach (OSInfo os in selectedProduct.OSList)
                    {
                        os.IsSelected = selectedProduct.IsSelected == true;
                    }

                    if (selectedProduct.IsSelected == true)
                        ExecuteOnAddToMyProductListCommand();
                    else
                    {
                        // Removal goes through the supported-list instance, which
                        // ExecuteOnRemoveProductFromMyProductListCommand matches to the editable
                        // entry by ProductID.
                        ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                        selectedProduct.IsSelected = false;
                    }
                }
            }
            else // search list is sorted by OS filter, so it only has OS's that match search string, OS filter and make/model search criteria
            {
                // A flattened state of true adds every checked search result, with its selected
                // OSes, to the editable list.
                if (selectedProduct.FlattenedIsSelected == true)
                {
                    ExecuteOnAddToMyProductListCommand();
                }
                else if (selectedProduct.IsSelected == false)
                {
                    // A product that is now fully unchecked leaves the editable list as a whole.
                    ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
                }
                else
                {
                    // In the partial case, only the OSes that are unchecked are taken out of the
                    // editable entry, and the checked ones stay.
                    foreach (OSInfo os in selectedProduct.OSList)
                    {
                        if (!os.IsSelected)
                        {
                            ExecuteOnRemoveProductOSFromMyProductListCommand(os);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the parent product's three-state check after one OS is toggled, then adds or
        /// removes that OS. For example, when the third of three OSes is checked on a partial
        /// parent, the parent becomes true. When one of three is unchecked and others stay checked,
        /// the parent becomes null.
        /// </summary>
        protected override void ExecuteOnSearchListItemSelectedCommand(OSInfo data)
        {
            if (data.ParentProduct != null)
            {
                if (data.IsSelected)
                {
                    // A single-OS product has no partial state, so checking its only OS checks the
                    // product.
                    if (data.ParentProduct.IsSelected == false && data.ParentProduct.OSList.Count == 1)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else if (data.ParentProduct.IsSelected == null && data.ParentProduct.SelectedOSList.Count == data.ParentProduct.OSList.Count)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else
                    {
                        // Any other case, such as one OS of several checked on an unchecked
                        // parent, leaves the parent partial.
                        data.ParentProduct.IsSelected = null;
                    }

                    ExecuteOnAddToMyProductListCommand();
                }
                else
                {
                    // Unchecking the last selected OS, or the only OS, clears the parent
                    // completely.
                    if (data.ParentProduct.OSList.Count == 1 || data.ParentProduct.SelectedOSList.Count == 0)
                    {
                        data.ParentProduct.IsSelected = false;
                    }
                    else if (data.ParentProduct.SelectedOSList.Count < data.ParentProduct.OSList.Count)
                    {
                        data.ParentProduct.IsSelected = null;
                    }

                    // The unchecked OS is removed from the matching editable entry, which is
                    // rebuilt or dropped there.
                    ExecuteOnRemoveProductOSFromMyProductListCommand(data);
                }
            }
        }

        RelayCommand onSaveMyProductListCommand = null;
        /// <summary>
        /// True only while ExecuteOnSaveMyProductListCommand sends its messages. An OnClose that
        /// runs inside that window leaves the saved list alone.
        /// </summary>
        bool _isSaving = false;

        public RelayCommand OnSaveMyProductListCommand
        {
            get
            {
                if (onSaveMyProductListCommand == null)
                {
                    onSaveMyProductListCommand = new RelayCommand(() => ExecuteOnSaveMyProductListCommand());
                }
                return onSaveMyProductListCommand;
            }
        }

        /// <summary>
        /// Unless a save is in progress, this discards the edits. It passes the snapshot from
        /// OnLoaded to DeserializeItems, unchecks every supported product, and resyncs so that only
        /// the restored entries are checked again. In every case it clears the OS filter and leaves
        /// edit mode.
        /// </summary>
        public void OnClose()
        {
            if (_isSaving == false)
            {
                if (EditableMyProductsList != null)
                {
                    EditableMyProductsList.DeserializeItems(editableMyProductsListCopy, false);

                    // Clearing first matters because the sync below only sets check marks and
                    // never clears them.
                    foreach (ProductInfo product in SupportedProductList)
                    {
                        product.IsSelected = false;
                    }

                    SyncEditableMyProductListAndSupportedProductList();
                }
            }

            ExecuteOnClearOSFilterCommand(false);
            
            WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = false;
        }

        /// <summary>
        /// Leaves edit mode, persists the editable list, and tells listeners that the saved list
        /// changed and that the window should close.
        /// </summary>
        private void ExecuteOnSaveMyProductListCommand()
        {
            WfBaseViewModel.Locator.WfDownloadSoftpaqsViewModel.IsMyProductListEditMode = false;

            if (EditableMyProductsList != null)
            {
                // Raised before the close message so that an OnClose triggered by closing the
                // window does not restore the snapshot over the list just saved.
                _isSaving = true;
                EditableMyProductsList.SerializeItems();
                Messenger.Default.Send(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
                Messenger.Default.Send(new NotificationMessage("CloseMyProductsListWindow"), "CloseMyProductsListWindow");
                _isSaving = false;
            }
        }

        /// <summary>
        /// Merges every checked or partial search result into the editable list. Selected OSes from
        /// existing entries with the same Name are combined with the clone's selected OSes,
        /// deduplicated with OSInfoComparer and sorted by name. For example, an entry with A and B
        /// plus a selection of B and C gives A, B and C, if the comparer counts both Bs as equal.
        /// </summary>
        private void ExecuteOnAddToMyProductListCommand()
        {
            OSInfoComparer osInfoComparer = new OSInfoComparer();
            // Only holds the existing entries that will be replaced, so it needs no item command.
            ProductInfoCollection tempList = new ProductInfoCollection(null);

            // Find all the products in the search list that have been selected
            IEnumerable<ProductInfo> selectedToAddToMyProductList = SearchResultsList.Where(p => p != null && p.IsSelected != false);

            // If there isn't already an editable my products list then create one
            if (EditableMyProductsList == null) EditableMyProductsList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);

            // The clone is added inside this loop, so a later search result with the same Name
            // finds that clone and replaces it too.
            foreach (ProductInfo selectedProductToAdd in selectedToAddToMyProductList)
            {
                // We query against the edit my product list, so we can see if there is already a product in there
                IEnumerable<ProductInfo> existingOfSelectedProducts = EditableMyProductsList.Where<ProductInfo>(p => p.Name == selectedProductToAdd.Name);

                // Collect OS's into a temporary list so we can do a fast in memory distinction on the list
                List<OSInfo> tempOsList = new List<OSInfo>();

                foreach (ProductInfo existingProduct in existingOfSelectedProducts)
                {
                    // Remember this existing product so we can remove it later
                    tempList.Add(existingProduct);

                    // Collect any existing selected OS's
                    tempOsList.AddRange(existingProduct.SelectedOSList);
                }

                // collect all the os's we're adding.  We will make a temp clone and work on that to avoid asyn index errors
                ProductInfo clonedSelectedProductToAdd = selectedProductToAdd.Clone();
                // Only the clone's selected OSes are taken, so OSes left unchecked in the search
                // results do not enter the editable entry.
                tempOsList.AddRange(clonedSelectedProductToAdd.SelectedOSList);

                // And make sure our product list only has the distinct OS's
                clonedSelectedProductToAdd.OSList = new List<OSInfo>(tempOsList.Distinct(osInfoComparer).OrderBy(o => o.Name));

                // Make sure we set the is selected property to true
                clonedSelectedProductToAdd.SetIsSelectedWithoutToggle(true);
                // Every OS in the merged list is marked selected, including those carried over
                // from the replaced entry.
                foreach (OSInfo os in clonedSelectedProductToAdd.OSList)
                {
                    os.IsSelected = true;
                }

                // Add it to the edit my product list.
                EditableMyProductsList.Add(clonedSelectedProductToAdd);
            }

            // Now remove any of the existing copies of our selected product lists
            foreach (ProductInfo product in tempList)
            {
                // The replaced entries are removed only after all clones are added, so each merge
                // above still reads the older entries.
                EditableMyProductsList.Remove(product);
            }

            // Both the list and its sorted view are raised, so bindings on either refresh.
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        RelayCommand onRemoveAllFromMyProductList = null;
        public RelayCommand OnRemoveAllFromMyProductList
        {
            get
            {
                if (onRemoveAllFromMyProductList == null)
                {
                    onRemoveAllFromMyProductList = new RelayCommand(() => ExecuteOnRemoveAllFromMyProductListCommand());
                }
                return onRemoveAllFromMyProductList;
            }
        }

        /// <summary>
        /// Clears the check marks in the supported list for every editable entry, then empties the
        /// editable list. The has-items flag then turns false through the CollectionChanged
        /// handler.
        /// </summary>
        private void ExecuteOnRemoveAllFromMyProductListCommand()
        {
            if (EditableMyProductsList != null)
            {
                // Clear the check marks in the search results list with our copy of the editable my products list
                // Copy first to fix a multi-threading problem where EditableMyProductsList is getting modified while being iterated
                ProductInfo[] editableMyProductsListCopy = EditableMyProductsList.ToArray();
                // This local array hides the editableMyProductsListCopy field, so the snapshot
                // that OnClose restores is not touched here.
                foreach (ProductInfo product in editableMyProductsListCopy)
                {
                    SupportedProductList.ClearSelectionFlags(product);
                }

                EditableMyProductsList.Clear();
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        RelayCommand<ProductInfo> onRemoveProductFromMyProductList = null;
        public RelayCommand<ProductInfo> OnRemoveProductFromMyProductList
        {
            get
            {
                if (onRemoveProductFromMyProductList == null)
                {
                    onRemoveProductFromMyProductList = new RelayCommand<ProductInfo>((p) => ExecuteOnRemoveProductFromMyProductListCommand(p));
                }
                return onRemoveProductFromMyProductList;
            }
        }

        /// <summary>
        /// Takes either the editable instance itself or a supported-list instance. An editable
        /// instance also has its check marks cleared in the supported list. A supported instance is
        /// matched to the editable entry by ProductID and only removed. If neither list holds p,
        /// nothing is removed, but both notifications are still raised.
        /// </summary>
        private void ExecuteOnRemoveProductFromMyProductListCommand(ProductInfo p)
        {
            if (EditableMyProductsList.Contains(p))
            {
                SupportedProductList.ClearSelectionFlags(p);
                EditableMyProductsList.Remove(p);
            }
            else if (SupportedProductList.Contains(p))
            {
                ProductInfo productToRemove = EditableMyProductsList.FirstOrDefault(pi => pi.ProductID == p.ProductID);
                if (productToRemove != null)
                {
                    EditableMyProductsList.Remove(productToRemove);
                }
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        RelayCommand<OSInfo> onRemoveProductOSFromMyProductList = null;
        public RelayCommand<OSInfo> OnRemoveProductOSFromMyProductList
        {
            get
            {
                if (onRemoveProductOSFromMyProductList == null)
                {
                    onRemoveProductOSFromMyProductList = new RelayCommand<OSInfo>((o) => ExecuteOnRemoveProductOSFromMyProductListCommand(o));
                }
                return onRemoveProductOSFromMyProductList;
            }
        }

        /// <summary>
        /// Unchecks the OS in the supported-list copy of its product and resets that product to
        /// false or partial. It then removes the OS from the matching editable entry and replaces
        /// that entry with a clone, or drops it once no OS remains. For example, an entry with two
        /// OSes comes back as a clone with one, and an entry with one disappears.
        /// </summary>
        private void ExecuteOnRemoveProductOSFromMyProductListCommand(OSInfo o)
        {
            if (o != null)
            {
                ProductInfo parent = o.ParentProduct;
                // Checked before parent may be swapped for its editable equivalent, because that
                // choice decides which OSInfo instance is removed.
                bool parentInEditableMyProductList = EditableMyProductsList.Contains(parent);

                ProductInfo p = SupportedProductList.FirstOrDefault(soProduct => soProduct.ProductID == parent.ProductID);
                if (p != null)
                {
                    OSInfo os = p.OSList.FirstOrDefault(oss => oss.SupportedOSID == o.SupportedOSID);
                    if (os != null)
                    {
                        os.IsSelected = false;
                    }

                    // Zero selected OSes left unchecks the product; any remaining selection leaves
                    // it partial.
                    if (p.SelectedOSList.Count == 0)
                    {
                        p.IsSelected = false;
                    }
                    else
                    {
                        p.IsSelected = null;
                    }
                }

                if (!parentInEditableMyProductList)
                {
                     // We need to find the equivalent of the parent in the EditableMyProductsList
                    parent = EditableMyProductsList.FirstOrDefault(pi => pi.ProductID == parent.ProductID);
                    // No editable entry has this ProductID, so there is nothing to remove and no
                    // notifications are raised.
                    if (parent == null) return;

                    OSInfo osInEditableMyProductList = parent.OSList.FirstOrDefault(os => os.SupportedOSID == o.SupportedOSID);
                    if (osInEditableMyProductList == null) return;

                    // Now we try to remove it.
                    parent.RemoveOS(osInEditableMyProductList);
                }
                else
                {
                    // The OS instance came from the editable entry itself, so it is removed
                    // directly.
                    parent.RemoveOS(o);
                }

                // remove the parent from the editable search results list
                EditableMyProductsList.Remove(parent);

                // if the parent still has OS's, add it back in.  NOTE we are making a clone here in case
                // an error happened in the product info list adding removing products, which could cause the members of the list
                // to go out of sync.  DON'T REMOVE THIS CLONE
                if (parent.OSList.Count > 0)
                {
                    // The OS count is read after RemoveOS, so an entry whose last OS was removed
                    // is not added back.
                    ProductInfo clonedParent = parent.Clone();
                    EditableMyProductsList.Add(clonedParent);
                }

                RaisePropertyChanged("EditableMyProductsList");
                RaisePropertyChanged("SortedEditableMyProductsList");
            }
        }

        /// <summary>
        /// Must be called before the supported list finishes initializing, or the editable list is
        /// never loaded from storage.
        /// </summary>
        public void RegisterMessages()
        {
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", OnSupportedProductListInitialized);
        }

        /// <summary>
        /// The order matters: the list has to be deserialized and assigned before the sync can copy
        /// names and check marks onto it.
        /// </summary>
        void OnSupportedProductListInitialized(NotificationMessage obj)
        {
            InitializeEditableMyProductsList();
            SyncEditableMyProductListAndSupportedProductList();
        }

        /// <summary>
        /// Deserializes the saved list into a new collection wired to the item-selected command.
        /// Assigning it through the property hooks CollectionChanged, registers binding
        /// synchronization on the UI thread and updates the has-items flag.
        /// </summary>
        void InitializeEditableMyProductsList()
        {
            ProductInfoCollection tempList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);
            tempList.DeserializeItems(null, false);

            // make sure that any oses we deserialized are all supported
            foreach (ProductInfo product in tempList)
            {
                foreach (OSInfo os in product.OSList)
                {
                    // Looks up platforms by product ID. IsSupported below is called only when at
                    // least one platform is found, and only on the first one.
                    ImageInfo.SupportedPlatforms.Platform[] platformArray = ImageInfo.SupportedPlatforms.PlatformInfoFromId(ImageInfo.SupportedPlatforms.Items, product.ProductID, true);
                    bool supported = false;
                    if (platformArray != null && platformArray.Length > 0)
                    {
                        supported = platformArray[0].IsSupported(os.OSVersion,
                                                                 os.OSArchitecture,
                                                                 os.ReleaseID,
                                                                 os.OSBranch, 
                                                                 ImageInfo.WorkFlow.DriverPack,
                                                                 false);
                    }
                }
            }

            // Assigning through the setter, not the field, is what hooks CollectionChanged and
            // updates EditableMyProductListHasItems.
            EditableMyProductsList = tempList;
        }

        /// <summary>
        /// Refreshes each editable product's names and IDs and each OS's details from the supported
        /// data, then sets check marks in the supported list. A product becomes true when the OS
        /// counts match and null otherwise. For example, two of four OSes gives partial, and four
        /// of four gives checked.
        /// </summary>
        void SyncEditableMyProductListAndSupportedProductList()
        {
            // ToDictionary throws on a duplicate SupportedOSID, and this call is outside the try
            // block, so such an error reaches the caller.
            Dictionary<string, OSInfo> soDictionary = SupportedOSList.ToDictionary(o => o.SupportedOSID);
            try
            {
                ProductInfo[] editableMyProductsListCopy;
                lock (EditableProductListLock)
                {
                    // The copy is taken under the lock, so changes on another thread do not break
                    // the loop below. This local also hides the snapshot field of the same name.
                    editableMyProductsListCopy = EditableMyProductsList.ToArray();
                }

                foreach(ProductInfo product in editableMyProductsListCopy)
                {
                    // Editable entries are matched to supported products by ProductID, not by
                    // Name, so Name can be refreshed here.
                    ProductInfo p = SupportedProductList.FirstOrDefault(pi => pi.ProductID == product.ProductID);
                    if (p != null)
                    {
                        product.Name = p.Name;
                        product.SystemFamily = p.SystemFamily;
                        product.SystemIdList = p.SystemIdList;
                    }

                    foreach (OSInfo os in product.OSList)
                    {
                        OSInfo osInfo;
                        if (soDictionary.TryGetValue(os.SupportedOSID, out osInfo))
                        {
                            os.Name = osInfo.Name;
                            os.ReleaseID = osInfo.ReleaseID;
                            os.OSVersion = osInfo.OSVersion;
                            os.OSArchitecture = osInfo.OSArchitecture;
                            os.OSDescription = osInfo.OSDescription;
                            os.OSBranch = osInfo.OSBranch;
                        }

                        // OSes are still refreshed from the dictionary when the product is no
                        // longer in the supported list. Only the check-mark steps are skipped.
                        if (p == null) continue;

                        OSInfo osInfoMyProductList = p.OSList.FirstOrDefault(oi => oi.SupportedOSID == os.SupportedOSID);
                        if (osInfoMyProductList != null)
                        {
                            osInfoMyProductList.IsSelected = true;
                        }
                    }

                    if (p == null) continue;

                    // The comparison is by count only. An editable entry with as many OSes as the
                    // supported product marks it fully checked.
                    if (p.OSList.Count == product.OSList.Count)
                    {
                        p.IsSelected = true;
                    }
                    else
                    {
                        p.IsSelected = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure inside the loop is logged with its message only. The notifications
                // below are sent anyway.
                Logger.Default.WriteLine("SyncEditableMyProductListAndSupportedProductList threw an Exception {0}", e.Message);
            }

            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SupportedProductsList");

            // Sent after every sync, on both the startup path and the discard path of OnClose.
            Messenger.Default.Send(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
        }

        /// <summary>
        /// Static, so every instance of this view model and the WPF binding engine share one lock
        /// for the editable list.
        /// </summary>
        public static object EditableProductListLock = new object();

        /// <summary>
        /// Recomputes the flag on every change. A sender that is not an
        /// ObservableCollection&lt;ProductInfo&gt; counts as empty.
        /// </summary>
        void EditableMyProductsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var items = sender as ObservableCollection<ProductInfo>;
            EditableMyProductListHasItems = items == null ? false : items.Any<ProductInfo>();
        }

        void SupportedProductList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// True when the name matches the search text and no editable entry has the same Name.
        /// </summary>
        private bool NameContainsSearchStringAndNotInEditableMyProductsList(ProductInfo item)
        {
            return NameContainsSearchString(item) &&
                   !EditableMyProductsList.Any<ProductInfo>(p => p.Name == item.Name);
        }

        /// <summary>
        /// A matching name passes if no editable entry shares it, or if every such entry has fewer
        /// OSes than the item. For example, an item with three OSes is kept when its editable entry
        /// has two and dropped when it has three.
        /// </summary>
        private bool NameContainsSearchStringAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            bool newProduct = NameContainsSearchString(item);
            
            var prods = EditableMyProductsList.Where<ProductInfo>(p => p.Name == item.Name);

            if (prods.Count() == 0)
            {
                return newProduct;
            }
            else
            {
                foreach (ProductInfo prod in prods)
                {
                    newProduct = newProduct && (prod.OSList.Count() < item.OSList.Count());
                }
                return newProduct;
            }
        }

        /// <summary>
        /// The same test as the one above, with the extra condition that the item's OS list
        /// contains the selected OS filter.
        /// </summary>
        private bool NameContainsSearchStringAndOSFilterAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            bool newProduct = NameContainsSearchString(item) && OSListContainsSelectedOSFilter(item);
            
            var prods = EditableMyProductsList.Where<ProductInfo>(p => p.Name == item.Name);

            if (prods.Count() == 0)
            {
                return newProduct;
            }
            else
            {
                foreach (ProductInfo prod in prods)
                {
                    newProduct = newProduct && (prod.OSList.Count() < item.OSList.Count());
                }
                return newProduct;
            }
        }

        /// <summary>
        /// Filled by OnLoaded and passed to DeserializeItems by OnClose when the edits are
        /// discarded.
        /// </summary>
        ProductInfoCollection editableMyProductsListCopy = new ProductInfoCollection();
    }
}
