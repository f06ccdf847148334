// Example of the SDK core: connects to a site (through the server SDK stand-in), creates an empty
// baseline, creates a Platform Recovery policy in it, reads the policy's settings back and prints
// its generated discovery script.
// Usage: SdkCoreExample [site server] [P21 signing certificate (.pfx without password)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace IXVEVO.Server.MIK.SDKCore.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "siteserver.example";
            string certificate = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "p21-signing.pfx");

            // The stand-in's site starts empty: give it what a site server has, a site code and the
            // client agent component whose site control file properties the SDK keeps.
            WqlConnectionManager connection = new WqlConnectionManager();
            connection.Connect(server);
            IResultObject provider = connection.CreateInstance("SMS_ProviderLocation");
            provider["SiteCode"].StringValue = "EX1";
            provider.Put();
            IResultObject clientAgent = connection.CreateInstance("SMS_SCI_ClientComp");
            clientAgent["ClientComponentName"].StringValue = "Client Agent";
            clientAgent["SiteCode"].StringValue = "EX1";
            clientAgent.Put();
            connection.Connect(server);

            MIKCore core = MIKCore.GetInstance(connection);
            if (core == null)
                return Fail("Unable to connect to " + server);
            // Platform Recovery commands are signed with the site's P21 signing certificate.
            core.mikSCCM.StorePropertyInSiteControlFile(P21Data.sP21CertificateSKKey, Convert.ToBase64String(File.ReadAllBytes(certificate)));

            BaselineConfigurationItem baseline;
            MIKResult result = core.CreateEmptyBaseline(MIKSDKGlobals.sBaselinePrefixName + " Example", out baseline);
            if (result != MIKResult.SUCCESS)
                return Fail("Unable to create the baseline: " + result);

            MIKPlugin plugin = core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, baseline.Name);
            if (plugin.InitializeCISettingsDictionary(new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "PlatformRecovery", "Disable" } }) != ReturnType.SUCCESS)
                return Fail("Unable to build the policy settings");
            MIKCI mikCI = new MIKCI(core.mikSCCM);
            result = mikCI.CreatePolicy(baseline, plugin.sPluginName, plugin);
            if (result != MIKResult.SUCCESS)
                return Fail("Unable to create the policy: " + result);

            ConfigurationItemInfo policy;
            Dictionary<string, object> settings;
            mikCI.GetSpecificConfigurationItemFromBaseline(plugin, mikCI.GetConfigurationItem(baseline.Name), out policy);
            mikCI.RetrieveConfigurationItemProperties(policy, out settings);
            Console.WriteLine("Policy \"{0}\" in baseline \"{1}\":", policy.configurationItemName, baseline.Name);
            foreach (KeyValuePair<string, object> setting in settings)
                Console.WriteLine("  {0} = {1}", setting.Key, setting.Value);

            ScriptSetting invoker = policy.configurationItem.Settings.ChildSimpleSettings.OfType<ScriptSetting>().First(s => s.Name == "PlatformRecoveryMethodInvoker");
            Console.WriteLine();
            Console.WriteLine("Discovery script of {0}:", invoker.Name);
            Console.WriteLine(invoker.DiscoveryScript.Script);
            return 0;
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
