using System.Data;

namespace ImageInfo
{
    /// <summary>
    /// The compared target as the knowledge base and the OS-migration plan see it: its areas, and
    /// the key of the configuration it was read from.
    /// </summary>
    public class TargetInformation
    {
        public TRSystemInfo SystemInfo { get; }
        public TRSecurityCenter SecurityCenter { get; }
        public TRSoftwareInstalled SoftwareInstalled { get; }
        public TRQFEs QFEs { get; }
        public TRBIOSSettings BIOSSettings { get; }
        public TRFirmware Firmware { get; }
        public TRDevices Devices { get; }

        /// <summary>
        /// The key of the target's configuration; null until SetFromRefKey.
        /// </summary>
        public TRKey Key { get; private set; }

        public TargetInformation(TRSystemInfo systemInfo, TRSecurityCenter securityCenter, TRSoftwareInstalled softwareInstalled,
                                 TRQFEs qfes, TRBIOSSettings biosSettings, TRFirmware firmware, TRDevices devices)
        {
            SystemInfo = systemInfo;
            SecurityCenter = securityCenter;
            SoftwareInstalled = softwareInstalled;
            QFEs = qfes;
            BIOSSettings = biosSettings;
            Firmware = firmware;
            Devices = devices;
        }

        public void SetFromRefKey(TRKey key)
        {
            Key = key;
        }

        public string ProductName => SystemValue(TRSystemInfo.PROP_NAME_PRODUCT_NAME);

        public string ComputerName => SystemValue(TRSystemInfo.PROP_NAME_COMPUTER_NAME);

        /// <summary>
        /// The target's system id; the key's when the system information has none.
        /// </summary>
        public string SystemID
        {
            get
            {
                string id = SystemValue(TRSystemInfo.PROP_NAME_SYSTEM_ID);
                return string.IsNullOrEmpty(id) ? Key?.SystemID ?? string.Empty : id;
            }
        }

        /// <summary>
        /// The partition scheme of the target's system disk by its boot mode (the UEFI property):
        /// PARTITION_SCHEME_GPT when it boots UEFI, PARTITION_SCHEME_MBR when it boots legacy BIOS,
        /// empty when the configuration does not say.
        /// </summary>
        public string PartitionScheme
        {
            get
            {
                bool uefi;
                return bool.TryParse(SystemValue(TRSystemInfo.PROP_NAME_UEFI), out uefi)
                    ? (uefi ? HPIAResources.Strings.PARTITION_SCHEME_GPT : HPIAResources.Strings.PARTITION_SCHEME_MBR)
                    : string.Empty;
            }
        }

        /// <summary>
        /// Whether the target's BIOS is of the generation that can update the TPM firmware: its
        /// version ("N01 Ver. 02.39") is numbered, where older BIOSes carry a letter ("F.52"). Null
        /// when the version is unknown.
        /// </summary>
        public bool? IsGondorBIOS()
        {
            string version = SystemValue(TRSystemInfo.PROP_NAME_BIOS_VERSION);
            int ver = version.LastIndexOf("Ver.", System.StringComparison.OrdinalIgnoreCase);
            version = (ver < 0 ? string.Empty : version.Substring(ver + 4)).Trim();
            return version.Length == 0 ? (bool?)null : char.IsDigit(version[0]);
        }

        private string SystemValue(string property)
        {
            DataTable dt = SystemInfo?.DT;
            if (dt == null) return string.Empty;
            DataRow[] rows = dt.Select(TRSystemInfo.COL_PROPERTY + " = '" + TRService.Default.EscSqlValue(property) + "'");
            return rows.Length > 0 ? rows[0][TRSystemInfo.COL_TARGET_SYSTEM].ToString() : string.Empty;
        }
    }
}
