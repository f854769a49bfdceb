using System;

namespace GarneNor.Classes.Helpers
{
    public class clsDeviceTimeSync
    {
        public long deviceTime { get; set; }

        public long systemTime { get; set; }

        public double _delta;

        /// <summary>
        /// create a sync entity.
        /// </summary>
        public clsDeviceTimeSync() {
            
        }

        public long calcDeviceDelay(long tmpDeviceTime)
        {
            // Device time elapsed since the last completed sync, in device units.
            return tmpDeviceTime - deviceTime;
        }

        /// <summary>
        /// starts a sync -> saves system time
        /// </summary>
        public void StartSync()
        {
            // Call before CompleteSync, otherwise the delta is measured from tick 0.
            systemTime = DateTime.Now.Ticks;
        }

        /// <summary>
        /// completes a sync -> save device time and calc the deltat.
        /// </summary>
        /// <param name="_deviceTime"></param>
        public double CompleteSync(long _deviceTime)
        {
            deviceTime = _deviceTime;
            // Round trip in ms from StartSync until now. For example, 5,000,000 ticks of 100 ns
            // give 500 ms.
            _delta = (new TimeSpan(DateTime.Now.Ticks - systemTime)).TotalMilliseconds;
            return _delta;
        }
    }
}
