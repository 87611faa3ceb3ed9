/*
 * Hosts a Chromium browser in a form so a user can log in to a site, then hands back that site's
 * cookies and, if asked, its local storage. Once the browser reports it is initialised, cookies
 * outside the keep-list hosts are deleted, any initial cookies are set, and only then is the start
 * URL loaded. Browser events are moved onto the UI thread with BeginInvoke. When a finished load
 * lands on an address the exit comparer accepts, cookies are collected into Result and the form
 * closes with OK. Closing by hand still collects cookies but marks the outcome UserClosed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using IURLDLPlugins;
using CefSharp.WinForms.Host;
using Cookie = System.Net.Cookie;

namespace UrlDL
	{
	public class BrowserWindow : Form
		{
		ChromiumWebBrowser webView;
		/// <summary>
		/// created is set once the browser reports initialisation. hadFirstNavigation makes the
		/// caller's message appear only on the first busy load. codeClose marks a close started by
		/// a successful exit, so FormClosing does not gather cookies again.
		/// </summary>
		bool	created, hadFirstNavigation, codeClose;
        ICookieManager cookieManager;
        BrowserLoginArgs startupArgs;
        /// <summary>
        /// Equals is called with each finished main-frame URL; true means the login is complete.
        /// </summary>
        IEquatable<string> shouldExitOnUrl;
        /// <summary>
        /// Height in logical pixels of the top panel holding the status text, scaled for DPI in
        /// ResizeSplitterForDPI.
        /// </summary>
        const int TOP_SPLITTER_PANEL_SIZE = 55;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label statusText;
		private System.Windows.Forms.SplitContainer winContainer;
        /// <summary>
        /// Stays null until SetCookieResult runs or FormClosing falls back to UserClosed, so it is
        /// set once the form has closed; statusText_MouseUp treats null as still in progress.
        /// </summary>
        internal BrowserLoginResult Result
            {
            get;
            private set;
            }

        public BrowserWindow(BrowserLoginArgs args )
			{
			InitializeComponent();
			AddDpiEventHandler();
            this.startupArgs = args;
            this.shouldExitOnUrl = startupArgs.exitComparer;

			// statusText must be reparented before CentreTextBox reads its parent's size.
			statusText.Parent = winContainer.Panel1;    // Need to hoist STATIC up to become part of containers panel1
			// which will automatically make its background transparent
			this.CentreTextBox();

            CefGlobal.Initialise();
			created = hadFirstNavigation = codeClose = false;

            Text += args.winTitle;
            // The requested size is in logical units and is converted to device pixels for the
            // form's current DPI.
            this.Size = new Size(
                DPI.LogicalToDeviceDPI(this,args.browserWidth),
                DPI.LogicalToDeviceDPI(this,args.browserHeight));

            InitWebView();

            winContainer.Panel2.Controls.Add(webView);
            }

        /// <summary>
        /// Centres the label in its parent with integer division; e.g. a 439x55 panel and a 158x31
        /// label give location (140, 12).
        /// </summary>
        void CentreTextBox()
            {
            Control parent = statusText.Parent;
            int parentWidth = parent.Width;
            int parentHeight = parent.Height;
            int textWidth = statusText.Width;
            int textHeight = statusText.Height;

            int xLoc = (parentWidth - textWidth) / 2;
            int yLoc = (parentHeight - textHeight) / 2;

            statusText.Location = new Point(xLoc, yLoc);
            }

		void InitWebView()
			{
			// Starts on about:blank; the real start URL is loaded only in BrowserInitialised,
			// after the cookies have been prepared.
			webView = new ChromiumWebBrowser("about:blank");
			webView.AddressChanged += WebView_AddressChanged;
			webView.LoadingStateChanged += WebView_LoadingStateChanged;
            webView.IsBrowserInitializedChanged += WebView_IsBrowserInitializedChanged;
			}



        /// <summary>
        /// Local storage is read from the frame before Stop. Cookies are then gathered into a new
        /// Result, which SetLocalStorageResult needs, so that order must hold. codeClose is set
        /// before Close so FormClosing neither gathers again nor marks the outcome UserClosed.
        /// </summary>
        void HandleSuccessfulExit(IFrame mainFrame)
            {
            // We do this here cos we are successful, but do the rest of the cookies later 
            // cos the navigation is in the middle of finishing up
            Dictionary<string, string> localStorageDict;
            if ( startupArgs.needsLocalStorageData )
                localStorageDict = CefGlobal.ReadLocalStorage(mainFrame);
            else
                localStorageDict = null;

			webView.Stop();
			this.SetCookieResult();
			this.codeClose = true;
            if ( localStorageDict != null )
                this.Result.SetLocalStorageResult(localStorageDict);

            // Setting DialogResult before Close makes a ShowDialog caller see OK.
            DialogResult = DialogResult.OK;
			this.Close(); 
			}

		/// <summary>
		/// Runs on the UI thread. A busy state shows winMessage once. A not-busy state tests the
		/// main frame URL against the exit comparer, and a null or empty URL never matches.
		/// </summary>
		void LoadStateChanged(LoadingStateChangedEventArgs e)
			{
			IFrame frame = webView.GetMainFrame();
			string address = frame.Url;
			bool isBusy = e.IsLoading;
			Trace.WriteLine($"BrowserWindow: LoadingStateChange {address}, isBusy = {isBusy}");
			if (isBusy)
				{
				if (!hadFirstNavigation)
					{
					this.UpdateStatusText(this.startupArgs.winMessage);
					hadFirstNavigation = true;
					}
				}
			else   // not busy
				{
				if (!String.IsNullOrEmpty(address) && this.shouldExitOnUrl.Equals(address) )
					{
					this.UpdateStatusText("Please Wait");
					this.HandleSuccessfulExit(frame);
					}
				}
			}

        void UpdateStatusText(string text)
            {
            statusText.Text = text;
            this.CentreTextBox();
            }

		void SetCookieResult()
			{
            // Blocks until the cookie manager returns every cookie, then keeps only those whose
            // domain matches cookieUrls.
            var task = cookieManager.VisitAllCookiesAsync();
            task.ConfigureAwait(false);
            var allCookies = task.Result;
            this.Result = new BrowserLoginResult(GetGoodCookies(this.startupArgs.cookieUrls, allCookies));
			}

        /// <summary>
        /// Return a new list of only those cookies from the candidates
        /// which have the correct domain names. The cookie will get added to
        /// the list if it's cookie domain matches one of the passed hosts, 
        /// or the cookie's host preceded by a '.' matches one of the hosts.
        /// </summary>
        /// <param name="hosts">
        /// Appropriate hosts for the current sites being used </param>
        /// <param name="allCookies">
        /// Candidate cookies</param>
        /// <returns>
        /// a List of suitable site cookies</returns>
        List<Cookie> GetGoodCookies(List<string> hosts, List<CefSharp.Cookie> allCookies)
            {
            int iSupplied = allCookies.Count;
            var goodCookies = new List<Cookie>(iSupplied);
            // No candidates gives an empty list.
            if (iSupplied > 0)
                {
                var stringComparer = StringComparer.OrdinalIgnoreCase;

                foreach (var cookie in allCookies)
                    {
                    string cookieDomain = cookie.Domain;
                    // This would be faster with indexOf but just need some results ASAP ...
                    foreach (string host in hosts)
                        {
                        if (stringComparer.Compare(host, cookieDomain) == 0 ||
                            stringComparer.Compare("." + host, cookieDomain) == 0)
                            {
                            Cookie newCookie = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
                            // A browser cookie with no expiry leaves Expires at the
                            // System.Net.Cookie default.
                            if (cookie.Expires.HasValue)
                                newCookie.Expires = cookie.Expires.Value;

                            newCookie.HttpOnly = cookie.HttpOnly;
                            newCookie.Secure = cookie.Secure;
                            goodCookies.Add(newCookie);
                            // Stopping at the first matching host adds each cookie at most once.
                            break;
                            }
                        }
                    }
                }
            return goodCookies;
            }

		void WebView_IsBrowserInitializedChanged(Object sender, EventArgs e)
			{
			// BeginInvoke moves the handling onto the form's thread, where the controls and fields
			// can be touched.
			this.BeginInvoke(new Action(BrowserInitialised));
			}

		void WebView_LoadingStateChanged(Object sender, LoadingStateChangedEventArgs e)
			{
			this.BeginInvoke(new Action<LoadingStateChangedEventArgs>(this.LoadStateChanged), e);
			}

		void WebView_AddressChanged(Object sender, AddressChangedEventArgs e)
			{
			Trace.WriteLine("BrowserWindow: Address changed to " + e.Address);
			}

		/// <summary>
		/// Exceptions from cookie setup are only traced, and the start URL is loaded even if setup
		/// failed or the request context was null.
		/// </summary>
		async void BrowserInitialised()
			{
            created = true;
            var requests = webView.GetRequestContext();
            if (requests != null)
            {
                try
                {
                    this.cookieManager = await requests.GetCookieManagerAsync();
                    var deleteVisitor = new DeleteCookieVisitor(this.startupArgs.noDeleteCookieHosts);
                    // The visitor's task completes in its Dispose, so the await below ends once
                    // the visit has finished and the visitor is disposed, and it yields the
                    // deletion log.
                    cookieManager.VisitAllCookies(deleteVisitor);
                    var cookieCleared = await deleteVisitor.CompletionTask;
                    Trace.WriteLine($"BrowserWindow: Deleting initial cookies returned{Environment.NewLine}{cookieCleared}");
                    if (!Common.IsContainerNullOrEmpty(startupArgs.initialCookies))
                        this.SetInitialCookies(startupArgs.initialCookies);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Common.FormatException("deleting/setting webview cookies at startup",ex));
                }
            }
            else
                Trace.WriteLine("BrowserWindow: RequestContext is null in BrowserInitialised");

			webView.Load(startupArgs.initialUrl);
			}

        /// <summary>
        /// Hands each cookie to the manager, then polls the shared counter every 100 ms, blocking
        /// the calling thread, and gives up after 16 polls (about 1.6 s) so slow or missing
        /// callbacks cannot hold the window indefinitely.
        /// </summary>
        void SetInitialCookies(List<Cookie> cookies)
            {
            var defaultTime = DateTime.MinValue;
            var epoch = Common.UnixTimeToUTCDateTime(0);
            // One shared counter object that every callback increments.
            RefInt counter = new RefInt();
            int max = cookies.Count;

            foreach (Cookie cookie in cookies)
                {
                var cefCookie = new CefSharp.Cookie();
                cefCookie.Name = cookie.Name;
                cefCookie.Value = cookie.Value;
                cefCookie.Path = cookie.Path;
                cefCookie.Domain = cookie.Domain;
                cefCookie.Secure = cookie.Secure;
                var expires = cookie.Expires;

                // DateTime.MinValue and the Unix epoch are both treated as no expiry, so the
                // browser cookie gets no Expires.
                if ( expires != defaultTime && expires != epoch)
                    cefCookie.Expires = expires;
                
                cefCookie.HttpOnly = cookie.HttpOnly;

                // The browser takes the address that the cookie belongs to, not its bare domain.
                string cookieUrl = (cookie.Secure ? "https://" : "http://") + cookie.Domain.TrimStart('.') + cookie.Path;
                this.cookieManager.SetCookie(cookieUrl, cefCookie, new CookieSetCallback(cookie,counter));
                }

            int exitCounter = 0;
            // The count reaches max once every callback has run, whether it succeeded or failed.
            while (counter.value != max)
                {
                Thread.CurrentThread.Join(100);
                exitCounter++;
                if (exitCounter == 16)
                    {
                    Trace.WriteLine("BrowserWindow: Waited 16 loops for cookies to set, exiting");
                    break;
                    }
                }
            }

		/// <summary>
		/// A user close still gathers cookies when the manager exists and changes the outcome to
		/// UserClosed. The browser is disposed only if it was initialised, and Result falls back to
		/// UserClosed if nothing set it.
		/// </summary>
		void BrowserWindow_FormClosing(Object sender, FormClosingEventArgs e)
			{
			if (!this.codeClose && this.cookieManager != null)
				{
				SetCookieResult();
				this.Result.Outcome = WinResult.UserClosed;
				}

			if (this.created)
				webView.Dispose();

            if ( this.Result == null)
                this.Result = new BrowserLoginResult(WinResult.UserClosed);
			}

        /// <summary>
        /// Shift plus a mouse-up on the status text reloads the start URL while the browser exists
        /// and no result has been produced.
        /// </summary>
        private void statusText_MouseUp(Object sender, MouseEventArgs e)
            {
            Keys modKeys = ModifierKeys;
            bool shiftKeyIsDown = (modKeys & Keys.Shift) != 0;
            if (shiftKeyIsDown && this.created && this.Result == null)     // Cheap debug aid to reset the main URL
                webView.Load(startupArgs.initialUrl);
            }

        void ResizeSplitterForDPI()
            {
            // Max keeps the panel from ever dropping below the logical 55 pixels, even if the
            // conversion returns less.
            int scaledPanelSize = Math.Max(
                DPI.LogicalToDeviceDPI(this, BrowserWindow.TOP_SPLITTER_PANEL_SIZE),
                BrowserWindow.TOP_SPLITTER_PANEL_SIZE);
            winContainer.SplitterDistance = scaledPanelSize;
            }

        void winContainer_Panel1_DpiChangedAfterParent(object sender, EventArgs e)
            {
            ResizeSplitterForDPI();
            }

        // ------------- THIS BIT OF .NET 4.7 OBVIOUSLY ONLY WORK THERE
        /// <summary>
        /// Trying to use a 4.7 event without our build base of 4.5 would obviously crash, so we
        /// have to add this latest handler outside the compiler machinery
        /// </summary>
        void AddDpiEventHandler()
            {
            Type splitType = typeof(SplitterPanel);
            // The event is looked up by name; on a runtime without it, info is null, no handler is
            // attached, and DPI changes leave the splitter as it is.
            EventInfo info = splitType.GetEvent("DpiChangedAfterParent");
            if (info != null)
                {
                // Binds the private instance method by name, case-sensitively, and throws if the
                // binding fails.
                var handler = System.Delegate.CreateDelegate(info.EventHandlerType, this, "winContainer_Panel1_DpiChangedAfterParent", false, true);
                info.AddEventHandler(winContainer.Panel1, handler);
                }
            }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
			{
			if (disposing && (this.components != null))
				{
				this.components.Dispose();
				}
			base.Dispose(disposing);
			}

		void InitializeComponent()
			{
            this.statusText = new System.Windows.Forms.Label();
            this.winContainer = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.winContainer)).BeginInit();
            this.winContainer.Panel1.SuspendLayout();
            this.winContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusText
            // 
            this.statusText.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.statusText.AutoSize = true;
            this.statusText.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusText.Location = new System.Drawing.Point(137, 11);
            this.statusText.Name = "statusText";
            this.statusText.Size = new System.Drawing.Size(158, 31);
            this.statusText.TabIndex = 0;
            this.statusText.Text = "Please Wait";
            this.statusText.MouseUp += new System.Windows.Forms.MouseEventHandler(this.statusText_MouseUp);
            // 
            // winContainer
            // 
            this.winContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.winContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.winContainer.IsSplitterFixed = true;
            this.winContainer.Location = new System.Drawing.Point(0, 0);
            this.winContainer.Name = "winContainer";
            this.winContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.winContainer.Panel1.Controls.Add(this.statusText);
            this.winContainer.Size = new System.Drawing.Size(439, 507);
            this.winContainer.SplitterDistance = TOP_SPLITTER_PANEL_SIZE;
            this.winContainer.TabIndex = 1;
            // 
            // BrowserWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(439, 507);
            this.Controls.Add(this.winContainer);
            this.MinimumSize = new System.Drawing.Size(200, 300);
            this.Name = "BrowserWindow";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LetMeAtIt Browser - ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BrowserWindow_FormClosing);
            this.winContainer.Panel1.ResumeLayout(false);
            this.winContainer.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.winContainer)).EndInit();
            this.winContainer.ResumeLayout(false);
            this.ResumeLayout(false);
			}

        /// <summary>
        /// Mutable holder so a single count can be shared by every CookieSetCallback and read by
        /// SetInitialCookies.
        /// </summary>
        class RefInt
            {
            public int value; // DONT init = 0 - each instance will init to 0 positionally in the object
            }

        /// <summary>
        /// Delete the cookies NOT required to get to the site - normally everything EXCEPT the run-on login stuff
        /// This is async so returns a Task which can be tracked by the caller
        /// </summary>
        class DeleteCookieVisitor : ICookieVisitor
            {
            private readonly TaskCompletionSource<string> _completion;
            private StringBuilder visitLog;
            private List<string> hostsToKeep;

			public DeleteCookieVisitor(List<string> noDeleteHosts)
                {
                // A null or empty keep-list becomes an empty list, so every cookie is deleted.
                this.hostsToKeep = Common.IsContainerNullOrEmpty(noDeleteHosts) ? new List<string>() : noDeleteHosts;
                this.visitLog = new StringBuilder();
                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // whichever thread calls Dispose.
                _completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

            public Task<string> CompletionTask
                {
                get { return _completion.Task; }
                }

            public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie)
                {
                // Don't delete cookies whose domain NAME is in the no delete list
                bool shouldDelete = true;
                string cookieDomainName = cookie.Domain.ToLowerInvariant();
                foreach ( var hostName in this.hostsToKeep)
                    {
                    if (cookieDomainName.EndsWith(hostName))
                        {
                        shouldDelete = false;
                        break;
                        }
                    }
                this.visitLog.AppendFormat("{3} {0}, dom = {1}, expires = {2}",
                    cookie.Name, cookie.Domain, 
                    cookie.Expires.HasValue ? cookie.Expires.Value : DateTime.MaxValue,
                    shouldDelete ? "Deleting" : "Not deleting");
                this.visitLog.AppendLine();
                deleteCookie = shouldDelete;
                return true;
                }

            public void Dispose()
                {
                // TrySetResult makes a second Dispose harmless.
                _completion.TrySetResult(this.visitLog.ToString());
                }

            }

        /// <summary>
        /// Counts one completion per cookie on the shared RefInt, whether the set succeeded or not;
        /// a failure is only traced.
        /// </summary>
        class CookieSetCallback : ISetCookieCallback
            {
            Cookie cookieToSet;
            RefInt incremental;
            public CookieSetCallback(Cookie toSet, RefInt refInt)
                {
                this.cookieToSet = toSet;
                this.incremental = refInt;
                }

            public void Dispose()
                {
                // Dropping the counter reference is what IsDisposed reports.
                this.incremental = null;
                }

            public bool IsDisposed
                {
                get { return this.incremental == null; }
                }

            public void OnComplete(bool success)
                {
                if (!success)
                    Trace.WriteLine($"BrowserWindow: Setting initial cookie {this.cookieToSet.Name}, {this.cookieToSet.Domain} failed");
                // Interlocked, because completions may arrive on another thread while
                // SetInitialCookies reads the count.
                Interlocked.Increment(ref this.incremental.value);
                }
            }
        }
	}
