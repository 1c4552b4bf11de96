/*
 * Win32 interop for IsWindow, which reports whether a handle still names an existing window.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviNo.Win32
{
    public static class User32
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);
    }
}
