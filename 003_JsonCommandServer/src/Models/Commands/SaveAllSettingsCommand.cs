/*
 * Passes the save of all settings into the requested Directory on to the time-lapse controller. If
 * no time-lapse controller component is present, the command returns an error response.
 */
using JsonCommandServer.Services;
using MicroscopeCommon.Models.Commands;

namespace JsonCommandServer.Models.Commands;

/// <summary>
/// Saves all configuration files for all browsable components to a specified directory.
/// </summary>
internal class SaveAllSettingsCommand : BaseCommand<SystemCommandExecutor>
{
    public required string Directory { get; init; }

    public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
    {
        if (source.TimeLapseControllerComponent is null)
        {
            return new BaseResponse($"Time-lapse controller component not found. Cannot save settings.");
        }

        var warning = source.TimeLapseControllerComponent.TimeLapseController.SaveAllSettings(this.Directory);

        // A non-null string returned by SaveAllSettings becomes the response's error text, and
        // null means success.
        return warning is null
            ? new BaseResponse()
            : new BaseResponse(warning);
    }
}
