/*
 * Settings naming the component that LoadDependencies looks up and passes to the system executor.
 */
using JsonCommandServer.Utilities;
using MicroscopeCommon.Models.Settings;

namespace JsonCommandServer.Models.Settings;

public record JsonCommandServerComponentSettings : BaseComponentSettings<JsonCommandServerComponent>
{
    public required string TimeLapseControllerName { get; init; }
}
