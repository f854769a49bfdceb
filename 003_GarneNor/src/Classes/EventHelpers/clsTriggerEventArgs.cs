/*
 * Holds four event payloads for triggers detected on a device: respiratory triggers, response
 * triggers, response feedback and general triggers. Each is filled once by its constructor and
 * read-only outside, and carries the device ID; all but the feedback payload add two long stamps,
 * one named timeStamp and one deviceTime, and the respiratory and general payloads also carry an
 * enTriggerType.
 */
using GarneNor.Enums;
using System;

namespace GarneNor.Classes.EventHelpers
{
    /// <summary>
    /// Same shape as clsTriggerEventArgs, but it exposes the trigger type as TriggerType with a
    /// capital T.
    /// </summary>
    public class clsRespiratoryTriggerEventArgs : EventArgs
    {

        public string deviceID { get; private set; }
        /// <summary>
        /// Both stamps are stored as passed; nothing here relates them to each other or checks
        /// their order.
        /// </summary>
        public long timeStamp { get; private set; }
        public long deviceTime { get; private set; }
        public enTriggerType TriggerType { get; private set; }

        public clsRespiratoryTriggerEventArgs(string _deviceID, long _timeStamp, long _deviceTime, enTriggerType _triggerType)
        {
            this.deviceID = _deviceID;
            this.timeStamp = _timeStamp;
            this.deviceTime = _deviceTime;
            this.TriggerType = _triggerType;
        }
    }

    /// <summary>
    /// used for announcements of detected response trigger events.
    /// </summary>
    public class clsResponseTriggerEventArgs : EventArgs
    {

        public string deviceID { get; private set; }
        public long timeStamp { get; private set; }
        public long deviceTime { get; private set; }

        public clsResponseTriggerEventArgs(string _deviceID, long _timeStamp, long _deviceTime)
        {
            this.deviceID = _deviceID;
            this.timeStamp = _timeStamp;
            this.deviceTime = _deviceTime;
        }
    }

    /// <summary>
    /// Carries only the device ID, with no time stamps or trigger type.
    /// </summary>
    public class clsResponseFeedbackEventArgs : EventArgs
    {

        public string deviceID { get; private set; }

        public clsResponseFeedbackEventArgs(string _deviceID)
        {
            this.deviceID = _deviceID;
        }
    }

    /// <summary>
    /// used for announcements of detected trigger events.
    /// </summary>
    public class clsTriggerEventArgs : EventArgs
    {

        public string deviceID { get; private set; }
        public long timeStamp { get; private set; }
        public long deviceTime { get; private set; }
        public enTriggerType triggerType { get; private set; }

        public clsTriggerEventArgs(string _deviceID, long _timeStamp, long _deviceTime, enTriggerType _triggerType)
        {
            this.deviceID = _deviceID;
            this.timeStamp = _timeStamp;
            this.deviceTime = _deviceTime;
            this.triggerType = _triggerType;
        }
    }
}
