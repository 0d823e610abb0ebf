/*
 * Defines a duplex WCF contract for a connector service: the client registers a device number,
 * checks the connection, places calls and closes, and the service pushes call added, updated,
 * completed and close notices back through the callback contract. ConnectorContractClient passes
 * contract calls to its channel. Its static MakeOutboundCall keeps one shared proxy in
 * CallInstance, rebuilding it through GetInstance when it is missing, faulted or closed, and then
 * places the call. GetInstance builds an unsecured net.tcp endpoint from host and port and pairs
 * it with a callback object. ConnectorClient is a callback that ignores every notice.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace PellaRel.CTI.CRMConnector
{
    [ServiceContract(CallbackContract = typeof(IConnectorContractCallback))]
    public interface IConnectorContract
    {
        [OperationContract]
        void RegisterOwner(string deviceTel);

        [OperationContract]
        void CheckConnection();

        [OperationContract]
        void MakeCall(string extension, string number);

        [OperationContract]
        void CloseInstance();
    }

    public interface IConnectorContractCallback
    {
        [OperationContract]
        void OnAddCall(string commonId, string callerName, string callerTel, int direction, int state);

        [OperationContract]
        void OnUpdateCall(string commonId, string callerName, string callerTel, int direction, int state);

        [OperationContract]
        void OnUpdateForAnotherUser(string commonId);

        [OperationContract]
        void OnCompleteCall(string commonId);

        [OperationContract]
        void CloseInstance();
    }

    /// <summary>
    /// Callback target whose handlers are all empty, used when a proxy only places calls and
    /// incoming notices need no handling.
    /// </summary>
    class ConnectorClient : IConnectorContractCallback
    {
        #region ICTIContractCallback Members

        public void CloseInstance()
        { }

        public void OnAddCall(string commonId, string callerName, string callerTel, int direction, int state)
        { }

        public void OnCompleteCall(string commonId)
        { }

        public void OnUpdateCall(string commonId, string callerName, string callerTel, int direction, int state)
        { }

        public void OnUpdateForAnotherUser(string commonId)
        { }
        #endregion
    };

    public class ConnectorContractClient : DuplexClientBase<IConnectorContract>, IConnectorContract
    {
        /// <summary>
        /// Callback object given at construction; CloseInstance hands off to it rather than to the
        /// channel.
        /// </summary>
        private readonly IConnectorContractCallback client;

        /// <summary>
        /// Shared proxy reused by MakeOutboundCall; being static, one instance serves every caller
        /// of this type in the process.
        /// </summary>
        public static IConnectorContract CallInstance { get; protected set; }

        public ConnectorContractClient(InstanceContext callbackInstance, IConnectorContractCallback client)
            : base(callbackInstance)
        {
            this.client = client;
        }

        public ConnectorContractClient(InstanceContext callbackInstance, string endpointConfigurationName, IConnectorContractCallback client)
            : base(callbackInstance, endpointConfigurationName)
        {
            this.client = client;
        }

        /// <summary>
        /// Constructor used by GetInstance: the callback context plus a prebuilt endpoint that
        /// already carries address and binding.
        /// </summary>
        public ConnectorContractClient(InstanceContext callbackInstance, ServiceEndpoint endpoint, IConnectorContractCallback client)
            : base(callbackInstance, endpoint)
        {
            this.client = client;
        }

        #region ICTIContract Members

        /// <summary>
        /// Like CheckConnection and MakeCall, passes straight to the channel, which opens on its
        /// first call and throws if the service cannot be reached.
        /// </summary>
        public void RegisterOwner(string deviceTel)
        {
            Channel.RegisterOwner(deviceTel);
        }

        public void CheckConnection()
        {
            Channel.CheckConnection();
        }

        public void MakeCall(string extension, string number)
        {
            Channel.MakeCall(extension, number);
        }

        public  static void MakeOutboundCall(string extension, string number, string ctiHost, int ctiPort)
        {
            // Rebuild when no proxy exists or it can no longer carry calls; Created, Opened and
            // other states are reused as they are.
            if (CallInstance == null
                || ((ICommunicationObject)CallInstance).State == CommunicationState.Faulted
                || ((ICommunicationObject)CallInstance).State == CommunicationState.Closed)
            { 
                // Abort rather than Close, since closing a faulted channel throws; Abort just
                // tears it down.
                if (CallInstance != null)
                {
                    ((ICommunicationObject)CallInstance).Abort();
                }
                // Outbound-only proxy: no owner registration, an empty device number and a
                // callback that drops all notices.
                CallInstance = GetInstance(false, ctiHost, ctiPort, string.Empty, new ConnectorClient());
            }

            // If this call faults the channel, the next MakeOutboundCall sees the Faulted state
            // and replaces the proxy.
            CallInstance.MakeCall(extension, number);
        }
        #endregion

        protected static IConnectorContract GetInstance(bool registerOwner, string ctiHost, int ctiPort, string deviceTel, IConnectorContractCallback client)
        {
            ConnectorContractClient _iFAS_Client = null;

            InstanceContext context = new InstanceContext(client);
            Uri baseAddress = new Uri(string.Format("net.tcp://{0}:{1}", ctiHost, ctiPort));

            ServiceHost host = new ServiceHost(typeof(ConnectorContractClient), baseAddress);
            System.ServiceModel.Description.ServiceEndpoint endpoint = new System.ServiceModel.Description.ServiceEndpoint(new System.ServiceModel.Description.ContractDescription("Service"));

            NetTcpBinding tcpbinding = new NetTcpBinding();
            // The longest send timeout that a socket takes in milliseconds: Mono's net.tcp channel turns
            // TimeSpan.MaxValue into a negative one on x86, and the send then fails.
            tcpbinding.SendTimeout = System.TimeSpan.FromMilliseconds(int.MaxValue);
            // A maximal receive timeout keeps the idle duplex session from being dropped for
            // inactivity while it waits for notices.
            tcpbinding.ReceiveTimeout = System.TimeSpan.MaxValue;

            //** Prevent security requirement
            tcpbinding.Security.Mode = System.ServiceModel.SecurityMode.None;
            tcpbinding.Security.Transport.ClientCredentialType = System.ServiceModel.TcpClientCredentialType.None;
            tcpbinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            tcpbinding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.None;

            // The host is not opened here; it only combines base address, binding and contract
            // into a ServiceEndpoint that the client uses.
            System.ServiceModel.Description.ServiceEndpoint ep = host.AddServiceEndpoint(typeof(IConnectorContract), tcpbinding, "Service");

            _iFAS_Client = new ConnectorContractClient(context, ep, client);

            if (registerOwner)
            {
                // This is the first call on the new proxy, so it also opens the connection before
                // the proxy is returned.
                _iFAS_Client.RegisterOwner(deviceTel);
            }

            return _iFAS_Client;
        }

        #region ICTIContractCallback Members

        /// <summary>
        /// Forwards to the local callback object, not to the service, so no message goes over the
        /// channel.
        /// </summary>
        public void CloseInstance()
        {
            client.CloseInstance();
        }

        #endregion
    }
}
