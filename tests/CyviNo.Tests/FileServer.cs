/*
 * Runs one background thread that takes requests one by one from an HttpListener bound to a free
 * loopback port. Tests fill Files before requesting and read Gets afterwards to count downloads.
 * Dispose closes the listener, and that ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CyviNo.Tests
{
    /// <summary>
    /// A loopback HTTP server of files held in memory by path, answering GET (with a byte Range)
    /// and HEAD, and counting the GETs of each path.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The dictionaries are concurrent so that test threads can write Files and read Gets while
        /// the server thread uses them; keys are the request URL's absolute path.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();
        public ConcurrentDictionary<string, int> Gets { get; } = new ConcurrentDictionary<string, int>();
        public string Address { get; }

        public FileServer()
        {
            // Port 0 lets the OS pick an unused port; the probe listener is stopped so that
            // HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, and returning ends the
                    // serving thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                byte[] content;
                if (!Files.TryGetValue(path, out content))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // The full length is set before the method check, so a HEAD reply carries the size
                // with no body.
                context.Response.ContentLength64 = content.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    Gets.AddOrUpdate(path, 1, (key, count) => count + 1);
                    string range = context.Request.Headers["Range"];
                    if (range != null)
                    {
                        // Only the closed form "bytes=start-end" is read, with both ends
                        // inclusive: "bytes=10-19" sends the 10 bytes from offset 10 with status
                        // 206.
                        string[] bounds = range.Replace("bytes=", "").Split('-');
                        int start = int.Parse(bounds[0]);
                        int end = int.Parse(bounds[1]);
                        byte[] part = new byte[end - start + 1];
                        Array.Copy(content, start, part, 0, part.Length);
                        content = part;
                        context.Response.StatusCode = 206;
                        context.Response.ContentLength64 = content.Length;
                    }
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
