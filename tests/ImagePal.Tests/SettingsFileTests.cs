/*
 * Round-trips the app's settings through a configuration file given with /File:, through the
 * config beside the app when no /File: is given, and the saved product list through a file or a
 * setting. WriteConfig builds a small user-settings configuration in the test folder, and
 * SettingNames reads back which settings a file holds. Each test parses a command line, changes
 * Settings.Default, saves through CfgSettings.Default, then calls Settings.Default.Reload before
 * loading again, so the asserted values can only have come from the file. MyProducts and
 * AssertMyProducts build and check the same one-product list for both storage paths.
 */
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HPIAResources;
using ImagePal.Properties;
using Xunit;

namespace ImagePal.Tests
{
    /// <summary>
    /// Settings kept in a /File: configuration or in the app's own, and the My Products list kept
    /// in a file or in the settings.
    /// </summary>
    public class SettingsFileTests : AppState
    {
        /// <summary>
        /// Writes custom.config under Folder with a userSettings section group that declares an
        /// ImagePal.Properties.Settings section, so System.Configuration can open it as a client
        /// settings file. Each (name, value) pair becomes a setting element serialized as String,
        /// and a call with no pairs gives an empty section. The path is returned for use in /File:
        /// and in SettingNames.
        /// </summary>
        private string WriteConfig(params (string name, string value)[] settings)
        {
            // Full name of the System assembly, appended to both section type attributes so
            // UserSettingsGroup and ClientSettingsSection resolve from that assembly.
            const string System = "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            string path = Path.Combine(Folder, "custom.config");
            new XDocument(new XElement("configuration",
                new XElement("configSections", new XElement("sectionGroup", new XAttribute("name", "userSettings"), new XAttribute("type", "System.Configuration.UserSettingsGroup, " + System),
                    new XElement("section", new XAttribute("name", "ImagePal.Properties.Settings"), new XAttribute("type", "System.Configuration.ClientSettingsSection, " + System),
                        new XAttribute("allowExeDefinition", "MachineToLocalUser"), new XAttribute("requirePermission", "false")))),
                new XElement("userSettings", new XElement("ImagePal.Properties.Settings",
                    settings.Select(s => new XElement("setting", new XAttribute("name", s.name), new XAttribute("serializeAs", "String"), new XElement("value", s.value))))))).Save(path);
            return path;
        }

        /// <summary>
        /// Reads the name attribute of every setting element in the file, in document order.
        /// Callers sort the names or test membership, so the order Save writes them in does not
        /// matter.
        /// </summary>
        private static string[] SettingNames(string config)
        {
            return XDocument.Load(config).Descendants("setting").Select(s => (string)s.Attribute("name")).ToArray();
        }

        [Fact]
        public void SettingsAreLoadedFromAndSavedToTheFileConfig()
        {
            string config = WriteConfig(("DownloadFolder", "/data/softpaqs"), ("UnpackOption", "2"));

            // The file supplies DownloadFolder and UnpackOption, and only the command line
            // supplies ProxyPort; the asserts expect both sources in Settings.Default.
            Parse("/File:" + config, "/ProxyPort:3128", "/Operation:Analyze");
            Assert.Equal("/data/softpaqs", Settings.Default.DownloadFolder);
            Assert.Equal(2u, Settings.Default.UnpackOption);
            Assert.Equal(3128u, Settings.Default.ProxyPort);

            // A changed setting is written with the ones the file held; the command line's are not.
            Settings.Default.MaxDownloadNum = 5;
            Assert.True(CfgSettings.Default.Save());
            // Names are sorted, so only the set of names is compared and not the order Save wrote
            // them in.
            Assert.Equal(new[] { "DownloadFolder", "MaxDownloadNum", "UnpackOption" }, SettingNames(config).OrderBy(n => n));
            // The save is expected to rewrite the configuration file in place, with no .bak copy
            // left beside it.
            Assert.False(File.Exists(config + ".bak"));

            Settings.Default.Reload();
            Assert.True(CfgSettings.Default.LoadSettings(config));
            Assert.Equal(5u, Settings.Default.MaxDownloadNum);
            Assert.Equal("/data/softpaqs", Settings.Default.DownloadFolder);
            Assert.Equal(0u, Settings.Default.ProxyPort);
        }

        [Fact]
        public void TheChosenLanguageIsAppliedAndCheckedAtTheNextStart()
        {
            string config = WriteConfig(("DownloadFolder", "/data/softpaqs"));
            Parse("/File:" + config);
            // The language menu's choice, as MainWindow stores it.
            Settings.Default.Lang = UILanguages.ToCulture(Strings.LANGUAGE_CHINESE_SIMPLIFIED_MENU);
            Assert.True(CfgSettings.Default.Save());

            // The next start: the default until the configuration is read.
            Settings.Default.Reload();
            // Lang starts as the empty string here, so after the Parse below the value must have
            // come from the saved configuration.
            Assert.Equal(string.Empty, Settings.Default.Lang);
            Parse("/File:" + config);
            // The culture App.OnStartup makes of it, and the menu item checked in it.
            string culture = new CultureInfo(Settings.Default.Lang).Name;
            // Both Chinese menu items are checked against the same culture: the saved choice must
            // match, and the traditional item must not.
            Assert.True(UILanguages.IsCurrentLanguage(Strings.LANGUAGE_CHINESE_SIMPLIFIED_MENU, culture));
            Assert.False(UILanguages.IsCurrentLanguage(Strings.LANGUAGE_CHINESE_TRADITIONAL_MENU, culture));
        }

        [Fact]
        public void SettingsSavedWithNoFileConfigAreReadBackAtTheNextStart()
        {
            // With no /File: the settings are kept in the config beside the app (ImagePal.exe.config,
            // as the build ships it), found as the app finds it.
            CfgSettings.Default = new CfgSettings();
            string appConfig = CfgSettings.Default.DefaultConfigFile;
            // The text of the shipped config is kept so the finally block can put it back.
            string shipped = File.ReadAllText(appConfig);
            try
            {
                Parse("/Operation:Analyze");
                Settings.Default.DownloadFolder = "/data/softpaqs";
                // LastErrorMsg is passed as the assert message, so a failed save reports its
                // reason.
                Assert.True(CfgSettings.Default.Save(), CfgSettings.Default.LastErrorMsg);

                // At the next start the framework's settings provider reads this section of the app
                // config (under Mono it reads the test host's config, so the section is read here).
                CfgSettings.Default = new CfgSettings();
                // Passing null takes the path with no /File:. The section is then opened straight
                // from the app config with OpenMappedExeConfiguration, so the check does not
                // depend on which config the test process loaded.
                Assert.True(CfgSettings.Default.LoadSettings(null), CfgSettings.Default.LastErrorMsg);
                var section = (ClientSettingsSection)ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap { ExeConfigFilename = appConfig }, ConfigurationUserLevel.None).GetSection("userSettings/ImagePal.Properties.Settings");
                // ValueXml is the setting's value element; its InnerText is the stored string.
                Assert.Equal("/data/softpaqs", section.Settings.Get("DownloadFolder").Value.ValueXml.InnerText);
            }
            finally
            {
                // Runs even when an assert fails, so later tests see the shipped config and a
                // fresh CfgSettings.
                File.WriteAllText(appConfig, shipped);
                CfgSettings.Default = new CfgSettings();
            }
        }

        /// <summary>
        /// Builds one product with two system IDs and two OS entries. Only the first OS is
        /// selected, and each OS points back at the product.
        /// </summary>
        private static ProductInfoCollection MyProducts()
        {
            var product = new ProductInfo { Name = "Notebook 840", ProductID = "123", SystemFamily = "Notebook", SystemIdList = { "8470", "8471" } };
            product.OSList.Add(new OSInfo { Name = "Windows 11 22H2", SupportedOSID = "4175", OSVersion = "10.0", ReleaseID = "22H2", IsSelected = true, ParentProduct = product });
            product.OSList.Add(new OSInfo { Name = "Windows 10 22H2", SupportedOSID = "4174", OSVersion = "10.0", ReleaseID = "22H2", ParentProduct = product });
            // Puts the product's own IsSelected into the null state, which AssertMyProducts
            // expects to survive the round trip.
            product.SetIsSelectedWithoutToggle(null);
            return new ProductInfoCollection { product };
        }

        /// <summary>
        /// Checks what serialization must keep: the order of IDs and OSes, the null product
        /// selection, and exactly one selected OS (4175). Assert.Same requires each OS to point
        /// back at the loaded product object itself, not at an equal copy.
        /// </summary>
        private static void AssertMyProducts(ProductInfoCollection loaded)
        {
            ProductInfo product = Assert.Single(loaded);
            Assert.Equal(new[] { "8470", "8471" }, product.SystemIdList);
            Assert.Null(product.IsSelected);
            Assert.Equal(new[] { "4175", "4174" }, product.OSList.Select(os => os.SupportedOSID));
            Assert.All(product.OSList, os => Assert.Same(product, os.ParentProduct));
            Assert.Equal("4175", Assert.Single(product.SelectedOSList).SupportedOSID);
        }

        [Fact]
        public void MyProductsAreSavedAndLoaded()
        {
            // First the list goes to a file under Folder. The overloads without an argument, used
            // below, go through the MyProductsList setting instead.
            string file = Path.Combine(Folder, Constants.SavedMyProductsListPath);
            MyProducts().SerializeItems(file);
            var fromFile = new ProductInfoCollection();
            fromFile.DeserializeItems(file);
            AssertMyProducts(fromFile);

            // Kept in the settings, they go into the configuration file with them.
            string config = WriteConfig(("DownloadFolder", "/data/softpaqs"));
            Parse("/File:" + config);
            MyProducts().SerializeItems();
            // After the /File: parse, writing the list into the setting also saves it into that
            // configuration file.
            Assert.Contains("MyProductsList", SettingNames(config));

            Settings.Default.Reload();
            // Reload gives null, so the list read next can only come from the configuration that
            // LoadSettings reads.
            Assert.Null(Settings.Default.MyProductsList);
            CfgSettings.Default.LoadSettings(config);
            var fromSettings = new ProductInfoCollection();
            fromSettings.DeserializeItems();
            AssertMyProducts(fromSettings);
        }
    }
}
