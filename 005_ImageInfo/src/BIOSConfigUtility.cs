using System;
using System.IO;
using System.Linq;

namespace ImageInfo
{
    /// <summary>
    /// The BIOS configuration tool, which the scripts of the BIOS password, BIOS settings and TPM
    /// preparation steps run. Its softpaq (the knowledge base's "BCU" download path) is downloaded
    /// and unpacked once per download folder; CopyTo puts the tool beside a step's script. Both
    /// return the empty string when done, else the error.
    /// </summary>
    public class BIOSConfigUtility
    {
        public const string KB_DOWNLOAD_PATH = "BCU";
        public const string TOOL_FILENAME = "BIOSConfigUtility.exe";
        private const string EXTRACT_SUBFOLDER = "BCU";

        public static BIOSConfigUtility Instance { get; } = new BIOSConfigUtility();

        private readonly object _sync = new object();

        /// <summary>
        /// The unpacked folder that holds the tool; null until DownloadAndExtractBCU succeeds.
        /// </summary>
        private string _toolFolder;

        public string DownloadAndExtractBCU(string downloadFolder, WebDownloadJob webDownloadJob)
        {
            lock (_sync)
            {
                string extractFolder = Path.Combine(downloadFolder, EXTRACT_SUBFOLDER);
                if (_toolFolder != null && _toolFolder.StartsWith(extractFolder) && Directory.Exists(_toolFolder))
                {
                    return string.Empty;
                }
                _toolFolder = null;

                string url;
                KnowledgeBase.DownloadPathURLMap.TryGetValue(KB_DOWNLOAD_PATH, out url);
                if (string.IsNullOrEmpty(url))
                {
                    return Error("No path for 'BCU' found in KB");
                }

                string softpaqPath = Path.Combine(downloadFolder, Path.GetFileName(url));
                using (FileStream fs = new FileStream(softpaqPath, FileMode.Create))
                {
                    if (!webDownloadJob.Download(url, fs))
                    {
                        return Error(string.Format("Failed to download the BIOS configuration tool.  Relative path: {0}", url));
                    }
                }

                Softpaq softpaq = new Softpaq(softpaqPath);
                if (!softpaq.IsSignedByHP)
                {
                    File.Delete(softpaqPath);
                    return Error(string.Format("BIOS configuration tool signature verification failed ({0}).  Relative path: {1}", softpaq.IsSignedByHPResult, url));
                }

                string tool = softpaq.Extract(extractFolder)
                    ? Directory.GetFiles(extractFolder, "*", SearchOption.AllDirectories).FirstOrDefault(f => string.Equals(Path.GetFileName(f), TOOL_FILENAME, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (tool == null)
                {
                    return Error(string.Format("Failed to extract the BIOS configuration tool from {0}", softpaqPath));
                }
                _toolFolder = Path.GetDirectoryName(tool);
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the files of the tool's folder into folder.
        /// </summary>
        public string CopyTo(string folder)
        {
            lock (_sync)
            {
                if (_toolFolder == null)
                {
                    return Error("The BIOS configuration tool has not been downloaded");
                }
                try
                {
                    Directory.CreateDirectory(folder);
                    foreach (string file in Directory.GetFiles(_toolFolder))
                    {
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                    }
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    Logger.Default.HandledException(ex);
                    return ex.Message;
                }
            }
        }

        private static string Error(string message)
        {
            Logger.Default.Error(message);
            return message;
        }
    }
}
