/*
 * Shared constants and one lookup for the SDK. Callers use them to size progress reporting for
 * saving and deploying, and to find registry value names under one paths key. They also supply a
 * baseline name prefix and client property keys. The lookup maps a policy feature to the hardware
 * inventory log types collected for it.
 */
using System.Collections.Generic;

namespace IXVEVO.Server.MIK.SDKCore
{
    public static class MIKSDKGlobals
    {
        // MIK policy apply progress bar - each msg count
        public const int savePolicyMsgCountForProgressBar = 2;
        /// <summary>
        /// Saving a policy reports two progress messages and deploying it reports one. Hardware
        /// inventory save and deploy each report one.
        /// </summary>
        public const int deployPolicyMsgCountForProgressBar = 1;

        public const int saveHardwareInventoryMsgCountForProgressBar = 1;
        public const int deployHardwareInventoryMsgCountForProgressBar = 1;

        // MIK SCCM Foldername Key
        public const string sPathKey = "SOFTWARE\\IXVEVO\\MIK\\Paths";
        /// <summary>
        /// These value names are read beneath sPathKey. The key string carries no hive, so whoever
        /// reads it chooses the hive.
        /// </summary>
        public const string sTemplatePathValue = "TemplatePath";
        public const string sSharedPathValue = "SharedPath";
        public const string sPluginLogPathValue = "ClientPluginLogPath";
        public const string sHardwareInventoryMOFPathValue = "HardwareInventoryMOFPath";
        public const string sHardwareInventoryInboxPathValue = "HardwareInventoryInboxPath";

        // MIK Baseline Prefix
        public const string sBaselinePrefixName = "IXVEVO MIK";

        // MIK IA properties for client
        public const string sIACertificateKey = "IACertificate";
        public const string sIAPolicyVersionKey = "IAPolicyVersion";

        // Hardware Inventory log types for the given policy feature
        public static List<HardwareInventoryFeatureType> GetHardwareInventoryFeatureType(FeatureType featureType)
        {
            // A new list is built on every call, so a caller can change the result without
            // affecting later calls.
            List<HardwareInventoryFeatureType> HardwareInventoryFeatureTypes = new List<HardwareInventoryFeatureType>();

            // There is no default case. A feature not listed here, or an undefined enum value,
            // returns an empty list rather than throwing.
            switch (featureType)
            {
                // Sure Start and power management are the only features mapped to two log types.
                // Every other listed feature maps to exactly one.
                case FeatureType.SURE_START_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.SURE_START_PLUGIN_LOG);
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.SS_AUDIT_LOG);
                    break;
                case FeatureType.DEVICE_GUARD_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.DEVICE_GUARD_PLUGIN_LOG);
                    break;
                case FeatureType.POWER_MGMT_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.POWER_MGMT_PLUGIN_LOG);
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.IPM_PLUS_LOG);
                    break;
                case FeatureType.CLIENT_SECURITY_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.CLIENT_SECURITY_PLUGIN_LOG);
                    break;
                case FeatureType.DEVICE_ACCESS_MANAGER_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.DEVICE_ACCESS_MANAGER_PLUGIN_LOG);
                    break;
                case FeatureType.TPM_FIRMWARE_UPDATE_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.TPM_FIRMWARE_UPDATE_PLUGIN_LOG);
                    break;
                case FeatureType.WORK_WISE_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.WORK_WISE_PLUGIN_LOG);
                    break;
                case FeatureType.BCU_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.BCU_PLUGIN_LOG);
                    break;
                case FeatureType.SURE_VIEW_POLICY:
                    HardwareInventoryFeatureTypes.Add(HardwareInventoryFeatureType.SURE_VIEW_PLUGIN_LOG);
                    break;
            }
            // The returned list follows the order of the Add calls. For example, Sure Start yields
            // its plugin log first and its audit log second.
            return HardwareInventoryFeatureTypes;
        }
    }
}
