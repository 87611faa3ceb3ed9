using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace IURLDLPlugins.Tests
{
    public class HelperTests
    {
        [Fact]
        public void SeriesNamesReplaceTokensAndCollapseBannedCharacters()
        {
            var sff = new SeriesFileFormatter("{Series} - {Episode}");
            var names = new Dictionary<string, string> { { "{Series}", "AC\\DC: Live" }, { "{Episode}", "Who?/What*" } };
            Assert.Equal("AC_DC_ Live - Who_What_", sff.FormatFileName(names));
        }

        [Fact]
        public void TokensRoundTripThroughTheEncryptedTokenFile()
        {
            string plugDir = TestHost.NewPluginDir();
            var tokens = new AuthTokens { authToken = "a", idToken = "i", refreshToken = "r", refreshExpiry = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
            new LMAILogin().UpdateTokens(tokens);

            string file = Path.Combine(plugDir, "persist", "lmaiuser.bin");
            Assert.DoesNotContain("refreshToken", File.ReadAllText(file));
            var read = LMAILogin.GetTokens();
            Assert.Equal("i", read.idToken);
            Assert.Equal(tokens.refreshExpiry, read.refreshExpiry.ToUniversalTime());

            // a token file more than 60 days old is ignored and deleted
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-61));
            Assert.Null(LMAILogin.GetTokens());
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SavedCredentialsLoadBack()
        {
            string file = Path.Combine(TestHost.NewPluginDir(), "persist", "creds.bin");
            Assert.Null(Common.Login.LoadSavedCredentials(file));
            Common.Login.SaveCredentials(new Credentials { firstText = "me@example.com", secondText = "s3cret" }, file);
            Assert.DoesNotContain("s3cret", File.ReadAllText(file));
            var creds = Common.Login.LoadSavedCredentials(file);
            Assert.Equal("me@example.com", creds.firstText);
            Assert.Equal("s3cret", creds.secondText);
        }

        [Fact]
        public void ResponsesAreReadGzippedOrPlain()
        {
            var zipped = new MemoryStream();
            using (var gz = new GZipStream(zipped, CompressionMode.Compress, true))
            {
                byte[] text = Encoding.UTF8.GetBytes("{\"a\":1}");
                gz.Write(text, 0, text.Length);
            }
            zipped.Position = 0;
            Assert.Equal("{\"a\":1}", CommonNet.GetMaybeGzippedStringResponse(zipped, Encoding.UTF8));
            Assert.Equal("ok", CommonNet.GetMaybeGzippedStringResponse(new MemoryStream(Encoding.UTF8.GetBytes("ok")), Encoding.UTF8));

            // a stream without a length, as a network response is
            using (var unzipping = new GZipStream(new MemoryStream(zipped.ToArray()), CompressionMode.Decompress))
                Assert.Equal("{\"a\":1}", CommonNet.GetMaybeGzippedStringResponse(unzipping, Encoding.UTF8));
        }

        [Fact]
        public void HexParsesWithOrWithoutPrefix()
        {
            Assert.Equal(new byte[] { 0x1F, 0xA0 }, HexToBin.Parse("0x1fa0").Value);
            Assert.Equal(new byte[] { 0x00, 0xFF }, HexToBin.Parse("00ff").Value);
            Assert.Equal("00FF", new HexToBin(new byte[] { 0x00, 0xFF }).ToString());
        }

        [Fact]
        public void JobStatusFlagsSetAndClear()
        {
            var st = new JobStatus();
            Assert.Equal(0, st.Or(JobStatus.Flags.SuspendRequested));
            st.Or(JobStatus.Flags.CancelRequested);
            Assert.True(st.IsSet(JobStatus.Flags.SuspendRequested | JobStatus.Flags.CancelRequested));
            Assert.Equal(3, st.Clear(JobStatus.Flags.SuspendRequested));
            Assert.False(st.IsSet(JobStatus.Flags.SuspendRequested));
            Assert.True(st.IsSet(JobStatus.Flags.CancelRequested));

            // suspend and cancel set and cleared from two threads at once keep each other's bits
            var shared = new JobStatus();
            System.Threading.Tasks.Task Toggle(JobStatus.Flags f) => System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 200000; i++)
                {
                    Assert.Equal(0, shared.Or(f) & (int)f);
                    Assert.NotEqual(0, shared.Clear(f) & (int)f);
                }
            });
            Assert.True(System.Threading.Tasks.Task.WaitAll(new[] { Toggle(JobStatus.Flags.SuspendRequested), Toggle(JobStatus.Flags.CancelRequested) }, 20000));
            Assert.Equal("None", shared.ToString());
        }

        [Fact]
        public void ByteSizesAreReadable()
        {
            Assert.Equal("0.5 KB", Common.BytesToString(512));
            Assert.Equal("1.5 MB", Common.BytesToString(1572864));
            Assert.Equal("2 GB", Common.BytesToString(2L << 30));
        }

        enum Mode { Off, On }

        [Fact]
        public void SettingsConvertStoredValues()
        {
            Settings.Load(new Dictionary<string, object> { { "big", 5L }, { "mode", 1 } });
            Assert.Equal(5u, Settings.Get<uint>("big"));
            Assert.Equal(Mode.On, Settings.Get<Mode>("mode"));
            Assert.Equal("dflt", Settings.Get("missing", "dflt"));
            Settings.Set("TEMP_X", 1);
            Assert.False(Settings.GetSettingToSave().ContainsKey("TEMP_X"));
        }
    }
}
