using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ImageInfo
{
    /// <summary>
    /// The list of supported platforms (platformList.xml): per platform its system id, family,
    /// product names and supported OSes.
    /// <code>
    /// &lt;PlatformList&gt;&lt;Platform&gt;&lt;SystemID&gt;8470&lt;/SystemID&gt;&lt;SystemFamily&gt;Notebook&lt;/SystemFamily&gt;&lt;Family&gt;2&lt;/Family&gt;
    ///   &lt;ProductName ID="123" DPBCompliant="true"&gt;Notebook 840&lt;/ProductName&gt;
    ///   &lt;OS&gt;&lt;ID&gt;4175&lt;/ID&gt;&lt;OSVersion&gt;10.0&lt;/OSVersion&gt;&lt;OSArchitecture&gt;64-bit&lt;/OSArchitecture&gt;
    ///     &lt;OSDescription&gt;Microsoft Windows 10&lt;/OSDescription&gt;&lt;OSReleaseId&gt;22H2&lt;/OSReleaseId&gt;&lt;/OS&gt;
    /// &lt;/Platform&gt;&lt;/PlatformList&gt;
    /// </code>
    /// </summary>
    [XmlRoot("PlatformList")]
    public class SupportedPlatforms
    {
        public const string ColFamily = "Family", ColProductName = "ProductName", ColOs = "OS", ColSystemId = "SystemID", ColProductId = "ProductID";

        /// <summary>The list the app downloaded last; null until then.</summary>
        public static Platform[] Items { get; set; }

        [XmlElement("Platform")]
        public Platform[] Platforms { get; set; } = new Platform[0];

        public SupportedPlatforms()
        {
        }

        public SupportedPlatforms(StringBuilder xml)
        {
            using (var reader = new StringReader(XmlHelper.RemoveInvalidChars(xml.ToString())))
            {
                Platforms = ((SupportedPlatforms)new XmlSerializer(typeof(SupportedPlatforms)).Deserialize(reader)).Platforms ?? new Platform[0];
            }
        }

        public class Platform
        {
            public string SystemID { get; set; } = string.Empty;
            public string SystemFamily { get; set; } = string.Empty;
            /// <summary>The product category the list shows as an icon (1 retail, 2 business notebooks, 3 business PCs, 4 workstations, 5 VR).</summary>
            public int Family { get; set; }
            [XmlElement("ProductName")]
            public ProductName[] ProductNames { get; set; } = new ProductName[0];
            [XmlElement("OS")]
            public OS[] OSes { get; set; } = new OS[0];

            /// <summary>
            /// Whether one of its OSes has the OS version (major.minor) and, where given, the
            /// architecture, release (any release with ignoreReleaseId) and branch.
            /// </summary>
            public bool IsSupported(string osVersion, string osArchitecture, string releaseId, string osBranch, WorkFlow workFlow, bool ignoreReleaseId = false)
            {
                return OSes.Any(os => MajorMinor(os.OSVersion) == MajorMinor(osVersion)
                    && (string.IsNullOrEmpty(osArchitecture) || string.Equals(os.OSArchitecture, osArchitecture, StringComparison.OrdinalIgnoreCase))
                    && (ignoreReleaseId || string.IsNullOrEmpty(releaseId) || string.Equals(os.OSReleaseId, releaseId, StringComparison.OrdinalIgnoreCase))
                    && (osBranch ?? string.Empty) == OSWindows.BranchFromDescription(os.OSDescription));
            }
        }

        public class ProductName
        {
            [XmlAttribute] public string ID { get; set; } = string.Empty;
            [XmlAttribute] public string DPBCompliant { get; set; } = string.Empty;
            [XmlText] public string Name { get; set; } = string.Empty;
        }

        public class OS
        {
            public string ID { get; set; } = string.Empty;
            public string OSVersion { get; set; } = string.Empty;
            public string OSArchitecture { get; set; } = string.Empty;
            public string OSDescription { get; set; } = string.Empty;
            public string OSReleaseId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Whether the list has the key's platform with its OS (ignoreReleaseId: any release of
        /// it). True when no list has been downloaded, as nothing tells otherwise.
        /// </summary>
        public static bool IsSupported(TRKey key, WorkFlow workFlow, bool ignoreReleaseId)
        {
            if (Items == null) return true;
            Platform platform = Items.FirstOrDefault(p => string.Equals(p.SystemID, key.SystemID, StringComparison.OrdinalIgnoreCase));
            return platform != null && platform.IsSupported(key.OSVersion, key.OSArchitecture, ignoreReleaseId ? null : key.ReleaseId, key.OSBranch, workFlow);
        }

        /// <summary>The platforms of the product id (byProductId) or else of the system id.</summary>
        public static Platform[] PlatformInfoFromId(Platform[] platforms, string id, bool byProductId)
        {
            return (platforms ?? new Platform[0]).Where(p => byProductId
                ? p.ProductNames.Any(n => string.Equals(n.ID, id, StringComparison.OrdinalIgnoreCase))
                : string.Equals(p.SystemID, id, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>One row per product and OS of the platforms (null: of Items).</summary>
        public static DataTable CreateTable(Platform[] platforms)
        {
            var dt = new DataTable("SupportedPlatforms");
            dt.Columns.Add(ColFamily, typeof(int));
            dt.Columns.Add(ColProductName);
            dt.Columns.Add(ColProductId);
            dt.Columns.Add(ColSystemId);
            dt.Columns.Add(ColOs);
            foreach (Platform platform in platforms ?? Items ?? new Platform[0])
            {
                foreach (ProductName product in platform.ProductNames)
                {
                    foreach (OS os in platform.OSes)
                    {
                        dt.Rows.Add(platform.Family, product.Name, product.ID, platform.SystemID,
                                    string.Join(" ", new[] { os.OSDescription, os.OSReleaseId, os.OSArchitecture }.Where(s => !string.IsNullOrEmpty(s))));
                    }
                }
            }
            return dt;
        }

        private static string MajorMinor(string version)
        {
            return string.Join(".", (version ?? string.Empty).Split('.').Take(2));
        }
    }
}
