using System.Collections.Generic;
using System;

namespace GarneNor.Classes
{
    public enum OdorantCarrierTypes
    {
        ALBEZOOdorantCarrier_V1,
        ALBEZOOdorantCarrier_V2
    }

    /// <summary>
    /// calculates odorant delays per carrier type. default carrier type is V2:
    /// diameter: 6.35 [mm]
    /// distance of each channel to valves [mm]
    /// 
    /// Valve state is: 
    /// 1: closed
    /// 2: open 
    /// </summary>
    public class OdorantCarrier
    {
        /// <summary>
        /// Distances from device specific vales to end of odorant carrier per channel.
        /// </summary>
        public List<double> DistanceChannel { get; set; }

        /// <summary>
        /// carrier diameter in [mm]
        /// </summary>
        public double ChannelDiameter { get; set; } = 6.35f;

        /// <summary>
        /// length of tubing between valves and nose port in mm.
        /// </summary>
        public double SubjectTubingLength = 2082;

        /// <summary>
        /// Flow rate of the flushing air [l/min]
        /// </summary>
        public double FlowRate { get; set; } = 4;

        /// <summary>
        /// Carrier type.
        /// </summary>
        public OdorantCarrierTypes OdorantCarrierType { get; set; }

        /// <summary>
        /// The distances are filled here for the chosen type. Setting OdorantCarrierType later
        /// needs another CalculateDelay call.
        /// </summary>
        public OdorantCarrier(OdorantCarrierTypes odorantCarrierType = OdorantCarrierTypes.ALBEZOOdorantCarrier_V2)
        {
            this.OdorantCarrierType = odorantCarrierType;
            CalculateDelay();
        }

        /// <summary>
        /// sets the carrier type dependeing on device parameters.
        /// </summary>
        public void CalculateDelay()
        {
            // Both tables hold 14 channels, so valid ids are 0 to 13. Any other type value leaves
            // the list empty.
            DistanceChannel = new System.Collections.Generic.List<double>();

            // ALBEZOOlfasensAbs Var1
            if (this.OdorantCarrierType == OdorantCarrierTypes.ALBEZOOdorantCarrier_V1)
            {
                DistanceChannel.Add(245.0);
                DistanceChannel.Add(245.0);
                DistanceChannel.Add(167.0);
                DistanceChannel.Add(167.0);
                DistanceChannel.Add(90.0);
                DistanceChannel.Add(90.0);
                DistanceChannel.Add(245.0);
                DistanceChannel.Add(245.0);
                DistanceChannel.Add(245.0);
                DistanceChannel.Add(167.0);
                DistanceChannel.Add(167.0);
                DistanceChannel.Add(90.0);
                DistanceChannel.Add(90.0);
                DistanceChannel.Add(245.0);
            }

            // ALBEZOOlfasensAbs Var2
            if (this.OdorantCarrierType == OdorantCarrierTypes.ALBEZOOdorantCarrier_V2)
            {
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
                DistanceChannel.Add(40.0);
            }
        }

        /// <summary>
        /// Calculates the channel volume in [ml] 
        /// </summary>
        /// <param name="id">id of odorant channel</param>
        /// <returns></returns>
        public double VolumeChannel(int id)
        {
            // Channel distance plus subject tubing in mm, times the cross-section in mm², divided
            // by 1000 gives ml. For V2 channel 0: 2122 mm × 31.67 mm² ≈ 67.2 ml.
            return (DistanceChannel[id] + SubjectTubingLength) * Math.PI * Math.Pow(this.ChannelDiameter / 2, 2) / 1000;
        }

        /// <summary>
        /// Calculates the time the air takes to flow through the channel in [ms] 
        /// </summary>
        /// <param name="id">id of odorant channel</param>
        /// <returns></returns>
        public double DelayChannel(int id)
        {
            // ml divided by ml per minute gives minutes, and times 60000 gives ms. 67.2 ml at 4
            // l/min ≈ 1008 ms. A V1 channel at 245 mm gives ≈ 1105 ms. A FlowRate of 0 yields
            // infinity.
            return Math.Round(VolumeChannel(id) / (FlowRate * 1000) * 60000);
        }
    }
}
