using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Telmetra.Tests")]

namespace Telmetra.Backup
{
    /// <summary>
    /// imbackup.exe, started by the service: "{B15468D5-E854-4D30-A8BE-14DA6DAC93F9} /manual" or
    /// "/auto" runs an online backup, "{13378C74-9766-47F0-A7F6-FB47C21CC571} /ui" the restore of
    /// the files listed in Restore.dat. The exit code is the run's result.
    /// </summary>
    static class Program
    {
        const string BackupGuid = "{B15468D5-E854-4D30-A8BE-14DA6DAC93F9}";
        const string RestoreGuid = "{13378C74-9766-47F0-A7F6-FB47C21CC571}";

        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == BackupGuid && (args[1] == "/manual" || args[1] == "/auto"))
            {
                using (var engine = new OnlineBackup())
                {
                    engine.m_BackupType = (args[1] == "/auto") ? BackupType.Automatic : BackupType.Manual;
                    return engine.RunBackup();
                }
            }

            if (args.Length == 2 && args[0] == RestoreGuid && args[1] == "/ui")
            {
                using (var engine = new RestoreEngine())
                {
                    return engine.RunRestore();
                }
            }

            Console.WriteLine("Unknown command line");
            return -1;
        }
    }
}
