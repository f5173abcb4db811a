namespace Telmetra.Backup
{
    /// <summary>
    /// The medium an engine backs up to. OnlineBackup sets BACKUP and the backup name is built
    /// from ONLINE: they are one engine, so the names share a value.
    /// </summary>
    enum EngineType
    {
        BACKUP,
        ONLINE = BACKUP,
        USBSTICK
    }

    /// <summary>
    /// How a backup was started: by the schedule (/auto) or by the user (/manual).
    /// </summary>
    enum BackupType
    {
        Manual,
        Automatic
    }
}
