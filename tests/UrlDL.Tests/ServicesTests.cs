/*
 * Checks the IPluginUIServices object that the main window publishes in the plugin settings under
 * TEMP_PLUGIN_UI_SERVICES. Each call runs on a Task.Run worker while the test thread finds the
 * dialog it opens, presses a button, and only then reads the task's result. Reading Result before
 * the press would block the test thread forever, so the order is always start, find, press, read.
 * The tests cover message boxes, checked boxes, the input box, plugin menus and the browser login
 * window, which also involves the Chromium cookie store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using IURLDLPlugins;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    /// <summary>
    /// The UI services that the main window hands to plugins, called from a worker thread as a
    /// plugin's job would call them.
    /// </summary>
    public class ServicesTests
    {
        /// <summary>
        /// Starts the program past its sign-in and no-server prompts, then fetches the services
        /// object from the shared settings, where the main window stored it.
        /// </summary>
        static IPluginUIServices StartServices(out Desktop d)
        {
            d = new Desktop().Answer("Chrome Embedded Framework", "OK");
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Could not contact the server")), "OK");
            return IURLDLPlugins.Settings.Get<IPluginUIServices>(IURLDLPlugins.Settings.TEMP_PLUGIN_UI_SERVICES);
        }

        /// <summary>
        /// Lists the visible buttons from left to right with &amp; shortcut markers removed, so the
        /// order matches the layout.
        /// </summary>
        static string[] Buttons(Form f) =>
            Desktop.OnUI(f, () => Desktop.All(f).OfType<Button>().Where(b => b.Visible).OrderBy(b => b.Left).Select(b => b.Text.Replace("&", "")).ToArray());

        [Fact]
        public void MessageBoxesMapButtonsAndResults()
        {
            var services = StartServices(out Desktop d);
            using (d)
            {
                var answer = Task.Run(() => services.ShowMessageBox("Try the site again?", "Plugin says", WinButtons.AbortRetryIgnore, WinIcon.Warning));
                var box = Desktop.WaitForForm("Plugin says");
                Assert.Equal(new[] { "Abort", "Retry", "Ignore" }, Buttons(box));
                // Reads the form's private icon_image field by reflection; a Warning icon must
                // show exactly the system exclamation icon instance.
                Assert.Same(System.Drawing.SystemIcons.Exclamation, box.GetType().GetField("icon_image", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box));
                Desktop.Press(box, "Retry");
                Assert.Equal(WinResult.Retry, answer.Result);

                answer = Task.Run(() => services.ShowMessageBox("Keep it?", "Plugin asks", WinButtons.YesNoCancel, WinIcon.Question));
                box = Desktop.WaitForForm("Plugin asks");
                Desktop.Press(box, "No");
                Assert.Equal(WinResult.No, answer.Result);
            }
        }

        [Fact]
        public void CheckedMessageBoxesShowEachButtonSet()
        {
            var services = StartServices(out Desktop d);
            using (d)
            {
                // For each button set, gives the expected captions in layout order and the result
                // of the rightmost button, which is the one pressed.
                var sets = new Dictionary<WinButtons, (string[] buttons, WinResult rightmost)>
                {
                    { WinButtons.OK, (new[] { "OK" }, WinResult.OK) },
                    { WinButtons.OKCancel, (new[] { "OK", "Cancel" }, WinResult.Cancel) },
                    { WinButtons.YesNo, (new[] { "Yes", "No" }, WinResult.No) },
                    { WinButtons.YesNoCancel, (new[] { "Yes", "No", "Cancel" }, WinResult.Cancel) },
                    { WinButtons.RetryCancel, (new[] { "Retry", "Cancel" }, WinResult.Cancel) },
                    { WinButtons.AbortRetryIgnore, (new[] { "Abort", "Retry", "Ignore" }, WinResult.Ignore) },
                };
                foreach (var set in sets)
                {
                    var shown = Task.Run(() =>
                    {
                        // The box is created, shown and disposed on the worker. The tuple returns
                        // the result together with the don't-show-again state read before
                        // disposal.
                        using (var box = services.CreateCheckedMessageBox(new CheckedMessageBoxParams { title = "Checked " + set.Key, messageText = "Really?", buttons = set.Key, icon = WinIcon.Information }))
                            return (box.ShowModal(), box.DontShowAgain);
                    });
                    var form = Desktop.WaitForForm("Checked " + set.Key);
                    Assert.Equal(set.Value.buttons, Buttons(form));
                    // Only the YesNo set ticks the box, so DontShowAgain must be true for YesNo
                    // and false for every other set.
                    Desktop.OnUI(form, () => Desktop.All(form).OfType<CheckBox>().Single().Checked = set.Key == WinButtons.YesNo);
                    Desktop.Press(form, set.Value.buttons.Last());
                    Assert.Equal((set.Value.rightmost, set.Key == WinButtons.YesNo), shown.Result);
                }
            }
        }

        [Fact]
        public void TheInputBoxGivesTheTextOrNothing()
        {
            var services = StartServices(out Desktop d);
            using (d)
            {
                var box = new SingleInputBoxParams { title = "Login code", message = "Paste the code" };
                var typed = Task.Run(() => services.SingleInputBox(box));
                var form = Desktop.WaitForForm("Login code");
                Assert.Contains("Paste the code", Desktop.TextOf(form));
                Desktop.Type(form, "code-123");
                Desktop.Press(form, "OK");
                Assert.Equal("code-123", typed.Result);

                typed = Task.Run(() => services.SingleInputBox(box));
                form = Desktop.WaitForForm("Login code");
                Desktop.Type(form, "ignored");
                Desktop.Press(form, "Cancel");
                // Cancel yields null even though text was typed.
                Assert.Null(typed.Result);
            }
        }

        [Fact]
        public void PluginMenusCallBack()
        {
            var services = StartServices(out Desktop d);
            using (d)
            {
                // The completion source hands the item from the click callback, which runs on the
                // UI thread, to the test thread; TrySetResult ignores any later click.
                var clicked = new TaskCompletionSource<UIMenuItem>();
                var menu = new UIMenu("Site");
                menu.items.Add(new UIMenuItem { name = "Refresh list", callback = item => clicked.TrySetResult(item) });
                // AddMenu is called from a worker and awaited, but the menu appears later, so the
                // test polls for a top-level Site item.
                Task.Run(() => services.AddMenu(menu)).Wait();
                Desktop.WaitUntil(() => Desktop.OnUI(d.Window, () => d.Window.MainMenuStrip.Items.Cast<ToolStripItem>().Any(i => i.Text == "Site")));
                d.ClickMenu("Site", "Refresh list");
                Assert.True(clicked.Task.Wait(10000));
                // The callback receives the same UIMenuItem instance that was added.
                Assert.Same(menu.items[0], clicked.Task.Result);
            }
        }

        /// <summary>
        /// Each call makes a browser on about:blank only to reach its request context's cookie
        /// manager. The test relies on cookies set through one call being seen through later calls.
        /// </summary>
        static CefSharp.ICookieManager Cookies() =>
            new ChromiumWebBrowser("about:blank").GetRequestContext().GetCookieManagerAsync().Result;

        [Fact]
        public void BrowserLoginsGiveTheSiteCookies()
        {
            var services = StartServices(out Desktop d);
            using (d)
            {
                Cookies().SetCookie("https://keep.example", new CefSharp.Cookie { Name = "kept", Value = "1", Domain = "keep.example", Path = "/" }, null);
                Cookies().SetCookie("https://old.example", new CefSharp.Cookie { Name = "old", Value = "1", Domain = "old.example", Path = "/" }, null);
                // keep.example is in the list of domains whose cookies stay, and old.example is
                // not, so the later cookie listing shows what the login removed. sid is the cookie
                // handed in for login.example.
                var args = new BrowserLoginArgs("https://login.example/start", new ExitAt("https://login.example/done"), new List<string> { "login.example" }, 400, 500,
                    "Site login", "Log in to the site", new List<string> { "keep.example" },
                    new List<Cookie> { new Cookie("sid", "abc", "/", "login.example") }, needsLocalStorage: true);

                // the exit address is reached
                var login = Task.Run(() => services.DoBrowserLogin(args));
                var window = Desktop.WaitForForm(f => f is BrowserWindow);
                var browser = Desktop.OnUI(window, () => Desktop.All(window).OfType<ChromiumWebBrowser>().Single());
                Desktop.WaitUntil(() => Desktop.OnUI(window, () => browser.GetMainFrame().Url) == "https://login.example/start");
                // the browser fills the window's page area
                Assert.Equal(Desktop.OnUI(window, () => browser.Parent.ClientRectangle), Desktop.OnUI(window, () => browser.Bounds));
                Assert.True(Desktop.OnUI(window, () => browser.Height) > 300);
                // the user types the address into the stand-in's address box and presses Enter
                Desktop.OnUI(window, () =>
                {
                    var box = Desktop.All(browser).OfType<TextBox>().Single();
                    box.Text = "https://login.example/done";
                    // Calls the protected OnKeyDown through reflection, which raises KeyDown on
                    // the address box as a real Enter key press would.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
                });
                var result = login.Result;
                Assert.Equal(WinResult.OK, result.Outcome);
                Assert.Equal("sid=abc", result.Cookies.Single().ToString());
                // the stand-in browser runs no scripts, so there is no local storage to read
                Assert.Null(result.LocalStorage);
                var left = Cookies().VisitAllCookiesAsync().Result.Select(c => c.Name).OrderBy(n => n);
                // After the login only kept and sid are left, so old was removed while the listed
                // domain's cookie survived.
                Assert.Equal(new[] { "kept", "sid" }, left);

                // the user closes the window before the end
                login = Task.Run(() => services.DoBrowserLogin(args));
                window = Desktop.WaitForForm(f => f is BrowserWindow);
                Desktop.OnUI(window, () => window.Close());
                result = login.Result;
                // Closing the window early gives UserClosed, and the cookie handed in is still
                // returned.
                Assert.Equal(WinResult.UserClosed, result.Outcome);
                Assert.Equal("sid=abc", result.Cookies.Single().ToString());
            }
        }

        /// <summary>
        /// BrowserLoginArgs takes the exit as an IEquatable&lt;string&gt;; this one equals only the
        /// single address it was given, compared as exact strings.
        /// </summary>
        class ExitAt : IEquatable<string>
        {
            readonly string url;
            public ExitAt(string exitUrl) { url = exitUrl; }
            public bool Equals(string other) => other == url;
        }
    }
}
