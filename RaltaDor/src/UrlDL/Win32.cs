/*
 * Declares three Windows API imports: loading a scaled icon from a module, finding the clipboard
 * owner's window, and reading a window's thread and process id.
 */
using System;
using System.Runtime.InteropServices;

namespace UrlDL
{
    static class Win32
    {
        [DllImport("comctl32.dll", EntryPoint = "LoadIconWithScaleDown", CharSet = CharSet.Unicode)]
        internal static extern int LoadResIcon(IntPtr hMod, IntPtr name, int cx, int cy, out IntPtr phIcon);

        [DllImport("user32.dll", EntryPoint = "GetClipboardOwner", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetClipboardOwner();

        /// <summary>
        /// Returns the thread id; the process id comes back through the ref argument.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", CharSet = CharSet.Unicode)]
        internal static extern UInt32 GetWindowThreadProcessId( IntPtr hwnd, ref UInt32 processId );    
    }
}
