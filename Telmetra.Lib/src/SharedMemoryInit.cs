using System;

namespace Telmetra.Lib
{
    unsafe partial class SharedMemory
    {
        /// <summary>
        /// Global names, so that the service in session 0 and the programs in a user session open
        /// the same objects.
        /// </summary>
        private const string ShMemName      = "Global\\TelmetraShMem";
        private const string ShMemMutexName = "Global\\TelmetraShMemMutex";
        private const string ShMemTxName    = "Global\\TelmetraShMemTx";
        private const string ShMemRxName    = "Global\\TelmetraShMemRx";

        private const int    SecDescSize    = 64;
        private const int    AclSize        = 64;

        /// <summary>
        /// Creates the block and its mutex and events, open to Everyone, so that the LocalSystem
        /// service shares them with the user's programs. Returns 0, or the negative number of the
        /// step that failed; what was opened before it stays in the fields for Close.
        /// </summary>
        public Int32 InitializeServer()
        {
            Byte*                                   pSecDesc = stackalloc Byte[SecDescSize];
            Byte*                                   pAcl     = stackalloc Byte[AclSize];
            void*                                   psid     = (void*)0;
            NativeMethods.SECURITY_ATTRIBUTES       sa;

            if (!NativeMethods.ConvertStringSidToSidW("S-1-1-0", &psid))
                return -1;

            m_psidWorldSid = psid;

            if (!NativeMethods.InitializeAcl(pAcl, AclSize, NativeMethods.ACL_REVISION) ||
                !NativeMethods.AddAccessAllowedAce(pAcl, NativeMethods.ACL_REVISION, NativeMethods.GENERIC_ALL, m_psidWorldSid) ||
                !NativeMethods.InitializeSecurityDescriptor(pSecDesc, NativeMethods.SECURITY_DESCRIPTOR_REVISION) ||
                !NativeMethods.SetSecurityDescriptorDacl(pSecDesc, true, pAcl, false))
                return -2;

            sa.nLength              = sizeof(NativeMethods.SECURITY_ATTRIBUTES);
            sa.lpSecurityDescriptor = pSecDesc;
            sa.bInheritHandle       = 0;

            m_MappedSize = (UInt32)sizeof(_IM_IPC_PERF);
            m_hMapFile   = NativeMethods.CreateFileMappingW(NativeMethods.INVALID_HANDLE_VALUE, &sa, NativeMethods.PAGE_READWRITE,
                                                            0, m_MappedSize, ShMemName);
            if (m_hMapFile == (void*)0)
                return -3;

            m_BaseAddress = (Byte*)NativeMethods.MapViewOfFile(m_hMapFile, NativeMethods.FILE_MAP_ALL_ACCESS, 0, 0, (UIntPtr)m_MappedSize);
            if (m_BaseAddress == (Byte*)0)
                return -4;

            m_hShMemMutex = NativeMethods.CreateMutexW(&sa, false, ShMemMutexName);
            if (m_hShMemMutex == (void*)0)
                return -5;

            m_hShMemTxEvent = NativeMethods.CreateEventW(&sa, false, false, ShMemTxName);
            if (m_hShMemTxEvent == (void*)0)
                return -6;

            m_hShMemRxEvent = NativeMethods.CreateEventW(&sa, false, false, ShMemRxName);
            if (m_hShMemRxEvent == (void*)0)
                return -7;

            return 0;
        }

        /// <summary>
        /// Opens what the server created; fails with -3 while no server has made the block.
        /// Returns 0 or the same step numbers as InitializeServer.
        /// </summary>
        public Int32 InitializeClient()
        {
            m_hMapFile = NativeMethods.OpenFileMappingW(NativeMethods.FILE_MAP_ALL_ACCESS, false, ShMemName);
            if (m_hMapFile == (void*)0)
                return -3;

            m_MappedSize  = (UInt32)sizeof(_IM_IPC_PERF);
            m_BaseAddress = (Byte*)NativeMethods.MapViewOfFile(m_hMapFile, NativeMethods.FILE_MAP_ALL_ACCESS, 0, 0, (UIntPtr)m_MappedSize);
            if (m_BaseAddress == (Byte*)0)
                return -4;

            m_hShMemMutex = NativeMethods.OpenMutexW(NativeMethods.SYNCHRONIZE | NativeMethods.MUTEX_MODIFY_STATE, false, ShMemMutexName);
            if (m_hShMemMutex == (void*)0)
                return -5;

            m_hShMemTxEvent = NativeMethods.OpenEventW(NativeMethods.SYNCHRONIZE | NativeMethods.EVENT_MODIFY_STATE, false, ShMemTxName);
            if (m_hShMemTxEvent == (void*)0)
                return -6;

            m_hShMemRxEvent = NativeMethods.OpenEventW(NativeMethods.SYNCHRONIZE | NativeMethods.EVENT_MODIFY_STATE, false, ShMemRxName);
            if (m_hShMemRxEvent == (void*)0)
                return -7;

            return 0;
        }
    }
}
