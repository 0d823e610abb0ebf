/*
 * Hosts the service class ClassType for contract InterfaceType at a localhost net.tcp address
 * built from the service name. Start, Stop and Dispose log errors instead of throwing them. Start
 * opens a ServiceHost once and replaces any configured endpoints with one unsecured net.tcp
 * endpoint; IsStarted reports whether a host exists. Stop closes the host with a one-second
 * timeout and clears it, and both Dispose and the finalizer call Stop. WCFServiceClient uses the
 * static GetWCFServiceAddress too, so client and host agree on the address for a given name.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;


//******
namespace PellaRel.Common
{
    //*********************
    public class WCFServiceManager<ClassType, InterfaceType> : IDisposable
    {
        //----------------------------
        private const string wcfServiceAddressTemplate = "net.tcp://localhost:23777/PellaRel/{0}";
        private string wcfServiceName = "Empty";
        private ServiceHost serviceHost;
        //----------------------------
        //----------------------------
        public string WCFServiceAddress { get { return GetWCFServiceAddress(wcfServiceName); } }
        //-------------------
        public bool IsStarted { get { return !Utils.IsNull(serviceHost); } }
        //-------------------
        public WCFServiceManager(string wcfServiceName)
        {
            this.wcfServiceName = wcfServiceName;
        }
        //-------------------
        ~WCFServiceManager()
        {
            Dispose(true);
        }
        //-------------------
        public void Dispose()
        {
            Dispose(false);
            // Suppresses the finalizer so the host is not stopped a second time.
            GC.SuppressFinalize(this);
        }
        //-------------------
        protected virtual void Dispose(bool isFinalization)
        {
            Stop();
            if (isFinalization)
            {
                Log.LogMessage(string.Format("WCFServiceManager '{0}' finalized.'", wcfServiceName), Log.LogLevel.llDebug, "");
            }
            else
            {
                Log.LogMessage(string.Format("WCFServiceManager '{0}' disposed.'", wcfServiceName), Log.LogLevel.llDebug, "");
            }
        }
        //----------------------------
        public void Start()
        {
            // Start does nothing while a host already exists.
            if (!Utils.IsNull(serviceHost)) return;
            try
            {
                Log.LogMessage(string.Format("WCFServiceManager '{0} starting...'", wcfServiceName), Log.LogLevel.llDebug, "");
                serviceHost = new ServiceHost(typeof(ClassType));
                // Exception detail is never included in faults, so clients do not see the server's
                // error text.
                var debugBehavior = serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debugBehavior == null)
                    serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = false });
                else if (debugBehavior.IncludeExceptionDetailInFaults)
                    debugBehavior.IncludeExceptionDetailInFaults = false;
                // Receive and send timeouts here are 15 hours 59 minutes, far shorter than the
                // client's; the size quotas match the client's binding.
                NetTcpBinding serviceBinding = new NetTcpBinding(SecurityMode.None);
                serviceBinding.MaxReceivedMessageSize = Int32.MaxValue;
                serviceBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                serviceBinding.OpenTimeout = new TimeSpan(0, 10, 0);
                serviceBinding.ReceiveTimeout = new TimeSpan(15, 59, 0);
                serviceBinding.SendTimeout = new TimeSpan(15, 59, 0);
                serviceBinding.MaxConnections = 100;
                // Endpoints from configuration are removed so only the endpoint built here is
                // exposed.
                serviceHost.Description.Endpoints.Clear();
                serviceHost.AddServiceEndpoint(typeof(InterfaceType), serviceBinding, WCFServiceAddress);
                serviceHost.Open();
                Log.LogMessage(string.Format("WCFServiceManager '{0}' started.'", wcfServiceName), Log.LogLevel.llDebug, "");
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed open leaves a half-built host, which is closed (ignoring errors)
                    // and dropped so IsStarted reads false and a later Start can retry.
                    if (!Utils.IsNull(serviceHost))
                        serviceHost.Close();
                }
                catch { }
                serviceHost = null;
                Log.LogException(ex);
            }
        }
        //-------------------
        public void Stop()
        {
            try
            {
                if (!Utils.IsNull(serviceHost))
                {
                    Log.LogMessage(string.Format("WCFServiceManager '{0}' stopping...'", wcfServiceName), Log.LogLevel.llDebug, "");
                    // Waits at most one second for the close; the host is cleared after Close
                    // returns, and the catch clears it when Close fails.
                    serviceHost.Close(new TimeSpan(0, 0, 1));
                    serviceHost = null;
                    Log.LogMessage(string.Format("WCFServiceManager '{0}' stopped...'", wcfServiceName), Log.LogLevel.llDebug, "");
                }
            }
            catch (Exception ex)
            {
                serviceHost = null;
                Log.LogException(ex);
            }
        }
        //-------------------
        public static string GetWCFServiceAddress(string wcfServiceName)
        {
            // Static so clients can compute the address without a host instance.
            return string.Format(wcfServiceAddressTemplate, wcfServiceName);
        }
        //----------------------------
    }//************
}//***************
