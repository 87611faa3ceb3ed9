using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace IURLDLPlugins {
    public static class CommonNet {
        static private string userAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:145.0) Gecko/20100101 Firefox/145.0";

        static public HttpWebRequest CreateHttpWebRequest(string url) {
            HttpWebRequest webRequest = WebRequest.CreateHttp(url);
            webRequest.UserAgent = userAgent;
            return webRequest;
        }

        static public WebClient CreateWebClient() {
            WebClient webClient = new() {
                Headers = { { HttpRequestHeader.UserAgent, userAgent } }
            };
            return webClient;
        }

        static public void SetNewUserAgent(string newUserAgent) {
            userAgent = newUserAgent;
            System.Diagnostics.Trace.WriteLine($"CommonNet: Updating user agent to {newUserAgent}");
        }

        static public string GetUserAgent() {
            return userAgent;
        }

        static public byte[] GetMaybeGzippedResponse(Stream stream) {
            byte[] result = null;
            try {
                // A MemoryStream input is read in place from its current position; any other
                // stream is copied, its size seeding the copy buffer when it has one.
                MemoryStream workPad = stream is MemoryStream ms ? ms : new MemoryStream(stream.CanSeek ? (int)stream.Length : 0);
                if (stream != workPad) {
                    stream.CopyTo(workPad);
                    workPad.Position = 0;
                }
                byte[] magicBuf = new byte[3];
                // Only the gzip magic plus the deflate method byte (1F 8B 08) counts as
                // compressed; streams shorter than three bytes fall through as plain data.
                if (workPad.Read(magicBuf, 0, magicBuf.Length) == magicBuf.Length &&
                    magicBuf[0] == 0x1F && magicBuf[1] == 0x8B && magicBuf[2] == 0x08) {
                    // Rewind so GZipStream sees the header it just checked.
                    workPad.Position = 0;
                    // Doubling the input length is only a starting capacity; the stream grows as
                    // needed, so a 1,000-byte body starts at 2,000.
                    using (MemoryStream outStream = new((int)(workPad.Length * 2))) {
                        using (GZipStream gzStream = new(workPad, CompressionMode.Decompress)) {
                            gzStream.CopyTo(outStream);
                            result = outStream.ToArray();
                        }
                    }
                }

                // If result is still null, just use the original (non-gzipped) response.
                result ??= workPad.ToArray();
            } catch (Exception e) {
                // Any failure, including a truncated gzip body, is logged and yields null rather
                // than throwing.
                string ex = Common.FormatException("reading maybe gzipped response", e);
                System.Diagnostics.Trace.WriteLine($"CommonNet: {ex}");
            }
            return result;
        }

        // Returns the string contained in the supplied stream, unzipping it in the process if need be.
        // Assumes that your string is not zero terminated in the case of non-gzipped streams.
        static public string GetMaybeGzippedStringResponse(Stream stream, System.Text.Encoding encoding) {
            // A null buffer means the read failed, so null passes through instead of an empty
            // string.
            byte[] buffer = CommonNet.GetMaybeGzippedResponse(stream);
            string result = null;
            if (buffer != null) {
                result = encoding.GetString(buffer);
            }
            return result;
        }

        // In both of these cases we caller must ensure they have enough padding.
        static public string NetBase64ToURLBase64(string s) {
            // Everything from the first '=' on is dropped, so padding is removed and any text
            // after it is lost too.
            s = s.Split(new[] { '=' })[0].Replace('+', '-').Replace('/', '_');
            return s;
        }

        static public string URLBase64ToNetBase64(string s) {
            // Padding is not restored; a 22-character URL string needs "==" appended before
            // Convert.FromBase64String accepts it.
            s = s.Replace('-', '+').Replace('_', '/');
            return s;
        }        
    }
}
