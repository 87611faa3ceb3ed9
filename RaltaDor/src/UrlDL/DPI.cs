/*
 * Wraps Win32 DPI queries and, through reflection, the Control DPI members that only newer
 * WinForms versions have, so callers on older frameworks get a fallback value instead of a
 * missing-member error. Each reflected member is looked up once, with one bit per lookup kept in
 * triedFlags. GetInfoString combines both kinds of query into one multi-line text for logging.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UrlDL
{
  static class DPI
  {
    [DllImport("shcore.dll")]
    public static extern int GetProcessDpiAwareness([In] IntPtr h, out DpiAwareness awareness);

    [DllImport("user32.dll")]
    public static extern IntPtr GetThreadDpiAwarenessContext();

    internal static int LogicalToDeviceDPI(Control c, int amount)
    {
      // The bit is set even when the lookup returns null, so a missing method is not searched for
      // again and the amount is then returned unscaled.
      if ((triedFlags & TRIED_LTDU) == 0)
      {
        logicalToDeviceUnits = typeof(Control).GetMethod("LogicalToDeviceUnits", new Type[] { typeof(int) });
        triedFlags |= TRIED_LTDU;
      }

      return logicalToDeviceUnits == null ? amount: (int)(logicalToDeviceUnits.Invoke(c, new object[] { amount }));
    }

    internal static int DeviceDPI(Control c) 
    {
      if ((triedFlags & TRIED_DEVDPI) == 0)
      {
        deviceDpiProp = typeof(Control).GetProperty("DeviceDpi");
        triedFlags |= TRIED_DEVDPI;
      }

      // 0 means the property does not exist on this framework.
      return deviceDpiProp == null ? 0: (int)deviceDpiProp.GetValue(c); 
    }

    internal enum DpiAwareness : int
    {
      DA_None = 0,
      DA_SystemAware = 1,
      DA_PerMonitorAware = 2
    }

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow([In] IntPtr h);

    [DllImport("user32.dll")]
    public static extern uint GetSystemDpiForProcess([In] IntPtr h);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    public static extern int AreDpiAwarenessContextsEqual([In] IntPtr dpiContextA, [In] IntPtr dpiContextB);


    private static MethodInfo logicalToDeviceUnits = null;
    private static PropertyInfo deviceDpiProp = null;

    /// <summary>
    /// Bit 0 marks the LogicalToDeviceUnits lookup as done and bit 1 the DeviceDpi lookup; the
    /// cached members may still be null afterwards.
    /// </summary>
    private static int triedFlags = 0;

    private const int TRIED_LTDU = (1);
    private const int TRIED_DEVDPI = (1 << 1);


    // https://learn.microsoft.com/en-gb/windows/win32/hidpi/wm-getdpiscaledsize
    internal const long DAC_Unaware = -1;
    internal const long DAC_System_Aware = -2;
    internal const long DAC_Per_Monitor_Aware = -3;
    /// <summary>
    /// Compared against the thread's context in GetInfoString to report whether the thread is
    /// per-monitor v2 aware.
    /// </summary>
    internal const long DAC_Per_Monitor_V2_Aware = -4;
    internal const long DAC_Unaware_GDIScaled = -5;

    internal static string GetInfoString(Control c)
    {
      // r is returned if DPI context result is equal to
      // PMv2 (which is what the .NET documentation says we need

      IntPtr raw_p = new IntPtr(-1);

      DpiAwareness a = DpiAwareness.DA_None;
      IntPtr contextResult = new IntPtr(0);
      // Stays -1 only if the comparison call is never reached; the call itself yields 0 or
      // nonzero.
      int r = -1;

      uint dpiForProcess = 0;
      uint dpiForWindow = 0;
      uint dpiForSystem = 0;

      // On Windows versions lacking one of these entry points the call throws, so every later call
      // is skipped and its value keeps the default set above; r still being -1 is then reported as
      // an unsupported platform.
      try
      {
        // Get what we can - just for our logging

        GetProcessDpiAwareness(raw_p, out a);
        contextResult = GetThreadDpiAwarenessContext();
        r = AreDpiAwarenessContextsEqual(contextResult, new IntPtr(DAC_Per_Monitor_V2_Aware));
        dpiForProcess = GetSystemDpiForProcess(raw_p);
        dpiForWindow = GetDpiForWindow(c.Handle);
        dpiForSystem = GetDpiForSystem();
      }
      catch (Exception)
      {

      }

      // Each value goes on its own line through {1}; the context handle is printed in hex, and r
      // of 0 reads "Not PMv2" while any other value but -1 reads "PMv2".
      var text = string.Format(
        "DPI: DeviceDpi = {0}{1}Thread Awareness Context = {2}/{3:x}{1}Proc Awareness = {4}{1}Sys Proc DPI = {5}{1}Win DPI = {6}{1}System DPI = {7}",
        DeviceDPI(c),
        Environment.NewLine,
        r == -1? "Unsupp Platform" : r == 0 ? "Not PMv2" : "PMv2",
        contextResult.ToInt64(),
        Enum.GetName(typeof(DpiAwareness), a),
        dpiForProcess,
        dpiForWindow,
        dpiForSystem);

      return text;
    }
  }
}
