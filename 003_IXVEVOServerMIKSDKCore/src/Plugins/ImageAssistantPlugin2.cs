/*
 * Builds a Configuration Manager task sequence that runs HPImageAssistant.exe on client machines,
 * saves it as a task sequence package, and keeps the plugin's settings as JSON in the package's
 * ISVString property. InitializeTSSettings must run first: it fills hpiaCommandLine, or
 * bdcCommandLineList when baseline machines are selected, and then turns those into steps on
 * tsObject. CreateTSPackage or ModifyTSPackage then writes tsObject and the settings to the
 * server, and TSRetrieveSettings reads the settings back. The credential fields are set while the
 * steps are built and are reused by every step factory in the class.
 */
using IXVEVO.Server.MIK.SDK;
using IXVEVO.Server.MIK.SDKCore.Helper;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IXVEVO.Server.MIK.SDKCore.Plugins
{
    public class ImageAssistantPlugin2 : MIKTSPlugin
    {
        #region Local Variables

        private const string HPIADescription = "IXVEVO Image Assistant";
        /// <summary>
        /// Local folder on the client that the download step copies the tool into; the main step
        /// runs from it and the cleanup step deletes it.
        /// </summary>
        private static readonly string WORKING_DIR = @"C:\SWSetup\sp91856";
        /// <summary>
        /// Passed to the tool as its download folder; the last step of the sequence removes it.
        /// </summary>
        private static readonly string softPaqDownloadFolder = @"C:\SWSetup\HPIASoftpaqs";
        private static readonly string RECOMMENDATION_PATH = @"C:\SWSetup\HPIA_Analysis\HPIA_Recommendation";
        private static readonly string COMPLIANCE_PATH = @"C:\SWSetup\HPIA_Analysis\HPIA_ComplianceReport";
        /// <summary>
        /// The value carries its own double quotes so that cmd treats the path with spaces as one
        /// argument in the xcopy and rmdir command lines.
        /// </summary>
        private static readonly string DEFAULT_REPORT_PATH = "\"C:\\ProgramData\\IXVEVO\\IXVEVO Image Assistant\"";
        private static readonly string AUTOMATED_UPDATES_MANAGEMENT_TITLE = "Automated Updates Management (IXVEVO Recommended Updates)";
        private static readonly string AUTOMATED_UPDATES_MANAGEMENT_DESCRIPTION = "It will install the latest drivers for a system.";
        /// <summary>
        /// Besides naming the group step, this title marks baseline mode: generateTaskSequenceSteps
        /// compares the step name against it to choose between one group of per-machine steps and a
        /// single tool step.
        /// </summary>
        private static readonly string SET_STANDARD_TITLE = "Set Standard Configuration (Custom Updates)";
        private static readonly string SET_STANDARD_DESCRIPTION = "It will install softpaqs selected from recommendation list.";

        /// <summary>
        /// Holds a preset account until the settings supply one. Steps run as a user only when both
        /// this and USERPWD are non-empty, so without a password this default has no effect.
        /// </summary>
        private string USERACCOUNT = @"EXAMPLEDOMAIN\Administrator";
        private string USERPWD = "";
        private string SiteCode = "";
        private string SiteServerName = "";

        /// <summary>
        /// Base command line; generateHPIACommadLine appends one " /Key[:Value]" argument per
        /// option to this field.
        /// </summary>
        private string hpiaCommandLine = @"cmd.exe /c start /wait " + WORKING_DIR + "\\HPImageAssistant.exe";
        /// <summary>
        /// Set by createSPListFile to the UNC folder on the site server share where the per-machine
        /// softpaq list files are written.
        /// </summary>
        private string softpaqListFilePath = null;
        /// <summary>
        /// One command line per selected machine that has a MachineID, in the order of
        /// SelectedMachines; generateSetStandardConfigurationSteps relies on that order to look
        /// lines up by index.
        /// </summary>
        List<string> bdcCommandLineList = null;
        /// <summary>
        /// Filled from the settings by generateHPIACommadLine; when it holds selected machines,
        /// baseline mode is chosen.
        /// </summary>
        BaselineDriverManagementSetting baselineDriverManagement;
        #endregion

        #region TaskSequence Methods

        /// <summary>
        /// Caches the connection and the site code and server name, which later build the UNC paths
        /// for the package share and the softpaq list files.
        /// </summary>
        public ImageAssistantPlugin2(MIKSCCM mikSCCM, string taskSequenceName)
            : base(mikSCCM, taskSequenceName)
        {
            connection = mikSCCM.GetConnectionObject();
            sPluginDescription = HPIADescription;
            SiteCode = mikSCCM.GetSiteServerCode();
            SiteServerName = mikSCCM.GetSiteServerName();
        }

        /// <summary>
        /// Returns IncorrectSettings for an empty dictionary. Otherwise it builds the command line
        /// first and the steps second, because the steps read hpiaCommandLine, bdcCommandLineList
        /// and the chosen step name.
        /// </summary>
        public override MIKResult InitializeTSSettings(Dictionary<string, object> pluginPropertiesDictionary, string policyVersion = "", string policyGUID = "")
        {
            if (pluginPropertiesDictionary.Count == 0)
                return MIKResult.IncorrectSettings;

            // The clone is what CreateTSPackage and ModifyTSPackage later read. The step builders
            // below use the dictionary that was passed in.
            sPluginPropertiesDictionary = Common.Utils.CloneDictionary(pluginPropertiesDictionary);

            // tsObject has to exist before generateTaskSequenceSteps appends to its Steps array.
            tsObject = taskSequence.CreateTaskSequence();

            // Create the HPIA specific command line
            string stepDescription = null;
            string stepName = null;
            // stepName comes back either as the automated-updates title or as SET_STANDARD_TITLE,
            // and that choice picks the step layout in generateTaskSequenceSteps.
            bool generatedHpiaCommandLines = generateHPIACommadLine(pluginPropertiesDictionary, out stepName, out stepDescription);
            if (!generatedHpiaCommandLines)
            {
                log.Error(MIKResult.CreateTaskSequence.ToString());
                log.Info("Failed to complete InitializeTSSettings()");
                return MIKResult.CreateTaskSequence;
            }
            else
                log.Info("Successfully created commandLine: {0}", hpiaCommandLine);

            // Create the steps
            bool generatedTaskSequenceSteps;
            generatedTaskSequenceSteps = generateTaskSequenceSteps(pluginPropertiesDictionary, stepName, stepDescription);
            if (!generatedTaskSequenceSteps)
            {
                log.Error(MIKResult.CreateTaskSequence.ToString());
                log.Info("Failed to complete InitializeTSSettings()");
                return MIKResult.CreateTaskSequence;
            }
            else
                log.Info("Successfully created steps for HPIA.");

            log.Info("Successfully completed InitializeTSSettings()");

            return MIKResult.Success;
        }

        /// <summary>
        /// Requires InitializeTSSettings to have run, since the package is created from tsObject.
        /// Every failure is logged and mapped to SaveToServer.
        /// </summary>
        public override MIKResult CreateTSPackage(IResultObject tsPackageObject)
        {
            try
            {
                #region Create TS
                // Save the Task Sequence PackageID to within this object
                PluginID = taskSequence.CreateTaskSequencePackage(sPluginName, sPluginDescription, HPIADescription, tsObject);

                if (string.IsNullOrEmpty(PluginID))
                {
                    log.Error("Unable to create the task sequence package for {0}", sPluginName);
                    return MIKResult.SaveToServer;
                }

                if (sPluginPropertiesDictionary.Count == 0)
                {
                    log.Error("Unable to save policy as no settings present");
                    return MIKResult.SaveToServer;
                }

                #endregion Create TS

                // Extract DriverManagement Policy
                BaselineDriverManagementSetting baselineDriverManagement = new BaselineDriverManagementSetting();
                // The dictionary values are dynamic, so these assignments are bound at run time; a
                // value of the wrong type throws here and ends in the catch below.
                if (sPluginPropertiesDictionary.ContainsKey("BaselineDriverConfiguration"))
                    baselineDriverManagement = sPluginPropertiesDictionary["BaselineDriverConfiguration"];

                // Extract User Account Policy
                UserAccountSettings userAccount = new UserAccountSettings();
                if (sPluginPropertiesDictionary.ContainsKey("UserAccount"))
                    userAccount.UserName = sPluginPropertiesDictionary["UserAccount"];

                ImageAssistantSettings ImageAssistantSettings = new ImageAssistantSettings();
                // DriverManagementJson is read without a ContainsKey check. A missing key throws,
                // and the catch turns that into SaveToServer.
                ImageAssistantSettings.AutomatedDriverManagement = sPluginPropertiesDictionary["DriverManagementJson"];
                ImageAssistantSettings.BaselineDriverManagement = baselineDriverManagement;
                ImageAssistantSettings.UserAccount = userAccount;

                // Only UserName is set on the account at this point, so no password is stored in
                // the JSON.
                string serializeData = JsonConvert.SerializeObject(ImageAssistantSettings);

                // The freshly created package is fetched by ID, refreshed with Get, given the
                // JSON, and written back with Put.
                IResultObject polObj = getPackageObjectFromPackageID(PluginID);
                polObj.Get();
                polObj["ISVString"].StringValue = serializeData;
                polObj.Put();

                log.Info("Successfully saved the Task Sequence: {0}", sPluginName);
            }
            catch (Exception e)
            {
                log.Error("Unable to save the task Seqeuence package.");
                return MIKResult.SaveToServer;
            }
            return MIKResult.Success;
        }

        /// <summary>
        /// Needs PluginID to be set and returns PluginIDMissing otherwise. It reverses
        /// CreateTSPackage by turning the ISVString JSON back into the same dictionary keys the
        /// other methods read.
        /// </summary>
        public override MIKResult TSRetrieveSettings(FeatureType featureType, object pluginName, out Dictionary<string, object> pluginDictionary)
        {
            pluginDictionary = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(PluginID))
                return MIKResult.PluginIDMissing;

            try
            {
                // Get the Policy
                IResultObject polObj = getPackageObjectFromPackageID(PluginID);

                polObj.Get();
                var data = polObj["ISVString"].StringValue;

                // If ISVString is empty or is not valid JSON for these settings, the failure lands
                // in the catch and becomes RetriveFromServer.
                ImageAssistantSettings imageAssistantSettings = JsonConvert.DeserializeObject<ImageAssistantSettings>(data);

                pluginDictionary["DriverManagementJson"] = imageAssistantSettings.AutomatedDriverManagement;
                pluginDictionary["BaselineDriverConfiguration"] = imageAssistantSettings.BaselineDriverManagement;
                // No password is stored, so an empty value is always returned for it.
                pluginDictionary["UserPassword"] = string.Empty;
                pluginDictionary["UserAccount"] = imageAssistantSettings.UserAccount.UserName;

                log.Info("Successfully retrieved the data of {0}", pluginName);
                polObj.Dispose();
            }
            catch (Exception e)
            {
                log.Error("Unable to retrieve data.");
                return MIKResult.RetriveFromServer;
            }
            return MIKResult.Success;
        }

        /// <summary>
        /// Saves the current tsObject into an existing package and then rewrites its ISVString. A
        /// null package returns UpdateToServer.
        /// </summary>
        public override MIKResult ModifyTSPackage(IResultObject taskSequencePackage)
        {
            if (taskSequencePackage == null) return MIKResult.UpdateToServer;

            #region Save TS
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            //Adding the "parameters" we want to send to the method
            parameters.Add("TaskSequence", tsObject);
            parameters.Add("TaskSequencePackage", taskSequencePackage);

            //Call the "SetSequence" method of the "SMS_TaskSequencePackage" class                
            IResultObject temp = connection.ExecuteMethod("SMS_TaskSequencePackage", "SetSequence", parameters);

            string res = temp["SavedTaskSequencePackagePath"].StringValue;

            // For a result such as SMS_TaskSequencePackage.PackageID="ABC00012", splitting on '='
            // gives "ABC00012" with its quotes, and splitting that on '"' gives an empty string,
            // ABC00012 and another empty string, so index 1 is the ID.
            string[] resultArray = res.Split('=')[1].Split('"');
            string rePackageID = resultArray[1];

            // A differing ID means the sequence was saved into some other package. That package is
            // deleted and the update is reported as failed.
            if (!string.Equals(rePackageID, PluginID))
            {
                QueryHelper.DeleteSingleTaskSequence(mikSCCM, rePackageID);
                return MIKResult.UpdateToServer;
            }
            #endregion Save TS

            // Extract DriverManagement Policy
            BaselineDriverManagementSetting baselineDriverManagement = new BaselineDriverManagementSetting();
            if (sPluginPropertiesDictionary.ContainsKey("BaselineDriverConfiguration"))
                baselineDriverManagement = sPluginPropertiesDictionary["BaselineDriverConfiguration"];

            // Extract User Account Policy
            UserAccountSettings userAccount = new UserAccountSettings();
            if (sPluginPropertiesDictionary.ContainsKey("UserAccount"))
                userAccount.UserName = sPluginPropertiesDictionary["UserAccount"];
            // The password is taken when one is given, but like on creation it is not written to
            // ISVString (UserPassword is not serialized).
            if (sPluginPropertiesDictionary.ContainsKey("UserPassword"))
                userAccount.UserPassword = sPluginPropertiesDictionary["UserPassword"];

            ImageAssistantSettings ImageAssistantSettings = new ImageAssistantSettings();
            ImageAssistantSettings.AutomatedDriverManagement = sPluginPropertiesDictionary["DriverManagementJson"];
            ImageAssistantSettings.BaselineDriverManagement = baselineDriverManagement;
            ImageAssistantSettings.UserAccount = userAccount;
            string serializeData = JsonConvert.SerializeObject(ImageAssistantSettings);

            // The package is refreshed before ISVString is set, so the Put below writes the new
            // JSON over the server's current copy.
            taskSequencePackage.Get();
            taskSequencePackage[@"ISVString"].StringValue = serializeData;

            log.Info("Successfully modified the Task Sequence: {0}", sPluginName);

            taskSequencePackage.Put();

            return MIKResult.Success;
        }
        #endregion

        #region TaskSequenceStep Methods
        /// <summary>
        /// Appends four steps to tsObject in a fixed order: copy the tool from the site server, run
        /// it (or a group of per-machine runs), delete the tool folder, and delete the softpaq
        /// download folder. Any exception is logged and returns false, and then nothing is
        /// appended.
        /// </summary>
        private bool generateTaskSequenceSteps(Dictionary<string, dynamic> pluginPropertiesDictionary, string stepName, string stepDescription)
        {
            #region Collect credentials
            try
            {
                if (pluginPropertiesDictionary.ContainsKey("UserAccount"))
                    USERACCOUNT = pluginPropertiesDictionary["UserAccount"];
                if (pluginPropertiesDictionary.ContainsKey("UserPassword"))
                    USERPWD = pluginPropertiesDictionary["UserPassword"];
                #endregion
                #region Download HPIA Package from DP (One step)
                // Generate the Download HPIA from DP step
                string commandLine = string.Format(@"cmd.exe /c  xcopy \\{0}\SMS_{1}\IXVEVO\MIK\sp91856 C:\SWSetup\sp91856 /O /X /E /H /K /Y /I",
                    mikSCCM.GetSiteServerName(), mikSCCM.GetSiteServerCode());

                RunCommandLineAction TaskSequenceRunCommandLineAction = new RunCommandLineAction(connection, "Download HPIA Package", "Downloads HPIA from server.", commandLine);
                TaskSequenceRunCommandLineAction.GetCommandLineStep();

                IResultObject DownloadStepObj = TaskSequenceRunCommandLineAction.SetCommandLineStep();
                // Run-as credentials are applied only when both account and password are
                // non-empty; otherwise the step runs in the default task sequence context.
                if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
                {
                    // Setting the user credentials
                    DownloadStepObj["RunAsUser"].BooleanValue = true;
                    DownloadStepObj["UserName"].StringValue = USERACCOUNT;
                    DownloadStepObj["UserPassword"].StringValue = USERPWD;
                }
                #endregion
                #region Command Line (one step)
                IResultObject commandLineStepObject = null;
                // In baseline mode the main entry is one group containing a step per machine. A
                // missing BaselineDriverConfiguration key leaves commandLineStepObject null.
                if (string.Equals(stepName, SET_STANDARD_TITLE))
                {
                    if (pluginPropertiesDictionary.ContainsKey("BaselineDriverConfiguration"))
                    {
                        BaselineDriverManagementSetting bdcSettngs = pluginPropertiesDictionary["BaselineDriverConfiguration"];
                        generateSetStandardConfigurationSteps(bdcSettngs.SelectedMachines, out commandLineStepObject);
                    }
                }
                else
                {
                    // Generate the command line step
                    RunCommandLineAction TaskSequenceRunCommandLineActionHPIA;
                    TaskSequenceRunCommandLineActionHPIA = new RunCommandLineAction(connection, stepName, stepDescription, hpiaCommandLine);
                    TaskSequenceRunCommandLineActionHPIA.GetCommandLineStep();
                    commandLineStepObject = TaskSequenceRunCommandLineActionHPIA.SetCommandLineStep();
                    // The tool is run from the folder the download step filled.
                    commandLineStepObject["WorkingDirectory"].StringValue = WORKING_DIR;

                    if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
                    {
                        // Setting the user credentials
                        commandLineStepObject["RunAsUser"].BooleanValue = true;
                        commandLineStepObject["UserName"].StringValue = USERACCOUNT;
                        commandLineStepObject["UserPassword"].StringValue = USERPWD;
                    }
                }
                #endregion Command Line
                #region Remove HPIA Package from local disk (One Step)
                // Create the Remove HPIA Package from the local disk step
                string removeHpiaCommandLine = string.Format(@"cmd.exe /c rmdir {0} /s /q", WORKING_DIR);

                // Generate the Remove HPIA from local disk step
                RunCommandLineAction TaskSequenceRemoveHpiaRunCommandLineAction = new RunCommandLineAction(connection, "Remove HPIA Package", "Cleans HPIA junk", removeHpiaCommandLine);
                TaskSequenceRemoveHpiaRunCommandLineAction.GetCommandLineStep();
                IResultObject RemoveHPIAStepObj = TaskSequenceRemoveHpiaRunCommandLineAction.SetCommandLineStep();

                if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
                {
                    // Setting the user credentials
                    RemoveHPIAStepObj["RunAsUser"].BooleanValue = true;
                    RemoveHPIAStepObj["UserName"].StringValue = USERACCOUNT;
                    RemoveHPIAStepObj["UserPassword"].StringValue = USERPWD;
                }

                #endregion
                #region Remove softpaq Junk (one Step)
                // The cutoff is fixed when the sequence is built. On the client, the condition
                // compares the folder's date with this stored value.
                DateTime cutOffDateTime = DateTime.UtcNow;

                // Create the conditional expression for the Remove Junk step
                // If there is a SoftPaq folder downloaded within the past few minutes, remove it
                TaskSequenceFolderConditionExpression taskSequenceFolderConditionExpression = new TaskSequenceFolderConditionExpression(connection, cutOffDateTime,
                    ConditionOperators.Greater, softPaqDownloadFolder);

                taskSequenceFolderConditionExpression.GetFolderConditionExpression();

                // Add the conditional expression to the condition collection
                TaskSequenceCondition taskSequenceCondition = new TaskSequenceCondition(connection);

                taskSequenceCondition.AddExpression(taskSequenceFolderConditionExpression.SetFolderConditionExpression());
                taskSequenceCondition.GetConditions();

                string removeJunkCommandLine = string.Format(@"cmd.exe /c rmdir {0} /s /q", softPaqDownloadFolder);

                // Generate the Remove SoftPaqs step
                RunCommandLineAction TaskSequenceRemoveJunkRunCommandLineAction = new RunCommandLineAction(connection, "Remove Junks", "Cleans HPIA junk", removeJunkCommandLine);
                // The condition is attached before the step object is generated, the same order
                // generateCommandLineStep and generateComplianceMeasureStep use.
                TaskSequenceRemoveJunkRunCommandLineAction.Conditions = taskSequenceCondition.SetConditions();
                TaskSequenceRemoveJunkRunCommandLineAction.GetCommandLineStep();
                IResultObject RemoveJunkStepObj = TaskSequenceRemoveJunkRunCommandLineAction.SetCommandLineStep();
                if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
                {
                    // Setting the user credentials
                    RemoveJunkStepObj["RunAsUser"].BooleanValue = true;
                    RemoveJunkStepObj["UserName"].StringValue = USERACCOUNT;
                    RemoveJunkStepObj["UserPassword"].StringValue = USERPWD;
                }
                #endregion
                // Get the list of steps currently within this object
                var existingSteps = tsObject.GetArrayItems(@"Steps");

                // Add this new step to the end of the list
                existingSteps.Add(DownloadStepObj);
                existingSteps.Add(commandLineStepObject);
                existingSteps.Add(RemoveHPIAStepObj);
                existingSteps.Add(RemoveJunkStepObj);

                // Save the list back to within this object
                tsObject.SetArrayItems(@"Steps", existingSteps);
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                log.Error("Unable to Create Step: {0}", stepName);
                return false;
            }

            log.Info("Successfully created Step: {0}", stepName);

            return true;
        }
        #endregion TaskSequenceStep Methods

        #region HPIA Command Line Generator
        /// <summary>
        /// Picks the mode. With selected baseline machines it returns the per-machine command
        /// lines; otherwise it appends the automated options to hpiaCommandLine. stepName and
        /// stepDescription default to the automated-updates texts and are switched only in baseline
        /// mode.
        /// </summary>
        bool generateHPIACommadLine(Dictionary<string, dynamic> pluginPropertiesDictionary, out string stepName, out string stepDescription)
        {
            stepName = AUTOMATED_UPDATES_MANAGEMENT_TITLE;
            stepDescription = AUTOMATED_UPDATES_MANAGEMENT_DESCRIPTION;

            List<string> updatedMachines = new List<string>();
            List<MachineDetails> machineList = new List<MachineDetails>();

            if (pluginPropertiesDictionary.ContainsKey("BaselineDriverConfiguration"))
            {
                baselineDriverManagement = pluginPropertiesDictionary["BaselineDriverConfiguration"];
            }

            // The null check covers the case where the field was never set because the key was
            // absent.
            if (baselineDriverManagement != null && baselineDriverManagement.SelectedMachines.Count > 0)
            {
                machineList = baselineDriverManagement.SelectedMachines;
                stepName = SET_STANDARD_TITLE;
                stepDescription = SET_STANDARD_DESCRIPTION;
                // The result is whatever the per-machine builder returns; hpiaCommandLine is left
                // unchanged in this mode.
                return generateBaselineDriverConfigurationCommandLines(machineList, out bdcCommandLineList);

            }
            else
            {
                // Create a name-value collection of all the settings given by DM
                NameValueCollection hpiaOptonsSet = getAutomatedDriverManagementSettings(pluginPropertiesDictionary["DriverManagementJson"]);

                if (hpiaOptonsSet.Keys.Count == 0)
                    return false;
                else
                {
                    // Keys come out in insertion order, so a key with an empty value becomes "
                    // /Silent" and one with a value becomes " /Operation:Analyze". Repeated
                    // Category keys arrive as one comma-joined value, e.g. "
                    // /Category:BIOS,Drivers".
                    foreach (string key in hpiaOptonsSet.Keys)
                    {
                        if (string.IsNullOrEmpty(hpiaOptonsSet[key]))
                        {
                            string arg = " /" + key;
                            hpiaCommandLine = hpiaCommandLine + arg;
                        }
                        else
                        {
                            string arg = " /" + key + ":" + hpiaOptonsSet[key];
                            hpiaCommandLine = hpiaCommandLine + arg;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds one install command line per machine that has a MachineID, writing each machine's
        /// softpaq list file on the way. Any exception, including a short softpaq name in
        /// formatSoftpaqNames, sets the list to null and returns false.
        /// </summary>
        bool generateBaselineDriverConfigurationCommandLines(List<MachineDetails> systemList, out List<string> bdcCommandLineList)
        {
            bdcCommandLineList = new List<string>();
            try
            {
                foreach (MachineDetails machine in systemList)
                {
                    // Machines without an ID are skipped here and again in
                    // generateSetStandardConfigurationSteps, so both passes count the same
                    // machines.
                    if (String.IsNullOrEmpty(machine.MachineID))
                        continue;
                    List<string> machineSPList = new List<string>();
                    machineSPList = formatSoftpaqNames(machine.SelectedSoftPaqs);
                    // With no SP-prefixed softpaqs the list file is not written and the path is
                    // null, which leaves "/SPList:" with nothing after it.
                    string spListFilePath_Local = createSPListFile(machineSPList, machine.MachineName);
                    string spListArgument = "/SPList:" + spListFilePath_Local;
                    // For a list file "MyModel.txt" on the share, the line runs the tool with
                    // /Operation:Analyze /Action:Install /SPList: followed by that UNC path, plus
                    // the download and report folders.
                    string bdcConfigurationCommandLine = String.Format(@"cmd.exe /c start /wait {0}\HPImageAssistant.exe /Operation:Analyze /Action:Install {1} /Debug /SoftpaqDownloadFolder:{2} /Silent /ReportFolder:{3}", WORKING_DIR, spListArgument, softPaqDownloadFolder, RECOMMENDATION_PATH);//explicitly specified SPList file
                    bdcCommandLineList.Add(bdcConfigurationCommandLine);
                }
                return true;
            }
            catch (Exception e)
            {
                bdcCommandLineList = null;
                return false;
            }
        }

        /// <summary>
        /// Builds the group of per-machine steps for baseline mode. For empty or null input
        /// sscObject stays null; otherwise a group is created even if every machine is skipped.
        /// </summary>
        void generateSetStandardConfigurationSteps(List<MachineDetails> recommendationList, out IResultObject sscObject)
        {
            sscObject = null;
            if (recommendationList != null && recommendationList.Count > 0)
            {
                List<IResultObject> sscCommandLinesList = new List<IResultObject>();
                foreach (MachineDetails item in recommendationList)
                {
                    string stepName = string.Format("{0} Custom Configuration", item.MachineName);
                    string stepDescription = string.Format("This will set the standard confiuration for {0}", item.MachineName);

                    // Machines with no selected softpaqs get no step, nor do machines without an ID,
                    // which have no command line.
                    if (item.SelectedSoftPaqs.Count == 0 || String.IsNullOrEmpty(item.MachineID))
                        continue;
                    IResultObject conditionObject = generateWMIQueryCondition(item.MachineID);
                    // Each machine's command line is looked up by that machine's position among the
                    // machines with an ID, from which bdcCommandLineList is built, in order.
                    IResultObject commandLine = generateCommandLineStep(stepName, stepDescription, conditionObject, bdcCommandLineList.ElementAt(recommendationList.Where(machine => !String.IsNullOrEmpty(machine.MachineID)).ToList().IndexOf(item)));
                    sscCommandLinesList.Add(commandLine);
                }

                // Only machines with an ID and at least one selected softpaq contribute a step to
                // the group.
                sscObject = createGroupObject(sscCommandLinesList);
            }
        }

        /// <summary>
        /// Wraps the per-machine steps in one group step titled with SET_STANDARD_TITLE.
        /// </summary>
        IResultObject createGroupObject(List<IResultObject> groupStepsList)
        {
            TaskSequenceGroup taskSequenceGroup = new TaskSequenceGroup(connection, SET_STANDARD_TITLE, SET_STANDARD_DESCRIPTION, groupStepsList);
            return taskSequenceGroup.CreateGroupStep();
        }

        /// <summary>
        /// Creates one run-command-line step with the given condition and the tool folder as
        /// working directory, applying run-as credentials under the same rule as the other steps.
        /// On an exception it logs and returns null.
        /// </summary>
        IResultObject generateCommandLineStep(string stepName, string stepDescription, IResultObject conditionObject, string commandLine)
        {
            try
            {
                RunCommandLineAction taskSequenceRunCommandLineAction = new RunCommandLineAction(connection, stepName, stepDescription, commandLine);

                // Set the conditional expression on this particular step's Action
                taskSequenceRunCommandLineAction.Conditions = conditionObject;

                taskSequenceRunCommandLineAction.GetCommandLineStep();

                IResultObject commandLineStepObj = taskSequenceRunCommandLineAction.SetCommandLineStep();
                commandLineStepObj["WorkingDirectory"].StringValue = WORKING_DIR;

                // Reads USERACCOUNT and USERPWD as generateTaskSequenceSteps set them before
                // calling into the group builder.
                if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
                {
                    // Setting the user credentials
                    commandLineStepObj["RunAsUser"].BooleanValue = true;
                    commandLineStepObj["UserName"].StringValue = USERACCOUNT;
                    commandLineStepObj["UserPassword"].StringValue = USERPWD;
                }
                return commandLineStepObj;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a condition that is true only on machines whose baseboard Product equals
        /// machineID, so each per-machine step runs only on its matching hardware.
        /// </summary>
        IResultObject generateWMIQueryCondition(string machineID)
        {
            // Backslashes are doubled first and quotes escaped second, so the backslash added
            // before a quote is not doubled again: A'B becomes A\'B inside the WQL literal. A null
            // ID becomes an empty string.
            string escapedMachineID = (machineID ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string wmiQueryString = string.Format("SELECT Product FROM Win32_BaseBoard WHERE Product = '{0}'", escapedMachineID);

            TaskSequenceWMIQueryExpression taskSequenceWMIQueryExpression = new TaskSequenceWMIQueryExpression(connection, wmiQueryString, "ROOT\\CIMV2");
            taskSequenceWMIQueryExpression.GetTaskSequenceWMIQueryExpression();

            // Add the expression to the item(s) to be added to the collection
            TaskSequenceCondition taskSequenceCondition = new TaskSequenceCondition(connection);
            taskSequenceCondition.AddExpression(taskSequenceWMIQueryExpression.SetTaskSequenceWMIQueryExpression());

            taskSequenceCondition.GetConditions();
            return taskSequenceCondition.SetConditions();
        }

        /// <summary>
        /// Writes the softpaq names, one per line, to a .txt file on the site server share and
        /// returns its UNC path. It returns null when the list is null or empty, though the folder
        /// is created either way.
        /// </summary>
        string createSPListFile(List<string> softpaqList, string machineName = "")
        {
            // creates a list of recommended SP to install
            string spListFilePath_Local = null;
            // Spaces are stripped from the machine name: "My Model" gives "MyModel.txt", and an
            // empty name gives "RecommendedSoftPaq.txt".
            machineName = machineName != string.Empty ? machineName.Replace(" ", string.Empty) : string.Empty;
            // The folder sits on the SMS_ share of the site, so the path handed to clients is
            // readable from the network.
            softpaqListFilePath = @"\\" + SiteServerName + @"\SMS_" + SiteCode + @"\IXVEVO\MIK\BaselineDriverConfiguration\";
            if (!Directory.Exists(softpaqListFilePath))
            {
                Directory.CreateDirectory(softpaqListFilePath);
            }
            // An existing file is never overwritten; a numbered name is chosen instead.
            if (softpaqList != null && softpaqList.Count > 0)
            {
                string tempSPListFileName = machineName == string.Empty ? "RecommendedSoftPaq.txt" : machineName + ".txt";
                spListFilePath_Local = softpaqListFilePath + tempSPListFileName;
                if (!File.Exists(spListFilePath_Local))
                {
                    File.WriteAllLines(spListFilePath_Local, softpaqList.ToArray());
                }
                else
                {
                    // For an existing "Model.txt", the new file takes the first free name of
                    // "Model(2).txt", "Model(3).txt", ...
                    int fileCount = 1;
                    string fileName = Path.GetFileNameWithoutExtension(tempSPListFileName);
                    while (File.Exists(spListFilePath_Local))
                    {
                        tempSPListFileName = string.Format("{0}({1}).txt", fileName, ++fileCount);
                        spListFilePath_Local = softpaqListFilePath + tempSPListFileName;
                    }
                    File.WriteAllLines(spListFilePath_Local, softpaqList.ToArray());
                }
            }
            //add it to command line.
            return spListFilePath_Local;
        }

        /// <summary>
        /// Maps the automated settings onto the tool's switches. Operation, one
        /// Debug-or-ResultFilePath entry, the download folder, Silent and the report folder are
        /// always added; Category, Selection and Action depend on which settings are "Enabled".
        /// </summary>
        NameValueCollection getAutomatedDriverManagementSettings(AutomatedDriverManagementSetting admSettings)
        {
            NameValueCollection optionsSet = new NameValueCollection();

            // Mandatory HPIA Option
            optionsSet.Add("Operation", "Analyze");

            // HPIA Option for Category
            if (isAllCategoriesEnabled(admSettings.Categories.Driver, admSettings.Categories.Firmware,
                admSettings.Categories.Software, admSettings.Categories.BIOS))
            {
                // When all four categories are enabled, the single value All is used instead of
                // listing each one.
                optionsSet.Add("Category", "All");
            }
            else
            {
                // If the individual categories are supported in the current HPIA Version
                if (string.Equals(admSettings.Categories.BIOS, "Enabled"))
                    optionsSet.Add("Category", "BIOS");

                // NameValueCollection keeps repeated keys as one entry with comma-joined values,
                // so enabling BIOS and Drivers yields Category=BIOS,Drivers. If none is enabled,
                // no Category key is added.
                if (string.Equals(admSettings.Categories.Driver, "Enabled"))
                    optionsSet.Add("Category", "Drivers");

                if (string.Equals(admSettings.Categories.Firmware, "Enabled"))
                    optionsSet.Add("Category", "Firmware");

                if (string.Equals(admSettings.Categories.Software, "Enabled"))
                    optionsSet.Add("Category", "Software");
            }

            // HPIA Option for SoftpaqType
            if (string.Equals(admSettings.SoftpaqType.Critical, "Enabled")
                || string.Equals(admSettings.SoftpaqType.Routine, "Enabled")
                || string.Equals(admSettings.SoftpaqType.Recommend, "Enabled"))
            {
                // Any one of the three types being enabled adds Selection:All; none enabled adds
                // no Selection switch.
                optionsSet.Add("Selection", "All");
            }

            // HPIA Option for Action
            if (string.Equals(admSettings.Action.UpdatesOnlyInstalled, "Enabled") ||
                string.Equals(admSettings.Action.UpdateExistingMachine, "Enabled"))
            {
                // Either action flag adds Action:Install; otherwise the tool only analyzes.
                optionsSet.Add("Action", "Install");
            }

            // HPIA Option for Compliance
            if (string.Equals(admSettings.Compliance.Measure, "Enabled"))
            {
                // Measuring compliance adds ResultFilePath; otherwise an empty Debug value is
                // added, which becomes the bare " /Debug" switch.
                optionsSet.Add(@"ResultFilePath", COMPLIANCE_PATH);
            }
            else
                optionsSet.Add(@"Debug", "");

            // HPIA Option for Softpaq Download Folder, Silent Mode & Report Folder
            optionsSet.Add(@"SoftpaqDownloadFolder", softPaqDownloadFolder);
            // Empty values become value-less switches such as " /Silent".
            optionsSet.Add("Silent", "");
            optionsSet.Add(@"ReportFolder", RECOMMENDATION_PATH);

            return optionsSet;
        }

        /// <summary>
        /// Checks if all categories as given.
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="firmware"></param>
        /// <param name="software"></param>
        /// <param name="bIOS"></param>
        /// <returns></returns>
        private bool isAllCategoriesEnabled(string driver, string firmware, string software, string bIOS)
        {
            // Returns true only when all four values equal "Enabled" exactly under ordinal
            // comparison; null or any other casing counts as not enabled.
            List<string> categories = new List<string>();
            categories.Add(driver);
            categories.Add(firmware);
            categories.Add(software);
            categories.Add(bIOS);

            if (categories.All(category => string.Equals(category, "Enabled", StringComparison.Ordinal)))
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// To genearte step to capture compliance detials of HPIA operation
        /// </summary>
        /// <param name="complianceStepObj"></param>
        void generateComplianceMeasureStep(out IResultObject complianceStepObj)
        {
            // Builds a three-step group: run the tool with /Action:List /AutoReport, copy the
            // report folder to COMPLIANCE_PATH, then delete the default report folder. It reads
            // the credential fields, so they must be set before it is called.
            complianceStepObj = null;
            #region Compilation Measure Step
            /// Creates run commnad line for Compliance Measure Step.
            string stepName = "Generates Compliance Report";
            string stepDescription = "Creates Softpaq installation status SoftpaqReport.csv file.";
            // The tool path is written out in full here and matches WORKING_DIR plus the
            // executable name.
            string _commandLine = "cmd.exe /c start /wait C:\\SWSetup\\sp91856\\HPImageAssistant.exe /Operation:Analyze /Action:List /Silent /Debug /AutoReport";
            RunCommandLineAction taskSequenceRunCommandLineAction = new RunCommandLineAction(connection, stepName, stepDescription, _commandLine);
            taskSequenceRunCommandLineAction.GetCommandLineStep();
            IResultObject commandLine = taskSequenceRunCommandLineAction.SetCommandLineStep();
            if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
            {
                commandLine["RunAsUser"].BooleanValue = true;
                commandLine["UserName"].StringValue = USERACCOUNT;
                commandLine["UserPassword"].StringValue = USERPWD;
            }

            /// File Condtion to check SoftPaq report file.
            string complianceSaveStepString = "Saves the Compliance Report";
            string complianceSaveStepDescription = "Saves the Report in HPIA_Analysis Directory.";

            string complianceReportFilePath = @"C:\ProgramData\IXVEVO\IXVEVO Image Assistant\SoftpaqReport.csv";
            string complianceReportFileCopyCommandLine;
            // The copy source is the quoted default report folder, so the whole folder, not only
            // SoftpaqReport.csv, goes to COMPLIANCE_PATH.
            complianceReportFileCopyCommandLine = string.Format(@"cmd.exe /c  xcopy {0} {1} /O /X /E /H /K /Y /I", DEFAULT_REPORT_PATH, COMPLIANCE_PATH);
            // The condition compares SoftpaqReport.csv's date with the build-time UtcNow. Both the
            // copy and the cleanup steps share this one condition object.
            TaskSequenceFileProperties complianceReportFileProps = new TaskSequenceFileProperties(connection, complianceReportFilePath, null, null, DateTime.UtcNow, ConditionOperators.Greater);
            complianceReportFileProps.GetFileProperties();
            TaskSequenceCondition complianceReportCondition = new TaskSequenceCondition(connection);
            complianceReportCondition.AddExpression(complianceReportFileProps.SetFileProperties());
            complianceReportCondition.GetConditions();
            IResultObject conditionObject = complianceReportCondition.SetConditions();

            RunCommandLineAction complianceReportFileCopyStep = new RunCommandLineAction(connection, complianceSaveStepString, complianceSaveStepDescription, complianceReportFileCopyCommandLine);
            complianceReportFileCopyStep.Conditions = conditionObject;
            complianceReportFileCopyStep.GetCommandLineStep();
            IResultObject complianceReportFileCopyStepObject = complianceReportFileCopyStep.SetCommandLineStep();
            if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
            {
                complianceReportFileCopyStepObject["RunAsUser"].BooleanValue = true;
                complianceReportFileCopyStepObject["UserName"].StringValue = USERACCOUNT;
                complianceReportFileCopyStepObject["UserPassword"].StringValue = USERPWD;
            }

            /// Clean the default compliance report folder
            string complianceCleanupString = "Clean the Compliance Report";
            string complianceCleanupDescription = "Saves the Report in HPIA_Analysis Directory.";
            string complianceCleanupCommandLine;
            // Deletes the default report folder once its contents have been copied, under the same
            // file condition as the copy.
            complianceCleanupCommandLine = string.Format(@"cmd.exe /c rmdir {0} /s /q", DEFAULT_REPORT_PATH);
            RunCommandLineAction complianceReportCleanUpSetp = new RunCommandLineAction(connection, complianceCleanupString, complianceCleanupDescription, complianceCleanupCommandLine);
            complianceReportCleanUpSetp.Conditions = conditionObject;
            complianceReportCleanUpSetp.GetCommandLineStep();
            IResultObject complianceReportCleanUpStepObject = complianceReportCleanUpSetp.SetCommandLineStep();
            if (!string.IsNullOrEmpty(USERACCOUNT) && !string.IsNullOrEmpty(USERPWD))
            {
                complianceReportCleanUpStepObject["RunAsUser"].BooleanValue = true;
                complianceReportCleanUpStepObject["UserName"].StringValue = USERACCOUNT;
                complianceReportCleanUpStepObject["UserPassword"].StringValue = USERPWD; 
            }

            // Order within the group matters: generate the report, copy it, then remove the source
            // folder.
            List<IResultObject> complianceGroupSteps = new List<IResultObject>();
            complianceGroupSteps.Add(commandLine);
            complianceGroupSteps.Add(complianceReportFileCopyStepObject);
            complianceGroupSteps.Add(complianceReportCleanUpStepObject);
            TaskSequenceGroup complianceGroup = new TaskSequenceGroup(connection, "Compliance Measure Step", "Provides a detailed report on the status of softpaqs.", complianceGroupSteps);
            complianceStepObj = complianceGroup.CreateGroupStep();
            #endregion
        }
        #region Format softpaq names, soo that they don't have "SP" in front of them
        /// <summary>
        /// Keeps only names whose first two characters are exactly "SP" and removes every "SP" in
        /// them, so "SP12345" becomes "12345" and "sp12345" is dropped.
        /// </summary>
        List<string> formatSoftpaqNames(List<string> spList)
        {
            List<string> softPaqList = new List<string>();

            // removing the 'SP' at the start of softpaq name
            foreach (string softpaq in spList)
            {
                // A name shorter than two characters makes Substring throw, which
                // generateBaselineDriverConfigurationCommandLines catches and reports as failure.
                if (softpaq.Substring(0, 2).Equals("SP"))
                {
                    // Replace removes all occurrences, not just the leading one, so any later "SP"
                    // in the name is also removed.
                    softPaqList.Add(softpaq.Replace("SP", string.Empty));
                }
            }

            return softPaqList;
        }
    #endregion
    }
}
