/*
 * TTL trigger states including transitional Disabling and Enabling; Disabled is the default.
 */
namespace GarneNor.DeviceDefinitions
{
    public enum enDeviceTTLTriggerState
    {
        Disabled,
        Disabling,
        Enabling,
        Enabled
    }

}
