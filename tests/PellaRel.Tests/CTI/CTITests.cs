using System;
using PellaRel.CTI;
using Telephony;
using Xunit;

namespace PellaRel.Tests.CTI
{
    public class CTITests
    {
        // 009's client keeps its first channel for the whole process, so one telephony stand-in serves
        // every test, at the port that the data service's StudioOptionCTI names.
        private const int Port = 5090;
        private static readonly TelephonyServer telephony = OpenTelephony();

        private static TelephonyServer OpenTelephony()
        {
            var server = new TelephonyServer();
            server.Open(Port);
            return server;
        }

        /// <summary>
        /// 009's duplex client asks the telephony server to dial the extension and number.
        /// </summary>
        [Fact]
        public void MakeOutboundCall_ReachesTheTelephonyServer()
        {
            CTIContractClient.MakeOutboundCall("SIP-101", "00442079460100", "127.0.0.1", Port);

            lock (telephony.Calls)
            {
                Assert.Equal(Tuple.Create("SIP-101", "00442079460100"), telephony.Calls[telephony.Calls.Count - 1]);
            }
        }
    }
}
