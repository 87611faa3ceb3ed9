using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UrlDL.Tests
{
    /// <summary>
    /// Starts the downloader's main window as Program.Main does, on its own UI thread, and acts on
    /// its windows as a user would: finds an open form and presses its buttons.
    /// </summary>
    class Desktop : IDisposable
    {
        static bool initialised;
        static Thread uiThread;
        static readonly System.Collections.Concurrent.BlockingCollection<Action> uiWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        readonly ManualResetEvent closed = new ManualResetEvent(false);
        public MainDlg Window;
        public static string ProgramDir => Path.GetDirectoryName(typeof(MainDlg).Assembly.Location);

        public Desktop(string updateUrl = "http://127.0.0.1:1/update", bool freshSettings = true)
        {
            Environment.SetEnvironmentVariable("URLDL_UPDATE_URL", updateUrl);
            // a newer server config is saved over the shipped one, which each start puts back
            string config = Path.Combine(ProgramDir, "localconfig.json");
            if (!File.Exists(config + ".orig"))
                File.Copy(config, config + ".orig");
            File.Copy(config + ".orig", config, true);
            if (freshSettings)
            {
                File.Delete(Path.Combine(ProgramDir, "browsesettings.psi"));
                foreach (var f in Directory.GetFiles(Path.Combine(ProgramDir, "plugins", "persist")))
                    File.Delete(f);
            }
            if (!initialised)
            {
                DebugLogger.Initialize();
                IURLDLPlugins.AWS.Init();
                initialised = true;
            }
            var created = new ManualResetEvent(false);
            Exception failure = null;
            // one UI thread serves every test in turn, as one program run after another
            if (uiThread == null)
            {
                uiThread = new Thread(() =>
                {
                    foreach (Action run in uiWork.GetConsumingEnumerable())
                        run();
                }) { IsBackground = true };
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
            uiWork.Add(() =>
            {
                try
                {
                    AppConfig.Initialize();
                    Window = new MainDlg(new StartupInfo());
                    Window.HandleCreated += (s, e) => created.Set();
                    Application.Run(Window);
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
            });
            Assert.True(created.WaitOne(30000), "the main window did not open");
            if (failure != null)
                throw failure;
        }

        /// <summary>
        /// Waits for an open window that matches, and returns it.
        /// </summary>
        public static Form WaitForForm(Func<Form, bool> match, int timeoutMs = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                Form found = null;
                try
                {
                    found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                }
                catch (InvalidOperationException)
                {
                    // the list changed while it was read
                }
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No window appeared that matched");
        }

        public static Form WaitForForm(string title, int timeoutMs = 20000) =>
            WaitForForm(f => f.Text == title, timeoutMs);

        public static bool IsOpen(Func<Form, bool> match)
        {
            return Application.OpenForms.Cast<Form>().Any(f => f.Visible && match(f));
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

        public static T OnUI<T>(Control c, Func<T> f) => (T)c.Invoke(f);

        public static void OnUI(Control c, Action a) => c.Invoke(a);

        /// <summary>
        /// Presses the button with this caption (ignoring the access key marker).
        /// </summary>
        public static void Press(Form form, string caption)
        {
            // as a user would, give the window a moment to settle first
            Thread.Sleep(300);
            OnUI(form, () =>
            {
                var button = All(form).OfType<Button>().First(b => b.Visible && b.Text.Replace("&", "") == caption);
                button.PerformClick();
            });
        }

        /// <summary>
        /// Clicks a menu item of the main window, such as "File", "Options...".
        /// </summary>
        public void ClickMenu(params string[] path)
        {
            Window.BeginInvoke(new Action(() =>
            {
                ToolStripItemCollection items = Window.MainMenuStrip.Items;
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
            var dialog = WaitForForm("Save " + url);
            Thread.Sleep(500);
            OnUI(dialog, () =>
            {
                // the file name box holds the name the window suggests for the URL
                string suggested = Path.GetFileName(new Uri(url).LocalPath);
                var name = All(dialog).OfType<ComboBox>().First(c => c.Visible && c.Text == (suggested.Length > 0 ? suggested : "download"));
                name.Text = file;
            });
            Press(dialog, "Save");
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
                            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                            {
                                if (!f.Visible || f == Window)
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
            try
            {
                // a user closes the open dialogs, then the main window
                OnUI(Window, () =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Window && !f.InvokeRequired).ToList())
                        f.Close();
                });
                Window.BeginInvoke(new Action(() => Window.Close()));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            if (!closed.WaitOne(60000))
                throw new TimeoutException("the main window did not close");
        }
    }
}
