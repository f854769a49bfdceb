/*
 * Valve states and valve types both start at 1, so zero names neither.
 */
namespace GarneNor.Enums
{
    public enum enValveState
    {
        closed = 1,
        open = 2,
        custom_value = 3,
        unknown = 4
    }
    public enum enValveType
    {
        Stimulant = 1,
        Flush,
        Custom
    }
}
