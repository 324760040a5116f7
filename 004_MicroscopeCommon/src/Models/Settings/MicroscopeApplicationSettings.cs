/*
 * Application-wide settings holding the default microscope, objective, drivers and user names, a
 * maximum cache size and the running program's version.
 */
using SoftwareCommon.Models.Settings;
using System.Reflection;

namespace MicroscopeCommon.Models.Settings;

public record MicroscopeApplicationSettings : IApplicationSettings
{
  public required string DefaultMicroscope { get; init; }

  public required string DefaultObjective { get; init; }

  public required string DefaultDrivers { get; init; }

  public required string DefaultUser { get; init; }

  public required long MaxCacheSize { get; init; }

  public string Version
  {
    get
    {
      // The version is read from the entry assembly on each access; a null entry assembly or
      // version throws NullReferenceException.
      return Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
    }
  }
}
