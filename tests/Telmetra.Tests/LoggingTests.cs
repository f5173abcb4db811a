/*
 * Drives Logging directly on files inside a fresh DataFolder. The first test checks level
 * filtering, including the file, line and function form of LogDebug, and checks that the Disabled
 * switch drops a line and that Close can be called twice. The second test checks that Rotate moves
 * what was written so far to a ".old" file and goes on writing under the original name. It also
 * sends lines through the static Info and Error calls after SetSingleton.
 */
using System.IO;
using Telmetra.Data;
using Xunit;

namespace Telmetra.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void OnlyMessagesAtOrBelowTheLevelAreWritten()
        {
            using (var folder = new DataFolder())
            {
                string file = Path.Combine(folder.Path, "Logs", "test.log");
                var log = new Logging();
                // At Warning, the warn and error lines pass while debug and info lines are
                // dropped.
                log.Open(file, LogLevel.Warning);
                log.LogDebug("debug line");
                log.LogDebug("Engine.cpp", 12, "Run", "debug {0}", "form");
                log.LogInfo("info line");
                log.LogWarn("warn {0}", 1);
                log.LogError("error {0}", 2);
                // Set only after the error line, so only the later message is suppressed.
                log.Disabled = true;
                log.LogError("while disabled");
                log.Close();
                // A second Close must not throw.
                log.Close();

                string text = File.ReadAllText(file);
                Assert.Contains("warn 1", text);
                Assert.Contains("error 2", text);
                Assert.DoesNotContain("debug", text);
                Assert.DoesNotContain("info line", text);
                Assert.DoesNotContain("while disabled", text);
            }
        }

        [Fact]
        public void RotateKeepsThePreviousFileAndStartsAnew()
        {
            using (var folder = new DataFolder())
            {
                string file = Path.Combine(folder.Path, "imservice.log");
                var log = new Logging();
                log.Open(file, LogLevel.Debug);
                // The static Info and Error calls write to the registered log. It is reset to null
                // at the end so no later test writes into this folder after it is deleted.
                Logging.SetSingleton(log);
                Logging.Info("first run");
                // The size is above 0 only if the static call reached this file before rotation.
                Assert.True(log.LogFileSize() > 0);

                log.Rotate();
                Logging.Error("second run");
                log.Close();
                Logging.SetSingleton(null);

                Assert.Contains("first run", File.ReadAllText(file + ".old"));
                string text = File.ReadAllText(file);
                Assert.Contains("second run", text);
                Assert.DoesNotContain("first run", text);
            }
        }
    }
}
