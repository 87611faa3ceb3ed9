/*
 * Tests the program's external dependencies (yt-dlp lookup, the browser runtime note, zip
 * extraction and self-update) by driving the program through Desktop. Unless a test starts its own
 * server, the default update address reaches none. Start answers the runtime note automatically
 * and dismisses the account prompt and the server message. Copy puts an address on the clipboard
 * and answers the save dialog that the program opens for it. The update test runs the real
 * executable under mono in a copied folder and finds the restarted process through /proc, so it
 * needs Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    /// <summary>
    /// yt-dlp, the browser runtime and program updates.
    /// </summary>
    public class DependencyTests
    {
        /// <summary>
        /// Starts without a server: the account prompt is cancelled and the server message read.
        /// </summary>
        static Desktop Start(bool freshSettings = true)
        {
            // Answer registers an automatic OK for any form mentioning the Chrome Embedded
            // Framework, so the runtime note never blocks these tests.
            var d = new Desktop(freshSettings: freshSettings).Answer("Chrome Embedded Framework", "OK");
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            // No server answers at the default address, so the failure message must be dismissed
            // before the window can be used.
            Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Could not contact the server")), "OK");
            return d;
        }

        static void Copy(Desktop d, string url, string file)
        {
            // The program reacts to the clipboard, and SaveAs then answers the dialog titled with
            // that address.
            Desktop.OnUI(d.Window, () => Clipboard.SetText(url));
            Desktop.SaveAs(url, file);
        }

        [Fact]
        public void YtDlpRecognisesTheUrlsItKnows()
        {
            using (var page = new TestServer(Encoding.UTF8.GetBytes("<html><body>Nothing to see</body></html>"), "text/html"))
            {
                // without yt-dlp, the missing downloader is reported once
                Environment.SetEnvironmentVariable("YTDLP", null);
                using (var d = Start())
                {
                    Copy(d, page.Url, Desktop.NewOutputFile("a.bin"));
                    Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Youtube-DL(P) was not found")), "OK");
                    Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Download the file directly?")), "No");
                    // A second address brings only the direct-download question, which shows the
                    // not-found message came once.
                    Copy(d, page.Url + "?again", Desktop.NewOutputFile("b.bin"));
                    Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Download the file directly?")), "No");
                }

                // Points YTDLP at an installed binary; the finally block clears it again so later
                // tests start without it.
                Environment.SetEnvironmentVariable("YTDLP", "/usr/bin/yt-dlp");
                var log = new StringBuilder();
                // Collects Trace output in memory so the test can wait for the updater's log line;
                // the listener is removed in finally.
                var listener = new TextWriterTraceListener(new StringWriter(log));
                Trace.Listeners.Add(listener);
                try
                {
                    using (var d = Start())
                    {
                        // a site yt-dlp knows needs the yt-dlp upgrade
                        string video = "https://www.youtube.com/watch?v=dQw4w9WgXcQ";
                        Copy(d, video, Desktop.NewOutputFile("v.mp4"));
                        // A long timeout, because the page is probed through yt-dlp before the nag
                        // appears.
                        var nag = Desktop.WaitForForm(f => f is NagScreen, 60000);
                        Assert.Contains($"'{video}' requires an upgrade to download", Desktop.TextOf(nag));
                        Desktop.Press(nag, "Not now");

                        // a page it finds nothing in is left to the direct download
                        Copy(d, page.Url + "?page", Desktop.NewOutputFile("c.bin"));
                        Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Download the file directly?"), 60000), "No");

                        d.ClickMenu("File", "Update youtube-dl");
                        // Off Windows, the updater only logs that it is not updating.
                        Desktop.WaitUntil(() => log.ToString().Contains("LMAIYTDL: Not on Windows, not updating ytdl"));
                    }
                }
                finally
                {
                    Trace.Listeners.Remove(listener);
                    Environment.SetEnvironmentVariable("YTDLP", null);
                }
            }
        }

        [Fact]
        public void TheBrowserRuntimeNoteShowsOnce()
        {
            // Deleted before each of the two starts so both see the same runtime state; only the
            // saved NoCEFPrompt setting differs between them.
            string marker = Path.Combine(Path.GetTempPath(), "cef141-win64.here");
            File.Delete(marker);
            using (var d = new Desktop())
            {
                // the account prompt and the note open together; a refused sign-in while both are open
                var prompt = Desktop.WaitForForm(f => f is CredentialForm);
                var note = Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("requires the Chrome Embedded Framework"));
                // the prompt runs on the main window's thread: on a worker, Mono lost the menu
                Assert.True(d.RunsOnUIThread(prompt));
                Desktop.Type(prompt, "me@example.com", "secret");
                Desktop.Press(prompt, "OK");
                Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm && Desktop.TextOf(f).Contains("Login error")), "Cancel");
                Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Could not contact the server")), "OK");
                Desktop.Press(note, "OK");
                // Acknowledging the note stores NoCEFPrompt as 1 in the live settings.
                Desktop.WaitUntil(() => Settings.GetInstance().Get<int>("NoCEFPrompt") == 1);

                // then the main window's menu still answers
                d.ClickMenu("File", "Exit");
                Desktop.WaitUntil(() => d.Window.IsDisposed);
            }
            // A new Settings reads from disk, which proves the value was saved and not only held
            // in memory.
            Assert.Equal(1, new Settings(Desktop.ProgramDir).Get<int>("NoCEFPrompt"));

            File.Delete(marker);
            using (var d = Start(freshSettings: false))
            {
                // Gives the note time to appear before checking that none is open.
                Thread.Sleep(1000);
                Assert.False(Desktop.IsOpen(f => Desktop.TextOf(f).Contains("Chrome Embedded Framework")));
            }
        }

        /// <summary>
        /// IsStreamOwner false keeps ms open when the ZipOutputStream is disposed; the dispose
        /// writes the archive's directory, so ToArray after the using returns a complete zip.
        /// </summary>
        static byte[] Zip(params (string name, string text)[] entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false })
            {
                foreach (var (name, text) in entries)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    zip.Write(data, 0, data.Length);
                }
            }
            return ms.ToArray();
        }

        [Fact]
        public void UnzippingStaysInsideItsFolder()
        {
            string dir = Path.GetDirectoryName(Desktop.NewOutputFile("x"));
            string target = Path.Combine(dir, "cef");
            // A file next to the target folder whose name begins with the folder's name.
            File.WriteAllText(Path.Combine(target + "-old.txt"), "keep");
            Directory.CreateDirectory(target);
            // The old content is longer than the new, so reading back exactly "new" shows the file
            // was replaced rather than partly overwritten.
            File.WriteAllText(Path.Combine(target, "a.txt"), "a much longer old content");

            // The third entry names a path above the target and must not end up in dir.
            Dependencies.UnzipStream(new MemoryStream(Zip(("a.txt", "new"), ("sub/b.txt", "b"), ("../escape.txt", "x"))), target, "test zip");

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
        }

        [Fact]
        public void AnUpdateIsFetchedThenInstalledWithARestart()
        {
            // AppVer.txt and updated.txt let the test check the installed files; the same number
            // is given as updateTime in the server data.
            byte[] update = Zip(("AppVer.txt", "1790000000"), ("updated.txt", "new"));
            string serverDir = Path.GetDirectoryName(Desktop.NewOutputFile("x"));
            string data = Path.Combine(serverDir, "serverdata.json");
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Desktop.ProgramDir, "serverdata.json")));
            json["update"] = new Newtonsoft.Json.Linq.JObject { ["zip"] = "update.zip", ["updateTime"] = 1790000000 };
            File.WriteAllText(data, json.ToString());
            // The zip is written next to the data file, under the name given in its update entry.
            File.WriteAllBytes(Path.Combine(serverDir, "update.zip"), update);
            int port = TestServer.FreePort();
            // The running program downloads the update into its own program folder.
            string fetched = Path.Combine(Desktop.ProgramDir, "update.zip");

            // the update is newer than AppVer.txt, so it is fetched after the server load
            using (UpdateServer.Program.Start(port, data))
            using (var d = new Desktop($"http://127.0.0.1:{port}/update").Answer("Chrome Embedded Framework", "OK"))
            {
                Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
                // Once the file appears, leaving the using closes the window and the server.
                Desktop.WaitUntil(() => File.Exists(fetched));
            }
            Assert.Equal(update, File.ReadAllBytes(fetched));

            // the next start installs it over the program folder and starts the program again
            string program = Path.GetDirectoryName(Desktop.NewOutputFile("x"));
            // Copies the program files, leaving out the .psi settings, into a fresh folder, so the
            // install and restart touch only the copy.
            foreach (string f in Directory.GetFiles(Desktop.ProgramDir).Where(f => !f.EndsWith(".psi")))
                File.Copy(f, Path.Combine(program, Path.GetFileName(f)));
            // Removes the fetched zip from the shared program folder so later tests don't find it.
            File.Delete(fetched);
            Directory.CreateDirectory(Path.Combine(program, "plugins", "persist"));
            Directory.CreateDirectory(Path.Combine(program, "deps"));
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(program, "UrlDL.exe")}\"") { UseShellExecute = false, WorkingDirectory = program };
            // The child process gets an update address with no server behind it through this
            // variable.
            psi.EnvironmentVariables["URLDL_UPDATE_URL"] = "http://127.0.0.1:1/update";
            using (var first = Process.Start(psi))
            {
                // The first process installs the update, starts a new instance and exits.
                Assert.True(first.WaitForExit(60000));
                Assert.Equal("new", File.ReadAllText(Path.Combine(program, "updated.txt")));
                Assert.Equal("1790000000", File.ReadAllText(Path.Combine(program, "AppVer.txt")));
                Assert.False(File.Exists(Path.Combine(program, "update.zip")));

                // the new instance got the old one's id and the restart flag
                string restarted = null;
                // Scans every /proc entry's cmdline, with NUL separators turned into spaces, for a
                // process running the copied executable; unreadable entries count as empty.
                Desktop.WaitUntil(() => (restarted = Directory.GetDirectories("/proc")
                    .Select(p => { try { return File.ReadAllText(Path.Combine(p, "cmdline")).Replace('\0', ' '); } catch (Exception) { return ""; } })
                    .FirstOrDefault(c => c.Contains(Path.Combine(program, "UrlDL.exe")))) != null);
                // The new instance's arguments hold the old process id followed by
                // -settingsRestart.
                Assert.Contains($"{first.Id} -settingsRestart", restarted);
                // Kills every process whose command line mentions the copied folder, so the
                // restarted instance doesn't outlive the test.
                foreach (var p in Process.GetProcesses().Where(p => { try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(program); } catch (Exception) { return false; } }))
                    p.Kill();
            }
        }
    }
}
