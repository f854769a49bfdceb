/*
 * Event payload pairing a device ID with its device type as free text; both are set only in the
 * constructor and cannot change afterwards.
 */
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsAnnounceDeviceTypeEventArgs : EventArgs
    {
        public string deviceID { get; private set; }
        
        public string deviceType { get; private set; }

        public clsAnnounceDeviceTypeEventArgs(string _deviceID, string _deviceType)
        {
            this.deviceID = _deviceID;
            this.deviceType = _deviceType;
        }
    }
}
