using System.Diagnostics.CodeAnalysis;
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands;

/// <summary>
/// Represents the command to get the objective block alignment details.
/// </summary>
internal class GetObjectiveBlockAlignmentCommand : BaseCommand<IlluminationModuleDevice>
{
    #region Properties

    /// <summary>
    /// Gets the name ot the objective block reference.
    /// </summary>
    public required string Name { get; init; }

    #endregion Properties

    #region Methods
    /// <inheritdoc/>
    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // A non-null return is the error text; the out values are only read when it is null.
        var error = source.GetObjectiveOffsets(Name, out var immersionMedium, out ObjectiveOffsets objectiveOffsets);
        if (error != null)
        {
            // The error constructor fills every required member with placeholders, so callers must
            // check the error before reading any alignment field.
            return new GetObjectiveBlockAlignmentResponse(error);
        }

        // Offsets are reported as stored, unlike the current illumination query, which subtracts
        // them from the live position; the rotation limits may be null.
        return new GetObjectiveBlockAlignmentResponse
        {
            Name = Name,
            ImmersionMedium = immersionMedium,
            TranslationX = objectiveOffsets.TranslationX,
            RotationX = objectiveOffsets.RotationX,
            MinRotationX = objectiveOffsets.MinRotationX,
            MaxRotationX = objectiveOffsets.MaxRotationX,
            TranslationZ = objectiveOffsets.TranslationZ,
            RotationZ = objectiveOffsets.RotationZ
        };
    }

    #endregion Methods
}

/// <inheritdoc/>
internal record GetObjectiveBlockAlignmentResponse : BaseResponse
{
    #region Constructors

    /// <summary>
    /// Creates a new response.
    /// </summary>
    /// <param name="errorMessage">The error message, or null on success.</param>
    [SetsRequiredMembers]
    public GetObjectiveBlockAlignmentResponse(string? errorMessage = null) : base(errorMessage)
    {
        // Placeholders satisfy SetsRequiredMembers on the error path: Name and ImmersionMedium are
        // null even though typed non-nullable, the axes are zero and both rotation limits are
        // null.
        Name = null!;
        ImmersionMedium = null!;
        TranslationX = 0d;
        RotationX = 0d;
        MinRotationX = null;
        MaxRotationX = null;
        TranslationZ = 0d;
        RotationZ = 0d;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets the name ot the objective block reference.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the immersion medium for the objective block reference.
    /// </summary>
    public required string ImmersionMedium { get; init; }

    /// <summary>
    /// Gets the x translation for the objective block.
    /// </summary>
    public required double TranslationX { get; init; }

    /// <summary>
    /// Gets the x rotation for the objective block.
    /// </summary>
    public required double RotationX { get; init; }

    /// <summary>
    /// Gets the minimum x rotation for the objective block.
    /// </summary>
    public required double? MinRotationX { get; init; }

    /// <summary>
    /// Gets the maximum x rotation for the objective block.
    /// </summary>
    public required double? MaxRotationX { get; init; }

    /// <summary>
    /// Gets the z translation for the objective block.
    /// </summary>
    public required double TranslationZ { get; init; }

    /// <summary>
    /// Gets the z rotation for the objective block.
    /// </summary>
    public required double RotationZ { get; init; }

    #endregion Properties
}
