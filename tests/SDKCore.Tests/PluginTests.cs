/*
 * Tests the SDK core against a TestSite fixture. They check that the PowerShell generator fills
 * its discovery template and that the RSA key helper reads moduli from PEM files. They also check
 * that the P21 and platform recovery plugins emit exec commands signed with the stored
 * certificate, and that the image assistant plugin creates, reads back and edits task sequence
 * packages. Script, Commands and Signed pull a plugin's generated script apart into method, data
 * and signature so the tests can check both the bytes and their signatures. Tests that need signed
 * output first call StoreP21Certificates on the site, because the plugins sign with the
 * certificates stored there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using IXVEVO.Server.MIK.SDKCore;
using IXVEVO.Server.MIK.SDKCore.Plugins;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Xunit;

namespace SDKCore.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so each test gets its own
        /// TestSite, and certificates or packages stored by one test are not seen by another.
        /// </summary>
        readonly TestSite site = new TestSite();

        /// <summary>
        /// Reads the test certificate from its file on every access. Its public key is the one the
        /// signed packets and PEM moduli must match.
        /// </summary>
        static X509Certificate2 Certificate => new X509Certificate2(TestSite.Data("p21.pfx"));

        /// <summary>
        /// The cast throws if setting names a CI property whose type is not
        /// CIProperty&lt;ScriptCISetting&gt;, and the dictionary lookup throws if the plugin built
        /// no such setting.
        /// </summary>
        static string Script(MIKPlugin plugin, string setting, bool discovery = false)
        {
            // One script setting holds both scripts; discovery picks the discovery contents,
            // otherwise the remediation contents are returned.
            ScriptCISetting script = ((CIProperty<ScriptCISetting>)plugin.ciPropertiesDictionary[setting]).ciSetting;
            return discovery ? script.discoveryScriptContents : script.remediationScriptContents;
        }

        /// <summary>The (method, data bytes, sign bytes) of each command in the exec XML a remediation script carries.</summary>
        static List<Tuple<string, byte[], byte[]>> Commands(string script)
        {
            // The pattern has no Singleline option, so it only finds an exec element whose whole
            // content sits on one line. The data and sign parameters are then found inside each
            // match and base64-decoded into the tuple's second and third items.
            return Regex.Matches(script, "<si:exec method=\"([^\"]+)\">(.*?)</si:exec>").Cast<Match>().Select(m => Tuple.Create(m.Groups[1].Value,
                Convert.FromBase64String(Regex.Match(m.Groups[2].Value, "name=\"data\">([^<]*)<").Groups[1].Value),
                Convert.FromBase64String(Regex.Match(m.Groups[2].Value, "name=\"sign\">([^<]*)<").Groups[1].Value))).ToList();
        }

        /// <summary>
        /// Checks the sign bytes as a SHA-256, PKCS#1 v1.5 RSA signature over the data bytes, so it
        /// passes only when the plugin signed with the private key matching the test certificate.
        /// </summary>
        static bool Signed(Tuple<string, byte[], byte[]> command) =>
            Certificate.GetRSAPublicKey().VerifyData(command.Item2, command.Item3, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        [Fact]
        public void PSGenerator_fills_the_plugins_discovery_template()
        {
            // A platform recovery plugin named "Office" supplies the context the generator fills
            // the template from.
            PSGenerator generator = new PSGenerator(site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office"));
            generator.InitializePSGenerator();

            string script = generator.GeneratePSDiscoveryContent(FeatureType.PLATFORM_RECOVERY_POLICY, "Office: Recovery", new ProviderInfo(@"root\HP\InstrumentedServices\v1", "SW_HPHEPCPR", "exec"),
                "PlatformRecovery", "Disable", "<si:siam xmlns:si=\"urn:ixvevo:mik:siam\" />", "False", "guid-1", "2");

            // The policy name "Office: Recovery" appears in the folder as "Office- Recovery", so
            // the colon is replaced before it becomes part of a path.
            Assert.Contains(@"$logFolder = $Env:ProgramData + '\IXVEVO\IXVEVO MIK\Logs' + '\Office- Recovery'", script);
            Assert.Contains(@"Get-CimInstance -Namespace 'root\HP\InstrumentedServices\v1' -ClassName 'SW_HPHEPCPR'", script);
            Assert.Contains("policy guid-1 version 2, time frequency mandatory False: checking PlatformRecovery", script);
            // Carriage returns are stripped so these checks hold whether the template uses CRLF or
            // LF. The value "Disable" must sit on its own line right before the here-string
            // terminator.
            Assert.Contains("\nDisable\n'@", script.Replace("\r", ""));
            Assert.Contains("try {\n", script.Replace("\r", ""));
        }

        [Fact]
        public void PSGenerator_quotes_a_log_folder_given_as_a_plain_path()
        {
            // Same inputs as the previous test, with only the log folder changed through
            // reflection.
            PSGenerator generator = new PSGenerator(site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office"));
            generator.InitializePSGenerator();
            // The folder as the ClientPluginLogPath registry value gives it.
            typeof(PSGenerator).GetField("m_sPluginLogFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(generator, @"D:\MIK Logs");

            string script = generator.GeneratePSDiscoveryContent(FeatureType.PLATFORM_RECOVERY_POLICY, "Office: Recovery", new ProviderInfo(@"root\HP\InstrumentedServices\v1", "SW_HPHEPCPR", "exec"),
                "PlatformRecovery", "Disable", "<si:siam xmlns:si=\"urn:ixvevo:mik:siam\" />", "False", "guid-1", "2");

            // A folder given as a plain path is emitted as one single-quoted literal with the
            // policy folder already joined, instead of the $Env:ProgramData expression. Renaming
            // the private field makes GetField return null and the test fail with a null
            // reference.
            Assert.Contains(@"$logFolder = 'D:\MIK Logs\Office- Recovery'", script);
        }

        [Theory]
        [InlineData("pkcs1.pem")]
        [InlineData("x509.pem")]
        [InlineData("cert.pem")]
        public void RsaKeyHelper_reads_the_modulus_of_a_pem_file(string file)
        {
            // Each of the three PEM files must give the same modulus bytes as the test
            // certificate's public key.
            Assert.Equal(Certificate.GetRSAPublicKey().ExportParameters(false).Modulus, RsaKeyHelper.keyFactory(TestSite.Data(file)).modulus());
        }

        [Fact]
        public void Maps_a_feature_to_its_hardware_inventory_types()
        {
            // Assert.Equal compares lists in order, so the mapping must return exactly these two
            // types in this order.
            Assert.Equal(new List<HardwareInventoryFeatureType> { HardwareInventoryFeatureType.SURE_START_PLUGIN_LOG, HardwareInventoryFeatureType.SS_AUDIT_LOG },
                MIKSDKGlobals.GetHardwareInventoryFeatureType(FeatureType.SURE_START_POLICY));
        }

        [Fact]
        public void Builds_the_signed_P21_initial_provision_settings()
        {
            // The P21 settings are signed with the stored certificates, so they must be stored
            // before the plugin builds its settings.
            site.StoreP21Certificates();
            MIKPlugin plugin = site.Core.CreatePlugin(FeatureType.P21_PROVISION_POLICY, "Office");
            Dictionary<string, object> properties = new Dictionary<string, object> { { "withPasswordPlainText", "pw" }, { "P21CommandType", P21Commands.INITIAL_PROVISION } };

            Assert.Equal(ReturnType.SUCCESS, plugin.InitializeCISettingsDictionary(properties));

            // Keys are sorted so the check does not depend on dictionary order. Exactly these five
            // CI properties must be built, no more.
            Assert.Equal(new[] { "FeatureType", "P21CommandType", "P21MethodInvoker", "PolicyGUID", "PolicyVersion" }, plugin.ciPropertiesDictionary.Keys.OrderBy(k => k));
            string script = Script(plugin, "P21MethodInvoker");
            Tuple<string, byte[], byte[]> command = Commands(script).Single();
            Assert.Equal("set-blackjack-initial-provision", command.Item1);
            // The packet's data starts with the four bytes BitConverter gives for 1, and the
            // certificate's modulus follows from offset 4 to the end.
            Assert.Equal(BitConverter.GetBytes(1), command.Item2.Take(4));
            Assert.Equal(Certificate.GetRSAPublicKey().ExportParameters(false).Modulus, command.Item2.Skip(4));
            Assert.True(Signed(command));
            // The password reaches the remediation script as a plain parameter value, not inside
            // the signed data.
            Assert.Contains("<si:param name=\"password\">pw</si:param>", script);
            Assert.Contains("Write-Host \"Non-Compliant\"", Script(plugin, "P21MethodInvoker", true));
        }

        [Fact]
        public void Builds_the_signed_Platform_Recovery_settings()
        {
            site.StoreP21Certificates();
            MIKPlugin plugin = site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office");
            // The day, hour and minute given here reappear as bytes of the schedule packet checked
            // below.
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                { "withPasswordPlainText", "" }, { "PlatformRecovery", "Enable" }, { "SchedulePlatformRecovery", "Enable" },
                { "DayOfTheWeek", "3" }, { "Hour", "22" }, { "Minute", "30" },
                { "ScheduleImageDownload", "Enable" }, { "ImageDownloadTime", "23:00" }, { "ImageDownloadDays", "Monday,Friday" }
            };

            Assert.Equal(ReturnType.SUCCESS, plugin.InitializeCISettingsDictionary(properties));

            string script = Script(plugin, "PlatformRecoveryMethodInvoker");
            List<Tuple<string, byte[], byte[]>> commands = Commands(script);
            // Three commands in this order: the deprovision comes before the schedule and
            // configuration, even though recovery is being enabled.
            Assert.Equal(new[] { "cpr-deprovision", "set-cpr-schedule", "set-cpr-configuration" }, commands.Select(c => c.Item1));
            // Bytes 4 to 6 carry DayOfTheWeek 3, Hour 22 and Minute 30 from the properties; the
            // remaining bytes are fixed by the builder for these inputs.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 3, 22, 30, 60 }, commands[1].Item2);
            Assert.All(commands, c => Assert.True(Signed(c)));
            // The script states a counter of 3, the same as the number of commands decoded above.
            Assert.Contains("command counter 3,", script);
            // The comma-separated ImageDownloadDays become a PowerShell array, and
            // ImageDownloadTime is passed as -At.
            Assert.Contains("-DaysOfWeek @(\"Monday\",\"Friday\") -At '23:00'", Script(plugin, "ScheduleImageDownload"));
        }

        [Fact]
        public void Platform_driver_keeps_rollback_prevention_in_the_configuration_packet()
        {
            site.StoreP21Certificates();
            MIKPlugin plugin = site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office");

            Assert.Equal(ReturnType.SUCCESS, plugin.InitializeCISettingsDictionary(new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "PlatformRecovery", "Enable" }, { "PlatformDriver", "Enable" } }));

            // Single throws unless exactly one set-cpr-configuration command is present.
            byte[] configuration = Commands(Script(plugin, "PlatformRecoveryMethodInvoker")).Single(c => c.Item1 == "set-cpr-configuration").Item2;
            // From offset 8 on, the configuration data must be exactly the four bytes of 3u, so
            // with PlatformDriver enabled the packet is 12 bytes long.
            Assert.Equal(BitConverter.GetBytes(3u), configuration.Skip(8));
        }

        [Fact]
        public void A_policy_GUID_already_in_the_dictionary_is_the_one_the_scripts_get()
        {
            site.StoreP21Certificates();
            MIKPlugin recovery = site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office");
            MIKPlugin p21 = site.Core.CreatePlugin(FeatureType.P21_PROVISION_POLICY, "Office");

            // A caller-supplied PolicyGUID must be used as given rather than replaced by a
            // generated one. Both features are checked because each builds its script separately.
            Assert.Equal(ReturnType.SUCCESS, recovery.InitializeCISettingsDictionary(new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "PlatformRecovery", "Disable" }, { "PolicyGUID", "guid-1" } }));
            Assert.Equal(ReturnType.SUCCESS, p21.InitializeCISettingsDictionary(new Dictionary<string, object> { { "withPasswordPlainText", "pw" }, { "P21CommandType", P21Commands.INITIAL_PROVISION }, { "PolicyGUID", "guid-2" } }));

            Assert.Contains("-Name PolicyGUID -Value 'guid-1'", Script(recovery, "PlatformRecoveryMethodInvoker"));
            Assert.Contains("-Name PolicyGUID -Value 'guid-2'", Script(p21, "P21MethodInvoker"));
        }

        [Fact]
        public void A_signing_certificate_stored_without_its_private_key_fails_the_settings_build()
        {
            // Exporting as X509ContentType.Cert leaves out the private key, so this value cannot
            // be used to sign.
            string certificateOnly = Convert.ToBase64String(Certificate.Export(X509ContentType.Cert));
            site.StoreP21Certificates();
            // Only the KE entry is overwritten; the other stored certificates stay valid.
            site.Core.mikSCCM.StorePropertyInSiteControlFile(P21Data.sP21CertificateKEKey, certificateOnly);

            foreach (P21Commands command in new[] { P21Commands.INITIAL_PROVISION, P21Commands.UPDATE_PROVISION })
            {
                // Both INITIAL_PROVISION and UPDATE_PROVISION must return FAILURE when the KE
                // certificate has no private key.
                Assert.Equal(ReturnType.FAILURE, site.Core.CreatePlugin(FeatureType.P21_PROVISION_POLICY, "Office").InitializeCISettingsDictionary(
                    new Dictionary<string, object> { { "withPasswordPlainText", "pw" }, { "P21CommandType", command } }));
            }

            // Storing the full certificates again restores the KE entry, so the next call fails
            // only because of the SK entry.
            site.StoreP21Certificates();
            site.Core.mikSCCM.StorePropertyInSiteControlFile(P21Data.sP21CertificateSKKey, certificateOnly);
            // Platform recovery reports a key-less SK certificate as INVALID_ARGUMENT, not FAILURE
            // as P21 does.
            Assert.Equal(ReturnType.INVALID_ARGUMENT, site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office").InitializeCISettingsDictionary(
                new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "PlatformRecovery", "Enable" } }));
        }

        [Fact]
        public void Creates_retrieves_and_modifies_the_image_assistant_task_sequence()
        {
            AutomatedDriverManagementSetting driverManagement = new AutomatedDriverManagementSetting
            {
                Categories = new Categories { BIOS = "Enabled", Driver = "Enabled", Firmware = "Enabled", Software = "Enabled" },
                SoftpaqType = new SoftpaqType { Critical = "Enabled" },
                Action = new Actions { UpdatesOnlyInstalled = "Enabled" },
                Compliance = new Compliance { Measure = "Disabled" }
            };
            // The account is passed as a plain string; no password is given at creation.
            Dictionary<string, object> settings = new Dictionary<string, object> { { "DriverManagementJson", driverManagement }, { "UserAccount", @"DOMAIN\svc" } };
            ImageAssistantPlugin2 plugin = new ImageAssistantPlugin2(site.Core.mikSCCM, "Imaging sequence");

            Assert.Equal(MIKResult.Success, plugin.InitializeTSSettings(settings));
            // CreateTSPackage sets PluginID, which is then used as the package's PackageID in the
            // lookup below.
            Assert.Equal(MIKResult.Success, plugin.CreateTSPackage(null));

            IResultObject package = site.Connection.GetInstance("SMS_TaskSequencePackage.PackageID='" + plugin.PluginID + "'");
            List<IResultObject> steps = package.GetSingleItem("Sequence").GetArrayItems("Steps");
            // The sequence must have exactly these four top-level steps in this order.
            Assert.Equal(new[] { "Download HPIA Package", "Automated Updates Management (IXVEVO Recommended Updates)", "Remove HPIA Package", "Remove Junks" }, steps.Select(s => s["Name"].StringValue));
            // The exact command line is pinned, so any change to how the settings above map to
            // switches shows up here.
            Assert.Equal(@"cmd.exe /c start /wait C:\SWSetup\sp91856\HPImageAssistant.exe /Operation:Analyze /Category:All /Selection:All /Action:Install /Debug /SoftpaqDownloadFolder:C:\SWSetup\HPIASoftpaqs /Silent /ReportFolder:C:\SWSetup\HPIA_Analysis\HPIA_Recommendation",
                steps[1]["CommandLine"].StringValue);

            Dictionary<string, object> retrieved;
            // A new plugin that knows only the PluginID reads the settings back from the stored
            // package, so they must survive the round trip through the package.
            Assert.Equal(MIKResult.Success, new ImageAssistantPlugin2(site.Core.mikSCCM, "Imaging sequence") { PluginID = plugin.PluginID }
                .TSRetrieveSettings(FeatureType.SYSTEM_MANAGEMENT, "Imaging sequence", out retrieved));
            // The driver settings come back as a typed object, not raw JSON.
            Assert.Equal("Enabled", ((AutomatedDriverManagementSetting)retrieved["DriverManagementJson"]).Categories.BIOS);
            Assert.Equal(@"DOMAIN\svc", retrieved["UserAccount"]);

            ImageAssistantPlugin2 editor = new ImageAssistantPlugin2(site.Core.mikSCCM, "Imaging sequence") { PluginID = plugin.PluginID };
            // The password is added only for the edit, so the check below shows where an edited
            // password ends up.
            settings["UserPassword"] = "pw";
            editor.InitializeTSSettings(settings);
            Assert.Equal(MIKResult.Success, editor.ModifyTSPackage(package));
            package.Get();
            // After refreshing the package, the stored ISVString must not contain the password.
            // UserPassword is JsonIgnore in ImageAssistantSettings, and only the first step
            // carries it, with RunAsUser turned on.
            Assert.DoesNotContain("pw", package["ISVString"].StringValue);
            Assert.Equal("pw", package.GetSingleItem("Sequence").GetArrayItems("Steps")[0]["UserPassword"].StringValue);
            Assert.True(package.GetSingleItem("Sequence").GetArrayItems("Steps")[0]["RunAsUser"].BooleanValue);
        }

        [Fact]
        public void Custom_mode_gives_each_model_with_an_ID_its_own_step_when_a_model_without_one_comes_first_and_each_policy_its_own_list_file()
        {
            // The model without a MachineID is listed first, so it must not stop the model after
            // it from getting a step.
            BaselineDriverManagementSetting custom = new BaselineDriverManagementSetting { SelectedMachines = {
                new MachineDetails { MachineName = "No ID", SelectedSoftPaqs = { "SP1001" } },
                new MachineDetails { MachineID = "83B2", MachineName = "Elite Desk", SelectedSoftPaqs = { "SP1002" } } } };
            ImageAssistantPlugin2 plugin = new ImageAssistantPlugin2(site.Core.mikSCCM, "Custom sequence");

            Assert.Equal(MIKResult.Success, plugin.InitializeTSSettings(new Dictionary<string, object> { { "BaselineDriverConfiguration", custom }, { "DriverManagementJson", new AutomatedDriverManagementSetting() } }));
            Assert.Equal(MIKResult.Success, plugin.CreateTSPackage(null));
            IResultObject package = site.Connection.GetInstance("SMS_TaskSequencePackage.PackageID='" + plugin.PluginID + "'");
            // Only the model with an ID gets a step under the second top-level step; Assert.Single
            // fails on zero steps or on more than one.
            IResultObject step = Assert.Single(package.GetSingleItem("Sequence").GetArrayItems("Steps")[1].GetArrayItems("Steps"));
            Assert.Equal("Elite Desk Custom Configuration", step["Name"].StringValue);
            // The model's own softpaq list, on the site server's share (under Mono a folder of that name in the working directory).
            string share = @"\\" + site.Core.mikSCCM.GetSiteServerName() + @"\SMS_T01\IXVEVO\MIK\BaselineDriverConfiguration\";
            // The list file name is the machine name with its space removed: "Elite Desk" becomes
            // EliteDesk.txt. The trailing space checks that the path ends there.
            Assert.Contains("/SPList:" + share + "EliteDesk.txt ", step["CommandLine"].StringValue);
            // The file holds the softpaq number without its prefix: "SP1002" becomes 1002.
            Assert.Equal(new[] { "1002" }, File.ReadAllLines(share + "EliteDesk.txt"));

            // Later policies for the same model each write a new list file.
            foreach (string listFile in new[] { "EliteDesk(2).txt", "EliteDesk(3).txt" })
            {
                // Each later policy for the same model gets a new list file with a counter, (2)
                // then (3), rather than overwriting EliteDesk.txt.
                plugin = new ImageAssistantPlugin2(site.Core.mikSCCM, "Custom sequence " + listFile);
                plugin.InitializeTSSettings(new Dictionary<string, object> { { "BaselineDriverConfiguration", custom }, { "DriverManagementJson", new AutomatedDriverManagementSetting() } });
                Assert.Equal(MIKResult.Success, plugin.CreateTSPackage(null));
                step = site.Connection.GetInstance("SMS_TaskSequencePackage.PackageID='" + plugin.PluginID + "'").GetSingleItem("Sequence").GetArrayItems("Steps")[1].GetArrayItems("Steps")[0];
                Assert.Contains("/SPList:" + share + listFile + " ", step["CommandLine"].StringValue);
                Assert.Equal(new[] { "1002" }, File.ReadAllLines(share + listFile));
            }
            foreach (string listFile in new[] { "EliteDesk.txt", "EliteDesk(2).txt", "EliteDesk(3).txt" })
            {
                File.Delete(share + listFile);
            }
            // Directory.Delete without recursion needs an empty folder, so all three list files
            // are deleted first.
            Directory.Delete(share);
        }

        [Fact]
        public void Unknown_features_missing_input_and_bad_key_files_are_rejected()
        {
            string bad = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A PEM file whose body is too short for a key makes keyFactory return an object whose
            // modulus() is null, not a null object.
            File.WriteAllText(bad + ".pem", "-----BEGIN PUBLIC KEY-----\nAAEC\n-----END PUBLIC KEY-----\n");
            // Valid certificate text under a .txt name makes keyFactory return null, just as a
            // missing file does.
            File.WriteAllText(bad + ".txt", File.ReadAllText(TestSite.Data("cert.pem")));
            Dictionary<string, object> retrieved;

            Assert.Equal(FeatureType.None, MIKPlugin.GetPluginType("No such feature"));
            Assert.Empty(MIKSDKGlobals.GetHardwareInventoryFeatureType(FeatureType.None));
            Assert.Null(RsaKeyHelper.keyFactory(bad + ".pem").modulus());
            Assert.Null(RsaKeyHelper.keyFactory(bad + ".txt"));
            Assert.Null(RsaKeyHelper.keyFactory(bad + ".missing.pem"));
            // With a null provider and no InitializePSGenerator call, the generator returns null
            // rather than a script.
            Assert.Null(new PSGenerator(site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY)).GeneratePSDiscoveryContent(FeatureType.PLATFORM_RECOVERY_POLICY, "x", null, "p", "v", "<x/>"));
            // An empty dictionary gives INVALID_ARGUMENT, not FAILURE.
            Assert.Equal(ReturnType.INVALID_ARGUMENT, site.Core.CreatePlugin(FeatureType.PLATFORM_RECOVERY_POLICY, "Office").InitializeCISettingsDictionary(new Dictionary<string, object>()));
            // This site has no stored certificates and the password is empty; together these give
            // FAILURE for P21.
            Assert.Equal(ReturnType.FAILURE, site.Core.CreatePlugin(FeatureType.P21_PROVISION_POLICY, "Office").InitializeCISettingsDictionary(
                new Dictionary<string, object> { { "withPasswordPlainText", "" }, { "P21CommandType", P21Commands.INITIAL_PROVISION } }));
            // Image assistant settings with neither driver key give IncorrectSettings.
            Assert.Equal(MIKResult.IncorrectSettings, new ImageAssistantPlugin2(site.Core.mikSCCM, "x").InitializeTSSettings(new Dictionary<string, object>()));
            // Retrieval without a PluginID set fails before any package lookup is made.
            Assert.Equal(MIKResult.PluginIDMissing, new ImageAssistantPlugin2(site.Core.mikSCCM, "x").TSRetrieveSettings(FeatureType.None, "x", out retrieved));
        }
    }
}
