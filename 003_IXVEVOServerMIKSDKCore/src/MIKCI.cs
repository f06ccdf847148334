/*
 * Builds, stores, reads and deploys Configuration Manager compliance settings through the shared
 * MIKSCCM connection. A plugin's settings dictionary becomes one configuration item, with one WQL
 * or PowerShell script setting and one compliance rule per entry, and the item is then placed in a
 * new or existing baseline. CreatePolicy chooses the path: it resolves the baseline argument,
 * rejects a baseline that already holds an item of the plugin's feature type, then calls the
 * baseline helpers, which call CreateConfigurationItem, CreateSettingAndComplianceRule and
 * CreateComplianceRule in turn. Every method that talks to the server first checks the shared
 * connection flag. It then uses either WQL queries through RunQuery or a DCM store connection
 * built from the connection manager. Reads go the other way: each rule's name and constant operand
 * are read back as a property map, so the rule names written at creation become the keys looked up
 * later, such as "FeatureType".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.Common;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.AdminConsole.DesiredConfigurationManagement;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Management;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using DesiredConfigurationManagement = Microsoft.SystemsManagementServer.DesiredConfigurationManagement;
using ExpressionOperators = Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// Adds compliance-setting operations to the client-settings base class. Every instance shares
    /// the static logger and reaches the server only through the MIKSCCM object it was built with,
    /// so any number of instances can work against one connection.
    /// </summary>
    public class MIKCI : MIKClientSettings
    {
        //////////////////////////////////////////////////////////////////////
        /////////////////// GLOBAL VARIABLES START ///////////////////////////

        private static ILogger log = null; /// Logger
        /// <summary>
        /// Supplies the connection flag, the connection manager and the WQL query runner used by
        /// every method below; it is set once in the constructor.
        /// </summary>
        private MIKSCCM m_MIKSCCM; /// SCCM object

        /////////////////// GLOBAL VARIABLES END /////////////////////////////
        //////////////////////////////////////////////////////////////////////

        //////////////////////////////////////////////////////////////////////
        /////////////////// CONFIGURATION ITEMS RELATED START ////////////////

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mikSCCM"></param>
        public MIKCI(MIKSCCM mikSCCM)
            : base(mikSCCM)
        {
            // The logger is static, so each constructed instance assigns it again; all instances
            // then log through the value the last constructor obtained.
            log = LogService.GetInstance();
            m_MIKSCCM = mikSCCM;            
        }

        /// <summary>
        /// Escapes a value so that it can be placed inside a quoted WQL string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeWqlString(string value)
        {
            // A null name passes through as null, and String.Format then writes it as an empty
            // string inside the quotes.
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added in front of each quote would be doubled as well. Example: C:\a'b becomes
            // C:\\a\'b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Enables/disables the DCM client Agent
        /// </summary>
        /// <param name="sSiteCode"></param>
        /// <param name="enableDisableFlag"></param>
        /// <returns></returns>
        public ReturnType EnableDisableDCMClientAgent(string sSiteCode, ComplianceSettingStatus enableDisableFlag)
        {
            // Like the other server-facing methods, this exits before touching the connection
            // manager when the shared MIKSCCM object reports no connection.
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return ReturnType.FAILED;
            }
            // The connection manager is taken once and reused for both component rows below.
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();

            if (enableDisableFlag == ComplianceSettingStatus.DISABLE)
            {
                log.Info("Disabling the Compliance Settings Client Agent");                
            }
            else
            {
                log.Info("Enabling the Compliance Settings Client Agent");                
            }

            try
            {
                // The same client component row is updated under FileType 1 and then FileType 2
                // for the given site. If the second update fails, the first one stays committed,
                // because nothing rolls it back.
                for (int i = 1; i <= 2; i++)
                {
                    // The object path names the row by all four of its keys; the site code is
                    // escaped so a quote in it cannot end the WQL string early.
                    IResultObject objCMAgent = oConnectionManager.GetInstance(String.Format("SMS_SCI_ClientComp.FileType={0},ItemType='Client Component',SiteCode='{1}',ItemName='Configuration Management Agent'", i, EscapeWqlString(sSiteCode)));

                    ComplianceSettingStatus flags = enableDisableFlag;

                    // Format "D" writes the enum member's integer value as text, not its name,
                    // because the Flags property is stored as a number string.
                    objCMAgent["Flags"].StringValue = enableDisableFlag.ToString("D");

                    // Put commits the changed Flags value to the server for this FileType before
                    // the loop moves on.
                    objCMAgent.Put();
                }
                // Success is reported only after both FileType rows have been written.
                return ReturnType.SUCCESS;
            }
            catch (SmsException ex)
            {
                // Only SmsException is caught here; any other exception type from GetInstance or
                // Put reaches the caller.
                log.Error("Exception occurred while enabling/disabling configuration management hardware inventory client agent", ex);
                return ReturnType.FAILED;
            }
        }

        /// <summary>
        /// Creates a new configuration item for the specific mikPlugin
        /// </summary>
        /// <param name="configurationItemName"></param>
        /// <param name="mikPlugin"></param>
        /// <returns></returns>
        public ConfigurationItem CreateConfigurationItem(string configurationItemName, MIKPlugin mikPlugin)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // Callers such as the baseline helpers read properties of the returned item without
            // checking, so the null returned here surfaces there as an exception that they catch.
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return null;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();
            ConfigurationItem currentConfigurationItem = null;
            try
            {
                // One DCM store connection is used both to create the item and to store it, so the
                // item belongs to the store it is saved in.
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);
                
                // CreateNew gives the item its authoring scope and logical name; the baseline
                // helpers later read both to build their reference.
                currentConfigurationItem = ConfigurationItem.CreateNew(storeConnection, ConfigurationItemType.Configuration);
                currentConfigurationItem.Name = configurationItemName;                
                                               
                // Each dictionary entry is passed whole, key and value together.
                // CreateSettingAndComplianceRule reads the entry's Value dynamically, so any entry
                // whose ciSetting is neither of its two known types adds nothing.
                foreach (var configurationSetting in mikPlugin.ciPropertiesDictionary)
                {
                    // Failures inside the call are logged and swallowed, so a bad entry does not
                    // stop the remaining entries from being added.
                    CreateSettingAndComplianceRule(ref currentConfigurationItem, configurationSetting);
                }

                // The platform condition is set after all settings and rules exist. Every item
                // created here gets the same condition from
                // GeneratePlatformApplicabilityConditionRule.
                PlatformApplicabilityConditionRule platformApplicabilityConditionRule = GeneratePlatformApplicabilityConditionRule();
                currentConfigurationItem.PlatformApplicabilityCondition = platformApplicabilityConditionRule;

				// Nothing is saved until this call, so an exception anywhere above leaves nothing
				// on the server and the method returns null.
				storeConnection.StoreNewItem(currentConfigurationItem);
            }
            catch (Exception ex)
            {
                // Every exception, including one thrown while storing, ends in a null result.
                log.Error("Exception occurred", ex);                
                return null;
            }
            
			// The returned object is the in-memory item just stored; callers read its
			// AuthoringScopeId and LogicalName to reference it.
			return currentConfigurationItem;
        }

        /// <summary>
        /// Create the compliance settings (based on the CI's type) and the associated compliance rule with it
        /// </summary>
        /// <param name="configurationItem"></param>
        /// <param name="settingPair"></param>
        private void CreateSettingAndComplianceRule(ref ConfigurationItem configurationItem, object settingPair)
        {
            // settingPair is a dictionary entry typed as object, so its Value and that value's
            // ciSetting are reached through dynamic binding. A missing member throws here and is
            // caught below.
            try
            {
                // The branch is chosen by the runtime type's short name. Example: a value holding
                // a WQLCISetting takes the first branch, a ScriptCISetting the second; any other
                // type matches neither branch and the method returns without changes.
                Type pairType = ((dynamic)settingPair).Value.ciSetting.GetType();
                if (pairType.Name.Equals("WQLCISetting"))
                {
                    // The dynamic Value is converted to the generic property wrapper, and this
                    // conversion throws if the wrapper's type argument differs from the setting
                    // type just checked.
                    CIProperty<WQLCISetting> exec = ((dynamic)settingPair).Value;
                    WQLCISetting ciWQLSetting = exec.ciSetting;
                    CIComplianceRule ciComplianceRule = exec.ciComplianceRule;
                    
                    // The setting is created against the item so that it belongs to that item's
                    // settings; it still has to be added to ChildSimpleSettings below.
                    WqlQuerySetting wqlQuerySetting = new WqlQuerySetting(configurationItem);
                    wqlQuerySetting.SettingDataType = ciWQLSetting.dataType;

                    // The class, namespace and property define the WQL lookup the client
                    // evaluates, and the setting's data type is the one the plugin declared.
                    wqlQuerySetting.WqlClass = ciWQLSetting.providerClassName;
                    wqlQuerySetting.WqlNamespace = ciWQLSetting.providerNamespace;
                    wqlQuerySetting.WqlProperty = ciWQLSetting.providerProperty;

                    wqlQuerySetting.Name = ciWQLSetting.settingName;

                    // The setting is added before its rule is built, because CreateComplianceRule
                    // refers to it by its LogicalName.
                    configurationItem.Settings.ChildSimpleSettings.Add(wqlQuerySetting);

                    // The whole wrapper is passed, not just the rule data, because
                    // CreateComplianceRule again picks its branch from the ciSetting type and
                    // takes the compliance values from the wrapper.
                    DesiredConfigurationManagement.Rules.Rule complianceRule = CreateComplianceRule(configurationItem, wqlQuerySetting, exec);

                    // When no rule comes back, the setting already added above stays on the item
                    // without a rule.
                    if (complianceRule == null)
                    {
                        log.Error("Unable to create compliance rule");
                        return;
                    }

                    // Each rule is added next to its setting, so the item holds one setting and
                    // one rule per dictionary entry.
                    configurationItem.Rules.Add(complianceRule);
                }
                else if (pairType.Name.Equals("ScriptCISetting"))
                {
                    // Same pattern as the WQL branch, but the setting value comes from a script
                    // the client runs instead of a WMI property.
                    CIProperty<ScriptCISetting> exec = ((dynamic)settingPair).Value;
                    ScriptCISetting ciScriptSetting = exec.ciSetting;
                    CIComplianceRule ciComplianceRule = exec.ciComplianceRule;

                    // Only the data type and name come from the plugin; the discovery and
                    // remediation script text are set next.
                    ScriptSetting scriptSetting = new ScriptSetting(configurationItem);                    
                    scriptSetting.SettingDataType = ciScriptSetting.dataType;
                    scriptSetting.Name = ciScriptSetting.settingName;

                    ScriptDefinition scriptDefinition = new ScriptDefinition();
                    // Both scripts are always marked PowerShell, whatever the plugin's script
                    // contents are.
                    scriptDefinition.ScriptLanguage = ScriptingLanguage.PowerShell;
                    scriptDefinition.Script = ciScriptSetting.discoveryScriptContents;

                    scriptSetting.DiscoveryScript = scriptDefinition;

                    // A remediation script definition is always attached, even when
                    // remediationScriptContents is null or empty.
                    ScriptDefinition remediationScriptDefinition = new ScriptDefinition();
                    remediationScriptDefinition.ScriptLanguage = ScriptingLanguage.PowerShell;
                    remediationScriptDefinition.Script = ciScriptSetting.remediationScriptContents;
                    
                    scriptSetting.RemediationScript = remediationScriptDefinition;

                    // As in the WQL branch, the setting must be in the collection before
                    // CreateComplianceRule references it.
                    configurationItem.Settings.ChildSimpleSettings.Add(scriptSetting);
                    
                    DesiredConfigurationManagement.Rules.Rule complianceRule = CreateComplianceRule(configurationItem, scriptSetting, exec);
                    if (complianceRule == null)
                    {
                        log.Error("Unable to create compliance rule");
                        return;
                    }

                    configurationItem.Rules.Add(complianceRule);
                }               
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so CreateConfigurationItem carries on
                // with the next entry.
                log.Error("Exception occurred", ex);
            }
        }

        /// <summary>
        /// The method is responsible for creating a DCM compliance rule for the setting
        /// </summary>
        /// <param name="configurationItem"></param>
        /// <param name="setting"></param>
        /// <param name="ciProperty"></param>
        /// <returns></returns>
        private DesiredConfigurationManagement.Rules.Rule CreateComplianceRule(ConfigurationItem configurationItem, SimpleSetting setting, object ciProperty)
        {
            
            Annotation annotation = null;
            CIComplianceRule ciComplianceRule = null;
            SettingReference firstOperand = null;

            // ciProperty is the generic wrapper itself, not a dictionary entry; its ciSetting type
            // selects the branch, and any other type yields null.
            Type providertype = ((dynamic)ciProperty).ciSetting.GetType();
            if (providertype.Name.Equals("WQLCISetting"))
            {
                // A direct cast is safe at this point only because the runtime type name was just
                // checked and the wrapper's type argument matches it.
                CIProperty<WQLCISetting> exec = (CIProperty<WQLCISetting>)ciProperty;
                WQLCISetting ciWQLSetting = exec.ciSetting;

                // The annotation's display name is the setting name. The description carries a
                // fresh GUID, so every call produces a different annotation even for the same
                // setting.
                annotation = new Annotation(ciWQLSetting.settingName, string.Format("ID-{0}", Guid.NewGuid().ToString()), null, null);
                
                ciComplianceRule = exec.ciComplianceRule;
                // The first operand points at the setting by the item's scope, logical name and
                // version plus the setting's LogicalName, and it is typed as a String whatever the
                // setting's own data type is. The source type marks it as a WQL query setting.
                firstOperand = new SettingReference
                                            (
                                                configurationItem.AuthoringScopeId,
                                                configurationItem.LogicalName,
                                                configurationItem.Version,
                                                setting.LogicalName,
                                                DataType.String,
                                                ConfigurationItemSettingSourceType.WqlQuery,
                                                true
                                            );
            }
            else if (providertype.Name.Equals("ScriptCISetting"))
            {
                CIProperty<ScriptCISetting> exec = (CIProperty<ScriptCISetting>)ciProperty;
                ScriptCISetting ciScriptSetting = exec.ciSetting;

                annotation = new Annotation(ciScriptSetting.settingName, string.Format("ID-{0}", Guid.NewGuid().ToString()), null, null);

                ciComplianceRule = exec.ciComplianceRule;
                // Identical to the WQL reference except that the source type is Script, so the
                // rule reads the discovery script's output.
                firstOperand = new SettingReference
                                            (
                                                configurationItem.AuthoringScopeId,
                                                configurationItem.LogicalName,
                                                configurationItem.Version,
                                                setting.LogicalName,
                                                DataType.String,
                                                ConfigurationItemSettingSourceType.Script,
                                                true
                                            );
            }
            else
            {
                return null;
            }

            // The expected value is always compared as a string. String.Format turns the plugin
            // value into text, so 5 becomes "5", and a null value becomes an empty string.
            string secondOperandValue = String.Format("{0}", ciComplianceRule.propertyValue);
            // The constant is typed String to match the String-typed setting reference above; the
            // two operands must agree for the expression to compare them.
            DesiredConfigurationManagement.Expressions.ConstantValue secondOperand = new DesiredConfigurationManagement.Expressions.ConstantValue(DataType.String);
            secondOperand.Value = secondOperandValue;
            // The comparison operator is taken from the plugin as given, for example an equality
            // or range operator, and is applied to the two operands in order.
            ExpressionOperators.ExpressionOperator expressionOperator = ciComplianceRule.expressionOperator;

            // Order matters: the setting reference must be the first operand and the constant the
            // second. RetrieveConfigurationItemProperty later reads the expected value back from
            // SecondOperand.
            CustomCollection<ExpressionBase> operandES = new CustomCollection<ExpressionBase>();
            operandES.Add(firstOperand);
            operandES.Add(secondOperand);

            Expression expression = new Expression(expressionOperator, operandES);

            // The constructor receives a unique GUID-based name, and the Name property is then set
            // from the plugin below.
            string ruleName = string.Format("Rule_{0}", Guid.NewGuid().ToString());
            DesiredConfigurationManagement.Rules.Rule rule = new DesiredConfigurationManagement.Rules.Rule(ruleName, NoncomplianceSeverity.Warning, annotation, expression);
            // This name is the key that RetrieveConfigurationItemProperty and
            // RetrieveConfigurationItemProperties look up, so it must match the property names
            // callers ask for, such as "FeatureType".
            rule.Name = ciComplianceRule.complianceName;
            // A client on which the setting cannot be found is reported as non-compliant, with the
            // Warning severity given above.
            rule.MarkRuleNonCompliantWhenSettingIsMissing = true;

            return rule;
        }

        /// <summary>
        /// This method is responsible for creating a configuration baseline with configuration item
        /// </summary>
        /// <param name="configurationBaselineName"></param>
        /// <param name="configurationItemName"></param>
        /// <param name="mikPlugin"></param>
		/// <returns></returns>
        private MIKResult CreateConfigurationBaselineAndConfigurationItem(string configurationBaselineName, string configurationItemName, MIKPlugin mikPlugin)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));

            // Returns the connection-specific result so CreatePolicy can pass it on unchanged.
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();

            try
            {
                // This store connection is separate from the one CreateConfigurationItem opens;
                // the item is stored there first, and the baseline is stored here afterwards.
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);

                // CreateNew is asked for a Baseline, and the result is cast to the baseline class
                // so RequiredItems is available.
                BaselineConfigurationItem configurationBaseline = (BaselineConfigurationItem)ConfigurationItem.CreateNew
                                                                                            (storeConnection, ConfigurationItemType.Baseline);
                configurationBaseline.Name = configurationBaselineName;
                // The baseline itself applies to every operating system; platform limits come only
                // from each item's own applicability condition.
                configurationBaseline.ApplicableOnAllOperatingSystems = true;

                // The item is created and stored on the server before the baseline exists. If the
                // baseline step fails afterwards, the item stays stored on its own.
                ConfigurationItem configurationItem = CreateConfigurationItem(configurationItemName, mikPlugin);
                // A null item from CreateConfigurationItem throws here, and the catch below turns
                // it into FAILED before the baseline is stored. The reference uses version 0, the
                // same version value other lookups in this class pass.
                ConfigurationItemReference configurationItemReference = new ConfigurationItemReference(
                                                                                    configurationItem.AuthoringScopeId,
                                                                                    configurationItem.LogicalName,
                                                                                    0,
                                                                                    ConfigurationItemType.Configuration);
                // RequiredItems links the item into the baseline;
                // GetAllConfigurationItemsFromBaseline later walks these references through
                // ConfigurationItemReferences.
                configurationBaseline.RequiredItems.Add(configurationItemReference);
                
                // Storing the baseline last means a failure at any earlier step leaves no baseline
                // behind.
                storeConnection.StoreNewItem(configurationBaseline);

            }
            catch (Exception ex)
            {
                // Every failure, including a missing item, collapses into FAILED; the detail is
                // only in the log.
                log.Error("Exception occurred", ex);					
				return MIKResult.FAILED;
            }
            
			return MIKResult.SUCCESS;
        }

        /// <summary>
        /// This method is responsible for creating a configuration item and then adding it to the specific 
        /// configuration baseline
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="configurationItemName"></param>
        /// <param name="mikPlugin"></param>
		/// <returns></returns>
        private MIKResult GetConfigurationBaselineAndCreateConfigurationItem(BaselineConfigurationItem configurationBaseline, string configurationItemName, MIKPlugin mikPlugin)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();

            try
            {
                // The baseline passed in is changed and stored through this new store connection,
                // not the one it was loaded from.
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);

                // As in the create path, the new item is stored on the server before the baseline
                // is touched.
                ConfigurationItem configurationItem = CreateConfigurationItem(configurationItemName, mikPlugin);
                ConfigurationItemReference configurationItemReference = new ConfigurationItemReference(
                                                                                    configurationItem.AuthoringScopeId,
                                                                                    configurationItem.LogicalName,
                                                                                    0,
                                                                                    ConfigurationItemType.Configuration);
                // The reference is added to the caller's in-memory baseline object, so the
                // caller's copy changes even if the store below fails.
                configurationBaseline.RequiredItems.Add(configurationItemReference);

                // StoreNewItem is called on an existing baseline here; the baseline keeps its
                // identity, so this writes the updated RequiredItems list under the same identity.
                storeConnection.StoreNewItem(configurationBaseline);

            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);
                return MIKResult.FAILED;
            }

            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// The method is responsible for assigning the specific configuration baseline to the
        /// specified device/user SCCM collection.
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="sCollectionID"></param>
        /// <returns></returns>
        public MIKResult AssignConfigurationBaseline(object configurationBaseline, string sCollectionID)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();

            string configurationBaselineName = null;
            int configurationItemID = 0;

            // The baseline may be a name string or a loaded baseline object, told apart by the
            // runtime type's short name. A null argument throws here, before any check.
            Type configurationBaselineType = configurationBaseline.GetType();
            if (configurationBaselineType.Name.Equals("String"))
            {
                configurationBaselineName = (string)configurationBaseline;
                // A bare name finds the first configuration item whose display name matches, with
                // no type or model filter.
                configurationItemID = GetConfigurationItemID(configurationBaselineName);
            }
            else if (configurationBaselineType.Name.Equals("BaselineConfigurationItem"))
            {
                configurationBaselineName = ((BaselineConfigurationItem)configurationBaseline).Name;
                // A loaded baseline is looked up by name and ModelName together, which keeps
                // same-named entries from being confused.
                configurationItemID = GetConfigurationItemID(configurationBaselineName, ((BaselineConfigurationItem)configurationBaseline).ModelName);
            }
            else
            {
                log.Error("Invalid Configuration Baseline passed as a parameter");
                return MIKResult.INVALID_BASELINE_NAME;
            }

            // Zero is the not-found value from both GetConfigurationItemID overloads, covering no
            // match, a failed query and no connection.
            if (configurationItemID == 0)
            {
                log.Error("Unable to retrieve the configuration baseline's ID");
                return MIKResult.FAILED;
            }

            // The assignment covers exactly one item: the baseline's CI_ID.
            int[] assignedCIs = { configurationItemID };

            try
            {
                // A new, unsaved assignment instance is created; the properties below are filled
                // in and then committed together by Put.
                IResultObject assignment = oConnectionManager.CreateInstance("SMS_BaselineAssignment");

                // These fixed values are written as they stand for every assignment; only the
                // name, start time, collection and baseline ID vary per call.
                assignment["ApplyToSubTargets"].BooleanValue = false;
                assignment["AssignmentAction"].IntegerValue = 2;
                // The assignment is named after the baseline. DeployPolicy relies on this to
                // detect an existing assignment by name and collection.
                assignment["AssignmentName"].StringValue = configurationBaselineName;
                assignment["AssignmentDescription"].StringValue = "MIK CI Deployment";
                assignment["DesiredConfigType"].IntegerValue = 1;
                assignment["DPLocality"].IntegerValue = 80;
                assignment["EvaluationSchedule"].StringValue = "0001200000100008";
                assignment["LogComplianceToWinEvent"].BooleanValue = true;
                assignment["NotifyUser"].BooleanValue = true;
                assignment["SendDetailedNonComplianceStatus"].BooleanValue = true;
                // The start time is the local clock converted to the DMTF text format, and
                // UseGMTTimes false below means the server reads it as local time.
                assignment["StartTime"].StringValue = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
                assignment["SuppressReboot"].IntegerValue = 0;
                // The collection ID is written as given; it is not checked against the server
                // here.
                assignment["TargetCollectionID"].StringValue = sCollectionID;
                // The array from above is written as the integer-array property naming the
                // assigned items.
                assignment["AssignedCIs"].IntegerArrayValue = assignedCIs;
                assignment["UseGMTTimes"].BooleanValue = false;
                assignment["EnforcementEnabled"].BooleanValue = true;
                assignment["Enabled"].BooleanValue = true;
                assignment["OverrideServiceWindows"].BooleanValue = true;

                // Put saves the assignment; each call creates another one, so duplicate checks
                // belong to callers such as DeployPolicy.
                assignment.Put();
            }
            catch (SmsException ex)
            {
                // Only SmsException is caught; other exception types from creating or saving the
                // assignment reach the caller.
                log.Error("Failed to create new assignment", ex);
                return MIKResult.FAILED;
            }
            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// Creates and stores an empty baseline with the given name and hands the stored object
        /// back through the ref parameter. The parameter is set only on success and keeps the
        /// caller's value on failure.
        /// </summary>
        public MIKResult CreateConfigurationBaseline(string configurationBaselineName, ref BaselineConfigurationItem baselineConfigurationItem)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();
            try
            {
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);
                // Same baseline setup as in CreateConfigurationBaselineAndConfigurationItem, but
                // without adding any item.
                BaselineConfigurationItem configurationBaseline = (BaselineConfigurationItem)ConfigurationItem.CreateNew
                                                                                    (storeConnection, ConfigurationItemType.Baseline);
                configurationBaseline.Name = configurationBaselineName;
                configurationBaseline.ApplicableOnAllOperatingSystems = true;

                // No name check is made, so a call with a name that is already used stores another
                // baseline; CheckIfConfigurationBaselineExists can be called first to avoid that.
                storeConnection.StoreNewItem(configurationBaseline);

                // The ref parameter is assigned only after the store succeeds.
                baselineConfigurationItem = configurationBaseline;
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);
                return MIKResult.FAILED;
            }

            return MIKResult.SUCCESS;
        }

        /// <summary>
        /// The method decides the course of action to be taken when creating a new policy. The course of action
        /// is guided by both - 1.where the user wants to create a Configuration Item and 2. whether a configuration baseline
        /// exists for a specific feature type ? If so, what happens then ? This is a very tricky part of this function.
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="configurationItemName"></param>
        /// <param name="mikPlugin"></param>
		/// <returns></returns>
        public MIKResult CreatePolicy(object configurationBaseline, string configurationItemName, MIKPlugin mikPlugin)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // Starts at SUCCESS but is always overwritten by one of the three branches below.
            MIKResult returnStatus = MIKResult.SUCCESS;
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }
            // A null baseline argument throws here, since the connection check above is the only
            // guard.
            Type baselineType = configurationBaseline.GetType();
            
            // This block of code is responsible for correcting the baseline type
            if (baselineType.Name.Equals("ConfigurationBaselineProperties"))
            {
                // UniqueID is read as "authoringScope/logicalName". Example: "ScopeA/BaselineB"
                // gives scope "ScopeA" and name "BaselineB". A value without a slash has no
                // element at index 1, and the exception reaches the caller.
                string[] keyproperties = ((dynamic)configurationBaseline).UniqueID.Split('/');
                string authoringScope = keyproperties[0];
                string logicalName = keyproperties[1];                
                // The properties object is replaced by the loaded baseline, version 0, so the
                // checks below see a BaselineConfigurationItem.
                configurationBaseline = this.GetConfigurationItem(authoringScope, logicalName, 0);
                if (configurationBaseline == null)
                {
                    log.Error("Unable to retrieve the configuration baseline");
                    return MIKResult.FAILED;
                }
                baselineType = configurationBaseline.GetType();
            }

            // The duplicate check runs only for an existing baseline; a name string always leads
            // to a new baseline, so there is nothing to check.
            if (baselineType.Name.Equals("BaselineConfigurationItem"))
            {
                ConfigurationItemInfo CIInfo = null;
                // The return value is ignored; a null CIInfo means either no match or a lookup
                // that failed.
                this.GetSpecificConfigurationItemFromBaseline(mikPlugin, configurationBaseline, out CIInfo);
                // A baseline may hold at most one item per feature type, compared through
                // MIKPlugin.GetPluginType on each item's stored FeatureType value.
                if (CIInfo != null)
                {
                    log.Error(String.Format("A configuration item with feature type '{0}' is already added to the baseline. Please choose a different baseline", mikPlugin.featureType.ToString()));
                    return MIKResult.SAME_FEATURE_TYPE_POLICY_ALREADY_EXISTS;                    
                }
            }

            // Now let's move over to the actual creation of the configuration item and the baseline
            if (baselineType.Name.Equals("String"))
            {
                // Create a new configuration baseline
                returnStatus = this.CreateConfigurationBaselineAndConfigurationItem((string)configurationBaseline, configurationItemName, mikPlugin);

            }
            else if (baselineType.Name.Equals("BaselineConfigurationItem"))
            {
                // By this point a properties object has already been turned into a
                // BaselineConfigurationItem, so both caller forms of an existing baseline arrive
                // here.
                returnStatus = this.GetConfigurationBaselineAndCreateConfigurationItem((BaselineConfigurationItem)configurationBaseline, configurationItemName, mikPlugin);
            }
            else
            {
                log.Error("Invalid Configuration Baseline passed as a parameter");
                // Any other argument type, such as an int, ends here without touching the server.
                returnStatus = MIKResult.INVALID_BASELINE_NAME;
            }

            return returnStatus;
        }

        /// <summary>
        /// This method allows the user to modify a policy associated with a configuration item in a baseline
        /// Generally 2 actions are performed in this method - 1. Delete old CI 2. Create new CI. Slightly quirky
        /// because you want to reuse the global identifiers of the existing CI
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="configurationItemInfo"></param>
        /// <param name="pluginPropertiesDictionary"></param>
        /// <param name="mikPlugin"></param>
		/// <returns></returns>
        public MIKResult ModifyPolicy(object configurationBaseline, ConfigurationItemInfo configurationItemInfo, Dictionary<string, object> pluginPropertiesDictionary, MIKPlugin mikPlugin)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // Starts at SUCCESS and nothing below changes it, so the FAILED_TO_MODIFY_POLICY
            // branch at the end is not reached.
            ReturnType returnStatus = ReturnType.SUCCESS;
            
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }

            // A ConfigurationBaselineProperties argument is resolved just as in CreatePolicy, and
            // a failed lookup returns FAILED; after that the baseline object is not used again
            // here.
            Type baselineType = configurationBaseline.GetType();
            // This block of code is responsible for correcting the baseline type
            if (baselineType.Name.Equals("ConfigurationBaselineProperties"))
            {
                // The same "scope/logicalName" split as in CreatePolicy; a UniqueID without a
                // slash throws and is not caught here.
                string[] keyproperties = ((dynamic)configurationBaseline).UniqueID.Split('/');
                string authoringScope = keyproperties[0];
                string logicalName = keyproperties[1];
                configurationBaseline = this.GetConfigurationItem(authoringScope, logicalName, 0);
                if (configurationBaseline == null)
                {
                    log.Error("Unable to retrieve the configuration baseline");
                    return MIKResult.FAILED;
                }
                baselineType = configurationBaseline.GetType();
            }

            // The store connection is opened in its own try so that a connection failure gives
            // FAILED instead of an exception.
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();            
            IDcmStoreConnection storeConnection = null;

            try
            {
                storeConnection = new ConsoleDcmConnection(oConnectionManager);
            }
            catch (Exception)
            {
                log.Error("Unable to create DCM Connection");
                return MIKResult.FAILED;
            }


            // The item being modified is the one held in configurationItemInfo, usually found
            // through GetSpecificConfigurationItemFromBaseline or
            // GetAllConfigurationItemsFromBaseline.
            ConfigurationItem currentConfigurationItem = configurationItemInfo.configurationItem;
            Collection<SimpleSetting> settingItems = currentConfigurationItem.Settings.ChildSimpleSettings;
            CustomCollection<DesiredConfigurationManagement.Rules.Rule> configurationRules = currentConfigurationItem.Rules;
            
            // Rules and settings are cleared together so that no rule is left pointing at a
            // removed setting. The item object itself is kept, so its authoring scope and logical
            // name stay the same and baselines referencing it still match.
            configurationRules.Clear();
            settingItems.Clear();

            // The settings come from the plugin's own dictionary, not from
            // pluginPropertiesDictionary. Each entry adds one setting and one rule, just as in
            // creation, and a failing entry is logged and skipped.
            foreach (KeyValuePair<string, object> cis in mikPlugin.ciPropertiesDictionary)
            {
                CreateSettingAndComplianceRule(ref currentConfigurationItem, cis);
            }
            
            // The same item object is stored back under its existing identifiers. This call is
            // outside any try, so a store failure reaches the caller as an exception.
            storeConnection.StoreNewItem(currentConfigurationItem);

            if (returnStatus == ReturnType.FAILED)
            {
                log.Error("Error occurred while creating Configuration Baseline/Configuration Item");
                return MIKResult.FAILED_TO_MODIFY_POLICY;
            }

            return MIKResult.SUCCESS;
            
        }


        /// <summary>
        /// This method is responsible for assigning a configuration baseline to a device/user collection
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="sCollectionID"></param>
        /// <returns></returns>
        public MIKResult DeployPolicy(object configurationBaseline, string sCollectionID)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return MIKResult.FAILED_TO_CONNECT_WITH_SCCM_SERVER;
            }

            string assignmentName = null;
            // The assignment is keyed by the baseline's display name, because
            // AssignConfigurationBaseline names each assignment after its baseline.
            Type baselineType = configurationBaseline.GetType();

            // This block of code is responsible for correcting the baseline type
            if (baselineType.Name.Equals("ConfigurationBaselineProperties"))
            {
                // Same "scope/logicalName" resolution as in CreatePolicy; after it, the loaded
                // baseline goes through the BaselineConfigurationItem branch.
                string[] keyproperties = ((dynamic)configurationBaseline).UniqueID.Split('/');
                string authoringScope = keyproperties[0];
                string logicalName = keyproperties[1];
                configurationBaseline = this.GetConfigurationItem(authoringScope, logicalName, 0);
                if (configurationBaseline == null)
                {
                    log.Error("Unable to retrieve the configuration baseline");
                    return MIKResult.FAILED;
                }
                baselineType = configurationBaseline.GetType();
            }

            // For a string, the string itself is the assignment name, and
            // AssignConfigurationBaseline later looks the baseline ID up by that name.
            if (baselineType.Name.Equals("String"))
            {
                assignmentName = (string)configurationBaseline;
            }
            else if (baselineType.Name.Equals("BaselineConfigurationItem"))
            {
                assignmentName = ((BaselineConfigurationItem)configurationBaseline).Name;
            }
            else
            {
                log.Error("Invalid Configuration Baseline passed as a parameter");
                return MIKResult.INVALID_BASELINE_NAME;
            }

            try
            {
                // The check matches both the assignment name and the target collection, so the
                // same baseline can still be deployed to other collections.
                string query = String.Format("select * from SMS_BaselineAssignment where AssignmentName = '{0}' and TargetCollectionID = '{1}'", EscapeWqlString(assignmentName), EscapeWqlString(sCollectionID));
                IResultObject baselines = m_MIKSCCM.RunQuery(query);

                // The loop returns on the first row found; an existing assignment for this
                // collection counts as success, and no second one is created.
                foreach (IResultObject baseline in baselines)
                {
                    return MIKResult.SUCCESS;
                }                
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);               
                return MIKResult.FAILED;
            }

            // The original argument, string or loaded baseline, is passed on so
            // AssignConfigurationBaseline can pick its ID lookup by type.
            MIKResult returnStatus = AssignConfigurationBaseline(configurationBaseline, sCollectionID);

            if (returnStatus != MIKResult.SUCCESS)
            {
                log.Error("Error occurred while assigning Configuration Baseline");
                return returnStatus;
            }
            return returnStatus;
            
        }


        /// <summary>
        /// Gets the configuration item's ID
        /// </summary>
        /// <param name="configurationItemName"></param>
        /// <returns></returns>
        public int GetConfigurationItemID(string configurationItemName)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return 0;
            }

            IResultObject query_ci;
            try
            {
                // Matches on the localized display name only, so items of any type with this name
                // qualify.
                string query = String.Format("select * from SMS_ConfigurationItem where LocalizedDisplayName = '{0}'", EscapeWqlString(configurationItemName));     
                query_ci = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {                
                return 0;
            }

            // Returns the CI_ID of the first row the query yields; with several same-named items,
            // which one comes first depends on the server's result order.
            foreach (IResultObject ci in query_ci)
            {                
                return ci["CI_ID"].IntegerValue;
            }

            // An empty result gives 0, the same value as a failed query or no connection, so
            // callers cannot tell these cases apart.
            return 0;
        }


        /// <summary>
        /// This method overloads another function and returns the ID based on both CI name and model name. This
        /// is specifically important incase the user assigns the same feature to a particular model, who might
        /// have CI names which are similar for Ex. WMI_BIOS_Compliance for one model & WMI_BIOS_Compliance for another 
        /// model. Now both hold the same name, but if you want to retrieve each one individually, you need to make use of the model name too
        /// </summary>
        /// <param name="configurationItemName"></param>
        /// <param name="modelName"></param>
        /// <returns></returns>
        public int GetConfigurationItemID(string configurationItemName, string modelName)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return 0;
            }
            IResultObject query_ci;
            try
            {
                // Adding ModelName narrows a name shared by several items down to one item, for
                // example two items both named after the same feature.
                string query = String.Format("select * from SMS_ConfigurationItem where LocalizedDisplayName = '{0}' and ModelName = '{1}'",
                                                                                EscapeWqlString(configurationItemName), EscapeWqlString(modelName));
                query_ci = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {
                return 0;
            }

            // As in the single-argument overload, the first match wins and 0 means nothing was
            // found.
            foreach (IResultObject ci in query_ci)
            {
                return ci["CI_ID"].IntegerValue;
            }

            return 0;
        }

        /// <summary>
        /// This method gets a configuration item from WMI based on the name you provide
        /// a boolean parameter has been added because there are duplicate entries found
        /// when querying for an item on the prem SCCM server
        /// </summary>
        /// <param name="configurationItemName"></param>
        /// <param name="isBaseline"></param>
        /// <returns></returns>
        public IResultObject GetConfigurationItemByName(string configurationItemName, bool isBaseline = false)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return null;
            }

            string query;
            // Without the flag, any item type with the name matches, which can return a
            // non-baseline entry before the baseline.
            if (false == isBaseline)
            {
                query = String.Format("select * from SMS_ConfigurationItem where LocalizedDisplayName = '{0}'", EscapeWqlString(configurationItemName));
            }
            else
            {
                // With the flag, the query adds the same CIType_ID filter that
                // GetAllConfigurationBaselines uses to list baselines.
                query = String.Format("select * from SMS_ConfigurationItem where LocalizedDisplayName = '{0}' and CIType_ID = 2", EscapeWqlString(configurationItemName));
            }
            
            IResultObject query_ci;
            try
            {
                query_ci = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {                
                return null;
            }

            try
            {
                // Enumerating the result is what runs the query against the server, so enumeration
                // errors are caught separately from creating the query.
                foreach (IResultObject ci in query_ci)
                {
                    // Returns the first row only; later rows with the same name are ignored.
                    return ci;
                }
            }
            catch (Exception)
            {
                log.Error(String.Format("Unable to retrieve the configuration item with name = '{0}]", configurationItemName));
                return null;
            }
            // Reached when the query returned no rows, which is logged like an enumeration error.
            log.Error(String.Format("Unable to retrieve the configuration item with name = '{0}]", configurationItemName));
            return null;
            
        }

        /// <summary>
        /// Generates a platform applicability condition for a configuration item
        /// </summary>
        /// <returns></returns>
        private PlatformApplicabilityConditionRule GeneratePlatformApplicabilityConditionRule()
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // OneOf makes the item applicable when the client's platform matches any listed entry;
            // exactly one entry is added below.
            ExpressionOperators.ExpressionOperator expressionOperator = ExpressionOperators.ExpressionOperator.OneOf;
            CustomCollection<DesiredConfigurationManagement.Expressions.RuleExpression> operand = new CustomCollection<DesiredConfigurationManagement.Expressions.RuleExpression>();
            // The platform is named by a single fixed rule-expression string, so every item
            // created by this class gets the same platform scope.
            DesiredConfigurationManagement.Expressions.RuleExpression ruleExpression = new DesiredConfigurationManagement.Expressions.RuleExpression("Windows/All_Windows_Client_Server");                                        
            operand.Add(ruleExpression);
            // The operator and one-entry operand list together form the operating-system
            // expression that the applicability rule wraps.
            DesiredConfigurationManagement.Expressions.OperatingSystemExpression operatingSystemExpression = new DesiredConfigurationManagement.Expressions.OperatingSystemExpression(expressionOperator, operand);

            return new DesiredConfigurationManagement.Rules.PlatformApplicabilityConditionRule(operatingSystemExpression);
        }



        /// <summary>
        /// This method retrieves all the configuration items from WMI
        /// </summary>
        /// <returns></returns>
        public IResultObject GetAllConfigurationItems()
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return null;
            }

            try
            {
                // Returns the unenumerated query result, and errors raised while enumerating it
                // surface in the caller, not here.
                string query = "select * from SMS_ConfigurationItem";
                return m_MIKSCCM.RunQuery(query);
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);
                return null;
            }
        }

        /// <summary>
        /// This method retrieves all the configuration baselines from WMI
        /// </summary>
        /// <param name="configurationBaselineList"></param>
        /// <returns></returns>
        public ReturnType GetAllConfigurationBaselines(out List<BaselineConfigurationItem> configurationBaselineList)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // The out list is created before any check, so callers always get a list, empty on
            // failure. CheckIfConfigurationBaselineExists relies on this, because it ignores the
            // return value.
            configurationBaselineList = new List<BaselineConfigurationItem>();
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return ReturnType.FAILED;
            }

            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();
            IDcmStoreConnection storeConnection = null;
            try
            {
                storeConnection = new ConsoleDcmConnection(oConnectionManager);
            }
            catch (Exception)
            {
                log.Error("Unable to open connection to DCM");
                return ReturnType.FAILED;
            }

            IResultObject query_baselineCIs;
            try
            {
                // Filters the configuration items to the baseline type value; each row is still
                // loaded and its type checked below.
                string query = String.Format("select * from SMS_ConfigurationItem where CIType_ID = 2");                
                query_baselineCIs = m_MIKSCCM.RunQuery(query);
            }
            catch (Exception)
            {                
               return ReturnType.FAILED;
            }

            log.Info(String.Format("Retrieved ConfigurationItem wmi objects"));
            foreach (IResultObject baselineCI in query_baselineCIs)
            {
                log.Info(String.Format("Parsing configuration item wmi object "));
                string authoringScope;
                string name;
                int version;

                // CI_UniqueID holds "authoringScope/logicalName", split the same way as UniqueID
                // in the policy methods; a value without a slash throws and is not caught here.
                string keyproperties = baselineCI["CI_UniqueID"].StringValue;
                
                string[] keypropertiesVector = keyproperties.Split('/');
                authoringScope = keypropertiesVector[0];
                name = keypropertiesVector[1];

                // The row's actual CIVersion is passed to the store, unlike the version-0 lookups
                // elsewhere in this class.
                version = baselineCI["CIVersion"].IntegerValue;
               
                log.Info(String.Format("{0}: Getting configuration item - authoringScope = {1}, Name = {2}, Version = {3}", 
                    MethodBase.GetCurrentMethod().Name, authoringScope, name, version));
                // The full object model is loaded from the DCM store for each row, one call per
                // baseline, so time grows with the number of baselines.
                ConfigurationItem configurationItem = storeConnection.GetConfigurationItem(authoringScope, name, version);
                log.Info(String.Format(
                    "Retrieved ConfigurationItem: Id= {0} Name = {1} Type={2} ", 
                    configurationItem.LogicalName, configurationItem.Name, configurationItem.Type.ToString()));

                BaselineConfigurationItem configurationBaseline = null;
                // An exact type comparison is used, so a subclass of BaselineConfigurationItem
                // would be logged as a mismatch and skipped.
                if (configurationItem.GetType() == typeof(BaselineConfigurationItem))
                    configurationBaseline = (BaselineConfigurationItem)configurationItem;
                else
                {
                    log.Error(String.Format("Configuration item type mismatch"));
                }
                if (configurationBaseline != null)
                {
                    configurationBaselineList.Add(configurationBaseline);
                    log.Info(String.Format("Added CI to CI list "));
                }
                else
                {
                    log.Info(String.Format("{0}: Unable to get a valid configuration item ", MethodBase.GetCurrentMethod().Name));
                }
            }
            // The count logged is the number of baselines that loaded with the right type, which
            // can be smaller than the number of query rows.
            log.Info(String.Format("{0}: Succcess ({1} items added)", 
                MethodBase.GetCurrentMethod().Name, configurationBaselineList.Count));
            return ReturnType.SUCCESS;
        }

        /// <summary>
        /// This method retrieves all the configuration items from a specific configuration baseline
        /// </summary>
        /// <param name="configurationBaseline"></param>
        /// <param name="configurationBaselineInfo"></param>
        /// <returns></returns>
        public ReturnType GetAllConfigurationItemsFromBaseline(BaselineConfigurationItem configurationBaseline, out ConfigurationBaselineInfo configurationBaselineInfo)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            List<ConfigurationItemInfo> configurationItemInfoList = new List<ConfigurationItemInfo>();
            // Both a null argument and a non-baseline item give FAILED with a null info; otherwise
            // the result is SUCCESS even if every item lookup fails.
            if (configurationBaseline == null || configurationBaseline.Type != ConfigurationItemType.Baseline)
            {
                configurationBaselineInfo = null;
                log.Error("Invalid Configuration Baseline Received");
                return ReturnType.FAILED;
            }

            // Each reference carries its own PackageVersion, so the exact referenced version is
            // loaded.
            foreach (ConfigurationItemReference configurationItemReference in configurationBaseline.ConfigurationItemReferences)
            {
                // A null result, whether from a failed lookup or no connection, is skipped instead
                // of ending the loop.
                ConfigurationItem configurationItem = this.GetConfigurationItem(
                    configurationItemReference.AuthoringScopeId,
                    configurationItemReference.LogicalName,
                    configurationItemReference.PackageVersion);

                if (configurationItem != null)
                {
                    dynamic featureType;
                    // FeatureType is read from the item's rule named "FeatureType"; if there is no
                    // such rule it stays an empty string.
                    this.RetrieveConfigurationItemProperty(configurationItem, "FeatureType", out featureType);

                    // The info keeps the loaded item itself, so ModifyPolicy can later edit and
                    // store that same object.
                    ConfigurationItemInfo configurationItemInfo = new ConfigurationItemInfo(configurationItem.Name, featureType, configurationItem);
                    configurationItemInfoList.Add(configurationItemInfo);
                }
            }
            // The info is built only from the items that loaded, together with the baseline they
            // came from.
            configurationBaselineInfo = new ConfigurationBaselineInfo(configurationBaseline, configurationItemInfoList);
            return ReturnType.SUCCESS;
        }        

        /// <summary>
        /// This method retrieves a specific configuration item from a configuration baseline
        /// </summary>
        /// <param name="mikPlugin"></param>
        /// <param name="configurationBaseline"></param>
        /// <param name="configurationItemInfo"></param>
        /// <returns></returns>
        public ReturnType GetSpecificConfigurationItemFromBaseline(MIKPlugin mikPlugin, object configurationBaseline,
                                                                   out ConfigurationItemInfo configurationItemInfo)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // configurationItemInfo is set to null before any exit, so null after a SUCCESS result
            // means no item of the plugin's feature type is in the baseline.
            Type configurationBaselineType = configurationBaseline.GetType();
            configurationItemInfo = null;

            string name;
            // A loaded baseline is used as is; a properties object is first resolved to the stored
            // baseline below.
            if (configurationBaselineType.Name.Equals("BaselineConfigurationItem"))
            {
                name = ((BaselineConfigurationItem)configurationBaseline).Name;
            }
            else if (configurationBaselineType.Name.Equals("ConfigurationBaselineProperties"))
            {
                name = ((dynamic)configurationBaseline).Name;
                
                // The same "scope/logicalName" split as elsewhere; the resolved object replaces
                // the argument for the rest of the method.
                string[] keyproperties = ((dynamic)configurationBaseline).UniqueID.Split('/');
                string authoringScope = keyproperties[0];
                string logicalName = keyproperties[1];
                // Version 0 is passed, matching the other properties-object lookups in this class.
                configurationBaseline = this.GetConfigurationItem(authoringScope, logicalName, 0);
            }
            else
            {
                log.Error("Invalid Configuration Baseline passed as a parameter");
                return ReturnType.FAILED;
            }

            // dynamic binding lets the Type check work whether the object came in loaded or was
            // resolved just above.
            if (configurationBaseline == null || ((dynamic)configurationBaseline).Type != ConfigurationItemType.Baseline)
            {
                log.Error("Invalid Configuration Baseline Received");
                return ReturnType.FAILED;
            }

            // Each referenced item is loaded one by one until a match is found.
            foreach (ConfigurationItemReference configurationItemReference in ((dynamic)configurationBaseline).ConfigurationItemReferences)
            {
                ConfigurationItem configurationItem = this.GetConfigurationItem(
                    configurationItemReference.AuthoringScopeId,
                    configurationItemReference.LogicalName,
                    configurationItemReference.PackageVersion);

                if (configurationItem != null)
                {
                    dynamic pluginType;
                    // The feature type value is whatever constant was stored in the item's
                    // "FeatureType" rule; if there is none it stays an empty string.
                    this.RetrieveConfigurationItemProperty(configurationItem, "FeatureType", out pluginType);

                    // Checks whether the specific feature type policy already exists or not
                    if (MIKPlugin.GetPluginType(pluginType) == mikPlugin.featureType)
                    {
                        // The first matching item wins; break stops the search, so a second item
                        // of the same type in the baseline is never seen.
                        configurationItemInfo = new ConfigurationItemInfo(configurationItem.Name, pluginType, configurationItem);
                        break;
                    }
                }
            }
            // SUCCESS covers both found and not found; callers such as CreatePolicy test
            // configurationItemInfo for null.
            return ReturnType.SUCCESS;
            
        }

        /// <summary>
        /// This method retrieves a configuration item from SCCM/WMI based on the supplied input - Authoring Scope, Logical Name and
        /// Package Version
        /// </summary>
        /// <param name="authoringScopeID"></param>
        /// <param name="logicalName"></param>
        /// <param name="packageVersion"></param>
        /// <returns></returns>
        public ConfigurationItem GetConfigurationItem(string authoringScopeID, string logicalName, int packageVersion)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");                
                return null;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();
            ConfigurationItem configurationItem = null;

            try
            {
                // A new store connection is opened on every call; nothing is cached between
                // lookups.
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);
                // The version is passed through as given; callers in this class pass either 0 or a
                // reference's PackageVersion.
                configurationItem = storeConnection.GetConfigurationItem(
                    authoringScopeID,
                    logicalName,
                    packageVersion);
                return configurationItem;
            }
            catch (Exception ex)
            {
                log.Error("Unable to retrieve configuration item", ex);               
                return null;
            }
        }

        /// <summary>
        /// This method retrieves a configuration item from SCCM/WMI based on the name of the
        /// configuration item only
        /// </summary>
        /// <param name="configurationItemName"></param>
        /// <returns></returns>
        public ConfigurationItem GetConfigurationItem(string configurationItemName)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            if (false == m_MIKSCCM.m_bIsConnected)
            {
                log.Error("Unable to perform action because no connection found to SCCM server");
                return null;
            }
            ConnectionManagerBase oConnectionManager = m_MIKSCCM.GetConnectionObject();
            ConfigurationItem configurationItem = null;

            try
            {
                IDcmStoreConnection storeConnection = new ConsoleDcmConnection(oConnectionManager);
                // The name lookup is not filtered to baselines, so the first item of any type with
                // this name is used.
                IResultObject ci = GetConfigurationItemByName(configurationItemName);
                if (ci == null)
                {
                    return null;
                }

                // The WMI row's CI_UniqueID gives scope and logical name, which the store needs
                // instead of the display name; a value without a slash throws and is caught below.
                string keyproperties = ci["CI_UniqueID"].StringValue;
                string[] keypropertiesVector = keyproperties.Split('/');
                string authoringScope = keypropertiesVector[0];
                string logicalName = keypropertiesVector[1];
                // The row's own version is used, so the version found by name is the one loaded.
                int version = ci["CIVersion"].IntegerValue;

                // Going from name to WMI row to DCM object yields the full item with its settings
                // and rules, which the WMI row alone does not hold.
                configurationItem = storeConnection.GetConfigurationItem(
                    authoringScope,
                    logicalName,
                    version);
                
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);               
                return null;
            }

            return configurationItem;
        }

        /// <summary>
        /// A helper function which retrieves all configuration items' associated properties
        /// </summary>
        /// <param name="configurationItemInfo"></param>
        /// <param name="pluginPropertiesDictionary"></param>
        /// <returns></returns>
        public MIKResult RetrieveConfigurationItemProperties(ConfigurationItemInfo configurationItemInfo, out Dictionary<string, object> pluginPropertiesDictionary)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // The out value is null only for a null input; once the dictionary is created, even a
            // later failure returns it partly filled.
            pluginPropertiesDictionary = null;
            try
            {
                // A missing info is reported as an invalid policy name, not as a general failure.
                if (configurationItemInfo == null)
                {
                    log.Error("Invalid ConfigurationItemInfo received");                                        
                    return MIKResult.INVALID_POLICY_NAME;
                }

                // Keys are rule names and values are each rule's expected constant, the reverse of
                // what CreateComplianceRule builds.
                pluginPropertiesDictionary = new Dictionary<string, object>();

                ConfigurationItem configurationItem = configurationItemInfo.configurationItem;
                CustomCollection<DesiredConfigurationManagement.Rules.Rule> rules = configurationItem.Rules;

                // Every rule on the item is read, in collection order.
                foreach (DesiredConfigurationManagement.Rules.Rule rule in rules)
                {
                    string name = rule.Name;
                    object secondOperand = rule.SecondOperand;
                    object value = null;
                    // A rule without a second operand throws here, and the catch turns the whole
                    // call into FAILED.
                    Type secondOperandType = secondOperand.GetType();
                    if (secondOperandType.Name.Equals("ConstantValue"))
                    {
                        Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.ConstantValue constantValue = (Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.ConstantValue)secondOperand;
                        value = constantValue.Value;
                    }
                    // Add throws on a repeated rule name, so two rules sharing a name end the call
                    // with FAILED; a non-constant operand is stored as null.
                    pluginPropertiesDictionary.Add(name, value);
                }
                return MIKResult.SUCCESS;
            }
            catch (Exception ex)
            {
                // On failure the caller still holds whatever entries were added before the
                // exception.
                log.Error("Exception occurred", ex);                
                return MIKResult.FAILED;
            }
        }

        /// <summary>
        /// A helper function which retrieves only a specific configuration item's property
        /// </summary>
        /// <param name="configurationItem"></param>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        /// <returns></returns>
        public ReturnType RetrieveConfigurationItemProperty(ConfigurationItem configurationItem, string propertyName, out object propertyValue)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // An empty string is the default, so a missing property and a property whose stored
            // value is empty look the same to callers.
            propertyValue = "";
            try
            {
                if (configurationItem == null)
                {
                    log.Error("Invalid ConfigurationItem received");
                    return ReturnType.FAILED;
                }

                // Only rules carry the stored properties, because CreateComplianceRule puts each
                // property value into a rule's constant operand.
                CustomCollection<DesiredConfigurationManagement.Rules.Rule> rules = configurationItem.Rules;
                foreach (DesiredConfigurationManagement.Rules.Rule rule in rules)
                {
                    string name = rule.Name;
                    // Names are compared exactly, with case mattering.
                    if (!name.Equals(propertyName))
                    {
                        continue;
                    }

                    object secondOperand = rule.SecondOperand;
                    object value = "";
                    Type secondOperandType = secondOperand.GetType();
                    // Only constant operands give a value; for any other operand type the result
                    // for this rule is an empty string.
                    if (secondOperandType.Name.Equals("ConstantValue"))
                    {
                        Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.ConstantValue constantValue = (Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions.ConstantValue)secondOperand;
                        value = constantValue.Value;
                    }
                    // The loop does not stop at a match, so if several rules share the name, the
                    // last one's value is returned.
                    propertyValue = value;
                }                
                // SUCCESS is also returned when no rule matched, with propertyValue still an empty
                // string.
                return ReturnType.SUCCESS;
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred", ex);                
                return ReturnType.FAILED;
            }
            
            
        }

        /// <summary>
        /// This method checks whether a configuration baseline exists or not
        /// </summary>
        /// <param name="configurationBaselineName"></param>
        /// <returns></returns>
        public bool CheckIfConfigurationBaselineExists(string configurationBaselineName)
        {
            log.Info(String.Format("Inside {0} function", MethodBase.GetCurrentMethod().Name));
            // Only the argument is trimmed, not the stored names, and a null argument throws here.
            configurationBaselineName = configurationBaselineName.Trim();
            List<BaselineConfigurationItem> configurationBaselineList = null;
            // The return value is ignored. On failure the out list is empty, so the method answers
            // false, the same as when the name is absent.
            this.GetAllConfigurationBaselines(out configurationBaselineList);
            foreach (BaselineConfigurationItem configurationBaseline in configurationBaselineList)
            {
                // The comparison is exact and case-sensitive on the display name; every baseline
                // is loaded first, so the cost grows with the number of baselines.
                if (configurationBaseline.Name.Equals(configurationBaselineName))
                {
                    return true;
                }
            }
            return false;
        }
        /////////////////// CONFIGURATION ITEMS RELATED END ////////////////
        //////////////////////////////////////////////////////////////////////
    }
}
