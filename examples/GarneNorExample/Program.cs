/*
 * Scans the adapters at two baud rates and opens the first device found, with an inline context so
 * that the device's posted callbacks run on the thread that posts them. It then switches channel 1
 * and prints the open valves, and closes the device. Returns 1 when the scan finds no device and 0
 * otherwise.
 */
using GarneNor;
using GarneNor.DeviceDefinitions;
using GarneNor.Enums;
using System;
using System.Linq;
using System.Threading;

// Scans the adapters, opens the first device, switches channel 1 and prints the inhalation onsets
// of the simulated respiration for a few seconds.
ThreadPool.SetMinThreads(64, 64);
var scanner = new DeviceScanner() { AvailableBaudrates = new uint[] { 9600, 115200 } };
scanner.onScannerPrescan += (s, e) => Console.WriteLine($"Adapters: {string.Join(", ", e.prescannedDevices)}");
scanner.onScannerProgress += (s, e) => Console.WriteLine($"Found {e.deviceLabel} ({e.deviceType}) on {e.COMport} at {e.baudRate} Bd");
scanner.onScannerComplete += (s, e) => Console.WriteLine($"Scan complete, {scanner.ConnectedDevices.Count} device(s)");
scanner.runPreScan();
scanner.initializeConnection();
// Everything below uses the first device, so the example stops here without one.
if (scanner.ConnectedDevices.Count == 0)
    return 1;

DeviceAddress address = scanner.ConnectedDevices[0];
var announced = new ManualResetEventSlim();
// The scan result holds the baud rate as a string; uint.Parse throws if it is not a whole number.
var device = new clsDeviceOlfactometer(address.deviceID, address.deviceType, uint.Parse(address.baudRate), new clsInlineContext(), address.Text);
device.onAnnounceChannels += (s, e) => { Console.WriteLine($"Channels: {e.stimChannels} stimulus, {e.flushChannels} flush"); announced.Set(); };
device.onAnnounceDeviceType += (s, e) => Console.WriteLine($"Device type: {e.deviceType}");
device.onAnnounceTrigger += (s, e) => { };
device.onRespiratoryFeedback += (s, e) => { };
device.onAnnounceRespiratoryTrigger += (s, e) =>
{
    if (e.TriggerType == enTriggerType.respiratoryAnalogInhalationOnset)
        Console.WriteLine($"Inhalation onset at device time {e.deviceTime} ms");
};
device.Open(10000);
// Waits at most 5 s for the channel announcement and carries on whether or not it came, since
// Wait's result is not checked.
announced.Wait(5000);
Console.WriteLine($"{device.DeviceName} is {device.deviceStatus}");

device.OpenChannel(1);
Thread.Sleep(200);
// Last() throws if the audit log is still empty.
Console.WriteLine($"Open valves: {string.Join(",", device.ChannelAuditLog.Last().GetOpenValves())}");
device.CloseChannel(1);
Thread.Sleep(200);
Console.WriteLine($"Open valves: {string.Join(",", device.ChannelAuditLog.Last().GetOpenValves())}");

device.EnableRespiratoryFeedback(100, 1, device.RespiratoryPin, true);
Thread.Sleep(7000);
// Onsets are printed only during the 7 s between enabling and disabling feedback; the device is
// closed after that.
device.DisableRespiratoryFeedback();
device.Close();
Console.WriteLine($"{device.DeviceName} is {device.deviceStatus}");
return 0;

/// <summary>
/// Runs the device's posts in order on the posting thread; a console has no UI thread.
/// </summary>
class clsInlineContext : SynchronizationContext
{
    /// <summary>
    /// Unlike the base SynchronizationContext, which queues Post callbacks to the thread pool, this
    /// calls them directly, so Post returns only after the callback has finished.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => d(state);
}
