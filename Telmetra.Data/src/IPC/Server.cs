namespace Telmetra.Data.IPC
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;

    /// <summary>
    /// WCF host of IControl for the service: the given object serves every client (a singleton).
    /// NetTcp on the loopback address only (NetNamedPipe does not work under Mono); Client
    /// calls the same address.
    /// </summary>
    public class Server
    {
        internal const string Address = "net.tcp://127.0.0.1:18230/Telmetra/Control";

        IControl m_Control;
        ServiceHost m_Host;

        public Server(IControl control)
        {
            m_Control = control;
            m_Host = null;
        }

        /// <summary>
        /// The binding of both ends. GetAuthToken can wait up to 5 minutes for the auth mutex and
        /// up to 10 for the auth server (ApiClientBase), so a call may take that long; it still ends.
        /// Mono's transaction-flow channel leaves an ambient transaction on the calling thread,
        /// which later SQLite connections on that thread fail on, so the binding goes without it.
        /// </summary>
        public static Binding CreateBinding()
        {
            var elements = new NetTcpBinding(SecurityMode.None).CreateBindingElements();
            elements.Remove(elements.Find<TransactionFlowBindingElement>());
            var binding = new CustomBinding(elements);
            binding.SendTimeout = TimeSpan.FromMinutes(20);
            return binding;
        }

        /// <summary>
        /// Opens the host; throws when the address is in use. A host is not reopened after Stop,
        /// so every Start makes a new one.
        /// </summary>
        public void Start()
        {
            if (m_Host != null)
                return;

            var host = new ServiceHost(m_Control);
            // A given instance needs InstanceContextMode.Single; Mono does not read it from the
            // service class, so it is set on the host.
            var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (behavior == null)
            {
                behavior = new ServiceBehaviorAttribute();
                host.Description.Behaviors.Add(behavior);
            }
            behavior.InstanceContextMode = InstanceContextMode.Single;
            host.AddServiceEndpoint(typeof(IControl), CreateBinding(), Address);
            host.Open();
            m_Host = host;
        }

        /// <summary>
        /// Closes the host; the calls in progress may finish for a few seconds.
        /// </summary>
        public void Stop()
        {
            if (m_Host == null)
                return;

            try
            {
                m_Host.Close(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                m_Host.Abort();
            }
            m_Host = null;
        }
    }
}
