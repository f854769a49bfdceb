/*
 * Three respiratory modes; Disabled is value 0 and hence the default.
 */
namespace GarneNor.DeviceDefinitions
{

    public enum enDeviceRespiratoryState
    {
        Disabled,
        Enabled,
        Simulated
    }
}
