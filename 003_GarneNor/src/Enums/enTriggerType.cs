namespace GarneNor.Enums
{
    /// <summary>
    /// enum for describing availiabel trigger actions and types (examples: TTL-In, pressKey, ...)
    /// </summary>
    public enum enTriggerType
    {
        /// <summary>
        /// none is 0 and thus the default for an unset trigger type.
        /// </summary>
        none,
        TTL,
        manual,
        respiratoryAnalogInhalationOnset,
        respiratoryAnalogExhalationOnset,
        responseAnalog,
        keyPressed,
        syncLoopComplete,
        TrialMarker,
    }
}
