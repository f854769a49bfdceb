/*
 * Records when a trigger arrived: the PC clock in DateTime ticks is captured at construction next
 * to the device timestamp and trigger source passed in, all exposed read-only.
 */
using GarneNor.Enums;

namespace GarneNor.Classes
{
    /// <summary>
    /// for timing measurements
    /// </summary>
    public class clsReceiveTrigger
    {
        /// <summary>
        /// Public and not set by the constructor, so it stays 0 until a caller assigns it.
        /// </summary>
        public int id;
        private long _receivedTime;
        private long _deviceTime;
        private enTriggerSource _triggerSource;

        public clsReceiveTrigger(long _deviceTimeStamp, enTriggerSource _detectedTriggerSource)
        {
            _receivedTime = System.DateTime.Now.Ticks;
            _deviceTime = _deviceTimeStamp;
            _triggerSource = _detectedTriggerSource;
        }

        public long receivedTimeStamp
        {
            get { return _receivedTime; }
        }

        public long deviceTime
        {
            get { return _deviceTime; }
        }

        public enTriggerSource TriggerSource
        {
            get { return _triggerSource; }
        }
    }
}
