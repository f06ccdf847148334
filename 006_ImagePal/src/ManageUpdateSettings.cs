using System.Collections.Generic;
using System.Xml.Serialization;

namespace ImagePal
{
    /// <summary>
    /// Object to determine the visibility of columns in Recommendations view and Manage Update(s) grid datagrids
    /// </summary>
    [XmlRoot("ManageUpdateSettings", IsNullable = false)]
    public class ManageUpdateSettings
    {
        /// <summary>
        /// DataGrid Column Settings
        /// </summary>
        [XmlElement("ColumnSettings")]
        public List<DataGridColumnSettings> ColumnSettings { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColMD5Visible")]
        public bool IsColMD5Visible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColInstallCmdVisible")]
        public bool IsColInstallCmdVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColProductVisible")]
        public bool IsColProductVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColSystemIDVisible")]
        public bool IsColSystemIDVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColDownloadedVisible")]
        public bool IsColDownloadedVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColCategoryVisible")]
        public bool IsColCategoryVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColVersionVisible")]
        public bool IsColVersionVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColVendorVisible")]
        public bool IsColVendorVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColReleaseTypeVisible")]
        public bool IsColReleaseTypeVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("ColSizeVisibility")]
        public bool IsColSizeVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColReleaseDateVisible")]
        public bool IsColReleaseDateVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColSupportedOSVisible")]
        public bool IsColSupportedOSVisible { get; set; }
        /// <summary>
        /// Column visibility properties
        /// </summary>
        [XmlElement("IsColInstallationNotesVisible")]
        public bool IsColInstallationNotesVisible { get; set; }
        /// <summary>
        /// Dropdown row visibility properties
        /// </summary>
        [XmlElement("IsRowAdvisoriesVisible")]
        public bool IsRowAdvisoriesVisible { get; set; }
        /// <summary>
        /// Dropdown row visibility properties
        /// </summary>
        [XmlElement("IsRowPrerequisitesVisible")]
        public bool IsRowPrerequisitesVisible { get; set; }
        /// <summary>
        /// Constructor
        /// </summary>
        public ManageUpdateSettings()
        {
            // Defaults apply when no settings file is loaded, or when an element is missing from
            // an older file.
            ColumnSettings = new List<DataGridColumnSettings>();
            IsColMD5Visible = false;
            IsColInstallCmdVisible = false;
            IsColProductVisible = true;
            IsColSystemIDVisible = false;
            IsColDownloadedVisible = true;
            IsColCategoryVisible = true;
            IsColVersionVisible = true;
            IsColVendorVisible = true;
            IsColReleaseTypeVisible = true;
            IsColSizeVisible = true;
            IsColReleaseDateVisible = true;
            IsColSupportedOSVisible = true;
            IsColInstallationNotesVisible = true;
            IsRowAdvisoriesVisible = true;
            IsRowPrerequisitesVisible = true;
}
        /// <summary>
        /// Clone The Settings
        /// </summary>
        public ManageUpdateSettings Clone()
        {
            // The boolean flags are copied, but ColumnSettings is the same list instance, so
            // changes to its columns show up in both objects.
            return new ManageUpdateSettings
            {
                ColumnSettings = this.ColumnSettings,
                IsColCategoryVisible = this.IsColCategoryVisible,
                IsColDownloadedVisible = this.IsColDownloadedVisible,
                IsColInstallCmdVisible = this.IsColInstallCmdVisible,
                IsColMD5Visible = this.IsColMD5Visible,
                IsColProductVisible = this.IsColProductVisible,
                IsColReleaseDateVisible = this.IsColReleaseDateVisible,
                IsColSizeVisible = this.IsColSizeVisible,
                IsColSupportedOSVisible = this.IsColSupportedOSVisible,
                IsColReleaseTypeVisible = this.IsColReleaseTypeVisible,
                IsColVendorVisible = this.IsColVendorVisible,
                IsColVersionVisible = this.IsColVersionVisible,
                IsColInstallationNotesVisible = this.IsColInstallationNotesVisible,
                IsRowAdvisoriesVisible = this.IsRowAdvisoriesVisible,
                IsRowPrerequisitesVisible = this.IsRowPrerequisitesVisible
            };
        }
    }
    /// <summary>
    /// Datagrid Column Settings
    /// </summary>
    [XmlRoot("DataGridColumnSettings", IsNullable = false)]
    public class DataGridColumnSettings
    {
        /// <summary>
        /// Display Index
        /// </summary>
        [XmlElement("DisplayIndex")]
        public int DisplayIndex { get; set; }
        /// <summary>
        /// Width
        /// </summary>
        [XmlElement("Width")]
        public double Width { get; set; }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public DataGridColumnSettings()
        {
            // Zero is a neutral default, and XmlSerializer needs this parameterless constructor.
            DisplayIndex = 0;
            Width = 0;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="displayIndex"></param>
        /// <param name="width"></param>
        public DataGridColumnSettings(int displayIndex,
                                      double width)
        {
            DisplayIndex = displayIndex;
            Width = width;
        }
    }
} 
