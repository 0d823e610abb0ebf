// Stand-in for the telephony (CTI) server, a server that commands the phone devices and is not rebuilt
// here. It takes the contract that 009 declares (PellaRel.CTI.ICTIContract) as a WCF net.tcp duplex
// service at net.tcp://127.0.0.1:<port>/Service, with the binding 009's client uses (no security), and
// answers MakeCall by recording the extension and number it was given: printed, and kept in Calls.
// It dials nothing and sends no callbacks.
// Start: mono Telephony.exe [port, default 5090]
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using PellaRel.CTI;

namespace Telephony
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TelephonyServer : ICTIContract
    {
        /// <summary>
        /// The calls asked for, as extension and number, in the order they came.
        /// </summary>
        public readonly List<Tuple<string, string>> Calls = new List<Tuple<string, string>>();

        public void RegisterOwner(int userId)
        { }

        public void CheckConnection()
        { }

        public void MakeCall(string extension, string number)
        {
            lock (Calls)
            {
                Calls.Add(Tuple.Create(extension, number));
            }
            Console.WriteLine("MakeCall extension={0} number={1}", extension, number);
        }

        public void CloseInstance()
        { }

        /// <summary>
        /// Opens the service for this server on 127.0.0.1 at the given port.
        /// </summary>
        public ServiceHost Open(int port)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(ICTIContract), binding, string.Format("net.tcp://127.0.0.1:{0}/Service", port));
            host.Open();
            return host;
        }

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5090;
            new TelephonyServer().Open(port);
            Console.WriteLine("Telephony stand-in listening on net.tcp://127.0.0.1:{0}/Service", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
