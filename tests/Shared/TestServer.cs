/*
 * Runs local HTTP servers on loopback for the tests. FreePort finds an unused port. StartGranting
 * serves a fixed JSON answer built from serverdata.json, with a config and a plugin list.
 * Instances serve one byte array: Serve accepts requests in a loop and gives each to Answer on its
 * own thread, which records the Range header, replies 206 from the requested offset and writes the
 * data in paced pieces. Dispose stops the listener, which makes the pending GetContext throw and
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WinFormsDriver
{
    /// <summary>
    /// Serves one file on 127.0.0.1, in 64 KiB pieces with a pause between them, honouring Range
    /// requests unless IgnoreRange is set, and records the Range header of each request.
    /// </summary>
    class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly byte[] Data;
        /// <summary>
        /// Answer runs on many threads at once, so additions to this list are made under a lock on
        /// it.
        /// </summary>
        public readonly List<string> Ranges = new List<string>();
        public int PauseMs;
        public bool IgnoreRange;
        public string Url;

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free port, which is read back and released
            // for HttpListener to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A server that answers every request with the stand-in's config plus the given plugins,
        /// or the later plugins when those are asked for.
        /// </summary>
        public static HttpListener StartGranting(JObject plugins, out string updateUrl, JObject laterPlugins = null)
        {
            int port = FreePort();
            string server = $"http://127.0.0.1:{port}";
            // {server} placeholders in the file are replaced with this listener's base address, so
            // addresses in the config point back to it.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Desktop.ProgramDir, "serverdata.json")).Replace("{server}", server));
            var config = (JObject)data["config"];
            config["userAllowed"] = "";
            // Whole seconds since the Unix epoch, taken from the current UTC time.
            config["allowedTime"] = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Replaces the "site" recogniser list with one non-upgrade pattern that matches http
            // or https addresses on site.example.
            config["recognisers"]["site"] = JArray.Parse(@"[ { ""upgrade"": false, ""regex"": ""^https?://site\\.example/"" } ]");
            byte[] answer = Encoding.UTF8.GetBytes(new JObject { ["config"] = config, ["plugins"] = plugins }.ToString());
            // When laterPlugins is null, this answer carries a JSON null for plugins.
            byte[] laterAnswer = Encoding.UTF8.GetBytes(new JObject { ["config"] = config, ["plugins"] = laterPlugins }.ToString());
            var listener = new HttpListener();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        // Only the exact query "?plugs=later" gets the later answer; every other
                        // path and query gets the first.
                        byte[] body = ctx.Request.Url.Query == "?plugs=later" ? laterAnswer : answer;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception)
                    {
                        // GetContext throws once the caller closes the returned listener, and any
                        // exception ends this thread.
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            updateUrl = server + "/update";
            return listener;
        }

        public string ContentType;

        /// <summary>
        /// The generator is seeded with the size, so two servers of the same size serve identical
        /// bytes; new TestServer(1000, 0) always yields the same 1000 bytes.
        /// </summary>
        public TestServer(int size, int pauseMs) : this(new byte[size], null)
        {
            new Random(size).NextBytes(Data);
            PauseMs = pauseMs;
        }

        public TestServer(byte[] data, string contentType)
        {
            Data = data;
            ContentType = contentType;
            int port = FreePort();
            // Every path on the port is answered with the same data; file.bin only gives the Url a
            // file name.
            Url = $"http://127.0.0.1:{port}/file.bin";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                // One thread per request keeps a slow, paused answer from holding up the next
                // request, such as a resumed download.
                new Thread(() => Answer(ctx)) { IsBackground = true }.Start();
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string range = ctx.Request.Headers["Range"];
            // Recorded before IgnoreRange clears it, so tests see what the client asked for even
            // when it is ignored.
            lock (Ranges) Ranges.Add(range);
            if (IgnoreRange)
                range = null;
            // Reads the offset from an open-ended "bytes=N-" header; "bytes=131072-" gives start
            // 131072.
            int start = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
            var resp = ctx.Response;
            if (range != null)
            {
                resp.StatusCode = 206;
                // For 300000 bytes from start 131072 this sends "bytes 131072-299999/300000", and
                // the length below is 168928.
                resp.AddHeader("Content-Range", $"bytes {start}-{Data.Length - 1}/{Data.Length}");
            }
            resp.ContentLength64 = Data.Length - start;
            if (ContentType != null)
                resp.ContentType = ContentType;
            try
            {
                // Writes 65536-byte pieces, with a shorter last one, flushing and sleeping PauseMs
                // after each; a 300000-byte body from 0 takes five writes and five pauses.
                for (int i = start; i < Data.Length; i += 65536)
                {
                    resp.OutputStream.Write(Data, i, Math.Min(65536, Data.Length - i));
                    resp.OutputStream.Flush();
                    Thread.Sleep(PauseMs);
                }
                // When the client disconnects, Write throws and the empty catch drops the answer.
                resp.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Stopping makes the pending GetContext in Serve throw, so Serve returns.
            listener.Stop();
        }
    }
}
