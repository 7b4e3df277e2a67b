// Stand-in for the sync server's binary endpoint, which can't be had here. It serves real files from a
// folder: GET /SCOPE/TABLE/binary?type=bytes&KEY=VALUE… serves FOLDER/SCOPE/TABLE/VALUE (several key
// values joined by _), whole or by byte range; the client and session ids are ignored.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyncServer
{
    public sealed class BinaryEndpoint : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        /// <summary>
        /// Starts serving the folder at http://127.0.0.1:PORT/.
        /// </summary>
        public BinaryEndpoint(int port, string folder)
        {
            this.folder = folder;
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/SyncServer -- PORT FOLDER");
                Environment.Exit(2);
            }
            using var endpoint = new BinaryEndpoint(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serving " + Path.GetFullPath(args[1]) + " at " + endpoint.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            using HttpListenerResponse response = context.Response;
            string[] segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            var query = context.Request.QueryString;
            var keyValues = query.AllKeys
                .Where(key => key != null && key != "type" && key != "clientid" && !key.EndsWith("sessionid", StringComparison.OrdinalIgnoreCase))
                .Select(key => query[key]);
            string path = Path.Combine(folder, segments[0], segments.Length > 1 ? segments[1] : "", string.Join("_", keyValues));
            if (segments.Length != 3 || segments[2] != "binary" || !File.Exists(path))
            {
                string error = "{\"d\":{\"error\":true,\"mfcode\":\"BINARY_NOT_FOUND\",\"msg\":\"no binary at " + context.Request.Url.AbsolutePath + "\"}}";
                Send(response, 200, "application/json", Encoding.UTF8.GetBytes(error));
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            string range = context.Request.Headers["Range"];
            if (range == null || !range.StartsWith("bytes="))
            {
                Send(response, 200, "application/octet-stream", data);
                return;
            }
            string[] bounds = range.Substring("bytes=".Length).Split('-');
            long start = long.Parse(bounds[0]);
            long end = Math.Min(bounds[1].Length == 0 ? long.MaxValue : long.Parse(bounds[1]), data.Length - 1);
            if (start > end)
            {
                response.AddHeader("Content-Range", "bytes */" + data.Length);
                Send(response, 206, "application/octet-stream", new byte[0]);
                return;
            }
            response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
            Send(response, 206, "application/octet-stream", data.Skip((int)start).Take((int)(end - start + 1)).ToArray());
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            // Each response closes its connection: under concurrent requests the listener drops
            // responses on kept-alive ones.
            response.KeepAlive = false;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
