using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System;
using System.IO;

namespace UrlDL
{
  /// <summary>
  /// Must be constructed before anything reads the AppDomain data it sets. DebugLogger and AboutBox
  /// read AppBuildVersion as 0 when it is absent.
  /// </summary>
  public class StartupInfo
  {
    // Construct it

    public StartupInfo()
    {
      // Get the assembly and domain of the current executing code

      var thisAssembly = Assembly.GetExecutingAssembly();
      var thisDomain = AppDomain.CurrentDomain;

      // Find out what our module filename is

      var mod = thisAssembly.ManifestModule;
      var ptr = Marshal.GetHINSTANCE(mod);
      var launcherPath = string.Empty;
      var launcherPE = thisAssembly.Location;

      // Location is empty for an assembly loaded from bytes. launcherPath then stays empty, and
      // the paths below resolve against the current directory.
      if (string.IsNullOrEmpty(launcherPE) == false)
      {
        // Where we are

        LauncherFile = launcherPE;
        launcherPath = Path.GetDirectoryName(launcherPE);
      }

      // Get the HINSTANCE of the module

      LauncherHINSTANCE = ptr;

      // Also path to self

      LauncherPath = launcherPath;

      // Full name of the assembly

      LauncherFullName = thisAssembly.FullName;

      // Build number of application - this is whatever the
      // app domain was handed, so is what it was committed as.
      // The server ensures the filters on build name/version are
      // appropriate if this is committed on a non-prod (non public) version.

      var versionFile = Path.Combine(launcherPath, "AppVer.txt");
      var buildVersionStr = File.ReadAllText(versionFile);
      // The file must hold a decimal number that fits in a ulong, with a line end or not, or
      // this throws. It is read before the directory checks, so a missing file fails first.
      ulong appBuildVersion = Convert.ToUInt64(buildVersionStr.Trim(), 10);

      AppBuildVersion = appBuildVersion;

      // Path to plugins

      var pluginDir = Path.Combine(launcherPath, "plugins");

      if (!Directory.Exists(pluginDir))
        throw new DirectoryNotFoundException("The 'plugins' directory wasn't found or wasn't accessible. LetMeAtIt cannot start.");

      PluginDir = pluginDir;

      // and dependencies dir

      var dependencyDir = Path.Combine(launcherPath, "deps");

      if (!Directory.Exists(dependencyDir))
        throw new DirectoryNotFoundException("The 'deps' directory wasn't found or wasn't accessible. LetMeAtIt cannot start.");

      DependencyDir = dependencyDir;

      // Even expose this in AppDomain vars

      thisDomain.SetData("LauncherHINSTANCE", ptr);
      thisDomain.SetData("LauncherPath", launcherPath);
      thisDomain.SetData("LauncherFullName", LauncherFullName);
      // Stored boxed as a ulong. Readers unbox it with (ulong), so the type must not change.
      thisDomain.SetData("AppBuildVersion", appBuildVersion);

      // And via the environment

      Environment.SetEnvironmentVariable("UIArgs", buildVersionStr);
    }

    internal string LauncherFile { get; private set; }
    internal string LauncherPath { get; private set; }
    internal string LauncherFullName { get; private set; }
    internal ulong AppBuildVersion { get; private set; }
    internal IntPtr LauncherHINSTANCE { get; private set; }
    internal string PluginDir { get; private set; }
    internal string DependencyDir { get; private set; }
  }
}
