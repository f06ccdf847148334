using ImageInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

namespace ImagePal.ViewModel
{
    public class TabMyProductsViewModel : ProductListSearchViewModel
    {
        #region Fields

        private ProductInfoCollection editableMyProductsList = null;

        public ProductInfoCollection EditableMyProductsList
        {
            get
            {
                return this.editableMyProductsList;

            }
            set
            {
                lock (TabMyProductsViewModel.EditableProductListLock)
                {
                    if (this.editableMyProductsList != null)
                    {
                        // The handler is moved from the old list to the new one so that only the
                        // current list drives EditableMyProductListHasItems.
                        this.editableMyProductsList.CollectionChanged -= EditableMyProductsList_CollectionChanged;
                    }

                    this.editableMyProductsList = value;

                    if (this.editableMyProductsList != null)
                    {
                        this.editableMyProductsList.CollectionChanged += EditableMyProductsList_CollectionChanged;
                    }

                    // The flag is recomputed on every assignment because replacing the list raises
                    // no CollectionChanged for the new contents.
                    this.EditableMyProductListHasItems = (this.editableMyProductsList != null && this.editableMyProductsList.Count > 0);
                }

                RaisePropertyChanged("EditableMyProductsList");
            }
        }

        #endregion // Fields

        public ProductInfoCollection SelectedOnlyUserSavedProductList
        {
            get
            {
                // Return a new list with only the products that are selected by the user and have at least one OS
                return new ProductInfoCollection(EditableMyProductsList.Where(i => i.IsSelected == true && i.OSList.Count > 0), null, null);
            }
        }

        private bool editableProductListHasItems = false;

        public bool EditableMyProductListHasItems
        {
            get
            {
                return this.editableProductListHasItems;
            }

            set
            {
                // The message is sent only on a real change, with "true" or "false" as the
                // notification text.
                if (editableProductListHasItems != value)
                {
                    this.editableProductListHasItems = value;

                    if (editableProductListHasItems)
                    {
                        Messenger.Default.Send<NotificationMessage>(new NotificationMessage("true"), "EditableProductListHasChanged");
                    }
                    else
                    {
                        Messenger.Default.Send<NotificationMessage>(new NotificationMessage("false"), "EditableProductListHasChanged");
                    }

                    RaisePropertyChanged("EditableMyProductListHasItems");
                }
            }
        }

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
                    supportedProductList.CollectionChanged -= SupportedProductList_CollectionChanged;
                }

                supportedProductList = value;

                if (null != supportedProductList)
                {
                    supportedProductList.CollectionChanged += SupportedProductList_CollectionChanged;
                }

                RaisePropertyChanged("SupportedProductList");
                RaisePropertyChanged("SearchResultsList");
            }
        }

        private RelayCommand<ProductInfo> onMyProductListItemSelectedCommand;

        public RelayCommand<ProductInfo> OnMyProductListItemSelectedCommand
        {
            get
            {
                return onMyProductListItemSelectedCommand ?? (onMyProductListItemSelectedCommand = new RelayCommand<ProductInfo>((data) =>
                {
                    ExecuteOnMyProductListItemSelectedCommand(data);
                }));
            }
        }

        private RelayCommand onAddToMyProductList;

        private void ExecuteOnMyProductListItemSelectedCommand(ProductInfo data)
        {
            foreach (OSInfo os in data.OSList)
            {
                // Each OS follows the product checkbox; a null (partial) state clears all of them.
                // data is dereferenced in the loop header, so the null check here never guards
                // against a null argument.
                os.IsSelected = (data != null && data.IsSelected == true) ? true : false;
            }
        }

        protected override void ExecuteOnSearchListItemSelectedCommand(ProductInfo selectedProduct)
        {
            if (null == selectedProduct)
            {
                return;
            }

            // The OS filter only applies when a filter object exists and its index is not -1.
            bool isFilterApplicable = (null != SelectedOSFilter) && (-1 != selectedOSFilterIndex);

            foreach (OSInfo os in selectedProduct.OSList)
            {
                if (isFilterApplicable)
                {
                    // With a filter, only the OS matching the filtered ID is selected, and only
                    // when the product's own checkbox is checked.
                    os.IsSelected = selectedProduct.IsSelected == true && os.SupportedOSID.Equals(SelectedOSFilter.SupportedOSID, StringComparison.CurrentCultureIgnoreCase);
                }
                else
                {
                    os.IsSelected = selectedProduct.IsSelected == true ? true : false;
                }
            }

            // If the filter left some OSs unselected, the product becomes partially selected
            // (null) so it is still added below.
            if (isFilterApplicable && selectedProduct.IsSelected == true && (selectedProduct.OSList.Count > selectedProduct.SelectedOSList.Count))
            {
                selectedProduct.IsSelected = null;
            }

            // Both full and partial selection add to the saved list; only an explicit false
            // removes the product.
            if (selectedProduct.IsSelected == true || selectedProduct.IsSelected == null)
            {
                ExecuteOnAddToMyProductListCommand();
            }
            else
            {
                ExecuteOnRemoveProductFromMyProductListCommand(selectedProduct);
            }
        }

        protected override void ExecuteOnSearchListItemSelectedCommand(OSInfo data)
        {
            if (null != data.ParentProduct)
            {
                if (!data.IsSelected)
                {
                    // If the product has a single OS or no OSs selected, deselect the product
                    if (data.ParentProduct.OSList.Count == 1 || data.ParentProduct.SelectedOSList.Count == 0)
                    {
                        data.ParentProduct.IsSelected = false;
                    }
                    else if (data.ParentProduct.SelectedOSList.Count < data.ParentProduct.OSList.Count)
                    {
                        // Set product selection status to be partially selected, only if not all OSs are selected
                        data.ParentProduct.IsSelected = null;
                    }

                    // Remove OS sub-item from selection
                    ExecuteOnRemoveProductOSFromMyProductListCommand(data);
                }
                else
                {
                    // Selecting the only OS of an unselected product makes it fully selected.
                    if (data.ParentProduct.IsSelected == false && data.ParentProduct.OSList.Count == 1)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else if (null == data.ParentProduct.IsSelected && data.ParentProduct.SelectedOSList.Count == data.ParentProduct.OSList.Count)
                    {
                        data.ParentProduct.IsSelected = true;
                    }
                    else
                    {
                        data.ParentProduct.IsSelected = null;
                    }

                    ExecuteOnAddToMyProductListCommand();
                }
            }
        }

        private RelayCommand onSaveMyProductListCommand;

        public RelayCommand OnSaveMyProductListCommand
        {
            get
            {
                return onSaveMyProductListCommand ?? (onSaveMyProductListCommand = new RelayCommand(() =>
                {
                    ExecuteOnSaveMyProductListCommand();
                }));
            }
        }

        /// <summary>
        /// Saves the My Product List and closes the My Products List window
        /// </summary>
        private void ExecuteOnSaveMyProductListCommand()
        {
            // The list is written out before the window is told to close, and listeners are told
            // the saved list changed.
            EditableMyProductsList.SerializeItems();

            Messenger.Default.Send<NotificationMessage>(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
            Messenger.Default.Send<NotificationMessage>(new NotificationMessage("CloseMyProductsListWindow"), "CloseMyProductsListWindow");
        }

        public RelayCommand OnAddToMyProductList
        {
            get
            {
                return onAddToMyProductList ?? (onAddToMyProductList = new RelayCommand(() =>
                {
                    ExecuteOnAddToMyProductListCommand();
                }));
            }
        }

        private RelayCommand onRemoveFromMyProductList;

        /// <summary>
        /// Transfers the selected items in the Search Results List to the My Product List
        /// </summary>
        private void ExecuteOnAddToMyProductListCommand()
        {
            // A null IsSelected means partially selected and still counts, so only explicitly
            // unselected products are skipped.
            var x = from p in SearchResultsList
                    // where p is any product that is selected or partially selected
                    where (null != p && p.IsSelected != false)
                    select p;

            var productsToRemoveFromSearchResultsList = new ProductInfoCollection((RelayCommand<ProductInfo>)null);
            var comp1 = new OSInfoComparer();

            foreach (var item in x)
            {
                // Select all products in the MyProductsList that have the same product name 
                var productInfoItems = from p in EditableMyProductsList
                                       where p.Name == item.Name
                                       select p;

                var filteredOS = new List<OSInfo>();

                foreach (var productInfo in productInfoItems)
                {
                    // Every existing entry with the same name is collected for removal after the
                    // loop, so the merged clone replaces them rather than sitting beside them.
                    productsToRemoveFromSearchResultsList.Add(productInfo);

                    // Keep a running list of the list of OS that exist for that product in the MyProductList
                    filteredOS.AddRange(productInfo.SelectedOSList);
                }

                // Clones the item to avoid combining the other OS's with the selected ones because it creates errors in logic
                ProductInfo clonedItem = item.Clone();

                // Adds the selected OS's from the product in the SearchResultsList to the list of OS's to add to the MyProductList
                filteredOS.AddRange(clonedItem.SelectedOSList);

                // Use a comparer to eliminate duplicates from the OS list after it is concatenated
                clonedItem.OSList = new List<OSInfo>(filteredOS.Distinct(comp1).OrderBy(o => o.Name));

                clonedItem.IsSelected = true;

                // Every OS in the merged entry is marked selected, so later removal by selection
                // state treats the whole entry as chosen.
                foreach (OSInfo os in clonedItem.OSList)
                {
                    os.IsSelected = true;
                }

                // Add this product object to the user's MyProductsList
                EditableMyProductsList.Add(clonedItem);
            }

            // Remove the previous entries of the merged products from the MyProductsList
            foreach (var itemToRemove in productsToRemoveFromSearchResultsList)
            {
                EditableMyProductsList.Remove(itemToRemove);
            }

            RaisePropertyChanged("SearchResultsList");
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        /// <summary>
        /// Removes the selected items from the My Product List.
        /// </summary>
        public RelayCommand OnRemoveFromMyProductList
        {
            get
            {
                return onRemoveFromMyProductList ?? (onRemoveFromMyProductList = new RelayCommand(() =>
                {
                    ExecuteOnRemoveFromMyProductListCommand();
                }));
            }
        }

        private void ExecuteOnRemoveFromMyProductListCommand()
        {
            var productsToRemoveFromMyProductsList = new ProductInfoCollection((RelayCommand<ProductInfo>)null);

            ProductInfoCollection resetProductsFromMyProductsList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);

            lock (EditableProductListLock)
            {

                foreach (ProductInfo productInfo in EditableMyProductsList)
                {
                    // If the product itself is selected, remove it entirely
                    if (productInfo != null && productInfo.IsSelected == true)
                    {
                        productsToRemoveFromMyProductsList.Add(productInfo);

                    }
                    else
                    {
                        // IMPORTANT
                        // Because each product can have multiple items in the MyProductsList, one for each Windows version, 
                        // sometimes we can have unselected products with selected OSs that need to be removed from the MyProductsList
                        productInfo.OSList.RemoveAll(o => o.IsSelected == true);

                        resetProductsFromMyProductsList.Add(productInfo.Clone());

                        // The original is always removed and replaced by the clone, which also
                        // drops any selection state the user left on it.
                        productsToRemoveFromMyProductsList.Add(productInfo);
                    }
                }

                // Removals and additions are collected first because the list cannot be changed
                // while the foreach above enumerates it.
                foreach (var item in productsToRemoveFromMyProductsList)
                {
                    EditableMyProductsList.Remove(item);
                }

                foreach (var item in resetProductsFromMyProductsList)
                {
                    EditableMyProductsList.Add(item);
                }
            }

            RaisePropertyChanged("SearchResultsList");
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        public static object EditableProductListLock = new object();

        private RelayCommand onRemoveAllFromMyProductList;

        /// <summary>
        /// Removes all items from the MyProduct List.
        /// </summary>
        public RelayCommand OnRemoveAllFromMyProductList
        {
            get
            {
                return onRemoveAllFromMyProductList ?? (onRemoveAllFromMyProductList = new RelayCommand(() =>
                {
                    ExecuteOnRemoveAllFromMyProductListCommand();
                }));
            }
        }

        private void ExecuteOnRemoveAllFromMyProductListCommand()
        {
            lock (EditableProductListLock)
            {
                // Selection flags are cleared in the catalogue for each saved product before the
                // list is emptied, so search results no longer show them as chosen.
                foreach (ProductInfo productInfo in EditableMyProductsList)
                {
                    SupportedProductList.ClearSelectionFlags(productInfo);
                }

                EditableMyProductsList.Clear();
            }

            RaisePropertyChanged("SearchResultsList");
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        private RelayCommand<ProductInfo> onRemoveProductFromMyProductList;

        public RelayCommand<ProductInfo> OnRemoveProductFromMyProductList
        {
            get
            {
                return onRemoveProductFromMyProductList ?? (onRemoveProductFromMyProductList = new RelayCommand<ProductInfo>((p) =>
                {
                    ExecuteOnRemoveProductFromMyProductListCommand(p);
                }));
            }
        }

        private void ExecuteOnRemoveProductFromMyProductListCommand(ProductInfo p)
        {
            // A product from the saved list is removed directly and its catalogue flags cleared; a
            // catalogue product is matched by ProductID, removing only the first matching saved
            // entry and leaving catalogue flags as they are.
            if (EditableMyProductsList.Contains(p))
            {
                SupportedProductList.ClearSelectionFlags(p);
                EditableMyProductsList.Remove(p);
            }
            else if (SupportedProductList.Contains(p))
            {
                ProductInfo myProduct = EditableMyProductsList.Where(pi => pi.ProductID == p.ProductID).FirstOrDefault();

                if (myProduct != null)
                {
                    EditableMyProductsList.Remove(myProduct);
                }
            }

            RaisePropertyChanged("SearchResultsList");
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SortedEditableMyProductsList");
        }

        private RelayCommand<OSInfo> onRemoveProductOSFromMyProductList;

        public RelayCommand<OSInfo> OnRemoveProductOSFromMyProductList
        {
            get
            {
                return onRemoveProductOSFromMyProductList ?? (onRemoveProductOSFromMyProductList = new RelayCommand<OSInfo>((o) =>
                {
                    ExecuteOnRemoveProductOSFromMyProductListCommand(o);
                }));
            }
        }

        private void ExecuteOnRemoveProductOSFromMyProductListCommand(OSInfo o)
        {
            if (o != null)
            {
                ProductInfo p = o.ParentProduct;

                // First, need to make sure that the OS we are removing comes from the MyProductList
                // If it is from the SearchResultsList, we need to find the corresponding one in MyProductsList
                if (!EditableMyProductsList.Contains(p))
                {
                    // Locate the product
                    p = EditableMyProductsList.Where(prod => prod.ProductID == p.ProductID).FirstOrDefault();

                    if (p == null)
                    {
                        // Early exit if product doesn't exist in MyProductsList. Shouldn't happen.
                        return;
                    }

                    // Locate the OS
                    var osItem = p.OSList.Where(os => os.SupportedOSID == o.SupportedOSID).FirstOrDefault();

                    if (osItem == null)
                    {
                        // Early exit. OS doesn't exist. Shouldn't happen.
                        return;
                    }

                    // Make sure this OS IS SELECTED so RemoveOS will not skip it
                    osItem.IsSelected = true;

                    p.RemoveOS(osItem);
                }
                else
                {
                    // We want to get the OS from the SupportedProductList so we can update the selection status
                    // because RemoveOS will not do it.
                    ProductInfo foundProduct = SupportedProductList.Where(prod => prod.ProductID == p.ProductID).FirstOrDefault();

                    if (foundProduct != null)
                    {
                        // Find the corresponding OSInfo object with matching OS
                        OSInfo foundOS = foundProduct.OSList.Where(os => os.SupportedOSID == o.SupportedOSID).FirstOrDefault();

                        // If found, uncheck it to allow remove
                        if (foundOS != null)
                        {
                            // The catalogue copy is unchecked here because RemoveOS on the saved
                            // copy does not touch the catalogue's selection flags.
                            foundOS.IsSelected = false;
                        }

                        // Deselect the product if no OS is left selected, otherwise mark it partially selected
                        if (foundProduct.SelectedOSList.Count == 0)
                        {
                            foundProduct.IsSelected = false;
                        }
                        else
                        {
                            foundProduct.IsSelected = null;
                        }
                    }

                    // Same rule as above: the OS must be selected for RemoveOS to remove it.
                    o.IsSelected = true;

                    // Remove OS from the ProductInfo instance located in the MyProductsList
                    p.RemoveOS(o);
                }

                // Remove entire item from list temporarily
                EditableMyProductsList.Remove(p);

                // Re-add it unless it has no OS's left 
                if (p.OSList.Count > 0)
                {
                    ProductInfo foundProduct = p.Clone();
                    EditableMyProductsList.Add(foundProduct);
                }

                RaisePropertyChanged("SearchResultsList");
                RaisePropertyChanged("EditableMyProductsList");
                RaisePropertyChanged("SortedEditableMyProductsList");
            }
        }

        public TabMyProductsViewModel()
        {
        }

        public void RegisterMessages()
        {
            Messenger.Default.Register<NotificationMessage>(this, "InitSupportedProductListDone", this.OnSupportedProductListInitialized);
        }

        /// <summary>
        /// Loading and syncing run under one lock so other list commands cannot interleave between
        /// them.
        /// </summary>
        private void OnSupportedProductListInitialized(NotificationMessage obj)
        {
            lock (TabMyProductsViewModel.EditableProductListLock)
            {
                InitializeEditableMyProductsList();
                SyncEditableMyProductListAndSupportedProductList();
            }
        }

        /// <summary>
        /// Initializes and deserializes the EditableMyProductsList from the save file previously stored
        /// independent of the global SupportedProductList.
        /// </summary>
        private void InitializeEditableMyProductsList()
        {
            lock (EditableProductListLock)
            {
                if (EditableMyProductsList == null)
                {
                    EditableMyProductsList = new ProductInfoCollection(OnMyProductListItemSelectedCommand);
                }

                // This clears the list and deserializes it
                EditableMyProductsList.DeserializeItems();

                foreach (ProductInfo selectedProduct in EditableMyProductsList)
                {
                    foreach (OSInfo os in selectedProduct.OSList)
                    {
                        // isSupported is computed for each OS but nothing reads it afterwards.
                        var platforms = ImageInfo.SupportedPlatforms.PlatformInfoFromId(TabSupportedPlatforms.SupportedPlatforms, selectedProduct.ProductID, true);
                        bool isSupported = false;

                        if ((platforms != null) && (platforms.Length > 0))
                        {
                            isSupported = platforms[0].IsSupported(os.OSVersion, os.OSArchitecture, os.ReleaseID, os.OSBranch, WorkFlow.DriverPackOffline);
                        }
                    }
                }
            }

            RaisePropertyChanged("EditableMyProductsList");
        }



        /// <summary>
        /// This function syncs the MyProductsList with the SupportedProductList so that the saved products
        /// reflect the current product and OS details.
        /// </summary>
        private void SyncEditableMyProductListAndSupportedProductList()
        {
            // The Synchronization needs to take care of:
            // 1) Updating name, family and system id changes to the products in this.MyProductsList if they exist in the SupportedProductList
            // 2) Updating the OS details in the MyProductsList from the SupportedOSList
            // 3) Updating the selection flags of the products and OSs in the SupportedProductList

            Dictionary<string, OSInfo> osDict = SupportedOSList.ToDictionary(o => o.SupportedOSID);

            try
            {
                lock (EditableProductListLock)
                {
                    foreach (ProductInfo product in EditableMyProductsList)
                    {
                        // refProduct is null when no supported product has this ProductID; the
                        // sync then goes on with the remaining products.
                        var refProduct = SupportedProductList.FirstOrDefault(pi => pi.ProductID == product.ProductID);
                        
                        // If the product was found in the SupportedProductList, update it
                        if (refProduct != null)
                        {
                            product.Name = refProduct.Name;
                            product.SystemFamily = refProduct.SystemFamily;
                            product.SystemIdList = refProduct.SystemIdList;
                        }
                        
                        foreach (OSInfo os in product.OSList)
                        {
                            OSInfo foundOS;

                            if (osDict.TryGetValue(os.SupportedOSID, out foundOS))
                            {
                                os.Name = foundOS.Name;
                                os.ReleaseID = foundOS.ReleaseID;
                                os.OSVersion = foundOS.OSVersion;
                                os.OSArchitecture = foundOS.OSArchitecture;
                                os.OSDescription = foundOS.OSDescription;
                                os.OSBranch = foundOS.OSBranch;
                            }

                            // Nothing is marked when there is no reference product; an OS whose
                            // SupportedOSID is not in the reference product's OSList is still
                            // updated above but marks nothing.
                            var supportedOS = refProduct == null ? null : refProduct.OSList.Where(oi => oi.SupportedOSID == os.SupportedOSID).FirstOrDefault();

                            if (supportedOS != null)
                            {
                                supportedOS.IsSelected = true;
                            }
                        }

                        // A full OS count match marks the catalogue product fully selected; any
                        // shortfall marks it partially selected (null), even when none of its OSs
                        // matched by ID.
                        if (refProduct != null && refProduct.OSList.Count == product.OSList.Count)
                        {
                            refProduct.IsSelected = true;
                        }
                        else if (refProduct != null)
                        {
                            refProduct.IsSelected = null;
                        }

                    }
                }
            }
            catch(Exception e)
            {
                Logger.Default.WriteLine("SyncEditableMyProductListAndSupportedProductList threw an Exception {0}", e.Message);
            }

            // This raises "SupportedProductsList", which differs from the property name
            // SupportedProductList.
            RaisePropertyChanged("EditableMyProductsList");
            RaisePropertyChanged("SupportedProductsList");
            RaisePropertyChanged("SearchResultsList");

            Messenger.Default.Send(new NotificationMessage("UserSavedProductListHasChanged"), "UserSavedProductListHasChanged");
        }

        /// <summary>
        /// This event detects changes to the EditableMyProductsList and updates the EditableMyProductListHasItems indicator
        /// </summary>
        private void EditableMyProductsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<ProductInfo> pList = sender as ObservableCollection<ProductInfo>;
            // Any non-ObservableCollection sender is treated as empty.
            EditableMyProductListHasItems = (pList != null && pList.Any());
        }

        public void cbUpdateProduct_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void SupportedProductList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private string[] ParseOSList(string oslist)
        {
            if (!string.IsNullOrEmpty(oslist))
            {
                char[] delimiter = { ',' };
                // Spaces are stripped before splitting on commas, so "a, b" gives "a" and "b";
                // null or empty input returns null, not an empty array.
                return (oslist.Replace(" ", String.Empty).Split(delimiter));
            }
            else
            {
                return null;
            }
        }

        private bool NameContainsSearchStringAndNotInEditableMyProductsList(ProductInfo item)
        {
            return (NameContainsSearchString(item) && !(EditableMyProductsList.Any(p => p.Name == item.Name)));
        }

        private bool NameContainsSearchStringAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            bool contains = NameContainsSearchString(item);
            // Products are matched by name here, not by ProductID.
            var itemsInEditableMyProductsList = EditableMyProductsList.Where(p => p.Name == item.Name);

            if (itemsInEditableMyProductsList.Count() == 0)
            {
                return contains;
            }

            foreach (var p in itemsInEditableMyProductsList)
            {
                // The product stays visible only if every saved entry with its name holds fewer
                // OSs than the catalogue product; with no saved entry, only the name match counts.
                contains = contains && (p.OSList.Count() < item.OSList.Count());
            }

            return contains;
        }

        private bool NameContainsSearchStringAndOSFilterAndNotAllProductOSAlreadySelected(ProductInfo item)
        {
            // Same rule as the method above, but the product must also list the selected OS
            // filter.
            bool contains = NameContainsSearchString(item) && OSListContainsSelectedOSFilter(item);
            var itemsInEditableMyProductsList = EditableMyProductsList.Where(p => p.Name == item.Name);

            if (itemsInEditableMyProductsList.Count() == 0)
            {
                return contains;
            }


            foreach (var p in itemsInEditableMyProductsList)
            {
                contains = contains && (p.OSList.Count() < item.OSList.Count());
            }

            return contains;
        }
    }
}
