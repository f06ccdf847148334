/*
 * Holds MIKCore's connection state and its lookup helpers. GetInstance is the only way to get an
 * instance. It opens both the API and GUI MIKSCCM connections on the same connection manager,
 * prepares the static application wrapper and adjusts the script timeout, and returns null when a
 * connection fails. Each lookup runs WQL through mikSCCM and returns the first matching row's
 * property, or null after logging. CreateApplicationAndDeploymentType chains the application
 * helpers in their required order, and CreateEmptyBaseline creates a baseline only when its name
 * is still unused.
 */
using Microsoft.ConfigurationManagement.ManagementProvider;
using System;
using IXVEVO.Server.MIK.Logger;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using Microsoft.ConfigurationManagement.AdminConsole.AppManFoundation;
using Microsoft.ConfigurationManagement.ApplicationManagement;
using System.Collections.Generic;
using System.IO;
using IXVEVO.Server.MIK.Common;

namespace IXVEVO.Server.MIK.SDKCore
{
    public partial class MIKCore
    {
        #region public variables
        /// <summary>
        /// GetInstance creates both wrappers from the same connection manager. In this class
        /// mikSCCM serves the queries and saves, while mikSCCM2 serves the admin lookup.
        /// </summary>
        public MIKSCCM mikSCCM = null; //Used by the API
        public IXVEVO.Server.MIK.SDK.MIKSCCM mikSCCM2 = null; //Used by the GUI.
        public EventHandler<MsgEventArgs> msgEvent = null;
        #endregion

        #region private methods
        // constructor
        private MIKCore()
        {

        }

        // escapes a value placed inside a quoted WQL string literal
        private static String EscapeWqlString(String value)
        {
            // A null value is returned unchanged.
            if (value == null)
                return null;
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: O'Brien\x becomes O\'Brien\\x.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        #endregion

        #region public methods
        // static instance method wrap the private constructor
        public static MIKCore GetInstance(Microsoft.ConfigurationManagement.ManagementProvider.ConnectionManagerBase connectionManager = null)
        {
            // A failure to connect either wrapper returns null. Insufficient privileges are logged
            // and rethrown, and other exceptions are rethrown without logging.
            try
            {
                log = LogService.GetInstance();

                //Required to set log to SCCM instance.
                if (!isLogInitialized)
                {
                    isLogInitialized = true;

                }

                MIKCore instance = new MIKCore();
                log.Info("Creating MIKSCCM instance");
                // Both wrappers get the same connection manager, which may be null.
                instance.mikSCCM = new MIKSCCM(connectionManager);
                instance.mikSCCM2 = new IXVEVO.Server.MIK.SDK.MIKSCCM(connectionManager);

                if (instance.mikSCCM == null || instance.mikSCCM2==null)
                {
                    log.Error("Unable to create/retrieve MIKSCCM instance");
                    return null;
                }
                if (ReturnType.SUCCESS != instance.mikSCCM.OpenConnection() || IXVEVO.Server.MIK.SDK.MIKResult.SUCCESS != instance.mikSCCM2.OpenConnection())
                {
                    log.Error(String.Format("Unable to connect to \"{0}\" SCCM Server", instance.mikSCCM.GetSiteServerName()));
                    return null;
                }
                // This must come after OpenConnection because it builds the static wrapper on the
                // open connection. It also replaces the wrapper shared by all instances.
                instance.InitializeAppCreation();
                Microsoft.ConfigurationManagement.ManagementProvider.ConnectionManagerBase connection = instance.mikSCCM.GetConnectionObject();
                // The script execution timeout is adjusted with the value 600 each time a new
                // instance is created.
                AdjustScriptExecutionTimeout(connection, instance.mikSCCM, 600);
                return instance;
            }
            catch (MIKInSufficientPrivilegesException e)
            {
                log.Error(e.Message.ToString());
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        //destructor 

        ~MIKCore()
        {
            // When the object is collected, the finalizer closes only mikSCCM's connection.
            if (mikSCCM != null)
                mikSCCM.CloseConnection();
        }
        /// <summary>
        /// Returns the raw result set of all SMS_DistributionPointInfo rows, or null when the query
        /// throws; the exception is not logged.
        /// </summary>
        public IResultObject GetAllDistributionPoints()
        {
            log.Info("Querying for the set of all distribution points");
            IResultObject AllDistributionPoints;
            try
            {
                String sWqlQuery = "select * from SMS_DistributionPointInfo";
                AllDistributionPoints = mikSCCM.RunQuery(sWqlQuery);
            }
            catch (Exception e)
            {
                return null;//failure
            }
            return AllDistributionPoints;
        }

        /// <summary>
        /// Returns every SMS_Collection row, or null on an exception, which is not logged.
        /// </summary>
        public IResultObject GetAllCollections()
        {
            log.Info("Querying for the set of all collection pools");
            IResultObject Allcollections;
            try
            {
                String sWqlQuery = "select * from SMS_Collection";
                Allcollections = mikSCCM.RunQuery(sWqlQuery);
            }
            catch (Exception e)
            {
                return null;//failure
            }
            return Allcollections;


        }


        //Return all collection names
        public List<string> GetAllCollectionNames()
        {
            List<string> collectionList = new List<string>();
            try
            {
                // When GetAllCollections returns null, the foreach throws. The empty catch turns
                // that, or any other error, into an empty or partial list.
                IResultObject allCollections = GetAllCollections();
                foreach (IResultObject collection in allCollections)
                {
                    collectionList.Add(collection.PropertyList["Name"]);
                }
            }
            catch
            {

            }
            return collectionList;
        }

        /// <summary>
        /// Returns the CollectionID of the first collection with exactly this name, or null after
        /// logging when none matches or the query throws.
        /// </summary>
        public String GetCollectionID(String sCollectionName)
        {
            string sCollectionID = null;
            try
            {
                String sWqlQuery = String.Format("select * from SMS_Collection where Name = '{0}'", EscapeWqlString(sCollectionName));


                IResultObject collection = mikSCCM.RunQuery(sWqlQuery);
                foreach (IResultObject o in collection)
                {
                    sCollectionID = o["CollectionID"].StringValue;
                    break;
                }
            }
            catch (Exception e)
            {
                log.Error("Exception occurred", e);
                sCollectionID = null;//failure
            }
            if (sCollectionID == null)
            {
                log.Error("Invalid collection pool");
                return null;
            }
            return sCollectionID;

        }

        /// <summary>
        /// Returns the AssignedCI_UniqueID of the first baseline assignment targeting this
        /// collection ID. With several assignments, the row order of the query decides which one
        /// that is.
        /// </summary>
        public String GetUniqueID(String sCollectionID)
        {
            string uniqueID = null;
            try
            {
                String sWqlQuery = String.Format("select * from SMS_BaselineAssignment where TargetCollectionID = '{0}'", EscapeWqlString(sCollectionID));


                IResultObject unique = mikSCCM.RunQuery(sWqlQuery);
                foreach (IResultObject o in unique)
                {
                    uniqueID = o["AssignedCI_UniqueID"].StringValue;
                    break;
                }
            }
            catch (Exception e)
            {
                log.Error("Exception occurred", e);
                uniqueID = null;//failure
            }
            if (uniqueID == null)
            {
                log.Error("Invalid collection pool");
                return null;
            }
            return uniqueID;
        }

        /// <summary>
        /// Follows the same pattern against SMS_DeploymentSummary and returns the first summary's
        /// ModelName for the collection, or null. Its error text matches the other lookups.
        /// </summary>
        public String GetModelName(String sCollectionID)
        {
            string sModelName = null;
            try
            {
                String sWqlQuery = String.Format("select * from SMS_DeploymentSummary where CollectionID = '{0}'", EscapeWqlString(sCollectionID));
                IResultObject model = mikSCCM.RunQuery(sWqlQuery);
                foreach (IResultObject o in model)
                {
                    sModelName = o["ModelName"].StringValue;
                    break;
                }
            }
            catch (Exception e)
            {
                log.Error("Exception occurred", e);
                sModelName = null;//failure
            }
            if (sModelName == null)
            {
                log.Error("Invalid collection pool");
                return null;
            }
            return sModelName;
        }

        /// <summary>
        /// Returns 0 when both the application and its deployment type are saved, 1 when no
        /// application was created and 2 when the deployment type could not be built; save errors
        /// propagate. The application is saved first so CreateScriptDt can find it by name and use
        /// its identity in the detection rule. Then the deployment type is added and the
        /// application is saved again through the same wrapper.
        /// </summary>
        private int CreateApplicationAndDeploymentType(String sAppTitle, String sAppDescription, String sScriptPath)
        {
            log.Info("Creating application & deployment type");

            string sScriptName = Path.GetFileName(sScriptPath);
            log.Info(String.Format("sScriptPath = {0}", sScriptPath));

            // Only the file name is used because CreateScriptDt imports the script's folder as
            // content. For C:\pkg\setup.ps1 the command is powershell.exe -ExecutionPolicy Bypass
            // -file ".\setup.ps1".
            string sInstallCommandLine = "powershell.exe -ExecutionPolicy Bypass -file "
                + "\".\\" + sScriptName + "\"";

            log.Info(String.Format("sInstallCommandLine = {0}", sInstallCommandLine));

            // The language is the current culture's two-letter code, such as en under an English
            // culture.
            Application application = CreateApplication(sAppTitle, sAppDescription, System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            if (application == null)
            {
                return 1;
            }

            DeploymentType dt = CreateScriptDt(sAppTitle, sAppDescription, sInstallCommandLine, sScriptPath);

            if (dt == null)
            {
                return 2;
            }

            try
            {
                application.DeploymentTypes.Add(dt);
                SaveApplication(application);
            }
            catch (Exception e)
            {
                throw e;
            }
            return 0;
        }

        /// <summary>
        /// Returns SUCCESS after creation, SAME_BASELINE_ALREADY_EXISTS when a configuration item
        /// with that name is found, and the creator's own result when creation fails. Any exception
        /// gives FAILED_TO_CREATE_BASELINE. The out value stays null unless
        /// CreateConfigurationBaseline assigns it.
        /// </summary>
        public MIKResult CreateEmptyBaseline(String configurationBaselineName, out BaselineConfigurationItem baselineConfigurationItem)
        {
            baselineConfigurationItem = null;
            try
            {
                MIKCI mikCI = new MIKCI(mikSCCM);
                if (mikCI == null)
                {
                    log.Error("Unable to create MIKCI Object");
                    return MIKResult.FAILED;
                }

                IResultObject ciItem = mikCI.GetConfigurationItemByName(configurationBaselineName, true);

                //Reporting back to the UI that configuration item with the given name already exists.
                if (ciItem != null)
                {
                    log.Error("Same baseline already exists. Please try with another baseline name");
                    return MIKResult.SAME_BASELINE_ALREADY_EXISTS;
                }

                MIKResult result = mikCI.CreateConfigurationBaseline(configurationBaselineName, ref baselineConfigurationItem);
                if (result != MIKResult.SUCCESS)
                {
                    log.Error("Failed to create baseline");
                    return result;
                }

            }
            catch (Exception e)
            {
                log.Error("Failed to create policy");
                return MIKResult.FAILED_TO_CREATE_BASELINE;
            }
            return MIKResult.SUCCESS;
        }
        #endregion
    }
}
