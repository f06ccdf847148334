using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>A compliance setting (WQLCISetting or ScriptCISetting) with its compliance rule.</summary>
    public class CIProperty<T>
    {
        public T ciSetting;
        public CIComplianceRule ciComplianceRule;

        public CIProperty(T ciSetting, CIComplianceRule ciComplianceRule)
        {
            this.ciSetting = ciSetting;
            this.ciComplianceRule = ciComplianceRule;
        }
    }

    /// <summary>A setting read from a WMI provider property.</summary>
    public class WQLCISetting
    {
        public string settingName;
        public DataType dataType;
        public string providerNamespace;
        public string providerClassName;
        public string providerProperty;
    }

    /// <summary>A setting found by a discovery script and set by a remediation script.</summary>
    public class ScriptCISetting
    {
        public string settingName;
        public DataType dataType;
        public string discoveryScriptContents;
        public string remediationScriptContents;
    }

    /// <summary>The rule a setting must meet: the setting compared with propertyValue.</summary>
    public class CIComplianceRule
    {
        public string complianceName;
        public object propertyValue;
        public ExpressionOperator expressionOperator;
    }

    /// <summary>A configuration item of a baseline with the name of the feature it holds.</summary>
    public class ConfigurationItemInfo
    {
        public string configurationItemName;
        public string featureType;
        public ConfigurationItem configurationItem;

        public ConfigurationItemInfo(string configurationItemName, string featureType, ConfigurationItem configurationItem)
        {
            this.configurationItemName = configurationItemName;
            this.featureType = featureType;
            this.configurationItem = configurationItem;
        }
    }
}
