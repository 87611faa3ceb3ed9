/*
 * Downloads a URL straight to a local file over HTTP when the user agrees to fetch it directly.
 * zzzDirectDLPlugin asks the user in RecognizeURL and creates one DirectDLJob per URL. The job's
 * Run streams the response to disk while reporting progress through IJobUIEntry. Cancel and
 * Suspend only set bits in statusFlags, which Run polls after each buffer. A suspended job keeps
 * gotSoFar, so its next Run resumes with an HTTP Range request. A finished or cancelled job
 * signals finEv for WaitForCompletion and calls plugin.RemoveJob.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using IURLDLPlugins;

namespace UrlDL
{
    /// <summary>
    /// Only url, file, totalSize and gotSoFar are serialized. After deserialization,
    /// SetNonSerializedMembers must be called before Run, since finEv, plugin and statusFlags are
    /// otherwise null.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = false, Feature = "-rename")]
    class DirectDLJob : IURLDLPlugins.IURLDLJob
    {
        private string             url;
        private string             file;
        /// <summary>
        /// totalSize 0 means the size is not known. gotSoFar counts bytes already written to file
        /// and is the resume offset.
        /// </summary>
        private long               totalSize;
        private long               gotSoFar;
        [NonSerialized]
        private ManualResetEvent   finEv;
        [NonSerialized]
        private zzzDirectDLPlugin  plugin;
        [NonSerialized]
        private IURLDLPlugins.JobStatus statusFlags;

        public DirectDLJob(string inUrl, string inFile, zzzDirectDLPlugin inPlugin)
        {
            url = inUrl;
            file = inFile;
            gotSoFar = totalSize = 0;

            SetNonSerializedMembers(inPlugin);

            Trace.WriteLine(string.Format("DirectDL: Creating job for {0} to {1}", inUrl, inFile));
        }

        /// <summary>
        /// Creates a fresh JobStatus and an unsignalled event, so calling it on a live job also
        /// discards its pending requests and completion signal.
        /// </summary>
        public void SetNonSerializedMembers(zzzDirectDLPlugin inPlugin)
        {
            statusFlags = new JobStatus();
            finEv       = new ManualResetEvent(false);
            plugin      = inPlugin;
        }

        public override void OnCreate(IJobUIEntry progressWnd)
        {

        }

        private void AddRangeHeader(HttpWebRequest req, long startPoint)
        {
            // Range is a restricted header on HttpWebRequest, so the public Headers.Add rejects
            // it; the non-public AddWithoutValidate adds it directly. With startPoint 1048576 the
            // header becomes 'bytes=1048576-', meaning from that byte to the end.
            typeof(WebHeaderCollection).GetMethod(
                "AddWithoutValidate", 
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(
                    req.Headers, 
                    new string[] { "Range", string.Format("bytes={0:F0}-", startPoint) });

            Trace.WriteLine(string.Format("DirectDL: Adding range header starting at {0}", startPoint));
        }

        /// <summary>
        /// All progress string updates should happen here, the
        /// download settings will take care of resizing the box
        /// </summary>
        public override void Run(IJobUIEntry progressWnd)
        {
            // Resetting both lets a job run again after Suspend without stopping at once on the
            // old request.
            statusFlags.Reset();
            finEv.Reset();           

            HttpWebRequest req = CommonNet.CreateHttpWebRequest(url);

            // A nonzero gotSoFar means a resumed run. The request asks for the rest of the file,
            // and the data is appended to the existing file; a fresh run replaces the file.
            if (gotSoFar > 0)
            {
                AddRangeHeader(req, gotSoFar);
                Trace.WriteLine(string.Format("Starting download of {0} from {1}", 
                    this.Url, gotSoFar));
            }

            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            // A server that ignores the range sends the whole file, which then starts afresh.
            if (gotSoFar > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                gotSoFar = 0;
            }

            // The size is taken on the first run that reports it. A resumed response's
            // ContentLength covers only the remainder, so what was saved before is added. A
            // missing length (-1) becomes 0, which means unknown size.
            if (totalSize == 0)
            {
                // Example: resuming at 3,000,000 bytes with a ContentLength of 7,000,000 gives a
                // totalSize of 10,000,000.
                totalSize = resp.ContentLength < 0 ? 0 : resp.ContentLength + gotSoFar;
            }
            bool unknownSize = (totalSize == 0);

            Trace.WriteLine(string.Format("DirectDL: {0} has a size of {1} bytes", this.Url, totalSize));
            progressWnd.UpdateStatusText("Accessing...");

            int           loop          = 1;

            using (Stream responseStream = resp.GetResponseStream())
            using (FileStream localStream = new FileStream(file, gotSoFar > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[65536];

                progressWnd.UpdateStatusText("Downloading...");
                if (unknownSize)
                {
                    progressWnd.SetProgressToMarquee();
                }
                else
                {
                    // The progress length counts 64 KiB buffers still to come: (10,000,000 -
                    // 3,000,000) / 65536 gives 106 ticks after truncation.
                    progressWnd.SetProgressLength((int)((totalSize - gotSoFar) / buf.Length));
                }

                int       readThisTime      = 0;
                int       readLastLoop      = 0;
                bool      bail              = false;

                // bail is tested before the next Read, so once Cancel or Suspend is seen, no
                // further data is read.
                while (!bail && (readThisTime = responseStream.Read(buf, 0, buf.Length)) > 0)
                {
                    localStream.Write(buf, 0, readThisTime);
                    gotSoFar += readThisTime;
                    readLastLoop += readThisTime;

                    if (!unknownSize)
                    {
                        // Ticks once per full 64 KiB received, and the remainder carries over in
                        // readLastLoop. For example, reads of 40,000 and then 40,000 give one tick
                        // and leave 14,464.
                        while (readLastLoop >= buf.Length)
                        {
                            progressWnd.TickProgress();
                            readLastLoop -= buf.Length;
                        }
                    }

                    bail = statusFlags.IsSet(JobStatus.Flags.CancelRequested | JobStatus.Flags.SuspendRequested);

                    // The status text is refreshed every tenth read rather than on every buffer.
                    if (loop % 10 == 0)
                    {
                        string msg;

                        if (unknownSize)
                        {
                            msg = string.Format("Downloaded {0:F0} bytes", gotSoFar);
                        }
                        else
                        {
                            msg = string.Format("Downloaded {0:F0}/{1:F0} bytes", gotSoFar, totalSize);
                        }
                        progressWnd.UpdateStatusText(msg);
                    }
                    ++loop;
                }
                progressWnd.SetProgressVisibility(false);
            }

            // The final byte count is shown only for a download that ran to the end. A cancelled
            // job keeps its last in-loop status, and a suspended one gets 'Suspended' below.
            if (!statusFlags.IsSet(JobStatus.Flags.CancelRequested | JobStatus.Flags.SuspendRequested))
            {
                string msg;

                if (unknownSize)
                {
                    msg = string.Format("Downloaded {0:F0} bytes", gotSoFar);
                }
                else
                {
                    msg = string.Format("Downloaded {0:F0}/{1:F0} bytes", gotSoFar, totalSize);
                }
                progressWnd.UpdateStatusText(msg);
            }

            // Completed and cancelled jobs both signal finEv and are passed to RemoveJob. A
            // suspended job stays unsignalled, keeping gotSoFar for the Range resume.
            if (!statusFlags.IsSet(JobStatus.Flags.SuspendRequested))
            {
                finEv.Set();
                this.plugin.RemoveJob(this);
            }
            else
            {
                progressWnd.UpdateStatusText("Suspended");
            }
        }

        public override void Cancel()
        {
            statusFlags.Or(JobStatus.Flags.CancelRequested);
            Trace.WriteLine(string.Format("DirectDL: Cancelling job for {0}", this.Url));
        }

        public override void Suspend()
        {
            statusFlags.Or(JobStatus.Flags.SuspendRequested);
            Trace.WriteLine(string.Format("DirectDL: Suspeding job for {0}", this.Url));
        }

        public override JobStatus GetStatusFlags()
        {
            return statusFlags;
        }

        public override bool WaitForCompletion(int timeout)
        {
            return finEv.WaitOne(timeout);
        }

        public override string Name
        {
            get 
            {
                // The name includes at most the first 100 characters of the URL.
                return string.Format("DirectDL {0}", url.Substring(0, Math.Min(url.Length, 100)));
            }
        }

        public override string Url
        {
            get 
            {
                return url;
            }
        }

        public override void Dispose()
        {
            // Releases the event handle, so WaitForCompletion cannot be used after Dispose.
            finEv.Close();
        }

        public override string DebugData
        {
            get 
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("DirectDL url: {0}", url);       sb.AppendLine();
                sb.AppendFormat("Local File: {0}", file);        sb.AppendLine();
                sb.AppendFormat("Got so far / Total Size: {0}/{1}", gotSoFar, totalSize); sb.AppendLine();

                return sb.ToString();
            }
        }
    }

    [Obfuscation(Exclude = false, Feature = "-rename")]
    class zzzDirectDLPlugin : IURLDLPlugins.IURLDLPlugin
    {
        protected IJobManager   jobMan;

        public zzzDirectDLPlugin(Common.PluginConfig config)
        {
        }

        public void SetJobManager(IJobManager manager)
        {
            this.jobMan = manager;
        }

        public override bool RecognizeURL(string url)
        {
            // Only Yes claims the URL; both No and Cancel decline it. The URL shown in the prompt
            // is cut to 50 characters.
            return DialogResult.Yes == MessageBox.Show(string.Format(
                "No plugin recognized the url '{0}'. Download the file directly?", url.Substring(0, Math.Min(url.Length, 50))),
                "LetMeAtIt", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }

        public override IURLDLPlugins.IURLDLJob CreateJob(string url, string outputFile)
        {
            // Each job holds this plugin so that it can call RemoveJob when it ends.
            return new DirectDLJob(url, outputFile, this);
        }
        
        #region Job Persistence
        public override ICollection<IURLDLPlugins.IURLDLJob> LoadPersistedJobs(string directory)
        {
            // This plugin keeps nothing across runs: loading gives an empty list, and PersistJobs
            // returns 0.
            return new List<IURLDLJob>();
        }

        public override uint PersistJobs(string directory, ICollection<IURLDLPlugins.IURLDLJob> jobs)
        {
            return 0;
        }
        #endregion


        public override string Name
        {
            get { return "DirectDL"; }
        }

        public override IURLDLPlugins.PluginInfo Info
        {
            get
            {
                // The version reported is the running assembly's version.
                return new IURLDLPlugins.PluginInfo()
                {
                    aboutText = "Does direct downloads of URLs",
                    name = this.Name + " Lite",
                    version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                    tag = "directdl"
                };
            }
        }

        public virtual void RemoveJob(DirectDLJob job)
        {
            // LMAI never readds...
        }

        public override void ClearPersistedData()
        {

        }
    }
}
