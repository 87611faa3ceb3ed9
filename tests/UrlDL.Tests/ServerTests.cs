/*
 * Runs the downloader against the UpdateServer program, started in-process on a free port, with a
 * new listener for each test through the constructor and Dispose. Each test cancels or fails
 * sign-in, then waits until AppConfig holds config version 2 from the server. It then checks what
 * the program does with that config: the user agent, the saved local copy, the upgrade screen for
 * URLs that a recogniser flags, and how upgrade orders are sent. Both downloader variables are
 * cleared, so no tool path is found.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using IURLDLPlugins;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    /// <summary>
    /// The downloader against the stand-in update server, started on a free port.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own listener, and
        /// Dispose closes it.
        /// </summary>
        readonly HttpListener server;
        readonly string updateUrl;
        /// <summary>
        /// The user agent the server's config sets; CommonNet and the saved local config are
        /// compared with it.
        /// </summary>
        const string StandInAgent = "Mozilla/5.0 (X11; Linux x86_64; rv:146.0) Gecko/20100101 Firefox/146.0";

        public ServerTests()
        {
            int port = TestServer.FreePort();
            // serverdata.json in the program directory supplies what the server answers.
            server = UpdateServer.Program.Start(port, Path.Combine(Desktop.ProgramDir, "serverdata.json"));
            updateUrl = $"http://127.0.0.1:{port}/update";
            Environment.SetEnvironmentVariable("YTDL", null);
            Environment.SetEnvironmentVariable("YTDLP", null);
        }

        public void Dispose()
        {
            server.Close();
        }

        Desktop StartAndSkipSignIn()
        {
            // No no-server message is awaited here. Instead the helper waits until the server's
            // config is applied, which happens after sign-in is cancelled.
            var d = new Desktop(updateUrl).Answer("Chrome Embedded Framework", "OK");
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            Desktop.WaitUntil(ServerConfigApplied);
            return d;
        }

        static bool ServerConfigApplied() => AppConfig.GetInstance().RawConfig.version == 2;


        [Fact]
        public void SignInIsRefusedAndCancelGivesTheFreeVersion()
        {
            string credsFile = Path.Combine(Desktop.ProgramDir, "plugins", "persist", "lmaicreds.bin");
            // the saved credentials are tried before anything is asked
            File.Delete(Path.Combine(Desktop.ProgramDir, "browsesettings.psi"));
            // With saved credentials and no settings file, the program tries those credentials
            // before asking. The prompt then shows a login error and the creds file is gone, so
            // refused credentials are not kept.
            Common.Login.SaveCredentials(new Credentials { firstText = "saved@example.com", secondText = "old" }, credsFile);
            using (var d = new Desktop(updateUrl, freshSettings: false).Answer("Chrome Embedded Framework", "OK"))
            {
                var prompt = Desktop.WaitForForm(f => f is CredentialForm);
                string text = Desktop.TextOf(prompt);
                Assert.Contains("Email", text);
                Assert.Contains("Login error", text);
                Assert.False(File.Exists(credsFile));

                Desktop.Type(prompt, "me@example.com", "secret");
                Desktop.Press(prompt, "OK");
                var first = prompt;
                // Waiting for the first prompt to be disposed keeps WaitForForm from finding it
                // again, instead of the prompt opened after the refusal.
                Desktop.WaitUntil(() => first.IsDisposed);
                prompt = Desktop.WaitForForm(f => f is CredentialForm);
                Assert.Contains("Please try again or cancel for the free version", Desktop.TextOf(prompt));
                Assert.Contains("USER_PASSWORD_AUTH sign-in refused", Desktop.TextOf(prompt));
                Desktop.Press(prompt, "Cancel");

                // the free version goes on with the server's config, and no token is kept
                Desktop.WaitUntil(ServerConfigApplied);
                Assert.Equal(StandInAgent, CommonNet.GetUserAgent());
                // Cancelling leaves no account tokens behind.
                Assert.Null(LMAILogin.GetTokens());
            }
        }

        [Fact]
        public void TheServerConfigIsAppliedAndANewerOneSaved()
        {
            string local = Path.Combine(Desktop.ProgramDir, "localconfig.json");
            using (var d = StartAndSkipSignIn())
            {
                var config = AppConfig.GetInstance();
                Assert.Equal(4, config.Benefits.Length);
                Assert.True(config.RawConfig.recognisers["dortedex"][0].upgrade);
                Assert.Equal(2, config.RawConfig.upgrades.Count);
                Assert.StartsWith("http://127.0.0.1:", config.UpgradeUrl);

                // version 2 is newer than the one recorded, so it is saved without the user's data
                Desktop.WaitUntil(() => File.ReadAllText(local).Contains("\"version\":2"));
                // The saved copy has userAllowed, allowedTime, upgrades and recognisers emptied,
                // while the user agent stays.
                var saved = Common.ParseJSonText<LMAIConfig>(File.ReadAllText(local));
                Assert.Equal(string.Empty, saved.userAllowed);
                Assert.Equal(0UL, saved.allowedTime);
                Assert.Empty(saved.upgrades);
                Assert.Empty(saved.recognisers);
                Assert.Equal(StandInAgent, saved.userAgent);
            }
            // LocalConfigVer records the saved version and is read after the program has exited.
            Assert.Equal(2u, new Settings(Desktop.ProgramDir).Get<uint>("LocalConfigVer"));
        }

        /// <summary>
        /// Joins the option names of the items selected in the nag screen's only list box, read on
        /// its UI thread.
        /// </summary>
        static string SelectedOptions(NagScreen nag) =>
            Desktop.OnUI(nag, () => string.Join(",", Desktop.All(nag).OfType<ListBox>().Single().SelectedItems.Cast<JSon.PluginUpgrade>().Select(u => u.option)));

        [Fact]
        public void UrlsThatNeedAnUpgradeLeadToTheUpgradeScreen()
        {
            using (var d = StartAndSkipSignIn())
            {
                // a recogniser that needs an upgrade
                string url = "https://network.dortedex.com/video/7";
                Desktop.OnUI(d.Window, () => Clipboard.SetText(url));
                Desktop.SaveAs(url, Desktop.NewOutputFile("dd.mp4"));
                var nag = (NagScreen)Desktop.WaitForForm(f => f is NagScreen);
                Assert.Contains($"'{url}' requires an upgrade to download", Desktop.TextOf(nag));
                // The dortedex recogniser has its upgrade flag set, so its option comes
                // preselected.
                Assert.Equal("dortedex", SelectedOptions(nag));
                Desktop.Press(nag, "Not now");

                // a recogniser without the upgrade flag: the server is asked and grants nothing
                url = "https://impactplus.example/show/7";
                Desktop.OnUI(d.Window, () => Clipboard.SetText(url));
                Desktop.SaveAs(url, Desktop.NewOutputFile("ip.mp4"));
                nag = (NagScreen)Desktop.WaitForForm(f => f is NagScreen);
                Assert.Contains($"'{url}' requires an upgrade to download", Desktop.TextOf(nag));
                Desktop.Press(nag, "Not now");
            }
        }

        [Fact]
        public void UpgradeOrdersGoToTheBrowserOrAreRefusedAsUnpaid()
        {
            // The returned file gets one line for each address the program opens in the browser.
            // The wait below checks for the trailing newline, so the line is complete before it is
            // read.
            string opened = Desktop.RecordOpenedAddresses();
            using (var d = StartAndSkipSignIn())
            {
                d.ClickMenu("File", "Upgrade...");
                var nag = (NagScreen)Desktop.WaitForForm(f => f is NagScreen);
                string text = Desktop.TextOf(nag);
                Assert.Equal(3, AppConfig.GetInstance().Benefits.Count(b => text.Contains(b)));
                Assert.Contains("£12.00", text);
                // The preselected options become the on parameters of the order address, followed
                // by from=l.
                Assert.Equal("dortedex,jobman", SelectedOptions(nag));

                // without an account the order page opens in the browser
                Desktop.Press(nag, "Upgrade");
                Desktop.WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"));
                string upgradeUrl = AppConfig.GetInstance().UpgradeUrl;
                Assert.Equal(upgradeUrl + "?dortedex=on&jobman=on&from=l", File.ReadAllLines(opened).Single());

                // with account tokens the order is posted, and the stand-in answers unpaid
                new LMAILogin().UpdateTokens(new AuthTokens { idToken = "id", authToken = "auth", refreshToken = "r" });
                d.ClickMenu("File", "Upgrade...");
                nag = (NagScreen)Desktop.WaitForForm(f => f is NagScreen);
                Desktop.Press(nag, "Upgrade");
                var failed = Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Automatic ordering failed"));
                Desktop.Press(failed, "OK");
                Desktop.WaitUntil(() => File.ReadAllLines(opened).Length == 2);
                Assert.Equal(AppConfig.GetInstance().AccountUrl + "?dortedex=on&jobman=on&from=l", File.ReadAllLines(opened).Last());
            }
        }
    }
}
