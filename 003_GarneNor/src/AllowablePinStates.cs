/*
 * Enumerates two pin modes; an unset field of this type defaults to IsPWM1024, value 0.
 */
namespace GarneNor
{
    public enum AllowablePinStates
    {
        IsPWM1024,
        IsDigital
    }
}
