using System.Collections.Generic;
using Xunit;

namespace IURLDLPlugins.Tests
{
    public class M3UParserTests
    {
        const string Media = "#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXTINF:10,\nclear0.ts\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"key1.bin\",IV=0x000102030405060708090A0B0C0D0E0F\n" +
            "#EXTINF:10,\nseg1.ts\n#EXTINF:10,\nhttps://cdn.example/abs/seg2.ts\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"key1.bin\",IV=0x000102030405060708090A0B0C0D0E0F\n" +
            "#EXTINF:10,\nseg3.ts\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"https://keys.example/key2.bin\"\n#EXTINF:10,\nseg4.ts\n#EXT-X-ENDLIST\n";

        [Fact]
        public void PartsAreGroupedByKeyAndIV()
        {
            var groups = new List<M3UParser.KeyIVAndParts>();
            int total = new M3UParser(Media).GetKeyAndParts("https://media.example/v/", ref groups);

            Assert.Equal(5, total);
            Assert.Equal(3, groups.Count);
            // parts before any key line form the unencrypted group
            Assert.Null(groups[0].keyUrl);
            Assert.Null(groups[0].IV);
            Assert.Equal(new[] { "https://media.example/v/clear0.ts" }, groups[0].parts);
            // a repeated identical key line keeps adding to the same group
            Assert.Equal("https://media.example/v/key1.bin", groups[1].keyUrl);
            Assert.Equal(1, groups[1].partStartNum);
            Assert.Equal(16, groups[1].IV.Length);
            Assert.Equal(0x0F, groups[1].IV[15]);
            Assert.Equal(new[] { "https://media.example/v/seg1.ts", "https://cdn.example/abs/seg2.ts", "https://media.example/v/seg3.ts" }, groups[1].parts);
            // a new key with no IV starts a new group
            Assert.Equal("https://keys.example/key2.bin", groups[2].keyUrl);
            Assert.Null(groups[2].IV);
            Assert.Equal(4, groups[2].partStartNum);

            // Windows line ends, and an init-segment map that is no key
            groups.Clear();
            string crlf = "#EXTM3U\r\n#EXT-X-MAP:URI=\"init.mp4\"\r\n#EXTINF:10,\r\nhttps://cdn.example/a.ts\r\n#EXTINF:10,\r\nb.ts\r\n";
            Assert.Equal(2, new M3UParser(crlf).GetKeyAndParts("https://media.example/v/", ref groups));
            Assert.Null(Assert.Single(groups).keyUrl);
            Assert.Equal(new[] { "https://cdn.example/a.ts", "https://media.example/v/b.ts" }, groups[0].parts);
        }

        const string Master = "#EXTM3U\n" +
            "#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud1\",LANGUAGE=\"en\",NAME=\"English\",URI=\"audio/en.m3u8\"\n" +
            "#EXT-X-MEDIA:TYPE=CLOSED-CAPTIONS,GROUP-ID=\"cc\",LANGUAGE=\"en\",NAME=\"CC1\",URI=\"cc/en.m3u8\"\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360,AUDIO=\"aud1\"\nlow.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080,AUDIO=\"aud1\"\nhigh.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720\nmid.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=1800000,RESOLUTION=1280x720\nmid2.m3u8\n";

        [Fact]
        public void MasterPlaylistGivesVariantsAudioAndCaptions()
        {
            var parser = new M3UParser(Master);
            var streams = parser.GetStreamLines();

            Assert.Equal(4, streams.Count);
            Assert.Equal(800000UL, streams[0].bandwidth);
            Assert.Equal("640x360", streams[0].resolution);
            Assert.Equal("low.m3u8", streams[0].url);
            Assert.Equal("aud1", streams[0].audioGroup);
            Assert.Null(streams[2].audioGroup);

            var audio = Assert.Single(parser.GetAudioLines());
            Assert.Equal("audio/en.m3u8", audio.url);
            Assert.Equal("aud1", audio.audioGroup);
            Assert.Equal("en", audio.language);
            Assert.Equal("English", audio.name);

            // no SUBTITLES entry, so the closed captions are used
            var subs = Assert.Single(parser.GetSubtitleLines());
            Assert.Equal("cc/en.m3u8", subs.url);
            Assert.Equal("CC1", subs.name);
        }

        [Fact]
        public void BestResolutionPicksTheWantedHeightOrTheHighestBandwidth()
        {
            var streams = new M3UParser(Master).GetStreamLines();

            Assert.Equal(1, Common.FindBestResolutionQuality(streams, null));
            // the lowest height at or above 700, and of those the highest bandwidth
            Assert.Equal(2, Common.FindBestResolutionQuality(streams, "700"));
            // nothing that tall: the highest bandwidth
            Assert.Equal(1, Common.FindBestResolutionQuality(streams, "2160"));
        }
    }
}
