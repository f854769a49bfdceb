/*
 * Progress event payload describing one device's identity, connection settings, type and a
 * progress value, all fixed by the constructor; DoOverride starts false and is the only member a
 * handler can change.
 */
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsProgressEventArgs : EventArgs

    {
        public bool DoOverride { get; set; }

        public string deviceID
        {
            get; private set;
        }

        public string deviceLabel { get; private set; }

        public uint baudRate { get; private set; }

        public string COMport { get; private set; }

        /// <summary>
        /// Stored exactly as passed; the constructor neither checks nor clamps its range.
        /// </summary>
        public double progressPercent
        {
            get; private set;
        }

        public enDeviceType deviceType
        {
            get; private set;
        }
        
        public clsProgressEventArgs(string _deviceID, string _deviceLabel, uint _baudRate, string _COMport, enDeviceType _deviceType, double _progressPercent)
        {
            this.DoOverride = false;
            this.deviceID = _deviceID;
            this.deviceLabel = _deviceLabel;
            this.baudRate = _baudRate;
            this.COMport = _COMport;
            this.deviceType = _deviceType;
            this.progressPercent = _progressPercent;
        }
    }
}
