/*
 * Unit tests for three parsers and filters that need no loaded configuration: the product catalog
 * manifest, the supported platforms table with the compare filter applied, and the ordered rule
 * lookup of KBFindReplaceItems. Each test builds its input inline and shares no state.
 */
using System;
using System.Data;
using System.Text;
using KnowledgeBase;
using Xunit;

namespace ImageInfo.Tests
{
    public class CatalogAndKBTests
    {
        [Fact]
        public void ProductCatalog_ParsesTheCatalogManifest()
        {
            var xml = new StringBuilder(
                "<NewDataSet><ProductCatalog CatalogVersion=\"2.1\" SchemaVersion=\"1\" DateReleased=\"2020-01-02\">" +
                "<CatalogUrl>https://example.test/catalog.cab</CatalogUrl><CatalogMd5>abc</CatalogMd5>" +
                "<DelSPList><DelSoftpaq Id=\"sp100\" Supersede=\"sp101\" /><DelSoftpaq Id=\"sp200\" /></DelSPList>" +
                "</ProductCatalog></NewDataSet>");

            ProductCatalog catalog = ProductCatalogUpdate.Parse(xml);

            Assert.Equal("2.1", catalog.CatalogVersion);
            Assert.Equal("https://example.test/catalog.cab", catalog.CatalogUrl);
            // Each DelSoftpaq element becomes an obsolete softpaq, in document order. Supersede is
            // optional and is set only on the first.
            Assert.Equal(new[] { "sp100", "sp200" }, Array.ConvertAll(catalog.ObsoleteSoftpaqs, s => s.Id));
            Assert.Equal("sp101", catalog.ObsoleteSoftpaqs[0].Supersede);
        }

        [Fact]
        public void ProductCatalog_GivesNullForAManifestItCannotRead()
        {
            // Both truncated XML and a document without a ProductCatalog element give null rather
            // than an exception.
            Assert.Null(ProductCatalogUpdate.Parse(new StringBuilder("<NewDataSet><ProductCatalog>")));
            Assert.Null(ProductCatalogUpdate.Parse(new StringBuilder("<NewDataSet />")));
        }

        [Fact]
        public void SupportedPlatforms_TheListWithEveryBoxTickedKeepsEveryFamily()
        {
            var xml = new StringBuilder("<PlatformList>");
            for (int family = 1; family <= 5; family++)
            {
                // Builds five platforms with families 1 to 5.
                xml.Append("<Platform><SystemID>847" + family + "</SystemID><Family>" + family + "</Family><ProductName ID=\"" + family + "\">PC " + family +
                           "</ProductName><OS><OSVersion>10.0</OSVersion></OS></Platform>");
            }
            DataTable table = SupportedPlatforms.CreateTable(new SupportedPlatforms(xml.Append("</PlatformList>")).Platforms);
            // The supported platforms view ticks its boxes on a new filter and filters the family column with it.
            var filter = new CompareFilter { InTarget = true, InBase = true, BothDiff = true, BothSame = true };

            // The filter's expression names the CompareResultType column, so it is pointed at the
            // family column. With every box ticked, all five rows pass.
            Assert.Equal(5, table.Select(filter.Generate().Replace("CompareResultType", SupportedPlatforms.ColFamily)).Length);
        }

        private static KBFindReplaceItems Items(params KBFindReplace[] items)
        {
            var list = new KBFindReplaceItems();
            foreach (var item in items) list.Add(item);
            return list;
        }

        private static KBFindReplace Rule(FindReplaceType type, string find, string replace)
        {
            return new KBFindReplace { FindReplaceType = type, Find = find, Replace = replace };
        }

        [Fact]
        public void KBFindReplace_AppliesTheFirstMatchingRule()
        {
            // Rules are tried in order: a full match, a case-insensitive removal of "(R)", then a
            // case-sensitive partial replacement.
            var items = Items(Rule(FindReplaceType.FullMatch, "Intel(R) LAN", "Intel LAN"),
                              Rule(FindReplaceType.PartialMatchIgnoreCase, "(R)", ""),
                              Rule(FindReplaceType.PartialMatch, "Realtek", "RTK"));

            // The full match applies and stops the lookup, so the removal rule is not applied to
            // the result.
            Assert.Equal("Intel LAN", items.FindReplace("Intel(R) LAN"));
            // The second input does not fully match the first rule, so the second rule removes
            // "(R)" and the space around it stays single.
            Assert.Equal("Intel Audio", items.FindReplace("Intel(R) Audio"));
            Assert.Equal("RTK Audio", items.FindReplace("Realtek Audio"));
            // Text that no rule matches comes back unchanged.
            Assert.Equal("Conexant", items.FindReplace("Conexant"));
        }

        [Fact]
        public void KBFindReplace_PartialMatchHonoursCaseAndOnlyAMatchingRegexEndsTheLookup()
        {
            // PartialMatch is case-sensitive, so the lower-case text is not replaced.
            Assert.Equal("realtek audio", Items(Rule(FindReplaceType.PartialMatch, "Realtek", "RTK")).FindReplace("realtek audio"));
            // The regex matches " v10" at the end and replaces it with " 10". That ends the
            // lookup, so the later full-match rule is never tried, although the new text would
            // match it.
            Assert.Equal("Driver 10", Items(Rule(FindReplaceType.RegexMatch, @"\s+v(\d+)$", " $1"),
                                            Rule(FindReplaceType.FullMatch, "Driver 10", "never")).FindReplace("Driver v10"));
            // A regex that does not match passes the text on to the next rule.
            Assert.Equal("never", Items(Rule(FindReplaceType.RegexMatch, "^x", "y"),
                                        Rule(FindReplaceType.FullMatch, "Other", "never")).FindReplace("Other"));
            // An undefined rule type throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Items(Rule((FindReplaceType)99, "a", "b")).FindReplace("a"));
        }

        [Fact]
        public void KBFindReplace_IgnoreCaseRulesReplaceTextThatDiffersInCase()
        {
            Assert.Equal("RTK Audio", Items(Rule(FindReplaceType.PartialMatchIgnoreCase, "realtek", "RTK")).FindReplace("REALTEK Audio"));
            // The ignore-case variants replace text whose case differs from Find, in both partial
            // and full matches.
            Assert.Equal("Intel LAN", Items(Rule(FindReplaceType.FullMatchIgnoreCase, "intel(r) lan", "Intel LAN")).FindReplace("Intel(R) LAN"));
        }
    }
}
