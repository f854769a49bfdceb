/*
 * Drives the ETTAPICOM client over TCP against a clsApiServer hosted in the test process, and
 * checks what each call does to that server's device objects. The server is started with 0 and its
 * actual port is read back through Server.Port for every connect. The class fixture starts the
 * server once and runs a first scan, so all tests share one server and its device state. Each test
 * then connects a fresh client, and waits that could hang are bounded by Within or
 * clsTestHelper.WaitFor, so a missing event fails the test instead of blocking it.
 */
using BelleLorServer;
using GarneNor.DeviceDefinitions;
using GarneNor.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The application's API port stand-in on a free port, with every simulated device open.
    /// </summary>
    public class clsServerFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds one fixture for the test class and disposes it after the class's tests, so
        /// this server and the valve, pump and trigger state of its devices carry from one test to
        /// the next.
        /// </summary>
        public clsApiServer Server { get; } = new clsApiServer(0);

        public clsServerFixture()
        {
            this.Server.Start();
            // This client's 30000 ms command timeout covers the first scan, which opens the
            // devices, before the tests' own clients connect.
            var api = new ETTAPICOM.ETTAPICOM() { Timeout_Command = 30000 };
            api.ConnectIPPort("127.0.0.1", this.Server.Port.ToString());
            api.ScanDeviceList();
        }

        public void Dispose()
        {
            this.Server.Stop();
        }
    }

    public class ETTAPICOMTests : IClassFixture<clsServerFixture>
    {
        private readonly clsApiServer server;
        private readonly ETTAPICOM.ETTAPICOM api = new ETTAPICOM.ETTAPICOM();

        /// <summary>
        /// xUnit creates the class anew for each test, so every test gets its own client; the
        /// Assert makes a failed connect fail the test right away.
        /// </summary>
        public ETTAPICOMTests(clsServerFixture fixture)
        {
            this.server = fixture.Server;
            Assert.True(this.api.ConnectIPPort("127.0.0.1", this.server.Port.ToString()));
        }

        /// <summary>
        /// Runs the blocking wait on a pool thread and returns whether it ended within timeoutMs; a
        /// wait that does not end is not cancelled, it is only abandoned.
        /// </summary>
        private static bool Within(Action wait, int timeoutMs)
        {
            return Task.Run(wait).Wait(timeoutMs);
        }

        [Fact]
        public void ConnectReachesTheApplicationAndFailsWhereNobodyServes()
        {
            Assert.True(this.api.IsConnected);
            Assert.Equal("127.0.0.1", this.api.IP);
            Assert.Equal(this.server.Port.ToString(), this.api.Port);

            // Binding a listener to port 0 and stopping it gives a port that was free a moment
            // ago, so the connect below finds nobody serving there.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            var other = new ETTAPICOM.ETTAPICOM();
            Assert.False(other.ConnectIPPort("127.0.0.1", port.ToString()));
            Assert.False(other.IsConnected);
        }

        [Fact]
        public void ScanDeviceListCountsAndListsTheDevices()
        {
            // GetDevice returns "index.name", so index 0 gives "0.ALBEZO Olfactometer 2+", while
            // GetDeviceID returns the index as text.
            Assert.Equal(4, this.api.ScanDeviceList());
            Assert.Equal("0.ALBEZO Olfactometer 2+", this.api.GetDevice(0));
            Assert.Equal("1.ALBEZO Gustometer 2+", this.api.GetDevice(1));
            Assert.Equal("3", this.api.GetDeviceID(3));

            // A client that never connected gets -1 rather than a count.
            Assert.Equal(-1, new ETTAPICOM.ETTAPICOM().ScanDeviceList());
        }

        [Fact]
        public void SetChannelSwitchesTheValvesAndResetReturnsToFlush()
        {
            // API channel numbers start at 1 while IsValveOpened indices start at 0, so channel 1
            // is valve 0 and channel 2 is valve 1.
            clsDeviceOlfactometer device = this.server.Devices[0];
            this.api.SetChannel(1, true);
            Assert.True(device.IsValveOpened(0, false));
            this.api.SetChannel(1, false);
            Assert.False(device.IsValveOpened(0, false));

            // The timed channel closes by itself after 300 ms; WaitFor allows 2000 ms for it.
            this.api.SetChannelTimed(2, 300);
            Assert.True(device.IsValveOpened(1, false));
            Assert.True(clsTestHelper.WaitFor(() => !device.IsValveOpened(1, false), 2000), "closed after its time");

            this.api.SetChannel(3, true);
            this.api.CloseAllChannels();
            // CloseAllChannels and ResetState are each checked through the newest audit entry,
            // which must list no open valves.
            Assert.Empty(device.ChannelAuditLog.Last().GetOpenValves());
            this.api.SetChannel(4, true);
            this.api.ResetState();
            Assert.Empty(device.ChannelAuditLog.Last().GetOpenValves());
            Assert.True(device.IsValveOpened(0, true));
        }

        [Fact]
        public void CommandsForAnUnknownDeviceThrowTheApplicationsError()
        {
            // "9" names no device, and the server's error reaches the client as an
            // InvalidOperationException carrying the server's message.
            var ex = Assert.Throws<InvalidOperationException>(() => this.api.SetChannel(1, true, "9"));
            Assert.Equal("No device 9", ex.Message);
        }

        [Fact]
        public void GustometerFlowRateReachesTheWaterPump()
        {
            // Device "1" is server Devices[1], the gustometer, so a flow rate of 55 must end up as
            // its real water pump speed.
            this.api.SetGustometerFlowRate(55, "1");
            Assert.True(clsTestHelper.WaitFor(() => this.server.Devices[1].RealWaterPumpSpeed == 55));
        }

        [Fact]
        public void InhalationSubscriptionRaisesAndReleasesWaitsUntilReset()
        {
            int raised = 0;
            this.api.InhalationOnsetEvent += (s, e) => Interlocked.Increment(ref raised);
            // Passing true twice leaves the olfactometer in the Simulated respiratory state, as
            // the next Assert checks.
            this.api.SubscribeToInhalationEvents(true, true);
            Assert.Equal(enDeviceRespiratoryState.Simulated, this.server.Devices[0].RespiratoryState);
            // The simulated breath takes 3000 ms, so 8000 ms spans more than two breaths and at
            // least one inhalation onset.
            Assert.True(Within(() => this.api.WaitForInhalationEvent(), 8000), "inhalation onset");
            Assert.True(raised > 0);

            this.api.ResetState();
            Assert.Equal(enDeviceRespiratoryState.Disabled, this.server.Devices[0].RespiratoryState);
            var watch = Stopwatch.StartNew();
            // After ResetState no onsets arrive, so the wait can only end on its 400 ms timeout:
            // at least 350 ms must pass, and under 3000.
            this.api.AsyncWaitForInhalationEvent(400);
            Assert.InRange(watch.ElapsedMilliseconds, 350, 3000);
        }

        [Fact]
        public void SaveRespirationDataWritesTheRecordedSamples()
        {
            this.api.SubscribeToInhalationEvents(true, true);
            // Records about one second of respiration, then unsubscribes so no more samples arrive
            // while the file is written.
            Thread.Sleep(1000);
            this.api.SubscribeToInhalationEvents(false, false);
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The saved CSV starts with the header "deviceTime,rawValue"; with 500 passed, the
                // rows must span at most 500 ms and number 3 to 8.
                this.api.SaveRespirationData(folder, "0", 500);
                string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
                Assert.Equal("deviceTime,rawValue", lines[0]);
                long[] times = lines.Skip(1).Select(x => Convert.ToInt64(x.Split(',')[0])).ToArray();
                Assert.InRange(times.Length, 3, 8);
                Assert.InRange(times.Last() - times.First(), 0, 500);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TTLSubscriptionRaisesAndReleasesWaits()
        {
            int raised = 0;
            this.api.TTLOnsetEvent += (s, e) => Interlocked.Increment(ref raised);
            // The subscription is undone in finally, so the shared server's device does not keep
            // sending edges into later tests.
            this.api.SubscribeToTTLEvents(true);
            try
            {
                // The device has to report the armed state first; the simulated source then gives
                // one edge a second, so 3000 ms covers at least one edge.
                Assert.True(clsTestHelper.WaitFor(() => this.server.Devices[0].TTLTriggerState == enDeviceTTLTriggerState.Enabled));
                Assert.True(Within(() => this.api.WaitForTTLEvent(), 3000), "TTL edge");
                Assert.True(clsTestHelper.WaitFor(() => raised > 0));
            }
            finally
            {
                this.api.SubscribeToTTLEvents(false);
            }
        }
    }
}
