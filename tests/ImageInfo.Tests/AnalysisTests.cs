/*
 * Runs the compare engine end to end on configurations built as XML text by AnalysisXml. Each test
 * loads the general information of a target and a reference through TRService.Default, runs one or
 * more areas' Compare, may then re-initialise the KnowledgeBase with a zipped rule set and call
 * GetRecommendations, and finally reads the rows of the area's DataTable. The constructor resets
 * the shared static state (TRService.Default, Solutions and the KnowledgeBase) so that softpaqs
 * and rules from one test cannot reach the next. Helpers find a single row by a column value and
 * cast the stored int columns back to their enums.
 */
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using static ImageInfo.Tests.AnalysisXml;

namespace ImageInfo.Tests
{
    /// <summary>
    /// The compare engine as the app runs it: the general information of both configurations,
    /// each area's Compare, the knowledge base for the target, then each area's
    /// GetRecommendations.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// The areas under test. xUnit builds a new class instance for each test, so every test
        /// starts with empty areas.
        /// </summary>
        private readonly TRSystemInfo _system = new TRSystemInfo();
        private readonly TRSecurityCenter _security = new TRSecurityCenter();
        private readonly TRSoftwareInstalled _software = new TRSoftwareInstalled();
        private readonly TRBIOSSettings _bios = new TRBIOSSettings();
        private readonly TRDevices _devices = new TRDevices();
        /// <summary>
        /// Bundles the areas so the KnowledgeBase can test rule conditions against the target's
        /// system info, software and devices, as the condition theory below does.
        /// </summary>
        private readonly TargetInformation _target;

        /// <summary>
        /// Order matters: the service and the solution registry are reset before the knowledge base
        /// is given the new target.
        /// </summary>
        public AnalysisTests()
        {
            // A fresh service drops the general information that an earlier test loaded into the
            // shared default.
            TRService.Default = new TRService();
            // Solutions is a static registry of the softpaqs that Compare collects and that tests
            // look up by id. Clearing it stops an earlier test's ids from matching here.
            Solutions.Clear();
            // TRQFEs and TRFirmware are created fresh but not kept, because no test reads them.
            _target = new TargetInformation(_system, _security, _software, new TRQFEs(), _bios, new TRFirmware(), _devices);
            // Starts with no knowledge base streams, so tests that pass no rules run without any.
            // Tests that need rules call Init again with a zip built by KB.
            KnowledgeBase.Init(false, null, null, null, _target);
        }

        /// <summary>
        /// Must run before any Compare. The first argument marks the target (true) or the reference
        /// (false), each read as its own source kind. Asserting the result makes malformed test XML
        /// fail here, not later inside Compare.
        /// </summary>
        private static void Load(StreamReader target, StreamReader reference)
        {
            Assert.True(TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.FILE, target, out _, out _));
            Assert.True(TRService.Default.XmlGeneralInfo(false, TRConfiguration.Source.HP, reference, out _, out _));
        }

        /// <summary>
        /// Single fails the test when no row or more than one row has the value, so it also proves
        /// that a row is not duplicated. Cell values are compared through ToString.
        /// </summary>
        private static DataRow Row(TRBase area, string column, string value)
        {
            return area.DT.Rows.Cast<DataRow>().Single(r => r[column].ToString() == value);
        }

        /// <summary>
        /// The column holds the enum as a boxed int. Unboxing needs that exact type, so the value
        /// is cast to int first and then to the enum.
        /// </summary>
        private static RecommendationType Recommended(DataRow row)
        {
            return (RecommendationType)(int)row["Recommendation"];
        }

        private static CompareResultType Result(DataRow row)
        {
            return (CompareResultType)(int)row["CompareResultType"];
        }

        /// <summary>
        /// The rule is matched on the reference BIOS version 02.10. Its type sets the weight:
        /// Critical gives UpdateCritical and Error, Recommended gives UpdateRecommended and
        /// Warning, and Regular gives UpdateRecommended and Good. A rule for 02.20 matches nothing,
        /// so the default UpdateRecommended and Good remain.
        /// </summary>
        [Theory]
        [InlineData("Critical", "02.10", RecommendationType.UpdateCritical, CompareResultOverallType.Error)]
        [InlineData("Recommended", "02.10", RecommendationType.UpdateRecommended, CompareResultOverallType.Warning)]
        [InlineData("Regular", "02.10", RecommendationType.UpdateRecommended, CompareResultOverallType.Good)]
        [InlineData("Critical", "02.20", RecommendationType.UpdateRecommended, CompareResultOverallType.Good)]
        public void SystemInfo_AnOlderBiosIsOutOfDate_AndTheKnowledgeBaseRuleForTheReferenceBiosSetsItsWeight(
            string ruleType, string ruleVersion, RecommendationType expected, CompareResultOverallType overall)
        {
            // Target BIOS 02.05 is older than the reference's 02.10, and the reference's System
            // section carries softpaq sp100 as the solution.
            var target = Config(SystemInfo(SystemPart("PC-01", "02.05")));
            var reference = Config(SystemInfo(SystemPart("REF", "02.10", Solutions(UpdateInfo("sp100", "System BIOS", "02.10")))));
            Load(target, reference);

            // Compare runs before the rules are loaded, the order the app uses. The error text
            // becomes the assertion message.
            Assert.True(_system.Compare(target, reference, out string error, out _), error);
            // Replaces the empty knowledge base from the constructor with a single BIOS rule.
            KnowledgeBase.Init(false, null, KB("<BIOS><Version>" + ruleVersion + "</Version>" + Info("Update", ruleType, "Security fix") + "</BIOS>"), null, _target);
            _system.GetRecommendations();

            _system.BIOSVersions(out string targetBios, out string referenceBios, out CompareResultType cmp);
            Assert.Equal(new[] { "02.05", "02.10" }, new[] { targetBios, referenceBios });
            Assert.Equal(CompareResultType.OutOfDate, cmp);
            Assert.Equal(CompareResultType.RecommendedSoftPaqsAvailable, cmp);
            // The BIOS row is found by its property name and must carry the reference's softpaq
            // sp100.
            DataRow bios = Row(_system, TRSystemInfo.COL_PROPERTY, TRSystemInfo.PROP_NAME_BIOS_VERSION);
            Assert.Equal(expected, Recommended(bios));
            Assert.Equal("sp100", Solutions.GetSolution(bios).Info.Id);
            Assert.Equal(overall, _system.OverallResult);
            // The computer names PC-01 and REF differ, so that row is marked BothDiff.
            Assert.Equal(CompareResultType.BothDiff, Result(Row(_system, TRSystemInfo.COL_PROPERTY, TRSystemInfo.PROP_NAME_COMPUTER_NAME)));
            // The TPM version and the system ID come from the fixed values in SystemPart. The
            // system ID is read through the target bundle.
            Assert.Equal("2.0", _system.TPM.Version);
            Assert.Equal("8470", _target.SystemID);
        }

        /// <summary>
        /// The first rule is Critical for 02.10. The second is Recommended, either an Update of
        /// 02.10 or a Remove of the target's own 02.05. In both cases the later, weaker rule leaves
        /// the Error result from the critical one.
        /// </summary>
        [Theory]
        [InlineData("Update", "02.10")]
        [InlineData("Remove", "02.05")]
        public void SystemInfo_ARecommendedBiosRuleAfterACriticalOneKeepsTheErrorResult(string action, string ruleVersion)
        {
            var target = Config(SystemInfo(SystemPart("PC-01", "02.05")));
            var reference = Config(SystemInfo(SystemPart("REF", "02.10", Solutions(UpdateInfo("sp100", "System BIOS", "02.10")))));
            Load(target, reference);

            Assert.True(_system.Compare(target, reference, out string error, out _), error);
            KnowledgeBase.Init(false, null, KB("<BIOS><Version>02.10</Version>" + Info("Update", "Critical") + "</BIOS>" +
                                               "<BIOS><Version>" + ruleVersion + "</Version>" + Info(action, "Recommended") + "</BIOS>"), null, _target);
            _system.GetRecommendations();

            Assert.Equal(CompareResultOverallType.Error, _system.OverallResult);
        }

        [Fact]
        public void Software_AStoreAppMatchedByItsDisplayNameIsNotListedAgainAsOnlyInTheReference()
        {
            // The same store app is on both sides, with the name Photos shown only as DisplayName.
            const string app = "<UWPApps><UWPApp><Name>Microsoft.Photos</Name><Version>1.0</Version><PublisherId>8wekyb</PublisherId>" +
                               "<DisplayName>Photos</DisplayName><PublisherDisplayName>Microsoft</PublisherDisplayName><FullName>Photos_1.0</FullName></UWPApp></UWPApps>";
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10"), app));
            var reference = Config(SystemInfo(SystemPart("REF", "02.10"), app));
            Load(target, reference);

            Assert.True(_software.Compare(target, reference, out string error, out _), error);

            // Row's Single proves that the app has exactly one row under its display name, so it
            // is not listed again as only in the reference.
            Assert.Equal(CompareResultType.InTargetAndInReference, Result(Row(_software, TRSoftwareInstalled.COL_NAME, "Photos")));
        }

        [Fact]
        public void Devices_ArePairedWithTheReference_AndTheKnowledgeBaseAddsAndIgnoresDrivers()
        {
            // The two Ethernet ids differ only after the last backslash (the instance part), so
            // pairing does not need the whole device id to match.
            const string ethernet = @"PCI\VEN_8086&DEV_15B7&SUBSYS_8470103C&REV_31\3&11583659&0&FE";
            const string reader = @"PCI\VEN_10EC&DEV_5227&SUBSYS_8470103C&REV_01\4&1";
            const string bluetooth = @"USB\VID_8087&PID_0A2B\5&2";
            // Target: an Ethernet device with an older driver, a device with no driver, and a
            // Bluetooth device. Reference: a newer Ethernet driver with softpaq sp300, the same
            // Bluetooth device, and an Audio device only it has.
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10")), "<Devices>",
                Device(NetClass, "Ethernet", ethernet, "Intel", "6-1-2019", "12.18.9.7"),
                Device(NoDriver, "Unknown", reader, "", "", ""),
                Device(BluetoothClass, "Bluetooth", bluetooth, "Intel", "1-1-2020", "20.0"), "</Devices>");
            var reference = Config(SystemInfo(SystemPart("REF", "02.10")), "<Devices>",
                Device(NetClass, "Ethernet", @"PCI\VEN_8086&DEV_15B7&SUBSYS_8470103C&REV_31\3&2&0&FE", "Intel", "6-1-2020", "12.19.1.1",
                       Solutions(UpdateInfo("sp300", "Intel NIC", "12.19.1.1", category: "Driver - Network"))),
                Device(BluetoothClass, "Bluetooth", bluetooth, "Intel", "1-1-2020", "20.0"),
                Device(NetClass, "Audio", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0236\4&9", "Realtek", "1-1-2020", "6.0"), "</Devices>");
            Load(target, reference);

            // Compare pairs the devices first. The rules are loaded afterwards and take effect in
            // GetRecommendations.
            Assert.True(_devices.Compare(target, reference, out string error, out _), error);
            KnowledgeBase.Init(false, null, KB(
                "<Driver><DeviceId>" + Esc(@"PCI\VEN_10EC&DEV_5227&SUBSYS_8470103C&REV_01") + "</DeviceId><Mode>Normal</Mode>" +
                "<Solutions>" + UpdateInfo("sp200", "Card reader", "10.0") + "</Solutions>" + Info("Install", "Critical") + "</Driver>" +
                "<Driver><ClassGuid>" + BluetoothClass + "</ClassGuid><Mode>Ignore</Mode></Driver>"), null, _target);
            _devices.GetRecommendations();

            DataRow nic = Row(_devices, TRDevices.COL_FRIENDLY_NAME, "Ethernet");
            Assert.Equal(CompareResultType.OutOfDate, Result(nic));
            Assert.Equal(RecommendationType.UpdateRecommended, Recommended(nic));
            // The version column shows the target and reference versions joined by " / ".
            Assert.Equal("12.18.9.7 / 12.19.1.1", nic[TRDevices.COL_DRIVER_VERSION]);
            Assert.Equal("sp300", Solutions.GetSolution(nic).Info.Id);
            DataRow card = Row(_devices, TRDevices.COL_FRIENDLY_NAME, "Unknown");
            // The driverless device stays a YellowBang, and the rule raises it to AddCritical with
            // sp200 as the solution.
            Assert.Equal(CompareResultType.YellowBang, Result(card));
            Assert.Equal(RecommendationType.AddCritical, Recommended(card));
            Assert.Equal("sp200", Solutions.GetSolution(card).Info.Id);
            // The Audio device exists only in the reference and is marked Remove.
            Assert.Equal(CompareResultType.Remove, Result(Row(_devices, TRDevices.COL_FRIENDLY_NAME, "Audio")));
            Assert.DoesNotContain(_devices.DT.Rows.Cast<DataRow>(), r => r[TRDevices.COL_FRIENDLY_NAME].ToString() == "Bluetooth");
            // For this mix of rows the area's overall result is Error.
            Assert.Equal(CompareResultOverallType.Error, _devices.OverallResult);
        }

        [Fact]
        public void Devices_ADeviceWithoutADriverIsAYellowBang_WhichTheListAndTheSummaryTake()
        {
            const string reader = @"PCI\VEN_10EC&DEV_5227&SUBSYS_8470103C&REV_01\4&1";
            // The target device has the no-driver class. The reference has the same id with a
            // driver and the name Card reader.
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10")), "<Devices>", Device(NoDriver, "Unknown", reader, "", "", ""), "</Devices>");
            var reference = Config(SystemInfo(SystemPart("REF", "02.10")), "<Devices>", Device(NetClass, "Card reader", reader, "Realtek", "1-1-2020", "10.0"), "</Devices>");
            Load(target, reference);

            Assert.True(_devices.Compare(target, reference, out string error, out _), error);
            _devices.GetRecommendations();

            // The row is found by the reference's friendly name, not the target's "Unknown". With
            // no knowledge base loaded, AddCritical comes from the comparison itself.
            DataRow card = Row(_devices, TRDevices.COL_FRIENDLY_NAME, "Card reader");
            Assert.Equal(CompareResultType.YellowBang, Result(card));
            Assert.Equal(RecommendationType.AddCritical, Recommended(card));
            // The statistics for the analysis workflow count this device as one YellowBang.
            Assert.Equal(1, _devices.GetStatistics(WorkFlow.AnalyzeImage).YellowBang);
        }

        [Fact]
        public void Advisories_OfTheReferencesCDSFileReachItsSoftpaqs()
        {
            // The advisory file names the softpaq as SP300, while the reference's solution is
            // sp300, so the link does not depend on case.
            var cds = TestXml.Reader("<ImagePal><CDSPlusDocs><CDSPlusDoc><DocId>c01</DocId><Title>NIC advisory</Title>" +
                                     "<Softpaqs><Softpaq>SP300</Softpaq></Softpaqs></CDSPlusDoc></CDSPlusDocs></ImagePal>");
            var reference = Config(SystemInfo(SystemPart("REF", "02.10")), "<Devices>", Device(NetClass, "Ethernet", @"PCI\VEN_8086&DEV_15B7\1", "Intel", "6-1-2020",
                "12.19.1.1", Solutions(UpdateInfo("sp300", "Intel NIC", "12.19.1.1"))), "</Devices>");
            // The same configuration is loaded on both sides, because only the reference's
            // softpaqs matter here.
            Load(reference, reference);

            // The app reads the advisories before the areas that bring the softpaqs.
            Assert.True(new TRAdvisory().Compare(reference, cds, out string error, out _), error);
            Assert.True(_devices.Compare(reference, reference, out error, out _), error);

            // Exactly one advisory is attached to the softpaq, the one with DocId c01.
            Assert.Equal("c01", Assert.Single(Solutions.GetSolution("sp300").Info.Advisories).DocId);
        }

        [Fact]
        public void Software_IsComparedWithTheReference_AfterTheKnowledgeBaseNormalisedTheNames_AndItsRulesApply()
        {
            // "Tool v2" reaches the reference's "Tool" only through the find/replace rule below.
            // Editor is 5.0 against 5.1, which has a Critical softpaq. "Old Toolbar" has a removal
            // rule, and "Local App" has none.
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10"), "<SoftwareInstalled>",
                Software("Tool v2", "Acme", "1.0"), Software("Editor", "Acme", "5.0"), Software("Old Toolbar", "Bad Co", "3.0"),
                Software("Local App", "Me", "1.0"), "</SoftwareInstalled>"));
            var reference = Config(SystemInfo(SystemPart("REF", "02.10"), "<SoftwareInstalled>",
                Software("Tool", "Acme", "1.0"), Software("Editor", "Acme", "5.1", Solutions(UpdateInfo("sp400", "Editor", "5.1", "Critical"))),
                Software("Utility", "Acme", "2.0"), "</SoftwareInstalled>"));
            Load(target, reference);
            // A knowledge base of an earlier analysis normalises the names the comparison matches on.
            KnowledgeBase.Init(false, null, KB(
                "<FindReplace><Find>Tool v2</Find><Replace>Tool</Replace><FindReplaceType>FullMatch</FindReplaceType></FindReplace>" +
                "<Software><Name>Old Toolbar</Name>" + Info("Remove", "Critical", "Spyware") + "</Software>"), null, _target);

            // Unlike the other tests, the rules are loaded before Compare here, because the
            // renaming must already apply while rows are matched.
            Assert.True(_software.Compare(target, reference, out string error, out _), error);
            _software.GetRecommendations();

            // After renaming, the tool has one row found on both sides under the replaced name.
            Assert.Equal(CompareResultType.InTargetAndInReference, Result(Row(_software, TRSoftwareInstalled.COL_NAME, "Tool")));
            DataRow editor = Row(_software, TRSoftwareInstalled.COL_NAME, "Editor");
            Assert.Equal(CompareResultType.OutOfDate, Result(editor));
            // The Critical release type of the reference softpaq gives UpdateCritical.
            Assert.Equal(RecommendationType.UpdateCritical, Recommended(editor));
            DataRow toolbar = Row(_software, TRSoftwareInstalled.COL_NAME, "Old Toolbar");
            Assert.Equal(CompareResultType.OnlyInTarget, Result(toolbar));
            // The knowledge base rule turns a target-only entry into RemoveCritical, and its
            // comment "Spyware" is copied to the row.
            Assert.Equal(RecommendationType.RemoveCritical, Recommended(toolbar));
            Assert.Equal("Spyware", toolbar["RecommendationComments"]);
            // Utility exists only in the reference (OnlyInBase). Local App exists only in the
            // target and has no rule.
            Assert.Equal(CompareResultType.OnlyInBase, Result(Row(_software, TRSoftwareInstalled.COL_NAME, "Utility")));
            Assert.Equal(CompareResultType.OnlyInTarget, Result(Row(_software, TRSoftwareInstalled.COL_NAME, "Local App")));
            Assert.Equal(CompareResultOverallType.Error, _software.OverallResult);
        }

        [Fact]
        public void Security_ReadsTheTargetsProtection_AndTheCertificatesTheReferenceKnows()
        {
            // The target has firewall and antivirus states, a setup password setting with value
            // "0" in the password class, and secure platform settings that are enabled but not
            // provisioned. It also has three certificates, one of them ("Own") unknown to the
            // reference.
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10"),
                    "<Firewall><Profile><Name>Domain</Name><State>On</State></Profile></Firewall>",
                    "<AntiVirus><Product><Name>Defender</Name><State>Off</State><Timestamp>2020-01-01</Timestamp><Status>Out-of-date</Status></Product></AntiVirus>",
                    "<AntiSpyware><Product><Name>Defender</Name><State>On</State><Status>Up-to-date</Status></Product></AntiSpyware>"),
                "<BIOSSettings>",
                TestXml.Setting("Setup Password", "Security", "0", cls: TRBIOSSettings.CLASS_HPBIOS_PASSWORD),
                TestXml.Setting(TRBIOSSettings.EnhancedBiosAuthenticationMode, @"Advanced\" + TRBIOSSettings.SecurePlatformManagement, "Enable"),
                TestXml.Setting(TRBIOSSettings.SecurePlatformManagementCurrentState, @"Advanced\" + TRBIOSSettings.SecurePlatformManagement, "Not provisioned"),
                "</BIOSSettings>",
                "<Certificates><Certificate><Name>KEK</Name><Thumbprint>AA</Thumbprint></Certificate>" +
                "<Certificate><Name>PK</Name><Thumbprint>BB</Thumbprint></Certificate><Certificate><Name>Own</Name><Thumbprint>EE</Thumbprint></Certificate></Certificates>");
            // The reference knows KEK with the same thumbprint in lower case, PK with a different
            // thumbprint, and DB, which the target lacks.
            var reference = Config(SystemInfo(SystemPart("REF", "02.10")),
                "<Certificates><Certificate><Name>KEK</Name><Thumbprint>aa</Thumbprint></Certificate>" +
                "<Certificate><Name>PK</Name><Thumbprint>CC</Thumbprint></Certificate><Certificate><Name>DB</Name><Thumbprint>DD</Thumbprint></Certificate></Certificates>");
            Load(target, reference);

            Assert.True(_security.Compare(target, reference, out string error, out _), error);
            _security.GetRecommendations();

            // The raw On and Off values are shown as the resource strings.
            Assert.Equal(HPIAResources.Strings.ON, _security.DTFirewall.Rows[0][TRSecurityCenter.COL_STATE]);
            Assert.Equal(HPIAResources.Strings.OFF, _security.DTAntiVirus.Rows[0][TRSecurityCenter.COL_STATE]);
            Assert.Equal(HPIAResources.Strings.STATUS_OUTOFDATE, _security.DTAntiVirus.Rows[0][TRSecurityCenter.COL_STATUS]);
            Assert.Equal(4, _security.DT.Rows.Count);
            DataRow password = _security.DTBIOSSecurity.Rows.Cast<DataRow>().Single();
            // The password value "0" is shown as not set and gets UpdateRecommended. The test
            // accepts any of three compare results for it.
            Assert.Equal(HPIAResources.Strings.NOT_SET, password[TRSecurityCenter.COL_STATE]);
            Assert.Equal(RecommendationType.UpdateRecommended, Recommended(password));
            Assert.Contains(Result(password), new[] { CompareResultType.YellowBang, CompareResultType.OutOfDate, CompareResultType.Missing });
            Assert.True(_security.IsBIOSSetupPasswordAvailable);
            Assert.False(_security.IsBIOSSetupPasswordSet);
            // Enhanced authentication counts only on a provisioned platform.
            Assert.False(_security.IsBeamEnabled);
            // Only certificates that both sides name are kept: KEK and PK. "Own" and "DB" are
            // dropped.
            Assert.Equal(new[] { "KEK", "PK" }, _security.DTCertificates.Rows.Cast<DataRow>().Select(r => r[TRCertificates.COL_NAME].ToString()).OrderBy(n => n));
            DataView certificates = _security.DTCertificates.DefaultView;
            certificates.Sort = TRCertificates.COL_NAME;
            // Sorted by name, KEK comes first and is not bad, because AA and aa match regardless
            // of case. PK is bad because BB differs from CC.
            Assert.False(_security.IsBadCertificate(certificates[0]));
            Assert.True(_security.IsBadCertificate(certificates[1]));
        }

        [Theory]
        [InlineData("<Device Match=\"StartWith\"><DeviceId>PCI\\VEN_8086</DeviceId><ClassGuid>" + NetClass + "</ClassGuid></Device>", true)]
        [InlineData("<Device Op=\"NotExist\" Match=\"StartWith\"><DeviceId>PCI\\VEN_8086</DeviceId><ClassGuid>" + NetClass + "</ClassGuid></Device>", false)]
        [InlineData("<Device Op=\"LessThan\"><DeviceId>DEV_15B7</DeviceId><ClassGuid>" + NetClass + "</ClassGuid><DriverVersion>12.19</DriverVersion></Device>", true)]
        [InlineData("<Device Op=\"GreaterThanOrEqualTo\"><DeviceId>DEV_15B7</DeviceId><ClassGuid>" + NetClass + "</ClassGuid><DriverVersion>12.19</DriverVersion></Device>", false)]
        [InlineData("<Software Op=\"EqualTo\"><Name>Editor</Name><Version>5.0</Version></Software>", true)]
        [InlineData("<Software Op=\"NotExist\"><Name>Editor</Name></Software>", false)]
        [InlineData("<SystemInfo Property=\"System ID\">8470</SystemInfo>", true)]
        [InlineData("<SystemInfo Property=\"OS Version\" Op=\"GreaterThanOrEqualTo\">10.0.18362</SystemInfo>", false)]
        [InlineData("<SystemInfo Property=\"System ID\">8470</SystemInfo><Software><Name>Missing</Name></Software>", false)]
        public void KnowledgeBase_AppliesAnEntryOnlyWhereAllItsConditionsHoldOnTheTarget(string conditions, bool applies)
        {
            var target = Config(SystemInfo(SystemPart("PC-01", "02.10"), "<SoftwareInstalled>", Software("Editor", "Acme", "5.0"), "</SoftwareInstalled>"),
                "<Devices>", Device(NetClass, "Ethernet", @"PCI\VEN_8086&DEV_15B7&SUBSYS_8470103C&REV_31\3&1", "Intel", "6-1-2019", "12.18.9.7"), "</Devices>");
            Load(target, target);
            // All three areas are compared so the target's system info, software and devices are
            // available to the conditions through the target bundle.
            Assert.True(_system.Compare(target, target, out _, out _));
            Assert.True(_software.Compare(target, target, out _, out _));
            Assert.True(_devices.Compare(target, target, out _, out _));
            // The first Info is conditional. The second has no conditions, so it is the fallback.
            KnowledgeBase.Init(false, null, KB("<Software><Name>Editor</Name>" + Info("Remove", "Critical", "first", conditions) +
                                               Info("Update", "Regular", "second") + "</Software>"), null, _target);
            var infos = KnowledgeBase.Items.Software.Single().Info;

            // With no action filter, the first applicable Info wins: "first" when the conditions
            // hold, otherwise "second".
            Assert.Equal(applies ? "first" : "second", KnowledgeBase.Instance.ProcessKBInfos(infos, KnowledgeBase.Action.Undefined).Comments);
            // Filtered to Remove, only the conditional Info qualifies, so the result is null when
            // its conditions fail.
            Assert.Equal(applies, KnowledgeBase.Instance.ProcessKBInfos(infos, KnowledgeBase.Action.Remove) != null);
        }

        [Fact]
        public void KnowledgeBase_AnIgnoreRuleNamingTheAnalysisWorkflowAppliesToTheAnalysis()
        {
            // The rule names the workflow as the text "Analyze".
            KnowledgeBase.Init(false, null, KB("<Softpaq><Id>sp300</Id><IgnoreRecommendation><Workflow>Analyze</Workflow></IgnoreRecommendation></Softpaq>"), null, _target);

            // The analysis's recommendations compare the rule's workflow with WorkFlow.AnalyzeImage.
            Assert.Equal(WorkFlow.AnalyzeImage, KnowledgeBase.Items.Softpaqs.Single().IgnoreRecommendations.Single().Workflow);
        }

        [Fact]
        public void KnowledgeBase_ReadsEveryFileOfTheDownloadedArchives_ThePlatformOneFirst()
        {
            // The common archive holds two files: a softpaq override with a download path, and a
            // URL entry.
            var common = KB("<Softpaq><Id>sp300</Id><ReleaseTypeOverride>Critical</ReleaseTypeOverride></Softpaq>" +
                            "<DownloadPath Name=\"TPMConfig\">common/tpm.exe</DownloadPath>",
                            "<Url Name=\"" + KnowledgeBase.Urls.UwpInstallNote + "\">https://example.org/uwp</Url>");
            // The platform knowledge base is a plain XML stream, not a zip. Init takes both forms.
            var platform = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "<KBRoot><KB><DownloadPath Name=\"TPMConfig\">8470/tpm.exe</DownloadPath></KB></KBRoot>"));

            KnowledgeBase.Init(false, null, common, platform, _target);

            // Three knowledge bases: the two archive entries plus the platform stream.
            Assert.Equal(3, KnowledgeBase.Instance.AllKBs.Count);
            // Both sources define TPMConfig, and the map holds the platform's path.
            Assert.Equal("8470/tpm.exe", KnowledgeBase.DownloadPathURLMap["TPMConfig"]);
            Assert.Equal("https://example.org/uwp", KnowledgeBase.Urls.Get(KnowledgeBase.Urls.UwpInstallNote, "none"));
            // An unknown URL name falls back to the given default.
            Assert.Equal("none", KnowledgeBase.Urls.Get("Other", "none"));
            Assert.Single(KnowledgeBase.Items.Softpaqs);
            Assert.Empty(KnowledgeBase.Items.Drivers);
        }

        /// <summary>
        /// Each rule gives only some fields, and only those are compared. SP300 matches sp300
        /// regardless of case. "Driver-Network" matches "Driver - Network" despite the spacing. A
        /// wrong category or version does not match. A rule that gives no identifying field matches
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData("<Id>SP300</Id>", true)]
        [InlineData("<Id>sp301</Id>", false)]
        [InlineData("<Category>Driver-Network</Category>", true)]
        [InlineData("<Category>Driver - Audio</Category>", false)]
        [InlineData("<Name>Intel NIC</Name><Version>12.19.1.1</Version>", true)]
        [InlineData("<Name>Intel NIC</Name><Version>12.19</Version>", false)]
        [InlineData("<ReleaseTypeOverride>Critical</ReleaseTypeOverride>", false)]
        public void KnowledgeBase_SoftpaqRulesMatchTheSoftpaqsByTheFieldsTheyGive(string fields, bool matched)
        {
            var reference = Config(SystemInfo(SystemPart("REF", "02.10")), "<Devices>",
                Device(NetClass, "Ethernet", @"PCI\VEN_8086&DEV_15B7\1", "Intel", "6-1-2020", "12.19.1.1",
                       Solutions(UpdateInfo("sp300", "Intel NIC", "12.19.1.1", category: "Driver - Network"))), "</Devices>");
            Load(reference, reference);
            Assert.True(_devices.Compare(reference, reference, out _, out _));
            // Every rule gets a Critical release-type override unless the case already supplies
            // one, so the override's effect shows whether the rule matched.
            KnowledgeBase.Init(false, null, KB("<Softpaq>" + fields + (fields.Contains("Override") ? "" : "<ReleaseTypeOverride>Critical</ReleaseTypeOverride>") + "</Softpaq>"), null, _target);

            // Applies the matching rules' overrides to the registered softpaqs.
            Solutions.SoftpaqOverridesFromKB();

            Assert.Equal(matched, KnowledgeBase.Items.Softpaqs.Single().IsMatched(Solutions.GetSolution("sp300")));
            Assert.Equal(matched, Solutions.GetSolution("sp300").IsReleaseTypeCritical);
            // The softpaq counts as a driver in every case, whatever the rule does.
            Assert.True(Solutions.GetSolution("sp300").IsDriver);
        }
    }
}
