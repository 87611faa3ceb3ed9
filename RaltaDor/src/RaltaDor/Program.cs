using System;
using System.Windows.Forms;
using UrlDL;

namespace RaltaDor
{
    static class Program
    {
        /// <summary>
        /// The browser's start.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The same executable also serves as the CefSharp browser subprocess. A non-negative
            // result means this process was one, so it exits with that code before any app setup.
            var killSubProcess = CefSharp.BrowserSubprocess.SelfHost.Main(args);
            if (killSubProcess >= 0)
            {
                Environment.Exit(killSubProcess);
                return;
            }
            var si = new StartupInfo();
            DebugLogger.Initialize();
            IURLDLPlugins.Settings.Load(new System.Collections.Generic.Dictionary<string, object>
            {
                { IURLDLPlugins.Settings.TEMP_CODE_DIR, si.LauncherPath },
                { IURLDLPlugins.Settings.TEMP_PLUGINS_DIR, si.PluginDir },
            });
            CefGlobal.Initialise();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateMainWindow(new Settings(si.LauncherPath)));
            CefGlobal.Shutdown();
        }

        /// <summary>
        /// The main window, with its handle made. Mono raises Load while it makes a shown window's
        /// handle, before Invoke knows the window's thread, so the account prompt of the server
        /// load that Load starts would open on the worker thread.
        /// </summary>
        internal static MainWindow CreateMainWindow(Settings settings)
        {
            var window = new MainWindow(settings);
            _ = window.Handle;
            return window;
        }
    }
}
