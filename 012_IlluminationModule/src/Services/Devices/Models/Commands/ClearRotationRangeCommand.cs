using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands;

/// <summary>
/// Represents the command to clear the object block rotation range for supplied name.
/// </summary>
internal class ClearRotationRangeCommand : BaseCommand<IlluminationModuleDevice>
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
        // The device's result goes into the response unchanged; nothing is checked here, so the
        // device alone decides success or failure.
        return new BaseResponse(source.ClearRotationRange(Name));
    }

    #endregion Methods
}
