/*
 * Declares user32 and comctl32 imports for icons, window messages and the clipboard viewer chain,
 * and checks whether common controls version 6 is loaded. The check calls LoadIconWithScaleDown,
 * which only version 6 exports, so a throw means that version is absent.
 */
using System;
using System.Runtime.InteropServices; // necessary for DLLImport 

namespace UrlDL
{
    static class Win32
    {
        /// <summary>
        /// Message numbers that windows receive in the clipboard viewer chain they join through
        /// SetClipboardViewer.
        /// </summary>
        internal const int WM_DRAWCLIPBOARD = 0x0308;
        internal const int WM_CHANGECBCHAIN = 0x030D;

        [DllImport("comctl32.dll", EntryPoint = "LoadIconWithScaleDown", CharSet = CharSet.Unicode)]
        internal static extern int LoadResIcon(IntPtr hMod, int name, int cx, int cy, out IntPtr phIcon);

        [DllImport("user32.dll")]
        internal static extern int DestroyIcon(IntPtr p);

        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SendMessage(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetClipboardViewer(IntPtr hwnd);

        [DllImport("user32.dll")]
        internal static extern int ChangeClipboardChain(IntPtr hwnd, IntPtr hwndNext);

        public static bool IsComCtlV6Loaded()
        {
            bool bRetVal = true;
            try
            {
                IntPtr hIcon;
                // The result code is ignored because only whether the call throws matters; any
                // icon returned is destroyed so its handle does not leak.
                LoadResIcon(IntPtr.Zero, 1, 64, 64, out hIcon);
                if (hIcon != IntPtr.Zero)
                {
                    DestroyIcon(hIcon);
                }
            }
            catch (Exception)
            {
                // Any exception, such as a missing entry point, reports version 6 as not loaded.
                bRetVal = false;
            }
            return bRetVal;
        }
    }
}
