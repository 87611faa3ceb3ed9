using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

using Newtonsoft.Json;

using IURLDLPlugins;


namespace UrlDL {
#pragma warning disable


    /// <summary>
    /// Holds info about what tags the user allowed, and when.
    /// </summary>
    class UserAllowedPluginData {
        public String[] TagArray {
            get;
            private set;
        }
        public String Tags {
            get;
            private set;
        }
        public DateTime ValidAt {
            get;
            private set;
        }
        public UserAllowedPluginData(string what, DateTime when) {
            Trace.WriteLine("Config: Updating user allowed plugs to " + what);
            Tags = what;
            // Empty entries are dropped, so "a,,b" gives two tags and an empty string gives an
            // empty array; tags are not trimmed, so "a, b" holds " b".
            TagArray = what.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The time is kept in local time, not UTC.
            ValidAt = when.ToLocalTime();
        }
        /// <summary>
        /// Checks if tag is listed in an array of strings
        /// </summary>
        public bool HasUpgrade(String tag) {
            // Comparison is exact and case-sensitive.
            return Array.IndexOf<String>(TagArray, tag) != -1;
        }
    }

    /// <summary>
    /// Holds AppConfig, initializes and keeps it up to date, etc
    /// </summary>
    class AppConfig {
        /// <summary>
        /// Name of command line argument whose presence causes app to restart after settings database changes
        /// </summary>
        internal const string SETTING_REFRESH_ARG = "-settingsRestart";

        public String AccountUrl {
            get;
            private set;
        }

        public String UpgradeUrl {
            get;
            private set;
        }

        public String TokenUpgradeUrl {
            get;
            private set;
        }

        public String CheckoutUrl {
            get;
            private set;
        }

        public String ConfirmUrl {
            get;
            private set;
        }

        public String ChangelogUrl {
            get;
            private set;
        }

        public IURLDLPlugins.LMAILogin.AmzConfig AmzLoginConfig {
            get {
                // Converted anew on every read, so each call returns a fresh login config.
                return RawConfig.amzConfig.ToLoginConfig();
            }
        }

        public String UserAgent {
            get;
            private set;
        }

        public String CefWin32 {
            get;
            private set;
        }

        public String CefWin64 {
            get;
            private set;
        }

        public String CefLin64 {
            get;
            private set;
        }

        public String[] ConnectionProxies {
            get;
            private set;
        }

        public String[] Benefits {
            get;
            private set;
        }

        public UserAllowedPluginData UserAllowed {
            get;
            private set;
        }

        public LMAIConfig RawConfig {
            get;
            private set;
        }

        /// <summary>
        /// Returns the running instance, so that I won't have to pass it around all the time
        /// </summary>
        internal static AppConfig GetInstance() {
            // Null until Initialize has run.
            return instance;
        }

        private AppConfig() {
            // A missing or unreadable local file throws out of File.ReadAllText here, so
            // Initialize fails and GetInstance keeps returning null.
            LMAIConfig c = LoadLocalConfig();
            SetConfig(c);
        }

        static AppConfig instance;

        /// <summary>
        /// Initializes config
        /// </summary>
        internal static void Initialize() {
            instance = new AppConfig();
        }

        /// <summary>
        /// Updates the config with the one just fetched
        /// </summary>
        public void Update(LMAIConfig conf) {
            SetConfig(conf);
            
            // A save is queued only for a strictly newer version; an equal or older fetched config
            // is still applied to this run but never written to disk.
            uint ver = Settings.GetInstance().Get<uint>(Settings.LOCAL_CONFIG_VERSION);
            if (conf.version > ver) {
                // Saving runs on a pool thread with a copy, since SaveNewConfig strips user data
                // from the object it is given.
                ThreadPool.QueueUserWorkItem(new WaitCallback(SaveNewConfig), conf.Clone());
            }
        }

        /// <summary>
        /// Abstracts alike code
        /// </summary>
        private void SetConfig(LMAIConfig conf) {
            AccountUrl = conf.accountUrl;
            UpgradeUrl = conf.upgradeUrl;
            TokenUpgradeUrl = conf.tokenUpgradeUrl;
            CheckoutUrl = conf.checkoutUrl;
            ConfirmUrl = conf.confirmUrl;
            ChangelogUrl = conf.changelogUrl;
            Benefits = conf.benefits;
            // A new object is built on every set, so any earlier UserAllowed reference keeps the
            // previous tags.
            UserAllowed = new UserAllowedPluginData(conf.userAllowed, Common.UnixTimeToUTCDateTime(conf.allowedTime));
            UserAgent = conf.userAgent;
            CefWin32 = conf.cefWin32;
            CefWin64 = conf.cefWin64;
            CefLin64 = conf.cefLin64;
            ConnectionProxies = conf.connectionProxies;
            // Set last, after every derived property has been copied from the same config.
            RawConfig = conf;
        }

        /// <summary>
        /// Saves config to a file, for use on subsequent launches, so that the initial network request can be skipped
        /// </summary>
        private static void SaveNewConfig(Object o) {
            LMAIConfig c = (LMAIConfig)o;
            // Only the clone queued by Update reaches here, so clearing the per-user fields and
            // lists below leaves the live RawConfig untouched.
            c.allowedTime = 0;//time and plug list are for user, reset just in case
            c.userAllowed = string.Empty;
            c.upgrades.Clear();//no reason to keep those, 
            c.recognisers.Clear();
            String s = JsonConvert.SerializeObject(c);
            String path = Path.Combine(IURLDLPlugins.Settings.Get<String>(IURLDLPlugins.Settings.TEMP_CODE_DIR), LOCAL_CONFIG_FILE);
            try {
                // The file is written to TEMP_CODE_DIR, while LoadLocalConfig reads from the
                // executable's directory; only a file placed there is loaded at the next start.
                File.WriteAllText(path, s);
                // The stored version moves up only after a successful write, so a failed save
                // leaves the old number and a later Update with the same version queues the save
                // again.
                Settings.GetInstance().Set<uint>(Settings.LOCAL_CONFIG_VERSION, c.version);
            } catch (Exception e) {
                Trace.WriteLine("Config: " + Common.FormatException("saving new config", e));
            }
        }

        const string LOCAL_CONFIG_FILE = "localconfig.json";

        /// <summary>
        /// Reads the config stored next to the executable
        /// </summary>
        internal static LMAIConfig LoadLocalConfig() {
            return Common.ParseJSonText<LMAIConfig>(File.ReadAllText(Path.Combine(Server.GetExePath(), LOCAL_CONFIG_FILE)));
        }

        /// <summary>
        /// Restarts the app, with a command line argument giving an arg that causes restart after settings database changes
        /// </summary>
        internal static void RestartAfterSettingsChange() {
            // Going through Uri turns the assembly location into a local file-system path.
            Uri uri = new Uri(Assembly.GetExecutingAssembly().Location);
            string path = uri.LocalPath;
            string[] args = new string[] { SETTING_REFRESH_ARG };
            int currentProc = 0;
            using (Process curr = Process.GetCurrentProcess()) {
                 currentProc = curr.Id;
            }
            // The current process id is passed along with the restart argument.
            Server.RunExe(path, currentProc, args, true, false);
        }
    }

    #pragma warning restore
}
