/*
 * Exposes a device control API to COM clients by wrapping a single GarneNorAPI instance and
 * forwarding every property and command to it. The ClassInterface attribute on the class
 * suppresses the generated class interface, so COM callers reach the class only through
 * IETTAPICOM. ScanDeviceList caches the scanned device strings, and GetDevice and GetDeviceID read
 * from that cache, so a scan must come first. The library's onset events are relayed as plain
 * EventArgs events raised by this object.
 */
using ETTAPI;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ETTAPICOM
{
    public interface IETTAPICOM
    {
        bool VerboseMessaging { get; set; }
        string Version { get; set; }
        int Timeout_Command { get; set; }
        int Timeout_SaveSensorData { get; set; }
        string IP { get;  }
        string Port { get;  }
        bool IsConnected { get; }
        bool ConnectIP(string ip = "127.0.0.1");
        bool ConnectIPPort(string ip, string port = "4877");
        void ResetState(string deviceID = "0");
        int ScanDeviceList();
        string GetDevice(int id);
        string GetDeviceID(int id);
        void SetChannel(int id, bool IsOpen, string deviceID = "0");
        void SetChannelTimed(int id, long duration, string deviceID = "0");
        void CloseAllChannels(string deviceID = "0");
        void SetGustometerFlowRate(int WaterPumpSpeed, string deviceID);
        void SubscribeToInhalationEvents(bool isSubscribed, bool simulate, string deviceID = "0");
        void WaitForInhalationEvent(string deviceID = "0");
        void SaveRespirationData(string folderPath = "", string deviceID = "0", long Duration = 0);
        void AsyncWaitForInhalationEvent(int timeout, string deviceID = "0");
        void SubscribeToTTLEvents(bool isSubscribed, string deviceID = "0");
        void WaitForTTLEvent( string deviceID = "0");

        event EventHandler InhalationOnsetEvent;
        event EventHandler TTLOnsetEvent;
    }
    [ClassInterface(ClassInterfaceType.None)]
    public class ETTAPICOM :IETTAPICOM
    {

        #region DLL Events
        public event EventHandler InhalationOnsetEvent;
        public event EventHandler TTLOnsetEvent;
        #endregion
        public int Timeout_Command { get => ettAPI.Timeout_Command; set => ettAPI.Timeout_Command = value; }
        public int Timeout_SaveSensorData { get => ettAPI.Timeout_SaveSensorData; set => ettAPI.Timeout_SaveSensorData = value; }
        public string Version { get => ettAPI.Version; set => ettAPI.Version = value; }
        public bool VerboseMessaging { get => ettAPI.VerboseMessaging; set => ettAPI.VerboseMessaging = value; }
        public string IP { get => ettAPI.IP;  }
        public string Port { get => ettAPI.Port;  }
        public bool IsConnected { get => ettAPI.IsConnected; }
        List<string> deviceList = new List<string>();
        /// <summary>
        /// Holds all connection and device state; this wrapper keeps no copy of it apart from the
        /// device list.
        /// </summary>
        ETTAPI.GarneNorAPI ettAPI = new ETTAPI.GarneNorAPI();
        public ETTAPICOM()
        {
        }
        #region DLL Methods

        /// <summary>
        /// Uses the loopback address when the caller gives none.
        /// </summary>
        public bool ConnectIP(string ip = "127.0.0.1")
        {
            return ettAPI.Connect(ip);
        }

        public bool ConnectIPPort(string ip, string port = "4877")
        {
            return ettAPI.Connect(ip, port);
        }
        public void ResetState(string deviceID = "0")
        {
            ettAPI.ResetState(deviceID);
        }
        public void SetChannel(int id, bool IsOpen, string deviceID = "0")
        {
            ettAPI.SetChannel(id, IsOpen, deviceID); 
        }
        /// <summary>
        /// Calls the SetChannel overload that takes a long duration instead of an open or closed
        /// flag.
        /// </summary>
        public void SetChannelTimed(int id, long duration , string deviceID = "0")
        {
            ettAPI.SetChannel(id, duration, deviceID);
        }
        public void CloseAllChannels( string deviceID = "0")
        {
            ettAPI.CloseAllChannels( deviceID);
        }

        public void SetGustometerFlowRate(int WaterPumpSpeed, string deviceID )
        {
            ettAPI.SetGustometerFlowRate(WaterPumpSpeed, deviceID);
        }

        public void SubscribeToInhalationEvents(bool isSubscribed , bool simulate , string deviceID =  "0")
        {
            // Removing the handler before adding it keeps exactly one handler attached however
            // often this is called. The handler stays attached even when isSubscribed is false.
            ettAPI.InhalationOnsetEvent -= EttAPI_InhalationOnsetEvent;
            ettAPI.InhalationOnsetEvent += EttAPI_InhalationOnsetEvent;
            ettAPI.SubscribeToInhalationEvents(isSubscribed, simulate, deviceID);
        }

        /// <summary>
        /// The library's InhalationEventArgs are dropped, so COM subscribers get only the
        /// notification and no data with it.
        /// </summary>
        private void EttAPI_InhalationOnsetEvent(object sender, InhalationEventArgs e)
        {
            OnInhalationOnsetEvent(new EventArgs());
        }

        public void WaitForInhalationEvent( string deviceID = "0")
        {
            ettAPI.WaitForInhalationEvent( deviceID);
        }
        public void AsyncWaitForInhalationEvent(int timeout, string deviceID = "0")
        {
            ettAPI.AsyncWaitForInhalationEvent(timeout,  deviceID);
        }
        public void SaveRespirationData(string folderPath = "", string deviceID = "0" , long Duration = 0)
        {
            ettAPI.SaveRespirationData( folderPath, deviceID, Duration);
        }
        public void SubscribeToTTLEvents(bool isSubscribed , string deviceID ="0")
        {
            ettAPI.SubscribeToTTLEvents(isSubscribed, deviceID);
            // Unlike the inhalation path, the handler is attached after the library call returns.
            ettAPI.TTLOnsetEvent -= EttAPI_TTLOnsetEvent;
            ettAPI.TTLOnsetEvent += EttAPI_TTLOnsetEvent;

        }

        private void EttAPI_TTLOnsetEvent(object sender, TTLEventArgs e)
        {
            OnTTLOnsetEvent(new EventArgs());
        }

        public void WaitForTTLEvent(string deviceID = "0")
        {
            ettAPI.WaitForTTLEvent(deviceID);
        }
        /// <summary>
        /// Returns the number of devices found, or -1 if the scan throws, in which case the
        /// previous list is kept.
        /// </summary>
        public int ScanDeviceList()
        {
            try
            {
                this.deviceList = ettAPI.ScanDeviceList();
                return this.deviceList.Count;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Reads the list cached by ScanDeviceList. Before any successful scan the list is empty,
        /// so every id throws ArgumentOutOfRangeException; any id outside 0 to Count - 1 also
        /// throws.
        /// </summary>
        public string GetDevice(int id = 0)
        {
            return this.deviceList[id];
        }
        public string GetDeviceID(int id = 0)
        {
            // Returns the text before the first '.', for example "A.B" gives "A"; a string with no
            // '.' is returned whole.
            return this.deviceList[id].Split('.')[0];
        }
        #endregion

        #region Events
        /// <summary>
        /// Exceptions thrown by subscriber handlers are swallowed here, so they never reach the
        /// library code that raised the event. If one handler throws, the handlers after it in the
        /// invocation list are not called.
        /// </summary>
        private void OnInhalationOnsetEvent(EventArgs e)
        {
            try
            {
                InhalationOnsetEvent?.Invoke(this, e);
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// Follows the same pattern as the inhalation relay: plain EventArgs are passed, and
        /// handler exceptions are swallowed.
        /// </summary>
        private void OnTTLOnsetEvent(EventArgs e)
        {
            try
            {
                TTLOnsetEvent?.Invoke(this, e);
            }
            catch (Exception)
            {
                //ignored
            }
        }
        #endregion
    }


}
