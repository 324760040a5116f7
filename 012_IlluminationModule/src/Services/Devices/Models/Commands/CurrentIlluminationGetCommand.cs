/*
 * Reports the device's current illumination name and position with the active objective's offsets
 * taken out. Each of the four axis values is the device's current value minus the matching offset.
 * The reply reuses the illumination response shape, whose base constructor fills in defaults when
 * an error message is given.
 */
using System.Diagnostics.CodeAnalysis;
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands;

/// <summary>
/// Represents the command to get the current illumination settings.
/// </summary>
internal class CurrentIlluminationGetCommand : BaseCommand<IlluminationModuleDevice>
{
    #region Methods

    /// <inheritdoc/>
    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // The offsets are fetched once, so all four subtractions below use the same offset set.
        ObjectiveOffsets objectiveOffsets = source.GetActiveObjectiveOffsets(null);
        // Example: a current TranslationX of 5.0 with an offset TranslationX of 1.5 is reported as
        // 3.5.
        return new CurrentIlluminationGetResponse
        {
            Name = source.CurrentIllumination,
            TranslationX = source.CurrentTranslationX - objectiveOffsets.TranslationX,
            RotationX = source.CurrentRotationX - objectiveOffsets.RotationX,
            TranslationZ = source.CurrentTranslationZ - objectiveOffsets.TranslationZ,
            RotationZ = source.CurrentRotationZ - objectiveOffsets.RotationZ
        };
    }

    #endregion Methods
}

/// <inheritdoc/>
internal record CurrentIlluminationGetResponse : IlluminationGetResponse
{
    #region Constructors

    /// <summary>
    /// Creates a new response.
    /// </summary>
    /// <param name="errorMessage">The error message, or null on success.</param>
    [SetsRequiredMembers]
    public CurrentIlluminationGetResponse(string? errorMessage = null) : base(errorMessage)
    {
    }

    #endregion Constructors
}
