/*
 * Tests TRService's helpers on a private instance, so none of them touch TRService.Default. Names
 * builds a one-column table, so the escaped strings are tried through real DataTable.Select
 * filters instead of being compared as text. Both ordering theories check each pair in both
 * directions, so every case also asserts that swapping the arguments negates the result. The
 * general-information test relies on the side state the service keeps between calls, and the TRKey
 * test on the static TRKey.Current.
 */
using System.Data;
using Xunit;
using static ImageInfo.Tests.TestXml;

namespace ImageInfo.Tests
{
    public class TRServiceTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so the side information that
        /// XmlGeneralInfo records here starts empty every time.
        /// </summary>
        private readonly TRService _service = new TRService();

        private static DataTable Names(params string[] names)
        {
            var dt = new DataTable();
            dt.Columns.Add("Name");
            foreach (string name in names) dt.Rows.Add(name);
            return dt;
        }

        [Fact]
        public void EscSqlValue_LetsAFilterMatchValuesWithQuotes()
        {
            // Without escaping, the apostrophe would end the filter's string literal and the
            // expression would not parse; "Owner" checks that the match is exact.
            var dt = Names("Owner's Tag", "Owner");

            DataRow[] rows = dt.Select("Name = '" + _service.EscSqlValue("Owner's Tag") + "'");

            Assert.Equal("Owner's Tag", Assert.Single(rows)["Name"]);
            // A null value escapes to an empty string, not null, so it can still be concatenated
            // into a filter.
            Assert.Equal(string.Empty, _service.EscSqlValue(null));
        }

        [Fact]
        public void EscSqlLikeValue_TakesWildcardsAndBracketsLiterally()
        {
            // Only the first name holds every special character literally and ends right after the
            // asterisk. The second lacks them, and the third has text after the asterisk.
            var dt = Names("100% [x] O'Neil*", "100 x ONeil", "100% [x] O'Neil and more");

            // The leading % is a real wildcard added by the test; the escaped part's %, brackets,
            // quote and * must all match literally.
            DataRow[] rows = dt.Select("Name LIKE '%" + _service.EscSqlLikeValue("% [x] O'Neil*") + "'");

            Assert.Equal("100% [x] O'Neil*", Assert.Single(rows)["Name"]);
        }

        /// <summary>
        /// Parts are compared as numbers (1.10 &gt; 1.9, and 1.08 equals 1.8), letters ignore case,
        /// and a missing part counts as zero (1.2 equals 1.2.0). With ignoreMissing, parts present
        /// on one side only are skipped, so 1.2 equals 1.2.1. An empty version sorts below 1.0, and
        /// null equals empty.
        /// </summary>
        [Theory]
        [InlineData("1.10", "1.9", false, 1)]
        [InlineData("1.08", "1.8", false, 0)]
        [InlineData("F.08", "F.10", false, -1)]
        [InlineData("f.10", "F.10", false, 0)]
        [InlineData("1.2", "1.2.0", false, 0)]
        [InlineData("1.2", "1.2.1", false, -1)]
        [InlineData("1.2", "1.2.1", true, 0)]
        [InlineData("1.2a", "1.2b", false, -1)]
        [InlineData("", "1.0", false, -1)]
        [InlineData(null, "", false, 0)]
        public void CompareVersion_OrdersVersionsPartByPart(string v1, string v2, bool ignoreMissing, int expected)
        {
            Assert.Equal(expected, _service.CompareVersion(v1, v2, ignoreMissing));
            Assert.Equal(-expected, _service.CompareVersion(v2, v1, ignoreMissing));
        }

        /// <summary>
        /// Month-day-year with or without leading zeros equals the ISO form, a CIM datetime is read
        /// as a date (1 March 2020 is after 29 February 2020), empty sorts first, and two equal
        /// unreadable strings compare equal.
        /// </summary>
        [Theory]
        [InlineData("6-21-2006", "2006-06-21", 0)]
        [InlineData("12-1-2019", "2-11-2020", -1)]
        [InlineData("20200301000000.000000+000", "2-29-2020", 1)]
        [InlineData("", "1-1-2000", -1)]
        [InlineData("unknown", "unknown", 0)]
        public void CompareDate_ComparesTheDatesConfigurationsGive(string d1, string d2, int expected)
        {
            Assert.Equal(expected, _service.CompareDate(d1, d2));
            Assert.Equal(-expected, _service.CompareDate(d2, d1));
        }

        [Fact]
        public void IsProviderMicrosoft_RecognisesMicrosoftWhateverTheCase()
        {
            // The name matches with extra words around it and in any case; null gives false.
            Assert.True(_service.IsProviderMicrosoft("Microsoft Corporation"));
            Assert.True(_service.IsProviderMicrosoft("MICROSOFT"));
            Assert.False(_service.IsProviderMicrosoft("Intel"));
            Assert.False(_service.IsProviderMicrosoft(null));
        }

        [Fact]
        public void CanCompare_NeedsTheSamePlatformAndOS()
        {
            // Same system ID and OS 10.0 with different builds are comparable, and the error is
            // then empty.
            Assert.True(_service.CanCompare(Config(SystemSection("8470", "10.0.17134")), Config(SystemSection("8470", "10.0.18362")), "{0}|{1}", out string error));
            Assert.Equal(string.Empty, error);

            // On a mismatch the format string is filled with each side's description: system ID,
            // OS description, the release that the test expects for build 17134, and architecture.
            Assert.False(_service.CanCompare(Config(SystemSection("8470")), Config(SystemSection("8549")), "{0}|{1}", out error));
            Assert.Equal("8470 Microsoft Windows 10 Pro 1803 64-bit|8549 Microsoft Windows 10 Pro 1803 64-bit", error);

            // An OS of 6.1 against 10.0 blocks the comparison, even on the same platform.
            Assert.False(_service.CanCompare(Config(SystemSection("8470", "6.1.7601")), Config(SystemSection("8470")), "{0}|{1}", out _));
            // A reference with no system section cannot be compared.
            Assert.False(_service.CanCompare(Config(SystemSection("8470")), Reader("<ImagePal />"), "{0}|{1}", out _));
        }

        [Fact]
        public void XmlGeneralInfo_RecordsWhereEachSideCameFrom()
        {
            // A FILE source gives FromHP false and NOT_FILE_FROM_HP gives true, each kept on the
            // side that the first argument selects.
            Assert.True(_service.XmlGeneralInfo(true, TRConfiguration.Source.FILE, Config(SystemSection()), out _, out _));
            Assert.True(_service.XmlGeneralInfo(false, TRConfiguration.Source.NOT_FILE_FROM_HP, Config(SystemSection()), out _, out _));
            Assert.False(_service.TargetGeneralInfo.FromHP);
            Assert.True(_service.ReferenceGeneralInfo.FromHP);

            // This call is for the target side, yet with the trailing true it also resets the
            // reference's FromHP.
            Assert.True(_service.XmlGeneralInfo(true, TRConfiguration.Source.NOT_FILE_THIS_COMPUTER, Config(SystemSection()), out _, out _, true));
            Assert.False(_service.ReferenceGeneralInfo.FromHP);

            // A reference without a system section fails with ERROR_NOT_ENOUGH_DATA and blames the
            // reference.
            Assert.False(_service.XmlGeneralInfo(false, TRConfiguration.Source.FILE, Reader("<ImagePal />"), out string error, out bool errorInTarget));
            Assert.False(errorInTarget);
            Assert.Equal(HPIAResources.Strings.ERROR_NOT_ENOUGH_DATA, error);
        }

        [Fact]
        public void TRKeyGet_WithoutAConfigurationGivesThisComputersKey()
        {
            // Taken before Get, so the comparison shows that Get fills the key from this computer
            // rather than leaving it blank.
            TRKey thisComputer = TRKey.ThisComputer;

            TRKey.Get(null, out TRKey key, WorkFlow.AnalyzeImage);

            Assert.Equal(new[] { thisComputer.SystemID, thisComputer.OSVersion, thisComputer.OSArchitecture, thisComputer.ReleaseId },
                         new[] { key.SystemID, key.OSVersion, key.OSArchitecture, key.ReleaseId });
            // Get also stores the key it made as TRKey.Current, the same instance.
            Assert.Same(key, TRKey.Current);
        }

        [Fact]
        public void IsValid_AcceptsOnlyConfigurationsWithASystemSection()
        {
            Assert.True(_service.IsValid(Config(SystemSection()), out _));
            // A well-formed document with the wrong root fails with ERROR_NOT_ENOUGH_DATA, while
            // malformed XML fails with some other non-empty message.
            Assert.False(_service.IsValid(Reader("<Other />"), out string error));
            Assert.Equal(HPIAResources.Strings.ERROR_NOT_ENOUGH_DATA, error);
            Assert.False(_service.IsValid(Reader("<ImagePal>"), out error));
            Assert.NotEmpty(error);
        }
    }
}
