/*
 * Parses command-line switches into the shared Properties.Settings.Default values and the static
 * members of AppParam, then checks that the resulting combination is usable. The constructor loads
 * the config file named by /File: first, so every later switch overrides it. It then sends each
 * argument through a chain of parsers, and the first parser that recognizes an argument consumes
 * it; arguments no parser recognizes are silently ignored. ParseParameters must run next to
 * rebuild Operation, Action and the category, selection and install-type arrays from the string
 * settings. VerifyParameters runs last, rejecting invalid combinations and filling a few defaults.
 * All results live in static members, so they are shared process-wide rather than per instance.
 */
namespace ImagePal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using ImageInfo;
    using static ImageInfo.RecommendationsAnalysis;
    using static ImageInfo.Solutions;

    internal class AppParam
    {
        /// <summary>
        /// Tokens recognized inside the comma-separated Category, Selection and InstallType lists:
        /// "all" adds every eligible member, a leading '+' adds the named member and a leading '-'
        /// removes it.
        /// </summary>
        public static readonly string ALL = "all";
        public static readonly char ADD = '+';
        public static readonly char REMOVE = '-';
        /// <summary>
        /// Names compared case-insensitively with the Operation and Action string settings in
        /// ParseOperation and ParseAction; the shortcut switches write these same strings so that
        /// the later parse arrives at the same enum values.
        /// </summary>
        public static readonly string STR_OPERATION_ANALYZE = "Analyze";
        public static readonly string STR_OPERAITON_DOWNLOADSOFTPAQS = "DownloadSoftpaqs";
        public static readonly string STR_ACTION_DOWNLOAD = "Download";
        public static readonly string STR_ACTION_LIST = "List";
        public static readonly string STR_ACTION_AUTOREPORT = "AutoReport";
        public static readonly string STR_ACTION_EXTRACT = "Extract";
        public static readonly string STR_ACTION_INSTALL = "Install";
        public static readonly string STR_ACTION_UPDATECVA = "UpdateCVA";

        /// <summary>
        /// None means no mode was chosen; VerifyParameters turns None into SelectLatest for
        /// DownloadSoftpaqs and rejects any other mode when the operation is not DownloadSoftpaqs.
        /// </summary>
        public enum DownloadSoftpaqMode
        {
            None = 0,
            SelectUpdate,
            SelectLatest
        };

        /// <summary>
        /// Parsed from the InstallType list; the "all" token adds every member except None.
        /// </summary>
        public enum InstallType
        {
            All,
            None,
            AutoInstallable,
            InfInstallable
        }

        /// <summary>
        /// Set early by /SPList and the shortcut switches, then always recomputed by ParseOperation
        /// from the Operation string setting.
        /// </summary>
        public static WorkFlow Operation { get; private set; }

        public static JobOperation Action { get; private set; }

        /// <summary>
        /// Stays null until ParseCategory completes without meeting an unknown name; a null value
        /// fails VerifyParameters in silent mode.
        /// </summary>
        public static RecommendationCategory[] Categories { get; private set; }

        /// <summary>
        /// Can be seeded with Critical by /SELECTCRITICAL before ParseSelection merges in the
        /// Selection list.
        /// </summary>
        public static SelectComponentsOption[] Selections { get; private set; }

        public static InstallType[] InstallTypes { get; private set; }

        public static string SPListFile { get; private set; }

        /// <summary>
        /// Null unless /Uwp: is given with yes or no (case-insensitive); any other value leaves it
        /// unchanged.
        /// </summary>
        public static bool? Uwp { get; private set; }

        public static string OfflineModeRepositoryPath { get; private set; }

        public static DownloadSoftpaqMode SoftpaqDownloadMode { get; private set; }

        /// <summary>
        /// Created from the text after /ipc: and cleared by InitIPC.
        /// </summary>
        public static InterProc IPC { get; private set; }

        public static string SPPathToVerify { get; private set; }

        /// <summary>
        /// Download folder given on the command line, kept here because the constructor restores
        /// the setting to OrigDownloadFolder when /SPList is used.
        /// </summary>
        public static string DownloadFolderForSPList;

        /// <summary>
        /// Value of the DownloadFolder setting just before a command-line folder overwrote it.
        /// </summary>
        public static string OrigDownloadFolder;

        /// <summary>
        /// Unpack folder given on the command line, kept for the /SPList case in the same way as
        /// DownloadFolderForSPList.
        /// </summary>
        public static string UnpackFolderForSPList;

        public static string OrigUnpackFolder;

        public static string CustomConfig { get; private set; }

        /// <summary>
        /// Set by /FTPURL and cleared by /HTTPURL, so whichever of the two comes last decides; it
        /// is applied to UseFTP only after all arguments are parsed.
        /// </summary>
        private bool _preferFtp;

        public AppParam(string[] args)
        {
            // First pass only finds the config file; break keeps the first /File: if several are
            // given.
            foreach (string orig in args)
            {
                string arg = CleanArg(orig);
                if (arg.StartsWith(@"/File:", StringComparison.CurrentCultureIgnoreCase))
                {
                    CustomConfig = arg.Substring(6);
                    break;
                }
            }
            // Settings load before the second pass, so command-line values overwrite values from
            // the config file instead of being replaced by them.
            CfgSettings.Default.LoadSettings(CustomConfig);

            // Order of the chain matters only for arguments that more than one parser could
            // accept; each parser returns true only when it has consumed the argument.
            foreach (string orig in args)
            {
                string arg = CleanArg(orig);
                if (ParseParamIPC(arg)) { continue; }
                if (ParseParamBool(arg)) { continue; }
                if (ParseParamString(arg)) { continue; }
                if (ParseParamUrl(arg)) { continue; }
                if (ParseParamInt(arg)) { continue;  }
                if (ParseParamSDM(arg)) { continue; }
            }

            // A false value does not clear UseFTP, so a /UseFTP switch or config value still
            // applies after a later /HTTPURL.
            if (_preferFtp)
            {
                Properties.Settings.Default.UseFTP = true;
            }
            // The AWS bucket (/AWSBucket: or the config file) that relative downloads go to.
            DownloadJobAWS.DefaultBucket = Properties.Settings.Default.AWSBucket2;

            // With /SPList the persistent folder settings go back to their earlier values, while
            // the command-line folders stay available in the ForSPList fields; doing this after
            // the loop makes it work whatever the argument order.
            if (!String.IsNullOrEmpty(SPListFile))
            {
                if (DownloadFolderForSPList != null) { Properties.Settings.Default.DownloadFolder = OrigDownloadFolder; }
                if (UnpackFolderForSPList != null) { Properties.Settings.Default.UnpackFolder = OrigUnpackFolder; }
            }

            CfgSettings.Default.Clean();
        }

        /// <summary>
        /// Clears the channel created by /ipc:.
        /// </summary>
        public static void InitIPC()
        {
            IPC = null;
        }

        /// <summary>
        /// Strips exactly one pair of surrounding single quotes, e.g. 'C:\My Dir' becomes C:\My
        /// Dir; other quotes are left in place.
        /// </summary>
        private string CleanArg(string arg)
        {
            // modern powershell will double quote like "'XXX XXX'" if
            // an argument contains spaces
            if (arg.StartsWith("'") && arg.EndsWith("'"))
            {
                return arg.Substring(1, arg.Length - 2);
            }
            return arg;
        }

        /// <summary>
        /// Handles switches that take no value and must match the whole argument, ignoring case;
        /// each one can only turn a setting on, never off.
        /// </summary>
        private bool ParseParamBool(string arg)
        {
            bool bRet = true;
            if (String.Compare(arg, "/UseLocalKB", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.UseLocalKB = true;
            }
            else if (String.Compare(arg, "/UseFTP", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.UseFTP = true;
            }
            else if (String.Compare(arg, "/UseAWS", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.UseAWS = true;
            }
            else if (String.Compare(arg, "/UseLocalRef", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.UseLocalRef = true;
            }
            else if (String.Compare(arg, "/AllowHPDotComAsTarget", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.AllowHPDotComAsTarget = true;
            }
            else if (String.Compare(arg, "/Debug", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Debug = true;
            }
            else if (String.Compare(arg, "/SkipBIOSSettings", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.SkipBIOSSettings = true;
            }
            else if (String.Compare(arg, "/ForceUpdateAvailable", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.ForceUpdateAvailable = true;
            }
            else if (String.Compare(arg, "/ForceAWSAPI", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.ForceAWSAPI = true;
            }
            else if (String.Compare(arg, "/Silent", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Silent = true;
            }
            else if (String.Compare(arg, "/Noninteractive", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Noninteractive also forces Silent, so VerifyParameters applies its silent-mode
                // checks.
                Properties.Settings.Default.Noninteractive = true;
                Properties.Settings.Default.Silent = true;
            }
            else if (String.Compare(arg, "/Log", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Log = true;
            }
            else { bRet = false; }
            return bRet;
        }

        /// <summary>
        /// Handles /Name:value switches whose value is stored as text or resolved as a path;
        /// returns false for unknown names so that the URL and integer parsers still get a chance.
        /// </summary>
        private bool ParseParamString(string arg)
        {
            string[] kvp = arg.Split(':');
            bool bRet = false;
            // looking for KVP
            if (kvp.Length >= 2)
            {
                // The value is everything after the first colon, so Windows paths survive the
                // split: /LogFolder:C:\logs has kvp[0] = "/LogFolder" (10 chars), and
                // Substring(11) yields C:\logs.
                string val = string.Join(string.Empty, arg.Substring(kvp[0].Length + 1 ));
                bRet = true;
                if (arg.StartsWith(@"/Lang:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Lang = val;
                }
                else if (arg.StartsWith(@"/AWSBucket:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.AWSBucket2 = val;
                }
                else if (arg.StartsWith(@"/ProxyUser:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ProxyUser = val;
                }
                else if (arg.StartsWith(@"/ProxyPassword:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The proxy password is stored only after passing through
                    // ProtectedString.Encrypt.
                    Properties.Settings.Default.ProxyPassword = ProtectedString.Encrypt(val);
                }
                else if (arg.StartsWith(@"/ProxyDomain:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ProxyDomain = val;
                }
                else if (arg.StartsWith(@"/FTPUser:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.FTPUser = val;
                }
                else if (arg.StartsWith(@"/FTPPassword:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.FTPPassword = val;
                }
                else if (arg.StartsWith(@"/DownloadFolder:", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith(@"/SoftpaqDownloadFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The previous setting is captured before the overwrite so the constructor can
                    // put it back when /SPList is present.
                    OrigDownloadFolder = Properties.Settings.Default.DownloadFolder;
                    val = CheckRelativePath(val);
                    Properties.Settings.Default.DownloadFolder = val;
                    DownloadFolderForSPList = val;
                    CfgSettings.Default.IsDownloadFolderFromCmdLine = true;
                }
                else if (arg.StartsWith(@"/UnpackFolder:", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith(@"/SoftpaqExtractFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    OrigUnpackFolder = Properties.Settings.Default.UnpackFolder;
                    val = CheckRelativePath(val);
                    Properties.Settings.Default.UnpackFolder = val;
                    UnpackFolderForSPList = val;
                    CfgSettings.Default.IsUnpackFolderFromCmdLine = true;
                }
                else if (arg.StartsWith(@"/TargetFile:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.TargetFile = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/Operation:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Operation = val;
                }
                else if (arg.StartsWith(@"/Action:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Action = val;
                }
                else if (arg.StartsWith(@"/Category:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Category = val;
                    CfgSettings.Default.IsCategoryFromCmdLine = true;
                }
                else if (arg.StartsWith(@"/Selection:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Selection = val;
                }
                else if (arg.StartsWith(@"/InstallType:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.InstallType = val;
                }
                else if (arg.StartsWith(@"/ReportFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ReportFolder = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/ReportFilePath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ReportFilePath = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/ResultFilePath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ResultFilePath = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/Instance:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.Instance = val;
                }
                else if (arg.StartsWith(@"/VerifySoftpaq:", StringComparison.CurrentCultureIgnoreCase))
                {
                    SPPathToVerify = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/SPList:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // An SP list implies the DownloadSoftpaqs operation and silent mode; both the
                    // enum and the string setting are set, because ParseOperation later rebuilds
                    // the enum from the string.
                    SPListFile = CheckRelativePath(val);
                    Properties.Settings.Default.Silent = true;
                    Operation = WorkFlow.DownloadSoftpaqs;
                    Properties.Settings.Default.Operation = STR_OPERAITON_DOWNLOADSOFTPAQS;
                }
                else if (arg.StartsWith(@"/BIOSPwdFile:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.BIOSPwdFile = CheckRelativePath(val);
                }
                else if (arg.StartsWith(@"/Uwp:", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (String.Compare(val, "yes", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Uwp = true;
                    }
                    else if (String.Compare(val, "no", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Uwp = false;
                    }
                }
                else if (arg.StartsWith(@"/LogFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Giving a log folder also turns logging on.
                    Properties.Settings.Default.LogFolder = CheckRelativePath(val);
                    Properties.Settings.Default.Log = true;
                }
                else if (arg.StartsWith(@"/OfflineMode:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Offline mode stores the repository path in both the setting and
                    // OfflineModeRepositoryPath, which VerifyParameters uses to check that the
                    // expected subfolders exist.
                    val = CheckRelativePath(val);
                    Properties.Settings.Default.OfflineRepositoryPath = val;
                    OfflineModeRepositoryPath = val;
                    Properties.Settings.Default.UseRepository = true;
                    Properties.Settings.Default.Silent = true;
                }
                else { bRet = false; }
            }
            return bRet;
        }

        /// <summary>
        /// Only /ProxyPort is handled here; the value after the colon must parse as an unsigned
        /// 32-bit integer, otherwise the argument is not consumed.
        /// </summary>
        private bool ParseParamInt(string arg)
        {
            string[] kvp = arg.Split(':');
            bool bRet = false;
            uint uIntVal;
            if (kvp.Length >= 2 &&
                UInt32.TryParse(string.Join(string.Empty, kvp.Skip(1)), out uIntVal))
            {
                bRet = true;
                if (arg.StartsWith(@"/ProxyPort:", StringComparison.CurrentCultureIgnoreCase))
                {
                    Properties.Settings.Default.ProxyPort = uIntVal;
                }
                else { bRet = false; }
            }
            return bRet;
        }

        /// <summary>
        /// Rebuilds a URL whose own colons were split apart, forcing the scheme for FTP and HTTP
        /// addresses and always ending them with a slash.
        /// </summary>
        private bool ParseParamUrl(string arg)
        {
            string[] kvp = arg.Split(':');
            bool bRet = false;

            // looking for KVP
            if (kvp.Length >= 2)
            {
                bRet = true;
                if (arg.StartsWith(@"/FTPURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    _preferFtp = true;
                    // restore ftp proto & stitch to url
                    if (kvp.Length == 2)
                    {
                        Properties.Settings.Default.FTPURL = @"ftp://" + string.Join(string.Empty, kvp.Skip(1));
                    }
                    // protocol included
                    else if (kvp.Length > 2)
                    {
                        Properties.Settings.Default.FTPURL = @"ftp:" + string.Join(":", kvp.Skip(2));
                    }
                    if (!Properties.Settings.Default.FTPURL.EndsWith(@"/"))
                    {
                        Properties.Settings.Default.FTPURL += @"/";
                    }
                }
                else if (arg.StartsWith(@"/HTTPURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    _preferFtp = false;
                    // restore https proto & stitch to url
                    if (kvp.Length == 2)
                    {
                        Properties.Settings.Default.HTTPURL2 = @"https://" + string.Join(string.Empty, kvp.Skip(1));
                    }
                    // protocol included
                    else if (kvp.Length > 2)
                    {
                        Properties.Settings.Default.HTTPURL2 = @"https:" + string.Join(":", kvp.Skip(2));
                    }
                    if (!Properties.Settings.Default.HTTPURL2.EndsWith(@"/"))
                    {
                        Properties.Settings.Default.HTTPURL2 += @"/";
                    }
                }
                else if (arg.StartsWith(@"/ProxyURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (kvp.Length == 2)
                    {
                        Properties.Settings.Default.ProxyURL = string.Join(string.Empty, kvp.Skip(1));
                    }
                    else if (kvp.Length > 2)
                    {
                        Properties.Settings.Default.ProxyURL = string.Join(":", kvp.Skip(2)).Substring(2);
                    }
                }
                else { bRet = false; }
            }

            return bRet;
        }

        /// <summary>
        /// Runs first in the chain; only the text between the first and second colon names the
        /// channel, so /ipc:abc becomes InterProc("abc").
        /// </summary>
        private bool ParseParamIPC(string arg)
        {
            bool bRet = false;
            if (arg.StartsWith(@"/ipc:", StringComparison.CurrentCultureIgnoreCase))
            {
                string[] pair = arg.Split(':');
                if (pair.Length >= 2)
                {
                    IPC = new InterProc(pair[1]);
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Shortcut switches that each set several values at once; they must match the whole
        /// argument, ignoring case.
        /// </summary>
        private bool ParseParamSDM(string arg)
        {
            bool bRet = true;
            // /AUTO and /AUTOMYPC are identical: analyze, then download and install.
            if (string.Compare(arg, @"/AUTO", StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(arg, @"/AUTOMYPC", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Operation = STR_OPERATION_ANALYZE;
                Operation = WorkFlow.AnalyzeImage;
                Properties.Settings.Default.Action = STR_ACTION_INSTALL;
                Action = JobOperation.DownloadAndInstall;
            }
            else if (string.Compare(arg, @"/AUTOREPORT", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Operation = STR_OPERATION_ANALYZE;
                Operation = WorkFlow.AnalyzeImage;
                // The AutoReport action string is mapped back to JobOperation.List by ParseAction.
                Properties.Settings.Default.Action = STR_ACTION_AUTOREPORT;
                Action = JobOperation.List;
                Properties.Settings.Default.Silent = true;
            }
            else if (String.Compare(arg, @"/DOWNONLY", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Action = STR_ACTION_DOWNLOAD;
                Action = JobOperation.DownloadOnly;
            }
            else if (String.Compare(arg, @"/DOWNUNPACK", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Action = STR_ACTION_EXTRACT;
                Action = JobOperation.DownloadAndExtract;
            }
            else if (String.Compare(arg, @"/DOWNINSTALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Action = STR_ACTION_INSTALL;
                Action = JobOperation.DownloadAndInstall;
            }
            else if (String.Compare(arg, @"/SELECTCRITICAL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // The HashSet round trip merges Critical into any earlier selections without
                // duplicates, so repeating the switch has no further effect.
                if (Selections == null)
                {
                    Selections = new SelectComponentsOption[] { SelectComponentsOption.Critical };
                }
                else
                {
                    Selections = new HashSet<SelectComponentsOption>(Selections) { SelectComponentsOption.Critical }.ToArray();
                }
            }
            else if (String.Compare(arg, @"/SELECTSSMCOMP", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (InstallTypes == null)
                {
                    InstallTypes = new InstallType[] { InstallType.AutoInstallable };
                }
                else
                {
                    InstallTypes = new HashSet<InstallType>(InstallTypes) { InstallType.AutoInstallable }.ToArray();
                }
            }
            else if (String.Compare(arg, @"/SELECTUPDATE", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // /SELECTUPDATE and /SELECTLATEST set the same fields, so the one given last
                // decides the mode.
                Properties.Settings.Default.Operation = STR_OPERAITON_DOWNLOADSOFTPAQS;
                Operation = WorkFlow.DownloadSoftpaqs;
                SoftpaqDownloadMode = DownloadSoftpaqMode.SelectUpdate;
                Properties.Settings.Default.Silent = true;
            }
            else if (String.Compare(arg, @"/SELECTLATEST", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Operation = STR_OPERAITON_DOWNLOADSOFTPAQS;
                Operation = WorkFlow.DownloadSoftpaqs;
                SoftpaqDownloadMode = DownloadSoftpaqMode.SelectLatest;
                Properties.Settings.Default.Silent = true;
            }
            else if (String.Compare(arg, @"/RUNHIDDEN", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Properties.Settings.Default.Silent = true;
            }
            else { bRet = false; }
            return bRet;
        }

        /// <summary>
        /// The string setting is the source of truth: an empty string leaves None, and so does an
        /// unrecognized name, which then fails VerifyParameters in silent mode.
        /// </summary>
        private void ParseOperation()
        {
            Operation = WorkFlow.None;
            if (string.IsNullOrEmpty(Properties.Settings.Default.Operation)) return;
            if (String.Compare(Properties.Settings.Default.Operation, STR_OPERATION_ANALYZE, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Operation = WorkFlow.AnalyzeImage;
            }
            if (String.Compare(Properties.Settings.Default.Operation, STR_OPERAITON_DOWNLOADSOFTPAQS, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Operation = WorkFlow.DownloadSoftpaqs;
            }
        }

        /// <summary>
        /// An empty Action setting defaults to List, while an unrecognized name gives None;
        /// VerifyParameters later replaces the List default with DownloadOnly for DownloadSoftpaqs.
        /// </summary>
        private void ParseAction()
        {
            Action = JobOperation.List;
            if (string.IsNullOrEmpty(Properties.Settings.Default.Action)) return;
            Action = JobOperation.None;
            if ((String.Compare(Properties.Settings.Default.Action, STR_ACTION_LIST, StringComparison.OrdinalIgnoreCase) == 0) ||
                (String.Compare(Properties.Settings.Default.Action, STR_ACTION_AUTOREPORT, StringComparison.OrdinalIgnoreCase) == 0))
            {
                Action = JobOperation.List;
                return;
            }
            if (String.Compare(Properties.Settings.Default.Action, STR_ACTION_DOWNLOAD, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadOnly;
                return;
            }
            if (String.Compare(Properties.Settings.Default.Action, STR_ACTION_EXTRACT, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadAndExtract;
                return;
            }
            if (String.Compare(Properties.Settings.Default.Action, STR_ACTION_INSTALL, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadAndInstall;
                return;
            }
            if (String.Compare(Properties.Settings.Default.Action, STR_ACTION_UPDATECVA, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.UpdateCVA;
                return;
            }
        }

        /// <summary>
        /// Adds every category to the set except None and Total, so "all" never selects those two.
        /// </summary>
        private void ParseCategoryAddAll(IEnumerable<RecommendationCategory> categoryEnums, HashSet<RecommendationCategory> cats)
        {
            foreach (RecommendationCategory enumVal in categoryEnums)
            {
                switch (enumVal)
                {
                    case RecommendationCategory.None:
                    case RecommendationCategory.Total:
                        break;
                    default:
                        cats.Add(enumVal);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the category set from an empty start by applying the comma-separated tokens left
        /// to right; e.g. all,-A (A being a member name) first adds every category except None and
        /// Total, then removes A; an empty setting means all.
        /// </summary>
        private void ParseCategory()
        {
            HashSet<RecommendationCategory> cats = new HashSet<RecommendationCategory>();
            IEnumerable<RecommendationCategory> categoryEnums = Enum.GetValues(typeof(RecommendationCategory)).Cast<RecommendationCategory>();
            if (string.IsNullOrEmpty(Properties.Settings.Default.Category))
            {
                ParseCategoryAddAll(categoryEnums, cats);
            }
            else
            {
                foreach (string catPart in Properties.Settings.Default.Category.Split(','))
                {
                    bool add = true;
                    string val = catPart.Trim();
                    // Empty tokens such as those from "a,,b" are skipped; a token that is only '+'
                    // or '-' becomes empty after the prefix is cut and then fails the name lookup.
                    if (val.Length > 0)
                    {
                        if (val[0] == ADD) { val = val.Substring(1); }
                        else if (val[0] == REMOVE) { val = val.Substring(1); add = false; }
                        if (String.Compare(val, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (add) { ParseCategoryAddAll(categoryEnums, cats); }
                            else { cats.Clear(); }
                        }
                        else
                        {
                            bool bFoundCategory = false;
                            foreach (RecommendationCategory enumVal in categoryEnums)
                            {
                                if (String.Compare(val, enumVal.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFoundCategory = true;
                                    if (add) { cats.Add(enumVal); }
                                    else { cats.Remove(enumVal); }
                                }
                            }
                            if (!bFoundCategory)
                            {
                                // One unknown name abandons the whole list, and Categories keeps
                                // its earlier value, which is null on a first run.
                                cats = null;
                                break;
                            }
                        }
                    }
                }
            }
            if (cats != null) { Categories = cats.ToArray(); }
        }

        /// <summary>
        /// Works like ParseCategory, but starts from any Selections set by /SELECTCRITICAL; when
        /// the setting is empty it adds every option except GetBiosSettings on top of those.
        /// </summary>
        private void ParseSelection()
        {
            HashSet<SelectComponentsOption> hsSelections;
            if (Selections != null) { hsSelections = new HashSet<SelectComponentsOption>(Selections); }
            else { hsSelections = new HashSet<SelectComponentsOption>(); }
            IEnumerable<SelectComponentsOption> selectionEnums = Enum.GetValues(typeof(SelectComponentsOption)).Cast<SelectComponentsOption>();
            if (string.IsNullOrEmpty(Properties.Settings.Default.Selection))
            {
                ParseSelectionAddAll(selectionEnums, hsSelections);
            }
            else
            {
                foreach (string optPart in Properties.Settings.Default.Selection.Split(','))
                {
                    bool add = true;
                    string val = optPart.Trim();
                    if (val.Length > 0)
                    {
                        if (val[0] == ADD) { val = val.Substring(1); }
                        else if (val[0] == REMOVE) { val = val.Substring(1); add = false; }
                        if (String.Compare(val, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (add) { ParseSelectionAddAll(selectionEnums, hsSelections); }
                            else { hsSelections.Clear(); }
                        }
                        else
                        {
                            bool bFoundSelectionOption = false;
                            foreach (SelectComponentsOption enumVal in selectionEnums)
                            {
                                if (String.Compare(val, enumVal.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFoundSelectionOption = true;
                                    if (add) { hsSelections.Add(enumVal); }
                                    else { hsSelections.Remove(enumVal); }
                                }
                            }
                            if (!bFoundSelectionOption)
                            {
                                // An unknown option leaves Selections as it was, so a value seeded
                                // by /SELECTCRITICAL survives a bad list.
                                hsSelections = null;
                                break;
                            }
                        }
                    }
                }
            }
            if (hsSelections != null) { Selections = hsSelections.ToArray(); }
        }

        /// <summary>
        /// GetBiosSettings is left out of "all" and can only be chosen by naming it.
        /// </summary>
        private void ParseSelectionAddAll(IEnumerable<SelectComponentsOption> selectionEnums, HashSet<SelectComponentsOption> hsSelections)
        {
            foreach (SelectComponentsOption enumVal in selectionEnums)
            {
                switch (enumVal)
                {
                    case SelectComponentsOption.GetBiosSettings:
                        break;
                    default:
                        hsSelections.Add(enumVal);
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike categories and selections, an empty setting adds nothing, so with no
        /// /SELECTSSMCOMP either the result is an empty array rather than null.
        /// </summary>
        private void ParseInstallType()
        {
            HashSet<InstallType> hsInstallType;
            if (InstallTypes != null) { hsInstallType = new HashSet<InstallType>(InstallTypes); }
            else { hsInstallType = new HashSet<InstallType>(); }
            IEnumerable<InstallType> installTypeEnums = Enum.GetValues(typeof(InstallType)).Cast<InstallType>();
            if (!string.IsNullOrEmpty(Properties.Settings.Default.InstallType))
            {
                foreach (string installTypePart in Properties.Settings.Default.InstallType.Split(','))
                {
                    bool add = true;
                    string val = installTypePart.Trim();
                    if (val.Length > 0)
                    {
                        if (val[0] == ADD) { val = val.Substring(1); }
                        else if (val[0] == REMOVE) { val = val.Substring(1); add = false; }
                        if (String.Compare(val, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (add) { ParseInstallTypeAddAll(installTypeEnums, hsInstallType); }
                            else { hsInstallType.Clear(); }
                        }
                        else
                        {
                            bool bFoundInstallType = false;
                            foreach (InstallType enumVal in installTypeEnums)
                            {
                                if (String.Compare(val, enumVal.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFoundInstallType = true;
                                    if (add) { hsInstallType.Add(enumVal); }
                                    else { hsInstallType.Remove(enumVal); }
                                }
                            }
                            if (!bFoundInstallType)
                            {
                                hsInstallType = null;
                                break;
                            }
                        }
                    }
                }
            }
            if (hsInstallType != null) { InstallTypes = hsInstallType.ToArray(); }
        }

        /// <summary>
        /// Adds every install type except None.
        /// </summary>
        private void ParseInstallTypeAddAll(IEnumerable<InstallType> installTypeEnums, HashSet<InstallType> installTypes)
        {
            foreach (InstallType enumVal in installTypeEnums)
            {
                switch (enumVal)
                {
                    case InstallType.None:
                        break;
                    default:
                        installTypes.Add(enumVal);
                        break;
                }
            }
        }

        /// <summary>
        /// Must run after the constructor and before VerifyParameters; it overwrites Operation and
        /// Action with values derived from the string settings that the switches wrote.
        /// </summary>
        public void ParseParameters()
        {
            ParseOperation();
            ParseAction();
            ParseCategory();
            ParseSelection();
            ParseInstallType();
        }

        /// <summary>
        /// Turns a relative path into one under the application's base directory, e.g. logs becomes
        /// BaseDirectory combined with logs; absolute paths and strings that Uri cannot parse are
        /// returned unchanged.
        /// </summary>
        public string CheckRelativePath(string path)
        {
            Uri uri;
            if (Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out uri))
            {
                if (!uri.IsAbsoluteUri)
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                }
            }
            return path;
        }

        /// <summary>
        /// Logs the reason for the first rule broken and returns false; later checks run only while
        /// the result is still valid. It also fills the default Action and download mode for
        /// DownloadSoftpaqs, so it changes state as well as checking it.
        /// </summary>
        public bool VerifyParameters()
        {
            bool bValid = true;

            // Silent runs cannot prompt, so every choice must already be resolved; Categories and
            // Selections are null only when a list held an unknown name and nothing earlier had
            // set them.
            if (Properties.Settings.Default.Silent || Properties.Settings.Default.Noninteractive)
            {
                if (Operation == WorkFlow.None || Action == JobOperation.None || Categories == null || Selections == null)
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"Silent mode must specify an Operation with valid Action, Categories, and Selections.");
                }
                if (Action == JobOperation.DownloadAndInstall && !string.IsNullOrEmpty(Properties.Settings.Default.TargetFile))
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"/Action:Install is only applicable if TargetFile is This Computer.");
                }
            }

            // Offline mode needs the repository folder plus the four subfolders named by the
            // Offline*RelativePath settings; if UseRepository came only from the config file, the
            // path is null, Directory.Exists returns false and the check fails.
            if (bValid && Properties.Settings.Default.UseRepository) // /OfflineMode:<path>
            {
                if (!Directory.Exists(OfflineModeRepositoryPath) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, Properties.Settings.Default.OfflineReferenceRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, Properties.Settings.Default.OfflinePlatformListRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, Properties.Settings.Default.OfflineCDSRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, Properties.Settings.Default.OfflineKBRelativePath)))
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"/OfflineMode Repository path invalid " + OfflineModeRepositoryPath);
                }
                else if (Operation != WorkFlow.AnalyzeImage)
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"/OfflineMode only works with /Operation:Analyze.");
                }
            }

            if (bValid && Operation == WorkFlow.AnalyzeImage)
            {
                if (Action != JobOperation.List &&
                    Action != JobOperation.DownloadOnly &&
                    Action != JobOperation.DownloadAndExtract &&
                    Action != JobOperation.DownloadAndInstall)
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"AnalyzeImage operation is only valid with List, Download, Extract, and Install actions.");
                }
            }

            if (bValid && Operation == WorkFlow.DownloadSoftpaqs)
            {
                // An empty Action setting left List from ParseAction; here it becomes
                // DownloadOnly, so /SPList alone means download only with the SelectLatest mode.
                if (string.IsNullOrEmpty(Properties.Settings.Default.Action))
                {
                    Action = JobOperation.DownloadOnly;
                }
                if (SoftpaqDownloadMode == DownloadSoftpaqMode.None)
                {
                    SoftpaqDownloadMode = DownloadSoftpaqMode.SelectLatest;
                }
                if (Action != JobOperation.List &&
                    Action != JobOperation.DownloadOnly &&
                    Action != JobOperation.DownloadAndExtract &&
                    Action != JobOperation.UpdateCVA)
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"DownloadSoftpaqs operation is only valid with Download, Extract, and UpdateCVA actions.");
                }
                if (!string.IsNullOrEmpty(SPListFile) && !File.Exists(SPListFile))
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"File specified with /SPList is invalid or does not exist.");
                }
            }

            // Catches SP-list and download-mode switches combined with another operation, e.g.
            // /SPList followed by /Operation:Analyze, where the later switch overwrote the
            // Operation string.
            if (bValid && Operation != WorkFlow.DownloadSoftpaqs)
            {
                if (!string.IsNullOrEmpty(SPListFile))
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"SPList file is only valid for /Operation:DownloadSoftpaqs.");
                }
                else if (SoftpaqDownloadMode != DownloadSoftpaqMode.None)
                {
                    bValid = false;
                    Logger.Default.WriteLine(@"/SelectUpdate and /SelectLatest are only valid for /Operation:DownloadSoftpaqs.");
                }
            }

            return bValid;
        }
    }
}
