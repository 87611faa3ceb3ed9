using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace IURLDLPlugins.Tests
{
    public class VideoFilesTests : IDisposable
    {
        readonly string dir;
        readonly RecordingJobUI ui = new RecordingJobUI();

        public VideoFilesTests()
        {
            TestHost.NewPluginDir();
            Settings.Set(Settings.EXTRACT_SUBTITLES, false);
            Settings.Set(Settings.ADD_METADATA, false);
            // the program points FFMPEG at the binary it found at start
            Environment.SetEnvironmentVariable("FFMPEG", "/usr/bin/ffmpeg");
            dir = Path.Combine(Path.GetTempPath(), "urldlvid-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        static byte[] MakeTsPart(string work, int seconds)
        {
            string file = Path.Combine(work, "src.ts");
            var psi = new ProcessStartInfo("/usr/bin/ffmpeg",
                $"-hide_banner -loglevel error -y -f lavfi -i testsrc=duration={seconds}:size=64x48:rate=10 -f lavfi -i sine=duration={seconds} -c:v mpeg2video -c:a aac -shortest -f mpegts \"{file}\"")
            { UseShellExecute = false };
            using (var p = Process.Start(psi)) p.WaitForExit();
            byte[] data = File.ReadAllBytes(file);
            File.Delete(file);
            return data;
        }

        void WritePart(VideoFiles vf, int num, byte[] data)
        {
            using (var ev = new ManualResetEvent(false))
                vf.WriteVideoPart(new MemoryStream(data), num, ev, (ulong)data.Length);
        }

        [Fact]
        public void PartsAreWrittenAndAShortStreamIsReported()
        {
            var vf = new VideoFiles(ui, "vid", dir, Path.Combine(dir, "out.mp4"), 2, "test");
            WritePart(vf, 1, new byte[] { 1, 2, 3 });
            Assert.True(vf.DoesFileExist(1));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(vf.GetLocalPartFileName(1)));
            Assert.Equal(1, ui.Ticks);

            using (var ev = new ManualResetEvent(false))
                Assert.Throws<OperationCanceledException>(() =>
                    vf.WriteVideoPart(new MemoryStream(new byte[] { 9, 9 }), 2, ev, 5));
        }

        [Fact]
        public void AnEncryptedPartIsDecryptedInPlace()
        {
            var vf = new VideoFiles(ui, "enc", dir, Path.Combine(dir, "out.mp4"), 1, "test");
            byte[] plain = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            using (var aes = new RijndaelManaged { Key = new byte[16], IV = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray() })
            {
                byte[] cipher;
                using (var enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                WritePart(vf, 1, cipher);
                vf.DecryptVideoPart(1, aes);
            }
            Assert.Equal(plain, File.ReadAllBytes(vf.GetLocalPartFileName(1)));
        }

        [Fact]
        public void TsConcatJoinsPartsInNumericOrder()
        {
            string output = Path.Combine(dir, "joined.mp4");
            var vf = new VideoFiles(ui, "cat", dir, output, 11, "test");
            for (int i = 1; i <= 11; i++)
                WritePart(vf, i, new[] { (byte)i });

            Assert.True(vf.DoTSConcatOnly());

            Assert.Equal(Enumerable.Range(1, 11).Select(i => (byte)i).ToArray(), File.ReadAllBytes(Path.Combine(dir, "joined.ts")));
            Assert.False(vf.DoesFileExist(1));
        }

        [Fact]
        public void ConcatConvertsTheJoinedPartsToMp4()
        {
            Directory.CreateDirectory(dir);
            var vf = new VideoFiles(ui, "mp4", dir, Path.Combine(dir, "show.mp4"), 2, "test");
            WritePart(vf, 1, MakeTsPart(dir, 1));
            WritePart(vf, 2, MakeTsPart(dir, 1));

            // false means the conversion did not fail
            Assert.False(vf.DoConcat());

            byte[] mp4 = File.ReadAllBytes(Path.Combine(dir, "show.mp4"));
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
            Assert.False(File.Exists(Path.Combine(dir, "show.ts")));
            Assert.Empty(ui.Errors);
        }

        [Fact]
        public void AFailingFfmpegRunLeavesARetryScriptAndReadme()
        {
            var vf = new VideoFiles(ui, "bad", dir, Path.Combine(dir, "bad.mp4"), 1, "test");
            WritePart(vf, 1, new byte[] { 1, 2, 3, 4 });

            Assert.True(vf.DoConcat());

            Assert.True(File.Exists(Path.Combine(dir, "join_bad.cmd")));
            string readme = File.ReadAllText(Path.Combine(dir, "readme_bad.txt"));
            Assert.Contains("FFMPEG failed to convert to MP4", readme);
            Assert.Equal("See " + Path.Combine(dir, "readme_bad.txt"), Assert.Single(ui.Errors));

            // a merge that can't write its output keeps the parts
            vf = new VideoFiles(ui, "kept", dir, Path.Combine(dir, "kept.mp4"), 1, "test");
            WritePart(vf, 1, new byte[] { 1, 2, 3, 4 });
            Directory.CreateDirectory(Path.Combine(dir, "kept.ts"));
            Assert.True(vf.DoConcat());
            Assert.True(vf.DoesFileExist(1));
        }

        [Fact]
        public void MetadataFileHoldsTheTags()
        {
            Assert.Null(VideoFiles.GenerateMetadataFile(new Dictionary<VideoFiles.MetadataFields, string>()));
            string file = VideoFiles.GenerateMetadataFile(new Dictionary<VideoFiles.MetadataFields, string>
            {
                { VideoFiles.MetadataFields.TITLE, "Twin Magic" },
                { VideoFiles.MetadataFields.COMMENTS, "A match" },
                { VideoFiles.MetadataFields.CONTENTID, "10381" },
            });
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(";FFMETADATA1", lines[0]);
            Assert.Contains("title=Twin Magic", lines);
            Assert.Contains("episode_id=10381", lines);
            Assert.Contains("description=A match", lines);
            Assert.Contains("synopsis=A match", lines);
        }
    }
}
