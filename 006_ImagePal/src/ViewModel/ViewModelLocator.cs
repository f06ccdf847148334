/*
 * Registers the app's services and view models in MVVM Light's SimpleIoc once, in the static
 * constructor, and hands them out through properties that each resolve through the ServiceLocator.
 * The container is static, so every ViewModelLocator instance returns the same objects. An unkeyed
 * request returns one shared instance of a type, and a keyed request returns the instance kept
 * under that key, which is created on first use. The seven result view model types are requested
 * under one of four workflow keys, while the recommendations, summary and solution view models
 * have a separate type per workflow.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using ImageInfo;
using ImageInfo.Interfaces;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Hands out the app's view models, one instance of each, from MVVM Light's SimpleIoc through
    /// the ServiceLocator; every new ViewModelLocator reads the same container. A result view model
    /// that each workflow has its own of is kept under the workflow's key. The view models that
    /// take an IDownloadSolutionService or ISupportedPlatformsService get the one registered here.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// These four keys split the result view models by workflow; any property that passes the
        /// same key gets the same instance, whatever the property's own name says.
        /// </summary>
        private const string AnalyzeImage = "AnalyzeImage";
        private const string GetDrivers = "GetDrivers";
        private const string DownloadSoftpaqs = "DownloadSoftpaqs";
        private const string MigrateOs = "MigrateOs";

        /// <summary>
        /// Runs once, before the first ViewModelLocator is created, so the registrations below
        /// happen only once no matter how many locators the views create.
        /// </summary>
        static ViewModelLocator()
        {
            // Makes ServiceLocator.Current return SimpleIoc.Default, the container that Get reads
            // from.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // When SimpleIoc builds a registered view model, a constructor parameter of one of
            // these interface types receives the implementation registered here.
            SimpleIoc.Default.Register<IDownloadSolutionService, DownloadSolutionServiceEx>();
            SimpleIoc.Default.Register<ISupportedPlatformsService, SupportedPlatformsService>();

            // Registration only records the type; SimpleIoc creates an instance on the first
            // GetInstance call for it, or on the first call for it under a new key.
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<WfAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<WfGetDriversViewModel>();
            SimpleIoc.Default.Register<WfDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<WfMigrateOsViewModel>();
            SimpleIoc.Default.Register<AdvisoriesViewModel>();
            SimpleIoc.Default.Register<BiosSettingsViewModel>();
            SimpleIoc.Default.Register<DriversViewModel>();
            SimpleIoc.Default.Register<FirmwareViewModel>();
            SimpleIoc.Default.Register<QfeViewModel>();
            SimpleIoc.Default.Register<SecurityViewModel>();
            SimpleIoc.Default.Register<SoftwareViewModel>();
            SimpleIoc.Default.Register<RecommendationsAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<RecommendationsGetDriversViewModel>();
            SimpleIoc.Default.Register<RecommendationsDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<RecommendationsMigrateOsViewModel>();
            SimpleIoc.Default.Register<SummaryAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<SummaryGetDriversViewModel>();
            SimpleIoc.Default.Register<SummaryDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<SummaryMigrateOsViewModel>();
            SimpleIoc.Default.Register<GetSolutionAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<GetSolutionGetDriversViewModel>();
            SimpleIoc.Default.Register<GetSolutionDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<GetSolutionMigrateOsViewModel>();
            SimpleIoc.Default.Register<SupportedPlatformsViewModel>();
            // The My Products editor loads the saved list once the supported products are known.
            SimpleIoc.Default.Register(() =>
            {
                // The factory runs only on the first request, so RegisterMessages is called once
                // for the shared instance before any caller gets it.
                var editMyProducts = new EditMyProductsViewModel();
                editMyProducts.RegisterMessages();
                return editMyProducts;
            });
            // The progress, configuration-settings and older dialog view models are registered the
            // same way, and each one is shared by every caller.
            SimpleIoc.Default.Register<NoninteractiveProgressWindowViewModel>();
            SimpleIoc.Default.Register<CfgSettingsDownloadViewModel>();
            SimpleIoc.Default.Register<CfgSettingsUnpackViewModel>();
            SimpleIoc.Default.Register<GetDriversViewModel>();
            SimpleIoc.Default.Register<GetDriverWndViewModel>();
            SimpleIoc.Default.Register<GetSoftPaqWndViewModel>();
        }

        /// <summary>
        /// A null key returns the type's unkeyed instance, which is a different object from any
        /// keyed one; a key returns the instance kept under that key.
        /// </summary>
        private static T Get<T>(string key = null)
        {
            return key == null ? ServiceLocator.Current.GetInstance<T>() : ServiceLocator.Current.GetInstance<T>(key);
        }

        /// <summary>
        /// Main and the four workflow view models are unkeyed, so there is one instance of each for
        /// the whole app.
        /// </summary>
        public MainViewModel Main => Get<MainViewModel>();

        public WfAnalyzeImageViewModel WfAnalyzeImageViewModel => Get<WfAnalyzeImageViewModel>();
        public WfGetDriversViewModel WfGetDriversViewModel => Get<WfGetDriversViewModel>();
        public WfDownloadSoftpaqsViewModel WfDownloadSoftpaqsViewModel => Get<WfDownloadSoftpaqsViewModel>();
        public WfMigrateOsViewModel WfMigrateOsViewModel => Get<WfMigrateOsViewModel>();

        /// <summary>
        /// Each of these seven properties passes the AnalyzeImage key, so these results are objects
        /// separate from the same types under the other three keys.
        /// </summary>
        public AdvisoriesViewModel AnalyzeImageAdvisories => Get<AdvisoriesViewModel>(AnalyzeImage);
        public BiosSettingsViewModel AnalyzeImageBiosSettings => Get<BiosSettingsViewModel>(AnalyzeImage);
        public DriversViewModel AnalyzeImageDrivers => Get<DriversViewModel>(AnalyzeImage);
        public FirmwareViewModel AnalyzeImageFirmware => Get<FirmwareViewModel>(AnalyzeImage);
        public QfeViewModel AnalyzeImageQfes => Get<QfeViewModel>(AnalyzeImage);
        public SecurityViewModel AnalyzeImageSecurity => Get<SecurityViewModel>(AnalyzeImage);
        public SoftwareViewModel AnalyzeImageSoftware => Get<SoftwareViewModel>(AnalyzeImage);

        /// <summary>
        /// The GetDrivers key gives these seven types their own instances, separate from those
        /// under AnalyzeImage.
        /// </summary>
        public AdvisoriesViewModel GetDriversAdvisories => Get<AdvisoriesViewModel>(GetDrivers);
        public BiosSettingsViewModel GetDriversBiosSettings => Get<BiosSettingsViewModel>(GetDrivers);
        public DriversViewModel GetDriversDrivers => Get<DriversViewModel>(GetDrivers);
        public FirmwareViewModel GetDriversFirmware => Get<FirmwareViewModel>(GetDrivers);
        public QfeViewModel GetDriversQfes => Get<QfeViewModel>(GetDrivers);
        public SecurityViewModel GetDriversSecurity => Get<SecurityViewModel>(GetDrivers);
        public SoftwareViewModel GetDriversSoftware => Get<SoftwareViewModel>(GetDrivers);

        /// <summary>
        /// These DownloadSoftPaqs properties pass the DownloadSoftpaqs constant; the key's
        /// spelling, not the property's, selects the instance.
        /// </summary>
        public AdvisoriesViewModel DownloadSoftPaqsAdvisories => Get<AdvisoriesViewModel>(DownloadSoftpaqs);
        public BiosSettingsViewModel DownloadSoftPaqsBiosSettings => Get<BiosSettingsViewModel>(DownloadSoftpaqs);
        public DriversViewModel DownloadSoftPaqsDrivers => Get<DriversViewModel>(DownloadSoftpaqs);
        public FirmwareViewModel DownloadSoftPaqsFirmware => Get<FirmwareViewModel>(DownloadSoftpaqs);
        public QfeViewModel DownloadSoftPaqsQfes => Get<QfeViewModel>(DownloadSoftpaqs);
        public SecurityViewModel DownloadSoftPaqsSecurity => Get<SecurityViewModel>(DownloadSoftpaqs);
        public SoftwareViewModel DownloadSoftPaqsSoftware => Get<SoftwareViewModel>(DownloadSoftpaqs);

        /// <summary>
        /// The OSMigrate and OSMigration prefixes both pass MigrateOs, so all seven properties
        /// share one key and one set of instances.
        /// </summary>
        public AdvisoriesViewModel OSMigrateAdvisories => Get<AdvisoriesViewModel>(MigrateOs);
        public BiosSettingsViewModel OSMigrationBiosSettings => Get<BiosSettingsViewModel>(MigrateOs);
        public DriversViewModel OSMigrateDrivers => Get<DriversViewModel>(MigrateOs);
        public FirmwareViewModel OSMigrationFirmware => Get<FirmwareViewModel>(MigrateOs);
        public QfeViewModel OSMigrationQfes => Get<QfeViewModel>(MigrateOs);
        public SecurityViewModel OSMigrationSecurity => Get<SecurityViewModel>(MigrateOs);
        public SoftwareViewModel OSMigrateSoftware => Get<SoftwareViewModel>(MigrateOs);

        /// <summary>
        /// These view models are not keyed: each workflow has its own type, so one unkeyed instance
        /// per type already keeps them apart.
        /// </summary>
        public RecommendationsAnalyzeImageViewModel RecommendationsAnalyzeImage => Get<RecommendationsAnalyzeImageViewModel>();
        public RecommendationsGetDriversViewModel RecommendationsGetDrivers => Get<RecommendationsGetDriversViewModel>();
        public RecommendationsDownloadSoftpaqsViewModel RecommendationsDownloadSoftpaqs => Get<RecommendationsDownloadSoftpaqsViewModel>();
        public RecommendationsMigrateOsViewModel RecommendationsMigrateOs => Get<RecommendationsMigrateOsViewModel>();

        public SummaryAnalyzeImageViewModel SummaryAnalyzeImage => Get<SummaryAnalyzeImageViewModel>();
        public SummaryGetDriversViewModel SummaryGetDrivers => Get<SummaryGetDriversViewModel>();
        public SummaryDownloadSoftpaqsViewModel SummaryDownloadSoftPaqs => Get<SummaryDownloadSoftpaqsViewModel>();
        public SummaryMigrateOsViewModel SummaryMigrateOs => Get<SummaryMigrateOsViewModel>();

        public GetSolutionAnalyzeImageViewModel GetSolutionAnalyzeImage => Get<GetSolutionAnalyzeImageViewModel>();
        public GetSolutionGetDriversViewModel GetSolutionGetDrivers => Get<GetSolutionGetDriversViewModel>();
        public GetSolutionDownloadSoftpaqsViewModel GetSolutionDownloadSoftpaqs => Get<GetSolutionDownloadSoftpaqsViewModel>();
        public GetSolutionMigrateOsViewModel GetSolutionMigrateOs => Get<GetSolutionMigrateOsViewModel>();

        /// <summary>
        /// This returns the view model, not ImageInfo.SupportedPlatforms; TabSupportedPlatforms
        /// sets it as its DataContext.
        /// </summary>
        public SupportedPlatformsViewModel SupportedPlatforms => Get<SupportedPlatformsViewModel>();
        /// <summary>
        /// The first request for this runs the factory registered above.
        /// </summary>
        public EditMyProductsViewModel EditMyProductsViewModel => Get<EditMyProductsViewModel>();
        public NoninteractiveProgressWindowViewModel NoninteractiveProgressWindowViewModel => Get<NoninteractiveProgressWindowViewModel>();
        public CfgSettingsDownloadViewModel CfgSettingsDownload => Get<CfgSettingsDownloadViewModel>();
        public CfgSettingsUnpackViewModel CfgSettingsUnpack => Get<CfgSettingsUnpackViewModel>();

        // The older driver-pack and softpaq dialogs' view models.
        public GetDriversViewModel GetDriversViewModel => Get<GetDriversViewModel>();
        /// <summary>
        /// Each of these returns the same instance to every dialog that asks, so state left by one
        /// dialog is seen by the next.
        /// </summary>
        public GetDriverWndViewModel GetDriverWndViewModel => Get<GetDriverWndViewModel>();
        public GetSoftPaqWndViewModel GetSoftPaqWndViewModel => Get<GetSoftPaqWndViewModel>();
    }
}
