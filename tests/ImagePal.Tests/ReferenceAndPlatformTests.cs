/*
 * Tests build their inputs from literal XML and keys and call the ImageInfo types directly.
 * SupportedPlatforms.Items and CustomAppMsg's members are static, so the platform test sets Items
 * back to null when it ends. The message test checks that a second Parse drops the downloads kept
 * from the first. The compare test records both sides' general information on TRService.Default
 * before running the areas, since they read it there.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ImageInfo;
using Xunit;

namespace ImagePal.Tests
{
    /// <summary>
    /// What the driver-pack and softpaq workflows rest on: the supported platform list, the
    /// reference requests with their target and the reference file names, the grid filter and the
    /// application message of the update check. (Their update lists are made of
    /// ExtendedUpdateInfo, a Solution.UpdateInfo: Solution holds a WPF-typed recommendation, so
    /// it does not load under Mono.)
    /// </summary>
    public class ReferenceAndPlatformTests
    {
        /// <summary>
        /// One platform, 8470 with product ID 123, supporting one OS entry whose release is 22H2.
        /// </summary>
        private const string PlatformList =
            "<PlatformList><Platform><SystemID>8470</SystemID><SystemFamily>Notebook</SystemFamily><Family>2</Family>" +
            "<ProductName ID=\"123\" DPBCompliant=\"true\">Notebook 840</ProductName>" +
            "<OS><ID>4175</ID><OSVersion>10.0</OSVersion><OSArchitecture>64-bit</OSArchitecture><OSDescription>Microsoft Windows 10</OSDescription><OSReleaseId>22H2</OSReleaseId></OS>" +
            "</Platform></PlatformList>";

        [Fact]
        public void TheSupportedPlatformListAnswersForAPlatformAndOS()
        {
            // With no list loaded, every key counts as supported.
            SupportedPlatforms.Items = null;
            var key = new TRKey("8470", "Notebook", "10.0.19045", "64-bit", "Microsoft Windows 10", "", "21H2", "");
            // The key's OS is build 10.0.19045 with release 21H2, while the list has 10.0 with
            // 22H2.
            Assert.True(SupportedPlatforms.IsSupported(key, WorkFlow.DriverPack, false));

            SupportedPlatforms.Items = new SupportedPlatforms(new StringBuilder(PlatformList)).Platforms;
            Assert.False(SupportedPlatforms.IsSupported(key, WorkFlow.DriverPack, false));
            // The last argument loosens the match, so the same key is accepted despite its build
            // and release.
            Assert.True(SupportedPlatforms.IsSupported(key, WorkFlow.DriverPack, true));
            // Even with the loosened match, a different system ID is refused.
            Assert.False(SupportedPlatforms.IsSupported(new TRKey("8471", "", "10.0", "64-bit", "", "", "22H2", ""), WorkFlow.DriverPack, true));

            SupportedPlatforms.Platform platform = Assert.Single(SupportedPlatforms.PlatformInfoFromId(SupportedPlatforms.Items, "123", true));
            Assert.Equal("true", platform.ProductNames[0].DPBCompliant);
            // CreateTable(null) builds rows from Items, one per platform, with Family stored as an
            // int.
            DataRow row = Assert.Single(SupportedPlatforms.CreateTable(null).Select());
            Assert.Equal(2, row[SupportedPlatforms.ColFamily]);
            Assert.Equal("Notebook 840", row[SupportedPlatforms.ColProductName]);
            SupportedPlatforms.Items = null;
        }

        [Fact]
        public void ARequestMakesABareTargetAndNamesItsReferenceFiles()
        {
            var os = new OSInfo { Name = "Windows 10 22H2", SupportedOSID = "4175" };
            var request = new ReferenceFileRequest("8470", "Notebook", "10.0", "64-bit", "Microsoft Windows 10", "", "22H2", "", "123", "Notebook 840", new List<OSInfo> { os });
            request.CreateTargetXml("8470", "Notebook 840", "Notebook", "Microsoft Windows 10", "10.0", "", "64-bit", "", "", "22H2");

            Assert.True(TRKey.Get(request.XmlTarget, out TRKey target, WorkFlow.DriverPack));
            Assert.Equal("8470", target.SystemID);
            Assert.Equal("22H2", target.ReleaseId);
            // The name is system ID, bitness with "-bit" dropped, OS version and release:
            // 8470_64_10.0.22H2.xml. The root name omits the release, and the CDS name adds _CDS
            // before the extension.
            Assert.Equal("8470_64_10.0.22H2.xml", request.ReferenceKey.Filenames(".xml", out string root, out string cds));
            Assert.Equal("8470_64_10.0.xml", root);
            Assert.Equal("8470_64_10.0.22H2_CDS.xml", cds);
        }

        [Fact]
        public void OSEntriesWithOneIdAreOneOS()
        {
            // The name shown differs with the language the entry was made in.
            var oses = new[] { new OSInfo { Name = "Windows 10 22H2", SupportedOSID = "4175" }, new OSInfo { Name = "Windows 10, 22H2", SupportedOSID = "4175" } };
            // The comparer goes by SupportedOSID, so the two names collapse to one entry.
            Assert.Single(oses.Distinct(new OSInfoComparer()));
        }

        [Fact]
        public void ARequestWithAnEmptyBiosIsComparedWithItsReference()
        {
            // As the driver and softpaq workflows make it: platform ID, BIOS and bitness empty.
            var request = new ReferenceFileRequest("8470", "Notebook", "10.0", "64-bit", "Microsoft Windows 10", "", "22H2", "", "123", "Notebook 840", null);
            // The target is built with an empty BIOS version, while the reference carries 02.10.
            request.CreateTargetXml("8470", "Notebook 840", "Notebook", "Microsoft Windows 10", "10.0", "", "64-bit", "", "", "22H2");
            var reference = ReferenceFileRequest.ToReader("<ImagePal><SystemInfo><System><SystemID>8470</SystemID><ProductName>Notebook 840</ProductName>" +
                "<BiosVersion>02.10</BiosVersion><OSVersion>10.0</OSVersion><OSArchitecture>64-bit</OSArchitecture><ReleaseId>22H2</ReleaseId></System></SystemInfo></ImagePal>");

            // As WorkFlowCtrl.DoCompare joins them: the general information of both sides, then
            // each area in its order (the advisories against the CDS file, here none).
            Assert.True(TRService.Default.XmlGeneralInfo(true, TRConfiguration.Source.ServerDisk, request.XmlTarget, out _, out _));
            // The reference side is recorded as an ImageRef source before any area compares.
            Assert.True(TRService.Default.XmlGeneralInfo(false, TRConfiguration.Source.ImageRef, reference, out _, out _));
            var system = new TRSystemInfo();
            var devices = new TRDevices();
            foreach (TRBase area in new TRBase[] { new TRAdvisory(), system, new TRSecurityCenter(), new TRSoftwareInstalled(), new TRQFEs(), new TRBIOSSettings(), devices })
            {
                // The advisory area gets no reference; the error text becomes the assertion
                // message.
                Assert.True(area.Compare(request.XmlTarget, area is TRAdvisory ? null : reference, out string error, out _), error);
            }
            // Firmware compares after the others, because it takes the devices area that has
            // already run.
            Assert.True(new TRFirmware().Compare(request.XmlTarget, reference, out string fwError, out _, devices), fwError);

            // The empty BIOS version of the target stays empty instead of failing the comparison.
            system.BIOSVersions(out string targetBios, out string referenceBios, out _);
            Assert.Equal("", targetBios);
            Assert.NotEmpty(referenceBios);
        }

        [Fact]
        public void TheCompareFilterSelectsTheCheckedResults()
        {
            var filter = new CompareFilter { BothSame = false, BothDiff = false, OutOfDate = false, YellowBang = false };
            // With four results unchecked, the filter lists only the values of the ones still
            // checked.
            Assert.Equal("CompareResultType IN (3,10)", filter.Generate());
            // After UnselectAll, the filter matches no row at all.
            filter.UnselectAll();
            var table = new DataTable();
            table.Columns.Add("CompareResultType", typeof(int));
            table.Rows.Add(3);
            Assert.Empty(table.Select(filter.Generate()));
        }

        [Fact]
        public void TheApplicationMessageTellsOfAnUpdateAndKeepsItsDownloads()
        {
            CustomAppMsg.Parse("<AppMsg><LatestVersion>1.2.0.0</LatestVersion><Message>Hello</Message>" +
                               "<Download>https://example.test/a.xml</Download><Download>file:///etc/passwd</Download></AppMsg>", "1.10.0.0");
            Assert.False(CustomAppMsg.IsUpdateAvailable);
            Assert.Equal("Hello", CustomAppMsg.Message);
            Assert.Equal(new[] { "https://example.test/a.xml" }, CustomAppMsg.UrlDownloads);

            var item = new DownloadItem();
            item.Write(new byte[] { 1, 2, 3 }, 0, 3);
            using (var info = new DownloadJobHttp.Info { Content = item })
            {
                // The content is stored under its URL and is still readable after the Info holding
                // it is disposed.
                CustomAppMsg.OnCompletedUrlDownloads(new Dictionary<string, DownloadJobHttp.Info> { { "https://example.test/a.xml", info } });
            }
            Assert.Equal(new byte[] { 1, 2, 3 }, CustomAppMsg.HttpUrlDownloads["https://example.test/a.xml"].ToArray());

            CustomAppMsg.Parse("<AppMsg><LatestVersion>1.10.1</LatestVersion></AppMsg>", "1.10.0.0");
            Assert.True(CustomAppMsg.IsUpdateAvailable);
            Assert.Null(CustomAppMsg.HttpUrlDownloads);
        }
    }
}
