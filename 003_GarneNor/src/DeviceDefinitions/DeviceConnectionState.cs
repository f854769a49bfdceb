/*
 * Connection states are numbered from 1, so a default zero value matches none of them.
 */
namespace GarneNor.DeviceDefinitions
{
    public enum DeviceConnectionState
    {
        Disconnected = 1,
        Discovered,
        Initializing,
        Connected,
        error
    }
}
