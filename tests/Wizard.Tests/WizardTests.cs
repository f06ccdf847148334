/*
 * Exercises the BIOS password wizard's logic without its views: parsing the console's custom data,
 * saving a page dictionary as a policy in a baseline, reading it back, and the closing check for
 * unsaved changes. Each site test connects MIKCore to a fresh server name, creates a baseline,
 * saves through SavePolicy, fetches the baseline again and reads it with RetrievePolicy.
 * PasswordChange builds the five entries a page produces. Unchanged decides whether two such
 * dictionaries match, which is also how a read-back is checked against what was saved. Page is a
 * minimal TabbedPluginUIBase2 whose dictionary follows a plain string field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.UI;
using IXVEVO.Server.MIK.UI.Templates.Interfaces;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Xunit;

namespace Wizard.Tests
{
    // The wizard's views are WPF and don't run under Mono, so its jobs are run here through the classes below
    // them, joined as WizardTemplate2 and BiosPasswordPluginUIClass join them, against the stand-in site.
    public class WizardTests
    {
        // A site of its own for each test, reached as through the console's connection.
        static MIKCore Connect()
        {
            WqlConnectionManager connection = new WqlConnectionManager();
            connection.Connect("wizard-" + Guid.NewGuid().ToString("N"));
            return MIKCore.GetInstance(connection);
        }

        static BaselineConfigurationItem NewBaseline(MIKCore mikCore, string name)
        {
            BaselineConfigurationItem baseline;
            // Asserting SUCCESS makes a failed creation fail the test here rather than later.
            Assert.Equal(MIKResult.SUCCESS, mikCore.CreateEmptyBaseline(name, out baseline));
            return baseline;
        }

        // The baseline as the site keeps it, as the wizard gets it when the user picks it for editing.
        static BaselineConfigurationItem StoredBaseline(MIKCore mikCore, string name)
        {
            List<BaselineConfigurationItem> baselines;
            new MIKCI(mikCore.mikSCCM).GetAllConfigurationBaselines(out baselines);
            // Single throws unless exactly one baseline carries the name, so a site must hold just
            // one baseline of that name.
            return baselines.Single(baseline => baseline.Name == name);
        }

        static BCUData Data(string value)
        {
            // Unchanged and Assert.Equal compare these with Equals, which also weighs the access
            // mode. A ReadOnly value of b is not equal to Data(b), as the closing test shows.
            return new BCUData { propertyAccessMode = PropertyAccessMode.ReadWrite, propertyEnforcement = true, propertyValue = value };
        }

        // The BIOS password page's dictionary for a change of password.
        static Dictionary<string, object> PasswordChange(string current, string next)
        {
            // The current and new passwords each appear twice, as stored and as plain text, with
            // IsSetPassword True. The read-back tests expect all five entries to survive.
            return new Dictionary<string, object>
            {
                { "CurrentPassword", Data(current) }, { "CurrentPasswordPlainText", Data(current) }, { "IsSetPassword", Data("True") },
                { "_SetupPassword", Data(next) }, { "_SetupPasswordPlainText", Data(next) }
            };
        }

        // The wizard saves a copy of the page's dictionary, on a worker thread.
        static bool Save(MIKCore mikCore, BaselineConfigurationItem baseline, Dictionary<string, object> page, bool editPolicy, out List<string> failedPolicies)
        {
            // The manager holds the page dictionary itself, while SavePolicy is handed a copy in
            // the map. With editPolicy false a new policy is made, and true changes the baseline's
            // existing one.
            CommonInformationManager manager = new CommonInformationManager(FeatureType.Biospassword, page);
            Dictionary<FeatureType, Dictionary<string, object>> map = new Dictionary<FeatureType, Dictionary<string, object>>
            {
                { FeatureType.Biospassword, new Dictionary<string, object>(page) }
            };
            return manager.SavePolicy(mikCore, baseline, map, out failedPolicies, editPolicy);
        }

        // The wizard's check on closing: the last saved dictionary against the page's, key by key with Equals.
        static bool Unchanged(Dictionary<string, object> lastSaved, Dictionary<string, object> current)
        {
            object value;
            // Equal counts plus every lastSaved key being found in current mean the key sets
            // match, and a null in current counts as a change. Example: lastSaved holds
            // _SetupPassword Data(b) and the page holds Data(x); Equals is false, so the method
            // returns false.
            return lastSaved.Count == current.Count && lastSaved.All(entry => current.TryGetValue(entry.Key, out value) && value != null && value.Equals(entry.Value));
        }

        [Fact]
        public void ConsoleCustomDataGivesFeatureAndAction()
        {
            Assert.Equal(FeatureType.Biospassword, SCCMCustomDataHelper.GetFeatureType("BIOS Password,Create"));
            Assert.Equal(PluginActionType.CREATE, SCCMCustomDataHelper.GetActionType("BIOS Password,Create"));
            // The space after the comma is tolerated, so Edit still parses to EDIT.
            Assert.Equal(PluginActionType.EDIT, SCCMCustomDataHelper.GetActionType("BIOS Password, Edit"));
        }

        [Fact]
        public void UnknownFeatureIsNoneAndMissingCustomDataThrows()
        {
            // None makes the wizard close; a throw makes it fall back to the custom data it was built with.
            Assert.Equal(FeatureType.None, SCCMCustomDataHelper.GetFeatureType("Coffee Maker,Create"));
            Assert.ThrowsAny<Exception>(() => SCCMCustomDataHelper.GetFeatureType(null));
            Assert.ThrowsAny<Exception>(() => SCCMCustomDataHelper.GetActionType("BIOS Password"));
            // An action part that is missing, or one that is Delete, throws as well.
            Assert.ThrowsAny<Exception>(() => SCCMCustomDataHelper.GetActionType("BIOS Password,Delete"));
        }

        [Fact]
        public void SavedBiosPasswordPolicyIsReadBackFromTheBaseline()
        {
            MIKCore mikCore = Connect();
            NewBaseline(mikCore, "Clients");
            // The new password holds both kinds of quote and the current one a dollar sign, and
            // the final Unchanged check needs them back exactly.
            Dictionary<string, object> page = PasswordChange("old$pw", "new'pw\"");
            List<string> failedPolicies;
            Assert.True(Save(mikCore, StoredBaseline(mikCore, "Clients"), page, false, out failedPolicies));
            Assert.Empty(failedPolicies);

            // Fetched again after the save, and the BIOS password item is looked up in this copy.
            BaselineConfigurationItem baseline = StoredBaseline(mikCore, "Clients");
            // The item is named after the baseline, with " - BIOS Password" appended.
            Assert.Equal("Clients - BIOS Password", mikCore.GetSpecificConfigurationItemFromBaseline(FeatureType.Biospassword, baseline).configurationItem.Name);
            // The reader starts empty, so everything it compares after RetrievePolicy came from
            // the site.
            CommonInformationManager reader = new CommonInformationManager(FeatureType.Biospassword, new Dictionary<string, object>());
            List<string> featuresNotRetrieved;
            Assert.True(reader.RetrievePolicy(mikCore, baseline, out featuresNotRetrieved));
            Assert.Empty(featuresNotRetrieved);
            Assert.True(Unchanged(page, reader[FeatureType.Biospassword]));
        }

        [Fact]
        public void EditedPolicyComesBackIntoThePageDictionary()
        {
            MIKCore mikCore = Connect();
            BaselineConfigurationItem baseline = NewBaseline(mikCore, "Clients");
            List<string> failedPolicies;
            Assert.True(Save(mikCore, baseline, PasswordChange("a", "b"), false, out failedPolicies));
            // The second save edits with editPolicy true, turning a to b into b to c.
            Assert.True(Save(mikCore, baseline, PasswordChange("b", "c"), true, out failedPolicies));

            // The page hands its dictionary to the manager and listens for changes, as BiosPasswordPluginUIClass does.
            Dictionary<string, object> pageDictionary = new Dictionary<string, object> { { "IsSetPassword", Data("False") } };
            CommonInformationManager manager = new CommonInformationManager(FeatureType.Biospassword, new Dictionary<string, object>());
            // The manager is given the page's own dictionary, and RetrievePolicy must fill that
            // instance rather than replace it, as the Same check below proves.
            manager.SetDictionary(pageDictionary, FeatureType.Biospassword);
            List<IPluginInformationManager> changes = new List<IPluginInformationManager>();
            manager.FeatureDictionaryChanged += changes.Add;
            List<string> featuresNotRetrieved;
            Assert.True(manager.RetrievePolicy(mikCore, StoredBaseline(mikCore, "Clients"), out featuresNotRetrieved));

            // Exactly one FeatureDictionaryChanged event fires for the retrieve, with the manager
            // as its argument.
            Assert.Same(manager, Assert.Single(changes));
            Assert.Same(pageDictionary, manager[FeatureType.Biospassword]);
            // The page's False for IsSetPassword is overwritten and the four missing keys are
            // added, so it now matches the edited values.
            Assert.True(Unchanged(PasswordChange("b", "c"), pageDictionary));
            // The edit changed the baseline's one BIOS password policy: same GUID, next version.
            Dictionary<string, object> stored;
            new MIKCI(mikCore.mikSCCM).RetrieveConfigurationItemProperties(mikCore.GetSpecificConfigurationItemFromBaseline(FeatureType.Biospassword, baseline), out stored);
            // One create and one edit leave the stored PolicyVersion as the string 2.
            Assert.Equal("2", stored["PolicyVersion"]);
            Assert.Single(StoredBaseline(mikCore, "Clients").ConfigurationItemReferences);
        }

        [Fact]
        public void ClosingFindsUnsavedChangesOnlyWhereAValueDiffers()
        {
            // The snapshot taken after loading holds the values read back; the page then rebuilds its dictionary
            // from its controls with new BCUData objects.
            Dictionary<string, object> lastSaved = new Dictionary<string, object>(PasswordChange("a", "b"));
            Dictionary<string, object> page = PasswordChange("a", "b");
            Assert.True(Unchanged(lastSaved, page));
            page["_SetupPassword"] = Data("x");
            Assert.False(Unchanged(lastSaved, page));
            // The value is the same, but the entry is ReadOnly and not enforced, and Equals still
            // sees a change.
            page["_SetupPassword"] = new BCUData { propertyAccessMode = PropertyAccessMode.ReadOnly, propertyValue = "b" };
            Assert.False(Unchanged(lastSaved, page));
        }

        // A page as BiosPasswordPluginUIClass is one, with its new password box as a field: its own
        // PopulatePluginDictionaryFromUI reads WPF controls, which Mono can't load.
        class Page : TabbedPluginUIBase2
        {
            /// <summary>
            /// Starts at b to match the dictionary from PasswordChange(a, b), so nothing differs
            /// until the test sets it.
            /// </summary>
            public string NewPassword = "b";
            readonly Dictionary<string, object> pluginDictionary = PasswordChange("a", "b");

            public Page()
            {
                // pluginInfoManager belongs to the base class, and SetDictionary makes the page's
                // dictionary the one it hands out.
                pluginInfoManager = new CommonInformationManager(FeatureType.Biospassword, new Dictionary<string, object>());
                pluginInfoManager.SetDictionary(pluginDictionary, FeatureType.Biospassword);
            }

            public override string PluginTitle { get { return "BIOS Password Manager"; } }
            public override Image PluginImage { get { return null; } }
            public override List<PluginSummaryData> SummaryPageData { get { return null; } }
            public override Dictionary<string, object> SummaryDataDictionary { get { return null; } }
            /// <summary>
            /// Writes the field into the same dictionary the manager holds, so a refresh from the
            /// UI shows up there.
            /// </summary>
            protected override void PopulatePluginDictionaryFromUI() { pluginDictionary["_SetupPassword"] = Data(NewPassword); }
            protected override void PopulateUIFromPluginDictionary(IPluginInformationManager manager) { }
        }

        [Fact]
        public void ClosingFindsAnEditMadeOnThePageWithoutTheSummary()
        {
            // The wizard's snapshot after loading, an edit on the page, then its closing check, with no Summary page between.
            Page page = new Page();
            IPluginWizardUI pluginUI = page;
            Dictionary<string, object> lastSaved = new Dictionary<string, object>(pluginUI.PluginDataManager[FeatureType.Biospassword]);
            page.NewPassword = "x";
            // Nothing but this read of PluginDataManager runs after NewPassword changes, so the
            // test passes only if that read refreshes the dictionary from the page.
            Assert.False(Unchanged(lastSaved, pluginUI.PluginDataManager[FeatureType.Biospassword]));
        }

        [Fact]
        public void MissingPolicyIsNotReadAndASecondOneIsNotCreated()
        {
            MIKCore mikCore = Connect();
            BaselineConfigurationItem baseline = NewBaseline(mikCore, "Clients");
            Dictionary<string, object> pageDictionary = new Dictionary<string, object>();
            CommonInformationManager manager = new CommonInformationManager(FeatureType.Biospassword, pageDictionary);
            int changes = 0;
            // Counts change events, since a failed retrieve must raise none.
            manager.FeatureDictionaryChanged += _ => changes++;
            List<string> notRetrieved, failedPolicies;
            Assert.False(manager.RetrievePolicy(mikCore, baseline, out notRetrieved));
            // A missing policy is reported by its display name, not by its FeatureType.
            Assert.Equal(new[] { "BIOS Password" }, notRetrieved);
            Assert.Equal(0, changes);

            Assert.True(Save(mikCore, baseline, PasswordChange("a", "b"), false, out failedPolicies));
            // A second create on a baseline that already has the policy fails and reports the
            // feature name instead of adding another policy.
            Assert.False(Save(mikCore, baseline, PasswordChange("a", "c"), false, out failedPolicies));
            Assert.Equal(new[] { "BIOS Password" }, failedPolicies);
        }

        [Fact]
        public void StoredDictionaryIsBroughtInLineWithTheDefaults()
        {
            CommonInformationManager manager = new CommonInformationManager(FeatureType.Biospassword, new Dictionary<string, object>());
            Dictionary<string, object> defaults = manager.GetDefaultDictionary(FeatureType.Biospassword);
            // Two keys are missing and IsSetPassword is a bare string rather than a BCUData, so
            // validation fails.
            Dictionary<string, object> stored = new Dictionary<string, object> { { "CurrentPassword", Data("a") }, { "IsSetPassword", "True" } };
            Assert.False(PluginHelper.ValidateDictionaryData(defaults, stored));

            // The update keeps CurrentPassword's stored value, replaces the bare string with the
            // default and adds the missing keys from the defaults. The asserts show those defaults
            // are Data(False) and Data of an empty string.
            PluginHelper.updateDictionaryData(defaults, stored);
            Assert.True(PluginHelper.ValidateDictionaryData(defaults, stored));
            Assert.Equal(Data("a"), stored["CurrentPassword"]);
            Assert.Equal(Data("False"), stored["IsSetPassword"]);
            Assert.Equal(Data(""), stored["CurrentPasswordPlainText"]);
        }
    }
}
