/*
 * Event payload carrying a device ID with its stimChannels and flushChannels counts; every value
 * is set once by the constructor and read-only outside the class.
 */
using System;

namespace GarneNor.Classes.EventHelpers
{
    public class clsAnnounceChannelsEventArgs : EventArgs
    {
        public string deviceID { get; private set; }
        public int stimChannels { get; private set; }
        public int flushChannels { get; private set; }

        public clsAnnounceChannelsEventArgs(string _deviceID, int _stimChannels, int _flushChannels)
        {
            this.deviceID = _deviceID;

            this.stimChannels = _stimChannels;
            this.flushChannels = _flushChannels;
        }
    }
}
