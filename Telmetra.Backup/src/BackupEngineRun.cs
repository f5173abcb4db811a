using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;

namespace Telmetra.Backup {
abstract unsafe partial class BackupEngine {
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr readlink(String path, Byte[] buffer, IntPtr size);

    /// <summary>
    /// Bytes read from a file at a time. The block-hash cache holds the hashes of the blocks of
    /// one such chunk.
    /// </summary>
    private const int ReadChunkSize = 0x1000000;
    private const UInt32 IO_REPARSE_TAG_SYMLINK = 0xA000000C;

    /// <summary>
    /// The online backup: the IPC channel and the token from the service, then the licence
    /// gate. -4 means the IPC channel or the token failed, -1 a missing or invalid licence or a
    /// failed backup.
    /// </summary>
    public int RunBackup() {
        if (InitializeIpc() < 0) {
            return -4;
        }
        if (m_IpcChannel.License.Present && m_IpcChannel.License.Valid) {
            return RunBackupSession();
        }
        m_IpcChannel.Backup.ErrorCode = ErrorCodes.SESSION_NOT_STARTAED; //-2999;
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.BP_STATE_AUTHENTICATING;
        return -1;
    }

    /// <summary>
    /// The backup behind the licence gate, with m_IpcChannel and m_AuthToken set. The engine
    /// ends in FINISHED (FINISHED_NO_NEW when nothing was staged), Aborted or Error.
    /// </summary>
    internal int RunBackupSession() {
        BackupInfo backup = m_IpcChannel.Backup;
        backup.ErrorCode = ErrorCodes.SUCCESS;
        backup.TotalFiles = backup.TotalSize = backup.NewFiles = backup.NewSize = 0;
        backup.FilesToWrite = backup.FilesToWriteDone = backup.FilesToWriteSize = backup.FilesToWriteSizeDone = 0;
        backup.ActiveFileSize = backup.ActiveFileDone = 0;
        backup.CurrentPath = backup.CurrFileName = "";
        backup.BackupStartTime = DateTime.Now;
        m_IpcChannel.Engine.EngineState = Lib.EngineStates.RUNNING;
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.STARTING;

        using (SHA256 sha = SHA256.Create()) {
            Marshal.Copy(sha.ComputeHash(new Byte[0]), 0, (IntPtr)m_EmptyFileHash, 32);
        }
        m_BwMachineClient = new BwMachineClient(m_AuthToken);
        m_SyncDb = new SyncDb();
        if (!m_SyncDb.OpenDb() || (m_Settings = m_SyncDb.GetSettings()) == null) {
            m_Logger.LogDebug("BackupEngine.cpp", 2210, "Telmetra::Backup::BackupEngine::RunBackupSession", "No sync db or no settings");
            backup.ErrorCode = ErrorCodes.BKERR_FAILED_TO_OPEN_SYNCDB;
            m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.Error;
            m_IpcChannel.Engine.EngineState = Lib.EngineStates.EXITING;
            return -1;
        }

        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.LOAD_DB;
        int hr = InitializeLevel0();
        if (hr == 0) {
            hr = DoOnlineBackup();
            if (hr == 0 || m_bAbortProcess) {
                RescheduleBackup();
            }
            m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.SAVE_DB;
            DoCleanUp();
        } else {
            m_ClientDb?.CloseDatabase();
            m_BackupLog?.Close();
        }

        if (hr == 0) {
            m_IpcChannel.Engine.BackupProcessState = (m_BackupWriter.GetSesNumArchs() == 0) ?
                Lib.BackupProcessStates.FINISHED_NO_NEW : Lib.BackupProcessStates.FINISHED;
        } else {
            // A failed or aborted session stays open on the server and the next backup resumes it.
            // A failed one stays in progress here too; the archives of both still go up.
            if (m_bAbortProcess) {
                if (m_BackupTicket != null) {
                    m_SyncDb.SetSessionState(m_BackupTicket, Settings.ImaSeq, m_BackupWriter?.GetSesNumArchs() ?? 0, SessionStatus.Aborted);
                }
                m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.Aborted;
            } else {
                if (backup.ErrorCode == ErrorCodes.SUCCESS) {
                    backup.ErrorCode = ErrorCodes.BackupOtherError;
                }
                m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.Error;
            }
        }
        m_IpcChannel.Engine.EngineState = Lib.EngineStates.EXITING;
        m_SyncDb.CloseDb();
        return hr;
    }

    /// <summary>
    /// From the block size to the end of the session on the server, after InitializeLevel0.
    /// </summary>
    private int DoOnlineBackup() {
        if (CheckBlockSize() < 0) {
            m_BackupLog.Log("Error checking block size");
            return -1;
        }
        SelectBackupVolumes();
        InitExclusions();
        if (StartBackupSession() < 0) {
            m_BackupLog.Log("Error starting backup session");
            return -1;
        }
        m_BackupLog.Log("Backup session {0} started", m_BackupName);
        m_MaxFileSize = ReadChunkSize;
        if (Initialize() < 0) {
            m_BackupLog.Log("Error initializing the stage");
            return -1;
        }
        m_Snapshot = new SnapshotDb();
        if (m_Snapshot.CreateDb(m_SnapshotFileName) < 0) {
            m_BackupLog.Log("Error creating snapshot {0}", m_SnapshotFileName);
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.BKERR_ERROR_OPENING_SNAPSHOT_DB;
            return -1;
        }
        if (DoBackupWithVss() < 0) {
            m_Snapshot.CloseDb();
            // After an abort DoBackupWithVss has closed the writer. Otherwise the staged records
            // still go out, as their blocks are recorded as backed up.
            if (!m_bAbortProcess) {
                m_BackupWriter.Close(true);
            }
            return -1;
        }
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.SNAPSHOT_PREPARE;
        SaveStorageInfo();
        m_Snapshot.CloseDb();
        if (m_BackupWriter.Close(true) < 0) {
            m_BackupLog.Log("Error writing the last archive");
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.OnlineBackupErrorWriting;
            return -1;
        }
        m_BackupLog.Log("{0} archives staged", m_BackupWriter.GetSesNumArchs());
        if (SendSnapshot() < 0) {
            m_BackupLog.Log("Error sending the snapshot");
            m_IpcChannel.Backup.ErrorCode = ErrorCodes.UPLOAD_ERROR;
            return -1;
        }
        DoPostBackupStuff();
        if (EndBackupSession() < 0) {
            m_BackupLog.Log("Error ending backup session");
            return -1;
        }
        m_SyncDb.EndSession(m_BackupTicket, Settings.ImaSeq, m_BackupWriter.GetSesNumArchs());
        Settings.LastBackupTime = Lib.Utilities.CurrentTime();
        Settings.LastBackupSize = m_IpcChannel.Backup.TotalSize;
        m_SyncDb.FirstBackupCompleted = true;
        m_BackupLog.Log("Backup completed");
        return 0;
    }

    /// <summary>
    /// The shared memory block of the service and the auth token it holds. The channel is kept
    /// in m_IpcChannel before it opens, so _Destroy closes it either way.
    /// </summary>
    private int InitializeIpc() {
        IpcChannel channel = m_IpcChannel = new IpcChannel(false);
        if (channel.Initialize() != 0) {
            m_Logger.LogDebug("BackupEngine.cpp", 2240, "Telmetra::Backup::BackupEngine::InitializeIpc", "Failed to open IPC channel");
            return -1;
        }
        m_pStatus = (_IM_IPC_PERF*)m_IpcChannel.GetBaseAddress();
        try {
            using (var client = new Data.IPC.Client()) {
                client.Connect();
                m_AuthToken = client.Control.GetAuthToken();
            }
        } catch (Exception ex) {
            m_Logger.LogDebug("BackupEngine.cpp", 2256, "Telmetra::Backup::BackupEngine::InitializeIpc", "Error in IPC auth, {0}", ex);
            return -1;
        }
        if (m_AuthToken == null) {
            m_Logger.LogDebug("BackupEngine.cpp", 2261, "Telmetra::Backup::BackupEngine::InitializeIpc", "Failed to get auth token");
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Walks the backup volumes with the exclusions into the session db, comparing each file
    /// with the dedupe db: unchanged files (same time and size as backed up) keep their stored
    /// hash, the others are to be written. The counters of the Backup view are set here.
    /// </summary>
    private int CheckSources() {
        m_BackupLog.Log("Checking files and folders");
        m_SessionDb.BeginTransaction();
        int hr = 0;
        for (int i = 0; i < m_BackupVolumes.Count && hr == 0; i++) {
            m_CurrentVolume = m_BackupVolumes[i];
            m_BackupLog.Log("Checking volume {0}", m_CurrentVolume.MountPoint);
            hr = CheckFolder(new DirectoryInfo(m_CurrentVolume.MountPoint), i);
        }
        m_SessionDb.EndTransaction();
        if (hr < 0) {
            return -1;
        }
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.CHECK_FILES_DONE;
        m_BackupLog.Log("{0} files [{1}], {2} to write [{3}], {4} new, {5} skipped", m_Stats.i6TotalFiles, Formatter.FormatSize(m_Stats.i6TotalSize),
            m_Stats.i6FilesToWrite, Formatter.FormatSize(m_Stats.i6FilesToWriteSize), m_Stats.i6NewFiles, m_Stats.iNumFilesSkipped);
        return 0;
    }

    private int CheckFolder(DirectoryInfo dir, int volIdx) {
        if (CheckForPauseOrAbort() < 0) {
            return -1;
        }
        FileSystemInfo[] entries;
        try {
            entries = dir.GetFileSystemInfos();
        } catch (Exception ex) {
            m_BackupLog.Log("Skipping folder {0}, {1}", dir.FullName, ex.Message);
            return 0;
        }
        FSItem folder = MakeItem(dir, FSItemType.Folder, volIdx);
        folder.PathId = m_ClientDb.GetPathID(folder.Name);
        m_SessionDb.UpdateAddItem(folder);
        m_IpcChannel.Backup.CurrentPath = folder.Name;

        foreach (FileSystemInfo entry in entries) {
            // Links are recorded, not followed.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) {
                m_ReparsePoints.Add(new ReparsePoint {
                    Name = entry.FullName, TargetName = ReadLinkTarget(entry.FullName), TagType = IO_REPARSE_TAG_SYMLINK,
                    Attribs = (UInt32)entry.Attributes, CreateTime = entry.CreationTimeUtc.ToFileTimeUtc(), LastTime = entry.LastWriteTimeUtc.ToFileTimeUtc()
                });
                continue;
            }
            if (entry is DirectoryInfo) {
                // Excluded folders end in a backslash, as InitExclusions keeps them.
                if (m_ExcludeFiles.ContainsKey(entry.Name) || m_ExcludePaths.ContainsKey(entry.FullName + "\\")) {
                    m_BackupLog.Log("Excluding folder {0}", entry.FullName);
                    continue;
                }
                if (CheckFolder((DirectoryInfo)entry, volIdx) < 0) {
                    return -1;
                }
                continue;
            }
            FSItem file = MakeItem(entry, FSItemType.File, volIdx);
            if (ShouldSkipFile(file)) {
                m_Stats.iNumFilesSkipped++;
                m_Stats.i6SkippedSize += file.Size;
                continue;
            }
            file.PathId = folder.PathId;
            CheckFile(file, entry.Name);
        }
        return 0;
    }

    private void CheckFile(FSItem file, String name) {
        file.IsCritical = IsCriticalFile(file.Name);
        FSItem known = m_ClientDb.DoesFileExist(file.PathId, name);
        if (known == null) {
            file.Status = FSItemStatus.New;
            file.IsNew = true;
        } else if (known.BackupDone && known.FileHash != null && known.LastTime == file.LastTime && known.Size == file.Size) {
            file.Status = FSItemStatus.Unchanged;
            file.FileHash = known.FileHash;
            file.SecHash = known.SecHash;
            file.TemplateId = known.TemplateId;
        } else {
            file.Status = FSItemStatus.Modified;
        }

        BackupInfo backup = m_IpcChannel.Backup;
        backup.TotalFiles = ++m_Stats.i6TotalFiles;
        backup.TotalSize = (m_Stats.i6TotalSize += file.Size);
        if (file.Status == FSItemStatus.New) {
            backup.NewFiles = ++m_Stats.i6NewFiles;
            backup.NewSize = (m_Stats.i6NewSize += file.Size);
        }
        if (file.Status != FSItemStatus.Unchanged) {
            backup.FilesToWrite = ++m_Stats.i6FilesToWrite;
            backup.FilesToWriteSize = (m_Stats.i6FilesToWriteSize += file.Size);
        }
        if (file.Size > m_Stats.i6MaxFileSize) {
            m_Stats.i6MaxFileSize = file.Size;
        }
        if (file.IsCritical) {
            m_CriticalFiles++;
            m_CriticalFilesSize += file.Size;
        }
        m_SessionDb.UpdateAddItem(file);
    }

    private FSItem MakeItem(FileSystemInfo info, FSItemType type, int volIdx) {
        return new FSItem {
            Type = type, Name = info.FullName, Size = (type == FSItemType.File) ? ((FileInfo)info).Length : 0,
            Attribs = (UInt32)info.Attributes, CreateTime = info.CreationTimeUtc.ToFileTimeUtc(), LastTime = info.LastWriteTimeUtc.ToFileTimeUtc(),
            BlkIdx = volIdx, Status = FSItemStatus.New, WithVSS = m_bVssEnabled
        };
    }

    /// <summary>
    /// The target of a symbolic link; empty where the system cannot tell it.
    /// </summary>
    private static String ReadLinkTarget(String path) {
        try {
            Byte[] buffer = new Byte[4096];
            int n = (int)readlink(path, buffer, (IntPtr)buffer.Length);
            return (n > 0) ? Encoding.UTF8.GetString(buffer, 0, n) : "";
        } catch (Exception) {
            return "";
        }
    }

    /// <summary>
    /// Writes what CheckSources found: every folder and file goes into the snapshot, and the
    /// files to write are hashed and deduped, first as a whole against the templates and the
    /// file store, then block by block against the block store; only new blocks are staged.
    /// bLogFiles lists each written file in the backup log.
    /// </summary>
    private int DoBackup(bool bLogFiles) {
        m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.WRITE_FP;
        m_BackupLog.Log("Writing {0} files [{1}]", m_Stats.i6FilesToWrite, Formatter.FormatSize(m_Stats.i6FilesToWriteSize));
        Byte[] buffer = new Byte[ReadChunkSize];
        int hr = 0;
        FSItem item;
        m_ClientDb.BeginTransaction();
        m_ClientDb.BeginTransactionBlk();
        m_SessionDb.StartIterator();
        while (hr == 0 && (item = m_SessionDb.NextItem()) != null) {
            if (CheckForPauseOrAbort() < 0) {
                hr = -1;
            } else if (item.Type == FSItemType.Folder) {
                BackupFolder(item);
            } else {
                hr = BackupFile(item, buffer, bLogFiles);
            }
        }
        m_SessionDb.CloseIterator();
        if (hr == 0) {
            foreach (ReparsePoint rp in m_ReparsePoints) {
                m_Snapshot.AddReparsePoint(rp);
            }
        }
        m_ClientDb.EndTransaction();
        m_ClientDb.EndTransactionBlk();
        return hr;
    }

    private void BackupFolder(FSItem item) {
        Byte* secHash = stackalloc Byte[20];
        item.SecHash = (BackupFolderMetaData(item.Name, secHash) == 0) ? ToArray(secHash, 20) : null;
        m_ClientDb.UpdatePath(item);
        m_Snapshot.AddFolder(item);
    }

    /// <summary>
    /// A file that cannot be read is left out of the snapshot and counted as skipped; -1 only
    /// for an abort or a stage that takes no more.
    /// </summary>
    private int BackupFile(FSItem item, Byte[] buffer, bool bLogFiles) {
        String name = PathUtils.GetFileName(item.Name);
        BackupInfo backup = m_IpcChannel.Backup;
        backup.CurrentPath = item.Name.Substring(0, item.Name.Length - name.Length);
        backup.CurrFileName = name;
        backup.ActiveFileSize = item.Size;
        backup.ActiveFileDone = 0;
        if (item.Status == FSItemStatus.Unchanged) {
            m_Snapshot.AddFile(item);
            return 0;
        }

        long scanSize = item.Size;
        Byte* secHash = stackalloc Byte[20];
        item.SecHash = (BackupFileMetaData(item.Name, secHash) == 0) ? ToArray(secHash, 20) : null;
        int hr = (item.Size == 0) ? 0 : BackupFileData(item, buffer);
        if (hr == -2) {
            return -1;
        }
        if (hr == 0) {
            if (item.Size == 0) {
                item.FileHash = ToArray(m_EmptyFileHash, 32);
            }
            item.BackupDone = true;
            if (item.Status != FSItemStatus.New || m_ClientDb.AddFile(item) < 0) {
                m_ClientDb.UpdateFile(item);
            }
            m_Snapshot.AddFile(item);
            if (bLogFiles) {
                m_BackupLog.Log("Backed up {0}", item.Name);
            }
        } else {
            m_SkippedFiles.Add(item);
            m_Stats.iNumFilesSkipped++;
        }
        backup.FilesToWriteDone = ++m_Stats.i6FilesToWriteDone;
        backup.FilesToWriteSizeDone = (m_Stats.i6FilesToWriteSizeDone += scanSize);
        return 0;
    }

    /// <summary>
    /// Hashes the file, then stages the blocks of a content not backed up before. 0 when done
    /// (item.FileHash and item.Size are the content's), -1 when the file cannot be read or
    /// changed while read, -2 for an abort or a stage failure.
    /// </summary>
    private int BackupFileData(FSItem item, Byte[] buffer) {
        FileStream fs;
        try {
            fs = new FileStream(TranslatePath(item.Name, true), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        } catch (Exception ex) {
            m_BackupLog.Log("Unable to open {0}, {1}", item.Name, ex.Message);
            return -1;
        }
        using (fs) {
            try {
                // The whole content is hashed first, as the hash decides whether its blocks are
                // needed. A file of one chunk is then still in the buffer.
                long size = 0;
                int n;
                using (SHA256 sha = SHA256.Create()) {
                    while ((n = ReadChunk(fs, buffer, ReadChunkSize)) > 0) {
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        size += n;
                        m_IpcChannel.Backup.ActiveFileDone = size;
                        if (CheckForPauseOrAbort() < 0) {
                            return -2;
                        }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    item.FileHash = sha.Hash;
                }
                item.Size = size;
                if (size == 0) {
                    return 0;
                }
                if (CanItBeTemplateFile(item.Name)) {
                    int templateId = m_ClientDb.DoesFileExistInTemplate(item);
                    if (templateId >= 0) {
                        item.TemplateId = templateId;
                        m_TemplateFiles++;
                        m_TemplateFilesSize += size;
                        return 0;
                    }
                }
                if (m_ClientDb.DoesFileExistWithHash(item)) {
                    return 0;
                }

                bool oneChunk = size <= ReadChunkSize;
                SHA256 verify = oneChunk ? null : SHA256.Create();
                long offset = 0;
                fs.Position = 0;
                fixed (Byte* data = buffer) fixed (Byte* fileHash = item.FileHash) {
                    while (offset < size) {
                        n = oneChunk ? (int)size : ReadChunk(fs, buffer, (int)Math.Min(ReadChunkSize, size - offset));
                        if (n == 0) {
                            break;
                        }
                        verify?.TransformBlock(buffer, 0, n, null, 0);
                        if (WriteChunk(fileHash, offset, buffer, data, n) < 0) {
                            return -2;
                        }
                        offset += n;
                        m_IpcChannel.Backup.ActiveFileDone = offset;
                        if (CheckForPauseOrAbort() < 0) {
                            return -2;
                        }
                    }
                }
                if (verify != null) {
                    verify.TransformFinalBlock(buffer, 0, 0);
                    bool same = offset == size && Convert.ToBase64String(verify.Hash) == Convert.ToBase64String(item.FileHash);
                    verify.Dispose();
                    if (!same) {
                        m_BackupLog.Log("{0} changed while being read, skipped", item.Name);
                        return -1;
                    }
                }
                m_ClientDb.AddFileWithHash(item);
                return 0;
            } catch (IOException ex) {
                m_BackupLog.Log("Error reading {0}, {1}", item.Name, ex.Message);
                return -1;
            }
        }
    }

    /// <summary>
    /// Stages the blocks of one chunk of a file. Each block's hash goes into the block-hash cache;
    /// a block already in the block store is staged as a reference, a new one with its bytes and
    /// is then added to the store. When the write cache is full the next archive is opened; the
    /// dedupe db is committed then, so it holds only what has been staged.
    /// </summary>
    private int WriteChunk(Byte* fileHash, long offset, Byte[] buffer, Byte* data, int n) {
        using (SHA256 sha = SHA256.Create()) {
            for (int i = 0, pos = 0; pos < n; i++, pos += m_dwBlockSize) {
                int len = Math.Min(m_dwBlockSize, n - pos);
                Byte* blockHash = m_FileBlockHashCache + i * 32;
                Marshal.Copy(sha.ComputeHash(buffer, pos, len), 0, (IntPtr)blockHash, 32);
                int idx = ClientDbV7.GetBlockTableIndex(blockHash);
                Byte* blockData = m_ClientDb.DoesBlockExist(blockHash, len, idx) ? null : data + pos;
                if (m_BackupWriter.WriteBlock(fileHash, offset + pos, len, blockHash, blockData) < 0) {
                    if (OpenNextStageSlot() < 0) {
                        return -1;
                    }
                    m_ClientDb.BeginTransaction();
                    m_ClientDb.BeginTransactionBlk();
                    if (m_BackupWriter.WriteBlock(fileHash, offset + pos, len, blockHash, blockData) < 0) {
                        return -1;
                    }
                }
                if (blockData != null) {
                    m_ClientDb.AddBlock(blockHash, len, idx);
                }
            }
        }
        return 0;
    }

    private static int ReadChunk(FileStream fs, Byte[] buffer, int count) {
        int total = 0;
        int n;
        while (total < count && (n = fs.Read(buffer, total, count - total)) > 0) {
            total += n;
        }
        return total;
    }

    private static Byte[] ToArray(Byte* p, int size) {
        Byte[] a = new Byte[size];
        Marshal.Copy((IntPtr)p, a, 0, size);
        return a;
    }

    /// <summary>
    /// The sec hash of a file or folder: the SHA-1 of its security descriptor, recorded in the
    /// SecStore. -1 where no descriptor can be read (Mono keeps none).
    /// </summary>
    private int BackupFileMetaData(String fileName, Byte* secHash) {
        String sddl;
        try {
            FileSystemSecurity security = Directory.Exists(fileName) ? (FileSystemSecurity)Directory.GetAccessControl(fileName) : File.GetAccessControl(fileName);
            sddl = security.GetSecurityDescriptorSddlForm(AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
        } catch (Exception) {
            return -1;
        }
        Byte[] descriptor = Encoding.Unicode.GetBytes(sddl);
        using (SHA1 sha1 = SHA1.Create()) {
            Marshal.Copy(sha1.ComputeHash(descriptor), 0, (IntPtr)secHash, 20);
        }
        if (!m_ClientDb.DoesSecBlockExist(secHash, descriptor.Length)) {
            m_ClientDb.AddSecBlock(secHash, descriptor.Length);
        }
        return 0;
    }

    /// <summary>
    /// Reads the Control flags that the service sets. A pause waits here until the resume (the
    /// state is put back unless the service already did); an abort, a long disconnection or the
    /// backup timeout ends the backup: -1, with m_bAbortProcess and m_AbortCause set.
    /// </summary>
    protected int CheckForPauseOrAbort() {
        if (m_bAbortProcess) {
            return -1;
        }
        ControlInfo control = m_IpcChannel.Control;
        if (control.PauseBackup != 0) {
            control.PauseBackup = 0;
            Lib.BackupProcessStates state = m_IpcChannel.Engine.BackupProcessState;
            m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.PAUSED;
            m_BackupLog.Log("Backup paused");
            while (control.ResumeBackup == 0 && !IsAbortRequested()) {
                Thread.Sleep(200);
            }
            control.ResumeBackup = 0;
            if (m_IpcChannel.Engine.BackupProcessState == Lib.BackupProcessStates.PAUSED) {
                m_IpcChannel.Engine.BackupProcessState = state;
            }
            m_BackupLog.Log("Backup resumed");
        }
        if (IsAbortRequested()) {
            m_bAbortProcess = true;
            m_IpcChannel.Engine.BackupProcessState = Lib.BackupProcessStates.ABORTING;
            m_BackupLog.Log("Aborting backup, {0}", m_AbortCause);
            return -1;
        }
        return 0;
    }

    private bool IsAbortRequested() {
        if (m_IpcChannel.Control.AbortProcess != 0) {
            m_AbortCause = AbortCause.UserAborted;
            return true;
        }
        if (m_IpcChannel.Control.LongTermDisconnected != 0) {
            m_AbortCause = AbortCause.MaxDisconnectTime;
            return true;
        }
        if (m_bEnableBackupTimeout && Lib.Utilities.CurrentTime() - m_tBackupStartTime > m_tBackupTimeout) {
            m_AbortCause = AbortCause.UserDefinedTimeout;
            return true;
        }
        return false;
    }
}
}
