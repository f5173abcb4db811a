using System;
using System.Collections.Generic;
using System.IO;

namespace Telmetra.Data.WebApi.Old
{
    /// <summary>
    /// The settings file of the earlier version (Settings.xml, root MachineSettings in the
    /// serializers' namespace), read only to migrate it into ClientSettings. The names and the
    /// defaults are those of the earlier registry settings; a missing element keeps its default.
    /// </summary>
    public class MachineSettings
    {
        public MachineSettings()
        {
            BackupFullSystem = true;
            RunAsSoonAsPossible = true;
            RepeateUnit = -1;
            RepeateNumber = -1;
            NextBackupStartTime = -1;
            MaxBackupStageSize = -1;
            DriveReadSpeed = 3;
            PeakTppSpeed = 100;
            NightTppSpeed = 100;
            BackupSources = new List<string>();
            ExcludePaths = new List<string>();
            ExcludeFiles = new List<string>();
            EmailRecipients = new List<string>();
        }

        public bool UseTpp { get; set; }
        public bool RunAsSoonAsPossible { get; set; }
        public bool BackupFullSystem { get; set; }

        /// <summary>
        /// The volumes selected for backup.
        /// </summary>
        public List<string> BackupSources { get; set; }
        public List<string> ExcludePaths { get; set; }
        public List<string> ExcludeFiles { get; set; }

        /// <summary>
        /// Each entry is "selected|name|email".
        /// </summary>
        public List<string> EmailRecipients { get; set; }
        public bool EnableEmailAlerts { get; set; }

        public bool EnableAutoBackup { get; set; }
        public int RepeateUnit { get; set; }
        public int RepeateNumber { get; set; }

        /// <summary>
        /// UTC FILETIME; -1 when none.
        /// </summary>
        public Int64 NextBackupStartTime { get; set; }

        /// <summary>
        /// In MB; -1 when none.
        /// </summary>
        public Int64 MaxBackupStageSize { get; set; }
        public int DriveReadSpeed { get; set; }
        public int PeakTppSpeed { get; set; }
        public int NightTppSpeed { get; set; }
        public bool EnableBackupTimeout { get; set; }
        public int BackupTimeoutIdx { get; set; }

        /// <summary>
        /// Null when the file cannot be read or parsed.
        /// </summary>
        public static MachineSettings LoadSettings(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    return Serializers.Deserialize<MachineSettings>(fs);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The settings as ClientSettings JSON. Values that mean "none" (-1) leave the ClientSettings
        /// default; the stage size goes from MB to bytes and the next start from FILETIME to Unix
        /// seconds. Only the selected e-mail recipients are taken.
        /// </summary>
        public string ToJson()
        {
            var settings = new ClientSettings
            {
                UseTpp = UseTpp,
                RunAsSoonAsPossible = RunAsSoonAsPossible,
                BackupFullSystem = BackupFullSystem,
                EnableEmailAlerts = EnableEmailAlerts,
                EnableAutoBackup = EnableAutoBackup,
                DriveReadSpeed = DriveReadSpeed,
                PeakTppSpeed = PeakTppSpeed,
                NightTppSpeed = NightTppSpeed,
                EnableBackupTimeout = EnableBackupTimeout,
                BackupTimeoutValue = BackupTimeoutIdx,
            };
            foreach (string source in BackupSources)
                settings.Volumes.Add(new Volume { MountPoint = source, SelectedForBackup = true });
            foreach (string path in ExcludePaths)
                settings.ExcludeFolders.Add(path);
            foreach (string file in ExcludeFiles)
                settings.ExcludeFiles.Add(file);
            foreach (string recipient in EmailRecipients)
            {
                string[] parts = recipient.Split('|');
                bool selected;
                if (parts.Length == 3 && bool.TryParse(parts[0], out selected) && selected && parts[1] != "" && parts[2] != "")
                    settings.EmailRecipients.Add(new EmailRecipient { Name = parts[1], Email = parts[2] });
            }
            if (RepeateUnit >= 0)
                settings.AutoBackupRepeateUnit = RepeateUnit;
            if (RepeateNumber >= 0)
                settings.AutoBackupRepeateNumber = RepeateNumber;
            if (NextBackupStartTime > 0)
                settings.NextBackupStartTime = new DateTimeOffset(DateTime.FromFileTimeUtc(NextBackupStartTime)).ToUnixTimeSeconds();
            if (MaxBackupStageSize > 0)
                settings.MaxBackupStageSize = MaxBackupStageSize * 1024 * 1024;
            return settings.Serialize();
        }
    }
}
