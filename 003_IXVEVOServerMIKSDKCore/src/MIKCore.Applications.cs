/*
 * Builds, distributes and deploys Configuration Manager applications through the connection held
 * in mikSCCM. Each application is found by display name with a WQL query limited to its latest
 * revision, and that result object drives the later steps. CreateApplication saves a bare
 * application shell. CreateScriptDt wraps a PowerShell script folder in an MSI-type deployment
 * type that is detected through a registry value. DistributeApplication sends the content package
 * to a distribution point, and DeployApplication assigns the application to a collection. Saving
 * goes through the static appWrapper and appFactory, so InitializeAppCreation must run first; the
 * public int methods return 0 on success and 1 on failure.
 */
using Microsoft.ConfigurationManagement.AdminConsole.AppManFoundation;
using Microsoft.ConfigurationManagement.ApplicationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using IXVEVO.Server.MIK.Logger;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.Server.MIK.SDKCore
{
    public partial class MIKCore
    {
        /// <summary>
        /// These are shared by every MIKCore instance. InitializeAppCreation sets them and
        /// SaveApplication reuses them for each save, so a later initialization replaces the
        /// wrapper that all instances save through.
        /// </summary>
        static AppManWrapper appWrapper = null;
        static ApplicationFactory appFactory = null;

        #region private functions

        /// <summary>
        /// Returns the Application model for the latest revision with this display name, or null
        /// when no row matches. The local factory and wrapper shadow the static fields, so reading
        /// an application leaves the wrapper used for saving untouched.
        /// </summary>
        private Application GetApplicationFromName(String sApplicationName)
        {
            WqlResultObject wroApplication = GetApplicationWQLFromName(sApplicationName);
            if (wroApplication != null)
            {
                // Get the application object
                wroApplication.Get();

                ApplicationFactory appFactory = new ApplicationFactory();

                // Get() above refreshes the result object before it is wrapped, so the wrapper
                // builds the model from the full instance.
                AppManWrapper appWrapper = AppManWrapper.WrapExisting(wroApplication, appFactory) as AppManWrapper;

                return appWrapper.InnerAppManObject as Application;
            }
            return null;
        }

        /// <summary>
        /// Only the first returned row is used, and null is returned when there is none. The name
        /// is trimmed and escaped before it goes inside the quoted literal, so "  My App " is
        /// matched as 'My App'.
        /// </summary>
        private WqlResultObject GetApplicationWQLFromName(String sApplicationName)
        {
            String sQuery = String.Format
                ("SELECT * FROM SMS_Application WHERE SMS_APPLICATION.IsLatest = 1 AND LocalizedDisplayName='{0}'",
                    EscapeWqlString(sApplicationName.Trim()));

            WqlQueryResultsObject wroResults = mikSCCM.GetConnectionObject().QueryProcessor.ExecuteQuery(sQuery) as WqlQueryResultsObject;

            foreach (WqlResultObject wro in wroResults)
            {
                return wro;
            }
            return null;
        }

        /// <summary>
        /// Creates the static factory and a new, empty application wrapper on the current
        /// connection, so mikSCCM must already be connected. A failure is only logged and not
        /// rethrown, which leaves any later SaveApplication without a usable wrapper.
        /// </summary>
        private void InitializeAppCreation()
        {
            try
            {
                appFactory = new ApplicationFactory();
                appWrapper = AppManWrapper.Create(mikSCCM.GetConnectionObject(), appFactory)
                    as AppManWrapper;
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);
            }
        }

        /// <summary>
        /// Builds a shell with one display-info entry in sLanguage and saves it right away. A save
        /// failure is logged and rethrown, so callers get either the saved shell or an exception.
        /// </summary>
        private Application CreateApplication(String sAppTitle, String sAppDescription, String sLanguage)
        {
            log.Info(String.Format("Creating application with name \"{0}\"", sAppTitle));

            Application applicationShell = new Application { Title = sAppTitle };
            applicationShell.DisplayInfo.DefaultLanguage = sLanguage;

            applicationShell.DisplayInfo.Add(new AppDisplayInfo
            {
                Title = sAppTitle,
                Description = sAppDescription,
                Language = sLanguage,
            });

            // Save the application
            try
            {
                SaveApplication(applicationShell);
            }
            catch (Exception wre)
            {
                log.Error("Exception occurred while saving application", wre);
                throw wre;
            }

            return applicationShell;
        }

        /// <summary>
        /// Returns null when no application with this title has been saved yet or when the script's
        /// folder is missing. Otherwise it returns a deployment type that is not yet attached to
        /// the application. The application has to be saved before this call because its scope,
        /// name and version become part of the detection rule's setting reference.
        /// </summary>
        private DeploymentType CreateScriptDt(String sAppTitle,
            String sAppDescription,
            String sInstallCommandLine, String sContentPath)
        {
            log.Info(String.Format("Creating script deployment type for application \"{0}\" " +
                "with content path \"{1}\"", sAppTitle, sContentPath));

            Application application = GetApplicationFromName(sAppTitle);

            if (application == null)
                return null;

            //
            // Create installer. Use Msi installer for automatic uninstall
            //
            MsiInstaller scriptInstaller = new MsiInstaller();
            // The installer runs the given command line with elevated rights. It is detected by
            // the enhanced rule built below.
            scriptInstaller.RequiresElevatedRights = true;
            scriptInstaller.InstallCommandLine = sInstallCommandLine;
            scriptInstaller.DetectionMethod = DetectionMethod.Enhanced;

            // Create enhanced detection method
            EnhancedDetectionMethod enhancedDetectionMethod = new EnhancedDetectionMethod();

            // Detection reads the IsInstalled value as an Int64 in the 64-bit registry view, under
            // HKLM SOFTWARE\IXVEVO\MIK\Applications plus the title; for the title Foo the key ends
            // in Applications\Foo. CreateMissingPath is false, so the application counts as
            // installed only once the script itself has written this value.
            RegistrySetting registrySetting =
                new RegistrySetting(null)
                {
                    RootKey = RegistryRootKey.LocalMachine,
                    Key = "SOFTWARE\\IXVEVO\\MIK\\Applications\\" + sAppTitle,
                    Is64Bit = true,
                    ValueName = "IsInstalled",
                    CreateMissingPath = false,
                    SettingDataType = Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.DataType.Int64
                };

            enhancedDetectionMethod.Settings.Add(registrySetting);

            // This is the constant compared with the registry value. Both sides are Int64, so
            // IsInstalled = 1 means installed and any other value does not.
            ConstantValue cvAppInstalled = new ConstantValue("1", Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.DataType.Int64);

            // The reference ties the rule to the registry setting through the owning application's
            // identity and the setting's logical name. Version falls back to 0 when the
            // application has none.
            SettingReference MyRegKeySetting =
                new SettingReference(application.Scope,
                application.Name,
                application.Version.GetValueOrDefault(),
                registrySetting.LogicalName,
                registrySetting.SettingDataType,
                registrySetting.SourceType,
                false)
                {
                    MethodType = ConfigurationItemSettingMethodType.Value
                };

            CustomCollection<ExpressionBase> MyExpressionList = new CustomCollection<ExpressionBase>();

            MyExpressionList.Add(MyRegKeySetting);
            MyExpressionList.Add(cvAppInstalled);

            // IsEquals over the list [setting, constant] makes the rule true when the registry
            // value equals 1.
            Expression expression =
                new Expression(ExpressionOperator.IsEquals, MyExpressionList);

            Rule rule =
                new Rule("MyRuleId",
                NoncomplianceSeverity.None,
                null,
                expression);

            DeploymentType deploymentType = new DeploymentType(scriptInstaller, "Script", "Native");
            deploymentType.Title = sAppTitle + " Installer";

            enhancedDetectionMethod.Rule = rule;

            // Add the detection method to the installer
            scriptInstaller.EnhancedDetectionMethod = enhancedDetectionMethod;


            // The script runs hidden in the system context.
            scriptInstaller.UserInteractionMode = UserInteractionMode.Hidden;
            scriptInstaller.ExecutionContext = ExecutionContext.System;
            scriptInstaller.ExecuteTime = 1;

            // It's better not to have filename specified at the end to avoid having complex power shell command with spaces.
            string contentPath = Path.GetDirectoryName(sContentPath);

            // The content is the folder holding the script, not the script file. For
            // C:\pkg\setup.ps1 the whole C:\pkg folder is imported, and the command line refers to
            // the file relative to it. A missing folder ends the method with null after logging.
            if (Directory.Exists(contentPath))
            {

                // Create a content object and set the location of the content
                Content contentFiles = new Content();

                // make sure the content path doesn't take into account the file names
                contentFiles.Location = contentPath;
                // The content object is built from the files found in the folder.
                contentFiles = ContentImporter.CreateContentFromFolder(contentPath);

                // Point the installer to the content
                ContentRef contentRef = new ContentRef(contentFiles);

                // Set the content handling mode (controls when ConfigMgr accesses the source files)
                contentFiles.OnFastNetwork = ContentHandlingMode.Download;
                // Clients on slow networks do nothing with the content, and fallback to
                // unprotected distribution points is turned off.
                contentFiles.OnSlowNetwork = ContentHandlingMode.DoNothing;
                contentFiles.FallbackToUnprotectedDP = false;

                // Add the new content object to the script installer contents
                scriptInstaller.Contents.Add(contentFiles);

                // Add the new content ref to the content to be installed.
                scriptInstaller.InstallContent = contentRef;
            }
            else
            {
                log.Error(String.Format("The content folder \"{0}\" doesn't exist", contentPath));
                return null;
            }

            // Deployment Type.
            // Create pure MSI DT for deployment.
            DeploymentType dt = new DeploymentType(scriptInstaller, "MSI", "Native");
            // The returned deployment type carries the application's title and description.
            // CreateApplicationAndDeploymentType attaches it and saves again.
            dt.Title = sAppTitle;
            dt.Description = sAppDescription;

            log.Info("Successfully created the deployment type");

            return dt;
        }


        /// <summary>
        /// Pushes the model through the static wrapper: the application becomes the inner object,
        /// the factory prepares the wrapper's result object from it, and Put writes it to the site.
        /// This needs InitializeAppCreation to have created appWrapper and appFactory. Any
        /// exception is rethrown after the try block, so "Application saved" is logged only on
        /// success.
        /// </summary>
        private void SaveApplication(Application application)
        {
            // Reference to the last exception
            Exception lastException = null;

            // Set the inner object and put it in ConfigMgr
            log.Info("Saving application");

            // Try catch
            try
            {
                // Set the inner object to the converted app shell
                appWrapper.InnerAppManObject = application;

                // Prepare the result object
                appFactory.PrepareResultObject(appWrapper);

                // Save the changes
                appWrapper.InnerResultObject.Put();
            }
            catch (SmsException se)
            {
                lastException = se;
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
            if (lastException != null)
            {
                throw lastException;
            }

            log.Info("Application saved");
        }
        #endregion
        #region public functions
        /// <summary>
        /// Creates an SMS_DistributionPoint instance that ties the application's content package to
        /// the named distribution point and returns 0. It returns 1 when the application, its
        /// package ID or the distribution point cannot be found.
        /// </summary>
        public int DistributeApplication(String sApplicationName, String sDistributionPointName)
        {
            // Create our connection object
            ConnectionManagerBase connection = mikSCCM.GetConnectionObject();

            log.Info(String.Format("Distributing application \"{0}\" to distribution point \"{1}\"",
                sApplicationName, sDistributionPointName));

            WqlResultObject wroApplication = GetApplicationWQLFromName(sApplicationName);
            if (wroApplication != null)
            {

                // WMI part
                String sWmiQuery;
                IResultObject wmiQueryResult;
                Object algPackageId = null;

                // The application's ModelName is the object ID under which its content package is
                // listed, and the first row's PackageID is taken.
                sWmiQuery = "SELECT PackageID FROM SMS_ObjectContentInfo WHERE ObjectID='" + wroApplication.PropertyList["ModelName"] + "'";

                wmiQueryResult = mikSCCM.GetConnectionObject().QueryProcessor.ExecuteQuery(sWmiQuery);


                if (wmiQueryResult == null)
                {
                    log.Error(String.Format("Error occurred while executing query \"{0}\"", sWmiQuery));
                    return 1;
                }

                {
                    //Entry point
                    foreach (IResultObject o in wmiQueryResult)
                    {
                        algPackageId = o.PropertyList["PackageID"];
                        break;
                    }

                    if (algPackageId == null)
                    {
                        log.Error(String.Format("Retrieved PackageID is null"));
                        return 1;
                    }

                    // The new instance gets the package ID first. The server NAL path and site
                    // code of the matching distribution point role are added next, and the
                    // instance is saved only once both are set.
                    IResultObject newInstance = connection.CreateInstance("SMS_DistributionPoint");
                    newInstance["PackageID"].StringValue = (String)algPackageId;


                    String sDpQuery = "SELECT * FROM SMS_SystemResourceList WHERE RoleName='SMS Distribution Point' AND ServerName='" + EscapeWqlString(sDistributionPointName) + "'";
                    IResultObject dpRecords = connection.QueryProcessor.ExecuteQuery(sDpQuery);

                    // If several rows match, the last one wins. If none match, nothing is saved
                    // and 1 is returned.
                    bool bDpFound = false;
                    foreach (IResultObject o in dpRecords)
                    {
                        newInstance["ServerNALPath"].StringValue = o["NALPath"].StringValue;
                        newInstance["SiteCode"].StringValue = o["SiteCode"].StringValue;
                        bDpFound = true;
                    }

                    if (!bDpFound)
                    {
                        log.Error(String.Format("Unable to retrieve the distribution point \"{0}\"", sDistributionPointName));
                        return 1;
                    }

                    newInstance.Put();

                    log.Info("Successfully distributed the application");

                }
                return 0;//Success
            }

            return 1;

        }

        /// <summary>
        /// Creates an SMS_ApplicationAssignment for the latest revision of the named application
        /// and the named collection. It returns 0 on success and 1 when either one is missing.
        /// Errors from the provider, or from parsing CI_ID, are not caught here.
        /// </summary>
        public int DeployApplication(String sApplicationName, String sCollectionName)
        {
            // Create our connection object
            ConnectionManagerBase connection = mikSCCM.GetConnectionObject();

            log.Info(String.Format("Deploying application \"{0}\" to collection \"{1}\"",
                sApplicationName, sCollectionName));

            WqlResultObject wroApplication = GetApplicationWQLFromName(sApplicationName);

            if (wroApplication != null)
            {

                String sQuery = "SELECT * FROM SMS_Collection Where Name = '" + EscapeWqlString(sCollectionName) + "'";
                WqlQueryResultsObject queryResults = connection.QueryProcessor.ExecuteQuery(sQuery) as WqlQueryResultsObject;
                WqlResultObject wqlCollection = null;

                // Unlike the application lookup, this visits every row and keeps the last matching
                // collection.
                foreach (WqlResultObject wro in queryResults)
                {
                    wqlCollection = wro;
                }

                if (wqlCollection == null)
                {
                    log.Error(String.Format("Unable to retrieve the collection \"{0}\"", sCollectionName));
                    return 1;
                }

                IResultObject deploymentForCollection = connection.CreateInstance("SMS_ApplicationAssignment");

                // One timestamp feeds both StartTime and EnforcementDeadline, so the deployment is
                // available and due at the moment it is created. This is local time, since
                // UseGMTTimes is false.
                DateTime enforcementTime = DateTime.Now;

                deploymentForCollection["ApplicationName"].StringValue = wroApplication.PropertyList["LocalizedDisplayName"];
                deploymentForCollection["AssignedCI_UniqueID"].StringValue = wroApplication.PropertyList["CI_UniqueID"];
                // AssignedCIs holds the application's CI_ID as a one-element array. int.Parse
                // throws if the property is not numeric.
                deploymentForCollection["AssignedCIs"].IntegerArrayValue = new int[] { int.Parse(wroApplication.PropertyList["CI_ID"]) };
                // The assignment name joins the two names: Foo and AllPCs give
                // Foo_AllPCs_Deployment.
                deploymentForCollection["AssignmentName"].StringValue = sApplicationName + "_" + sCollectionName + "_Deployment";
                deploymentForCollection["CollectionName"].StringValue = wqlCollection.PropertyList["Name"];
                deploymentForCollection["DisableMomAlerts"].BooleanValue = true;
                deploymentForCollection["AssignmentDescription"].StringValue = "Created by IXVEVO MIK SDK";
                deploymentForCollection["EnforcementDeadline"].DateTimeValue = enforcementTime;
                deploymentForCollection["NotifyUser"].BooleanValue = true;
                deploymentForCollection["OfferFlags"].LongValue = 0;
                deploymentForCollection["DesiredConfigType"].LongValue = 1;
                deploymentForCollection["OverrideServiceWindows"].BooleanValue = false;
                deploymentForCollection["RebootOutsideOfServiceWindows"].BooleanValue = false;
                deploymentForCollection["RequireApproval"].BooleanValue = false;
                deploymentForCollection["StartTime"].DateTimeValue = enforcementTime;
                deploymentForCollection["SuppressReboot"].LongValue = 0;
                deploymentForCollection["TargetCollectionID"].StringValue = wqlCollection.PropertyList["CollectionID"];
                deploymentForCollection["UseGMTTimes"].BooleanValue = false;
                deploymentForCollection["UserUIExperience"].BooleanValue = true;
                deploymentForCollection["WoLEnabled"].BooleanValue = false;
                deploymentForCollection["LocaleID"].LongValue = 1033;

                deploymentForCollection.Put();
                log.Info("Successfully deployed the application");
            }
            else
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns the LogonName of the first SMS_Admin row, read through the GUI connection
        /// mikSCCM2. It returns null when there are no rows, and null after logging when the query
        /// throws.
        /// </summary>
        public string GetLogonName()
        {
            try
            {
                String sAdminQuery = "SELECT * FROM SMS_Admin";
                IResultObject administrators = mikSCCM2.RunQuery(sAdminQuery);
                string sLogonName = null;
                foreach (IResultObject admin in administrators)
                {
                    sLogonName = admin["LogonName"].StringValue;
                    break;
                }
                // The result set is disposed only on the success path; an exception skips this
                // call.
                administrators.Dispose();
                return sLogonName;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return null;
            }
        }
        #endregion
    }
}
