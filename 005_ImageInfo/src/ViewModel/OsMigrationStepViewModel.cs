using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// OsMigrationStepViewModel serves the user's end of the OS Migration steps' definition.
    /// </summary>
    public class OsMigrationStepViewModel : ViewModelBase, IDisposable
    {
        #region Members

        /// <summary>
        /// Dispose mechanics added to this class.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Whether the package column value is treated as a link, or label.
        /// </summary>
        private bool _isPackageLink;

        /// <summary>
        /// Unique number is assigned for each step.
        /// </summary>
        private int _number;

        /// <summary>
        /// Main title for the step.
        /// </summary>
        private string _title;

        /// <summary>
        /// Friendly name for the step's package.
        /// </summary>
        /// <remarks>
        /// If this is "N/A" or No Link, then the recommendation
        /// package with this name will be absent.
        /// </remarks>
        private string _package;

        /// <summary>
        /// Text to use, ToolTip, when text is not available.
        /// </summary>
        private string _packageTooltip;

        /// <summary>
        /// Friendly notes for why this step is here, and
        /// whether there's things applicable for the user
        /// to think about.
        /// </summary>
        private string _notes;

        /// <summary>
        /// Visibility of package column label.
        /// </summary>
        private Visibility _packageVisibility;

        /// <summary>
        /// Visibility of package column link.
        /// </summary>
        private Visibility _packageLinkVisibility;

        /// <summary>
        /// List of HTTP downloads to request for this step.
        /// </summary>
        protected Dictionary<string, DownloadItem> HttpUrlDownloads;

        /// <summary>
        /// Convenient reference to the singleton OS Migration Service.
        /// </summary>
        protected Interfaces.IOsMigrationService OsMigrationSrv;


        #endregion


        #region Constructor

        /// <summary>
        /// Constructor for <see cref="OsMigrationStepViewModel" />
        /// </summary>
        public OsMigrationStepViewModel()
        {
            // The step number is taken from the service at construction time, so steps are
            // numbered in the order they are created.
            OsMigrationSrv = OsMigrationService.Instance;
            HttpUrlDownloads = new Dictionary<string, DownloadItem>();

            Number = OsMigrationSrv.NextStepNumber;
            // Subclasses that show a link set this after the base constructor runs, which
            // overrides this default.
            IsPackageLink = false;  // base class implementation has no package details
        }

        #endregion // Constructor


        #region Virtual methods

        /// <summary>
        /// Request completion from the event.  
        /// </summary>
        /// <param name="url"></param>
        /// <param name="item"></param>
        public virtual void OnUrlDownloadCompleted(string url, DownloadItem item)
        {
            // Clone this object, we don't own it yet
            if (HttpUrlDownloads.ContainsKey(url))
            {
                // Only URLs registered through RequestDownload are updated. A clone is stored
                // because the caller keeps ownership of the item passed in.
                HttpUrlDownloads[url] = item.Clone();
            }
        }

        /// <summary>
        /// Requests recommendation as part of OS Migration package.
        /// </summary>
        /// <param name="recommendations">Global recommendations context.</param>
        /// <returns>True when applicable, false to skip this step.</returns>
        public virtual bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            return true;
        }

        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public virtual void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
        }

        /// <summary>
        /// Returns the recommendation which triggers the package/solution download
        /// as part of the context OS Migration recommendations.
        /// </summary>
        /// <param name="recommendations"></param>
        /// <param name="selectFirstItemInCategory">Whether to check all same-category recommendations</param>
        /// <returns>Package recommendation.</returns>
        public virtual Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = false;
            return null;
        }

        #endregion Virtual methods


        #region Properties

        /// <summary>
        /// Indexed to order the items.
        /// </summary>
        public int Number
        {
            get { return _number; }
            set { Set(() => Number, ref _number, value); }
        }

        /// <summary>
        /// Title column for this step.
        /// </summary>
        public string Title
        {
            get { return _title; }
            protected set { Set(() => Title, ref _title, value); }
        }

        /// <summary>
        /// Package column for this step.
        /// </summary>
        public string Package
        {
            get { return _package; }
            protected set { Set(() => Package, ref _package, value); }
        }

        /// <summary>
        /// Preset text to use when package text is missing.
        /// </summary>
        public string PackageTooltip
        {
            get { return _packageTooltip; }
            protected set { Set(() => PackageTooltip, ref _packageTooltip, value); }
        }

        /// <summary>
        /// Notes column for this step.
        /// </summary>
        public string Notes
        {
            get { return _notes; }
            protected set { Set(() => Notes, ref _notes, value); }
        }

        /// <summary>
        /// Hides/Shows the package column label.
        /// </summary>
        public Visibility PackageVisibility
        {
            get { return _packageVisibility; }
            private set { Set(() => PackageVisibility, ref _packageVisibility, value); }
        }

        /// <summary>
        /// Hides/Shows the package column link.
        /// </summary>
        public Visibility PackageLinkVisibility
        {
            get { return _packageLinkVisibility; }
            private set { Set(() => PackageLinkVisibility, ref _packageLinkVisibility, value); }
        }

        /// <summary>
        /// Sets package visibility up, or a label/link.
        /// </summary>
        public bool IsPackageLink
        {
            get { return _isPackageLink; }
            protected set
            {
                _isPackageLink = value;
                if (_isPackageLink)
                {
                    PackageVisibility = Visibility.Collapsed;
                    PackageLinkVisibility = Visibility.Visible;
                }
                else
                {
                    PackageVisibility = Visibility.Visible;
                    PackageLinkVisibility = Visibility.Collapsed;
                }
            }
        }

        #endregion // Properties


        /// <summary>
        /// Request a download.  We will receive an event, maybe.
        /// </summary>
        /// <param name="url"></param>
        protected void RequestDownload(string url)
        {
            // A URL that is already registered is left alone, so an existing completed item is not
            // reset to null.
            if (Array.Exists(UrlDownloads, (x) => { return x == url; }) == false)
            {
                // A null value marks the URL as requested but not yet completed.
                HttpUrlDownloads[url] = null;
            }
        }

        /// <summary>
        /// Returns the URLs downloaded in this step's preparation phase.
        /// </summary>
        /// <value>Array of URLs to copy to the root ISO folder.</value>
        public string[] UrlDownloads
        {
            get
            {
                // A copy of the keys is returned, so callers cannot change the dictionary through
                // it.
                string[] urls = new string[HttpUrlDownloads.Keys.Count];
                HttpUrlDownloads.Keys.CopyTo(urls, 0);
                return urls;
            }
        }

        #region Default report helpers

        /// <summary>
        /// Help formatting the title before child class adds more details.
        /// </summary>
        /// <returns></returns>
        public string ReportTitleFormat()
        {
            // The number is padded to two digits, for example 3 and "Firmware" give "03 -
            // Firmware".
            return string.Format("{0:00} - {1}", Number, Title);
        }

        /// <summary>
        /// Formalized numbered download folder to help group output sequence.
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public string DownloadFolderFormat(string folderName)
        {
            // For example, Number 7 and "WinPE" give "07_WinPE". The padding keeps folders in step
            // order up to 99.
            return string.Format("{0:00}_{1}", Number, folderName);
        }
        #endregion


        #region Dispose
        /// <summary>
        /// Values may be null for URLs that have not completed yet, hence the null-conditional
        /// Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clean up any possible web requests still hanging around on these URLs
                    foreach (DownloadItem item in HttpUrlDownloads.Values)
                    {
                        item?.Dispose();
                    }
                    // After disposal, any further call to RequestDownload, UrlDownloads or
                    // OnUrlDownloadCompleted throws NullReferenceException.
                    HttpUrlDownloads = null;
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion // Dispose
    }
}
