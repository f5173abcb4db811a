using System;
using System.Runtime.InteropServices;

namespace Telmetra.Backup
{
    /// <summary>
    /// The kernel32 calls of the engine; under Mono imbackup.exe.config maps kernel32 to
    /// stubs/win32.
    /// </summary>
    static unsafe class NativeMethods
    {
        public const UInt32 EVENT_MODIFY_STATE = 0x0002;

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(void* hObject);

        /// <summary>
        /// Null when no process has created the event.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* OpenEventW(UInt32 dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetEvent(void* hEvent);
    }
}
