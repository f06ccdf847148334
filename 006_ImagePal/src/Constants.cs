/*
 * Holds shared string keys, file and folder names, data column names and a -1 index, plus a small
 * class whose instances carry an OS filter selection.
 */
namespace ImagePal
{
    class Constants
    {

        /// <summary>
        /// These identifiers are plain strings and are compared by value, so changing a value
        /// changes the key itself, not only the constant.
        /// </summary>
        internal const string EditableProductListHasChanged = "EditableProductListHasChanged";
        internal const string UserSavedProductListHasChanged = "UserSavedProductListHasChanged";
        internal const string ProductInfoSelectionChanged = "ProductInfoSelectionChanged";
        internal const string InitSupportedProductListDone = "InitSupportedProductListDone";
        internal const string SupportedPlatformListReady = "SupportedPlatformListReady";
        internal const string ClearCreateDriverPackAdvisories = "ClearCreateDriverPackAdvisories";
        internal const string EditMyProductsListButtonPressed = "EditMyProductsListButtonPressed";
        internal const string SoftPaqDownloadProductSelectionChanged = "SoftPaqDownloadProductSelectionChanged";
        internal const string RefreshEditMyProductListOSList = "RefreshEditMyProductListOSList";
        internal const string OSFilterSelectionChanged = "OSFilterSelectionChanged";
        internal const string CloseMyProductsListWindow = "CloseMyProductsListWindow";
        internal const string SdmRbUpdateFilterChanged = "SdmRbUpdateFilterChanged";
        internal const string DriverPackRbDPUpdateFilterChanged = "DriverPackRbDPUpdateFilterChanged";
        internal const string SdmClearSelectComponentMultiSelect = "SdmClearSelectionComponentMultiSelect";
        internal const string GetDriverClearSelectComponentMultiSelect = "GetDriverClearSelectComponentMultiSelect";

        /// <summary>
        /// A bare file name with no directory part.
        /// </summary>
        internal const string SavedMyProductsListPath = "MyProductList.xml";
        internal const string CUSTOM_DRIVER_PACK_SUBFOLDER = "CustomDriverPack";

        internal const string HP_DRIVER_PACK_SUBFOLDER = "HPDriverPack";

        internal const string DRIVERS_SUBFOLDER = "Drivers";

        /// <summary>
        /// Column name and its Id field, kept as public constants.
        /// </summary>
        public const string COL_UPDATEINFO = "UpdateInfo";
        public const string COL_UPDATEINFO_ID = "Id";

        /// <summary>
        /// Minus one lies outside every valid zero-based column index.
        /// </summary>
        public const int IndexOfUnaddedDataGridColumn = -1;
    }

    /// <summary>
    /// Holds only data: the target object, the chosen OS, its index in the list, and a flag about
    /// compliant platforms.
    /// </summary>
    public class OSFilterSelectionMessage
    {
        public object Target { get; set; }
        public OSInfo SelectedOS { get; set; }
        public int SelectedIndex { get; set; }
        public bool ShowDPBCompliantPlatforms { get; set; }
    }
}
