/*
 * Reports a device's connection state with an error message that defaults to empty; name, type and
 * firmware version start as empty strings and are filled only by a later AmmendDeviceInfo call, so
 * handlers see empty values when it was not made.
 */
using GarneNor.DeviceDefinitions;
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsStateChangeEventArgs : EventArgs
    {
        public string deviceID { get; private set; }

        public string errorMessage { get; private set; }
        /// <summary>
        /// Unlike the other members, deviceState keeps a public setter, so a handler can change it.
        /// </summary>
        public DeviceConnectionState deviceState { get; set; }

        public string DeviceName { get; private set; } = "";
        public string DeviceType { get; private set; } = "";
        public string FirmwareVersion { get; private set; } = "";

        public clsStateChangeEventArgs(string _deviceID, DeviceConnectionState _deviceState, string _errorMessage = "")
        {
            this.deviceID = _deviceID;
            this.deviceState = _deviceState;
            this.errorMessage = _errorMessage;
        }

        public void AmmendDeviceInfo(string deviceName, string deviceType, string version)
        {
            DeviceName = deviceName;
            DeviceType = deviceType;
            FirmwareVersion = version;
        }
    }
}
