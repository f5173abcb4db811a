using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Telmetra.Data
{
    /// <summary>
    /// The machine's backup settings. Stored as JSON in sync.db (Info key ClientSettings), sent to
    /// and read from the server, and handed to the service over IControl.SaveSettings.
    /// </summary>
    public class ClientSettings
    {
        public ClientSettings()
        {
            Volumes = new ObservableCollection<Volume>();
            EmailRecipients = new ObservableCollection<EmailRecipient>();
            ExcludeFolders = new ObservableCollection<string>();
            ExcludeFileTypes = new ObservableCollection<string>();
            ExcludeFiles = new ObservableCollection<string>();
            PeakTppSpeed = 100;
            NightTppSpeed = 100;
            MaxBackupStageSize = 2L * 1024 * 1024 * 1024;
            GlobalLogLevel = LogLevel.Error;
        }

        public ObservableCollection<Volume> Volumes { get; set; }
        public ObservableCollection<EmailRecipient> EmailRecipients { get; set; }
        public ObservableCollection<string> ExcludeFolders { get; set; }
        public ObservableCollection<string> ExcludeFileTypes { get; set; }
        public ObservableCollection<string> ExcludeFiles { get; set; }

        public bool BackupFullSystem { get; set; }
        public bool EnableAutoBackup { get; set; }
        public bool RunAsSoonAsPossible { get; set; }

        /// <summary>
        /// Unix seconds of the next scheduled backup.
        /// </summary>
        public long NextBackupStartTime { get; set; }

        /// <summary>
        /// Unit of the repeat: 0 hours, 1 days, 2 weeks, 3 months.
        /// </summary>
        public int AutoBackupRepeateUnit { get; set; }
        public int AutoBackupRepeateNumber { get; set; }

        public bool EnableBackupTimeout { get; set; }
        public int BackupTimeoutValue { get; set; }
        public int DriveReadSpeed { get; set; }
        public long MaxBackupStageSize { get; set; }

        /// <summary>
        /// Upload speeds in percent of the full speed, by day (peak) and by night.
        /// </summary>
        public bool UseTpp { get; set; }
        public int PeakTppSpeed { get; set; }
        public int NightTppSpeed { get; set; }

        public bool EnableABL { get; set; }
        public bool EnableABLLogs { get; set; }
        public string ABLMaxRTT { get; set; }

        public bool EnableEmailAlerts { get; set; }
        public bool JoinIIP { get; set; }
        public LogLevel GlobalLogLevel { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static ClientSettings Deserialize(string ser)
        {
            return JsonConvert.DeserializeObject<ClientSettings>(ser, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    /// <summary>
    /// A volume of the machine, as the settings select it and the snapshot records it.
    /// </summary>
    public class Volume : INotifyPropertyChanged
    {
        private bool m_SelectedForBackup;

        public event PropertyChangedEventHandler PropertyChanged;

        public string MountPoint { get; set; }
        public string Label { get; set; }
        public ulong VolumeSize { get; set; }
        public ulong FreeSpace { get; set; }

        public bool SelectedForBackup
        {
            get { return m_SelectedForBackup; }
            set
            {
                m_SelectedForBackup = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedForBackup"));
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Label) ? MountPoint : string.Format("{0} ({1})", MountPoint, Label);
        }
    }

    public class EmailRecipient
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
