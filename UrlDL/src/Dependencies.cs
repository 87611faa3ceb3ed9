/*
 * Finds the external tools the downloader needs: ffmpeg or avconv, youtube-dl, youtube-dlp and the
 * Chrome Embedded Framework runtime. It installs that runtime on Windows. CheckForDependencies
 * first accepts FFMPEG, YTDL and YTDLP environment variables that point to existing files. It then
 * searches the deps directory on Windows, or /usr/bin and /usr/local/bin elsewhere, and writes
 * each found path back into those variables. The combined Installed flags are kept in g_installed,
 * which GetInstalledFlags, HasYoutubeDL and DisplayNoYTDLMessageIfNone read, so
 * CheckForDependencies must run before them. InstallCef coordinates through a locked temp marker
 * file, downloads a zip through MegaApiClient and unpacks it with UnzipStream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CG.Web.MegaApiClient;
using ICSharpCode.SharpZipLib.Zip;
using IURLDLPlugins;

namespace UrlDL
{
    static class Dependencies
    {
        /// <summary>
        /// The WIN and NIX texts come in pairs. Callers pick one by comparing Common.DetermineOS()
        /// with Common.OS.Win, so any OS value other than Win gets the NIX text.
        /// </summary>
        private const string FFMPEG_WIN_DESC = "You received a copy with LetMeAtIt but it has since gone missing. Please reinstall your files to try again. If you keep receiving this message after reinstalling, your anti-virus software may be deleting it.";
        private const string FFMPEG_NIX_DESC = "Please ensure that either 'ffmpeg' or 'avconv' are installed (either as executable or symlink) in /usr/bin/ or /usr/local/bin, or that a 'FFMPEG' environment variable is set.";
        private const string YTDL_WIN_DESC   = "You can re-extract it from your LetMeAtIt download zip into the 'deps' directory and restart LetMeAtIt. If you keep receiving this message your anti-virus software may be deleting it";
        private const string YTDL_NIX_DESC   = "Please install/ensure that 'youtube-dlp' or a symlink to it is installed in /usr/bin/ or /usr/local/bin/, or that a 'YTDL' environment variable is set." +
                                               "This may be available from your package manager or require manual installation.";

        /// <summary>
        /// Bit flags that the checks combine with |. CEF_105 and CEF are aliases sharing CEF_141's
        /// bit, so ALL is 0xF and testing any of the three names tests the same bit.
        /// </summary>
        [Flags]
        internal enum Installed
        {
            NONE        = 0x0,
            FFMPEG      = 0x1,
            YOUTUBE_DL  = 0x2,
            YOUTUBE_DLP = 0x4,
            CEF_141     = 0x8,
            CEF_105     = CEF_141,
            CEF         = CEF_141,
            ALL         = FFMPEG | YOUTUBE_DL | YOUTUBE_DLP | CEF
        }
        /// <summary>
        /// Result of the last CheckForDependencies call. Until that runs it holds NONE, so
        /// HasYoutubeDL reports false.
        /// </summary>
        private static Installed g_installed;

        /// <summary>
        /// {0} appears twice, and CheckForFSAccess fills both with the Program Files path.
        /// </summary>
        private const string NO_FILESYSTEM_ACCESS_MSG = "LetMeAtIt is unable to create files in its directory. This is usually due to LetMeAtIt being put into the {0} directory or " +
            "Windows Controlled File Protection being turned on.Please move the LetMeAtIt folder out of the {0} directory or add exceptions for LetMeAtIt.exe, ffmpeg.exe and youtube-dl.exe to create files.";

        private const string NO_32BIT_LINUX_CEF_MSG = "LetMeAtIt is unable to install Chrome Embedded Framework on 32-bit versions of Linux. Sites that require the " +
                                                      "browser to login like Triller & NJPWWorld will not work.";

        /// <summary>
        /// Shown only while the NoCEFPrompt setting is 0; InstallCef sets it to 1 right after
        /// showing it, so a user sees it once.
        /// </summary>
        private const string NO_64BIT_LINUX_CEF_MSG = "LetMeAtIt requires the Chrome Embedded Framework to be installed on 64-bit versions of Linux. This is to support both " +
                                                      "Triller & NJPWWorld that require browser logins as part of the downloading.\n\nIf you don't plan to use those plugins, you" +
                                                      " can ignore this.\nIf you do, please see the instructions in the Help menu->Documentation->Browser Login Failures On Linux";

        private const string CEF_INSTALLED_FILE_FORMAT = "cef141-win64.here";

        /******************************/
        /* PUBLIC METHODS             */
        /******************************/

        internal static void CheckForFSAccess()
        {
            // Without file system access the error is logged and shown, and the process exits with
            // code 999, so nothing after this call runs in that case.
            if (!Common.CheckForFileSystemAccess())
            {
                string fl = String.Format(NO_FILESYSTEM_ACCESS_MSG, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                Trace.WriteLine(fl);

                MessageBox.Show(fl, "LetMeAtIt", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(999);
            }
        }

        /// <summary>
        /// Returns the detected OS. As side effects, it stores the found tools in g_installed and
        /// leaves their paths in this process's FFMPEG, YTDL and YTDLP variables.
        /// </summary>
        internal static Common.OS CheckForDependencies(Settings appSettings, StartupInfo startupInfo)
        {
            Common.OS          sys = Common.DetermineOS();
            // Variables already set to existing files count as found. CheckExistingEnvVar clears
            // stale ones, so the platform search below can fill them.
            Installed flags = CheckExistingEnvVar("FFMPEG", Installed.FFMPEG);
            flags          |= CheckExistingEnvVar("YTDL",   Installed.YOUTUBE_DL);
            flags          |= CheckExistingEnvVar("YTDLP",  Installed.YOUTUBE_DLP);

            if (flags != Installed.ALL)
            {
                // Platform search results are ORed onto the env-var results. A tool found both
                // ways has its variable rewritten to the searched path.
                flags |= CheckForDependencies(sys, startupInfo);

                // Only a missing FFMPEG is reported here; youtube-dl absence is reported
                // separately by DisplayNoYTDLMessageIfNone.
                if (flags != Installed.ALL && (flags & Installed.FFMPEG) == 0)
                {
                    MessageBox.Show("FFMPEG was not found. This is required to download videos." + Environment.NewLine +
                                   (sys == Common.OS.Win ? FFMPEG_WIN_DESC : FFMPEG_NIX_DESC),
                                    "LetMeAtIt Dependencies", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            Trace.WriteLine(string.Format("Dependencies: Results - %FFMPEG% is {0}{1}%YTDL% is {2}{1}%YTDLP% is {3}", Environment.GetEnvironmentVariable("FFMPEG"), Environment.NewLine, Environment.GetEnvironmentVariable("YTDL"), Environment.GetEnvironmentVariable("YTDLP")));
            g_installed = flags;
            return sys;
        }

        /// <summary>
        /// Looks for the three executables in startupInfo.DependencyDir, setting a variable only
        /// for each file present, then adds the CEF check.
        /// </summary>
        static private Installed CheckWindowsDependencies(StartupInfo startupInfo)
        {
            Installed flags = Installed.NONE;
            string    depsDir = startupInfo.DependencyDir;

            flags |= CheckDirForFile(depsDir, "ffmpeg.exe",      "FFMPEG", Installed.FFMPEG);
            flags |= CheckDirForFile(depsDir, "youtube-dl.exe",  "YTDL" ,  Installed.YOUTUBE_DL);
            flags |= CheckDirForFile(depsDir, "youtube-dlp.exe", "YTDLP",  Installed.YOUTUBE_DLP);
            flags |= CheckForCef(Common.OS.Win);

            Trace.WriteLine(string.Format("Dependencies: Windows checking returned 0x{0:x}", (int)flags));
            return flags;
        }

        /// <summary>
        /// When dir/file exists, records the full path in envVar and returns depsFlag. Otherwise it
        /// returns NONE and leaves envVar untouched.
        /// </summary>
        private static Installed CheckDirForFile(string dir, string file, string envVar, Installed depsFlag)
        {
            Installed toRet = Installed.NONE;
            string    fullPath = Path.Combine(dir, file);

            if (File.Exists(fullPath))
            {
                Environment.SetEnvironmentVariable(envVar, fullPath);
                toRet |= depsFlag;
            }

            return toRet;
        }

        /// <summary>
        /// dir must end with '/', since names are appended by plain concatenation: '/usr/bin/' +
        /// 'ffmpeg' gives '/usr/bin/ffmpeg'.
        /// </summary>
        private static Installed CheckNixDir(string dir)
        {
            Installed toRet = Installed.NONE;
            string    fullFile;

            // The short-circuit || probes avconv only when ffmpeg is absent. fullFile keeps the
            // path of whichever exists, so FFMPEG may end up pointing at avconv.
            if (File.Exists(fullFile = dir + "ffmpeg") || File.Exists(fullFile = dir + "avconv"))
            {
                toRet |= Installed.FFMPEG;
                Environment.SetEnvironmentVariable("FFMPEG", fullFile);
            }

            if (File.Exists(fullFile = dir + "youtube-dl"))
            {
                toRet |= Installed.YOUTUBE_DL;
                Environment.SetEnvironmentVariable("YTDL", fullFile);
            }
            if (File.Exists(fullFile = dir + "youtube-dlp"))
            {
                toRet |= Installed.YOUTUBE_DLP;
                Environment.SetEnvironmentVariable("YTDLP", fullFile);
            }

            Trace.WriteLine(string.Format("Dependencies: *nix checking of {0} returned 0x{1:x}", dir, (int)toRet));
            return toRet;
        }

        static private Installed CheckNixDependencies(StartupInfo startupInfo)
        {
            // C# evaluates these operands left to right, so /usr/local/bin is probed after
            // /usr/bin. When a tool is in both, its variable ends up pointing at /usr/local/bin.
            return Installed.NONE     | CheckNixDir("/usr/bin/") 
                                      | CheckNixDir("/usr/local/bin/")
                                      | CheckForCef(Common.OS.Nix);
        }

        /// <summary>
        /// Returns toSet when envvar names an existing file. A set value whose file is gone is
        /// removed from the process environment, so it neither counts as found nor lingers. An
        /// unset or empty variable returns NONE.
        /// </summary>
        private static Installed CheckExistingEnvVar(string envvar, Installed toSet)
        {
            string envval = Environment.GetEnvironmentVariable(envvar);

            if (!String.IsNullOrEmpty(envval))
            {
                if (File.Exists(envval))
                {
                    return toSet;
                }

                Environment.SetEnvironmentVariable(envvar, null);
            }

            return Installed.NONE;
        }

        internal static Installed GetInstalledFlags()
        {
            return g_installed;
        }

        internal static bool HasYoutubeDL()
        {
            // True when either youtube-dl or youtube-dlp was found, since the two bits are tested
            // together as the mask 0x6.
            return 0 != (GetInstalledFlags() & (Installed.YOUTUBE_DL | Installed.YOUTUBE_DLP));
        }

        static Installed CheckForDependencies(Common.OS os, StartupInfo startupInfo)
        {
            Installed flags;

            if (os == Common.OS.Win)
            {
                flags = CheckWindowsDependencies(startupInfo);
            }
            else
            {
                flags = CheckNixDependencies(startupInfo);
            }

            return flags;
        }

        /// <summary>
        /// A positive NoCEFPrompt setting makes this report CEF as present without looking at the
        /// disk. Otherwise the marker file in the browser binary directory decides, and InstallCef
        /// writes that file only after a successful unpack.
        /// </summary>
        static Installed CheckForCef(Common.OS os)
        {
            int    size	  = IntPtr.Size;
            string fileName = String.Format(CEF_INSTALLED_FILE_FORMAT, (os == Common.OS.Win) ? "win" : "lin", (size == 8) ? "64" : "32");

            if (Settings.GetInstance().Get<int>("NoCEFPrompt", 0) <= 0 && !File.Exists(Path.Combine(CefGlobal.GetBrowserBinaryDir(), fileName)))
            {
                return Installed.NONE;
            }

            return Installed.CEF_141;
        }

        /// <summary>
        /// Installs the CEF runtime into the browser binary directory, or on Linux only informs the
        /// user. A temp file named like the marker serves as a cross-process lock and a progress
        /// record. An empty file means start from scratch. A first byte of 0x2 means finished or
        /// not possible here. Any other content means the zip is already downloaded.
        /// </summary>
        internal static void InstallCef()
        {
            int    size = IntPtr.Size;
            Common.OS os = Common.DetermineOS();
            string fileName = String.Format(CEF_INSTALLED_FILE_FORMAT, (os == Common.OS.Win) ? "win" : "lin", (size == 8) ? "64" : "32");
            string localPath = Path.GetTempPath();
            string tempFile = Path.Combine(localPath, fileName);
            FileStream tfStreamStart = null;
            bool alreadyDownloaded = false;

            try
            {
                // FileShare.None makes a second concurrent opener fail, and the catch below treats
                // that as another instance doing the install.
                tfStreamStart = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                if (tfStreamStart.Length > 0)
                {
                    int b = tfStreamStart.ReadByte();

                    if (b == 0x2)
                    {
                        Trace.WriteLine("Dependencies: Requires cef update but temp file has success/no-can-do marker, assuming someone else is doing it");
                        tfStreamStart.Dispose();
                        return;
                    }

                    // Non-empty without 0x2 means an earlier call wrote 0x1 after downloading, so
                    // the zip in the temp directory is reused.
                    alreadyDownloaded = true;
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Dependencies: Requires cef update but failed opening temp file, assuming someone else is doing it");
                return;
            }

            FileStream dataStream = null;
            string     localZip = Path.Combine(localPath, "lmai-cef.zip");
            string     cefZipLink;

            // outer disposes the locked marker stream at the end of this block, which releases the
            // lock before unpacking begins.
            using (FileStream outer = tfStreamStart)
            {
                AppConfig config = AppConfig.GetInstance();

                if (os == Common.OS.Win)
                {
                    // The link is chosen by pointer size: 8 bytes means a 64-bit process.
                    cefZipLink = (size == 8) ? config.CefWin64 : config.CefWin32;
                }
                else
                {
                    Trace.WriteLine("Dependencies: Cef needs installing on linux, showing error message");

                    // On 32-bit Linux the message appears on every call that reaches here. On
                    // 64-bit it is shown once and then suppressed through NoCEFPrompt.
                    if (size == 4)
                    {
                        MessageBox.Show(NO_32BIT_LINUX_CEF_MSG,
                            "LetMeAtIt - Chrome Embedded Framework",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        Settings appSet = Settings.GetInstance();

                        if (appSet.Get<int>("NoCEFPrompt", 0) == 0)
                        {
                            MessageBox.Show(NO_64BIT_LINUX_CEF_MSG,
                                "LetMeAtIt - Chrome Embedded Framework",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);

                            appSet.Set<int>("NoCEFPrompt", 1);
                        }
                    }
                    // Writing 0x2 makes later calls return early for as long as this temp file
                    // remains.
                    tfStreamStart.WriteByte(0x2);
                    return;
                }

                try
                {
                    if (!alreadyDownloaded)
                    {
                        DownloadCef(localZip, cefZipLink);

                        // 0x1 is written and flushed only after the download returns. A failed
                        // first download therefore leaves the file empty, and the next call
                        // downloads again.
                        tfStreamStart.WriteByte(0x1);
                        tfStreamStart.Flush();
                    }

                    // Up to three attempts, 500 ms apart. The third failure is rethrown to the
                    // outer catch, which logs and returns.
                    for (int x = 0; x < 3; x++)
                    {
                        try
                        {
                            dataStream = File.OpenRead(localZip);
                            break;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(500);

                            if (x == 2)
                            {
                                throw;
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    // If the download itself completed, 0x1 is already recorded, so the next call
                    // goes straight to opening the zip.
                    Trace.WriteLine(Common.FormatException("downloading cef zip", exx));
                    return;
                }
            }

            using (dataStream)
            {
                string cefDir = CefGlobal.GetBrowserBinaryDir();

                // The old runtime directory is removed first so its files do not mix with the new
                // ones; DeleteDirectory ignores any failure.
                DeleteDirectory(cefDir);
                if (!UnzipStream(dataStream, cefDir, fileName))
                {
                    // On a failed entry, the zip and the 0x1 temp file are left in place, so the
                    // next call unpacks again without downloading.
                    return;
                }

                // The marker file is written last, so CheckForCef only sees the runtime as
                // installed once the unpack has completed without a failed entry.
                File.WriteAllText(Path.Combine(cefDir, fileName), "1");
            }

            // Deleting the temp file as well resets the state, so any later install starts from a
            // fresh download.
            Common.DeleteFileLoop(localZip);
            Common.DeleteFileLoop(tempFile);
        }

        /// <summary>
        /// Logs in to MEGA anonymously, resolves the public link to a node and downloads it to
        /// dlZip after deleting any old copy. Failures propagate to the catch in InstallCef.
        /// </summary>
        static string DownloadCef(string dlZip, string megaLink)
        {
            MegaApiClient client = new MegaApiClient();
            client.LoginAnonymous();

            INode node = client.GetNodeFromLink(new Uri(megaLink));
            Trace.WriteLine(string.Format("Dependencies: Cef install downloading {0} to {1}", megaLink, dlZip));
            Common.DeleteFileLoop(dlZip);
            client.DownloadFile(node, dlZip);

            return dlZip;
        }
        /// <summary>
        /// Returns false when an entry could not be written.
        /// </summary>
        internal static bool UnzipStream(Stream dataStream, string outputDir, string what)
        {
            Trace.WriteLine(string.Format("Unzip: Unzipping {0}", what));
            bool allWritten = true;
            
            string baseDir = Path.GetFullPath(outputDir);
            // The trailing separator in basePrefix stops a sibling such as '/opt/cef2/a' from
            // passing a prefix check against '/opt/cef'.
            string basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;

            using (ZipInputStream istream = new ZipInputStream(dataStream))
            {
                ZipEntry entry;

                while ((entry = istream.GetNextEntry()) != null)
                {
                    string name = entry.Name;
                    // GetFullPath resolves '..' segments, so an entry named '../x.dll' resolves
                    // outside baseDir and is skipped below.
                    string destPath = Path.GetFullPath(Path.Combine(baseDir, name));

                    if (!destPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.WriteLine(string.Format("Unzip: Skipping {0} in {1}, it lies outside {2}", name, what, baseDir));
                        continue;
                    }

                    // Directory entries only create the folder. File entries also create their
                    // parent folder, because a zip need not list a directory before its files.
                    if (!entry.IsFile)
                    {
                        Directory.CreateDirectory(destPath);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                    Trace.WriteLine(string.Format("Unzip: Found {0} in {1}", name, what));

                    // A failure writing one entry is logged and reported in the result, and the
                    // remaining entries are still extracted.
                    try
                    {
                        using (FileStream outstream = File.Create(destPath))
                        {
                            // ZipInputStream reads only the current entry's data, so CopyTo stops
                            // at the end of this entry.
                            istream.CopyTo(outstream);
                        }
                    }
                    catch (Exception exx)
                    {
                        Trace.WriteLine(string.Format("Unzip: Caught exception {0} unzipping {1} in {2}", exx.Message, name, what));
                        allWritten = false;
                    }
                }
            }
            return allWritten;
        }

        static void DeleteDirectory(string dir)
        {
            try
            {
                // Recursive delete. Any exception, such as the directory not existing on a first
                // install, is swallowed.
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
                // meh
            }
        }

        /// <summary>
        /// If there is no %YTDL%/PLUGIN_YTDL
        /// </summary>
        internal static bool DisplayNoYTDLMessageIfNone()
        {
            // Returns true when youtube-dl or youtube-dlp was found; otherwise it shows the
            // warning and returns false.
            bool disp = HasYoutubeDL();

            if (!disp)
            {
                MessageBox.Show(
                    "Youtube-DL(P) was not found. This is required to use the youtube-dl(p) plugin and youtube downloads will not work without it. " +
                    (Common.DetermineOS() == Common.OS.Win ? YTDL_WIN_DESC : YTDL_NIX_DESC),
                    "LetMeAtIt Dependencies", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            }

            return disp;
        }
    }
}
