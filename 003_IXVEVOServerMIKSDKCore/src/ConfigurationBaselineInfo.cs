/*
 * Pairs a desired configuration management baseline item with a list of configuration item info
 * objects, holding both in public fields.
 */
using Microsoft.ConfigurationManagement.ApplicationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using System.Collections.Generic;

namespace IXVEVO.Server.MIK.SDKCore
{
    public class ConfigurationBaselineInfo
    {
        public BaselineConfigurationItem configurationBaseline;
        public List<ConfigurationItemInfo> configurationItemInfoList;

        /// <summary>
        /// Stores both arguments as given, sharing the caller's list instead of copying it, and
        /// checks neither for null.
        /// </summary>
        public ConfigurationBaselineInfo(BaselineConfigurationItem configurationBaseline, List<ConfigurationItemInfo> configurationItemInfoList)
        {
            this.configurationBaseline = configurationBaseline;
            this.configurationItemInfoList = configurationItemInfoList;
        }
    
    }

}
