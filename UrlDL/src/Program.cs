/*
 * Starts the desktop application. When the process was launched as a browser subprocess, it hands
 * control to CefSharp and exits with that code. Otherwise it installs assembly resolution,
 * logging, TLS settings and exception handlers, enforces a single running instance, and runs the
 * main form. A launch with -settingsRestart first waits for the earlier process to exit so the
 * instance check does not fail against it. Fatal errors go through ReportUnhandledException, which
 * writes the debug log to a temp file and shows the error. The classes at the end are plain field
 * holders for data such as the server replies that Plugins reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IURLDLPlugins;
using CefSharp;

namespace UrlDL
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        [LoaderOptimization(LoaderOptimization.MultiDomain)]
        static void Main(string[] args)
        {
            // SelfHost.Main returns -1 in the main browser process and the subprocess's exit code
            // otherwise, so a non-negative value means this launch was a subprocess.
            var killSubProcess = CefSharp.BrowserSubprocess.SelfHost.Main(args);
            if(killSubProcess >= 0)
            {
                Environment.Exit(killSubProcess);
                return;
            }
            StartupInfo si = null;
            try
            {
                // StartupInfo is built before any handler is installed, so a failure here is
                // reported directly and the application quits.
                si = new StartupInfo();
            }
            catch(Exception s)
            {
                ReportUnhandledException(s, "LetMeAtIt encountered a fatal non-job related error. Please report this to");
                return;
            }
            var domain = AppDomain.CurrentDomain;
            // Hooked before the logger, update and UI code run, so their assembly loads can be
            // satisfied from assemblies already in the domain.
            domain.AssemblyResolve += ResolveDependencies;
            DebugLogger.Initialize();
            ExplicitlyEnableTLS12();
            // With this off, requests that carry a body send it straight away instead of first
            // waiting for a 100 Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            domain.UnhandledException += LMAIUnhandledException;
            // for non destructive error reporting
            Application.ThreadException += LMAIUnhandledThreadException;
            // In this mode Windows Forms does not catch UI-thread exceptions itself and show its
            // own dialog; they propagate instead.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            bool createdNew = false;
            // Must run before the mutex is created; otherwise the previous instance still owns it
            // and this one would stop with the multiple-instances message.
            DoSettingRefreshLaunch(args); // blocks until the other instance (ours in the past) finishes
            var sec = new System.Security.AccessControl.MutexSecurity();
            sec.SetSecurityDescriptorSddlForm("D:(A;;0x001f0001;;;S-1-5-18)(A;;0x001f0001;;;S-1-5-32-544)(A;;0x00120001;;;S-1-1-0)");
            // The mutex is requested as initially owned; createdNew comes back false when another
            // process already created it.
            Mutex instanceMutex = new Mutex(true, "lmi_lmaihost.example", out createdNew, sec);
            // Mono's named mutexes are private to a process, so there a lock on a file stands in
            if (createdNew && Common.DetermineRuntime() == Common.Runtime.Mono)
            {
                createdNew = LockInstanceFile();
            }
            if (!createdNew)
            {
                MessageBox.Show("Multiple instances are not allowed", "LetMeAtIt");
                return;
            }
            domain.SetData("Mutex", instanceMutex); // make sure the mutex isn't put on the finalisation queue
            // Runs only after the instance check has passed.
            Server.CheckToInstallUpdate(args);
            AWS.Init();
            Dependencies.CheckForFSAccess();
            // run the configuration setup
            try
            {
                AppConfig.Initialize();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Trace.WriteLine("Program: Creating main form");
                MainDlg win = new MainDlg(si);
                Trace.WriteLine("Program: Starting to run");
                // Blocks until the main form closes; an exception escaping it ends in the report
                // below.
                Application.Run(win);
                Trace.WriteLine("Program: Run finished");
            }
            catch (Exception e)
            {
                ReportUnhandledException(e, "LetMeAtIt encountered a fatal non-job related error. Please report this to");
            }
        }

        /// <summary>
        /// The flag may appear anywhere in args, but the parent's process id must be args[0]. For
        /// example, ["1234", "-settingsRestart"] waits for process 1234, but only if it has the
        /// same process name as this one, so an unrelated process that reused the id is not
        /// awaited. Any failure, such as the process already being gone, is ignored and startup
        /// continues.
        /// </summary>
        private static void DoSettingRefreshLaunch(string[] args)
        {
            bool mustWait = false;
            foreach(string arg in args)
            {
                if(arg == "-settingsRestart")
                {
                    mustWait = true;
                    break;
                }
            }
            int parentPid = 0;
            if (mustWait && Int32.TryParse(args[0], out parentPid))
            {
                try
                {
                    using (Process parent = Process.GetProcessById(parentPid))
                    {
                        using (Process us = Process.GetCurrentProcess())
                        {
                            if(parent.ProcessName == us.ProcessName)
                            {
                                parent.WaitForExit();
                            }
                        }
                    }
                }
                catch (Exception) {}
            }
        }
            

        /// <summary>
        /// Locks the first byte of a shared temp file; if another process holds that lock, Lock
        /// throws IOException and false is returned. The stream is stored in the AppDomain data so
        /// it stays referenced, and the lock held, while the process runs.
        /// </summary>
        private static bool LockInstanceFile()
        {
            try
            {
                var lockFile = new System.IO.FileStream(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lmi_lmaihost.example.lock"),
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                lockFile.Lock(0, 1);
                AppDomain.CurrentDomain.SetData("InstanceLock", lockFile);
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches on the simple assembly name only, ignoring version, culture and key, and returns
        /// an assembly already loaded in the requesting domain. When nothing matches it returns
        /// null, so the normal load failure goes ahead.
        /// </summary>
        static System.Reflection.Assembly ResolveDependencies(object sender, ResolveEventArgs args)
        {
            string name = args.Name;
            var asmName = new System.Reflection.AssemblyName(name);
            Trace.WriteLine(String.Format("Main: Got AssemblyResolve request for {0}", name));
            System.Reflection.Assembly res = null;
            var asms = ((AppDomain)sender).GetAssemblies();
            foreach (var asm in asms)
            {
                var nm = asm.GetName();
                if (nm.Name == asmName.Name)
                {
                    res = asm;
                    break;
                }
            }
            return res;
        }



        static void ExplicitlyEnableTLS12()
        {
            var ose = Environment.OSVersion;
            if (ose.Platform == PlatformID.Win32NT)
            {
                var v = ose.Version;
                // Any 6.x version up to 6.2 qualifies: for example 6.1 gets TLS 1.0, 1.1 and 1.2
                // enabled explicitly, while 10.0 keeps the runtime default.
                if (v.Major == 6 && v.Minor <= 2)
                {
                    // win 7 or 8
                    try
                    {
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                        System.Net.SecurityProtocolType.Tls11 |
                                                                        System.Net.SecurityProtocolType.Tls12;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(String.Format("Main: Caught exception {0} explicitly setting TLS1.2", e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Both handlers pass the exception to the same reporter, each with its own title line.
        /// </summary>
        static void LMAIUnhandledThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ReportUnhandledException(e.Exception, "LetMeAtIt encountered an unhandled thread error. Please report this to");
        }

        static void LMAIUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ReportUnhandledException((Exception)e.ExceptionObject, "LetMeAtIt encountered an unhandled error. Please report this to");
        }

        /// <summary>
        /// The title line and the following formatted line together make the opening text of the
        /// report.
        /// </summary>
        private static void ReportUnhandledException(Exception e, string titleLine)
        {
            string logFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "letmeatiterror.bin");
            StringBuilder txt = new StringBuilder(2048);
            txt.AppendLine(titleLine);
            txt.AppendFormat("support@lmaihost.example attaching the file at \"{0}\"", logFilePath);
            txt.AppendLine();
            txt.AppendLine("Exception Message:");
            txt.AppendLine(e.Message);
            txt.AppendLine();
            txt.AppendLine("Stack Trace:");
            txt.AppendLine(e.StackTrace);
            var msgTxt = txt.ToString();
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                txt.AppendLine("--- Inner Exception " + inner.GetType().FullName);
                txt.AppendLine("Exception text:");
                txt.AppendLine(inner.Message);
                txt.AppendLine();
                txt.AppendLine("Stack Trace:");
                txt.AppendLine(inner.StackTrace);
                txt.AppendLine();
            }
            Trace.WriteLine(String.Format("Program: Caught top level {0} exception:{1}{2}", e.GetType().Name, Environment.NewLine, msgTxt));
            // The file that the message asks the user to attach holds the debug logger's contents.
            System.IO.File.WriteAllBytes(logFilePath, DebugLogger.GetContents());
            MessageBox.Show(msgTxt, "LetMeAtIt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Runs after the user dismisses the dialog, because MessageBox.Show blocks until then.
            CefGlobal.Shutdown();
        }
    }

    public class UpdateAnnouncement
    {
        public UInt64 startTime;
        public string text;
    }

    /// <summary>
    /// LoadEntitlements base64-decodes data; a null or empty config is passed on as an empty
    /// string.
    /// </summary>
    public class Entitlement
    {
        public string data;
        public string config;
    }

    /// <summary>
    /// EnsurePlugin flattens every list in items, whatever its key; a non-empty iperror makes it
    /// throw EntitlementException after loading.
    /// </summary>
    public class Entitlements
    {
        public Dictionary<string, List<Entitlement>> items;
        public string iperror;
    }


    /// <summary>
    /// SetRecognisers turns each pattern into a Recogniser, with upgrade passed through unchanged.
    /// </summary>
    public class URLPattern
    {
        public bool upgrade;
        public string regex;
    }
    public class AmzConfig
    {
        public string clientId;
        public string redirectUrl;
        public string loginStem;
        public string userPool;
        /// <summary>
        /// The login config takes the client id, login stem and redirect URL; userPool is not
        /// carried over.
        /// </summary>
        public IURLDLPlugins.LMAILogin.AmzConfig ToLoginConfig() =>     new IURLDLPlugins.LMAILogin.AmzConfig
            {
                clientId = clientId,
                loginStem = loginStem,
                redirectUrl = redirectUrl
            };
        public AmzConfig Clone() =>
            new AmzConfig
            {
                clientId = clientId,
                loginStem = loginStem,
                redirectUrl = redirectUrl,
                userPool = userPool
            };
    }

    public class LMAIConfig
    {
        public string userAllowed;
        public UInt64 allowedTime;
        public Dictionary<string, List<URLPattern>> recognisers;
        public List<UrlDL.JSon.PluginUpgrade> upgrades;
        public AmzConfig amzConfig;
        public string upgradeUrl;
        public string accountUrl;
        public string tokenUpgradeUrl;
        public string confirmUrl;
        public string checkoutUrl;
        public string changelogUrl;
        public string[] benefits;
        public string userAgent;
        public string cefWin32;
        public string cefWin64;
        public string cefLin64;
        public string[] connectionProxies;
        public UInt32 version;
       
        /// <summary>
        /// Every public string field is copied by reflection, and empty strings become null.
        /// benefits, amzConfig, recognisers and upgrades must be non-null. recognisers becomes a
        /// new dictionary that shares the same pattern lists, and upgrades a new list holding the
        /// same elements.
        /// </summary>
        public LMAIConfig Clone()
        {
            LMAIConfig c = new LMAIConfig();
            Type s = typeof(string);
            foreach (System.Reflection.FieldInfo fi in typeof(LMAIConfig).GetFields())
            {
                if (fi.FieldType == s)
                {
                    string val = (string)fi.GetValue(this);
                    string valCopy = String.IsNullOrEmpty(val) ? null : val;
                    fi.SetValue(c, valCopy);
                }
            }
            c.benefits = new string[this.benefits.Length];
            this.benefits.CopyTo(c.benefits, 0);
            if (connectionProxies != null)
            {
                c.connectionProxies = new string[this.connectionProxies.Length];
                this.connectionProxies.CopyTo(c.connectionProxies, 0);
            }
            c.amzConfig = this.amzConfig.Clone();
            c.recognisers = new Dictionary<string, List<URLPattern>>(this.recognisers);
            c.upgrades = new List<UrlDL.JSon.PluginUpgrade>(upgrades);
            c.version = this.version;
            return c;
        }
    }

    public class UpdateJSon
    {
        public string updateUrl;
        public UInt64 updateTime;
        public UpdateAnnouncement[] announcements;
        public LMAIConfig config;
        public Entitlements plugins;
        public string activeIPAddress;

    }
    public class UpgradeResponse
    {
        public string followupUrl;
    }
}
