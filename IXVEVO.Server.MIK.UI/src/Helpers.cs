using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IXVEVO.Server.MIK.Logger;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace IXVEVO.Server.MIK.UI
{
    /// <summary>
    /// Thrown while the wizard loads when it can't go on with the policy; the wizard then closes.
    /// </summary>
    public class PolicyNotInitializedException : Exception
    {
        public PolicyNotInitializedException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads the custom data the console hands the wizard: "Feature,Action", for example "BIOS Password,Create".
    /// </summary>
    public static class SCCMCustomDataHelper
    {
        /// <summary>
        /// The feature whose plug-in name is the first part, or None when no feature has that name.
        /// </summary>
        public static FeatureType GetFeatureType(string customData)
        {
            return MIKPlugin.GetPluginType(customData.Split(',')[0].Trim());
        }

        /// <summary>
        /// The second part, in any case ("Create", "Edit"); a missing or unknown action throws.
        /// </summary>
        public static PluginActionType GetActionType(string customData)
        {
            return (PluginActionType)Enum.Parse(typeof(PluginActionType), customData.Split(',')[1].Trim(), true);
        }
    }

    /// <summary>
    /// The wizard's way to the site: the SDK instance, the baseline of a new policy and the checks on a page's
    /// dictionary.
    /// </summary>
    public static class PluginHelper
    {
        /// <summary>
        /// Null, after telling the user, when the site can't be reached.
        /// </summary>
        public static MIKCore InitialiseSDK(IWin32Window owner, ConnectionManagerBase connectionManager)
        {
            try
            {
                MIKCore mikCore = MIKCore.GetInstance(connectionManager);
                if (mikCore == null)
                {
                    MessageBox.Show(owner, "Unable to connect to the site server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return mikCore;
            }
            catch (Exception exception)
            {
                LogService.GetInstance().Error("Unable to create the SDK instance", exception);
                MessageBox.Show(owner, exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Lets the user pick or name the baseline of a new policy. False when none is chosen, or when the chosen
        /// baseline already holds a policy of this feature.
        /// </summary>
        public static bool InitialiseBaseline(IWin32Window owner, ref BaselineConfigurationItem configurationBaseline, ConnectionManagerBase connectionManager, bool editPolicy, FeatureType featureType, MIKCore mikCore)
        {
            configurationBaseline = BaselineHelper.SelectBaseline(connectionManager, mikCore, featureType, !editPolicy);
            if (configurationBaseline == null)
            {
                return false;
            }
            if (!editPolicy && BaselineHelper.IsPolicyPresent(featureType, configurationBaseline, mikCore))
            {
                MessageBox.Show(owner, string.Format("The baseline \"{0}\" already holds a {1} policy.", configurationBaseline.Name, MIKPlugin.GetPluginName(featureType)),
                    MIKPlugin.GetPluginName(featureType), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                configurationBaseline = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the dictionary holds every key of the defaults with a value of the same type.
        /// </summary>
        public static bool ValidateDictionaryData(Dictionary<string, object> defaultDictionary, Dictionary<string, object> dictionary)
        {
            return defaultDictionary.All(entry => dictionary.ContainsKey(entry.Key) && dictionary[entry.Key] != null
                && dictionary[entry.Key].GetType() == entry.Value.GetType());
        }

        /// <summary>
        /// Puts the default in place of each key that is missing or holds a value of another type.
        /// </summary>
        public static void updateDictionaryData(Dictionary<string, object> defaultDictionary, Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> entry in defaultDictionary)
            {
                object value;
                if (!dictionary.TryGetValue(entry.Key, out value) || value == null || value.GetType() != entry.Value.GetType())
                {
                    dictionary[entry.Key] = entry.Value;
                }
            }
        }
    }

    /// <summary>
    /// The baselines of the site as the wizard offers them, and the BIOS password a baseline's policies use.
    /// </summary>
    public static class BaselineHelper
    {
        /// <summary>
        /// Lets the user pick a baseline of the site, or, where allowNewBaseline, name a new one, which is created
        /// empty. Null when the user cancels or the new baseline can't be created.
        /// </summary>
        public static BaselineConfigurationItem SelectBaseline(ConnectionManagerBase connectionManager, MIKCore mikCore, FeatureType featureType, bool allowNewBaseline)
        {
            List<BaselineConfigurationItem> baselines;
            new MIKCI(mikCore.mikSCCM).GetAllConfigurationBaselines(out baselines);
            string newName = allowNewBaseline ? MIKSDKGlobals.sBaselinePrefixName + " " + MIKPlugin.GetPluginName(featureType) : null;
            string name = SelectName("Configuration baseline of the " + MIKPlugin.GetPluginName(featureType) + " policy", baselines.Select(baseline => baseline.Name), newName);
            if (name == null)
            {
                return null;
            }
            BaselineConfigurationItem configurationBaseline = baselines.FirstOrDefault(baseline => baseline.Name == name);
            if (configurationBaseline == null && allowNewBaseline)
            {
                MIKResult result = mikCore.CreateEmptyBaseline(name, out configurationBaseline);
                if (result != MIKResult.SUCCESS)
                {
                    MessageBox.Show(string.Format("Unable to create the baseline \"{0}\" ({1}).", name, result), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return configurationBaseline;
        }

        public static bool IsPolicyPresent(FeatureType featureType, BaselineConfigurationItem configurationBaseline, MIKCore mikCore)
        {
            return mikCore.GetSpecificConfigurationItemFromBaseline(featureType, configurationBaseline) != null;
        }

        /// <summary>
        /// The BIOS password the baseline's BIOS password policy leaves on the client: the new one where it applies
        /// one, else the current one. Null when the baseline has no such policy.
        /// </summary>
        public static string GetBaselinePassword(BaselineConfigurationItem configurationBaseline, FeatureType featureType, MIKCore mikCore)
        {
            ConfigurationItemInfo configurationItemInfo = mikCore.GetSpecificConfigurationItemFromBaseline(FeatureType.Biospassword, configurationBaseline);
            Dictionary<string, object> properties;
            if (configurationItemInfo == null
                || new MIKCI(mikCore.mikSCCM).RetrieveConfigurationItemProperties(configurationItemInfo, out properties) != MIKResult.SUCCESS)
            {
                return null;
            }
            object applied, value;
            properties.TryGetValue("IsSetPassword", out applied);
            properties.TryGetValue("True".Equals(applied) ? "_SetupPasswordPlainText" : "CurrentPasswordPlainText", out value);
            return value as string;
        }

        /// <summary>
        /// Lets the user pick a collection of the site; null on cancel.
        /// </summary>
        public static string SelectCollection(MIKCore mikCore)
        {
            return SelectName("Deploy the policy to the collection", mikCore.GetAllCollectionNames(), null);
        }

        /// <summary>
        /// A small dialog with the names to pick from; where newName is given, the user may also type a name,
        /// which starts as newName.
        /// </summary>
        private static string SelectName(string title, IEnumerable<string> names, string newName)
        {
            using (Form dialog = new Form { Text = title, Width = 420, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
            {
                ComboBox nameBox = new ComboBox { Left = 10, Top = 10, Width = 380, DropDownStyle = newName == null ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown };
                nameBox.Items.AddRange(names.ToArray<object>());
                if (newName != null)
                {
                    nameBox.Text = newName;
                }
                else if (nameBox.Items.Count > 0)
                {
                    nameBox.SelectedIndex = 0;
                }
                Button ok = new Button { Text = "OK", Left = 230, Top = 45, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 315, Top = 45, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { nameBox, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                return dialog.ShowDialog() == DialogResult.OK && nameBox.Text.Trim().Length > 0 ? nameBox.Text.Trim() : null;
            }
        }
    }

    /// <summary>
    /// Keeps the wizard's SDK instance for the authentication pages.
    /// </summary>
    public static class IntelAuthenticateHelper
    {
        public static MIKCore MIKCore { get; private set; }

        public static void Init(MIKCore mikCore)
        {
            MIKCore = mikCore;
        }
    }
}
