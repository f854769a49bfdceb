/*
 * Marks for analog samples; none, value 0, means an unmarked sample.
 */
namespace GarneNor.Enums
{
    public enum enAnalogMeta
    {
        none,
        localMin,
        localMax,
        predictedMin,
        predictedMax,
        noise,
    }
}
