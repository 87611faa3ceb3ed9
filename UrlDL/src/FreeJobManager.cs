/*
 * Runs at most one download job at a time, using plugins from the plugin manager and a UI manager
 * for prompts. CreateJob resolves a URL to a plugin by tag, checking entitlement and loading the
 * plugin first, and falls back to asking each plugin directly. The job runs on a background
 * thread. The first run of each job waits longer as the persisted download count grows. Suspend,
 * resume and cancel share currentJob, uiEntry, jobThread and hasPreviouslyRun with that thread.
 * CleanupJob resets this state so the next job can start.
 */
using IURLDLPlugins;
using static IURLDLPlugins.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace UrlDL
{
    class FreeJobManager : IDLManager
    {
        /// <summary>
        /// The single job slot; while it is non-null, CreateJob rejects new URLs.
        /// </summary>
        IURLDLJob currentJob = null;
        List<IURLDLPlugin> thePlugins = null;
        IJobUIManager uiManager = null;
        IPluginManager pluginManager = null;
        IJobUIEntry uiEntry = null;
        /// <summary>
        /// Non-null while a run thread owns the job. Suspend, access denial and cleanup set it to
        /// null, and ResumeJob and CancelJob read null as "not running".
        /// </summary>
        Thread jobThread = null;
        Dictionary<string, IURLDLPlugin> tagToPlugin = null;
        /// <summary>
        /// False until a job's first run has started, so a resumed run skips the wait, OnCreate and
        /// the count increment; CleanupJob resets it.
        /// </summary>
        bool hasPreviouslyRun = false;
        /// <summary>
        /// Loaded from the "DLCount" setting in Initialise and written back in Shutdown; it drives
        /// the wait length.
        /// </summary>
        uint numDownloaded = 0;
        bool shuttingDown = false;

        internal const string JOB_MANAGER_UPGRADE_TAG = "jobman";

        public FreeJobManager(PluginConfig config)
        {

        }

        /// <summary>
        /// Must run before CreateJob, because CreateJob and the tag registry use pluginManager.
        /// </summary>
        public void Initialise(IPluginManager pluginMan, IJobUIManager uiCreator)
        {
            shuttingDown = false;
            pluginManager = pluginMan;
            pluginMan.PluginsChanged += PluginUpdate;
            UpdateTagRegistry();
            uiManager = uiCreator;

            Trace.WriteLine("FreeJobManager: Initialising. Plugins:");
            foreach (IURLDLPlugin plugin in thePlugins)
            {
                Trace.WriteLine(plugin.Name);
            }

            numDownloaded = Settings.GetInstance().Get<uint>("DLCount", 0);
        }

        /// <summary>
        /// After this, CreateJob rejects every request without offering the concurrent-job upgrade.
        /// </summary>
        public void SwitchedManagers()
        {
            pluginManager.PluginsChanged -= PluginUpdate;
            shuttingDown = true;

            Trace.WriteLine("FJM: Got switching signal, shutting down");
        }

        /// <summary>
        /// Builds a fresh map and assigns it only once complete, so a lookup sees the whole old map
        /// or the whole new one. Dictionary.Add throws if two plugins report the same tag.
        /// </summary>
        void UpdateTagRegistry()
        {
            List<IURLDLPlugin> plugins = pluginManager.GetPlugins();
            thePlugins = plugins;
            Dictionary<string, IURLDLPlugin> tagDict = new Dictionary<string, IURLDLPlugin>(plugins.Count);
            foreach (var plugin in plugins)
            {
                PluginInfo info = plugin.Info;
                tagDict.Add(info.tag, plugin);
            }

            tagToPlugin = tagDict;
        }

        /// <summary>
        /// The change details are ignored; the whole registry is rebuilt from the current plugin
        /// list.
        /// </summary>
        void PluginUpdate(object sender, PluginChangedArgs args)
        {
            UpdateTagRegistry();
        }

        /// <summary>
        /// Returns the first plugin, in plugin-list order, that accepts the URL, or null if none
        /// does.
        /// </summary>
        private IURLDLPlugin RecogniseURL(string url)
        {
            IURLDLPlugin idlp = null;
            foreach (IURLDLPlugin plugin in thePlugins)
            {
                if (plugin.RecognizeURL(url) == true)
                {
                    idlp = plugin;
                    break;
                }
            }

            return idlp;
        }

        IURLDLPlugin GetPluginForTag(string tag)
        {
            IURLDLPlugin thePlugin = null;
            tagToPlugin.TryGetValue(tag, out thePlugin);

            return thePlugin;
        }

        /// <summary>
        /// Tag path: the plugin manager recognises the URL, entitlement is checked, and the plugin
        /// is ensured and looked up by tag. Any refusal shows a prompt and returns before a job
        /// exists. A created job is stored, given a UI entry and started on its own thread.
        /// </summary>
        public void CreateJob(string url, string outputFile)
        {
            IURLDLJob job = null;
            if (currentJob == null && shuttingDown == false)
            {
                RecogniserDetails recRes = pluginManager.RecogniseURL(url);
                IURLDLPlugin thePlugin = null;
                if (recRes != null)
                {
                    try
                    {
                        bool haveTag = AppConfig.GetInstance().UserAllowed.HasUpgrade(recRes.Tag);
                        // Short-circuit order matters: with Upgrade true and the tag not held, the
                        // prompt shows without calling EnsurePlugin. Otherwise EnsurePlugin runs,
                        // and a false result also prompts.
                        if ((recRes.Upgrade == true && haveTag == false) || pluginManager.EnsurePlugin(recRes.Tag, uiManager) == false)
                        {
                            UpgradeRequiredException upExc = new UpgradeRequiredException(string.Format("'{0}' requires an upgrade to download. You may need to buy it or renew your subscription.", url), "", recRes.Tag, url, false);
                            uiManager.AskForPluginUpgrade(upExc);
                            // Don't have the associated plugin, bail
                            return;
                        }
                    }
                    catch (EntitlementException eEx)
                    {
                        bool LoadedFree = eEx.LoadedFree;
                        Trace.WriteLine(string.Format("FJM: Caught entitlement exception for {0}, loaded free = {1}", url, LoadedFree));
                        // Builds the message, two blank-line breaks, the fixed sentence, and the
                        // free-version note only when LoadedFree is true.
                        string message = string.Format("{0}{1}{2}{1}{3}",
                            eEx.Message,
                            Environment.NewLine + Environment.NewLine,
                            "Upgrade functionality will not be available.",
                            LoadedFree == true ? "The free version of the plugin has been loaded." : string.Empty);

                        uiManager.ShowMessageBox(message, "LetMeAtIt - Plugin Access Restricted", WinButtons.OK, WinIcon.Information);
                        // When the free version loaded, execution falls through to the tag lookup
                        // and uses that plugin.
                        if (LoadedFree == false)
                        {
                            return;
                        }
                    }
                    catch (AccessDeniedException adEx)
                    {
                        uiManager.ShowMessageBox(adEx.Message, "LetMeAtIt - Server Response Error", WinButtons.OK, WinIcon.Warning);
                        return;
                    }

                    thePlugin = GetPluginForTag(recRes.Tag);
                    if (thePlugin == null)
                    {
                        Trace.WriteLine("FJM: No plugin loaded after asking for non-upgrade plugin, showing main upgrade required message");
                        UpgradeRequiredException upExc = new UpgradeRequiredException(string.Format("The {0} plugin requires the main LetMeAtIt upgrade to access", recRes.Tag),
                            recRes.Tag, "lmaiup", url, true);
                        uiManager.AskForPluginUpgrade(upExc);
                        return;
                    }
                }

                // Reached when tag checks passed or the plugin manager recognised nothing. It
                // passes null before any fallback to the local plugin scan.
                uiManager.AskForPluginUpgrade(null);
                if (thePlugin == null)
                {
                    thePlugin = RecogniseURL(url);
                    if (thePlugin == null)
                    {
                        return;
                    }
                }
                
                try
                {
                    Trace.WriteLine(string.Format("FJM: Creating job to d/l {0} to {1}", url, outputFile));
                    job = thePlugin.CreateJob(url, outputFile);

                }
                catch (UpgradeRequiredException uEx)
                {
                    uiManager.AskForPluginUpgrade(uEx);
                }
                catch (Exception ex)
                {
                    string message = string.Format("'{0}' plugin failed to create job.\nError: {1}",
                        thePlugin.Name,
                        ex.Message);
                    uiManager.ShowMessageBox(message, "LetMeAtIt Lite", WinButtons.OK, WinIcon.Warning);
                }
            }
            else
            {
                Trace.WriteLine(string.Format("Rejecting job {0}-{1} because a job is active or jm switching has been initiated ({2})", url, outputFile, shuttingDown));

                if (shuttingDown == false)
                {
                    // tell the user we need upgrading to have concurrent jobs, but don't if we're shutting down
                    UpgradeRequiredException upEx = new UpgradeRequiredException("Multiple active jobs requires a job manager upgrade. This comes free with any purchase.",
                        "JobManager", JOB_MANAGER_UPGRADE_TAG, string.Empty, false);
                    uiManager.AskForPluginUpgrade(upEx);
                }
            }

            // job stays null after every rejection or failed creation, so only a successful
            // CreateJob reaches here.
            if (job != null)
            {
                currentJob = job;

                NewJobUIInfo jobInfo = new NewJobUIInfo(job, job.Name);
                uiEntry = uiManager.CreateNewJobUI(jobInfo);

                RunJob(currentJob, uiEntry);
            }
        }

        /// <summary>
        /// The token is ignored, because there is only ever one job. Clearing jobThread marks the
        /// job as suspended for ResumeJob and CancelJob.
        /// </summary>
        public void SuspendJob(object jobToken)
        {
            if (currentJob != null)
            {
                currentJob.Suspend();
                jobThread = null;
            }
        }

        /// <summary>
        /// A non-null jobThread means Suspend has not been called since the last start, so starting
        /// a second thread is avoided.
        /// </summary>
        public void ResumeJob(object jobToken)
        {
            if (currentJob != null)
            {
                if (jobThread != null)
                {
                    // it hasn't been suspended yet - ignore
                    return;
                }
                RunJob(currentJob, uiEntry);
            }
        }

        /// <summary>
        /// A running thread cleans up after the job's Run returns. When no thread holds the job,
        /// cleanup has to happen here or the slot stays occupied.
        /// </summary>
        public void CancelJob(object jobToken)
        {
            if (currentJob != null)
            {
                bool wasRunning = jobThread != null ? true : false;
                currentJob.Cancel();
                uiEntry.Cancelled = true;

                if (wasRunning == false)
                    CleanupJob(currentJob);
            }
        }

        public bool HasActiveJobs()
        {
            return currentJob != null ? true : false;
        }

        public void Shutdown(bool cancelActive)
        {
            // going to run out of time for any transfers underway
            if (currentJob != null)
            {
                // The thread is captured first because CancelJob can clear jobThread through
                // CleanupJob.
                Thread aThread = jobThread;
                CancelJob(currentJob);

                // wait for work to finish, pumping upgrade/update events
                if (aThread != null)
                {
                    // Waits in 200 ms slices so UI events keep being processed while the job
                    // thread winds down.
                    while (aThread.Join(200) == false)
                    {
                        uiManager.PumpEvents();
                    }
                }
            }

            var sInst = Settings.GetInstance();
            sInst.Set<string>("LastOutputDir", string.Empty);
            sInst.Set<uint>("DLCount", numDownloaded);
            sInst.Remove("LastSavedJobs");
        }

        /// <summary>
        /// Passes currentJob as a token, which CancelJob and SuspendJob ignore.
        /// </summary>
        public void StopAllJobs(bool cancel)
        {
            // only ever have one job
            if (cancel == true)
            {
                CancelJob(currentJob);
            }
            else
            {
                SuspendJob(currentJob);
            }
        }

        /// <summary>
        /// Bundles the UI entry and the job into one object, because Thread.Start passes a single
        /// argument.
        /// </summary>
        class DownloadArgs
        {
            public IJobUIEntry mainForm;
            public IURLDLJob job;
        }

        private void RunJob(IURLDLJob job, IJobUIEntry uiEntry)
        {
            DownloadArgs dArg = new DownloadArgs();
            dArg.mainForm = uiEntry;
            dArg.job = job;

            jobThread = new Thread(DoDownloadThread);
            jobThread.Start(dArg);
        }

        /// <summary>
        /// Example: with numDownloaded at 7, 7/3 is 2, giving 36 wait loops; counts 0–2 give 0;
        /// counts 9 and above give 54.
        /// </summary>
        int HowMuchToWait()
        {
            const int WAIT_PER_DOWNLOAD = 18;

            // wait 18s per file, up to a max of 3 towards 54s
            return (Math.Min((int)numDownloaded / 3, 3) * WAIT_PER_DOWNLOAD);
        }

        /// <summary>
        /// Each loop sleeps 1020 ms. Odd remaining counts show the countdown and even ones show the
        /// upgrade text, so with 36 loops the text alternates every loop. After the loops,
        /// numDownloaded + 1 is stored on the AppDomain under "DLs".
        /// </summary>
        void DoSomeWaiting(int restLoops, IJobUIEntry mainForm)
        {
            // allow a number of free downloads after which introduce wait time
            // increasing with each download
            while (restLoops > 0)
            {
                Thread.Sleep(1020);
                if ((restLoops & 0x01) == 1)
                {
                    mainForm.UpdateStatusText(string.Format("Having a rest - {0:F0}s", restLoops));
                }
                else
                {
                    mainForm.UpdateStatusText("Upgrade for no delay");
                }
                restLoops--;
            }

            AppDomain.CurrentDomain.SetData("DLs", numDownloaded + 1);
        }

        static void SetTZSlotData(LocalDataStoreSlot slot)
        {
            if (slot != null)
            {
                TimeZone tz = TimeZone.CurrentTimeZone;
                DateTime time = DateTime.Now;
                TimeSpan offset = tz.GetUtcOffset(time);
                Thread.SetData(slot, (uint)(offset.Ticks == 0 ? 1 : (offset.Ticks / offset.Ticks)));
            }
        }

        /// <summary>
        /// Runs on the job thread. It clears the slot only when its flags allow: an access denial
        /// leaves the job in place, and a false result from WaitForCompletion(0) skips cleanup.
        /// </summary>
        void DoDownloadThread(object o)
        {
            Thread myThread = System.Threading.Thread.CurrentThread;
            SetTZSlotData(Thread.GetNamedDataSlot("TZ"));

            DownloadArgs dArg = (DownloadArgs)o;
            IJobUIEntry mainForm = dArg.mainForm;
            IURLDLJob job = dArg.job;

            bool shouldDo = true;
            bool workFinished = false;

            if (hasPreviouslyRun == false)
            {
                // The wait only happens on a job's first run, so resuming after a suspend starts
                // immediately.
                DoSomeWaiting(HowMuchToWait(), mainForm);
            }

            try
            {
                if (hasPreviouslyRun == false)
                {
                    job.OnCreate(mainForm);
                    numDownloaded++;
                }
                hasPreviouslyRun = true;

                job.Run(mainForm);
                // Its result sets both flags. False leaves the job and its UI in place and skips
                // cleanup.
                workFinished = shouldDo = job.WaitForCompletion(0);
            }
            catch (AccessDeniedException accEx)
            {
                string url = job.Url;
                string message = string.Format("Access denied for {1}. Error reported is:\n{2}",
                    job.Name,
                    url.Substring(0, Math.Min(url.Length, 50)),
                    accEx.Message);

                uiManager.ShowMessageBox(message, "LetMeAtIt Lite - Access Denied", WinButtons.OK, WinIcon.Warning);

                // not finished, but don't want to check for further upgrades
                shouldDo = false;
                jobThread = null;
            }
            catch (UpgradeRequiredException uEx)
            {
                mainForm.UpdateStatusText("Upgrade required");
                uiManager.AskForPluginUpgrade(uEx);
            }
            catch (Exception ex)
            {
                uiManager.ShowJobException(ex, mainForm, job);
            }

            // cleanup/remove UI
            if (shouldDo == true)
            {
                if (workFinished == true)
                {
                    // Uses the uiEntry field rather than the thread's mainForm argument; both
                    // refer to the same entry for one job.
                    uiManager.JobComplete(uiEntry);
                }

                CleanupJob(job);
            }
        }

        /// <summary>
        /// Reached from the job thread after a run, or from CancelJob when no thread holds the job.
        /// Resetting hasPreviouslyRun makes the next job wait and call OnCreate.
        /// </summary>
        private void CleanupJob(IURLDLJob job)
        {
            hasPreviouslyRun = false;
            IJobUIEntry thisUI = null;
            
            // swap these and exchange so they are set to null whilst we do the cleanup work
            thisUI = Interlocked.Exchange(ref uiEntry, null);
            Interlocked.Exchange(ref currentJob, null);

            uiManager.RemoveAndDisposeUI(thisUI);
            job.Dispose();
            jobThread = null;
        }
    }
}
