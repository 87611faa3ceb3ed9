using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using CefSharp;
using CefSharp.WinForms;
using IURLDLPlugins;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UrlDL
{
  /// <summary>
  /// Static Cef global initialization class
  /// </summary>

  class CefGlobal
  {
    private static bool g_cefInit = false;
    private static string g_usedCacheDirectory;
    private const string CEF_CACHE_IN_USE_FILE = "cacheinuse";
    private const string CEF_PROCESS_ARG = "cef-process";
    private const string PERSIST_DIR = "persist/cef";

    /// <summary>
    /// Returns true when the file's text is not a number, or when the named process is alive and
    /// its name contains either application name. Returns false when that process is gone or has
    /// another name. A failure to read the file throws to the caller.
    /// </summary>
    private static bool IsCacheUserProcessStillRunning(string file)
    {
      var deleteCache = true;
      string processId = File.ReadAllText(file);

      try
      {
        int pID;
        if (int.TryParse(processId, out pID))
        {
          // Parsed, so leave this way unless we find the process running

          deleteCache = false;

          try
          {
            // Incurs exception if process is dead

            using (var otherProc = Process.GetProcessById(pID))
            {
              // OK, process is running, is it an "us" process?

              string name = otherProc.ProcessName.ToLowerInvariant();

              // IndexOf gives -1 when a name is absent, so the sum is -2 only when neither name
              // appears.
              deleteCache = name.IndexOf("letmeatit") + name.IndexOf("raltador") != -2;
            }
          }
          catch (Exception)
          {
            deleteCache = false;
          }
        }
      }
      catch (Exception)
      {
      }
      
      return deleteCache;
    }

    // Call to init. Must be called before the Url window is loaded, but can be
    // called multiple times if so desired

    internal static void Initialise()
    {
      // g_cefInit stays false if Cef.Initialize fails, so a later call tries again.
      if (!g_cefInit)
      {
        var persistDir = Common.GetPluginDirRelativeFileName(PERSIST_DIR);

        var binaryDir = GetBrowserBinaryDir();

        var cefLogFile = Path.Combine(Path.GetTempPath(), "letmeatit-cef.log");
        Common.DeleteFileLoop(cefLogFile);

        CefSettings settings = new CefSettings();

        using (Process p = Process.GetCurrentProcess())
        {
          int pID = p.Id;
          // Passes this process id to the browser subprocesses.
          settings.CefCommandLineArgs.Add(CEF_PROCESS_ARG, pID.ToString("F0"));
          settings.CefCommandLineArgs.Add("--disable-component-update");
          settings.CefCommandLineArgs.Add("--no-sandbox");
          settings.CefCommandLineArgs.Add("--no-zygote");
          settings.BrowserSubprocessPath = Server.GetExeFilePath();
          settings.LogSeverity = LogSeverity.Error;
          settings.LogFile = cefLogFile;
          settings.UserAgent = CommonNet.GetUserAgent();
          settings.LocalesDirPath = Path.Combine(binaryDir, "locales");
          settings.ResourcesDirPath = Path.Combine(binaryDir, "Resources");

          // HACK: Storage files not getting deleted, so implement brute force method

          string cacheToUse = persistDir;
          string cef_in_use_ind = Path.Combine(cacheToUse, CEF_CACHE_IN_USE_FILE);
          int extra = 2;

          // Skips caches held by a live instance. With two instances running, a third one gets
          // persistDir + "3", such as persist/cef3.
          while (File.Exists(cef_in_use_ind))
          {
            if (!IsCacheUserProcessStillRunning(cef_in_use_ind))
              break;

            cacheToUse = persistDir + extra.ToString();
            cef_in_use_ind = Path.Combine(cacheToUse, CEF_CACHE_IN_USE_FILE);
            extra++;
          }

          // Create the cache directory, write the item of interest into it for the next
          // person to bork on

          Directory.CreateDirectory(cacheToUse);
          // Claims the directory for this process so later instances move on to the next one.
          File.WriteAllText(cef_in_use_ind, pID.ToString("F0"));

          settings.CachePath = settings.RootCachePath = cacheToUse;

          Trace.WriteLine(string.Format("Cef: calling initialize with mainBundlePath={0}, resourceDir={1}, userdataPath={2}",
          binaryDir, settings.ResourcesDirPath, settings.CachePath));
          g_cefInit = Cef.Initialize(settings);
          g_usedCacheDirectory = cacheToUse;
        }
      }
    }

    internal static string GetBrowserBinaryDir()
    {
      return Path.Combine(Server.GetExePath() , "deps", "cef");
    }

    // Shut-down CEF if it's been initialised

    internal static void Shutdown()
    {
      // The in-use file is removed before Cef.Shutdown so the next start can reuse this directory.
      if (g_cefInit)
      {
        // Remove the indictor file that the cache is in use

        Common.DeleteFileLoop(Path.Combine(g_usedCacheDirectory, CEF_CACHE_IN_USE_FILE));
        Cef.Shutdown();
      }
    }

    // Read the local storage as an expando object

    static ExpandoObject ReadStorage(IFrame frame)
    {
      // This will always return something that we can cast as ExpandoObject

      const string RUN = @"function IsFunction(obj) { return typeof obj === 'function';}
function NeedsJsoning(obj) { 
	return Array.isArray(obj) || (typeof obj === 'object');
}
(function(){var dataArr = {};var numItems = localStorage.length;
  for (i = 0; i < numItems; i++) {
     const key = localStorage.key(i);
     const val = localStorage.getItem(key);
     if(IsFunction(val)) continue;
     if(NeedsJsoning(val))
     {
         val = JSON.stringify(val);
     }
     dataArr[key] = val;
  }return dataArr;})();";

      var jst = frame.EvaluateScriptAsync(RUN);
      jst.ConfigureAwait(false);
      // Blocks until the script finishes. A null result casts to null, which ReadLocalStorage
      // passes on as null.
      return (ExpandoObject)jst.Result.Result;
    }

    // Read the local storage into a string dictionary

    internal static Dictionary<string, string> ReadLocalStorage(IFrame frame)
    {
      var localstor = ReadStorage(frame);

      if (localstor == null)
        return null;

      var dict = new Dictionary<string, string>();

      foreach (var vals in localstor)
      {
        // ExpandoObject keys are unique, so Add never meets a duplicate here.
        dict.Add(vals.Key, vals.Value.ToString());
      }

      return dict;
    }
  }
}
