// Stand-in for the systems-management server's SDK (DesiredConfigurationManagement): a plain
// in-memory replacement, not the real product. Configuration items and baselines are stored in the
// connected site and listed there as SMS_ConfigurationItem instances.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.ConfigurationManagement.AdminConsole.DesiredConfigurationManagement;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules;

namespace Microsoft.ConfigurationManagement.DesiredConfigurationManagement
{
    /// <summary>
    /// These enums hold only the values the callers name; the real ones have more, such as
    /// NoncomplianceSeverity.Critical and RegistryRootKey.CurrentUser.
    /// </summary>
    public enum ConfigurationItemType { Configuration, Baseline }
    public enum ConfigurationItemSettingSourceType { WqlQuery, Script, Registry }
    public enum ConfigurationItemSettingMethodType { Value }
    public enum NoncomplianceSeverity { None, Warning }
    public enum ScriptingLanguage { PowerShell }
    public enum RegistryRootKey { LocalMachine }

    public class CustomCollection<T> : Collection<T> { }

    public interface IDcmStoreConnection
    {
        void StoreNewItem(ConfigurationItem item);
        ConfigurationItem GetConfigurationItem(string authoringScopeId, string logicalName, int version);
    }

    public class ConfigurationItem
    {
        public string Name { get; set; }
        public string AuthoringScopeId { get; internal set; }
        public string LogicalName { get; internal set; }
        /// <summary>0 until the item is first stored; each store adds one.</summary>
        public int Version { get; internal set; }
        public ConfigurationItemType Type { get; internal set; }
        public string ModelName => AuthoringScopeId + "/" + LogicalName;
        public SettingsContainer Settings { get; } = new SettingsContainer();
        public CustomCollection<Rule> Rules { get; } = new CustomCollection<Rule>();
        public PlatformApplicabilityConditionRule PlatformApplicabilityCondition { get; set; }

        /// <summary>A new item of the site's authoring scope with a new logical name.</summary>
        public static ConfigurationItem CreateNew(IDcmStoreConnection storeConnection, ConfigurationItemType type)
        {
            ConfigurationItem item = type == ConfigurationItemType.Baseline ? new BaselineConfigurationItem() : new ConfigurationItem();
            item.Type = type;
            // This stub casts to ConsoleDcmConnection, so any other IDcmStoreConnection throws
            // InvalidCastException here, whereas the real CreateNew takes the store connection
            // through its interface.
            item.AuthoringScopeId = ((ConsoleDcmConnection)storeConnection).Site.ScopeId;
            item.LogicalName = (type == ConfigurationItemType.Baseline ? "Baseline_" : "Configuration_") + Guid.NewGuid().ToString("D");
            return item;
        }
    }

    public class BaselineConfigurationItem : ConfigurationItem
    {
        public bool ApplicableOnAllOperatingSystems { get; set; }
        public List<ConfigurationItemReference> RequiredItems { get; } = new List<ConfigurationItemReference>();
        public IEnumerable<ConfigurationItemReference> ConfigurationItemReferences => RequiredItems;
    }

    public class ConfigurationItemReference
    {
        /// <summary>A version of 0 refers to the latest version of the item.</summary>
        public ConfigurationItemReference(string authoringScopeId, string logicalName, int packageVersion, ConfigurationItemType itemType)
        {
            AuthoringScopeId = authoringScopeId;
            LogicalName = logicalName;
            PackageVersion = packageVersion;
        }

        public string AuthoringScopeId { get; }
        public string LogicalName { get; }
        public int PackageVersion { get; }
    }

    public class SettingsContainer
    {
        public Collection<SimpleSetting> ChildSimpleSettings { get; } = new Collection<SimpleSetting>();
    }

    public abstract class SimpleSetting
    {
        protected SimpleSetting(ConfigurationItemSettingSourceType sourceType)
        {
            SourceType = sourceType;
            LogicalName = sourceType + "Setting_" + Guid.NewGuid().ToString("D");
        }

        public string Name { get; set; }
        public string LogicalName { get; }
        public DataType SettingDataType { get; set; }
        public ConfigurationItemSettingSourceType SourceType { get; }
    }

    public class WqlQuerySetting : SimpleSetting
    {
        public WqlQuerySetting(ConfigurationItem parent) : base(ConfigurationItemSettingSourceType.WqlQuery) { }
        public string WqlClass { get; set; }
        public string WqlNamespace { get; set; }
        public string WqlProperty { get; set; }
    }

    public class ScriptSetting : SimpleSetting
    {
        public ScriptSetting(ConfigurationItem parent) : base(ConfigurationItemSettingSourceType.Script) { }
        public ScriptDefinition DiscoveryScript { get; set; }
        public ScriptDefinition RemediationScript { get; set; }
    }

    public class RegistrySetting : SimpleSetting
    {
        public RegistrySetting(ConfigurationItem parent) : base(ConfigurationItemSettingSourceType.Registry) { }
        public RegistryRootKey RootKey { get; set; }
        public string Key { get; set; }
        public bool Is64Bit { get; set; }
        public string ValueName { get; set; }
        public bool CreateMissingPath { get; set; }
    }

    public class ScriptDefinition
    {
        public ScriptingLanguage ScriptLanguage { get; set; }
        public string Script { get; set; }
    }

    public class Annotation
    {
        /// <summary>
        /// The stub keeps none of its arguments; the real Annotation holds the display name,
        /// description and help text it is given.
        /// </summary>
        public Annotation(string displayName, string id, string description, string helpText) { }
    }
}

namespace Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators
{
    /// <summary>
    /// Only the two operators the callers use; the real enum also has others such as NotEquals and
    /// GreaterThan.
    /// </summary>
    public enum ExpressionOperator { IsEquals, OneOf }
}

namespace Microsoft.ConfigurationManagement.AdminConsole.DesiredConfigurationManagement
{
    using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
    using Microsoft.ConfigurationManagement.ManagementProvider;

    /// <summary>The configuration-item store of the connected site.</summary>
    public class ConsoleDcmConnection : IDcmStoreConnection
    {
        readonly ConnectionManagerBase connection;

        public ConsoleDcmConnection(ConnectionManagerBase connection)
        {
            this.connection = connection;
            Site = connection.Site;
        }

        internal SiteStore Site { get; }

        /// <summary>Stores the item as its next version; a stored item keeps its identity.</summary>
        public void StoreNewItem(ConfigurationItem item) => Site.StoreItem(connection, item);

        /// <summary>Returns null when the item or that version is not stored; version 0 is the latest.</summary>
        public ConfigurationItem GetConfigurationItem(string authoringScopeId, string logicalName, int version)
        {
            ConfigurationItem item;
            lock (Site)
                Site.Items.TryGetValue(authoringScopeId + "/" + logicalName, out item);
            return item != null && (version == 0 || version == item.Version) ? item : null;
        }
    }
}
