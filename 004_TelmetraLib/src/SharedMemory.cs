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
        private void*   m_hShMemTxEvent;
        private void*   m_hShMemRxEvent;
        private void*   m_hMapFile;
        private Byte*   m_BaseAddress;
        private UInt32  m_MappedSize;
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
                NativeMethods.UnmapViewOfFile((void*)m_BaseAddress);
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
    }
}
