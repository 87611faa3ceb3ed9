// Stand-in for the vendor's update, licence and billing server: a small HTTP server on 127.0.0.1.
// The update URL answers the config from serverdata.json beside it (its "{server}" marks become
// this server's address), with no allowed upgrades, no plugin entitlements and no active IP
// address: as a licence server it always refuses. When the data names an update zip beside it,
// the answer carries its URL and time and the zip is served. Billing pages answer 402 (unpaid),
// and the login code exchange (oauth2/token) answers 400.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "serverdata.json");
            Start(port, dataFile);
            Console.WriteLine($"Update server stand-in on http://127.0.0.1:{port}/update");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string dataFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string server = $"http://127.0.0.1:{port}";
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // the server was stopped
                        break;
                    }
                    try
                    {
                        Answer(ctx, server, dataFile);
                    }
                    catch (Exception e)
                    {
                        // a client that went away
                        Console.WriteLine("Update server stand-in: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext ctx, string server, string dataFile)
        {
            string path = ctx.Request.Url.AbsolutePath;
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery}");
            var data = JObject.Parse(File.ReadAllText(dataFile).Replace("{server}", server));
            var update = data["update"] as JObject;
            string zip = update == null ? null : Path.Combine(Path.GetDirectoryName(dataFile), (string)update["zip"]);

            if (path == "/update")
            {
                var config = (JObject)data["config"];
                config["userAllowed"] = string.Empty;
                config["allowedTime"] = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                var answer = new JObject
                {
                    ["config"] = config,
                    ["plugins"] = new JObject { ["items"] = new JObject() }
                };
                if (zip != null && File.Exists(zip))
                {
                    answer["updateUrl"] = server + "/update.zip";
                    answer["updateTime"] = update["updateTime"];
                }
                Send(ctx, 200, "application/json", Encoding.UTF8.GetBytes(answer.ToString()));
            }
            else if (path == "/update.zip" && zip != null && File.Exists(zip))
            {
                Send(ctx, 200, "application/zip", File.ReadAllBytes(zip));
            }
            else if (path.StartsWith("/billing/"))
            {
                Send(ctx, 402, "text/plain", Encoding.UTF8.GetBytes("Payment required: this stand-in takes no payments"));
            }
            else if (path == "/oauth2/token")
            {
                Send(ctx, 400, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"invalid_grant\"}"));
            }
            else
            {
                Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
        }

        static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
