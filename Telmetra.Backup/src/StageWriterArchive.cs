// The stage archive, imarch_<prefix><seq>.ima: what StageWriter writes and the server cuts the
// backed up files out of. Numbers are little-endian.
//
//   Header (_IMS_HEADERV1, 20 bytes)
//     UInt32    Magic       0x31414D49, the bytes "IMA1"
//     Int32     BlockSize   the backup's dedupe block size
//     Int64     SeqNum      the archive's sequence number, as in its name
//     Int32     NumRecords  the number of records that follow
//   Records, one per block of a file, in the order they were written
//     byte[32]  FileHash    SHA-256 of the whole file
//     Int64     Offset      where the block starts in the file
//     Int32     Length      the block's length
//     byte[32]  BlockHash   SHA-256 of the block
//     byte      Stored      1: the block's Length bytes follow; 0: no bytes follow, they are those
//                           of a record with the same BlockHash and Stored 1 in this or an earlier
//                           archive of the machine
//     byte[]    Data        Length bytes, when Stored is 1
//
// A file is rebuilt by writing, for each offset among its FileHash's records, that block's bytes
// at the offset; the blocks cover the file from 0 to its size. A large file's records may span
// several archives, and an offset may come more than once (an interrupted backup writes the file
// again), each time with the same bytes. A file whose content was backed up before gets no new
// records, nor does an empty file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;

namespace Telmetra.Backup
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct _IMS_HEADERV1
    {
        public UInt32 Magic;
        public Int32 BlockSize;
        public Int64 SeqNum;
        public Int32 NumRecords;
    }

    partial class StageWriter
    {
        public const UInt32 ArchiveMagic = 0x31414D49;

        /// <summary>
        /// Bytes of a record before its data.
        /// </summary>
        public const Int32 RecordHeaderSize = 32 + 8 + 4 + 32 + 1;

        /// <summary>
        /// The write cache holds one archive: the header and its records.
        /// </summary>
        const Int32 WriteCacheSize = 10487808;

        /// <summary>
        /// Prepares the first archive. The stage folder is the default one unless stagePath names
        /// another. The sequence numbers go on from the last one used (Settings.ImaSeq).
        /// </summary>
        public unsafe int Initialize(string authToken, ulong maxStageSize, string stagePath)
        {
           m_AuthToken = authToken;
           m_MaxStageSize = maxStageSize;
           m_StagePath = stagePath ?? PathUtils.DefaultStagePath;

           try
           {
              Directory.CreateDirectory(m_StagePath);
           }
           catch (Exception e)
           {
              m_Logger.LogDebug("StageWriter.cpp", 92, "Telmetra::Backup::StageWriter::Initialize", "Error creating stage folder, {0}", e);
              return -1;
           }

           m_SyncDb = new SyncDb();
           if (!m_SyncDb.OpenDb())
           {
              m_Logger.LogDebug("StageWriter.cpp", 99, "Telmetra::Backup::StageWriter::Initialize", "Error opening sync db");
              return -1;
           }

           m_BwApiClient = new BwBackup(m_AuthToken, false);

           m_WriteCache = (byte*)Marshal.AllocHGlobal(WriteCacheSize);
           m_pHeader = (_IMS_HEADERV1*)m_WriteCache;
           m_WriteCacheUsed = (UInt32)sizeof(_IMS_HEADERV1);
           m_NumTbaRecords = 0;

           m_CurrSeqNum = Settings.ImaSeq;

           // Null while no service has created the event; the upload manager then finds the
           // archives on its own rounds.
           m_hArchiveSignal = NativeMethods.OpenEventW(NativeMethods.EVENT_MODIFY_STATE, false, IpcChannel.ArchiveSignalName);

           m_Logger.LogDebug("StageWriter.cpp", 120, "Telmetra::Backup::StageWriter::Initialize", "Stage {0}, last sequence {1}", m_StagePath, m_CurrSeqNum);
           return 0;
        }

        /// <summary>
        /// Adds the record of one block of a file. data is null when the block's bytes were staged
        /// before. Returns -1 when the write cache has no room for the record; the caller opens the
        /// next archive and writes it again.
        /// </summary>
        public unsafe int WriteBlock(byte* fileHash, Int64 offset, Int32 length, byte* blockHash, byte* data)
        {
           Int32 size = RecordHeaderSize + ((data != null) ? length : 0);
           if (GetFreeCacheSize() < size)
              return -1;

           byte* p = m_WriteCache + m_WriteCacheUsed;
           Buffer.MemoryCopy(fileHash, p, 32, 32);
           *(Int64*)(p + 32) = offset;
           *(Int32*)(p + 40) = length;
           Buffer.MemoryCopy(blockHash, p + 44, 32, 32);
           p[76] = (byte)((data != null) ? 1 : 0);
           if (data != null)
           {
              Buffer.MemoryCopy(data, p + RecordHeaderSize, length, length);
              m_TotalBytesIn += length;
           }

           m_WriteCacheUsed += (UInt32)size;
           m_NumTbaRecords += 1;
           return 0;
        }

        /// <summary>
        /// Writes the records in the cache out as the next archive: it joins the open sub-session
        /// (one is started when none is open), is recorded in the sync db with the full path of
        /// the file, and the upload manager is signalled. The sub-session is then ended when it is
        /// full or bLast is set. With no records only the end of the sub-session is checked.
        /// </summary>
        public unsafe int Close(bool bLast)
        {
           if (m_WriteCache == null)
              return 0;

           if (m_NumTbaRecords > 0)
           {
              m_CurrSeqNum += 1;

              if (CheckSubTicket() < 0)
              {
                 m_CurrSeqNum -= 1;
                 return -1;
              }

              m_pHeader->Magic = ArchiveMagic;
              m_pHeader->BlockSize = m_BlockSize;
              m_pHeader->SeqNum = m_CurrSeqNum;
              m_pHeader->NumRecords = m_NumTbaRecords;

              string name = Path.Combine(m_StagePath, String.Format("imarch_{0}{1}.ima", m_SessionPrefix, m_CurrSeqNum));
              // The archive gets its name only once it is complete, so the uploader never sees a
              // part of it.
              string tmpName = Path.ChangeExtension(name, ".tmp");
              try
              {
                 using (var src = new UnmanagedMemoryStream(m_WriteCache, m_WriteCacheUsed))
                 using (var dst = new FileStream(tmpName, FileMode.Create, FileAccess.Write))
                 {
                    src.CopyTo(dst);
                 }
                 File.Move(tmpName, name);
              }
              catch (Exception e)
              {
                 m_Logger.LogDebug("StageWriter.cpp", 250, "Telmetra::Backup::StageWriter::Close", "Error writing {0}, {1}", name, e);
                 m_CurrSeqNum -= 1;
                 return -1;
              }

              Int32 size = (Int32)m_WriteCacheUsed;
              m_CurrentFileName = name;
              m_SyncDb.AddArchive(m_SubTicket, m_CurrSeqNum, name, size);
              Settings.ImaSeq = m_CurrSeqNum;

              m_TotalBytesOut += size;
              m_SessionArchives += 1;
              m_SubSessionArchives += 1;
              m_SessionUploadSize += size;
              m_SubSessionUploadSize += size;

              m_WriteCacheUsed = (UInt32)sizeof(_IMS_HEADERV1);
              m_NumTbaRecords = 0;

              if (m_hArchiveSignal != null)
                 NativeMethods.SetEvent(m_hArchiveSignal);

              m_Logger.LogDebug("StageWriter.cpp", 270, "Telmetra::Backup::StageWriter::Close", "Archive {0} staged, {1} bytes", name, size);
           }
           else if (!bLast || m_SubTicket == null)
           {
              return 0;
           }

           return CheckEndSubSession(bLast);
        }
    }
}
