using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

using IURLDLPlugins;

namespace UrlDL
{
    /// <summary>
    /// The downloader's own calls to the update server: plugin entitlements, upgrade orders and
    /// program updates.
    /// </summary>
    partial class Server
    {
        const string UPDATE_FILE = "update.zip";

        internal enum TryUpgradeReturn { UpgradeFail, UpgradeSuccess, UpgradeUrl }

        internal class TryUpgradeParams
        {
            public string url;
            public string urlOptions;
            public AuthTokens tokens;
            public Action<TryUpgradeParams, TryUpgradeReturn> callback;

            public TryUpgradeParams(string upgradeUrl, string options, AuthTokens authTokens, Action<TryUpgradeParams, TryUpgradeReturn> resultCallback)
            {
                url = upgradeUrl;
                urlOptions = options;
                tokens = authTokens;
                callback = resultCallback;
            }
        }

        /// <summary>
        /// Asks the server for the plugins of the given tags with the saved account token. Never
        /// returns null; a refusal by the server throws AccessDeniedException.
        /// </summary>
        internal static Entitlements AskForPlugins(string tags, IJobUIManager uiManager)
        {
            string url = UpdateUrl + "?plugs=" + tags;
            using (var webClient = CommonNet.CreateWebClient())
            {
                webClient.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                AuthTokens tokens = LMAILogin.GetTokens();
                if (tokens != null)
                {
                    webClient.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {tokens.idToken}");
                }

                Trace.WriteLine("Server: Asking for plugins at " + url);
                byte[] data;
                try
                {
                    data = webClient.DownloadData(url);
                }
                catch (WebException e)
                {
                    var status = (e.Response as HttpWebResponse)?.StatusCode;
                    if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                    {
                        throw new AccessDeniedException($"The server denied access to the '{tags}' plugins ({(int)status})");
                    }
                    throw;
                }
                string result = CommonNet.GetMaybeGzippedStringResponse(new MemoryStream(data), Encoding.UTF8);
                var resultJson = Common.ParseJSonText<UpdateJSon>(result);
                return resultJson?.plugins ?? new Entitlements();
            }
        }

        /// <summary>
        /// Thread start: posts an upgrade order with the account token, then hands the outcome to
        /// the callback.
        /// </summary>
        internal static void TryUpgrade(object o)
        {
            var tup = (TryUpgradeParams)o;
            TryUpgradeReturn result = TryUpgradeReturn.UpgradeFail;
            try
            {
                HttpWebRequest req = CommonNet.CreateHttpWebRequest(tup.url + tup.urlOptions);
                req.Method = "POST";
                req.ContentLength = 0;
                req.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {tup.tokens.idToken}");
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    var answer = Common.ParseJSonText<UpgradeResponse>(reader.ReadToEnd());
                    if (answer != null && !string.IsNullOrEmpty(answer.followupUrl))
                    {
                        Common.LaunchUrl(answer.followupUrl);
                        result = TryUpgradeReturn.UpgradeUrl;
                    }
                    else
                    {
                        result = TryUpgradeReturn.UpgradeSuccess;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Server: " + Common.FormatException("ordering an upgrade", e));
            }
            Trace.WriteLine($"Server: Upgrade order returned {result}");
            tup.callback(tup, result);
        }

        /// <summary>
        /// Starts the program with the process id first and then the arguments.
        /// </summary>
        internal static void RunExe(string path, int pid, string[] args, bool exitAfterStart, bool waitForExit)
        {
            var all = new List<string> { pid.ToString() };
            all.AddRange(args);
            var psi = new ProcessStartInfo(path, string.Join(" ", all.ConvertAll(a => $"\"{a}\"")))
            {
                UseShellExecute = false
            };
            Trace.WriteLine($"Server: Starting {psi.FileName} {psi.Arguments}");
            using (Process p = Process.Start(psi))
            {
                if (waitForExit)
                {
                    p.WaitForExit();
                }
            }
            if (exitAfterStart)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Downloads a program update beside the program, where the next start installs it.
        /// </summary>
        internal static void FetchUpdate(string updateUrl)
        {
            string update = Path.Combine(GetExePath(), UPDATE_FILE);
            string partial = update + ".part";
            Trace.WriteLine($"Server: Fetching update {updateUrl}");
            using (var webClient = CommonNet.CreateWebClient())
            {
                webClient.DownloadFile(updateUrl, partial);
            }
            Common.DeleteFileLoop(update);
            File.Move(partial, update);
        }

        /// <summary>
        /// Installs a waiting update over the program folder and restarts the program, which waits
        /// for this instance to end. Returns when no update is waiting.
        /// </summary>
        internal static void CheckToInstallUpdate(string[] args)
        {
            string update = Path.Combine(GetExePath(), UPDATE_FILE);
            if (!File.Exists(update))
            {
                return;
            }
            using (var data = File.OpenRead(update))
            {
                Dependencies.UnzipStream(data, GetExePath(), UPDATE_FILE);
            }
            Common.DeleteFileLoop(update);

            // a restarted instance has the old process id first
            var restartArgs = new List<string>(args);
            if (restartArgs.Remove(AppConfig.SETTING_REFRESH_ARG) && restartArgs.Count > 0)
            {
                restartArgs.RemoveAt(0);
            }
            restartArgs.Add(AppConfig.SETTING_REFRESH_ARG);
            using (Process us = Process.GetCurrentProcess())
            {
                RunExe(GetExeFilePath(), us.Id, restartArgs.ToArray(), true, false);
            }
        }
    }
}
