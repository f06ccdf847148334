using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Text;

namespace ImageInfo
{
    /// <summary>
    /// Unpacking a downloaded softpaq and writing its install script (install.cmd), as the app's
    /// solution download does them.
    /// </summary>
    public partial class Softpaq
    {
        public const string INSTALL_CMD = "install.cmd";

        /// <summary>Characters that a folder named after a softpaq must not hold.</summary>
        public static readonly char[] InvalidSoftpaqFolderNameChars = Path.GetInvalidFileNameChars();

        /// <summary>The unpack folder name of the LegacyHPIA layout: sp12345-Name.</summary>
        public static string ExtractedFolderNameFormatted(string id, string name)
        {
            return string.IsNullOrEmpty(name) ? id : id + "-" + name;
        }

        /// <summary>
        /// Unpacks the softpaq into folder (with cvaHtmlOnly only its CVA and release notes are put
        /// there) and, with copyCvaAndHtml, copies the CVA and release notes downloaded beside it
        /// into the folder. True when done; the solution then records the folder.
        /// </summary>
        public bool Extract(SolutionSoftpaq sol, string folder, bool copyCvaAndHtml, bool cvaHtmlOnly)
        {
            if (!cvaHtmlOnly && !Extract(folder)) return false;
            Directory.CreateDirectory(folder);
            if (copyCvaAndHtml || cvaHtmlOnly)
            {
                foreach (string ext in new[] { ".cva", ".html" })
                {
                    string file = Path.Combine(FileInfo.DirectoryName, sol.Info.Id + ext);
                    if (File.Exists(file)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                }
            }
            sol.UnpackFolderPath = folder;
            sol.SoftpaqExtracted = !cvaHtmlOnly;
            sol.OnExtracted(folder);
            return true;
        }

        /// <summary>
        /// Writes install.cmd in the unpack folder: it runs the silent install command of the CVA
        /// (or its override) there and returns its exit code. Its MD5 is kept in the solution.
        /// </summary>
        public void CreateInstallCmd(SolutionSoftpaq sol)
        {
            string command = sol.CVASilentInstallOverride ?? sol.CVASilentInstall ?? string.Empty;
            sol.OnInstallScriptParams(ref command, sol.UnpackFolderPath);
            string path = Path.Combine(sol.UnpackFolderPath, INSTALL_CMD);
            File.WriteAllText(path, "@echo off\r\npushd \"%~dp0\"\r\n" + command + "\r\nset RC=%ERRORLEVEL%\r\npopd\r\nexit /b %RC%\r\n");
            sol.InstallCmdMD5 = Md5(path);
            sol.OnInstallScriptedCreated(path);
        }

        /// <summary>Whether the unpack folder's install.cmd is the one CreateInstallCmd wrote.</summary>
        public bool InstallCmdExistsAndUnmodified(SolutionSoftpaq sol)
        {
            string path = string.IsNullOrEmpty(sol.UnpackFolderPath) ? null : Path.Combine(sol.UnpackFolderPath, INSTALL_CMD);
            return path != null && File.Exists(path) && !string.IsNullOrEmpty(sol.InstallCmdMD5)
                   && string.Equals(Md5(path), sol.InstallCmdMD5, StringComparison.OrdinalIgnoreCase);
        }

        private static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }

    public partial class SolutionSoftpaq
    {
        /// <summary>
        /// False when the solution needs the BIOS unprotected (BeamCheckRequired) and enhanced
        /// authentication (Beam) is on: it cannot be installed silently then.
        /// </summary>
        public bool Check_Beam_Status(bool? beamEnabled)
        {
            if (BeamCheckRequired && beamEnabled == true)
            {
                Logger.Default.WriteLine("'{0}' is not installed: the BIOS is protected by enhanced authentication", Info.Id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the silent install command and the return codes from the softpaq's CVA file (an INI
        /// file: [Install Execution] SilentInstall=…, [Return Code] code=SUCCESS|FAILURE[:REBOOT]);
        /// after an unpack, the copy in the unpack folder is read.
        /// </summary>
        public void SetInfoFromCVA(string cvaFile, string cvaFileInUnpackFolder, bool isDownloadAndExtract)
        {
            string file = isDownloadAndExtract && File.Exists(cvaFileInUnpackFolder) ? cvaFileInUnpackFolder : cvaFile;
            if (!File.Exists(file)) return;
            var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> current = null;
            foreach (string raw in File.ReadAllLines(file, Encoding.Default))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections[line.Substring(1, line.Length - 2).Trim()] = current = new List<KeyValuePair<string, string>>();
                }
                else if (current != null && line.IndexOf('=') > 0 && !line.StartsWith(";"))
                {
                    int eq = line.IndexOf('=');
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            if (sections.TryGetValue("Install Execution", out var install))
            {
                string silent = install.FirstOrDefault(kv => string.Equals(kv.Key, "SilentInstall", StringComparison.OrdinalIgnoreCase)).Value;
                if (!string.IsNullOrEmpty(silent)) CVASilentInstall = silent;
            }
            if (sections.TryGetValue("Return Code", out var codes) && codes.Count > 0)
            {
                CVAReturnCodes = codes.Select(kv => kv.Key + ":" + kv.Value).ToArray();
            }
        }
    }

    /// <summary>
    /// A file of the maker's AWS S3 bucket (DefaultBucket, the /AWSBucket: setting), fetched over
    /// the bucket's HTTPS endpoint. Without a bucket, relative names go to the download server
    /// (FallbackToHPDotCom).
    /// </summary>
    public class DownloadJobAWS : DownloadJobHttp
    {
        public static string DefaultBucket { get; set; } = string.Empty;

        public static bool FallbackToHPDotCom => string.IsNullOrEmpty(DefaultBucket);

        public DownloadJobAWS(string key, string bucket)
            : base("https://" + (bucket ?? DefaultBucket) + ".s3.amazonaws.com/" + key.TrimStart('/'), WebRequest.DefaultWebProxy, null, null)
        {
        }
    }
}
