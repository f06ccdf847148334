using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IXVEVO.Server.MIK.Logger;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// A policy feature. A plugin turns the feature's properties into the compliance settings of
    /// its configuration item (ciPropertiesDictionary), which MIKCI creates in a baseline.
    /// </summary>
    public abstract class MIKPlugin
    {
        private static readonly Dictionary<FeatureType, string> pluginNames = new Dictionary<FeatureType, string>
        {
            { FeatureType.Biospassword, "BIOS Password" },
            { FeatureType.P21_PROVISION_POLICY, "P21 Provision" },
            { FeatureType.PLATFORM_RECOVERY_POLICY, "Platform Recovery" }
        };

        protected static ILogger log = LogService.GetInstance();
        protected MIKSCCM m_MIKSCCM;
        protected PSGenerator psGenerator;

        public FeatureType featureType = FeatureType.None;
        public string sPluginName;
        public string sPluginDescription;
        public string sProgressMessageSubString;
        public string sTemplateResourceNameDiscoveryScript;
        public string sTemplateResourceNameRemediationScript;
        public string sPasswordAttributeName;

        /// <summary>WMI providers the feature's scripts talk to, by provider class.</summary>
        public Dictionary<string, ProviderInfo> providerInfoDictionary = new Dictionary<string, ProviderInfo>();
        /// <summary>Property names that get no compliance setting (the plain-text password).</summary>
        public Dictionary<string, int> pluginPropertiesIgnoreList = new Dictionary<string, int> { { "withPasswordPlainText", 1 } };
        public Dictionary<string, int> addOnPluginPropertiesStoreList = new Dictionary<string, int>();
        /// <summary>The compliance settings by property name; each value is a CIProperty of a CI setting.</summary>
        public Dictionary<string, object> ciPropertiesDictionary = new Dictionary<string, object>();

        protected MIKPlugin()
        {
        }

        protected MIKPlugin(MIKSCCM mikSCCM, string sBaselineName = "")
        {
            m_MIKSCCM = mikSCCM;
        }

        public abstract void FillProviderInfo();

        public abstract ReturnType InitializeCISettingsDictionary(Dictionary<string, object> pluginPropertiesDictionary, string policyGUID = "", string policyVersion = "");

        protected void SetPluginName(FeatureType featureType, string sBaselineName)
        {
            sPluginName = GetPolicyName(featureType, sBaselineName);
        }

        public static string GetPluginName(FeatureType featureType)
        {
            string name;
            return pluginNames.TryGetValue(featureType, out name) ? name : featureType.ToString();
        }

        /// <summary>The feature whose plugin name this is; None for any other name.</summary>
        public static FeatureType GetPluginType(string pluginName)
        {
            return pluginNames.Where(p => p.Value.Equals(pluginName)).Select(p => p.Key).FirstOrDefault();
        }

        /// <summary>The feature's policy (configuration item) name within a baseline.</summary>
        public static string GetPolicyName(FeatureType featureType, string sBaselineName)
        {
            return String.IsNullOrEmpty(sBaselineName) ? GetPluginName(featureType) : String.Format("{0} - {1}", sBaselineName, GetPluginName(featureType));
        }

        /// <summary>True when the properties ask for the feature to be left unmanaged.</summary>
        public bool IsPluginUnmanaged(Dictionary<string, object> pluginPropertiesDictionary)
        {
            object value;
            return pluginPropertiesDictionary.TryGetValue("Unmanage", out value)
                && String.Equals(Convert.ToString(value), Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The XML on one line, without declaration or indentation, as the scripts embed it.</summary>
        public string FormatXMLString(string xml)
        {
            return XDocument.Parse(xml).Root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Makes each entry a script compliance setting whose discovery output must equal the
        /// entry's value; the entries replace the plugin's previous settings.
        /// </summary>
        public ReturnType AddDataToCIPropertiesDictionary(Dictionary<string, PluginComplianceData> ciDictionary)
        {
            ciPropertiesDictionary.Clear();
            foreach (PluginComplianceData data in ciDictionary.Values)
            {
                ScriptCISetting setting = new ScriptCISetting
                {
                    settingName = data.propertyName,
                    dataType = DataType.String,
                    discoveryScriptContents = data.discoveryContent,
                    remediationScriptContents = data.remediationContent
                };
                CIComplianceRule rule = new CIComplianceRule
                {
                    complianceName = data.propertyName,
                    propertyValue = data.propertyValue,
                    expressionOperator = ExpressionOperator.IsEquals
                };
                ciPropertiesDictionary[data.propertyName] = new CIProperty<ScriptCISetting>(setting, rule);
            }
            return ReturnType.SUCCESS;
        }
    }
}
