/*
 * Drives the running downloader through its window to check direct downloads from start to finish.
 * A copied URL, the save dialog and the direct-download prompt produce a job row. The tests watch
 * that row until it disposes itself, then compare the saved file with the server's data.
 * StartWithoutServer brings the program past its startup prompts with no update server reachable,
 * and the other test classes reuse it. Every control read goes through Desktop.OnUI, so it runs on
 * the window's own thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// YTDL is cleared and YTDLP is set before the Desktop is created, so at start the program
        /// sees only the path given here, or none. The two Answer calls register replies for those
        /// dialogs whenever they appear. The credential prompt and the no-server message are then
        /// awaited in that order, because the window takes no input until both are dismissed. With
        /// freshSettings false the settings already on disk are kept, which
        /// AfterThreeDownloadsTheNextOneRestsFirst needs.
        /// </summary>
        internal static Desktop StartWithoutServer(bool freshSettings = true, string ytdlp = null)
        {
            Environment.SetEnvironmentVariable("YTDL", null);
            Environment.SetEnvironmentVariable("YTDLP", ytdlp);
            var desktop = new Desktop(freshSettings: freshSettings)
                .Answer("Chrome Embedded Framework", "OK")
                .Answer("Youtube-DL(P) was not found", "OK");
            // the account prompt, cancelled for the free version, then the server is missed
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Could not contact the server")), "OK");
            return desktop;
        }

        /// <summary>
        /// Clipboard calls must run on an STA thread, so the text is set on the window's UI thread
        /// rather than on the test thread.
        /// </summary>
        static void Copy(Desktop d, string text) => Desktop.OnUI(d.Window, () => Clipboard.SetText(text));

        /// <summary>
        /// Copies the URL, saves it as the file and answers yes to the direct download.
        /// </summary>
        internal static JobRow DownloadDirectly(Desktop d, string url, string file)
        {
            Copy(d, url);
            // Copy must come first, because the window opens the save dialog for this URL only
            // once it has taken the URL from the clipboard.
            Desktop.SaveAs(url, file);
            Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Download the file directly?")), "Yes");
            return WaitForRow(d);
        }

        /// <summary>
        /// Polls every 100 ms, at most 200 times (about 20 seconds), for the first JobRow among the
        /// window's controls. The search runs on the UI thread because the control tree may only be
        /// walked there. The assert fails the test if no row appears.
        /// </summary>
        static JobRow WaitForRow(Desktop d)
        {
            JobRow row = null;
            for (int i = 0; i < 200 && row == null; i++)
            {
                row = Desktop.OnUI(d.Window, () => Desktop.All(d.Window).OfType<JobRow>().FirstOrDefault());
                Thread.Sleep(100);
            }
            Assert.NotNull(row);
            return row;
        }

        [Fact]
        public void ACopiedUrlIsDownloaded()
        {
            // as the README starts it, with yt-dlp, which takes a file link for a direct video
            using (var server = new TestServer(300000, 400))
            using (var d = StartWithoutServer(ytdlp: "/usr/bin/yt-dlp").Answer("already exists", "OK"))
            {
                // saved over a longer file, which the download replaces
                string file = Desktop.NewOutputFile("file.bin");
                // The pre-filled file holds 400000 zero bytes, so the final equality shows the old
                // contents were truncated and not merely overwritten at the start. The registered
                // "already exists" answer dismisses the overwrite question.
                File.WriteAllBytes(file, new byte[400000]);
                var row = DownloadDirectly(d, server.Url, file);
                // Waits up to 300 × 100 ms (30 s) for the row to dispose itself, which it does
                // when the job ends.
                for (int i = 0; i < 300 && !row.IsDisposed; i++)
                    Thread.Sleep(100);
                Assert.True(row.IsDisposed);
                Assert.Equal(server.Data, File.ReadAllBytes(file));
            }
            // the download count is kept in the settings at exit
            Assert.Equal(1u, new Settings(Desktop.ProgramDir).Get<uint>("DLCount"));
        }

        [Fact]
        public void AfterThreeDownloadsTheNextOneRestsFirst()
        {
            // With no settings file and DLCount seeded to 3, the program starts with freshSettings
            // false as if three downloads had already been made.
            File.Delete(Path.Combine(Desktop.ProgramDir, "browsesettings.psi"));
            var saved = new Settings(Desktop.ProgramDir);
            saved.Set("DLCount", 3u);
            saved.Save();
            using (var server = new TestServer(1000, 0))
            using (var d = StartWithoutServer(freshSettings: false))
            {
                string file = Desktop.NewOutputFile("file.bin");
                var row = DownloadDirectly(d, server.Url, file);
                Desktop.WaitUntil(() => row.StatusText == "Having a rest - 17s", 5000);
                // The server has had no request while the row shows the rest countdown, so the
                // transfer starts only after the rest; hence the 30-second wait that follows.
                Assert.Empty(server.Ranges);
                Desktop.WaitUntil(() => row.IsDisposed, 30000);
                Assert.Equal(server.Data, File.ReadAllBytes(file));
            }
        }
    

        /// <summary>
        /// Returns 0 for a file not yet created, so polling before the first write does not throw.
        /// </summary>
        static long SizeOf(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ASuspendedDownloadResumesWithARangeRequest(bool serverIgnoresRange)
        {
            // a server that ignores the range sends the whole file again
            using (var server = new TestServer(4000000, 40) { IgnoreRange = serverIgnoresRange })
            using (var d = StartWithoutServer())
            {
                string file = Desktop.NewOutputFile("file.bin");
                var row = DownloadDirectly(d, server.Url, file);
                // More than 500000 bytes on disk means the suspend lands in the middle of the
                // transfer.
                Desktop.WaitUntil(() => SizeOf(file) > 500000);
                Desktop.OnUI(row, () => Desktop.All(row).OfType<Button>().First(b => b.Text == "&Suspend").PerformClick());
                Desktop.WaitUntil(() => row.StatusText == "Suspended");
                long suspendedAt = SizeOf(file);
                // The size staying the same over half a second shows the transfer really stopped,
                // not just the status text.
                Thread.Sleep(500);
                Assert.Equal(suspendedAt, SizeOf(file));
                Assert.True(suspendedAt < server.Data.Length);

                Desktop.OnUI(row, () => Desktop.All(row).OfType<Button>().First(b => b.Text == "&Resume").PerformClick());
                Desktop.WaitUntil(() => row.IsDisposed);
                Assert.Equal(server.Data, File.ReadAllBytes(file));
                // In both cases the server records two requests: the first with no Range header
                // (null), and the resume with an open-ended range starting at the suspended
                // length. With IgnoreRange the whole file comes back for the range request, and
                // the byte equality above must still hold.
                Assert.Equal(new[] { null, $"bytes={suspendedAt}-" }, server.Ranges);
            }
        }
    
        [Fact]
        public void OnlyOneJobRunsAtATime()
        {
            using (var server = new TestServer(3000000, 40))
            using (var d = StartWithoutServer())
            {
                string file = Desktop.NewOutputFile("file.bin");
                var row = DownloadDirectly(d, server.Url, file);

                // The query string makes a distinct URL on the same server.
                string second = server.Url + "?second";
                Copy(d, second);
                Desktop.SaveAs(second, file + "2");
                var nag = Desktop.WaitForForm(f => f is NagScreen);
                Assert.Contains("Multiple active jobs requires a job manager upgrade", Desktop.TextOf(nag));
                Desktop.Press(nag, "Not now");

                // the window takes URLs again, and the first job goes on alone
                string third = server.Url + "?third";
                Copy(d, third);
                // A save dialog for the third URL shows that the window reacts to the clipboard
                // again after the nag screen.
                Desktop.Press(Desktop.WaitForForm("Save " + third), "Cancel");
                Desktop.WaitUntil(() => row.IsDisposed);
                Assert.Equal(server.Data, File.ReadAllBytes(file));
                Assert.False(File.Exists(file + "2"));
                // One recorded request means the refused second job never reached the server.
                Assert.Single(server.Ranges);
            }
        }
    }
}
