/*
 * Runs the self-update (-U) of up to two downloader executables and lets callers wait for it.
 * numUpdated counts apps that are finished toward NUM_APPS. An app adds one when it is missing or
 * not installed, or when its watched process exits, and the skip paths set the count straight to
 * NUM_APPS. The constructor starts all the work, so WaitForUpdate is the only call left, and it
 * polls the counter. Forced updates bypass the three-day throttle and run with a visible window
 * without watching for exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using IURLDLPlugins;

namespace UrlDL
{
    internal class YTDLUpdater
    {
        /// <summary>
        /// Settings key holding the UTC time of the last unforced update attempt.
        /// </summary>
        private const string YTDL_LAST_UPDATE_ATTEMPT = "YTDL_UPDATE_TIME";
        /// <summary>
        /// One slot each for the YTDL and YTDLP executables checked in UpdateYTDL.
        /// </summary>
        private const int NUM_APPS = 2;
        /// <summary>
        /// Incremented through Interlocked from process-exit handlers on other threads and read
        /// with VolatileRead in WaitForUpdate.
        /// </summary>
        int numUpdated = 0;
        bool forcedUpdate;

        public YTDLUpdater(bool isForcedChecked)
        {
            forcedUpdate = isForcedChecked;
            // With no downloader present, the count is set to done so WaitForUpdate returns at
            // once.
            if (Dependencies.HasYoutubeDL())
            {
                numUpdated = 0;
                UpdateYTDL();
            }
            else
            {
                Trace.WriteLine("LMAIYTDL: No YTDLs found, not updating anything");
                numUpdated = NUM_APPS;
            }
        }

        private void StartUpdate(string ytdlExe)
        {
            // An empty or nonexistent path counts as finished, so the waiter is not left expecting
            // it.
            if (!String.IsNullOrEmpty(ytdlExe) && File.Exists(ytdlExe))
            {
                Trace.WriteLine($"LMAIYTDL: Starting update of {ytdlExe}");
                ProcessStartInfo psi = new ProcessStartInfo(ytdlExe, "-U");
                // Shell execution must be off for CreateNoWindow to take effect; the working
                // directory is set to the executable's own folder.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(ytdlExe);
                Process pp = new Process();
                if (!this.forcedUpdate)
                {
                    psi.CreateNoWindow = true;
                    // EnableRaisingEvents is required for Exited to fire and call UpdateDone.
                    pp.EnableRaisingEvents = true;
                    pp.Exited += UpdateDone;
                }
                pp.StartInfo = psi;
                pp.Start();
                if (this.forcedUpdate)
                    pp.Dispose();
            }
            else
            {
                Trace.WriteLine($"LMAIYTDL: Got to StartUpdate but ytdlExe file was empty ({String.IsNullOrEmpty(ytdlExe)}) or '{ytdlExe}' did not exist");
                // There is nothing to wait for.
                Interlocked.Increment(ref numUpdated);
            }
        }

        private void UpdateYTDL()
        {
            Common.OS os = Common.DetermineOS();
            if (os == Common.OS.Win)
            {
                if (!this.forcedUpdate)
                {
                    DateTime now = DateTime.UtcNow;
                    Settings s = Settings.GetInstance();
                    // The 1970 default means an app that has never recorded an attempt is always
                    // due.
                    DateTime lastUpdate = s.Get<DateTime>(YTDL_LAST_UPDATE_ATTEMPT, new DateTime(1970, 1, 1));
                    var delta = now - lastUpdate;
                    Trace.WriteLine($"LMAIYTDL: Last update was {delta.TotalHours:F1} hours ago");

                    // For example, an attempt 48 hours ago is within 3 days, so the update is
                    // skipped; after 4 days it proceeds and stores the current time before
                    // starting, so even a failed attempt resets the clock.
                    if (delta.TotalDays <= 3)
                    {
                        numUpdated = NUM_APPS;
                        return;
                    }
                    s.Set(YTDL_LAST_UPDATE_ATTEMPT, now);
                }
                Dependencies.Installed inst = Dependencies.GetInstalledFlags();
                // A downloader that is not installed has no update to wait for.
                if ((inst & Dependencies.Installed.YOUTUBE_DL) != 0)
                {
                    string youtubedl = Environment.GetEnvironmentVariable("YTDL");
                    StartUpdate(youtubedl);
                }
                else
                {
                    Interlocked.Increment(ref numUpdated);
                }
                if ((inst & Dependencies.Installed.YOUTUBE_DLP) != 0)
                {
                    string youtubedlp = Environment.GetEnvironmentVariable("YTDLP");
                    StartUpdate(youtubedlp);
                }
                else
                {
                    Interlocked.Increment(ref numUpdated);
                }
            }
            else
            {
                Trace.WriteLine($"LMAIYTDL: Not on Windows, not updating ytdl");
                numUpdated = NUM_APPS;
            }
        }

        /// <summary>
        /// Runs on a background thread when a watched update process exits.
        /// </summary>
        private void UpdateDone(object sender, EventArgs args)
        {
            Interlocked.Increment(ref numUpdated);
            Process p = (Process)sender;
            p.Dispose();
            Trace.WriteLine($"LMAIYTDL: Update of {p.StartInfo.FileName} done!");
        }

        /// <summary>
        /// Polls every 200 ms for at most 100 rounds, about 20 seconds, then returns quietly even
        /// if some updates have not finished.
        /// </summary>
        public void WaitForUpdate()
        {
            int countdown = 0;
            while (Thread.VolatileRead(ref this.numUpdated) < NUM_APPS)
            {
                Thread.Sleep(200);
                if (++countdown == 100)
                {
                    Trace.WriteLine("LMAIYTDL: Update waited for 100 loops! Exiting wait");
                    return;
                }
            }
        }

        /// <summary>
        /// Forces an update regardless of the last attempt time and blocks the calling thread until
        /// the wait ends.
        /// </summary>
        internal static void UserRequested(object o)
        {
            Trace.WriteLine("LMAIYTDL: Doing user requested update of YTDL");
            YTDLUpdater u = new YTDLUpdater(true);
            u.WaitForUpdate();
        }
    }    
    
}
