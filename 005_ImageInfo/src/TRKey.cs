using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace ImageInfo
{
    /// <summary>
    /// What identifies a configuration: the platform and the OS it was taken from, as its System
    /// section (/ImagePal/SystemInfo/System) gives them.
    /// </summary>
    public class TRKey
    {
        public const string XPATH = "/ImagePal/SystemInfo/System";

        public string SystemID { get; private set; }
        public string SystemFamily { get; private set; }
        public string OSVersion { get; private set; }
        public string OSArchitecture { get; private set; }
        public string OSDescription { get; private set; }
        public string ServicePack { get; private set; }
        public string ReleaseId { get; set; }
        public string OSBranch { get; private set; }

        /// <summary>
        /// How the OS-migration screen shows the key: its OS, architecture, the partition scheme
        /// its boot mode gives and its TPM's spec version; empty when unknown.
        /// </summary>
        public string OSDescriptionDisplay => OSDescription;
        public string OSArchitectureDisplay => OSArchitecture;
        public string PartitionDisplay { get; private set; } = string.Empty;
        public string TPMVersionDisplay { get; private set; } = string.Empty;

        /// <summary>
        /// The TPM maker's id and firmware version; 0 and empty when unknown.
        /// </summary>
        public uint TPMManufacturerId { get; private set; }
        public string TPMManufacturerVersion { get; private set; } = string.Empty;

        /// <summary>
        /// The key of this computer, read from the system.
        /// </summary>
        public static TRKey ThisComputer => new TRKey(true);

        /// <summary>
        /// The key read last by Get.
        /// </summary>
        public static TRKey Current { get; private set; }

        public bool IsValid => !string.IsNullOrEmpty(SystemID) && !string.IsNullOrEmpty(OSVersion);

        public TRKey(string systemId, string systemFamily, string osVersion, string osArchitecture, string osDescription,
                     string servicePack, string releaseId, string osBranch)
        {
            SystemID = systemId ?? string.Empty;
            SystemFamily = systemFamily ?? string.Empty;
            OSVersion = osVersion ?? string.Empty;
            OSArchitecture = osArchitecture ?? string.Empty;
            OSDescription = osDescription ?? string.Empty;
            ServicePack = servicePack ?? string.Empty;
            ReleaseId = releaseId ?? string.Empty;
            OSBranch = osBranch ?? string.Empty;
        }

        /// <summary>
        /// Reads the key of a configuration; with no configuration (null) the key is this
        /// computer's. A Windows 10 configuration without a release id gets the one its build
        /// stands for. False, with a null key, when the configuration cannot be read or has no
        /// System section; false too when the key lacks the system id or OS version. The key is
        /// the same whatever job (workFlow) reads it.
        /// </summary>
        public static bool Get(StreamReader xml, out TRKey key, WorkFlow workFlow)
        {
            if (xml == null)
            {
                key = Current = ThisComputer;
                return key.IsValid;
            }
            key = null;
            DataSet ds;
            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH);
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return false;
            }

            DataRow row = ds.Tables[0].Rows[0];
            Func<string, string> col = name => row.Table.Columns.Contains(name) ? row[name].ToString().Trim() : string.Empty;
            string releaseId = col("ReleaseId");
            if (string.IsNullOrEmpty(releaseId))
            {
                releaseId = OSWin10.ToVersionRelease(col("OSVersion"));
            }

            key = new TRKey(col("SystemID"), col("SystemFamily"), col("OSVersion"), col("OSArchitecture"), col("OSDescription"),
                            col("ServicePack"), releaseId, OSWindows.BranchFromDescription(col("OSDescription")));
            key.PartitionDisplay = PartitionScheme(col("UEFI"));
            InfoTPM tpm = InfoTPM.Serialize(xml);
            if (tpm != null)
            {
                key.TPMVersionDisplay = tpm.Version ?? string.Empty;
                key.TPMManufacturerId = tpm.ManufacturerId;
                key.TPMManufacturerVersion = tpm.ManufacturerVersion ?? string.Empty;
            }
            Current = key;
            return key.IsValid;
        }

        /// <summary>
        /// The key of this computer, read from the system (WMI and the registry); empty values
        /// where the system does not tell.
        /// </summary>
        public TRKey(bool thisComputer) : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
        {
            if (!thisComputer) return;
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope("root\\wmi"), new SelectQuery("MS_SystemInformation")))
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        SystemID = mo.GetPropertyValue("BaseBoardProduct")?.ToString().ToUpper() ?? string.Empty;
                        SystemFamily = mo.GetPropertyValue("SystemFamily")?.ToString() ?? string.Empty;
                        break;
                    }
                using (var searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), new SelectQuery("CIM_OperatingSystem")))
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        OSDescription = mo.GetPropertyValue("Caption")?.ToString() ?? string.Empty;
                        OSVersion = mo.GetPropertyValue("Version")?.ToString() ?? string.Empty;
                        OSArchitecture = mo.GetPropertyValue("OSArchitecture")?.ToString() ?? string.Empty;
                        break;
                    }
                using (var searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2\\Security\\MicrosoftTpm"), new SelectQuery("Win32_Tpm")))
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        TPMVersionDisplay = mo.GetPropertyValue("SpecVersion")?.ToString().Split(',')[0].Trim() ?? string.Empty;
                        TPMManufacturerId = Convert.ToUInt32(mo.GetPropertyValue("ManufacturerId") ?? 0u);
                        TPMManufacturerVersion = mo.GetPropertyValue("ManufacturerVersion")?.ToString() ?? string.Empty;
                        break;
                    }
                // Only a system booted through UEFI has the secure boot state key.
                PartitionDisplay = PartitionScheme((Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State") != null).ToString());
                ReleaseId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", string.Empty)?.ToString().Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
            }
            OSBranch = OSWindows.BranchFromDescription(OSDescription);
        }

        private static string PartitionScheme(string uefi)
        {
            bool isUefi;
            return bool.TryParse(uefi, out isUefi) ? (isUefi ? HPIAResources.Strings.PARTITION_SCHEME_GPT : HPIAResources.Strings.PARTITION_SCHEME_MBR) : string.Empty;
        }

        /// <summary>
        /// The file name of the configuration on the server, as a capture names it
        /// (SYSTEMID_64_10.0.RELEASE.BRANCH) with ext; rootName is the name without release and
        /// branch, cdsName the name of its advisories (CDS) file.
        /// </summary>
        public string Filenames(string ext, out string rootName, out string cdsName)
        {
            int hyphen = OSArchitecture.IndexOf('-');
            string root = string.Format("{0}_{1}_{2}", SystemID.ToUpper(), hyphen > 0 ? OSArchitecture.Substring(0, hyphen) : OSArchitecture,
                                        string.Join(".", OSVersion.Split('.').Take(2)));
            string name = root + (ReleaseId.Length > 0 ? "." + ReleaseId : string.Empty) + (OSBranch.Length > 0 ? "." + OSBranch : string.Empty);
            rootName = root + ext;
            cdsName = name + "_CDS" + ext;
            return name + ext;
        }

        public void SetServicePack(int servicePack)
        {
            ServicePack = servicePack.ToString();
        }

        /// <summary>
        /// The configuration and its CDS file in the "ref" folder beside the application
        /// (/UseLocalRef).
        /// </summary>
        public void LocalFilePaths(out string xml, out string xmlCDS)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ref");
            xml = Path.Combine(folder, Filenames(".xml", out _, out string cds));
            xmlCDS = Path.Combine(folder, cds);
        }

        public override string ToString()
        {
            return string.Join(" ", new[] { SystemID, OSDescription, ReleaseId, OSArchitecture }.Where(s => s.Length > 0));
        }
    }
}
