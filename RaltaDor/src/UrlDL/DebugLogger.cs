/*
 * Keeps the trace log in memory as an AES-encrypted ZIP entry and, on request, packs every
 * finished segment into an outer ZIP. Initialize must run first, as it creates the lock and the
 * segment list the other methods use. GetContents closes the live segment, adds it to the old
 * ones, builds the package and starts a fresh segment, so each export also carries all earlier
 * segments until Reset discards them. The environment dump is written only into the first segment
 * after Initialize or Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using IURLDLPlugins;

namespace UrlDL
{
  class DebugLogger
  {
    /// <summary>
    /// Index of the live listener in Trace.Listeners; -1 between removing one listener and adding
    /// the next.
    /// </summary>
    private static int g_loggerIndex = -1;
    private static Object g_lockObj = null;
    private static MemoryStream g_logStream = null;
    /// <summary>
    /// Finished segments kept until Reset; MemoryStream.ToArray still works on them after the
    /// listener's disposal has closed them.
    /// </summary>
    private static List<MemoryStream> g_oldStreams = null;

    // Dump the Environment

    private static void DumpEnvironment()
    {
      var os = Environment.OSVersion;
      var runtime = Common.DetermineRuntime();

      ulong buildVersion = 0;
      var bv = AppDomain.CurrentDomain.GetData("AppBuildVersion");

      if (bv != null)
      {
        buildVersion = (ulong)bv;
      }

      var sb = new StringBuilder(4096);
      
      sb.AppendFormat(
              "Logging started at {0}{7}" +
              "OS: {1}{7}" +
              ".Net Framework version: {2}{7}" +
              "UI Culture: {3}{7}" +
              "Culture: {4}{7}" +
              "Command Line: {5}{7}" +
              "Startup Path: {6}{7}" +
              "LMAI Build Version:{8}{7}" +
              "Framework: {9}{7}" +
              "Machine:{10}{7}",
              DateTime.Now.ToString("R"),
              os.VersionString,
              Environment.Version.ToString(),
              System.Threading.Thread.CurrentThread.CurrentUICulture.EnglishName,
              System.Threading.Thread.CurrentThread.CurrentCulture.EnglishName,
              Environment.CommandLine,
              Application.StartupPath,
              Environment.NewLine,
              buildVersion,
              runtime,
              Environment.MachineName);

      sb.AppendLine();
      sb.AppendLine("Loaded assemblies:");
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        sb.AppendLine(asm.FullName);
      }

      sb.AppendLine();
      sb.AppendLine("Native modules:");

      // Reading version info can fail for a single module; the error is logged in its place, and
      // if even the file name cannot be read, a shorter message with the module name is used.
      using (var proc = Process.GetCurrentProcess())
      {
        foreach (ProcessModule pm in proc.Modules)
        {
          try
          {
            sb.AppendLine(pm.FileVersionInfo.ToString());
          }
          catch (Exception ex)
          {
            try
            {
              var moduleName = pm.FileName;
              var formatEx = Common.FormatException("getting module file version info of " + moduleName, ex);
              sb.AppendLine(formatEx);
            }
            catch (Exception fe)
            {
              var formatEx = Common.FormatException(string.Format("Failed to get any info for module {0}", pm.ModuleName), fe);
              sb.AppendLine(formatEx);
            }
          }
        }
      }
      sb.AppendLine();
      Trace.Write(sb.ToString());
    }

    // Function to init the debug log

    internal static void Initialize()
    {
      // Removing the Default listener leaves the zipped log as the only trace output.
      Trace.Listeners.Remove("Default");
      g_lockObj = new object();
      g_oldStreams = new List<MemoryStream>();
      InitializeInt();
    }

    // Re-initialize the logger

    static private void InitializeInt()
    {
      // Allocate a 2MB buffer to start with

      g_logStream = new MemoryStream(0x200000);

      // Add the logilog  logger and initialize

      var output_stream = new ZipOutputStream(g_logStream);

      // Maximum compression for the inner archive; BuildOutput then stores these already
      // compressed, encrypted segments at level 0.
      output_stream.SetLevel(9);

      uint v1 = 0xABDCEF12;
      uint v2 = 0x615A5864;

      // The password is built from this fixed product, taking four bits at a time from the low end
      // until no bits remain.
      uint k = Thread.VolatileRead(ref v1) * Thread.VolatileRead(ref v2);

      string password = string.Empty;

      while (k != 0)
      {
        password = password + ((uint)'a' + (k & 0x0F));
        k >>= 4;
      }

      output_stream.Password = password;
     
      password = null;

      ZipEntry log_entry = new ZipEntry("log.txt");
      // Encrypts the entry with 128-bit AES under the password set above.
      log_entry.AESKeySize = 128;
      output_stream.PutNextEntry(log_entry);
      
      TextWriterTraceListener writerTraceListener = new TextWriterTraceListener(new StreamWriter(output_stream, System.Text.Encoding.UTF8), "LMAIDebug");
      writerTraceListener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId;
      g_loggerIndex = Trace.Listeners.Add(writerTraceListener);

      // True only for the first segment after Initialize or Reset; AutoFlush makes every trace
      // write reach the memory stream at once.
      if (g_oldStreams.Count == 0)
      {
        DumpEnvironment();
        Trace.AutoFlush = true;
      }
    }

    // Build new log ZIP

    static private byte[] BuildOutput()
    {
      byte[] result;

      using (var output = new MemoryStream(0x500000))
      {
        using (ZipOutputStream zip = new ZipOutputStream(output))
        {
          zip.SetLevel(0);

          int index = 1;

          foreach (MemoryStream ms in g_oldStreams)
          {
            // Segments are numbered from 1 in the order they were captured; for example, a second
            // export holds log1.bin and log2.bin.
            ZipEntry log_entry = new ZipEntry(string.Format("log{0}.bin", index));
            zip.PutNextEntry(log_entry);
            var cont = ms.ToArray();
            zip.Write(cont, 0, cont.Length);
            zip.CloseEntry();

            index++;
          }
        }

        result = output.ToArray();
      }

      return result;
    }

    // Call whilst holding lock

    static private void RemoveCurrentLogger()
    {
      // Disposing the listener also closes its writer and the zip stream under it, which finishes
      // the segment before BuildOutput reads it.
      var tl = (TextWriterTraceListener)Trace.Listeners[g_loggerIndex];
      Trace.Listeners.RemoveAt(g_loggerIndex);
      g_loggerIndex = -1;
      tl.Dispose();
    }

    // Get the logged contents

    internal static byte[] GetContents()
    {
      byte[] retVal = null;

      lock (g_lockObj)
      {
        RemoveCurrentLogger();

        // Add the old stream to the list to write out, retaining an instance so we can delete it when we want

        g_oldStreams.Add(g_logStream);

        retVal = BuildOutput();

        // A new segment starts straight away, so tracing continues after the export.
        InitializeInt();
      }

      return retVal;
    }

    // Reset the logging

    internal static void Reset()
    {
      lock (g_lockObj)
      {
        RemoveCurrentLogger();
        g_logStream = null;
        // Earlier segments are dropped; the next segment counts as the first again and gets a new
        // environment dump.
        g_oldStreams.Clear();
        InitializeInt();
      }
    }

    // Log the DPIness of the window

    internal static void LogDPI(Control c)
    {
      // Writes the multi-line text from DPI.GetInfoString as one trace entry.
      Trace.WriteLine(DPI.GetInfoString(c));
    }
  }
}
