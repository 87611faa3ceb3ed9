/*
 * Shared static helpers for the plugins. They cover four areas: a per-assembly login lock,
 * credential files encrypted with a machine- and user-derived key, file copy, replace and delete
 * with retries and long-path prefixing, and best-stream selection by height. Credentials flow from
 * SaveCredentials into ProtectAndSaveStream, which encrypts through ProtectData and GetUserKey and
 * writes the file. LoadSavedCredentials reverses that path through LoadAndUnprotectStream and
 * UnprotectData, so both sides must run under the same machine and user names. The static fields
 * g_loginLocks, g_currentOS, g_currentRuntime and g_needsLongPathPrefix are filled lazily on first
 * use and then shared by every caller in the process.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IURLDLPlugins
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [Serializable]
    public class AuthTokens
    {
        /// <summary>
        /// Holds the token strings with their UTC-style expiry times; nothing in this type checks
        /// or refreshes them.
        /// </summary>
        public string authToken;
        public string refreshToken;
        public string idToken;
        public DateTime authExpiry;
        public DateTime idExpiry;
        public DateTime refreshExpiry;

        public override string ToString()
        {
            // Only authToken and refreshToken are printed, with their expiries; idToken and
            // idExpiry are left out of the text.
            return $"Auth/Id Token: expiry {authExpiry}, " +
                $"{authToken}{Environment.NewLine}Refresh token: expiry {refreshExpiry}, " +
                $"{refreshToken}{Environment.NewLine}";
        }
    }

    public static class Common
    {
        public enum OS { Win, Nix, None };
        public enum Runtime { MS, Mono, None };
        public const string AUTOGENERATE_FILENAME = @"{{--autogen--}}.mp4";

        public const int MAX_FFMPEG_FILE_PATH_SIZE = 255;
        public const int MAX_FFMPEG_FILE_ADDEND_SIZE = 10;

        private const string LONG_PATH_PREFIX = @"\\?\";
        /// <summary>
        /// Unix epoch in UTC, the base for the three Unix-time conversions below.
        /// </summary>
        private static DateTime g_epoch = new DateTime(1970, 1, 1, 0, 0, 0, (DateTimeKind.Utc));
        /// <summary>
        /// Cached results start at None so DetermineOS and DetermineRuntime compute them once;
        /// concurrent first calls just compute the same value.
        /// </summary>
        private static OS g_currentOS = OS.None;
        private static Runtime g_currentRuntime = Runtime.None;

        /// <summary>
        /// Keeps each stream's height and bandwidth next to its original list index, so sorting the
        /// helpers still maps back to streamInf.
        /// </summary>
        public class BestResHelper
        {
            public ulong bandwidth;
            public uint height;
            public int index;
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes instances cross AppDomain boundaries as proxies
        /// rather than copies. childConfig stays null unless set after construction.
        /// </summary>
        public class PluginConfig : MarshalByRefObject
        {
            public string configText;
            public PluginConfig childConfig;

            public PluginConfig(string config)
            {
                configText = config;
            }
        }
        
        public static class Login
        {
            // Lock needed because of the many jobs RealURL may have running at once
            public static void AcquireLoginLock()
            {
                // The lock is keyed by the assembly that called this method, so Acquire and
                // Release must be called directly from the same plugin assembly or they will touch
                // different events.
                Assembly mod = Assembly.GetCallingAssembly();
                AutoResetEvent loginLock = null;
                // g_loginLocks itself is guarded by the monitor; the wait on the event happens
                // outside it so other assemblies are not blocked.
                lock (g_loginLocks)
                {
                    if (!g_loginLocks.TryGetValue(mod, out loginLock))
                    {
                        // Created signalled, so the first caller passes straight through and the
                        // auto-reset closes it behind them. The event is not reentrant: a second
                        // Acquire on the same thread blocks.
                        loginLock = new AutoResetEvent(true);
                        g_loginLocks.Add(mod, loginLock);
                    }
                }
                loginLock.WaitOne();
            }

            public static void ReleaseLoginLock()
            {
                Assembly mod = Assembly.GetCallingAssembly();
                AutoResetEvent loginLock = null;
                lock (g_loginLocks)
                {
                    // Throws KeyNotFoundException if this assembly never called AcquireLoginLock.
                    loginLock = g_loginLocks[mod];
                }
                // Set lets exactly one waiting caller through, or leaves the event signalled for
                // the next Acquire.
                loginLock.Set();
            }

            public static void ProtectAndSaveStream(string filePath, MemoryStream ms)
            {
                byte[] data = ms.ToArray();

                // protect the contents
                byte[] protectedData = data;
                // Encryption is attempted up to three times; only CryptographicException is
                // retried.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        protectedData = ProtectData(data);
                    }
                    catch (System.Security.Cryptography.CryptographicException e)
                    {
                        Trace.WriteLine($"Common: Caught exception protecting stream:\n{e.Message}");
                        continue;
                    }
                    break;
                }

                // write out to disk
                int writeRetries = 0;
                // writeRetries counts successful writes, not attempts, so a failed WriteAllBytes
                // is tried again, while a failed timestamp update repeats only
                // SetLastWriteTimeUtc. IOExceptions wait 500 ms before retrying. After three
                // failures the method returns without reporting anything.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        if (writeRetries == 0)  // only write once
                        {
                            File.WriteAllBytes(filePath, protectedData);
                            writeRetries++;
                        }
                        File.SetLastWriteTimeUtc(filePath, DateTime.UtcNow);
                    }
                    catch (IOException e)
                    {
                        Trace.WriteLine($"Common: Caught IOException saving cookie data:\n{e.Message}");
                        Thread.Sleep(500);
                        continue;
                    }
                    catch (Exception e)
                    {
                        string errMsg = Common.FormatException("saving protected data", e);
                        Trace.WriteLine($"Common: {errMsg}");
                        continue;
                    }
                    break;
                }
            }

            /// <summary>
            /// Returns null when the file is missing, cannot be decrypted, or still fails after
            /// three tries. lastWriteUtc is updated whenever the timestamp read succeeds.
            /// </summary>
            public static MemoryStream LoadAndUnprotectStream(string fullFilePath, ref DateTime lastWriteUtc)
            {
                // read contents of the stream from disk
                byte[] data = null;
                byte[] protectedData = null;
                int readRetries = 0;
                // As in ProtectAndSaveStream, readRetries stops the file from being re-read once
                // ReadAllBytes has succeeded. FileNotFoundException and CryptographicException end
                // the loop at once with data still null.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        if (readRetries == 0)   // only read once
                        {
                            protectedData = File.ReadAllBytes(fullFilePath);
                            readRetries++;
                        }
                        lastWriteUtc = File.GetLastWriteTimeUtc(fullFilePath);
                        data = UnprotectData(protectedData);
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    catch (System.Security.Cryptography.CryptographicException e)
                    {
                        // credentials have changed
                        Trace.WriteLine($"Common: Caught exception unprotecting protected stream:\n{e.Message}");
                    }
                    catch (IOException e)
                    {
                        Trace.WriteLine($"Common: Caught I/O exception reading cookie file: \n{e.Message}");
                        Thread.Sleep(500);
                        continue;
                    }
                    catch (Exception e)
                    {
                        string errMsg = Common.FormatException("loading protected data", e);
                        Trace.WriteLine($"Common: {errMsg}");
                        Thread.Sleep(500);
                        continue;
                    }
                    break;
                }
                
                if (data != null)
                {
                    return new MemoryStream(data);
                }
                return null;
            }


            // crude but should work
            private static void GetUserKey(out byte[] key, out byte[] iv)
            {
                string mach = Environment.MachineName;
                string user = Environment.UserName;
                string keyString = mach + user;
                using (var sha = new System.Security.Cryptography.SHA256Managed())
                {
                    // SHA-256 gives 32 bytes, which is an AES-256 key. The 16-byte IV matches
                    // Rijndael's default 128-bit block. A different machine name or user name
                    // yields a different key, so older files no longer decrypt.
                    key = sha.ComputeHash(Encoding.UTF8.GetBytes(keyString));
                    iv = new byte[16];
                    for (int i = 0; i < 16; i++)
                    {
                        // IV bytes are 0, 3, 6 … 45, the same on every run, so encryption needs no
                        // stored IV.
                        iv[i] = (byte)(i * 3);
                    }
                }
            }

            private static byte[] ProtectData(byte[] data)
            {
                byte[] key;
                byte[] iv;
                GetUserKey(out key, out iv);
                System.Security.Cryptography.RijndaelManaged rm = new System.Security.Cryptography.RijndaelManaged();
                using (MemoryStream eo = new System.IO.MemoryStream(data.Length + 128))    // leave a some space just in case
                {
                    // The CryptoStream must be disposed before eo.ToArray, because disposal writes
                    // the final padded block; reading eo earlier would drop the tail.
                    using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(eo, rm.CreateEncryptor(key, iv), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    return eo.ToArray();
                }
            }

            private static byte[] UnprotectData(byte[] data)
            {
                byte[] key;
                byte[] iv;
                GetUserKey(out key, out iv);
                System.Security.Cryptography.RijndaelManaged rm = new System.Security.Cryptography.RijndaelManaged();
                using (MemoryStream dms = new System.IO.MemoryStream(data))
                {
                    using (MemoryStream mso = new System.IO.MemoryStream(data.Length + 128))    // leave some space just in case
                    {
                        // Decryption reads in 1024-byte chunks into mso. A wrong key normally
                        // surfaces as a CryptographicException on the padding check of the last
                        // block.
                        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(dms, rm.CreateDecryptor(key, iv), System.Security.Cryptography.CryptoStreamMode.Read))
                        {
                            byte[] buffer = new byte[1024];
                            int read = 0;
                            while ((read = cs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                mso.Write(buffer, 0, read);
                            }
                        }
                        return mso.ToArray();
                    }
                }
            }

            // returns null if no credentials saved
            public static Credentials LoadSavedCredentials(string filePath)
            {
                // Initial value is only there to satisfy the ref parameter; the timestamp is
                // discarded.
                DateTime lastWriteUtc = DateTime.UtcNow;
                MemoryStream data = LoadAndUnprotectStream(filePath, ref lastWriteUtc);
                Credentials ret = null;
                if (data != null)
                {
                    using (StreamReader sr = new StreamReader(data))
                    {
                        // Only firstText and secondText are restored, one line each; result and
                        // allowPersist keep their defaults. A file with one line leaves secondText
                        // null.
                        ret = new Credentials();
                        ret.firstText = sr.ReadLine();
                        ret.secondText = sr.ReadLine();
                    }
                }
                return ret;
            }

            // saves credentials to the given file, encrypted with a key derived from the machine and user names
            // the data is decrypted on opening ONLY by the same machine and username sequence (same key/iv pair)
            public static void SaveCredentials(Credentials userData, string saveFilePath)
            {
                MemoryStream ms = new MemoryStream();
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    sw.WriteLine(userData.firstText);
                    sw.WriteLine(userData.secondText);
                    // Flush is needed so the StreamWriter's buffered text is in ms before
                    // ProtectAndSaveStream copies it with ToArray. A null string writes an empty
                    // line, which reads back as "".
                    sw.Flush();
                    ProtectAndSaveStream(saveFilePath, ms);
                }
            }

            /// <summary>
            /// One event per plugin assembly; entries are never removed.
            /// </summary>
            private static Dictionary<Assembly, AutoResetEvent> g_loginLocks = new Dictionary<Assembly, AutoResetEvent>();
        }

        /// <summary>
        /// Returns null on success, or the last exception after three attempts 400 ms apart.
        /// FileNotFoundException counts as success.
        /// </summary>
        public static Exception DeleteFileLoop(string fileName)
        {
            fileName = LongifyPathIfNecessary(fileName);
            Exception ret = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    File.Delete(fileName);
                    ret = null;
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception e)
                {
                    ret = e;
                    Thread.Sleep(400);
                    continue;
                }
                break;
            }
            return ret;
        }

        public static OS DetermineOS()
        {
            if (g_currentOS == OS.None)
            {
                // OSDescription containing " Windows " (with the spaces, ignoring case) means
                // Windows; anything else is treated as Unix-like.
                g_currentOS = (System.Runtime.InteropServices.RuntimeInformation.OSDescription.IndexOf(" Windows ", StringComparison.OrdinalIgnoreCase) != -1) ? OS.Win : OS.Nix;
            }

            return g_currentOS;
        }

        public static Runtime DetermineRuntime()
        {
            if (g_currentRuntime == Runtime.None)
            {
                // The Mono.Runtime type exists only under Mono, so its presence picks the runtime.
                g_currentRuntime = (Type.GetType("Mono.Runtime") != null) ? Runtime.Mono : Runtime.MS;
            }

            return g_currentRuntime;
        }

        public static string GetPluginDir()
        {
            string pluginDir = null;
            try
            {
                // Any failure reading the setting, or an empty value, falls back to a "plugins"
                // folder beside the assembly containing Common. Nothing is cached, so a changed
                // setting takes effect on the next call.
                pluginDir = Settings.Get<string>(Settings.TEMP_PLUGINS_DIR);
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(pluginDir))
            {
                pluginDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "plugins");
            }

            return pluginDir;
        }

        public static string GetPluginDirRelativeFileName(string leaf)
        {
            return Path.Combine(GetPluginDir(), leaf);
        }

        public static int FindBestResolutionQuality(List<M3UParser.StreamInfo> streamInf, string autoResolution)
        {
            int bestResIdx = -1;

            // autoResolution is a height such as "720". Null or empty means no preference, and a
            // non-numeric value throws FormatException.
            uint bestResHeight = string.IsNullOrEmpty(autoResolution) ? UInt32.MaxValue : Convert.ToUInt32(autoResolution);
            List<BestResHelper> bestRess = new List<BestResHelper>();
            for (int i = 0; i < streamInf.Count; i++)
            {
                // resolution must be "WIDTHxHEIGHT"; only the part after the first 'x' is used, so
                // "1280x720" gives 720.
                uint height = Convert.ToUInt32(streamInf[i].resolution.Split('x')[1]);
                var br = new BestResHelper();
                br.height = height;
                br.bandwidth = streamInf[i].bandwidth;
                br.index = i;
                bestRess.Add(br);
            }

            if (bestResHeight != UInt32.MaxValue)
            {
                // sort them by increasing height then decreasing bandwidth
                bestRess.Sort((BestResHelper x, BestResHelper y) => { return x.height <= y.height ? (x.height >= y.height ? y.bandwidth.CompareTo(x.bandwidth) : -1) : (1); });

                // go through them to find the first one >= our requested minimum height
                foreach (var res in bestRess)
                {
                    // Example: heights 360, 720, 720, 1080 with request "720" → the 720 entry with
                    // the higher bandwidth is first after the sort and is chosen. A request of
                    // "2160" finds nothing and falls through.
                    if (res.height >= bestResHeight)
                    {
                        bestResIdx = res.index;
                        break;  // out of foreach
                    }
                }
            }
            if (bestResIdx == -1)
            {
                // pick the last one (highest bandwidth)
                bestRess.Sort((BestResHelper x, BestResHelper y) => { return y.bandwidth.CompareTo(x.bandwidth); });
                // Reached with no preference or no tall-enough stream, giving the original index
                // of the highest-bandwidth stream. streamInf must not be empty, since bestRess[0]
                // throws otherwise.
                bestResIdx = bestRess[0].index;
            }

            return bestResIdx;
        }

        public static void PrintCookies(string when, CookieCollection coll)
        {
            if (when != null) Trace.WriteLine($"Cookies from {when}");
            foreach (Cookie c in coll)
            {
                // Only the value's length is logged, never the cookie value itself.
                Trace.WriteLine($"\t{c.Name}=<{(c.Value ?? string.Empty).Length} chars>, dom={c.Domain}, exp={c.Expires.ToString()}");
            }
        }

        public static void PrintCookies(string when, CookieContainer cont, List<string> urls)
        {
            Trace.WriteLine($"Cookies from {when}:");
            // Each string must be an absolute URI or the Uri constructor throws.
            List<Uri> uris = urls.ConvertAll(x => new Uri(x));
            foreach (var uri in uris)
            {
                var cc = cont.GetCookies(uri);
                if (cc != null)
                    PrintCookies(null, cc);
            }
        }

        public static DateTime UnixTimeToUTCDateTime(ulong seconds)
        {
            return g_epoch.AddSeconds(seconds);
        }

        public static ulong UnixTimeNow()
        {
            // Fractional seconds are truncated by the cast.
            return (ulong)(DateTime.UtcNow - g_epoch).TotalSeconds;
        }

        public static ulong UnixTimeNowWithSkew()
        {
            // Same as UnixTimeNow but shifted by the AWS manual clock correction.
            return (ulong)(UTCNowWithSkew() - g_epoch).TotalSeconds;
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless EXTRALOG is defined.
        /// </summary>
        [Conditional("EXTRALOG")]
        public static void ExtraLog(string format, params Object[] args)
        {
        }

        public static bool IsContainerNullOrEmpty<T>(T container) where T : System.Collections.ICollection
        {
            return container == null || container.Count == 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CheckForFileSystemAccessHelper()
        {
            bool success = false;

            try
            {
                // Writes a one-byte file into the plugin folder and deletes it. success reflects
                // only the write, since DeleteFileLoop's result is not checked.
                var pathTest = Path.Combine(GetPluginDir(), ".testfilewrite");
                byte[] testData = new byte[1];
                File.WriteAllBytes(pathTest, testData);
                DeleteFileLoop(pathTest);
                success = true;
            }
            catch(Exception e)
            {
                var msg = FormatException("initial filesystem check", e);
                Trace.WriteLine($"Common: Caught exception {msg}");
            }

            return success;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckForFileSystemAccess()
        {
            return CheckForFileSystemAccessHelper();
        }

        public static int RoundUp(int numToRound, int multiple)
        {
            // Example: RoundUp(10, 4) has remainder 2 and returns 10 + 4 − 2 = 12. A multiple of
            // zero throws DivideByZeroException.
            int remainder = numToRound % multiple;
            if (remainder == 0)
            {
                return numToRound;
            }

            return numToRound + multiple - remainder;
        }

        public static T ParseJSonText<T>(string json, JsonSerializerSettings sets)
        {
            return JsonConvert.DeserializeObject<T>(json, sets);
        }

        public static T ParseJSonText<T>(string json)
        {
            // Unknown JSON members are ignored, and CheckAdditionalContent = false means text
            // after the first complete JSON value does not raise an error.
            JsonSerializerSettings sets = new JsonSerializerSettings()
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Include,
                CheckAdditionalContent = false
            };

            return ParseJSonText<T>(json, sets);
        }

        public static void LaunchUrl(string url)
        {
            // aws-sdk bug: https://github.com/aws/aws-sdk-net/issues/1272
            var psi = new ProcessStartInfo
            {
                Verb = "open",
                UseShellExecute = true,
                FileName = url,
                WindowStyle = ProcessWindowStyle.Normal
            };
            // Mono cannot shell-execute an address, so there the desktop's opener is started directly
            if (DetermineRuntime() == Runtime.Mono && DetermineOS() == OS.Nix)
            {
                // The address is wrapped in quotes so that xdg-open gets it as a single argument.
                psi = new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false };
            }
            // With shell execution Process.Start may return null when no new process was created.
            // Close only releases the handle; the launched browser keeps running.
            var process = System.Diagnostics.Process.Start(psi);
            if (process != null)
            {
                process.Close();
            }
        }

        public static DateTime UTCNowWithSkew()
        {
            // An unset ManualClockCorrection is null, and GetValueOrDefault turns it into a zero
            // TimeSpan.
            return DateTime.UtcNow + Amazon.AWSConfigs.ManualClockCorrection.GetValueOrDefault();
        }

        private static void FormatExceptionDetails(string what, Exception e, StringBuilder sb)
        {
            bool first = true;
            sb.AppendFormat("Caught exception doing {0}. Exception information:", what);
            sb.AppendLine();
            // Walks the InnerException chain outermost first. Each inner entry begins with "---
            // Inner" on the same line as "Exception type:".
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (!first)
                    sb.Append("--- Inner");
                first = false;
                sb.AppendLine("Exception type:");
                sb.AppendLine(current.GetType().FullName);
                sb.AppendLine("Exception text:");
                sb.AppendLine(current.Message);
                sb.AppendLine();
                sb.AppendLine("Stack Trace:");
                sb.AppendLine(current.StackTrace);
                sb.AppendLine();
            }
        }

        public static string FormatException(string doingWhat, Exception e)
        {
            StringBuilder exceptionString = new StringBuilder();
            // For an AggregateException, the aggregate and its InnerException chain are written
            // first, followed by each element of InnerExceptions as its own block.
            var ae = e as AggregateException;
            if (ae != null)
            {
                FormatExceptionDetails(doingWhat + " (aggregate)", ae, exceptionString);
                exceptionString.AppendLine();
                foreach (var ie in ae.InnerExceptions)
                {
                    FormatExceptionDetails(doingWhat + " (inner)", ie, exceptionString);
                    exceptionString.AppendLine();
                }
            }
            else
            {
                FormatExceptionDetails(doingWhat, e, exceptionString);
            }

            return exceptionString.ToString();
        }

        public static bool CopyFile(string sourceFile, string destFile)
        {
            bool ret = false;

            try
            {
                // Overwrites destFile if it exists. Failures are logged and reported as false
                // rather than thrown.
                File.Copy(sourceFile, destFile, true);
                ret = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(Common.FormatException($"copying file {sourceFile} to {destFile}", e));
            }

            return ret;
        }


        public static bool ReplaceFile(string sourceFile, string destFile, string destBackup, bool ignoreErrors)
        {
            try
            {
                // File.Replace needs destFile to exist already; a missing file lands in the silent
                // FileNotFoundException handler and falls through to Move.
                File.Replace(sourceFile, destFile, destBackup, ignoreErrors);
                return true;
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
                Trace.WriteLine(Common.FormatException($"replacing file {sourceFile} with {destFile}", e));
            }

            // try moving the file then
            try
            {
                // Move fails if destFile already exists, which sends that case on to the
                // copy-and-delete path.
                File.Move(sourceFile, destFile);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(Common.FormatException($"moving file {sourceFile} to {destFile}", e));
            }

            // because it could have filed on a cross volume file operation, try a copy and if that works, delete the source
            bool ret = false;
            // True once the copy succeeds, even if deleting the source fails.
            if (CopyFile(sourceFile, destFile))
            {
                Common.DeleteFileLoop(sourceFile);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Each threshold is 2^(10n) bytes and the shift leaves the value in units 1024 times
        /// smaller than the target, so the final /1024 lands on the unit. Example: 3,145,728 bytes
        /// reaches the MB branch, shifts to 3072, divides to 3 and prints "3 MB". Values below 1
        /// MB, including negatives, print as KB.
        /// </summary>
        public static string BytesToString(long value)
        {
            string readable;
            double reduced;

            if (value >= 0x1000000000000000)    // EB
            {
                readable = "EB";
                reduced = (value >> 50);
            }
            else if (value >= 0x4000000000000)  // PB
            {
                readable = "PB";
                reduced = (value >> 40);
            }
            else if (value >= 0x10000000000)    // TB
            {
                readable = "TB";
                reduced = (value >> 30);
            }
            else if (value >= 0x40000000)       // GB
            {
                readable = "GB";
                reduced = (value >> 20);
            }
            else if (value >= 0x100000)         // MB
            {
                readable = "MB";
                reduced = (value >> 10);
            }
            else                                // KB
            {
                readable = "KB";
                reduced = (value);
            }

            return (reduced / 1024).ToString("0.## ", System.Globalization.CultureInfo.InvariantCulture) + readable;
        }

        /// <summary>
        /// Zero means not yet computed. Once computed it holds 0x10000000 plus the answer in bit 0,
        /// so a cached "no" is still non-zero.
        /// </summary>
        private static int g_needsLongPathPrefix = 0;

        public static string LongifyPathIfNecessary(string path)
        {
            // Only paths of at least MAX_FFMPEG_FILE_PATH_SIZE (255) characters that lack the
            // prefix are considered.
            if (path.Length >= MAX_FFMPEG_FILE_PATH_SIZE && !path.StartsWith(LONG_PATH_PREFIX))
            {
                if (g_needsLongPathPrefix == 0)
                {
                    // long paths cannot be used on windows version earlier than Vista
                    // https://docs.microsoft.com/en-us/windows/desktop/FileIO/naming-a-file#paths
                    var os = Environment.OSVersion;
                    int needsLongPathPrefix = 0;
                    // The prefix is enabled only when the OS is Windows and Environment.OSVersion
                    // reports major version 6.
                    if (DetermineOS() == OS.Win && os.Version.Major == 6)
                    {
                        needsLongPathPrefix = 1;
                    }

                    g_needsLongPathPrefix = 0x10000000 | needsLongPathPrefix;   // needs either 0 or 1
                }

                // Bit 0 holds the cached answer; the marker bit is ignored here.
                if ((g_needsLongPathPrefix & 0x1) != 0)
                {
                    path = path.Insert(0, LONG_PATH_PREFIX);
                }
            }

            return path;
        }
    }
}
