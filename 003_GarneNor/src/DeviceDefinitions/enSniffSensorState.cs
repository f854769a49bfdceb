/*
 * Sniff sensor on or off flag, with Disabled as the default value.
 */
namespace GarneNor.DeviceDefinitions
{
    public enum enSniffSensorState
    {
        Disabled,
        Enabled
    }
}
