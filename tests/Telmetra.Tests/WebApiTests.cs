using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telmetra.Tests
{
    /// <summary>
    /// The BackupCloud stand-in on port 443: the one that .ci/run started, or else one of its own on
    /// a throwaway data folder, stopped at the end. stubs/BackupCloud/setup.sh must have set the
    /// machine up.
    /// </summary>
    public sealed class BackupCloudServer : IDisposable
    {
        readonly Process m_Process;
        readonly string m_Data;

        public BackupCloudServer()
        {
            if (Listening())
                return;
            m_Data = Path.Combine(Path.GetTempPath(), "backupcloud-tests-" + Guid.NewGuid().ToString("N"));
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin", "BackupCloud.exe"));
            m_Process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", exe, m_Data)) { UseShellExecute = false });
            for (int i = 0; i < 100 && !Listening(); i++)
                Thread.Sleep(100);
        }

        static bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, 443);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (m_Process == null)
                return;
            m_Process.Kill();
            m_Process.WaitForExit();
            try { Directory.Delete(m_Data, true); } catch (Exception) { }
        }
    }
}
