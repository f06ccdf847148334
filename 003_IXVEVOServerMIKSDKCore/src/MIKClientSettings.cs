/*
 * Manages Configuration Manager client settings through the MIKSCCM object given to the
 * constructor: it checks whether a named SMS_ClientSettings object exists, creates one with an
 * embedded client agent configuration, and assigns an existing one to a collection. Creating and
 * deploying first require the connection's m_bIsConnected flag, while the existence check just
 * runs its query. Deploying looks the settings up by name to get their SettingsID, so they must be
 * created and saved before they can be assigned.
 */
#region using directives
using IXVEVO.Server.MIK.Common;
using IXVEVO.Server.MIK.Logger;
using Microsoft.ConfigurationManagement.ManagementProvider;
using System;
using System.Collections.Generic;
using System.Reflection;
#endregion using directives


namespace IXVEVO.Server.MIK.SDKCore
{
    #region MIKClientSettings

    public class MIKClientSettings
    {
        #region Fields 
        /// <summary>
        /// Static, so all instances share one logger; every constructor call reassigns it from
        /// LogService.GetInstance().
        /// </summary>
        private static ILogger log = null;
        private MIKSCCM m_MIKSCCM;
        #endregion Fields

        #region Constructors 
        /// <summary>
        /// Intialize the log
        /// </summary>
        public MIKClientSettings(MIKSCCM mikSCCM)
        {
            log = LogService.GetInstance();
            m_MIKSCCM = mikSCCM;
        }
        #endregion

        #region Publics 

        /// <summary>
        /// Returns true only when some settings object's Name equals the argument exactly
        /// (case-sensitive); any exception from the query also yields false, the same result as not
        /// found.
        /// </summary>
        public bool CheckForExistenceOfClientSettings(string sClientSettingsName)
        {
            IResultObject results;

            try
            {
                string query = "select * from SMS_ClientSettings";
                results = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {
                return false;
            }

            // Scans every client settings object returned and stops at the first name match.
            foreach (IResultObject current in results)
            {
                string name = current["Name"].StringValue;
                if (name.Equals(sClientSettingsName))
                {
                    log.Info($"The client agent settings with name \"{sClientSettingsName}\" already exists", MethodBase.GetCurrentMethod().Name);
                    return true;
                }
            }
            log.Info($"The client agent settings with name \"{sClientSettingsName}\" doesn't exist", MethodBase.GetCurrentMethod().Name);
            return false;
        }

        public ReturnType CreateCustomClientSettingsForComputerAgent(string sClientSettingsName)
        {
            // Without a live connection the method logs an error and returns FAILURE before
            // touching the provider.
            if (!m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server",MethodBase.GetCurrentMethod().Name);
                return ReturnType.FAILURE;
            }
            ConnectionManagerBase mConnection = m_MIKSCCM.GetConnectionObject();

            log.Info($"Creating custom client settings with name \"{sClientSettingsName}\"", MethodBase.GetCurrentMethod().Name);
            try
            {
                // The agent configuration is an embedded object, so it is created with
                // CreateEmbeddedObjectInstance and stored inside the settings rather than saved on
                // its own.
                IResultObject agentOption = mConnection.CreateEmbeddedObjectInstance("SMS_ConfigMgrClientAgentConfig");
                agentOption["PowerShellExecutionPolicy"].IntegerValue = 1;
                List<IResultObject> list = new List<IResultObject>();
                list.Add(agentOption);

                IResultObject clientSetting = mConnection.CreateInstance("SMS_ClientSettings");
                clientSetting["Name"].StringValue = sClientSettingsName;
                // The embedded configuration is attached through a list because
                // AgentConfigurations is an array property.
                clientSetting.SetArrayItems("AgentConfigurations", list);

                // Put persists the new settings; only SmsException is caught and turned into
                // FAILURE, and other exceptions reach the caller.
                clientSetting.Put();
                log.Info("Saved custom client settings", MethodBase.GetCurrentMethod().Name);
                return ReturnType.SUCCESS;

            }
            catch (SmsException ex)
            {
                log.Info("Unable to apply custom client settings", ex, MethodBase.GetCurrentMethod().Name);
                return ReturnType.FAILURE;
            }
        }

        public ReturnType DeployCustomClientSettings(string sClientSettingsName, string sTargetCollectionID)
        {
            if (!m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server", MethodBase.GetCurrentMethod().Name);
                return ReturnType.FAILURE;
            }
            ConnectionManagerBase mConnection = m_MIKSCCM.GetConnectionObject();

            IResultObject results;
            log.Info($"Deploying custom client settings with name \"{sClientSettingsName}\" on collection id \"{sTargetCollectionID}\"", MethodBase.GetCurrentMethod().Name);
            try
            {
                string query = "select * from SMS_ClientSettings";
                results = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {
                return ReturnType.FAILURE;
            }

            // Zero marks "not found" and stays zero if no Name matches.
            int iSettingsID = 0;
            foreach (IResultObject current in results)
            {
                string name = current["Name"].StringValue;
                if (name.Equals(sClientSettingsName))
                {
                    iSettingsID = current["SettingsID"].IntegerValue;
                    break;
                }
            }
            // A name that matched no existing settings ends here with FAILURE, and no assignment
            // is created.
            if (iSettingsID == 0)
            {
                log.Info("Please deploy the client settings after creating it", MethodBase.GetCurrentMethod().Name);
                return ReturnType.FAILURE;
            }

            // The assignment links the settings' SettingsID to the target collection; exceptions
            // from this Put are not caught and reach the caller.
            IResultObject deploySettings = mConnection.CreateInstance("SMS_ClientSettingsAssignment");
            deploySettings["ClientSettingsID"].IntegerValue = iSettingsID;
            deploySettings["CollectionID"].StringValue = sTargetCollectionID;
            deploySettings.Put();

            return ReturnType.SUCCESS;
        }

        #endregion Publics
    }
    #endregion MIKClientSettings
}
