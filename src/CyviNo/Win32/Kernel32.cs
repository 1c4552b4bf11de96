/*
 * P/Invoke declarations for kernel32 calls that read and set the process and thread error modes,
 * create, attach and free a console, and read or replace the standard input, output and error
 * handles. Functions marked SetLastError let callers read the Win32 error code through
 * Marshal.GetLastWin32Error after a failing return.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace CyviNo.Win32
{
    public static class Kernel32
    {
        #region SetErrorModeFlags

        /// <summary>
        /// Flags enum, so modes combine with bitwise OR; SYSTEM_DEFAULT is zero and sets none of
        /// them.
        /// </summary>
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        #endregion

        // Retrieves the "SetErrorModeFlags"
        [DllImport("Kernel32.dll")]
        public static extern ErrorModes GetErrorMode();
        
        // Sets the "SetErrorModeFlags"
        [DllImport("Kernel32.dll")]
        public static extern uint SetErrorMode(ErrorModes uMode);

        // Sets the "SetErrorModeFlags" for the specified thread
        [DllImport("Kernel32.dll")]
        public static extern bool SetThreadErrorMode(ErrorModes dwNewMode, out ErrorModes lpOldMode);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();

        /// <summary>
        /// Under the Win32 API, passing -1 as dwProcessId attaches to the parent process's console
        /// instead of a specific process.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(Int32 dwProcessId);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool FreeConsole();

        public enum StandardHandle : uint
        {
            /// <summary>
            /// Win32 defines these handles as -10, -11 and -12 in a DWORD, and the unchecked casts
            /// wrap them to 0xFFFFFFF6, 0xFFFFFFF5 and 0xFFFFFFF4 so they fit a uint enum.
            /// </summary>
            Input = unchecked((UInt32)(-10)),
            Output = unchecked((UInt32)(-11)),
            Error = unchecked((UInt32)(-12))
        }

        public enum FileType : uint
        {
            Unknown = 0x0000,
            Disk = 0x0001,
            Char = 0x0002,
            Pipe = 0x0003,
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(StandardHandle nStdHandle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetStdHandle(StandardHandle nStdHandle, IntPtr handle);

        /// <summary>
        /// Reports whether a handle refers to a disk file, a character device such as a console, or
        /// a pipe; Unknown is also returned on failure, with the cause in the last Win32 error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern FileType GetFileType(IntPtr handle);
        
    }
}
