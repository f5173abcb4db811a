namespace Telmetra.Tray
{
    /// <summary>
    /// The age of the last backup as CheckBackupStatus sees it.
    /// </summary>
    public enum BackupStates
    {
        None,
        NeverRun,
        Normal,
        OverThreeDays,
        OverTwoWeeks,
    }
}
