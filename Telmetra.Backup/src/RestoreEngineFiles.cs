using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;

namespace Telmetra.Backup
{
    internal partial class RestoreEngine
    {
        /// <summary>
        /// Parts downloaded at the same time, one PartDownloader thread each.
        /// </summary>
        const int NumDownloaders = 4;

        // Has the server cut the files into parts, downloads them and restores each file once all
        // its parts are here
        unsafe int ReceiveAssembledFiles()
        {
            int result;
            int commandId;
            int iFailedTries = 0;
            List<PartDownloader> downloaders = new List<PartDownloader>();
            FilePartResp resp;

            commandId = SendCommand("StartFiles");
            if (commandId < 0)
            {
                result = -1;
                return result;
            }
            WaitForCommandStatus(commandId, "Executing");

            for (int i = 0; i < NumDownloaders; i++)
            {
                m_Downloader = new PartDownloader(m_AuthToken, m_RestoreSessionId, m_StoreId, m_RestoreDb, m_Logger);
                m_Downloader.StartDownload(i);
                downloaders.Add(m_Downloader);
            }

            // Each round takes the parts the server has ready, restores the files whose parts
            // have all arrived and shows the progress, until no file waits for parts.
            while (!ShouldStopAssembly(ref commandId, &iFailedTries))
            {
                resp = m_RestoreSession.GetReadyFileParts();
                if (String.Compare(resp.Status, "Ok") == 0)
                {
                    foreach (FilePart p in resp.PartList)
                        InspectAndAddPart(p);
                }
                else
                {
                    m_Logger.LogWarn("Getting ready file parts, Error={0}, Message={1}", resp.Error, resp.ErrorMessage);
                }
                CheckReadyFiles();
                UpdateRestoreProgress();
                Thread.Sleep(1000);
            }

            // The downloaders finish the parts they hold, and the files those complete are
            // restored as well.
            foreach (PartDownloader downloader in downloaders)
                downloader.StopDownload();
            m_Downloader = null;
            CheckReadyFiles();
            UpdateRestoreProgress();
            m_Logger.LogInfo("{0} files restored, {1} faulty", m_IpcChannel.Restore.FilesRestored, m_IpcChannel.Restore.FaultyFiles);
            result = 0;
            return result;
        }

        // Active file and faulty counts for the window
        void UpdateRestoreProgress()
        {
            ActiveFileStats stats = m_RestoreDb.GetActiveFileStats();
            if (stats == null)
            {
                m_IpcChannel.Restore.ActiveFileSize = 0;
                m_IpcChannel.Restore.ActiveFileDone = 0;
            }
            else
            {
                m_IpcChannel.Restore.CurrFileName = stats.Name;
                m_IpcChannel.Restore.ActiveFileSize = stats.TotalSize;
                m_IpcChannel.Restore.ActiveFileDone = stats.TotalReceived;
                if (stats.TotalReceived != m_LastDownloadSize)
                {
                    m_LastDownloadSize = stats.TotalReceived;
                    m_Logger.LogDebug("Downloading {0}\\{1} {2}/{3}", stats.FilePath, stats.Name,
                        Formatter.FormatSize(stats.TotalReceived), Formatter.FormatSize(stats.TotalSize));
                }
            }
            m_IpcChannel.Restore.FaultyFiles = (int)m_RestoreDb.GetFaultyFileCount();
            m_IpcChannel.Restore.FaultySize = m_RestoreDb.GetFaultyFileSize();
            if (m_IpcChannel.Restore.SizeRestored != m_LastCopiedSize)
            {
                m_LastCopiedSize = m_IpcChannel.Restore.SizeRestored;
                m_Logger.LogInfo("{0} files [{1}] restored", m_IpcChannel.Restore.FilesRestored, Formatter.FormatSize(m_LastCopiedSize));
            }
        }

        // Sets the attributes and times that Restore.dat carries (FILETIME, UTC); Mono sets no
        // creation time and of the attributes only ReadOnly
        int RestoreFileMeta(RestoreFileEntry fileEnt)
        {
            int result;
            string dstFileName = string.Format("{0}\\{1}", fileEnt.FilePath, fileEnt.Name);
            try
            {
                // The attributes go last, as a read-only file takes no new times.
                File.SetCreationTimeUtc(dstFileName, DateTime.FromFileTimeUtc(fileEnt.CreateTime));
                File.SetLastWriteTimeUtc(dstFileName, DateTime.FromFileTimeUtc(fileEnt.LastTime));
                File.SetAttributes(dstFileName, (FileAttributes)fileEnt.Attributes);
            }
            catch (Exception ex)
            {
                m_Logger.LogDebug("RestoreEngine.cpp", 640, "Telmetra::Backup::RestoreEngine::RestoreFileMeta",
                    "Error setting file times and attributes of {0}, {1}", dstFileName, ex);
                result = -1;
                return result;
            }
            result = 0;
            return result;
        }
    }
}
