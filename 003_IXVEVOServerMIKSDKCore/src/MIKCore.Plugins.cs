using IXVEVO.Server.MIK.SDKCore.Plugins;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;

namespace IXVEVO.Server.MIK.SDKCore
{
    public partial class MIKCore
    {
        /// <summary>
        /// The plugin of a feature, for a policy in the named baseline; null for a feature the SDK has
        /// no plugin for.
        /// </summary>
        public MIKPlugin CreatePlugin(FeatureType featureType, string sBaselineName = "")
        {
            switch (featureType)
            {
                case FeatureType.Biospassword:
                    return new BiosPasswordPlugin(mikSCCM, sBaselineName);
                case FeatureType.P21_PROVISION_POLICY:
                    return new P21ProvisionPlugin(mikSCCM, sBaselineName);
                case FeatureType.PLATFORM_RECOVERY_POLICY:
                    return new PlatformRecoveryPlugin(mikSCCM, sBaselineName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The feature's configuration item in the baseline; null when the baseline holds none, or the
        /// feature has no plugin.
        /// </summary>
        public ConfigurationItemInfo GetSpecificConfigurationItemFromBaseline(FeatureType featureType, BaselineConfigurationItem configurationBaseline)
        {
            MIKPlugin mikPlugin = CreatePlugin(featureType, configurationBaseline.Name);
            ConfigurationItemInfo configurationItemInfo = null;
            if (mikPlugin != null)
            {
                new MIKCI(mikSCCM).GetSpecificConfigurationItemFromBaseline(mikPlugin, configurationBaseline, out configurationItemInfo);
            }
            return configurationItemInfo;
        }
    }
}
