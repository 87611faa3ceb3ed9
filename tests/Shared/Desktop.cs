using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinFormsDriver
{
    /// <summary>
    /// Starts a program's main window as its Program.Main does, on its own UI thread, and acts on
    /// its windows as a user would: finds an open form and presses its buttons. Each test project
    /// adds the constructor that starts its program.
    /// </summary>
    partial class Desktop : IDisposable
    {
        static Desktop last;
        readonly ManualResetEvent closed = new ManualResetEvent(false);
        Form mainForm;
        Thread uiThread;

        /// <summary>
        /// Runs the window that create makes on a new UI thread, once it has closed the program
        /// that a test which failed before its end left open.
        /// </summary>
        void Run(Func<Form> create)
        {
            if (last != null && !last.closed.WaitOne(0))
            {
                try { last.Dispose(); }
                catch (Exception) { }
            }
            last = this;
            var created = new ManualResetEvent(false);
            Exception failure = null;
            uiThread = new Thread(() =>
            {
                try
                {
                    mainForm = create();
                    StopCaretBlinking();
                    mainForm.Load += (s, e) =>
                    {
                        created.Set();
                        // as on a slow machine, the workers that Load starts get ahead of the window
                        Thread.Sleep(300);
                    };
                    Application.Run(mainForm);
                }
                catch (Exception e)
                {
                    failure = e;
                    created.Set();
                }
                finally
                {
                    closed.Set();
                }
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            Assert.True(created.WaitOne(30000), "the main window did not open");
            if (failure != null)
                throw failure;
        }

        /// <summary>
        /// Points the program at the update server and puts back its shipped config file, which a
        /// newer server config is saved over. Fresh settings and no persisted data make a new user,
        /// who starts behind the trial rules.
        /// </summary>
        static void Prepare(string updateUrl, string configFile, bool freshSettings)
        {
            Environment.SetEnvironmentVariable("URLDL_UPDATE_URL", updateUrl);
            string config = Path.Combine(ProgramDir, configFile);
            if (!File.Exists(config + ".orig"))
                File.Copy(config, config + ".orig");
            File.Copy(config + ".orig", config, true);
            if (freshSettings)
            {
                File.Delete(Path.Combine(ProgramDir, "browsesettings.psi"));
                foreach (var f in Directory.GetFiles(Path.Combine(ProgramDir, "plugins", "persist")))
                    File.Delete(f);
            }
        }

        /// <summary>
        /// Compiles a plugin assembly against the plugin library and these files of the program,
        /// as a plugin maker would.
        /// </summary>
        public static byte[] Compile(string source, params string[] programFiles)
        {
            string output = Path.Combine(Path.GetTempPath(), "Plugin-" + Guid.NewGuid().ToString("N") + ".dll");
            var references = new[] { "System.dll", "System.Core.dll", "IURLDLPlugins.dll" }.Concat(programFiles)
                .Select(f => f.StartsWith("System") ? f : Path.Combine(ProgramDir, f)).ToArray();
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references, output), source);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            byte[] data = File.ReadAllBytes(output);
            File.Delete(output);
            return data;
        }

        /// <summary>
        /// Puts the browser stand-in first on the PATH and returns the new file where it records
        /// the addresses it opens.
        /// </summary>
        public static string RecordOpenedAddresses()
        {
            string opened = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            string browser = Path.GetFullPath(Path.Combine(ProgramDir, "..", "..", "..", "..", "..", "stubs", "browser"));
            Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("URLDL_OPENED", opened);
            return opened;
        }

        /// <summary>
        /// Clicks the link of a link label, as a user would, and waits for the browser stand-in
        /// to record the address it was handed, which it returns.
        /// </summary>
        public static string ClickLink(Form form, string labelName)
        {
            string opened = RecordOpenedAddresses();
            OnUI(form, () =>
            {
                var label = All(form).OfType<LinkLabel>().Single(l => l.Name == labelName);
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(label.Links[0]) });
            });
            WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"));
            return File.ReadAllLines(opened).Single();
        }

        /// <summary>
        /// Mono's X11 driver blinks the text caret from a timer that draws with the caret's X
        /// graphics context even after a closing window has freed it, which now and then crashes
        /// the test host. A user of the tests needs no blinking caret.
        /// </summary>
        static void StopCaretBlinking()
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object driver = x11?.GetMethod("GetInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(null, null);
            if (driver == null)
                return;
            object caret = x11.GetField("Caret", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var timer = (System.Windows.Forms.Timer)caret.GetType().GetField("Timer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(caret);
            MethodInfo blink = x11.GetMethod("CaretCallback", BindingFlags.Instance | BindingFlags.NonPublic);
            timer.Tick -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), driver, blink);
        }

        /// <summary>
        /// The visible windows, read again while another thread changes the list.
        /// </summary>
        public static List<Form> OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.IsHandleCreated && !f.IsDisposed).ToList();
                }
                catch (InvalidOperationException)
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Waits for an open window that matches, and returns it.
        /// </summary>
        public static Form WaitForForm(Func<Form, bool> match, int timeoutMs = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    Form found = OpenForms().FirstOrDefault(match);
                    if (found != null)
                        return found;
                }
                catch (InvalidOperationException) { } // a window closing while it is read

                Thread.Sleep(100);
            }
            throw new TimeoutException("No window appeared that matched");
        }

        public static Form WaitForForm(string title, int timeoutMs = 20000) =>
            WaitForForm(f => f.Text == title, timeoutMs);

        /// <summary>
        /// Whether the window runs on the program's UI thread, once it knows its own thread.
        /// </summary>
        public bool RunsOnUIThread(Form form)
        {
            WaitUntil(() => form.InvokeRequired);
            return OnUI(form, () => Thread.CurrentThread) == uiThread;
        }

        public static bool IsOpen(Func<Form, bool> match)
        {
            return OpenForms().Any(match);
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c))
                    yield return d;
            }
        }

        /// <summary>
        /// Runs f on the control's UI thread. Mono drops the call when the window closes first,
        /// so then this gives up rather than wait for ever.
        /// </summary>
        public static T OnUI<T>(Control c, Func<T> f)
        {
            if (!c.InvokeRequired)
                return f();
            IAsyncResult call = c.BeginInvoke(f);
            while (!call.AsyncWaitHandle.WaitOne(100))
            {
                if (c.IsDisposed || !c.IsHandleCreated)
                    throw new InvalidOperationException("the window closed");
            }
            return (T)c.EndInvoke(call);
        }

        public static void OnUI(Control c, Action a) => OnUI(c, () => { a(); return true; });

        /// <summary>
        /// Presses the button with this caption (ignoring the access key marker).
        /// </summary>
        public static void Press(Form form, string caption)
        {
            // as a user would, give the window a moment to settle first
            Thread.Sleep(300);
            var button = OnUI(form, () => All(form).OfType<Button>().First(b => b.Visible && b.Text.Replace("&", "") == caption));
            // the press may open another window, so this does not wait for it to be handled
            form.BeginInvoke(new Action(() => button.PerformClick()));
        }

        /// <summary>
        /// Clicks a menu item of the main window, such as "File", "Options...".
        /// </summary>
        public void ClickMenu(params string[] path)
        {
            // the menu can't be reached while a dialog is open
            WaitUntil(() => !IsOpen(f => f != mainForm && f.Modal));
            Thread.Sleep(300);
            mainForm.BeginInvoke(new Action(() =>
            {
                ToolStripItemCollection items = All(mainForm).OfType<MenuStrip>().First().Items;
                ToolStripMenuItem item = null;
                foreach (string name in path)
                {
                    item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == name);
                    items = item.DropDownItems;
                }
                item.PerformClick();
            }));
        }

        /// <summary>
        /// Types into the enabled, editable text boxes of a window, in tab order.
        /// </summary>
        public static void Type(Form form, params string[] texts)
        {
            OnUI(form, () =>
            {
                var boxes = All(form).OfType<TextBox>().Where(t => t.Enabled && !t.ReadOnly).OrderBy(t => t.TabIndex).ToList();
                for (int i = 0; i < texts.Length; i++)
                    boxes[i].Text = texts[i];
            });
        }

        /// <summary>
        /// The text of a window: its title, labels and text boxes. Mono's message box draws its
        /// message itself, so that is read from the box.
        /// </summary>
        public static string TextOf(Form form) =>
            OnUI(form, () => form.Text + "\n" +
                form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(form) + "\n" +
                string.Join("\n", All(form).Where(c => c is Label || c is TextBoxBase).Select(c => c.Text)));

        /// <summary>
        /// A file in a new folder of its own, so the save dialog has little to list.
        /// </summary>
        public static string NewOutputFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "urldl-out", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Answers the save dialog for a URL with the given file.
        /// </summary>
        public static void SaveAs(string url, string file)
        {
            string suggested = Path.GetFileName(new Uri(url).LocalPath);
            SaveAs("Save " + url, suggested.Length > 0 ? suggested : "download", file);
        }

        /// <summary>
        /// Types the file into the name box of the save dialog with this title, which holds the
        /// suggested name, and presses Save.
        /// </summary>
        public static void SaveAs(string title, string suggested, string file)
        {
            var dialog = WaitForForm(title);
            Thread.Sleep(500);
            OnUI(dialog, () =>
            {
                var name = All(dialog).OfType<ComboBox>().First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown && c.Text == suggested);
                name.Text = file;
            });
            Press(dialog, "Save");
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(50);
            }
        }

        readonly List<Tuple<string, string>> answers = new List<Tuple<string, string>>();
        Thread answerer;
        volatile bool stopping;

        /// <summary>
        /// From now on, any window whose text holds the snippet is answered with the button.
        /// </summary>
        public Desktop Answer(string snippet, string button)
        {
            lock (answers)
                answers.Add(Tuple.Create(snippet, button));
            if (answerer == null)
            {
                answerer = new Thread(() =>
                {
                    while (!stopping)
                    {
                        try
                        {
                            foreach (Form f in OpenForms())
                            {
                                if (f == mainForm)
                                    continue;
                                string text = TextOf(f);
                                Tuple<string, string> rule;
                                lock (answers)
                                    rule = answers.FirstOrDefault(a => text.Contains(a.Item1));
                                if (rule != null)
                                    Press(f, rule.Item2);
                            }
                        }
                        catch (Exception) { }
                        Thread.Sleep(150);
                    }
                }) { IsBackground = true };
                answerer.Start();
            }
            return this;
        }

        public void Dispose()
        {
            stopping = true;
            answerer?.Join();
            if (!mainForm.IsDisposed)
            {
                // a user closes the open dialogs one by one, then the main window
                WaitUntil(() =>
                {
                    var dialog = OpenForms().LastOrDefault(f => f != mainForm && f.Modal);
                    if (dialog == null)
                        return true;
                    dialog.BeginInvoke(new Action(dialog.Close));
                    Thread.Sleep(300);
                    return false;
                });
                Thread.Sleep(300);
                try
                {
                    mainForm.BeginInvoke(new Action(mainForm.Close));
                }
                catch (InvalidOperationException) { }
            }
            if (!closed.WaitOne(60000))
                throw new TimeoutException("the main window did not close");
            // Mono's X11 driver keeps one caret for all threads: let this program's windows go
            // before the next test draws its own
            uiThread.Join(10000);
            Thread.Sleep(1000);
        }
    }
}
