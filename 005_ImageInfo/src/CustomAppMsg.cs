using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ImageInfo
{
    /// <summary>
    /// The application message file (HPIAMsg.xml) that the update check downloads:
    /// <code>
    /// &lt;AppMsg&gt;&lt;LatestVersion&gt;5.2.0.0&lt;/LatestVersion&gt;&lt;UpdateUrl&gt;…&lt;/UpdateUrl&gt;
    ///   &lt;Message&gt;…&lt;/Message&gt;&lt;Download&gt;https://…&lt;/Download&gt;…&lt;/AppMsg&gt;
    /// </code>
    /// The message is for the users of the app, the downloads are files the app fetches with it.
    /// </summary>
    public static class CustomAppMsg
    {
        public static string LatestVersion { get; private set; }
        public static string UpdateUrl { get; private set; }
        public static string Message { get; private set; }

        /// <summary>Whether LatestVersion is newer than the running version.</summary>
        public static bool IsUpdateAvailable { get; private set; }

        /// <summary>The URLs of the additional downloads.</summary>
        public static string[] UrlDownloads { get; private set; }

        /// <summary>
        /// The HTTP downloads by URL: null when the file names none, their content (null until
        /// downloaded) otherwise.
        /// </summary>
        public static Dictionary<string, DownloadItem> HttpUrlDownloads { get; private set; }

        public static void Parse(string xml, string appVersion)
        {
            var doc = new XmlDocument();
            doc.LoadXml(XmlHelper.RemoveInvalidChars(xml));
            LatestVersion = doc.SelectSingleNode("/AppMsg/LatestVersion")?.InnerText.Trim() ?? string.Empty;
            UpdateUrl = doc.SelectSingleNode("/AppMsg/UpdateUrl")?.InnerText.Trim() ?? string.Empty;
            Message = doc.SelectSingleNode("/AppMsg/Message")?.InnerText.Trim() ?? string.Empty;
            IsUpdateAvailable = LatestVersion.Length > 0 && TRService.Default.CompareVersion(LatestVersion, appVersion) > 0;
            UrlDownloads = doc.SelectNodes("/AppMsg/Download").Cast<XmlNode>().Select(n => n.InnerText.Trim())
                .Where(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToArray();
            HttpUrlDownloads = UrlDownloads.Length == 0 ? null : UrlDownloads.Distinct().ToDictionary(u => u, u => (DownloadItem)null);
        }

        /// <summary>Keeps copies of the downloaded files (the job disposes its own).</summary>
        public static void OnCompletedUrlDownloads(Dictionary<string, DownloadJobHttp.Info> items)
        {
            if (items == null || HttpUrlDownloads == null) return;
            foreach (var item in items)
            {
                HttpUrlDownloads[item.Key] = item.Value?.Content?.Clone();
            }
        }
    }
}
