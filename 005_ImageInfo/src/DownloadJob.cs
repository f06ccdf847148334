using System;
using System.IO;
using System.Net;

namespace ImageInfo
{
    /// <summary>
    /// One transfer of a WebDownloadJob: the response for a URI and its data.
    /// </summary>
    public abstract class DownloadJob : IDisposable
    {
        public string Uri { get; }

        protected DownloadJob(string uri)
        {
            Uri = uri;
        }

        /// <summary>
        /// Asks for the resource; throws when it cannot be had.
        /// </summary>
        public abstract void GetResponse();
        public abstract bool HasWebResponse();
        public abstract Stream GetResponseStream();
        /// <summary>The size of the data; -1 when not known.</summary>
        public abstract long ContentLength();

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// A transfer through the framework's web classes: HTTP(S), FTP or a file URI, with the
    /// proxy, credentials and User-Agent of its WebDownloadJob.
    /// </summary>
    public class DownloadJobHttp : DownloadJob
    {
        private const int TIMEOUT_MS = 100000;
        private readonly IWebProxy _proxy;
        private readonly ICredentials _credentials;
        private readonly string _userAgent;
        private WebResponse _response;

        /// <summary>
        /// A file downloaded into memory, keyed by its URL in the jobs that fetch several.
        /// </summary>
        public class Info : IDisposable
        {
            public DownloadItem Content { get; set; }

            public void Dispose()
            {
                Content?.Dispose();
                Content = null;
            }
        }

        public DownloadJobHttp(string uri, IWebProxy proxy, ICredentials credentials, string userAgent) : base(uri)
        {
            _proxy = proxy;
            _credentials = credentials;
            _userAgent = userAgent;
        }

        public override void GetResponse()
        {
            _response?.Close();
            _response = null;
            WebRequest request = WebRequest.Create(Uri);
            request.Timeout = TIMEOUT_MS;
            if (_proxy != null && !(request is FileWebRequest)) request.Proxy = _proxy;
            if (_credentials != null && request is FtpWebRequest) request.Credentials = _credentials;
            var http = request as HttpWebRequest;
            if (http != null && !string.IsNullOrEmpty(_userAgent)) http.UserAgent = _userAgent;
            _response = request.GetResponse();
        }

        public override bool HasWebResponse()
        {
            return _response != null;
        }

        public override Stream GetResponseStream()
        {
            return _response.GetResponseStream();
        }

        public override long ContentLength()
        {
            return _response?.ContentLength ?? -1;
        }

        public override void Dispose()
        {
            _response?.Close();
            _response = null;
        }
    }
}
