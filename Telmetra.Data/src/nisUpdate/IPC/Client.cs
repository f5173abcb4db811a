using System;
using System.ServiceModel;

namespace Telmetra.Data.nisUpdate.IPC
{
    /// <summary>
    /// Client of the updater service's IControl, NetTcp on the loopback address. Under Mono, Connect
    /// already reaches the updater and throws when none listens.
    /// </summary>
    public class Client : IDisposable
    {
        public const string Address = "net.tcp://127.0.0.1:18231/nisUpdate/Control";

        ChannelFactory<IControl> m_Factory;

        public IControl Control { get; private set; }

        public void Connect()
        {
            Close();
            m_Factory = new ChannelFactory<IControl>(Telmetra.Data.IPC.Server.CreateBinding(), new EndpointAddress(Address));
            try
            {
                Control = m_Factory.CreateChannel();
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Closes the channel; a faulted one is aborted, so this never throws.
        /// </summary>
        public void Close()
        {
            var channel = Control as ICommunicationObject;
            Control = null;
            if (channel != null)
                Telmetra.Data.IPC.Client.CloseOrAbort(channel);
            if (m_Factory != null)
                Telmetra.Data.IPC.Client.CloseOrAbort(m_Factory);
            m_Factory = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
