using System;

namespace GarneNor.Classes.EventHelpers
{
    /// <summary>
    /// sends data form respiratory sensor to UI layer
    /// </summary>
    public class clsRespiratoryFeedbackEventArgs : EventArgs
    {
        /// <summary>
        /// ID of the device that fired this event
        /// </summary>
        public string deviceID { get; private set; }

        /// <summary>
        /// time stamp this event was fired
        /// </summary>
        public long TimeStamp { get; private set; }

        /// <summary>
        /// Respiration sensor data for plot
        /// </summary>
        public int Data { get; private set; }

        /// <summary>
        /// Data is the raw signal level passed through for plotting.
        /// </summary>
        public clsRespiratoryFeedbackEventArgs(string _deviceID, long deviceTime, int signalLevel)
        {
            this.deviceID = _deviceID;
            // TimeStamp holds the device time given by the caller, not a PC time.
            this.TimeStamp = deviceTime;
            this.Data = signalLevel;
        }
    }
}
