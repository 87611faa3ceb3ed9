/*
 * Builds the downloader for tests: each constructor call prepares settings, runs the process-wide
 * setup only on first use, then passes Run a factory that initialises the app configuration and
 * creates the main dialog.
 */
using System.IO;
using UrlDL;

namespace WinFormsDriver
{
    /// <summary>
    /// The downloader, started as Program.Main starts it.
    /// </summary>
    partial class Desktop
    {
        /// <summary>
        /// Static, so the logger and plugin setup run once per process, however many instances the
        /// tests create.
        /// </summary>
        static bool initialised;
        public MainDlg Window => (MainDlg)mainForm;
        public static string ProgramDir => Path.GetDirectoryName(typeof(MainDlg).Assembly.Location);

        public Desktop(string updateUrl = "http://127.0.0.1:1/update", bool freshSettings = true)
        {
            Prepare(updateUrl, "localconfig.json", freshSettings);
            if (!initialised)
            {
                DebugLogger.Initialize();
                IURLDLPlugins.AWS.Init();
                initialised = true;
            }
            Run(() =>
            {
                AppConfig.Initialize();
                return new MainDlg(new StartupInfo());
            });
        }
    }
}
