using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.Pkcs;
using System.Text;
using HPIAResources;

namespace ImageInfo
{
    /// <summary>
    /// A background job that downloads from the maker's server (HTTPS, or FTP with _UseFTP)
    /// through the framework's web classes and the proxy given, or, with _useRepository, from the
    /// offline repository folder. Names relative to the server are resolved against the base
    /// URLs SetConnectionInfo gives; a subclass may take them over in GetDownloadJob. Data that
    /// must come signed (hpSign) arrives as a cab carrying the maker's Authenticode signature:
    /// it is refused unless the signature verifies, then unpacked.
    /// </summary>
    public abstract class WebDownloadJob : BackgroundJob
    {
        /// <summary>The extension of a file's detached signature (VerifyWithHPExternalSignature).</summary>
        public const string DOWNLOAD_FILE_HPSIGN_EXT = ".sig";

        /// <summary>The number of connections to one server the downloads may use at once.</summary>
        public const uint ConnectionLimit = 10;

        private const int BUFFER_SIZE = 64 * 1024;
        private const int PROXY_CHECK_TIMEOUT_MS = 5000;

        private static string _lastProxyUrl;
        private static uint _lastProxyPort;

        protected bool _UseAWS;
        protected bool _UseFTP;
        protected bool _useRepository;

        private string _localPath = string.Empty;
        private string _relativePath = string.Empty;
        private string _ftpUrl = string.Empty;
        private string _httpUrl = string.Empty;
        private NetworkCredential _ftpCredentials;
        private IWebProxy _proxy;
        private DownloadJob _job;

        protected int OverallProgressSoFar;
        protected int OverallProgressTotal;

        public string OfflineRepositoryPath { get; set; } = string.Empty;
        public string OfflineCDSRelativePath { get; set; } = string.Empty;
        public string OfflineReferenceRelativePath { get; set; } = string.Empty;
        public string OfflineKBRelativePath { get; set; } = string.Empty;
        public string OfflineProductCatalogRelativePath { get; set; } = string.Empty;

        public WebRequestParam RequestParam { get; set; }

        /// <summary>The transfer GetAndSetWebResponse started last.</summary>
        public DownloadJob Job => _job;

        static WebDownloadJob()
        {
            if (ServicePointManager.DefaultConnectionLimit < ConnectionLimit)
            {
                ServicePointManager.DefaultConnectionLimit = (int)ConnectionLimit;
            }
        }

        protected WebDownloadJob(object progWnd) : base(progWnd)
        {
            RequestParam = new WebRequestParam(WorkFlow.Unknown, false);
        }

        /// <summary>
        /// Where the files are: localPath, the offline folder (when empty, the repository's
        /// folders are searched); relativePath, the names' folder on the server for the
        /// subclass's transfers (AWS); ftpUrl and httpUrl, the base URLs.
        /// </summary>
        protected void SetConnectionInfo(string localPath, string relativePath, string ftpUrl, string httpUrl, string ftpUser, string ftpPassword, bool ftpUsePassive)
        {
            _localPath = localPath ?? string.Empty;
            _relativePath = relativePath ?? string.Empty;
            _ftpUrl = ftpUrl ?? string.Empty;
            _httpUrl = httpUrl ?? string.Empty;
            _ftpCredentials = string.IsNullOrEmpty(ftpUser) ? null : new NetworkCredential(ftpUser, ftpPassword);
        }

        /// <summary>
        /// The proxy to go through; an empty url means the system's proxy. With a user, its
        /// credentials are given to the proxy.
        /// </summary>
        protected void SetProxyInfo(string url, uint port, string user, string password, string domain)
        {
            _lastProxyUrl = url;
            _lastProxyPort = port;
            if (string.IsNullOrEmpty(url))
            {
                _proxy = WebRequest.DefaultWebProxy;
                return;
            }
            var proxy = port > 0 && !url.Contains("://") ? new WebProxy(url, (int)port) : new WebProxy(url);
            proxy.Credentials = string.IsNullOrEmpty(user) ? CredentialCache.DefaultCredentials : new NetworkCredential(user, password, domain);
            _proxy = proxy;
        }

        public static bool IsUriRelative(string uri)
        {
            return !string.IsNullOrEmpty(uri) && !Uri.TryCreate(uri, UriKind.Absolute, out _);
        }

        /// <summary>
        /// Whether a connection is available: a network, and the proxy last given (if any)
        /// reachable.
        /// </summary>
        public static bool HasInternetConnection()
        {
            return HasInternetConnection(_lastProxyUrl, _lastProxyPort, null, null, null);
        }

        public static bool HasInternetConnection(string proxyUrl, uint proxyPort, string proxyUser, string proxyPassword, string proxyDomain)
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            if (string.IsNullOrEmpty(proxyUrl)) return true;
            try
            {
                Uri proxy = new Uri(proxyUrl.Contains("://") ? proxyUrl : "http://" + proxyUrl);
                int port = proxyPort > 0 ? (int)proxyPort : proxy.Port;
                using (var client = new TcpClient())
                {
                    return client.ConnectAsync(proxy.Host, port).Wait(PROXY_CHECK_TIMEOUT_MS) && client.Connected;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }
        }

        /// <summary>
        /// The transfer for uri. A relative uri is made absolute against the FTP or HTTP base URL;
        /// a subclass may handle it otherwise.
        /// </summary>
        protected virtual DownloadJob GetDownloadJob(ref string uri)
        {
            if (IsUriRelative(uri))
            {
                string baseUrl = _UseFTP ? _ftpUrl : _httpUrl;
                uri = string.IsNullOrEmpty(baseUrl) || baseUrl.EndsWith("/") ? baseUrl + uri : baseUrl + "/" + uri;
            }
            bool ftp = uri.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase);
            return new DownloadJobHttp(uri, _proxy, ftp ? _ftpCredentials : null, RequestParam?.UserAgent);
        }

        /// <summary>
        /// Starts the transfer of filename (a name on the server or in the offline repository, or
        /// an absolute URI) and gets its response into Job. Throws when it cannot be had, with
        /// ErrorCode FILE_NOT_FOUND when the file is not there.
        /// </summary>
        protected void GetAndSetWebResponse(string filename)
        {
            LastError = string.Empty;
            ErrorCode = ErrorEnum.None;
            _job?.Dispose();
            _job = null;
            try
            {
                if (_useRepository && IsUriRelative(filename))
                {
                    string path = OfflinePath(filename);
                    _job = new DownloadJobHttp(new Uri(Path.GetFullPath(path)).AbsoluteUri, null, null, null);
                    if (!File.Exists(path)) throw new FileNotFoundException(path + " not found", path);
                }
                else
                {
                    bool aws = _UseAWS && IsUriRelative(filename) && !DownloadJobAWS.FallbackToHPDotCom;
                    string uri = aws ? _relativePath + filename : filename;
                    _job = aws ? new DownloadJobAWS(uri, null) : GetDownloadJob(ref uri);
                }
                Logger.Default.WriteLine("Requesting {0}", _job.Uri);
                _job.GetResponse();
            }
            catch (Exception ex)
            {
                ErrorCode = IsNotFound(ex) ? ErrorEnum.FILE_NOT_FOUND : ex is WebException ? ErrorEnum.ConnectionFailed : ErrorEnum.Exception;
                LastError = ex.Message;
                throw;
            }
        }

        private static bool IsNotFound(Exception ex)
        {
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return true;
            var web = ex as WebException;
            if (web == null) return false;
            return (web.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound
                || (web.Response as FtpWebResponse)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable
                || web.InnerException is FileNotFoundException || web.InnerException is DirectoryNotFoundException;
        }

        /// <summary>
        /// The offline file for a name: in the offline folder given, or else the first of the
        /// repository's folders (references, CDS, knowledge base, product catalog) that has it.
        /// </summary>
        private string OfflinePath(string filename)
        {
            var candidates = !string.IsNullOrEmpty(_localPath)
                ? new[] { Path.Combine(_localPath, filename) }
                : new[] { OfflineReferenceRelativePath, OfflineCDSRelativePath, OfflineKBRelativePath, OfflineProductCatalogRelativePath, string.Empty }
                    .Where(r => r != null).Select(r => Path.Combine(OfflineRepositoryPath ?? string.Empty, r, filename)).ToArray();
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>
        /// Downloads uri into output; weight is the share of OverallProgressTotal it stands for.
        /// False, with LastError and ErrorCode, when it fails or is cancelled.
        /// </summary>
        public bool Download(string uri, Stream output, int weight = 0, string component = null)
        {
            try
            {
                GetAndSetWebResponse(uri);
                int percent = 0;
                long length = _job.ContentLength();
                using (Stream input = _job.GetResponseStream())
                {
                    Copy(input, output, length > 0 ? (int)Math.Max(1, length / 100) : 0, ref percent, 100, false);
                }
                if (CancellationPending) return false;
                OverallProgressSoFar += weight;
                if (OverallProgressTotal > 0) ReportProgress(OverallProgressSoFar * 100 / OverallProgressTotal, component);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                LastError = ex.Message;
                if (ErrorCode == ErrorEnum.None) ErrorCode = ErrorEnum.Exception;
                return false;
            }
        }

        /// <summary>
        /// Copies the response into output, one percent of progress per bytesPerPercent bytes.
        /// With hpSign the data must be a cab signed by the maker; output then receives its
        /// content.
        /// </summary>
        protected void DownloadBin(Stream input, Stream output, int bytesPerPercent, ref int percent, bool hpSign)
        {
            Copy(input, output, bytesPerPercent, ref percent, 100, true);
            if (hpSign) ReplaceWithSignedContent(output);
        }

        /// <summary>
        /// Reads the response as text into output, progress going up to maxPercent. With hpSign the
        /// data must be a cab signed by the maker; the text is then its content.
        /// </summary>
        protected void DownloadText(Stream input, StringBuilder output, ref int percent, bool hpSign, int maxPercent = 100)
        {
            using (var data = new MemoryStream())
            {
                long length = _job?.ContentLength() ?? -1;
                int bytesPerPercent = length > 0 && maxPercent > percent ? (int)Math.Max(1, length / (maxPercent - percent)) : 0;
                Copy(input, data, bytesPerPercent, ref percent, maxPercent, true);
                if (hpSign) ReplaceWithSignedContent(data);
                data.Position = 0;
                using (var reader = new StreamReader(data, Encoding.UTF8, true))
                {
                    output.Append(reader.ReadToEnd());
                }
            }
            percent = Math.Max(percent, maxPercent);
        }

        private void Copy(Stream input, Stream output, int bytesPerPercent, ref int percent, int maxPercent, bool report)
        {
            var buffer = new byte[BUFFER_SIZE];
            long total = 0, next = bytesPerPercent;
            int read;
            while (!CancellationPending && (read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                total += read;
                while (bytesPerPercent > 0 && total >= next && percent < maxPercent)
                {
                    percent++;
                    next += bytesPerPercent;
                    if (report) ReportProgress(percent, null);
                }
            }
        }

        /// <summary>
        /// Checks that data is a cab signed by the maker and puts its (single) file in its place;
        /// throws, with ErrorCode SignatureCheckFailed, when the signature does not verify.
        /// </summary>
        private void ReplaceWithSignedContent(Stream data)
        {
            string folder = Path.Combine(Path.GetTempPath(), "signed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string cab = Path.Combine(folder, "download.cab");
                using (var file = File.Create(cab))
                {
                    data.Position = 0;
                    data.CopyTo(file);
                }
                var signature = new Softpaq(cab);
                if (!signature.IsSignedByHP)
                {
                    ErrorCode = ErrorEnum.SignatureCheckFailed;
                    throw new InvalidDataException(Strings.ERR_AUTHENTICODE_CHECK_FAILED + " (" + signature.IsSignedByHPResult + ")");
                }

                string content = Path.Combine(folder, "content");
                Directory.CreateDirectory(content);
                var expand = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "expand.exe"), "\"" + cab + "\" -F:* \"" + content + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(expand))
                {
                    p.WaitForExit();
                    string[] files = Directory.GetFiles(content, "*", SearchOption.AllDirectories);
                    if (p.ExitCode != 0 || files.Length != 1) throw new InvalidDataException("Cannot unpack the signed download");
                    data.SetLength(0);
                    using (var file = File.OpenRead(files[0])) file.CopyTo(data);
                    data.Position = 0;
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// True when path's detached signature (path + DOWNLOAD_FILE_HPSIGN_EXT, a PKCS#7
        /// signature of the file) verifies, its certificate chain included, and is the maker's.
        /// </summary>
        public static bool VerifyWithHPExternalSignature(string path)
        {
            try
            {
                string signature = path + DOWNLOAD_FILE_HPSIGN_EXT;
                if (!File.Exists(path) || !File.Exists(signature)) return false;
                var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(path)), true);
                cms.Decode(File.ReadAllBytes(signature));
                cms.CheckSignature(false);
                return cms.SignerInfos.Cast<SignerInfo>().Any(s => s.Certificate != null && Softpaq.IsPublisher(s.Certificate));
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!_Disposed && disposing)
            {
                _job?.Dispose();
                _job = null;
            }
            base.Dispose(disposing);
        }
    }
}
