/*
 * Exposes one shared memory block, which SharedMemory maps at exactly sizeof(_IM_IPC_PERF),
 * through small view classes that each keep a raw pointer to it and read or write its fields in
 * place. No view keeps a copy, so a value that one process writes through its view is what another
 * process reads on its next get. Booleans and enums cross the boundary as Int32 words. Strings go
 * through ShmString, which bounds each write to the buffer length declared in the struct. The two
 * Reset methods zero groups of fields so that a new engine or a new restore starts from the same
 * state as fresh memory.
 */
using System;
using System.Runtime.InteropServices;
using Telmetra.Data.WebApi;

namespace Telmetra.Lib
{
    /// <summary>
    /// The whole shared block, mapped at offset 0 by every program, so all of them must use this
    /// one definition. Zeroed memory reads as idle: flags are Int32 0/1, enums are stored as
    /// Int32, strings are zero-terminated UTF-16 buffers and BackupStartTime is DateTime.ToBinary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _IM_IPC_PERF
    {
        // ControlInfo
        public Int32        i4PauseBackup;
        public Int32        i4ResumeBackup;
        public Int32        i4AbortProcess;
        public Int32        i4LongTermDisconnected;

        // EngineInfo
        public Int32        i4EngineState;
        public Int32        i4BackupProcessState;
        public Int32        i4RestoreProcessState;

        // BackupInfo
        public Int32        i4ErrorCode;
        /// <summary>
        /// Offsets follow declaration order with natural alignment. The seven Int32 words above
        /// plus i4ErrorCode fill bytes 0 to 31, so i6TotalFiles starts on an 8-byte boundary at
        /// offset 32. Inserting, removing or reordering a field moves every later offset for all
        /// programs at once, and it also changes the size that SharedMemory maps.
        /// </summary>
        public Int64        i6TotalFiles;
        public Int64        i6TotalSize;
        public Int64        i6NewFiles;
        public Int64        i6NewSize;
        public Int64        i6FilesToWrite;
        public Int64        i6FilesToWriteDone;
        public Int64        i6FilesToWriteSize;
        public Int64        i6FilesToWriteSizeDone;
        public Int64        i6ActiveFileSize;
        public Int64        i6ActiveFileDone;
        public Int64        i6BackupStartTime;
        /// <summary>
        /// These fixed buffers hold UTF-16 chars, so 260 chars holds at most 259 chars of text plus
        /// the terminator. Each length declared here must match the size that the matching view
        /// passes to ShmString.Set.
        /// </summary>
        public fixed Char   szCurrentPath[260];
        public fixed Char   szCurrFileName[260];

        // UploadInfo
        public Int64        i6TotalBytesSent;
        public Int32        bUpdateMessage;
        public Int32        bIsServerError;
        public Int32        bSending;
        public Int32        i4TurboCount;
        public Int32        bUdtEnabled;
        public Int32        i4SnapshotSize;
        public Int32        i4SnapshotSizeDone;
        public fixed Char   szStatusMessage[256];

        // ShmLicense
        public Int64        i6Limit;
        public Int32        bTrial;
        public Int32        bHighSpeedAllowed;
        public Int32        bValid;
        public Int32        bPresent;
        public fixed Char   szExpiryDate[64];

        // RestoreInfo
        public Int32        i4RestErrorCode;
        /// <summary>
        /// Restore file counts are Int32, while the backup counts above are Int64, so the two
        /// groups have different ranges.
        /// </summary>
        public Int32        i4RestTotalFiles;
        public Int64        i6RestTotalSize;
        public Int32        i4RestFilesToDownload;
        public Int32        i4RestFilesRestored;
        public Int64        i6RestSizeToDownload;
        public Int64        i6RestSizeRestored;
        public Int32        i4RestFaultyFiles;
        public Int64        i6RestFaultySize;
        public Int64        i6RestActiveFileSize;
        public Int64        i6RestActiveFileDone;
        public fixed Char   szRestCurrFileName[260];

        // ABLInfo
        public Int32        i4AblActive;
        public Int32        i4AblRTT;
        public fixed Char   szAblPingServer[64];
    }

    /// <summary>
    /// Strings in the block: a value longer than the buffer is cut to fit its terminator.
    /// </summary>
    internal static unsafe class ShmString
    {
        public static string Get(Char* pBuffer)
        {
            // new string(char*) copies chars up to the first zero char, so a buffer that was never
            // written reads as the empty string.
            return new string(pBuffer);
        }

        /// <summary>
        /// Copies at most size - 1 chars and always writes a terminator after them. For size 64 and
        /// a 100-char value, chars 0 to 62 are copied and index 63 gets the zero. A null or empty
        /// value writes only the terminator at index 0.
        /// </summary>
        public static void Set(Char* pBuffer, int size, string value)
        {
            int i = 0;

            if (value != null)
            {
                for (; i < value.Length && i < size - 1; i++)
                    pBuffer[i] = value[i];
            }

            // i is where the copy stopped, so the terminator lands right after the last copied
            // char. Any longer text left in the buffer from before sits behind it, and Get never
            // reads it.
            pBuffer[i] = '\0';
        }
    }

    /// <summary>
    /// Requests from the service to the engine, which polls them.
    /// </summary>
    public unsafe class ControlInfo
    {
        /// <summary>
        /// Points into the mapped view, and the view object owns nothing. Using a view after the
        /// block is unmapped dereferences memory that is no longer mapped.
        /// </summary>
        private _IM_IPC_PERF* m_pStatus;

        public ControlInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public Int32 PauseBackup
        {
            get { return m_pStatus->i4PauseBackup; }
            set { m_pStatus->i4PauseBackup = value; }
        }

        public Int32 ResumeBackup
        {
            get { return m_pStatus->i4ResumeBackup; }
            set { m_pStatus->i4ResumeBackup = value; }
        }

        public Int32 AbortProcess
        {
            get { return m_pStatus->i4AbortProcess; }
            set { m_pStatus->i4AbortProcess = value; }
        }

        public Int32 LongTermDisconnected
        {
            get { return m_pStatus->i4LongTermDisconnected; }
            set { m_pStatus->i4LongTermDisconnected = value; }
        }

        /// <summary>
        /// Clears every request, before the service starts a new engine.
        /// </summary>
        public void Reset()
        {
            // Zero matches the state of a freshly created mapping, so a newly started engine sees
            // no pause, resume, abort or disconnect request left over from an earlier run.
            m_pStatus->i4PauseBackup          = 0;
            m_pStatus->i4ResumeBackup         = 0;
            m_pStatus->i4AbortProcess         = 0;
            m_pStatus->i4LongTermDisconnected = 0;
        }
    }

    public unsafe class EngineInfo
    {
        private _IM_IPC_PERF* m_pStatus;

        public EngineInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public EngineStates EngineState
        {
            // The cast does no checking, so a number that no member names comes back as that bare
            // number. Members that share a value, such as Idle and Off, all read back as the same
            // state.
            get { return (EngineStates)m_pStatus->i4EngineState; }
            set { m_pStatus->i4EngineState = (Int32)value; }
        }

        public BackupProcessStates BackupProcessState
        {
            // Zero reads as Off here, just as it does for EngineStates, so a block that was never
            // written shows both the engine and the backup as idle.
            get { return (BackupProcessStates)m_pStatus->i4BackupProcessState; }
            set { m_pStatus->i4BackupProcessState = (Int32)value; }
        }

        public RestoreProcessStates RestoreProcessState
        {
            get { return (RestoreProcessStates)m_pStatus->i4RestoreProcessState; }
            set { m_pStatus->i4RestoreProcessState = (Int32)value; }
        }
    }

    /// <summary>
    /// Progress of a backup, written by the engine.
    /// </summary>
    public unsafe class BackupInfo
    {
        private _IM_IPC_PERF* m_pStatus;

        public BackupInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public ErrorCodes ErrorCode
        {
            // The word is stored and returned as its raw Int32 value, and no check is made that it
            // names a member of ErrorCodes.
            get { return (ErrorCodes)m_pStatus->i4ErrorCode; }
            set { m_pStatus->i4ErrorCode = (Int32)value; }
        }

        public Int64 TotalFiles
        {
            get { return m_pStatus->i6TotalFiles; }
            set { m_pStatus->i6TotalFiles = value; }
        }

        public Int64 TotalSize
        {
            get { return m_pStatus->i6TotalSize; }
            set { m_pStatus->i6TotalSize = value; }
        }

        public Int64 NewFiles
        {
            get { return m_pStatus->i6NewFiles; }
            set { m_pStatus->i6NewFiles = value; }
        }

        public Int64 NewSize
        {
            get { return m_pStatus->i6NewSize; }
            set { m_pStatus->i6NewSize = value; }
        }

        public Int64 FilesToWrite
        {
            get { return m_pStatus->i6FilesToWrite; }
            set { m_pStatus->i6FilesToWrite = value; }
        }

        public Int64 FilesToWriteDone
        {
            get { return m_pStatus->i6FilesToWriteDone; }
            set { m_pStatus->i6FilesToWriteDone = value; }
        }

        public Int64 FilesToWriteSize
        {
            get { return m_pStatus->i6FilesToWriteSize; }
            set { m_pStatus->i6FilesToWriteSize = value; }
        }

        public Int64 FilesToWriteSizeDone
        {
            get { return m_pStatus->i6FilesToWriteSizeDone; }
            set { m_pStatus->i6FilesToWriteSizeDone = value; }
        }

        public Int64 ActiveFileSize
        {
            get { return m_pStatus->i6ActiveFileSize; }
            set { m_pStatus->i6ActiveFileSize = value; }
        }

        public Int64 ActiveFileDone
        {
            get { return m_pStatus->i6ActiveFileDone; }
            set { m_pStatus->i6ActiveFileDone = value; }
        }

        public DateTime BackupStartTime
        {
            // ToBinary keeps the Kind of the value. A local time is stored as its UTC instant and
            // read back in the reading process's local zone. The zeroed field reads as
            // DateTime.MinValue.
            get { return DateTime.FromBinary(m_pStatus->i6BackupStartTime); }
            set { m_pStatus->i6BackupStartTime = value.ToBinary(); }
        }

        public string CurrentPath
        {
            // Each get allocates a new string from the buffer. The 260 passed to Set is the length
            // of szCurrentPath, so at most 259 chars are kept.
            get { return ShmString.Get(m_pStatus->szCurrentPath); }
            set { ShmString.Set(m_pStatus->szCurrentPath, 260, value); }
        }

        public string CurrFileName
        {
            get { return ShmString.Get(m_pStatus->szCurrFileName); }
            set { ShmString.Set(m_pStatus->szCurrFileName, 260, value); }
        }
    }

    /// <summary>
    /// Upload state, written by the service's upload manager. It is also the progress sink of a
    /// snapshot upload.
    /// </summary>
    public unsafe class UploadInfo : ISnapshotProg
    {
        private _IM_IPC_PERF* m_pStatus;

        public UploadInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public Int64 TotalBytesSent
        {
            get { return m_pStatus->i6TotalBytesSent; }
            set { m_pStatus->i6TotalBytesSent = value; }
        }

        public string StatusMessage
        {
            get { return ShmString.Get(m_pStatus->szStatusMessage); }
            // 256 matches szStatusMessage, so a message keeps at most 255 chars, and any longer
            // message is cut off without any error.
            set { ShmString.Set(m_pStatus->szStatusMessage, 256, value); }
        }

        /// <summary>
        /// Set by the writer of StatusMessage; the window clears it once shown.
        /// </summary>
        public bool UpdateMessage
        {
            // Any nonzero word reads as true, and a write stores exactly 1 or 0. Every bool
            // property in these views follows this rule.
            get { return m_pStatus->bUpdateMessage != 0; }
            set { m_pStatus->bUpdateMessage = value ? 1 : 0; }
        }

        public bool IsServerError
        {
            get { return m_pStatus->bIsServerError != 0; }
            set { m_pStatus->bIsServerError = value ? 1 : 0; }
        }

        public bool Sending
        {
            get { return m_pStatus->bSending != 0; }
            set { m_pStatus->bSending = value ? 1 : 0; }
        }

        public Int32 TurboCount
        {
            get { return m_pStatus->i4TurboCount; }
            set { m_pStatus->i4TurboCount = value; }
        }

        public bool UdtEnabled
        {
            get { return m_pStatus->bUdtEnabled != 0; }
            set { m_pStatus->bUdtEnabled = value ? 1 : 0; }
        }

        public Int32 SnapshotSize
        {
            // Snapshot sizes are Int32, so they reach at most 2,147,483,647 bytes.
            get { return m_pStatus->i4SnapshotSize; }
            set { m_pStatus->i4SnapshotSize = value; }
        }

        public Int32 SnapshotSizeDone
        {
            get { return m_pStatus->i4SnapshotSizeDone; }
            set { m_pStatus->i4SnapshotSizeDone = value; }
        }

        /// <summary>
        /// szSent is the number of snapshot bytes sent so far.
        /// </summary>
        public void SnpProgUpdate(int szSent)
        {
            // Writes the same word that SnapshotSizeDone reads, so progress reported during a
            // snapshot upload shows through that property.
            m_pStatus->i4SnapshotSizeDone = szSent;
        }
    }

    /// <summary>
    /// The machine's licence, written by the service.
    /// </summary>
    public unsafe class ShmLicense
    {
        private _IM_IPC_PERF* m_pStatus;

        public ShmLicense(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public string ExpiryDate
        {
            get { return ShmString.Get(m_pStatus->szExpiryDate); }
            // 64 chars, so an expiry text keeps at most 63 chars.
            set { ShmString.Set(m_pStatus->szExpiryDate, 64, value); }
        }

        public bool Trial
        {
            get { return m_pStatus->bTrial != 0; }
            set { m_pStatus->bTrial = value ? 1 : 0; }
        }

        /// <summary>
        /// Storage limit in MB.
        /// </summary>
        public Int64 Limit
        {
            get { return m_pStatus->i6Limit; }
            set { m_pStatus->i6Limit = value; }
        }

        public bool HighSpeedAllowed
        {
            get { return m_pStatus->bHighSpeedAllowed != 0; }
            set { m_pStatus->bHighSpeedAllowed = value ? 1 : 0; }
        }

        public bool Valid
        {
            get { return m_pStatus->bValid != 0; }
            set { m_pStatus->bValid = value ? 1 : 0; }
        }

        /// <summary>
        /// False until the service has a licence to show, whether valid or not.
        /// </summary>
        public bool Present
        {
            get { return m_pStatus->bPresent != 0; }
            set { m_pStatus->bPresent = value ? 1 : 0; }
        }
    }

    /// <summary>
    /// Progress of a restore, written by the engine.
    /// </summary>
    public unsafe class RestoreInfo
    {
        private _IM_IPC_PERF* m_pStatus;

        public RestoreInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public ErrorCodes ErrorCode
        {
            // This word is separate from BackupInfo.ErrorCode, so a restore failure leaves the
            // backup's error code as it was.
            get { return (ErrorCodes)m_pStatus->i4RestErrorCode; }
            set { m_pStatus->i4RestErrorCode = (Int32)value; }
        }

        public Int32 TotalFiles
        {
            get { return m_pStatus->i4RestTotalFiles; }
            set { m_pStatus->i4RestTotalFiles = value; }
        }

        public Int64 TotalSize
        {
            get { return m_pStatus->i6RestTotalSize; }
            set { m_pStatus->i6RestTotalSize = value; }
        }

        public Int32 FilesToDownload
        {
            get { return m_pStatus->i4RestFilesToDownload; }
            set { m_pStatus->i4RestFilesToDownload = value; }
        }

        public Int64 SizeToDownload
        {
            get { return m_pStatus->i6RestSizeToDownload; }
            set { m_pStatus->i6RestSizeToDownload = value; }
        }

        public Int32 FilesRestored
        {
            get { return m_pStatus->i4RestFilesRestored; }
            set { m_pStatus->i4RestFilesRestored = value; }
        }

        public Int64 SizeRestored
        {
            get { return m_pStatus->i6RestSizeRestored; }
            set { m_pStatus->i6RestSizeRestored = value; }
        }

        public Int32 FaultyFiles
        {
            get { return m_pStatus->i4RestFaultyFiles; }
            set { m_pStatus->i4RestFaultyFiles = value; }
        }

        public Int64 FaultySize
        {
            get { return m_pStatus->i6RestFaultySize; }
            set { m_pStatus->i6RestFaultySize = value; }
        }

        public Int64 ActiveFileSize
        {
            get { return m_pStatus->i6RestActiveFileSize; }
            set { m_pStatus->i6RestActiveFileSize = value; }
        }

        public Int64 ActiveFileDone
        {
            get { return m_pStatus->i6RestActiveFileDone; }
            set { m_pStatus->i6RestActiveFileDone = value; }
        }

        public string CurrFileName
        {
            get { return ShmString.Get(m_pStatus->szRestCurrFileName); }
            set { ShmString.Set(m_pStatus->szRestCurrFileName, 260, value); }
        }

        /// <summary>
        /// Clears every field above, before a restore starts.
        /// </summary>
        public void Reset()
        {
            // Clears only the Rest fields. RestoreProcessState, which EngineInfo exposes, is left
            // as it is.
            m_pStatus->i4RestErrorCode       = 0;
            m_pStatus->i4RestTotalFiles      = 0;
            m_pStatus->i6RestTotalSize       = 0;
            m_pStatus->i4RestFilesToDownload = 0;
            m_pStatus->i6RestSizeToDownload  = 0;
            m_pStatus->i4RestFilesRestored   = 0;
            m_pStatus->i6RestSizeRestored    = 0;
            m_pStatus->i4RestFaultyFiles     = 0;
            m_pStatus->i6RestFaultySize      = 0;
            m_pStatus->i6RestActiveFileSize  = 0;
            m_pStatus->i6RestActiveFileDone  = 0;
            // Zeroing the first char is enough to clear the name, because Get stops there. The old
            // chars behind it stay in memory but are never read.
            m_pStatus->szRestCurrFileName[0] = '\0';
        }
    }

    /// <summary>
    /// Adaptive bandwidth limit, written by the service's upload manager.
    /// </summary>
    public unsafe class ABLInfo
    {
        private _IM_IPC_PERF* m_pStatus;

        public ABLInfo(_IM_IPC_PERF* pStatus)
        {
            m_pStatus = pStatus;
        }

        public Int32 Active
        {
            get { return m_pStatus->i4AblActive; }
            // Active is a raw Int32 word, not wrapped as a bool the way the UploadInfo flags are,
            // so callers see whatever number was written.
            set { m_pStatus->i4AblActive = value; }
        }

        public string PingServer
        {
            get { return ShmString.Get(m_pStatus->szAblPingServer); }
            // 64 chars, so a ping server name keeps at most 63 chars.
            set { ShmString.Set(m_pStatus->szAblPingServer, 64, value); }
        }

        /// <summary>
        /// Round-trip time of the last ping, in ms.
        /// </summary>
        public Int32 RTT
        {
            get { return m_pStatus->i4AblRTT; }
            set { m_pStatus->i4AblRTT = value; }
        }
    }
}
