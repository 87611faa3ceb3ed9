/*
 * Copies links to the Windows clipboard from one dedicated background thread, so callers on any
 * thread only hand over a string and signal. PutLinkOnClipboard stores the newest link in a shared
 * slot and sets an auto-reset event; the worker wakes, takes and clears the slot, and calls
 * SetText up to five times, half a second apart. If every attempt fails, it traces the error,
 * looks up the process that may be holding the clipboard, and shows a warning through the plugin
 * UI services when they are registered. Init must run before the other calls; Shutdown sets a flag
 * and wakes the worker, which then closes the event and exits.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using IURLDLPlugins;
using UrlDL;

namespace RaltaDor
{
   internal static class Clipboard
   {
      private static Thread copyLinkThread;
      /// <summary>
      /// Holds only the latest pending link, so a second call made before the worker wakes replaces
      /// the first.
      /// </summary>
      private static string linkToCopy;
      private static int shutdown;
      private static AutoResetEvent linkNotify;

      internal static void Init()
      {
         shutdown = 0;
         linkNotify = new AutoResetEvent(false);
         copyLinkThread = new Thread(PutLinkOnClipboardThread);
         // Windows Forms clipboard calls require an STA thread, which is why a dedicated thread is
         // used rather than a pool thread.
         copyLinkThread.SetApartmentState(ApartmentState.STA);
         // Background, so the thread does not keep the process alive if Shutdown is never called.
         copyLinkThread.IsBackground = true;
         copyLinkThread.Name = "ClipboardLinkThread";
         copyLinkThread.Start();
      }

      private static void PutLinkOnClipboardThread(object state)
      {
         while (linkNotify.WaitOne())
         {
            if (shutdown > 0)
               break;

            // Taking the link and clearing the slot in one atomic step means a link stored
            // afterwards is kept for the next wake.
            string link = Interlocked.Exchange(ref linkToCopy, null);
            if (!string.IsNullOrEmpty(link))
            {
               Exception exc = null;
               int retries;
               string owner = null;
               bool ownerFound = false;

               // There are at most five attempts, with no sleep after the last failure, so the
               // worst case spends about two seconds sleeping.
               for (retries = 0; retries < 5; retries++)
               {
                  try
                  {
                     System.Windows.Forms.Clipboard.SetText(link);
                  }
                  catch (Exception e)
                  {
                     // The owner is looked up only once, on the first failure.
                     if (!ownerFound)
                     {
                        owner = FigureOutClipboardOwner();
                        ownerFound = true;
                     }

                     exc = e;
                     if (retries < 4)
                        Thread.Sleep(500);
                     continue;
                  }
                  break;
               }

               // retries reaches 5 only when the loop never hit break, meaning every attempt
               // threw.
               if (retries == 5)
               {
                  string desc = Common.FormatException("putting url on clipboard", exc);
                  Trace.WriteLine("Clipboard: " + desc);

                  IPluginUIServices uiServices = IURLDLPlugins.Settings.Get<IPluginUIServices>(IURLDLPlugins.Settings.TEMP_PLUGIN_UI_SERVICES);
                  if (uiServices != null)
                  {
                     string extraMessage = string.IsNullOrEmpty(owner) ? string.Empty : string.Format(".{1}File '{0}' may be stopping this", owner, Environment.NewLine);
                     string message = string.Format("Failed to copy link '{0}' to LetMeAtIt after 5 tries{1}.{2}Try clicking the link and manually copying it from the address bar.", link, extraMessage, Environment.NewLine);
                     uiServices.ShowMessageBox(message, "RaltaDor", WinButtons.OK, WinIcon.Warning);
                  }
               }
            }
         }

         // The worker owns the event, so it closes it on exit and clears the field.
         Interlocked.Exchange(ref linkNotify, null).Close();
      }

      private static string FigureOutClipboardOwner()
      {
         IntPtr clipboardOwnerHwnd;

         try
         {
            clipboardOwnerHwnd = Win32.GetClipboardOwner();
         }
         catch (Exception)
         {
            return null;
         }

         // A zero handle means no owner window was found, so there is nothing more to look up.
         if (clipboardOwnerHwnd == IntPtr.Zero)
         {
            Trace.WriteLine("Clipboard: No clipboard owner found!");
            return null;
         }

         uint owningProcessID = 0;
         Win32.GetWindowThreadProcessId(clipboardOwnerHwnd, ref owningProcessID);
         // This is only traced; the process lookup below still runs, and any failure there is
         // caught.
         if (owningProcessID == 0)
            Trace.WriteLine(string.Format("Clipboard: Couldn't find process id of clipboard owner {0:X}!", clipboardOwnerHwnd.ToInt64()));

         string owner = null;
         string path = null;
         try
         {
            ProcessModule module = Process.GetProcessById((int)owningProcessID).MainModule;
            owner = module.ModuleName;
            path = module.FileName;
         }
         catch (Exception exc)
         {
            string desc = Common.FormatException("finding process name", exc);
            Trace.WriteLine("Clipboard: " + desc);
         }

         // Prefers the full file path and falls back to the module name; the result is null if
         // both lookups failed.
         string ownerName = path ?? owner;

         Trace.WriteLine(string.Format("Clipboard: Potential culprit holding the clipboard open is {0}", ownerName));

         return ownerName;
      }

      internal static void Shutdown()
      {
         // The exchange lets only the first call signal the worker; later calls return at once.
         if (Interlocked.Exchange(ref shutdown, 1) > 0)
            return;

         linkNotify.Set();
      }

      internal static void PutLinkOnClipboard(string text)
      {
         // Links passed in after shutdown are dropped.
         if (shutdown == 0)
         {
            Interlocked.Exchange(ref linkToCopy, text);
            linkNotify.Set();
         }
      }
   }
}
