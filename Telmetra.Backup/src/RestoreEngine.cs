/*
 * Restores backed-up files from a remote restore server into their original folders. RunRestore
 * opens a shared-memory IPC channel, reads an auth token through an IPC client and checks the
 * licence, then RunRestoreSession runs the steps in order: load the file list into RestoreDb,
 * start a server session, submit the download list, create zero-size files, receive assembled
 * files, and end the session. Each step stops the chain when it returns a negative code, and
 * progress is published through m_IpcChannel's Restore and Engine sections as the steps advance.
 * Server commands are sent by name and then polled by id until they reach a wanted status.
 * Downloaded parts for a hash are joined into one assembly file under the Restore data folder,
 * which is copied to every destination entry that shares that hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using Telmetra.Lib;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Data.WebApi;
using static Telmetra.Data.Logging;

namespace Telmetra.Backup
{
    internal partial class RestoreEngine: IDisposable
    {

        /// <summary>
        /// Read from the IPC client in InitializeIpc and handed to RestoreSession in Initialize, so
        /// InitializeIpc must run before Initialize.
        /// </summary>
        string m_AuthToken;
        string m_LogFileName;
        string m_DownloadsFolder;
        /// <summary>
        /// Null until InitializeIpc runs. It is assigned before the channel's own Initialize is
        /// checked, so it is non-null even after a failed init. CloseIpc sets it back to null.
        /// </summary>
        IpcChannel m_IpcChannel = null;
        /// <summary>
        /// Set to the channel's base address, cast to _IM_IPC_PERF*, only after the channel
        /// initialises successfully.
        /// </summary>
        unsafe _IM_IPC_PERF* m_pStatus;
        int m_StoreId;
        /// <summary>
        /// Stays null until StartRestoreSession gets an "Ok" start. EndRestoreSession contacts the
        /// server only when it is set.
        /// </summary>
        string m_RestoreSessionId = null;
        /// <summary>
        /// A new instance is created on each Initialize call, so no file list carries over between
        /// runs.
        /// </summary>
        RestoreDb m_RestoreDb;
        RestoreSession m_RestoreSession;
        LogLevel m_LogLevel;
        Logging m_Logger;
        PartDownloader m_Downloader;
        bool m_bAbortProcess;
        /// <summary>
        /// Both byte counters are reset to zero by each Initialize call.
        /// </summary>
        long m_LastDownloadSize;
        long m_LastCopiedSize;

        // Constructor
        public RestoreEngine()
        {
            m_bAbortProcess = false;
            m_Logger = new Logging();
            // The log goes to imrestore.log under the data path. It is opened at Debug level and
            // rotated once for each engine that is constructed.
            string logFileName = string.Format("{0}\\imrestore.log", PathUtils.TelmetraDataPath);
            m_RestoreSessionId = null;
            m_Logger.Open(logFileName, LogLevel.Debug);
            m_Logger.Rotate();
            m_Logger.LogDebug("RestoreEngine.cpp", 22, "Telmetra::Backup::RestoreEngine::RestoreEngine", "RestoreEngine object created");
        }

        // Destructor
        void DestroyEngine()
        {
            // Goes through CloseIpc, which closes both the channel and the logger.
            CloseIpc();
        }

        // Finalizer
        ~RestoreEngine()
        {
            // Passes false, which in Dispose(bool) still leads to CloseIpc.
            Dispose(false);
        }

        void CloseIpc()
        {
            // The null guard makes a second call skip the channel, but the logger is closed on
            // every call.
            if (m_IpcChannel != null)
            {
                m_IpcChannel.Close();
                m_IpcChannel.Dispose();
                m_IpcChannel = null;
            }
            m_Logger.Close();
        }
        
        // Public methods
        public int RunRestore()
        {
            // Return codes: -4 when IPC setup fails, -1 when the licence is absent or invalid,
            // otherwise whatever RunRestoreSession returns.
            int result;

            int initResult2;
            initResult2 = InitializeIpc();
            if (initResult2 < 0)
            {
                System.Console.WriteLine("Failed to init IPC");
                result = -4;
            }
            else
            {
                // Present and Valid must both be true. If either is false, control falls through
                // to the licence failure, which publishes LicenseInvalid and the Failed process
                // state.
                if (m_IpcChannel.License.Present)
                {
                    if (m_IpcChannel.License.Valid)
                    {
                        return RunRestoreSession();
                    }
                }
                System.Console.WriteLine("License is not valid");
                m_IpcChannel.Restore.ErrorCode = ErrorCodes.LicenseInvalid;
                m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_Failed;
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// The restore behind the licence gate, with m_IpcChannel and m_AuthToken set.
        /// </summary>
        internal int RunRestoreSession()
        {
            int result;
            int initResult;
            Thread.Sleep(300);
            m_IpcChannel.Restore.Reset();
            m_IpcChannel.Engine.EngineState = EngineStates.EngineState_Restoring;
            m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_Starting;
            // A failed Initialize returns -1 straight away. It skips EndRestoreSession and
            // DoCleanUp and leaves the process state at Starting.
            initResult = Initialize();
            if ((initResult < 0))
            {
                System.Console.WriteLine("Failed to initialize engine");
                result = -1;
                return result;
            }
            System.Console.WriteLine("Got {0} files to restore", m_IpcChannel.Restore.TotalFiles);
            // With zero files the state becomes NoChanges and no server session is started.
            // EndRestoreSession then does nothing on the server, because m_RestoreSessionId is
            // still null.
            if ((m_IpcChannel.Restore.TotalFiles == 0))
            {
                m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_NoChanges;
            }
            else
            {
                m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_InProgress;
                // Each step runs only when the one before it returned a non-negative code. The
                // state advances InProgress, InitComplete, FileTransfer, FilesReceived, and a
                // failing step leaves the last state that was set.
                if ((StartRestoreSession() >= 0))
                {
                    m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_InitComplete;
                    if ((SendListOfFiles() >= 0))
                    {
                        m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_FileTransfer;
                        if ((RestoreZeroSizedFiles() >= 0))
                        {
                            if ((ReceiveAssembledFiles() >= 0))
                            {
                                m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.RestoreProcess_FilesReceived;
                                Thread.Sleep(1000);
                            }
                        }
                    }
                }
            }
            // Ending the session and cleanup run on every path after Initialize succeeds, and the
            // result is 0 whichever step stopped the chain.
            EndRestoreSession();
            // Closes the logger, so logging after this point goes to a closed logger.
            DoCleanUp();
            result = 0;
            return result;
        }

        int Initialize()
        {
            int result;
            string fmt;

            m_RestoreDb = new RestoreDb();
            m_LastDownloadSize = 0;
            m_LastCopiedSize = 0;
            // Any exception while loading the list or reading the counts returns -1. Totals
            // already written to the channel by then stay as they are.
            try 
            {
                m_RestoreDb.LoadFileList();
                m_IpcChannel.Restore.TotalFiles = m_RestoreDb.GetFileCount();
                m_IpcChannel.Restore.TotalSize = m_RestoreDb.GetTotalFileSize();
                m_IpcChannel.Restore.FilesToDownload = m_RestoreDb.GetDownloadFileCount();
                m_IpcChannel.Restore.SizeToDownload = m_RestoreDb.GetDownloadFileSize();
            }
            catch (Exception) 
            {
                result = -1;
                return result;
            }
            // The downloads folder is created under the data path when it is missing. Exceptions
            // from CreateDirectory are not caught here.
            fmt = "{0}\\Restore\\Downloads";
            m_DownloadsFolder = string.Format(fmt, PathUtils.TelmetraDataPath);
            if (!Directory.Exists(m_DownloadsFolder))
            {
                Directory.CreateDirectory(m_DownloadsFolder);
            }
            // Built from m_AuthToken, so its value depends on the token that InitializeIpc read
            // earlier.
            m_RestoreSession = new RestoreSession(m_AuthToken);
            result = 0;
            return result;
        }

        void DoCleanUp()
        {
            m_Logger.LogDebug("RestoreEngine.cpp", 121, "Telmetra::Backup::RestoreEngine::DoCleanUp", "Cleaning up session");
            m_Logger.Close();
        }

        // IPC client, get base address etc
        internal unsafe int InitializeIpc()
        {
            int result;
            Client ipcClient = null;
            // The field is set before the result is checked, so CloseIpc will also close a channel
            // whose Initialize failed.
            IpcChannel channel = m_IpcChannel = new IpcChannel(false);
            if (channel.Initialize() != 0)
            {
                object[] objArray = new object[0];
                m_Logger.LogDebug("RestoreEngine.cpp", 132, "Telmetra::Backup::RestoreEngine::InitializeIpc", "Failed to open IPC channel", objArray);
                result = -1;
            }
            else
            {
                m_pStatus = ((_IM_IPC_PERF*) m_IpcChannel.GetBaseAddress());
                try
                {
                    // The client is disposed as soon as the token is read. The catch disposes it
                    // too, for an exception thrown before that point.
                    ipcClient = new Client();
                    ipcClient.Connect();
                    m_AuthToken = ipcClient.Control.GetAuthToken();
                    ((IDisposable) ipcClient).Dispose();
                    // A null token gives -1, which RunRestore reports as "Failed to init IPC" and
                    // -4.
                    if (m_AuthToken == null)
                    {
                        object[] objArray2 = new object[0];
                        m_Logger.LogDebug("RestoreEngine.cpp", 149, "Telmetra::Backup::RestoreEngine::InitializeIpc", "Failed to get auth token", objArray2);
                        result = -1;
                        return result;
                    }
                }
                catch (Exception exception)
                {
                    (ipcClient as IDisposable)?.Dispose();
                    object[] objArray6 = new object[1];
                    objArray6[0] = exception;
                    m_Logger.LogDebug("RestoreEngine.cpp", 155, "Telmetra::Backup::RestoreEngine::InitializeIpc", "Error in IPC auth, {0}", objArray6);
                    result = -1;
                    return result;
                }
                result = 0;
            }
            return result;
        }

        // Executes commands on restore server and reacts to state changes
        int StartRestoreSession()
        {
            int commandId;
            int result;

            SessionStartResp resp;
            resp = m_RestoreSession.StartSession();
            // String.Compare is case-sensitive, so any Status other than exactly "Ok" fails with
            // -1 before any session id is stored.
            if ((String.Compare(resp.Status, "Ok") != 0))
            {
                result = -1;
            }
            else
            {
                // The restore id is passed into m_RestoreSession so that later requests carry it,
                // and its presence later tells EndRestoreSession that a session exists.
                m_StoreId = resp.Store;
                m_RestoreSessionId = resp.RestoreId;
                m_RestoreSession.SetRestoreId(m_RestoreSessionId);
                Thread.Sleep(500);
                // The start only counts as successful when the StartSession command is accepted
                // and then reaches "Executed".
                commandId = SendCommand("StartSession");
                result = (commandId >= 0 && WaitForCommandStatus(commandId, "Executed") >= 0) ? 0 : -1;
            }
            return result;
        }

        int EndRestoreSession()
        {
            int commandId;
            int result;
            if (m_RestoreSessionId != null)
            {
                // The EndSession command's outcome is not checked. m_RestoreSession.EndSession
                // runs whether or not the command worked, and the method returns 0 in every case.
                commandId = SendCommand("EndSession");
                if (commandId >= 0)
                    WaitForCommandStatus(commandId, "Executed");
                m_RestoreSession.EndSession();
            }
            result = 0;
            return result;
        }

        int SendCommand(string command)
        {
            int result;
            CommandResp resp;

            m_Logger.LogDebug("RestoreEngine.cpp", 195, "Telmetra::Backup::RestoreEngine::SendCommand", 
                "Sending command {0}", command);
            resp = m_RestoreSession.SendCommand(command);
            // A response that is not "Ok" logs the server's error and message and returns -1.
            // Otherwise the server's command id is returned, and callers treat any negative id as
            // a failure.
            if ((String.Compare(resp.Status, "Ok") != 0))
            {
                m_Logger.LogWarn("Response status not good, Error={0}, Message={1}", resp.Error, resp.ErrorMessage);
                result = -1;
            }
            else
            {
                result = resp.CommandId;
            }
            return result;
        }

        int WaitForCommandStatus(int cmdId, string waitStatus)
        {
            CommandStatusResp resp;
            int failedTries = 0;

            m_Logger.LogInfo("WaitForCommandStatus {0} - ForStatus: {1}", cmdId, waitStatus);
            // This polls every two seconds and returns 0 when the request succeeds and the status
            // matches. A failed request, or a status that is neither the one waited for nor
            // "Executing", is a failed try; the fifth one returns -1.
            while (true)
            {
                // The sleep comes before each request, so even an immediate match takes two
                // seconds. An "Ok" response with "Executing" never counts as a try, so the loop
                // goes on for as long as the server reports Executing. Five failed tries, whether
                // consecutive or not, return -1 after at least ten seconds of sleeping.
                Thread.Sleep(2000);
                resp = m_RestoreSession.GetCommandStatus(cmdId);
                if (String.Compare(resp.Status, "Ok") == 0 && String.Compare(resp.CommandStatus, waitStatus) == 0)
                    break;
                if ((String.Compare(resp.Status, "Ok") != 0 || String.Compare(resp.CommandStatus, "Executing") != 0) && ++failedTries >= 5)
                    return -1;
            }
            m_Logger.LogInfo("Command status matched");
            return 0;
        }

        int SendAndWaitForCommand(string command, string waitStatus)
        {
            int result;
            int commandId;
            commandId = SendCommand(command);
            // Returns 0 only when the send succeeds and the wait reaches waitStatus. Otherwise it
            // returns -1.
            result = (commandId >= 0 && WaitForCommandStatus(commandId, waitStatus) >= 0) ? 0 :  -1;
            return result;
        }

        string GetCommandStatus(int cmdId)
        {
            string result;
            CommandStatusResp resp;

            resp = m_RestoreSession.GetCommandStatus(cmdId);
            // A failed request is logged and yields an empty string instead of a status.
            if (String.Compare(resp.Status, "Ok") == 0)
                result = resp.CommandStatus;
            else
            {
                m_Logger.LogWarn("GetCommandStatus not good, Error={0}, Message={1}", resp.Error, resp.ErrorMessage);
                result = "";
            }
            return result;
        }

        // Submits the list of files which should be downloaded
        int SendListOfFiles()
        {
            List<RestoreFile> files;
            List<List<RestoreFile>> splitList;
            int fileCount;
            GenericResponse resp;
            int tries;

            files = m_RestoreDb.GetListOfDownloadFiles();
            // An empty download list (only zero-size files) has nothing to submit, and the
            // transfer steps go on.
            if (files.Count == 0)
                return 0;
            // ApiHelper.SplitList breaks the list into chunks, and each chunk is submitted
            // separately.
            splitList = ApiHelper.SplitList(files);
            fileCount = 0;
            var chunks = splitList.GetEnumerator();
            while (chunks.MoveNext())
            {
                var current = chunks.Current;
                tries = 0;
                // Each chunk gets up to five attempts. After the fifth rejection it is skipped and
                // the next chunk is tried. fileCount counts only accepted chunks: with chunks of
                // 100, 100 and 40 and the second one rejected five times, it ends at 140.
                while (true)
                {
                    resp = m_RestoreSession.AddFileList(current);
                    if (String.Compare(resp.Status, "Ok") == 0)
                    {
                        fileCount = fileCount + current.Count;
                        break;
                    }
                    
                    m_Logger.LogWarn("File add response, Status={0}, Error={1}, Message={2}", resp.Status, resp.Error, resp.ErrorMessage);
                    tries++;
                    if (tries >= 5)
                        break;
                }
            }
            // The return value is 0 even when chunks were rejected. The second log line reports
            // the planned totals from the channel, not fileCount.
            m_Logger.LogDebug("RestoreEngine.cpp", 269, "Telmetra::Backup::RestoreEngine::SendListOfFiles", "{0} file requests submitted", fileCount);
            m_Logger.LogInfo("{0} files of [{1}] will be downloaded", m_IpcChannel.Restore.FilesToDownload, Formatter.FormatSize(m_IpcChannel.Restore.SizeToDownload));
            return 0;
        }

        // Looks for zero size files and creates them on disk without downloading
        int RestoreZeroSizedFiles()
        {
            List<RestoreFileEntry> zeroSizeFiles;
            List<RestoreFileEntry>.Enumerator zeroSizeFilesEnum;
            RestoreFileEntry file2;

            // Each entry goes to RestoreFile with a null assembly path, which creates an empty
            // file at its destination. Per-file results are not checked, and the method returns 0.
            zeroSizeFiles = m_RestoreDb.GetZeroSizeFiles();
            zeroSizeFilesEnum = zeroSizeFiles.GetEnumerator();
            while (zeroSizeFilesEnum.MoveNext())
            {
                file2 = zeroSizeFilesEnum.Current;
                RestoreFile(file2, null);
            }
            return 0;
        }

        // Gets file blocks from DB, creates file assembly on disk
        int AssembleFile(RestoreFileEntry fileEnt, string asmPath)
        {
            int result;
            List<FilePart> readyParts;
            long bytesTotal;
            long packsTotal;
            List<FilePart>.Enumerator parts;
            FilePart part;
            List<FilePart>.Enumerator parts2;
            FilePart part2;

            // The order of the parts returned for the hash is the order in which they are
            // concatenated into the assembly.
            readyParts = m_RestoreDb.GetReadyFileParts(fileEnt.Hash);
            bytesTotal = 0;
            packsTotal = 0;
            parts = readyParts.GetEnumerator();
            // First pass: every part file must exist, or -1 is returned before anything is
            // written. It also sums the received byte counts and the on-disk lengths.
            while (parts.MoveNext())
            {
                part = parts.Current;
                if (!File.Exists(part.DownloadName))
                {
                    result = -1;
                    return result;
                }
                bytesTotal = part.BytesReceived + bytesTotal;
                packsTotal = new FileInfo(part.DownloadName).Length + packsTotal;
            }
            // Assembly goes ahead only when the received bytes equal the on-disk bytes and that
            // total equals the file's size. For example, parts of 4096 and 1000 bytes assemble a
            // 5096-byte file, but give -1 with nothing written when the entry's size is 5000.
            if (bytesTotal == packsTotal)
            {
                if (fileEnt.Size == packsTotal)
                {
                    FileStream asmStream = null;
                    try
                    {
                        // An existing assembly is deleted first so that CreateNew succeeds.
                        // FileShare.None keeps other handles off the file while it is written.
                        if (File.Exists(asmPath))
                            File.Delete(asmPath);
                        asmStream = File.Open(asmPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    }
                    catch (Exception ex)
                    {
                        m_Logger.LogError("Creating first file {0}, Error: {1}", asmPath, ex);
                        result = -1;
                        return result;
                    }
                    parts2 = readyParts.GetEnumerator();
                    while (parts2.MoveNext())
                    {
                        part2 = parts2.Current;
                        FileStream srcStream = null;
                        try
                        {
                            // If a part cannot be opened, the assembly is closed, that part's
                            // download file is deleted and -1 is returned. The partly written
                            // assembly is left for the caller.
                            srcStream = File.OpenRead(part2.DownloadName);
                        }
                        catch (Exception ex)
                        {
                            m_Logger.LogError("opening part file {0}, Error: {1}", part2.DownloadName, ex);
                            asmStream.Close();
                            File.Delete(part2.DownloadName);
                            result = -1;
                            return result;
                        }
                        try
                        {
                            srcStream.CopyTo(asmStream);
                        }
                        catch (Exception)
                        {
                            // A copy that fails (a full disk) releases both files, and the
                            // caller removes the partial assembly.
                            srcStream.Close();
                            asmStream.Close();
                            result = -1;
                            return result;
                        }
                        srcStream.Close();
                        // A part that was copied is marked Modified and its download file is
                        // deleted. A failed delete is only logged and does not stop the assembly.
                        part2.State = ItemState.Modified;
                        try
                        {
                            File.Delete(part2.DownloadName);
                        }
                        catch (Exception ex)
                        {
                            m_Logger.LogWarn("deleting part file {0}, Error: {1}", part2.DownloadName, ex);
                        }
                    }
                    asmStream.Close();
                    result = 0;
                    return result;
                }
            }
            result = -1;
            return result;
        }

        // Copies a file from cache to destination
        int RestoreFile(RestoreFileEntry fileEnt, string asmPath)
        {
            int result;
            string dstFileName;
            string fmt = "{0}\\{1}";
            // The destination is FilePath joined to Name with a backslash.
            dstFileName = string.Format(fmt, fileEnt.FilePath, fileEnt.Name);
            // Rejects a name that resolves outside FilePath. For example, Name "..\x.txt" points
            // into the parent folder and gives -1 before any folder or file is created.
            if (!IsPathInside(fileEnt.FilePath, dstFileName))
            {
                m_Logger.LogDebug("RestoreEngine.cpp", 570, "Telmetra::Backup::RestoreEngine::RestoreFile", "Invalid dst file name, folder={0}, name={1}", fileEnt.FilePath, fileEnt.Name);
                result = -1;
                return result;
            }
            if (!Directory.Exists(fileEnt.FilePath))
            {
                try
                {
                    Directory.CreateDirectory(fileEnt.FilePath);
                }
                catch (Exception ex)
                {
                    m_Logger.LogDebug("RestoreEngine.cpp", 575, "Telmetra::Backup::RestoreEngine::RestoreFile", "Error creating dst folder, {0}", ex);
                    result = -1;
                    return result;
                }
            }
            // With no assembly path an empty file is created, replacing any existing file at that
            // path. It counts as one restored file but adds no size.
            if (string.IsNullOrEmpty(asmPath))
            {
                try
                {
                    File.Create(dstFileName).Close();
                    m_IpcChannel.Restore.FilesRestored++;
                    fileEnt.State = ItemState.Modified;
                }
                catch (Exception ex)
                {
                    m_Logger.LogDebug("RestoreEngine.cpp", 593, "Telmetra::Backup::RestoreEngine::RestoreFile", 
                        "Error creating dst file, {0}", ex);
                    result = -1;
                    return result;
                }
            }
            else
            {
                try
                {
                    // Overwrites the destination, then adds one file and the entry's Size to the
                    // restored totals. The entry is marked Modified before its metadata is
                    // applied.
                    File.Copy(asmPath, dstFileName, true);
                    m_IpcChannel.Restore.FilesRestored++;
                    m_IpcChannel.Restore.SizeRestored += fileEnt.Size;
                    fileEnt.State = ItemState.Modified;
                }
                catch (Exception ex)
                {
                    m_Logger.LogDebug("RestoreEngine.cpp", 609, "Telmetra::Backup::RestoreEngine::RestoreFile", 
                        "Target copy error {0}\nsrc={1}, dst={2}", ex, asmPath, dstFileName);
                    result = -1;
                    return result;
                }
            }
            // After a successful create or copy, the method's result is whatever RestoreFileMeta
            // returns.
            result = RestoreFileMeta(fileEnt);
            return result;
        }

        void InspectAndAddPart(FilePart p)
        {
            RestoreFileEntry file2;
            RestoreFileEntry file2tmp;
            List<RestoreFileEntry>.Enumerator file2Enum;
            // A part's local file name is built from its hash and part number inside the downloads
            // folder.
            string downloadName = string.Format("{0}\\{1}_{2}.db", m_DownloadsFolder, p.Hash, p.Part);
            // A part is queued for download only when its status is exactly "Ready" and its local
            // name stays inside the downloads folder.
            if (String.Compare(p.Status, "Ready") == 0 && IsPathInside(m_DownloadsFolder, downloadName))
            {
                p.DownloadName = downloadName;
                p.State = ItemState.ReadyForDownload;
                m_RestoreDb.AddFilePart(p);
            }
            else
            {
                // Otherwise the file found for the hash is marked Failed, the server is asked to
                // delete the part by id, and every file sharing the hash is logged.
                file2 = m_RestoreDb.GetFileByHash(p.Hash);
                if (file2 != null)
                    file2.State = ItemState.Failed;
                m_RestoreSession.DeleteFilePart(p.Id);
                m_Logger.LogDebug("RestoreEngine.cpp", 406, "Telmetra::Backup::RestoreEngine::InspectAndAddPart", 
                    "part Status={0}, Size={1}, will not download it, affected files list below", p.Status, p.Size);
                file2Enum = m_RestoreDb.GetFilesWithHash(p.Hash).GetEnumerator();
                while (file2Enum.MoveNext())
                {
                    file2tmp = file2Enum.Current;
                    m_Logger.LogDebug("RestoreEngine.cpp", 410, "Telmetra::Backup::RestoreEngine::InspectAndAddPart", 
                        "{1}\\{2} [{0}]", Formatter.FormatSize(file2tmp.Size), file2tmp.FilePath, file2tmp.Name);
                }
            }
        }

        void CheckReadyFiles()
        {
            RestoreFileEntry file;
            List<RestoreFileEntry> readyFileList;
            List<RestoreFileEntry>.Enumerator readyFiles;
            string fmt = "{0}\\Restore\\{1}";
            RestoreFileEntry file2;
            List<RestoreFileEntry> sameHashFiles;
            List<RestoreFileEntry>.Enumerator sameHashFilesEnum;

            readyFileList = m_RestoreDb.GetReadyFiles();
            readyFiles = readyFileList.GetEnumerator();
            while (readyFiles.MoveNext())
            {
                file = readyFiles.Current;
                // The assembly is written to Restore\{Name} under the data path, and the name must
                // resolve inside that folder.
                string text = string.Format(fmt, PathUtils.TelmetraDataPath, file.Name);
                bool inRestoreFolder = IsPathInside(string.Format("{0}\\Restore", PathUtils.TelmetraDataPath), text);
                // On failure, a partial assembly is deleted only when its path is inside the
                // Restore folder. Every entry sharing the hash is then marked Failed and none of
                // them is restored.
                if (!inRestoreFolder || AssembleFile(file, text) < 0)
                {
                    if (inRestoreFolder && File.Exists(text))
                        File.Delete(text);
                    sameHashFiles = m_RestoreDb.GetFilesWithHash(file.Hash);
                    sameHashFilesEnum = sameHashFiles.GetEnumerator();
                    while (sameHashFilesEnum.MoveNext())
                    {
                        sameHashFilesEnum.Current.State = ItemState.Failed;
                    }
                    continue;
                }
                // One assembly serves every entry with the same hash, each copied to its own
                // destination. The RestoreFile results are not checked here.
                sameHashFiles = m_RestoreDb.GetFilesWithHash(file.Hash);
                sameHashFilesEnum = sameHashFiles.GetEnumerator();
                while (sameHashFilesEnum.MoveNext())
                {
                    file2 = sameHashFilesEnum.Current;
                    RestoreFile(file2, text);
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe bool ShouldStopAssembly(ref int commandId, int* iFailedTries)
        {
            bool result;
            CommandStatusResp resp;

            // Returns true as soon as no files remain, without asking the server.
            if (m_RestoreDb.GetFilesRemaining() == 0)
                result = true;
            else
            {
                resp = m_RestoreSession.GetCommandStatus(commandId);
                // A failed status request only logs a warning and returns false, without counting
                // a try.
                if (String.Compare(resp.Status, "Ok") == 0)
                {
                    // Any status other than "Executing" counts a try. On the eleventh such check
                    // the method returns true, which asks the caller to stop.
                    if (String.Compare(resp.CommandStatus, "Executing") != 0)
                    {
                        *iFailedTries = *iFailedTries + 1;
                        if (*iFailedTries > 10)
                        {
                            m_Logger.LogWarn("Stopping restore process after {0} failed tries to server", *iFailedTries);
                            result = true;
                            return result;
                        }
                        m_Logger.LogWarn("Server command status '{0} is not as expected '{1}'", resp.CommandStatus, "Executing");
                        m_Logger.LogInfo("sending command 'StartFiles' again");
                        // The new command id goes back to the caller. A failed send keeps the old
                        // one, whose next check counts another try.
                        int newCommandId = SendCommand("StartFiles");
                        if (newCommandId >= 0)
                        {
                            commandId = newCommandId;
                            if (WaitForCommandStatus(commandId, "Executing") >= 0)
                            {
                                m_Logger.LogInfo("command 'StartFiles' worked");
                            }
                        }
                    }
                }
                else
                {
                    m_Logger.LogWarn("while checking command status 'StartFiles', Error={0}, Message={1}", resp.Error, resp.ErrorMessage);
                }
                // False tells the caller to keep assembling.
                result = false;
            }
            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches end in CloseIpc, the disposing branch by way of DestroyEngine.
            if (disposing)
            {
                DestroyEngine();
            }
            else
            {
                CloseIpc();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from running CloseIpc again after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }

        private static bool IsPathInside(string baseFolder, string path)
        {
            try
            {
                // Trailing separators are trimmed and exactly one is appended to the base. As a
                // result, "C:\Data\RestoreX\a" does not count as inside "C:\Data\Restore", and the
                // base folder itself does not count as inside. The comparison ignores case.
                string root = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any exception from resolving either path, such as invalid characters, is treated
                // as outside.
                return false;
            }
        }
    }
}
