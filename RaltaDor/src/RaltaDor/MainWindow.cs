using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using UrlDL;
using RaltaDor.Properties;
using IURLDLPlugins;

namespace RaltaDor
{
    public partial class MainWindow : Form, IJobUIEntry
    {
        private const string FIRST_URL = "https://network.dortedex.com/home";
        private const string STARTUP_URL = "about:blank";
        private ChromiumWebBrowser webView;
        private bool created;
        private Plugins plugins;
        private IRequestInterceptor reqInterceptor;
        private UrlDL.Settings settings;
        private int dlCount;

        internal MainWindow(UrlDL.Settings s)
        {
            InitializeComponent();
            Icon = GetPEIcon();

            // plugin messaging is implemented via UI services on windows, so set up that service
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.TEMP_PLUGIN_UI_SERVICES, new WinServices(this));

            plugins = new Plugins();
            settings = s;
            LoadButtonIcons();

            // A stored 0 means no size was saved yet. The size is only applied when both values
            // are positive.
            int ht = s.Get(UrlDL.Settings.WINDOW_HEIGHT, 0);
            int wid = s.Get(UrlDL.Settings.WINDOW_WIDTH, 0);
            if ((ht > 0) && (wid > 0))
            {
                this.Size = new Size(wid, ht);
            }
            dlCount = 0;
            SetDLCount();
            // The designer fixes the splitter at 32, so it is rescaled once here and again on each
            // DPI change of the container.
            MoveSplitterForDPI();
        }

        /// <summary>
        /// Resets the splitter distance (height of the URL area) based on the basic size in
        /// pixels of a 96dpi screen
        /// </summary>
        /// <remarks>
        /// .net's scaling handles making controls that are within the master controls to resize, but
        /// because we are explictly setting the height, placing it outside of master controls prevents
        /// this from resizing.
        /// </remarks>
        void MoveSplitterForDPI()
        {
            // the button image icons need to fit in our top panel, which means we want the size to be >= at least
            // 32px square, and naturally need to be adjusted for any dpi scaling
            int newSplitter = Math.Max(DPI.LogicalToDeviceDPI(this, 32), 32);

            masterContainer.SplitterDistance = newSplitter;
            Trace.WriteLine(string.Format("RaltaDor: DPI changed to {0}, splitter pos moved to {1} (= 32 scaled to dpi)",
                DPI.DeviceDPI(this), newSplitter));

        }

        private void MasterContainer_DpiChangedAfterParent(object sender, EventArgs e)
        {
            MoveSplitterForDPI();
        }

        /// <summary>
        /// Requests initial app data from the server, sets up any plugins, and then calls us back after the
        /// load completes
        /// </summary>
        /// <param name="o"></param>
        private void LoadFromServer(object o)
        {
            string msg = string.Empty;

            // what we're going to do on success and/or error - call back to the UI on the right thread 
            Action<string> act = StartupLoadComplete;

            // loadStep stays 0 only if Server.Load throws. The message then says "contact server";
            // any later failure says "load plugins".
            int loadStep = 0;
            try
            {
                Server.InitialUpdateData data = Server.Load(this);
                loadStep++;
                // On a server-reported error, reqInterceptor stays null and the app runs in
                // passthrough mode with this message.
                if (!string.IsNullOrEmpty(data.ipError))
                {
                    msg = data.ipError;
                }
                else
                {
                    // save the stuff we got
                    AppConfig cfg = AppConfig.GetInstance();
                    cfg.Update(data.appConfig);

                    // lots of plugins need this, so set this one first
                    CommonNet.SetNewUserAgent(cfg.UserAgent);
                    LMAILogin.UpdateConfig(cfg.AmzLoginConfig);

                    // get the list of plugin descriptors with authorization to request
                    reqInterceptor = plugins.LoadPlugins(data.entitlements);
                }

                // fallthrough is success - reqInterceptor *can* be null, if the server decided
                // that no plugins were authorized
            }
            catch (Exception x)
            {
                // log it and prepare the message for the user
                string str = Common.FormatException("server load", x);
                Trace.WriteLine("RaltaDor: " + str);
                msg = string.Format(
                    "Failed to {0} due to error '{1}'. The app will continue in passthrough mode",
                    loadStep == 0 ? "contact server" : "load plugins",
                    x.Message);
                // fallthrough is error
            }

            // tell the UI thread we're done
            BeginInvoke(act, msg);
        }

        private void ShowMessage(string msg)
        {
            MessageBox.Show(this, msg, "RaltaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void InitWebView()
        {
            // reqInterceptor is null in passthrough mode, and DORTEDEXRequestHandler is then given
            // null.
            if (reqInterceptor != null)
            {
                reqInterceptor.SetUI(this);
            }
            webView = new ChromiumWebBrowser(STARTUP_URL, null) { Dock = DockStyle.Fill };
            webView.AddressChanged += Wv_AddressChange;
            webView.IsBrowserInitializedChanged += Wv_BrowserCreated;
            webView.LoadingStateChanged += Wv_LoadingStateChange;
            webView.RequestHandler = new DORTEDEXRequestHandler(reqInterceptor);
            webView.MenuHandler = new DORTEDEXMenuHandler();
            // Panel2 still holds startupLabel. The webview goes beneath it so the label stays
            // visible until Wv_BrowserCreated removes it.
            masterContainer.Panel2.Controls.Add(webView);
            // move the webview to the bottom of the Z-order within Panel2
            webView.SendToBack();
            Trace.WriteLine("Finished initialising webview");
        }

        private void Wv_AddressChange(object sender, AddressChangedEventArgs e)
        {
            // Address events can report a frame other than the main one. Only an address matching
            // the main frame's URL goes into the text box.
            bool isMainFrame = e.Browser.MainFrame.Url == e.Address;
            Trace.WriteLine(string.Format("BrowserWindow: Address changed to {0}, is main frame = {1}, CanForward = {2}, CanBack = {3}", 
                e.Address, isMainFrame, webView.CanGoForward, webView.CanGoBack));
            if (isMainFrame)
            {
                urlText.Text = e.Address;
            }
        }

        private void Wv_LoadingStateChange(object sender, LoadingStateChangedEventArgs e)
        {
            string curUrl = webView.GetMainFrame().Url;
            Trace.WriteLine(string.Format("BrowserWindow: LoadingStateChange {0}, isBusy = {1}", curUrl, e.IsLoading));
            backButton.Enabled = e.CanGoBack;
            forwardButton.Enabled = e.CanGoForward;
        }

        private void Wv_BrowserCreated(object sender, EventArgs e)
        {
            Trace.WriteLine("BrowserWindow: Created, navigating to " + FIRST_URL);
            this.created = true;
            // The webview starts on about:blank. The real site is only loaded once the browser
            // reports it is initialized.
            webView.Load(FIRST_URL);
            masterContainer.Panel2.Controls.Remove(startupLabel);
            copyUrlButton.Enabled = true;
        }

        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The window is hidden before teardown. created is only set once the browser exists,
            // so webView is only stopped and disposed when it was initialized.
            this.Hide();
            Clipboard.Shutdown();
            if (created)
            {
                webView.Stop();
                webView.Dispose();
            }
            // This writes the size recorded by MainWindow_Resize.
            settings.Save();
        }

        private void copyUrlButton_Click(object sender, EventArgs e)
        {
            string url = urlText.Text;
            // Only absolute, well-formed URIs reach the downloader. Anything else, such as an
            // empty box, is reported and ignored.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                MessageBox.Show(
                    string.Format("'{0}' is not a valid url to copy", url), "RaltaDor");
                return;
            }

            Clipboard.PutLinkOnClipboard(url);
            IncrementDLCount();
        }

        // thread context: UI, only
        private void StartupLoadComplete(string msg)
        {
            // This runs on the UI thread through BeginInvoke from LoadFromServer. Reset Tokens is
            // disabled in passthrough because there is no interceptor to reset.
            string mode;
            if (reqInterceptor != null)
            {
                mode = "Unblock mode";
            }
            else
            {
                mode = "Passthrough mode";
                resetTokensToolStripMenuItem.Enabled = false;
            }
            Trace.WriteLine(mode);

            // Clipboard.Init is paired with Clipboard.Shutdown in MainWindow_FormClosing.
            Clipboard.Init();
            InitWebView();
            Text += " - " + mode;

            // show the server error here
            if (!string.IsNullOrEmpty(msg))
            {
                ShowMessage(msg);
            }
        }

        private void LoadButtonIcons()
        {
            // Transparency is applied before the arrows are copied, so the rotated right arrows
            // inherit it.
            Bitmap larr  = Resources.larr;
            Bitmap larrd = Resources.larrdis;
            larr.MakeTransparent(Color.Magenta);
            larrd.MakeTransparent(Color.Magenta);

            Bitmap rarr = new Bitmap(larr);
            rarr.RotateFlip(RotateFlipType.Rotate180FlipNone);

            Bitmap rarrd = new Bitmap(larrd);
            rarrd.RotateFlip(RotateFlipType.Rotate180FlipNone);

            // Each Tag holds {disabled, enabled} images, indexed by Convert.ToInt32(Enabled) in
            // SetNavButtonImage. The buttons start disabled, so the disabled images are set first.
            backButton.Tag = new Bitmap[] { larrd, larr };
            forwardButton.Tag = new Bitmap[] { rarrd, rarr };

            forwardButton.BackgroundImage = rarrd;
            backButton.BackgroundImage = larrd;
        }

        private void forwardButton_Click(object sender, EventArgs e)
        {
            // The button state only changes on loading-state events, so the browser is checked
            // again before navigating.
            if (webView.CanGoForward)
            {
                webView.Forward();
            }
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            if (webView.CanGoBack)
            {
                webView.Back();
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void MainWindow_Resize(object sender, EventArgs e)
        {
            if (settings != null)
            {
                // Sizes below MinimumSize, such as those of a minimized window, are not stored.
                // The null check covers Resize firing from InitializeComponent before settings is
                // assigned.
                if (Width >= this.MinimumSize.Width)
                {
                    settings.Set(UrlDL.Settings.WINDOW_WIDTH, Width);
                }

                if (Height >= this.MinimumSize.Height)
                {
                    settings.Set(UrlDL.Settings.WINDOW_HEIGHT, Height);
                }
            }
        }

        private void SetNavButtonImage(Button pb)
        {
            Bitmap[] bmps = (Bitmap[])pb.Tag;
            // false gives 0 (disabled image) and true gives 1 (enabled image).
            int bmpNum = Convert.ToInt32(pb.Enabled);
            Bitmap bmp = bmps[bmpNum];
            pb.BackgroundImage = bmp;

        }

        private void backButton_EnabledChanged(object sender, EventArgs e)
        {
            SetNavButtonImage((Button)sender);
        }

        private void forwardButton_EnabledChanged(object sender, EventArgs e)
        {
            SetNavButtonImage((Button)sender);
        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            SetupDPILogging();
            // The server load runs on a pool thread so the form stays responsive. Its result comes
            // back through StartupLoadComplete.
            ThreadPool.QueueUserWorkItem(LoadFromServer);
        }

        /// <summary>
        /// With Conditional("NET4"), calls to these methods are removed unless NET4 is defined. The
        /// "DLs" AppDomain value is then never set.
        /// </summary>
        [Conditional("NET4")] private void IncrementDLCount() { ++dlCount; SetDLCount(); }

        // we need hooks for these because the app updater stats us
        [Conditional("NET4")] private void SetDLCount()
        {
            AppDomain.CurrentDomain.SetData("DLs", dlCount);
        }

        private void DumpLog(IWin32Window owner)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.CheckPathExists = true;
                sfd.DefaultExt = ".bin";
                sfd.Filter = "Log Files (*.bin)|*.bin";
                sfd.FilterIndex = 0;
                sfd.RestoreDirectory = true;
                sfd.SupportMultiDottedExtensions = true;
                sfd.ValidateNames = true;
                sfd.OverwritePrompt = true;
                if (sfd.ShowDialog(owner) == DialogResult.OK)
                {
                    byte[] contents = DebugLogger.GetContents();
                    // 3 tries - 250ms sleep between each
                    const int NUM_TRIES = 3;
                    // There are up to 3 attempts with a 250ms sleep after each failure, blocking
                    // the UI thread for at most 750ms. A final failure is shown to the user.
                    for (int tryCnt = 0; tryCnt < NUM_TRIES; tryCnt++)
                    {
                        try
                        {
                            File.WriteAllBytes(sfd.FileName, contents);
                            break;
                        }
                        catch (Exception x)
                        {
                            Trace.WriteLine(string.Format("MainDlg: Caught exception {0} trying to dump debuglog", x.Message));
                            if (tryCnt == NUM_TRIES - 1)
                                MessageBox.Show(owner, $"Could not save the log to '{sfd.FileName}'.{Environment.NewLine}Error: {x.Message}", "RaltaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            Thread.Sleep(250);
                        }
                    }
                }
            }
        }

        private void dumpLogMenuItem_Click(object sender, EventArgs e)
        {
            DumpLog(this);
        }

        private void aboutRaltaDorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (AboutBox about = new AboutBox(Icon))
            {
                about.ShowDialog();
            }
        }

        public static Icon GetPEIcon()
        {
            // 1. get a custom icon from resources in this instance, in case we're running as a plugin but need
            // to have our own icon
            try
            {
                IntPtr hInst = Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().ManifestModule);
                // LoadResIcon returns 0 on success and puts the icon handle into hInst, which
                // reuses the instance variable. The size asked for is 128x128.
                int err = Win32.LoadResIcon(hInst, ((IntPtr)32512) /* IDI_APPLICATION */, 128, 128, out hInst);
                // 2. if that failed, prefer the launcher's icon to the generic windows icon
                if (err != 0)
                {
                    // The launcher's HINSTANCE is read from AppDomain data. If absent, err stays
                    // non-zero and step 3 runs.
                    object val = AppDomain.CurrentDomain.GetData("LauncherHINSTANCE");
                    if (val != null)
                    {
                        err = Win32.LoadResIcon((IntPtr)val, ((IntPtr)32512) /* IDI_APPLICATION */, 128, 128, out hInst);
                    }
                }
                if (err == 0)
                {
                    return Icon.FromHandle(hInst);
                }
            }
            catch (Exception)
            {
                // failed... eat it and fall out
            }

            // 3. as a last resort, extract the associated icon out of the windows module
            string file = AppDomain.CurrentDomain.GetData("LauncherFile") as string;
            // Without a "LauncherFile" value, the icon of this executable is used.
            return Icon.ExtractAssociatedIcon(string.IsNullOrEmpty(file) ? Application.ExecutablePath : file);
        }

        private void howToUseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            HelpWindow help = new HelpWindow("RaltaDor");
            help.Show(this);
        }

        private void resetTokensToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (reqInterceptor != null)
            {
                reqInterceptor.Reset();
            }
        }

        #region trampoline new dpi code
        void MainWindow_DpiChanged(object sender, object e)
        {
            // The args type may not exist at compile time, so both values are read by property
            // name. Unless both are found, the change is only traced.
            var pis = e.GetType().GetProperties();
            int newDPI = 0, oldDPI = 0, found = 0;
            foreach (var pi in pis)
            {
                if (pi.Name == "DeviceDpiNew")
                {
                    newDPI = (int)pi.GetValue(e);
                    found++;
                }
                else if (pi.Name == "DeviceDpiOld")
                {
                    oldDPI = (int)pi.GetValue(e);
                    found++;
                }
                if (found == 2)
                    break;
            }

            if (found != 2)
            {
                Trace.WriteLine($"Main: Didn't find dpi properties in change object of type {e.GetType().Name}");
                return;
            }
            Trace.WriteLine($"Main: DPI change - old dpi = {oldDPI}, new dpi = {newDPI}");
            DebugLogger.LogDPI(this);

        }
        static void DpiChangeTrampoline(MainWindow dlg, object o)
        {
            if (dlg != null)
            {
                dlg.MainWindow_DpiChanged(dlg, o);
            }
            else
            {
                Trace.WriteLine($"Main: DPI change but dlg is null?");
            }
        }
        #endregion

        private void SetupDPILogging()
        {
            // A DPI of 0 means the DeviceDpi property was not found, and no DPI change handler is
            // attached.
            if (DPI.DeviceDPI(this) != 0)
            {
                Type frmType = typeof(Form);
                #region trampoline new dpi code
                // the DpiChanged event and DpiChangedEventArgs may not exist in the framework we are running on,
                // so they are looked up by reflection and the handler is emitted at runtime
                var theEvent = frmType.GetEvent("DpiChanged");
                Type dpiChangedType = frmType.Assembly.GetType("System.Windows.Forms.DpiChangedEventArgs");
                if (theEvent != null && dpiChangedType != null)
                {
                    Type thisType = typeof(MainWindow);
                    // The trampoline is found by name as a private static method, so renaming it
                    // or making it an instance method leaves trampolineMI null.
                    MethodInfo trampolineMI = thisType.GetMethod("DpiChangeTrampoline", BindingFlags.NonPublic | BindingFlags.Static);
                    // yields a method with parameters (MainWindow, object, DpiChangedEventArgs), bound to this as the first
                    // argument, which forwards the sender and event args to the trampoline
                    DynamicMethod handler = new DynamicMethod("DpiChangeHandler", null, new Type[] { thisType, typeof(object), dpiChangedType }, thisType);
                    var ilg = handler.GetILGenerator();

                    ilg.Emit(OpCodes.Ldarg_1);
                    ilg.Emit(OpCodes.Ldarg_2);
                    ilg.Emit(OpCodes.Call, trampolineMI);
                    ilg.Emit(OpCodes.Ret);

                    theEvent.AddEventHandler(this, handler.CreateDelegate(theEvent.EventHandlerType, this));
                }
                #endregion
            }
            else
            {
                Trace.WriteLine("Main: Not setting up DPI event handler due to no DeviceDpi property");
            }

            DebugLogger.LogDPI(this);

            // The event is looked up by reflection, so on frameworks without it the splitter keeps
            // the height set in the constructor.
            var spCfgSplitterEvent = typeof(SplitContainer).GetEvent("DpiChangedAfterParent");
            if (spCfgSplitterEvent != null)
            {
                Delegate spCfgSplitterHandler = Delegate.CreateDelegate(spCfgSplitterEvent.EventHandlerType,
                    this, "MasterContainer_DpiChangedAfterParent", false, true);
                spCfgSplitterEvent.AddEventHandler(masterContainer, spCfgSplitterHandler);
            }

        }

        #region IJobUIEntry members not supported by the browser window
        /// <summary>
        /// This window only provides credential prompting from IJobUIEntry. Every member in this
        /// region throws NotSupportedException.
        /// </summary>
        public bool Cancelled
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public int PromptForQualityChoice(ICollection<string> qualities)
        {
            throw new NotSupportedException();
        }

        public void ResetErrorState()
        {
            throw new NotSupportedException();
        }

        public void SetAutoQuality(string quality)
        {
            throw new NotSupportedException();
        }

        public void SetJobName(string newName)
        {
            throw new NotSupportedException();
        }

        public void SetProgressLength(int length)
        {
            throw new NotSupportedException();
        }

        public void SetProgressToMarquee()
        {
            throw new NotSupportedException();
        }

        public void SetProgressVisibility(bool visible)
        {
            throw new NotSupportedException();
        }

        public void SignalJobError(string errorDesc)
        {
            throw new NotSupportedException();
        }

        public void TickProgress()
        {
            throw new NotSupportedException();
        }

        public void UpdateStatusText(string text)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Credentials Prompt code
        public Credentials PromptForCredentials(CredentialWindowParams windowParams)
        {
            // Unless the dialog returns OK, the caller gets Cancel with empty strings.
            var retVal = new Credentials() { result = CredentialResult.Cancel, firstText = string.Empty, secondText = string.Empty };

            Action a = () =>
            {
                using (var dlg = new CredentialForm(windowParams))
                {
                    // The dialog is owned by the first open form, not necessarily this window.
                    if (dlg.ShowDialog(Application.OpenForms[0]) == DialogResult.OK)
                    {
                        var data = dlg.UserData;
                        retVal.firstText = data.UserName;
                        retVal.secondText = data.Password;
                        retVal.allowPersist = data.Persist;
                        retVal.result = CredentialResult.OK;
                    }
                }
            };
            // Invoke runs the dialog on the UI thread and blocks the calling thread until it
            // closes, so retVal is filled before it is returned.
            Invoke(a);
            return retVal;
        }
        #endregion
    }
}
