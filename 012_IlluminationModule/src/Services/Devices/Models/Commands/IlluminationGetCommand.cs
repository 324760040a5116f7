using System.Diagnostics.CodeAnalysis;
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Services.Devices.Models.Commands;

/// <summary>
/// Represents the command to get the xy translation and rotation for the supplied name.
/// </summary>
internal class IlluminationGetCommand : BaseCommand<IlluminationModuleDevice>
{
    #region Properties

    /// <summary>
    /// Gets the name ot the illumination settings.
    /// </summary>
    public required string Name { get; init; }

    #endregion Properties

    #region Methods

    /// <inheritdoc/>
    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // A missing name is reported as an error response rather than an exception.
        IlluminationUserSettings? item = source.IlluminationSettings.GetItem(Name);
        if (item == null)
        {
            return new IlluminationGetResponse($"Illumination settings '{Name}' does not exist.");
        }

        // Locks the item so the four axis values are copied as one consistent set while another
        // thread may be editing the same setting; the lock is released when the return leaves the
        // block.
        lock (item.ObjectLock)
        {
            return new IlluminationGetResponse
            {
                Name = item.Name,
                TranslationX = item.TranslationX,
                RotationX = item.RotationX,
                TranslationZ = item.TranslationZ,
                RotationZ = item.RotationZ
            };
        }
    }

    #endregion Methods
}

/// <summary>
/// Represents the response containing the translation and rotation of an illumination setting.
/// </summary>
internal record IlluminationGetResponse : BaseResponse
{
    #region Constructors

    /// <summary>
    /// Creates a new response.
    /// </summary>
    /// <param name="errorMessage">The error message, or null on success.</param>
    [SetsRequiredMembers]
    public IlluminationGetResponse(string? errorMessage = null) : base(errorMessage)
    {
        // Error-path placeholders: Name is null and every axis is zero, so a zero reading means
        // nothing unless the error is null.
        Name = null!;
        TranslationX = 0d;
        RotationX = 0d;
        TranslationZ = 0d;
        RotationZ = 0d;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets the name of the illumination settings.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the x translation for the illumination.
    /// </summary>
    public required double TranslationX { get; init; }

    /// <summary>
    /// Gets the x rotation for the illumination.
    /// </summary>
    public required double RotationX { get; init; }

    /// <summary>
    /// Gets the z translation for the illumination.
    /// </summary>
    public required double TranslationZ { get; init; }

    /// <summary>
    /// Gets the z rotation for the illumination.
    /// </summary>
    public required double RotationZ { get; init; }

    #endregion Properties
}
