using System;
using System.Collections.Generic;
using System.Drawing;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;

namespace IXVEVO.Server.MIK.UI
{
    /// <summary>
    /// The base of a plug-in page: its navigation, its information manager and the wizard's defaults. A page fills
    /// navController and pluginInfoManager, and hooks FeatureDictionaryChanged to the manager, so a policy the
    /// manager reads from the site comes into the page's controls.
    /// </summary>
    public abstract class TabbedPluginUIBase2 : IPluginWizardUI
    {
        protected NavigationController2 navController;
        protected CommonInformationManager pluginInfoManager;
        protected Dictionary<string, string> summaryGroups = new Dictionary<string, string>();

        public event Action ClosePolicy;

        /// <summary>
        /// The page's controls are copied into its dictionary first, so the wizard saves and compares on closing what the page shows.
        /// </summary>
        public IPluginInformationManager PluginDataManager
        {
            get { PopulatePluginDictionaryFromUI(); return pluginInfoManager; }
        }

        public List<FeatureType> SupportedFeatureList
        {
            get { return pluginInfoManager.SupportedFeatureList; }
        }

        public NavigationController2 NavigationController
        {
            get { return navController; }
        }

        /// <summary>
        /// Set by the wizard once it knows whether it creates or edits the policy.
        /// </summary>
        public bool IsEditPolicy { get; set; }

        public string BaselineBiosPassword { get; set; }

        public bool IsRevoked { get; set; }

        public virtual bool IsBottomNavigationRequired
        {
            get { return true; }
        }

        public virtual bool IsTaskSequencePolicy
        {
            get { return false; }
        }

        /// <summary>
        /// A policy of the baseline is applied with the baseline's BIOS password unless the page says otherwise.
        /// </summary>
        public virtual bool BiosPasswordRequired
        {
            get { return true; }
        }

        public virtual bool IsRevokeSupported
        {
            get { return false; }
        }

        public virtual StartPageInfo StartPageInfo
        {
            get { return null; }
        }

        /// <summary>
        /// Null lets the wizard compare the page's dictionaries key by key.
        /// </summary>
        public virtual Func<Dictionary<string, object>, Dictionary<string, object>, bool> DictionaryComparer
        {
            get { return null; }
        }

        public virtual Dictionary<string, string> SummaryGroups
        {
            get { return summaryGroups; }
        }

        public abstract string PluginTitle { get; }
        public abstract Image PluginImage { get; }
        public abstract List<PluginSummaryData> SummaryPageData { get; }
        public abstract Dictionary<string, object> SummaryDataDictionary { get; }

        protected abstract void PopulatePluginDictionaryFromUI();
        protected abstract void PopulateUIFromPluginDictionary(IPluginInformationManager plginInformationManager);

        protected void FeatureDictionaryChanged(IPluginInformationManager pluginInformationManager)
        {
            PopulateUIFromPluginDictionary(pluginInformationManager);
        }
    }
}
