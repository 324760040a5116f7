/*
 * Holds four required scanner offset values as an immutable record struct that compares by value.
 */
namespace Photomanipulation.Models
{
    public readonly record struct BaseOffsets
    {
        public required double Scanner1Offset { get; init; }
        public required double Scanner2Offset { get; init; }
        public required double Scanner3Offset { get; init; }
        public required double Scanner4Offset { get; init; }
    }
}
