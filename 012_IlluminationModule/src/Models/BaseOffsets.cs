/*
 * Serializable record holding one branch number and an offset for each of four scanners. All five
 * values are required, so each must be set when the record is created.
 */
using System.CodeDom.Compiler;
using System.Text.Json.Serialization;

namespace IlluminationModule.Models;

public record BaseOffsets
{
    /// <summary>
    /// Default object constructor used by serializer.
    /// </summary>
    public BaseOffsets()
    {
    }


    public required int Branch { get; init; }

    public required double Scanner1Offset { get; init; }

    public required double Scanner2Offset { get; init; }

    public required double Scanner3Offset { get; init; }

    public required double Scanner4Offset { get; init; }
}
