using System;

namespace Telmetra.Lib
{
    /// <summary>
    /// Results of IpcChannel.Initialize, which returns an Int32.
    /// </summary>
    public static class Errors
    {
        public const Int32 NoError = 0;
    }
}
