/*
 * Runs the shared part of a backup: it sets up logging and local databases, agrees a block size
 * with the server, opens and closes a server backup session, takes volume shadow copies and builds
 * the exclusion rules used to filter files. All steps share state through the public m_ fields and
 * return 0 on success and a negative value on failure, usually after setting
 * m_IpcChannel.Backup.ErrorCode. InitializeLevel0 creates m_BackupLog and the databases that later
 * steps use, and CheckBlockSize sets m_dwBlockSize, which InitializeBase divides by. Subclasses
 * supply Initialize, DoPostBackupStuff, CheckAndWaitForStageFree and SendSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;

namespace Telmetra.Backup {
abstract unsafe partial class BackupEngine : IDisposable {
    /// <summary>
    /// Win32 VirtualAlloc, used only by InitializeBase for the block hash cache. The three
    /// constants are the standard flags that reserve and commit read/write pages in one call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, UInt32 flAllocationType, UInt32 flProtect);
    private const UInt32 MEM_COMMIT = 0x1000;
    private const UInt32 MEM_RESERVE = 0x2000;
    private const UInt32 PAGE_READWRITE = 0x04;

    /// <summary>
    /// Sets pointer and service fields to null and allocates the 32-byte unmanaged m_EmptyFileHash,
    /// which _Destroy frees. It then opens imbackup.log in the data folder at debug level, rotates
    /// it and registers it as the logging singleton, so logging works before any Initialize step
    /// has run.
    /// </summary>
    public unsafe BackupEngine() {
        m_FileBlockHashCache = null;
        m_tBackupStartTime = 0L;
        m_bAbortProcess = false;
        m_bLongTermDisconnectNotifDone = false;

        m_EmptyFileHash = (Byte*)Marshal.AllocHGlobal(32);
        m_BlankHash256 = new Byte[32];
        m_VssHelper = null;
        m_BackupWriter = null;
        m_SyncDb = null;
        m_BwMachineClient = null;
        m_ClientDb = null;
        m_AbortCause = AbortCause.Unknown;
        m_SnapshotFileSet = new SortedSet<String>();
        m_ReparsePoints = new List<ReparsePoint>();

        m_Logger = new Logging();
        String s = String.Format("{0}\\imbackup.log", PathUtils.TelmetraDataPath);
        m_Logger.Open(s, LogLevel.LOGLEVEL_DEBUG);
        m_Logger.Rotate();
        Logging.SetSingleton(m_Logger);
        m_Logger.LogDebug("BackupEngine.cpp", 44, "Telmetra::Backup::BackupEngine::BackupEngine", "BackupEngine object created");
    }
    private void _DestructorImpl() {
        _Destroy();
    }
    /// <summary>
    /// Frees the empty-file hash, closes the IPC channel and the process log, and closes the debug
    /// logger last. Each freed member is set to null, so a second call skips it, while
    /// m_Logger.Close runs on every call.
    /// </summary>
    private unsafe void _Destroy() {
        if (m_EmptyFileHash != null) {
            Marshal.FreeHGlobal((IntPtr)m_EmptyFileHash);
            m_EmptyFileHash = null;
        }
        if (m_IpcChannel != null) {
            m_IpcChannel.Close();
            m_IpcChannel.Dispose();
            m_IpcChannel = null;
        }
        if (m_BackupLog != null) {
            m_BackupLog.Close();
            m_BackupLog.Dispose();
            m_BackupLog = null;
        }
        m_Logger.Close();
    }

    /// <summary>
    /// Deletes leftover Snapshot_*.dat files and names a new snapshot file stamped yyMMddHHmmss. A
    /// delete that throws, for example on a locked file, is ignored. The hash cache is allocated
    /// only while m_FileBlockHashCache is null, so later calls reuse it.
    /// </summary>
    public unsafe int InitializeBase() {
        m_SkippedFiles = new List<FSItem>();
        foreach (String path in Directory.EnumerateFiles(PathUtils.TelmetraDataPath, "Snapshot_*.dat")) {
            try {
                File.Delete(path);
            } catch (Exception) {
            }
        }
        m_SnapshotFileName = String.Format("{0}\\Snapshot_{1}.dat", PathUtils.TelmetraDataPath, DateTime.Now.ToString("yyMMddHHmmss")).Replace('\\', Path.DirectorySeparatorChar);
        if (File.Exists(m_SnapshotFileName)) {
            File.Delete(m_SnapshotFileName);
        }
        if (m_FileBlockHashCache == null) {
            // Gives one 32-byte slot per block of the largest file, plus one for a final partial
            // block. Example: m_MaxFileSize 1,048,576 with m_dwBlockSize 4096 gives 256 + 1 = 257
            // slots, or 8,224 bytes. m_dwBlockSize must be nonzero here.
            UInt64 size = (UInt64)(m_MaxFileSize / (Int64)m_dwBlockSize + 1L) * 32ul;
            void* buffer = VirtualAlloc(IntPtr.Zero, (UIntPtr)size, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE).ToPointer();
            // VirtualAlloc returns zero on failure. The failure message goes to m_BackupLog, which
            // InitializeLevel0 creates.
            if ((m_FileBlockHashCache = (Byte*)buffer) == null) {
                m_BackupLog.Log("Unable to allocate memory for hash cache.");
                return -1;
            }
        }
        return 0;
    }
    protected abstract int Initialize();
    protected abstract int DoPostBackupStuff();
    protected abstract int CheckAndWaitForStageFree(bool bLast);
    protected abstract int SendSnapshot();

    /// <summary>
    /// Returns -4 when the IPC channel cannot be set up. Templates sync only with a license that is
    /// both present and valid. Otherwise the engine reports SESSION_NOT_STARTAED, moves to the
    /// authenticating state and returns -1.
    /// </summary>
    public int RunTemplSync() {
        if (InitializeIpc() < 0) {
            return -4;
        }
        if (m_IpcChannel.License.Present && m_IpcChannel.License.Valid) {
            return SyncTemplates_Internal();
        } else {
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.SESSION_NOT_STARTAED; //-2999;
            m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.BP_STATE_AUTHENTICATING;
            return -1;
        }
    }

    /// <summary>
    /// Removes the shadow copies first, then closes the dedupe and session databases. The session
    /// database is closed before its file is deleted, because Windows will not delete an open file.
    /// A failed delete is only logged. The process log is closed last, so the earlier steps can
    /// still write to it.
    /// </summary>
    private void DoCleanUp() {
        if (m_VssHelper != null) {
            m_BackupLog.Log("Removing volume shadow copies");
            m_VssHelper.DeleteShadowCopies();
            m_VssHelper = null;
        }
        m_ClientDb.CloseDatabase();
        m_SessionDb.Close();
        m_SessionDb = null;
        try {
            File.Delete(m_SessionDbFileName);
        } catch (Exception ex) {
            m_Logger.LogDebug("BackupEngine.cpp", 2192, "Telmetra::Backup::BackupEngine::DoCleanUp", "Error deleting session db, {0}", ex);
        }
        m_BackupLog.Log("Closing Log");
        m_BackupLog.Close();
    }
    /// <summary>
    /// Prepares a run. It creates statistics, the throttle and timeout settings, the process log
    /// with a header, the unmanaged work buffers, the dedupe database and the session database, and
    /// it caches Windows folder roots. It returns -1 with an error code if either database fails to
    /// open.
    /// </summary>
    unsafe private int InitializeLevel0() {
        m_Stats = new LocalStats();
        // Maps drive read speed 0, 1 and 2 to waits of 5, 2 and 1. Any other value stores -1.
        switch (m_Settings.DriveReadSpeed) {
            case 0: {
                m_DiskReadWait = 5;
                break;
            }
            case 1: {
                m_DiskReadWait = 2;
                break;
            }
            case 2: {
                m_DiskReadWait = 1;
                break;
            }
            default: {
                m_DiskReadWait = -1;
                break;
            }
        }
        m_bEnableBackupTimeout = m_Settings.EnableBackupTimeout == true;
        if (m_bEnableBackupTimeout) {
            // The setting counts from zero, so a value of 0 gives 3600 and a value of 2 gives
            // 10800. Disabling the timeout stores -1.
            m_tBackupTimeout = (m_Settings.BackupTimeoutValue + 1) * 3600;
        } else {
            m_tBackupTimeout = -1;
        }
        m_tBackupStartTime = Lib.Utilities.CurrentTime();
        m_bFirstBackupDone = m_SyncDb.FirstBackupCompleted;
        String logsFolder = String.Concat(PathUtils.TelmetraDataPath, "\\Logs");
        if (!Directory.Exists(logsFolder)) {
            Directory.CreateDirectory(logsFolder);
        } 
        String sLogFileName = String.Format("{0}\\Logs\\Telmetra.log", PathUtils.TelmetraDataPath);
        m_BackupLog = new ProcessLog(m_EngineType, sLogFileName);
        m_BackupLog.LogEx("Telmetra Version: ");
        m_BackupLog.LogEx(typeof(BackupEngine).Assembly.GetName().Version.ToString());
        m_BackupLog.LogEx("\nBackup Type: ");
        m_BackupLog.LogEx((m_BackupType == BackupType.Automatic) ? "Automatic" : "Manual");
        m_BackupLog.LogEx("\nStart Time: ");
        m_BackupLog.Log("\n");
        // Two 64 KiB path buffers, which hold 32,768 UTF-16 chars each, and a 16 MiB read buffer,
        // all unmanaged.
        m_CompletePath = (Char*)Marshal.AllocHGlobal(0x10000);
        m_CompletePath2 = (Char*)Marshal.AllocHGlobal(0x10000);
        m_ReadBuffer = (Byte*)Marshal.AllocHGlobal(0x1000000);
        m_ClientDb = new ClientDbV7();
        if (m_ClientDb.OpenDatabase(false) < 0) {
            m_BackupLog.Log("Error opening dedupe database");
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.BACKUP_FAILED; //-2996;
            return -1;
        }
        m_BackupLog.Log("Dedupe Db opened");
        // Old ses_*.db files are deleted first. A file that cannot be deleted is skipped silently.
        foreach (String s in Directory.EnumerateFiles(PathUtils.TelmetraDbPath, "ses_*.db")) {
            try {
                File.Delete(s);
            } catch (Exception) {
            }
        }
        // Reuses the database file recorded for the last session when one exists and has a name.
        // Otherwise it falls back to LastSession.db in the database folder.
        if (m_SyncDb.LastBackupSession() != null) {
            m_SessionDbFileName = m_SyncDb.LastBackupSessionDbFile;
            if (m_SessionDbFileName == null) {
                m_SessionDbFileName = String.Format("{0}\\LastSession.db", PathUtils.TelmetraDbPath).Replace('\\', Path.DirectorySeparatorChar);
            }
        } else {
            m_SessionDbFileName = String.Format("{0}\\LastSession.db", PathUtils.TelmetraDbPath).Replace('\\', Path.DirectorySeparatorChar);
        }
        m_SessionDb = new SessionDb(m_SessionDbFileName);
        // The file name is saved to SyncDb only after Open succeeds. A failure sets DB_NOT_OPENED
        // and returns -1.
        try {
            m_SessionDb.Open();
            m_SyncDb.LastBackupSessionDbFile = m_SessionDbFileName;
        }  catch (Exception ex) {
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.DB_NOT_OPENED; //-1999;
            m_Logger.LogDebug("BackupEngine.cpp", 202, "Telmetra::Backup::BackupEngine::InitializeLevel0", "Error opening session db, {0}", ex);
            return -1;
        }
        m_TemplateRoots = new List<String>();
        m_WindowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        m_ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Left null in a 32-bit process, and CanItBeTemplateFile checks it for null.
        m_ProgramFilesX86 = (IntPtr.Size == 8) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) : null;
        m_SoftwareDistribution = String.Format("{0}\\SoftwareDistribution\\DataStore", m_WindowsRoot);
        // Stored in lower case because IsCriticalFile lower-cases the path it tests before
        // comparing.
        m_System32Root = String.Format("{0}\\System32", m_WindowsRoot).ToLower();
        m_SystemConfigRoot = String.Format("{0}\\System32\\config", m_WindowsRoot).ToLower();
        return 0;
    }
    /// <summary>
    /// Asks the server to start a session and stores the returned ticket. A session the server
    /// reports as already in progress is resumed instead. Returns 0 when a ticket is held and -1
    /// otherwise.
    /// </summary>
    private int StartBackupSession() {
        StartBackupResp resp;
        var req = new StartBackupReq {
            BackupType = (m_BackupType == BackupType.Automatic) ? "Scheduled" : "Manual",
            StartSeq = Settings.ImaSeq
        };
        // Random.Next(65, 0x5B) yields char codes 65 to 90, so the prefix is three capital letters
        // A to Z. The seed is the tick count cast to int.
        Random random = new Random((int)DateTime.Now.Ticks);
        m_SessionPrefix = String.Format("{0}{1}{2}",
            (char)random.Next(65, 0x5B), (char)random.Next(65, 0x5B), (char)random.Next(65, 0x5B));
        DateTime now = DateTime.Now;
        String type = (m_EngineType == EngineType.ONLINE) ? "Online Backup" : ((m_EngineType == EngineType.USBSTICK) ? "USB Backup" : "DVD Backup");
        String startType = (m_BackupType == BackupType.Automatic) ? "Automatic" : "Manual";

        // Combines start type, engine kind and the current local time, for example "Manual Online
        // Backup " followed by the time in the current culture's format.
        m_BackupName = String.Format("{0} {1} {2}", startType, type, now);
        req.SessionCode = m_SessionPrefix;
        req.BackupName = m_BackupName;
        req.ClientVersion = Lib.Utilities.GetApplicationVersion();

        int tryCount = 0;
        while (true) {
            resp = m_BwMachineClient.StartBackup(req);
            if (resp.Status == "Ok") {
                m_BackupTicket = resp.BackupTicket;
                // SyncDb records a session only for a fresh start. The resume path below takes the
                // ticket without calling StartSession.
                m_SyncDb.StartSession(m_BackupTicket, resp.StartTime, Settings.ImaSeq, m_SessionPrefix);
                return 0;
            }
            m_Logger.LogDebug("BackupEngine.cpp", 2072, "Telmetra::Backup::BackupEngine::StartBackupSession", "Error starting backup session, Error: {0} [{1}]", 
                resp.Error, resp.ErrorMessage);
            // A resume is tried only when the server also returns the ticket of the running
            // backup. If the resume fails, control falls through to the error handling.
            if (resp.Error == ErrorCodes.BACKUP_IN_PROGRESS && !String.IsNullOrEmpty(resp.BackupTicket)) {
                GenericResponse resp2 = m_BwMachineClient.ResumeBackup(resp.BackupTicket);
                if (resp2.Status == "Ok") {
                    m_BackupTicket = resp.BackupTicket;
                    return 0;
                } else {
                    m_Logger.LogDebug("BackupEngine.cpp", 2100, "Telmetra::Backup::BackupEngine::StartBackupSession", "Error resuming first backup session, Error: {0} [{1}]", 
                        resp2.Error, resp2.ErrorMessage);
                }
            }
            m_IpcChannel.Backup.ErrorCode = resp.Error;
            // Only SESSION_ALREADY_STARTAED is retried. tryCount reaches 5 on the fifth failure,
            // so there are at most five requests in all. Any other error stops after one request.
            if(resp.Error == ErrorCodes.SESSION_ALREADY_STARTAED) {
                tryCount++;
                if(tryCount < 5) {
                    continue;
                }
            }
            break;
        }
        return -1;
    }

    /// <summary>
    /// Reports final totals from the stage writer and the IPC counters, then closes the server
    /// session. It makes up to five attempts, back to back, and returns -1 after the fifth failure.
    /// </summary>
    int EndBackupSession() {
        var req = new EndBackupReq {
            EndSeq = Settings.ImaSeq,
            NumTBAs = m_BackupWriter.GetSesNumArchs(),
            UploadSize = m_BackupWriter.m_SessionUploadSize,
            BackupSize = m_IpcChannel.Backup.FilesToWriteSize,
            BackupTicket = m_BackupTicket,
            TotalData = m_IpcChannel.Backup.TotalSize,
            TotalFiles = m_IpcChannel.Backup.TotalFiles,
            BackedupFiles = m_IpcChannel.Backup.FilesToWrite,
            NewDataSize = m_IpcChannel.Backup.NewSize,
            NewFileCount = m_IpcChannel.Backup.NewFiles
        };
        GenericResponse resp;
        int count = 0;
        while (true) {
            m_Logger.LogDebug("BackupEngine.cpp", 2135, "Telmetra::Backup::BackupEngine::EndBackupSession", "Ending Backup Session, try {0}", count);
            resp = m_BwMachineClient.EndBackup(req);
            m_Logger.LogDebug("BackupEngine.cpp", 2138, "Telmetra::Backup::BackupEngine::EndBackupSession", "EndBackup Resp, Status: {0}, {1}, {2}", resp.Status, resp.Error, resp.ErrorMessage);
            if (resp.Status == "Ok") {
                return 0;
            }
            m_Logger.LogError("Error ending backup session, Error: {0} [{1}]", resp.Error, resp.ErrorMessage);
            if (++count >= 5) {
                return -1;
            }
        }
    }

    private int AbortBackupSession() {
        return 0;
    }
    /// <summary>
    /// Starts from the locally stored block size. A nonzero size from the server wins and is saved.
    /// If the server has none, the local size is used, or one is measured from the disk when the
    /// local size is also 0, and that size is sent to the server. Up to three rounds are made.
    /// </summary>
    private int CheckBlockSize() {
        m_dwBlockSize = (Int32)Settings.BlockSize;
        bool bError = false;
        ErrorCodes error = 0;
        int iRetryCount = 0;
        do {
            BlockSizeResp resp = m_BwMachineClient.GetBlockSize();
            if (resp.Status == "Ok") {
                // Example: stored 4096 and server 8192 updates both m_dwBlockSize and Settings to
                // 8192.
                if (resp.BlockSize != 0) {
                    if (resp.BlockSize != m_dwBlockSize) {
                        Settings.BlockSize = (UInt32)(m_dwBlockSize = resp.BlockSize);
                    }
                    return 0;
                }
                if (m_dwBlockSize == 0) {
                    Int32 dwBlockSize = Lib.DiskInfoEx.DetermineBlockSize();
                    m_dwBlockSize = dwBlockSize;
                    Settings.BlockSize = (UInt32)dwBlockSize;
                }
                GenericResponse resp2 = m_BwMachineClient.SetBlockSize(m_dwBlockSize);
                if(resp2.Status != "Ok") {
                    m_Logger.LogDebug("BackupEngine.cpp", 490, "Telmetra::Backup::BackupEngine::CheckBlockSize", "Error setting block size, Error: {0} [{1}]", resp2.Error, resp2.ErrorMessage);
                    error = resp2.Error;
                    bError = true;
                } else {
                    return 0;
                }
            } else {
                m_Logger.LogDebug("BackupEngine.cpp", 510, "Telmetra::Backup::BackupEngine::CheckBlockSize", "Error checking block size, Error: {0} Message: --->\r\n{1}\r\n<---\r\n Details:--->\r\n{2}\r\n<---", resp.Error, resp.ErrorMessage, resp.ErrorDetails);
                error = resp.Error;
                m_LastApiError = resp;
                // Only a failed read waits a second before retrying. A failed SetBlockSize retries
                // at once.
                System.Threading.Thread.Sleep(1000);
                bError = true;
            }
            ++iRetryCount;
        } while (iRetryCount < 3);
        // Reached only after three rounds have all failed, so the last server error is published.
        if (bError) {
            m_IpcChannel.Backup.ErrorCode = error;
            return -1;
        }
        return 0;
    }
    /// <summary>
    /// A full-system backup takes all system drives. Otherwise it takes the volumes the user
    /// selected.
    /// </summary>
    private int SelectBackupVolumes() {
        if (m_Settings.BackupFullSystem) {
            m_BackupVolumes = Telmetra.Lib.DiskInfoEx.GetSystemDrives(false);
        } else {
            m_BackupVolumes = new System.Collections.Generic.List<Volume>();
            foreach (var vol in m_Settings.Volumes) {
                if (vol.SelectedForBackup) {
                    m_BackupVolumes.Add(vol);
                }
            }
        }
        // Example: a system directory of C:\Windows\System32 gives C:\.
        m_SystemVolume = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
        return 0;
    }
    /// <summary>
    /// Builds four lookup tables. The values are just running ids, counted from 1 across all
    /// tables. SortedList.Add throws on a duplicate key, so repeated entries in the settings stop
    /// this method with an exception.
    /// </summary>
    private int InitExclusions() {
        m_ExcludeFiles = new SortedList<String, Int32>(StringComparer.OrdinalIgnoreCase);
        m_ExcludePaths = new SortedList<String, Int32>();
        m_ExcludeFileTypes = new SortedList<String, Int32>();
        m_ExcludeIndividualFiles = new SortedList<String, Int32>();
        int id = 1;
        foreach (String type in m_Settings.ExcludeFileTypes) {
            // Keeps the text from the last dot, so "*.tmp" is stored as ".tmp", which matches what
            // Path.GetExtension returns in ShouldSkipFile. Each entry needs a dot, because
            // Substring(-1) would throw.
            int idx = type.LastIndexOf(".");
            m_ExcludeFileTypes.Add(type.Substring(idx), id++);
        }
        foreach (String folder in m_Settings.ExcludeFolders) {
            String folderPath = folder;
            // Folder entries end in a backslash, like the built-in paths added below.
            if (!folderPath.EndsWith("\\")) {
                folderPath += "\\";
            }
            m_ExcludePaths.Add(folderPath, id++);
        }
        foreach (String file in m_Settings.ExcludeFiles) {
            m_ExcludeIndividualFiles.Add(file, id++);
        }
        // These names are matched against the bare file name in any case, as Windows names
        // them "$Recycle.Bin" and "System Volume Information".
        m_ExcludeFiles.Add(".", id++);
        m_ExcludeFiles.Add("..", id++);
        m_ExcludeFiles.Add(".rnd", id++);
        m_ExcludeFiles.Add("hiberfil.sys", id++);
        m_ExcludeFiles.Add("pagefile.sys", id++);
        m_ExcludeFiles.Add("swapfile.sys", id++);
        m_ExcludeFiles.Add("$recycle.bin", id++);
        m_ExcludeFiles.Add("memory.dmp", id++);
        m_ExcludeFiles.Add("system volume information", id++);
        m_ExcludeFiles.Add("temporary internet files", id++);
        m_ExcludePaths.Add(String.Concat(PathUtils.TelmetraDataPath,"\\"), id++);
        String updateDllCache = String.Format("{0}\\SoftwareDistribution\\Download\\", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        m_ExcludePaths.Add(updateDllCache, id++);
        String tempFolder = String.Format("{0}\\Temp\\", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        m_ExcludePaths.Add(tempFolder, id++);
        // The Users folder is taken from the root of the drive that holds Windows. Where there is
        // no such folder, no user folders are excluded.
        String Users = String.Format("{0}Users\\", Path.GetPathRoot(m_WindowsRoot + Path.DirectorySeparatorChar));
        m_UsersRoot = Users;
        m_UsersRootLower = Users.ToLower();
        // For each user profile, its Temp folder and Chrome cache folder are excluded only if they
        // exist.
        string[] folders = Directory.Exists(m_UsersRoot) ? Directory.GetDirectories(m_UsersRoot) : new string[0];
        for (int userFolder = 0; userFolder < folders.Length; userFolder++) {
            String userPath = folders[userFolder];
            String dir = String.Format("{0}\\AppData\\Local\\Temp\\", userPath);
            if (Directory.Exists(dir)) {
                m_ExcludePaths.Add(dir, id++);
                m_Logger.LogDebug("BackupEngine.cpp", 1913, "Telmetra::Backup::BackupEngine::InitExclusions", "Added to SkipPaths {0}", dir);
            }
            dir = String.Format("{0}\\AppData\\Local\\Google\\Chrome\\User Data\\Default\\Cache\\", userPath);
            if (Directory.Exists(dir)) {
                m_ExcludePaths.Add(dir, id++);
                m_Logger.LogDebug("BackupEngine.cpp", 1920, "Telmetra::Backup::BackupEngine::InitExclusions", "Added to SkipPaths {0}", dir);
            }
        }
        return 0;
    }
    /// <summary>
    /// Snapshots every distinct volume root, then scans and backs up from the shadow copies. State
    /// moves from preparing to scanning. Returns -1 if snapshots fail, a stage fails or the user
    /// aborts.
    /// </summary>
    private unsafe int DoBackupWithVss() {
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.BP_STATE_PREPARING;
        List<String> list = new List<String>();
        foreach (var bv in m_BackupVolumes) {
            // Volumes that share a root are snapshotted once. Example: two volumes whose mount
            // points both resolve to C:\ add C:\ only once.
            String b = Path.GetPathRoot(bv.MountPoint);
            if (!list.Contains(b)) {
                list.Add(b);
                m_BackupLog.Log("Adding volume {0} to VSS", b);
            }
        }
        m_Logger.LogDebug("BackupEngine.cpp", 1057, "Telmetra::Backup::BackupEngine::DoBackupWithVss", "Creating volume shadow copies of {0} volume(s)", list.Count);
        m_VssHelper = new VssHelper();
        m_bVssEnabled = true;
        // On failure, any partial shadow copies are deleted and VSS is marked off, so
        // TranslatePath stops mapping to shadow devices.
        if (!m_VssHelper.CreateShadowCopies(list)) {
            m_BackupLog.Log("Failed creating volume shadow copies");
            m_VssHelper.DeleteShadowCopies();
            m_VssHelper = null;
            m_bVssEnabled = false;
            return -1;
        }
        m_Logger.LogDebug("BackupEngine.cpp", 1072, "Telmetra::Backup::BackupEngine::DoBackupWithVss", "Volume shadow copies created");
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.BP_STATE_SCANNING;
        m_Logger.LogDebug("BackupEngine.cpp", 1080, "Telmetra::Backup::BackupEngine::DoBackupWithVss", "Backup started with VSS");
        // After each stage, a user abort closes the stage writer with true and logs the abort. A
        // failure without an abort returns without closing it.
        if (CheckSources() < 0) {
            if (m_bAbortProcess) {
                m_BackupWriter.Close(true);
                m_BackupLog.Log("Backup aborted by the user");
            }
            return -1;
        }
        if (DoBackup(false) < 0) {
            if (m_bAbortProcess) {
                m_BackupWriter.Close(true);
                m_BackupLog.Log("Backup aborted by the user");
            }
            return -1;
        }
        if (m_bAbortProcess) {
            m_BackupWriter.Close(true);
            m_BackupLog.Log("Backup aborted by the user");
            return -1;
        }
        return 0;
    }
    unsafe private int DoBackupVolume(FSItem fsItem) {
        return 0;
    }

    /// <summary>
    /// Drops a trailing backslash except on a drive root. Example: "C:\Data\" becomes "C:\Data",
    /// while "C:\" has length 3 and stays as it is.
    /// </summary>
    unsafe private int BackupFolderMetaData(String fileName, Byte* fileSecHash) {
        if (fileName.Length > 3 && fileName.EndsWith("\\")) {
            fileName = fileName.Substring(0, fileName.Length - 1);
        }
        return BackupFileMetaData(fileName, fileSecHash);
    }
    /// <summary>
    /// With VSS active, it swaps the drive root for the shadow copy device name. Otherwise it can
    /// add the \\?\ long-path prefix.
    /// </summary>
    private unsafe String TranslatePath(String basePath, bool bAddPrefix) {
        if (m_bVssEnabled && m_VssHelper != null) {
            // Example: "C:\Users\a.txt" takes root "C:\", and the device name is joined to
            // "\Users\a.txt". If no device is known, the path is returned without the prefix, even
            // when bAddPrefix is true.
            String sRoot = basePath.Substring(0, 3);
            String path = m_VssHelper.GetDeviceName(sRoot);
            if (path != null) {
                return path + basePath.Substring(2);
            }
        } else if (bAddPrefix) {
            basePath = @"\\?\" + basePath;
        }
        return basePath;
    }

    /// <summary>
    /// Waits for a free stage slot and opens it, retrying up to three opens with a 1-second pause
    /// and a pause/abort check between them. Trace: open 1 fails and iRetry becomes 2, open 2 fails
    /// and it becomes 3, open 3 fails and 3 &gt; 2 returns -1. It also returns -1 as soon as the
    /// stage wait reports no free slot.
    /// </summary>
    unsafe private int OpenNextStageSlot() {
        int iRetry = 1;
        if (CheckAndWaitForStageFree(false) > 0) {
            do {
                if (m_BackupWriter.OpenNext() == 0) {
                    return 0;
                }
                if (CheckForPauseOrAbort() < 0) {
                    return -1;
                }
                if (iRetry > 2) {
                    return -1;
                }
                System.Threading.Thread.Sleep(1000);
                ++iRetry;
            } while (CheckAndWaitForStageFree(false) > 0);
        }
        return -1;
    }

    /// <summary>
    /// Files under the Windows or Program Files roots count as template candidates, except those
    /// under SoftwareDistribution\DataStore, which is itself inside the Windows root. The prefix
    /// tests are case-sensitive.
    /// </summary>
    private bool CanItBeTemplateFile(String filePathName) {
        if (!filePathName.StartsWith(m_SoftwareDistribution)) {
            if (filePathName.StartsWith(m_WindowsRoot)) {
                return true;
            }
            if (filePathName.StartsWith(m_ProgramFiles)) {
                return true;
            }
            if (m_ProgramFilesX86 != null && filePathName.StartsWith(m_ProgramFilesX86)) {
                return true;
            }
        }
        return false;
    }
    private bool IsCriticalFile(String filePathName) {
        // Both sides are lower-cased, which is why m_SystemConfigRoot and m_UsersRootLower are stored
        // in lower case. Hive files under config count as critical, but their .log files do not.
        filePathName = filePathName.ToLower();
        if (filePathName.Contains(m_SystemConfigRoot)) {
            return !filePathName.EndsWith(".log");
        }
        // A kernel image anywhere on the path counts, not only under System32.
        if (filePathName.EndsWith("ntoskrnl.exe")) {
            return true;
        }
        // Registry hive files count only inside the Users root. Example: a path ending
        // "ntuser.dat.log1" matches, while ...\config\SYSTEM.LOG1 was already judged above and is
        // critical because it does not end in ".log".
        if (filePathName.StartsWith(m_UsersRootLower)) {
            if (filePathName.EndsWith("ntuser.dat")) {
                return true;
            }
            if (filePathName.EndsWith("ntuser.ini")) {
                return true;
            }
            if (filePathName.EndsWith("ntuser.dat.log1")) {
                return true;
            }
            if (filePathName.EndsWith("ntuser.dat.log2")) {
                return true;
            }
            if (filePathName.Contains("ntuser.dat{")) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Tests the bare file name first (case-insensitive), then the extension, then the full path
    /// against individual file entries. The first match logs the reason and returns true.
    /// </summary>
    private bool ShouldSkipFile(FSItem fsItem) {
        String fileName = Path.GetFileName(fsItem.Name);
        string extension = Path.GetExtension(fileName);
        if (m_ExcludeFiles.ContainsKey(fileName)) {
            m_BackupLog.Log("Excluding {0}", fsItem.Name);
            return true;
        }
        if (!m_ExcludeFileTypes.ContainsKey(extension)) {
            if (!m_ExcludeIndividualFiles.ContainsKey(fsItem.Name)) {
                return false;
            }
            m_BackupLog.Log("Excluding file {0}", fsItem.Name);
            return true;
        }
        m_BackupLog.Log("FileTypeFilter '{0}' - Excluding {1}", extension, fsItem.Name);
        return true;
    }
    /// <summary>
    /// Writes run metadata into the snapshot: date, name, Windows root, process architecture,
    /// system volume, totals from the IPC counters, and JSON lists of all system drives and of the
    /// chosen volumes. m_Snapshot must already exist.
    /// </summary>
    private int SaveStorageInfo() {
        String json = Serializers.SerializeJson(Lib.DiskInfoEx.GetSystemDrives(true));
        String json2 = Serializers.SerializeJson(this.m_BackupVolumes);
        m_Snapshot.AddInfo("BackupDate", DateTime.Now.ToString());
        m_Snapshot.AddInfo("BackupName", this.m_BackupName);
        m_Snapshot.AddInfo("WindowsRoot", this.m_WindowsRoot);
        m_Snapshot.AddInfo("Arch", (IntPtr.Size == 8) ? "x64" : "x86");
        m_Snapshot.AddInfo("SystemVolume", this.m_SystemVolume);
        m_Snapshot.AddInfo("TotalSize", this.m_IpcChannel.Backup.TotalSize.ToString());
        m_Snapshot.AddInfo("NumFiles", this.m_IpcChannel.Backup.TotalFiles.ToString());
        m_Snapshot.AddInfo("Volumes", json);
        m_Snapshot.AddInfo("BackupVolumes", json2);
        return 0;
    }

    /// <summary>
    /// Marks the engine as scanning and runs a template sync with the auth token, sharing this
    /// engine's dedupe database.
    /// </summary>
    int SyncTemplates_Internal() {
        m_IpcChannel.Engine.EngineState = Lib.EngineStates.ES_STATE_SCANNING;
        TemplateSyncer ts = new TemplateSyncer(m_AuthToken);
        ts.m_ClientDb = m_ClientDb;
        return ts.DoSync();
    }

    /// <summary>
    /// When automatic backup is enabled, it moves a past start time forward, saves the settings
    /// through the IPC service and queues result notifications.
    /// </summary>
    void RescheduleBackup() {
        ClientSettings cs = m_SyncDb.GetSettings();
        if(cs != null && cs.EnableAutoBackup) {
            DateTime dateTime = Lib.Utilities.GetDateTime(cs.NextBackupStartTime);
            if(dateTime < DateTime.Now) {
                // Units 0 to 3 step by hours, days, weeks or months, and the stored number counts
                // from zero. Example: unit 1 with number 0 and a start time of 09:00 yesterday,
                // checked at 10:00 today, steps to 09:00 today, which is still past, then to 09:00
                // tomorrow.
                do {
                    switch (cs.AutoBackupRepeateUnit) {
                        case 0: {
                            dateTime = dateTime.AddHours(cs.AutoBackupRepeateNumber + 1);
                            break;
                        } 
                        case 1: {
                            dateTime = dateTime.AddDays(cs.AutoBackupRepeateNumber + 1);
                            break;
                        } 
                        case 2: {
                            dateTime = dateTime.AddDays(((cs.AutoBackupRepeateNumber + 1) * 7));
                            break;
                        } 
                        case 3: {
                            dateTime = dateTime.AddMonths(cs.AutoBackupRepeateNumber + 1);
                            break;
                        } 
                        default: {
                           break;
                        } 
                    }
                } while (dateTime < DateTime.Now);
            }
            cs.NextBackupStartTime = Lib.Utilities.MakeTime(dateTime);
            // Saving is best effort: connect or save errors are swallowed, and the client is
            // closed in every case.
            var client = new Data.IPC.Client();
            try {
                try { 
                    client.Connect();
                    client.Control.SaveSettings(cs);
                } catch (Exception) {
                }
            } finally {
                client.Close();
            }
            String message;
            // An abort adds a failure notice with the cause only for automatic backups. A success
            // adds one notice, and a second one with the last argument false for automatic
            // backups.
            if (m_bAbortProcess) {
                if (m_BackupType == BackupType.Automatic) {
                    message = String.Format("Telmetra scheduled backup aborted at {0} because of {1}", DateTime.Now, m_AbortCause.ToString());
                    var notif = new Notification(NotificationType.Failure, "Scheduled backup aborted", message, true);
                    m_SyncDb.AddNotification(notif);
                }
            } else {
                if (m_BackupType == BackupType.Automatic) {
                    message = String.Format("Telmetra scheduled backup completed on {0}", DateTime.Now);
                } else {
                    message = String.Format("Telmetra backup completed on {0}", DateTime.Now);
                }
                var notif2 = new Notification(NotificationType.Success, "Telmetra backup completed", message, true);
                m_SyncDb.AddNotification(notif2);
                if (m_BackupType == BackupType.Automatic) {
                    var notif3 = new Notification(NotificationType.Success, "Telmetra backup completed", message, false);
                    m_SyncDb.AddNotification(notif3);
                }
            }
        }
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            _Destroy();
        } else {
            _Destroy();
        }
    }

    /// <summary>
    /// Both Dispose branches run the same _Destroy, and the finalizer is suppressed afterwards.
    /// </summary>
    public void Dispose() {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    public char* m_CompletePath;
    public char* m_CompletePath2;
    public char* m_CurrVol;
    /// <summary>
    /// 32 bytes from AllocHGlobal, freed in _Destroy.
    /// </summary>
    public unsafe byte* m_EmptyFileHash;
    public StageWriter m_BackupWriter;
    /// <summary>
    /// VirtualAlloc block holding 32 bytes per file block, sized in InitializeBase.
    /// </summary>
    public byte* m_FileBlockHashCache;
    /// <summary>
    /// 16 MiB unmanaged buffer allocated in InitializeLevel0.
    /// </summary>
    public byte* m_ReadBuffer;
    public _IM_IPC_PERF* m_pStatus;
    public Logging m_Logger;
    public byte[] m_BlankHash256;
    public VssHelper m_VssHelper;
    public IpcChannel m_IpcChannel;

    public ClientSettings m_Settings;
    public List<Volume> m_BackupVolumes;
    public GenericResponse m_LastApiError;
    public BwMachineClient m_BwMachineClient;
    public Volume m_CurrentVolume;
    public SyncDb m_SyncDb;
    public AbortCause m_AbortCause;
    public LogLevel m_LogLevel;
    public String m_AuthToken;
    public String m_LogFileName;
    public String m_CallLogFileName;
    public String m_SystemVolume;
    public String m_SnapshotFileName;
    public String m_CurrDevName;
    public String m_BackupTicket;
    public String m_SessionPrefix;
    public String m_BackupName;
    public String m_WindowsRoot;
    public String m_ProgramFiles;
    public String m_ProgramFilesX86;
    public String m_SoftwareDistribution;
    public String m_System32Root;
    /// <summary>
    /// Lower-cased so that IsCriticalFile's lower-cased comparison matches it.
    /// </summary>
    public String m_SystemConfigRoot;
    public String m_UsersRoot;
    public String m_UsersRootLower;
    public String m_SessionDbFileName;
    public int m_TemplateFiles;
    public int m_CriticalFiles;
    public long m_TemplateFilesSize;
    public long m_CriticalFilesSize;
    public List<FSItem> m_SkippedFiles;
    public List<String> m_VolumesSkippedFilesIn;
    public List<String> m_TemplateRoots;
    public List<ReparsePoint> m_ReparsePoints;
    public SortedList<String, Int32> m_ExcludePaths;
    /// <summary>
    /// Bare names compared case-insensitively.
    /// </summary>
    public SortedList<String, Int32> m_ExcludeFiles;
    public SortedList<String, Int32> m_ExcludeIndividualFiles;
    /// <summary>
    /// Keys include the leading dot, for example ".tmp".
    /// </summary>
    public SortedList<String, Int32> m_ExcludeFileTypes;
    public SortedSet<String> m_SnapshotFileSet;
    public EngineType m_EngineType;
    public LocalStats m_Stats;
    public BackupType m_BackupType;
    public ProcessLog m_BackupLog;
    public ProcessLog m_CallLog;
    public ClientDbV7 m_ClientDb;
    public SnapshotDb m_Snapshot;
    public SessionDb m_SessionDb;
    /// <summary>
    /// Negotiated in CheckBlockSize. It must be nonzero before InitializeBase sizes the hash cache.
    /// </summary>
    public Int32 m_dwBlockSize;
    /// <summary>
    /// 5, 2 or 1 for drive speeds 0 to 2, and -1 otherwise.
    /// </summary>
    public Int32 m_DiskReadWait;
    public bool m_bEnableBackupTimeout;
    public bool m_bAbortProcess;
    public bool m_bCreateSnapshot;
    /// <summary>
    /// Set while shadow copies exist, and checked by TranslatePath.
    /// </summary>
    public bool m_bVssEnabled;
    public bool m_bSkipOldBackup;
    public bool m_bFirstBackupDone;
    public Int64 m_tBackupStartTime;
    /// <summary>
    /// -1 when the timeout is disabled.
    /// </summary>
    public Int64 m_tBackupTimeout;
    public Int64 m_MaxFileSize;
    public Int32 m_iCurrentDedupeStore;
    public bool m_bLongTermDisconnectNotifDone;
}
}
