/*
 * Applies the same duplex client pattern as the connector client to a CTI service whose owner is
 * an integer user id and whose callbacks carry only an integer call id. CTIContractClient forwards
 * contract calls to its channel. MakeOutboundCall keeps a static proxy, recreating it through
 * GetInstance when absent, faulted or closed, and then places the call. GetInstance assembles an
 * unsecured net.tcp endpoint at host:port/Service around the callback object, optionally
 * registering the owner first. CTIClient is a callback that does nothing, for proxies that only
 * dial.
 */
using System;
using System.ServiceModel;

namespace PellaRel.CTI
{
    [ServiceContract(CallbackContract = typeof(ICTIContractCallback))]
    public interface ICTIContract
    {
        [OperationContract]
        void RegisterOwner(int userId);

        [OperationContract]
        void CheckConnection();

        [OperationContract]
        void MakeCall(string extension, string number);

        [OperationContract]
        void CloseInstance();
    }

    public interface ICTIContractCallback
    {
        [OperationContract]
        void OnAddCall(int callId);

        [OperationContract]
        void OnUpdateCall(int callId);

        [OperationContract]
        void OnUpdateForAnotherUser(int callId);

        [OperationContract]
        void OnCompleteCall(int callId);

        [OperationContract]
        void CloseInstance();
    }

    /// <summary>
    /// Every handler is empty, so notices the service pushes to an outbound-only proxy are accepted
    /// and dropped.
    /// </summary>
    class CTIClient : ICTIContractCallback
    {
        #region ICTIContractCallback Members

        public void OnAddCall(int callId)
        { }

        public void OnUpdateCall(int callId)
        { }

        public void OnUpdateForAnotherUser(int callId)
        { }

        public void OnCompleteCall(int callId)
        { }

        public void CloseInstance()
        { }


        #endregion
    };

    public class CTIContractClient : DuplexClientBase<ICTIContract>, ICTIContract
    {
        /// <summary>
        /// Callback object kept for CloseInstance, which passes the close to it instead of the
        /// channel.
        /// </summary>
        private readonly ICTIContractCallback client;

        /// <summary>
        /// Static and per class, so all callers share one proxy, separate from the connector
        /// client's CallInstance.
        /// </summary>
        public static ICTIContract CallInstance { get; protected set; }

        public CTIContractClient(InstanceContext callbackInstance, ICTIContractCallback client)
            : base(callbackInstance)
        {
            this.client = client;
        }

        public CTIContractClient(InstanceContext callbackInstance, string endpointConfigurationName, ICTIContractCallback client)
            : base(callbackInstance, endpointConfigurationName)
        {
            this.client = client; 
        }

        /// <summary>
        /// Used by GetInstance; the endpoint already carries the address and the unsecured binding.
        /// </summary>
        public CTIContractClient(InstanceContext callbackInstance, System.ServiceModel.Description.ServiceEndpoint endpoint, ICTIContractCallback client)
            : base(callbackInstance, endpoint)
        {
            this.client = client; 
        }

        #region ICTIContract Members

        /// <summary>
        /// Sends the user id as owner of this session; GetInstance calls it right after building
        /// the proxy when asked to.
        /// </summary>
        public void RegisterOwner(int userId)
        {
            Channel.RegisterOwner(userId);
        }

        public void CheckConnection()
        {
            Channel.CheckConnection();
        }

        public void MakeCall(string extension, string number)
        {
            Channel.MakeCall(extension, number);
        }

        public static void MakeOutboundCall(string extension, string number, string ctiHost, int ctiPort)
        {
            // Null, Faulted or Closed proxies are replaced; any other state, including Created, is
            // reused and opens on its first call.
            if (CallInstance == null || ((ICommunicationObject)CallInstance).State == CommunicationState.Faulted || ((ICommunicationObject)CallInstance).State == CommunicationState.Closed)
            {
                // Abort, not Close, because Close on a faulted channel throws.
                if (CallInstance != null) ((ICommunicationObject)CallInstance).Abort();
                // User id 0 is passed but not sent, because registerOwner is false.
                CallInstance = GetInstance(false, ctiHost, ctiPort, 0, new CTIClient());
            }

            CallInstance.MakeCall(extension, number);
        }

        #endregion

        protected static ICTIContract GetInstance(bool registerOwner, string ctiHost, int ctiPort, int curUserId, ICTIContractCallback client)
        {
            CTIContractClient _iFAS_Client = null;

            InstanceContext context = new InstanceContext(client);
            Uri baseAddress = new Uri(string.Format("net.tcp://{0}:{1}", ctiHost, ctiPort));

            ServiceHost host = new ServiceHost(typeof(CTIContractClient), baseAddress);
            System.ServiceModel.Description.ServiceEndpoint endpoint = new System.ServiceModel.Description.ServiceEndpoint(new System.ServiceModel.Description.ContractDescription("Service"));

            NetTcpBinding tcpbinding = new NetTcpBinding();
            // The longest send timeout that a socket takes in milliseconds: Mono's net.tcp channel turns
            // TimeSpan.MaxValue into a negative one on x86, and the send then fails.
            tcpbinding.SendTimeout = System.TimeSpan.FromMilliseconds(int.MaxValue);
            // Maximal receive timeout so the duplex session is not closed while no notices arrive.
            tcpbinding.ReceiveTimeout = System.TimeSpan.MaxValue;

            //** Prevent security requirement
            tcpbinding.Security.Mode = System.ServiceModel.SecurityMode.None;
            tcpbinding.Security.Transport.ClientCredentialType = System.ServiceModel.TcpClientCredentialType.None;
            tcpbinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            tcpbinding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.None;

            // The host is never opened; it only yields the endpoint description with address,
            // binding and contract.
            System.ServiceModel.Description.ServiceEndpoint ep = host.AddServiceEndpoint(typeof(ICTIContract), tcpbinding, "Service");

            _iFAS_Client = new CTIContractClient(context, ep, client);

            if (registerOwner)
            {
                // First call on the fresh proxy, which opens the connection as it registers the
                // user.
                _iFAS_Client.RegisterOwner(curUserId);
            }

            return _iFAS_Client;
        }

        #region ICTIContractCallback Members

        /// <summary>
        /// Goes to the local callback object; nothing is sent to the service.
        /// </summary>
        public void CloseInstance()
        {
            client.CloseInstance();
        }

        #endregion
    }
}
