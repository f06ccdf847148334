using System;
using System.Collections.Generic;
using System.Drawing;
using IXVEVO.Server.MIK.SDKCore;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;

namespace IXVEVO.Server.MIK.UI.Templates.Interfaces
{
    /// <summary>
    /// What the console asks the wizard to do with a policy; the second part of its custom data "Feature,Action".
    /// </summary>
    public enum PluginActionType
    {
        CREATE,
        EDIT
    }

    public enum PropertyAccessMode
    {
        ReadOnly,
        ReadWrite
    }

    /// <summary>
    /// One value of a plug-in page's dictionary. Two values are equal when all their parts are, so the wizard's
    /// unsaved-changes check sees a page value rebuilt from the same input as unchanged.
    /// </summary>
    public class BCUData
    {
        public PropertyAccessMode propertyAccessMode = PropertyAccessMode.ReadWrite;
        public bool propertyEnforcement = true;
        public string propertyValue = "";

        public override bool Equals(object obj)
        {
            BCUData other = obj as BCUData;
            return other != null && other.propertyAccessMode == propertyAccessMode
                && other.propertyEnforcement == propertyEnforcement && other.propertyValue == propertyValue;
        }

        public override int GetHashCode()
        {
            return (propertyValue ?? "").GetHashCode() ^ propertyAccessMode.GetHashCode() ^ propertyEnforcement.GetHashCode();
        }
    }

    /// <summary>
    /// One row of the summary page.
    /// </summary>
    public class PluginSummaryData
    {
        public string SettingID { get; set; }
        public string SettingGroupName { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    }

    /// <summary>
    /// The header of the start page the wizard builds for a plug-in that brings no start page control of its own.
    /// </summary>
    public class StartPageInfo
    {
        public string Title { get; set; }
        public string Info { get; set; }
        public System.Windows.Media.ImageSource HeaderImageSource { get; set; }
    }

    public delegate void DictionaryChangedHndler(IPluginInformationManager pluginInformationManager);

    /// <summary>
    /// The policy data of a plug-in page, one dictionary per feature, and its way to and from the site.
    /// </summary>
    public interface IPluginInformationManager
    {
        Dictionary<string, object> this[FeatureType featureType] { get; set; }
        List<FeatureType> SupportedFeatureList { get; }
        Dictionary<string, object> GetDictionary(FeatureType featureType);
        bool SavePolicy(MIKCore mikCore, object configurationBaseline, Dictionary<FeatureType, Dictionary<string, object>> dictionaryMap, out List<string> failedPolicies, bool policyEditFlag);
        bool RetrievePolicy(MIKCore mikCore, BaselineConfigurationItem configurationBaseline, out List<string> featuresNotRetrieved);
        string LoadPlugin(bool editPolicy);
        void DeployPlugin();
    }

    /// <summary>
    /// A plug-in page as the wizard dialog drives it.
    /// </summary>
    public interface IPluginWizardUI
    {
        IPluginInformationManager PluginDataManager { get; }
        List<FeatureType> SupportedFeatureList { get; }
        NavigationController2 NavigationController { get; }
        bool IsEditPolicy { get; set; }
        bool IsBottomNavigationRequired { get; }
        bool IsTaskSequencePolicy { get; }
        bool BiosPasswordRequired { get; }
        string BaselineBiosPassword { get; set; }
        string PluginTitle { get; }
        Image PluginImage { get; }
        bool IsRevokeSupported { get; }
        bool IsRevoked { get; set; }
        StartPageInfo StartPageInfo { get; }
        Func<Dictionary<string, object>, Dictionary<string, object>, bool> DictionaryComparer { get; }
        List<PluginSummaryData> SummaryPageData { get; }
        event Action ClosePolicy;
    }

    /// <summary>
    /// Lets a plug-in page check its input as the wizard moves between its pages and before it saves.
    /// </summary>
    public interface ITabPageNavigationNotifier
    {
        bool PreInitialise(string currentTabPageName);
        bool PostValidate(string tabPageName, out string message);
        bool PreSavePolicyCheck(out string message);
    }

    /// <summary>
    /// Lets the summary page send the user to the page that holds a setting.
    /// </summary>
    public interface ISummaryViewEditHandler
    {
        string GetTabPageTitleFromSettingID(string settingID);
    }
}
