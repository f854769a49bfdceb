using System.Collections.Generic;
using System;
using GarneNor.Enums;

namespace GarneNor.Classes
{
    /// <summary>
    /// Records one set-channel command: PC and device times at sending and at the response, plus a
    /// snapshot of all valves.
    /// </summary>
    public class ChannelAuditTupel
    {
        /// <summary>
        /// Overall counter for tuples
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// the time stamp in device time when the command response from setting the channel states was received.
        /// </summary>
        public long ReceivedDeviceTime { get; set; }

        /// <summary>
        /// Time stamp in PC time when the setChannel command getting sent. 
        /// </summary>
        public long SentSystemTime { get; private set; }

        /// <summary>
        /// Time stamp in device time when the setChannel command getting sent
        /// </summary>
        public long SentDeviceTime { get; set; }

        /// <summary>
        /// Time stamp in PC time when the command response from setting the channel 
        /// states was received.
        /// </summary>
        public long ReceivedSystemTime { get; set; }

        /// <summary>
        /// current state of the all valves
        /// </summary>
        private List<clsValve> ChannelState { get; set; } = new List<clsValve>();
        
        /// <summary>
        /// creats a new audit tuple
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sentDeviceTime"></param>
        /// <param name="channelState"></param>
        public ChannelAuditTupel(int id, long sentDeviceTime, List<clsValve> channelState)
        {
            // The sent PC time is stamped here, so build the tuple right when the command goes
            // out.
            SentSystemTime = System.DateTime.Now.Ticks;
            SentDeviceTime = sentDeviceTime;
            ChannelState.Clear();
            foreach (var tmpValve in channelState)
            {
                // Each valve is copied, so later changes to the caller's list leave this snapshot
                // as it was. A null list throws.
                clsValve tmpV = new clsValve(tmpValve.ValveType, tmpValve.ChannelID, tmpValve.HardwareChannelID, tmpValve.ValveLabel);
                // Any state other than open, such as custom_value or unknown, is stored as closed.
                tmpV.ValveState = tmpValve.ValveState == enValveState.open ? enValveState.open : enValveState.closed;

                ChannelState.Add(tmpV);
            }

            this.ID = id;
        }

        /// <summary>
        /// fill the receive info of the tuple
        /// </summary>
        /// <param name="receivedDeviceTime"></param>
        public void AddReceiveInfo(string myFullCommand, string channelSetting, long receivedDeviceTime = 0)
        {
            // The received PC time is stamped on call. The device time stays 0 when it is not
            // passed.
            ReceivedSystemTime = DateTime.Now.Ticks;
            ReceivedDeviceTime = receivedDeviceTime;
        }

        /// <summary>
        /// Only stimulant valves count, and their ChannelID is returned, not HardwareChannelID. The
        /// list is empty when none are open.
        /// </summary>
        public List<int> GetOpenValves()
        {
            List<int> openValves = new List<int>();
            foreach (var cs in ChannelState)
            {
                if (cs.ValveType == enValveType.Stimulant && cs.ValveState == enValveState.open)
                {
                    openValves.Add(cs.ChannelID);
                }
            }

            return openValves;
        }
    }
}
