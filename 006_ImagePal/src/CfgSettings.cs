/*
 * Reads user settings from an executable-style configuration file, chosen by the caller or beside
 * the executable, into Properties.Settings.Default. It writes selected settings back with a
 * rollback backup and derives download, unpack, report, log and result paths from those settings
 * and the current workflow. LoadSettings records the setting names the file held, and SaveSettings
 * rewrites those names plus changed non-private settings, so the load decides what a later Save
 * keeps. String values cross the file boundary XML-escaped and binary ones as Base64. The nested
 * GetDrivers scope temporarily forces the single-folder layouts that the path methods read.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections; // for Hashtable
using System.Linq; // for filtering invalid folder name characters

using ImageInfo;

namespace ImagePal {

    /// <summary>
    /// Configurable settings.
    /// Opens configuration file in the executable folder OR user CLI specified.
    /// </summary>
    public class CfgSettings {

        // stored filename date and time format
        public const string FILENAME_DATETIME_FORMAT = "yyyyMMdd HHmmss";

        // sets output location for install all cmd file
        public const string INSTALL_ALL_CMD_FILENAME     = "InstallAll";
        /// <summary>
        /// Joined to the base name by InstallAllFilePath, giving InstallAll.cmd in the effective
        /// download folder.
        /// </summary>
        public const string INSTALL_ALL_CMD_FILENAME_EXT = ".cmd";

        // sets output location for html reports
        public const string REPORT_HTML_FILENAME     = "Readme";
        /// <summary>
        /// ResultFilePath builds Readme (yyyyMMdd HHmmss).html from these and
        /// FILENAME_DATETIME_FORMAT, and forces this extension onto a ResultFilePath setting.
        /// </summary>
        public const string REPORT_HTML_FILENAME_EXT = ".html";

        /// <summary>
        /// Holds the exception message from the most recent failed load or save; a later success
        /// does not clear it.
        /// </summary>
        public string LastErrorMsg { get; private set; }

        /// <summary>
        /// Target of Save. LoadSettings sets it to the default path when no file exists or to the
        /// loaded path on success, and SaveToUserNamedFile sets it only after a successful write; a
        /// failed load keeps the previous value.
        /// </summary>
        public string ConfigFile { get; private set; }
        /// <summary>
        /// Set when LoadSettings receives an existing path or a user-named save succeeds; only then
        /// are file values copied into the settings on load. Nothing here sets it back to false.
        /// </summary>
        public bool   IsCustomConfigFile { get; private set; }

        /// <summary>
        /// Appended to download folders, with invalid folder characters removed, when
        /// DownloadFolderAppendProductName is on and the workflow is neither SCAN nor REPORT.
        /// </summary>
        public string        CurrentProductName { get; set; }
        /// <summary>
        /// In SCAN and REPORT this makes DownloadFolder use the DownloadFolder setting instead of
        /// the caller's folder; it also makes SPListFolders take the command-line SP list folder.
        /// </summary>
        public bool IsDownloadFolderFromCmdLine { get; set; }
        /// <summary>
        /// Makes UnpackFolder use the UnpackFolder setting even for legacy layouts, and lets
        /// SPListFolders use a separate command-line unpack folder.
        /// </summary>
        public bool   IsUnpackFolderFromCmdLine { get; set; }
        public bool        IsCategoryFromCmdLine{ get; set; }

        //
        // Settings with XML characters: escape XML and unescape XML
        //
        private class XmlEscaper {
            /// <summary>
            /// Escapes and unescapes through one detached element: assigning InnerText and then
            /// reading InnerXml turns a&lt;b&amp;c into a&amp;lt;b&amp;amp;c, and the reverse
            /// assignment parses it back. Unescape parses markup, so malformed input throws an
            /// XmlException.
            /// </summary>
            private System.Xml.XmlElement Temp;
            private System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();

            internal XmlEscaper() {
                Temp = Doc.CreateElement("temp");
            }
            internal string Escape(string xmlString) {
                // Null and empty strings pass through unchanged in both directions.
                if( string.IsNullOrEmpty(xmlString) ) return xmlString;
                Temp.InnerText = xmlString;
                return Temp.InnerXml;
            }
            internal string Unescape(string escapedString) {
                if( string.IsNullOrEmpty(escapedString) ) return escapedString;
                Temp.InnerXml = escapedString;
                return Temp.InnerText;
            }
        }
        private XmlEscaper _Escaper;
        /// <summary>
        /// Created on first use and reused for the life of this instance; the single element is
        /// overwritten on each call.
        /// </summary>
        private XmlEscaper Escaper {
            get {
                if( _Escaper == null ) _Escaper = new XmlEscaper();
                return _Escaper;
            }
        }
        // Track settings that are set in the XML config file
        private string[] SettingsPresentInConfigFile = new string[] { };

        //
        // Config file section names
        //
        public static readonly string USERSETTINGS = "userSettings";
        /// <summary>
        /// Key into the settings Context whose value names the section inside the userSettings
        /// group; load and save both use it.
        /// </summary>
        public static readonly string GROUPNAME = "GroupName";

        /// <summary>
        /// Raw form of one setting read from the file: its serialisation mode and the unparsed
        /// value node, kept until GetCollectionOfAppSettingsFromCustomConfigDictionary converts it.
        /// </summary>
        internal struct SettingNode {
            internal SettingsSerializeAs SerializeAs;
            internal System.Xml.XmlNode Value;
            internal SettingNode(SettingsSerializeAs serializeAs, System.Xml.XmlNode value) {
                SerializeAs = serializeAs;
                Value = value;
            }
        }

        // Private settings should never be saved to the end-user config file
        private string[] PrivateSettings = new string[] {"UseRepository", "UseAWS", "UseFTP", "HPSign"};

        // Never write settings to the XML during Save 
        private string[] NeverWriteSettings = new string[] {"Operation", "Action", "Category", "Selection", "InstallType", "Silent", "Debug", "OfflineRepositoryPath", "Noninteractive", "UseRepository"};

        //
        // Constructors
        //
        public CfgSettings() {
            ConfigFile = string.Empty;
            LastErrorMsg = string.Empty;
        }

        //
        // Support for reading/writing non-XML content in the XML configuration file
        //
        private System.Xml.XmlNode SerializeToXmlElement(SettingsProperty setting, SettingsPropertyValue value) {
            // Builds the value element for one setting. String values are escaped so that
            // assigning InnerXml stores them as literal text, XML-serialised values are inserted
            // as markup, binary values become Base64, and a missing value yields an empty element.
            // Example: string a&b becomes a&amp;b, and the element text reads a&b again.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement node = doc.CreateElement("value");
            string s = value.SerializedValue as string;
            if (s == null && setting.SerializeAs == SettingsSerializeAs.Binary) {
                byte[] data = value.SerializedValue as byte[];
                if (data != null) s = Convert.ToBase64String(data);
            }
            if (s == null) s = string.Empty;
            if (setting.SerializeAs == SettingsSerializeAs.String) s = Escaper.Escape(s);

            node.InnerXml = s;

            // Settings serialized as XML will optionally have <?xml..> 
            //   => has to be removed, as it breaks when loading.
            System.Xml.XmlNode xmlDeclaration = null;
            // Only the first declaration is looked for and removed.
            foreach (System.Xml.XmlNode child in node.ChildNodes) {
                if (child.NodeType == System.Xml.XmlNodeType.XmlDeclaration) {
                    xmlDeclaration = child;
                    break; // 1 <?xml...> tag may be present at most!
                }
            }
            if (xmlDeclaration != null) node.RemoveChild(xmlDeclaration);
            return node;
        }

        //
        // Open config file and populate settings sections with user stuff.
        //
        public bool LoadSettings(string customConfig) {
            // Returns true without reading anything when neither the given file nor the default
            // file exists, so the built-in setting values stay in effect.
            Properties.Settings settingsToPopulate = Properties.Settings.Default;

            bool retval = true;

            // A missing or empty custom path falls back to the default file silently, and
            // IsCustomConfigFile is left as it was.
            if (string.IsNullOrEmpty(customConfig) || !File.Exists(customConfig)) {
                customConfig = DefaultConfigFile; // reset to default
                if (!File.Exists(customConfig)) {
                    ConfigFile = DefaultConfigFile;
                    return retval;
                }
            } else {
                IsCustomConfigFile = true;
            }

            // Cleared before parsing, so a file that fails to load leaves no stale names for the
            // next save.
            SettingsPresentInConfigFile = new string[] { };

            Configuration config;
            IDictionary customSettingsDictionary; // local dictionary that holds settings from custom config file

            try {
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = customConfig;
                // open mapped config
                config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

                // Retrieving the GroupName
                string groupName = settingsToPopulate.Context[GROUPNAME].ToString();
                // A file without the userSettings group or the named section makes the lookups
                // below throw; the exception is caught and reported as a failed load.
                ConfigurationSectionGroup userSettingsGroup = config.GetSectionGroup(USERSETTINGS);
                ConfigurationSection section = userSettingsGroup.Sections[groupName];
                UserSettingsGroup userGroup = (UserSettingsGroup)userSettingsGroup;
                var clientSettingsSection = (ClientSettingsSection)section;
                var settings = clientSettingsSection.Settings;
                
                // dictionary that will hold the complete set of customSettings from custom config file
                customSettingsDictionary = new Hashtable();

                // get type of setting (string, bool, etc) and its value and put it in a dictionary
                foreach (SettingElement setting in clientSettingsSection.Settings) {
                    // Values are stored unparsed and keyed by name; turning them into typed values
                    // needs the matching SettingsProperty, which happens only for custom files.
                    customSettingsDictionary[setting.Name] = new SettingNode(setting.SerializeAs, setting.Value.ValueXml);
                }

                // Place settings from XML config file in SettingsPresentInConfigFile
                SettingsPresentInConfigFile = new string[customSettingsDictionary.Keys.Count];
                // Names are recorded for the default file too, so SaveSettings will rewrite every
                // setting that file held.
                customSettingsDictionary.Keys.CopyTo(SettingsPresentInConfigFile, 0);

                // Only a custom file's values are copied into the settings; for the default file
                // just the names are kept.
                if (IsCustomConfigFile)
                    ReplaceAppSettingsPropertyValuesWithCustomConfigValues( settingsToPopulate, customSettingsDictionary);

                ConfigFile = customConfig; // success
            } catch (Exception e) {
                LastErrorMsg = e.Message;
                retval = false;
            }
            return retval;
        }

        //
        // ReplaceAppSettingsPropertyValuesWithCustomConfigValues
        //
        private void ReplaceAppSettingsPropertyValuesWithCustomConfigValues(Properties.Settings appSettings, IDictionary customSettingsDictionary) {
            // Collection of values parsed from config file
            SettingsPropertyValueCollection configPropertyValues = GetCollectionOfAppSettingsFromCustomConfigDictionary( appSettings, customSettingsDictionary);

            // Replace PropertyValue's values
            if (appSettings.PropertyValues.Count == 0) {
                // When the settings hold no values yet, every parsed value is added as it stands.
                foreach (SettingsPropertyValue valPar in configPropertyValues) {
                    appSettings.PropertyValues.Add(valPar);
                }
            } else {  // Replace PropertyValue's values only if property is found in configPropertyValues
                // Otherwise each existing value is matched by name. A match takes the file value
                // and is marked dirty, so SaveSettings writes it back. IsDirty is reset on each
                // inner pass, so when the file supplied any values, every unmatched setting ends
                // up not dirty. Example: the file holds only A; A becomes dirty with its file
                // value, and a user-changed B is no longer dirty. With no file values the inner
                // loop never runs and the flags stay as they were.
                foreach (SettingsPropertyValue valC in appSettings.PropertyValues) {
                    foreach (SettingsPropertyValue valCC in configPropertyValues) {
                        valC.IsDirty = false;
                        if (valC.Name == valCC.Property.Name) {
                            valC.IsDirty = true;
                            // Reading PropertyValue converts the string in SerializedValue to the
                            // property's type.
                            valC.PropertyValue = valCC.PropertyValue;
                            break;
                        }
                    }
                }
            }
        }

        //
        // GetCollectionOfAppSettingsFromCustomConfigDictionary
        //
        private SettingsPropertyValueCollection GetCollectionOfAppSettingsFromCustomConfigDictionary(Properties.Settings appSettings, IDictionary customSettingsDictionary) {
            // Collects one value for each defined setting that the file also names; file entries
            // with no matching property are ignored. Each value carries the file's text as
            // SerializedValue, unescaped for string settings to undo SerializeToXmlElement, while
            // XML-serialised values keep their inner markup.
            SettingsPropertyValueCollection collectionOfAppSettingsFromCustomConfigDictionary = new SettingsPropertyValueCollection();

            // we are concerned only about the settings of Properties.Settings.Default
            //    which are available in customSettings (custom config file)
            foreach (SettingsProperty setting in appSettings.Properties) {
                if (customSettingsDictionary.Contains(setting.Name)) {
                    SettingNode settingParsed = (SettingNode)customSettingsDictionary[setting.Name];

                    string strValue = settingParsed.Value.InnerXml;
                    if (settingParsed.SerializeAs == SettingsSerializeAs.String)
                        strValue = Escaper.Unescape(strValue);

                    // create -- plug values for Getting operation
                    SettingsPropertyValue customProp = new SettingsPropertyValue(setting);
                    customProp.SerializedValue = strValue;
                    collectionOfAppSettingsFromCustomConfigDictionary.Add(customProp);
                }
            }

            return collectionOfAppSettingsFromCustomConfigDictionary;
        }

        //
        // SaveSettings - save in the given config file.
        //
        private bool SaveSettings(string customConfig) {
            // Writes to the given path exactly as passed, creating the file if it is absent, with
            // no fallback to the default file.
            Properties.Settings settingsToPopulate = Properties.Settings.Default;

            bool retval = true;

            bool haveBackup = false;
            try {
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = customConfig;

                // prepare for saving config file; save backup about the original config file (we don't want to destroy a running show if things fail)
                // attention, we put a .bak here to save only the last backup. If user changes only configs, and ImagePal gets closed before having a chance to cleanup the backups (.bak and .date_stamp.bak), the user might find .date_stamp.bak files lying around
                if (File.Exists(customConfig)) {
                    // An earlier backup is first renamed with a timestamp, since File.Move throws
                    // when the .bak target already exists.
                    if (File.Exists(customConfig + ".bak"))
                        File.Move(customConfig + ".bak", customConfig + DateTime.Now.ToString(".yyyyMMdd.hhmmss") + ".bak");

                    // With the original moved aside, the configuration opened below starts empty,
                    // so the saved file holds just the userSettings group built here.
                    File.Move(customConfig, customConfig + ".bak");
                    haveBackup = true;
                }

                // open mapped config
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap,
                                                                                       ConfigurationUserLevel.None);

                string groupName = settingsToPopulate.Context[GROUPNAME].ToString();

                // add new section:
                UserSettingsGroup userSettingsGroup = new UserSettingsGroup();
                ClientSettingsSection clientSettingsSection = new ClientSettingsSection();
                clientSettingsSection.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                clientSettingsSection.SectionInformation.RequirePermission = false; // it's user settings => permission not needed
                config.SectionGroups.Add(USERSETTINGS, userSettingsGroup);
                userSettingsGroup.Sections.Add(groupName, clientSettingsSection);

                /* Write into the config file:
                 * -> settings changed by the user (IsDirty == true), unless they are private
                 * -> settings that were already present in the loaded config file
                 */
                foreach (SettingsPropertyValue valC in settingsToPopulate.PropertyValues) {
                    // Settings listed in NeverWriteSettings are skipped even when they are dirty
                    // or were present in the loaded file.
                    if (NeverWriteSettings.Contains(valC.Property.Name) )
                        continue; // this is not a setting we want to save

                    // A setting is written when it was changed and is not private, or when the
                    // loaded file already held it. Example: a changed HPSign is skipped unless the
                    // file had it; an unchanged DownloadFolder is written only if the file had it.
                    if (!(valC.IsDirty && !PrivateSettings.Contains(valC.Property.Name)) && !SettingsPresentInConfigFile.Contains(valC.Property.Name))
                        continue;// no need to save it

                    //
                    // Save setting
                    //
                    SettingElement newSetting = new SettingElement(valC.Property.Name, valC.Property.SerializeAs);
                    SettingValueElement newSettingsValueElem = new SettingValueElement();

                    newSettingsValueElem.ValueXml = SerializeToXmlElement(valC.Property, valC);
                    newSetting.Value = newSettingsValueElem;
                    clientSettingsSection.Settings.Add(newSetting);
                }

                // Any exception up to and including this save marks the whole save as failed.
                config.Save();
            } catch (Exception e) {
                LastErrorMsg = e.Message;
                retval = false;
            }

            // On success the backup is deleted; on failure the partly written file is removed and
            // the backup is moved back into place.
            if (haveBackup) {
                try {
                    if (retval) {// okay, success
                        File.Delete(customConfig + ".bak");
                    } else {                        // we have an error, move back things as they are
                        File.Delete(customConfig);
                        File.Move(customConfig + ".bak", customConfig);
                    }
                }
                catch {
                    ; // unimportant, we may have not copied anything
                }
            }

            return retval;
        }

        /// <summary>
        /// Writes to ConfigFile, which is the default file's path when nothing else was loaded.
        /// </summary>
        public bool Save() {
            return SaveSettings(ConfigFile);
        }

        /// <summary>
        /// ConfigFile, the custom flag and the window title change only after the write succeeds.
        /// </summary>
        public bool SaveToUserNamedFile(string filename) {
            bool retval = SaveSettings(filename);
            if (retval) {
                ConfigFile = filename; // If the save fails, cfg has to continue to refer to the previous settings file

                IsCustomConfigFile = true;

                ((MainWindow)System.Windows.Application.Current.MainWindow).UpdateAppTitle();
            }
            return retval;
        }

        /// <summary>
        /// Clearing every dirty flag means the next save writes only the names recorded from the
        /// loaded file.
        /// </summary>
        public void Clean() {
            foreach (SettingsPropertyValue propVal in Properties.Settings.Default.PropertyValues)
                propVal.IsDirty = false;
        }

        #region Product category downloads
        private string _DefaultConfigFile = null;
        /// <summary>
        /// Cached path of the configuration file beside the executing assembly; for example,
        /// C:\App\tool.exe gives C:\App\tool.exe.config.
        /// </summary>
        public string DefaultConfigFile {
            get {
                if (string.IsNullOrEmpty(_DefaultConfigFile)) {
                    _DefaultConfigFile = System.Reflection.Assembly.GetExecutingAssembly().Location + ".config";
                }
                return _DefaultConfigFile;
            }
        }

        // User-friendly path naming, DownloadFolder settings
        public string DownloadFolder(SolutionSoftpaq softpaq, string customUserDownloadFolder = null, bool createFolderPath = true) {
            // The base folder is the caller's folder when one is given, else the DownloadFolder
            // setting.
            string downloadFolder = string.IsNullOrWhiteSpace(customUserDownloadFolder) ? Properties.Settings.Default.DownloadFolder : customUserDownloadFolder;
            char[] invalidChars = Softpaq.InvalidSoftpaqFolderNameChars;
            // SCAN and REPORT ignore per-product and per-package subfolders; they use the caller's
            // folder unless the folder came from the command line.
            if (TRBase.WorkFlow == WorkFlow.SCAN || TRBase.WorkFlow == WorkFlow.REPORT) {
                // Always download in  customUserDownloadFolder; for SCAN/REPORT
                downloadFolder = customUserDownloadFolder;
                if (IsDownloadFolderFromCmdLine) downloadFolder = Properties.Settings.Default.DownloadFolder;  // But when given from CLI, honor DownLoadFolder selection
            } else {
                // Other workflows nest the product name, then either the package's own
                // DownloadSubFolder or, under SeparateFoldersByNames, its name, each with
                // InvalidSoftpaqFolderNameChars removed. Example: base D:\dl, product X and name Y
                // under SeparateFoldersByNames give D:\dl\X\Y.
                if (Properties.Settings.Default.DownloadFolderAppendProductName && !string.IsNullOrEmpty(CurrentProductName)) {
                    downloadFolder = Path.Combine(downloadFolder, 
                                                   new string(CurrentProductName.Where(c => !invalidChars.Contains(c)).ToArray()) );
                }

                if (softpaq != null) { // is a valid softpaq
                    if (!string.IsNullOrWhiteSpace(softpaq.DownloadSubFolder)) {
                        downloadFolder = Path.Combine(downloadFolder,
                                new string(softpaq.DownloadSubFolder.Where(c => !invalidChars.Contains(c)).ToArray()));
                    } else {
                        if (Properties.Settings.Default.DownloadOption == (uint)DownloadOption.SeparateFoldersByNames &&
                           !string.IsNullOrEmpty(softpaq.Info.Name)) {
                            // Filter name
                            downloadFolder = Path.Combine(downloadFolder,
                                new string(softpaq.Info.Name.Where(c => !invalidChars.Contains(c)).ToArray()));
                        }
                    }
                }
            }

            // Passing false only computes the path; several methods here do so to derive other
            // folders without creating them.
            if (createFolderPath) Directory.CreateDirectory(downloadFolder);
            return downloadFolder;
        }

        // User-friendly path naming, UnpackFolder settings
        public string UnpackFolder(SolutionSoftpaq softpaq, string customUserUnpackFolder = null, bool createFolderPath = true, string customUserDownloadFolder = null) {
            // custom...Folder always wins
            string FolderUnpack = customUserUnpackFolder;
            // Stored as a number in the settings and cast to the layout enum.
            var UnpackSeparateOption = (UnpackOption)Properties.Settings.Default.UnpackOption;
            if (TRBase.WorkFlow == WorkFlow.SCAN || TRBase.WorkFlow == WorkFlow.REPORT) {
                // SCAN/REPORT always use the legacy unpack layout
                UnpackSeparateOption = UnpackOption.LegacyHPIA; 
            }
            // Without a caller folder, legacy layouts unpack beside the downloads by reusing
            // DownloadFolder without creating it, unless the unpack folder came from the command
            // line. Other layouts use the UnpackFolder setting. The flag is read from the shared
            // Default instance.
            if (string.IsNullOrWhiteSpace(FolderUnpack) ) {
                if (!Default.IsUnpackFolderFromCmdLine &&
                    (UnpackSeparateOption == UnpackOption.Legacy || UnpackSeparateOption == UnpackOption.LegacyHPIA)) {
                    FolderUnpack = DownloadFolder(softpaq, customUserDownloadFolder, false);
                } else {
                    FolderUnpack = Properties.Settings.Default.UnpackFolder;
                }
            }

            // Package subfolders are added only for a package that has an Id and is not a
            // SolutionCustom; otherwise the base folder is returned.
            if (softpaq != null && !string.IsNullOrEmpty(softpaq.Info.Id) && !(softpaq is SolutionCustom)) {
                char[] invalidChars = Softpaq.InvalidSoftpaqFolderNameChars;
                string SoftpaqFoldername = string.IsNullOrWhiteSpace(softpaq.Info.Name)     ?string.Empty : 
                        new string(softpaq.Info.Name.Where(c => !invalidChars.Contains(c)).ToArray() );
                string CategoryFoldername= string.IsNullOrWhiteSpace(softpaq.Info.Category) ?string.Empty : 
                        new string(softpaq.Info.Category.Where(c => !invalidChars.Contains(c)).ToArray() );

                // A package with its own DownloadSubFolder unpacks under the plain download folder
                // plus that subfolder, and the layout is forced to LegacyHPIA.
                if (!string.IsNullOrWhiteSpace(softpaq.DownloadSubFolder)) {
                    FolderUnpack = Path.Combine(DownloadFolder(null, customUserDownloadFolder, false), softpaq.DownloadSubFolder);
                    UnpackSeparateOption = UnpackOption.LegacyHPIA;
                }

                /*UnpackFolder/ID*/
                if (UnpackSeparateOption == UnpackOption.Legacy) {
                    // Legacy gives base\Id; for example, base U and Id sp1 give U\sp1.
                    FolderUnpack = Path.Combine(FolderUnpack, softpaq.Info.Id);
                /*UnpackFolder/Category/ID*/
                } else if (UnpackSeparateOption == UnpackOption.SeparateBySoftpaqIDs) {
                    // The category is used unfiltered here, unlike in the names-based layout
                    // below.
                    if (!string.IsNullOrEmpty(softpaq.Info.Category)) {
                        FolderUnpack = Path.Combine(FolderUnpack, softpaq.Info.Category);
                    }
                    FolderUnpack = Path.Combine(FolderUnpack, softpaq.Info.Id);
                } else
                /*UnpackFolder/Category/name/ID*/
                if (UnpackSeparateOption == UnpackOption.SeparateFoldersBySoftpaqNames) {
                    // The filtered category and name are each skipped when empty, so a package
                    // with neither gives base\Id.
                    if (!string.IsNullOrEmpty(CategoryFoldername)) {
                        FolderUnpack = Path.Combine(FolderUnpack, CategoryFoldername);
                    }
                    if (!string.IsNullOrEmpty(SoftpaqFoldername)) {
                        FolderUnpack = Path.Combine(FolderUnpack, SoftpaqFoldername);
                    }
                    FolderUnpack = Path.Combine(FolderUnpack, softpaq.Info.Id);
                /*UnpackFolder/sp12345-NameOfApplic*/
                } else if (UnpackSeparateOption == UnpackOption.LegacyHPIA && !string.IsNullOrEmpty(SoftpaqFoldername)) {
                    // Appends a folder built from the Id and filtered name by
                    // Softpaq.ExtractedFolderNameFormatted; with an empty name nothing is
                    // appended.
                    FolderUnpack = Path.Combine(FolderUnpack, 
                        Softpaq.ExtractedFolderNameFormatted(softpaq.Info.Id, SoftpaqFoldername));
                }
            }
        
            if (createFolderPath) Directory.CreateDirectory(FolderUnpack);
            return FolderUnpack;
        }

        // Log folder default
        public bool GetLogFolder(out string logFolder, bool createFolderPath = true) {
            // The LogFolder setting comes first; when it is empty the report folder is used,
            // resolved with the effective download fallback and not created there.
            logFolder = Properties.Settings.Default.LogFolder;
            if (string.IsNullOrEmpty(logFolder))
                if (!GetReportFolder(out logFolder, true, false)) return false;
            if (!createFolderPath) return true;

            try {
                Directory.CreateDirectory(logFolder);
            } catch {
                // A log folder that cannot be created ends the application with
                // GENERIC_ERROR_OPERATION_FAILED.
                Logger.Default.WriteLine("Failed to create log folder '{0}'", logFolder);
                PopupMsg.ExitApp(ExitCode.GENERIC_ERROR_OPERATION_FAILED);
                return false;
            }
            return true;
        }

        public bool GetReportFolder(out string sReportFolder, 
                                    bool useEffectiveDownloadFolder, bool createFolderPath = true, string effectiveDownloadFolder = null) {
            bool retval = true;
            // Resolution order is the ReportFolder setting, then the DownloadFolder setting. With
            // useEffectiveDownloadFolder, the given effective folder, or the shell download folder
            // when none is given, replaces that fallback. A ReportFilePath setting overrides all
            // of these with its directory.
            sReportFolder = Properties.Settings.Default.ReportFolder;
            if (string.IsNullOrEmpty(sReportFolder)) {
                // fallback to DownloadFolder setting
                sReportFolder = Properties.Settings.Default.DownloadFolder;
                // Without useEffectiveDownloadFolder, an empty ReportFolder returns false while
                // still handing back the DownloadFolder setting.
                if (useEffectiveDownloadFolder) {
                    // use fallback if not predefined
                        sReportFolder = string.IsNullOrEmpty(effectiveDownloadFolder) ? FileDialog.ShellDownloadFolder : effectiveDownloadFolder;
                } else
                    retval = false; // nothing defined
            }
            // if not empty use directory
            if (!string.IsNullOrEmpty(Properties.Settings.Default.ReportFilePath))
                try {
                    // A path that FileInfo rejects throws, and the empty catch keeps the earlier
                    // choice.
                    FileInfo fi = new FileInfo(Properties.Settings.Default.ReportFilePath);
                    sReportFolder = fi.DirectoryName;
                    retval = true;
                } catch { }
            
            if (!string.IsNullOrEmpty(sReportFolder) && createFolderPath) { // create only if asked
                try {
                    Directory.CreateDirectory(sReportFolder);
                } catch { }
                // Creation errors are ignored and judged by whether the folder exists afterwards;
                // a missing folder ends the application.
                if (!Directory.Exists(sReportFolder)) {
                    Logger.Default.WriteLine("Failed to create output folder '{0}'", sReportFolder);
                    PopupMsg.ExitApp(ExitCode.GENERIC_ERROR_OPERATION_FAILED);
                    retval = false;
                }
            }

            return retval;
        }

        // Report folder default
        public string ReportFilename(ImagePal.Interfaces.IWorkflowCtrl workflow) {
            // The name comes from the product name, or the system ID when that is blank, with
            // invalid file-name characters removed.
            string name = workflow.TargetInfo.ProductName.Trim();
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();

            if (string.IsNullOrEmpty(name)) name = workflow.TargetInfo.SystemID.Trim();
            name = new string(name.Where(c => !invalidChars.Contains(c)).ToArray());

            if (!string.IsNullOrEmpty(Properties.Settings.Default.ReportFilePath))
                try {
                    FileInfo fi = new FileInfo(Properties.Settings.Default.ReportFilePath);
                    // A ReportFilePath setting replaces the name with its file name minus the
                    // extension, so C:\r\out.html gives out; a name such as .html that is only an
                    // extension falls back to the workflow's default report name.
                    name = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
                    if (string.IsNullOrEmpty(name)) name = workflow.DefaultReportName();
                } catch { }

            return name;
        }

        // Result folder
        public string ResultFilePath(string downloadFolder, out string effectiveDownloadFolder, bool createFolderPath = true,  
                                     bool useDefaultDownloadFolder = false) {
            // The effective download folder is computed without creating it and handed back both
            // to the caller and to the report-folder fallback.
            effectiveDownloadFolder = DownloadFolder(null, downloadFolder, false); // valid download folder
            string path = Path.Combine(effectiveDownloadFolder, string.Format("{0} ({1}){2}", REPORT_HTML_FILENAME, DateTime.Now.ToString(FILENAME_DATETIME_FORMAT), REPORT_HTML_FILENAME_EXT));

            if (!string.IsNullOrEmpty(Properties.Settings.Default.ResultFilePath))
                try {
                    FileInfo fi = new FileInfo(Properties.Settings.Default.ResultFilePath);
                    if(createFolderPath) try {
                        Directory.CreateDirectory(fi.DirectoryName);
                    } catch { }
                    // A ResultFilePath setting wins: its folder is created on request and its
                    // extension replaced, so C:\r\res.txt gives C:\r\res.html. A setting FileInfo
                    // rejects keeps the default path.
                    path = Path.Combine(fi.DirectoryName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + REPORT_HTML_FILENAME_EXT);
                } catch { }
            else {
                string folder;
                // Otherwise the report folder is used when GetReportFolder succeeds; a false
                // result keeps the path in the effective download folder.
                if (GetReportFolder(out folder, useDefaultDownloadFolder, createFolderPath, effectiveDownloadFolder))
                    path = Path.Combine(folder, string.Format("{0} ({1}){2}", REPORT_HTML_FILENAME, DateTime.Now.ToString(FILENAME_DATETIME_FORMAT), REPORT_HTML_FILENAME_EXT));
            }
            return path;
        }

        public string InstallAllFilePath(string downloadFolder, out string effectiveDownloadFolder) {
            // the install all path is created from the effectiveDownloadFolder
            effectiveDownloadFolder = DownloadFolder(null, downloadFolder, false);
            return Path.Combine(effectiveDownloadFolder, INSTALL_ALL_CMD_FILENAME + INSTALL_ALL_CMD_FILENAME_EXT);
        }
        #endregion

        // Preserve SPList download/unpack folders
        public void SPListFolders(out string sDownloadFolder, out string sUnpackFolder, bool createFolderPath = true) {
            sDownloadFolder = null;
            // A command-line download folder wins; otherwise SP lists go to SWDownload under the
            // program data folder.
            if (Default.IsDownloadFolderFromCmdLine)
                sDownloadFolder = AppParam.DownloadFolderForSPList;
            else {
                sDownloadFolder = Path.Combine(ProgramDataFolder(), "SWDownload");
            }
            if (createFolderPath) Directory.CreateDirectory(sDownloadFolder);

            sUnpackFolder = null;
            // sUnpackFolder same as DownloadFolder if not specified However if the CLI parameter specifies it explicitly use it
            if (Default.IsUnpackFolderFromCmdLine) {
                sUnpackFolder = AppParam.UnpackFolderForSPList;
                if (createFolderPath) Directory.CreateDirectory(sUnpackFolder);
            } else
                sUnpackFolder = sDownloadFolder;
        }

        #region ProgramData
        string _ProgramDataFolder = null;

        public string ProgramDataFolder(bool createFolderPath = false) {
            // Resolved once from the common application data folder and cached; the folder is
            // created only on request.
            if (_ProgramDataFolder == null) {
                string CommonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                _ProgramDataFolder = Path.Combine(CommonAppData, @"SampleVendor\Deployment Helper");
            }
            if (createFolderPath) Directory.CreateDirectory(_ProgramDataFolder);
            return _ProgramDataFolder;
        }

        #endregion
        // Singleton
        public static CfgSettings Default = new CfgSettings();

        /// <summary>
        /// Scope that forces a single download folder and the Legacy unpack layout for the path
        /// methods while it lives, keeping the previous options; the originals return only on
        /// Dispose, so use it in a using block.
        /// </summary>
        public class GetDrivers : IDisposable {

            private readonly DownloadOption    _origDownloadOption;
            private readonly UnpackOption      _origUnpackOption;

            public GetDrivers() {
                _origDownloadOption    = (DownloadOption)Properties.Settings.Default.DownloadOption;
                _origUnpackOption      = (UnpackOption)  Properties.Settings.Default.UnpackOption;
                Properties.Settings.Default.DownloadOption = (uint)DownloadOption.SingleFolder;
                Properties.Settings.Default.UnpackOption    = (uint)UnpackOption.Legacy;
            }

            #region IDisposable Support
            private bool _disposedValue = false; // To detect redundant calls

            /// <summary>
            /// Restores the saved options once, and later calls do nothing; with no finalizer, the
            /// branch taken when disposing is false restores nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing) {
                if (!_disposedValue) {
                    if (disposing) {
                        Properties.Settings.Default.DownloadOption = (uint)_origDownloadOption;
                        Properties.Settings.Default.UnpackOption   = (uint)_origUnpackOption;
                    }

                    _disposedValue = true;
                }
            }

            public void Dispose() {
                Dispose(true);
            }
            #endregion
        }

        /// <summary>
        /// Stored in the DownloadOption setting as unsigned integers; SeparateFoldersByNames makes
        /// DownloadFolder add a per-package name folder.
        /// </summary>
        public enum DownloadOption : int
        {
            SingleFolder = 0,
            SeparateFoldersByNames = 1
        }

        /// <summary>
        /// Stored in the UnpackOption setting; each value selects a layout in UnpackFolder: Id,
        /// Category\Id, Category\Name\Id, or the formatted Id-name folder.
        /// </summary>
        public enum UnpackOption : int
        {
            Legacy = 0,
            SeparateBySoftpaqIDs = 1,
            SeparateFoldersBySoftpaqNames = 2,
            LegacyHPIA = 3
        }

        public enum ServerOption: int
        {
            HPFTPSite = 0,
            CustomServer = 1,
            FileShareServer = 2
        }

        public enum LogonType: int
        {
            Anonymous = 0,
            Normal = 1
        }

        public enum ProxyOption: int
        {
            DirectConnection = 0,
            SettingsFromIE = 1,
            Custom = 2
        }
    }
}
