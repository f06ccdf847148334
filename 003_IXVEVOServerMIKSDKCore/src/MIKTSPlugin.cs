using System;
using System.Collections.Generic;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.SDK;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// A feature delivered as a task sequence: the plugin builds the sequence's steps from its
    /// settings (InitializeTSSettings) and saves, reads back or updates its package.
    /// </summary>
    public abstract class MIKTSPlugin
    {
        protected static ILogger log = LogService.GetInstance();
        protected MIKSCCM mikSCCM;
        protected ConnectionManagerBase connection;
        protected MIKTaskSequence taskSequence;
        /// <summary>The sequence being built (SMS_TaskSequence).</summary>
        protected IResultObject tsObject;
        protected Dictionary<string, dynamic> sPluginPropertiesDictionary = new Dictionary<string, dynamic>();

        public string sPluginName;
        public string sPluginDescription;
        /// <summary>The PackageID of the plugin's task sequence package.</summary>
        public string PluginID;

        protected MIKTSPlugin(MIKSCCM mikSCCM, string taskSequenceName)
        {
            this.mikSCCM = mikSCCM;
            sPluginName = taskSequenceName;
            connection = mikSCCM.GetConnectionObject();
            taskSequence = new MIKTaskSequence(connection);
        }

        public abstract MIKResult InitializeTSSettings(Dictionary<string, object> pluginPropertiesDictionary, string policyVersion = "", string policyGUID = "");

        public abstract MIKResult CreateTSPackage(IResultObject tsPackageObject);

        public abstract MIKResult TSRetrieveSettings(FeatureType featureType, object pluginName, out Dictionary<string, object> pluginDictionary);

        public abstract MIKResult ModifyTSPackage(IResultObject taskSequencePackage);

        protected IResultObject getPackageObjectFromPackageID(string packageID)
        {
            return connection.GetInstance(String.Format("SMS_TaskSequencePackage.PackageID='{0}'", packageID.Replace("\\", "\\\\").Replace("'", "\\'")));
        }
    }
}
