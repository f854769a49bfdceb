// Part of the FTD2XX_NET stand-in: a simulated device (olfactometer, gustometer, EEG interface or
// sensor) behind one simulated FTDI adapter. It answers the "@cmd,args!" frames that GarneNor sends,
// streams a breathing signal, TTL edges, pin readings and its digital input port, and keeps its
// stored channels and type for the life of the process. The devices are listed by the environment
// variable FTD2XX_DEVICES, entries "serial:name:type" separated by ';'.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace FTD2XX_NET
{
    internal class clsSimulatedDevice
    {
        #region Registry
        /// <summary>
        /// One fixed value answers both version queries in this stub; a real adapter reports the
        /// driver that is installed.
        /// </summary>
        internal const uint DriverVersion = 0x00021200;
        private const string DefaultDevices = "FT000001:ALBEZO Olfactometer:2+";
        private static readonly object registryLock = new object();
        private static List<clsSimulatedDevice> all;

        /// <summary>
        /// The listed devices, read from FTD2XX_DEVICES on first use.
        /// </summary>
        internal static List<clsSimulatedDevice> All
        {
            get
            {
                lock (registryLock)
                {
                    if (all == null)
                    {
                        string setting = Environment.GetEnvironmentVariable("FTD2XX_DEVICES");
                        all = new List<clsSimulatedDevice>();
                        foreach (string entry in (string.IsNullOrEmpty(setting) ? DefaultDevices : setting).Split(';'))
                        {
                            string[] parts = entry.Split(':');
                            if (parts[0].Trim() != "")
                                all.Add(new clsSimulatedDevice(parts[0].Trim(), parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "", all.Count));
                        }
                    }
                    return all;
                }
            }
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Time a frame takes on the wire before the device acts on it.
        /// </summary>
        private const int LatencyMs = 5;
        private const int BreathPeriodMs = 3000;
        private const int PinReading = 512;
        private const string Version = "1.0";

        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly StringBuilder rxQueue = new StringBuilder();
        private readonly BlockingCollection<KeyValuePair<long, string[]>> inbox = new BlockingCollection<KeyValuePair<long, string[]>>();
        private string commandBuffer = "";
        private bool attached;
        private string name;
        private string type;
        private int stimChannels = 6;
        private int flushChannels = 1;
        private Timer respirationTimer;
        private Timer responseTimer;
        private Timer ttlTimer;
        private Timer pinAuditTimer;
        private Timer portTimer;
        #endregion

        #region Properties
        internal string SerialNumber { get; private set; }

        internal string PortName { get; private set; }

        internal EventWaitHandle Notify { get; set; }

        internal uint Available
        {
            get { lock (this.sync) return (uint)this.rxQueue.Length; }
        }

        /// <summary>
        /// Device time: milliseconds since the device started.
        /// </summary>
        private long Time
        {
            get { return this.clock.ElapsedMilliseconds; }
        }
        #endregion

        #region Constructor
        private clsSimulatedDevice(string serialNumber, string deviceName, string deviceType, int index)
        {
            this.SerialNumber = serialNumber;
            this.name = deviceName;
            this.type = deviceType;
            // Port names follow list position, so the first listed adapter is COM3 and the second
            // COM4; the real driver reports the port the system assigned.
            this.PortName = $"COM{index + 3}";
            var worker = new Thread(this.ProcessInbox) { IsBackground = true, Name = "device " + serialNumber };
            worker.Start();
        }
        #endregion

        #region Connection
        internal bool Attach()
        {
            lock (this.sync)
            {
                if (this.attached)
                    return false;
                this.attached = true;
                this.rxQueue.Clear();
                this.commandBuffer = "";
                return true;
            }
        }

        /// <summary>
        /// Closing the port ends the device's streams and drops what it had not yet sent.
        /// </summary>
        internal void Detach()
        {
            lock (this.sync)
            {
                this.attached = false;
                this.Notify = null;
                this.rxQueue.Clear();
                this.Stop(ref this.respirationTimer);
                this.Stop(ref this.responseTimer);
                this.Stop(ref this.ttlTimer);
                this.Stop(ref this.pinAuditTimer);
                this.Stop(ref this.portTimer);
            }
        }

        internal string Take(uint count)
        {
            lock (this.sync)
            {
                int n = (int)Math.Min(count, (uint)this.rxQueue.Length);
                string data = this.rxQueue.ToString(0, n);
                this.rxQueue.Remove(0, n);
                return data;
            }
        }

        /// <summary>
        /// Bytes from the host; each complete "@...!" frame is handed to the device's worker.
        /// </summary>
        internal void Receive(string data)
        {
            lock (this.sync)
            {
                this.commandBuffer += data;
                int start, end;
                while ((start = this.commandBuffer.IndexOf('@')) >= 0 && (end = this.commandBuffer.IndexOf('!', start)) > start)
                {
                    string frame = this.commandBuffer.Substring(start + 1, end - start - 1);
                    this.commandBuffer = this.commandBuffer.Substring(end + 1);
                    this.inbox.Add(new KeyValuePair<long, string[]>(this.Time, frame.Split(',')));
                }
            }
        }

        private void Send(string frame)
        {
            lock (this.sync)
            {
                if (!this.attached)
                    return;
                this.rxQueue.Append(frame);
                this.Notify?.Set();
            }
        }
        #endregion

        #region Command processing
        private void ProcessInbox()
        {
            foreach (var item in this.inbox.GetConsumingEnumerable())
            {
                long wait = item.Key + LatencyMs - this.Time;
                if (wait > 0)
                    Thread.Sleep((int)wait);
                lock (this.sync)
                {
                    if (this.attached)
                        this.Process(item.Value);
                }
            }
        }

        private void Process(string[] f)
        {
            switch (f[0])
            {
                case "301":
                    if (this.name == "ETTeeg")
                    {
                        this.Send($"@1,ETTeeg,{Version}!");
                        break;
                    }
                    this.Send($"@901,{this.name},{Version}!");
                    this.Send(this.TypeFrame());
                    break;
                case "333":
                    this.Send($"@334,{this.stimChannels},{this.flushChannels}!");
                    break;
                case "331":
                    this.stimChannels = Convert.ToInt32(f[1]);
                    this.flushChannels = Convert.ToInt32(f[2]);
                    break;
                case "337":
                    this.Send(this.TypeFrame());
                    break;
                case "335":
                    this.type = string.Concat(f.Skip(1).Take(3).Select(x => Convert.ToInt32(x)).Where(x => x != 0).Select(x => (char)x));
                    break;
                case "1":
                    // Acknowledges the valve state: time, command id and the valve fields.
                    this.Send($"@2,{this.Time},{string.Join(",", f.Skip(1))}!");
                    break;
                case "776":
                    this.Send($"@777,{this.Time}!");
                    break;
                case "321":
                    this.Send("@123!");
                    break;
                case "131":
                    this.Stream(ref this.respirationTimer, f, "130");
                    break;
                case "141":
                    this.Stream(ref this.responseTimer, f, "140");
                    break;
                case "110":
                    this.Send("@111,1!");
                    this.Stop(ref this.ttlTimer);
                    // Stands in for an outside trigger source: one TTL edge each second while armed.
                    this.ttlTimer = new Timer(o => this.Send($"@111,2,{this.Time}!"), null, 1000, 1000);
                    break;
                case "109":
                    this.Send("@111,3!");
                    this.Stop(ref this.ttlTimer);
                    break;
                case "112":
                    this.Send($"@111,4,{this.Time}!");
                    break;
                case "121":
                    this.Stop(ref this.pinAuditTimer);
                    if (f.Length > 4 && f[1] == "1")
                    {
                        string[] pins = f.Skip(4).ToArray();
                        int interval = Convert.ToInt32(f[2]);
                        this.pinAuditTimer = new Timer(o =>
                            this.Send($"@120,{this.Time},{string.Join(",", pins.Select(p => $"{p}.{PinReading}"))}!"), null, interval, interval);
                    }
                    break;
                case "126":
                    this.Stop(ref this.portTimer);
                    if (f.Length > 1 && f[1] == "1")
                    {
                        // Stands in for an outside signal on the digital input port: it changes every
                        // 500 ms, alternating 1 and 0, and each change is reported.
                        int port = 0;
                        this.portTimer = new Timer(o => this.Send($"@125,{this.Time},{port ^= 1}!"), null, 500, 500);
                    }
                    break;
                case "401":
                case "402":
                case "403":
                    this.Send($"@41{f[0][2]},{f[1]},{f[2]}!");
                    break;
            }
        }

        /// <summary>
        /// "@cmd,1,interval,buffer,pin,sim!" starts sampling the breathing signal every interval ms,
        /// sent buffer samples to a frame; "@cmd,0!" stops it.
        /// </summary>
        private void Stream(ref Timer timer, string[] f, string reply)
        {
            this.Stop(ref timer);
            if (f.Length < 4 || f[1] != "1")
                return;
            int interval = Convert.ToInt32(f[2]);
            int buffer = Math.Max(1, Convert.ToInt32(f[3]));
            var samples = new List<string>();
            timer = new Timer(o =>
            {
                lock (this.sync)
                {
                    long t = this.Time;
                    samples.Add($"{t}.{this.Breath(t)}");
                    if (samples.Count < buffer)
                        return;
                    this.Send($"@{reply},{string.Join(",", samples)}!");
                    samples.Clear();
                }
            }, null, interval, interval);
        }

        /// <summary>
        /// A breath every few seconds around mid-scale 512.
        /// </summary>
        private int Breath(long t)
        {
            return (int)Math.Round(512 + 300 * Math.Sin(2 * Math.PI * t / BreathPeriodMs));
        }

        private string TypeFrame()
        {
            var codes = new int[3];
            for (int i = 0; i < 3 && i < this.type.Length; i++)
                codes[i] = this.type[i];
            return $"@338,{string.Join(",", codes)}!";
        }

        private void Stop(ref Timer timer)
        {
            timer?.Dispose();
            timer = null;
        }
        #endregion
    }
}
