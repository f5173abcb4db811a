/*
 * Manages the native handles behind one named shared memory block: a file mapping, its mapped
 * view, a mutex, two events and a security identifier. NativeMethods declares the kernel32 and
 * advapi32 calls for creating or opening these named objects and for building a security
 * descriptor with an access list. Close unmaps the view first, then closes the mapping and the
 * synchronisation handles and frees the SID, zeroing each field. Dispose frees only the SID. The
 * getters return raw pointers and handles that stay owned by this instance and become invalid once
 * Close runs.
 */
using System;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Telmetra.Lib
{
    unsafe partial class SharedMemory : IDisposable
    {
        /// <summary>
        /// Zero means "not held" for every handle and pointer below, and every release puts the
        /// field back to zero.
        /// </summary>
        private void*   m_hShMemMutex;
        /// <summary>
        /// Handles returned for this event and the next stay owned here. Close is the only code
        /// shown that releases them.
        /// </summary>
        private void*   m_hShMemTxEvent;
        private void*   m_hShMemRxEvent;
        private void*   m_hMapFile;
        /// <summary>
        /// Start of the mapped view. IpcChannel reads it as its status layout from offset zero, so
        /// every pointer derived from it is invalid once Close unmaps it.
        /// </summary>
        private Byte*   m_BaseAddress;
        private UInt32  m_MappedSize;
        /// <summary>
        /// Allocated by ConvertStringSidToSidW, so it is released with LocalFree and not with
        /// CloseHandle.
        /// </summary>
        private void*   m_psidWorldSid;

        /// <summary>
        /// With all fields zero, Close or Dispose on an instance that was never opened releases
        /// nothing.
        /// </summary>
        public SharedMemory()
        {
            m_hMapFile     = (void*)0;
            m_BaseAddress  = (Byte*)0;
            m_hShMemMutex  = (void*)0;
            m_hShMemTxEvent = (void*)0;
            m_hShMemRxEvent = (void*)0;
            m_psidWorldSid  = (void*)0;
            m_MappedSize    = 0;
        }

        /// <summary>
        /// Releases only the security identifier. The view and handles are released by Close.
        /// </summary>
        private void freeStuff()
        {
            if (m_psidWorldSid != (void*)0)
            {
                NativeMethods.LocalFree(m_psidWorldSid);
                m_psidWorldSid = (void*)0;
            }
        }

        /// <summary>
        /// Returns zero before a view is mapped or after Close. IpcChannel reads it only after
        /// setup has reported success.
        /// </summary>
        public byte* GetBaseAddress()
        {
            return m_BaseAddress;
        }

        /// <summary>
        /// The view is unmapped before the mapping handle is closed. Return values are ignored and
        /// each field is zeroed anyway, so calling Close again frees nothing twice.
        /// </summary>
        public void Close()
        {
            if (m_BaseAddress != (Byte*)0)
            {
                NativeMethods.UnmapViewOfFile(m_BaseAddress);
                m_BaseAddress = (Byte*)0;
            }
            
            if (m_hMapFile != (void*)0)
            {
                NativeMethods.CloseHandle(m_hMapFile);
                m_hMapFile  = (void*)0;
            }

            if(m_hShMemMutex != (void*)0)
            {
                NativeMethods.CloseHandle(m_hShMemMutex);
                m_hShMemMutex = (void*)0;
            }

            if(m_hShMemTxEvent != (void*)0)
            {
                NativeMethods.CloseHandle(m_hShMemTxEvent);
                m_hShMemTxEvent = (void*)0;
            }

            if(m_hShMemRxEvent != (void*)0)
            {
                NativeMethods.CloseHandle(m_hShMemRxEvent);
                m_hShMemRxEvent = (void*)0;
            }

            // freeStuff frees this too. Both zero the field, so only the first call releases it.
            if(m_psidWorldSid != (void*)0)
            {
                NativeMethods.LocalFree(m_psidWorldSid);
                m_psidWorldSid = (void*)0;
            }
        }

        /// <summary>
        /// Returns zero when no mutex is held. The caller must not close the handle, because Close
        /// closes it.
        /// </summary>
        public void* GetMutex()
        {
            return m_hShMemMutex;
        }

        public void* GetTxEvent()
        {
            return m_hShMemTxEvent;
        }

        public void* GetRxEvent()
        {
            return m_hShMemRxEvent;
        }

        /// <summary>
        /// Disposal frees only the security identifier. The mapping and handles need Close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released, and the mapping stays open until Close is
            // called.
            if (disposing)
            {
                freeStuff();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

    /// <summary>
    /// Handles and pointers are plain void* rather than SafeHandle, so nothing is released
    /// automatically. The Create, Open and Map functions return a null pointer on failure, which
    /// matches the class's rule that zero means "not held".
    /// </summary>
    internal static unsafe class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern void* LocalFree(void* hMem);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnmapViewOfFile(void* lpBaseAddress);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(void* hObject);

        /// <summary>
        /// Win32 values passed as page protection, access masks and structure revisions to the
        /// imports below.
        /// </summary>
        public const UInt32 PAGE_READWRITE               = 0x04;
        public const UInt32 FILE_MAP_ALL_ACCESS          = 0x000F001F;
        public const UInt32 SYNCHRONIZE                  = 0x00100000;
        public const UInt32 MUTEX_MODIFY_STATE           = 0x0001;
        public const UInt32 EVENT_MODIFY_STATE           = 0x0002;
        public const UInt32 GENERIC_ALL                  = 0x10000000;
        public const UInt32 ACL_REVISION                 = 2;
        public const UInt32 SECURITY_DESCRIPTOR_REVISION = 1;

        /// <summary>
        /// A file mapping backed by the paging file rather than by a file.
        /// </summary>
        public static readonly void* INVALID_HANDLE_VALUE = (void*)(-1);

        /// <summary>
        /// The sequential layout matches the native structure. nLength must be set to the
        /// structure's size, and bInheritHandle is a 4-byte BOOL, which is why it is an Int32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public Int32 nLength;
            public void* lpSecurityDescriptor;
            public Int32 bInheritHandle;
        }

        /// <summary>
        /// The mapping size is split into two 32-bit halves. For example, 4096 bytes is passed as
        /// high 0 and low 4096. The name lets another process reach the same section through
        /// OpenFileMappingW.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* CreateFileMappingW(void* hFile, SECURITY_ATTRIBUTES* lpAttributes, UInt32 flProtect,
                                                      UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* OpenFileMappingW(UInt32 dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

        /// <summary>
        /// The offset is also split into high and low halves. Passing zero for dwNumberOfBytesToMap
        /// maps the whole mapping.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void* MapViewOfFile(void* hFileMappingObject, UInt32 dwDesiredAccess, UInt32 dwFileOffsetHigh,
                                                 UInt32 dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* CreateMutexW(SECURITY_ATTRIBUTES* lpMutexAttributes, [MarshalAs(UnmanagedType.Bool)] bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* OpenMutexW(UInt32 dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

        /// <summary>
        /// bManualReset chooses whether the event stays signalled until it is reset, or resets
        /// itself after releasing one waiter.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* CreateEventW(SECURITY_ATTRIBUTES* lpEventAttributes, [MarshalAs(UnmanagedType.Bool)] bool bManualReset,
                                                [MarshalAs(UnmanagedType.Bool)] bool bInitialState, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void* OpenEventW(UInt32 dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

        /// <summary>
        /// The SID comes back in memory that LocalFree releases.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ConvertStringSidToSidW(string StringSid, void** Sid);

        /// <summary>
        /// The caller supplies the descriptor buffer. This call only formats it, and the descriptor
        /// has no access list until SetSecurityDescriptorDacl attaches one.
        /// </summary>
        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InitializeSecurityDescriptor(void* pSecurityDescriptor, UInt32 dwRevision);

        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetSecurityDescriptorDacl(void* pSecurityDescriptor, [MarshalAs(UnmanagedType.Bool)] bool bDaclPresent,
                                                            void* pDacl, [MarshalAs(UnmanagedType.Bool)] bool bDaclDefaulted);

        /// <summary>
        /// nAclLength must cover the ACL header plus every ACE added later. AddAccessAllowedAce
        /// fails if the buffer is too small.
        /// </summary>
        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InitializeAcl(void* pAcl, UInt32 nAclLength, UInt32 dwAclRevision);

        /// <summary>
        /// Grants the AccessMask rights to the SID. The ACL keeps its own copy of the SID.
        /// </summary>
        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AddAccessAllowedAce(void* pAcl, UInt32 dwAceRevision, UInt32 AccessMask, void* pSid);
    }
}
