using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ImageInfo.Tests
{
    /// <summary>
    /// An HTTP server on the loopback address: it serves Files by their paths, 404 for any other.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _server = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string BaseUrl;

        public LoopbackServer()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped at once so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server.Prefixes.Add(BaseUrl);
            _server.Start();
            // A background thread, so a loop still blocked in GetContext does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _server.Close();
        }

        private void Serve()
        {
            while (_server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and returning ends the
                // thread.
                try { context = _server.GetContext(); }
                catch (Exception) { return; }
                byte[] data;
                context.Response.StatusCode = Files.TryGetValue(context.Request.Url.AbsolutePath, out data) ? 200 : 404;
                data = data ?? Encoding.UTF8.GetBytes("not found");
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }
}
