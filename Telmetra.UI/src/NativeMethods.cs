using System;
using System.Runtime.InteropServices;

namespace Telmetra.UI
{
    /// <summary>
    /// The user32 calls with which a second copy of the window brings the first one to the front.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);
    }

    /// <summary>
    /// The nCmdShow values of ShowWindow.
    /// </summary>
    internal enum WindowShowStyle
    {
        /// <summary>
        /// SW_RESTORE: shows the window at its former size and place, also when minimized.
        /// </summary>
        Restore = 9
    }
}
