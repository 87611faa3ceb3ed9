/*
 * Declares the Windows Shell taskbar interop types: progress state flags, the thumbnail toolbar
 * button mask, button flags and button struct, and the ITaskbarList3 COM interface. The interface
 * methods must stay in exactly this order, because COM calls are made by slot position. The first
 * six come from its base interfaces and are flattened in ahead of its own methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace UrlDL
{
    enum TBPFLAG
    {
        /// <summary>
        /// Values for SetProgressState: NOPROGRESS clears the bar, while INDETERMINATE shows motion
        /// with no ratio instead of the value set through SetProgressValue.
        /// </summary>
        TBPF_NOPROGRESS = 0,
        TBPF_INDETERMINATE = 0x1,
        TBPF_NORMAL = 0x2,
        TBPF_ERROR = 0x4,
        TBPF_PAUSED = 0x8,
    }

    enum THUMBBUTTONMASK
    {
        /// <summary>
        /// Mask bits say which THUMBBUTTON fields are valid; for example, THB_ICON | THB_TOOLTIP =
        /// 0x6 means only hIcon and szTip are read.
        /// </summary>
        THB_BITMAP  = 0x1,
        THB_ICON    = 0x2,
        THB_TOOLTIP = 0x4,
        THB_FLAGS   = 0x8
    }

    enum THUMBBUTTONFLAGS
    {
        THBF_ENABLED        = 0,
        THBF_DISABLED       = 0x1,       
        THBF_DISMISSONCLICK = 0x2,
        THBF_NOBACKGROUND   = 0x4,
        THBF_HIDDEN         = 0x8,
        THBF_NONINTERACTIVE = 0x10
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order so they line up with the native
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    struct THUMBBUTTON
    {
        private THUMBBUTTONMASK dwMask;
        private uint iId;
        private uint iBitmap;
        private IntPtr hIcon;
        [MarshalAs(UnmanagedType.LPWStr)]
        private char[] szTip;
        private THUMBBUTTONFLAGS dwFlags;
    }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITaskbarList3
    {
        int HrInit();
        int AddTab(IntPtr hwnd);
        int DeleteTab(IntPtr hwnd);
        int ActivateTab(IntPtr hwnd);
        int SetActiveAlt(IntPtr hwnd);
        int MarkFullscreenWindow(IntPtr hwnd, int fFullscreen);
        /// <summary>
        /// The bar fills by ullCompleted / ullTotal, so 50 of 200 shows a quarter.
        /// </summary>
        int SetProgressValue(IntPtr hwnd, UInt64 ullCompleted, UInt64 ullTotal);
        int SetProgressState(IntPtr hwnd, TBPFLAG tbpFlags);
        int RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);
        int UnregisterTab(IntPtr hwndTab);
        int SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
        int SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, int dwReserved);
        int ThumbBarAddButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON pButton);
        int ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON pButton);
        int ThumbBarSetImageList(IntPtr hwnd,IntPtr himl);
        int SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        int SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip);
        int SetThumbnailClip(IntPtr hwnd, IntPtr prcClip);
    }
}
