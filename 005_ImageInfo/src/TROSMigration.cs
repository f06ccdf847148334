using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ImageInfo
{
    /// <summary>
    /// The choices an OS migration plan is made of: the OS and partition layout to migrate to, the
    /// Windows 10 release, the OS of the WinPE boot images, the TPM version and the deployment tool.
    /// </summary>
    public class TROSMigration
    {
        public enum OSPartition
        {
            Win7_64_GPT,
            Win7_64_MBR,
            Win7_32_MBR,
            Win7_EMBEDDED_64_GPT,
            Win7_EMBEDDED_64_MBR,
            Win7_EMBEDDED_32_MBR,
            Win10_64_MBR,
            Win10_64_GPT,
            Win10_32_MBR,
            Win10_IOT_64_GPT,
            Win10_IOT_64_MBR,
            Win10_IOT_32_MBR,
            // The standard Windows 10 64-bit layouts, named by the firmware's boot mode.
            BIOS = Win10_64_MBR,
            UEFI = Win10_64_GPT
        }

        public enum WinPEOS { Win10, Win7 }

        public enum TPMVersion { TPM_1_2, TPM_2_0 }

        public enum DeploymentTool { Manual }

        /// <summary>
        /// Name of the KB's download path of the WinPE driver packs list.
        /// </summary>
        public const string WINPE_DRIVER_PACKS = "WinPEDriverPacks";

        public class OSPartitionInfo
        {
            public OSPartition Id { get; }
            public bool IsWin10 { get; }
            public bool IsWin7 => !IsWin10;
            public bool Is64bit { get; }
            public bool Is32Bit => !Is64bit;
            public bool IsGPT { get; }
            public bool IsMBR => !IsGPT;
            public bool IsEmbedded { get; }
            private readonly string osName;

            public OSPartitionInfo(OSPartition id, bool isWin10, bool isEmbedded, bool is64bit, bool isGPT)
            {
                Id = id;
                IsWin10 = isWin10;
                IsEmbedded = isEmbedded;
                Is64bit = is64bit;
                IsGPT = isGPT;
                osName = isWin10 ? (isEmbedded ? "Windows 10 IoT" : "Windows 10") : (isEmbedded ? "Windows 7 Embedded" : "Windows 7");
            }

            /// <summary>
            /// For example "Windows 10 64-bit (UEFI, GPT)".
            /// </summary>
            public string Description => Format(osName);

            /// <summary>
            /// A Windows 10 layout with a known release names it: "Windows 10 version 1809 64-bit
            /// (UEFI, GPT)"; otherwise the description.
            /// </summary>
            public string DescriptionWithRelease(OSWin10.ReleaseId releaseId)
            {
                return (IsWin10 && releaseId != OSWin10.ReleaseId.Unknown) ? Format(osName + " version " + (int)releaseId) : Description;
            }

            private string Format(string os)
            {
                return string.Format("{0} {1} ({2})", os, Is64bit ? OSWindows.ARCHITECTURE_64 : OSWindows.ARCHITECTURE_32, IsGPT ? "UEFI, GPT" : "BIOS, MBR");
            }
        }

        public class WinReleaseInfo
        {
            public OSWin10.ReleaseId ReleaseId { get; }

            public WinReleaseInfo(OSWin10.ReleaseId releaseId)
            {
                ReleaseId = releaseId;
            }

            public bool IsMatched(List<OSWin10.ReleaseId> releaseIds)
            {
                return releaseIds.Contains(ReleaseId);
            }
        }

        public class WinPEOSInfo
        {
            public WinPEOS Id { get; }
            public string Description { get; }
            /// <summary>
            /// Name of the WinPE driver pack; in angle brackets until the driver packs list gives it.
            /// </summary>
            public string Name { get; internal set; }
            public string Softpaq { get; internal set; } = string.Empty;
            public string Version { get; internal set; } = string.Empty;
            public string Url { get; internal set; } = string.Empty;

            public WinPEOSInfo(WinPEOS id, string description)
            {
                Id = id;
                Description = description;
                Name = "<" + description + " Driver Pack>";
            }
        }

        public class TPMVersionInfo
        {
            public TPMVersion Id { get; }
            /// <summary>
            /// The specification version, "1.2" or "2.0"; TPM firmware versions start with it.
            /// </summary>
            public string Version { get; }

            public TPMVersionInfo(TPMVersion id, string version)
            {
                Id = id;
                Version = version;
            }
        }

        public class DeploymentToolInfo
        {
            public DeploymentTool Id { get; }
            public string Description { get; }

            public DeploymentToolInfo(DeploymentTool id, string description)
            {
                Id = id;
                Description = description;
            }
        }

        /// <summary>
        /// Gives the WinPE OSes their driver packs from the list at the knowledge base's
        /// "WinPEDriverPacks" download path (an absolute URL):
        /// &lt;WinPEDriverPacks&gt;&lt;WinPEDriverPack OS="Win10" Name="..." Softpaq="..." Version="..."
        /// Url="..."/&gt;...&lt;/WinPEDriverPacks&gt;. An entry lacking one of these is skipped. True when
        /// at least one WinPE OS got its pack.
        /// </summary>
        public static bool GetWinPEVersionsFromWeb()
        {
            string url;
            KnowledgeBase.DownloadPathURLMap.TryGetValue(WINPE_DRIVER_PACKS, out url);
            if (string.IsNullOrEmpty(url) || WebDownloadJob.IsUriRelative(url))
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                using (DownloadJobHttp job = new DownloadJobHttp(url, null, null, null))
                {
                    job.GetResponse();
                    using (Stream stream = job.GetResponseStream())
                    {
                        doc.Load(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }

            bool found = false;
            foreach (XmlElement pack in doc.SelectNodes("/WinPEDriverPacks/WinPEDriverPack"))
            {
                WinPEOS os;
                WinPEOSInfo info = Enum.TryParse(pack.GetAttribute("OS"), true, out os) ? WinPEOSSelections.Find(pe => pe.Id == os) : null;
                string[] values = new[] { "Name", "Softpaq", "Version", "Url" }.Select(pack.GetAttribute).ToArray();
                if (info != null && values.All(v => v.Length > 0))
                {
                    info.Name = values[0];
                    info.Softpaq = values[1];
                    info.Version = values[2];
                    info.Url = values[3];
                    found = true;
                }
            }
            return found;
        }

        public static List<OSPartitionInfo> OSPartitionSelections { get; } = new List<OSPartitionInfo>
        {
            new OSPartitionInfo(OSPartition.Win7_64_MBR, false, false, true, false),
            new OSPartitionInfo(OSPartition.Win7_64_GPT, false, false, true, true),
            new OSPartitionInfo(OSPartition.Win7_32_MBR, false, false, false, false),
            new OSPartitionInfo(OSPartition.Win7_EMBEDDED_64_MBR, false, true, true, false),
            new OSPartitionInfo(OSPartition.Win7_EMBEDDED_64_GPT, false, true, true, true),
            new OSPartitionInfo(OSPartition.Win7_EMBEDDED_32_MBR, false, true, false, false),
            new OSPartitionInfo(OSPartition.Win10_64_GPT, true, false, true, true),
            new OSPartitionInfo(OSPartition.Win10_64_MBR, true, false, true, false),
            new OSPartitionInfo(OSPartition.Win10_32_MBR, true, false, false, false),
            new OSPartitionInfo(OSPartition.Win10_IOT_64_GPT, true, true, true, true),
            new OSPartitionInfo(OSPartition.Win10_IOT_64_MBR, true, true, true, false),
            new OSPartitionInfo(OSPartition.Win10_IOT_32_MBR, true, true, false, false)
        };

        /// <summary>
        /// Every known Windows 10 release, oldest first.
        /// </summary>
        public static List<WinReleaseInfo> WindowsReleases { get; } =
            Enum.GetValues(typeof(OSWin10.ReleaseId)).Cast<OSWin10.ReleaseId>()
                .Where(id => id != OSWin10.ReleaseId.Unknown).Distinct()
                .Select(id => new WinReleaseInfo(id)).ToList();

        public static List<WinPEOSInfo> WinPEOSSelections { get; } = new List<WinPEOSInfo>
        {
            new WinPEOSInfo(WinPEOS.Win10, "WinPE 10"),
            new WinPEOSInfo(WinPEOS.Win7, "WinPE 3.1")
        };

        public static List<TPMVersionInfo> TPMVersionSelections { get; } = new List<TPMVersionInfo>
        {
            new TPMVersionInfo(TPMVersion.TPM_1_2, "1.2"),
            new TPMVersionInfo(TPMVersion.TPM_2_0, "2.0")
        };

        public static List<DeploymentToolInfo> DeploymentToolSelections { get; } = new List<DeploymentToolInfo>
        {
            new DeploymentToolInfo(DeploymentTool.Manual, "WinPE media and the plan's scripts")
        };
    }
}
