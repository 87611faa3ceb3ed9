/*
 * Drives the browser's main window end to end through the Desktop driver, with each test starting
 * a window against a local update server. The constructor launches that server on a free port, and
 * Dispose closes it. Start cancels the account prompt and waits for the address bar to show
 * FirstUrl, so a test begins on a loaded page. Find, TextOf and MenuItem search the control tree
 * for named controls, and Field reads private MainWindow state by reflection. Several tests call
 * CefSharp handler methods directly with small fake IContextMenuParams, IRequest and IMenuModel
 * objects instead of waiting for real browser events. The interceptor test compiles C# source at
 * run time and hands the assembly to the window as a base64 plugin.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using UrlDL;
using Xunit;
using WinFormsDriver;

namespace RaltaDor.Tests
{
    /// <summary>
    /// The browser's main window, used as a user would, against the stand-in update server.
    /// </summary>
    public class BrowserTests : IDisposable
    {
        /// <summary>
        /// The address the first page load lands on: Start waits for it, and the history test
        /// navigates back to it.
        /// </summary>
        const string FirstUrl = "https://network.dortedex.com/home";
        readonly HttpListener server;
        readonly string updateUrl;

        public BrowserTests()
        {
            int port = TestServer.FreePort();
            // xUnit builds a new class instance for every test, so each test gets its own listener
            // serving the program folder's serverdata.json.
            server = UpdateServer.Program.Start(port, Path.Combine(Desktop.ProgramDir, "serverdata.json"));
            updateUrl = $"http://127.0.0.1:{port}/update";
        }

        public void Dispose()
        {
            server.Close();
        }

        /// <summary>
        /// First throws when no control has the name, so a mistyped name fails the test at once
        /// instead of yielding null.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control =>
            Desktop.OnUI(form, () => (T)Desktop.All(form).First(c => c.Name == name));

        static string TextOf(Form form, string name) => Desktop.OnUI(form, () => Find<Control>(form, name).Text);

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong field name ends in a
        /// NullReferenceException from GetValue.
        /// </summary>
        static object Field(MainWindow window, string name) =>
            typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);

        /// <summary>
        /// Starts the browser, cancels the account prompt and waits for the first page.
        /// </summary>
        Desktop Start(bool freshSettings = true, string url = null)
        {
            // A null url falls back to this instance's own update server.
            var d = new Desktop(url ?? updateUrl, freshSettings);
            // The window loads no page while the account prompt is open, so it is cancelled before
            // waiting on the address bar.
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            // Polls the address bar instead of sleeping, because page loads take varying time.
            Desktop.WaitUntil(() => TextOf(d.Window, "urlText") == FirstUrl);
            return d;
        }

        [Fact]
        public void StartsInPassthroughModeAfterTheRefusedSignIn()
        {
            // Built directly rather than through Start, because this test signs in before
            // cancelling.
            using (var d = new Desktop(updateUrl))
            {
                Assert.Contains("Starting Up. Please wait...", Desktop.TextOf(d.Window));
                var prompt = Desktop.WaitForForm(f => f is CredentialForm);
                // on the window's thread, not on the worker of the server load
                Assert.True(d.RunsOnUIThread(prompt));
                Assert.Contains("Email", Desktop.TextOf(prompt));
                // The local server refuses these credentials, which brings back a second prompt
                // carrying the login error.
                Desktop.Type(prompt, "me@example.com", "secret");
                Desktop.Press(prompt, "OK");
                prompt = Desktop.WaitForForm(f => f is CredentialForm && Desktop.TextOf(f).Contains("Login error"));
                Assert.Contains("Please try again or cancel for the free version", Desktop.TextOf(prompt));
                Desktop.Press(prompt, "Cancel");

                // Passthrough mode is read from the suffix of the window title, and Reset Tokens
                // is expected to be disabled in it.
                Desktop.WaitUntil(() => Desktop.OnUI(d.Window, () => d.Window.Text).EndsWith(" - Passthrough mode"));
                Assert.False(Desktop.OnUI(d.Window, () => MenuItem(d.Window, "Reset Tokens").Enabled));
                Assert.DoesNotContain("Starting Up", Desktop.TextOf(d.Window));
                // without an interceptor the browser handles requests itself
                var browser = Desktop.OnUI(d.Window, () => Desktop.All(d.Window).OfType<ChromiumWebBrowser>().Single());
                bool disable = false;
                // A null result tells CefSharp to use its default handling, which shows that no
                // request handler was put in place.
                Assert.Null(browser.RequestHandler.GetResourceRequestHandler(browser, browser, browser, null, true, false, null, ref disable));
                // the server's newer config is kept
                string config = Path.Combine(Desktop.ProgramDir, "wwebrowseconfig.json");
                Desktop.WaitUntil(() => File.ReadAllText(config).Contains("\"version\":2"));
                Assert.DoesNotContain("127.0.0.1:1/", File.ReadAllText(config));
            }

            // without the server the browser says so and goes on
            server.Close();
            using (var d = new Desktop(updateUrl))
            {
                Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
                // The failure message comes only after the prompt has been cancelled.
                var message = Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Failed to contact server"));
                Assert.Contains("The app will continue in passthrough mode", Desktop.TextOf(message));
                Desktop.Press(message, "OK");
                Desktop.WaitUntil(() => Desktop.OnUI(d.Window, () => d.Window.Text).EndsWith(" - Passthrough mode"));
            }
        }

        /// <summary>
        /// Searches the drop-down items of every top-level menu in the first MenuStrip, comparing
        /// with ampersands removed so a mnemonic label such as "&amp;Reset Tokens" matches "Reset
        /// Tokens"; callers run it on the UI thread.
        /// </summary>
        static ToolStripMenuItem MenuItem(Form window, string text) =>
            Desktop.All(window).OfType<MenuStrip>().First().Items.OfType<ToolStripMenuItem>()
                .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text.Replace("&", "") == text);

        [Fact]
        public void BrowsingMovesTheAddressBarAndTheHistory()
        {
            using (var d = Start())
            {
                // The window is expected to hold exactly one browser control; Single throws
                // otherwise.
                var browser = Desktop.OnUI(d.Window, () => Desktop.All(d.Window).OfType<ChromiumWebBrowser>().Single());
                var back = Find<Button>(d.Window, "backButton");
                var forward = Find<Button>(d.Window, "forwardButton");
                // Each button keeps a Bitmap array in Tag, and index 1 is taken as its enabled
                // image; the image shown is compared with it by reference.
                Func<Button, bool> showsEnabledImage = b => Desktop.OnUI(d.Window, () => b.BackgroundImage == ((Bitmap[])b.Tag)[1]);

                // the user follows a link: the stand-in's address box loads it
                Desktop.OnUI(d.Window, () =>
                {
                    // OnKeyDown is protected, so it is invoked by reflection to act as the user
                    // pressing Enter in the browser control's only TextBox.
                    var box = Desktop.All(browser).OfType<TextBox>().Single();
                    box.Text = "https://network.dortedex.com/news";
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
                });
                Desktop.WaitUntil(() => TextOf(d.Window, "urlText") == "https://network.dortedex.com/news");
                // After a single navigation only back has a target, so forward keeps its other
                // image.
                Assert.True(showsEnabledImage(back));
                Assert.False(showsEnabledImage(forward));

                Desktop.OnUI(d.Window, () => back.PerformClick());
                Desktop.WaitUntil(() => TextOf(d.Window, "urlText") == FirstUrl);
                // Going back creates a forward entry, which turns the forward button on.
                Assert.True(Desktop.OnUI(d.Window, () => forward.Enabled));
                Assert.True(showsEnabledImage(forward));
                Desktop.OnUI(d.Window, () => forward.PerformClick());
                Desktop.WaitUntil(() => TextOf(d.Window, "urlText") == "https://network.dortedex.com/news");
                // Going forward to the newest entry leaves nothing ahead, which turns forward off
                // again.
                Assert.False(Desktop.OnUI(d.Window, () => forward.Enabled));

                // the size the user gives the window is kept for the next start
                Desktop.OnUI(d.Window, () => d.Window.Size = new Size(1000, 640));
                // Exiting through the menu, rather than disposing the driver, lets the window save
                // its size as it closes.
                d.ClickMenu("File", "Exit");
                Desktop.WaitUntil(() => d.Window.IsDisposed);
            }
            // With freshSettings false, the settings written by the previous run are kept, so the
            // saved size can be checked.
            using (var d = Start(freshSettings: false))
            {
                Assert.Equal(new Size(1000, 640), Desktop.OnUI(d.Window, () => d.Window.Size));
            }
        }

        /// <summary>
        /// Context-menu parameters that carry only a link address, used to call the menu handler
        /// without a real right-click.
        /// </summary>
        class LinkParams : IContextMenuParams
        {
            public string LinkUrl { get; set; }
        }

        class Request : IRequest
        {
            public string Url { get; set; }
        }

        /// <summary>
        /// Keeps the last item added as the command id and label joined by a space, so one string
        /// comparison checks both.
        /// </summary>
        class Menu : IMenuModel
        {
            public string Added;
            public bool AddItem(CefMenuCommand commandId, string label)
            {
                // An enum formats as its name here, so CefMenuCommand.CustomFirst becomes
                // "CustomFirst".
                Added = commandId + " " + label;
                return true;
            }
        }

        [Fact]
        public void CopyUrlPutsTheAddressOrALinkOnTheClipboard()
        {
            using (var d = Start())
            {
                Func<string> clipboard = () => Desktop.OnUI(d.Window, () => System.Windows.Forms.Clipboard.GetText());
                // Seeding the clipboard with a known value lets the wait below tell a real copy
                // apart from leftover text.
                Desktop.OnUI(d.Window, () => System.Windows.Forms.Clipboard.SetText("before"));
                Desktop.Press(d.Window, "Copy URL To LetMeAtIt");
                Desktop.WaitUntil(() => clipboard() == FirstUrl);

                // An address that doesn't parse must raise an error and leave the clipboard
                // holding the earlier copy.
                Desktop.OnUI(d.Window, () => Find<TextBox>(d.Window, "urlText").Text = "not a url");
                Desktop.Press(d.Window, "Copy URL To LetMeAtIt");
                Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("'not a url' is not a valid url to copy")), "OK");
                Assert.Equal(FirstUrl, clipboard());

                // the link menu of the page offers the same copy
                var browser = Desktop.OnUI(d.Window, () => Desktop.All(d.Window).OfType<ChromiumWebBrowser>().Single());
                var handler = browser.MenuHandler;
                var menu = new Menu();
                // With no link address, the handler must add nothing to the menu.
                handler.OnBeforeContextMenu(browser, browser, browser, new LinkParams(), menu);
                Assert.Null(menu.Added);
                var link = new LinkParams { LinkUrl = "https://network.dortedex.com/show/7" };
                handler.OnBeforeContextMenu(browser, browser, browser, link, menu);
                Assert.Equal("CustomFirst Copy URL To LetMeAtIt", menu.Added);
                // True means the handler took the command and copied the link.
                Assert.True(handler.OnContextMenuCommand(browser, browser, browser, link, CefMenuCommand.CustomFirst));
                Desktop.WaitUntil(() => clipboard() == link.LinkUrl);
            }
        }

        [Fact]
        public void MenusDumpTheLogShowAboutAndHelpAndExit()
        {
            using (var d = Start())
            {
                // The log dump is a zip archive, so its first two bytes are the zip signature
                // "PK".
                string log = Desktop.NewOutputFile("log.bin");
                d.ClickMenu("Help", "Dump Log To File");
                // Answers the dialog titled "Save As" with the output path.
                Desktop.SaveAs("Save As", "", log);
                Desktop.WaitUntil(() => File.Exists(log) && new FileInfo(log).Length > 0);
                Assert.Equal("PK", Encoding.ASCII.GetString(File.ReadAllBytes(log), 0, 2));

                d.ClickMenu("Help", "About RaltaDor");
                var about = Desktop.WaitForForm(f => f is AboutBox);
                Assert.Equal("Net4 Version 1.2 Build 14/06/26", TextOf(about, "versionBox"));
                // ClickLink returns the address that was opened, which must equal the label's
                // text.
                Assert.Equal(TextOf(about, "websiteLabel"), Desktop.ClickLink(about, "websiteLabel"));
                Desktop.Press(about, "OK");

                d.ClickMenu("Help", "How To Use RaltaDor");
                var help = Desktop.WaitForForm(f => f is HelpWindow);
                // The help window shows the text file from the program's help folder without
                // changes.
                Assert.Equal(File.ReadAllText(Path.Combine(Desktop.ProgramDir, "help", "RaltaDor.txt")), TextOf(help, "helpText"));
                Desktop.OnUI(help, () => help.Close());

                // Deleting the settings file first proves that Exit writes it anew.
                File.Delete(Path.Combine(Desktop.ProgramDir, "browsesettings.psi"));
                d.ClickMenu("File", "Exit");
                Desktop.WaitUntil(() => d.Window.IsDisposed);
                Assert.True(File.Exists(Path.Combine(Desktop.ProgramDir, "browsesettings.psi")));
            }
        }

        /// <summary>
        /// Source compiled at test time against CefSharp.dll and the program into an
        /// IRequestInterceptor plugin; it keeps the config text and UI entry, records each request
        /// URL and each filtered response with its status code, counts Reset calls and sets
        /// disableDefaultHandling so the browser's handling of that flag can be checked; doubled
        /// quotes are the verbatim string's escape for one quote.
        /// </summary>
        const string InterceptorSource = @"
using System.Collections.Generic;
using CefSharp;
using IURLDLPlugins;
using RaltaDor;

public class Interceptor : IRequestInterceptor
{
    public string Config;
    public IJobUIEntry UI;
    public List<string> Requests = new List<string>();
    public List<string> Filtered = new List<string>();
    public int Resets;

    public Interceptor(Common.PluginConfig config) { Config = config.configText; }
    public void SetUI(IJobUIEntry uiEntry) { UI = uiEntry; }
    public IResourceRequestHandler HandleRequest(IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
    {
        Requests.Add(request.Url);
        disableDefaultHandling = true;
        return null;
    }
    public IResponseFilter FilterResponse(IBrowser browser, IFrame frame, IRequest request, IResponse response)
    {
        Filtered.Add(request.Url + "" "" + response.StatusCode);
        return null;
    }
    public void Reset() { Resets++; }
    public IRequestContext CreateContext() { return null; }
}";

        [Fact]
        public void AGrantedInterceptorSeesRequestsAndResponses()
        {
            // The plugin list under items.interceptcs carries the compiled assembly as base64,
            // plus the config string that the interceptor's constructor stores.
            var plugins = JObject.FromObject(new
            {
                items = new JObject { ["interceptcs"] = new JArray(new JObject { ["data"] = Convert.ToBase64String(Desktop.Compile(InterceptorSource, "CefSharp.dll", "RaltaDor.exe")), ["config"] = "unblock" }) }
            });
            // The granting server answers every request with this plugin list, so the window loads
            // the interceptor instead of falling back to passthrough.
            using (TestServer.StartGranting(plugins, out string grantingUrl))
            using (var d = Start(url: grantingUrl))
            {
                Desktop.WaitUntil(() => Desktop.OnUI(d.Window, () => d.Window.Text).EndsWith(" - Unblock mode"));
                // The interceptor type lives only in the compiled assembly, so its members are
                // reached through dynamic and cast to known types before the Asserts.
                dynamic interceptor = Field(d.Window, "reqInterceptor");
                Assert.Equal("unblock", (string)interceptor.Config);
                // The window itself is passed to SetUI as the UI entry.
                Assert.Same(d.Window, (object)interceptor.UI);
                Assert.Contains(FirstUrl, (System.Collections.Generic.List<string>)interceptor.Requests);
                Assert.Contains(FirstUrl + " 200", (System.Collections.Generic.List<string>)interceptor.Filtered);

                // the browser hands the interceptor's choice back
                var browser = Desktop.OnUI(d.Window, () => Desktop.All(d.Window).OfType<ChromiumWebBrowser>().Single());
                bool disable = false;
                // A non-null handler comes back even though the interceptor's HandleRequest
                // returns null, and the true flag it set is copied into disable.
                Assert.NotNull(browser.RequestHandler.GetResourceRequestHandler(browser, browser, browser, new Request { Url = FirstUrl }, true, false, null, ref disable));
                Assert.True(disable);

                // With an interceptor loaded, Reset Tokens is enabled, and one click calls Reset
                // once.
                d.ClickMenu("File", "Reset Tokens");
                Desktop.WaitUntil(() => (int)interceptor.Resets == 1);
            }
        }
    }
}
