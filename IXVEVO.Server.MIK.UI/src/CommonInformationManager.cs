using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;

namespace IXVEVO.Server.MIK.UI
{
    /// <summary>
    /// The policy data of a plug-in page, one dictionary per feature. It saves each feature's dictionary as the
    /// feature's configuration item in a baseline, reads a stored one back into the feature's dictionary, and
    /// deploys the baseline, all through the SDK core (MIKCore, MIKCI and the feature's MIKPlugin). A page's BCUData
    /// values are stored as their text and come back as BCUData.
    /// </summary>
    public class CommonInformationManager : IPluginInformationManager
    {
        private readonly Dictionary<FeatureType, Dictionary<string, object>> featureDictionaries = new Dictionary<FeatureType, Dictionary<string, object>>();
        private MIKCore mikCore;
        private object configurationBaseline;

        public event DictionaryChangedHndler FeatureDictionaryChanged;

        public CommonInformationManager(FeatureType featureType, Dictionary<string, object> dictionary)
        {
            featureDictionaries[featureType] = dictionary;
        }

        /// <summary>
        /// The feature's dictionary; null for a feature the manager doesn't hold.
        /// </summary>
        public Dictionary<string, object> this[FeatureType featureType]
        {
            get
            {
                Dictionary<string, object> dictionary;
                featureDictionaries.TryGetValue(featureType, out dictionary);
                return dictionary;
            }
            set { featureDictionaries[featureType] = value; }
        }

        public List<FeatureType> SupportedFeatureList
        {
            get { return featureDictionaries.Keys.ToList(); }
        }

        public Dictionary<string, object> GetDictionary(FeatureType featureType)
        {
            return this[featureType];
        }

        /// <summary>
        /// Makes the dictionary the feature's and tells the page.
        /// </summary>
        public void SetDictionary(Dictionary<string, object> dictionary, FeatureType featureType)
        {
            featureDictionaries[featureType] = dictionary;
            FeatureDictionaryChanged?.Invoke(this);
        }

        /// <summary>
        /// The keys a feature's page always holds, with their values for a new policy.
        /// </summary>
        public Dictionary<string, object> GetDefaultDictionary(FeatureType featureType)
        {
            Dictionary<string, object> defaultDictionary = new Dictionary<string, object>();
            if (featureType == FeatureType.Biospassword)
            {
                defaultDictionary["CurrentPassword"] = new BCUData();
                defaultDictionary["CurrentPasswordPlainText"] = new BCUData();
                defaultDictionary["IsSetPassword"] = new BCUData { propertyValue = false.ToString() };
            }
            return defaultDictionary;
        }

        /// <summary>
        /// Saves each feature's dictionary of the map into the baseline: a new configuration item, or, with
        /// policyEditFlag, the feature's item already in the baseline, under its policy GUID and next version.
        /// failedPolicies names the features that were not saved; true when there is none.
        /// </summary>
        public bool SavePolicy(MIKCore mikCore, object configurationBaseline, Dictionary<FeatureType, Dictionary<string, object>> dictionaryMap, out List<string> failedPolicies, bool policyEditFlag)
        {
            failedPolicies = new List<string>();
            foreach (KeyValuePair<FeatureType, Dictionary<string, object>> entry in dictionaryMap)
            {
                MIKResult result;
                try
                {
                    result = SaveFeaturePolicy(mikCore, configurationBaseline, entry.Key, entry.Value, policyEditFlag);
                }
                catch (Exception exception)
                {
                    LogService.GetInstance().Error("Unable to save the policy", exception);
                    result = MIKResult.FAILED;
                }
                if (result != MIKResult.SUCCESS)
                {
                    LogService.GetInstance().Error(string.Format("Saving the {0} policy failed: {1}", MIKPlugin.GetPluginName(entry.Key), result));
                    failedPolicies.Add(MIKPlugin.GetPluginName(entry.Key));
                }
            }
            this.mikCore = mikCore;
            this.configurationBaseline = configurationBaseline;
            return failedPolicies.Count == 0;
        }

        private MIKResult SaveFeaturePolicy(MIKCore mikCore, object configurationBaseline, FeatureType featureType, Dictionary<string, object> dictionary, bool policyEditFlag)
        {
            BaselineConfigurationItem baselineItem = configurationBaseline as BaselineConfigurationItem;
            MIKPlugin mikPlugin = mikCore.CreatePlugin(featureType, baselineItem != null ? baselineItem.Name : (string)configurationBaseline);
            if (mikPlugin == null)
            {
                return MIKResult.INVALID_POLICY_NAME;
            }
            Dictionary<string, object> properties = dictionary.ToDictionary(entry => entry.Key, entry => entry.Value is BCUData ? ((BCUData)entry.Value).propertyValue : entry.Value);
            MIKCI mikCI = new MIKCI(mikCore.mikSCCM);

            ConfigurationItemInfo storedPolicy = policyEditFlag && baselineItem != null ? mikCore.GetSpecificConfigurationItemFromBaseline(featureType, baselineItem) : null;
            if (storedPolicy == null)
            {
                if (mikPlugin.InitializeCISettingsDictionary(properties) != ReturnType.SUCCESS)
                {
                    return MIKResult.FAILED;
                }
                return mikCI.CreatePolicy(configurationBaseline, mikPlugin.sPluginName, mikPlugin);
            }

            Dictionary<string, object> storedProperties;
            mikCI.RetrieveConfigurationItemProperties(storedPolicy, out storedProperties);
            object policyGUID, policyVersion;
            storedProperties.TryGetValue("PolicyGUID", out policyGUID);
            storedProperties.TryGetValue("PolicyVersion", out policyVersion);
            if (mikPlugin.InitializeCISettingsDictionary(properties, (string)policyGUID ?? "", (string)policyVersion ?? "") != ReturnType.SUCCESS)
            {
                return MIKResult.FAILED;
            }
            return mikCI.ModifyPolicy(configurationBaseline, storedPolicy, properties, mikPlugin);
        }

        /// <summary>
        /// Reads each feature's policy from the baseline into the feature's dictionary, without the keys the
        /// plugin adds itself, and tells the page. featuresNotRetrieved names the features the baseline holds no
        /// policy of; true when there is none.
        /// </summary>
        public bool RetrievePolicy(MIKCore mikCore, BaselineConfigurationItem configurationBaseline, out List<string> featuresNotRetrieved)
        {
            featuresNotRetrieved = new List<string>();
            MIKCI mikCI = new MIKCI(mikCore.mikSCCM);
            foreach (FeatureType featureType in SupportedFeatureList)
            {
                ConfigurationItemInfo storedPolicy = mikCore.GetSpecificConfigurationItemFromBaseline(featureType, configurationBaseline);
                Dictionary<string, object> storedProperties;
                if (storedPolicy == null || mikCI.RetrieveConfigurationItemProperties(storedPolicy, out storedProperties) != MIKResult.SUCCESS)
                {
                    featuresNotRetrieved.Add(MIKPlugin.GetPluginName(featureType));
                    continue;
                }

                Dictionary<string, int> pluginKeys = mikCore.CreatePlugin(featureType, configurationBaseline.Name).addOnPluginPropertiesStoreList;
                bool pageUsesBCUData = GetDefaultDictionary(featureType).Values.Any(value => value is BCUData);
                Dictionary<string, object> dictionary = this[featureType] ?? new Dictionary<string, object>();
                dictionary.Clear();
                foreach (KeyValuePair<string, object> entry in storedProperties.Where(entry => !pluginKeys.ContainsKey(entry.Key)))
                {
                    dictionary[entry.Key] = pageUsesBCUData ? new BCUData { propertyValue = (string)entry.Value } : entry.Value;
                }
                SetDictionary(dictionary, featureType);
            }
            this.mikCore = mikCore;
            this.configurationBaseline = configurationBaseline;
            return featuresNotRetrieved.Count == 0;
        }

        /// <summary>
        /// No page of this wizard keeps its policy in a task sequence, so there is none to load; the wizard asks
        /// only a task-sequence page.
        /// </summary>
        public string LoadPlugin(bool editPolicy)
        {
            return null;
        }

        /// <summary>
        /// Deploys the baseline last saved or read to a collection the user picks.
        /// </summary>
        public void DeployPlugin()
        {
            string collectionName = BaselineHelper.SelectCollection(mikCore);
            if (collectionName == null)
            {
                return;
            }
            MIKResult result = new MIKCI(mikCore.mikSCCM).DeployPolicy(configurationBaseline, mikCore.GetCollectionID(collectionName));
            if (result != MIKResult.SUCCESS)
            {
                LogService.GetInstance().Error(string.Format("Deploying the policy failed: {0}", result));
                MessageBox.Show(string.Format("Unable to deploy the policy to \"{0}\" ({1}).", collectionName, result), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
