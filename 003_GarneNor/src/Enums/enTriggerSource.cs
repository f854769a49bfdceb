/*
 * Trigger sources, with any as value 0 and therefore the default.
 */
namespace GarneNor.Enums
{
    public enum enTriggerSource
    {
        any,
        triggerInTTL,
        triggerInTTLManual,
        respiratorySensor,
        responseSensor,
        KeyPressed,
    }
}
