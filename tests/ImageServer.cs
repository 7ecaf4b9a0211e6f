// Test helper: a loopback HTTP server with a tiny PNG, a 404 and an HTML page, counting requests per path.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelveZa.Tests
{
    public sealed class ImageServer : IDisposable
    {
        /// <summary>
        /// Sent as the body of every request whose path ends in .png and does not contain missing.
        /// </summary>
        public static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keyed by the request's absolute path, which includes the leading slash.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        public readonly string Root;

        public ImageServer()
        {
            // Binding port 0 makes the system choose a free loopback port; that port is released
            // and then taken over by the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url(string path) => Root + path;
        /// <summary>
        /// Adds the leading slash so the lookup matches the keys Serve records; a path never
        /// requested gives 0.
        /// </summary>
        public int Count(string path) => Hits.TryGetValue("/" + path, out int n) ? n : 0;

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync fails once the listener is closed, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                // A path such as missing.png gets status 404, the HTML body and an image/png
                // content type.
                byte[] body = path.EndsWith(".png") && !path.Contains("missing") ? Png : Encoding.UTF8.GetBytes("<html><body>not an image</body></html>");
                ctx.Response.StatusCode = path.Contains("missing") ? 404 : 200;
                ctx.Response.ContentType = path.EndsWith(".png") ? "image/png" : "text/html";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
