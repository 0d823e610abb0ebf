using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using Ninject;
using PellaRel.AddIn.Outlook.CTI;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Tests.Crm;
using Telephony;
using Xunit;

namespace PellaRel.Tests.CTI
{
    /// <summary>
    /// The sidebar's call button: 001's CTI adapter reads the CTI options and the user's device from
    /// the data service stand-in and has 009's client ask the telephony stand-in to dial.
    /// </summary>
    public class CTITests : IClassFixture<DataServiceFixture>, IDisposable
    {
        private const string Database = DataServiceFixture.Database;
        private const string Number = "+44 (20) 7946-0100";

        // 009's client keeps its first channel for the whole process, so one telephony stand-in serves
        // every test, on a free port that each test sets in the data service's StudioOptionCTI.
        private static readonly int port = FreePort();
        private static readonly TelephonyServer telephony = OpenTelephony();

        private readonly IDataServiceClient dataService;
        private readonly CTIClient cti;

        public CTITests(DataServiceFixture server)
        {
            dataService = server.CreateKernel().Get<IDataServiceClient>();
            cti = new CTIClient { DataServiceClient = dataService };
            dataService.PatchData(Database, dataService.ServerUrl + "StudioOptionCTI(1)", new Dictionary<string, object> { { "CtiServicePort", port } });
        }

        // Mono's WCF leaves an ambient transaction on the thread that opens a ServiceHost or calls
        // through a client channel; the runner's thread would carry it into later tests, where every
        // SQLite connection the cache opens enlists in it and locks out the next ("database is locked").
        public void Dispose()
        {
            Transaction.Current = null;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        private static TelephonyServer OpenTelephony()
        {
            var server = new TelephonyServer();
            server.Open(port);
            return server;
        }

        [Fact]
        public void MakeCall_DialsFromTheUsersDeviceWithTheAccessCode()
        {
            Assert.True(cti.CanMakeCall(Database));

            cti.MakeCall(Database, Number);

            lock (telephony.Calls)
            {
                Assert.Equal(Tuple.Create("SIP-101", "00442079460100"), telephony.Calls[telephony.Calls.Count - 1]);
            }
        }

        /// <summary>A channel that was dropped, as by a network failure, is replaced on the next call.</summary>
        [Fact]
        public void MakeCall_AfterTheChannelDropped_Reconnects()
        {
            cti.MakeCall(Database, Number);
            var calls = telephony.Calls.Count;
            ((ICommunicationObject)PellaRel.CTI.CTIContractClient.CallInstance).Abort();
            // Mono's net.tcp listener can miss a connection that arrives as it re-arms its accept,
            // about 100 ms after the last one; the reconnect waits past that.
            Thread.Sleep(1000);

            cti.MakeCall(Database, Number);

            Assert.Equal(calls + 1, telephony.Calls.Count);
        }

        [Fact]
        public void MakeCall_SipOnly_OpensASipLinkInsteadOfTheServer()
        {
            var calls = telephony.Calls.Count;

            // No explorer.exe here opens the sip: link, so starting it fails.
            WithChanged("StudioOptionCTI(1)", "SimpleSipIntegrationOnly", 1, 0, () => Assert.Throws<Win32Exception>(() => cti.MakeCall(Database, Number)));

            Assert.Equal(calls, telephony.Calls.Count);
        }

        [Fact]
        public void MakeCall_WithoutDevice_AsksForTheExtension()
        {
            var error = WithChanged("Employee(1)", "CtiDevice", null, dataService.ServerUrl + "CtiDevice(1)", () => Assert.ThrowsAny<Exception>(() => cti.MakeCall(Database, Number)));

            Assert.Equal("Please define correct SIP Extension for logged employee.", error.Message);
        }

        /// <summary>
        /// Runs the test with one field of a record changed in the data service, then sets it back.
        /// </summary>
        private T WithChanged<T>(string record, string field, object value, object restore, Func<T> test)
        {
            var uri = dataService.ServerUrl + record;
            dataService.PatchData(Database, uri, new Dictionary<string, object> { { field, value } });
            try
            {
                return test();
            }
            finally
            {
                dataService.PatchData(Database, uri, new Dictionary<string, object> { { field, restore } });
            }
        }
    }
}
