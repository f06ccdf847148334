/*
 * Declares the app's persisted options as typed properties over the string-keyed store of
 * ApplicationSettingsBase. Each getter reads through Get<T>, which casts the indexer's value. Each
 * setter writes through the indexer under nameof of its own property, so a property's name is its
 * setting key. When nothing is stored, the settings provider converts the DefaultSettingValue text
 * to the property's type. All callers share the one Default instance. The two object-valued
 * settings are kept as XML, not as converted strings.
 */
using System.Configuration;

namespace ImagePal.Properties
{
    /// <summary>
    /// The application's settings. Every setting is user scoped, so the command line, the settings
    /// pages and a /File: configuration can change it; CfgSettings loads and saves them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized hands back the instance it is given, marked so that access through its
        /// indexer takes a lock. That is why the cast back to Settings succeeds, and why
        /// MainWindow, the settings pages and CfgSettings all read and write this same object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Unboxes or casts whatever the store holds for the name. A name with no declared setting
        /// fails in the base class, and a stored value of another type throws InvalidCastException.
        /// The callers pass nameof of the calling property, so the key and the target type always
        /// match the declaration.
        /// </summary>
        private T Get<T>(string name) => (T)this[name];

        // Command line and unattended runs
        [UserScopedSetting, DefaultSettingValue("")] public string Operation { get => Get<string>(nameof(Operation)); set => this[nameof(Operation)] = value; }
        /// <summary>
        /// Action, Category, Selection and InstallType default to empty strings, not null, so a
        /// caller can test them with string.IsNullOrEmpty without a null check first.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string Action { get => Get<string>(nameof(Action)); set => this[nameof(Action)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string Category { get => Get<string>(nameof(Category)); set => this[nameof(Category)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string Selection { get => Get<string>(nameof(Selection)); set => this[nameof(Selection)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string InstallType { get => Get<string>(nameof(InstallType)); set => this[nameof(InstallType)] = value; }
        /// <summary>
        /// MainWindow reads Silent at construction to hide the window from the taskbar and minimize
        /// it. At load it reads Silent again to queue the unattended run; when Silent is false it
        /// checks for updates after rendering instead.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool Silent { get => Get<bool>(nameof(Silent)); set => this[nameof(Silent)] = value; }
        /// <summary>
        /// When a silent run starts, a true Noninteractive makes MainWindow open a
        /// NoninteractiveProgressWindow before the operation runs.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool Noninteractive { get => Get<bool>(nameof(Noninteractive)); set => this[nameof(Noninteractive)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool Debug { get => Get<bool>(nameof(Debug)); set => this[nameof(Debug)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool Log { get => Get<bool>(nameof(Log)); set => this[nameof(Log)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string LogFolder { get => Get<string>(nameof(LogFolder)); set => this[nameof(LogFolder)] = value; }
        /// <summary>
        /// MainWindow's language menu writes the chosen culture name here, saves through
        /// CfgSettings and relaunches. An empty value leaves the culture choice to startup code.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string Lang { get => Get<string>(nameof(Lang)); set => this[nameof(Lang)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string TargetFile { get => Get<string>(nameof(TargetFile)); set => this[nameof(TargetFile)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ReportFolder { get => Get<string>(nameof(ReportFolder)); set => this[nameof(ReportFolder)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ReportFilePath { get => Get<string>(nameof(ReportFilePath)); set => this[nameof(ReportFilePath)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ResultFilePath { get => Get<string>(nameof(ResultFilePath)); set => this[nameof(ResultFilePath)] = value; }
        /// <summary>
        /// Holds only a file path string; the settings class never opens or reads that file.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string BIOSPwdFile { get => Get<string>(nameof(BIOSPwdFile)); set => this[nameof(BIOSPwdFile)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool SkipBIOSSettings { get => Get<bool>(nameof(SkipBIOSSettings)); set => this[nameof(SkipBIOSSettings)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool AllowHPDotComAsTarget { get => Get<bool>(nameof(AllowHPDotComAsTarget)); set => this[nameof(AllowHPDotComAsTarget)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool ForceUpdateAvailable { get => Get<bool>(nameof(ForceUpdateAvailable)); set => this[nameof(ForceUpdateAvailable)] = value; }

        // Sources: the vendor's server over HTTP, FTP or AWS, local files, or an offline repository
        [UserScopedSetting, DefaultSettingValue("True")] public bool HPSign { get => Get<bool>(nameof(HPSign)); set => this[nameof(HPSign)] = value; }
        /// <summary>
        /// Like HPSign, this defaults to true, while every other bool in this class defaults to
        /// false. A fresh configuration therefore starts with these two switches on.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")] public bool UseAWS { get => Get<bool>(nameof(UseAWS)); set => this[nameof(UseAWS)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool ForceAWSAPI { get => Get<bool>(nameof(ForceAWSAPI)); set => this[nameof(ForceAWSAPI)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string AWSBucket2 { get => Get<string>(nameof(AWSBucket2)); set => this[nameof(AWSBucket2)] = value; }
        /// <summary>
        /// A bool defaults from the text "True" or "False", which the provider parses, so a default
        /// in any other form would fail when the value is first read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool UseFTP { get => Get<bool>(nameof(UseFTP)); set => this[nameof(UseFTP)] = value; }
        /// <summary>
        /// Unlike most other string settings here, this and HTTPURL2 have non-empty defaults, so a
        /// reader sees a usable base location before any configuration is saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("ftp://ftp.downloads.example/imagepal/")] public string FTPURL { get => Get<string>(nameof(FTPURL)); set => this[nameof(FTPURL)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string FTPUser { get => Get<string>(nameof(FTPUser)); set => this[nameof(FTPUser)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string FTPPassword { get => Get<string>(nameof(FTPPassword)); set => this[nameof(FTPPassword)] = value; }
        [UserScopedSetting, DefaultSettingValue("https://downloads.example/imagepal/")] public string HTTPURL2 { get => Get<string>(nameof(HTTPURL2)); set => this[nameof(HTTPURL2)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string Instance { get => Get<string>(nameof(Instance)); set => this[nameof(Instance)] = value; }
        /// <summary>
        /// UseLocalRef, UseLocalKB and UseRepository each default to false, so a fresh
        /// configuration does not turn on these local and repository sources.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool UseLocalRef { get => Get<bool>(nameof(UseLocalRef)); set => this[nameof(UseLocalRef)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool UseLocalKB { get => Get<bool>(nameof(UseLocalKB)); set => this[nameof(UseLocalKB)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool UseRepository { get => Get<bool>(nameof(UseRepository)); set => this[nameof(UseRepository)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string OfflineRepositoryPath { get => Get<string>(nameof(OfflineRepositoryPath)); set => this[nameof(OfflineRepositoryPath)] = value; }
        /// <summary>
        /// The four Offline*RelativePath settings default to short folder names rather than full
        /// paths, and they are kept as separate settings, so each folder name can be changed on its
        /// own.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("ref")] public string OfflineReferenceRelativePath { get => Get<string>(nameof(OfflineReferenceRelativePath)); set => this[nameof(OfflineReferenceRelativePath)] = value; }
        [UserScopedSetting, DefaultSettingValue("platformList")] public string OfflinePlatformListRelativePath { get => Get<string>(nameof(OfflinePlatformListRelativePath)); set => this[nameof(OfflinePlatformListRelativePath)] = value; }
        [UserScopedSetting, DefaultSettingValue("cds")] public string OfflineCDSRelativePath { get => Get<string>(nameof(OfflineCDSRelativePath)); set => this[nameof(OfflineCDSRelativePath)] = value; }
        [UserScopedSetting, DefaultSettingValue("kb")] public string OfflineKBRelativePath { get => Get<string>(nameof(OfflineKBRelativePath)); set => this[nameof(OfflineKBRelativePath)] = value; }

        // Settings pages: server, proxy, download, unpack, threads
        [UserScopedSetting, DefaultSettingValue("0")] public uint ServerOption { get => Get<uint>(nameof(ServerOption)); set => this[nameof(ServerOption)] = value; }
        /// <summary>
        /// The numeric options are uint, so each default must be the text of a non-negative
        /// integer. Here that is "0" for every numeric setting except MaxDownloadNum.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")] public uint LogonType { get => Get<uint>(nameof(LogonType)); set => this[nameof(LogonType)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string DownloadURL { get => Get<string>(nameof(DownloadURL)); set => this[nameof(DownloadURL)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string DownloadUser { get => Get<string>(nameof(DownloadUser)); set => this[nameof(DownloadUser)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string DownloadPass { get => Get<string>(nameof(DownloadPass)); set => this[nameof(DownloadPass)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ProxyURL { get => Get<string>(nameof(ProxyURL)); set => this[nameof(ProxyURL)] = value; }
        /// <summary>
        /// With a default of 0 and type uint, a negative port can never be stored. A port above
        /// 65535 is not rejected by this class.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")] public uint ProxyPort { get => Get<uint>(nameof(ProxyPort)); set => this[nameof(ProxyPort)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ProxyUser { get => Get<string>(nameof(ProxyUser)); set => this[nameof(ProxyUser)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ProxyPassword { get => Get<string>(nameof(ProxyPassword)); set => this[nameof(ProxyPassword)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ProxyDomain { get => Get<string>(nameof(ProxyDomain)); set => this[nameof(ProxyDomain)] = value; }
        /// <summary>
        /// DownloadFolder starts empty. DownloadFolderAppendProductName is stored beside it as its
        /// own false-by-default flag and does not change this string itself.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string DownloadFolder { get => Get<string>(nameof(DownloadFolder)); set => this[nameof(DownloadFolder)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool DownloadFolderAppendProductName { get => Get<bool>(nameof(DownloadFolderAppendProductName)); set => this[nameof(DownloadFolderAppendProductName)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public uint DownloadOption { get => Get<uint>(nameof(DownloadOption)); set => this[nameof(DownloadOption)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string UnpackFolder { get => Get<string>(nameof(UnpackFolder)); set => this[nameof(UnpackFolder)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public uint UnpackOption { get => Get<uint>(nameof(UnpackOption)); set => this[nameof(UnpackOption)] = value; }
        /// <summary>
        /// MaxDownloadNum defaults to 3. It is the only numeric setting in this class with a
        /// non-zero default, and nothing here enforces a lower or upper bound on it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("3")] public uint MaxDownloadNum { get => Get<uint>(nameof(MaxDownloadNum)); set => this[nameof(MaxDownloadNum)] = value; }

        // Grid columns and My Products, kept as XML
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)] public ManageUpdateSettings ManageUpdate { get => Get<ManageUpdateSettings>(nameof(ManageUpdate)); set => this[nameof(ManageUpdate)] = value; }
        /// <summary>
        /// ManageUpdate and MyProductsList are the only settings without a DefaultSettingValue.
        /// SettingsSerializeAs.Xml has their types written with XML serialization, so the fields
        /// they persist must be ones that serializer can write and read back.
        /// </summary>
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)] public ProductInfoCollection MyProductsList { get => Get<ProductInfoCollection>(nameof(MyProductsList)); set => this[nameof(MyProductsList)] = value; }
    }
}
