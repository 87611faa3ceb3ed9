/*
 * Runs the downloader's main window. The constructor loads saved plugin options, gives the plugins
 * the launcher paths and UI services, checks dependencies and loads the built-in plugins, whose
 * job manager reaches this window through JobManagerChanged. On Load, clipboard watching starts
 * and a pool thread contacts the server, whose result is applied back on the UI thread. Each new
 * absolute URL copied to the clipboard asks for a save file and becomes a job on the current
 * manager, which calls back through the IJobUIManager methods to add, highlight and remove one row
 * per job. Closing unhooks the clipboard, shuts the manager down and saves settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using IURLDLPlugins;

namespace UrlDL
{
    /// <summary>
    /// The downloader's main window. It joins the settings, plugins and job manager at start,
    /// loads the server config, takes new URLs from the clipboard and shows one row per job.
    /// </summary>
    partial class MainDlg : Form, IJobUIManager
    {
        /// <summary>
        /// Settings key under which the plugin settings are written at close and read back by the
        /// next constructor.
        /// </summary>
        const string PLUGIN_OPTIONS = "PluginOptions";
        /// <summary>
        /// Settings key for the folder of the last confirmed save file, used as the next save
        /// dialog's starting folder.
        /// </summary>
        const string LAST_OUTPUT_DIR = "LastOutputDir";

        private StartupInfo si;
        private Settings settings;
        private Plugins plugins;
        private IDLManager jobManager;
        private WinServices uiServices;
        private NagScreen nagScreen;
        /// <summary>
        /// Last clipboard text seen, untrimmed; text must differ from it to be acted on, so text
        /// already present at start is ignored.
        /// </summary>
        private string lastClipboardText;
        /// <summary>
        /// True while the save dialog is open, so clipboard changes during it are dropped rather
        /// than opening a second dialog.
        /// </summary>
        private bool askingForFile;
        /// <summary>
        /// Set only after joining the viewer chain, so FormClosing leaves the chain only in that
        /// case.
        /// </summary>
        private bool inClipboardChain;
        /// <summary>
        /// The window after this one in the clipboard viewer chain; clipboard messages are
        /// forwarded to it.
        /// </summary>
        private IntPtr nextClipboardViewer;
        /// <summary>
        /// Created only when the viewer chain cannot be joined, to poll the clipboard instead.
        /// </summary>
        private System.Windows.Forms.Timer clipboardTimer;

        private MenuStrip mainMenu;
        private Panel jobList;
        private Label hintLabel;

        internal MainDlg(StartupInfo startupInfo)
        {
            InitializeComponent();
            // Mono raises Load while it makes a shown window's handle, before Invoke knows the
            // window's thread: made here, the server load's account prompt is sent to this thread
            CreateHandle();
            si = startupInfo;
            settings = new Settings(si.LauncherPath);

            // the plugin options saved last time, then this run's values
            var saved = settings.Get<JObject>(PLUGIN_OPTIONS);
            // With nothing saved, an empty dictionary is loaded instead of null.
            IURLDLPlugins.Settings.Load(saved != null ? saved.ToObject<Dictionary<string, object>>() : new Dictionary<string, object>());
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.TEMP_CODE_DIR, si.LauncherPath);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.TEMP_PLUGINS_DIR, si.PluginDir);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.TEMP_DEPS_DIR, si.DependencyDir);
            // One services object is shared by plugins and by ShowMessageBox below.
            uiServices = new WinServices(this);
            IURLDLPlugins.Settings.Set<IPluginUIServices>(IURLDLPlugins.Settings.TEMP_PLUGIN_UI_SERVICES, uiServices);

            Dependencies.CheckForDependencies(settings, si);
            if ((Dependencies.GetInstalledFlags() & Dependencies.Installed.CEF) == 0)
            {
                // it downloads on Windows, so there it works on a worker; elsewhere it only shows a
                // note, which Mono's modal boxes on two threads would lose the menu over
                if (Common.DetermineOS() == Common.OS.Win)
                    ThreadPool.QueueUserWorkItem(o => Dependencies.InstallCef());
                else
                    BeginInvoke(new Action(Dependencies.InstallCef));
            }

            plugins = new Plugins(si.PluginDir);
            plugins.JobManagerChanged += Plugins_JobManagerChanged;
            // The handler is attached before this call because loading the built-in manager raises
            // JobManagerChanged during it, which is what first sets jobManager; attached later,
            // that event would be missed.
            plugins.InitialLoad(new List<Type> { typeof(zzzDirectDLPlugin), typeof(FreeJobManager) });
            // Recognisers start from the local config; StartupLoadComplete replaces them when the
            // server sends a config.
            plugins.SetRecognisers(AppConfig.GetInstance().RawConfig.recognisers);
        }

        internal IDLManager JobManager
        {
            get { return jobManager; }
        }

        private void Plugins_JobManagerChanged(object sender, Plugins.NewJobManagerEventArgs args)
        {
            Trace.WriteLine($"MainDlg: Job manager is now {args.JobManager.GetType().Name}");
            jobManager = args.JobManager;
            // The manager is given this window as its UI manager, so its job rows come through the
            // IJobUIManager methods below.
            jobManager.Initialise(plugins, this);
        }

        #region Server load
        private void MainDlg_Load(object sender, EventArgs e)
        {
            StartClipboardWatch();
            // The server call runs on a pool thread so the window shows without waiting for it.
            ThreadPool.QueueUserWorkItem(LoadFromServer);
        }

        private void LoadFromServer(object o)
        {
            Server.InitialUpdateData data = null;
            string msg = null;
            try
            {
                data = Server.Load(this);
            }
            catch (Exception x)
            {
                Trace.WriteLine("MainDlg: " + Common.FormatException("server load", x));
                msg = $"Could not contact the server due to error '{x.Message}'. LetMeAtIt will continue with its local configuration.";
            }

            // An update is fetched only when the server names a URL and its update time is greater
            // than this build's version value, e.g. 5 against 4; a failed load leaves data null
            // and skips this.
            if (data != null && !string.IsNullOrEmpty(data.updateUrl) && data.updateTime > si.AppBuildVersion)
            {
                try
                {
                    Server.FetchUpdate(data.updateUrl);
                }
                catch (Exception x)
                {
                    Trace.WriteLine("MainDlg: " + Common.FormatException("fetching update", x));
                }
            }
            // Success and failure both end here, so the UI thread always gets the outcome; after a
            // failed load, data is null and msg holds the error text.
            BeginInvoke(new Action<Server.InitialUpdateData, string>(StartupLoadComplete), data, msg);
        }

        private void StartupLoadComplete(Server.InitialUpdateData data, string msg)
        {
            // An IP error replaces any other message and skips applying the config and
            // entitlements.
            if (data != null && !string.IsNullOrEmpty(data.ipError))
            {
                msg = data.ipError;
            }
            else if (data != null)
            {
                AppConfig cfg = AppConfig.GetInstance();
                // The config is updated first so the user agent, login config and recognisers
                // below are read from the new values.
                cfg.Update(data.appConfig);
                CommonNet.SetNewUserAgent(cfg.UserAgent);
                LMAILogin.UpdateConfig(cfg.AmzLoginConfig);
                plugins.SetRecognisers(cfg.RawConfig.recognisers);
                // Entitlements are only queued here as deferred loads; their plugins are
                // instantiated when EnsurePlugin next loads pending plugins.
                plugins.LoadEntitlements(data.entitlements);
            }

            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(this, msg, "LetMeAtIt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        #endregion

        #region Clipboard intake
        private void StartClipboardWatch()
        {
            // The current text is recorded before watching starts, so it is not taken as a new
            // URL.
            lastClipboardText = ReadClipboardText();
            try
            {
                // The returned handle is the next viewer in the chain, kept so clipboard messages
                // can be passed on.
                nextClipboardViewer = Win32.SetClipboardViewer(Handle);
                inClipboardChain = true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // no clipboard viewer chain here, so the clipboard is read on a timer
                clipboardTimer = new System.Windows.Forms.Timer { Interval = 500 };
                // Every half second the clipboard is compared with lastClipboardText, so the same
                // text is acted on only once.
                clipboardTimer.Tick += (s, a) => CheckClipboard();
                clipboardTimer.Start();
            }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Win32.WM_DRAWCLIPBOARD:
                    // CheckClipboard is posted so the save dialog does not open inside this
                    // message handler; the message is still forwarded so later viewers see the
                    // change.
                    BeginInvoke(new Action(CheckClipboard));
                    Win32.SendMessage(nextClipboardViewer, m.Msg, m.WParam, m.LParam);
                    break;
                case Win32.WM_CHANGECBCHAIN:
                    // When the next viewer leaves the chain, its successor in LParam becomes the
                    // next viewer; any other removal is passed down the chain.
                    if (m.WParam == nextClipboardViewer)
                        nextClipboardViewer = m.LParam;
                    else
                        Win32.SendMessage(nextClipboardViewer, m.Msg, m.WParam, m.LParam);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private static string ReadClipboardText()
        {
            try
            {
                // Returns null both when there is no text and when reading throws, so callers
                // treat the two alike.
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"MainDlg: Caught exception {e.Message} reading the clipboard");
                return null;
            }
        }

        private void CheckClipboard()
        {
            if (askingForFile)
                return;
            string text = ReadClipboardText();
            // The comparison uses the untrimmed text, while the URL test below uses the trimmed
            // text.
            if (string.IsNullOrEmpty(text) || text == lastClipboardText)
                return;
            // Recorded before the URL test, so text that is not a URL is not checked again until
            // it changes.
            lastClipboardText = text;
            text = text.Trim();
            if (Uri.IsWellFormedUriString(text, UriKind.Absolute))
            {
                AskForFileAndCreateJob(text);
            }
        }

        private void AskForFileAndCreateJob(string url)
        {
            askingForFile = true;
            try
            {
                using (var sfd = new SaveFileDialog())
                {
                    string name = Path.GetFileName(new Uri(url).LocalPath);
                    sfd.Title = "Save " + url;
                    sfd.FileName = string.IsNullOrEmpty(name) ? "download" : name;
                    sfd.InitialDirectory = settings.Get<string>(LAST_OUTPUT_DIR, string.Empty);
                    sfd.OverwritePrompt = true;
                    // Cancelling returns before any setting or job changes, and the finally block
                    // still clears askingForFile.
                    if (sfd.ShowDialog(this) != DialogResult.OK)
                        return;
                    // The folder is stored only for a confirmed file, ready to be the next
                    // dialog's starting folder.
                    settings.Set(LAST_OUTPUT_DIR, Path.GetDirectoryName(sfd.FileName));
                    CreateJob(url, sfd.FileName);
                }
            }
            finally
            {
                askingForFile = false;
            }
        }

        private void CreateJob(string url, string file)
        {
            try
            {
                // The retry reads jobManager again, which the JobManagerChanged handler has
                // already replaced by the time the exception is thrown; only one retry is made.
                try
                {
                    jobManager.CreateJob(url, file);
                }
                catch (NotForThisJobManagerException)
                {
                    // the job manager was just upgraded, so the new one takes the job
                    jobManager.CreateJob(url, file);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a second NotForThisJobManagerException, is logged and
                // shown instead of escaping to the clipboard handler.
                Trace.WriteLine("MainDlg: " + Common.FormatException("creating job for " + url, e));
                MessageBox.Show(this, $"Could not start the download of '{url}'.{Environment.NewLine}Error: {e.Message}", "LetMeAtIt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        #endregion

        #region IJobUIManager
        public IJobUIEntry CreateNewJobUI(NewJobUIInfo jobInfo)
        {
            // The row is always created on the UI thread, even when the manager calls from another
            // thread, and is returned to the caller.
            return (IJobUIEntry)InvokeOnUIThreadReturn(new Func<NewJobUIInfo, JobRow>(AddJobRow), jobInfo);
        }

        public IJobUIEntry[] CreateNewJobUIs(NewJobUIInfo[] jobs)
        {
            // Each entry goes through CreateNewJobUI in turn, so the results keep the input order.
            return Array.ConvertAll(jobs, CreateNewJobUI);
        }

        private JobRow AddJobRow(NewJobUIInfo jobInfo)
        {
            var row = new JobRow(jobInfo, this) { Dock = DockStyle.Top };
            jobList.Controls.Add(row);
            row.BringToFront();
            // The hint is hidden as soon as the first row is added.
            hintLabel.Visible = false;
            return row;
        }

        public void MarkJobActive(IJobUIEntry jobUI)
        {
            // The active job's row is highlighted in the system info colour.
            InvokeOnUIThread(() => ((Control)jobUI).BackColor = SystemColors.Info);
        }

        public void RemoveAndDisposeUI(IJobUIEntry jobUI)
        {
            // Entries that are not rows made by AddJobRow are ignored.
            var row = jobUI as JobRow;
            if (row == null)
                return;
            InvokeOnUIThread(() =>
            {
                jobList.Controls.Remove(row);
                row.Dispose();
                // The hint label stays in jobList, so a count of one means no job rows are left
                // and the hint shows again.
                hintLabel.Visible = jobList.Controls.Count == 1;
            });
        }

        public WinResult ShowMessageBox(string text, string caption, WinButtons buttons, WinIcon icon)
        {
            return uiServices.ShowMessageBox(text, caption, buttons, icon);
        }

        /// <summary>
        /// A null request means there is nothing to ask.
        /// </summary>
        public void AskForPluginUpgrade(UpgradeRequiredException ure)
        {
            if (ure == null)
                return;
            // The nag screen is a form, so it is shown through InvokeOnUIThread.
            InvokeOnUIThread(() => ShowNagScreen(nag => nag.AskForPluginUpgrade(ure.Message, ure.PluginTag, this)));
        }

        private void ShowNagScreen(Action<NagScreen> show)
        {
            show(GetNagScreen());
            // the upgrade screen hides rather than closes, and Mono then leaves this window disabled
            Enabled = true;
        }

        private NagScreen GetNagScreen()
        {
            // Created on first use and reused, so plugin upgrade requests and the Upgrade menu
            // share one screen.
            if (nagScreen == null)
            {
                nagScreen = new NagScreen(AppConfig.GetInstance());
            }
            return nagScreen;
        }

        public void PumpEvents()
        {
            // Lets a caller that is holding the UI thread have queued messages processed.
            Application.DoEvents();
        }

        public void ShowJobException(Exception e, IJobUIEntry jobUi, IURLDLJob job)
        {
            Trace.WriteLine("MainDlg: " + Common.FormatException("running job " + job.Name, e));
            // A null row is allowed; the error is then only logged and shown in the message box.
            jobUi?.SignalJobError(e.Message);
            ShowMessageBox($"'{job.Name}' failed.{Environment.NewLine}Error: {e.Message}", "LetMeAtIt", WinButtons.OK, WinIcon.Error);
        }

        public void InvokeOnUIThread(Action action)
        {
            // Synchronous either way: off the UI thread the caller waits until the action has run
            // there, while on it the action runs directly.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        public object InvokeOnUIThreadReturn(Delegate action, params object[] args)
        {
            // Returns the action's result in both cases, so callers cast it as CreateNewJobUI
            // does.
            return InvokeRequired ? Invoke(action, args) : action.DynamicInvoke(args);
        }

        public void AsyncInvokeOnUIThread(Delegate action, params object[] args)
        {
            // Posts without waiting, even from the UI thread, so the action runs after the current
            // message is handled.
            BeginInvoke(action, args);
        }

        public void JobComplete(IJobUIEntry jobUI)
        {
            var row = (JobRow)jobUI;
            // A cancelled job resets the title, and a finished one names the job in it.
            InvokeOnUIThread(() => Text = row.Cancelled ? "LetMeAtIt" : $"LetMeAtIt - finished {row.JobName}");
        }
        #endregion

        #region Menus
        private void optionsMenuItem_Click(object sender, EventArgs e)
        {
            using (var options = new OptionsForm())
            {
                options.ShowDialog(this);
            }
        }

        private void pluginsMenuItem_Click(object sender, EventArgs e)
        {
            using (var about = new PluginAbout(plugins.GetPluginInfo(), AppConfig.GetInstance()))
            {
                about.ShowDialog(this);
            }
        }

        private void upgradeMenuItem_Click(object sender, EventArgs e)
        {
            // Shows the same cached screen as plugin upgrade requests; ShowNagScreen re-enables
            // this window afterwards.
            ShowNagScreen(nag => nag.ShowDialog(this));
        }

        private void updateYtdlMenuItem_Click(object sender, EventArgs e)
        {
            // Runs on a pool thread so the menu returns at once.
            ThreadPool.QueueUserWorkItem(YTDLUpdater.UserRequested);
        }

        private void resetCredentialsMenuItem_Click(object sender, EventArgs e)
        {
            // Clears the persisted data of every active plugin before confirming.
            plugins.ResetCredentials();
            MessageBox.Show(this, "The saved plugin credentials have been cleared.", "LetMeAtIt", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void dumpLogMenuItem_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.DefaultExt = ".bin";
                sfd.Filter = "Log Files (*.bin)|*.bin";
                sfd.OverwritePrompt = true;
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    // The log contents are written as raw bytes to the chosen file.
                    File.WriteAllBytes(sfd.FileName, DebugLogger.GetContents());
                }
            }
        }

        private void aboutMenuItem_Click(object sender, EventArgs e)
        {
            using (var about = new AboutBox(Icon))
            {
                about.ShowDialog(this);
            }
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        /// <summary>
        /// Clipboard watching ends before the job manager shuts down, so no job can start during
        /// shutdown; plugin settings are put in the settings store before it is saved.
        /// </summary>
        private void MainDlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            clipboardTimer?.Stop();
            if (inClipboardChain)
            {
                // Leaves the viewer chain so the chain is relinked to nextClipboardViewer.
                Win32.ChangeClipboardChain(Handle, nextClipboardViewer);
            }
            jobManager.Shutdown(true);
            // Stored under PLUGIN_OPTIONS for the next run's constructor to load.
            settings.Set(PLUGIN_OPTIONS, JObject.FromObject(IURLDLPlugins.Settings.GetSettingToSave()));
            settings.Save();
            CefGlobal.Shutdown();
        }

        /// <summary>
        /// Builds a menu item with its click handler attached.
        /// </summary>
        private ToolStripMenuItem MenuItem(string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Builds the menus and a fill-docked job panel holding only the hint label, which
        /// RemoveAndDisposeUI's count check depends on; Load and FormClosing are wired here, so
        /// clipboard watching and the server load start only when the form loads.
        /// </summary>
        private void InitializeComponent()
        {
            mainMenu = new MenuStrip();
            jobList = new Panel();
            hintLabel = new Label();
            SuspendLayout();

            var fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] {
                MenuItem("&Options...", optionsMenuItem_Click),
                MenuItem("&Plugins...", pluginsMenuItem_Click),
                MenuItem("&Upgrade...", upgradeMenuItem_Click),
                MenuItem("Update &youtube-dl", updateYtdlMenuItem_Click),
                MenuItem("&Reset credentials", resetCredentialsMenuItem_Click),
                new ToolStripSeparator(),
                MenuItem("E&xit", exitMenuItem_Click) });
            var helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.AddRange(new ToolStripItem[] {
                MenuItem("&Dump log...", dumpLogMenuItem_Click),
                MenuItem("&About", aboutMenuItem_Click) });
            mainMenu.Items.AddRange(new ToolStripItem[] { fileMenu, helpMenu });
            mainMenu.Name = "mainMenu";

            hintLabel.Dock = DockStyle.Fill;
            hintLabel.Name = "hintLabel";
            hintLabel.Text = "Copy the URL of a video or file to the clipboard to download it";
            hintLabel.TextAlign = ContentAlignment.MiddleCenter;

            jobList.AutoScroll = true;
            jobList.Dock = DockStyle.Fill;
            jobList.Name = "jobList";
            jobList.Controls.Add(hintLabel);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(560, 300);
            Controls.Add(jobList);
            Controls.Add(mainMenu);
            MainMenuStrip = mainMenu;
            Name = "MainDlg";
            Text = "LetMeAtIt";
            Load += MainDlg_Load;
            FormClosing += MainDlg_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
