using System.Collections.Immutable;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands;

/// <summary>
/// Represents the command to get the list of available illumination settings.
/// </summary>
public class GetIlluminationListCommand : BaseCommand<IlluminationModuleDevice>
{
    #region Methods

    /// <inheritdoc/>
    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // This command never fails: the parameterless constructor always builds a success
        // response. The names are handed on as an immutable list, so a caller cannot change the
        // stored settings through it.
        return new GetIlluminationListResponse
        {
            Names = source.IlluminationSettings.Names
        };
    }

    #endregion Methods
}

/// <inheritdoc/>
public record GetIlluminationListResponse : BaseResponse
{
    #region Constructors

    /// <summary>
    /// Creates a new successful response.
    /// </summary>
    public GetIlluminationListResponse() : base((string?)null)
    {
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets the list of available illumination settings.
    /// </summary>
    public required IImmutableList<string> Names { get; init; }

    #endregion Properties
}
