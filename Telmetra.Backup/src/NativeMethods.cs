using System;
using System.Runtime.InteropServices;

namespace Telmetra.Backup
{
    /// <summary>
    /// The C runtime and kernel32 helpers of the engine. Buffers given to delete come from
    /// Marshal.AllocHGlobal; under Mono imbackup.exe.config maps kernel32 to stubs/win32.
    /// </summary>
    static unsafe class NativeMethods
    {
        public const UInt32 EVENT_MODIFY_STATE = 0x0002;

        /// <summary>
        /// Seconds since the Unix epoch. The argument is the C call's timer pointer, passed as 0.
        /// </summary>
        public static Int64 _time64(Int64 timer)
        {
            return Lib.Utilities.CurrentTime();
        }

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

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
