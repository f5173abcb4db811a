namespace Telmetra.Data.IPC
{
    using System;
    using System.Net.Sockets;
    using System.ServiceModel;

    /// <summary>
    /// Client of the service's IControl (see Server). Connect does not reach the service, so it
    /// does not fail; a call through Control throws a CommunicationException (EndpointNotFound
    /// when no service listens).
    /// </summary>
    public class Client : IDisposable
    {
        ChannelFactory<IControl> m_Factory;
        IControl m_Control;

        public void Connect()
        {
            Close();
            m_Factory = new ChannelFactory<IControl>(Server.CreateBinding(), new EndpointAddress(Server.Address));
        }

        /// <summary>
        /// The channel is made on first use: Mono's net.tcp channel connects as it is made (on
        /// Windows the first call does), and the callers expect the failure from the call.
        /// </summary>
        public IControl Control
        {
            get
            {
                if (m_Control == null && m_Factory != null)
                {
                    try
                    {
                        m_Control = m_Factory.CreateChannel();
                    }
                    catch (SocketException e)
                    {
                        throw new EndpointNotFoundException("No Telmetra service listens at " + Server.Address, e);
                    }
                }
                return m_Control;
            }
        }

        /// <summary>
        /// Closes the channel; a faulted one (a failed call) is aborted, so this never throws.
        /// </summary>
        public void Close()
        {
            if (m_Control != null)
                CloseOrAbort((ICommunicationObject)m_Control);
            m_Control = null;
            if (m_Factory != null)
                CloseOrAbort(m_Factory);
            m_Factory = null;
        }

        public void Dispose()
        {
            Close();
        }

        internal static void CloseOrAbort(ICommunicationObject obj)
        {
            try
            {
                if (obj.State == CommunicationState.Faulted)
                    obj.Abort();
                else
                    obj.Close();
            }
            catch (Exception)
            {
                obj.Abort();
            }
        }
    }
}
