using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// The knowledge base: the maker's rules that turn differences into recommendations.
    /// </summary>
    public partial class KnowledgeBase
    {
        /// <summary>
        /// How a rule compares a value of the configuration with its own.
        /// </summary>
        public enum ComparisonOp
        {
            Undefined,
            EqualTo,
            NotEqualTo,
            GreaterThan,
            GreaterThanOrEqualTo,
            LessThan,
            LessThanOrEqualTo,
            Exist,
            NotExist
        }

        public enum Action
        {
            Undefined,
            Add,
            AddIfInReference,
            Remove,
            Update,
            Install,
            HotFix
        }

        public enum KnowledgeType
        {
            Undefined,
            Regular,
            Recommended,
            Critical
        }

        public enum KBDriverModes
        {
            Normal,
            Ignore,
            IgnoreExcept,
            InfRequired
        }

        /// <summary>
        /// The knowledge base of this analysis; set by Init. Before Init it holds no rules, so
        /// every list in Items is empty.
        /// </summary>
        public static KnowledgeBase Instance { get; private set; } = new KnowledgeBase(null, new List<KBRoot>());

        /// <summary>
        /// Named download locations the rules give (for example "TPMConfig", "WinPEDriverPacks").
        /// </summary>
        public static Dictionary<string, string> DownloadPathURLMap { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// The loaded knowledge bases, the platform-specific one first.
        /// </summary>
        public List<KBRoot> AllKBs { get; }

        /// <summary>
        /// The configuration the rules' conditions are evaluated on.
        /// </summary>
        public TargetInformation TargetInfo { get; }

        private KnowledgeBase(TargetInformation targetInfo, List<KBRoot> kbs)
        {
            TargetInfo = targetInfo;
            AllKBs = kbs;
        }

        /// <summary>
        /// Loads the knowledge base for the analysis of targetInfo: with useLocalKB every .zip and
        /// .xml file of the kb folder beside the app; otherwise the downloaded platform-specific
        /// (kbDataSpecific) and common (kbData) archives. Each archive is a zip of KB XML files, or
        /// one KB XML itself. refKey names the platform the downloads were made for.
        /// </summary>
        public static void Init(bool useLocalKB, TRKey refKey, MemoryStream kbData, MemoryStream kbDataSpecific, TargetInformation targetInfo)
        {
            var kbs = new List<KBRoot>();
            if (useLocalKB)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kb");
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder).OrderBy(f => f))
                    {
                        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            Load(File.ReadAllBytes(file), file, kbs);
                        }
                    }
                }
            }
            else
            {
                if (kbDataSpecific != null) Load(kbDataSpecific.ToArray(), refKey?.ToString() ?? "platform", kbs);
                if (kbData != null) Load(kbData.ToArray(), "common", kbs);
            }

            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kb in kbs)
            {
                foreach (var p in kb.KB.DownloadPaths ?? new KBNamedValue[0])
                {
                    if (!string.IsNullOrEmpty(p.Name) && !paths.ContainsKey(p.Name)) paths[p.Name] = p.Value;
                }
            }
            DownloadPathURLMap = paths;
            Instance = new KnowledgeBase(targetInfo, kbs);
            Logger.Default.WriteLine("Knowledge base loaded: {0} file(s)", kbs.Count);
        }

        private static void Load(byte[] data, string source, List<KBRoot> kbs)
        {
            // A zip starts with "PK"; anything else is taken as one KB XML.
            if (data.Length > 1 && data[0] == 'P' && data[1] == 'K')
            {
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName))
                    {
                        using (var s = entry.Open())
                        {
                            kbs.Add(KBRoot.Read(s, source + "/" + entry.FullName));
                        }
                    }
                }
            }
            else
            {
                kbs.Add(KBRoot.Read(new MemoryStream(data), source));
            }
        }

        /// <summary>
        /// True when the node's conditions hold on the target; a node without conditions always
        /// applies.
        /// </summary>
        public bool IsApplicable(KBNode node)
        {
            return node == null || node.IsApplicable == null || node.IsApplicable.IsTrue(TargetInfo);
        }

        /// <summary>
        /// The first of infos that applies to the target and, unless action is Undefined, is for
        /// that action; null when none does.
        /// </summary>
        public KBInfo ProcessKBInfos(KBInfo[] infos, Action action)
        {
            if (infos == null) return null;
            return infos.FirstOrDefault(i => i != null && (action == Action.Undefined || i.Action == action) && IsApplicable(i));
        }

        private static T[] Collect<T>(Func<KBData, T[]> list)
        {
            return Instance.AllKBs.Where(kb => kb.KB != null && list(kb.KB) != null).SelectMany(kb => list(kb.KB)).ToArray();
        }

        /// <summary>
        /// The rules of all loaded knowledge bases, per kind; never null.
        /// </summary>
        public static class Items
        {
            public static KBBIOS[] BIOS => Collect(kb => kb.BIOS);
            public static KBDriver[] Drivers => Collect(kb => kb.Drivers);
            public static KBSoftware[] Software => Collect(kb => kb.Software);
            public static KBSoftpaq[] Softpaqs => Collect(kb => kb.Softpaqs);
            public static KBInstalledFile[] InstalledFiles => Collect(kb => kb.InstalledFiles);
            public static KBInstallSequence[] InstallSequences => Collect(kb => kb.InstallSequences);
            public static KBOSMigration[] OSMigrations => Collect(kb => kb.OSMigrations);
            public static KBTPMFirmwareRelease[] TPMFirmwareReleases => Collect(kb => kb.TPMFirmwareReleases);
            public static KBBIOSSetting[] TPMPreparation => Collect(kb => kb.TPMPreparation);
        }

        /// <summary>
        /// Links the rules name; Get gives the first knowledge base's link, or defaultUrl.
        /// </summary>
        public static class Urls
        {
            public const string UwpInstallNote = "UwpInstallNote";
            /// <summary>No built-in link: without one in the knowledge base the note has none.</summary>
            public const string UwpInstallNoteDefault = "";

            public static string Get(string name, string defaultUrl)
            {
                var url = Collect(kb => kb.Urls).FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
                return string.IsNullOrEmpty(url?.Value) ? defaultUrl : url.Value;
            }
        }

        /// <summary>
        /// The prerequisites the knowledge base and the reference's solutions (Solutions.Dependencies)
        /// give for softpaqs.
        /// </summary>
        public static class KBDependencyItems
        {
            /// <summary>
            /// Attaches to each recommendation of the view the prerequisites of the rules that match
            /// its softpaq.
            /// </summary>
            public static void Set(System.ComponentModel.ICollectionView view)
            {
                var rules = Items.Softpaqs.Concat(Solutions.Dependencies ?? new List<KBSoftpaq>()).Where(r => r.Dependencies != null).ToArray();
                foreach (Recommendation r in view)
                {
                    var sol = Solutions.GetSolution(r);
                    if (sol == null) continue;
                    foreach (var rule in rules.Where(rule => rule.IsMatched(sol)))
                    {
                        foreach (var dep in rule.Dependencies.All)
                        {
                            r.SetupDependencies(new KBItem { Recommendation = r }, dep);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a recommendation with the knowledge it gets.
        /// </summary>
        public class KBItem
        {
            public Recommendation Recommendation { get; set; }
        }

        #region The knowledge base's XML

        /// <summary>
        /// One knowledge base file: &lt;KBRoot&gt;&lt;KB&gt;...rules...&lt;/KB&gt;&lt;/KBRoot&gt;.
        /// </summary>
        public class KBRoot
        {
            private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(KBRoot));

            public KBData KB { get; set; }

            /// <summary>The file it was read from.</summary>
            [XmlIgnore]
            public string Source { get; set; }

            public static KBRoot Read(Stream xml, string source)
            {
                var root = (KBRoot)Serializer.Deserialize(xml);
                root.KB = root.KB ?? new KBData();
                root.Source = source;
                return root;
            }
        }

        public class KBData
        {
            [XmlElement("BIOS")] public KBBIOS[] BIOS { get; set; }
            [XmlElement("Driver")] public KBDriver[] Drivers { get; set; }
            [XmlElement("Software")] public KBSoftware[] Software { get; set; }
            [XmlElement("Softpaq")] public KBSoftpaq[] Softpaqs { get; set; }
            [XmlElement("InstalledFile")] public KBInstalledFile[] InstalledFiles { get; set; }
            [XmlElement("InstallSequence")] public KBInstallSequence[] InstallSequences { get; set; }
            [XmlElement("OSMigration")] public KBOSMigration[] OSMigrations { get; set; }
            [XmlElement("TPMFirmwareRelease")] public KBTPMFirmwareRelease[] TPMFirmwareReleases { get; set; }
            [XmlElement("TPMPreparation")] public KBBIOSSetting[] TPMPreparation { get; set; }
            [XmlElement("FindReplace")] public KBFindReplaceItems FindReplaceItems { get; set; } = new KBFindReplaceItems();
            [XmlElement("Url")] public KBNamedValue[] Urls { get; set; }
            [XmlElement("DownloadPath")] public KBNamedValue[] DownloadPaths { get; set; }
        }

        public class KBNamedValue
        {
            [XmlAttribute] public string Name { get; set; }
            [XmlText] public string Value { get; set; }
        }

        /// <summary>
        /// A rule or part of one that applies only where its conditions (IsApplicable) hold.
        /// </summary>
        public class KBNode
        {
            public ConditionItems IsApplicable { get; set; }
        }

        /// <summary>
        /// What a rule does where it applies: the action, how strongly it is recommended and the
        /// comment shown.
        /// </summary>
        public class KBInfo : KBNode
        {
            public Action Action { get; set; }
            public KnowledgeType Type { get; set; }
            public string Comments { get; set; }
        }

        public class KBBIOS
        {
            public string Version { get; set; }
            [XmlElement("Info")] public KBInfo[] Info { get; set; }
        }

        public class KBDriver
        {
            public string DeviceId { get; set; }
            public string ClassGuid { get; set; }
            public string ClassName { get; set; }
            public string ClassDesc { get; set; }
            public string FriendlyName { get; set; }
            public string Manufacturer { get; set; }
            public string DriverProvider { get; set; }
            public string DriverDate { get; set; }
            public string DriverVersion { get; set; }
            public KBDriverModes Mode { get; set; }
            public bool Offline { get; set; }
            public SoftpaqInfo Softpaq { get; set; }
            public KBSolutions Solutions { get; set; }
            [XmlElement("Info")] public KBInfo[] Info { get; set; }
        }

        public class KBSolutions
        {
            [XmlElement("UpdateInfo")] public Solution.UpdateInfo[] UpdatesInfo { get; set; }
        }

        public class KBSoftware
        {
            public string Name { get; set; }
            public string UpgradeCode { get; set; }
            public string Version { get; set; }
            public string Vendor { get; set; }
            [XmlElement("Info")] public KBInfo[] Info { get; set; }
        }

        /// <summary>
        /// Names a softpaq: each field given must match (Category as a prefix, spaces ignored);
        /// no field given matches none.
        /// </summary>
        public class SoftpaqInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string Vendor { get; set; }
            public string Version { get; set; }

            public bool IsMatched(Solution sol)
            {
                if (sol?.Info == null || new[] { Id, Name, Category, Vendor, Version }.All(string.IsNullOrEmpty)) return false;
                return Same(Id, sol.Info.Id) && Same(Name, sol.Info.Name) && Same(Vendor, sol.Info.Vendor) && Same(Version, sol.Info.Version)
                    && (string.IsNullOrEmpty(Category) || (sol.Info.Category ?? string.Empty).Replace(" ", string.Empty)
                        .StartsWith(Category.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
            }

            private static bool Same(string kb, string value)
            {
                return string.IsNullOrEmpty(kb) || string.Equals(kb, value, StringComparison.OrdinalIgnoreCase);
            }
        }

        public class KBSoftpaq : SoftpaqInfo
        {
            [XmlElement("Info")] public KBInfo[] Info { get; set; }
            public string ReleaseTypeOverride { get; set; }
            [XmlElement("IgnoreRecommendation")] public KBIgnoreRecommendation[] IgnoreRecommendations { get; set; }
            public KBDependencies Dependencies { get; set; }
        }

        /// <summary>
        /// Hides the softpaq's recommendation in a category and workflow; None and Unknown match any.
        /// </summary>
        public class KBIgnoreRecommendation
        {
            public RecommendationCategory Category { get; set; }
            public WorkFlow Workflow { get; set; }
        }

        public class KBDependencies
        {
            [XmlElement("DotNetFramework")] public ComponentDependency.DotNetFramework[] DotNetFrameworks { get; set; }

            [XmlIgnore]
            public IEnumerable<IComponentDependency> All => DotNetFrameworks ?? new ComponentDependency.DotNetFramework[0];
        }

        public class KBInstalledFile
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string SubPath { get; set; }
            public SoftpaqInfo Softpaq { get; set; }
            [XmlElement("Info")] public KBInfo[] Info { get; set; }
        }

        public class KBInstallSequence
        {
            public SoftpaqInfo Softpaq { get; set; }
            public int Sequence { get; set; }
        }

        public class KBFirmware
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }

        #endregion

        #region OS migration rules

        /// <summary>
        /// The kinds of OS migration the knowledge base's rules are for; it names none yet.
        /// </summary>
        public enum KBOSMigrationTypes
        {
            Undefined
        }

        public class KBOSMigration
        {
            [XmlElement("Item")] public KBOSMigrationItem[] Items { get; set; }
        }

        /// <summary>
        /// The BIOS settings that prepare the TPM (KnowledgeBase.Items.TPMPreparation).
        /// </summary>
        public class KBBIOSSetting
        {
            [XmlElement("Item")] public KBOSMigrationItem[] Items { get; set; }
        }

        public class KBOSMigrationItem : KBNode
        {
            public KBMessage Comments { get; set; } = new KBMessage();
            [XmlElement("BIOSSetting")] public KBOSMigrationBIOSSetting[] BIOSSettings { get; set; }
        }

        public class KBOSMigrationBIOSSetting : KBNode
        {
            public KBBIOSSettingValue Info { get; set; }
            public string BCUScript { get; set; }
        }

        public class KBBIOSSettingValue
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// A message in several languages; Localize picks the one of the UI language for
        /// DisplayMsg, else the first.
        /// </summary>
        public class KBMessage
        {
            [XmlElement("Text")] public KBText[] Texts { get; set; }
            [XmlIgnore] public string DisplayMsg { get; private set; } = string.Empty;

            public void Localize()
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                var text = Texts?.FirstOrDefault(t => string.Equals(t.Lang, culture.Name, StringComparison.OrdinalIgnoreCase))
                        ?? Texts?.FirstOrDefault(t => string.Equals(t.Lang, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                        ?? Texts?.FirstOrDefault();
                DisplayMsg = text?.Value ?? string.Empty;
            }
        }

        public class KBText
        {
            [XmlAttribute] public string Lang { get; set; }
            [XmlText] public string Value { get; set; }
        }

        public class KBTPMFirmwareRelease
        {
            public string URL { get; set; }
            [XmlElement("TPMFirmware")] public KBTPMFirmware[] TPMFirmwares { get; set; }
        }

        public class KBTPMFirmware : KBNode
        {
            public string ToVersion { get; set; }
            [XmlElement("BinFile")] public string[] BinFiles { get; set; }
        }

        #endregion
    }
}

namespace KnowledgeBase
{
    /// <summary>
    /// How a find/replace rule of the knowledge base matches the text.
    /// </summary>
    public enum FindReplaceType
    {
        FullMatch,
        FullMatchIgnoreCase,
        PartialMatch,
        PartialMatchIgnoreCase,
        RegexMatch
    }

    /// <summary>
    /// One find/replace rule of the knowledge base (see ImageInfo.KBFindReplaceItems).
    /// </summary>
    public class KBFindReplace
    {
        public string Find { get; set; }
        public string Replace { get; set; }
        public FindReplaceType FindReplaceType { get; set; }
    }
}
