/*
 * Runs the SDK core against a TestSite, whose connection answers queries from rows the tests add
 * with TestSite.Add. It checks site lookups, baselines and policies, deployments, application
 * distribution, client settings, and stored secrets and properties. Each test gets a new TestSite
 * through the field initializer, so rows and created items do not carry between tests. Baseline
 * creates an empty baseline, Policy creates a platform-recovery plugin for it, and ReadBack reads
 * a stored policy's properties through CI, which wraps the site's MIKSCCM in a new MIKCI on each
 * use. Results are checked through the returned codes and by querying the classes the calls wrote.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Server.MIK.SDKCore;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Xunit;

namespace SDKCore.Tests
{
    public class SiteTests
    {
        readonly TestSite site = new TestSite();

        MIKCI CI => new MIKCI(site.Core.mikSCCM);

        /// <summary>
        /// Creates a platform-recovery plugin named after the baseline, with an empty plain-text
        /// password and Unmanage set to False. policyVersion is passed to
        /// InitializeCISettingsDictionary unchanged and is empty unless given.
        /// </summary>
        MIKPlugin Policy(BaselineConfigurationItem baseline, string policyVersion = "")
        {
            MIKPlugin plugin = site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, baseline.Name);
            plugin.InitializeCISettingsDictionary(new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "Unmanage", "False" } }, "", policyVersion);
            return plugin;
        }

        /// <summary>
        /// Fails the test unless the site accepts the new empty baseline.
        /// </summary>
        BaselineConfigurationItem Baseline(string name)
        {
            BaselineConfigurationItem baseline;
            Assert.Equal(MIKResult.SUCCESS, site.Core.CreateEmptyBaseline(name, out baseline));
            return baseline;
        }

        /// <summary>
        /// Finds the policy by name and then reads its properties; a failed read fails the test.
        /// </summary>
        Dictionary<string, object> ReadBack(string policyName)
        {
            ConfigurationItem item = CI.GetConfigurationItem(policyName);
            Dictionary<string, object> properties;
            Assert.Equal(MIKResult.SUCCESS, CI.RetrieveConfigurationItemProperties(new ConfigurationItemInfo(item.Name, "", item), out properties));
            return properties;
        }

        [Fact]
        public void Connects_and_answers_the_site_queries()
        {
            ConnectionManagerBase connection = site.Connection;
            // Rows for the queries below: one distribution point, a deployment summary that ties
            // the collection to a model name, and the admin logon name.
            TestSite.Add(connection, "SMS_DistributionPointInfo", "ServerName", "dp1");
            TestSite.Add(connection, "SMS_DeploymentSummary", "CollectionID", site.CollectionID, "ModelName", "ScopeId_1/Baseline_1");
            TestSite.Add(connection, "SMS_Admin", "LogonName", @"DOMAIN\admin");

            Assert.Equal(TestSite.SiteCode, site.Core.mikSCCM.GetSiteServerCode());
            // All Desktops is the only collection the site lists, and its ID is site.CollectionID.
            Assert.Equal(new[] { "All Desktops" }, site.Core.GetAllCollectionNames());
            Assert.Equal(site.CollectionID, site.Core.GetCollectionID("All Desktops"));
            Assert.Single(site.Core.GetAllDistributionPoints().Cast<IResultObject>());
            Assert.Equal("ScopeId_1/Baseline_1", site.Core.GetModelName(site.CollectionID));
            Assert.Equal(@"DOMAIN\admin", site.Core.GetLogonName());
        }

        [Fact]
        public void Creates_a_policy_in_an_empty_baseline_and_reads_it_back()
        {
            BaselineConfigurationItem baseline = Baseline("IXVEVO MIK Office");
            MIKPlugin plugin = Policy(baseline);

            Assert.Equal(MIKResult.SUCCESS, CI.CreatePolicy(baseline, plugin.sPluginName, plugin));

            Assert.Equal(plugin.sPluginName, CI.GetConfigurationItemByName(plugin.sPluginName)["LocalizedDisplayName"].StringValue);
            Dictionary<string, object> properties = ReadBack(plugin.sPluginName);
            // A new policy stores its feature type and starts at version 1. The plain-text
            // password setting is not among the properties read back.
            Assert.Equal("Platform Recovery", properties["FeatureType"]);
            Assert.Equal("1", properties["PolicyVersion"]);
            Assert.False(properties.ContainsKey("withPasswordPlainText"));
            ConfigurationItemInfo info;
            // The baseline is looked up again by name as a configuration item, so the policy is
            // found through what the site stored.
            CI.GetSpecificConfigurationItemFromBaseline(plugin, CI.GetConfigurationItem("IXVEVO MIK Office"), out info);
            Assert.Equal(plugin.sPluginName, info.configurationItemName);
        }

        [Fact]
        public void Modifies_a_stored_policy()
        {
            BaselineConfigurationItem baseline = Baseline("IXVEVO MIK Lab");
            MIKPlugin plugin = Policy(baseline);
            CI.CreatePolicy(baseline, plugin.sPluginName, plugin);
            ConfigurationItemInfo info;
            // The info from this lookup identifies the stored policy for ModifyPolicy.
            CI.GetSpecificConfigurationItemFromBaseline(plugin, baseline, out info);

            MIKPlugin changed = Policy(baseline, "1");
            Assert.Equal(MIKResult.SUCCESS, CI.ModifyPolicy(baseline, info, null, changed));

            // The stored version is the given one plus one: modifying with "1" stores "2".
            Assert.Equal("2", ReadBack(plugin.sPluginName)["PolicyVersion"]);
        }

        [Fact]
        public void Deploys_a_baseline_to_a_collection_once()
        {
            BaselineConfigurationItem baseline = Baseline("IXVEVO MIK Deploy");

            Assert.Equal(MIKResult.SUCCESS, CI.DeployPolicy(baseline, site.CollectionID));
            // Deploying the same baseline a second time still succeeds, and the query below
            // expects a single assignment.
            Assert.Equal(MIKResult.SUCCESS, CI.DeployPolicy(baseline, site.CollectionID));

            IResultObject assignment = site.Connection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_BaselineAssignment WHERE TargetCollectionID = '" + site.CollectionID + "'").Cast<IResultObject>().Single();
            Assert.Equal("IXVEVO MIK Deploy", assignment["AssignmentName"].StringValue);
            // The assignment lists only the baseline's own CI ID.
            Assert.Equal(CI.GetConfigurationItemID("IXVEVO MIK Deploy"), assignment["AssignedCIs"].IntegerArrayValue.Single());
        }

        [Fact]
        public void Distributes_and_deploys_an_application()
        {
            ConnectionManagerBase connection = site.Connection;
            TestSite.Add(connection, "SMS_Application", "LocalizedDisplayName", "MIK Agent", "IsLatest", "1", "CI_ID", "42", "CI_UniqueID", "ScopeId_1/Application_1/1", "ModelName", "ScopeId_1/Application_1");
            TestSite.Add(connection, "SMS_ObjectContentInfo", "ObjectID", "ScopeId_1/Application_1", "PackageID", "T0100042");
            // A distribution point row. The distribution is expected to be written with its
            // SiteCode, T01, and the application's package ID.
            TestSite.Add(connection, "SMS_SystemResourceList", "RoleName", "SMS Distribution Point", "ServerName", "dp1", "NALPath", @"[""Display=\\dp1\""]MSWNET:[""SMS_SITE=T01""]\\dp1\", "SiteCode", "T01");

            // Both calls return 0 on success. The unknown distribution point and unknown
            // application checks below show 1 on failure.
            Assert.Equal(0, site.Core.DistributeApplication("MIK Agent", "dp1"));
            Assert.Equal(0, site.Core.DeployApplication("MIK Agent", "All Desktops"));

            IResultObject distribution = connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_DistributionPoint").Cast<IResultObject>().Single();
            Assert.Equal("T0100042", distribution["PackageID"].StringValue);
            Assert.Equal("T01", distribution["SiteCode"].StringValue);
            IResultObject deployment = connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_ApplicationAssignment").Cast<IResultObject>().Single();
            // The deployment assigns CI_ID 42 from the application row.
            Assert.Equal(new[] { 42 }, deployment["AssignedCIs"].IntegerArrayValue);
            Assert.Equal(site.CollectionID, deployment["TargetCollectionID"].StringValue);
        }

        [Fact]
        public void An_application_is_not_distributed_to_an_unknown_distribution_point()
        {
            ConnectionManagerBase connection = site.Connection;
            TestSite.Add(connection, "SMS_Application", "LocalizedDisplayName", "MIK Agent", "IsLatest", "1", "CI_ID", "42", "CI_UniqueID", "ScopeId_1/Application_1/1", "ModelName", "ScopeId_1/Application_1");
            TestSite.Add(connection, "SMS_ObjectContentInfo", "ObjectID", "ScopeId_1/Application_1", "PackageID", "T0100042");

            // dp2 has no SMS_SystemResourceList row, so the call returns 1 and writes no
            // SMS_DistributionPoint.
            Assert.Equal(1, site.Core.DistributeApplication("MIK Agent", "dp2"));
            Assert.Empty(connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_DistributionPoint").Cast<IResultObject>());
        }

        [Fact]
        public void Creates_checks_and_deploys_client_settings()
        {
            MIKClientSettings settings = new MIKClientSettings(site.Core.mikSCCM);

            Assert.Equal(ReturnType.SUCCESS, settings.CreateCustomClientSettingsForComputerAgent("MIK Scripts"));
            Assert.True(settings.CheckForExistenceOfClientSettings("MIK Scripts"));
            // Creates custom client settings, finds them by name and assigns them to the
            // collection; the query checks that the assignment was written.
            Assert.Equal(ReturnType.SUCCESS, settings.DeployCustomClientSettings("MIK Scripts", site.CollectionID));

            IResultObject assignment = site.Connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_ClientSettingsAssignment").Cast<IResultObject>().Single();
            Assert.Equal(site.CollectionID, assignment["CollectionID"].StringValue);
        }

        [Fact]
        public void Keeps_a_collection_secret_and_a_site_control_file_property()
        {
            MIKSCCM sccm = site.Core.mikSCCM;
            string secret = null, property = null;

            // The secret string is stored on the collection and must come back unchanged, and the
            // site control file property round-trips the same way.
            Assert.Equal(MIKResult.SUCCESS, sccm.StorePasswordInSMSCollection("c2VjcmV0", "All Desktops"));
            Assert.Equal(MIKResult.SUCCESS, sccm.RetrievePasswordFromSMSCollection(ref secret, "All Desktops"));
            Assert.Equal(MIKResult.SUCCESS, sccm.StorePropertyInSiteControlFile(MIKSDKGlobals.sIAPolicyVersionKey, "7"));
            Assert.Equal(MIKResult.SUCCESS, sccm.RetrievePropertyInSiteControlFile(MIKSDKGlobals.sIAPolicyVersionKey, ref property));

            Assert.Equal("c2VjcmV0", secret);
            Assert.Equal("7", property);
        }

        /// <summary>A baseline as the console lists it: its scope and logical name, not the stored item.</summary>
        public class ConfigurationBaselineProperties
        {
            /// <summary>
            /// Only UniqueID is set, to a scope and logical name for which the site stores no
            /// baseline.
            /// </summary>
            public string UniqueID { get; set; }
        }

        [Fact]
        public void A_listed_baseline_that_is_no_longer_stored_gives_an_error_result()
        {
            ConfigurationBaselineProperties gone = new ConfigurationBaselineProperties { UniqueID = "ScopeId_1/Baseline_Gone" };
            MIKPlugin plugin = site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Gone");

            // When the stored baseline cannot be found, each call taking a baseline object returns
            // FAILED instead of throwing.
            Assert.Equal(MIKResult.FAILED, CI.CreatePolicy(gone, plugin.sPluginName, plugin));
            Assert.Equal(MIKResult.FAILED, CI.ModifyPolicy(gone, null, null, plugin));
            Assert.Equal(MIKResult.FAILED, CI.DeployPolicy(gone, site.CollectionID));
        }

        [Fact]
        public void Missing_baselines_collections_and_settings_are_reported()
        {
            MIKSCCM sccm = site.Core.mikSCCM;
            BaselineConfigurationItem baseline = Baseline("IXVEVO MIK Twice");
            BaselineConfigurationItem none;
            MIKPlugin plugin = Policy(baseline);
            CI.CreatePolicy(baseline, plugin.sPluginName, plugin);
            ConfigurationBaselineInfo info;
            string secret = null, property = "unchanged";

            // A connection manager that was never connected gives no core instance.
            Assert.Null(MIKCore.GetInstance(new WqlConnectionManager()));
            Assert.Equal(MIKResult.SAME_BASELINE_ALREADY_EXISTS, site.Core.CreateEmptyBaseline("IXVEVO MIK Twice", out none));
            // A second baseline with the same name, and a second policy of the same feature type
            // in one baseline, are refused with their own codes.
            Assert.Equal(MIKResult.SAME_FEATURE_TYPE_POLICY_ALREADY_EXISTS, CI.CreatePolicy(baseline, "Second", Policy(baseline)));
            Assert.False(CI.CheckIfConfigurationBaselineExists("No such baseline"));
            // DeployPolicy also accepts a baseline name, and fails when no baseline has that name.
            Assert.Equal(MIKResult.FAILED, CI.DeployPolicy("No such baseline", site.CollectionID));
            Assert.Equal(ReturnType.FAILED, CI.GetAllConfigurationItemsFromBaseline(null, out info));
            Assert.Null(CI.GetConfigurationItemByName("No such item"));
            Assert.Null(site.Core.GetCollectionID("No such collection"));
            Assert.Equal(MIKResult.INVALID_COLLECTION_POOL, sccm.StorePasswordInSMSCollection("c2VjcmV0", "No such collection"));
            // Nothing was stored for All Desktops in this site, so reading the secret reports it
            // as not yet set.
            Assert.Equal(MIKResult.BIOS_PASSWORD_NOT_YET_SET, sccm.RetrievePasswordFromSMSCollection(ref secret, "All Desktops"));
            Assert.Equal(MIKResult.FAILED, sccm.RetrievePropertyInSiteControlFile("NoSuchProperty", ref property));
            Assert.Equal(ReturnType.FAILURE, new MIKClientSettings(sccm).DeployCustomClientSettings("No such settings", site.CollectionID));
            // An unknown application gives 1 from both distribution and deployment.
            Assert.Equal(1, site.Core.DistributeApplication("No such application", "dp1"));
            Assert.Equal(1, site.Core.DeployApplication("No such application", "All Desktops"));
        }
    }
}
