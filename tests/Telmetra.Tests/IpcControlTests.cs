/*
 * Checks the IPC control channel end to end. A Server hosts an IControl object and a Client
 * connects to it. Calls made through client.Control must reach that object with their arguments
 * and bring back its return codes. A second test runs with no server: Connect does not throw, the
 * first call throws an exception from System.ServiceModel, and disposing the client afterwards
 * does not throw.
 */
using System;
using System.Linq;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Xunit;

namespace Telmetra.Tests
{
    public class IpcControlTests
    {
        /// <summary>
        /// Keeps the settings it is given and returns fixed codes. StartOnlineBackup gives -11002
        /// only for a manual start, so the caller can tell which bool crossed the channel.
        /// RestoreTests derives from this class to hand out a token of its own.
        /// </summary>
        public class TestControl : IControl
        {
            public ClientSettings Saved;
            public string GetAuthToken() => "token";
            public int SaveSettings(ClientSettings settings) { Saved = settings; return 0; }
            public int StartOnlineBackup(bool bManual) => bManual ? -11002 : 0;
            public int StartDvdBackup() => -1;
            public int StartUsbBackup() => -1;
            public int PauseBackup() => 0;
            public int ResumeBackup() => 0;
            public int AbortBackup() => 0;
            public int StartRestore() => 0;
            public int PauseRestore() => -1;
            public int ResumeRestore() => -1;
            public int AbortRestore() => -1;
        }

        [Fact]
        public void ClientCallsReachTheHostedObject()
        {
            var control = new TestControl();
            var server = new Server(control);
            // Started before any client connects. It is stopped in finally, so a failed assertion
            // does not leave the endpoint hosted.
            server.Start();
            try
            {
                var settings = new ClientSettings();
                settings.ExcludeFolders.Add("/home/user/tmp");
                settings.Volumes.Add(new Volume { MountPoint = "/", SelectedForBackup = true });
                using (var client = new Client())
                {
                    client.Connect();
                    Assert.Equal(0, client.Control.SaveSettings(settings));
                    // The false case returns 0, so -11002 here proves that true reached the host.
                    Assert.Equal(-11002, client.Control.StartOnlineBackup(true));
                }
                // The caller's thread is left without an ambient transaction, so SQLite still opens.
                using (var folder = new DataFolder())
                {
                    var db = new SyncDb();
                    Assert.True(db.OpenDb());
                    db.CloseDb();
                }
                // Checked after the client is gone: Saved holds the object the host received, so
                // both lists must have crossed with their contents.
                Assert.Equal(new[] { "/home/user/tmp" }, control.Saved.ExcludeFolders.ToArray());
                Assert.Equal("/", control.Saved.Volumes.Single().MountPoint);
                Assert.True(control.Saved.Volumes.Single().SelectedForBackup);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ACallWithoutServiceThrowsAndCloseDoesNot()
        {
            // No Server is started in this test, so the endpoint has nothing behind it.
            using (var client = new Client())
            {
                client.Connect();
                // The callers catch Exception; this is WCF's EndpointNotFoundException.
                var ex = Record.Exception(() => client.Control.GetAuthToken());
                // Only the namespace prefix is checked, so any System.ServiceModel exception type
                // passes.
                Assert.StartsWith("System.ServiceModel.", ex.GetType().FullName);
            }
        }
    }
}
