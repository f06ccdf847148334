using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// A solution that is a softpaq (or a custom or Microsoft package treated as one): what the
    /// reference or the knowledge base says of it, and what its download, extraction and CVA
    /// (the softpaq's install description) gave.
    /// </summary>
    public partial class SolutionSoftpaq : Solution
    {
        public SolutionSoftpaq(SolutionType solutionType, Recommendation recommendation = null, DownloadDelegate downloader = null, CreateReportDelegate report = null)
            : base(solutionType, recommendation, downloader, report)
        {
            CreateInstallScript = true;
        }

        public SolutionSoftpaq(string solId, string name, string referenceVersion, DownloadDelegate downloader, CreateReportDelegate report, SolutionType solutionType)
            : this(solutionType, null, downloader, report)
        {
            Info.Id = solId;
            Info.Name = name;
            Info.Version = referenceVersion;
        }

        public SolutionSoftpaq(UpdateInfo info) : this(SolutionType.Softpaq)
        {
            Info = info;
        }

        /// <summary>A folder of the download folder the softpaq goes to; null for none.</summary>
        public string DownloadSubFolder { get; set; }
        /// <summary>False for packages that are only downloaded and unpacked, never installed.</summary>
        public bool CreateInstallScript { get; set; }
        public bool SoftpaqExtracted { get; set; }
        public bool CVADownloaded { get; set; }
        public bool HTMLDownloaded { get; set; }
        public bool InfInstallRequired { get; set; }
        /// <summary>The MD5 of the install script written for the softpaq; empty when none was.</summary>
        public string InstallCmdMD5 { get; set; }

        public string CVASilentInstall { get; set; }
        /// <summary>A silent-install command that replaces the CVA's; null for none.</summary>
        public string CVASilentInstallOverride { get; set; }
        public string CVASoftwareDependencies { get; set; }
        /// <summary>The installer's exit codes the CVA lists ("code:SUCCESS|FAILURE[:REBOOT]").</summary>
        public string[] CVAReturnCodes { get; set; }

        /// <summary>The name of the folder the softpaq was unpacked to.</summary>
        public string ExtractedSoftpaqFolderName =>
            string.IsNullOrEmpty(UnpackFolderPath) ? null : new DirectoryInfo(UnpackFolderPath).Name;

        public bool IsReleaseTypeCritical => string.Equals((Info.ReleaseType ?? string.Empty).Trim(), "Critical", StringComparison.OrdinalIgnoreCase);
        public bool IsSSMCompliant => IsTrue(Info.SSMCompliant);
        public bool IsDPBCompliant => IsTrue(Info.DPBCompliant);
        public bool IsDriver => CategoryIs(RecommendationCategory.Drivers);
        public bool IsDriverPack => CategoryIs(RecommendationCategory.DriverPack);
        public bool IsFirmware => CategoryIs(RecommendationCategory.Firmware);
        public bool IsAccessories => CategoryIs(RecommendationCategory.Accessories);

        private static bool IsTrue(string flag)
        {
            flag = (flag ?? string.Empty).Trim();
            return string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(flag, "yes", StringComparison.OrdinalIgnoreCase) || flag == "1";
        }

        private bool CategoryIs(RecommendationCategory category)
        {
            return !string.IsNullOrEmpty(Info.Category) && Info.Category.CvaCategoryToRecommendationCategory() == category;
        }

        /// <summary>
        /// The solution of a row of the reference's UpdateInfo table; null when it has no Id.
        /// </summary>
        public static SolutionSoftpaq GetInfo(DataRow row)
        {
            Func<string, string> col = name => row.Table.Columns.Contains(name) && !(row[name] is DBNull) ? row[name].ToString() : string.Empty;
            if (string.IsNullOrEmpty(col(COL_ID))) return null;

            var info = new UpdateInfo
            {
                Id = col(COL_ID), Name = col(COL_NAME), Category = col(COL_CATEGORY), Version = col(COL_VERSION), Vendor = col(COL_VENDOR),
                ReleaseType = col(COL_RELEASETYPE), SSMCompliant = col(COL_SSMCOMPLIANT), DPBCompliant = col(COL_DPBCOMPLIANT),
                SilentInstall = col(COL_SILENTINSTALL), Url = col(COL_URL), ReleaseNotesUrl = col(COL_RELEASENOTESURL), CvaUrl = col(COL_CVAURL),
                MD5 = col(COL_MD5), Sha256 = col(COL_SHA256), Size = col(COL_SIZE), DateReleased = col(COL_DATERELEASED),
                SupportedLanguages = col(COL_SUPPORTEDLANGS), SupportedOS = col(COL_SUPPORTEDOS)
            };
            ContentType types;
            if (Enum.TryParse(col(COL_CONTENTTYPES), true, out types)) info.ContentTypes = types;
            string supersedes = col(COL_SUPERSEDES);
            if (!string.IsNullOrEmpty(supersedes))
            {
                info.Supersedes = supersedes.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new SolutionSoftpaq(info) { CVASilentInstall = info.SilentInstall };
        }

        /// <summary>
        /// Takes the advisories about this softpaq from those read from the reference's CDS file
        /// (Solutions.Advisories).
        /// </summary>
        public void SetAdvisories()
        {
            CDSPlusDoc[] advisories = Array.FindAll(Solutions.Advisories, doc => doc.Softpaqs.Names != null
                && doc.Softpaqs.Names.Any(sp => string.Equals(sp, Info.Id, StringComparison.OrdinalIgnoreCase)));
            if (advisories.Length > 0) Info.Advisories = advisories;
        }

        /// <summary>
        /// The prerequisites the reference gives for this solution (its UpdateInfo's Dependencies),
        /// as a knowledge-base rule for it; null when it gives none.
        /// </summary>
        public KnowledgeBase.KBSoftpaq GetDependencies(DataRow solutionRow, StreamReader xml)
        {
            XmlNode node = UpdateInfoNode(xml)?.SelectSingleNode(COL_DEPENDENCIES);
            if (node == null) return null;
            using (var reader = new XmlNodeReader(node))
            {
                var deps = (KnowledgeBase.KBDependencies)new XmlSerializer(typeof(KnowledgeBase.KBDependencies), new XmlRootAttribute(COL_DEPENDENCIES)).Deserialize(reader);
                return new KnowledgeBase.KBSoftpaq { Id = Info.Id, Dependencies = deps };
            }
        }

        /// <summary>
        /// Reads what the solution holds (its UpdateInfo's Content: the drivers of a driver pack,
        /// the firmware) into Info.Contents.
        /// </summary>
        public void SetContents(DataRow solutionRow, StreamReader xml)
        {
            XmlNode node = UpdateInfoNode(xml)?.SelectSingleNode(COL_CONTENT);
            if (node == null) return;
            using (var reader = new XmlNodeReader(node))
            {
                Info.Contents = (UpdateInfoContent)new XmlSerializer(typeof(UpdateInfoContent), new XmlRootAttribute(COL_CONTENT)).Deserialize(reader);
            }
        }

        private XmlNode UpdateInfoNode(StreamReader xml)
        {
            XmlNode root = XmlHelper.SelectNode(xml, "/ImagePal");
            if (root == null) return null;
            foreach (XmlNode node in root.SelectNodes("Solutions/UpdateInfo | Solutions-Superseded/UpdateInfo"))
            {
                if (string.Equals(node.SelectSingleNode(COL_ID)?.InnerText, Info.Id, StringComparison.OrdinalIgnoreCase)) return node;
            }
            return null;
        }

        /// <summary>
        /// Takes over what another download of the same softpaq gave.
        /// </summary>
        public void CopyDownloaded(SolutionSoftpaq other)
        {
            DownloadedPath = other.DownloadedPath;
            UnpackFolderPath = other.UnpackFolderPath;
            HPSign = other.HPSign;
            SoftpaqExtracted = other.SoftpaqExtracted;
            CVADownloaded = other.CVADownloaded;
            HTMLDownloaded = other.HTMLDownloaded;
            InstallCmdMD5 = other.InstallCmdMD5;
            CVASilentInstall = other.CVASilentInstall;
            CVASoftwareDependencies = other.CVASoftwareDependencies;
            CVAReturnCodes = other.CVAReturnCodes;
        }

        /// <summary>
        /// Picks up an earlier download: the softpaq's file (Id.exe or Id.iso) in downloadFolder
        /// becomes DownloadedPath, and unpackFolder, when it holds anything, the unpack folder;
        /// what isn't there is cleared.
        /// </summary>
        public void UpdateDownloadedState(string downloadFolder, string unpackFolder)
        {
            DownloadedPath = string.IsNullOrEmpty(Info?.Id) ? null :
                new[] { ".exe", ".iso" }.Select(ext => Path.Combine(downloadFolder, Info.Id + ext)).FirstOrDefault(File.Exists);
            SoftpaqExtracted = Directory.Exists(unpackFolder) && Directory.EnumerateFileSystemEntries(unpackFolder).Any();
            UnpackFolderPath = SoftpaqExtracted ? unpackFolder : null;
        }
    }
}
