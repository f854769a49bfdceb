using GarneNor.Classes.EventHelpers;
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsRawDataReceivedEventArgs : EventArgs

    {
        /// <summary>
        /// the device this event is announced from
        /// </summary>
        public string DeviceID { get; private set; }

        /// <summary>
        /// last value
        /// </summary>
        public clsAnalogSignalTupel LastValue { get; private set; }

        /// <summary>
        /// last time
        /// </summary>
        public clsAnalogSignalTupel LastTime { get; private set; }

        /// <summary>
        /// Only LastTime is filled here. The sample passed in carries both device and PC stamps.
        /// </summary>
        public clsRawDataReceivedEventArgs(string deviceID, clsAnalogSignalTupel _LastTime)
        {
            this.DeviceID = deviceID;
            this.LastTime = _LastTime;
        }
    }
}
