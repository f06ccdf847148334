using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Reflection;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;
using Microsoft.ConfigurationManagement.AdminConsole;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using System.Collections.Generic;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.UI.Templates.PluginFactory;
using System.Drawing;
using IXVEVO.Server.MIK.UI.Templates.WizardTemplate.Properties;
using System.Text;
using WPFUserControls;
using System.Linq;

namespace IXVEVO.Server.MIK.UI.Templates.WizardTemplate
{
    public class WizardTemplate2 : SmsCustomDialog
    {
        #region Fields(private)
        private IPluginWizardUI pluginUI;
        private MIKCore objMIKCore;
        private Boolean editPolicy;
        private FeatureType featureType;
        private PluginActionType actionType;
        private Dictionary<FeatureType, Dictionary<string, Object>> lastSavedPropertiesDictionaryMap;
        private string customFormDataParam;
        private ConnectionManagerBase connectionManagerParam;
        private BaselineConfigurationItem configurationBaseline;
        private string taskSequence;
        private NavigationNode2 startNode = null;
        private readonly NavigationNode2 summaryNode = new NavigationNode2(){Title = "Summary", PageControl = new PluginSummaryView(), Icon = Resources.Summary};
        private readonly NavigationNode2 deployNode = new NavigationNode2() { Title = "Deploy", Hide = true, PageControl = new PolicySaveCompletionWindow() };
        private bool launchedFromSCCM = true;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Integration.ElementHost wizardControlHost;
        private WizardTemplateControl wizardTemplateControl;
        #endregion Fields(private)

        #region Methods(private)
        private void InitialiseTemplateForm()
        {
            InitializeComponent();
            lastSavedPropertiesDictionaryMap = new Dictionary<FeatureType, Dictionary<string, Object>>();
        }
        #endregion Methods(private)

        #region Methods(public)
        public WizardTemplate2()
        {
            InitialiseTemplateForm();
            connectionManagerParam = null;
        }
        public WizardTemplate2(ConnectionManagerBase cmBase, string customDataParam)
        {
            InitialiseTemplateForm();
            connectionManagerParam = cmBase;
            customFormDataParam = customDataParam;
        }
        public WizardTemplate2(ConnectionManagerBase cmBase, BaselineConfigurationItem baselineItem, string customDataParam, bool launchedFromSCCM)
        {
            InitialiseTemplateForm();
            connectionManagerParam = cmBase;
            configurationBaseline = baselineItem;
            customFormDataParam = customDataParam;
            this.launchedFromSCCM = launchedFromSCCM;
        }
        #endregion Methods(public)

        #region Initialisation Methods
        private void InitialiseCMConnection()
        {
            LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));

            if (connectionManagerParam == null)
            {
                connectionManagerParam = this.ConnectionManager;
            }

            try
            {
                // CustomFormData comes from the console host. When the host supplied none, for
                // example when the form was built directly as the BIOS sub-dialog, the string
                // passed to the constructor is used instead.
                featureType = SCCMCustomDataHelper.GetFeatureType(this.CustomFormData);
                actionType = SCCMCustomDataHelper.GetActionType(this.CustomFormData);
            }
            catch
            {
                featureType = SCCMCustomDataHelper.GetFeatureType(customFormDataParam);
                actionType = SCCMCustomDataHelper.GetActionType(customFormDataParam);
            }

            if (featureType == FeatureType.None)
            {
                LogService.GetInstance().Error("Unable to initialise plugin.");
                MessageBox.Show(Resources.PolicyNotImplementedMessage, Resources.Error);
                // Close is deferred through BeginInvoke because this runs during Load. The return
                // only leaves this method, so the caller continues and then fails on the missing
                // plugin.
                this.BeginInvoke(new MethodInvoker(this.Close));
                return;
            }

            if (actionType == PluginActionType.EDIT)
            {
                editPolicy = true;
            }
            else
            {
                editPolicy = false;
            }

            LogService.GetInstance().Info("MIKCore get Instance called.");
            // On failure Close is deferred, but objMIKCore stays null for the rest of Load.
            objMIKCore = PluginHelper.InitialiseSDK(this, connectionManagerParam);
            if (objMIKCore == null)
            {
                LogService.GetInstance().Error("Unable to create MIK instance");
                this.BeginInvoke(new MethodInvoker(this.Close));
                return;
            }

            // This is a great place to hook into the authentication API.
            IntelAuthenticateHelper.Init(objMIKCore);

            // These direct casts assume both keys exist in the connection's named values. A
            // missing key throws KeyNotFoundException.
            string serverName = (string)connectionManagerParam.NamedValueDictionary["ServerName"];
            string siteCode = (string)connectionManagerParam.NamedValueDictionary["ConnectedSiteCode"];

            LogService.GetInstance().Info(string.Format("Server Name = {0}, Site Code = {1}", serverName, siteCode));
        }
        //
        // For Testing
        // 
        private void InitialiseFakeCMConnection()
        {
            featureType = FeatureType.SYSTEM_MANAGEMENT;
            actionType = PluginActionType.CREATE;
            if (actionType == PluginActionType.EDIT)
            {
                editPolicy = true;
            }
            else
            {
                editPolicy = false;
            }

            LogService.GetInstance().Info("MIKCore get Instance called.");
            objMIKCore = PluginHelper.InitialiseSDK(this, null);
            if (objMIKCore == null)
            {
                LogService.GetInstance().Error("Unable to create MIK instance");
                this.BeginInvoke(new MethodInvoker(this.Close));
                return;
            }

            // This is a great place to hook into the authentication API.
            IntelAuthenticateHelper.Init(objMIKCore);
        }
        private bool InitialisePolicyCreation()
        {
            // InitialiseBaseline is only called when no baseline was passed in, for example one
            // handed over by the parent wizard.
            if (configurationBaseline == null && !PluginHelper.InitialiseBaseline(this, ref configurationBaseline, connectionManagerParam, editPolicy, featureType, this.objMIKCore))
            {
                return false;
            }

            this.Text = MIKPlugin.GetPolicyName(featureType, configurationBaseline.Name);

            return true;
        }
        /// <summary>
        /// This loads an existing policy for editing. If the user picks no baseline, or the policy
        /// is not in the chosen baseline, it throws PolicyNotInitializedException, and Load
        /// responds by closing the form.
        /// </summary>
        private void LoadPolicy()
        {
            //
            // First we need to find the baseline item...
            //

            if (configurationBaseline == null)
            {
                configurationBaseline = BaselineHelper.SelectBaseline(connectionManagerParam, objMIKCore, featureType, !editPolicy);
            }

            // Exit if no baseline selected
            if (configurationBaseline == null)
            {
                throw new PolicyNotInitializedException("No Configuration Baseline Selected");
            }

            objMIKCore.GetSpecificConfigurationItemFromBaseline(featureType, configurationBaseline);

            System.Collections.Generic.List<string> featuresNotRetrieved;
            if (!pluginUI.PluginDataManager.RetrievePolicy(objMIKCore, configurationBaseline, out featuresNotRetrieved))
            {
                string title = MIKPlugin.GetPluginName(featureType);
                string message = string.Format(Resources.PolicyDoesNotExistFormatMessage, title, configurationBaseline.Name);
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                throw new PolicyNotInitializedException(message);
            }

            // enumerate through the selected features and get the property dictionary for each...
            foreach (FeatureType selectedFeature in pluginUI.PluginDataManager.SupportedFeatureList)
            {
                LogService.GetInstance().Info(string.Format("Retrieved dictionary for policy {0} =", MIKPlugin.GetPluginName(selectedFeature)));

                // ...then get the property dictionary and flatten it out so we can do binding or examine the values...
                Dictionary<string, Object> pluginPropertiesDictionary = pluginUI.PluginDataManager.GetDictionary(selectedFeature);
                // If the policy doesn't exist the dictionary might be empty because the SDK doesn't create a dictionary if it can't find an existing policy.
                // Because this is a little informal we need to check for a null dictionary
                if (pluginPropertiesDictionary != null)
                {
                    foreach (KeyValuePair<string, Object> nameValuePair in pluginPropertiesDictionary)
                    {
                        LogService.GetInstance().Info(string.Format("\t{0} => {1}", nameValuePair.Key, nameValuePair.Value));
                    }
                }
            }

            // If we've loaded a policy set the title with the name of the policy
            this.Text = MIKPlugin.GetPolicyName(featureType, configurationBaseline.Name);
        }
        /// <summary>
        /// This makes sure a BIOS password is available when the plugin needs one. For a new policy
        /// whose baseline has no BIOS policy yet, it first runs a nested BIOS password wizard on
        /// the same baseline. It then reads the password back and aborts if there is still none.
        /// </summary>
        private void LaunchBaselinePasswordWorkflow()
        {
            LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));

            // Password Step
            string password = null;
            if (!editPolicy)
            {
                if (pluginUI.BiosPasswordRequired)
                {
                    if (BaselineHelper.IsPolicyPresent(FeatureType.BIOSConfiguration, configurationBaseline, this.objMIKCore))
                    {
                        password = BaselineHelper.GetBaselinePassword(configurationBaseline, featureType, this.objMIKCore);
                    }
                    else
                    {
                        //
                        // No BIOS policy exists in the baseline yet, so launch the BIOS plugin.
                        //
                        Visible = false;
                        // The nested dialog gets launchedFromSCCM false, so it shows its own
                        // deploy button.
                        WizardTemplate2 biosPolicyForm = new WizardTemplate2(connectionManagerParam, configurationBaseline, "BIOS Password,Create", false);
                        biosPolicyForm.ShowDialog();
                    }
                }
            }

            if (pluginUI.BiosPasswordRequired)
            {
                // The password is read again even when it was just fetched above, so the result of
                // the nested wizard is picked up.
                password = BaselineHelper.GetBaselinePassword(configurationBaseline, featureType, this.objMIKCore);
                if (password != null)
                {
                    pluginUI.BaselineBiosPassword = password;
                }
                else // If still nothing exit the plugin
                {
                    string title = MIKPlugin.GetPluginName(featureType);
                    string message = string.Format(Resources.BiosPasswordNeeded_FormatMessage, configurationBaseline.Name);
                    MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    // pluginUI is cleared so that the FormClosing check is skipped when the form
                    // closes after this failure.
                    pluginUI = null;
                    throw new PolicyNotInitializedException(message);
                }
                Visible = true;
            }
        }
        #endregion Initialisation Methods

        #region Dictionary Clone And Compare Methods
        /// <summary>
        /// This makes a shallow copy. The values are the same object references as in source, so a
        /// mutable value changed in place will not be detected as a change.
        /// </summary>
        private void CopyDict(Dictionary<string, object> source, Dictionary<string, object> dest)
        {
            LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));

            dest.Clear();
            // Add throws if the same key appears twice. That cannot happen when the source is
            // another Dictionary, because its keys are unique.
            foreach (KeyValuePair<string, object> entry in source)
            {
                dest.Add(entry.Key, entry.Value);
            }
        }
        private bool TestDictEqual(Dictionary<string, object> dict1, Dictionary<string, object> dict2)
        {
            LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));

            // Dictionaries of different sizes are never equal. Because the counts match, checking
            // that every key of dict1 exists in dict2 is enough to cover both directions.
            if (dict1.Count != dict2.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, object> kp in dict1)
            {
                object o;
                dict2.TryGetValue(kp.Key, out o);

                // A key whose value is null in either dictionary counts as a difference. So two
                // dictionaries that both hold the same key with null compare as unequal, and that
                // produces an unsaved-changes prompt.
                if (o == null || !o.Equals(kp.Value))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// This takes a per-feature snapshot of the current property values. If the manager or its
        /// feature list is null, the map comes back empty rather than null, so lookups by feature
        /// in it will fail.
        /// </summary>
        private Dictionary<FeatureType, Dictionary<string, Object>> CloneDictionaryMap(IPluginInformationManager pluginInformationManager)
        {
            LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));

            Dictionary<FeatureType, Dictionary<string, Object>> clonedMap = new Dictionary<FeatureType, Dictionary<string, Object>>();
            if (pluginInformationManager != null && pluginInformationManager.SupportedFeatureList != null)
            {
                foreach (FeatureType selectedFeature in pluginInformationManager.SupportedFeatureList)
                {
                    Dictionary<string, Object> dict = pluginInformationManager[selectedFeature];
                    Dictionary<string, Object> clonedDict = new Dictionary<string, Object>();
                    // A feature whose dictionary is null gets an empty snapshot.
                    if (dict != null)
                    {
                        CopyDict(dict, clonedDict);
                    }
                    clonedMap.Add(selectedFeature, clonedDict);
                }
            }
            return clonedMap;
        }
        /// <summary>
        /// This centres the form in the working area of its current screen. Math.Max pins it to the
        /// top-left corner when the form is larger than that area. For example, a 1200-wide form on
        /// a 1000-wide area at X=0 gives Max(0, -100) = 0.
        /// </summary>
        private void CenterFormToScreen()
        {
            Rectangle screenVariable = Screen.FromControl(this).WorkingArea;
            Location = new Point
            {
                X = Math.Max(screenVariable.X, screenVariable.X + (screenVariable.Width - Width) / 2),
                Y = Math.Max(screenVariable.Y, screenVariable.Y + (screenVariable.Height - Height) / 2)
            };
        }
        #endregion


        #region Event Handlers (form)
        /// <summary>
        /// This is the load sequence. It resolves the feature and action, creates the plugin UI,
        /// loads or creates the policy, handles the BIOS password, snapshots the values, then
        /// builds the navigation. Any failure closes the form. A PolicyNotInitializedException is
        /// logged only, because its message box, if any, has already been shown.
        /// </summary>
        private void WizardTemplate2_Load(object sender, EventArgs e)
        {
            try
            {
                LogService.GetInstance().Info(string.Format("{0}", MethodBase.GetCurrentMethod().Name));
                this.InitialiseCMConnection();

                //
                // Create our custom user interface, this will throw an exception on failure
                //
                pluginUI = PluginUIFactory.CreatePluginUI2(featureType, objMIKCore, !editPolicy);
                // Make absolutely sure we have managed to create a valid user interface...
                if (pluginUI == null)
                {
                    throw new PolicyNotInitializedException(string.Format("Unable to create {0} user interface", featureType));
                }

                //
                // Set the editPolicy flag for the plugin's data manager.  See comment for the 
                // setter for more details
                //
                pluginUI.IsEditPolicy = editPolicy;

                wizardTemplateControl.ShowBottomPanel = pluginUI.IsBottomNavigationRequired;

                //
                // TaskSequences as we have to present the policy the-way-it-looks-on-SCCM so they are NO different.
                // We can't rely on the plugin user code to do it's own thing because we've moved the page order around.
                //
                if (pluginUI.IsTaskSequencePolicy)
                {
                    // Attempt to load the task sequence
                    taskSequence = pluginUI.PluginDataManager.LoadPlugin(editPolicy);
                    if (string.IsNullOrEmpty(taskSequence))
                    {
                        throw new PolicyNotInitializedException("Unable to load Task Sequence.");
                    }
                }
                else if (editPolicy)
                {
                    // Editing a policy
                    LoadPolicy();
                }
                else
                {
                    // We are making a new policy so we'll need to do a few things to make sure we are not edit that baseline...

                    // Abort policy creation if failed...
                    if (!InitialisePolicyCreation())
                    {
                        throw new PolicyNotInitializedException("Policy creation failed.");
                    }
                }

                wizardTemplateControl.CreatePolicy = !editPolicy;

                //
                // BIOS Plugin requires a password so here is where we invoke BIOS plugin if required...
                //
                if (!pluginUI.IsTaskSequencePolicy)
                {
                    if (configurationBaseline == null)
                    {
                        throw new PolicyNotInitializedException("No Configuration Baseline Selected");
                    }

                    this.LaunchBaselinePasswordWorkflow();
                }

                //
                // Update the user interface master (Wizard Template Control)
                //

                //
                // Copy the initially loaded "base policy" to lastSavedPropertiesDictionaryMap
                //
                lastSavedPropertiesDictionaryMap = CloneDictionaryMap(pluginUI.PluginDataManager);

                wizardTemplateControl.PolicyName = pluginUI.PluginTitle;
                wizardTemplateControl.PolicyIcon = pluginUI.PluginImage;
                wizardTemplateControl.RevokeSupported = pluginUI.IsRevokeSupported;
                wizardTemplateControl.Unmange = pluginUI.IsRevoked;


                //
                // Let's start on the navigation menu proper...
                //
                NavigationController2 navController = pluginUI.NavigationController;
                if (navController == null)
                {
                    throw new PolicyNotInitializedException(string.Format("Plugin implementation does not have a valid navigation object"));
                }


                //
                // Task Sequences only get the bottom panel.
                // Therefore summary page is not shown so ne need to include a Summary menu item.
                //
                if (!pluginUI.IsTaskSequencePolicy)
                {
                    // Add summary and deploy page...
                    navController.Nodes.Add(summaryNode);
                }

                //
                // The StartPage2 and UserControl for the navigation item are usually created in the plugin View so if they are null we hook in here for convenience..
                //
                startNode = navController.Nodes[0];
                // A default start page is only created when the plugin gave start page info but
                // supplied no control for the first page.
                if (pluginUI.StartPageInfo != null && navController.PageControls[0] == null)
                {
                    StartPage2 startPage = new StartPage2();
                    WPFUserControls.Helper.PageHeaderInfo pageHeaderInfo = new WPFUserControls.Helper.PageHeaderInfo(null, "", "");
                    pageHeaderInfo.Title = pluginUI.StartPageInfo.Title;
                    pageHeaderInfo.Info = pluginUI.StartPageInfo.Info;
                    pageHeaderInfo.ImageSource = pluginUI.StartPageInfo.HeaderImageSource;
                    startPage.PageHeader = pageHeaderInfo;
                    startPage.StartPolicyHandler += StartPageControl_StartPolicHandler;
                    startNode.PageControl = startPage;
                    navController.PageControls[0] = startPage;
                }


                ((PolicySaveCompletionWindow)deployNode.PageControl).HideDeployButton = launchedFromSCCM;
                ((PolicySaveCompletionWindow)deployNode.PageControl).DeployPolicy += WizardTemplate2_DeployPolicy;
                navController.Nodes.Add(deployNode);

                wizardTemplateControl.PolicyUI = pluginUI;
                wizardTemplateControl.NavigationController = navController;

                if (!pluginUI.IsTaskSequencePolicy)
                {
                    if (editPolicy)
                    {
                        // This is going to hook into the naviagtion object and automatically jump to the deploy node if edit or update
                        navController.SelectedNode = summaryNode;

                        // Set Policy State so the correct text will be presented on the Deploy Node...
                        wizardTemplateControl.PolicyState = PolicyState.Updating;
                    }
                    else
                    {
                        navController.SelectedNode = startNode;

                        // Set Policy State so the correct text will be presented on the Deploy Node...
                        wizardTemplateControl.PolicyState = PolicyState.Creating;
                    }
                }
                else
                {
                    //
                    // TaskSequences are a little different which is why we hide the top panel.
                    // In turn we hide the deploy code below if we are are editing.
                    //
                    if (editPolicy)
                    {
                        // This assumes the task-sequence start node has at least four children,
                        // with a summary view at index 3. Anything else throws, and the exception
                        // is caught below, which closes the form.
                        NavigationNode2 task = startNode.Children[3];
                        ((PluginSummaryView)task.PageControl).SummaryDataList = pluginUI.SummaryPageData;
                        navController.SelectedNode = task;
                    }
                    else
                    {
                        navController.SelectedNode = startNode;
                    }

                    // The last node is the deploy node, which is excluded from navigation for task
                    // sequences.
                    navController.Nodes.Last().Exclude = true;
                }

                // Hook in for the plugin close button click
                pluginUI.ClosePolicy += WizardTemplateControl_ClosePolicy;

                // Point the existing UI at the controller's new tab/page details
                wizardTemplateControl.TabPageControls = navController.PageControls;
                // Hook up some the "event handlers" in the WizardTemplateControl and connect them to the equivalant methods in the Plugin.
                wizardTemplateControl.SavePolicy += WizardTemplateControl_SavePolicy;
                wizardTemplateControl.ClosePolicy += WizardTemplateControl_ClosePolicy;

            }
            catch (PolicyNotInitializedException exception)
            {
                LogService.GetInstance().Error(exception.Message);
                Close();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.Message, "Error");
                LogService.GetInstance().Error(exception.Message);
                Close();
            }
        }


        /// <summary>
        /// Deploying closes the wizard right away. Close still goes through FormClosing, so any
        /// unsaved edits still trigger the prompt.
        /// </summary>
        private void WizardTemplate2_DeployPolicy()
        {
            pluginUI.PluginDataManager.DeployPlugin();
            this.Close();
        }

        private void WizardTemplateControl_ClosePolicy()
        {
            Close();
        }
        /// <summary>
        /// This is async void because it is an event handler. Exceptions from the background save
        /// are caught here; others thrown after the await are not. The controls are disabled during the save so that no edits race with
        /// the background call.
        /// </summary>
        private async void WizardTemplateControl_SavePolicy()
        {
            //
            // Ask the view to check the data...
            //
            string message = null;
            ITabPageNavigationNotifier tabPageNavigationNotifier = pluginUI as ITabPageNavigationNotifier;
            // The plugin can veto the save. An empty message means it vetoed without anything to
            // show.
            if (tabPageNavigationNotifier != null && !tabPageNavigationNotifier.PreSavePolicyCheck(out message))
            {
                if (!string.IsNullOrEmpty(message))
                {
                    MessageBox.Show(message, pluginUI.PluginTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                return;
            }

            //
            // Set TabPageContainer in "Saving" state
            //
            if (!pluginUI.IsTaskSequencePolicy)
            {
                if (editPolicy)
                {
                    wizardTemplateControl.PolicyState = PolicyState.Updating;
                    wizardTemplateControl.StatusPanel.Prompt = Resources.UpdatingPolicy;
                }
                else
                {
                    wizardTemplateControl.PolicyState = PolicyState.Saving;
                    wizardTemplateControl.StatusPanel.Prompt = Resources.SavingPolicy;
                }
            }


            wizardTemplateControl.StatusPanel.Visibility = System.Windows.Visibility.Visible;
            wizardTemplateControl.StatusPanel.Animate = true;
            wizardTemplateControl.IsEnabled = false;

            //
            // "clone" current property states.  We'll need to store these so if we make a successful save
            // so we don't detect "unsaved changes" when the user attempts to close the form.
            //
            Dictionary<FeatureType, Dictionary<string, Object>> dictMap = CloneDictionaryMap(pluginUI.PluginDataManager);

            //
            // Save...  This is where the magic happens (finally)!  Policies are saved...
            //
            SavePolicyResult saveResult = null;
            //
            // We hook into the async/await method handler here to make the UI a little more responsive to the user.
            //
            try
            {
                if (pluginUI.IsTaskSequencePolicy)
                {
                    // The save runs on a thread-pool thread so the dialog keeps repainting while it
                    // waits. The snapshot dictMap is passed in rather than read again, so the values
                    // saved are the ones captured before the controls were disabled.
                    saveResult = await Task.Run(() => SavePolicy(objMIKCore, taskSequence, dictMap, editPolicy));
                }
                else
                {
                    // This is the same background save as the task-sequence branch, except the target
                    // is the configuration baseline rather than the task sequence string.
                    saveResult = await Task.Run(() => SavePolicy(objMIKCore, configurationBaseline, dictMap, editPolicy));
                }
            }
            catch (Exception exception)
            {
                LogService.GetInstance().Error(exception.Message);
                wizardTemplateControl.StatusPanel.Animate = false;
                wizardTemplateControl.StatusPanel.Prompt = Resources.UnableToSavePolicy;
                wizardTemplateControl.IsEnabled = true;
                return;
            }

            //
            // From this point the SavePolicy operation has completed in the COM process.
            //
            if (saveResult.FailedPolicies.Count != 0)
            {
                //
                // Show errors...
                //
                wizardTemplateControl.StatusPanel.Animate = false;
                wizardTemplateControl.StatusPanel.Prompt = Resources.UnableToSavePolicy;
                // The list of failed feature names only appears when the policy spans several
                // features. With a single feature, the prompt alone says which one failed. For
                // example, two features where one fails shows the header line followed by that one
                // name.
                if (dictMap.Count > 1)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Resources.FailedPolicies);
                    foreach (string featureName in saveResult.FailedPolicies)
                    {
                        sb.Append("\n");
                        sb.Append(featureName);
                    }
                    wizardTemplateControl.StatusPanel.Details = sb.ToString();
                }
                // The form is re-enabled so the user can correct and retry. The last-saved
                // snapshot is left untouched, so closing still warns about the unsaved data.
                wizardTemplateControl.IsEnabled = true;
                return;
            }

            //
            // Save succeeded if we got here...
            //

            //
            // 1. First update the record of the last saved settings.  We need this for when the user attempts to close the plugin...
            foreach (FeatureType featureType in pluginUI.SupportedFeatureList)
            {
                Dictionary<string, Object> lastSavedDict = lastSavedPropertiesDictionaryMap[featureType];
                Dictionary<string, Object> dict = pluginUI.PluginDataManager[featureType];
                // A feature whose dictionary is null keeps its old snapshot. CopyDict clears and
                // refills the existing snapshot dictionary in place, so the map keeps the same
                // dictionary objects.
                if (dict != null)
                {
                    CopyDict(dict, lastSavedDict);
                }
            }

            //
            // 2. Give visual feedback to the user that the operation succeeded, next update the status control...
            //
            editPolicy = true;
            wizardTemplateControl.IsEnabled = true;

            // Switch to the last tab...
            wizardTemplateControl.NavigationController.SelectedNode = deployNode;

            wizardTemplateControl.StatusPanel.Visibility = System.Windows.Visibility.Collapsed;
            wizardTemplateControl.StatusPanel.Prompt = "";
            wizardTemplateControl.StatusPanel.Details = "";
            wizardTemplateControl.StatusPanel.Animate = false;

            // Set the state so the Deploy UserControl knows it's state...
            if (!pluginUI.IsTaskSequencePolicy)
            {
                wizardTemplateControl.PolicyState = PolicyState.Deploying;
            }
        }

        private void StartPageControl_StartPolicHandler()
        {
            NavigationNode2 node = wizardTemplateControl.NavigationController.GetNextNode();
            wizardTemplateControl.NavigationController.SelectedNode = node;
        }
        #endregion

        #region Methods (save policy)
        /// <summary>
        /// This runs on a worker thread and reads pluginUI from there, so pluginUI must not be
        /// cleared while a save is in progress.
        /// </summary>
        private SavePolicyResult SavePolicy(MIKCore mikCore, object baselineConfigurationItem, Dictionary<FeatureType, Dictionary<string, Object>> dictionaryMap, bool policyEditFlag)
        {
            SavePolicyResult res = new SavePolicyResult();
            res.Success = pluginUI.PluginDataManager.SavePolicy(mikCore, baselineConfigurationItem, dictionaryMap, out List<string> failedPolicies, policyEditFlag);
            res.FailedPolicies = failedPolicies;
            return res;
        }
        #endregion

        #region Event Handlers (form)
        private void WizardTemplate2_FormClosing(object sender, FormClosingEventArgs e)
        {
            // check whether the curent property state is equivalent to the most recently saved state, if not then prompt on whether to close
            if (lastSavedPropertiesDictionaryMap != null && pluginUI != null)
            {
                foreach (KeyValuePair<FeatureType, Dictionary<string, Object>> entry in lastSavedPropertiesDictionaryMap)
                {
                    FeatureType currentFeatureType = entry.Key;
                    Dictionary<string, Object> lastSavedDict = entry.Value;
                    Dictionary<string, Object> currentDict = pluginUI.PluginDataManager[currentFeatureType];
                    // If the policy doesn't exist the dictionary might be empty because the SDK doesn't create a dictionary if it can't find an existing policy.
                    // Because this is a little informal we need to check for a null dictionary
                    if (currentDict != null)
                    {
                        bool equal;
                        // A plugin may supply its own comparer, for example to ignore keys it
                        // regenerates itself. Otherwise the comparison falls back to key-by-key
                        // Equals.
                        if (pluginUI.DictionaryComparer != null)
                        {
                            equal = pluginUI.DictionaryComparer(lastSavedDict, currentDict);
                        }
                        else
                        {
                            equal = TestDictEqual(lastSavedDict, currentDict);
                        }

                        if (!equal)
                        {
                            // Choosing OK closes without saving. Anything else cancels the close.
                            // The prompt is shown at most once, because the loop breaks after the
                            // first feature that differs.
                            if (MessageBox.Show(Resources.UnsavedDataAlert, Resources.UnsavedData, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                            {
                                e.Cancel = true;
                                return;
                            }

                            break;
                        }
                    }
                }
            }
        }
        private void WizardTemplate2_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                CenterFormToScreen();
            }
            catch (Exception exception)
            {
                LogService.GetInstance().Error(exception.Message);
            }
        }
        #endregion


        #region Generated Code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.wizardControlHost = new System.Windows.Forms.Integration.ElementHost();
            this.wizardTemplateControl = new WizardTemplateControl();
            this.SuspendLayout();
            // 
            // wizardControlHost
            // 
            this.wizardControlHost.AutoSize = true;
            this.wizardControlHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardControlHost.Location = new System.Drawing.Point(0, 0);
            this.wizardControlHost.Margin = new System.Windows.Forms.Padding(4);
            this.wizardControlHost.Name = "wizardControlHost";
            this.wizardControlHost.Size = new System.Drawing.Size(379, 321);
            this.wizardControlHost.TabIndex = 0;
            this.wizardControlHost.Child = this.wizardTemplateControl;
            // 
            // WizardTemplate2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(379, 321);
            this.Controls.Add(this.wizardControlHost);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "WizardTemplate2";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WizardTemplate2_FormClosing);
            this.Load += new System.EventHandler(this.WizardTemplate2_Load);
            this.SizeChanged += new System.EventHandler(this.WizardTemplate2_SizeChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }

    #region SavePolicyResult
    public class SavePolicyResult
    {
        public bool Success { get; set; }
        public List<string> FailedPolicies { get; set; }
    }
    #endregion

}
