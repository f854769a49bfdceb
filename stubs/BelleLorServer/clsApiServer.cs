// Stand-in for the application's API port (the application, 002_BelleLor, is WPF and does not run
// here). It serves the ETTAPI line protocol by scanning and opening devices with GarneNor's own
// DeviceScanner and clsDeviceOlfactometer, as the application would.
using GarneNor;
using GarneNor.Classes;
using GarneNor.DeviceDefinitions;
using GarneNor.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelleLorServer
{
    /// <summary>
    /// Serves one request line at a time per client and pushes the subscribed devices' inhalation
    /// onsets and TTL edges to every client. Device ids are the indexes of the device list.
    /// </summary>
    public class clsApiServer
    {
        #region Attributes
        private const int HistoryLength = 10000;
        private readonly TcpListener listener;
        private readonly DeviceScanner scanner = new DeviceScanner() { AvailableBaudrates = new uint[] { 9600, 115200 } };
        private readonly List<clsDeviceOlfactometer> devices = new List<clsDeviceOlfactometer>();
        private readonly HashSet<int> inhalationSubscriptions = new HashSet<int>();
        private readonly HashSet<int> ttlSubscriptions = new HashSet<int>();
        private readonly List<StreamWriter> clients = new List<StreamWriter>();
        private readonly clsInlineContext context = new clsInlineContext();
        private readonly object sync = new object();
        #endregion

        #region Properties
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The open devices; a device's id is its index.
        /// </summary>
        public IReadOnlyList<clsDeviceOlfactometer> Devices
        {
            get { return this.devices; }
        }

        /// <summary>
        /// Receives each request and reply line when set.
        /// </summary>
        public Action<string> Log { get; set; }
        #endregion

        #region Constructor
        public clsApiServer(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.scanner.onScannerPrescan += (s, e) => { };
            this.scanner.onScannerProgress += (s, e) => this.Log?.Invoke($"Found {e.deviceLabel} ({e.deviceType}) on {e.COMport}");
            this.scanner.onScannerComplete += (s, e) => { };
        }
        #endregion

        #region Start and stop
        /// <summary>
        /// Listens at once; scans and opens the devices, then accepts clients, on its own thread.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            new Thread(() =>
            {
                this.ScanDevices();
                this.AcceptClients();
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
            lock (this.clients)
                this.clients.ForEach(x => x.Dispose());
            lock (this.sync)
                this.devices.ForEach(x => x.Close());
        }

        /// <summary>
        /// Scans the adapters and opens each new device; returns once every open device has
        /// announced its channels.
        /// </summary>
        private void ScanDevices()
        {
            lock (this.sync)
            {
                this.scanner.initializeConnection();
                foreach (DeviceAddress address in this.scanner.ConnectedDevices)
                {
                    if (!this.devices.Exists(x => x.DeviceID == address.deviceID))
                        this.devices.Add(this.OpenDevice(address, this.devices.Count));
                }
            }
        }

        private clsDeviceOlfactometer OpenDevice(DeviceAddress address, int id)
        {
            var announced = new ManualResetEventSlim();
            var device = new clsDeviceOlfactometer(address.deviceID, address.deviceType, Convert.ToUInt32(address.baudRate), this.context, address.Text);
            device.onAnnounceChannels += (s, e) => announced.Set();
            device.onAnnounceDeviceType += (s, e) => { };
            device.onRespiratoryFeedback += (s, e) => { };
            device.onAnnounceTrigger += (s, e) =>
            {
                if (e.triggerType == enTriggerType.TTL && this.IsSubscribed(this.ttlSubscriptions, id))
                    this.Push($"TTL|{id}|{e.timeStamp}|{e.deviceTime}");
            };
            device.onAnnounceRespiratoryTrigger += (s, e) =>
            {
                if (e.TriggerType == enTriggerType.respiratoryAnalogInhalationOnset && this.IsSubscribed(this.inhalationSubscriptions, id))
                    this.Push($"Inhalation|{id}|{e.timeStamp}|{e.deviceTime}");
            };
            device.Open(HistoryLength);
            announced.Wait(5000);
            return device;
        }
        #endregion

        #region Clients
        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            var encoding = new UTF8Encoding(false);
            var writer = new StreamWriter(client.GetStream(), encoding) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client.GetStream(), encoding);
            lock (this.clients)
                this.clients.Add(writer);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    this.Log?.Invoke("<< " + line);
                    string reply;
                    try
                    {
                        reply = this.Execute(line.Split('|'));
                    }
                    catch (Exception ex)
                    {
                        reply = "ERROR|" + ex.Message.Replace('|', '/');
                    }
                    this.Log?.Invoke(">> " + reply);
                    Write(writer, reply);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (this.clients)
                this.clients.Remove(writer);
            client.Close();
        }

        private void Push(string line)
        {
            lock (this.clients)
                this.clients.ForEach(x => Write(x, line));
        }

        private static void Write(StreamWriter writer, string line)
        {
            lock (writer)
            {
                try
                {
                    writer.WriteLine(line);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        #endregion

        #region Commands
        private string Execute(string[] f)
        {
            clsDeviceOlfactometer device;
            switch (f[0])
            {
                case "ScanDeviceList":
                    this.ScanDevices();
                    lock (this.sync)
                        return "OK" + string.Concat(this.devices.Select((x, i) => $"|{i}.{x.DeviceName}"));
                case "ResetState":
                    device = this.Device(f[1]);
                    device.ResetToFlush();
                    if (this.Subscribe(this.inhalationSubscriptions, f[1], false))
                        device.DisableRespiratoryFeedback();
                    if (this.Subscribe(this.ttlSubscriptions, f[1], false))
                        device.deactivateParadigmTrigger();
                    return "OK";
                case "SetChannel":
                    device = this.Device(f[3]);
                    if (f[2] == "1")
                        device.OpenChannel(Convert.ToInt32(f[1]));
                    else
                        device.CloseChannel(Convert.ToInt32(f[1]));
                    return "OK";
                case "SetChannelTimed":
                    device = this.Device(f[3]);
                    int channel = Convert.ToInt32(f[1]);
                    device.OpenChannel(channel);
                    Task.Delay(Convert.ToInt32(f[2])).ContinueWith(t => device.CloseChannel(channel));
                    return "OK";
                case "CloseAllChannels":
                    this.Device(f[1]).ResetToFlush();
                    return "OK";
                case "SetGustometerFlowRate":
                    device = this.Device(f[2]);
                    device.WaterPumpSpeed = Convert.ToInt32(f[1]);
                    device.SetWaterPumpSpeed();
                    return "OK";
                case "SubscribeToInhalationEvents":
                    device = this.Device(f[3]);
                    this.Subscribe(this.inhalationSubscriptions, f[3], f[1] == "1");
                    if (f[1] == "1")
                        device.EnableRespiratoryFeedback(device.RespiratoryInterval, device.RespiratoryBuffer, device.RespiratoryPin, f[2] == "1");
                    else
                        device.DisableRespiratoryFeedback();
                    return "OK";
                case "SubscribeToTTLEvents":
                    device = this.Device(f[2]);
                    this.Subscribe(this.ttlSubscriptions, f[2], f[1] == "1");
                    if (f[1] == "1")
                        device.activateParadigmTrigger();
                    else
                        device.deactivateParadigmTrigger();
                    return "OK";
                case "SaveRespirationData":
                    return "OK|" + this.SaveRespiration(this.Device(f[2]), f[2], f[1], Convert.ToInt64(f[3]));
                default:
                    throw new InvalidOperationException("Unknown command " + f[0]);
            }
        }

        private clsDeviceOlfactometer Device(string deviceID)
        {
            lock (this.sync)
            {
                if (!int.TryParse(deviceID, out int id) || id < 0 || id >= this.devices.Count)
                    throw new InvalidOperationException("No device " + deviceID);
                return this.devices[id];
            }
        }

        /// <summary>
        /// Adds or removes the device; returns whether it was subscribed before.
        /// </summary>
        private bool Subscribe(HashSet<int> subscriptions, string deviceID, bool isSubscribed)
        {
            lock (subscriptions)
            {
                int id = Convert.ToInt32(deviceID);
                bool was = subscriptions.Contains(id);
                if (isSubscribed)
                    subscriptions.Add(id);
                else
                    subscriptions.Remove(id);
                return was;
            }
        }

        private bool IsSubscribed(HashSet<int> subscriptions, int id)
        {
            lock (subscriptions)
                return subscriptions.Contains(id);
        }

        /// <summary>
        /// Writes the device's last duration ms of respiration (all when 0) as CSV, a header line
        /// then deviceTime,rawValue rows, into the folder (the working folder when empty).
        /// </summary>
        private string SaveRespiration(clsDeviceOlfactometer device, string deviceID, string folder, long duration)
        {
            // The device's reader appends while this copies, so only the items counted up front are read.
            var history = device.myRespiratoryHistory;
            var samples = new List<clsAnalogSignalTupel>();
            int count = history.Count;
            for (int i = 0; i < count; i++)
            {
                if (history[i] != null)
                    samples.Add(history[i]);
            }
            long last = samples.Count > 0 ? samples[samples.Count - 1].DeviceTimeStamp : 0;
            string path = Path.Combine(folder == "" ? Directory.GetCurrentDirectory() : folder, $"respiration_{deviceID}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.csv");
            var lines = new List<string>() { "deviceTime,rawValue" };
            lines.AddRange(samples.Where(x => duration == 0 || x.DeviceTimeStamp >= last - duration).Select(x => $"{x.DeviceTimeStamp},{x.RawValue}"));
            File.WriteAllLines(path, lines);
            return path;
        }
        #endregion
    }

    /// <summary>
    /// Runs the devices' posts in order on the posting thread, in place of the application's UI
    /// dispatcher.
    /// </summary>
    public class clsInlineContext : SynchronizationContext
    {
        /// <summary>
        /// Calls the callback at once and returns after it has finished. The base
        /// SynchronizationContext queues the callback to the thread pool, and a WPF dispatcher
        /// context queues it to the UI thread; both of those return at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }
}
