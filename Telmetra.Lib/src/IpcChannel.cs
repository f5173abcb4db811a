/*
 * Opens a shared-memory block as either its server or a client and exposes it through seven view
 * objects that all wrap one pointer to the block's base, read as an _IM_IPC_PERF. Initialize must
 * succeed before the views or the base pointer are used; until then they are null. Close is
 * reached from Dispose and from the finalizer. It releases the views first and the shared memory
 * last, and it can be called repeatedly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Telmetra.Lib
{
    public class IpcChannel : IDisposable
    {
        public ControlInfo Control;
        public EngineInfo Engine;
        public BackupInfo Backup;
        public UploadInfo Upload;
        public ShmLicense License;
        public RestoreInfo Restore;
        public ABLInfo ABL;

        /// <summary>
        /// The named event that the engine sets when it has staged an archive and the service's
        /// upload manager waits on.
        /// </summary>
        public const string ArchiveSignalName = "Global\\TelmetraArchiveSignal";

        /// <summary>
        /// Decides in Initialize whether the shared memory is set up with InitializeServer or
        /// InitializeClient.
        /// </summary>
        private bool              m_bIsServer;
        private SharedMemory      m_ShMem;
        /// <summary>
        /// Base of the mapped block; it stays null until Initialize gets past the error check.
        /// </summary>
        private unsafe _IM_IPC_PERF*  m_pStatus;

        public IpcChannel(bool bServer)
        {
            m_bIsServer = bServer;
            m_ShMem     = null;
        }

        ~IpcChannel()
        {
            Close();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe Int32 Initialize()
        {
            Int32 result     = 0;
            var   shareMem   = new SharedMemory();
            m_ShMem          = shareMem;

            if (shareMem == null)
                return -1;

            if (m_bIsServer)
            {
                result = shareMem.InitializeServer();
            }
            else
            {
                result = shareMem.InitializeClient();
            }

            // On failure the error code is returned with m_ShMem kept, but the views and m_pStatus
            // are not set, so callers must check for Errors.NoError before using them.
            if (result != Errors.NoError)
                return result;
            
            Byte* pShMem    = m_ShMem.GetBaseAddress();
            m_pStatus       = (_IM_IPC_PERF*)pShMem;

            // All seven views wrap this same pointer, so they read and write one shared block.
            Control         = new ControlInfo((_IM_IPC_PERF *)pShMem);
            Engine          = new EngineInfo(m_pStatus);
            Backup          = new BackupInfo(m_pStatus);
            Upload          = new UploadInfo(m_pStatus);
            License         = new ShmLicense(m_pStatus);
            Restore         = new RestoreInfo(m_pStatus);
            ABL             = new ABLInfo(m_pStatus);

            return result;
        }

        public void Close()
        {
            // Each view is disposed only if it implements IDisposable, then nulled so a repeated
            // Close skips it.
            if (Control != null)
            {
                (Control as IDisposable)?.Dispose();
                Control = null;
            }
             if (Engine != null)
            {
                (Engine as IDisposable)?.Dispose();
                Engine = null;
            }
            if (Backup != null)
            {
                (Backup as IDisposable)?.Dispose();
                Backup = null;
            }

            if (Upload != null)
            {
                (Upload as IDisposable)?.Dispose();
                Upload = null;
            }

            if (Restore != null)
            {
                (Restore as IDisposable)?.Dispose();
                Restore = null;
            }

            if (ABL != null)
            {
                (ABL as IDisposable)?.Dispose();
                ABL = null;
            }

            if (License != null)
            {
                (License as IDisposable)?.Dispose();
                License = null;
            }

            // The shared memory is closed only after every view has been dropped, since each view
            // holds a pointer into it.
            if (m_ShMem != null)
            {
                m_ShMem.Close();
                m_ShMem.Dispose();
                m_ShMem = null;
            }
        }

        /// <summary>
        /// Returns null if Initialize has not yet succeeded.
        /// </summary>
        unsafe public void* GetBaseAddress()
        {
            return m_pStatus;
        }

    }
}
