using GarneNor.Classes.EventHelpers;
using GarneNor.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ETTAPI
{
    /// <summary>
    /// An inhalation onset that the application pushed for one device.
    /// </summary>
    public class InhalationEventArgs : clsRespiratoryTriggerEventArgs
    {
        public InhalationEventArgs(string _deviceID, long _timeStamp, long _deviceTime)
            : base(_deviceID, _timeStamp, _deviceTime, enTriggerType.respiratoryAnalogInhalationOnset)
        {
        }
    }

    /// <summary>
    /// A TTL edge that the application pushed for one device.
    /// </summary>
    public class TTLEventArgs : clsTriggerEventArgs
    {
        public TTLEventArgs(string _deviceID, long _timeStamp, long _deviceTime)
            : base(_deviceID, _timeStamp, _deviceTime, enTriggerType.TTL)
        {
        }
    }

    /// <summary>
    /// TCP client of the running application's API port. Requests and replies are UTF-8 lines with
    /// fields split by '|': one request at a time, each answered by "OK", "OK|data..." or
    /// "ERROR|message". Between replies the application pushes "Inhalation|dev|pcTicks|deviceTime"
    /// and "TTL|dev|pcTicks|deviceTime" for the subscribed devices.
    /// </summary>
    public class GarneNorAPI
    {
        #region Events
        public event EventHandler<InhalationEventArgs> InhalationOnsetEvent;
        public event EventHandler<TTLEventArgs> TTLOnsetEvent;
        #endregion

        #region Properties
        /// <summary>
        /// ms to wait for the reply to a command
        /// </summary>
        public int Timeout_Command { get; set; } = 10000;

        /// <summary>
        /// ms to wait for the reply to a save
        /// </summary>
        public int Timeout_SaveSensorData { get; set; } = 10000;

        public string Version { get; set; } = typeof(GarneNorAPI).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Writes each line sent and received to the console.
        /// </summary>
        public bool VerboseMessaging { get; set; }

        public string IP { get; private set; } = "";

        public string Port { get; private set; } = "";

        public bool IsConnected
        {
            get { return this.client != null; }
        }
        #endregion

        #region Attributes
        private volatile TcpClient client;
        private StreamWriter writer;
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
        private readonly object requestLock = new object();
        private readonly object onsetLock = new object();
        private readonly Dictionary<string, long> inhalations = new Dictionary<string, long>();
        private readonly Dictionary<string, long> ttlEdges = new Dictionary<string, long>();
        #endregion

        #region Connection
        /// <summary>
        /// Connects to the application; false when nobody answers.
        /// </summary>
        public bool Connect(string ip, string port = "4877")
        {
            this.client?.Close();
            this.client = null;
            this.IP = ip;
            this.Port = port;
            var tmpClient = new TcpClient();
            try
            {
                if (!tmpClient.ConnectAsync(ip, Convert.ToInt32(port)).Wait(this.Timeout_Command))
                {
                    tmpClient.Close();
                    return false;
                }
            }
            catch (Exception)
            {
                tmpClient.Close();
                return false;
            }
            var encoding = new UTF8Encoding(false);
            this.writer = new StreamWriter(tmpClient.GetStream(), encoding) { AutoFlush = true, NewLine = "\n" };
            this.client = tmpClient;
            var reader = new Thread(() => this.ReadLines(tmpClient, new StreamReader(tmpClient.GetStream(), encoding))) { IsBackground = true };
            reader.Start();
            return true;
        }

        /// <summary>
        /// Sorts each received line: a pushed onset raises its event, then releases the waits;
        /// everything else is a reply.
        /// </summary>
        private void ReadLines(TcpClient source, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (this.VerboseMessaging)
                        Console.WriteLine("<< " + line);
                    string[] fields = line.Split('|');
                    if (fields[0] == "Inhalation" && fields.Length == 4)
                    {
                        this.InhalationOnsetEvent?.Invoke(this, new InhalationEventArgs(fields[1], Convert.ToInt64(fields[2]), Convert.ToInt64(fields[3])));
                        this.CountOnset(this.inhalations, fields[1]);
                    }
                    else if (fields[0] == "TTL" && fields.Length == 4)
                    {
                        this.TTLOnsetEvent?.Invoke(this, new TTLEventArgs(fields[1], Convert.ToInt64(fields[2]), Convert.ToInt64(fields[3])));
                        this.CountOnset(this.ttlEdges, fields[1]);
                    }
                    else
                        this.replies.Add(line);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (this.client == source)
            {
                this.client = null;
                this.replies.Add("ERROR|connection closed");
            }
            lock (this.onsetLock)
                Monitor.PulseAll(this.onsetLock);
        }

        /// <summary>
        /// Sends one request and returns the fields of its OK reply; throws when not connected, on
        /// an ERROR reply or when no reply comes within the timeout.
        /// </summary>
        private string[] Request(int timeout, params object[] fields)
        {
            lock (this.requestLock)
            {
                if (!this.IsConnected)
                    throw new InvalidOperationException("Not connected to the application");
                while (this.replies.TryTake(out _))
                {
                }
                string line = string.Join("|", fields);
                if (this.VerboseMessaging)
                    Console.WriteLine(">> " + line);
                this.writer.WriteLine(line);
                if (!this.replies.TryTake(out string reply, timeout))
                    throw new TimeoutException($"No reply to {fields[0]} within {timeout} ms");
                string[] parts = reply.Split('|');
                if (parts[0] != "OK")
                    throw new InvalidOperationException(parts.Length > 1 ? parts[1] : reply);
                return parts;
            }
        }
        #endregion

        #region Commands
        public void ResetState(string deviceID)
        {
            this.Request(this.Timeout_Command, "ResetState", deviceID);
        }

        /// <summary>
        /// One entry per device: its index, a '.', its name.
        /// </summary>
        public List<string> ScanDeviceList()
        {
            return this.Request(this.Timeout_Command, "ScanDeviceList").Skip(1).ToList();
        }

        public void SetChannel(int id, bool isOpen, string deviceID)
        {
            this.Request(this.Timeout_Command, "SetChannel", id, isOpen ? 1 : 0, deviceID);
        }

        /// <summary>
        /// Opens the channel; the application closes it again after duration ms.
        /// </summary>
        public void SetChannel(int id, long duration, string deviceID)
        {
            this.Request(this.Timeout_Command, "SetChannelTimed", id, duration, deviceID);
        }

        public void CloseAllChannels(string deviceID)
        {
            this.Request(this.Timeout_Command, "CloseAllChannels", deviceID);
        }

        public void SetGustometerFlowRate(int waterPumpSpeed, string deviceID)
        {
            this.Request(this.Timeout_Command, "SetGustometerFlowRate", waterPumpSpeed, deviceID);
        }

        public void SubscribeToInhalationEvents(bool isSubscribed, bool simulate, string deviceID)
        {
            this.Request(this.Timeout_Command, "SubscribeToInhalationEvents", isSubscribed ? 1 : 0, simulate ? 1 : 0, deviceID);
        }

        public void SubscribeToTTLEvents(bool isSubscribed, string deviceID)
        {
            this.Request(this.Timeout_Command, "SubscribeToTTLEvents", isSubscribed ? 1 : 0, deviceID);
        }

        /// <summary>
        /// Has the application save the device's last duration ms of respiration (all when 0) as
        /// CSV in the folder; returns the file's path.
        /// </summary>
        public string SaveRespirationData(string folderPath, string deviceID, long duration)
        {
            return this.Request(this.Timeout_SaveSensorData, "SaveRespirationData", folderPath, deviceID, duration)[1];
        }
        #endregion

        #region Waiting for onsets
        /// <summary>
        /// Blocks until the device's next pushed inhalation onset.
        /// </summary>
        public void WaitForInhalationEvent(string deviceID)
        {
            this.WaitForOnset(this.inhalations, deviceID, Timeout.Infinite);
        }

        /// <summary>
        /// Waits like WaitForInhalationEvent but gives up after timeout ms.
        /// </summary>
        public void AsyncWaitForInhalationEvent(int timeout, string deviceID)
        {
            this.WaitForOnset(this.inhalations, deviceID, timeout);
        }

        /// <summary>
        /// Blocks until the device's next pushed TTL edge.
        /// </summary>
        public void WaitForTTLEvent(string deviceID)
        {
            this.WaitForOnset(this.ttlEdges, deviceID, Timeout.Infinite);
        }

        private void CountOnset(Dictionary<string, long> counts, string deviceID)
        {
            lock (this.onsetLock)
            {
                counts[deviceID] = this.Count(counts, deviceID) + 1;
                Monitor.PulseAll(this.onsetLock);
            }
        }

        private long Count(Dictionary<string, long> counts, string deviceID)
        {
            return counts.TryGetValue(deviceID, out long count) ? count : 0;
        }

        /// <summary>
        /// Waits until the device's count grows, the connection ends or the timeout passes.
        /// </summary>
        private void WaitForOnset(Dictionary<string, long> counts, string deviceID, int timeout)
        {
            var watch = Stopwatch.StartNew();
            lock (this.onsetLock)
            {
                long seen = this.Count(counts, deviceID);
                while (this.Count(counts, deviceID) == seen && this.IsConnected)
                {
                    int left = timeout == Timeout.Infinite ? Timeout.Infinite : timeout - (int)watch.ElapsedMilliseconds;
                    if (timeout != Timeout.Infinite && left <= 0)
                        return;
                    Monitor.Wait(this.onsetLock, left);
                }
            }
        }
        #endregion
    }
}
