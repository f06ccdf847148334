using System;
using System.Collections.Generic;

namespace IXVEVO.Server.MIK.SDKCore.Plugins
{
    /// <summary>
    /// The BIOS password feature: the settings of the wizard's BIOS password page (current password,
    /// whether a new one is applied, the new one). Each setting becomes a compliance setting that
    /// records its value, as the plain settings of the other plugins do.
    /// </summary>
    public class BiosPasswordPlugin : MIKPlugin
    {
        public BiosPasswordPlugin(MIKSCCM mikSCCM, string sBaselineName = "") : base(mikSCCM, sBaselineName)
        {
            featureType = FeatureType.Biospassword;
            SetPluginName(featureType, sBaselineName);

            sPluginDescription = "MIK BIOS Password Policy";
            sProgressMessageSubString = "BIOS Password Policy";
            FillProviderInfo();

            addOnPluginPropertiesStoreList.Add("FeatureType", 1);
            addOnPluginPropertiesStoreList.Add("PolicyGUID", 1);
            addOnPluginPropertiesStoreList.Add("PolicyVersion", 1);
        }

        /// <summary>
        /// The settings are plain values; their scripts call no provider.
        /// </summary>
        public override void FillProviderInfo()
        {
        }

        /// <summary>
        /// Adds FeatureType, PolicyGUID and PolicyVersion as the other plugins do (an empty version
        /// starts at "1", any other is bumped by one), then makes each setting a compliance setting
        /// whose discovery prints the value. The value is put in a single-quoted PowerShell string, so
        /// a password's '$' or '"' comes out as it is.
        /// </summary>
        public override ReturnType InitializeCISettingsDictionary(Dictionary<string, object> pluginPropertiesDictionary, string policyGUID = "", string policyVersion = "")
        {
            if (!pluginPropertiesDictionary.ContainsKey("FeatureType"))
            {
                pluginPropertiesDictionary.Add("FeatureType", GetPluginName(featureType));
            }
            if (!pluginPropertiesDictionary.ContainsKey("PolicyGUID"))
            {
                pluginPropertiesDictionary.Add("PolicyGUID", policyGUID == "" ? Guid.NewGuid().ToString() : policyGUID);
            }
            pluginPropertiesDictionary["PolicyVersion"] = policyVersion == "" ? "1" : (int.Parse(policyVersion) + 1).ToString();

            Dictionary<string, PluginComplianceData> ciDictionary = new Dictionary<string, PluginComplianceData>();
            foreach (KeyValuePair<string, object> kvp in pluginPropertiesDictionary)
            {
                if (pluginPropertiesIgnoreList.ContainsKey(kvp.Key))
                {
                    continue;
                }
                string discoveryScript = string.Format("Write-Host '{0}'", Convert.ToString(kvp.Value).Replace("'", "''"));
                string remediationScript = "Write-Output \"0\"\r\n[System.Environment]::Exit(0)";
                ciDictionary.Add(kvp.Key, new PluginComplianceData(kvp.Key, kvp.Value, discoveryScript, remediationScript));
            }
            return AddDataToCIPropertiesDictionary(ciDictionary);
        }
    }
}
