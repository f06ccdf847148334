/*
 * Tests the BIOS settings comparison. Each test builds a target and a reference from TestXml
 * fragments, runs Compare on a new TRBIOSSettings and reads the outcome from the rows of its DT
 * table, looked up by setting name. The constructor replaces TRService.Default before every test.
 * Compare reads the general information kept on that shared service, so a source that one test
 * records, such as a maker's reference, would otherwise carry into the next. Tests that need a
 * particular source call XmlGeneralInfo on the shared service before Compare, in the same order
 * the app uses.
 */
using System.Data;
using System.Linq;
using Xunit;
using static ImageInfo.Tests.TestXml;

namespace ImageInfo.Tests
{
    public class TRBIOSSettingsTests
    {
        public TRBIOSSettingsTests()
        {
            TRService.Default = new TRService();
        }

        /// <summary>
        /// Single makes the test fail when no row, or more than one row, has the name, so only
        /// names that are unique in the table can be looked up here.
        /// </summary>
        private static DataRow Row(TRBIOSSettings settings, string name)
        {
            return settings.DT.Rows.Cast<DataRow>().Single(r => (string)r[TRBIOSSettings.COL_NAME] == name);
        }

        /// <summary>
        /// The cast relies on the stored column value unboxing to the enum; other tests compare the
        /// same column with boxed ints.
        /// </summary>
        private static CompareResultType Result(TRBIOSSettings settings, string name)
        {
            return (CompareResultType)Row(settings, name)["CompareResultType"];
        }

        [Fact]
        public void Compare_PairsTargetAndReferenceSettingsIntoResultRows()
        {
            // Covers all four outcomes: Fast Boot is the same on both sides, Wake On LAN has a
            // different value, and each side has one setting the other lacks.
            var target = Config(SystemSection(),
                Setting("Fast Boot", @"Advanced\Boot Options", "Enable", possibleValues: new[] { "Enable", "Disable" }),
                Setting("Wake On LAN", @"Advanced\Power", "Disable"),
                Setting("Only Target", "Advanced", "On"));
            var reference = Config(SystemSection(),
                Setting("Fast Boot", @"Advanced\Boot Options", "Enable"),
                Setting("Wake On LAN", @"Advanced\Power", "Enable"),
                Setting("Only Reference", "Advanced", "Off"));
            var settings = new TRBIOSSettings();
            // As in the app, the general information is read from the same readers first.
            Assert.True(TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.FILE, target, out _, out _));
            Assert.True(TRService.Default.XmlGeneralInfo(false, TRConfiguration.Source.FILE, reference, out _, out _));

            Assert.True(settings.Compare(target, reference, out string error, out _));

            Assert.Equal(string.Empty, error);
            // The two shared settings give one row each, and each one-sided setting gives one
            // more: 2 + 1 + 1 = 4.
            Assert.Equal(4, settings.DT.Rows.Count);
            Assert.Equal(CompareResultType.BothSame, Result(settings, "Fast Boot"));
            // Possible values come from the target's ValueList and are stored as a string array;
            // the reference lists none for Fast Boot.
            Assert.Equal(new[] { "Enable", "Disable" }, (string[])Row(settings, "Fast Boot")[TRBIOSSettings.COL_POSSIBLE_VALUES_TARGET]);
            DataRow wol = Row(settings, "Wake On LAN");
            Assert.Equal(CompareResultType.BothDiff, (CompareResultType)wol["CompareResultType"]);
            // The combined value column joins target and reference as "target / reference", here
            // "Disable / Enable", while COL_VALUE_BASE holds the reference side alone.
            Assert.Equal("Disable / Enable", wol[TRBIOSSettings.COL_VALUE]);
            Assert.Equal("Disable", wol[TRBIOSSettings.COL_VALUE_TARGET]);
            Assert.Equal("Enable", wol[TRBIOSSettings.COL_VALUE_BASE]);
            Assert.Equal(CompareResultType.OnlyInTarget, Result(settings, "Only Target"));
            Assert.Equal(CompareResultType.OnlyInBase, Result(settings, "Only Reference"));
        }

        [Fact]
        public void Compare_LeavesHiddenReadOnlyPasswordAndSystemInformationOut()
        {
            // Each entry trips a different exclusion: DisplayInUI 0, IsReadOnly 1, the password
            // class, a path under System Information, and a name. Asset Tracking Number is
            // read-only yet stays compared here.
            var target = Config(SystemSection(),
                Setting("Hidden", "Advanced", "A", displayInUI: 0),
                Setting("Read Only", "Advanced", "A", isReadOnly: 1),
                Setting("Setup Password", "Security", "", cls: TRBIOSSettings.CLASS_HPBIOS_PASSWORD),
                Setting("UUID", @"Main\System Information", "1"),
                Setting("MPM Counter Value", "Security", "1"),
                Setting("Asset Tracking Number", "Main", "A", isReadOnly: 1));
            // Hidden has different values on the two sides, yet it must still come out
            // NotCompared, so the exclusion takes precedence over a BothDiff result.
            var reference = Config(SystemSection(), Setting("Hidden", "Advanced", "B", displayInUI: 0));
            var settings = new TRBIOSSettings();

            Assert.True(settings.Compare(target, reference, out _, out _));

            // Excluded settings are not dropped: each keeps a row, marked NotCompared.
            foreach (string name in new[] { "Hidden", "Read Only", "Setup Password", "UUID", "MPM Counter Value" })
                Assert.Equal(CompareResultType.NotCompared, Result(settings, name));
            // A reference that is no maker's reference keeps the listed asset settings compared.
            Assert.Equal(CompareResultType.OnlyInTarget, Result(settings, "Asset Tracking Number"));
        }

        [Fact]
        public void Compare_AgainstAMakersReferenceLeavesTheListedAssetSettingsOutToo()
        {
            // The only change from the previous test is recording the reference as a
            // NOT_FILE_FROM_HP source. That alone turns the read-only asset setting into
            // NotCompared.
            Assert.True(TRService.Default.XmlGeneralInfo(false, TRConfiguration.Source.NOT_FILE_FROM_HP, Config(SystemSection()), out _, out _));
            var settings = new TRBIOSSettings();

            Assert.True(settings.Compare(Config(SystemSection(), Setting("Asset Tracking Number", "Main", "A", isReadOnly: 1)), Config(SystemSection()), out _, out _));

            Assert.Equal(CompareResultType.NotCompared, Result(settings, "Asset Tracking Number"));
        }

        [Fact]
        public void Compare_MatchesNamesWithQuotesAndKeepsSameNamesUnderOtherPathsApart()
        {
            // Target and reference both contain the apostrophe name; Boot Order exists under two
            // paths in the target but only under Legacy in the reference.
            var target = Config(SystemSection(), Setting("Owner's Tag", "Main", "A"), Setting("Boot Order", "UEFI", "1"), Setting("Boot Order", "Legacy", "2"));
            var reference = Config(SystemSection(), Setting("Owner's Tag", "Main", "A"), Setting("Boot Order", "Legacy", "3"));
            var settings = new TRBIOSSettings();

            Assert.True(settings.Compare(target, reference, out _, out _));

            Assert.Equal(CompareResultType.BothSame, Result(settings, "Owner's Tag"));
            // Sorting by Path puts Legacy before UEFI. Legacy has "2" against "3", so it is
            // BothDiff; UEFI has no partner, so it is OnlyInTarget. Name alone is therefore not
            // the matching key.
            var boot = settings.DT.Select("Name = 'Boot Order'", "Path ASC");
            Assert.Equal(new[] { (int)CompareResultType.BothDiff, (int)CompareResultType.OnlyInTarget }, boot.Select(r => (int)r["CompareResultType"]));
        }

        [Fact]
        public void Compare_ReferenceWithoutSettingsMakesEveryTargetSettingTargetOnly()
        {
            var settings = new TRBIOSSettings();

            // The reference is a valid document with a system section but no BIOSSettings element,
            // and Compare must still succeed.
            Assert.True(settings.Compare(Config(SystemSection(), Setting("A", "P", "1"), Setting("B", "P", "2")),
                                         Reader("<ImagePal>" + SystemSection() + "</ImagePal>"), out _, out _));

            Assert.All(settings.DT.Rows.Cast<DataRow>(), r => Assert.Equal((int)CompareResultType.OnlyInTarget, r["CompareResultType"]));
        }

        [Fact]
        public void Compare_WithMergeDTKeepsEarlierRowsWithoutDuplicatingThem()
        {
            var settings = new TRBIOSSettings();
            Assert.True(settings.Compare(Config(SystemSection(), Setting("A", "P", "1")), Config(SystemSection(), Setting("A", "P", "1")), out _, out _));

            // With MergeDT set, the next Compare adds to the rows already in DT instead of
            // starting a new table.
            settings.MergeDT = true;
            Assert.True(settings.Compare(Config(SystemSection(), Setting("B", "P", "2")), Config(SystemSection(), Setting("A", "P", "1"), Setting("B", "P", "2")), out _, out _));

            // A appears once, although the first run and the second reference both hold it, and
            // the earlier row keeps its place ahead of B.
            Assert.Equal(new[] { "A", "B" }, settings.DT.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
        }

        [Fact]
        public void Compare_ReportsWhichConfigurationFailedToLoad()
        {
            var settings = new TRBIOSSettings();

            // The unclosed root makes the target unreadable; errorInTarget tells the caller which
            // side to blame.
            Assert.False(settings.Compare(Reader("<ImagePal>"), Config(SystemSection()), out string error, out bool errorInTarget));
            Assert.True(errorInTarget);
            Assert.NotEmpty(error);

            // Here the unreadable side is the reference, so errorInTarget comes back false.
            Assert.False(settings.Compare(Config(SystemSection()), Reader("not xml"), out _, out errorInTarget));
            Assert.False(errorInTarget);
        }

        [Fact]
        public void FindAndIsPossibleValue_LookUpTheTargetSettings()
        {
            var settings = new TRBIOSSettings();
            // The return value is not checked; only the target's settings matter to Find and
            // IsPossibleValue.
            settings.Compare(Config(SystemSection(), Setting("TPM State", "Security", "Disable", possibleValues: new[] { "Enable", "Disable" })),
                             Config(SystemSection()), out _, out _);

            // Name and value match whatever their case, and a null path accepts any path.
            Assert.NotNull(settings.Find("tpm state", "disable", null));
            // Find matches the current value only, not a value that is merely possible.
            Assert.Null(settings.Find("TPM State", "Enable", null));
            // The setting lives under Security, so naming Advanced as the path finds nothing.
            Assert.Null(settings.Find("TPM State", null, "Advanced"));
            // IsPossibleValue looks in the target's ValueList, so Enable counts although the
            // current value is Disable.
            Assert.True(settings.IsPossibleValue("TPM State", "Enable", "Security"));
            Assert.False(settings.IsPossibleValue("TPM State", "Hidden", null));
        }
    }
}
