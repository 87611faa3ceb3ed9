// Stand-in for CefSharp, the Chromium browser (a renderer, not rebuilt here). The browser control
// draws no page and fetches nothing: it fills its parent and shows the current address in a text
// box, and Enter there loads the typed address. Loads keep a back/forward history and raise the
// address and loading events; the request handler is asked about each load; cookies live in
// memory; scripts answer null.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity { Default, Error }

    public enum CefMenuCommand { NoCommand = -1, CustomFirst = 220 }

    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string arg) => Add(arg, string.Empty);
    }

    public class CefSettings
    {
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
        public string BrowserSubprocessPath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string UserAgent { get; set; }
        public string LocalesDirPath { get; set; }
        public string ResourcesDirPath { get; set; }
        public string CachePath { get; set; }
        public string RootCachePath { get; set; }
    }

    public static class Cef
    {
        /// <summary>
        /// Always reports success without setting anything up, unlike CefSharp, which starts the
        /// browser engine and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings) => true;

        public static void Shutdown() { }
    }

    public interface IWebBrowser { }

    public interface IFrame
    {
        string Url { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; }
    }

    public interface IResponseFilter { }

    public interface IResourceRequestHandler
    {
        IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface IContextMenuParams
    {
        string LinkUrl { get; }
    }

    public interface IMenuModel
    {
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId);
    }

    public class JavascriptResponse
    {
        public object Result { get; set; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ISetCookieCallback : IDisposable
    {
        bool IsDisposed { get; }
        void OnComplete(bool success);
    }

    public interface ICookieManager
    {
        bool SetCookie(string url, Cookie cookie, ISetCookieCallback callback);
        bool VisitAllCookies(ICookieVisitor visitor);
        Task<List<Cookie>> VisitAllCookiesAsync();
    }

    public interface IRequestContext
    {
        Task<ICookieManager> GetCookieManagerAsync();
    }

    /// <summary>
    /// The browser-wide request context: one in-memory cookie store shared by every browser.
    /// </summary>
    public class RequestContext : IRequestContext
    {
        internal static readonly RequestContext Global = new RequestContext();
        readonly CookieManager cookies = new CookieManager();

        public Task<ICookieManager> GetCookieManagerAsync() => Task.FromResult<ICookieManager>(cookies);
    }

    class CookieManager : ICookieManager
    {
        readonly List<Cookie> store = new List<Cookie>();

        public bool SetCookie(string url, Cookie cookie, ISetCookieCallback callback)
        {
            // as the browser does, a cookie needs the valid address that it belongs to
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri address) || !address.Scheme.StartsWith("http"))
                return false;
            lock (store)
            {
                store.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                store.Add(cookie);
            }
            // The callback runs at once on the calling thread, unlike CefSharp, which completes it
            // later on its own thread.
            callback?.OnComplete(true);
            return true;
        }

        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            var all = Snapshot();
            for (int i = 0; i < all.Count; i++)
            {
                bool delete = false;
                bool goOn = visitor.Visit(all[i], i, all.Count, ref delete);
                if (delete)
                    lock (store) store.Remove(all[i]);
                if (!goOn)
                    break;
            }
            visitor.Dispose();
            return true;
        }

        public Task<List<Cookie>> VisitAllCookiesAsync() => Task.FromResult(Snapshot());

        List<Cookie> Snapshot()
        {
            lock (store) return new List<Cookie>(store);
        }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(IBrowser browser, string address)
        {
            Browser = browser;
            Address = address;
        }

        public IBrowser Browser { get; }
        public string Address { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
        {
            Browser = browser;
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            IsLoading = isLoading;
        }

        public IBrowser Browser { get; }
        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
        public bool IsLoading { get; }
    }
}

namespace CefSharp.BrowserSubprocess
{
    /// <summary>
    /// A subprocess call returns 0 at once without doing any browser work, unlike CefSharp, which
    /// runs the subprocess until it exits.
    /// </summary>
    public static class SelfHost
    {
        /// <summary>
        /// -1 for the main program; a browser subprocess (a --type= argument) gets exit code 0.
        /// </summary>
        public static int Main(string[] args) =>
            Array.Exists(args, a => a.StartsWith("--type=", StringComparison.Ordinal)) ? 0 : -1;
    }
}

namespace CefSharp.WinForms.Host
{
    public class ChromiumHostControlBase : Control { }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Host.ChromiumHostControlBase, IWebBrowser, IBrowser, IFrame
    {
        readonly List<string> history = new List<string>();
        int current = -1;
        readonly TextBox addressBox = new TextBox { Dock = DockStyle.Top };
        readonly IRequestContext requestContext;

        public ChromiumWebBrowser(string address) : this(address, null) { }

        public ChromiumWebBrowser(string address, IRequestContext context)
        {
            requestContext = context ?? RequestContext.Global;
            // as the real control, it fills its parent
            Dock = DockStyle.Fill;
            addressBox.Text = address;
            addressBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Load(addressBox.Text);
                }
            };
            Controls.Add(addressBox);
            history.Add(address);
            current = 0;
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler IsBrowserInitializedChanged;

        public IRequestHandler RequestHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;
        public IFrame MainFrame => this;
        public string Url => current < 0 ? null : history[current];

        public IFrame GetMainFrame() => this;
        public IRequestContext GetRequestContext() => requestContext;
        public Task<JavascriptResponse> EvaluateScriptAsync(string script) => Task.FromResult(new JavascriptResponse());

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Load(string url)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(url);
            Navigate(history.Count - 1);
        }

        public void Back()
        {
            if (CanGoBack) Navigate(current - 1);
        }

        public void Forward()
        {
            if (CanGoForward) Navigate(current + 1);
        }

        /// <summary>
        /// Does nothing here, since every load finishes inside Load; in CefSharp it halts a page
        /// that is still loading.
        /// </summary>
        public void Stop() { }

        void Navigate(int index)
        {
            current = index;
            string url = history[index];
            // Both loading events and AddressChanged are raised synchronously on the caller's
            // thread, unlike CefSharp, which raises them later on its own threads.
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(this, CanGoBack, CanGoForward, true));
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action(() => addressBox.Text = url));
            else
                addressBox.Text = url;
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(this, url));
            var request = new Request(url);
            bool disableDefaultHandling = false;
            // Always asked as a navigation, never a download, with a null initiator, and any
            // change to disableDefaultHandling is ignored; CefSharp passes the real values for
            // each request.
            var resourceHandler = RequestHandler?.GetResourceRequestHandler(this, this, this, request, true, false, null, ref disableDefaultHandling);
            // The filter is fetched for a fixed 200 response and then dropped, so no body passes
            // through it as it would in CefSharp.
            resourceHandler?.GetResourceResponseFilter(this, this, this, request, new Response());
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(this, CanGoBack, CanGoForward, false));
        }

        class Request : IRequest
        {
            public Request(string url) { Url = url; }
            public string Url { get; }
        }

        class Response : IResponse
        {
            public int StatusCode => 200;
        }
    }
}
