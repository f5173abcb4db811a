using System;
using System.IO;
using Telmetra.Data.WebApi;
using Telmetra.Data;
using Telmetra.Lib;

namespace Telmetra.Backup
{
	class OnlineBackup
		: BackupEngine
	{
		public OnlineBackup()
		{
			// If setting the engine type throws, base.Dispose(true) runs before the exception
			// leaves the constructor.
			bool constructed = false;
			
			try
			{
		        m_EngineType = EngineType.BACKUP;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		//! Initializes everything for backup
		protected override int Initialize()
		{
			int hr;
			hr = base.InitializeBase();

			if (hr < 0)
			{
				return -1;
			}

			// Local write
			m_BackupWriter = new StageWriter(m_dwBlockSize, m_BackupTicket, 
					m_SessionPrefix, m_Logger);

			// Initialize write destinations
			hr = m_BackupWriter.Initialize(m_AuthToken, (ulong)m_Settings.MaxBackupStageSize, null);
			// The error code tells the other process why the run stopped. A failure in
			// InitializeBase returns -1 without setting one here.
			if (hr < 0)
			{
				m_IpcChannel.Backup.ErrorCode = ErrorCodes.OnlineBackupErrorWriting;
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// Waits until the stage takes the next archive: the staged archives and the write cache
		/// fit in MaxBackupStageSize (an empty stage always takes it) and the stage drive has room
		/// for the cache. The state reads UPLOADING_FINAL while the uploads make room. Returns 1,
		/// or -1 when the backup is aborted meanwhile. The last archive takes the same test.
		/// </summary>
		protected override unsafe int CheckAndWaitForStageFree(bool bLast)
		{
			BackupProcessStates state = m_IpcChannel.Engine.BackupProcessState;
			int hr = 1;
			while (true)
			{
				if (CheckForPauseOrAbort() < 0)
				{
					hr = -1;
					break;
				}

				int nArchives;
				long staged = m_BackupWriter.GetStageSize(&nArchives);
				long needed = m_BackupWriter.GetCurrentSize();
				if ((nArchives == 0 || staged + needed <= m_Settings.MaxBackupStageSize) && m_BackupWriter.GetStageFreeSpace() > needed)
				{
					break;
				}

				if (m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.UPLOADING_FINAL)
				{
					m_BackupLog.Log("Waiting for the upload of {0} staged archives", nArchives);
					m_IpcChannel.Engine.BackupProcessState = BackupProcessStates.UPLOADING_FINAL;
				}
				System.Threading.Thread.Sleep(1000);
			}

			if (m_IpcChannel.Engine.BackupProcessState == BackupProcessStates.UPLOADING_FINAL)
			{
				m_IpcChannel.Engine.BackupProcessState = state;
			}
			return hr;
		}

		/// <summary>
		/// There is no post-backup work, so this always succeeds.
		/// </summary>
		protected override int DoPostBackupStuff()
		{
			return 0;
		}

        protected override int SendSnapshot()
        {
			m_IpcChannel.Upload.SnapshotSizeDone = 0;
            FileInfo info = new FileInfo(m_SnapshotFileName);
            // Lengths above int.MaxValue (2,147,483,647 bytes) do not fit this cast.
            m_IpcChannel.Upload.SnapshotSize = (int)info.Length;
            m_IpcChannel.Engine.BackupProcessState = Telmetra.Lib.BackupProcessStates.BACKUP_STAGE_UPLOAD_SNAPSHOT;

            int hr = m_BwMachineClient.SendSnapshot(m_SnapshotFileName, m_BackupTicket, m_IpcChannel.Upload);
            
            // The snapshot is deleted whether or not the upload succeeded, unless LeaveSnapshot is
            // set. A failed delete is only logged, and hr is returned unchanged.
            if (!Telmetra.Data.Settings.LeaveSnapshot)
            {
                try
                {
                    System.IO.File.Delete(m_SnapshotFileName);
                }
                catch (Exception e)
                {
                    m_Logger.LogDebug("OnlineBackup.cpp", 80, "Telmetra::Backup::OnlineBackup::SendSnapshot",
                        "Error deleting snapshot file, {0}", new object[] { e });
                }
            }
            else
            {
                m_Logger.LogDebug("OnlineBackup.cpp", 85, "Telmetra::Backup::OnlineBackup::SendSnapshot",
                    "Local copy of snapshot not removed, {0}", new object[] { m_SnapshotFileName });
            }

            return hr;
        }
	}
}
