/*
 * Declares the enumerations the data layer shares for file-system items, backup sessions, abort
 * causes, notifications, logging, process results, UI, archive and item states, and engine
 * progress. Several enums give extra names to existing members, so two names can compare equal
 * because they hold one underlying value. Members without an explicit value count up from the one
 * before, so adding or reordering members shifts the numbers of every later member.
 */
namespace Telmetra.Data
{
    using System;

    /// <summary>
    /// New is 0, so a default or uninitialised FSItemStatus reads as New.
    /// </summary>
    public enum FSItemStatus
    {
        New = 0,
        Modified,
        Unchanged,
        BackedUp,
        Skipped,
        Deleted,
        Unknown
    }

    public enum FSItemType
    {
        Volume = 0,
        Folder,
        File,
        ReparsePoint
    }

    public enum SessionStatus
    {
        InProgress,
        Completed,
        Aborted,
        Uploaded,
        AbortedUploaded,
        Synced,
        Error,
        Unknown,
        All,
        /// <summary>
        /// Each alias takes its target's value, so Ended equals Completed (1) and Done equals
        /// Uploaded (3); All is 8, just after Unknown.
        /// </summary>
        Ended = Completed,
        Done = Uploaded
    }

    /// <summary>
    /// Negative values mark states that are unsupported or unknown; None is 0.
    /// </summary>
    public enum AbortCause
    {
        UnSupported = -2,
        Unknown = -1,
        /// <summary>
        /// The members after None count up from it, so NextBackupStarted is 1 and MaxDisconnectTime
        /// is 5.
        /// </summary>
        None,
        NextBackupStarted,
        UserAborted,
        UserDefinedTimeout,
        MaxRunTime,
        MaxDisconnectTime
    }

    public enum NotificationType
    {
        Success,
        Error,
        Information,
        Question,
        Warning,
        Trial,
        /// <summary>
        /// Failure is 1, the same value as Error, and compares equal to it.
        /// </summary>
        Failure = Error,
        Info = Information,
        Query = Question
    }

    public enum LogLevel
    {
        Disabled,
        Error,
        Warning,
        Informative,
        Verbose,
        Debug,
        /// <summary>
        /// Every message goes to the console and none to the file.
        /// </summary>
        CONSOLE_ONLY,
        /// <summary>
        /// Because several names share one value, converting such a value to text may yield any of
        /// its names.
        /// </summary>
        Info = Informative,
        LOGLEVEL_DEBUG = Debug,
        Debug_0 = Debug
    }

    public enum ProcessCodes
    {
        /// <summary>
        /// Unknown is 0, so a default ProcessCodes value means Unknown rather than Success (1).
        /// </summary>
        Unknown,
        Success,
        SystemException,
        FailedToOpenIpcChannel,
        FailedToGetAuthToken
    }

    public enum UIState
    {
        Normal,
        BackupProgressRunning,
        BackupProgressPaused,
        Settings,
        /// <summary>
        /// Sentinel one past the last real state, usable as a count or upper bound.
        /// </summary>
        UIStateMax = Settings + 1
    }

    public enum ArchStatus
    {
        Created,
        Uploaded,
        Synced
    }

    public enum ItemState
    {
        None,
        Receiving,
        Received,
        Copied,
        Faulty,
        /// <summary>
        /// ReadyForDownload is 0 like None, Modified is 3 like Copied, and Failed is 4 like Faulty.
        /// </summary>
        ReadyForDownload = None,
        Modified = Copied,
        Failed = Faulty
    }

    /// <summary>
    /// The trailing numbers are the ordinal values; inserting a member shifts every later value.
    /// </summary>
    public enum EngineState
    {
        TBI_ENG_NONE,                       // 0
        TBI_ENG_INITIALIZING,               // 1
        TBI_ENG_LOADINGDB,                  // 2
        TBI_ENG_CREATINGSHADOW,             // 3
        TBI_ENG_ESTIMATING,                 // 4
        TBI_ENG_CONNECTINGTOSERVER,         // 5
        TBI_ENG_UPDATINGSERVERPATHS,        // 6
        TBI_ENG_RUNNINGBACKUP,              // 7
        TBI_ENG_NOTHINGTOBACKUP,            // 8
        TBI_ENG_SAVINGDB,                   // 9
        TBI_ENG_SENDINGEMAIL,               // 10
        TBI_ENG_BACKUPENDED,                // 11
        TBI_ENG_ERROR,                      // 12
        TBI_ENG_PAUSED,                     // 13
        TBI_ENG_ABORTING,                   // 14
        TBI_ENG_ABORTED,                    // 15
        TBI_ENG_WAITINGBURNER,              // 16
        TBI_ENG_BURNINGDVD,                 // 17
        TBI_ENG_PREPARINGHASH,              // 18
        TBI_RENG_INITIALIZING,              // 19
        TBI_RENG_NOTHINGTORESTORE,          // 20
        TBI_RENG_CONNECTING,                // 21
        TBI_RENG_AUTHENTICATING,            // 22
        TBI_RENG_RESTORING,                 // 23
        TBI_RENG_RESTOREENDED,              // 24
        TBI_RENG_ERROR,                     // 25
    }
}
