/*
 * Respiratory states; CloseToTop is value 0, so it is also the default.
 */
namespace GarneNor.Enums
{
    public enum enRespiratoryState
    {
        CloseToTop,
        CloseToBottom,
        Inhalation,
        Exhalation,
        Flat
    }
}
