using GarneNor.Enums;
using System;

namespace GarneNor.Classes
{
    public class clsAnalogSignalTupel
    {
        public int RawValue { get; set; }
        public int ScaledValue { get; set; }

        /// <summary>
        /// true if valve was open the moment this data was gathered.
        /// </summary>
        public bool ValveOpen { get; set; }

        public long DeviceTimeStamp { get; set; }

        /// <summary>
        /// PC time on which the sample was transfered and received. 
        /// </summary>
        public long pcTimeStamp { get; set; }

        public double Deriv { get; set; }

        public enAnalogMeta CurveMeta { get; set; }

        public string Annotation { get; set; }

        /// <summary>
        /// id of the pin for thsi data. -1 if not used
        /// </summary>
        public int PinID { get; set; } = -1;

        /// <summary>
        /// Leaves both time stamps at 0 and PinID at -1, to be filled through the property setters.
        /// </summary>
        public clsAnalogSignalTupel() { }

        /// <summary>
        /// pcTimeStamp is taken on construction in DateTime ticks. DeviceTimeStamp keeps device
        /// units. PinID stays -1 unless a pin is given.
        /// </summary>
        public clsAnalogSignalTupel(long deviceTimeStamp, int rawvalue, int scaledvalue, bool valveOpen, double deriv, enAnalogMeta curveMeta = enAnalogMeta.none, int pinId = -1)
        {
            this.DeviceTimeStamp = deviceTimeStamp;
            pcTimeStamp = System.DateTime.Now.Ticks;
            this.RawValue = rawvalue;
            this.ScaledValue = scaledvalue;
            this.ValveOpen = valveOpen;
            this.Deriv = deriv;
            this.CurveMeta = curveMeta;
            this.PinID = pinId;
        }
    }
}
