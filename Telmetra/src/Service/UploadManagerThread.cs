using System;
using System.IO;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using Telmetra.Service.Interop;

namespace Telmetra.Service
{
    /// <summary>
    /// The thread: it queues the staged archives that sync.db records as not yet uploaded (the
    /// Arch_ tables of the sub-sessions not done), and hands them to the uploaders, which send them
    /// to the backup server that CheckBackupServers picks.
    /// </summary>
    partial class UploadManager : IArchProg
    {
        /// <summary>
        /// Seconds without uploads (a server error, or no server) before the service is told.
        /// </summary>
        private const long DisconnectTimeoutSecs = 30 * 60;

        /// <summary>
        /// Seconds between two tries to find a server, and between two scans of sync.db for
        /// archives staged without a signal (by an engine that found no event to open).
        /// </summary>
        private const long ServerRetrySecs = 60;

        private void ThreadMainLoop()
        {
            m_hStopper = Win32.CreateEvent(IntPtr.Zero, true, false, null);
            m_hArchiveSignal = Win32.CreateEvent(IntPtr.Zero, false, false, IpcChannel.ArchiveSignalName);
            m_hQueueMutex = Win32.CreateMutex(IntPtr.Zero, false, null);

            m_SyncDb.OpenDb();
            UpdateSettings();
            m_StagePath = PathUtils.DefaultStagePath;

            m_AblLogger = new Logging();
            m_AblLogger.Open(Path.Combine(PathUtils.TelmetraDataPath, "imabl.log"), LogLevel.Debug);

            m_PingManager = new PingManager();
            m_PingManager.PingResult += OnPingResult;
            m_PingManager.TraceResult += OnRouterResult;

            m_Uploader = new ArchiveUploader(m_AuthToken, m_MaxUploads, this);
            m_Uploader.StartUploads(OnUploadProgress, OnUploadCompleted);

            // No server yet: the first pass picks one.
            m_StopUploads = true;
            long lastServerCheck = 0;
            long lastArchiveScan = 0;
            bool bArchiveSignalled = true;

            while (Win32.WaitForSingleObject(m_hStopper, 0) == Win32.WAIT_TIMEOUT)
            {
                long now = UnixTimeNow();

                // After a server error the uploads in progress end before another server is picked.
                if (m_StopUploads && m_ActiveUploads == 0 && now - lastServerCheck >= ServerRetrySecs)
                {
                    lastServerCheck = now;
                    CheckBackupServers();

                    if (m_SelectedBackupServer != null)
                    {
                        m_StopUploads = false;
                        m_PingManager.TraceHost = m_SelectedBackupServer.Fqdn;
                    }
                    else if (!m_Disconnected)
                    {
                        m_Disconnected = true;
                        m_DisconnectTime = now;
                    }
                }

                if (m_Disconnected && now - m_DisconnectTime >= DisconnectTimeoutSecs && NotifyDisconnectTimeout != null)
                {
                    NotifyDisconnectTimeout(m_DisconnectTime);
                }

                CheckSpeeds(now);

                if (!m_StopUploads)
                {
                    // sync.db is scanned when an archive was staged or an upload ended, and
                    // otherwise once a period; a failed archive stays queued in between.
                    if (bArchiveSignalled || now - lastArchiveScan >= ServerRetrySecs)
                    {
                        LoadUploadItems();
                        lastArchiveScan = now;
                        bArchiveSignalled = false;
                    }
                    ProcessUploads();
                }

                m_IpcChannel.Upload.Sending = (m_ActiveUploads > 0);
                m_IpcChannel.Upload.TurboCount = m_MaxUploads;

                // A finished upload, failed or not, and a newly staged archive wake the loop.
                // Unless an archive went out, the pass still takes its second, so that a failing
                // archive is sent again once a second.
                int queued = m_UploadItems.Count;
                int start = Environment.TickCount;
                bArchiveSignalled |= Win32.WaitForSingleObject(m_hArchiveSignal, 1000) == Win32.WAIT_OBJECT_0;
                int rest = 1000 - (Environment.TickCount - start);
                if (m_UploadItems.Count >= queued && rest > 0)
                {
                    Thread.Sleep(rest);
                }
            }

            StopAbl();
            m_Uploader.StopUploads();
            m_IpcChannel.Upload.Sending = false;
            m_SyncDb.CloseDb();
            m_AblLogger.Close();
            m_Logger.LogDebug("Upload manager stopped");
        }

        /// <summary>
        /// Hands the archive to an idle uploader. False when the archive is gone, uploads are
        /// stopped or no uploader is idle.
        /// </summary>
        private bool CheckAndSendFile(UploadItem archInfo)
        {
            if (m_StopUploads || !File.Exists(archInfo.ArchName))
            {
                return false;
            }

            Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
            archInfo.Uploading = true;
            archInfo.Transferred = 0;
            archInfo.NewTransfer = 0;
            Win32.ReleaseMutex(m_hQueueMutex);

            // Counted before the hand-over, as the completion may come first.
            Interlocked.Increment(ref m_ActiveUploads);
            if (m_Uploader.SendArchive(archInfo) != 0)
            {
                Interlocked.Decrement(ref m_ActiveUploads);
                archInfo.Uploading = false;
                return false;
            }

            m_Logger.LogDebug("Sending {0}", Path.GetFileName(archInfo.ArchName));
            return true;
        }

        /// <summary>
        /// Adds the staged archives of the sub-sessions not done that are still to upload; the
        /// key is the file name without extension, as OnUploadCompleted removes it.
        /// </summary>
        private void LoadUploadItems()
        {
            Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
            foreach (SessionStatus status in new[] { SessionStatus.InProgress, SessionStatus.Completed, SessionStatus.Aborted })
            {
                foreach (BackupSession session in m_SyncDb.GetSessions(status))
                {
                    foreach (BackupSubSession subSession in m_SyncDb.GetSubSessions(session.Id, SessionStatus.All))
                    {
                        if (subSession.Status == SessionStatus.Done)
                        {
                            continue;
                        }

                        foreach (string name in m_SyncDb.GetSubSessionArchives(subSession.Id, ArchStatus.Created).Values)
                        {
                            string path = Path.Combine(m_StagePath, name);
                            string key = Path.GetFileNameWithoutExtension(path);

                            if (!m_UploadItems.ContainsKey(key) && File.Exists(path))
                            {
                                m_UploadItems.Add(key, new UploadItem { ArchName = path, SubSessionKey = subSession.Id });
                            }
                        }
                    }
                }
            }
            Win32.ReleaseMutex(m_hQueueMutex);
        }

        /// <summary>
        /// Without ABL the speeds are the settings' peak and night limits; ABL tunes them from the
        /// router's ping times while archives go out, and stops once a minute check finds none.
        /// </summary>
        private void CheckSpeeds(long now)
        {
            ClientSettings settings = m_Settings;
            if (settings == null)
            {
                return;
            }

            m_AblEnabled = settings.EnableABL;
            int.TryParse(settings.ABLMaxRTT, out m_MaxPingRTT);

            if (m_AblEnabled)
            {
                if (m_ActiveUploads > 0)
                {
                    StartAbl();
                }
                else if (m_AblStarted && now - m_LastABLStopCheckTime >= 60)
                {
                    m_LastABLStopCheckTime = now;
                    StopAbl();
                }
                // The settings' speeds are applied again once ABL is off.
                m_LastPeakSpeed = -1;
            }
            else
            {
                StopAbl();

                if (settings.PeakTppSpeed != m_LastPeakSpeed || settings.NightTppSpeed != m_LastNightSpeed)
                {
                    m_LastPeakSpeed = settings.PeakTppSpeed;
                    m_LastNightSpeed = settings.NightTppSpeed;
                    m_Uploader.SetSpeeds(m_LastPeakSpeed, m_LastNightSpeed);
                }
            }
        }

        /// <summary>
        /// An uploader's progress by slot. The shared memory shows only the totals, which
        /// OnUploadProgress keeps.
        /// </summary>
        public void ArchProgUpdate(int slot, int size, int transferred, int state)
        {
        }
    }
}
