/*
 * Starts the browser the way its Program.Main does, as a constructor of the Desktop driver. Each
 * construction writes the config with the given update address and then creates the main window on
 * the driver's UI thread. Process-wide set-up (the logger, the plugin directories and the Chromium
 * runtime) runs only for the first Desktop, guarded by a static flag, and later instances reuse
 * it. Window casts the driver's form, and ProgramDir is the folder of the program assembly, where
 * tests find their data files.
 */
using System.Collections.Generic;
using System.IO;
using RaltaDor;
using UrlDL;

namespace WinFormsDriver
{
    /// <summary>
    /// The browser, started as its Program.Main starts it.
    /// </summary>
    partial class Desktop
    {
        /// <summary>
        /// Set once the one-time set-up has run, and never cleared, so every later Desktop in the
        /// process skips it.
        /// </summary>
        static bool initialised;
        public MainWindow Window => (MainWindow)mainForm;
        public static string ProgramDir => Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);

        /// <summary>
        /// The default update address is port 1 on loopback; the DependencyTests start with it and
        /// expect the server message.
        /// </summary>
        public Desktop(string updateUrl = "http://127.0.0.1:1/update", bool freshSettings = true)
        {
            // Runs on every construction, before the one-time set-up, so each Desktop gets its own
            // update address and, optionally, fresh settings.
            Prepare(updateUrl, "wwebrowseconfig.json", freshSettings);
            if (!initialised)
            {
                var si = new StartupInfo();
                DebugLogger.Initialize();
                // The plugin settings take their code and plugin directories from StartupInfo.
                IURLDLPlugins.Settings.Load(new Dictionary<string, object>
                {
                    { IURLDLPlugins.Settings.TEMP_CODE_DIR, si.LauncherPath },
                    { IURLDLPlugins.Settings.TEMP_PLUGINS_DIR, si.PluginDir },
                });
                // CefSharp's runtime can be initialised only once per process, which is why this
                // sits behind the flag.
                CefGlobal.Initialise();
                initialised = true;
            }
            // Settings are read from ProgramDir, so files left there by one run carry over when
            // freshSettings is false.
            Run(() => Program.CreateMainWindow(new Settings(ProgramDir)));
        }
    }
}
