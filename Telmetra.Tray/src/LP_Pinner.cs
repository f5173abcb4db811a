/*
 * Pins a managed object with a pinned GCHandle when constructed and exposes its fixed address
 * through Ptr. Dispose frees the handle only once and zeroes the pointer, and the finalizer calls
 * the same Dispose.
 */
using System;
using System.Runtime.InteropServices;
using IntPtr = System.IntPtr;

namespace Telmetra.Tray
{
    class LP_Pinner : IDisposable
    {
        System.Runtime.InteropServices.GCHandle handle;
        private bool disposed = false;
        private IntPtr ptr;

        public LP_Pinner(Object obj)
        {
            handle = System.Runtime.InteropServices.GCHandle.Alloc(obj,
                System.Runtime.InteropServices.GCHandleType.Pinned);
            // The address stays fixed only while the handle is held.
            ptr = handle.AddrOfPinnedObject();
        }

        ~LP_Pinner()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                handle.Free();
                ptr = IntPtr.Zero;
            }
        }

        public IntPtr Ptr
        {
            get
            {
                return ptr;
            }
        }
    }
}
