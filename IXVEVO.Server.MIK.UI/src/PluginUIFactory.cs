using System;
using System.Collections.Generic;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;

namespace IXVEVO.Server.MIK.UI.Templates.PluginFactory
{
    /// <summary>
    /// Creates the plug-in page of a feature. The pages live in the plug-in assemblies, which reference this
    /// library, so they are created by type name from the assembly beside the wizard.
    /// </summary>
    public static class PluginUIFactory
    {
        private static readonly Dictionary<FeatureType, string> pluginUITypeNames = new Dictionary<FeatureType, string>
        {
            { FeatureType.Biospassword, "IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin.BiosPasswordPluginUIClass, IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin" }
        };

        /// <summary>
        /// Null for a feature without a page.
        /// </summary>
        public static IPluginWizardUI CreatePluginUI2(FeatureType featureType, MIKCore mikCore, bool isNewPolicy)
        {
            string typeName;
            if (!pluginUITypeNames.TryGetValue(featureType, out typeName))
            {
                return null;
            }
            return (IPluginWizardUI)Activator.CreateInstance(Type.GetType(typeName, true), mikCore, !isNewPolicy);
        }
    }
}
