using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.Contracts;
using Telmetra.Data;
using Telmetra.Data.WebApi;

using IMS_ARCHID = System.UInt32;
using IMS_FILEID = System.UInt32;

namespace Telmetra.Backup
{
    partial class StageWriter : IDisposable
    {
        public long m_TotalBytesIn;
        public long m_TotalBytesOut;
        public int m_SubSessionArchives;
        public int m_SessionArchives;
        public long m_SessionUploadSize;
        public long m_SubSessionUploadSize;
        Int32 m_BlockSize;
        bool m_CompressionDisabled;
        string m_AuthToken;
        string m_BackupTicket;
        string m_SubTicket;
        unsafe byte* m_DataBuffer;
        unsafe byte* m_WriteCache;
        UInt32 m_WriteCacheUsed;
        Telmetra.Data.WebApi.BwBackup m_BwApiClient;
        Telmetra.Data.SyncDb m_SyncDb;
        Telmetra.Data.Logging m_Logger;

        unsafe _IMS_HEADERV1* m_pHeader;
        unsafe void* m_hArchiveSignal;

        UInt64 m_MaxStageSize;
        string m_SessionPrefix;         // session prefix - unique for each run of the backup engine
        string m_StagePath;
        string m_CurrentFileName;
        
        Int64 m_CurrSeqNum;               // current sequence number
        Int32 m_NumTbaRecords;         // number of TBA records in the current stage

        public unsafe StageWriter(Int32 blockSize, string backupTicket, string prefix, Telmetra.Data.Logging logger)
        {
           m_BlockSize = blockSize;
           m_BackupTicket = backupTicket;
           m_SessionPrefix = prefix;
           m_CurrSeqNum = -1;
           m_TotalBytesIn = 0;
           m_TotalBytesOut = 0;
           m_NumTbaRecords = 0;
           m_SubSessionArchives = 0;
           m_SessionArchives = 0;
           m_SessionUploadSize = 0;
           m_SubSessionUploadSize = 0;
           m_StagePath = "";
           m_SubTicket = null;

           m_SyncDb = null;
           m_BwApiClient = null;

           m_WriteCache = null;
           m_DataBuffer = null;
           m_pHeader = null;

           m_hArchiveSignal = null;

           m_WriteCacheUsed = 0;

           m_CompressionDisabled = false;

           m_Logger = logger;

           m_Logger.LogDebug("StageWriter.cpp", 53, "Telmetra::Backup::StageWriter::StageWriter", "StageWriter Created");
        }

        ~StageWriter()
        {
           Cleanup();
        }

        private unsafe void Cleanup()
        {
           // This runs from both Dispose and the finalizer. Each pointer and handle is nulled
           // after release, so a second pass skips them.
           Close(false);

           if (m_WriteCache != null)
           {
              Marshal.FreeHGlobal((IntPtr)m_WriteCache);
              m_WriteCache = null;
           }

           if (m_DataBuffer != null)
           {
              Marshal.FreeHGlobal((IntPtr)m_DataBuffer);
              m_DataBuffer = null;
           }

           if (m_BwApiClient != null)
           {
              m_BwApiClient = null;
           }

           if (m_hArchiveSignal != null)
           {
              NativeMethods.CloseHandle(m_hArchiveSignal);
              m_hArchiveSignal = null;
           }

        }

        /// ReInitialize()
        /// This function resets the StageWriter in preparation for the next session
        /// 
        public int ReInitialize()
        {
           m_Logger.LogDebug("StageWriter.cpp", 157, "Telmetra::Backup::StageWriter::ReInitialize", "ReInitializing");

           DateTime dt = DateTime.Now;
           Random rnd = new Random((int)dt.Ticks);

           m_SessionPrefix = String.Format("{0}{1}{2}", (char)rnd.Next('A', 'Z' + 1), (char)rnd.Next('A', 'Z' + 1), (char)rnd.Next('A', 'Z' + 1));

           return 0;
        }

        /// <summary>
        /// This function prepares the stage writer to start a new stage
        /// file.  Any existing file will be closed.
        /// </summary>
        public int OpenNext()
        {
           // Close is attempted only when the current stage holds records. The record count is
           // reset even when there was nothing to close.
           if (m_NumTbaRecords > 0 && Close(false) < 0)
           {
              m_Logger.LogDebug("StageWriter.cpp", 174, "Telmetra::Backup::StageWriter::OpenNext", "Close failed");
              return -1;
           }
           m_NumTbaRecords = 0;
           return 0;
        }

        /// <summary>
        /// Returns the amount of free space left in the write cache
        /// </summary>
        public int GetFreeCacheSize()
        {
           // The result goes negative once m_WriteCacheUsed passes the constant. For example, with
           // 4096 bytes used it returns 10483712.
           return WriteCacheSize - (int)m_WriteCacheUsed;
        }

        /// <summary>
        /// Returns the current sequence number.
        /// </summary>
        public Int64 GetSeqNumber()
        {
           return m_CurrSeqNum;
        }

        /// <summary>
        /// Returns the number of bytes of stage file data written out so far
        /// in this session.
        /// </summary>
        public Int64 GetBytesOut()
        {
           return m_TotalBytesOut;
        }

        /// <summary>
        /// Gets the free space left on the stage drive.
        /// </summary>
        public Int64 GetStageFreeSpace()
        {
           // m_StagePath must begin with a drive root such as "C:\". Its first three characters
           // name the drive, so a shorter path throws.
           DriveInfo driveInfo = new DriveInfo(m_StagePath.Substring(0, 3));

           return driveInfo.AvailableFreeSpace;
        }

        /// <summary>
        /// Returns the size of the combined stage files in bytes. Also
        /// outputs the number of stage files counted.
        /// </summary>
        /// <param name="NumArchives">count of the number of stage files</param>
        public unsafe Int64 GetStageSize(Int32* NumArchives)
        {
           Int64 totalSize = 0;

           *NumArchives = 0;

           // get a list of all the files matching the spec

           DirectoryInfo dirInfo = new DirectoryInfo(m_StagePath);
           // Only files at the top level of the stage folder are counted. A three-character
           // extension pattern also matches longer extensions that start with ".ima".
           FileInfo[] filesInfo = dirInfo.GetFiles("imarch_*.ima");

           for (int iFile = 0; iFile < filesInfo.Length; iFile++)
              totalSize += filesInfo[iFile].Length;

           *NumArchives = filesInfo.Length;

           return totalSize;
        }

        /// <summary>
        /// Gets the size of the current stage.
        /// </summary>
        public Int32 GetCurrentSize()
        {
           return (Int32)m_WriteCacheUsed;
        }

        public Int32 GetSesNumArchs()
        {
           return m_SessionArchives;
        }

        /// <summary>
        /// This function will ensure that a sub-session ticket is opened.
        /// </summary>
        public Int32 CheckSubTicket()
        {
           // This is a no-op while a ticket is open, so it is safe to call before every upload.
           if (m_SubTicket != null)
              return 0;

           m_Logger.LogDebug("StageWriter.cpp", 424, 
              "Telmetra::Backup::StageWriter::CheckSubTicket", "Requesintg new sub-session");

           Telmetra.Data.WebApi.StartSubSessionReq startReq = 
              new Telmetra.Data.WebApi.StartSubSessionReq();

           startReq.BackupTicket = m_BackupTicket;
           startReq.StartSeq = m_CurrSeqNum;

           Telmetra.Data.WebApi.StartSubSessionResp startResp = null;

           Int32 nRetries = 0;

           // The call is tried at most three times, with no delay between attempts. startResp then
           // holds the last answer.
           do
           {
              startResp = m_BwApiClient.StartSubSession(startReq);

              if (startResp.Status == "Ok")
                 break;

              m_Logger.LogDebug("StageWriter.cpp", 445,
                 "Telmetra::Backup::StageWriter::CheckSubTicket", "Error starting sub-session, {0}|{1}",
                  startResp.Error, startResp.ErrorMessage);

              nRetries += 1;

           } while (nRetries < 3);

           if (startResp.Status != "Ok")
              return -1;

           // The per-sub-session counters are reset only after the service grants a ticket. A
           // failed request leaves the previous counts in place.
           m_SubSessionArchives = 0;
           m_SubSessionUploadSize = 0;

           string pTicket = startResp.SubTicket;

           m_SubTicket = pTicket;

           // The sync store records the server's ticket together with the start sequence, which is
           // -1 if nothing has changed m_CurrSeqNum since the constructor.
           m_SyncDb.StartSubSession(m_BackupTicket, pTicket, m_CurrSeqNum);

           m_Logger.LogDebug("StageWriter.cpp", 439,
              "Telmetra::Backup::StageWriter::CheckSubTicket", "Sub-session opened");

           // all is OK
           return 0;
        }

        /// <summary>
        /// Check to see if this sub-session is large enough to be closed
        /// at this time.  100 is the targeted limit.
        /// </summary>
        /// <param name="bLast"></param>
        public Int32 CheckEndSubSession([MarshalAs(UnmanagedType.U1)] bool bLast)
        {
           // A sub-session is closed only after it holds 100 archives, unless bLast forces the
           // close. A null ticket still returns -1 when bLast is set.
           if (m_SubSessionArchives < 100 && bLast == false)
              return 0;

           if (m_SubTicket == null)
           {
              m_Logger.LogDebug("StageWriter.cpp", 583,
                   "Telmetra::Backup::StageWriter::CheckEndSubSession", "Can't close sub-session, ticket is null");
              
              return -1;
           }

           Telmetra.Data.WebApi.EndSubSessionReq endReq = 
              new Telmetra.Data.WebApi.EndSubSessionReq();

           endReq.EndSeq = m_CurrSeqNum;
           endReq.NumTBAs = m_SubSessionArchives;
           endReq.SubTicket = m_SubTicket;
           endReq.UploadSize = m_SubSessionUploadSize;

           m_Logger.LogDebug("StageWriter.cpp", 593,
              "Telmetra::Backup::StageWriter::CheckEndSubSession", "Requesting sub-session close");

           Telmetra.Data.WebApi.GenericResponse endResp = null;

           Int32 nRetries = 0;

           do
           {
              endResp = m_BwApiClient.CompleteSubSession(endReq);

              if (endResp.Status == "Ok")
                 break;

              m_Logger.LogDebug("StageWriter.cpp", 606,
                 "Telmetra::Backup::StageWriter::CheckEndSubSession", "Error for EndSubSession, {0}|{1}",
                  endResp.Error, endResp.ErrorMessage);

              nRetries += 1;

           } while (nRetries < 3);

           if (endResp.Status != "Ok")
              return -1;

           // The ticket is cleared only after both the service and the sync store accept the
           // close. If the service refuses all three times, the ticket is kept, so a later call
           // can retry.
           m_SyncDb.EndSubSession(m_SubTicket, m_CurrSeqNum);

           m_SubTicket = null;

           m_Logger.LogDebug("StageWriter.cpp", 601,
              "Telmetra::Backup::StageWriter::CheckEndSubSession", "Sub-session closed");

           return 0;
        }

        /// <summary>
        /// clear the sticky compression disable flag
        /// </summary>
        public void ClearStickyFlag()
        {
           m_CompressionDisabled = false;
        }

        /// <summary>
        /// Both paths release the same resources, so disposing is not consulted.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
           Cleanup();
        }

        public void Dispose()
        {
           Dispose(true);
           GC.SuppressFinalize(this);
        }
    }
}
