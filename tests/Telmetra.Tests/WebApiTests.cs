using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Xunit;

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

    public class WebApiTests
    {
        [Fact]
        public void TheOldSettingsFileBecomesClientSettings()
        {
            using (var folder = new DataFolder())
            {
                long fileTime = DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime.ToFileTimeUtc();
                File.WriteAllText(PathUtils.SettingsFilePath,
                    "<MachineSettings xmlns=\"http://www.schemas.example\">" +
                    "<BackupFullSystem>false</BackupFullSystem>" +
                    "<BackupSources><string>C:\\</string></BackupSources>" +
                    "<EmailRecipients><string>true|Ann|ann@example.org</string><string>false|Bob|bob@example.org</string></EmailRecipients>" +
                    "<EnableAutoBackup>true</EnableAutoBackup><RepeateUnit>1</RepeateUnit>" +
                    "<NextBackupStartTime>" + fileTime + "</NextBackupStartTime>" +
                    "<MaxBackupStageSize>512</MaxBackupStageSize>" +
                    "</MachineSettings>");

                ClientSettings settings = ClientSettings.Deserialize(Telmetra.Data.WebApi.Old.MachineSettings.LoadSettings(PathUtils.SettingsFilePath).ToJson());

                Assert.False(settings.BackupFullSystem);
                Assert.True(settings.RunAsSoonAsPossible);
                Assert.Equal(@"C:\", settings.Volumes.Single(v => v.SelectedForBackup).MountPoint);
                Assert.Equal("ann@example.org", settings.EmailRecipients.Single().Email);
                Assert.True(settings.EnableAutoBackup);
                Assert.Equal(1, settings.AutoBackupRepeateUnit);
                Assert.Equal(0, settings.AutoBackupRepeateNumber);
                Assert.Equal(1700000000, settings.NextBackupStartTime);
                Assert.Equal(512L * 1024 * 1024, settings.MaxBackupStageSize);

                File.WriteAllText(PathUtils.SettingsFilePath, "not xml");
                Assert.Null(Telmetra.Data.WebApi.Old.MachineSettings.LoadSettings(PathUtils.SettingsFilePath));
            }
        }
    }
}
