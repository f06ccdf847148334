/*
 * Defines the result codes, feature kinds and Platform Recovery values that the SDK passes between
 * its calls. MIKResult holds policy results from 0 and task sequence results from 100, and Success
 * equals SUCCESS, so both names compare equal. The [Flags] enums are meant to be combined with
 * bitwise OR.
 */
using System;

namespace IXVEVO.Server.MIK.SDKCore
{
    public enum MIKResult
    {
        SUCCESS,
        FAILED,
        FAILED_TO_CONNECT_WITH_SCCM_SERVER,
        FAILED_TO_CREATE_BASELINE,
        FAILED_TO_MODIFY_POLICY,
        INVALID_BASELINE_NAME,
        INVALID_POLICY_NAME,
        INVALID_COLLECTION_POOL,
        INVALID_CERTIFICATE,
        SAME_BASELINE_ALREADY_EXISTS,
        SAME_FEATURE_TYPE_POLICY_ALREADY_EXISTS,
        BIOS_PASSWORD_NOT_YET_SET,

        // Task sequence results
        Success = SUCCESS,
        /// <summary>
        /// The task sequence codes start at 100, apart from the policy codes 0 to 11, and the
        /// members after it count up: CreateTaskSequence is 101 and PluginIDMissing is 105.
        /// </summary>
        IncorrectSettings = 100,
        CreateTaskSequence,
        SaveToServer,
        RetriveFromServer,
        UpdateToServer,
        PluginIDMissing
    }

    public enum ReturnType
    {
        SUCCESS,
        FAILED,
        /// <summary>
        /// FAILURE has the same value as FAILED (1), so a check against either name matches, and
        /// ToString on that value may give either name.
        /// </summary>
        FAILURE = FAILED,
        INVALID_ARGUMENT
    }

    public enum FeatureType
    {
        /// <summary>
        /// None is 0, the default of an unset FeatureType, so MIKPlugin.GetPluginType's
        /// FirstOrDefault yields it for an unknown plugin name.
        /// </summary>
        None,
        Biospassword,
        BIOSConfiguration,
        SYSTEM_MANAGEMENT,
        SURE_START_POLICY,
        DEVICE_GUARD_POLICY,
        POWER_MGMT_POLICY,
        CLIENT_SECURITY_POLICY,
        DEVICE_ACCESS_MANAGER_POLICY,
        TPM_FIRMWARE_UPDATE_POLICY,
        WORK_WISE_POLICY,
        BCU_POLICY,
        SURE_VIEW_POLICY,
        P21_PROVISION_POLICY,
        PLATFORM_RECOVERY_POLICY
    }

    public enum HardwareInventoryFeatureType
    {
        SURE_START_PLUGIN_LOG,
        SS_AUDIT_LOG,
        DEVICE_GUARD_PLUGIN_LOG,
        POWER_MGMT_PLUGIN_LOG,
        IPM_PLUS_LOG,
        CLIENT_SECURITY_PLUGIN_LOG,
        DEVICE_ACCESS_MANAGER_PLUGIN_LOG,
        TPM_FIRMWARE_UPDATE_PLUGIN_LOG,
        WORK_WISE_PLUGIN_LOG,
        BCU_PLUGIN_LOG,
        SURE_VIEW_PLUGIN_LOG
    }

    /// <summary>The Flags value of the compliance settings client agent.</summary>
    public enum ComplianceSettingStatus
    {
        DISABLE = 0,
        ENABLE = 1
    }

    public enum P21Commands
    {
        INITIAL_PROVISION,
        UPDATE_PROVISION,
        DE_PROVISION
    }

    // Platform Recovery: where the images come from, and the flags and days the packets carry.
    public enum PRRecoveryImageLocation
    {
        HP,
        Custom
    }

    public enum PRAgentRecoveryImageLocation
    {
        HP,
        Custom
    }

    public enum PRRecoveryEnvironmentLocation
    {
        HP,
        Custom
    }

    /// <summary>
    /// Bits combine: ENABLE_NETWORK_BASED_RECOVERY with ENFORCE_ROLLBACK_PREVENTION is 0x5.
    /// </summary>
    [Flags]
    public enum PRBIOSConfigurationFlags : uint
    {
        ENABLE_NETWORK_BASED_RECOVERY = 0x1,
        ENABLE_RECOVERY_SECURE_STORAGE = 0x2,
        ENFORCE_ROLLBACK_PREVENTION = 0x4,
        SECURE_ERASE_UNIT = 0x8
    }

    [Flags]
    public enum PRREConfigurationFlags : uint
    {
        /// <summary>
        /// ENFORCE_ROLLBACK_PREVENTION is 0x1 here but 0x4 in PRBIOSConfigurationFlags, so values
        /// from the two enums cannot be swapped or cast into each other.
        /// </summary>
        ENFORCE_ROLLBACK_PREVENTION = 0x1,
        INCLUDE_DRDVD = 0x2
    }

    /// <summary>
    /// The enum is stored as a byte, with Sunday as 0 through Saturday as 6, and INVALID_DAY (0xFF)
    /// sits outside that range.
    /// </summary>
    public enum PRDayOfTheWeek : byte
    {
        SUNDAY = 0,
        MONDAY,
        TUESDAY,
        WEDNESDAY,
        THURSDAY,
        FRIDAY,
        SATURDAY,
        INVALID_DAY = 0xFF
    }
}
