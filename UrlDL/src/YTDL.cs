/*
 * Decides whether a downloader program can handle a URL by running it in simulate mode and reading
 * its output. RunYTDL runs such a program for any caller and honours an optional stop event.
 * RecogniseUrl(url) tries the program named by YTDLP, with yt-dlp's youtube-dl compatibility
 * options, and then the one named by YTDL. Each attempt first rejects sites on an exclusion list
 * without running anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace UrlDL
{
    internal static class YTDL
    {
        /// <summary>
        /// Returned in place of an exit code when the stop event ends the wait.
        /// </summary>
        const int CANCELLED_PROCESS_RETURN = 2146671265;
        private const string YTDLP_COMPAT = "--compat-options youtube-dl";
        
        internal static bool RecogniseUrl (string ytdlPath, string url, string additional)
        {
            string[] websitesWithSeparatePlugin = new string[]
            {
                "njpwworld.", "network.dortedex.com", "impactplus.", "motorsport.tv",
                "twitch.tv", "fite.tv", "stardom-world.com", "watchroh.",
                "peacocktv.com", "watch.tnawrestling.com", "trillertv.com",
                "ajpw.tv", "ufcfightpass.com", "independentwrestling.tv"
            };

            // A null, empty or missing path gives false. This also lets the URL-only overload fall
            // through to the second program.
            if(String.IsNullOrEmpty(ytdlPath) || !File.Exists(ytdlPath))
            {
                return false;
            }

            string lowerUrl = url.ToLowerInvariant();
            foreach (string siteUrl in websitesWithSeparatePlugin)
            {
                if (lowerUrl.Contains (siteUrl))
                {
                    return false;
                }
            }

            // Escapes quotes so the URL stays one quoted argument: a"b becomes a%22b.
            string safeUrl = url.Replace("\"", "%22");
            // Limits the run to the first playlist item and only simulates. additional is inserted
            // unquoted, so it can carry several options.
            string arguments = $"--no-check-certificate --no-cache-dir --no-playlist --playlist-items 1 {additional} --user-agent \"{IURLDLPlugins.CommonNet.GetUserAgent()}\" -s \"{safeUrl}\"";

            string stdOutString = null;
            int exitCode = 0;
            using (ProcessWithOutput pwo = new ProcessWithOutput())
            {
                exitCode = RunYTDL(pwo, arguments, null, ytdlPath);
                stdOutString = pwo.SB.ToString();
            }

            // a "direct video" answer means a plain file link, whatever the exit code
            bool result = stdOutString.ToLowerInvariant().IndexOf("direct video") == -1;

            // Only exit code 1 is examined further; any other code keeps the result of the direct
            // video test.
            if (exitCode == 1)
            {
                // Return code 1 has a certain number of meanings, some of which
                // indicate the video is unsupported
                string lowerOutput = stdOutString.ToLowerInvariant();
                int testIdxUnsupported = lowerOutput.IndexOf("unsupported");
                int testIdxDirectVideo = lowerOutput.IndexOf("direct video");
                bool testUnknown = (lowerOutput.IndexOf("unknown") != -1) && (lowerOutput.IndexOf("[general]") != -1);
                bool testError = ((lowerOutput.IndexOf("[generic]") != -1) && (lowerOutput.IndexOf("error") != -1));

                if ((testIdxUnsupported != -1) || (testIdxDirectVideo != -1) || testUnknown || testError)
                {
                    result = false;
                }
            }

            return result;
        }

        internal static bool RecogniseUrl(string url)
        {
            string ytdl = Environment.GetEnvironmentVariable("YTDL");
            bool result = RecogniseUrl(Environment.GetEnvironmentVariable("YTDLP"), url, YTDLP_COMPAT);
            // The YTDL program is tried only when the first attempt gave false and its variable is
            // set.
            if (!result && !String.IsNullOrEmpty(ytdl))
            {
                result = RecogniseUrl(ytdl, url, String.Empty);
            }
            return result;
        }

        internal static int RunYTDL(ProcessWithOutput pwo, string commandLine, ManualResetEvent stopEv, string youtubeDl)
        {
            ProcessStartInfo psi = new ProcessStartInfo(youtubeDl, commandLine);
            Trace.WriteLine($"LMAIYTDL: Starting process at {psi.FileName} with arguments '{commandLine}'");
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;

            int res = 0;
            pwo.StartInfo = psi;
            WaitHandle[] waitOn;

            if (stopEv != null)
            {
                // Index 0 is always the exit event and index 1 the stop event, so WaitAny
                // returning 0 means the process ended. Without a stop event the array has one
                // slot, and the wait lasts until the process exits.
                waitOn = new WaitHandle[2];
                waitOn[1] = stopEv;
            }
            else
            {
                waitOn = new WaitHandle[1];
            }

            waitOn[0] = pwo.GetExitEvent();
            pwo.Start();
            pwo.StartAsyncOps();

            if (WaitHandle.WaitAny (waitOn, -1, false) == 0)
            {
                res = pwo.ExitCode;
            }
            else
            {
                // It was signalled to stop, so for that to happen we know
                // that we need to kill the process...
                try
                {
                    // Kill can fail, for example when the process has already exited after the
                    // signal. The error is logged, and the cancel value is returned anyway.
                    pwo.Kill();
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"LMAIYTDL: Caught exception {e.Message} trying to kill process after cancel");
                }

                res = CANCELLED_PROCESS_RETURN;
            }
            Trace.WriteLine($"LMAIYTDL: Process returned {res} captured output was\n'{pwo.SB.ToString()}'");

            return res;
        }

    }
}
