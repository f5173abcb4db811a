using System;
using System.Runtime.InteropServices;

namespace Telmetra.Service.Interop
{
	/// <summary>
	/// The kernel32 handles of the upload manager: events and a mutex, unnamed unless a name is
	/// given. Under Mono imservice.exe.config maps kernel32 to stubs/win32.
	/// </summary>
	internal static class Win32
	{
		public const uint WAIT_OBJECT_0 = 0;
		public const uint WAIT_TIMEOUT = 258;

		[DllImport("kernel32.dll", EntryPoint = "CreateEventW", CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImport("kernel32.dll", EntryPoint = "CreateMutexW", CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

		[DllImport("kernel32.dll")]
		public static extern bool SetEvent(IntPtr hEvent);

		[DllImport("kernel32.dll")]
		public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

		[DllImport("kernel32.dll")]
		public static extern bool ReleaseMutex(IntPtr hMutex);

		[DllImport("kernel32.dll")]
		public static extern bool CloseHandle(IntPtr hObject);
	}
}
