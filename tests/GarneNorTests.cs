/*
 * Tests GarneNor's device layer directly against the simulated FTDI adapters: the scanner's
 * prescan and full scan, and clsDeviceOlfactometer's opening, frame parsing, valves, respiratory
 * and response feedback, paradigm triggers, clock sync, pin audit, port acquisition, gustometer
 * pumps and stored settings, plus a few helpers. The serials FT0001 to FT0004 and their names are
 * not the stub's default list, so they come from the FTD2XX_DEVICES setting of the test run. Tests
 * that open a device close it in finally, because a simulated adapter refuses a second open while
 * a handle holds it. Parser tests build a device without opening it and feed raw text through
 * clsTestHelper.Receive.
 */
using GarneNor;
using GarneNor.Classes;
using GarneNor.Classes.EventHelpers;
using GarneNor.DeviceDefinitions;
using GarneNor.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    public class GarneNorTests
    {
        #region Scanner
        [Fact]
        public void PrescanListsTheAdaptersSerialNumbers()
        {
            var scanner = new DeviceScanner();
            List<string> found = null;
            scanner.onScannerPrescan += (s, e) => found = e.prescannedDevices;
            scanner.runPreScan();
            // The prescan lists the serial numbers of all listed adapters, in list order, without
            // probing them.
            Assert.Equal(new[] { "FT0001", "FT0002", "FT0003", "FT0004" }, found);
        }

        [Fact]
        public void PrescanLeavesOutAdaptersProbedTenTimesUnlessKnown()
        {
            var scanner = new DeviceScanner();
            // Both adapters have a counter of 10, but only FT0004 is dropped: FT0001 is marked as
            // a known ALBEZO device and stays in the list.
            scanner.TimeoutTuples.Add(new ScannerTimeoutTuple() { DeviceID = "FT0001", Counter = 10, KnownALBEZO = true });
            scanner.TimeoutTuples.Add(new ScannerTimeoutTuple() { DeviceID = "FT0004", Counter = 10, KnownALBEZO = false });
            List<string> found = null;
            scanner.onScannerPrescan += (s, e) => found = e.prescannedDevices;
            scanner.runPreScan();
            Assert.Equal(new[] { "FT0001", "FT0002", "FT0003" }, found);
        }

        [Fact]
        public void ScanIdentifiesEachDeviceWithNameTypeAndBaudRate()
        {
            clsTestHelper.LeaveTestContext();
            // With two baud rates offered, FT0001 is identified at 9600, the first one, as the
            // Assert below checks.
            var scanner = new DeviceScanner() { AvailableBaudrates = new uint[] { 9600, 115200 } };
            var progress = new List<clsProgressEventArgs>();
            int completed = 0;
            scanner.onScannerProgress += (s, e) => progress.Add(e);
            scanner.onScannerComplete += (s, e) => completed++;
            scanner.initializeConnection();

            Assert.Equal(1, completed);
            Assert.False(scanner.CommError);
            // One progress report per adapter and a single completion event, with CommError false.
            Assert.Equal(4, progress.Count);
            var found = scanner.ConnectedDevices.ToDictionary(x => x.deviceID);
            // The text joins the name from the 901 reply with the type from the 338 reply; the
            // simulated olfactometer's type "2+" gives "ALBEZO Olfactometer 2+".
            Assert.Equal(("ALBEZO Olfactometer 2+", enDeviceType.ALBEZOOlfactometer2plus, "9600"), (found["FT0001"].Text, found["FT0001"].deviceType, found["FT0001"].baudRate));
            Assert.Equal(("ALBEZO Gustometer 2+", enDeviceType.ALBEZOGustometer2P), (found["FT0002"].Text, found["FT0002"].deviceType));
            Assert.Equal(("ALBEZO EEG Interface (EGI)", enDeviceType.srEEGTrigger), (found["FT0003"].Text, found["FT0003"].deviceType));
            // An unrecognised name still connects, but as enDeviceType.unknown, and its text is
            // the name alone.
            Assert.Equal(("Lab Box X", enDeviceType.unknown), (found["FT0004"].Text, found["FT0004"].deviceType));
            // FT0001 is listed first, so its simulated port is COM3.
            Assert.Equal("COM3", progress.Single(x => x.deviceID == "FT0001").COMport);
            // Reads the scanner's private reader worker by reflection, so the rescan starts only
            // after the first probe's reader has stopped; the field name has to match the one
            // DeviceScanner declares.
            var reader = (BackgroundWorker)typeof(DeviceScanner).GetField("dataReceivedHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scanner);
            Assert.True(clsTestHelper.WaitFor(() => !reader.IsBusy), "the probe's reader ended");

            // A rescan reports each adapter's own port, not the last one listed.
            scanner.ConnectedDevices.Clear();
            progress.Clear();
            // A single baud rate here; the rescan must still report COM3 for FT0001.
            scanner.AvailableBaudrates = new uint[] { 9600 };
            scanner.initializeConnection();
            Assert.Equal("COM3", progress.Single(x => x.deviceID == "FT0001").COMport);
        }

        [Fact]
        public void ScanWithIgnoreUnknownDevicesProbesOnlyKnownAdapters()
        {
            // With IgnoreUnknownDevices set, a new scanner probes no adapter, so the list stays
            // empty and CommError is set.
            var scanner = new DeviceScanner() { AvailableBaudrates = new uint[] { 9600 }, IgnoreUnknownDevices = true };
            scanner.onScannerComplete += (s, e) => { };
            // CyclePort must not throw before any connection has been made.
            Assert.Null(Record.Exception(() => scanner.CyclePort()));
            scanner.initializeConnection();
            Assert.Empty(scanner.ConnectedDevices);
            Assert.True(scanner.CommError);
        }
        #endregion

        #region Device
        [Fact]
        public void OpeningAnnouncesChannelsAndTypeAndConnects()
        {
            // The simulated device starts with 6 stimulant and 1 flush channel and answers the
            // channel query with exactly these, which the device turns into 7 solenoids.
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            try
            {
                Assert.Equal(DeviceConnectionState.Connected, device.deviceStatus);
                Assert.Equal(6, device.channels.Count(x => x.ValveType == enValveType.Stimulant));
                Assert.Equal(1, device.channels.Count(x => x.ValveType == enValveType.Flush));
                // The name arrives in an asynchronous reply, so it is waited for rather than read
                // at once.
                Assert.True(clsTestHelper.WaitFor(() => device.DeviceName == "ALBEZO Olfactometer 2+"));
                Assert.Equal("1.0", device.Version);
                Assert.Equal(7, device.SolenoidList.Count);
            }
            finally
            {
                device.Close();
            }
            Assert.Equal(DeviceConnectionState.Disconnected, device.deviceStatus);

            // FT0009 is not listed, so the adapter open fails with FT_DEVICE_NOT_FOUND and the
            // device stays Disconnected.
            var absent = new clsDeviceOlfactometer("FT0009", enDeviceType.ALBEZOOlfactometer2plus, 9600, new BelleLorServer.clsInlineContext());
            absent.Open(10000);
            Assert.Equal(DeviceConnectionState.Disconnected, absent.deviceStatus);
        }

        [Fact]
        public void StrayTextUpToAnEndMarkerIsDroppedAndTheNextFrameParsed()
        {
            var device = new clsDeviceOlfactometer("FT0001", enDeviceType.ALBEZOOlfactometer2plus, 9600, new BelleLorServer.clsInlineContext());
            // "23.612!" is stray text that ends at a '!' and is dropped; the 903 frame is split
            // over two calls and is assembled before parsing, so Version becomes "2.0".
            clsTestHelper.Receive(device, "23.612!@903,ALBEZO Olfactometer,2.");
            clsTestHelper.Receive(device, "0!");
            Assert.Equal("2.0", device.Version);

            var scanner = new DeviceScanner();
            var found = new List<string>();
            scanner.onScannerProgress += (s, e) => found.Add(e.deviceLabel);
            // Same pattern for the scanner: the 338 frame is split after "50", and its codes 50,
            // 43 and 0 spell the type "2+" ('2' and '+'), so one label "ALBEZO Olfactometer 2+" is
            // reported.
            clsTestHelper.Receive(scanner, "23.612!@901,ALBEZO Olfactometer,1.0!@338,50");
            clsTestHelper.Receive(scanner, ",43,0!");
            Assert.Equal(new[] { "ALBEZO Olfactometer 2+" }, found);
        }

        [Fact]
        public void ChannelsSwitchAndTheDeviceAcknowledgesInTheAuditLog()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            try
            {
                // Channel 1 maps to valve index 0, and the newest audit entry lists channel 1 as
                // open.
                device.OpenChannel(1);
                Assert.True(device.IsValveOpened(0, false));
                var opened = device.ChannelAuditLog.Last();
                Assert.Equal(new[] { 1 }, opened.GetOpenValves());
                // The device echoes each valve frame as a 2 frame carrying its time; that reply is
                // what fills ReceivedDeviceTime.
                Assert.True(clsTestHelper.WaitFor(() => opened.ReceivedDeviceTime > 0), "acknowledged");

                device.OpenChannel(2);
                device.CloseChannel(1);
                Assert.Equal(new[] { 2 }, device.ChannelAuditLog.Last().GetOpenValves());

                // A reset to flush leaves no stimulant channel open and opens the first flush
                // valve, which the second argument of IsValveOpened asks about.
                device.ResetToFlush();
                var flushed = device.ChannelAuditLog.Last();
                Assert.Empty(flushed.GetOpenValves());
                Assert.True(device.IsValveOpened(0, true));
                // The device clock only moves forward, so the flush acknowledgement cannot carry
                // an earlier time than the first one.
                Assert.True(clsTestHelper.WaitFor(() => flushed.ReceivedDeviceTime >= opened.ReceivedDeviceTime), "acknowledged");
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void RespiratoryFeedbackReportsSamplesAndOnsetsUntilDisabled()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            var onsets = new ConcurrentQueue<enTriggerType>();
            int samples = 0;
            device.onRespiratoryFeedback += (s, e) => Interlocked.Increment(ref samples);
            device.onAnnounceRespiratoryTrigger += (s, e) => onsets.Enqueue(e.TriggerType);
            try
            {
                // The Simulated state is what the simulated breathing stream drives; both onsets
                // must appear within 8000 ms, more than two of its 3000 ms breaths.
                device.EnableRespiratoryFeedback(50, 2, 16, true);
                Assert.Equal(enDeviceRespiratoryState.Simulated, device.RespiratoryState);
                Assert.True(clsTestHelper.WaitFor(() => onsets.Contains(enTriggerType.respiratoryAnalogInhalationOnset)
                    && onsets.Contains(enTriggerType.respiratoryAnalogExhalationOnset), 8000), "both onsets");
                Assert.True(samples > 10);
                Assert.Contains(device.receivedTriggers, x => x.TriggerSource == enTriggerSource.respiratorySensor);

                // After disabling, the first 300 ms lets frames already on their way arrive; the
                // count must then stay the same over the next 300 ms.
                device.DisableRespiratoryFeedback();
                Assert.Equal(enDeviceRespiratoryState.Disabled, device.RespiratoryState);
                Thread.Sleep(300);
                int stopped = samples;
                Thread.Sleep(300);
                Assert.Equal(stopped, samples);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void RespiratoryDataFromFileRunsThroughTheSameDetection()
        {
            string file = Path.Combine(Path.GetTempPath(), $"respiration_{Guid.NewGuid():N}.csv");
            // 40 rows, 100 ms apart from time 1000 to 4900, with values 512 + 300·sin(iπ/10), a
            // 20-row or 2 s cycle; row 5 gives sin(π/2) = 1, so 812, the peak the test looks for.
            var rows = Enumerable.Range(0, 40).Select(i => $"{1000 + i * 100},{(int)(512 + 300 * Math.Sin(i / 10.0 * Math.PI))}");
            File.WriteAllLines(file, new[] { "deviceTime,rawValue" }.Concat(rows));
            // FT0004 is a device of unknown type, which still accepts respiration data from a
            // file.
            var device = clsTestHelper.Open("FT0004", enDeviceType.unknown);
            var onsets = new ConcurrentQueue<clsRespiratoryTriggerEventArgs>();
            device.onAnnounceRespiratoryTrigger += (s, e) => onsets.Enqueue(e);
            try
            {
                device.LoadRespiratoryDataFromFile(file);
                Assert.True(clsTestHelper.WaitFor(() => onsets.Any(x => x.TriggerType == enTriggerType.respiratoryAnalogInhalationOnset), 6000));
                Assert.True(device.respiratoryFeedback);
                // The 812 peak proves the file's values, not the live stream's, went into the
                // history.
                Assert.Contains(device.myRespiratoryHistory, x => x.RawValue == 812);

                // A short file plays on at its own pace after it wraps.
                File.WriteAllLines(file, new[] { "deviceTime,rawValue", "0,400", "100,500", "200,600", "300,500" });
                // The four new rows span 300 ms; at least 12 more samples within 3000 ms means the
                // file was played through three times after it wrapped.
                int played = device.myRespiratoryHistory.Count;
                device.LoadRespiratoryDataFromFile(file);
                Assert.True(clsTestHelper.WaitFor(() => device.myRespiratoryHistory.Count >= played + 12, 3000), "played on after the wrap");
            }
            finally
            {
                device.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void ResponseFeedbackRaisesResponseOnsets()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            var onsets = new ConcurrentQueue<clsResponseTriggerEventArgs>();
            device.onAnnounceResponseTrigger += (s, e) => onsets.Enqueue(e);
            try
            {
                // Response feedback uses the simulated breathing stream too, so an onset must come
                // within 6000 ms.
                device.EnableResponseFeedback(50, 1, 17, true);
                Assert.True(clsTestHelper.WaitFor(() => onsets.Count > 0, 6000));
                Assert.True(device.isResponseTriggered);
                Assert.NotEmpty(device.myResponseTriggerOnsets);
                device.DisableResponseFeedback();
                Assert.False(device.responseFeedback);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void ResponseSamplesWithTheSameTimestampGiveAFlatSlope()
        {
            var device = new clsDeviceOlfactometer("FT0001", enDeviceType.ALBEZOOlfactometer2plus, 9600, new BelleLorServer.clsInlineContext());
            device.onAnnounceTrigger += (s, e) => { };
            // Each sample is "time.value"; three samples at the same time 1000 give a zero time
            // step, and Deriv must then be 0.
            clsTestHelper.Receive(device, "@140,1000.300,1000.300,1000.300!");
            Assert.Equal(3, device.myResponseHistory.Count);
            Assert.Equal(0, device.myResponseHistory.Last().Deriv);
        }

        [Fact]
        public void ParadigmTriggerArmsReportsEdgesAndManualTriggersAndDisarms()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            var triggers = new ConcurrentQueue<clsTriggerEventArgs>();
            device.onAnnounceTrigger += (s, e) => triggers.Enqueue(e);
            try
            {
                // Arming makes the device report the armed state, after which it sends one TTL
                // edge a second, hence the 3000 ms wait for an edge.
                device.activateParadigmTrigger();
                Assert.True(clsTestHelper.WaitFor(() => device.TTLTriggerState == enDeviceTTLTriggerState.Enabled));
                Assert.True(clsTestHelper.WaitFor(() => triggers.Any(x => x.triggerType == enTriggerType.TTL), 3000), "TTL edge");
                Assert.True(device.isTriggered);

                // The manual trigger is echoed by the device as a TTL report and must surface as a
                // manual trigger from source triggerInTTLManual.
                device.sendManualParadigmTrigger();
                Assert.True(clsTestHelper.WaitFor(() => triggers.Any(x => x.triggerType == enTriggerType.manual)), "manual trigger");
                Assert.Contains(device.receivedTriggers, x => x.TriggerSource == enTriggerSource.triggerInTTLManual);

                // Disarming gets its own reply from the device, so the Disabled state is waited
                // for and not read at once.
                device.deactivateParadigmTrigger();
                Assert.True(clsTestHelper.WaitFor(() => device.TTLTriggerState == enDeviceTTLTriggerState.Disabled));
                Assert.False(device.isTriggered);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void SyncSetsTheReferenceDeviceTime()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            try
            {
                // Opening already sets a reference time, so its Key becomes nonzero without a call
                // to Sync.
                Assert.True(clsTestHelper.WaitFor(() => device.ReferenceDeviceTime.Key != 0));
                var first = device.ReferenceDeviceTime;
                Thread.Sleep(200);
                // Sync comes 200 ms after the first reference, so the reference Value must move by
                // 150 to 1000 ms.
                device.Sync();
                Assert.True(clsTestHelper.WaitFor(() => device.ReferenceDeviceTime.Key != first.Key));
                Assert.InRange(device.ReferenceDeviceTime.Value - first.Value, 150, 1000);

                // The current device time may be at most 500 ms past the reference taken just
                // before.
                long now = device.GetCurrentDeviceTime();
                Assert.InRange(now - device.ReferenceDeviceTime.Value, 0, 500);
                // The logged annotation is stamped with a device time no earlier than the time
                // read just before.
                device.LogWCFPipe("stimulus shown");
                Assert.Equal("stimulus shown", device.WCFPipedEvents.Last().Annotation);
                Assert.True(device.WCFPipedEvents.Last().DeviceTimeStamp >= now);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void PinAuditYieldsFlowRatesAndRawData()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            var raw = new ConcurrentQueue<clsRawDataReceivedEventArgs>();
            device.onRawDataReceived += (s, e) => raw.Enqueue(e);
            try
            {
                // Pins 14 and 15 are sampled every 50 ms, and the simulated device reads 512 on
                // each pin.
                device.EnablePinAudit("14,15", "50");
                Assert.Equal(enSniffSensorState.Enabled, device.SniffSensorState);
                Assert.True(clsTestHelper.WaitFor(() => device.HasFlowSensorB1));
                // A reading of 512 on both pins must give a flow rate of 4.0, within one decimal,
                // for both stimulus and flush.
                Assert.Equal(4.0, device.StimulusFlowRate1, 1);
                Assert.Equal(4.0, device.FlushFlowRate1, 1);
                Assert.Contains(raw, x => x.LastTime.PinID == 15 && x.LastTime.RawValue == 512);
                device.DisablePinAudit();
                // -1 marks pin audit as switched off.
                Assert.Equal(-1, device.PinAuditInterval);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void AuroraAcquisitionStartsOnTheFirstToggleAndStopsOnTheNext()
        {
            var device = clsTestHelper.Open("FT0004", enDeviceType.unknown);
            var raw = new ConcurrentQueue<clsRawDataReceivedEventArgs>();
            device.onRawDataReceived += (s, e) => raw.Enqueue(e);
            try
            {
                // The toggle returns true when it starts acquisition and false when it stops it.
                Assert.True(device.ToggleAuroraAquisition());
                Assert.Equal(enSniffSensorState.Enabled, device.SniffSensorState);
                // The simulated input port flips between 1 and 0 every 500 ms, so both values must
                // turn up.
                Assert.True(clsTestHelper.WaitFor(() => raw.Any(x => x.LastTime.RawValue == 0) && raw.Any(x => x.LastTime.RawValue == 1)), "port values");

                Assert.False(device.ToggleAuroraAquisition());
                Assert.Equal(enSniffSensorState.Disabled, device.SniffSensorState);
                // 100 ms for the last report to arrive, then 700 ms, longer than one 500 ms flip,
                // in which no entry may be added.
                Thread.Sleep(100);
                int stopped = device.PinAuditDataList.Count;
                Thread.Sleep(700);
                Assert.Equal(stopped, device.PinAuditDataList.Count);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void GustometerPumpSpeedsComeBackFromTheDevice()
        {
            var device = clsTestHelper.Open("FT0002", enDeviceType.ALBEZOGustometer2P);
            try
            {
                // The pump speeds read back are the ones the gustometer returns: its reply to each
                // pump command carries the command's values back (401 gets 411, 402 gets 412, 403
                // gets 413).
                Assert.True(clsTestHelper.WaitFor(() => device.IsGustometer && device.RealWaterPumpSpeed == 100));
                device.WaterPumpSpeed = 60;
                device.SetWaterPumpSpeed();
                device.AirPumpSpeed = 40;
                device.SetAirPumpSpeed();
                Assert.True(clsTestHelper.WaitFor(() => device.RealWaterPumpSpeed == 60 && device.RealAirPumpSpeed == 40));

                device.SetAirPumpOnOff(true);
                Assert.True(clsTestHelper.WaitFor(() => device.RealAirPumpSpeed == 0 && !device.AirPump));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void HardwareVersionAndDeviceTypeAreStoredAndReadBackOnNextOpen()
        {
            var device = clsTestHelper.Open("FT0001", enDeviceType.ALBEZOOlfactometer2plus);
            // The simulated device keeps channel counts and type for the whole process and sends
            // them again on the next open.
            device.setHardwareVersion(4, 2);
            device.setDeviceType("2S");
            // Each command is acted on about 5 ms after it is sent, and only while the port is
            // open; without this pause Close could come first and the device would never store the
            // settings.
            Thread.Sleep(100);
            device.Close();

            var types = new ConcurrentQueue<string>();
            // The handlers are attached before Open because the channel and type announcements
            // come while it runs.
            device.onAnnounceDeviceType += (s, e) => types.Enqueue(e.deviceType);
            var announced = new ManualResetEventSlim();
            device.onAnnounceChannels += (s, e) => announced.Set();
            device.Open(10000);
            try
            {
                Assert.True(announced.Wait(5000));
                Assert.Equal(4, device.channels.Count(x => x.ValveType == enValveType.Stimulant));
                Assert.Equal(2, device.channels.Count(x => x.ValveType == enValveType.Flush));
                Assert.True(clsTestHelper.WaitFor(() => types.Contains("2S")));
                Assert.True(clsTestHelper.WaitFor(() => device.DeviceName == "ALBEZO Olfactometer 2S"));
            }
            finally
            {
                // Puts back 6 stimulant channels, 1 flush channel and type "2+" before closing,
                // since the stored values would otherwise carry into every later test that opens
                // FT0001.
                device.setHardwareVersion(6, 1);
                device.setDeviceType("2+");
                Thread.Sleep(100);
                device.Close();
            }
        }
        #endregion

        #region Helpers
        [Fact]
        public void OdorantCarrierDelaysFollowTheCarrierType()
        {
            // Channel 0's delay is 1008 for the default carrier and 1105 for
            // ALBEZOOdorantCarrier_V1.
            Assert.Equal(1008, new OdorantCarrier().DelayChannel(0));
            Assert.Equal(1105, new OdorantCarrier(OdorantCarrierTypes.ALBEZOOdorantCarrier_V1).DelayChannel(0));
        }

        [Fact]
        public void RangeParseExpandsListsAndRangesAndRejectsMalformedEntries()
        {
            // Ranges are expanded, ',' and ';' both separate entries, and order and duplicates are
            // kept: "1,3-5;3" gives 1, 3, 4, 5, 3.
            Assert.Equal(new List<int> { 1, 3, 4, 5, 3 }, GarneNor.Classes.Helpers.Range.parse("1,3-5;3"));
            // A falling range such as "5-3" gives nothing rather than an error.
            Assert.Empty(GarneNor.Classes.Helpers.Range.parse("5-3"));
            Assert.ThrowsAny<FormatException>(() => GarneNor.Classes.Helpers.Range.parse("1,x"));
        }

        [Fact]
        public void ErrorLoggerWritesErrorsAndInfoToItsLog()
        {
            string marker = Guid.NewGuid().ToString("N");
            string seen = null;
            // The printed output is captured and the hook reset to null straight after, so later
            // tests are unaffected.
            clsDeviceErrorLogger.printOutError = x => seen = x;
            clsDeviceErrorLogger.logError(new InvalidOperationException("outer " + marker, new Exception("inner")), "TestSource", "extra info");
            clsDeviceErrorLogger.LogInfo("info " + marker);
            clsDeviceErrorLogger.printOutError = null;

            // The log is read whole and may hold earlier entries, so the random marker is what
            // ties these checks to this run's writes.
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "errors", "device_error.log"));
            Assert.Contains("Error in: TestSource", log);
            Assert.Contains("Message: outer " + marker, log);
            Assert.Contains("InnerException:", log);
            Assert.Contains("INFO ", log);
            Assert.Contains("info " + marker, log);
            Assert.Contains("extra info", seen);
        }
        #endregion
    }
}
