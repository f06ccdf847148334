using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ImageInfo
{
   /// <summary>
   /// A solution is an update that can be downloaded and possibly installled on the system.  The solution
   /// could be a web page containing the URL of a Driver-Only Softpaq, a Driver Pack, or something provided
   /// outside of IXVEVO.
   /// The base class provides: where to download, and where to install it.
   /// Derivative class may provide for: where to download, how to install, OS Compatibility check, BIOS PWD check
   /// </summary>
   public class Solution
   {
      // Solutions come from one of three sources; Softpaq or MSKB recommendations, or Custom 'Solutions'.
      public enum SolutionType
      {
         Softpaq,
         MSKB,
         Custom
      }
      /// <summary>
      /// INSTALL_UNKNOWN is the value set in the constructor and again at the start of PreInstall.
      /// Install only ever sets COMPLETED, TIMED_OUT or SKIPPED_NO_INSTALL_CMD.
      /// </summary>
      public enum InstallStatus
      {
         INSTALL_UNKNOWN,
         INSTALL_TIMED_OUT,
         INSTALL_SILENT_INSTALL_NOT_SUPPORTED,
         INSTALL_SKIPPED_NO_INSTALL_CMD,
         INSTALL_PREREQ_NOT_MET,
         INSTALL_COMPLETED,
         INSTALL_SKIPPED_BEAM_ENABLED
      }

      /// <summary>
      /// Unknown is 0, so it is the empty flag set and HasFlag(Unknown) is always true. A new value
      /// needs the next power of two (2) so that combinations stay distinct.
      /// </summary>
      [Flags]
      public enum ContentType
      {
         Unknown,
         Uwp
      }
      public static readonly string COL_IDREF = "IdRef";
      public static readonly string COL_SUPERSEDES = "Supersedes";
      public static readonly string COL_ID = "Id";
      public static readonly string COL_NAME = "Name";
      public static readonly string COL_CATEGORY = "Category";
      public static readonly string COL_VERSION = "Version";
      public static readonly string COL_VENDOR = "Vendor";
      public static readonly string COL_RELEASETYPE = "ReleaseType";
      public static readonly string COL_SSMCOMPLIANT = "SSMCompliant";
      public static readonly string COL_DPBCOMPLIANT = "DPBCompliant";
      public static readonly string COL_SILENTINSTALL = "SilentInstall";
      public static readonly string COL_URL = "Url";
      public static readonly string COL_RELEASENOTESURL = "ReleaseNotesUrl";
      public static readonly string COL_CVAURL = "CvaUrl";
      public static readonly string COL_MD5 = "MD5";
      public static readonly string COL_SHA256 = "SHA256";
      public static readonly string COL_SIZE = "Size";
      public static readonly string COL_DATERELEASED = "DateReleased";
      public static readonly string COL_CONTENTTYPES = "ContentTypes";
      public static readonly string COL_SUPPORTEDLANGS = "SupportedLanguages";
      public static readonly string COL_SUPPORTEDOS = "SupportedOS";
      public static readonly string COL_ISAPPLICABLE = "IsApplicable";
      public static readonly string COL_DEPENDENCIES = "Dependencies";
      public static readonly string COL_CONTENT = "Content";

      // UpdateInfo
      public const string COL_UPDATEINFO = "UpdateInfo";
      /// <summary>
      /// This is the same element name as COL_ID.
      /// </summary>
      public const string COL_UPDATEINFO_ID = "Id";
      public class UpdateInfo
      {
         public string Id { get; set; }
         public string Name { get; set; }
         public string Category { get; set; }
         public string Version { get; set; }
         public string Vendor { get; set; }
         public string ReleaseType { get; set; }
         public string SSMCompliant { get; set; }
         public string DPBCompliant { get; set; }
         public string SilentInstall { get; set; }
         public string Url { get; set; }
         public string ReleaseNotesUrl { get; set; }
         public string CvaUrl { get; set; }
         public string MD5 { get; set; }
         public string Sha256 { get; set; }
         public string Size { get; set; }
         public string DateReleased { get; set; }
         public string SupportedLanguages { get; set; }
         public string SupportedOS { get; set; }
         public string[] Supersedes;
         public ContentType ContentTypes { get; set; }
         public UpdateInfoContent Contents;
         public CDSPlusDoc[] Advisories;
         public KnowledgeBase.ConditionItems IsApplicable;

         /// <summary>
         /// This cache is static, so one lookup serves every UpdateInfo instance.
         /// </summary>
         private static string _uwpUrl;

         public static string UwpUrl
         {
            get
            {
               // A null or empty result is not kept, so the lookup runs again on every get until
               // it yields text.
               if (!String.IsNullOrEmpty(_uwpUrl))
                  return _uwpUrl;

               _uwpUrl = KnowledgeBase.Urls.Get(KnowledgeBase.Urls.UwpInstallNote, KnowledgeBase.Urls.UwpInstallNoteDefault);
               return _uwpUrl;
            }
         }

         /// <summary>
         /// Every string starts as empty so callers can compare without null checks. Supersedes,
         /// Contents, Advisories and IsApplicable stay null.
         /// </summary>
         public UpdateInfo()
         {
            Id = string.Empty;
            Name = string.Empty;
            Category = string.Empty;
            Version = string.Empty;
            Vendor = string.Empty;
            ReleaseType = string.Empty;
            SSMCompliant = string.Empty;
            DPBCompliant = string.Empty;
            SilentInstall = string.Empty;
            Url = string.Empty;
            ReleaseNotesUrl = string.Empty;
            CvaUrl = string.Empty;
            MD5 = string.Empty;
            Sha256 = string.Empty;
            Size = string.Empty;
            DateReleased = string.Empty;
            SupportedLanguages = string.Empty;
            SupportedOS = string.Empty;
            ContentTypes = ContentType.Unknown;
         }

         /// <summary>
         /// This does not chain to the default constructor. With a null item every string property
         /// stays null and ContentTypes stays at 0 (Unknown).
         /// </summary>
         public UpdateInfo(System.Xml.XmlNode item)
         {
            if (item != null)
            {
               XmlNode IdNode = item.SelectSingleNode(COL_ID);
               XmlNode NameNode = item.SelectSingleNode(COL_NAME);
               XmlNode VersionNode = item.SelectSingleNode(COL_VERSION);
               XmlNode VendorNode = item.SelectSingleNode(COL_VENDOR);
               XmlNode ReleaseTypeNode = item.SelectSingleNode(COL_RELEASETYPE);
               XmlNode SSMCompliantNode = item.SelectSingleNode(COL_SSMCOMPLIANT);
               XmlNode DPBCompliantNode = item.SelectSingleNode(COL_DPBCOMPLIANT);
               XmlNode UrlNode = item.SelectSingleNode(COL_URL);
               XmlNode ReleaseNotesUrlNode = item.SelectSingleNode(COL_RELEASENOTESURL);
               XmlNode CvaUrlNode = item.SelectSingleNode(COL_CVAURL);
               XmlNode MD5Node = item.SelectSingleNode(COL_MD5);
               XmlNode Sha256Node = item.SelectSingleNode(COL_SHA256);
               XmlNode SizeNode = item.SelectSingleNode(COL_SIZE);
               XmlNode DateReleasedNode = item.SelectSingleNode(COL_DATERELEASED);
               XmlNode CategoryNode = item.SelectSingleNode(COL_CATEGORY);
               XmlNode SilentInstallNode = item.SelectSingleNode(COL_SILENTINSTALL);

               // A missing child element becomes an empty string. SupportedLanguages and
               // SupportedOS are not read here and stay null.
               this.Id = IdNode == null ? string.Empty : IdNode.InnerText;
               this.Name = NameNode == null ? string.Empty : NameNode.InnerText;
               this.Version = VersionNode == null ? string.Empty : VersionNode.InnerText;
               this.ReleaseType = ReleaseTypeNode == null ? string.Empty : ReleaseTypeNode.InnerText;
               this.SSMCompliant = SSMCompliantNode == null ? string.Empty : SSMCompliantNode.InnerText;
               this.DPBCompliant = DPBCompliantNode == null ? string.Empty : DPBCompliantNode.InnerText;
               this.Url = UrlNode == null ? string.Empty : UrlNode.InnerText;
               this.ReleaseNotesUrl = ReleaseNotesUrlNode == null ? string.Empty : ReleaseNotesUrlNode.InnerText;
               this.CvaUrl = CvaUrlNode == null ? string.Empty : CvaUrlNode.InnerText;
               this.MD5 = MD5Node == null ? string.Empty : MD5Node.InnerText;
               this.Sha256 = Sha256Node == null ? string.Empty : Sha256Node.InnerText;
               this.Size = SizeNode == null ? string.Empty : SizeNode.InnerText;
               this.DateReleased = DateReleasedNode == null ? string.Empty : DateReleasedNode.InnerText;
               this.Category = CategoryNode == null ? string.Empty : CategoryNode.InnerText;
               this.Vendor = VendorNode == null ? string.Empty : VendorNode.InnerText;
               this.SilentInstall = SilentInstallNode == null ? string.Empty : SilentInstallNode.InnerText;

               XmlNode contentTypes = item.SelectSingleNode(COL_CONTENTTYPES);

               // Parsing ignores case, so "uwp" gives Uwp. Text that does not parse leaves
               // Unknown, and so does an empty element.
               ContentTypes = ContentType.Unknown;
               if (contentTypes != null && !String.IsNullOrEmpty(contentTypes.InnerText))
               {
                  ContentType ct;
                  if (Enum.TryParse(contentTypes.InnerText, true, out ct))
                  {
                     ContentTypes = ct;
                  }
               }
            }
         }
      }

      public class UpdateInfoContent
      {
         /// <summary>
         /// Each DPItem is a repeated element directly under the content element, with no wrapper
         /// element around the array.
         /// </summary>
         [XmlElement("DPItem")]
         public DPItem[] DPItems { get; set; }

         [XmlElement("Firmware")]
         public KnowledgeBase.KBFirmware KBFirmware { get; set; }

         public class DPItem
         {
            public string Name { get; set; }
            public string Version { get; set; }
         }
      }

      /// <summary>
      /// CharSet.Auto marshals strings as UTF-16 on Windows, so nSize and the return value count
      /// characters, not bytes.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSection", CharSet = CharSet.Auto, SetLastError = true)]
      private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer,
                     int nSize, string lpFileName);

      /// <summary>
      /// The constructor always assigns this, so it is non-null unless a caller replaces it.
      /// </summary>
      public Solution.UpdateInfo Info;

      public delegate void DownloadDelegate(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob);
      public delegate void DownloadedEventHandler(Solution sol, string downloadFolder, bool isDownloadAndExtract);
      public event DownloadedEventHandler Downloaded;

      public delegate void ExtractedEventHandler(Solution sol, string extractedFolder);
      public event ExtractedEventHandler Extracted;

      /// <summary>
      /// silentInstall is passed by ref so handlers can append switches to the install command.
      /// </summary>
      public delegate void InstallScriptParamsEventHandler(Solution sol, ref string silentInstall, string unpackFolder);
      public event InstallScriptParamsEventHandler InstallScriptParams;

      public delegate void InstallScriptCreatedEventHandler(Solution sol, string installScriptPath);
      public event InstallScriptCreatedEventHandler InstallScriptCreated;

      public delegate void CreateReportDelegate(Solution sol, SolutionsHTMLReport htmlReport);

      /// <summary>
      /// The solution type.
      /// </summary>
      /// <value>
      ///         <cref>ImageInfo.Solution.SolutionType</cref>
      ///      </value>
      public SolutionType Type { get; private set; }

      /// <summary>
      /// A <cref>Recommendation</cref> is an update item from one of three sources; #1 Softpaq or MSKB recommendations, #2 the Client Management Catalog V3, 
      /// and #3 files on a local or network drive.
      /// </summary>
      /// <value>
      ///         <cref>ImageInfo.Recommendation</cref>
      ///      </value>
      public Recommendation TheRecommendation { get; private set; }

      /// <summary>
      /// The status of the installation. Once installation is attmpted, the status is stored here. If the
      /// installation times out, the status is INSTALL_TIMED_OUT. If completed, the status is INSTALL_COMPLETED.
      /// </summary>
      /// <value>
      ///     One of the values of <see cref ="InstallStatus" />
      /// </value>
      public InstallStatus InstallationStatus { get; protected set; }

      /// <summary>
      /// The exit code from the installation process launched as part of the installation attempt. When the InstallationStatus is INSTALL_COMPLETED, this
      /// exit code indicates how well the software installed. If the exit code = 0, all went well. If it is less than 0, maybe there was a minor problem.
      /// if it is greater than 0, there was a hard error.
      /// </summary>
      public int InstallExitCode { get; private set; }

      public string DownloadedPath { get; set; }
      public string UnpackFolderPath { get; set; }
      public bool HPSign { get; set; }
      public string FailedURI { get; set; }
      public string FailedURIErrMessage { get; set; }
      public BackgroundJob.ErrorEnum FailedURIErrCode { get; set; }
      public bool BIOSAdminPasswordRequired { get; set; }
      public bool BeamCheckRequired { get; set; }

      protected DownloadDelegate DownloaderFunc { get; private set; }
      protected CreateReportDelegate CreateReportFunc { get; private set; }

      public PasswordBIOSAdmin BIOSAdminPassword { get; private set; }

      /// <summary>
      /// A solution is an update that can be downloaded and installed on a running system. This constructor is for
      /// converting a <cref> Recommendation </cref> into a <cref> Solution </cref>.
      /// Can be a local or network drive file such as a Softpaq (sp123456.exe) or MSKB Driver/BIOS update (odaXXXXX.exe) or another file such as a patch
      /// Additionally, several download types are supported:
      ///      * An IXVEVO Softpaq .exe (spXXXXX.exe)
      ///      * An IXVEVO Softpaq .cab (spXXXXX.cab) extracted to a local folder
      ///      * An IXVEVO BIOS .cab (spXXXXX.cab) extracted to a local folder
      ///      * A Microsoft MSI .msi
      ///      * A Microsoft KB .exe
      ///      * A Microsoft MSU .msu
      ///      * A Microsoft Cab .cab 
      ///      * A Microsoft MSP .msp 
      ///      * A .zip file to be expanded
      /// </summary>
      /// <param name="recommendation">
      ///     THe downloadable update (source of the Solution)
      /// </param>
      /// <param name="downloader">
      ///     An optional solution specific downloader.
      /// </param>
      public Solution(SolutionType solutionType, Recommendation recommendation = null, DownloadDelegate downloader = null, CreateReportDelegate report=null)
      {
         Type = solutionType;
         TheRecommendation = recommendation;

         FailedURI = string.Empty;
         FailedURIErrMessage = string.Empty;
         FailedURIErrCode = BackgroundJob.ErrorEnum.ERROR_NO_ERROR;
         InstallationStatus = InstallStatus.INSTALL_UNKNOWN;
         InstallExitCode = 0;
         // With no downloader, Download does nothing and HasDownloadDelegate is false.
         DownloaderFunc = downloader; // could be null
         CreateReportFunc = report;   // could be null
         Info = new UpdateInfo();
      }

      public virtual void AttachTo(Recommendation recommendation)
      {
         TheRecommendation = recommendation;
      }

      /// <summary>
      /// Perform Pre-install operation(s), for example, setting BIOS settings prior to BIOS upgrade.
      /// </summary>
      /// <param name="silently">true means do not prompt the user</param>
      /// <returns>True if successful, false otherwise</returns>
      public virtual bool PreInstall(bool silently = true)
      {
         // The status is reset on every call, so a value from an earlier attempt does not survive
         // a later PreInstall.
         InstallationStatus = InstallStatus.INSTALL_UNKNOWN;

         if (TheRecommendation != null)
         {
            if (TheRecommendation.DependenciesNotMet)
            {
               InstallationStatus = InstallStatus.INSTALL_PREREQ_NOT_MET;
               // The same exit code 3020 is used for unmet prerequisites, a timeout and a missing
               // install command.
               InstallExitCode = 3020;
               Logger.Default.WriteLine("Installation prerequisites not met. Error code = {0}.", InstallExitCode);
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// Perform install. 
      /// </summary>
      /// <returns>True if install succeeded, false otherwise. Call <cref> InstallResult </cref> for more detail.</returns>
      public virtual bool Install(string installCmd, string installCmdMD5, int waitInMinutes)
      {
         // The command must exist on disk and installCmdMD5 must be non-empty. Only the presence
         // of the MD5 string is checked here.
         bool res = false;
         if (File.Exists(installCmd) && !string.IsNullOrEmpty(installCmdMD5))
         {
            using (Process p = new Process())
            {
               p.StartInfo = new ProcessStartInfo()
               {
                  FileName = installCmd,
                  WindowStyle = ProcessWindowStyle.Hidden
               };

               Logger.Default.WriteLine("Launching '{0}'", p.StartInfo.FileName);
               p.Start();
               Logger.Default.WriteLine("Successfully launched installation.  Waiting up to {0} minutes to finish... ", waitInMinutes);
               // The wait is given in milliseconds: 5 minutes gives 300000. Values above 35791
               // minutes overflow int.
               p.WaitForExit(waitInMinutes * 60 * 1000);
               // On timeout the launched process is left running; it is neither waited on nor
               // killed.
               if (p.HasExited)
               {
                  InstallationStatus = InstallStatus.INSTALL_COMPLETED;
                  InstallExitCode = p.ExitCode;
                  Logger.Default.WriteLine("Installation completed. Error code = {0}.", InstallExitCode);
               }
               else
               {
                  InstallationStatus = InstallStatus.INSTALL_TIMED_OUT;
                  InstallExitCode = 3020;
                  Logger.Default.Error("Installation timed out", true);
               }
            }

            // This returns true whenever the process was launched, even after a timeout or a
            // non-zero exit. Callers must read InstallationStatus and InstallExitCode.
            res = true;
         }
         else
         {
            InstallationStatus = InstallStatus.INSTALL_SKIPPED_NO_INSTALL_CMD;
            InstallExitCode = 3020;
            Logger.Default.Error(string.Format("Unable to launch '{0}'. Invalid or not found.", installCmd), false);
         }

         return res;
      }

      /// <summary>
      /// Perform download
      /// </summary>
      /// <param name="downloadFolder">
      ///      The folder to put the downloaded file(s).
      /// </param>
      /// <param name="biosAdminPassword">
      ///      The password for BIOS Admin interface.
      /// </param>
      /// <param name="isDownloadAndExtract">
      ///      Passed on to the downloader and the Downloaded event.
      /// </param>
      /// <param name="webDownloadJob">
      ///      The job working on the download (probably the only web xfer).
      /// </param>
      public virtual void Download(string downloadFolder, PasswordBIOSAdmin biosAdminPassword, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
      {
         // The password is stored before the downloader runs so that the delegate and Downloaded
         // handlers can read it.
         this.BIOSAdminPassword = biosAdminPassword;
         if (this.DownloaderFunc != null)
         {
            this.DownloaderFunc(this, downloadFolder, isDownloadAndExtract, webDownloadJob);
            // The Downloaded event is raised only when a downloader delegate exists.
            OnDownloaded(downloadFolder, biosAdminPassword, isDownloadAndExtract);
         }
      }

      public virtual void Report(SolutionsHTMLReport htmlReport)
      {
         if (CreateReportFunc != null)
         {
            CreateReportFunc(this, htmlReport);
         }
      }

      /// <summary>
      /// This is called after a successful download and allows for further steps to take place after the download.
      /// </summary>
      public virtual void OnDownloaded(string downloadFolder, PasswordBIOSAdmin biosAdminPassword, bool isDownloadAndExtract)
      {
         // The password is assigned here too because subclasses or callers may invoke OnDownloaded
         // without going through Download.
         this.BIOSAdminPassword = biosAdminPassword;
         if (this.Downloaded != null)
         {
            this.Downloaded(this, downloadFolder, isDownloadAndExtract);
         }
      }

      /// <summary>
      /// Perform post Extract operation(s) (call after extracting solution file)
      /// </summary>
      public virtual void OnExtracted(string extractedFolder)
      {
         if (this.Extracted != null)
         {
            this.Extracted(this, extractedFolder);
         }
      }

      /// <summary>
      /// Called as the installation script is created. This allows for custom parameters to the installCmd.
      /// </summary>
      public virtual void OnInstallScriptParams(ref string silentInstall, string unpackFolder)
      {
         if (InstallScriptParams != null)
         {
            InstallScriptParams(this, ref silentInstall, unpackFolder);
         }
      }

      /// <summary>
      /// After the installation script is created, this virtual method is called to allow for further customization to the script and installation.
      /// Copying a BIOS password file to the local folder would take place at this step.
      /// </summary>
      public virtual void OnInstallScriptedCreated(string installScriptPath)
      {
         if (InstallScriptCreated != null)
         {
            InstallScriptCreated(this, installScriptPath);
         }
      }

      /// <summary>
      /// Check to see if the source of the Solution has a download delegate.
      /// </summary>
      public bool HasDownloadDelegate
      {
         get
         {
            return this.DownloaderFunc != null;
         }
      }

      public bool HasCreateReportDelegate
      {
         get
         {
            return CreateReportFunc != null;
         }
      }

      /// <summary>
      /// Trim up spaces in the Install commands to deal with automation script that have extra spaces in it
      /// </summary>
      public static string SanitizeInstallCmd(string installCmd)
      {
         // A null installCmd throws here. The capacity is only a starting size; the result can be
         // longer than the input.
         var sb = new StringBuilder(installCmd.Length);

         // remove leading and ending spaces.
         installCmd = installCmd.Trim();

         bool isInQuote = false;
         bool unprocessedQuote = false;
         bool wasQuoted = false;

         foreach (var c in installCmd)
         {
            // The character right after a closing quote or an unquoted space is appended without
            // quote tracking. A space is inserted only when that character follows a closing quote
            // and is not a space, so "C:\a b\x.exe"/s becomes "C:\a b\x.exe" /s.
            if (unprocessedQuote)
            {
               if (c != ' ' && wasQuoted)
               {
                  sb.Append(' ');
               }

               unprocessedQuote = false;
            }
            // Should we remove space inside a quote?
            else if (c == '"')
            {
               // Spaces inside quotes are kept as they are, because the space branch below
               // requires isInQuote to be false.
               if (!isInQuote)
               {
                  isInQuote = true;
               }
               else
               {
                  isInQuote = false;
                  unprocessedQuote = true;
                  wasQuoted = true;
               }
            }
            // Spaces between words/args.
            else if (c == ' ' && !isInQuote)
            {
               unprocessedQuote = true;
               wasQuoted = false;
            }

            sb.Append(c);
         }

         return sb.ToString();
      }

      public static string[] GetPrivateProfileSection(string section, string iniFilePath)
      {
         // The buffer is sized in bytes but the API is given characters. 2048 bytes hold 1024
         // UTF-16 characters.
         int BUFFERSIZE = 2048;
         byte[] iniContent = new byte[BUFFERSIZE];

         // The API returns nSize - 2 when the section did not fit, so the loop grows the buffer by
         // 1024 bytes until it does. For example, a return of 1022 of 1024 characters leads to
         // 3072 bytes and 1536 characters.
         while (GetPrivateProfileSection(section, iniContent, BUFFERSIZE / 2, iniFilePath) >= (BUFFERSIZE / 2) - 2)
         {
            BUFFERSIZE += 1024;
            iniContent = new byte[BUFFERSIZE];
         }
         // Entries come back as key=value strings separated by nulls with trailing nulls. An
         // absent section or file yields one empty string, not an empty array.
         return Encoding.Unicode.GetString(iniContent).Trim('\0').Split('\0');
      }

      /// <summary>
      /// Call back to set BIOS params. Typically called during the Install phase, overloaded functions may call this from a OnInstallScriptedCreated() virtual function.
      /// </summary>
      public static void SetInstallScriptBIOSParams(Solution sol, ref string silentInstall, string unpackFolder)
      {
         // The signature matches InstallScriptParamsEventHandler so this can be subscribed to
         // InstallScriptParams. With no BIOS password, silentInstall is left unchanged.
         string BIOSPasswordIsFromName = String.Empty;

         // Copy the BIOS Password file to the 'bin' folder of the unpack folder
         if (sol.BIOSAdminPassword != null)
         {
            // The file is copied only when an unpack folder is given, but the -p switch below is
            // still appended without the copy.
            if (!String.IsNullOrEmpty(unpackFolder))
            {
               string usbBinfPath = Path.Combine(unpackFolder, @"bin");
               sol.BIOSAdminPassword.CopyTo(usbBinfPath);
            }

            // The silentInstall methods passes -p<file> to the IXVEVO supplied BIOS upgrade script 
            if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
            {
               // Use passes the current password file. Set and Change pass the new one. Any other
               // usage adds no switch.
               BIOSPasswordIsFromName = sol.BIOSAdminPassword.CurrentPwdFileName;
            }
            else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set || sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change)
            {
               BIOSPasswordIsFromName = sol.BIOSAdminPassword.NewPwdFileName;
            }
            else
            {
               BIOSPasswordIsFromName = null;
            }

            if (!String.IsNullOrEmpty(BIOSPasswordIsFromName))
            {
               // There is no space between -p and the name, so "x.cmd" with "a.bin" becomes "x.cmd
               // -pa.bin".
               silentInstall += @" -p" + BIOSPasswordIsFromName;
            }
         }
      }
   }
}
