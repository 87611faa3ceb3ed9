/*
 * Parses HLS playlist text held as an array of lines; ResetContent replaces that array and every
 * query method reads it. GetKeyAndParts walks a media playlist and groups segment URLs into runs
 * that share one key URI and IV, numbering segments across all runs. GetStreamLines pairs each
 * #EXT-X-STREAM-INF tag with the line after it, and GetAudioLines and GetSubtitleLines read
 * #EXT-X-MEDIA renditions through one shared helper. Relative URIs are made absolute by plain
 * string prefixing with a caller-supplied root, so that root needs its own trailing separator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;

namespace IURLDLPlugins
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public partial class M3UParser
    {
        /// <summary>
        /// Playlist text split into lines, with CRLF line ends read as '\n'.
        /// </summary>
        private string[] lines;
        /// <summary>
        /// Built once in the constructor and reused by every call, so each query method costs no
        /// regex construction.
        /// </summary>
        Regex keyAndIV, bandwidth, resolution;

        [Serializable]
        [Obfuscation(Exclude = false, Feature = "-rename")]
        public class KeyIVAndParts
        {
            /// <summary>
            /// Absolute key URI, or null for a run of parts that come before any key line.
            /// </summary>
            public string keyUrl;
            /// <summary>
            /// IV bytes from the key line's hex value; null when the key line gives no IV.
            /// </summary>
            public byte[] IV;
            /// <summary>
            /// Absolute segment URLs in playlist order.
            /// </summary>
            public List<string> parts;
            /// <summary>
            /// Zero-based index of this run's first part across the whole playlist; runs of 3 and 2
            /// parts get starts 0 and 3.
            /// </summary>
            public int partStartNum;
        }

        /// <summary>
        /// One variant or rendition; which fields are set depends on the method that built it, and
        /// unset strings stay null and bandwidth stays 0.
        /// </summary>
        public class StreamInfo
        {
            public ulong bandwidth;
            public string resolution;
            public string name;
            public string url;
            public string audioGroup;
            public string language;
        }
        
        public M3UParser(string m3uText)
        {
            // Group 1 is the key URI and group 2 the optional hex IV without its 0x prefix; for
            // example #EXT-X-KEY:URI="k.bin",IV=0x1F gives "k.bin" and "1F". AVERAGE-BANDWIDTH
            // is not BANDWIDTH.
            keyAndIV = new Regex("#EXT-X-KEY:.*URI=\"([^\"]+)\"(?:,IV=0x([a-zA-Z0-9]+))?");
            bandwidth = new Regex("(?<!-)BANDWIDTH=([0-9]+)");
            // Only digit-x-digit values match, such as 1280x720.
            resolution = new Regex("RESOLUTION=([0-9]+x[0-9]+)");
            ResetContent(m3uText);
        }

        /// <summary>
        /// Trims before testing, so indented URLs still count and whitespace-only lines do not.
        /// </summary>
        private bool IsNonComment(string s)
        {
            s = s.Trim();
            if (s.Length == 0)
                return false;
            return s[0] != '#';
        }

        /// <summary>
        /// Blank lines count as comments here, because they are not non-comments.
        /// </summary>
        private bool IsComment(string s)
        {
            return !IsNonComment(s);
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it, so the list must already exist,
        /// and returns the total number of segment lines. A new run starts only when the key URL or
        /// IV differs from the current run's; a repeated identical key line continues it. Example:
        /// KEY A, s1, s2, KEY A, s3, KEY B, s4 gives runs A with s1, s2, s3 starting at 0 and B
        /// with s4 starting at 3, and returns 4.
        /// </summary>
        public int GetKeyAndParts(string partRootUrl, ref List<KeyIVAndParts> partList)
        {
            List<string> activeList = null;
            KeyIVAndParts activeKeyStruct = null;

            // Counts segments seen so far; it is both the start index of the next run and the
            // return value.
            int partStartNum = 0;
            foreach (string oneLine in lines)
            {
                // Only key lines match here; other tags with a URI, such as #EXT-X-MAP, are
                // comments.
                Match match = keyAndIV.Match(oneLine);
                if (match.Success)
                {
                    GroupCollection groups = match.Groups;
                    KeyIVAndParts thisKeyStruct = new KeyIVAndParts();
                    string url = groups[1].Value;
                    if (!string.IsNullOrEmpty(url))
                    {
                        if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        {
                            url = partRootUrl + url;
                        }
                        thisKeyStruct.keyUrl = url;
                    }
                    if (!string.IsNullOrEmpty(groups[2].Value))
                    {
                        thisKeyStruct.IV = HexToBin.Parse(groups[2].Value).Value;
                    }
                    // keyUrl is compared by string value and the IV element by element, with two
                    // missing IVs treated as equal.
                    if ((activeKeyStruct == null) ||
                        (activeKeyStruct.keyUrl != thisKeyStruct.keyUrl) ||
                        (!AreArraysEqual<byte>(activeKeyStruct.IV, thisKeyStruct.IV)))
                    {
                        thisKeyStruct.partStartNum = partStartNum;
                        activeList = thisKeyStruct.parts = new List<string>();
                        partList.Add(thisKeyStruct);
                        activeKeyStruct = thisKeyStruct;
                    }
                }
                else if (IsNonComment(oneLine))
                {
                    // Segments before any key line go into a run with null key and IV.
                    if (activeList == null)
                    {
                        activeKeyStruct = new KeyIVAndParts();
                        activeKeyStruct.keyUrl = null;
                        activeKeyStruct.IV = null;
                        activeKeyStruct.partStartNum = partStartNum;
                        activeList = activeKeyStruct.parts = new List<string>();
                        partList.Add(activeKeyStruct);
                    }
                    string line;
                    if (Uri.IsWellFormedUriString(oneLine, UriKind.Absolute))
                    {
                        line = oneLine;
                    }
                    else
                    {
                        line = partRootUrl + oneLine;
                    }
                    activeList.Add(line);
                    partStartNum++;
                }
            }
            return partStartNum;
        }

        public List<string> GetAllNonCommentLines()
        {
            return new List<string>(Array.FindAll(lines, new Predicate<string>(IsNonComment)));
        }

        public List<string> GetCommentLines()
        {
            return new List<string>(Array.FindAll(lines, new Predicate<string>(IsComment)));
        }

        private bool IsStreamInfo(string s)
        {
            s = s.Trim();
            if (s.Length == 0)
                return false;
            return s.IndexOf("#EXT-X-STREAM-INF") == 0;
        }

        public List<StreamInfo> GetStreamLines()
        {
            List<StreamInfo> strm = new List<StreamInfo>();
            int numLines = lines.Length;
            for (int index = 0; index < numLines; ++index)
            {
                string oneLine = lines[index];
                // Individual lines can have multiple sets in them, but I've not seen it yet, so
                // we're not going to assume they do... should be easy to change.
                bool matched = false;
                // A fresh object per line, so a rejected line leaves nothing behind in the list.
                StreamInfo info = new StreamInfo();
                Match match = bandwidth.Match(oneLine);
                if (match.Success)
                {
                    matched = true;
                    // TryParse leaves 0 when the digits overflow a ulong.
                    UInt64.TryParse(match.Groups[1].Value, out info.bandwidth);
                }
                match = resolution.Match(oneLine);
                if (match.Success)
                {
                    matched = true;
                    info.resolution = match.Groups[1].Value;
                }
                else
                    info.resolution = "unknown";

                // Both a BANDWIDTH or RESOLUTION attribute and the tag at the start are required;
                // the next line is taken as the URL and the pre-increment skips it in the loop.
                if (matched && IsStreamInfo(oneLine))
                {
                    info.url = lines[++index];
                    // Case-insensitive search; the group name runs to the next quote, so
                    // AUDIO="aac-128" gives aac-128.
                    var audioStart = oneLine.IndexOf("AUDIO=\"", StringComparison.OrdinalIgnoreCase);
                    if (audioStart != -1)
                    {
                        audioStart += "AUDIO=\"".Length;
                        var audioEnd = oneLine.IndexOf("\"", audioStart);
                        info.audioGroup = oneLine.Substring(audioStart, audioEnd - audioStart);
                    }

                    strm.Add(info);
                }
            }

            return strm;
        }

        /// <summary>
        /// The callback fills info by ref and returns whether it should be kept.
        /// </summary>
        public delegate bool StreamLineToInfo<T>(string line, int lineIndex, ref T info);

        /// <summary>
        /// Passes every comment line, blank ones included, with its index and a default(T) start
        /// value; the index lets the callback read the following line through GetLine.
        /// </summary>
        public List<T> GetStreamLines<T>(StreamLineToInfo<T> callback)
        {
            List<T> result = new List<T>();
            int numLines = lines.Length;
            for (int index = 0; index < numLines; ++index)
            {
                string oneLine = lines[index];
                if (IsComment(oneLine))
                {
                    T info = default(T);
                    bool ok = callback(oneLine, index, ref info);
                    if (ok)
                        result.Add(info);
                }
            }

            return result;
        }

        /// <summary>
        /// Indexes past the end give null; a negative index throws from the array access.
        /// </summary>
        public string GetLine(int index)
        {
            if (index < lines.Length)
                return lines[index];
            return null;
        }
        
        /// <summary>
        /// mediaTypeLine is a regex whose group 1, when present, is the URI. Each matching line
        /// gives one entry, with GROUP-ID stored as audioGroup; missing attributes stay null.
        /// </summary>
        private List<StreamInfo> GetOtherLines(string mediaTypeLine)
        {
            Regex mediaLine = new Regex(mediaTypeLine);
            Regex groupId = new Regex("GROUP-ID=\"([^\"]+)\"");
            Regex name = new Regex("NAME=\"([^\"]+)\"");
            Regex language = new Regex("LANGUAGE=\"([^\"]+)\"");
            List<StreamInfo> streams = new List<StreamInfo>();
            int numLines = lines.Length;
            var info = new StreamInfo();
            for (int index = 0; index < numLines; ++index)
            {
                string oneLine = lines[index];
                Match match = mediaLine.Match(oneLine);
                if (match.Success)
                {
                    // Groups.Count includes group 0, so 2 or more means the pattern has a capture
                    // group.
                    if (match.Groups.Count >= 2)
                        info.url = match.Groups[1].Value;
                    match = groupId.Match(oneLine);
                    if (match.Success)
                        info.audioGroup = match.Groups[1].Value;
                    match = language.Match(oneLine);
                    if (match.Success)
                        info.language = match.Groups[1].Value;
                    match = name.Match(oneLine);
                    if (match.Success)
                        info.name = match.Groups[1].Value;
                    streams.Add(info);
                    // A new object after each add keeps entries from sharing one instance.
                    info = new StreamInfo();
                }
            }
            return streams;
        }
        public List<StreamInfo> GetAudioLines()
        {
            // TYPE=AUDIO must follow the colon directly and a URI must come later, so renditions
            // without a URI are left out.
            return GetOtherLines("#EXT-X-MEDIA\\:TYPE=AUDIO.+URI=\"([^\"]+)\"");
        }

        public List<StreamInfo> GetSubtitleLines()
        {
            var result = GetOtherLines("#EXT-X-MEDIA\\:TYPE=SUBTITLES.+URI=\"([^\"]+)\"");
            if (result == null || result.Count == 0)
                result = GetOtherLines("#EXT-X-MEDIA\\:TYPE=CLOSED-CAPTIONS.+URI=\"([^\"]+)\"");
            return result;
        }

        /// <summary>
        /// Two null arrays are equal; a null and a non-null array are not.
        /// </summary>
        private static bool AreArraysEqual<T>(T[] one, T[] two)
        {
            if (one == null || two == null)
                return one == two;
            if (one.Length != two.Length)
                return false;
            // Elements are compared with the type's default equality, which for bytes is value
            // equality.
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < one.Length; i++)
            {
                if (!comparer.Equals(one[i], two[i]))
                    return false;
            }
            return true;
        }

        public void ResetContent(string m3uText)
        {
            // Lone '\r' characters stay in the line text, and a trailing newline yields a final
            // empty line that IsNonComment ignores.
            lines = m3uText.Replace("\r\n", "\n").Split(new char[] { '\n' });
        }
    }
}
