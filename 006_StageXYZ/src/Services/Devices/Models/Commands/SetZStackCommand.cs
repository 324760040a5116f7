/*
 * Applies a partial update to one named z-stack setting on the device, where a null NewName, Step
 * or Planes leaves that value unchanged. Every check runs before anything is written, so an error
 * response leaves the item untouched. The writes then happen together under the item's ObjectLock.
 */
using MicroscopeCommon.Models.Commands;
using StageXYZ.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using System.Collections.Generic;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands;

internal class SetZStackCommand : BaseCommand<StageXYZDevice>
{
    public required string Name { get; init; }

    [System.ComponentModel.DefaultValue(null)]
    public string? NewName { get; init; }

    [System.ComponentModel.DefaultValue(null)]
    public double? Step { get; init; }

    [System.ComponentModel.DefaultValue(null)]
    public int? Planes { get; init; }

    public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
    {
        // Find the z-stack settings
        var zStackSettings = source.ZStackSettings.GetItem(Name);
        if (zStackSettings is null)
        {
            return new BaseResponse($"Z-Stack settings '{Name}' does not exist.");
        }

        // Validate the name change
        if (NewName is not null)
        {
            // Uses the base name check only, without the file-name and underscore rules of
            // PositionUserSettings.ValidateName.
            var nameResult = UserSettingsItem.ValidateName(source.ZStackSettings.Names, Name, NewName);
            if (nameResult is not null)
            {
                return new BaseResponse(nameResult);
            }
        }

        // Validate the step
        if (Step is not null and (< 0.0 or > 100.0))
        {
            return new BaseResponse($"Step value '{Step.Value}' must be between 0 and 100.");
        }

        // Validate the planes
        if (Planes is not null and (< 1 or > 1000))
        {
            return new BaseResponse($"Planes value '{Planes.Value}' must be between 1 and 1000.");
        }

        // Apply the changes
        lock (zStackSettings.ObjectLock)
        {
            if (NewName is not null)
            {
                zStackSettings.Name = NewName;
            }
            if (Step is not null)
            {
                zStackSettings.Step = Step.Value;
            }
            if (Planes is not null)
            {
                zStackSettings.Planes = Planes.Value;
            }
        }

        // A response with no message is returned once all requested changes are applied.
        return new BaseResponse();
    }
}
