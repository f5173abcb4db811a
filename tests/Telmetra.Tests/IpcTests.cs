using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using Telmetra.Lib;
using Xunit;

namespace Telmetra.Tests
{
    /// <summary>
    /// The shared block through IpcChannel. Every server channel is closed before its test ends,
    /// which removes the block, so no test leaves one behind.
    /// </summary>
    public class IpcTests
    {
        /// <summary>
        /// The other process: checks what the server wrote, writes back and exits with 0.
        /// </summary>
        private const string ClientSource = @"
class Client
{
    static int Main()
    {
        var ipc = new Telmetra.Lib.IpcChannel(false);
        if (ipc.Initialize() != 0)
            return 1;

        bool seen = ipc.License.ExpiryDate == ""2030-01-01"" &&
                    ipc.Engine.BackupProcessState == Telmetra.Lib.BackupProcessStates.PAUSED;

        ipc.Upload.StatusMessage = ""written by the client"";
        ipc.Backup.FilesToWrite  = 42;
        ipc.Close();
        return seen ? 0 : 2;
    }
}";

        [Fact]
        public void ServerAndClientInTwoProcessesSeeEachOthersWrites()
        {
            using (var server = new IpcChannel(true))
            {
                Assert.Equal(0, server.Initialize());
                server.License.ExpiryDate = "2030-01-01";
                server.Engine.BackupProcessState = BackupProcessStates.PAUSED;

                Assert.Equal(0, RunClientProcess());

                Assert.Equal("written by the client", server.Upload.StatusMessage);
                Assert.Equal(42, server.Backup.FilesToWrite);
            }
        }

        [Fact]
        public void ClientFailsUntilAServerExists()
        {
            using (var client = new IpcChannel(false))
            {
                Assert.NotEqual(0, client.Initialize());

                using (var server = new IpcChannel(true))
                {
                    Assert.Equal(0, server.Initialize());
                    Assert.Equal(0, client.Initialize());
                }
            }
        }

        [Fact]
        public void CloseTwiceAndTheFinalizerRunCleanly()
        {
            var server = new IpcChannel(true);
            Assert.Equal(0, server.Initialize());
            server.Close();
            // Compared, not printed: a view left over reads unmapped memory.
            Assert.True(server.Control == null && server.License == null);
            server.Close();
            AssertNoServer();

            // Made on a thread that has ended, so that no stack still refers to the channel.
            int result = -1;
            var thread = new Thread(() => result = new IpcChannel(true).Initialize());
            thread.Start();
            thread.Join();
            Assert.Equal(0, result);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            AssertNoServer();
        }

        private static void AssertNoServer()
        {
            using (var client = new IpcChannel(false))
            {
                Assert.NotEqual(0, client.Initialize());
            }
        }

        /// <summary>
        /// Compiles ClientSource into a temporary folder and runs it with mono, which finds
        /// Telmetra.Lib (its .config and the stand-in library beside it) through MONO_PATH.
        /// </summary>
        private static int RunClientProcess()
        {
            string libDir = Path.GetDirectoryName(typeof(IpcChannel).Assembly.Location);
            string tmpDir = Path.Combine(Path.GetTempPath(), "IpcTests." + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(tmpDir);
            try
            {
                var parameters = new CompilerParameters(
                    new[] { Path.Combine(libDir, "Telmetra.Lib.dll"), Path.Combine(libDir, "Telmetra.Data.dll") },
                    Path.Combine(tmpDir, "client.exe"));
                parameters.GenerateExecutable = true;
                parameters.TempFiles = new TempFileCollection(tmpDir);

                using (var provider = new CSharpCodeProvider())
                {
                    CompilerResults results = provider.CompileAssemblyFromSource(parameters, ClientSource);
                    Assert.False(results.Errors.HasErrors);
                }

                var start = new ProcessStartInfo("mono", "\"" + parameters.OutputAssembly + "\"");
                start.UseShellExecute = false;
                start.EnvironmentVariables["MONO_PATH"] = libDir;

                using (Process client = Process.Start(start))
                {
                    client.WaitForExit();
                    return client.ExitCode;
                }
            }
            finally
            {
                Directory.Delete(tmpDir, true);
            }
        }
    }
}
