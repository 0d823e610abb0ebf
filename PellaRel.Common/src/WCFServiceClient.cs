/*
 * Creates duplex WCF client proxies over unsecured net.tcp, taking the endpoint address from
 * WCFServiceManager's template so it matches the host for the same service name. The one-argument
 * overload supplies a WCFServiceClientCallback that logs Trace calls from the service. Message and
 * string quotas match the host's binding, and send, receive and operation timeouts are very long.
 * Errors during channel creation are logged instead of thrown, and the method then returns null.
 */
using System;
using System.ServiceModel;

namespace PellaRel.Common
{
    public static class WCFServiceClient<InterfaceType>
    {
        public static InterfaceType CreateClient(string wcfServiceName)
        {
            return CreateClient(wcfServiceName, new WCFServiceClientCallback());
        }
        //-------------------------
        public static InterfaceType CreateClient(string wcfServiceName, object callbackObject)
        {
            Log.LogMessage(string.Format("WCFServiceClient. Get '{0}'...", wcfServiceName), Log.LogLevel.llDebug, "");
            NetTcpBinding serviceBinding = new NetTcpBinding(SecurityMode.None);
            serviceBinding.MaxReceivedMessageSize = Int32.MaxValue;
            serviceBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            // TimeSpan(24, 15, 59, 0) is 24 days, 15 hours and 59 minutes.
            serviceBinding.ReceiveTimeout = new TimeSpan(24, 15, 59, 0);
            serviceBinding.SendTimeout = new TimeSpan(24, 15, 59, 0);
            serviceBinding.OpenTimeout = new TimeSpan(0, 10, 0);
            DuplexChannelFactory<InterfaceType> pipeFactory = null;
            object iClient = null;
            try
            {
                var endpointAddress = new EndpointAddress(WCFServiceManager<object,InterfaceType>.GetWCFServiceAddress(wcfServiceName));
                pipeFactory = new DuplexChannelFactory<InterfaceType>(callbackObject, serviceBinding, endpointAddress);
                // The channel is created but not opened here, and its OperationTimeout is set to
                // the same long span.
                iClient = pipeFactory.CreateChannel();
                ((IContextChannel)iClient).OperationTimeout = new TimeSpan(24, 15, 59, 0);
            }
            catch (FaultException ex)
            {
                iClient = null;
                Log.LogException(ex);
            }
            catch (Exception ex)
            {
                iClient = null;
                Log.LogException(ex);
            }
            try
            {
                // The factory is closed only when no channel was created, so a returned channel
                // keeps its factory open.
                if (Utils.IsNull(iClient) && !Utils.IsNull(pipeFactory))
                    pipeFactory.Close();
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
            // This success message is also logged after a failure, since the exceptions above are
            // swallowed.
            Log.LogMessage(string.Format("WCFServiceClient. Get '{0}' - OK.", wcfServiceName), Log.LogLevel.llDebug, "");
            return (InterfaceType)iClient;
        }
    }
    //-----------------
    public class WCFServiceClientCallback : IWCFServiceClientCallback
    {
        /// <summary>
        /// Trace messages pushed from the service are logged at debug level.
        /// </summary>
        public void Trace(string message)
        {
            Log.LogMessage(string.Format("IWCFServiceClientCallback. Trace:\n<<{0}\n>>", message), Log.LogLevel.llDebug, "");
        }
    }
}
