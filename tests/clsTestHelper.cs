using GarneNor;
using GarneNor.DeviceDefinitions;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The simulated devices are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Lists the simulated adapters before any test runs and opens devices as the application does.
    /// </summary>
    internal static class clsTestHelper
    {
        internal const string Devices = "FT0001:ALBEZO Olfactometer:2+;FT0002:ALBEZO Gustometer:G2P;FT0003:ETTeeg:;FT0004:Lab Box:X";

        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", Devices);
            // The library's readers block pool threads while their ports are open; keep enough of
            // them ready.
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>
        /// Opens a device with every event the library raises unchecked subscribed, and waits for
        /// the answers to its three start-up queries: the type twice and the channels.
        /// </summary>
        internal static clsDeviceOlfactometer Open(string serial, enDeviceType type)
        {
            LeaveTestContext();
            int answers = 0;
            var device = new clsDeviceOlfactometer(serial, type, 9600, new BelleLorServer.clsInlineContext());
            device.onAnnounceChannels += (s, e) => Interlocked.Increment(ref answers);
            device.onAnnounceDeviceType += (s, e) => Interlocked.Increment(ref answers);
            device.onAnnounceTrigger += (s, e) => { };
            device.onRespiratoryFeedback += (s, e) => { };
            device.Open(10000);
            Assert.True(WaitFor(() => answers >= 3), "start-up answered");
            return device;
        }

        /// <summary>
        /// A BackgroundWorker registers with the current context, and xunit's test context waits
        /// for the library's endless reader loops; the application's readers run outside it.
        /// </summary>
        internal static void LeaveTestContext()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>
        /// Hands text to a device's or the scanner's parser as one read from the adapter would.
        /// </summary>
        internal static void Receive(object parser, string text)
        {
            FieldInfo buffer = parser.GetType().GetField("receivedBuffer", BindingFlags.NonPublic | BindingFlags.Instance);
            buffer.SetValue(parser, (string)buffer.GetValue(parser) + text);
            parser.GetType().GetMethod("prepareBuffer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(parser, new object[] { 0 });
        }

        internal static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
