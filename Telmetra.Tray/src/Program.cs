using System;
using System.IO;
using System.Windows.Forms;

namespace Telmetra.Tray
{
    static class Program
    {
        /// <summary>
        /// One tray per user: the running one holds a lock on this file until it exits (a named
        /// mutex is not seen by other processes under Mono).
        /// </summary>
        static readonly string LockFile = Path.Combine(Path.GetTempPath(), "imtray.lock");

        [STAThread]
        static void Main()
        {
            var instanceLock = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                instanceLock.Lock(0, 1);
            }
            catch (IOException)
            {
                // Another tray is running.
                instanceLock.Dispose();
                return;
            }

            using (instanceLock)
            using (var form = new MainForm())
            {
                // The form stays hidden; the init thread waits for its handle. Under Mono a hidden
                // form handed to Application.Run never gets its timer's ticks, so the loop runs
                // without it and ends when the form closes.
                IntPtr handle = form.Handle;
                form.FormClosed += (s, e) => Application.ExitThread();
                Application.Run();
            }
        }
    }
}
