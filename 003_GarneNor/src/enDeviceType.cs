/*
 * Device types count from unknown = -1, so ALBEZOOlfactometer2 is 0 and each later name adds one;
 * universal is pinned at 999, and inserting a name mid-list renumbers every name after it.
 */
namespace GarneNor
{
    public enum enDeviceType
    {
        unknown = -1,
        ALBEZOOlfactometer2,
        ALBEZOOlfactometerS,
        ALBEZOOlfactometerC,
        ALBEZOOlfactometerR,
        ALBEZOOlfactometerSE,
        ALBEZOOlfactometerST,
        ALBEZOGustometer,
        ALBEZOGustometer2P,
        srRespiratoryAdapter,
        ALBEZOSwallowSensor2,
        ALBEZORespiratorySensor2,
        srCo2Sensor,
        srEyeBlinkSensor,
        srEEGTrigger,
        srSniffSensor,
        ETTPID,
        ALBEZOOlfactometer2plus,
        ALBEZOOlfactometer2S,
        ALBEZOOlfactometer2C,
        ALBEZOAirExtract1,
        universal = 999
    }
}
